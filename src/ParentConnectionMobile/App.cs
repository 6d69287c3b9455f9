using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// Shows a loading page at once, then the start page: the last used account's students, or
    /// login when there is no saved account.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Set by the platform head before the app is created when it was opened from a
        /// notification; the page to open once the start page is shown.
        /// </summary>
        public static string LaunchUrl;

        public App()
        {
            MainPage = new ContentPage() { Content = new LoadingView() };
            LoadAsync();
        }

        async void LoadAsync()
        {
            await LoadMainPageAsync();
        }

        async Task LoadMainPageAsync()
        {
            Page page;
            try
            {
                page = await new GradesMainPage(Config.GetAPIClient()).GetMainPageAsync();
            }
            catch (Exception ex)
            {
                page = new LogoNavigationPage(new ErrorPage("Error", ex, "Try Again", LoadMainPageAsync), "Error");
            }
            ReplaceMainPage(page);
            if (!string.IsNullOrEmpty(LaunchUrl))
            {
                string launchUrl = LaunchUrl;
                LaunchUrl = null;
                Device.BeginInvokeOnMainThread(async () => await OpenUrlAsync(page, launchUrl));
            }
        }

        /// <summary>
        /// Opens an href from a root context over the page; over a page without a navigation stack
        /// the new page opens as a modal.
        /// </summary>
        public static Task<MobileUI.Context> OpenUrlAsync(Page page, string href)
        {
            var root = new MobileUI.Context(null, null, Config.GetAPIClient(), "") { NavigationPage = page as NavigationPage, Page = page };
            return MobileUI.Navigation.NavigateAsync(root, href, page is NavigationPage ? "" : "_modal");
        }

        /// <summary>
        /// Replaces the main page on the main thread.
        /// </summary>
        public static void ReplaceMainPage(Page page)
        {
            Device.BeginInvokeOnMainThread(() => Current.MainPage = page);
        }
    }
}
