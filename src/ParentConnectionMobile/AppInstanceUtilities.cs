using System;
using System.Threading.Tasks;
using Galmeza.WebAPIClient;
using ParentConnectionMobile.Models;

namespace ParentConnectionMobile
{
    public static class AppInstanceUtilities
    {
        /// <summary>
        /// Looks an organisation up by its code on the backend; null for an unknown code.
        /// </summary>
        public static async Task<AppInstanceUrl> GetAppInstanceUrlAsync(string code)
        {
            if (String.IsNullOrWhiteSpace(code))
            {
                return null;
            }
            return await Config.GetAPIClient().GetObjectAsync<AppInstanceUrl>("Organizations/" + Uri.EscapeDataString(code.Trim()) + ".json");
        }

        /// <summary>
        /// A client of the app's settings whose requests go to the organisation's site root.
        /// </summary>
        public static APIClient GetAppInstanceAPIClient(AppInstanceUrl appInstanceUrl)
        {
            APIClient apiClient = Config.GetAPIClient();
            apiClient.SiteRootUrl = apiClient.RelativeUrl(appInstanceUrl.SiteRootUrl);
            return apiClient;
        }
    }

    /// <summary>
    /// The app's saved preferences, kept in the same store as UserPrefs.
    /// </summary>
    public class UserPreferences
    {
        public string GetValue(string key)
        {
            return UserPrefs.GetValue(key);
        }

        public void SetValueCommit(string key, string value)
        {
            UserPrefs.SetValue(key, value);
        }
    }
}
