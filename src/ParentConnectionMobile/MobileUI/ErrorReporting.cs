using System;
using Galmeza.WebAPIClient;
using Xamarin.Forms;

namespace ParentConnectionMobile.MobileUI
{
    public static class ErrorReporting
    {
        /// <summary>
        /// Sends the error to the server's debug output and shows it on the page when there is
        /// one; a failure while reporting is dropped.
        /// </summary>
        public static async void ReportError(APIClient apiClient, string title, Page page, Exception ex)
        {
            Console.WriteLine(title + ": " + ex);
            try
            {
                if (apiClient != null)
                {
                    apiClient.DebugOutputAsync(title + ": " + ex);
                }
                if (page != null)
                {
                    await page.DisplayAlert(title, ex.Message, "OK");
                }
            }
            catch
            {
            }
        }
    }
}
