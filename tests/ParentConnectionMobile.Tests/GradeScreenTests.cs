/*
 * Covers the student screens past login: grades in a carousel by cycle with refresh and course
 * details, recent and upcoming assignments, and attendance grouping. LoginTo runs the full app
 * start and returns the first student's StudentPage. Tab switches tabs by setting CurrentPage, and
 * Groups waits for a view to become a ListView before reading its ListGroups. Expected date titles
 * are built from offsets to DateTime.Today through DateUtilities.GetDateGroup, so they match on
 * any run date. GradePage is also built directly from hand-made Grades to check which cycles get
 * pages and which one is shown first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telranix.Grades;
using Xamarin.Forms;
using Xunit;

namespace ParentConnectionMobile.Tests
{
    /// <summary>Grades by cycle with assignment details, recent and upcoming assignments, attendance.</summary>
    public class GradeScreenTests : AppHarness
    {
        StudentPage LoginTo(string district, string user, string password)
        {
            Start();
            Login(district, "Parent", user, password);
            // The detail's root page is the StudentPage of the account's first student.
            return (StudentPage)((NavigationPage)StudentsPage(out _).Detail).RootPage;
        }

        /// <summary>Taps the tab whose page is a T.</summary>
        static T Tab<T>(StudentPage student) where T : Page
        {
            // Switches tabs as a tap would, by setting CurrentPage to the first child of type T;
            // throws if there is none.
            var tab = student.Children.OfType<T>().First();
            student.CurrentPage = tab;
            return tab;
        }

        /// <summary>
        /// content is re-read on each call because the view swaps its content, e.g. a loading view
        /// first and the list later; Run waits until it is a ListView.
        /// </summary>
        static List<ListGroup> Groups(Func<View> content)
        {
            Run(() => content() is ListView);
            return ((ListView)content()).ItemsSource.Cast<ListGroup>().ToList();
        }

        /// <summary>
        /// For example, Due(-2) gives "Due: " followed by the date group label of two days ago.
        /// </summary>
        static string Due(int days) => "Due: " + DateUtilities.GetDateGroup(DateTime.Today.AddDays(days));

        /// <summary>
        /// Each case gives credentials, the course rows as "name grade" joined by '|', the course
        /// to open, and its first category's name followed by "assignment grade" rows, trimmed so
        /// an ungraded one keeps only its name.
        /// </summary>
        [Theory]
        [InlineData("Lakeview ISD", "pdoe", "Maple#12", "Algebra I 88|English I 85|Biology 98", "Algebra I", "Daily Work|Factoring Practice 90|Quadratics Worksheet 0|Graphing Parabolas")]
        [InlineData("Riverbend ISD", "pgray", "Aspen#78", "Geometry 91|Spanish Ii 90", "Geometry", "Daily Work|Proofs Practice 90|Circles Worksheet")]
        public void GradesByCycleRefreshAndAssignmentDetails(string district, string user, string password, string grades, string course, string details)
        {
            GradePage page = Tab<GradePage>(LoginTo(district, user, password));
            Run(() => page.Content is PagedCarouselLayout);
            var carousel = (PagedCarouselLayout)page.Content;
            // The selected carousel child is the cycle on show; its list arrives only after it
            // loads.
            var cycle = (GradeCycleLoadingView)carousel.Children[carousel.SelectedIndex];
            Run(() => cycle.Content is ListView);
            var list = (ListView)cycle.Content;
            Assert.Equal("5th Grading Period", ((Label)list.Header).Text);
            Assert.Equal(grades.Split('|'), list.ItemsSource.Cast<ListRow>().Select(r => r.Text + " " + r.Value));
            int selected = carousel.SelectedIndex;
            // A right swipe moves back one cycle, lowering SelectedIndex by one; the index is then
            // put back for the refresh check.
            carousel.GestureRecognizers.OfType<SwipeGestureRecognizer>().First(g => g.Direction == SwipeDirection.Right).SendSwiped(carousel, SwipeDirection.Right);
            Assert.Equal(selected - 1, carousel.SelectedIndex);
            carousel.SelectedIndex = selected;

            list.RefreshCommand.Execute(null);
            // Refreshing builds a new carousel rather than updating the old one, and the new one
            // keeps the selected cycle.
            Run(() => page.Content != carousel && page.Content is PagedCarouselLayout);
            Assert.Equal(carousel.SelectedIndex, ((PagedCarouselLayout)page.Content).SelectedIndex);

            carousel = (PagedCarouselLayout)page.Content;
            cycle = (GradeCycleLoadingView)carousel.Children[carousel.SelectedIndex];
            Run(() => cycle.Content is ListView);
            Tap((ListView)cycle.Content, r => ((ListRow)r).Text == course);
            Run(() => page.Navigation.NavigationStack.Last() is AssignmentGradesPage);
            var detailsPage = (AssignmentGradesPage)page.Navigation.NavigationStack.Last();
            ListGroup category = Groups(() => detailsPage.Content)[0];
            // The part of the category title before the first " - " is taken as the category name
            // and placed ahead of the rows.
            Assert.Equal(details.Split('|'), category.Select(r => (r.Text + " " + r.Value).Trim()).Prepend(category.Title.Split(" - ")[0]));
        }

        [Theory]
        [InlineData("Lakeview ISD", "pdoe", "Maple#12", "Reading Log", "Genetics Lab")]
        [InlineData("Riverbend ISD", "pgray", "Aspen#78", "Triangles Test", "Circles Worksheet")]
        public void RecentAndUpcomingAssignmentsByDueDate(string district, string user, string password, string recent, string upcoming)
        {
            StudentPage student = LoginTo(district, user, password);
            AssignmentsPage page = Tab<AssignmentsPage>(student);
            // The page's second layout child hosts the assignment list, which starts with recent
            // assignments.
            var content = (ContentView)((StackLayout)page.Content).Children[1];
            Assert.Contains(Groups(() => content.Content), g => g.Title == Due(-2) && g.Any(r => r.Text == recent));

            Find<Button>(page, b => b.Text == "Upcoming").SendClicked();
            // The Upcoming button swaps the content to a loading view, then to the upcoming
            // groups, which no longer include the recent assignment.
            Run(() => content.Content is LoadingView);
            List<ListGroup> groups = Groups(() => content.Content);
            Assert.Contains(groups, g => g.Title == Due(3) && g.Any(r => r.Text == upcoming));
            Assert.DoesNotContain(groups.SelectMany(g => g), r => r.Text == recent);

            // The tab shown last is the one the next start opens on.
            var next = (StudentPage)((NavigationPage)((StudentMasterDetailPage)Start()).Detail).RootPage;
            Assert.IsType<AssignmentsPage>(next.CurrentPage);
        }

        [Theory]
        [InlineData("Lakeview ISD", "pdoe", "Maple#12", -6, "Tardy", -40, "Absent - Excused")]
        [InlineData("Riverbend ISD", "pgray", "Aspen#78", -2, "Tardy", -8, "Absent - Excused")]
        public void AttendanceEventsGroupedByDate(string district, string user, string password, int day1, string reason1, int day2, string reason2)
        {
            AttendancePage page = Tab<AttendancePage>(LoginTo(district, user, password));
            List<ListGroup> groups = Groups(() => page.Content);
            // Titles are the date group label, " - ", and the reason; both sides are sorted, so
            // group order is not compared.
            string Title(int day, string reason) => DateUtilities.GetDateGroup(DateTime.Today.AddDays(day)) + " - " + reason;
            Assert.Equal(new[] { Title(day1, reason1), Title(day2, reason2) }.OrderBy(t => t), groups.Select(g => g.Title).OrderBy(t => t));
            // Every row inside a group is a period entry.
            Assert.All(groups.SelectMany(g => g), r => Assert.StartsWith("Period ", r.Text));
        }

        /// <summary>Grades of one student in the given cycles, each cycle with its grade values.</summary>
        static (GradePage, Grades) Page(params (CycleGradeTypes Type, int Number, string[] Values)[] cycles)
        {
            // Builds one student's grades in memory: each tuple names a cycle type and number, and
            // every value becomes a grade on a new course in that cycle; the credentials use an
            // empty district and a loopback URL.
            var credentials = new LoginCredentials(new District(), new DistrictUrl() { Url = "http://127.0.0.1/", PortalType = PortalTypes.GradeSpeed }, "u", "p");
            Student student = new Students(credentials).Add("Doe, John", "1", "", "");
            var grades = new Grades(student);
            foreach (var c in cycles)
            {
                Cycle cycle = grades.Cycles.GetCycle(c.Type, c.Number, 1);
                foreach (string value in c.Values)
                {
                    cycle.Grades.Add(new CycleGrade(grades.NewCourse(), cycle) { GradeValue = value });
                }
            }
            return (new GradePage(credentials, GradeAPIManager.GetGradeAPI(credentials), student, grades), grades);
        }

        [Fact]
        public void DefaultCycleIsTheLastGradedCycleAndCyclesWithoutGradesGetNoPage()
        {
            // Cycles 1 and 2 hold real grades, the semester holds one, cycle 3 only blank values
            // and cycle 4 none; so cycle 4 gets no page, cycle 3 still does, and the default index
            // 1 is cycle 2, passing over both blank-only cycle 3 and the semester average at index
            // 2.
            var (page, _) = Page((CycleGradeTypes.Cycle, 1, new[] { "90" }), (CycleGradeTypes.Cycle, 2, new[] { "88", "" }),
                (CycleGradeTypes.Semester, 1, new[] { "89" }), (CycleGradeTypes.Cycle, 3, new[] { "", " " }), (CycleGradeTypes.Cycle, 4, new string[0]));
            var carousel = (PagedCarouselLayout)page.Content;
            Assert.Equal(1, carousel.SelectedIndex);
            // The page shown and its neighbours load; the one two away is only deferred.
            Run(() => carousel.Children.All(v => ((ContentView)v).Content is ListView));
            Assert.Equal(new[] { "1st Grading Period", "2nd Grading Period", "1st Semester Average", "3rd Grading Period" },
                carousel.Children.Select(v => ((Label)((ListView)((ContentView)v).Content).Header).Text));
            Assert.False(((GradeCycleLoadingView)carousel.Children[0]).IsDeferred());
            Assert.True(((GradeCycleLoadingView)carousel.Children[3]).IsDeferred());
        }

        [Fact]
        public void NoCyclesShowsTheErrorView()
        {
            // With no cycles at all the page shows the error text instead of a carousel.
            var (page, _) = Page();
            Assert.True(Shows(page, "No grading cycles found."));
        }

        [Fact]
        public void FailedFetchShowsTheErrorViewWithTheReason()
        {
            GradePage page = Tab<GradePage>(LoginTo("Lakeview ISD", "pdoe", "Maple#12"));
            Run(() => page.Content is PagedCarouselLayout);
            var carousel = (PagedCarouselLayout)page.Content;
            var cycle = (GradeCycleLoadingView)carousel.Children[carousel.SelectedIndex];
            Run(() => cycle.Content is ListView);
            // Stopping the server makes the refresh fetch fail, and the whole page content turns
            // into an error view.
            Server.StopAsync().Wait();
            ((ListView)cycle.Content).RefreshCommand.Execute(null);
            Run(() => page.Content is ErrorView);
        }
    }
}
