// Stand-in, not the product: a GradeSpeed portal (parent and student ParentConnection pages) for
// the GradeSpeed districts of data/portals.json, under /gradespeed/<district id>/. It keeps a
// session per cookie with the account and its selected student, and sends grades, grade details
// and attendance inside the script-encoded block, as the portal does.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandInServers
{
    public static partial class Servers
    {
        static partial void MapGradeSpeed(WebApplication app)
        {
            GradeSpeedPortal.Map(app);
        }
    }

    static class GradeSpeedPortal
    {
        const string GradeSpeedCookie = "GradeSpeedSession";

        class GradeSpeedSession
        {
            public PortalDistrict District;
            public PortalAccount Account;
            public string StudentId;
        }

        static readonly ConcurrentDictionary<string, GradeSpeedSession> GradeSpeedSessions = new();

        public static void Map(WebApplication app)
        {
            app.MapMethods("/gradespeed/{districtId}/{page}", new[] { "GET", "POST" }, async (HttpContext context, string districtId, string page) =>
            {
                var district = PortalData.Current.District(districtId);
                if (district == null || district.Portal != "GradeSpeed")
                {
                    return Results.NotFound();
                }
                var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
                switch (page.ToLowerInvariant())
                {
                    case "parentlogin.aspx":
                        return form == null ? Html(ParentLoginPage(district, "")) : GradeSpeedLogin(context, district, "Parent", form["txtUsername"], form["txtPassword"], null);
                    case "studentlogin.aspx":
                        if (form == null)
                        {
                            return Html(StudentLoginPage(district, ""));
                        }
                        // The district id is posted without its leading zeros.
                        bool sameDistrict = form["DistrictId"] == district.Id.TrimStart('0');
                        return GradeSpeedLogin(context, district, "Student", sameDistrict ? form["Username"].ToString() : null, form["Password"], form["SchoolID"]);
                    case "logout.aspx":
                        if (context.Request.Cookies.TryGetValue(GradeSpeedCookie, out var token))
                        {
                            GradeSpeedSessions.TryRemove(token, out _);
                        }
                        context.Response.Cookies.Delete(GradeSpeedCookie);
                        return Results.Redirect("ParentLogin.aspx");
                }
                if (!context.Request.Cookies.TryGetValue(GradeSpeedCookie, out var sessionToken)
                    || !GradeSpeedSessions.TryGetValue(sessionToken, out var session) || session.District != district)
                {
                    return Results.Redirect("ParentLogin.aspx");
                }
                // The student drop-down posts the page's form back with another student selected.
                if (form != null)
                {
                    // The selection is read from any post, whatever __EVENTTARGET says, and the
                    // answer is a redirect to the same page and query. A Web Forms page answers
                    // its postback with the re-rendered page itself.
                    string selected = form["ctl00$ddlStudents"];
                    if (session.Account.Students.Contains(selected))
                    {
                        session.StudentId = selected;
                    }
                    return Results.Redirect(page + context.Request.QueryString);
                }
                var student = PortalData.Current.Student(session.StudentId);
                string body;
                switch (page.ToLowerInvariant())
                {
                    case "parentmanagestudents.aspx":
                        body = ManageStudentsBody(session);
                        break;
                    case "studentmain.aspx":
                        body = "<h2>Welcome, <span id=\"lblStudent\">" + Enc(student.Name) + "</span></h2>";
                        break;
                    case "parentstudentgrades.aspx":
                        string data = context.Request.Query["data"];
                        body = data == null ? GradesBody(district, student) : GradeDetailBody(student, data);
                        break;
                    case "parentstudentattend.aspx":
                        body = AttendanceBody(student);
                        break;
                    case "parentassignments.aspx":
                        body = AssignmentsBody(student, context.Request.Query["Source"]);
                        break;
                    default:
                        return Results.NotFound();
                }
                return Html(GradeSpeedPage(session, page + context.Request.QueryString, body));
            });
        }

        /// <summary>A good login sets the session cookie on its redirect; a bad one shows the error label.</summary>
        static IResult GradeSpeedLogin(HttpContext context, PortalDistrict district, string loginType, string username, string password, string schoolId)
        {
            var account = PortalData.Current.Account(district.Id, loginType, username);
            if (account == null || account.Password != password || (loginType == "Student" && account.School != schoolId))
            {
                string error = "Invalid username or password";
                return Html(loginType == "Parent" ? ParentLoginPage(district, error) : StudentLoginPage(district, error));
            }
            string token = Guid.NewGuid().ToString("N");
            GradeSpeedSessions[token] = new GradeSpeedSession { District = district, Account = account, StudentId = account.Students[0] };
            context.Response.Cookies.Append(GradeSpeedCookie, token, new CookieOptions { Path = "/", HttpOnly = true });
            return Results.Redirect(loginType == "Parent" ? "ParentStudentGrades.aspx" : "StudentMain.aspx");
        }

        static IResult Html(string html)
        {
            return Results.Content(html, "text/html; charset=utf-8");
        }

        static string Enc(string text)
        {
            return WebUtility.HtmlEncode(text ?? "");
        }

        static string ShortDate(int dayOffset)
        {
            return PortalData.Day(dayOffset).ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        const string GradeSpeedHead = "<html><head><title>GradeSpeed</title><script type=\"text/javascript\">function Decode(s) { return atob(s); }</script></head><body>";

        static string ParentLoginPage(PortalDistrict district, string error)
        {
            // The hidden __VIEWSTATE and postback fields hold fixed values and are never read
            // back. An ASP.NET Web Forms page fills them for each response and checks the view
            // state when the form is posted.
            return GradeSpeedHead + "<form name=\"form1\" method=\"post\" action=\"ParentLogin.aspx\" id=\"form1\">"
                + "<input type=\"hidden\" name=\"__EVENTTARGET\" value=\"\" /><input type=\"hidden\" name=\"__EVENTARGUMENT\" value=\"\" /><input type=\"hidden\" name=\"__VIEWSTATE\" value=\"dDwxNTM=\" />"
                + "<h2>ParentConnection</h2><span class=\"errorlabel\">" + Enc(error) + "</span>"
                + "<p>District: <select name=\"ddlDistricts\"><option selected=\"selected\" value=\"" + district.Id.TrimStart('0') + "\">" + Enc(district.Name) + "</option></select></p>"
                + "<p><span id=\"lblUserName\">Username</span> <input name=\"txtUsername\" type=\"text\" /></p>"
                + "<p><span id=\"lblPassword\">Password</span> <input name=\"txtPassword\" type=\"password\" /></p>"
                + "<input type=\"submit\" name=\"btnLogOn\" value=\"Log On\" /></form></body></html>";
        }

        /// <summary>
        /// The district select lists every GradeSpeed district after a placeholder; the script gives,
        /// per option index, the base64 of that district's school select, which the page's script shows.
        /// </summary>
        static string StudentLoginPage(PortalDistrict district, string error)
        {
            var districts = PortalData.Current.Districts.FindAll(d => d.Portal == "GradeSpeed");
            var options = new StringBuilder("<option value=\"\">Select your district</option>");
            var script = new StringBuilder("var districts = new Array();\r\n");
            for (int i = 0; i < districts.Count; i++)
            {
                options.Append("<option value=\"" + districts[i].Id.TrimStart('0') + "\">" + Enc(districts[i].Name) + "</option>");
                var schools = new StringBuilder("<select id=\"cboSchools\" name=\"SchoolID\"><option value=\"\">Select your school</option>");
                foreach (var school in districts[i].Schools)
                {
                    schools.Append("<option value=\"" + school.Id + "\">" + Enc(school.Name) + "</option>");
                }
                schools.Append("</select>");
                script.Append("districts[" + (i + 1) + "] = '" + Convert.ToBase64String(Encoding.ASCII.GetBytes(schools.ToString())) + "';\r\n");
            }
            return GradeSpeedHead + "<form name=\"form1\" method=\"post\" action=\"StudentLogin.aspx\" id=\"form1\">"
                + "<input type=\"hidden\" name=\"AuthType\" value=\"Student\" /><input type=\"hidden\" name=\"FormType\" value=\"Login\" />"
                + "<h2>StudentConnection</h2><span class=\"errorlabel\">" + Enc(error) + "</span>"
                + "<p>District: <select id=\"cboDistricts\" name=\"cboDistricts\">" + options + "</select> <input type=\"hidden\" name=\"DistrictId\" value=\"\" /></p>"
                + "<p>School: <span id=\"spnSchools\"></span></p>"
                + "<p><span id=\"lblUsername\">Student ID</span> <input name=\"Username\" type=\"text\" /></p>"
                + "<p><span id=\"lblPassword\">Password</span> <input name=\"Password\" type=\"password\" /></p>"
                + "<input type=\"submit\" name=\"btnLogOn\" value=\"Log On\" /></form>"
                + "<script type=\"text/javascript\">\r\n" + script + "</script></body></html>";
        }

        /// <summary>The chrome of a signed-in page: user, navigation and, with several students, the student drop-down.</summary>
        static string GradeSpeedPage(GradeSpeedSession session, string action, string body)
        {
            bool parent = session.Account.LoginType == "Parent";
            var html = new StringBuilder(GradeSpeedHead);
            html.Append("<form name=\"aspnetForm\" method=\"post\" action=\"" + Enc(action) + "\" id=\"aspnetForm\">");
            html.Append("<input type=\"hidden\" name=\"__EVENTTARGET\" value=\"\" /><input type=\"hidden\" name=\"__EVENTARGUMENT\" value=\"\" /><input type=\"hidden\" name=\"__VIEWSTATE\" value=\"dDwxNTQ=\" />");
            html.Append("<p class=\"CurrentUser\">Logged in as <span class=\"UserName\">" + Enc(session.Account.Username) + "</span> <a href=\"Logout.aspx\">Log Out</a></p>");
            html.Append("<ul class=\"NavBarLinks\"><li><a href=\"ParentStudentGrades.aspx\">Grades</a></li><li><a href=\"ParentStudentAttend.aspx\">Attendance</a></li><li><a href=\"ParentAssignments.aspx\">Assignments</a></li>");
            html.Append(parent ? "<li><a href=\"ParentManageStudents.aspx\">Manage Students</a></li></ul>" : "</ul>");
            if (session.Account.Students.Count > 1)
            {
                // On a Web Forms page, the framework writes the __doPostBack script that this
                // onchange calls. This page defines only Decode, so the student change reaches the
                // server only from a client that posts the form itself.
                html.Append("<div class=\"StudentSelect\"><span class=\"CurrentStudent\">Student:</span><select name=\"ctl00$ddlStudents\" onchange=\"javascript:setTimeout('__doPostBack(\\'ctl00$ddlStudents\\',\\'\\')', 0)\">");
                foreach (string id in session.Account.Students)
                {
                    html.Append("<option " + (id == session.StudentId ? "selected=\"selected\" " : "") + "value=\"" + id + "\">" + Enc(PortalData.Current.Student(id).Name) + "</option>");
                }
                html.Append("</select></div>");
            }
            return html.Append(body).Append("</form></body></html>").ToString();
        }

        /// <summary>Markup as the portal sends it: base64 pieces that a script joins and writes.</summary>
        static string Encoded(string html)
        {
            string text = Convert.ToBase64String(Encoding.ASCII.GetBytes("<div unselectable=\"on\" onselectstart=\"return false;\" style=\"-moz-user-select:none\">" + html + "</div>"));
            var block = new StringBuilder("<noscript>Javascript is disabled.  Please enable Javascript to view the student data.</noscript>\r\n<script type=\"text/javascript\">\r\n<!--\r\nvar m_pLocStrs = new Array();\r\nm_pLocStrs[0] = '';\r\n");
            for (int i = 0; i < text.Length; i += 76)
            {
                block.Append("m_pLocStrs[0] = m_pLocStrs[0] + '" + text.Substring(i, Math.Min(76, text.Length - i)) + "';\r\n");
            }
            return block.Append("document.write(Decode(m_pLocStrs[0], \"\"));\r\n-->\r\n</script>\r\n").ToString();
        }

        static string ManageStudentsBody(GradeSpeedSession session)
        {
            var html = new StringBuilder("<table class=\"DataTable\"><tr class=\"TableHeader\"><th>Student</th><th>Student ID</th><th>School</th><th>Student Number</th><th>Access</th><th>Status</th></tr>");
            for (int i = 0; i < session.Account.Students.Count; i++)
            {
                var student = PortalData.Current.Student(session.Account.Students[i]);
                html.Append("<tr class=\"" + (i % 2 == 0 ? "DataRow" : "DataRowAlt") + "\"><td>" + Enc(student.Name) + "</td><td>" + student.Id + "</td><td>"
                    + Enc(session.District.School(student.School)?.Name) + "</td><td>" + student.Number + "</td><td>Full</td><td>Active</td></tr>");
            }
            return html.Append("</table>").ToString();
        }

        /// <summary>One row per course: Teacher, Course, Period, then per semester its cycles, "Exam N" and "Sem N".</summary>
        static string GradesBody(PortalDistrict district, PortalStudent student)
        {
            var table = new StringBuilder("<table class=\"DataTable\"><tr class=\"TableHeader\"><th>Teacher</th><th>Course</th><th>Period</th>");
            for (int semester = 1; semester <= district.Semesters; semester++)
            {
                for (int c = 1; c <= district.CyclesPerSemester; c++)
                {
                    table.Append("<th>Cycle " + ((semester - 1) * district.CyclesPerSemester + c) + "</th>");
                }
                table.Append("<th>Exam " + semester + "</th><th>Sem " + semester + "</th>");
            }
            table.Append("</tr>");
            for (int i = 0; i < student.Courses.Count; i++)
            {
                var course = student.Courses[i];
                table.Append("<tr class=\"" + (i % 2 == 0 ? "DataRow" : "DataRowAlt") + "\"><td><a class=\"EmailLink\" href=\"mailto:" + Enc(course.Email) + "\">" + Enc(course.Teacher) + "</a></td><td>"
                    + Enc(course.Name) + "</td><td>" + Enc(course.Period) + "</td>");
                for (int semester = 1; semester <= district.Semesters; semester++)
                {
                    for (int c = 1; c <= district.CyclesPerSemester; c++)
                    {
                        int cycle = (semester - 1) * district.CyclesPerSemester + c;
                        var grade = course.Cycle(cycle);
                        table.Append("<td>");
                        if (!string.IsNullOrEmpty(grade?.Grade))
                        {
                            table.Append("<a href=\"ParentStudentGrades.aspx?data=" + i + "-" + cycle + "\">" + Enc(grade.Grade) + "</a>");
                            if (grade.Missing > 0)
                            {
                                table.Append(" <a title=\"Number of missing assignments\" href=\"#\">(" + grade.Missing + ")</a>");
                            }
                        }
                        table.Append("</td>");
                    }
                    table.Append("<td>" + Enc(course.Exams.Find(e => e.Semester == semester)?.Grade) + "</td><td>" + Enc(course.Averages.Find(a => a.Semester == semester)?.Grade) + "</td>");
                }
                table.Append("</tr>");
            }
            table.Append("</table>");
            string school = district.School(student.School)?.Name;
            return "<div class=\"StudentHeader\"><span>" + Enc(student.Name) + "</span> (" + Enc(school) + ")</div>"
                + "<p class=\"PageNote\">" + Enc(district.GradeNote) + "</p>" + Encoded(table.ToString());
        }

        /// <summary>The categories of one course's cycle; data is "course index-cycle" of the selected student.</summary>
        static string GradeDetailBody(PortalStudent student, string data)
        {
            var html = new StringBuilder();
            var parts = data.Split('-');
            if (parts.Length == 2 && int.TryParse(parts[0], out int index) && int.TryParse(parts[1], out int cycle) && index >= 0 && index < student.Courses.Count)
            {
                var course = student.Courses[index];
                html.Append("<h3 class=\"ClassName\">" + Enc(course.Name) + "</h3>");
                foreach (var category in course.Cycle(cycle)?.Categories ?? new List<PortalCategory>())
                {
                    html.Append("<span class=\"CategoryName\">" + Enc(category.Name) + " - " + Enc(category.Weight) + "</span>");
                    html.Append("<table class=\"DataTable\"><tr class=\"TableHeader\"><th>Assignment</th><th>Date Assigned</th><th>Date Due</th><th>Grade</th><th>Note</th></tr>");
                    for (int i = 0; i < category.Assignments.Count; i++)
                    {
                        var assignment = category.Assignments[i];
                        string grade = assignment.Grade + (assignment.Weight > 1 && assignment.Grade != "" ? "x" + assignment.Weight : "");
                        html.Append("<tr class=\"" + (i % 2 == 0 ? "DataRow" : "DataRowAlt") + "\"><td class=\"AssignmentName\">" + Enc(assignment.Name) + "</td><td class=\"DateAssigned\">" + ShortDate(assignment.Assigned)
                            + "</td><td class=\"DateDue\">" + ShortDate(assignment.Due) + "</td><td class=\"AssignmentGrade\">" + Enc(grade) + "</td><td class=\"AssignmentNote\">" + Enc(assignment.Note) + "</td></tr>");
                    }
                    html.Append("<tr><td>&nbsp;</td><td>&nbsp;</td><td>Average</td><td>" + Enc(category.Average) + "</td></tr></table><span class=\"spacer\"></span>");
                }
            }
            return "<table><tr><td class=\"MainContentLeft\">" + Encoded(html.ToString()) + "</td></tr></table>";
        }

        /// <summary>Newest first; a day's later events leave the date cell empty.</summary>
        static string AttendanceBody(PortalStudent student)
        {
            var table = new StringBuilder("<table class=\"DataTable\"><tr class=\"TableHeader\"><th>Date</th><th>Period</th><th>Description</th></tr>");
            int? lastDay = null;
            int row = 0;
            foreach (var attendance in student.Attendance.OrderByDescending(a => a.Day))
            {
                string date = attendance.Day == lastDay ? "" : ShortDate(attendance.Day) + " " + PortalData.Day(attendance.Day).ToString("ddd", System.Globalization.CultureInfo.InvariantCulture);
                table.Append("<tr class=\"" + (row++ % 2 == 0 ? "DataRow" : "DataRowAlt") + "\"><td>" + date + "</td><td>" + Enc(attendance.Period) + "</td><td>" + Enc(attendance.Description) + "</td></tr>");
                lastDay = attendance.Day;
            }
            return Encoded(table.Append("</table>").ToString());
        }

        /// <summary>
        /// Source is "LIST:from,to,descending": the assignments due from..to days from today, by due
        /// date (newest first when descending).
        /// </summary>
        static string AssignmentsBody(PortalStudent student, string source)
        {
            var range = (source ?? "").Replace("LIST:", "").Split(',');
            int from = int.Parse(range[0]), to = int.Parse(range[1]);
            var found = new List<(PortalCourse Course, int Index, int Cycle, PortalCategory Category, PortalAssignment Assignment)>();
            for (int i = 0; i < student.Courses.Count; i++)
            {
                foreach (var cycle in student.Courses[i].Cycles)
                {
                    foreach (var category in cycle.Categories)
                    {
                        foreach (var assignment in category.Assignments.Where(a => a.Due >= from && a.Due <= to))
                        {
                            found.Add((student.Courses[i], i, cycle.Cycle, category, assignment));
                        }
                    }
                }
            }
            var ordered = range[2] == "True" ? found.OrderByDescending(f => f.Assignment.Due) : found.OrderBy(f => f.Assignment.Due);
            var html = new StringBuilder("<table class=\"DataTable\">");
            int number = 0;
            foreach (var f in ordered)
            {
                var a = f.Assignment;
                html.Append("<tr><td class=\"AssignmentDetail\"><a name=\"" + a.Id + "\"></a><b>" + (++number) + ". " + Enc(a.Name) + " - Due " + ShortDate(a.Due) + "</b><br>");
                html.Append("<a href=\"ParentStudentGrades.aspx?data=" + f.Index + "-" + f.Cycle + "\">Period " + Enc(f.Course.Period) + ". " + Enc(f.Course.Name) + " - Cycle " + f.Cycle + "</a><br>");
                if (!string.IsNullOrEmpty(a.Description))
                {
                    html.Append(Enc(a.Description) + "<br>");
                }
                html.Append("Category: " + Enc(f.Category.Name) + "<br>Assigned: " + ShortDate(a.Assigned) + "<br>");
                if (!string.IsNullOrEmpty(a.Note))
                {
                    html.Append("Note: " + Enc(a.Note) + "<br>");
                }
                if (!string.IsNullOrEmpty(a.Grade))
                {
                    string label = "Grade Received" + (a.Missing ? " (Missing)" : "") + (a.Dropped ? " (Dropped)" : "") + ":";
                    html.Append("<b>" + label + " " + Enc(a.Grade) + "</b><br><table class=\"AssignmentGradeDetail\"><tr><td>" + label + "</td><td>" + Enc(a.Grade) + "</td></tr></table>");
                }
                html.Append("</td></tr>");
            }
            return html.Append("</table>").ToString();
        }
    }
}
