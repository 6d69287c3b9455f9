/*
 * Tests txConnectAPI against a local txConnect portal, which WithPortal starts for each test and
 * stops afterwards, passing in its root URL. Credentials name one district whose single parent
 * login URL lies under that root. The cases cover login status, login failures, the student list
 * and the selection of a current student, grades by cycle, category details, assignments around
 * today, attendance, sign-out and fresh logins after a session ends. Dates are compared through
 * Day so they match the portal's M/d/yyyy text relative to today. The last test checks SchoolYear
 * and MonthDay on their own, with no server.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Telranix.Grades;
using Telranix.Grades.txConnect;
using Xunit;
using static ParentConnectionMobile.Tests.PortalHarness;

namespace ParentConnectionMobile.Tests
{
    /// <summary>
    /// The portal API through txConnectAPI against the stand-in txConnect portal (data/portals.json).
    /// </summary>
    public class TxConnectTests
    {
        /// <summary>
        /// Subclass used only to reach the handler's cookie jar, so the sign-out test can read and
        /// compare cookies.
        /// </summary>
        class Api : txConnectAPI
        {
            public CookieContainer Cookies => httpClientHandler.CookieContainer;
        }

        /// <summary>
        /// Each call builds a fresh District with exactly one parent txConnect URL pointing at the
        /// portal's login page under root.
        /// </summary>
        static LoginCredentials Credentials(string root, string username, string password)
        {
            var district = new District { Id = "101912", Name = "Riverbend ISD" };
            var url = new DistrictUrl { Url = root + "txconnect/101912/Login.aspx", LoginType = LoginTypes.Parent, PortalType = PortalTypes.txConnect };
            district.Urls.Add(url);
            return new LoginCredentials(district, url, username, password);
        }

        /// <summary>
        /// This account has two students, Emma and Liam Gray; the pking account has one.
        /// </summary>
        static LoginCredentials TwoStudents(string root) => Credentials(root, "pgray", "Aspen#78");

        [Fact]
        public Task StatusBeforeLoginIsEnabled() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            // Status is read without logging in, straight from the district and its URL.
            var status = await new txConnectAPI().GetLoginStatusAsync(credentials.District, credentials.DistrictUrl);
            Assert.True(status.Enabled);
            Assert.Empty(status.Messages);
            Assert.Equal(new[] { "txConnect", "Username" }, new[] { status.ProductName, status.UsernameTitle });
            Assert.False(status.AllowRetry);
        });

        [Fact]
        public Task ParentLogsInAndAWrongPasswordFails() => WithPortal(async root =>
        {
            Assert.True(await new txConnectAPI().LoginAsync(TwoStudents(root)));
            await Assert.ThrowsAsync<LoginFailedException>(() => new txConnectAPI().LoginAsync(Credentials(root, "pgray", "wrong")));
            // GetStudentsAsync logs in itself, so bad credentials fail there with the same
            // exception as LoginAsync.
            await Assert.ThrowsAsync<LoginFailedException>(() => new txConnectAPI().GetStudentsAsync(Credentials(root, "pking", "wrong")));
        });

        [Fact]
        public Task TwoStudentAccountListsBothAndEachHasItsOwnGrades() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new txConnectAPI();
            var students = await api.GetStudentsAsync(credentials);
            Assert.Equal(new[] { "GRAY, EMMA 200001", "GRAY, LIAM 200002" }, students.Select(s => s.Name.RawValue + " " + s.StudentId));
            // After listing, the first student is the current one.
            Assert.Equal("200001", students.CurrentStudentId);
            Assert.Equal("Riverbend High School", students[0].SchoolName);
            Assert.True(api.ShowGrades && api.ShowAttendance && api.ShowRecentAssignments);
            Assert.False(api.AllowManageStudents);

            var liam = await api.GetGradesAsync(credentials, students[1]);
            Assert.Equal("200002", students.CurrentStudentId);
            Assert.Equal(new[] { "Physics" }, liam.Courses.Select(c => c.CourseName));
            Assert.Equal("Riverbend High School", students[1].SchoolName);
            var emma = await api.GetGradesAsync(credentials, students[0]);
            Assert.Equal("200001", students.CurrentStudentId);
            Assert.Equal(new[] { "1", "3" }, emma.Courses.Select(c => c.Period));
            Assert.Equal("Geometry", emma.Courses[0].CourseName);
        });

        [Fact]
        public Task GradesGiveCyclesOfBothSemestersWithExamsAndAverages() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new txConnectAPI();
            var grades = await api.GetGradesAsync(credentials, (await api.GetStudentsAsync(credentials))[0]);
            // Each semester lists its cycles, then its exam, then its semester average: C1–C3, E1,
            // S1, then C4, C5, E2, S2.
            Assert.Equal(new[] { "C1", "C2", "C3", "E1", "S1", "C4", "C5", "E2", "S2" }, grades.Cycles.Select(c => c.ShortName));
            var geometry = grades.Courses[0];
            Assert.Equal(new[] { "1", "Hall, Dana" }, new[] { geometry.Period, geometry.Grades[0].TeacherName });
            // Cycles with no grade yet give an empty GradeValue rather than leaving the grade out.
            Assert.Equal(new[] { "C1 93", "C2 95", "C3 94", "E1 91", "S1 94", "C4 96", "C5 91", "E2 ", "S2 " },
                geometry.Grades.Select(g => g.Cycle.ShortName + " " + g.GradeValue));
            // Courses and cycles share the same grade objects: the course's seventh grade (C5) is
            // the first grade of the seventh cycle.
            Assert.Same(geometry.Grades[6], grades.Cycles[6].Grades[0]);
        });

        [Fact]
        public Task GradeDetailsShowCategoriesWithBlankGradesShown() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new txConnectAPI();
            var grades = await api.GetGradesAsync(credentials, (await api.GetStudentsAsync(credentials))[0]);
            // Grades[6] is the C5 grade; its details come back as weighted categories.
            var categories = await api.GetAssignmentGradesAsync(credentials, grades.Courses[0].Grades[6]);
            Assert.Equal(new[] { "Daily Work 40% 90.00", "Tests 60% 92.00" }, categories.Select(c => c.Name + " " + c.Weight + " " + c.Average));
            // An assignment without a grade still appears, with an empty Grade, next to its due
            // date.
            Assert.Equal(new[] { "Proofs Practice " + Day(-5) + " 90", "Circles Worksheet " + Day(3) + " " },
                categories[0].Assignments.Select(a => a.AssignmentName + " " + a.DateDueLabel + " " + a.Grade));
            Assert.Equal("Weight 1", categories[1].Assignments[0].Details.Select(d => d.Title + " " + d.Text).Single());
        });

        [Fact]
        public Task GradeDetailsComeWhenBlankGradesAreAlreadyShown() => WithPortal(async root =>
        {
            var credentials = Credentials(root, "pking", "Willow#90");
            var api = new txConnectAPI();
            var grades = await api.GetGradesAsync(credentials, (await api.GetStudentsAsync(credentials))[0]);
            // For this account the portal already shows blank grades, and details come back the
            // same way.
            var categories = await api.GetAssignmentGradesAsync(credentials, grades.Courses[0].Grades[6]);
            Assert.Equal(new[] { "Budget Project 89", "Market Report " }, categories.Single().Assignments.Select(a => a.AssignmentName + " " + a.Grade));
        });

        [Fact]
        public Task RecentAndUpcomingAssignmentsAreThoseDueAroundToday() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new txConnectAPI();
            var student = (await api.GetStudentsAsync(credentials))[0];
            var recent = await api.GetRecentAssignmentsAsync(credentials, student);
            // Recent assignments are those already due, most recent first: Triangles Test two days
            // ago, then Proofs Practice five days ago.
            Assert.Equal(new[] { "Triangles Test", "Proofs Practice" }, recent.Select(a => a.Name));
            Assert.Equal(new[] { "Geometry", "Tests", Day(-2), "92" }, new[] { recent[0].ClassName, recent[0].CategoryName, recent[0].DueDateLabel, recent[0].GradeReceived });
            var upcoming = await api.GetUpcomingAssignmentsAsync(credentials, student);
            // Only the assignment due three days ahead counts as upcoming.
            Assert.Equal("Circles Worksheet", upcoming.Single().Name);
        });

        [Fact]
        public Task AttendanceComesFromTheGridOrElseFromTheCalendar() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new txConnectAPI();
            var students = await api.GetStudentsAsync(credentials);
            var grid = await api.GetAttendanceEventsAsync(credentials, students[0]);
            // Emma's events come from the attendance grid, each with a day offset from today, a
            // period, a code and a description.
            Assert.Equal(new[] { "-8 3 A Absent - Excused", "-2 1 T Tardy" },
                grid.Select(e => (e.EventDate - DateTime.Today).Days + " " + e.Period + " " + e.Code + " " + e.Description));
            Assert.Equal(new[] { "Geometry", "Hall, Dana" }, new[] { grid[1].Course, grid[1].TeacherName.RawValue });
            var calendar = await api.GetAttendanceEventsAsync(credentials, students[1]);
            var absence = Assert.Single(calendar);
            // Liam's only absence comes from the calendar, so it has a date and description but an
            // empty period.
            Assert.Equal(new object[] { DateTime.Today.AddDays(-15), "", "Absent - Unexcused" }, new object[] { absence.EventDate.Date, absence.Period, absence.Description });
        });

        [Fact]
        public Task SignOutEndsTheSessionAndDropsTheCookies() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new Api();
            await api.GetStudentsAsync(credentials);
            // The header is captured before sign-out so it can be replayed afterwards.
            var cookies = api.Cookies.GetCookieHeader(new Uri(root));
            Assert.NotEmpty(cookies);
            await api.SignOutAsync(credentials);
            // Sign-out empties the local cookie jar for the portal.
            Assert.Empty(api.Cookies.GetCookieHeader(new Uri(root)));

            // Redirects are not followed so the 302 itself can be seen, and cookie handling is off
            // so the replayed header is sent as given.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            var request = new HttpRequestMessage(HttpMethod.Get, root + "txconnect/101912/Default.aspx");
            request.Headers.Add("Cookie", cookies);
            // The old session cookies now redirect, which shows the portal ended the session on
            // its side and not only on the client.
            Assert.Equal(HttpStatusCode.Redirect, (await client.SendAsync(request)).StatusCode);
        });

        [Fact]
        public Task AnEndedSessionLogsInAgainAndTheOneStudentIsSelected() => WithPortal(async root =>
        {
            var credentials = Credentials(root, "pking", "Willow#90");
            var api = new txConnectAPI();
            var student = Assert.Single(await api.GetStudentsAsync(credentials));
            // With one student on the account, that student is selected as current at once.
            Assert.Equal(new[] { "KING, NOAH", "200003" }, new[] { student.Name.RawValue, student.Students.CurrentStudentId });
            // Dropping the cookies ends the session, so GetGradesAsync must log in again on its
            // own before returning the course.
            api.ClearCookies();
            var grades = await api.GetGradesAsync(credentials, student);
            Assert.Equal("Economics", grades.Courses.Single().CourseName);
        });

        [Fact]
        public void MonthsFromJulyFallInTheSchoolYearsFirstCalendarYear()
        {
            var year = new SchoolYear(new DateTime(2015, 2, 10));
            // The school year containing February 2015 starts in 2014, so 8/25 falls in 2014 while
            // 6/1 falls in 2015.
            Assert.Equal(new DateTime(2014, 8, 25), year.GetFullDate(new MonthDay("8/25")));
            Assert.Equal(new DateTime(2015, 6, 1), year.GetFullDate(new MonthDay("6/1")));
            // A date of July 1 already belongs to the next school year, so 7/1 resolves to 2015.
            Assert.Equal(new DateTime(2015, 7, 1), new SchoolYear(new DateTime(2015, 7, 1)).GetFullDate(new MonthDay("7/1")));
            // Feb 29 resolves into 2015, which has no such day, so it throws instead of being
            // moved.
            Assert.Throws<ArgumentOutOfRangeException>(() => year.GetFullDate(new MonthDay("2/29")));
            // Text that is not a month/day parses as an invalid MonthDay rather than throwing.
            Assert.False(new MonthDay("Teacher").Valid);
        }
    }
}
