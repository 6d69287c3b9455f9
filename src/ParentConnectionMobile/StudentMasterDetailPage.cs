/*
 * Builds the master-detail students screen for one signed-in account. The constructor turns the
 * accounts in the same collection into menu rows, records the account as last used, and fills the
 * detail with the default student's tabs or an error page. Picking a row either switches the
 * detail to another student, fetches another account's students and then replaces the whole main
 * page with a new instance for that account, or opens the login page to add an account.
 */
using System;
using System.Collections.Generic;
using Telranix.Grades;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// The students page: the menu lists the saved accounts, the current one with its students;
    /// the detail shows the student picked. The account shown is stored as "LastUserId", which
    /// the next start opens.
    /// </summary>
    public class StudentMasterDetailPage : MasterDetailPage
    {
        /// <summary>
        /// One menu row: a student of the current account, another account, or "Add Account".
        /// </summary>
        public class MenuItem
        {
            public string Text { get; set; }
            public string Detail { get; set; }
            /// <summary>
            /// Plain fields rather than properties because the cell binds only Text and Detail;
            /// these are read when the row is picked.
            /// </summary>
            public LoginCredentials Credentials;
            public Student Student;
        }

        GradeAPIManager p_gradeAPI;
        LoginCredentials p_credentials;
        ListView p_menu;

        public StudentMasterDetailPage(GradeAPIManager gradeAPI, LoginCredentials credentials, Students students)
            : this(gradeAPI, credentials, students, null, null)
        {
        }

        public StudentMasterDetailPage(GradeAPIManager gradeAPI, LoginCredentials credentials, Students students, Grades grades, AttendanceEvents attendanceEvents)
        {
            p_gradeAPI = gradeAPI;
            p_credentials = credentials;
            // Saved before the menu and detail are built, so an account whose detail ends up as an
            // error page is still the one the next start opens.
            UserPrefs.SetValue("LastUserId", credentials.UserId);

            var items = new List<MenuItem>();
            foreach (LoginCredentials c in credentials.Parent)
            {
                // Only the account this page was built for expands into one row per student, each
                // row keeping that account; every other account gets a single row under its
                // username.
                if (c == credentials)
                {
                    foreach (Student student in students)
                    {
                        items.Add(new MenuItem() { Text = student.Name.OriginalString, Detail = c.Username, Credentials = c, Student = student });
                    }
                }
                else
                {
                    items.Add(new MenuItem() { Text = c.Username, Detail = c.District.Name, Credentials = c });
                }
            }
            // This row has neither Credentials nor Student, which is how OnMenuItemSelected
            // recognises it.
            items.Add(new MenuItem() { Text = "Add Account" });

            var cell = new DataTemplate(typeof(TextCell));
            cell.SetBinding(TextCell.TextProperty, "Text");
            cell.SetBinding(TextCell.DetailProperty, "Detail");
            p_menu = new ListView() { ItemsSource = items, ItemTemplate = cell };
            p_menu.ItemSelected += OnMenuItemSelected;
            Master = new ContentPage() { Title = "Students", Content = p_menu };

            Student defaultStudent = gradeAPI.GetDefaultStudent(students);
            if (defaultStudent != null)
            {
                Detail = new NavigationPage(new StudentPage(false, gradeAPI, credentials, defaultStudent, grades, attendanceEvents));
            }
            else
            {
                Detail = new NavigationPage(new ErrorPage(credentials.Username, "No students were found for this account."));
            }
        }

        async void OnMenuItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as MenuItem;
            if (item == null)
            {
                return;
            }
            // Clearing the selection lets the same row be picked again; it raises ItemSelected
            // once more with a null item, which the check above ignores.
            p_menu.SelectedItem = null;
            // Closes the menu so the new detail is visible.
            IsPresented = false;
            if (item.Student != null)
            {
                Detail = new NavigationPage(new StudentPage(false, p_gradeAPI, p_credentials, item.Student));
            }
            else if (item.Credentials != null)
            {
                // A loading page fills the detail while the other account's students are fetched;
                // on success OnStudentsReceived replaces the whole main page, and either failure
                // callback shows an error detail instead.
                Detail = new NavigationPage(new ContentPage() { Title = item.Text, Content = new LoadingView() });
                await GradeAPIManager.GetGradeAPI(item.Credentials).GetStudentsAsync(item.Credentials, this, OnStudentsReceived, OnError, OnError);
            }
            else
            {
                Detail = new NavigationPage(await LoginPage.Create(p_credentials.Parent));
            }
        }

        void OnStudentsReceived(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Students students)
        {
            // The new page's constructor stores this account's UserId as LastUserId, so the switch
            // is remembered for the next start.
            App.ReplaceMainPage(new StudentMasterDetailPage(gradeAPI, credentials, students));
        }

        void OnError(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Exception ex)
        {
            Detail = new NavigationPage(new ErrorPage(credentials.Username, ex.Message));
        }
    }
}
