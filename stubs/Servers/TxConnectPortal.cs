// Stand-in, not the product: a txConnect parent portal for the txConnect districts of
// data/portals.json, under /txconnect/<district id>/ (Login.aspx, Default.aspx, ParentAccess/Summary.aspx,
// Grades/Grades.aspx, Assignments/Assignments.aspx, Attendance/Attendance.aspx). It keeps a session
// per cookie with the account and its selected student; the page state (tab, semester, blank
// grades) travels in __VIEWSTATE as "key=value;..." and every change is a __doPostBack.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandInServers
{
    public static partial class Servers
    {
        static partial void MapTxConnect(WebApplication app)
        {
            TxConnectPortal.Map(app);
        }
    }

    static class TxConnectPortal
    {
        const string TxCookie = "txConnectSession";
        const string LoginId = "ctl00_Contentplaceholder_lgnUserLogin";
        const string LogoutTarget = "ctl00$ucNavigationBar$btnLogout";
        const string StudentTarget = "ctl00$cph$stu";
        const string TabTarget = "ctl00$cph$tabs";
        const string SemesterTarget = "ctl00$cph$sem";
        const string GradeTarget = "ctl00$cph$grade";
        const string CalendarTarget = "ctl00$cph$calAttendance";
        const string BlankGrades = "ctl00$cph$CTL_StudentGradesRead$cbBlankGradeControl";
        const string FindButton = "ctl00$cph$btnFind";
        const int CycleDays = 42;
        static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");

        class TxSession
        {
            public PortalDistrict District;
            public PortalAccount Account;
            public string StudentId;
        }

        static readonly ConcurrentDictionary<string, TxSession> TxSessions = new();

        public static void Map(WebApplication app)
        {
            app.MapMethods("/txconnect/{districtId}/{**path}", new[] { "GET", "POST" }, async (HttpContext context, string districtId, string path) =>
            {
                var district = PortalData.Current.District(districtId);
                if (district == null || district.Portal != "txConnect" || path == null)
                {
                    return Results.NotFound();
                }
                string login = "/txconnect/" + districtId + "/Login.aspx";
                var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
                string target = form?["__EVENTTARGET"].ToString() ?? "";
                string page = path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant();
                if (path.ToLowerInvariant() == "login.aspx")
                {
                    return form == null ? Html(LoginPage("")) : TxLogin(context, district, form);
                }
                if (!context.Request.Cookies.TryGetValue(TxCookie, out var token) || !TxSessions.TryGetValue(token, out var session) || session.District != district)
                {
                    return Results.Redirect(login);
                }
                if (target == LogoutTarget)
                {
                    TxSessions.TryRemove(token, out _);
                    context.Response.Cookies.Delete(TxCookie);
                    return Results.Redirect(login);
                }
                // Unlike ASP.NET Web Forms, where __VIEWSTATE is a base64-encoded serialized blob,
                // this stub reads it as plain "key=value" pairs joined by ";", so "tab=1;sem=2"
                // gives tab 1 and semester 2; a pair without "=" is dropped, and a repeated key
                // makes ToDictionary throw.
                var state = (form?["__VIEWSTATE"].ToString() ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
                string argument = form?["__EVENTARGUMENT"].ToString() ?? "";
                if (target == StudentTarget && session.Account.Students.Contains(argument))
                {
                    session.StudentId = argument;
                    state.Clear();
                }
                else if (target == TabTarget || target == SemesterTarget)
                {
                    state[target == TabTarget ? "tab" : "sem"] = argument;
                }
                else if (target == BlankGrades)
                {
                    state["blank"] = form[BlankGrades] == "on" ? "1" : "0";
                }
                if (session.Account.BlankGrades)
                {
                    state.TryAdd("blank", "1");
                }
                var student = PortalData.Current.Student(session.StudentId);
                string up = path.Contains('/') ? "../" : "";
                string body;
                switch (page)
                {
                    case "default.aspx":
                    case "summary.aspx":
                        body = "<h2>Summary</h2>";
                        break;
                    case "grades.aspx":
                        body = GradesBody(district, student, state, target == GradeTarget ? argument : null);
                        break;
                    case "assignments.aspx":
                        bool find = target == FindButton || !string.IsNullOrEmpty(form?[FindButton]);
                        body = AssignmentsBody(student, find ? form["ctl00$cph$ddlCycle"].ToString() : null, form?["ctl00$cph$ddlCourse"].ToString());
                        break;
                    case "attendance.aspx":
                        body = AttendanceBody(district, student, state, target == CalendarTarget ? argument : null);
                        break;
                    default:
                        return Results.NotFound();
                }
                return Html(TxPage(district, session, student, path.Substring(path.LastIndexOf('/') + 1), up, state, body));
            });
        }

        /// <summary>Success is a redirect that sets the session cookie; a bad password gives the page with its message row.</summary>
        static IResult TxLogin(HttpContext context, PortalDistrict district, IFormCollection form)
        {
            string name = LoginId.Replace('_', '$');
            if (string.IsNullOrEmpty(form[name + "$LoginButton"]) && form["__EVENTTARGET"] != name + "$LoginButton")
            {
                return Html(LoginPage(""));
            }
            string username = form[name + "$UserName"];
            var account = PortalData.Current.Account(district.Id, "Parent", username) ?? PortalData.Current.Account(district.Id, "Student", username);
            if (account == null || account.Password != form[name + "$Password"])
            {
                return Html(LoginPage("Your login attempt was not successful. Please try again."));
            }
            string token = Guid.NewGuid().ToString("N");
            TxSessions[token] = new TxSession { District = district, Account = account, StudentId = account.Students[0] };
            context.Response.Cookies.Append(TxCookie, token, new CookieOptions { Path = "/", HttpOnly = true });
            return Results.Redirect("Default.aspx");
        }

        static IResult Html(string html)
        {
            return Results.Content(html, "text/html; charset=utf-8");
        }

        static string Enc(string text)
        {
            return WebUtility.HtmlEncode(text ?? "");
        }

        static string Hidden(string name, string value)
        {
            return "<input type=\"hidden\" name=\"" + name + "\" id=\"" + name + "\" value=\"" + Enc(value) + "\" />";
        }

        static string PostBack(string target, string argument)
        {
            return "javascript:__doPostBack('" + target + "','" + argument + "')";
        }

        static string LoginPage(string message)
        {
            string name = LoginId.Replace('_', '$');
            // The login page's __VIEWSTATE is the fixed text "login" in this stub, and TxLogin
            // never reads it; ASP.NET would render a serialized, encoded state value here.
            return "<html><head><title>txConnect</title></head><body><form name=\"aspnetForm\" method=\"post\" action=\"Login.aspx\" id=\"aspnetForm\">"
                + Hidden("__EVENTTARGET", "") + Hidden("__EVENTARGUMENT", "") + Hidden("__VIEWSTATE", "login")
                + "<table id=\"" + LoginId + "\"><tbody><tr><td><table><tbody><tr><td colspan=\"2\">Log In</td></tr>"
                + "<tr><td>User Name:</td><td><input type=\"text\" name=\"" + name + "$UserName\" id=\"" + LoginId + "_UserName\" /></td></tr>"
                + "<tr><td>Password:</td><td><input type=\"password\" name=\"" + name + "$Password\" id=\"" + LoginId + "_Password\" /></td></tr>"
                + (message == "" ? "" : "<tr><td colspan=\"2\" style=\"color:Red;\">" + Enc(message) + "</td></tr>")
                + "<tr><td colspan=\"2\"><input type=\"submit\" name=\"" + name + "$LoginButton\" value=\"Log In\" id=\"" + LoginId + "_LoginButton\" /></td></tr>"
                + "</tbody></table></td></tr></tbody></table></form></body></html>";
        }

        /// <summary>
        /// The chrome of a signed-in page: navigation with the logout link, the subtitle with the
        /// student, school and time, and the student selector (shown even for one student).
        /// </summary>
        static string TxPage(PortalDistrict district, TxSession session, PortalStudent student, string action, string up, Dictionary<string, string> state, string body)
        {
            var html = new StringBuilder("<html><head><title>txConnect</title></head><body><form name=\"aspnetForm\" method=\"post\" action=\"" + action + "\" id=\"aspnetForm\">");
            html.Append(Hidden("__EVENTTARGET", "") + Hidden("__EVENTARGUMENT", "") + Hidden("__VIEWSTATE", string.Join(";", state.Select(p => p.Key + "=" + p.Value))));
            html.Append("<table id=\"navTable\"><tr><td><a href=\"" + up + "Grades/Grades.aspx\">Grades</a></td><td><a href=\"" + up + "Attendance/Attendance.aspx\">Attendance</a></td>");
            html.Append("<td><a href=\"" + up + "Assignments/Assignments.aspx\">Assignments</a></td><td class=\"hidden\"><a href=\"" + up + "MyAccount/MyAccount.aspx\">My Account</a></td>");
            html.Append("<td class=\"logout_button\"><a id=\"ctl00_ucNavigationBar_btnLogout\" href=\"" + PostBack(LogoutTarget, "") + "\">Logout</a></td></tr></table>");
            html.Append("<h1 class=\"subtitle\"><span>for: " + Enc(student.Name.ToUpperInvariant()) + " at " + Enc(district.School(student.School)?.Name.ToUpperInvariant())
                + " on " + DateTime.Now.ToString("M/d/yyyy h:mm tt", Us) + "</span></h1><div id=\"studentSelector\">");
            foreach (string id in session.Account.Students)
            {
                html.Append("<a " + (id == session.StudentId ? "class=\"selected\" " : "") + "data-id=\"" + id + "\" href=\"" + PostBack(StudentTarget, id) + "\">"
                    + Enc(PortalData.Current.Student(id).Name.ToUpperInvariant()) + "</a> ");
            }
            return html.Append("</div>").Append(body).Append("</form></body></html>").ToString();
        }

        static string Tabs(string selected, params string[] texts)
        {
            var html = new StringBuilder("<ul class=\"tabs\">");
            for (int i = 0; i < texts.Length; i++)
            {
                html.Append("<li" + (selected == i.ToString() ? " class=\"selected\"" : "") + "><a href=\"" + PostBack(TabTarget, i.ToString()) + "\">" + texts[i] + "</a></li>");
            }
            return html.Append("</ul>").ToString();
        }

        static string SemesterLinks(PortalDistrict district, int selected)
        {
            var html = new StringBuilder("<div class=\"semesters\">Semester: ");
            for (int s = 1; s <= district.Semesters; s++)
            {
                html.Append("<a " + (s == selected ? "class=\"selected\" " : "") + "href=\"" + PostBack(SemesterTarget, s.ToString()) + "\">" + s + "</a> ");
            }
            return html.Append("</div>").ToString();
        }

        /// <summary>The current cycle is the last one with a grade; each cycle runs six weeks, the current one around today.</summary>
        static int CurrentCycle(PortalStudent student)
        {
            return student.Courses.SelectMany(c => c.Cycles).Select(c => c.Cycle).DefaultIfEmpty(1).Max();
        }

        static int CycleStart(PortalStudent student, int cycle)
        {
            return (cycle - CurrentCycle(student)) * CycleDays - CycleDays / 2;
        }

        /// <summary>The semester the state selects, else the current one.</summary>
        static int Semester(PortalDistrict district, PortalStudent student, Dictionary<string, string> state)
        {
            return state.TryGetValue("sem", out var s) && int.TryParse(s, out int n) ? n : district.SemesterOf(CurrentCycle(student));
        }

        static string Date(int dayOffset)
        {
            return PortalData.Day(dayOffset).ToString("M/d/yyyy", Us);
        }

        /// <summary>
        /// The cycle grades tab (two header rows; cycles numbered 1.. within the semester) or the
        /// semester grades tab, and the details of one grade ("period$cycle") when one was clicked.
        /// </summary>
        static string GradesBody(PortalDistrict district, PortalStudent student, Dictionary<string, string> state, string detail)
        {
            string tab = state.GetValueOrDefault("tab", "0");
            int semester = Semester(district, student, state), current = CurrentCycle(student), k = district.CyclesPerSemester;
            bool blank = state.GetValueOrDefault("blank") == "1";
            var html = new StringBuilder(Tabs(tab, "Cycle Grades", "Semester Grades") + SemesterLinks(district, semester));
            html.Append("<input id=\"" + BlankGrades.Replace('$', '_') + "\" type=\"checkbox\" name=\"" + BlankGrades + "\"" + (blank ? " checked=\"checked\"" : "")
                + " onclick=\"javascript:setTimeout('__doPostBack(\\'" + BlankGrades + "\\',\\'\\')', 0)\" /><label>Show blank grades</label>");
            string span = tab == "0" ? " rowspan=\"2\"" : "";
            html.Append("<div id=\"ctl00_cph_pnlSchedule\"><table class=\"tabular\"><tr><th" + span + ">Period</th><th" + span + ">Class</th><th" + span + ">Teacher</th>");
            html.Append(tab == "0" ? "<th colspan=\"" + k + "\">Cycle</th><th rowspan=\"2\">Exam</th><th rowspan=\"2\">Semester Average</th></tr><tr>" : "<th>Exam</th><th>Semester Average</th>");
            for (int c = 1; tab == "0" && c <= k; c++)
            {
                int cycle = (semester - 1) * k + c;
                html.Append("<th" + CycleClass(cycle, current) + ">" + c + "</th>");
            }
            html.Append("</tr>");
            foreach (var course in student.Courses)
            {
                html.Append("<tr><td>" + Enc(course.Period) + "</td><td>" + Enc(course.Name.ToUpperInvariant()) + "</td><td><a href=\"mailto:" + Enc(course.Email) + "\">" + Enc(course.Teacher) + "</a></td>");
                for (int c = 1; tab == "0" && c <= k; c++)
                {
                    int cycle = (semester - 1) * k + c;
                    string grade = course.Cycle(cycle)?.Grade;
                    html.Append("<td" + CycleClass(cycle, current) + ">" + (string.IsNullOrEmpty(grade) ? "" : "<a title=\"Toggle Grade Details\" href=\"" + PostBack(GradeTarget, course.Period + "$" + cycle) + "\">" + Enc(grade) + "</a>") + "</td>");
                }
                html.Append("<td>" + Enc(course.Exams.Find(e => e.Semester == semester)?.Grade) + "</td><td>" + Enc(course.Averages.Find(a => a.Semester == semester)?.Grade) + "</td></tr>");
            }
            html.Append("</table></div>");
            var parts = (detail ?? "").Split('$');
            var detailCourse = student.Courses.Find(c => c.Period == parts[0]);
            if (parts.Length == 2 && detailCourse != null && int.TryParse(parts[1], out int detailCycle))
            {
                html.Append(GradeDetail(detailCourse.Cycle(detailCycle), blank));
            }
            return html.ToString();
        }

        static string CycleClass(int cycle, int current)
        {
            return cycle < current ? " class=\"posted_cycle\"" : cycle == current ? " class=\"current_cycle\"" : "";
        }

        /// <summary>The categories of one grade; ungraded assignments only while blank grades are shown.</summary>
        static string GradeDetail(PortalCycleGrade grade, bool blank)
        {
            var html = new StringBuilder("<div id=\"divAssignment\" class=\"course_details\"><table class=\"tabular\"><tr><th>Assignment</th><th>Date Due</th><th>Grade</th><th>Weight</th></tr>");
            foreach (var category in grade?.Categories ?? new List<PortalCategory>())
            {
                html.Append("<tr><td colspan=\"4\" class=\"category_header\"><span class=\"category_header\">" + Enc(category.Name) + "</span> (Weight " + Enc(category.Weight) + ")</td></tr>");
                foreach (var a in category.Assignments.Where(a => blank || a.Grade != ""))
                {
                    html.Append("<tr><td class=\"assignment\"><div>" + Enc(a.Name) + "</div></td><td class=\"date_column\">" + Date(a.Due) + "</td><td class=\"grade\">"
                        + (a.Grade == "" ? "" : "<strong>" + Enc(a.Grade) + "</strong>") + "</td><td class=\"small_column\">" + Math.Max(a.Weight, 1) + "</td></tr>");
                    if (!string.IsNullOrEmpty(a.Note))
                    {
                        html.Append("<tr class=\"note\"><td colspan=\"4\">" + Enc(a.Note) + "</td></tr>");
                    }
                }
                html.Append("<tr><td class=\"total_label\" colspan=\"2\">Average</td><td class=\"value\">" + Enc(category.Average) + "</td></tr>");
            }
            return html.Append("</table></div>").ToString();
        }

        /// <summary>The search form; after Find, one table of the assignments of that cycle ("All") and course ("" for all).</summary>
        static string AssignmentsBody(PortalStudent student, string cycle, string course)
        {
            var html = new StringBuilder("<select name=\"ctl00$cph$ddlCycle\" id=\"ctl00_cph_ddlCycle\"><option value=\"All\">All</option>");
            for (int c = 1; c <= CurrentCycle(student); c++)
            {
                html.Append("<option" + (c == CurrentCycle(student) ? " selected=\"selected\"" : "") + " value=\"" + c + "\">" + c + "</option>");
            }
            html.Append("</select><select name=\"ctl00$cph$ddlCourse\" id=\"ctl00_cph_ddlCourse\"><option value=\"\">All Courses</option>");
            foreach (var c in student.Courses)
            {
                html.Append("<option value=\"" + Enc(c.Period) + "\">" + Enc(c.Name) + "</option>");
            }
            html.Append("</select><input type=\"submit\" name=\"" + FindButton + "\" value=\"Find\" id=\"ctl00_cph_btnFind\" />");
            if (cycle == null)
            {
                return html.ToString();
            }
            html.Append("<table class=\"tabular\"><tr><th>Course</th><th>Assignment</th><th>Category</th><th>Due Date</th><th>Grade</th></tr>");
            foreach (var c in student.Courses.Where(c => string.IsNullOrEmpty(course) || c.Period == course))
            {
                foreach (var category in c.Cycles.Where(g => cycle == "All" || g.Cycle.ToString() == cycle).SelectMany(g => g.Categories))
                {
                    foreach (var a in category.Assignments)
                    {
                        html.Append("<tr><td>" + Enc(c.Name.ToUpperInvariant()) + "</td><td>" + Enc(a.Name) + "</td><td>" + Enc(category.Name) + "</td><td>" + Date(a.Due) + "</td><td>" + Enc(a.Grade) + "</td></tr>");
                    }
                }
            }
            return html.Append("</table>").ToString();
        }

        /// <summary>
        /// Detailed attendance (legend and grid of class-period events), totals, or the calendar whose
        /// highlighted days post back for their popup ("Click$yyyy/MM/dd"). Half-day events (period AM or
        /// PM) show only on the totals and the calendar.
        /// </summary>
        static string AttendanceBody(PortalDistrict district, PortalStudent student, Dictionary<string, string> state, string day)
        {
            string tab = state.GetValueOrDefault("tab", "0");
            int semester = Semester(district, student, state), k = district.CyclesPerSemester;
            int from = CycleStart(student, (semester - 1) * k + 1), to = CycleStart(student, semester * k + 1);
            var events = student.Attendance.Where(a => a.Day >= from && a.Day < to).OrderBy(a => a.Day).ToList();
            var byPeriod = events.Where(a => a.Period != "AM" && a.Period != "PM").ToList();
            var html = new StringBuilder(Tabs(tab, "Detailed Attendance", "Totals View", "Calendar View") + SemesterLinks(district, semester));
            if (tab == "0")
            {
                html.Append("<div id=\"attendance_legend\">");
                foreach (var code in byPeriod.GroupBy(a => a.Code))
                {
                    html.Append("<span class=\"key_entry\">" + Enc(code.Key) + ": " + Enc(code.First().Description) + "</span> ");
                }
                var days = byPeriod.Select(a => a.Day).Distinct().ToList();
                html.Append("</div><table class=\"tabular\" summary=\"Attendance Course Information\"><tr><th>Period</th><th>Class</th><th>Teacher</th>");
                html.Append(string.Concat(days.Select(d => "<th>" + PortalData.Day(d).ToString("M/d", Us) + "</th>")) + "</tr>");
                foreach (var course in student.Courses)
                {
                    html.Append("<tr><td>" + Enc(course.Period) + "</td><td>" + Enc(course.Name.ToUpperInvariant()) + "</td><td>" + Enc(course.Teacher) + "</td>");
                    html.Append(string.Concat(days.Select(d => "<td>" + Enc(byPeriod.Find(a => a.Day == d && a.Period == course.Period)?.Code) + "</td>")) + "</tr>");
                }
                return html.Append("</table>").ToString();
            }
            if (tab == "1")
            {
                html.Append("<div id=\"ctl00_cph_pnlAdaTotals\"><table class=\"tabular\"><tr><th>Attendance</th><th>Count</th></tr>");
                foreach (var total in events.GroupBy(a => a.Description))
                {
                    html.Append("<tr><td>" + Enc(total.Key) + "</td><td>" + total.Count() + "</td></tr>");
                }
                return html.Append("</table></div>").ToString();
            }
            DateTime first = PortalData.Day(from), last = PortalData.Day(to - 1);
            for (var month = new DateTime(first.Year, first.Month, 1); month <= last; month = month.AddMonths(1))
            {
                html.Append("<div class=\"calendar_container\"><table class=\"calendar\"><tr><td colspan=\"7\"><table class=\"calendar\"><tr><td>" + month.ToString("MMMM yyyy", Us) + "</td></tr></table></td></tr><tr>");
                html.Append(string.Concat(Enumerable.Repeat("<td></td>", (int)month.DayOfWeek)));
                for (var date = month; date.Month == month.Month; date = date.AddDays(1))
                {
                    bool marked = events.Any(a => PortalData.Day(a.Day) == date);
                    html.Append((date.DayOfWeek == DayOfWeek.Sunday && date.Day > 1 ? "</tr><tr>" : "") + "<td>"
                        + (marked ? "<a href=\"" + PostBack(CalendarTarget, "Click$" + date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)) + "\">" + date.Day + "</a>" : date.Day.ToString()) + "</td>");
                }
                html.Append("</tr></table></div>");
            }
            if (day != null)
            {
                html.Append("<div class=\"popup_dialog\">");
                foreach (var a in events.Where(a => "Click$" + PortalData.Day(a.Day).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) == day))
                {
                    html.Append("Attendance on " + PortalData.Day(a.Day).ToString("MMMM d, yyyy", Us) + " " + Enc(a.Period) + " : " + Enc(a.Description) + "<br/>");
                }
                html.Append("</div>");
            }
            return html.ToString();
        }
    }
}
