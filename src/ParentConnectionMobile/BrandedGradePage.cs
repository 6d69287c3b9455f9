/*
 * Loads district branding from the context's URI, applies its colors to AppStyle, then shows
 * either a login view or a grouped list of students for each stored account. LoadContextAsync must
 * run first: it stores the context and creates the student group collection that
 * InitCredentialsAsync and the callbacks use. InitCredentialsAsync requests students for each
 * account in turn, and OnGetStudents adds one StudentGroup per successful response. OnLoginFailed
 * drops rejected accounts, and OnError replaces the page content with a retry view. All views
 * share one vertical layout, and DisplayView shows one of them at a time.
 */
using Telranix.Grades;
using Telranix.Grades.Models;
using ParentConnectionMobile.MobileUI;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// BrandedGradePage
    /// </summary>
    public class BrandedGradePage : ContentPage, INavigationContextPage
    {
        /// <summary>
        /// Set by LoadContextAsync; the toolbar handler, login view setup and Android tab colors
        /// read its NavigationPage.
        /// </summary>
        Context p_context;
        public Context Context
        {
            get { return p_context; }
        }

        LoadingView p_loadingView;
        StackLayout p_baseLayout;
        ListView p_listView;
        LoginView p_loginView;
        /// <summary>
        /// The grouped ItemsSource of the list view, holding one group per account; it is created
        /// only in LoadContextAsync, when the district has URLs.
        /// </summary>
        ObservableCollectionFast<StudentGroup> p_studentGroups;
        LoginCredentialsCollection p_credentialsCollection;
        /// <summary>
        /// Replaced by the branding title when that title is non-empty; shown while no account is
        /// stored.
        /// </summary>
        string loginTitle = "Sign In";

        /// <summary>
        /// BrandedGradePage
        /// </summary>
        public BrandedGradePage()
        {
            p_baseLayout = new StackLayout();
            p_baseLayout.Orientation = StackOrientation.Vertical;
            p_baseLayout.VerticalOptions = LayoutOptions.FillAndExpand;
            p_baseLayout.HorizontalOptions = LayoutOptions.FillAndExpand;

            p_loadingView = new LoadingView();
            p_loadingView.VerticalOptions = LayoutOptions.FillAndExpand;
            p_loadingView.IsVisible = false;
            p_baseLayout.Children.Add(p_loadingView);

            Content = p_baseLayout;

            // Starts with a blank title; InitCredentialsAsync later sets either "Students" or the
            // login title.
            SetTitle("  ");
        }

        void DisplayLoadingView()
        {
            DisplayView(p_loadingView);
        }

        /// <summary>
        /// DisplayView
        /// </summary>
        void DisplayView(View view)
        {
            foreach (var v in p_baseLayout.Children)
            {
                if (v != view)
                    v.IsVisible = false;
            }
            foreach (var v in p_baseLayout.Children)
            {
                if (v == view)
                    v.IsVisible = true;
            }
        }

        /// <summary>
        /// ShouldCreateNavigationPage
        /// </summary>
        public bool ShouldCreateNavigationPage()
        {
            return true;
        }

        /// <summary>
        /// LoadContextAsync
        /// </summary>
        public async Task LoadContextAsync(Context context)
        {
            // The context is stored before the first await, so it is available to the later steps
            // and callbacks.
            p_context = context;

            DisplayLoadingView();

            // The request path is the context URI's path and query; the response supplies the
            // district, an optional test district, the title and the colors.
            BrandedGradeInfo branding = await context.APIClient.GetObjectAsync<BrandedGradeInfo>(context.Uri.PathAndQuery);

            Districts districtsCollection = new Districts();
            var district = districtsCollection.Add(branding);

            if (branding.TestDistrict != null)
                districtsCollection.TestDistrict = new TestDistrict(districtsCollection, branding.TestDistrict);

            string title = branding.Title;
            if (!string.IsNullOrEmpty(title))
                loginTitle = title;

            // Each color overrides the AppStyle value only when the branding supplies a non-empty
            // string.
            if (!string.IsNullOrEmpty(branding.HighlightColor))
                AppStyle.HighlightColor = branding.HighlightColor;

            if (!string.IsNullOrEmpty(branding.StudentHeaderBackgroundColor))
                AppStyle.StudentHeaderBackgroundColor = branding.StudentHeaderBackgroundColor;

            if (!string.IsNullOrEmpty(branding.StudentHeaderTextColor))
                AppStyle.StudentHeaderTextColor = branding.StudentHeaderTextColor;

            if (!string.IsNullOrEmpty(branding.LoginMessageTextColor))
                AppStyle.LoginMessageTextColor = branding.LoginMessageTextColor;

            if (!string.IsNullOrEmpty(branding.TextColor))
                AppStyle.TextColor = branding.TextColor;

            if (!string.IsNullOrEmpty(branding.DetailTextColor))
                AppStyle.DetailTextColor = branding.DetailTextColor;

            if (!string.IsNullOrEmpty(branding.EmailLinkTextColor))
                AppStyle.EmailLinkTextColor = branding.EmailLinkTextColor;

            if (!string.IsNullOrEmpty(branding.ValueTextColor))
                AppStyle.ValueTextColor = branding.ValueTextColor;

            // Accounts are loaded only when the district has URLs; otherwise the page stays on the
            // loading view.
            if (district.Urls.Count > 0)
            {
                p_studentGroups = new ObservableCollectionFast<StudentGroup>();
                var credentialsCollection = AccountUtilities.LoadCredentials(district.Districts);

                await InitCredentialsAsync(credentialsCollection);
            }
        }

        /// <summary>
        /// Rebuilds the page for the given account collection. With accounts, it shows the loading
        /// view and requests students; with none, it shows the login view. The collection is stored
        /// for the settings page and for RetryLoad.
        /// </summary>
        async Task InitCredentialsAsync(LoginCredentialsCollection credentialsCollection)
        {
            p_credentialsCollection = credentialsCollection;
            // Clears the groups and toolbar from earlier credentials so that accounts are not
            // duplicated. The list view leaves the layout and InitListView builds a new one.
            p_studentGroups.Clear();
            ToolbarItems.Clear();
            if (p_listView != null)
                p_baseLayout.Children.Remove(p_listView);
            p_listView = null;

            if (credentialsCollection.Count > 0)
            {
                SetTitle("Students");

                DisplayLoadingView();

                foreach (var c in new System.Collections.Generic.List<LoginCredentials>(credentialsCollection))
                {
                    // Requests run one after another, over a copy: OnLoginFailed removes a rejected
                    // account meanwhile. Each successful response adds its own group through OnGetStudents.
                    await GradeAPIManager.GetGradeAPI(c).GetStudentsAsync(c, this, OnGetStudents, OnError, OnLoginFailed);
                }
            }
            else
            {
                SetTitle(loginTitle);

                // The login view is created once and reused on later passes through this branch.
                if (p_loginView == null)
                {
                    p_loginView = await LoginView.Create(this, credentialsCollection);
                    p_loginView.ParentNavigationPage = Context.NavigationPage;
                    // A successful login goes to OnLogin, which replaces any group the same user
                    // already has.
                    p_loginView.OnStudentsReceived = OnLogin;
                    p_loginView.IsVisible = false;
                    p_baseLayout.Children.Add(p_loginView);
                }

                DisplayView(p_loginView);
            }
        }

        /// <summary>
        /// Set the title on the Navigation bar
        /// </summary>
        void SetTitle(string title)
        {
            // Assigns only when the text differs, which avoids a redundant Title change.
            if (!string.Equals(title, Title, StringComparison.Ordinal))
                Title = title;
        }

        /// <summary>
        /// Opens the settings page; its changes return through OnCredentialsChanged, which is both
        /// passed to the constructor and assigned to the field.
        /// </summary>
        public void OnToolbarClicked()
        {
            var settingsPage = new BrandedGradeSettingsPage(Context.NavigationPage, p_credentialsCollection, OnCredentialsChanged);
            settingsPage.OnCredentialsChanged = OnCredentialsChanged;
            Navigation.PushAsync(settingsPage);
        }

        /// <summary>
        /// OnCredentialsChanged
        /// </summary>
        async void OnCredentialsChanged(LoginCredentialsCollection credentialsCollection)
        {
            await InitCredentialsAsync(credentialsCollection);
        }

        /// <summary>
        /// OnLogin
        /// </summary>
        void OnLogin(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Students students)
        {
            RemoveStudentGroup(credentials.UserId);
            OnGetStudents(credentials, page, gradeAPI, students);
        }

        /// <summary>
        /// On the first call it creates the grouped list and adds it hidden to the layout; later
        /// calls only rebind the source. Either way the list is then shown. The Settings toolbar
        /// item is added only while the toolbar is empty, so repeated calls do not duplicate it.
        /// </summary>
        public void InitListView()
        {
            SetTitle("Students");
            if (ToolbarItems.Count == 0)
                ToolbarItems.Add(new ToolbarItem("Settings", "", OnToolbarClicked));

            if (p_listView == null)
            {
                p_listView = new ListView(CachingStrategy.DefaultCachingStrategy);
                p_listView.IsGroupingEnabled = true;
                // Group headers show StudentGroup.Name, which is "Account: " followed by the
                // username.
                p_listView.GroupDisplayBinding = new Binding(nameof(StudentGroup.Name));
                p_listView.ItemTemplate = new DataTemplate(() =>
                {
                    Xamarin.Forms.ViewCell viewCell = new Xamarin.Forms.ViewCell();
                    Xamarin.Forms.StackLayout c = new Xamarin.Forms.StackLayout();
                    c.VerticalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
                    c.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
                    c.Padding = new Thickness(15, 0, 15, 0);

                    Xamarin.Forms.Label nameLabel = AppStyle.BoundLabel(LabelStyle.LargeTitle, nameof(StudentGroupItem.Name));
                    nameLabel.VerticalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
                    nameLabel.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
                    nameLabel.VerticalTextAlignment = TextAlignment.Center;
                    c.Children.Add(nameLabel);

                    viewCell.View = c;
                    return viewCell;
                });
                // Choosing a student pushes a StudentPage built from that student's account
                // credentials; the selection is then cleared, so the same row can be chosen again.
                p_listView.ItemSelected += (sender, e) =>
                {
                    if (p_listView.SelectedItem != null)
                    {
                        if (p_listView.SelectedItem is StudentGroupItem)
                        {
                            Student student = ((StudentGroupItem)p_listView.SelectedItem).Student;
                            LoginCredentials c = student.Students.Credentials;

                            GradeAPIManager gradeAPI = GradeAPIManager.GetGradeAPI(c);
                            StudentPage studentPage = new StudentPage(false, gradeAPI, c, student);

                            // Tab colors are set per platform: a fixed tint on iOS, and the
                            // navigation bar colors on Android, where the bar text color is copied
                            // only when it is not white. Other platforms keep their defaults.
                            switch (Device.OS)
                            {
                                case TargetPlatform.iOS:
                                    studentPage.TintColor = Color.FromHex("#FF8500");
                                    break;
                                case TargetPlatform.Android:
                                    studentPage.TabBackgroundColor = Context.NavigationPage.BarBackgroundColor;
                                    if (Context.NavigationPage.BarTextColor != Color.White)
                                        studentPage.BarTextColor = Context.NavigationPage.BarTextColor;
                                    break;
                            }

                            Navigation.PushAsync(studentPage);
                        }
                        p_listView.SelectedItem = null;
                    }
                };

                p_listView.ItemsSource = p_studentGroups;

                p_listView.IsVisible = false;
                p_baseLayout.Children.Add(p_listView);
            }
            else
                p_listView.ItemsSource = p_studentGroups;

            DisplayView(p_listView);
        }

        /// <summary>
        /// Walks backward so that RemoveAt does not skip the element that shifts into the removed
        /// slot; user ids match ignoring case.
        /// </summary>
        void RemoveStudentGroup(string userId)
        {
            for (int i = p_studentGroups.Count - 1; i >= 0; i--)
            {
                if (string.Equals(p_studentGroups[i].UserId, userId, StringComparison.OrdinalIgnoreCase))
                    p_studentGroups.RemoveAt(i);
            }
        }

        /// <summary>
        /// OnGetStudents
        /// </summary>
        void OnGetStudents(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Students students)
        {
            // Makes sure the list exists and is visible before the new group is added.
            InitListView();

            p_studentGroups.Add(new StudentGroup(students));
        }

        /// <summary>
        /// OnError
        /// </summary>
        void OnError(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Exception ex)
        {
            // Replaces the whole page content, which detaches the base layout until RetryLoad puts
            // it back.
            Content = new ErrorView(ex.Message, "Try Again", RetryLoad);
        }

        /// <summary>
        /// RetryLoad
        /// </summary>
        Task RetryLoad()
        {
            // Restores the base layout, then reloads from the most recently stored credentials.
            Content = p_baseLayout;
            return InitCredentialsAsync(p_credentialsCollection);
        }

        /// <summary>
        /// OnLoginFailed
        /// </summary>
        public void OnLoginFailed(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Exception ex)
        {
            // Drops the rejected account from its parent collection and saves the change, so it is
            // not tried again on the next launch. With no account left the login view shows.
            LoginCredentialsCollection credentialsCollection = credentials.Parent;
            // The account is looked up by user id; if it is no longer in the collection, nothing
            // happens.
            int index = credentialsCollection.IndexOf(credentials.UserId);
            if (index > -1)
            {
                credentialsCollection.RemoveAt(index);
                AccountUtilities.SaveCredentials(credentialsCollection);
                // Only removing the last account triggers a rebuild, and that rebuild shows the
                // login view.
                if (credentialsCollection.Count == 0)
                    OnCredentialsChanged(credentialsCollection);
            }
        }

        /// <summary>
        /// OnLogin
        /// </summary>
        public void OnLogin()
        {

        }
    }//	class

    /// <summary>
    /// StudentGroup
    /// </summary>
    public class StudentGroup : ReadOnlyList<StudentGroupItem>
    {
        string p_name;
        public string Name
        {
            get { return p_name; }
        }

        string p_userId;
        public string UserId
        {
            get { return p_userId; }
        }

        Students p_students;
        public Students Students
        {
            get { return p_students; }
        }

        /// <summary>
        /// StudentGroup
        /// </summary>
        /// <param name="students"></param>
        public StudentGroup(Students students)
        {
            p_userId = students.Credentials.UserId;
            p_name = "Account: " + students.Credentials.Username;
            p_students = students;

            foreach (var student in students)
            {
                Add(new StudentGroupItem(student));
            }
        }
    }

    /// <summary>
    /// StudentGroupItem
    /// </summary>
    public class StudentGroupItem
    {
        Student p_student;
        public Student Student
        {
            get { return p_student; }
        }

        public string Name
        {
            get { return p_student.Name.OriginalString; }
        }

        /// <summary>
        /// StudentGroupItem
        /// </summary>
        /// <param name="student"></param>
        public StudentGroupItem(Student student)
        {
            p_student = student;
        }
    }
}
