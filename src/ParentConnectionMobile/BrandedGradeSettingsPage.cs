/*
 * A settings page that lists one "Manage Account" row per stored account, followed by an "Add
 * account" row. Choosing an account opens a UserPage, and choosing the last row opens a login
 * page. Both report changes through CredentialsChanged, which pops the top page, rebuilds the rows
 * from the new collection and passes that collection to the OnCredentialsChanged delegate. Init
 * can run repeatedly: the list view is created once, and only its source is replaced.
 */
using System;
using Xamarin.Forms;
using ParentConnectionMobile.MobileUI;
using Telranix.Grades;
using Telranix.Grades.Models;

namespace ParentConnectionMobile
{
    /// <summary>
    /// BrandedGradeSettingsPage
    /// </summary>
    public class BrandedGradeSettingsPage : ContentPage
    {
        NavigationPage p_navigationPage;

        /// <summary>
        /// Public, so the creator can also set it after construction; it is invoked with the
        /// updated collection.
        /// </summary>
        public CredentialsChangedDelegate OnCredentialsChanged;
        LoginCredentialsCollection p_credentials;
        ListView p_listView;

        /// <summary>
        /// BrandedGradeSettingsPage
        /// </summary>
        public BrandedGradeSettingsPage(NavigationPage navigationPage, LoginCredentialsCollection credentials, CredentialsChangedDelegate onCredentialsChanged)
        {
            p_navigationPage = navigationPage;
            OnCredentialsChanged = onCredentialsChanged;
            Init(credentials);
        }

        /// <summary>
        /// CredentialsChanged
        /// </summary>
        void CredentialsChanged(LoginCredentialsCollection credentials)
        {
            // Pops the page that reported the change before the rows are rebuilt.
            Navigation.PopAsync();
            Init(credentials);
            // Exceptions thrown by the delegate are caught and discarded, so the rebuilt list
            // stays in place either way.
            try
            {
                if (OnCredentialsChanged != null)
                    OnCredentialsChanged.Invoke(credentials);
            }
            catch
            {
            }
        }

        /// <summary>
        /// OnLogin
        /// </summary>
        void OnLogin(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Students students)
        {
            // Passes the credentials' parent collection, so the whole set is redisplayed and
            // forwarded.
            CredentialsChanged(credentials.Parent);
        }

        /// <summary>
        /// Init
        /// </summary>
        public void Init(LoginCredentialsCollection credentials)
        {
            p_credentials = credentials;
            InitListView();

            var items = new ListViewItems();

            foreach (var c in credentials)
            {
                var i = new ListViewItem();
                i.Context = c;
                i.Add("Name", "Manage Account");
                i.Add("Value", c.Username);
                i.Add("Type", "User");
                items.Add(i);
            }
            // The final row has a null Context, and the selection handler treats that as "Add
            // account".
            var b = new ListViewItem();
            b.Context = null;
            b.Add("Name", "Add account");
            b.Add("Value", "");
            b.Add("Type", "Login");
            items.Add(b);

            p_listView.ItemsSource = items;
        }

        void InitListView()
        {
            if (p_listView == null)
            {
                p_listView = new ListView(CachingStrategy.DefaultCachingStrategy);
                p_listView.ItemTemplate = new DataTemplate(() =>
                {
                    NameValueCell c = new NameValueCell();
                    // The bindings use indexer paths that read the "Name" and "Value" entries
                    // added in Init.
                    c.SetNameBinding("[Name]");
                    c.SetValueBinding("[Value]");
                    return c;
                });
                p_listView.ItemSelected += async (sender, e) =>
                {
                     if (p_listView.SelectedItem != null)
                     {
                        if (p_listView.SelectedItem is ListViewItem)
                        {
                            var item = (ListViewItem)p_listView.SelectedItem;
                            // A row whose Context is LoginCredentials opens that account; any
                            // other row, including "Add account", opens a login page for the
                            // current collection.
                            if (item.Context != null && item.Context is LoginCredentials)
                            {
                                var page = new UserPage((LoginCredentials)item.Context, CredentialsChanged);
                                await Navigation.PushAsync(page);
                            }
                            else
                            {
                                var page = await LoginPage.Create(p_credentials);
                                page.LoginView.ParentNavigationPage = p_navigationPage;
                                page.OnLogin = OnLogin;
                                page.Title = "Sign In";
                                await Navigation.PushAsync(page);
                            }
                        }
                        // Clearing the selection lets the same row be chosen again.
                        p_listView.SelectedItem = null;
                     }
                };
                Content = p_listView;
            }
        }

    }//	class
}
