/*
 * Shows one account's username, district, login type and, when set, school as name-value rows of a
 * list, with a sign-out button below. Each row is a ListViewItem whose "Name" and "Value" entries
 * the NameValueCell template reads by indexer path. After signing out, the account's collection is
 * handed to the credentials-changed delegate.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Telranix.Grades;

namespace ParentConnectionMobile
{
    /// <summary>
    /// One saved account: its details, and a button that signs it out and removes it.
    /// </summary>
    public class UserPage : ContentPage
    {
        LoginCredentials p_credentials;
        CredentialsChangedDelegate p_credentialsChanged;

        public UserPage(LoginCredentials credentials, CredentialsChangedDelegate credentialsChanged)
        {
            p_credentials = credentials;
            p_credentialsChanged = credentialsChanged;
            Title = "Account";

            var items = new ListViewItems();
            AddItem(items, "Username", credentials.Username);
            AddItem(items, "District", credentials.District.Name);
            AddItem(items, "Account type", credentials.DistrictUrl.LoginType.ToString());
            if (!string.IsNullOrEmpty(credentials.SchoolName))
                AddItem(items, "School", credentials.SchoolName);

            var signOutButton = new Button { Text = "Sign Out", TextColor = Color.FromHex(AppStyle.HighlightColor) };
            signOutButton.Clicked += async (sender, e) => await SignOutAsync();

            var listView = new ListView(CachingStrategy.DefaultCachingStrategy);
            listView.ItemTemplate = new DataTemplate(() =>
            {
                NameValueCell c = new NameValueCell();
                c.SetNameBinding("[Name]");
                c.SetValueBinding("[Value]");
                return c;
            });
            listView.ItemsSource = items;
            Content = new StackLayout { Children = { listView, signOutButton } };
        }

        static void AddItem(ListViewItems items, string name, string value)
        {
            var item = new ListViewItem();
            item.Add("Name", name);
            // A null value is stored as empty text so the bound label shows nothing.
            item.Add("Value", value ?? "");
            items.Add(item);
        }

        /// <summary>
        /// Signs the account out of its portal, removes it from its collection and saves the rest.
        /// The account is removed even when the portal cannot be reached.
        /// </summary>
        async Task SignOutAsync()
        {
            try
            {
                await GradeAPIManager.GetGradeAPI(p_credentials).APIBase.SignOutAsync(p_credentials);
            }
            catch (Exception)
            {
            }
            LoginCredentialsCollection credentialsCollection = p_credentials.Parent;
            // Found by UserId rather than by reference; -1 means the account is no longer in the
            // collection, and then nothing is removed or saved.
            int index = credentialsCollection.IndexOf(p_credentials.UserId);
            if (index > -1)
            {
                credentialsCollection.RemoveAt(index);
                AccountUtilities.SaveCredentials(credentialsCollection);
            }
            // Invoked whether or not anything was removed, so the caller always receives the
            // collection as it now stands.
            p_credentialsChanged?.Invoke(credentialsCollection);
        }
    }
}
