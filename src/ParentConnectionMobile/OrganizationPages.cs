using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ParentConnectionMobile.MobileUI;
using ParentConnectionMobile.Models;

namespace ParentConnectionMobile
{
    /// <summary>
    /// Takes an organisation's code; a known one opens the organisation's default page as the
    /// root, an unknown one is refused and nothing changes.
    /// </summary>
    public class OrganizationCodePage : ContentPage, INavigationContextPage
    {
        Context p_context;
        Entry p_codeEntry = new Entry { Placeholder = "Organization code" };

        public OrganizationCodePage()
        {
            Title = "Organization";
            Button continueButton = new Button { Text = "Continue" };
            continueButton.Clicked += async (sender, e) =>
            {
                if (!await p_context.SetAppInstanceAsync(p_codeEntry.Text, true, true))
                {
                    await DisplayAlert("Organization", "No organization has that code.", "OK");
                }
            };
            Content = new StackLayout { Padding = 20, Children = { p_codeEntry, continueButton } };
        }

        public async Task LoadContextAsync(Context context)
        {
            p_context = context;
        }
    }

    /// <summary>
    /// The organisations the href's list names, one button each; the chosen one opens as for its
    /// code.
    /// </summary>
    public class OrganizationListPage : ContentPage, INavigationContextPage
    {
        public OrganizationListPage()
        {
            Title = "Organizations";
        }

        public async Task LoadContextAsync(Context context)
        {
            List<AppInstanceUrl> organizations = await context.APIClient.GetObjectAsync<List<AppInstanceUrl>>(context.Uri.PathAndQuery);
            StackLayout list = new StackLayout { Padding = 20 };
            foreach (AppInstanceUrl organization in organizations)
            {
                Button button = new Button { Text = organization.Name };
                button.Clicked += async (sender, e) => await context.SetAppInstanceAsync(organization.Code, true, true);
                list.Children.Add(button);
            }
            Content = new ScrollView { Content = list };
        }
    }
}
