/*
 * Shows the organisation code saved in user preferences, with buttons that navigate to the
 * "districtcode:" href to enter a new code and that clear the content cache. The context arrives
 * later through LoadContextAsync, so the button handlers read p_context only when tapped.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using ParentConnectionMobile.MobileUI;

namespace ParentConnectionMobile
{
    /// <summary>
    /// The app's settings: the saved organisation, which can be changed by code, and the content
    /// cache, which can be cleared.
    /// </summary>
    public class SettingsPage : ContentPage, INavigationContextPage
    {
        Context p_context;
        Label p_organizationLabel = new Label();

        public SettingsPage()
        {
            Title = "Settings";
            Button organizationButton = new Button { Text = "Change Organization" };
            organizationButton.Clicked += async (sender, e) => await MobileUI.Navigation.TapNavigateAsync(p_context, "districtcode:");
            Button clearCacheButton = new Button { Text = "Clear Cache" };
            clearCacheButton.Clicked += async (sender, e) => await MobileUI.Navigation.ClearCacheAsync(this);
            Content = new StackLayout { Padding = 20, Children = { p_organizationLabel, organizationButton, clearCacheButton } };
        }

        public async Task LoadContextAsync(Context context)
        {
            p_context = context;
            // The preference is read only when a context loads, so a code changed elsewhere
            // appears after the next load; no saved code reads "none".
            p_organizationLabel.Text = "Organization: " + (new UserPreferences().GetValue("OrganizationCode") ?? "none");
        }
    }
}
