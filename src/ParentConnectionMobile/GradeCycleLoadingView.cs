/*
 * Builds one grading cycle's course list the first time the page is shown, or ahead of time
 * through OnDefer, and puts it in place of the loading view. Each row is a ListRow whose Item is
 * the CycleGrade it came from; the selection handler casts it back to open that grade's
 * assignments. A pull-to-refresh does not reload the list itself; it only raises Refresh, so
 * whoever subscribes has to do the reloading.
 */
using System;
using System.Collections.Generic;
using Telranix.Grades;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// One grading cycle's page: each course with its grade. It shows a loading view until it is
    /// shown (or loaded ahead by OnDefer). Pulling
    /// the list down raises Refresh; tapping a grade that has details opens its assignments.
    /// </summary>
    public class GradeCycleLoadingView : ContentView, IStudentPage
    {
        LoginCredentials p_credentials;
        GradeAPIManager p_gradeAPI;
        Cycle p_cycle;
        /// <summary>
        /// Set once on the first OnShow so that Load runs only once; nothing here ever clears it,
        /// so repeated shows keep the first list.
        /// </summary>
        bool p_initialized;
        /// <summary>
        /// Marks a page that was built ahead by OnDefer instead of being shown; it is never reset
        /// here.
        /// </summary>
        bool p_deferred;

        public event Action Refresh;

        public bool IsCurrentPage { get; set; }
        public bool IsNextPage { get; set; }
        public bool IsPreviousPage { get; set; }

        public GradeCycleLoadingView(LoginCredentials credentials, GradeAPIManager gradeAPI, Cycle cycle)
        {
            p_credentials = credentials;
            p_gradeAPI = gradeAPI;
            p_cycle = cycle;
            Content = new LoadingView();
        }

        public bool IsInitialized()
        {
            return p_initialized;
        }

        public bool IsDeferred()
        {
            return p_deferred;
        }

        /// <summary>
        /// Only the first call builds anything, so the list reflects p_cycle.Grades as they were at
        /// that moment.
        /// </summary>
        public void OnShow()
        {
            if (!p_initialized)
            {
                p_initialized = true;
                Load();
            }
        }

        /// <summary>
        /// The flag is set before OnShow, so IsDeferred returns true even when the page had already
        /// been built by an earlier OnShow.
        /// </summary>
        public void OnDefer()
        {
            p_deferred = true;
            OnShow();
        }

        void Load()
        {
            var rows = new List<ListRow>();
            foreach (CycleGrade cycleGrade in p_cycle.Grades)
            {
                rows.Add(new ListRow(cycleGrade.CourseName, cycleGrade.CourseDetails, cycleGrade.GradeValue, cycleGrade));
            }
            // Passing false means a flat list, so rows can be plain ListRow objects and need no
            // ListGroup.
            ListView listView = ListRow.CreateListView(rows, false);
            listView.IsPullToRefreshEnabled = true;
            listView.Header = new Label() { Text = p_cycle.LongName, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center, Padding = new Thickness(5) };
            listView.RefreshCommand = new Command(() =>
            {
                // The spinner is turned off at once because this view loads nothing itself; the
                // actual work belongs to the Refresh subscriber.
                listView.IsRefreshing = false;
                Refresh?.Invoke();
            });
            listView.ItemSelected += (sender, e) =>
            {
                var row = e.SelectedItem as ListRow;
                // Clearing SelectedItem below raises ItemSelected again with a null item;
                // returning here stops that second pass.
                if (row == null)
                {
                    return;
                }
                // Clearing the selection lets the user tap the same row again later.
                listView.SelectedItem = null;
                // Load put the CycleGrade into Item, so this cast holds for every row in this
                // list.
                var cycleGrade = (CycleGrade)row.Item;
                // A grade without an ExternalId has no assignments to show, so tapping it does
                // nothing.
                if (cycleGrade.ExternalId != null)
                {
                    Navigation.PushAsync(new AssignmentGradesPage(p_credentials, p_gradeAPI, cycleGrade));
                }
            };
            Content = listView;
        }
    }
}
