/*
 * Exercises the portal client directly, without any UI. Each asynchronous test runs inside
 * WithPortal, which supplies the root URL of a running portal, and builds credentials pointing at
 * a district login page under that root. The tests cover the login form status, parent and student
 * logins, the student list and which student the session has selected, and grades by cycle with
 * their assignment details. They also cover recent and upcoming assignments, attendance, sign-out
 * at the cookie level, and how grade and attendance column headers in English or Spanish are
 * classified. The Api subclass only exposes the client's cookie jar.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Telranix.Grades;
using Telranix.Grades.GradeSpeed;
using Xunit;
using static ParentConnectionMobile.Tests.PortalHarness;

namespace ParentConnectionMobile.Tests
{
    /// <summary>
    /// The portal API through GradeSpeedAPI against the stand-in GradeSpeed portal (data/portals.json).
    /// </summary>
    public class GradeSpeedTests
    {
        class Api : GradeSpeedAPI
        {
            /// <summary>
            /// httpClientHandler belongs to the base class; exposing its cookie jar lets the
            /// sign-out test see what the client still holds.
            /// </summary>
            public CookieContainer Cookies => httpClientHandler.CookieContainer;
        }

        static LoginCredentials Credentials(string root, LoginTypes loginType, string username, string password, string schoolId = "", string schoolName = "")
        {
            // Every district here is the same one, with a single URL whose login page depends on
            // the login type; school id and name default to empty.
            var district = new District { Id = "057905", Name = "Lakeview ISD" };
            string page = loginType == LoginTypes.Parent ? "ParentLogin.aspx" : "StudentLogin.aspx";
            var url = new DistrictUrl { Url = root + "gradespeed/057905/" + page, LoginType = loginType, PortalType = PortalTypes.GradeSpeed };
            district.Urls.Add(url);
            return new LoginCredentials(district, url, username, password, schoolId, schoolName);
        }

        /// <summary>
        /// A parent account with two students on the portal.
        /// </summary>
        static LoginCredentials TwoStudents(string root) => Credentials(root, LoginTypes.Parent, "pdoe", "Maple#12");

        [Fact]
        public Task StatusBeforeLoginListsTheSchoolsAndUsernameTitle() => WithPortal(async root =>
        {
            var student = Credentials(root, LoginTypes.Student, "", "");
            // Status is read before any login and describes the login form.
            var status = await new GradeSpeedAPI().GetLoginStatusAsync(student.District, student.DistrictUrl);
            Assert.True(status.Enabled);
            Assert.Empty(status.Messages);
            Assert.Equal("GradeSpeed StudentConnection", status.ProductName);
            Assert.Equal("Student ID", status.UsernameTitle);
            // Only the student form lists schools, given here as "id name" in portal order.
            Assert.Equal(new[] { "101 Lakeview High School", "041 Lakeview Middle School" }, status.Schools.Select(s => s.Id + " " + s.Name));

            var parent = Credentials(root, LoginTypes.Parent, "", "");
            status = await new GradeSpeedAPI().GetLoginStatusAsync(parent.District, parent.DistrictUrl);
            Assert.True(status.Enabled);
            // The parent form asks for a username and lists no schools.
            Assert.Equal("Username", status.UsernameTitle);
            Assert.Empty(status.Schools);
        });

        [Fact]
        public Task ParentAndStudentLogInAndAWrongPasswordFails() => WithPortal(async root =>
        {
            Assert.True(await new GradeSpeedAPI().LoginAsync(TwoStudents(root)));
            // A student login also needs the school id.
            Assert.True(await new GradeSpeedAPI().LoginAsync(Credentials(root, LoginTypes.Student, "100003", "Birch#56", "101")));
            await Assert.ThrowsAsync<LoginFailedException>(() => new GradeSpeedAPI().LoginAsync(Credentials(root, LoginTypes.Parent, "pdoe", "wrong")));
            // GetStudentsAsync logs in by itself, so a wrong password surfaces there as the same
            // LoginFailedException.
            await Assert.ThrowsAsync<LoginFailedException>(() => new GradeSpeedAPI().GetStudentsAsync(Credentials(root, LoginTypes.Student, "100003", "wrong", "101")));
        });

        [Fact]
        public Task TwoStudentAccountListsBothAndEachHasItsOwnGrades() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new GradeSpeedAPI();
            var students = await api.GetStudentsAsync(credentials);
            Assert.Equal(new[] { "Doe, John 100001 Lakeview High School S1001", "Doe, Jane 100002 Lakeview Middle School S1002" },
                students.Select(s => s.Name.OriginalString + " " + s.StudentId + " " + s.SchoolName + " " + s.StudentNumber));
            // After listing, the session's current student is the first one.
            Assert.Equal("100001", students.CurrentStudentId);
            // For this parent account all four feature flags are on.
            Assert.True(api.ShowGrades && api.ShowAttendance && api.ShowRecentAssignments && api.AllowManageStudents);

            // Fetching grades for another student first switches the session to it, which
            // CurrentStudentId records, so each call returns that student's own courses.
            var jane = await api.GetGradesAsync(credentials, students[1]);
            Assert.Equal("100002", students.CurrentStudentId);
            Assert.Equal(new[] { "Math 7", "Art" }, jane.Courses.Select(c => c.CourseName));
            var john = await api.GetGradesAsync(credentials, students[0]);
            Assert.Equal("100001", students.CurrentStudentId);
            Assert.Equal(new[] { "Algebra I", "English I", "Biology" }, john.Courses.Select(c => c.CourseName));
            var events = await api.GetAttendanceEventsAsync(credentials, students[1]);
            Assert.Equal("Tardy", Assert.Single(events).Description);
        });

        [Fact]
        public Task GradesGiveCoursesByCyclesWithExamsAndSemesterAverages() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new GradeSpeedAPI();
            var student = (await api.GetStudentsAsync(credentials))[0];
            // The school name is cleared to show that fetching grades fills it in again from the
            // portal.
            student.SchoolName = "";
            var grades = await api.GetGradesAsync(credentials, student);
            Assert.Equal("Lakeview High School", student.SchoolName);
            Assert.Equal("Grades are updated every night.", grades.Note);
            // Cycles come in column order with exams and semester averages included; the semester
            // numbers split them five and five.
            Assert.Equal(new[] { "C1", "C2", "C3", "E1", "S1", "C4", "C5", "C6", "E2", "S2" }, grades.Cycles.Select(c => c.ShortName));
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 2, 2, 2, 2, 2 }, grades.Cycles.Select(c => c.SemesterNumber));
            var algebra = grades.Courses[0];
            Assert.Equal("1", algebra.Period);
            Assert.Equal("Smith, Ann", algebra.Grades[0].TeacherName);
            // A course's grades follow the cycle order, and columns with no grade yet give empty
            // strings.
            Assert.Equal(new[] { "95", "91", "89", "90", "92", "93", "88", "", "", "" }, algebra.Grades.Select(g => g.GradeValue));
            Assert.Equal(1, algebra.Grades[6].MissingAssignments);
            // The same grade object sits in the course's list and in the cycle's list, here index
            // 6, the C5 column.
            Assert.Same(algebra.Grades[6], grades.Cycles[6].Grades[0]);
        });

        [Fact]
        public Task GradeDetailsGiveCategoriesWeightsAssignmentsAndAverages() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new GradeSpeedAPI();
            var grades = await api.GetGradesAsync(credentials, (await api.GetStudentsAsync(credentials))[0]);
            // Details are fetched for the first course's C5 grade, index 6 in cycle order.
            var categories = await api.GetAssignmentGradesAsync(credentials, grades.Courses[0].Grades[6]);
            Assert.Equal(new[] { "Daily Work 40% 82.50", "Tests 60% 92.00" }, categories.Select(c => c.Name + " " + c.Weight + " " + c.Average));
            Assert.Equal(new[] { "Factoring Practice", "Quadratics Worksheet", "Graphing Parabolas" }, categories[0].Assignments.Select(a => a.AssignmentName));
            var first = categories[0].Assignments[0];
            Assert.Equal(new[] { Day(-12), Day(-10), "90" }, new[] { first.DateAssignedLabel, first.DateDueLabel, first.Grade });
            Assert.Equal("Not turned in", categories[0].Assignments[1].Note);
            var quiz = categories[1].Assignments[0];
            // A test assignment carries its weight as a multiplier text.
            Assert.Equal(new[] { "92", "x2" }, new[] { quiz.Grade, quiz.Weight });
        });

        [Fact]
        public Task RecentAndUpcomingAssignmentsAreThoseDueAroundToday() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new GradeSpeedAPI();
            var student = (await api.GetStudentsAsync(credentials))[0];
            var recent = await api.GetRecentAssignmentsAsync(credentials, student);
            Assert.Equal(new[] { "Poetry Analysis", "Cell Lab", "Reading Log", "Quadratics Worksheet", "Persuasive Essay", "Quiz 5" }, recent.Select(a => a.Name));
            var missing = recent[3];
            // The fourth recent assignment is missing: not turned in, graded 0, not dropped, and
            // due three days ago.
            Assert.Equal(new object[] { 4, "A1502", "Algebra I", "1", "5", "Daily Work", Day(-5), "Not turned in", "0", true, false },
                new object[] { missing.Number, missing.AssignmentId, missing.ClassName, missing.Period, missing.Cycle, missing.CategoryName, missing.DateAssignedLabel, missing.Note, missing.GradeReceived, missing.Missing, missing.Dropped });
            Assert.Equal(DateTime.Today.AddDays(-3), missing.DueDate);
            // The third recent assignment is dropped.
            Assert.True(recent[2].Dropped);
            Assert.Equal("Page 214", missing.Description);

            var upcoming = await api.GetUpcomingAssignmentsAsync(credentials, student);
            // An assignment can appear in both lists; an upcoming one without a grade has a null
            // GradeReceived.
            Assert.Equal(new[] { "Poetry Analysis", "Graphing Parabolas", "Genetics Lab", "Unit 5 Test", "Novel Report" }, upcoming.Select(a => a.Name));
            Assert.Null(upcoming[1].GradeReceived);
        });

        [Fact]
        public Task AttendanceGivesEventsWithDatesPeriodsAndDescriptions() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new GradeSpeedAPI();
            var events = await api.GetAttendanceEventsAsync(credentials, (await api.GetStudentsAsync(credentials))[0]);
            // Each row is the day offset from today, the period and the description; an absence
            // covering two periods yields one event per period.
            Assert.Equal(new[] { "-6 3 Tardy", "-40 1 Absent - Excused", "-40 2 Absent - Excused" },
                events.Select(e => (e.EventDate - DateTime.Today).Days + " " + e.Period + " " + e.Description));
        });

        [Fact]
        public Task SignOutEndsTheSessionAndDropsTheCookies() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new Api();
            await api.GetStudentsAsync(credentials);
            // Logging in through GetStudentsAsync leaves session cookies for the portal root.
            var cookies = api.Cookies.GetCookieHeader(new Uri(root));
            Assert.NotEmpty(cookies);
            await api.SignOutAsync(credentials);
            Assert.Empty(api.Cookies.GetCookieHeader(new Uri(root)));

            // Cookies are off on this handler so the saved Cookie header goes out as given, and
            // redirects are not followed so the portal's redirect shows the old session no longer
            // reaches the manage page.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            var request = new HttpRequestMessage(HttpMethod.Get, root + "gradespeed/057905/ParentManageStudents.aspx");
            request.Headers.Add("Cookie", cookies);
            Assert.Equal(HttpStatusCode.Redirect, (await client.SendAsync(request)).StatusCode);
        });

        [Fact]
        public Task StudentLoginListsTheStudentWithTheSchoolOfItsCredentials() => WithPortal(async root =>
        {
            var api = new GradeSpeedAPI();
            // A student login yields exactly one student, whose school comes from the credentials
            // and whose student number is empty.
            var student = Assert.Single(await api.GetStudentsAsync(Credentials(root, LoginTypes.Student, "100003", "Birch#56", "101", "Lakeview High School")));
            Assert.Equal(new[] { "Roe, Sam", "100003", "Lakeview High School", "" }, new[] { student.Name.OriginalString, student.StudentId, student.SchoolName, student.StudentNumber });
            // Managing students is off for a student login.
            Assert.False(api.AllowManageStudents);
        });

        [Fact]
        public Task SwitchingToAStudentThePortalDoesNotSelectFails() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new GradeSpeedAPI();
            var students = await api.GetStudentsAsync(credentials);
            // The student exists only in the local list, so the portal cannot select it and
            // switching to it throws with the portal's error code in the message.
            var stranger = students.Add("Roe, Sam", "100003", "", "");
            var error = await Assert.ThrowsAsync<SpecificErrorException>(() => api.GetGradesAsync(credentials, stranger));
            Assert.Contains("Error code 1", error.Message);
        });

        [Fact]
        public Task BlankGradeCellsGiveEmptyGradesWithNoDetails() => WithPortal(async root =>
        {
            var credentials = TwoStudents(root);
            var api = new GradeSpeedAPI();
            var grades = await api.GetGradesAsync(credentials, (await api.GetStudentsAsync(credentials))[0]);
            // The first course's C6 grade is blank, so it has no external id and asking for its
            // details returns an empty list.
            var blank = grades.Cycles.Single(c => c.ShortName == "C6").Grades[0];
            Assert.Equal("", blank.GradeValue);
            Assert.Null(blank.ExternalId);
            Assert.Empty(await api.GetAssignmentGradesAsync(credentials, blank));
            // Index 3 is the E1 exam column, which has a grade but still no external id.
            var exam = grades.Courses[0].Grades[3];
            Assert.Equal("90", exam.GradeValue);
            Assert.Null(exam.ExternalId);
        });

        [Fact]
        public void ColumnHeadersNameTheColumnsAndTheirGradingPeriods()
        {
            var cycles = new Cycles(null);
            var columns = new GradeCellDefinitions();
            // Adding each grade header also fills cycles: every cycle, exam or semester header, in
            // English or Spanish, becomes a column tied to a cycle.
            foreach (string header in new[] { "Teacher", "Class", "Period", "Cycle 1", "Exam 1", "Sem 1", "Ciclo 2", "Examen 2", "Semestre 2", "Credits" })
            {
                columns.Add(cycles, header);
            }
            // Headers map to column types by meaning across languages, and an unknown one such as
            // "Credits" becomes Other.
            Assert.Equal("Teacher Course Period Cycle Exam Semester Cycle Exam Semester Other", string.Join(" ", columns.Select(c => c.DefinitionType)));
            // From the fourth column on, each column's cycle is shown as short name and semester
            // number, e.g. "Ciclo 2" becomes C2 in semester 2; the Other column has none.
            Assert.Equal("C1/1 E1/1 S1/1 C2/2 E2/2 S2/2 -", string.Join(" ", columns.Skip(3).Select(c => c.Cycle == null ? "-" : c.Cycle.ShortName + "/" + c.Cycle.SemesterNumber)));
            // Ten headers give indexes 0 to 9, so 10 is out of range.
            Assert.False(columns.ValidIndex(10));

            var attendance = new AttendanceCellDefinitions();
            foreach (string header in new[] { "Date", "Período", "Description", "Code" })
            {
                attendance.Add(header);
            }
            // "Período" is read as Period, and the unknown "Code" as Other.
            Assert.Equal("Date Period Description Other", string.Join(" ", attendance.Select(c => c.DefinitionType)));
        }
    }
}
