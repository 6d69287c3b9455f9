/*
 * Logs into an ASP.NET WebForms parent-access portal and scrapes the student list, grades,
 * attendance and assignments from its HTML, plugging into GradeAPIBase through its overrides.
 * Login fetches the district URL, follows redirects, finds the login form by its generated control
 * ids, posts the credentials and keeps the redirect target as the base for later relative URLs.
 * After that, pages come through the base-class request helpers, and tabs, semesters, calendar
 * days and grade links are reached by replaying ASP.NET postbacks. Many cached requests are
 * stamped with a last-modified time read from the Assignments page subtitle, so GetCycleInfoAsync
 * runs before grades, attendance or assignment details are fetched. The fields p_loginForm and
 * p_defaultUrl carry session state between calls, so the order of login and data calls on one
 * instance matters.
 */
using Telranix.Grades.txConnect;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Galmeza.WebAPIClient.Utilities;
using Galmeza.WebParsing;

namespace Telranix.Grades.txConnect
{
    /// <summary>
    /// One instance holds one portal session: the login form and the post-login URL live in its
    /// fields and are read by later calls.
    /// </summary>
    public class txConnectAPI : GradeAPIBase
    {
        /// <summary>
        /// Immutable snapshot of the portal's last-modified time in local and UTC form, plus a
        /// cycle number. Cache() stamps cache entries with the UTC value. GetCycleInfo, its only
        /// creator here, always passes 0 for the cycle.
        /// </summary>
        private class CycleInfo
        {
            private DateTime p_lastModifiedDate;
            private DateTime p_lastModifiedDateUtc;
            private int p_currentCycle;

            public CycleInfo(DateTime lastModifiedDate, int currentCycle)
            {
                p_lastModifiedDate = lastModifiedDate;
                // Converted once, at construction. A value parsed from text without a zone has
                // Kind Unspecified, and ToUniversalTime treats such a value as local time.
                p_lastModifiedDateUtc = lastModifiedDate.ToUniversalTime();
                p_currentCycle = currentCycle;
            }

            public DateTime LastModifiedDate
            {
                get { return p_lastModifiedDate; }
            }

            public DateTime LastModifiedDateUtc
            {
                get { return p_lastModifiedDateUtc; }
            }

            public int CurrentCycle
            {
                get { return p_currentCycle; }
            }
        }

        /// <summary>
        /// Login form parsed from the district page. GetLoginFormAsync reuses it while the
        /// DistrictUrl compares equal. Before login, its form action is also the base that
        /// RelativeUrl falls back to.
        /// </summary>
        private GradeLoginForm p_loginForm;
        /// <summary>
        /// Redirect target recorded by a successful LoginAsync. It is null until then and is the
        /// base for resolving the relative page paths used throughout the class.
        /// </summary>
        private string p_defaultUrl;

        public txConnectAPI()
            : base()
        {
            // do nothing
        }

        /// <summary>
        /// Returning false makes DefaultUrl skip its Summary.aspx fallback, so the base URL comes
        /// only from the login redirect.
        /// </summary>
        protected override bool UseCache()
        {
            return false;
        }

        /// <summary>
        /// Because UseCache is false here, the else branch always runs, and the result is
        /// p_defaultUrl as is, which is null before a successful login. The other branch would
        /// build ParentAccess/Summary.aspx under BaseUrl when no redirect had been recorded.
        /// </summary>
        public string DefaultUrl(LoginCredentials credentials)
        {
            if (UseCache())
            {
                if (String.IsNullOrEmpty(p_defaultUrl))
                {
                    return UrlUtilities.GetRelativeUrl(credentials.BaseUrl, "ParentAccess/Summary.aspx");
                }
                return p_defaultUrl;
            }
            else
            {
                return p_defaultUrl;
            }
        }

        /// <summary>
        /// Picks the base for a relative path. The first choice is the post-login URL. Without it,
        /// the base is the login form's action, or the credentials' BaseUrl if no login form was
        /// loaded. Before login, relative paths therefore resolve against the login page.
        /// </summary>
        protected override string RelativeUrl(LoginCredentials credentials, string url)
        {
            string defaultUrl = DefaultUrl(credentials);
            if (!String.IsNullOrEmpty(defaultUrl))
            {
                return UrlUtilities.GetRelativeUrl(defaultUrl, url);
            }
            else
            {
                string currentUrl;
                if (p_loginForm != null)
                {
                    currentUrl = p_loginForm.Form.Action;
                }
                else
                {
                    currentUrl = credentials.BaseUrl;
                }
                return UrlUtilities.GetRelativeUrl(currentUrl, url);
            }
        }

        /// <summary>
        /// Builds a CSS selector that matches elements by id prefix and suffix, because ASP.NET
        /// generates ids whose leading segment varies. Blank parts are skipped, and all-blank input
        /// gives "". Values are inserted unquoted and trimmed. Example: ("table", "ctl",
        /// "_Contentplaceholder_lgnUserLogin") gives
        /// "table[id^=ctl][id$=_Contentplaceholder_lgnUserLogin]".
        /// </summary>
        protected static string IdSelector(string tagName, string prefix, string suffix)
        {
            var ss = new StringBuilder();
            if (!String.IsNullOrWhiteSpace(tagName))
            {
                ss.Append(tagName.Trim());
            }
            if (!String.IsNullOrWhiteSpace(prefix))
            {
                ss.Append("[id^=");
                ss.Append(prefix.Trim());
                ss.Append("]");
            }
            if (!String.IsNullOrWhiteSpace(suffix))
            {
                ss.Append("[id$=");
                ss.Append(suffix.Trim());
                ss.Append("]");
            }
            return ss.ToString();
        }

        /// <summary>
        /// Runs the prefix/suffix selector from IdSelector against a whole page.
        /// </summary>
        private HtmlNodes IdSelectorToHtmlNode(Html page, string tagName, string prefix, string suffix)
        {
            string idSelector = IdSelector(tagName, prefix, suffix);
            return (page.Find(idSelector));
        }

        /// <summary>
        /// Returns the posted name of the matched control. GetAssignmentsAsync needs names, not
        /// ids, because it sets form values by name.
        /// </summary>
        private string IdSelectorToFormName(Html page, string tagName, string prefix, string suffix)
        {
            HtmlNodes htmlNodes = IdSelectorToHtmlNode(page, tagName, prefix, suffix);

            return (htmlNodes.GetDecodedAttributeValue("name"));
        }

        /// <summary>
        /// Parses the login page. Any text in the fourth row of the login table's inner table is
        /// taken as a portal error and thrown as SpecificErrorException before any form lookup. The
        /// field names are derived from the login table id. The form must carry all three standard
        /// postback fields plus username, password and button, otherwise the result is null.
        /// </summary>
        private GradeLoginForm GetLoginForm(Html html, DistrictUrl districtUrl)
        {
            string baseId = BaseLoginElement(html).GetDecodedAttributeValue("id");
            // The error cell sits at a fixed position inside the login table, found through the
            // base id. An empty or whitespace-only cell means no error.
            string error = html.Find("#" + baseId + " > tbody > tr > td > table > tbody > tr:nth-child(4) > td").Text().FixWhiteSpace();
            if (!String.IsNullOrWhiteSpace(error))
            {
                throw new SpecificErrorException(error);
            }
            string fieldEventTarget = "__EVENTTARGET";
            string fieldEventArgs = "__EVENTARGUMENT";
            string fieldViewState = "__VIEWSTATE";
            // Example: a base id of ctl00_Contentplaceholder_lgnUserLogin gives
            // ctl00_Contentplaceholder_lgnUserLogin_UserName, which becomes
            // ctl00$Contentplaceholder$lgnUserLogin$UserName.
            string fieldUsername = IdToFormName(baseId + "_UserName");
            string fieldPassword = IdToFormName(baseId + "_Password");
            string fieldSubmit = IdToFormName(baseId + "_LoginButton");

            // FindForm picks a form containing every listed field. The hidden event target,
            // argument and view state must be posted back for the server to accept the login.
            var requiredFields = new string[] { fieldEventTarget, fieldEventArgs, fieldViewState, fieldUsername, fieldPassword, fieldSubmit };
            var loginForm = html.Forms.FindForm(requiredFields);
            if (loginForm != null)
            {
                // Records which posted fields hold the username, password and submit button, so
                // LoginAsync can call SetCredentials on this object.
                return new GradeLoginForm(html, loginForm, districtUrl) { UsernameField = fieldUsername, PasswordField = fieldPassword, SubmitButtonField = fieldSubmit };
            }
            return null;
        }

        /// <summary>
        /// Loads the login form only when none is held or the district differs. On reuse, Item1 is
        /// null and only Item2 is meaningful. A district with an empty URL clears the held form and
        /// returns two nulls without any request.
        /// </summary>
        private async Task<Tuple<HtmlResponse, GradeLoginForm>> GetLoginFormAsync(DistrictUrl districtUrl)
        {
            HtmlResponse html = null;
            if (p_loginForm == null || (p_loginForm.DistrictUrl != districtUrl))
            {
                if (!String.IsNullOrEmpty(districtUrl.Url))
                {
                    // Cookies are cleared first so the login page and its view state come from a
                    // fresh session rather than an earlier one.
                    ClearCookies();
                    html = await GetHtmlAsync(districtUrl.Url);
                    // Login pages may sit behind redirects. The form is parsed from the final
                    // page, not from the first response.
                    html = await ResolveRedirectsAsync(html);
                    p_loginForm = GetLoginForm(html, districtUrl);
                }
                else
                {
                    p_loginForm = null;
                }
            }
            return new Tuple<HtmlResponse, GradeLoginForm>(html, p_loginForm);
        }

        /// <summary>
        /// Entry point that starts redirect following with an empty list of visited URLs.
        /// </summary>
        private async Task<HtmlResponse> ResolveRedirectsAsync(HtmlResponse html)
        {
            var urls = new List<string>();
            return await ResolveRedirectsAsync(html, urls);
        }

        /// <summary>
        /// Recursively follows RedirectUrl and returns the first response without one. It also
        /// stops on a repeat or after ten hops. URLs are compared in lower case. Example: A
        /// redirects to B and B back to A. The code records b, fetches B, records a, fetches A. A's
        /// redirect to b is already listed, so A's response is returned, its RedirectUrl still set.
        /// </summary>
        private async Task<HtmlResponse> ResolveRedirectsAsync(HtmlResponse html, List<string> urls)
        {
            if (!String.IsNullOrEmpty(html.RedirectUrl))
            {
                // At most ten redirects are fetched. Past that, the current response is returned
                // unchanged, pending redirect and all.
                if (urls.Count < 10)
                {
                    string lowerUrl = html.RedirectUrl.ToLower();
                    if (urls.IndexOf(lowerUrl) < 0)
                    {
                        urls.Add(lowerUrl);
                        var redirectedHtml = await GetHtmlAsync(html.RedirectUrl);
                        return await ResolveRedirectsAsync(redirectedHtml, urls);
                    }
                    else
                    {
                        return html;
                    }
                }
                else
                {
                    return html;
                }
            }
            else
            {
                return html;
            }
        }

        /// <summary>
        /// ASP.NET posts a control under its UniqueID, which here is rebuilt from the client id by
        /// turning every underscore into '$'.
        /// </summary>
        private string IdToFormName(string id)
        {
            return id.Replace("_", "$");
        }

        /// <summary>
        /// Finds the table that wraps the login controls. Its id is the base for the error cell and
        /// for the login field names.
        /// </summary>
        private HtmlNodes BaseLoginElement(Html html)
        {
            string baseIdSelector = IdSelector("table", "ctl", "_Contentplaceholder_lgnUserLogin");
            return (html.Find(baseIdSelector));
        }

        /// <summary>
        /// Counts the session as logged in when the page has a logout link (an anchor whose id
        /// starts with ctl and ends with _ucNavigationBar_btnLogout) with non-blank text.
        /// </summary>
        protected override bool IsLoggedIn(LoginCredentials credentials, Html document)
        {
            return (!String.IsNullOrWhiteSpace(document.Find(IdSelector("a", "ctl", "_ucNavigationBar_btnLogout")).Text()));
        }

        /// <summary>
        /// Signs out by loading the summary page and replaying its logout link as a postback.
        /// Cookies are cleared in every case, even when no logout link or no __doPostBack script is
        /// found.
        /// </summary>
        public override async Task SignOutAsync(LoginCredentials credentials)
        {
            HtmlResponse logoutHtml = await RequestPageAsync(credentials, "ParentAccess/Summary.aspx", null, null, false);
            HtmlForm logoutForm = logoutHtml.Forms.AspNetForm();
            string href = logoutHtml.Find("td.logout_button a").GetDecodedAttributeValue("href");
            if (!String.IsNullOrEmpty(href))
            {
                // The logout href is a javascript __doPostBack call. AspNetPostBack reads it
                // against the page form to build the form that the click would submit.
                var logoutClick = new AspNetPostBack(logoutForm, href);
                if (logoutClick.Script.IsDoPostBack)
                {
                    HtmlForm logoutPostForm = logoutClick.GetForm();
                    await GetFormAsync(logoutPostForm, credentials, null, null, false);
                }
            }
            ClearCookies();
        }

        /// <summary>
        /// Posts the credentials into the login form. A redirect in the response means success, and
        /// its target becomes p_defaultUrl. Without a redirect, the error cell decides the outcome:
        /// text containing "Please try again" throws LoginFailedException, other text throws
        /// SpecificErrorException, and an empty cell returns false. False is also returned when no
        /// login form is found.
        /// </summary>
        public override async Task<Boolean> LoginAsync(LoginCredentials credentials)
        {
            GradeLoginForm loginForm = (await GetLoginFormAsync(credentials.DistrictUrl)).Item2;
            if (loginForm != null)
            {
                loginForm.SetCredentials(credentials);
                // NoCache() keeps this credential post from being answered from a cached response.
                HtmlResponse page = await GetFormAsync(loginForm.Form, credentials, null, NoCache(), false);
                if (!String.IsNullOrEmpty(page.RedirectUrl))
                {
                    p_defaultUrl = page.RedirectUrl;
                    return true;
                }
                else
                {
                    string baseId = BaseLoginElement(page).GetDecodedAttributeValue("id");
                    // The error text is lowercased before use, so a SpecificErrorException raised
                    // below carries the lowercased message. The selector uses descendant steps,
                    // unlike the child-only path in GetLoginForm.
                    string error = page.Find("#" + baseId + " tr > td > table tr:nth-child(4) > td").Text().FixWhiteSpace().ToLower();

                    if (error.IndexOf("Please try again", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        throw new LoginFailedException();
                    }
                    else if (!String.IsNullOrEmpty(error))
                    {
                        throw new SpecificErrorException(error);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        public override string GetProductName(District district, DistrictUrl districtUrl)
        {
            return "txConnect";
        }

        /// <summary>
        /// Checks whether a district's portal can take logins, without logging in. Enabled is true
        /// only when a login form is found and its page shows no span.ErrorText. Every other path
        /// adds a user message. Only the exception path sets allowRetry. The school list is always
        /// returned empty.
        /// </summary>
        public override async Task<LoginStatus> GetLoginStatusAsync(District district, DistrictUrl districtUrl)
        {
            var schools = new List<School>();
            var messages = new List<string>();
            Boolean enabled = false;
            Boolean allowRetry = false;
            string productName = GetProductName(district, districtUrl);
            string usernameTitle = "Username";
            string rawErrorMessage = null;

            try
            {
                var login = await GetLoginFormAsync(districtUrl);
                var page = login.Item1;
                var loginForm = login.Item2;
                if (loginForm != null)
                {
                    // loginForm.Page is the page the form was parsed from. A portal-side error
                    // banner there means the form exists but logins are unavailable.
                    string error = loginForm.Page.Find("span.ErrorText").Text().FixWhiteSpace();
                    if (String.IsNullOrEmpty(error))
                    {
                        enabled = true;
                    }
                    else
                    {
                        rawErrorMessage = error;
                        messages.Add(productName + " is currently unavailable.  Please try again later.");
                    }
                }
                else
                {
                    // With no login form, a span.error on the fetched page is shown to the user
                    // word for word. Otherwise a fixed raw message records that the form was
                    // missing.
                    string error = page.Find("span.error").Text().FixWhiteSpace();
                    if (!String.IsNullOrEmpty(error))
                    {
                        rawErrorMessage = error;
                        messages.Add(rawErrorMessage);
                    }
                    else
                    {
                        rawErrorMessage = "Login form not found.";
                        messages.Add(productName + " is currently unavailable.  Please try again later.");
                    }
                }
            }
            catch (Exception exc)
            {
                if (exc != null)
                {
                    rawErrorMessage = exc.Message;
                }
                messages.Add(productName + " is currently unavailable.  Please try again later.");
                allowRetry = true;
            }

            return new LoginStatus(enabled, messages, schools, productName, usernameTitle, allowRetry, rawErrorMessage);
        }

        /// <summary>
        /// Rewrites RawHtml in place and returns the same object, so callers may ignore the result.
        /// Each stretch from "&lt;td colspan=" to "&lt;/div&gt;" is collapsed to the bare "&lt;td
        /// colspan=" marker when only whitespace lies between the tag's '&gt;' and "&lt;/div&gt;".
        /// Example: "&lt;td colspan=3&gt;  &lt;/div&gt;": the '&gt;' is at index 13, so 14 is the
        /// content start, and the 22-character match leaves 22-14-6 = 2 whitespace characters. The
        /// match is therefore replaced.
        /// </summary>
        private HtmlResponse FixHtml(HtmlResponse html)
        {
            string fromValue = "<td colspan=";
            string toValue = "</div>";

            int fromValueLength = fromValue.Length;
            int toValueLength = toValue.Length;

            var matches = StringUtilities.GetStringsInBetween(html.RawHtml, fromValue, toValue, false);
            if (matches.Count > 0)
            {
                var sb = new StringBuilder(html.RawHtml);
                foreach (string match in matches)
                {
                    // Reuses fromValueLength to mean the offset just past the first '>' of this
                    // match. The arithmetic treats each match as including both markers.
                    fromValueLength = match.IndexOf(">", 1, StringComparison.Ordinal) + 1;

                    if (String.IsNullOrWhiteSpace(match.Substring(fromValueLength, match.Length - fromValueLength - toValueLength)))
                    {
                        // StringBuilder.Replace swaps every occurrence of this exact text, so
                        // duplicate matches are handled by the first pass.
                        sb.Replace(match, fromValue);
                    }
                }
                html.RawHtml = sb.ToString();
            }

            return html;
        }

        /// <summary>
        /// Reads the timestamp from the Assignments page, which GetAssignmentsDefaultPageAsync
        /// caches for three minutes. Grades, attendance and assignment details all call this before
        /// their cached requests.
        /// </summary>
        private async Task<CycleInfo> GetCycleInfoAsync(LoginCredentials credentials, Student student)
        {
            Html page = await GetAssignmentsDefaultPageAsync(credentials, student);
            return GetCycleInfo(page);
        }

        /// <summary>
        /// Builds CycleInfo from the page's subtitle date. The cycle number is fixed at 0.
        /// </summary>
        private CycleInfo GetCycleInfo(Html page)
        {
            DateTime lastModifiedDate = GetLastModifiedDate(page);
            int currentCycle = 0;

            return new CycleInfo(lastModifiedDate, currentCycle);
        }

        /// <summary>
        /// Takes the text after the last " on " in the subtitle and parses it with
        /// DateTime.TryParse, which uses the current culture. Example: "for: A Student at North
        /// High on 9/1/2014 8:00 AM" gives "9/1/2014 8:00 AM". A missing token, a token at index 0
        /// or unparseable text returns DateTime.Now, so the derived cache timestamp then changes on
        /// every call.
        /// </summary>
        private DateTime GetLastModifiedDate(Html page)
        {
            string subtitle = page.Find("h1.subtitle span").ImmediateText();
            string token = " on ";
            int n = subtitle.LastIndexOf(token);
            DateTime dateTime;
            if (n > 0)
            {
                string text = subtitle.Substring(n + token.Length);
                if (DateTime.TryParse(text, out dateTime))
                {
                    return dateTime;
                }
            }
            return DateTime.Now;
        }

        /// <summary>
        /// Fills SchoolName from the page subtitle only when it is still empty and a student is
        /// given. The " on &lt;date&gt;" tail is cut only if it parses as a date. Then the "for:
        /// &lt;raw name&gt; at " prefix is removed and the rest is title-cased. An empty result
        /// leaves SchoolName unchanged.
        /// </summary>
        private void SetStudentSchoolName(Student student, Html page)
        {
            if ((student != null) && (String.IsNullOrEmpty(student.SchoolName)))
            {
                string header = page.Find("h1.subtitle span").ImmediateText();
                string dateToken = " on ";
                int n = header.LastIndexOf(dateToken);
                if (n > 0)
                {
                    string text = header.Substring(n + dateToken.Length);
                    DateTime dateTime;
                    if (DateTime.TryParse(text, out dateTime))
                    {
                        header = header.Substring(0, n);
                    }
                }

                // Example: "for: A Student at NORTH HIGH on 9/1/2014" is first cut to "for: A
                // Student at NORTH HIGH". The prefix built from the student's raw name is then
                // removed before title-casing.
                string schoolName = StringUtilities.TitleCase(StringUtilities.RemovePrefix("for: " + student.Name.RawValue + " at ", header));

                if (!String.IsNullOrEmpty(schoolName))
                {
                    student.SchoolName = schoolName;
                }
            }
        }

        /// <summary>
        /// Default CacheInfo. It is used for the login post, student switching and the student-list
        /// reload that comes before a switch.
        /// </summary>
        private CacheInfo NoCache()
        {
            return new CacheInfo();
        }

        /// <summary>
        /// Named cache entry stamped with the portal's UTC last-modified time, so entries with the
        /// same name are tied to that timestamp.
        /// </summary>
        private CacheInfo Cache(string cacheName , CycleInfo cycleInfo)
        {
            return new CacheInfo(cacheName, cycleInfo.LastModifiedDateUtc);
        }

        /// <summary>
        /// Builds a student's grades from two tabs, each in English or Spanish. The "Cycle Grades"
        /// tab and every previous semester under it are parsed as cycle pages first. "Semester
        /// Grades" pages follow, parsed without a cycle-number row. This order matters because
        /// ParseGrades offsets cycle numbers by the highest cycle already collected. Cycles are
        /// sorted once at the end, and the school name comes from the first grades page.
        /// </summary>
        public override async Task<Grades> GetGradesAsync(LoginCredentials credentials, Student student)
        {
            CycleInfo cycleInfo = await GetCycleInfoAsync(credentials, student);
            HtmlResponse page = await RequestPageAsync(credentials, "Grades/Grades.aspx", student, Cache("Grades-Default", cycleInfo), false);
            // FixHtml changes the page's RawHtml in place before Tabs and the later queries read
            // it.
            FixHtml(page);
            Grades grades = new Grades(student);
            HtmlForm defaultPageForm = page.Forms.AspNetForm();
            // Tabs reads the tab strip from the page with its ASP.NET form, which is needed to
            // replay a tab click as a postback.
            Tabs tabs = new Tabs(credentials, student, page, defaultPageForm);

            // GetTabPageAsync returns null for a null tab, so a missing tab skips this block. The
            // page from a tab request is passed through FixHtml, because fixHtml is true.
            HtmlResponse cycleGradesPage = await GetTabPageAsync(tabs.FindTabWithText("Cycle Grades", "Grados Del Ciclo"), Cache("CycleGrades-Default", cycleInfo), true, true);
            if (cycleGradesPage != null)
            {
                Semesters semestersByCycleGradesTab = new Semesters(credentials, student, cycleGradesPage);

                foreach (SemesterInfo semester in semestersByCycleGradesTab.PreviousSemesters)
                {
                    // The semester number is part of the cache name, so each semester's page is
                    // cached separately.
                    HtmlResponse cgPage = await GetSemesterPageAsync(semester, Cache("CycleGrades-Sem" + semester.Semester, cycleInfo), true, true);
                    if (cgPage != null)
                    {
                        ParseGrades(cgPage, grades, cycleInfo, semester.Semester, true);
                    }
                }
            }
 
            HtmlResponse semesterGradesPage = await GetTabPageAsync(tabs.FindTabWithText("Semester Grades", "Grados Del Semestre"), Cache("SemesterGrades-Default", cycleInfo), true, true);
            if (semesterGradesPage != null)
            {
                Semesters semestersBySemesterGradesTab = new Semesters(credentials, student, semesterGradesPage);
                foreach (SemesterInfo semester in semestersBySemesterGradesTab.PreviousSemesters)
                {
                    HtmlResponse sgPage = await GetSemesterPageAsync(semester, Cache("SemesterGrades-Sem" + semester.Semester, cycleInfo), true, true);
                    if (sgPage != null)
                    {
                        ParseGrades(sgPage, grades, cycleInfo, semester.Semester, false);
                    }
                }
            }

            // Cycles from both passes are ordered only here, after every page has been parsed.
            grades.Cycles.Sort();                

            SetStudentSchoolName(student, page);
            return grades;
        }

        /// <summary>
        /// Repeats each cell colspan times so list positions line up with the columns as displayed.
        /// A missing, non-numeric, zero or negative colspan counts as 1. Example: [A colspan=3, B]
        /// becomes [A, A, A, B].
        /// </summary>
        private HtmlNodes ExpandColspan(HtmlNodes cells)
        {
            HtmlNodes expandedCells = new HtmlNodes();
            foreach (HtmlNode n in cells)
            {
                string attributeValue = n.GetDecodedAttributeValue("colspan");
                int colspan = 0;
                if (!String.IsNullOrEmpty(attributeValue))
                {
                    int.TryParse(attributeValue, out colspan);
                }
                if (colspan < 1)
                {
                    colspan = 1;
                }
                for (int i = 1; i <= colspan; i++)
                {
                    expandedCells.Add(n);
                }
            }
            return expandedCells;
        }

        /// <summary>
        /// Parses each schedule table (a table.tabular directly inside a div whose id ends with
        /// _pnlSchedule). Row 0 maps visible headers to column types, in English or Spanish,
        /// lowercased. On cycle pages, row 1 lists cycle numbers for cells classed posted_cycle or
        /// current_cycle. Every later non-hidden row becomes one TempCourse, whose cells are
        /// matched by position against the header types and cycle numbers.
        /// </summary>
        private void ParseGrades(HtmlResponse page, Grades grades, CycleInfo cycleInfo, int semester, bool cycleGrades)
        {
            HtmlForm form = page.Forms.AspNetForm();
            HtmlNodes nScheduleTables = page.Find(IdSelector("div", "", "_pnlSchedule") + " > table.tabular");
            foreach (HtmlNode nScheduleTable in nScheduleTables)
            {
                HtmlNodes tableRows = nScheduleTable.Find("tr");
                int rowNumber = -1;
                List<int> cycleNumbers = new List<int>();
                List<bool> isCurrentCycleNumbers = new List<bool>();
                List<GradeColumnType> gradeColumnTypes = new List<GradeColumnType>();
                // One GradeLinkPage per table, shared by every grade link in it, so the
                // show-blank-grades postback is built once per table.
                GradeLinkPage gradeLinkPage = new GradeLinkPage(grades.Student, page, form, cycleInfo);

                // The highest cycle number already in grades, taken before this table is read.
                // Later pages use it to number their cycles after those already collected.
                int maxCycleNumber = 0;
                foreach (Cycle cycle in grades.Cycles)
                {
                    maxCycleNumber = Math.Max(maxCycleNumber, cycle.CycleNumber);
                }

                foreach (HtmlNode tableRow in tableRows)
                {
                    rowNumber++;
                    if (rowNumber == 0) // headers
                    {
                        // Header cells are expanded by colspan and hidden ones skipped, the same
                        // treatment the data rows get. Indexes into gradeColumnTypes then match
                        // the counting of visible data cells.
                        HtmlNodes cells = ExpandColspan(tableRow.Find("th"));
                        foreach (HtmlNode cell in cells)
                        {
                            if (!cell.HasCssClass("hidden"))
                            {
                                string text = cell.DecodedInnerText();
                                if (!String.IsNullOrEmpty(text))
                                {
                                    text = text.FixWhiteSpace().ToLower();
                                    switch (text)
                                    {
                                        case "period":
                                        case "periodo":
                                            gradeColumnTypes.Add(GradeColumnType.Period);
                                            break;
                                        case "class":
                                        case "clase":
                                            gradeColumnTypes.Add(GradeColumnType.Class);
                                            break;
                                        case "teacher":
                                        case "profesor":
                                            gradeColumnTypes.Add(GradeColumnType.Teacher);
                                            break;
                                        case "exam":
                                        case "examen":
                                            gradeColumnTypes.Add(GradeColumnType.SemesterExam);
                                            break;
                                        case "semester average":
                                        case "semestre promedio":
                                            gradeColumnTypes.Add(GradeColumnType.SemesterAverage);
                                            break;
                                        case "final grade":
                                        case "grado final":
                                            gradeColumnTypes.Add(GradeColumnType.FinalGrade);
                                            break;
                                        case "credits":
                                        case "créditos":
                                            gradeColumnTypes.Add(GradeColumnType.Credits);
                                            break;
                                        default:
                                            // Any unrecognised header counts as a cycle grade
                                            // column when it is styled as a posted or current
                                            // cycle. Otherwise it is Unknown, which the data-row
                                            // switch ignores.
                                            if (cell.HasCssClass("posted_cycle", "current_cycle"))
                                            {
                                                gradeColumnTypes.Add(GradeColumnType.CycleGrade);
                                            }
                                            else
                                            {
                                                gradeColumnTypes.Add(GradeColumnType.Unknown);
                                            }
                                            break;
                                    }
                                }
                                else
                                {
                                    gradeColumnTypes.Add(GradeColumnType.Unknown);
                                }
                            }
                        }
                    }
                    else if ((rowNumber == 1) && cycleGrades) //contains cycle numbers?
                    {
                        HtmlNodes cells = tableRow.Find("th");
                        foreach (HtmlNode cell in cells)
                        {
                            string text = cell.DecodedInnerText();
                            if (!String.IsNullOrWhiteSpace(text))
                            {
                                if (cell.HasCssClass("posted_cycle", "current_cycle"))
                                {
                                    text = text.FixWhiteSpace();
                                    int cycleNumber = TryConvert.GetInt(text, -1);
                                    // Numbers not above the current maximum are shifted past it.
                                    // Example: with cycles up to 3 already collected, a header "2"
                                    // becomes 5, while a header "5" stays 5.
                                    if (cycleNumber <= maxCycleNumber)
                                    {
                                        cycleNumber = maxCycleNumber + cycleNumber;
                                    }
                                    cycleNumbers.Add(cycleNumber);
                                    // Runs parallel to cycleNumbers and records which cycle is the
                                    // current one.
                                    isCurrentCycleNumbers.Add(cell.HasCssClass("current_cycle"));
                                }
                            }
                            else
                            {
                                gradeColumnTypes.Add(GradeColumnType.Unknown);
                            }
                        }
                    }
                    else if (!tableRow.HasCssClass("hidden"))
                    {
                        // cycleColumn counts cycle cells and indexes cycleNumbers. gradeColumn
                        // counts visible cells and indexes gradeColumnTypes. Both start at -1 and
                        // are incremented before use.
                        int cycleColumn = -1;
                        int gradeColumn = -1;
                        TempCourse course = new TempCourse();
                        // The cycle number used for exam, average, final and credit columns. Only
                        // the CycleGrade branch below updates it, not cells that carry the cycle
                        // class themselves.
                        int lastCycleNumber = 0;
                        HtmlNodes cells = ExpandColspan(tableRow.Find("td"));
                        foreach (HtmlNode cell in cells)
                        {
                            if (!cell.HasCssClass("hidden"))
                            {
                                gradeColumn++;
                                // Cells styled as cycles are routed by class first, whatever their
                                // header type. Each one takes the next entry of cycleNumbers.
                                if (cell.HasCssClass("posted_cycle", "current_cycle"))
                                {
                                    cycleColumn++;
                                    int cycleNumber = cycleNumbers[cycleColumn];
                                    TempCourseGrade cg = GetGrade(gradeLinkPage, page, form, cell, GradeColumnType.CycleGrade, cycleNumber, semester);
                                    if (cg != null)
                                    {
                                        course.Grades.Add(cg);
                                    }
                                }
                                else if (gradeColumn < gradeColumnTypes.Count)
                                {
                                    GradeColumnType gradeColumnType = gradeColumnTypes[gradeColumn];
                                    switch (gradeColumnType)
                                    {
                                        case GradeColumnType.Class:
                                            course.CourseName = StringUtilities.TitleCase(cell.DecodedInnerText());
                                            break;
                                        case GradeColumnType.Period:
                                            course.Period = cell.DecodedInnerText().FixWhiteSpace();
                                            break;
                                        case GradeColumnType.Teacher:
                                            var anchors = cell.Find("a");
                                            // Each teacher link is added as its own teacher.
                                            // Without links, the whole cell is one teacher.
                                            // AddUnique keeps repeated names from being listed
                                            // twice.
                                            if (anchors.Count > 0)
                                            {
                                                foreach (HtmlNode anchor in anchors)
                                                {
                                                    course.Teachers.AddUnique(new Teacher(anchor));
                                                }
                                            }
                                            else
                                            {
                                                course.Teachers.AddUnique(new Teacher(cell));
                                            }
                                            break;
                                        case GradeColumnType.CycleGrade:
                                            cycleColumn++;
                                            int gradeCycleNumber = cycleNumbers[cycleColumn];
                                            lastCycleNumber = gradeCycleNumber;
                                            TempCourseGrade cycleGrade = GetGrade(gradeLinkPage, page, form, cell, gradeColumnTypes[gradeColumn], gradeCycleNumber, semester);
                                            if (cycleGrade != null)
                                            {
                                                course.Grades.Add(cycleGrade);
                                            }
                                            break;
                                        case GradeColumnType.SemesterExam:
                                        case GradeColumnType.SemesterAverage:
                                        case GradeColumnType.FinalGrade:
                                        case GradeColumnType.Credits:
                                            // These columns carry the number of the last cycle
                                            // column to their left. GetGrade returns null for
                                            // Credits, so credit cells add nothing to the course.
                                            TempCourseGrade other = GetGrade(gradeLinkPage, page, form, cell, gradeColumnTypes[gradeColumn], lastCycleNumber, semester);
                                            if (other != null)
                                            {
                                                course.Grades.Add(other);
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                        // Added even when no grade or name was found, as long as the row is not
                        // hidden.
                        grades.Add(course);
                    }
                }
            }
        }

        /// <summary>
        /// Stored as a grade's ExternalId. It keeps the grades page context, the shown value and
        /// the link href, so GetAssignmentGradesAsync can later replay the same click on that
        /// page's form.
        /// </summary>
        private class GradeLink
        {
            private GradeLinkPage p_gradeLinkPage;
            private string p_href;
            private string p_gradeValue;

            public GradeLinkPage GradeLinkPage
            {
                get { return p_gradeLinkPage; }
            }

            public string Href
            {
                get { return p_href; }
            }

            public string GradeValue
            {
                get { return p_gradeValue; }
            }

            public GradeLink(GradeLinkPage gradeLinkPage, string gradeValue, string href)
            {
                p_gradeLinkPage = gradeLinkPage;
                p_gradeValue = gradeValue;
                p_href = href;
            }
        }

        /// <summary>
        /// Context of one grades page that GetAssignmentGradesAsync needs to open assignment
        /// details: its form, credentials, student, redirect setting, CycleInfo, and a cache name
        /// derived from the page. It also tracks the one-time "show blank grades" checkbox
        /// postback. BlankGradesForm is filled in by GetShowBlankGradesFormAsync after that
        /// postback runs.
        /// </summary>
        private class GradeLinkPage
        {
            private HtmlForm p_form;
            private string p_cbBlankGradeControl;
            private string p_cacheName;
            private LoginCredentials p_credentials;
            private Student p_student;
            private bool p_allowRedirect;
            private CycleInfo p_cycleInfo;
            public HtmlForm BlankGradesForm;
            private HtmlForm p_showBlankGradesForm;
            private bool p_blankGradesInitialized = false;

            public HtmlForm Form
            {
                get { return p_form; }
            }

            public string CacheName
            {
                get { return p_cacheName; }
            }

            public LoginCredentials Credentials
            {
                get { return p_credentials; }
            }

            public Student Student
            {
                get { return p_student; }
            }

            public bool AllowRedirect
            {
                get { return p_allowRedirect; }
            }

            public CycleInfo CycleInfo
            {
                get { return p_cycleInfo; }
            }

            /// <summary>
            /// Built at most once per instance, because p_blankGradesInitialized is set even when
            /// no form results. The result is null when the page has no blank-grades checkbox, when
            /// the box is already "on", when it has no script, or when the script is not a
            /// __doPostBack call. Otherwise it is the form that ticking the box would submit.
            /// </summary>
            public HtmlForm GetShowBlankGradesForm()
            {
                if (!p_blankGradesInitialized)
                {
                    if (!String.IsNullOrEmpty(p_cbBlankGradeControl))
                    {                        
                        var showBlankGradesElement = p_form.GetElement(p_cbBlankGradeControl);
                        // <input id="c062_CTL_StudentGradesRead_cbBlankGradeControl" type="checkbox" name="c062$CTL_StudentGradesRead$cbBlankGradeControl" onclick="javascript:setTimeout('__doPostBack(\'c062$CTL_StudentGradesRead$cbBlankGradeControl\',\'\')', 0)" />
                        if ((showBlankGradesElement != null)
                            && (showBlankGradesElement.Value != "on")
                            && (!String.IsNullOrEmpty(showBlankGradesElement.Script)))
                        {
                            // Submits the checkbox as "on" through the postback its onclick script
                            // would fire, as the markup in the comment above shows.
                            var postBack = new AspNetPostBack(p_form, p_cbBlankGradeControl, "on");
                            if (postBack.Script.IsDoPostBack)
                            {
                                p_showBlankGradesForm = postBack.GetForm();
                            }
                        }
                    }
                    p_blankGradesInitialized = true;
                }
                return p_showBlankGradesForm;
            }

            /// <summary>
            /// Reads the checkbox's posted name (id ending _cbBlankGradeControl) and the page's
            /// cache name. Credentials come from the student's Students collection, so the student
            /// must belong to one.
            /// </summary>
            public GradeLinkPage(Student student, HtmlResponse page, HtmlForm form, CycleInfo cycleInfo)
            {
                p_form = form;
                p_credentials = student.Students.Credentials;
                p_cycleInfo = cycleInfo;
                p_student = student;
                p_allowRedirect = page.AllowRedirect;
                p_cbBlankGradeControl = page.Find(IdSelector("input", "", "_cbBlankGradeControl")).GetDecodedAttributeValue("name");                
                p_cacheName = page.CacheInfo.CacheName;
                if (!String.IsNullOrEmpty(p_cacheName))
                {
                    // A distinct cache name for the page as it looks after blank grades are
                    // switched on. Without a page cache name it stays empty.
                    p_cacheName = p_cacheName + "-ShowBlankGrades";
                }
            }
        }

        private enum GradeColumnType
        {
            Period = 1,
            Class = 2,
            Teacher = 3,
            CycleGrade = 4,
            SemesterExam = 5,
            SemesterAverage = 6,
            FinalGrade = 7,
            Credits = 8,
            Unknown = 9
        }

        /// <summary>
        /// Builds a grade only for cycle, semester average, semester exam and final grade columns.
        /// Every other type, Credits included, returns null. When the cell has links, only those
        /// titled "Toggle Grade Details" count, and the first one with non-blank text and an href
        /// supplies both the value and a GradeLink. Without links, the cell text is used.
        /// </summary>
        private TempCourseGrade GetGrade(GradeLinkPage gradeLinkPage, Html page, HtmlForm form, HtmlNode htmlNode, GradeColumnType gradeColumnType, int cycleNumber, int semesterNumber)
        {
            switch (gradeColumnType)
            {
                case GradeColumnType.CycleGrade:
                case GradeColumnType.SemesterAverage:
                case GradeColumnType.SemesterExam:
                case GradeColumnType.FinalGrade:
                    string gradeValue = "";
                    GradeLink gradeLink = null;
                    HtmlNodes aTags = htmlNode.Find("a");
                    if (aTags.Count > 0)
                    {
                        foreach (HtmlNode n in aTags)
                        {
                            if (n.GetDecodedAttributeValue("title") == "Toggle Grade Details")
                            {
                                string href = n.GetDecodedAttributeValue("href");
                                // Value text goes through RemoveLeadingZero. When no anchor has
                                // the toggle title, gradeValue stays "" and no link is made.
                                gradeValue = StringUtilities.RemoveLeadingZero(n.DecodedInnerText()); //note that blank grades must be enabled first
                                if (!String.IsNullOrWhiteSpace(gradeValue))
                                {
                                    if (!String.IsNullOrEmpty(href))
                                    {
                                        gradeLink = new GradeLink(gradeLinkPage, gradeValue, href);
                                        break;                                        
                                    }
                                    else
                                    {
                                        // A value without an href is kept, but the search goes on
                                        // for a later anchor that has both value and href.
                                        continue;
                                    }                                    
                                }
                                else
                                {
                                    // A toggle anchor with blank text clears any value and link
                                    // found earlier, so the final state depends on the last toggle
                                    // anchor seen.
                                    gradeValue = null;
                                    gradeLink = null;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Cells without links give plain text. Whitespace-only text becomes "".
                        gradeValue = StringUtilities.RemoveLeadingZero(htmlNode.DecodedInnerText().FixWhiteSpace());
                        if (String.IsNullOrWhiteSpace(gradeValue))
                        {
                            gradeValue = "";
                        }
                    }
                    var grade = new TempCourseGrade();
                    // The portal's "non-graded class" text is not stored as a grade. The value is
                    // emptied and the wording moves to Description.
                    if (String.Equals(gradeValue, "non-graded class", StringComparison.OrdinalIgnoreCase))
                    {
                        gradeValue = "";
                        grade.Description = "Non-graded class";
                    }

                    switch (gradeColumnType)
                    {
                        case GradeColumnType.CycleGrade:
                            grade.CycleGradeType = CycleGradeTypes.Cycle;
                            break;
                        case GradeColumnType.SemesterExam:
                            grade.CycleGradeType = CycleGradeTypes.SemesterExam;
                            break;
                        case GradeColumnType.SemesterAverage:
                            grade.CycleGradeType = CycleGradeTypes.Semester;
                            break;
                        case GradeColumnType.FinalGrade:
                            grade.CycleGradeType = CycleGradeTypes.FinalGrade;
                            // Final grades are filed under cycle and semester 99, not under the
                            // column's real cycle and semester.
                            cycleNumber = 99;
                            semesterNumber = 99;
                            break;
                        case GradeColumnType.Credits:
                            grade.CycleGradeType = CycleGradeTypes.Credits;
                            cycleNumber = 99;
                            semesterNumber = 99;
                            break;
                        default:
                            grade.CycleGradeType = CycleGradeTypes.FinalExam;
                            cycleNumber = 99;
                            semesterNumber = 99;
                            break;
                    }
                    if (grade.CycleGradeType != CycleGradeTypes.FinalExam)
                    {
                        // The GradeLink (possibly null) rides along as ExternalId.
                        // GetAssignmentGradesAsync opens details only when it is a GradeLink.
                        grade.ExternalId = gradeLink;
                        grade.GradeValue = gradeValue;
                        grade.CycleNumber = cycleNumber;
                        grade.SemesterNumber = semesterNumber;
                        grade.MissingAssignments = 0;

                        return grade;
                    }                    
                    break;
                default:
                    break;
            }
            return null;
        }
           
        private async Task<HtmlResponse> GetSemesterPage(SemesterInfo semester)
        {
            return await GetSemesterPageAsync(semester, NoCache(), false, false);
        }

        private async Task<HtmlResponse> GetSemesterPageAsync(SemesterInfo semester, CacheInfo cacheInfo)
        {
            return await GetSemesterPageAsync(semester, cacheInfo, false, false);
        }

        private async Task<HtmlResponse> GetSemesterPageAsync(SemesterInfo semester, CacheInfo cacheInfo, bool allowRedirect)
        {
            return await GetSemesterPageAsync(semester, cacheInfo, allowRedirect, false);
        }

        /// <summary>
        /// A semester already selected on the parent page needs no request, and that page is
        /// returned as is, with no FixHtml. Any other semester posts its switch form. A null
        /// semester gives null.
        /// </summary>
        private async Task<HtmlResponse> GetSemesterPageAsync(SemesterInfo semester, CacheInfo cacheInfo, bool allowRedirect, bool fixHtml)
        {
            if (semester != null)
            {
                if (semester.Selected)
                {
                    return semester.Parent.Page;
                }
                else
                {
                    var semesterPage = await RequestFormAsync(semester.Parent.Credentials, semester.GetForm(), semester.Parent.Student, cacheInfo, allowRedirect);
                    if (fixHtml)
                    {
                        FixHtml(semesterPage);
                    }
                    return semesterPage;
                }
            }
            return null;
        }

        private async Task<HtmlResponse> GetTabPageAsync(TabInfo tabPage)
        {
            return await GetTabPageAsync(tabPage, NoCache(), false, false);
        }

        private async Task<HtmlResponse> GetTabPageAsync(TabInfo tabPage, CacheInfo cacheInfo)
        {
            return await GetTabPageAsync(tabPage, cacheInfo, false, false);
        }

        private async Task<HtmlResponse> GetTabPageAsync(TabInfo tabPage, CacheInfo cacheInfo, bool allowRedirect)
        {
            return await GetTabPageAsync(tabPage, cacheInfo, allowRedirect, false);
        }

        /// <summary>
        /// Same pattern as GetSemesterPageAsync, but for tabs. The selected tab reuses the parent
        /// page, other tabs are posted as postbacks, and a null tab gives null.
        /// </summary>
        private async Task<HtmlResponse> GetTabPageAsync(TabInfo tabPage, CacheInfo cacheInfo, bool allowRedirect, bool fixHtml)
        {
            if (tabPage != null)
            {
                if (tabPage.Selected)
                {
                    return tabPage.Parent.Page;
                }
                else
                {
                    var page = await RequestFormAsync(tabPage.Parent.Credentials, tabPage.GetForm(), tabPage.Parent.Student, cacheInfo, allowRedirect);
                    if (fixHtml)
                    {
                        FixHtml(page);
                    }
                    return page;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects attendance events for a student. For each previous semester on the "Detailed
        /// Attendance" tab, a grid with a legend of codes is read directly. Without a legend, the
        /// "Totals View" tab is checked. Only when it shows a positive count is the matching
        /// semester on the "Calendar View" tab visited, one request per highlighted day. Events are
        /// sorted by date and period at the end.
        /// </summary>
        public override async Task<AttendanceEvents> GetAttendanceEventsAsync(LoginCredentials credentials, Student student)
        {
            CycleInfo cycleInfo = await GetCycleInfoAsync(credentials, student);
            HtmlResponse page = await RequestPageAsync(credentials, "Attendance/Attendance.aspx", student, Cache("Attendance-Default", cycleInfo), false);
            DateTime lastModifiedDate = GetLastModifiedDate(page);
            HtmlForm defaultPageForm = page.Forms.AspNetForm();
            AttendanceEvents events = new AttendanceEvents();
            Tabs tabs = new Tabs(credentials, student, page, defaultPageForm);
            // SchoolYear turns month/day column headers into full dates. Its reference date is the
            // page's last-modified date.
            SchoolYear schoolYear = new SchoolYear(lastModifiedDate);

            //a tab named "Detailed Attendance" shows attendance codes
            //if that grid has no codes then check the calendar view

            HtmlResponse detailPage = await GetTabPageAsync(tabs.FindTabWithText("Detailed Attendance", "Asistencia Detallada"), Cache("Attendance-Detail", cycleInfo));
            if (detailPage != null)
            {
                Semesters semesters = new Semesters(credentials, student, detailPage);
                foreach (SemesterInfo detailSemester in semesters.PreviousSemesters)
                {
                    HtmlResponse detailSemesterPage = await GetSemesterPageAsync(detailSemester, Cache("Attendance-Detail-Semester" + detailSemester.Semester, cycleInfo));
                    if (detailSemesterPage != null)
                    {
                        // An empty legend is the signal that the grid has no codes, which sends
                        // the code to the calendar path.
                        AttendanceCodes attendanceCodes = GetAttendanceLegend(detailSemesterPage);
                        if (attendanceCodes.Count > 0) //ok
                        {
                            PopulateAttendanceEventsFromGrid(detailSemesterPage, schoolYear, attendanceCodes, events);
                        }
                        else //maybe calendar ?
                        {
                            HtmlForm detailSemesterPageForm = detailSemesterPage.Forms.AspNetForm();
                            Tabs detailSemesterTabs = new Tabs(credentials, student, detailSemesterPage, detailSemesterPageForm);
                            HtmlResponse detailTotalPage = await GetTabPageAsync(detailSemesterTabs.FindTabWithText("Totals View", "Vista de Totales"), Cache("Attendance-Totals", cycleInfo));
                            // The calendar is only opened when the totals show at least one
                            // positive count, which keeps a day-by-day scan from running for
                            // semesters with no attendance entries.
                            if ((detailTotalPage != null) && HasAttendanceTotals(detailTotalPage))
                            {
                                HtmlResponse detailCalendarPage = await GetTabPageAsync(detailSemesterTabs.FindTabWithText("Calendar View", "Vista De Calendario"), Cache("Attendance-Calendar", cycleInfo));
                                Semesters semestersByCalendarTab = new Semesters(credentials, student, detailCalendarPage);
                                foreach (SemesterInfo calendarSemester in semestersByCalendarTab)
                                {
                                    // Only the calendar semester with the same number as the
                                    // detail semester being processed is read.
                                    if (calendarSemester.Semester == detailSemester.Semester)
                                    {
                                        HtmlResponse calendarSemesterPage = await GetSemesterPageAsync(calendarSemester, Cache("Attendance-Calendar-Semester" + calendarSemester.Semester, cycleInfo));
                                        if (calendarSemesterPage != null)
                                        {
                                            //unfortunately this needs to make a lot of web requests
                                            await PopulateAttendanceEventsByCalendarPostbackAsync(credentials, student, calendarSemesterPage, cycleInfo, events);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            events.SortByDateAndPeriod();

            SetStudentSchoolName(student, page);
            return events;
        }

        /// <summary>
        /// Reads legend entries of the form "CODE: description" from #attendance_legend and splits
        /// each at its first colon. The description is title-cased. Entries with an empty code or
        /// description are dropped.
        /// </summary>
        private AttendanceCodes GetAttendanceLegend(Html page)
        {
            AttendanceCodes codes = new AttendanceCodes();
            List<HtmlNode> nodes = page.Find("#attendance_legend span.key_entry");
            foreach (HtmlNode node in nodes)
            {
                string text = node.DecodedInnerText().FixWhiteSpace();
                if (!string.IsNullOrEmpty(text))
                {
                    int n = text.IndexOf(":");
                    AttendanceCode code = new AttendanceCode();
                    code.Code = text.Substring(0, n);
                    code.Description = StringUtilities.TitleCase(text.Substring(n + 1));
                    if ((!string.IsNullOrEmpty(code.Code)) && (!string.IsNullOrEmpty(code.Description)))
                    {
                        codes.Add(code);
                    }
                }
            }
            return codes;
        }

        /// <summary>
        /// Looks at the table rows inside the totals panel (div id starting ctl, ending
        /// _pnlAdaTotals). The first cell whose text parses as an integer above zero returns true.
        /// Finding no rows, or only zeros and text, returns false.
        /// </summary>
        private bool HasAttendanceTotals(Html page)
        {
            HtmlNodes nodes = page.Find(IdSelector("div", "ctl", "_pnlAdaTotals") + " table.tabular tr");
            int n;
            if (nodes.Count > 0) //expected attendance table
            {
                foreach (HtmlNode node in nodes)
                {
                    HtmlNodes tds = node.Find("td");
                    foreach (HtmlNode td in tds)
                    {
                        string text = td.DecodedInnerText().FixWhiteSpace();
                        n = 0;
                        if (int.TryParse(text, out n) && (n > 0))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            else
            {
                nodes = page.Find(IdSelector("div", "ctl", "_pnlAdaTotals") + " table.tabular tr");
                if (nodes.Count > 0)
                {
                    foreach (HtmlNode node in nodes)
                    {
                        HtmlNodes tds = node.Find("td");
                        foreach (HtmlNode td in tds)
                        {
                            if (td.HasCssClass("unpaddedcell"))
                            {
                                string text = td.DecodedInnerText().FixWhiteSpace();
                                n = 0;
                                if (int.TryParse(text, out n) && (n > 0))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads only tables whose summary is "Attendance Course Information". The header row
        /// defines the columns. Each data row whose cell count equals the column count yields one
        /// event per non-empty attendance cell. Rows of another length are skipped.
        /// </summary>
        private void PopulateAttendanceEventsFromGrid(Html page, SchoolYear schoolYear, AttendanceCodes codes, AttendanceEvents events)
        {
            HtmlNodes nodes = page.Find("table.tabular");
            foreach (HtmlNode node in nodes)
            {
                // <table class="tabular" summary="Attendance Course Information">
                if (node.GetDecodedAttributeValue("summary").FixWhiteSpace() == "Attendance Course Information")
                {
                    HtmlNodes rows = node.Find("tr");
                    var attendanceColumns = new List<AttendanceColumn>();
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var row = rows[i];
                        if (i == 0)
                        {
                            var heads = row.Find("th");
                            foreach (var head in heads)
                            {
                                attendanceColumns.Add(new AttendanceColumn(schoolYear, head.DecodedInnerText()));
                            }
                        }
                        else
                        {
                            var cells = row.Find("td");
                            FullName teacherName = null;
                            string period = "";
                            string course = "";
                            // Period, course and teacher are collected left to right, so an
                            // attendance cell only sees the values from columns to its left in the
                            // same row.
                            if (cells.Count == attendanceColumns.Count)
                            {
                                for (int j = 0; j < cells.Count; j++)
                                {
                                    var cell = cells[j];
                                    var column = attendanceColumns[j];
                                    switch (column.Type)
                                    {
                                        case AttendanceColumnTypes.Period:
                                            period = StringUtilities.TitleCase(cell.DecodedInnerText());
                                            break;
                                        case AttendanceColumnTypes.Course:
                                            course = StringUtilities.TitleCase(cell.DecodedInnerText());
                                            break;
                                        case AttendanceColumnTypes.Teacher:
                                            teacherName = new FullName(cell.DecodedInnerText());
                                            break;
                                        case AttendanceColumnTypes.Attendance:
                                            string attendance = cell.DecodedInnerText().FixWhiteSpace();
                                            if (!String.IsNullOrEmpty(attendance))
                                            {
                                                AttendanceEvent ae = new AttendanceEvent();
                                                ae.Period = period;
                                                ae.Course = course;
                                                ae.TeacherName = teacherName;
                                                ae.EventDate = column.Date;
                                                ae.EventDateDescription = column.Text;
                                                // The code is kept as is. The description comes from
                                                // the legend, or is the code itself when the legend
                                                // lacks it.
                                                ae.Description = codes.DescriptionForCode(attendance);
                                                ae.Code = attendance;
                                                events.Add(ae);
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Classifies one attendance header. Period, class and teacher headers are recognised in
        /// English and Spanish. Any other text that parses as a month/day becomes an attendance
        /// date column, its full date taken from SchoolYear. Text then becomes the long-date string
        /// in the current culture. If date conversion throws, the column stays Unknown and is
        /// ignored.
        /// </summary>
        private class AttendanceColumn
        {
            public string Text;
            public DateTime Date;
            public AttendanceColumnTypes Type;

            public AttendanceColumn(SchoolYear schoolYear, string text)
            {
                Text = StringUtilities.FixWhiteSpace(text);
                switch (Text)
                {
                    case "Period":
                    case "Período":
                        Type = AttendanceColumnTypes.Period;
                        break;
                    case "Class":
                    case "Clase":
                        Type = AttendanceColumnTypes.Course;
                        break;
                    case "Teacher":
                    case "Profesor":
                        Type = AttendanceColumnTypes.Teacher;
                        break;
                    default:
                        Type = AttendanceColumnTypes.Unknown;
                        MonthDay monthDay = new MonthDay(Text);
                        if (monthDay.Valid)
                        {
                            try
                            {
                                Date = schoolYear.GetFullDate(monthDay);
                                Text = Date.ToString("D");
                                Type = AttendanceColumnTypes.Attendance;
                            }
                            catch
                            {
                                //not a date column
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Legend list with a string overload of IndexOf that finds the first entry whose code
        /// matches exactly, case included.
        /// </summary>
        private class AttendanceCodes : List<AttendanceCode>
        {
            public int IndexOf(string code)
            {
                for (int i = 0; i < this.Count; i++)
                {
                    if (this[i].Code == code)
                    {
                        return i;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Falls back to returning the code itself when the legend has no entry, so events
            /// always get a description.
            /// </summary>
            public string DescriptionForCode(string code)
            {
                int n = IndexOf(code);
                if (n > -1)
                {
                    return this[n].Description;
                }
                return code;
            }
        }

        private class AttendanceCode
        {
            public string Code;
            public string Description;
        }

        private enum AttendanceColumnTypes
        {
            Period = 1,
            Course = 2,
            Teacher = 3,
            Attendance = 4,
            Unknown = 5
        }

        /// <summary>
        /// Scans each calendar container and replays each day link that is a __doPostBack, one
        /// request per link. Each response's div.popup_dialog text lines are read. Every line
        /// containing " : " becomes an event. Text after the last " : " is the description, and the
        /// date text before it is read from the English or Spanish prefix.
        /// </summary>
        private async Task PopulateAttendanceEventsByCalendarPostbackAsync(LoginCredentials credentials, Student student, Html page, CycleInfo cycleInfo, AttendanceEvents events)
        {
            HtmlForm calendarSemesterPageForm = page.Forms.AspNetForm();
            //get events by clicking the highlighted days
            //<a href="javascript:setTimeout(&amp;#39;__doPostBack(\&amp;#39;ctl90$ctl10$ctl166$ctl54\&amp;#39;,\&amp;#39;Click$2014/08/01\&amp;#39;)&amp;#39;, 0)">1</a>
            HtmlNodes containers = page.Find("div.calendar_container");
            foreach (HtmlNode container in containers)
            {
                string monthName = "";

                HtmlNodes links = container.Find("table.calendar a");
                if (links.Count > 0)
                {
                    // The month caption, read only when the container has day links. It goes into
                    // the cache name with the day text, so the same day number in different months
                    // gets a separate entry.
                    monthName = container.Find("table.calendar table.calendar td").ImmediateText().FixWhiteSpace();
                }

                foreach (HtmlNode link in links)
                {
                    var aspNetPostBack = new AspNetPostBack(calendarSemesterPageForm, link.GetDecodedAttributeValue("href"));
                    if (aspNetPostBack.Script.IsDoPostBack)
                    {
                        string eventDateDesc = link.DecodedInnerText().FixWhiteSpace();
                        HtmlForm attendanceNotePostback = aspNetPostBack.GetForm();
                        // The day text plus the month caption name this cache entry, stamped with
                        // the cycle time.
                        HtmlResponse attendanceEventResult = await RequestFormAsync(credentials, attendanceNotePostback, student, Cache("Attendance-" + eventDateDesc + "-" + monthName, cycleInfo), false);
                        HtmlNodes popups = attendanceEventResult.Find("div.popup_dialog");
                        if (popups.Count > 0)
                        {
                            foreach (HtmlNode popup in popups)
                            {
                                //Only text lines containing " : " carry an attendance code; the period is not included
                                //so it is left empty.
                                foreach (HtmlNode childNode in popup.ChildNodes)
                                {
                                    if (childNode.NodeType == HtmlNodeType.Text)
                                    {
                                        string t = childNode.DecodedInnerText().FixWhiteSpace();
                                        if (!String.IsNullOrEmpty(t))
                                        {
                                            string token = " : ";
                                            // Ordinal LastIndexOf, so a description that itself
                                            // contains " : " is cut at the last occurrence.
                                            int n = t.LastIndexOf(token, StringComparison.Ordinal);
                                            if (n > -1) //AM/PM : Unexcused Absence
                                            {
                                                AttendanceEvent ae = new AttendanceEvent();
                                                ae.Description = t.Substring(n + token.Length);
                                                ae.EventDateDescription = StringUtilities.GetStringInBetween(0, t, "Attendance on ", token);
                                                if (String.IsNullOrEmpty(ae.EventDateDescription))
                                                {
                                                    ae.EventDateDescription = StringUtilities.GetStringInBetween(0, t, "Asistencia en ", token);
                                                }
                                                if (!String.IsNullOrEmpty(ae.EventDateDescription))
                                                {
                                                    ae.EventDate = TryConvert.GetDate(ae.EventDateDescription); // includes period (e.g. December 9, 2014 AM)
                                                }
                                                ae.Period = "";
                                                events.Add(ae);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the show-blank-grades postback at most once per GradeLinkPage, passes the response
        /// through FixHtml, and keeps its ASP.NET form in BlankGradesForm for every later detail
        /// request on that page. When GetShowBlankGradesForm yields null, nothing is stored and
        /// null is returned.
        /// </summary>
        private async Task<HtmlForm> GetShowBlankGradesFormAsync(GradeLinkPage gradeLinkPage)
        {
            var form = gradeLinkPage.BlankGradesForm; //only show it once for a page (which destroys the form);
            if (form == null)
            {                
                var showBlankGradesForm = gradeLinkPage.GetShowBlankGradesForm();
                if (showBlankGradesForm != null)
                {
                    var showBlankGradesResult = await RequestFormAsync(gradeLinkPage.Credentials, showBlankGradesForm, gradeLinkPage.Student, new CacheInfo(gradeLinkPage.CacheName, gradeLinkPage.CycleInfo.LastModifiedDateUtc), gradeLinkPage.AllowRedirect);
                    FixHtml(showBlankGradesResult);
                    form = showBlankGradesResult.Forms.AspNetForm();
                    gradeLinkPage.BlankGradesForm = form;
                }
            }
            return form;
        }

        private AssignmentCategories GetSkillsBasedGrades(LoginCredentials credentials, CycleGrade cycleGrade, HtmlResponse page)
        {
            var categories = new AssignmentCategories();
            HtmlNodes outerTables = page.Find("div#divAssignment div.course_details > table");
            foreach (HtmlNode outerTable in outerTables)
            {
                if (!outerTable.HasCssClass("tabular"))
                {
                    HtmlNodes innerTrs = outerTable.Find("> tr");
                    foreach (HtmlNode innerTr in innerTrs)
                    {
                        string align = innerTr.GetAttributeValue("valign", "");
                        if (align == "top")
                        {
                            AssignmentCategory category = new AssignmentCategory();
                        }
                    }
                }
            }
            return categories;
        }

        /// <summary>
        /// Opens the detail view behind one cycle grade. It works only when ExternalId is a
        /// GradeLink made by ParseGrades, and otherwise returns an empty list. Blank grades are
        /// switched on first, then the grade link is clicked on the resulting form. The assignment
        /// table is then read row by row into categories, assignments, notes and category averages.
        /// </summary>
        public override async Task<AssignmentCategories> GetAssignmentGradesAsync(LoginCredentials credentials, CycleGrade cycleGrade)
        {
            CycleInfo cycleInfo = await GetCycleInfoAsync(credentials, cycleGrade.Student);            
            var categories = new AssignmentCategories();
            if ((cycleGrade.ExternalId != null) && (cycleGrade.ExternalId is GradeLink))
            {                
                GradeLink gradeLink = (GradeLink)cycleGrade.ExternalId;
                HtmlForm showBlankGradeForm = await GetShowBlankGradesFormAsync(gradeLink.GradeLinkPage);
                // Falls back to the original page form when the page has no blank-grades postback.
                var postBack = new AspNetHyperlink(showBlankGradeForm ?? gradeLink.GradeLinkPage.Form, gradeLink.GradeValue, gradeLink.Href);
                HtmlForm clickAssignmentPageForm = postBack.GetForm();
                // The cache name joins period, course name and cycle short name, so each
                // course-cycle detail page is cached separately.
                HtmlResponse assignmentsByCycle = await RequestFormAsync(credentials, clickAssignmentPageForm, cycleGrade.Student, Cache(cycleGrade.Course.Period + "-" + cycleGrade.CourseName + "-" + cycleGrade.Cycle.ShortName, cycleInfo), false);                

                if (cycleGrade.GradeValue == "skills-based")
                {                    
                    return GetSkillsBasedGrades(credentials, cycleGrade, assignmentsByCycle);
                }
                else
                {
                    var headers = new List<string>();
                    AssignmentCategory category = null;
                    AssignmentGrade assignment = null;
                    HtmlNodes rows = assignmentsByCycle.Find("div.course_details#divAssignment table.tabular tr");
                    for (int i = 0; i < rows.Count; i++)
                    {
                        HtmlNode row = rows[i];
                        // The first row's header texts are kept by position. Rows with the same
                        // number of cells are treated as assignments, and "small_column" cells are
                        // labelled with these texts.
                        if (i == 0)
                        {
                            HtmlNodes ths = row.Find("th");
                            foreach (HtmlNode th in ths)
                            {
                                headers.Add(th.DecodedInnerText().FixWhiteSpace());
                            }
                        }
                        else
                        {
                            HtmlNodes tds = row.Find("td");
                            if (tds.Count == 1)
                            {
                                HtmlNode td = tds[0];
                                // A single-cell row styled category_header starts a new category
                                // and resets the current assignment, so notes never attach across
                                // categories.
                                if (td.HasCssClass("category_header"))
                                {
                                    assignment = null;
                                    category = new AssignmentCategory();                                    
                                    category.Name = td.Find("span.category_header").Text().FixWhiteSpace();
                                    category.Weight = StringUtilities.GetStringInBetween(0, td.InnerTextImmediate().FixWhiteSpace(), "(Weight ", ")");
                                    categories.Add(category);
                                }
                                else if (assignment != null) //note
                                {
                                    try
                                    {
                                        if (row.HasCssClass("note"))
                                        {
                                            string note = td.DecodedInnerText().FixWhiteSpace();
                                            if (!String.IsNullOrEmpty(note))
                                            {
                                                assignment.Note = note;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        //avoid exception
                                    }
                                }
                            }
                            else if (tds.Count == headers.Count) // assignment                            
                            {
                                // Assignment rows that come before any category header are
                                // ignored.
                                if (category != null)
                                {
                                    var c = new AssignmentGrade();
                                    for (int j = 0; j < tds.Count; j++)
                                    {
                                        HtmlNode td = tds[j];
                                        // Each cell is classified by the first of these CSS
                                        // classes it carries. Cells with none of them are skipped.
                                        string cssClass = td.GetMatchingCssClassName("assignment", "date_column", "grade", "small_column");
                                        switch (cssClass)
                                        {
                                            case "assignment":
                                                c.AssignmentName = td.Find("div:not(.assignmentNotePopup)").ImmediateText().FixWhiteSpace();
                                                break;
                                            case "date_column":
                                                c.DateDueLabel = td.InnerTextImmediate().FixWhiteSpace();
                                                break;
                                            case "grade":
                                                HtmlNodes strongs = td.Find("strong");
                                                if (strongs.Count > 0)
                                                {
                                                    c.Grade = strongs.ImmediateText().FixWhiteSpace();
                                                    string points = td.InnerTextImmediate().FixWhiteSpace();

                                                    // Points text is stored without its parentheses.
                                                    // Example: "(8/10)" has length 6, and Substring(1,
                                                    // 4) gives "8/10". The length check rejects "()".
                                                    if (!String.IsNullOrEmpty(points)
                                                        && points.StartsWith("(", StringComparison.Ordinal)
                                                        && points.EndsWith(")", StringComparison.Ordinal) && (points.Length > 2))
                                                    {
                                                        points = points.Substring(1, points.Length - 2);
                                                        c.Details.Add("Points",points);
                                                    }                                                    
                                                }
                                                else
                                                {
                                                    c.Grade = td.InnerTextImmediate().FixWhiteSpace();
                                                }
                                                break;
                                            case "small_column":
                                                try
                                                {
                                                    string headerText = headers[j];
                                                    string text = td.InnerTextImmediate().FixWhiteSpace();
                                                    if (!String.IsNullOrEmpty(headerText) && !String.IsNullOrEmpty(text))
                                                    {
                                                        c.Details.Add(headerText, text);
                                                    }
                                                }
                                                catch
                                                {
                                                    //avoid exception
                                                }
                                                break;
                                        }
                                    }
                                    // Rows without an assignment name are dropped and do not
                                    // become the target of later notes.
                                    if (!String.IsNullOrEmpty(c.AssignmentName))
                                    {
                                        assignment = c;
                                        category.Assignments.Add(c);
                                    } 
                                }
                            }
                            else if (category != null) // average
                            {
                                // Once a total_label cell is seen, every later "value" cell
                                // overwrites Average, so the last value cell after the label wins.
                                bool foundAverage = false;
                                foreach (HtmlNode td in tds)
                                {
                                    string cssClass = td.GetMatchingCssClassName("total_label", "value");
                                    if (foundAverage)
                                    {
                                        if (cssClass == "value")
                                        {
                                            category.Average = td.DecodedInnerText().FixWhiteSpace();
                                        }
                                    }
                                    else
                                    {
                                        if (cssClass == "total_label")
                                        {
                                            foundAverage = true;
                                        }
                                    }
                                }
                            }                            
                        }
                    }
                }
            }
            return categories;
        }

        public override async Task<Assignments> GetRecentAssignmentsAsync(LoginCredentials credentials, Student student)
        {
            return await GetAssignmentsAsync(credentials, student, false);
        }

        public override async Task<Assignments> GetUpcomingAssignmentsAsync(LoginCredentials credentials, Student student)
        {
            return await GetAssignmentsAsync(credentials, student, true);
        }

        /// <summary>
        /// Shared by the assignment lists and GetCycleInfoAsync. It is cached under a fixed name
        /// with a three-minute TimeSpan rather than a cycle timestamp.
        /// </summary>
        private async Task<Html> GetAssignmentsDefaultPageAsync(LoginCredentials credentials, Student student)
        {
            return await RequestPageAsync(credentials, "Assignments/Assignments.aspx", student, new CacheInfo("Assignments-Default", new TimeSpan(0, 3, 0)), false);
        }

        private enum AssignmentCellTypes
        {
            Course = 1,
            Assignment = 2,
            Category = 3,
            DueDate = 4,
            Grade = 5,
            Unknown = 6
        }

        /// <summary>
        /// Asks for every assignment by setting the cycle dropdown to "All" and the course dropdown
        /// to "", then firing the Find button postback. Results are mapped by English or Spanish
        /// column headers. Rows whose cell count differs from the header count are skipped.
        /// Upcoming keeps dated rows from today on, plus undated rows with no grade. Recent keeps
        /// dated rows up to today, plus every undated row.
        /// </summary>
        private async Task<Assignments> GetAssignmentsAsync(LoginCredentials credentials, Student student, Boolean upcoming)
        {
            Assignments assignments = new Assignments();
            Html page = await GetAssignmentsDefaultPageAsync(credentials, student);
            CycleInfo cycleInfo = GetCycleInfo(page);
            HtmlForm form = page.Forms.AspNetForm();
            // The dropdowns and button are found by id prefix and suffix, and their posted names
            // are what the form needs.
            string cycleName = IdSelectorToFormName(page, "select", "ctl", "_ddlCycle");
            string courseName = IdSelectorToFormName(page, "select", "ctl", "_ddlCourse");
            string findName = IdSelectorToFormName(page, "input", "ctl", "_btnFind");

            form.SetElementValue(cycleName, "All");
            form.SetElementValue(courseName, "");
            form.ElementDoPostback(findName);

            HtmlResponse results = await RequestFormAsync(credentials, form, student, Cache("Assignments-Results", cycleInfo), false);

            List<AssignmentCellTypes> cellTypes = new List<AssignmentCellTypes>();

            HtmlNodes rows = results.Find("table.tabular tr");
            // The number of digits in the row count, used to zero-pad row numbers so that text
            // order equals page order. Example: 125 rows gives 3, and row 7 becomes "007".
            int rowPadMax = Convert.ToString(rows.Count).Length;
            for (int i = 0; i < rows.Count; i++)
            {
                HtmlNode row = rows[i];
                if (i == 0)
                {
                    HtmlNodes ths = row.Find("th");
                    foreach (HtmlNode th in ths)
                    {
                        switch (th.DecodedInnerText().FixWhiteSpace())
                        {
                            case "Course":
                            case "Curso":
                                cellTypes.Add(AssignmentCellTypes.Course);
                                break;
                            case "Assignment":
                            case "Tareas":
                                cellTypes.Add(AssignmentCellTypes.Assignment);
                                break;
                            case "Category":
                            case "Categoría":
                                cellTypes.Add(AssignmentCellTypes.Category);
                                break;
                            case "Due Date":
                            case "Fecha de Vencimiento":
                                cellTypes.Add(AssignmentCellTypes.DueDate);
                                break;
                            case "Grade":
                            case "Calificación":
                                cellTypes.Add(AssignmentCellTypes.Grade);
                                break;
                            default:
                                cellTypes.Add(AssignmentCellTypes.Unknown);
                                break;
                        }
                    }
                }
                else
                {
                    HtmlNodes cells = row.Find("td");
                    if (cells.Count == cellTypes.Count)
                    {
                        Assignment assignment = new Assignment();
                        for (int j = 0; j < cells.Count; j++)
                        {
                            HtmlNode cell = cells[j];
                            AssignmentCellTypes cellType = cellTypes[j];                            
                            switch (cellType)
                            {
                                case AssignmentCellTypes.Course:
                                    assignment.ClassName = StringUtilities.TitleCase(cell.DecodedInnerText());
                                    break;

                                case AssignmentCellTypes.Assignment:
                                    assignment.Name = cell.DecodedInnerText().FixWhiteSpace();
                                    break;

                                case AssignmentCellTypes.Category:
                                    assignment.CategoryName = cell.DecodedInnerText().FixWhiteSpace();
                                    break;

                                case AssignmentCellTypes.DueDate:
                                    assignment.DueDateLabel = cell.DecodedInnerText().FixWhiteSpace();
                                    break;

                                case AssignmentCellTypes.Grade:
                                    assignment.GradeReceived = cell.DecodedInnerText().FixWhiteSpace();
                                    break;
                            }
                        }

                        DateTime dt;
                        if (DateTime.TryParse(assignment.DueDateLabel, out dt))
                        {
                            if (upcoming)
                            {
                                // Today's date passes both filters, so an assignment due today is
                                // in both the upcoming and the recent list.
                                if (dt >= DateTime.Today)
                                {
                                    // Example key: "2014-09-01T00:00:00-007". The ISO date sorts
                                    // by text, and the padded row number breaks ties by page
                                    // order.
                                    assignment.SortOrder = dt.ToString("s") + "-" + Convert.ToString(i).PadLeft(rowPadMax, '0'); //sortable by  text                                    
                                    assignments.Add(assignment);
                                }
                            }
                            else
                            {
                                if (dt <= DateTime.Today)
                                {
                                    assignment.SortOrder = dt.ToString("s") + "-" + Convert.ToString(i).PadLeft(rowPadMax, '0');
                                    assignments.Add(assignment);
                                }
                            }
                        }
                        else
                        {
                            if (upcoming)
                            {
                                if (String.IsNullOrEmpty(assignment.GradeReceived))
                                {
                                    // "ZZZZ" compares after any key that starts with a digit, so
                                    // undated upcoming items follow the dated ones in an ascending
                                    // sort.
                                    assignment.SortOrder = "ZZZZ" + "-" + Convert.ToString(i).PadLeft(rowPadMax, '0');
                                    assignments.Add(assignment);
                                }
                            }
                            else
                            {
                                // "0000" compares before every dated key, so undated recent items
                                // land last after SortDescending.
                                assignment.SortOrder = "0000" + "-" + Convert.ToString(i).PadLeft(rowPadMax, '0');
                                assignments.Add(assignment);
                            }
                        }
                    }
                }
            }         
            if (upcoming)
            {
                assignments.Sort();
            }
            else
            {
                assignments.SortDescending();
            }

            SetStudentSchoolName(student, page);
            return assignments;
        }

        /// <summary>
        /// Turns on features from the visible navigation links (links in #navTable cells not marked
        /// hidden). Each href is compared lowercased and must match exactly. The three Show flags
        /// are reset first. AllowManageStudents is only ever set to true here, never cleared.
        /// </summary>
        private void SetCapabilities(Html page)
        {
            this.ShowGrades = false;
            this.ShowAttendance = false;
            this.ShowRecentAssignments = false;

            HtmlNodes links = page.Find("#navTable td:not(.hidden) :link");
            foreach (HtmlNode link in links)
            {
                string href = link.GetDecodedAttributeValue("href").ToLower();
                switch (href)
                {
                    case "attendance/attendance.aspx":
                        this.ShowAttendance = true;
                        break;
                    case "grades/grades.aspx":
                        this.ShowGrades = true;
                        break;
                    case "assignments/assignments.aspx":
                        this.ShowRecentAssignments = true;
                        break;
                    case "myaccount/myaccount.aspx":
                        this.AllowManageStudents = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Loads the post-login page, with redirects allowed and a three-minute cache, then sets
        /// capabilities from its navigation. Students come from its student selector forms. The
        /// selected one becomes the current student, and that student's school name is read from
        /// the same page.
        /// </summary>
        public override async Task<Students> GetStudentsAsync(LoginCredentials credentials)
        {
            var students = new Students(credentials);
            // DefaultUrl returns the redirect recorded by LoginAsync, so this call depends on a
            // prior successful login.
            Html page = await RequestPageAsync(credentials, DefaultUrl(credentials), null, new CacheInfo("Students", new TimeSpan(0, 3, 0)), true);
            SetCapabilities(page);
            StudentForms forms = new StudentForms(page);
            foreach (StudentForm form in forms)
            {
                students.Add(form.StudentName, form.StudentId, "", "");
            }
            students.CurrentStudentId = forms.SelectedStudentId;
            SetStudentSchoolName(students.CurrentStudent, page);
            return students;
        }

        /// <summary>
        /// With one student, that student's id is returned without parsing the page. With several,
        /// the selection is read from the page's student forms. With none, the result is null.
        /// </summary>
        protected override string GetSelectedStudentId(Students students, Html page)
        {
            if (students.Count > 0)
            {
                if (students.Count > 1)
                {
                    StudentForms forms = new StudentForms(page);
                    return (forms.SelectedStudentId);
                }
                else
                {
                    return (students[0].StudentId);
                }
            }
            return null;
        }

        /// <summary>
        /// Switches the portal's active student when there are several. A fresh page is loaded. If
        /// another student is selected, that student's form is posted, and the result counts only
        /// if the response's selection matches. An id missing from the page returns false, as does
        /// an empty student list. One student, or a student already selected, returns true without
        /// posting.
        /// </summary>
        protected override async Task<Boolean> SetSelectedStudentAsync(LoginCredentials credentials, Student student)
        {
            Students students = student.Students;
            if (students.Count > 0)
            {
                if (students.Count > 1)
                {                    
                    HtmlResponse page = await RequestPageAsync(credentials, DefaultUrl(credentials), null, NoCache(), true);
                    StudentForms forms = new StudentForms(page);                    
                    if (forms.SelectedStudentId != student.StudentId)
                    {
                        StudentForm changeTo = forms[student.StudentId];
                        if (changeTo != null)
                        {
                            // The student form is combined with the page's ASP.NET form, so view
                            // state and hidden fields go along with the switch.
                            HtmlForm changeStudentForm = changeTo.GetForm(page.Forms.AspNetForm());

                            var result = await GetFormAsync(changeStudentForm, credentials, null, NoCache(), false);
                            StudentForms results = new StudentForms(result);
                            // Success is checked against the response's own selector rather than
                            // assumed from the post.
                            if (results.SelectedStudentId == student.StudentId)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;                            
                        }
                    }
                    else
                    {
                        return true;                        
                    }                    
                }
                else
                {
                    return true;
                }
            }
            return false;
        }
    }
}
