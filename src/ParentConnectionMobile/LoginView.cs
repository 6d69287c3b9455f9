using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telranix.Grades;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// Login to a district's portal: the district, parent or student where it has both, the
    /// school for a student, username and password. What the login page tells before login
    /// (messages, the username title, the schools) comes from its LoginStatus. A successful login
    /// adds and saves the account and hands its students to OnStudentsReceived; a rejected one
    /// shows the portal's message and saves nothing.
    /// </summary>
    public class LoginView : ContentView
    {
        public StudentsReceivedCallback OnStudentsReceived;

        /// <summary>
        /// The navigation page the view's page is shown in, when its caller has one.
        /// </summary>
        public NavigationPage ParentNavigationPage { get; set; }

        Page p_page;
        LoginCredentialsCollection p_credentialsCollection;
        LoginCredentials p_credentials;
        LoginStatus p_status;
        bool p_updating;
        Picker p_districtPicker = new Picker() { Title = "District" };
        Picker p_loginTypePicker = new Picker() { Title = "Login as" };
        Picker p_schoolPicker = new Picker() { Title = "School" };
        Label p_messageLabel = new Label();
        Label p_usernameLabel = new Label();
        Entry p_usernameEntry = new Entry();
        Entry p_passwordEntry = new Entry() { IsPassword = true, Placeholder = "Password" };
        Button p_loginButton = new Button() { Text = "Log In", IsEnabled = false };

        LoginView(Page page, LoginCredentialsCollection credentialsCollection)
        {
            p_page = page;
            p_credentialsCollection = credentialsCollection;
            p_districtPicker.ItemsSource = credentialsCollection.Districts.Select(d => d.Name).ToList();
            // Choices the view makes itself (p_updating) load nothing by their events.
            p_districtPicker.SelectedIndexChanged += async (sender, e) => { if (!p_updating) await SelectDistrictAsync(); };
            p_loginTypePicker.SelectedIndexChanged += async (sender, e) => { if (!p_updating) await SelectDistrictUrlAsync(); };
            p_loginButton.Clicked += async (sender, e) => await LoginAsync();

            var layout = new StackLayout() { Padding = new Thickness(20) };
            foreach (View view in new View[] { p_districtPicker, p_loginTypePicker, p_messageLabel, p_schoolPicker, p_usernameLabel, p_usernameEntry, p_passwordEntry, p_loginButton })
            {
                layout.Children.Add(view);
            }
            Content = new ScrollView() { Content = layout };
        }

        /// <summary>
        /// The first district is chosen at once, and its status loaded, before the view is given.
        /// </summary>
        public static async Task<LoginView> Create(Page page, LoginCredentialsCollection credentialsCollection)
        {
            var loginView = new LoginView(page, credentialsCollection);
            if (credentialsCollection.Districts.Count > 0)
            {
                loginView.p_updating = true;
                loginView.p_districtPicker.SelectedIndex = 0;
                loginView.p_updating = false;
                await loginView.SelectDistrictAsync();
            }
            return loginView;
        }

        District SelectedDistrict
        {
            get { return p_credentialsCollection.Districts[p_districtPicker.SelectedIndex]; }
        }

        async Task SelectDistrictAsync()
        {
            List<DistrictUrl> urls = SelectedDistrict.Urls;
            p_updating = true;
            p_loginTypePicker.ItemsSource = urls.Select(u => u.LoginType.ToString()).ToList();
            p_loginTypePicker.IsVisible = urls.Count > 1;
            p_loginTypePicker.SelectedIndex = urls.Count > 0 ? 0 : -1;
            p_updating = false;
            await SelectDistrictUrlAsync();
        }

        async Task SelectDistrictUrlAsync()
        {
            p_loginButton.IsEnabled = false;
            p_status = null;
            if (p_loginTypePicker.SelectedIndex < 0)
            {
                return;
            }
            District district = SelectedDistrict;
            DistrictUrl districtUrl = district.Urls[p_loginTypePicker.SelectedIndex];
            var credentials = new LoginCredentials(district, districtUrl, "", "");
            p_credentials = credentials;
            LoginStatus status = await GradeAPIManager.GetGradeAPI(credentials).APIBase.GetLoginStatusAsync(district, districtUrl);
            // A later choice may have replaced this one while its status loaded.
            if (p_credentials != credentials)
            {
                return;
            }
            p_status = status;
            p_messageLabel.Text = string.Join(Environment.NewLine, status.Messages);
            p_usernameLabel.Text = status.UsernameTitle;
            p_usernameEntry.Placeholder = status.UsernameTitle;
            p_schoolPicker.ItemsSource = status.Schools.Select(s => s.Name).ToList();
            p_schoolPicker.IsVisible = status.Schools.Count > 0;
            p_loginButton.IsEnabled = status.Enabled;
        }

        async Task LoginAsync()
        {
            LoginCredentials credentials = p_credentials;
            if (credentials == null || p_status == null)
            {
                return;
            }
            credentials.Username = (p_usernameEntry.Text ?? "").Trim();
            credentials.Password = p_passwordEntry.Text ?? "";
            if (p_schoolPicker.SelectedIndex > -1)
            {
                School school = p_status.Schools[p_schoolPicker.SelectedIndex];
                credentials.SchoolId = school.Id;
                credentials.SchoolName = school.Name;
            }
            p_loginButton.IsEnabled = false;
            p_messageLabel.Text = "";
            await GradeAPIManager.GetGradeAPI(credentials).GetStudentsAsync(credentials, p_page, OnLogin, OnError, OnError);
        }

        void OnLogin(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Students students)
        {
            int index = p_credentialsCollection.IndexOf(credentials.UserId);
            if (index > -1)
            {
                p_credentialsCollection.RemoveAt(index);
            }
            p_credentialsCollection.Add(credentials);
            AccountUtilities.SaveCredentials(p_credentialsCollection);
            // The next login through this view is another account.
            p_credentials = new LoginCredentials(credentials.District, credentials.DistrictUrl, "", "");
            p_passwordEntry.Text = "";
            p_loginButton.IsEnabled = true;
            OnStudentsReceived?.Invoke(credentials, page, gradeAPI, students);
        }

        void OnError(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Exception ex)
        {
            p_messageLabel.Text = ex.Message;
            p_loginButton.IsEnabled = true;
        }
    }
}
