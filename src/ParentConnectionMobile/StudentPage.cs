/*
 * Builds a student's tab bar from the tabs the grade API's settings allow, with a single error tab
 * when none is allowed. Each added tab is mapped to its StudentPageTypes value so the tab last
 * shown can be saved in user preferences and restored the next time the page is built. Tabs
 * implementing IStudentPage load only when shown: ShowPage flags the current tab and calls OnShow,
 * both for the first tab and on every later tab change.
 */
using System;
using System.Collections.Generic;
using Telranix.Grades;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    public enum StudentPageTypes
    {
        Grades = 0,
        Attendance,
        Assignments,
    }

    /// <summary>
    /// A page of a student's tabs, loaded lazily: OnShow when it is shown, OnDefer to load ahead.
    /// </summary>
    public interface IStudentPage
    {
        bool IsCurrentPage { get; set; }
        bool IsNextPage { get; set; }
        bool IsPreviousPage { get; set; }
        bool IsInitialized();
        void OnShow();
        void OnDefer();
        bool IsDeferred();
    }

    /// <summary>
    /// One student's tabs: Grades, Assignments and Attendance, as far as the portal shows them.
    /// It opens on the tab last shown.
    /// </summary>
    public class StudentPage : TabbedPage
    {
        /// <summary>
        /// Preference key holding the name of a StudentPageTypes member, written by ShowPage and
        /// parsed by GetLastPageType.
        /// </summary>
        const string LastPageTypeKey = "LastStudentPageType";

        /// <summary>
        /// Keyed by the child actually added to Children, which is the wrapping navigation page
        /// when createNavigationPages is set.
        /// </summary>
        Dictionary<Page, StudentPageTypes> p_pageTypes = new Dictionary<Page, StudentPageTypes>();

        public Color TintColor
        {
            get { return SelectedTabColor; }
            set { SelectedTabColor = value; }
        }

        public Color TabBackgroundColor
        {
            get { return BarBackgroundColor; }
            set { BarBackgroundColor = value; }
        }

        public StudentPage(bool createNavigationPages, GradeAPIManager gradeAPI, LoginCredentials credentials, Student student)
            : this(createNavigationPages, gradeAPI, credentials, student, null, null)
        {
        }

        /// <summary>
        /// Grades or attendance events already fetched are shown without fetching again. With
        /// createNavigationPages each tab gets its own navigation page; otherwise the tabs push onto
        /// the navigation page this page is in.
        /// </summary>
        public StudentPage(bool createNavigationPages, GradeAPIManager gradeAPI, LoginCredentials credentials, Student student, Grades grades, AttendanceEvents attendanceEvents)
        {
            Title = student.Name.OriginalString;
            GradeAPIBase api = gradeAPI.APIBase;
            if (api.ShowGrades)
            {
                AddPage(createNavigationPages, new GradePage(credentials, gradeAPI, student, grades), StudentPageTypes.Grades);
            }
            if (api.ShowRecentAssignments)
            {
                AddPage(createNavigationPages, new AssignmentsPage(credentials, gradeAPI, student), StudentPageTypes.Assignments);
            }
            if (api.ShowAttendance)
            {
                AddPage(createNavigationPages, new AttendancePage(credentials, gradeAPI, student, attendanceEvents), StudentPageTypes.Attendance);
            }
            if (Children.Count == 0)
            {
                // This tab gets no entry in p_pageTypes.
                Children.Add(new ErrorPage(Title, "There is nothing to show for this student."));
            }
            StudentPageTypes lastPageType = GetLastPageType();
            // If the saved type's tab was not added because the API hides it, CurrentPage stays on
            // the tab already current; for example a saved Attendance with ShowAttendance false
            // leaves the first added tab showing.
            foreach (var item in p_pageTypes)
            {
                if (item.Value == lastPageType)
                {
                    CurrentPage = item.Key;
                }
            }
            // Called directly because CurrentPage was set before the handler below is attached, so
            // no change event covers the first tab shown.
            ShowPage(CurrentPage);
            CurrentPageChanged += (sender, e) => ShowPage(CurrentPage);
        }

        void AddPage(bool createNavigationPages, Page page, StudentPageTypes pageType)
        {
            Page child = createNavigationPages ? new NavigationPage(page) { Title = page.Title } : page;
            p_pageTypes[child] = pageType;
            Children.Add(child);
        }

        void ShowPage(Page page)
        {
            // A wrapped tab is unwrapped to its root page, since that page, not the navigation
            // page, carries IStudentPage.
            IStudentPage studentPage = (page is NavigationPage ? ((NavigationPage)page).RootPage : page) as IStudentPage;
            if (studentPage != null)
            {
                // The lookup uses the page as added, wrapper included, matching how AddPage keyed
                // the dictionary.
                UserPrefs.SetValue(LastPageTypeKey, p_pageTypes[page].ToString());
                studentPage.IsCurrentPage = true;
                studentPage.OnShow();
            }
        }

        public static StudentPageTypes GetLastPageType()
        {
            StudentPageTypes pageType;
            // An empty or unparsable saved value falls back to Grades.
            return Enum.TryParse(UserPrefs.GetValue(LastPageTypeKey), out pageType) ? pageType : StudentPageTypes.Grades;
        }
    }
}
