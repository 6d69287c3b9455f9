/*
 * Shows one student's grades as a swipeable carousel with one tab per grading cycle that has
 * grades. Grades come either from the constructor, already loaded, or from DisplayGrades, which
 * asks the grade API and receives the outcome through OnGradesReceived, OnError or OnLoginFailed.
 * p_gettingGrades blocks overlapping requests until one of those callbacks clears it.
 * p_selectedIndex carries the chosen tab across rebuilds, and on first load it defaults to a cycle
 * tab that has real grades. The page follows the student-page lifecycle so a parent carousel can
 * load it lazily, and it applies the same scheme to its own cycle tabs.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

using Telranix.Grades;
using System.Threading.Tasks;
using Galmeza;
using Galmeza.WebAPIClient;

namespace ParentConnectionMobile
{
    public class GradePage
        : ContentPage, IStudentPage
    {
        /// <summary>
        /// Does the fetching; the credentials and student below are passed to it on every request.
        /// </summary>
        private GradeAPIManager p_gradeAPI;
        private Telranix.Grades.Student p_currentStudent;
        private LoginCredentials p_credentials;
        /// <summary>
        /// True from the start of DisplayGrades until a result, error or login-failure callback
        /// runs; a second DisplayGrades call in that window does nothing.
        /// </summary>
        private bool p_gettingGrades;
        /// <summary>
        /// Tab to restore when the carousel is rebuilt; -1 means nothing is remembered, so
        /// OnGradesReceived picks a default tab.
        /// </summary>
        private int p_selectedIndex = -1;
        
        /// <summary>
        /// Null whenever Content is a loading or error view rather than the carousel, which makes
        /// GetSelectedIndex report -1.
        /// </summary>
        private PagedCarouselLayout p_carousel;
        /// <summary>
        /// Last grades received, kept so Redraw can rebuild the tabs without another request.
        /// </summary>
        private Telranix.Grades.Grades p_currentGrades;

        /// <summary>
        /// Preloaded grades are rendered at once and mark the page initialized, so a later OnShow
        /// will not fetch them again; with null grades the loading view stays until OnShow calls
        /// DisplayGrades.
        /// </summary>
        public GradePage(LoginCredentials credentials, GradeAPIManager gradeAPI, Telranix.Grades.Student currentStudent, Telranix.Grades.Grades grades)
        {
            p_gradeAPI = gradeAPI;
            p_currentStudent = currentStudent;
            p_credentials = credentials;
            Title = "Grades";
            NavigationPage.SetBackButtonTitle(this, " ");
            Padding = new Thickness(0, 0, 0, 0);

            p_carousel = null;
            this.Content = new LoadingView();

            if (grades != null)
            {
                p_initialized = true;
                OnGradesReceived(credentials, this, gradeAPI, currentStudent, grades);
            }
        }

        private void ToolbarRefresh()
        {
            // The index must be read before p_carousel is cleared, or it would always come back as
            // -1.
            p_selectedIndex = GetSelectedIndex();
            p_carousel = null;
            Content = new LoadingView();
            this.DisplayGrades();
        }

        /// <summary>
        /// Unlike ToolbarRefresh, the current carousel stays on screen while grades are fetched
        /// again; each cycle tab's Refresh event is wired here.
        /// </summary>
        private void Refresh()
        {
            p_selectedIndex = GetSelectedIndex();
            this.DisplayGrades();
        }

        /// <summary>
        /// Rebuilds the tabs from cached grades, for example after the layout changes; before any
        /// grades arrive it does nothing.
        /// </summary>
        private void Redraw()
        {
            if (this.p_currentGrades == null)
            {
                return;
            }
            p_selectedIndex = GetSelectedIndex();
            this.OnGradesReceived(p_credentials, this, this.p_gradeAPI, this.p_currentStudent, this.p_currentGrades);
        }

        private int GetSelectedIndex()
        {
            if (p_carousel != null)
            {
                return p_carousel.SelectedIndex;
            }
            return -1;
        }

        public bool IsCurrentPage { get; set; }
        public bool IsNextPage { get; set; }
        public bool IsPreviousPage { get; set; }

        private bool p_initialized;

        /// <summary>
        /// True once grades were supplied to the constructor or OnShow has started a fetch.
        /// </summary>
        public bool IsInitialized()
        {
            return p_initialized;
        }

        public void OnDefer()
        {
        }

        public bool IsDeferred()
        {
            return false;
        }

        /// <summary>
        /// Only the first call fetches, so selecting this page again in a parent carousel does not
        /// repeat the request.
        /// </summary>
        public void OnShow()
        {
            if (!p_initialized)
            {
                p_initialized = true;
                this.DisplayGrades();
            }
        }

        /// <summary>
        /// Returns at once while a request is pending; otherwise FinishedLoading stays false until
        /// OnGradesReceived has built the tabs.
        /// </summary>
        public async void DisplayGrades()
        {
            if (p_gettingGrades)
            {
                return;
            }

            p_gettingGrades = true;
            FinishedLoading = false;
            await this.p_gradeAPI.GetGradesAsync(p_credentials, this, this.p_currentStudent, new GradesReceivedCallback(OnGradesReceived), new OnErrorCallback(OnError), new LoginFailedCallback(OnLoginFailed));
        }

        public bool FinishedLoading { get; set; }

        /// <summary>
        /// Animation is switched off while the tabs are filled and the index is set, so the first
        /// selection is not animated, then switched on again before the carousel is shown.
        /// </summary>
        public void OnGradesReceived(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Telranix.Grades.Student student, Telranix.Grades.Grades grades)
        {
            p_currentGrades = grades;
            Cycles cycles = grades.Cycles;
            if (cycles.Count > 0)
            {
                PagedCarouselLayout pagedCarouselLayout = new PagedCarouselLayout();
                pagedCarouselLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
                pagedCarouselLayout.VerticalOptions = LayoutOptions.FillAndExpand;
                pagedCarouselLayout.OverlayPager = false;
                pagedCarouselLayout.SelectedIndexChanged += OnIndexChanged;
                pagedCarouselLayout.Animated = false;
                int showTabIndex = 0;
                foreach (Cycle cycle in cycles)
                {
                    // Cycles with an empty grade list get no tab, so tab indexes count only the
                    // cycles that were added.
                    if (cycle.Grades.Count > 0)
                    {
                        GradeCycleLoadingView cycleLayout = new GradeCycleLoadingView(credentials, gradeAPI, cycle);
                        cycleLayout.Refresh += this.Refresh;
                        pagedCarouselLayout.Children.Add(cycleLayout);
                        int childIndex = pagedCarouselLayout.Children.Count-1;
                        // The default-tab scan runs only when no index is remembered.
                        if (p_selectedIndex == -1)
                        {
                            int gradeCount = 0;
                            foreach (CycleGrade grade in cycle.Grades)
                            {
                                // Blank grade values are not counted. With cycles A (two graded
                                // entries), B (empty list, no tab) and C (cycle type, one graded
                                // entry), the tabs are 0 and 1 and the default becomes 1, the last
                                // qualifying tab.
                                if (string.IsNullOrWhiteSpace(grade.GradeValue))
                                {
                                    continue;
                                }
                                gradeCount++;
                            }
                            if (cycle.CycleGradeType == CycleGradeTypes.Cycle && gradeCount > 0)
                            {
                                showTabIndex = childIndex;
                            }
                        }
                    }
                }

                this.FinishedLoading = true;

                // A remembered index is kept as it is; only a first load takes the computed
                // default.
                if (p_selectedIndex == -1)
                {
                    p_selectedIndex = showTabIndex;
                }

                this.p_carousel = pagedCarouselLayout;

                if (pagedCarouselLayout.Children.Count > 0)
                {
                    int selectedIndex = pagedCarouselLayout.SelectedIndex;
                    // A remembered index outside the new tab count, for example after a refresh
                    // returns fewer cycles, falls back to the first tab.
                    if (p_selectedIndex > -1 && p_selectedIndex < pagedCarouselLayout.Children.Count)
                    {
                        pagedCarouselLayout.SelectedIndex = p_selectedIndex;
                    }
                    else
                    {
                        pagedCarouselLayout.SelectedIndex = 0;
                    }
                    // When the assignment leaves the index unchanged, SetCurrentIndex is called
                    // directly so the tab flags and loading still happen; otherwise the
                    // SelectedIndexChanged handler attached above is relied on.
                    if (selectedIndex == pagedCarouselLayout.SelectedIndex)
                    {
                        this.SetCurrentIndex(pagedCarouselLayout.SelectedIndex);
                    }
                }
                pagedCarouselLayout.Animated = true;

                this.Content = pagedCarouselLayout;
            }
            else
            {
                // With no cycles there is no carousel, so any later refresh starts from no
                // remembered tab.
                this.p_carousel = null;
                this.Content = new ErrorView("No grading cycles found.");

            }
            // Cleared on both branches so that Refresh or ToolbarRefresh can fetch again.
            p_gettingGrades = false;
        }

        private void OnIndexChanged(int index)
        {
            SetCurrentIndex(index);
        }

        /// <summary>
        /// Flags each child that implements IStudentPage by its distance from index. For index 3,
        /// tab 3 is shown at once if not yet initialized, tabs 2 and 4 are shown after a delay,
        /// tabs 1 and 5 are deferred if neither initialized nor deferred, and all others are only
        /// flagged. Children without the interface are skipped.
        /// </summary>
        private void SetCurrentIndex(int index)
        {
            try
            {
                PagedCarouselLayout carousel = this.p_carousel;
                if (carousel != null)
                {
                    List<IStudentPage> showPages = new List<IStudentPage>();
                    List<IStudentPage> deferPages = new List<IStudentPage>();
                    for (int i=0; i<carousel.Children.Count; i++)
                    {
                        var view = carousel.Children[i];
                        if (view is IStudentPage)
                        {
                            IStudentPage studentPage = (IStudentPage)view;
                            if (i == index)
                            {
                                studentPage.IsCurrentPage = true;
                                studentPage.IsNextPage = false;
                                studentPage.IsPreviousPage = false;
                                if (!studentPage.IsInitialized())
                                {
                                    // The current tab is shown on the main thread right away,
                                    // ahead of its neighbours.
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        try
                                        {
                                            studentPage.OnShow();
                                        }
                                        catch
                                        {
                                        }
                                    });
                                }
                            }
                            else if (i == index-1)
                            {
                                studentPage.IsCurrentPage = false;
                                studentPage.IsNextPage = false;
                                studentPage.IsPreviousPage = true;
                                if (!studentPage.IsInitialized())
                                {
                                    showPages.Add(studentPage);
                                }
                            }
                            else if (i == index+1)
                            {
                                studentPage.IsCurrentPage = false;
                                studentPage.IsNextPage = true;
                                studentPage.IsPreviousPage = false;
                                if (!studentPage.IsInitialized())
                                {
                                    showPages.Add(studentPage);
                                }
                            }
                            else
                            {
                                int delta = Math.Abs(index - i);
                                studentPage.IsCurrentPage = false;
                                studentPage.IsNextPage = false;
                                studentPage.IsPreviousPage = false;
                                if (delta == 2 && !studentPage.IsInitialized() && !studentPage.IsDeferred())
                                {
                                    deferPages.Add(studentPage);
                                }
                            }
                        }
                    }
                    if (showPages.Count > 0 || deferPages.Count > 0)
                    {
                        // The 800 ms wait runs on a pool thread so the UI is not blocked, then the
                        // neighbour work is handed back to the main thread.
                        Task.Factory.StartNew(() =>
                        {
                            System.Threading.Thread.Sleep(800);
                            try
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    foreach (IStudentPage studentPage in showPages)
                                    {
                                        studentPage.OnShow();
                                    }
                                    foreach (IStudentPage studentPage in deferPages)
                                    {
                                        studentPage.OnDefer();
                                    }
                                });
                            }
                            catch
                            {
                            }
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the carousel with an error view and clears the fetch flag so a later refresh
        /// can retry; OnLoginFailed below does the same.
        /// </summary>
        public void OnError(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Exception ex)
        {
            this.p_carousel = null;
            this.Content = new ErrorView(ex);

            p_gettingGrades = false;
        }
        public void OnLoginFailed(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Exception ex)
        {
            this.p_carousel = null;
            this.Content = new ErrorView(ex);

            p_gettingGrades = false;
        }
    }
}
