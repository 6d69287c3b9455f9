/*
 * Lists a student's assignments for the chosen selection, Recent or Upcoming, under due-date
 * headings. Nothing is fetched until OnShow first runs, which loads Recent; each button click
 * fetches again. Only the inner p_list content is swapped between loading, list and error views,
 * so the two buttons stay on screen throughout.
 */
using System;
using System.Collections.Generic;
using Telranix.Grades;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// A student's recent or upcoming assignments, grouped by due date.
    /// </summary>
    public class AssignmentsPage : ContentPage, IStudentPage
    {
        LoginCredentials p_credentials;
        GradeAPIManager p_gradeAPI;
        Student p_student;
        /// <summary>
        /// Set on the first OnShow, so later shows keep the current list instead of fetching again.
        /// </summary>
        bool p_initialized;
        ContentView p_list = new ContentView() { VerticalOptions = LayoutOptions.FillAndExpand, Content = new LoadingView() };
        Button p_recentButton = new Button() { Text = "Recent" };
        Button p_upcomingButton = new Button() { Text = "Upcoming" };

        /// <summary>
        /// Paging flags of IStudentPage; this page does not read them itself.
        /// </summary>
        public bool IsCurrentPage { get; set; }
        public bool IsNextPage { get; set; }
        public bool IsPreviousPage { get; set; }

        public AssignmentsPage(LoginCredentials credentials, GradeAPIManager gradeAPI, Student student)
        {
            p_credentials = credentials;
            p_gradeAPI = gradeAPI;
            p_student = student;
            Title = "Assignments";
            p_recentButton.Clicked += (sender, e) => Show(AssignmentSelection.Recent);
            p_upcomingButton.Clicked += (sender, e) => Show(AssignmentSelection.Upcoming);
            var buttons = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Children = { p_recentButton, p_upcomingButton } };
            Content = new StackLayout() { Children = { buttons, p_list } };
        }

        public bool IsInitialized()
        {
            return p_initialized;
        }

        public void OnShow()
        {
            if (!p_initialized)
            {
                p_initialized = true;
                Show(AssignmentSelection.Recent);
            }
        }

        /// <summary>
        /// Nothing is ever deferred on this page, so IsDeferred stays false.
        /// </summary>
        public void OnDefer()
        {
        }

        public bool IsDeferred()
        {
            return false;
        }

        void Show(AssignmentSelection selection)
        {
            // The button for the selection now shown is disabled, so pressing Recent while Recent
            // is listed is not possible.
            p_recentButton.IsEnabled = selection != AssignmentSelection.Recent;
            p_upcomingButton.IsEnabled = selection != AssignmentSelection.Upcoming;
            p_list.Content = new LoadingView();
            p_gradeAPI.GetAssignmentsAsync(p_credentials, this, p_student, selection, OnAssignmentsReceived, OnError, OnError);
        }

        void OnAssignmentsReceived(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Student student, Assignments assignments)
        {
            if (assignments.Count == 0)
            {
                p_list.Content = new ErrorView("No assignments found.");
                return;
            }
            var groups = new List<ListGroup>();
            foreach (Assignment assignment in assignments)
            {
                string dueDateGroup = assignment.GetDueDateGroup();
                // A new heading starts only when the due-date group differs from the previous
                // assignment's. The grouping therefore relies on the assignments arriving ordered
                // by due date: groups A, A, B, A give three headings, with the last A repeated.
                if (groups.Count == 0 || groups[groups.Count - 1].Title != dueDateGroup)
                {
                    groups.Add(new ListGroup(dueDateGroup));
                }
                // Class, category and note each go on their own line, with empty ones left out.
                string detail = AssignmentGradesPage.Join(Environment.NewLine, assignment.ClassName, assignment.CategoryName, assignment.Note);
                groups[groups.Count - 1].Add(new ListRow(assignment.Name, detail, assignment.GradeReceived, assignment));
            }
            p_list.Content = ListRow.CreateListView(groups, true);
        }

        void OnError(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Exception ex)
        {
            p_list.Content = new ErrorView(ex);
        }
    }
}
