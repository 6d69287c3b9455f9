/*
 * Logs in to a GradeSpeed-style site by finding and filling its login form, then fetches its pages
 * and parses their HTML into model objects: students, grades, per-course assignment details,
 * assignment lists and attendance. The login form for a district URL is kept in p_loginForm and
 * reused until the district URL changes; its form action is also the base for relative URLs. The
 * grade, assignment-detail and attendance pages first go through fixHtmlBase64, which replaces
 * script-encoded blocks after a noscript marker with decoded HTML so the usual selectors can reach
 * them. Switching students depends on GetSelectedStudentId having stored a SwitchStudentForm from
 * a multi-student page, which SetSelectedStudentAsync later posts back.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Galmeza.WebAPIClient;
using Galmeza.WebAPIClient.Utilities;
using Galmeza.WebParsing;

namespace Telranix.Grades.GradeSpeed
{
    /// <summary>
    /// Lets you grab information from a single GradeSpeed site
    /// </summary>
    public class GradeSpeedAPI : GradeAPIBase
    {
        /// <summary>
        /// Login form and the page it came from, cached for one district URL. It stays null until
        /// GetLoginFormAsync finds a form, and it is set back to null when the login page cannot be
        /// fetched. RelativeUrl reads its form action, so it also decides how later page URLs are
        /// resolved.
        /// </summary>
        private GradeLoginForm p_loginForm;
        /// <summary>
        /// Switch-student forms captured from pages that list more than one student.
        /// GetSelectedStudentId adds entries and SetSelectedStudentAsync reads them to post a
        /// different student choice back to the site.
        /// </summary>
        private SwitchStudentForms p_studentForms;

        /// <summary>
        /// Constructor
        /// </summary>
        public GradeSpeedAPI()
        {
            // Created here so GetSelectedStudentId can check and add entries without a null test.
            // p_loginForm is left null until the first login page is parsed.
            p_studentForms = new SwitchStudentForms();
        }

        /// <summary>
        /// Overridden in derived classes to indicate whether to cache web requests
        /// </summary>
        /// <returns>True/False</returns>
        protected override bool UseCache() { return false; }

        /// <summary>
        /// Gets the url relative to the current page in case the url is an absolute url
        /// </summary>
        /// <param name="credentials">Credentials</param>
        /// <param name="url">Relative or absolute url</param>
        /// <returns>The relative url</returns>
        protected override string RelativeUrl(LoginCredentials credentials, string url)
        {
            string baseUrl;

            // After a login form has been parsed, relative URLs are resolved against that form's
            // action. Before that they fall back to the district's BaseUrl from the credentials.
            if (p_loginForm != null && p_loginForm.Form != null)
            {
                baseUrl = p_loginForm.Form.Action;
            }
            else
            {
                baseUrl = credentials.BaseUrl;
            }
            return UrlUtilities.GetRelativeUrl(baseUrl, url);
        }

        /// <summary>
        /// Gets the login form
        /// </summary>
        /// <param name="html">Html with login form</param>
        /// <param name="districtUrl">District url</param>
        /// <returns>Login form</returns>
        private GradeLoginForm GetLoginForm(Html html, DistrictUrl districtUrl)
        {
            // The error label is checked before any form search. A login page that shows an error
            // therefore throws SpecificErrorException carrying that text instead of returning
            // null. In GetLoginStatusAsync this exception lands in the catch block, which records
            // the text as the raw error and allows a retry.
            string errorMessage = html.Find("span.errorlabel").Text().FixWhiteSpace();

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new SpecificErrorException(errorMessage);
            }
            string[] fields = null;
            string userNameField = "";
            string passwordField = "";
            string districtField = "";
            string schoolField = "";

            // The two login types are told apart by the field names their forms carry. Parent
            // pages are ASP.NET postback forms (__VIEWSTATE and related fields plus a district
            // drop-down). Student pages carry AuthType, FormType and a district id field. Any
            // other login type leaves fields null.
            switch (districtUrl.LoginType)
            {
                case LoginTypes.Parent:
                    userNameField = "txtUsername";
                    passwordField = "txtPassword";
                    districtField = "";
                    schoolField = "";
                    fields = new string[] { "__EVENTTARGET", "__EVENTARGUMENT", "__VIEWSTATE", "ddlDistricts", userNameField, passwordField };
                    break;
                case LoginTypes.Student:
                    userNameField = "Username";
                    passwordField = "Password";
                    districtField = "DistrictId";
                    schoolField = "SchoolID";
                    fields = new string[] { "AuthType", "FormType", districtField, userNameField, passwordField };
                    break;
            }

            // The form is looked up by the field names chosen above. If no form matches, null is
            // returned: LoginAsync then reports failure, and GetLoginStatusAsync reports the
            // product as unavailable.
            HtmlForm htmlForm = html.Forms.FindForm(fields);
            if (htmlForm != null)
            {
                // Both login types use the same submit button name. The parent form gets empty
                // district and school field names, so only username and password are mapped for
                // it.
                return new GradeLoginForm(html, htmlForm, districtUrl)
                {
                    UsernameField = userNameField,
                    PasswordField = passwordField,
                    DistrictField = districtField,
                    SchoolField = schoolField,
                    SubmitButtonField = "btnLogOn"
                };
            }
            return null;
        }

        /// <summary>
        /// Gets the login form
        /// </summary>
        /// <param name="districtUrl">District url</param>
        /// <returns>Login form</returns>
        private async Task<GradeLoginForm> GetLoginFormAsync(DistrictUrl districtUrl)
        {
            // A missing DistrictUrl or an empty Url returns null without any request and leaves
            // the cached form unchanged.
            if (districtUrl != null && !string.IsNullOrEmpty(districtUrl.Url))
            {
                // The login page is fetched only when nothing is cached or the district URL
                // differs under !=. Repeated status checks or logins for the same district
                // therefore reuse the parsed form and its page.
                if (p_loginForm == null
                    || p_loginForm.DistrictUrl != districtUrl)
                {
                    // Cookies are cleared before the login page is requested, so the new form and
                    // its hidden fields belong to a session that starts with no cookies from an
                    // earlier district.
                    ClearCookies();
                    Html html = await GetHtmlAsync(districtUrl.Url);
                    if (html != null)
                    {
                        p_loginForm = GetLoginForm(html, districtUrl);
                    }
                    else
                    {
                        p_loginForm = null;
                    }
                }
                return p_loginForm;
            }
            return null;
        }

        /// <summary>
        /// Determines whether we are already logged in
        /// </summary>
        /// <param name="credentials">Credentials</param>
        /// <param name="document">Document</param>
        /// <returns>True if we were able to verify that the user is already logged in</returns>
        protected override bool IsLoggedIn(LoginCredentials credentials, Html document)
        {
            // The result is true only when exactly one username span exists and its text, after
            // FixWhiteSpace, equals credentials.Username ignoring case. For example, a span
            // reading "JSmith" with username "jsmith" returns true, while zero spans or two spans
            // return false.
            HtmlNodes usernameFields = document.Find("p.CurrentUser span.UserName");

            //Some sites require this check
            if (usernameFields.Count == 1)
            {
                string username = usernameFields[0].DecodedInnerText();
                if (!string.IsNullOrEmpty(username))
                {
                    username = username.FixWhiteSpace();
                    if (String.Compare(username, credentials.Username, true) == 0)
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Login
        /// </summary>
        /// <param name="credentials">Credentials</param>
        /// <returns>True if successful</returns>
        public override async Task<bool> LoginAsync(LoginCredentials credentials)
        {
            // Uses the cached or newly fetched login form for the credentials' district URL. If no
            // form is found, the method returns false without posting anything.
            GradeLoginForm loginForm = await GetLoginFormAsync(credentials.DistrictUrl);
            if (loginForm != null)
            {
                // Leading zeros are stripped from the district id before it goes into the form
                // (see FixDistrictId). The school id is passed unchanged.
                loginForm.SetCredentials(credentials.Username, credentials.Password, FixDistrictId(credentials.District.Id), credentials.SchoolId);
                // The login post is sent with a fresh CacheInfo. Any redirect URL in the response
                // counts as a successful login, and the target page is not examined.
                HtmlResponse response = await GetFormAsync(loginForm.Form, null, null, new CacheInfo(), false);
                if (!String.IsNullOrEmpty(response.RedirectUrl))
                {
                    return true;
                }

                // Without a redirect, the error label text is lowercased before it is compared. An
                // exact "invalid username or password" throws LoginFailedException. Text ending in
                // " has been disabled." throws SpecificErrorException carrying the lowercased
                // message. Any other outcome, including an empty label, returns false.
                string errorMessage = response.Find("span.errorlabel").Text()
                    .FixWhiteSpace()
                    .ToLower();
                if (errorMessage == "invalid username or password")
                {
                    throw new LoginFailedException();
                }

                if (errorMessage.EndsWith(" has been disabled.", StringComparison.Ordinal))
                {
                    throw new SpecificErrorException(errorMessage);
                }

                return false;
            }
            return false;
        }

        /// <summary>
        /// Sign out and invalidate cookies
        /// </summary>
        /// <param name="credentials">Credentials</param>
        public override async Task SignOutAsync(LoginCredentials credentials)
        {
            // Logout.aspx is resolved against credentials.BaseUrl directly rather than through
            // RelativeUrl. Cookies are cleared after the request whatever page comes back.
            string url = UrlUtilities.GetRelativeUrl(credentials.BaseUrl, "Logout.aspx");
            await GetHtmlAsync(url);
            ClearCookies();
        }

        /// <summary>
        /// Find "noscript" sections with Base-64 encoding in key grade sections.
        /// </summary>
        private void fixHtmlBase64(Html html)
        {
            // Collects every stretch of raw HTML between the exact noscript message and the
            // script-ending pattern. The pattern includes "\r\n", so pages with other line endings
            // produce no matches. When nothing matches, RawHtml is left as it was.
            List<string> stringsInBetween = StringUtilities.GetStringsInBetween
            (html.RawHtml, "<noscript>Javascript is disabled.  Please enable Javascript to view the student data.</noscript>", "));\r\n-->\r\n</script>\r", false);
            if (stringsInBetween.Count > 0)
            {
                StringBuilder newHtml = new StringBuilder(html.RawHtml);
                for (int i = 0; i < stringsInBetween.Count; i++)
                {
                    string originalString = stringsInBetween[i];
                    string decodedString = decodeBase64Section(originalString);
                    // StringBuilder.Replace swaps every occurrence of each captured section. If
                    // decodeBase64Section returns an empty string, that section is simply removed
                    // from the page.
                    newHtml.Replace(originalString, decodedString);
                }
                html.RawHtml = newHtml.ToString();
            }
        }

        /// <summary>
        /// Looks for Base-64 encoding, which starts with "m_pLocStrs[0] = '';\r\n".  
        /// Decodes each section into an HTML element which can then be parsed.  
        /// </summary>
        private string decodeBase64Section(string s)
        {
            // The variable name is the text between a ";\r\n" and " = '';\r\n", which is the line
            // that empties the variable before chunks are appended to it. For a variable named v,
            // the divider becomes "v = v + '", and each chunk between that divider and "';\r\n" is
            // collected in page order.
            string variableName = StringUtilities.GetStringInBetween(0, s, ";\r\n", " = '';\r\n", true);
            if (!string.IsNullOrEmpty(variableName))
            {
                string divider = variableName + " = " + variableName + " + '";
                List<string> stringsInBetween = StringUtilities.GetStringsInBetween
                    (s, divider, "';\r\n", true);
                StringBuilder encodedHtml = new StringBuilder();

                foreach (string encodedSection in stringsInBetween)
                    encodedHtml.Append(encodedSection);

                // All chunks are joined before one decode, because a single chunk on its own may
                // not be a complete encoded string. For example, chunks "P1" and "P2" are decoded
                // as "P1P2".
                string decodedHtmlButSurrounded = StringUtilities.Base64DecodeJS(encodedHtml.ToString());
                string openTag = "<div unselectable=\"on\" onselectstart=\"return false;\" style=\"-moz-user-select:none\">";
                string closingTag = "</div>";

                // The wrapping div is removed only when the decoded text starts with exactly this
                // opening tag and ends with "</div>". The kept length is the total length minus
                // both tag lengths. Otherwise the decoded text is returned with its wrapper.
                if (!string.IsNullOrEmpty(decodedHtmlButSurrounded) && decodedHtmlButSurrounded.StartsWith(openTag) && decodedHtmlButSurrounded.EndsWith(closingTag))
                {
                    decodedHtmlButSurrounded = decodedHtmlButSurrounded.Substring(openTag.Length, decodedHtmlButSurrounded.Length - openTag.Length - closingTag.Length);
                }
                return decodedHtmlButSurrounded;

            }
            else
            {
                // If no variable name is found, an empty string is returned, so fixHtmlBase64
                // deletes that section from the page.
                return "";
            }
        }
        /// <summary>
        /// Gets the page note if any
        /// </summary>
        /// <param name="page">Page</param>
        /// <returns>Page note (empty string if no note)</returns>
        private string GetPageNote(Html page)
        {
            // Returns the first p.PageNote whose decoded text is not blank, without trimming it.
            // Blank notes are skipped, and an empty string means no note was found.
            foreach (HtmlNode node in page.Find("p.PageNote"))
            {
                string note = node.DecodedInnerText();
                if (!string.IsNullOrWhiteSpace(note))
                {
                    return note;
                }
            }
            return "";
        }

        /// <summary>
        /// Gets product name
        /// </summary>
        /// <param name="district">District</param>
        /// <param name="districtUrl">DistrictUrl</param>
        /// <returns>Product name</returns>
        public override string GetProductName(District district, DistrictUrl districtUrl)
        {
            // The product name depends only on the login type. Other types give an empty name,
            // which then appears in GetLoginStatusAsync's "is currently unavailable" message.
            switch (districtUrl.LoginType)
            {
                case LoginTypes.Parent:
                    return "GradeSpeed ParentConnection";
                case LoginTypes.Student:
                    return "GradeSpeed StudentConnection";
                default:
                    return "";
            }
        }
        /// <summary>
        /// Gets login status
        /// 
        /// This function does not require valid credentials
        /// </summary>
        /// <param name="district">District</param>
        /// <param name="districtUrl">District url</param>
        /// <returns>Login status</returns>
        public override async Task<LoginStatus> GetLoginStatusAsync(District district, DistrictUrl districtUrl)
        {
            // Defaults describe a site that is disabled with no retry. enabled becomes true only
            // when a login form is found and its page shows no error label. Any exception switches
            // to the generic unavailable message with allowRetry set and the exception text kept
            // as the raw error.
            List<School> schools = new List<School>();
            List<string> messages = new List<string>();
            bool enabled = false;
            bool allowRetry = false;
            string productName = GetProductName(district, districtUrl);
            string usernameTitle = "Username";
            string rawErrorMessage = null;

            try
            {
                switch (districtUrl.LoginType)
                {
                    case LoginTypes.Parent:
                        GradeLoginForm loginForm = await GetLoginFormAsync(districtUrl);
                        if (loginForm != null)
                        {
                            // The label id differs in case between the two login types:
                            // "#lblUserName" here and "#lblUsername" for students.
                            usernameTitle = loginForm.Page.Find("#lblUserName").Text()
                                .FixWhiteSpace();
                            string errorMessage = loginForm.Page.Find("span.errorlabel").Text()
                                .FixWhiteSpace();
                            if (string.IsNullOrEmpty(errorMessage))
                            {
                                enabled = true;
                            }
                            else
                            {
                                rawErrorMessage = errorMessage;
                                messages.Add(errorMessage);
                            }

                        }
                        else
                        {
                            rawErrorMessage = "Login form not found.";
                            messages.Add($"{productName} is currently unavailable.  Please try again later.");
                        }
                        break;

                    case LoginTypes.Student:
                        GradeLoginForm studentLoginForm = await GetLoginFormAsync(districtUrl);
                        if (studentLoginForm != null)
                        {

                            usernameTitle = studentLoginForm.Page.Find("#lblUsername").Text()
                                           .FixWhiteSpace();
                            string errorMessage = studentLoginForm.Page.Find("span.errorlabel").Text()
                                .FixWhiteSpace();
                            if (string.IsNullOrEmpty(errorMessage))
                            {
                                enabled = true;
                            }
                            else
                            {
                                messages.Add(errorMessage);
                                rawErrorMessage = errorMessage;
                            }

                            // Schools are matched against the district id with its leading zeros
                            // removed, the same form LoginAsync submits.
                            string districtId = FixDistrictId(district.Id);

                            //It seems like there are two ways of using the site and it is determined randomly. Support both
                            //Attempt #1 - There are no cboSchools values in the HTML unless you type in a district ID and there are multiple schools in the site
                            HtmlNodes options = studentLoginForm.Page.Find("#cboDistricts option");
                            // First layout: a district drop-down whose options are matched in
                            // order by exact value. Example: district "0123" becomes "123". If
                            // that is the third option, selectedIndex is 2, and the script text
                            // after "districts[2] = '" up to "';" is decoded into HTML holding the
                            // #cboSchools options. With no matching option, no schools are added.
                            if (options.Count > 0)
                            {
                                int selectedIndex = -1;
                                for (int i = 0; i < options.Count; i++)
                                {
                                    if (districtId == options[i].GetDecodedAttributeValue("value"))
                                    {
                                        selectedIndex = i;
                                        break;
                                    }
                                }

                                if (selectedIndex > -1)
                                {
                                    string js =
                                        studentLoginForm.Page.GetStringInBetween(0, $"districts[{selectedIndex}] = '", "';", true, StringComparison.OrdinalIgnoreCase);
                                    if (!string.IsNullOrEmpty(js))
                                    {
                                        // Decoding or parsing failures here are swallowed, so the
                                        // school list can stay empty while enabled still reflects
                                        // the error label.
                                        try
                                        {
                                            string schoolsHtml = StringUtilities.Base64DecodeJS(js);
                                            if (!string.IsNullOrEmpty(schoolsHtml))
                                            {
                                                HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
                                                document.LoadHtml(schoolsHtml);
                                                LoadSchoolsFromOptions(schools, document.Find("#cboSchools option"));
                                            }
                                        }
                                        catch
                                        {
                                            //Invalid school data is ignored
                                        }
                                    }
                                }
                            }
                            //Attempt #2
                            else if (districtId == studentLoginForm.Page.Find("#lblDistrictID").GetDecodedAttributeValue("value"))
                            {
                                // Second layout, used only when the page has no district options:
                                // schools are read straight from the page, but only when the value
                                // attribute of #lblDistrictID equals the zero-stripped district
                                // id.
                                LoadSchoolsFromOptions(schools, studentLoginForm.Page.Find("#cboSchools option"));
                            }
                        }
                        else
                        {
                            rawErrorMessage = "Login form not found.";
                            messages.Add($"{productName} is currently unavailable.  Please try again later.");
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // This also catches the SpecificErrorException that GetLoginForm throws for an
                // error label, so such text ends up in rawErrorMessage with allowRetry set.
                rawErrorMessage = e?.Message;
                messages.Add($"{productName} is currently unavailable.  Please try again later.");
                allowRetry = true;
            }

            return new LoginStatus(enabled, messages, schools, productName, usernameTitle, allowRetry, rawErrorMessage);
        }

        /// <summary>
        /// Removes leading zeros.  This should only be called for logins.  This function should not be called for the cache directory name because it would cause extra file caches.
        /// </summary>
        /// <param name="districtId">District Id</param>
        /// <returns>Fixed district Id</returns>
        private string FixDistrictId(string districtId)
        {
            // Only leading zeros are removed. For example, "00123" becomes "123" and "1020" stays
            // "1020". An all-zero id such as "000" becomes an empty string, and null becomes an
            // empty string too.
            return !string.IsNullOrEmpty(districtId) ? districtId.TrimStart(new[] { '0' }) : "";
        }

        /// <summary>
        /// Loads schools from options
        /// </summary>
        /// <param name="schools">Output schools collection</param>
        /// <param name="options">Option nodes</param>
        private void LoadSchoolsFromOptions(List<School> schools, HtmlNodes options)
        {
            foreach (HtmlNode node in options)
            {
                //value could be "" like in the demo site
                string id = node.GetDecodedAttributeValue("value");
                // Only the option's own text is used, not the text of nested nodes. Options with a
                // blank value or a blank name are skipped.
                string name = node.InnerTextImmediate();
                if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
                {
                    name = name.FixWhiteSpace();
                    schools.Add(new School(id, name));
                }
            }
        }

        /// <summary>
        /// Where user needs current data like grades
        /// </summary>
        /// <returns>Cache info</returns>
        protected CacheInfo NoCache()
        {
            // A default CacheInfo, used in this class where a page must be fetched live, such as
            // the post that switches students.
            return new CacheInfo();
        }

        /// <summary>
        /// Where the user just needs up to the minute data, but not live data.  The user would not want to always
        /// hit the remote site every time so we will cache the page.
        /// </summary>
        /// <param name="cacheName">Cache file name</param>
        /// <returns>Cache info</returns>
        protected CacheInfo Cache(string cacheName)
        {
            // Pages built with this are cached under the given name for three minutes.
            return new CacheInfo(cacheName, new TimeSpan(0, 3, 0));
        }

        /// <summary>
        /// Gets attendance events
        /// </summary>
        /// <param name="credentials">Credentials</param>
        /// <param name="student">Student</param>
        /// <returns>Attendance events</returns>
        public override async Task<AttendanceEvents> GetAttendanceEventsAsync(LoginCredentials credentials, Student student)
        {
            // The attendance page is cached for three minutes under a fixed name and then decoded
            // in place before any rows are read.
            HtmlResponse page = await RequestPageAsync(credentials, "ParentStudentAttend.aspx", student,
            Cache("StudentAttendance"), false);
            fixHtmlBase64(page);

            HtmlNodes rows = page.Find("table.DataTable tr");
            AttendanceCellDefinitions cellDefinitions = new AttendanceCellDefinitions();
            AttendanceEvents attendanceEvents = new AttendanceEvents();
            string lastEventDateDescription = "";
            // These carry the last non-empty date forward to later rows. If the first data row has
            // an empty date cell, it receives an empty description and the current time.
            DateTime lastEventDate = DateTime.Now;
            attendanceEvents.Note = GetPageNote(page);

            foreach (HtmlNode rowNode in rows)
            {
                // Each row is routed by its CSS class. A row matching none of the three names hits
                // no case and is skipped.
                string rowClassName = rowNode.GetMatchingCssClassName("TableHeader", "DataRow", "DataRowAlt");
                switch (rowClassName)
                {
                    //Build the column type table
                    case "TableHeader":
                        {
                            // Header cells are turned into column definitions in order, so a data
                            // cell at index i is read using the definition of header column i.
                            HtmlNodes cells = rowNode.Find("th");
                            for (int i = 0; i < cells.Count; i++)
                            {
                                cellDefinitions.Add(cells[i].DecodedInnerText());
                            }
                        }
                        break;

                    //Read regular cells
                    case "DataRow":
                    case "DataRowAlt":
                        {
                            HtmlNodes cells = rowNode.Find("th,td");
                            AttendanceEvent attendanceEvent = new AttendanceEvent();
                            for (int i = 0; i < cells.Count; i++)
                            {
                                // Data cells beyond the defined columns are ignored. Columns whose
                                // definition is not Date, Period or Description are read but not
                                // stored.
                                if (cellDefinitions.ValidIndex(i))
                                {
                                    AttendanceCellDefinition cellDefinition = cellDefinitions[i];
                                    HtmlNode cellNode = cells[i];

                                    switch (cellDefinition.DefinitionType)
                                    {
                                        case AttendanceCellDefinitionTypes.Date:
                                            attendanceEvent.EventDateDescription = cellNode.DecodedInnerText();
                                            if (!string.IsNullOrEmpty(attendanceEvent.EventDateDescription))
                                            {
                                                // Only the text before the first space is converted
                                                // to EventDate, while the full cell text stays in
                                                // EventDateDescription. When the text has no space,
                                                // or starts with one, EventDate keeps its default
                                                // value, and that default is what gets carried
                                                // forward.
                                                int spaceIndex = attendanceEvent.EventDateDescription.IndexOf(" ");
                                                //This check is necessary because Note may be in the same column
                                                if (spaceIndex > 0)
                                                {
                                                    attendanceEvent.EventDate = TryConvert.GetDate(attendanceEvent.EventDateDescription.Substring(0, spaceIndex));
                                                }
                                                lastEventDateDescription = attendanceEvent.EventDateDescription;
                                                lastEventDate = attendanceEvent.EventDate;
                                            }
                                            else
                                            {
                                                // An empty date cell inherits the previous dated
                                                // row's description and date, so several rows for
                                                // one day share the same date.
                                                attendanceEvent.EventDateDescription = lastEventDateDescription;
                                                attendanceEvent.EventDate = lastEventDate;
                                            }
                                            break;

                                        case AttendanceCellDefinitionTypes.Period:
                                            attendanceEvent.Period = cellNode.DecodedInnerText();
                                            break;

                                        case AttendanceCellDefinitionTypes.Description:
                                            attendanceEvent.Description = cellNode.DecodedInnerText();
                                            break;
                                    }
                                }
                            }
                            // Every data row adds an event, even when none of its cells matched a
                            // defined column.
                            attendanceEvents.Add(attendanceEvent);
                        }
                        break;
                }
            }
            return attendanceEvents;
        }


        /// <summary>
        /// Gets assignment grades for a course and cycle
        /// </summary>
        /// <param name="credentials">Login credentials</param>
        /// <param name="cycleGrade">Cycle grade with references to a course and cycle</param>
        /// <returns>Assignment categories</returns>
        public override async Task<AssignmentCategories> GetAssignmentGradesAsync(LoginCredentials credentials, CycleGrade cycleGrade)
        {
            AssignmentCategories categories = new AssignmentCategories();

            // ExternalId is the grade link's href that AddGrade stored. Without it, no request is
            // made and an empty category list is returned.
            if (cycleGrade.ExternalId != null)
            {
                string url = cycleGrade.ExternalId.ToString();
                if (!string.IsNullOrEmpty(url))
                {
                    // The cache name includes the link's FileNameKey, so each course and cycle
                    // detail page is cached separately for three minutes.
                    GradeLinkDetail gradeLinkDetail = new GradeLinkDetail(url);
                    HtmlResponse page = await RequestPageAsync(credentials, url, cycleGrade.Student,
                      Cache("GradeDetail-" + gradeLinkDetail.FileNameKey), false);
                    bool valid = true;
                    AssignmentCategory categoryGrade = null;
                    fixHtmlBase64(page);


                    // Only the direct children of the first td.MainContentLeft are walked, in
                    // document order, as a small state machine. A CategoryName span opens a
                    // category, the DataTable tables after it fill that category, and a spacer
                    // span closes it. A table that arrives while no category is open is skipped.
                    HtmlNodes body = page.Find("td.MainContentLeft");
                    if (body.Count > 0)
                    {
                        //Loop through main nodes in body
                        foreach (HtmlNode node in body[0].ChildNodes)
                        {
                            string tag = node.Name.ToLower();
                            switch (tag)
                            {
                                //Beginning of each class
                                case "h3":
                                    if (node.HasCssClass("ClassName"))
                                    {
                                        valid = true;
                                    }
                                    break;

                                //Category name with an optional weight
                                case "span":
                                    if (valid && node.HasCssClass("CategoryName"))
                                    {
                                        categoryGrade = new AssignmentCategory();
                                        string categoryText = node.DecodedInnerText();
                                        string searchText = " - ";
                                        // The text is split at the last " - ". For example,
                                        // "Homework - 30%" gives Name "Homework" and Weight "30%".
                                        // With no separator, the whole text is the name and the
                                        // weight is empty.
                                        int index = categoryText.LastIndexOf(searchText);
                                        if (index > -1)
                                        {
                                            categoryGrade.Name = categoryText.Substring(0, index);
                                            categoryGrade.Weight = categoryText.Substring(index + searchText.Length);
                                        }
                                        else
                                        {
                                            categoryGrade.Name = categoryText;
                                            categoryGrade.Weight = "";
                                        }

                                        //remove the weight from the end of the name
                                        if (!string.IsNullOrEmpty(categoryGrade.Name) && !string.IsNullOrEmpty(categoryGrade.Weight)
                                            && categoryGrade.Name.EndsWith(searchText + categoryGrade.Weight))
                                        {
                                            categoryGrade.Name = categoryGrade.Name.Substring(0, categoryGrade.Name.Length - searchText.Length - categoryGrade.Weight.Length);
                                        }
                                        categories.Add(categoryGrade);
                                    }
                                    //Spacer resets the category
                                    else if (node.HasCssClass("spacer"))
                                    {
                                        categoryGrade = null;
                                    }
                                    break;

                                //Rows
                                case "table":
                                    if (valid && node.HasCssClass("DataTable") && categoryGrade != null)
                                    {
                                        var rows = node.Find("tr");
                                        for (int i = 0; i < rows.Count; i++)
                                        {
                                            var row = rows[i];
                                            string rowClass = row.GetMatchingCssClassName("TableHeader", "DataRow", "DataRowAlt");
                                            switch (rowClass)
                                            {
                                                case "DataRow":
                                                case "DataRowAlt":
                                                    //Normal row
                                                    HtmlNodes cellNodes = row.Find("td");
                                                    AssignmentGrade assignmentGrade = new AssignmentGrade();
                                                    for (int j = 0; j < cellNodes.Count; j++)
                                                    {
                                                        HtmlNode cellNode = cellNodes[j];
                                                        string cellNodeClass = cellNode.GetMatchingCssClassName("AssignmentName", "DateAssigned", "DateDue", "AssignmentGrade", "AssignmentNote");
                                                        switch (cellNodeClass)
                                                        {
                                                            case "AssignmentName":
                                                                assignmentGrade.AssignmentName = cellNode.DecodedInnerText();
                                                                break;

                                                            case "DateAssigned":
                                                                assignmentGrade.DateAssignedLabel = cellNode.DecodedInnerText();
                                                                break;

                                                            case "DateDue":
                                                                assignmentGrade.DateDueLabel = cellNode.DecodedInnerText();
                                                                break;

                                                            case "AssignmentGrade":
                                                                {
                                                                    string matchedText = cellNode.DecodedInnerText();
                                                                    string weightText = "";
                                                                    // A grade cell such as "95x2" splits at the first
                                                                    // lowercase "x" into Grade "95" and Weight "x2".
                                                                    // "Exc" in any letter case, an empty cell, or an "x"
                                                                    // in the first position keep the full text as the
                                                                    // grade with an empty weight.
                                                                    if (!string.IsNullOrEmpty(matchedText) && string.Compare(matchedText, "Exc", true) != 0)
                                                                    {

                                                                        int weightX = matchedText.IndexOf("x");
                                                                        if (weightX > 0 && weightX < matchedText.Length)
                                                                        {
                                                                            weightText = matchedText.Substring(weightX);
                                                                            matchedText = matchedText.Substring(0, weightX);
                                                                        }
                                                                    }
                                                                    assignmentGrade.Grade = matchedText;
                                                                    assignmentGrade.Weight = weightText;
                                                                }
                                                                break;

                                                            case "AssignmentNote":
                                                                //Clean up the note a little.  Remove newlines and spaces at the beginning and end.
                                                                assignmentGrade.Note = cellNode.DecodedInnerText().FixWhiteSpace();
                                                                break;
                                                        }
                                                    }
                                                    // Each DataRow adds one assignment to the category
                                                    // that is currently open, even when none of its
                                                    // cells carry a known class.
                                                    categoryGrade.Assignments.Add(assignmentGrade);
                                                    break;

                                                //This is the average row - Because this is the last row, valid will still come into effect before it gets to the next class
                                                case "":
                                                    bool computedRow = false;
                                                    // A row without a matching class is treated as the
                                                    // average row only if it is the last row of the
                                                    // table. Its first two cells must be "&nbsp;" and
                                                    // its third "Average" or "Promedio"; only then does
                                                    // the fourth cell become the category average.
                                                    if (i == rows.Count - 1)
                                                    {
                                                        // This reuses cellNodes from the DataRow case, since
                                                        // C# case labels in one switch share a scope.
                                                        cellNodes = row.Find("td");
                                                        for (int j = 0; j < cellNodes.Count; j++)
                                                        {
                                                            HtmlNode cellNode = cellNodes[j];
                                                            switch (j)
                                                            {
                                                                //Column A
                                                                case 0:
                                                                    // This is a raw markup comparison, so a blank cell
                                                                    // counts only when its content is exactly "&nbsp;".
                                                                    computedRow = cellNode.InnerHtml == "&nbsp;";
                                                                    break;

                                                                //Column B
                                                                case 1:
                                                                    if (computedRow)
                                                                    {
                                                                        computedRow = cellNode.InnerHtml == "&nbsp;";
                                                                    }

                                                                    break;

                                                                //Column C
                                                                case 2:
                                                                    if (computedRow)
                                                                    {
                                                                        string column3 = cellNode.DecodedInnerText();
                                                                        computedRow = (column3 == "Average" || column3 == "Promedio");
                                                                    }

                                                                    break;

                                                                //Column D
                                                                case 3:
                                                                    if (computedRow)
                                                                    {
                                                                        categoryGrade.Average = cellNode.DecodedInnerText();
                                                                    }
                                                                    break;
                                                            }
                                                        }
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
            }

            return categories;
        }

        /// <summary>
        /// Gets grades
        /// </summary>
        /// <param name="credentials">Login credentials</param>
        /// <param name="student">Student</param>
        /// <returns>Grades</returns>
        public override async Task<Grades> GetGradesAsync(LoginCredentials credentials, Student student)
        {
            // The grades page is cached for three minutes under "Grades" and decoded in place
            // before it is parsed.
            HtmlResponse page = await RequestPageAsync(credentials, "ParentStudentGrades.aspx", student,
                Cache("Grades"), false);
            fixHtmlBase64(page);

            //Get school name
            if (string.IsNullOrEmpty(student.SchoolName))
            {
                // The school name is filled only when the student does not have one yet. The
                // header's own text is used, and one pair of surrounding parentheses is removed,
                // so "(North High)" becomes "North High".
                string studentHeaderContent = page.Find("div.StudentHeader").ImmediateText();
                if (!string.IsNullOrEmpty(studentHeaderContent))
                {
                    studentHeaderContent = studentHeaderContent.FixWhiteSpace();
                    if (studentHeaderContent.StartsWith("(", StringComparison.Ordinal) && studentHeaderContent.EndsWith(")", StringComparison.Ordinal))
                    {
                        studentHeaderContent = studentHeaderContent.Substring(1, studentHeaderContent.Length - 2);
                    }
                    student.SchoolName = studentHeaderContent;
                }
            }
            HtmlNodes rows = page.Find("table.DataTable tr");
            GradeCellDefinitions cellDefinitions = new GradeCellDefinitions();
            Grades grades = new Grades(student);
            grades.Note = GetPageNote(page);

            foreach (HtmlNode rowNode in rows)
            {
                string rowClassName = rowNode.GetMatchingCssClassName("TableHeader", "DataRow", "DataRowAlt");
                switch (rowClassName)
                {
                    //Build the column type table
                    case "TableHeader":
                        {
                            HtmlNodes cells = rowNode.Find("th");
                            for (int i = 0; i < cells.Count; i++)
                            {
                                // Header cells become column definitions. grades.Cycles is passed
                                // along so that grade columns can carry the Cycle that later cells
                                // are added to through cellDefinition.Cycle.
                                cellDefinitions.Add(grades.Cycles, cells[i].DecodedInnerText());
                            }
                        }
                        break;

                    //Read regular cells
                    case "DataRow":
                    case "DataRowAlt":
                        {
                            // Name, teachers and period are reset before the cells are read, so a
                            // row without those columns yields empty values instead of anything
                            // left over from the new course object.
                            Course course = grades.NewCourse();
                            course.CourseName = "";
                            course.Teachers.Clear();
                            course.Period = "";
                            HtmlNodes cells = rowNode.Find("th,td");
                            for (int i = 0; i < cells.Count; i++)
                            {
                                if (cellDefinitions.ValidIndex(i))
                                {
                                    GradeCellDefinition cellDefinition = cellDefinitions[i];
                                    HtmlNode cellNode = cells[i];
                                    switch (cellDefinition.DefinitionType)
                                    {
                                        case GradeCellDefinitionTypes.Course:
                                            course.CourseName = cellNode.DecodedInnerText();
                                            break;

                                        case GradeCellDefinitionTypes.Period:
                                            course.Period = cellNode.DecodedInnerText();
                                            break;

                                        case GradeCellDefinitionTypes.Teacher:
                                            //This site doesn't usually have links but if it does, use the link.  Otherwise, use the text.
                                            HtmlNodes links = cellNode.Find("a.EmailLink");
                                            // Each a.EmailLink in the cell becomes a teacher.
                                            // Without links, the whole cell is used. AddUnique
                                            // keeps a teacher from being listed twice for one
                                            // course.
                                            if (links.Count > 0)
                                            {
                                                foreach (HtmlNode linkNode in links)
                                                {
                                                    course.Teachers.AddUnique(new Teacher(linkNode));
                                                }
                                            }
                                            else
                                            {
                                                course.Teachers.AddUnique(new Teacher(cellNode));
                                            }
                                            break;

                                        default:
                                            // Any other column produces a grade only when its
                                            // definition is tied to a cycle. Columns without a
                                            // cycle are dropped.
                                            if (cellDefinition.Cycle != null)
                                            {
                                                AddGrade(page, cellNode, cellDefinition, grades, course, cellDefinition.Cycle);
                                            }
                                            break;
                                    }
                                }
                            }
                            grades.Courses.Add(course);
                        }
                        break;
                }
            }
            return grades;
        }

        /// <summary>
        /// Adds the grade of a cell to the course and cycle
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="htmlNode">Cell node</param>
        /// <param name="cellDefinition">Cell definition</param>
        /// <param name="grades">Grades</param>
        /// <param name="course">Course</param>
        /// <param name="cycle">Cycle</param>
        private void AddGrade(Html page, HtmlNode htmlNode, GradeCellDefinition cellDefinition,
                    Grades grades, Course course, Cycle cycle)
        {
            // An anchor whose title is "Number of missing assignments" gives the count: "(3)" is
            // stripped to "3" before conversion. The first other anchor supplies both the detail
            // link and the grade text, and later anchors are ignored. A cell with no anchors uses
            // its own text as the grade.
            if (cellDefinition != null)
            {
                string gradeValue = "";
                string externalId = "";
                int missingAssignments = 0;
                HtmlNodes anchors = htmlNode.Find("a");
                if (anchors.Count > 0)
                {
                    foreach (HtmlNode anchorNode in anchors)
                    {
                        if (anchorNode.GetDecodedAttributeValue("title") == "Number of missing assignments")
                        {
                            string missingText = anchorNode.DecodedInnerText();
                            if (!string.IsNullOrEmpty(missingText) && missingText.StartsWith("(") && missingText.EndsWith(")"))
                            {
                                missingAssignments = TryConvert.GetInt(missingText.Substring(1, missingText.Length - 2));
                            }
                        }
                        else
                            if (string.IsNullOrEmpty(externalId))
                        {
                            // The href is resolved relative to the grades page.
                            // GetAssignmentGradesAsync later requests this value as the detail
                            // URL.
                            externalId = page.RelativeUrl(anchorNode.GetDecodedAttributeValue("href"));
                            gradeValue = anchorNode.DecodedInnerText().FixWhiteSpace();
                            if (string.IsNullOrWhiteSpace(gradeValue))
                            {
                                gradeValue = "";
                            }
                        }
                    }
                }
                else
                {
                    gradeValue = htmlNode.DecodedInnerText().FixWhiteSpace();
                    if (string.IsNullOrWhiteSpace(gradeValue))
                    {
                        gradeValue = "";
                    }
                }

                CycleGrade cycleGrade = new CycleGrade(course, cycle);
                // An empty link is stored as null, which makes GetAssignmentGradesAsync return no
                // categories for this grade without a request.
                if (!string.IsNullOrEmpty(externalId))
                {
                    cycleGrade.ExternalId = externalId;
                }
                else
                {
                    cycleGrade.ExternalId = null;
                }
                cycleGrade.GradeValue = gradeValue;
                cycleGrade.MissingAssignments = missingAssignments;
                // The same CycleGrade object goes into both the course's list and the cycle's
                // list, so a change made through one is seen through the other.
                course.Grades.Add(cycleGrade);
                cycle.Grades.Add(cycleGrade);
            }
        }

        /// <summary>
        /// Gets recent assignments going backwards from today
        /// </summary>
        /// <param name="credentials">Credentials</param>
        /// <param name="student">Student</param>
        /// <returns>Assignments</returns>
        public override async Task<Assignments> GetRecentAssignmentsAsync(LoginCredentials credentials, Student student)
        {
            // Recent and upcoming assignments differ only in the Source value of the query string
            // and in the cache name. Both are parsed by GetAssignmentsAsync.
            return await GetAssignmentsAsync(credentials, student, "ParentAssignments.aspx?Mode=Assignments&Source=LIST%3a-7%2c0%2cTrue&Dropped=0", "RecentAssignments");
        }

        /// <summary>
        /// Gets upcoming assignments going forward from today
        /// </summary>
        /// <param name="credentials">Login credentials</param>
        /// <param name="student">Student</param>
        /// <returns>Assignments</returns>
        public override async Task<Assignments> GetUpcomingAssignmentsAsync(LoginCredentials credentials, Student student)
        {
            return await GetAssignmentsAsync(credentials, student, "ParentAssignments.aspx?Mode=Assignments&Source=LIST%3a0%2c7%2cFalse&Dropped=0", "UpcomingAssignments");
        }

        /// <summary>
        /// Gets assignments
        /// </summary>
        /// <param name="credentials">Credentials</param>
        /// <param name="student">Student</param>
        /// <param name="url">Url</param>
        /// <param name="cacheName">Cache name</param>
        /// <returns>Assignments</returns>
        private async Task<Assignments> GetAssignmentsAsync(LoginCredentials credentials, Student student, string url, string cacheName)
        {
            // This page is not passed through fixHtmlBase64. Each td.AssignmentDetail yields one
            // Assignment, added to the list before parsing, so an empty detail block still appears
            // as a blank assignment.
            HtmlResponse page = await RequestPageAsync(credentials, url, student, Cache(cacheName), false);
            Assignments assignments = new Assignments();
            HtmlNodes bodies = page.Find("td.AssignmentDetail");
            foreach (HtmlNode bodyNode in bodies)
            {
                string heading = null;
                Assignment assignment = new Assignment();
                assignments.Add(assignment);
                // Holds the nodes no switch case handles, such as text and other tags. A br reads
                // them as one labeled line, and every other handled element clears them so stale
                // text is not read as a label line.
                List<HtmlNode> comments = new List<HtmlNode>();
                foreach (HtmlNode node in bodyNode.ChildNodes)
                {
                    string tag = node.Name.ToLower();
                    switch (tag)
                    {
                        case "b":
                            {
                                // The first bold element is the heading, "N. Name - Due date",
                                // with " - Debido" as the Spanish form. The due label is
                                // everything after the last separator. An empty first bold leaves
                                // the heading as "" and skips the rest of the node.
                                if (heading == null)
                                {
                                    heading = node.DecodedInnerText();
                                    if (string.IsNullOrEmpty(heading))
                                    {
                                        continue;
                                    }
                                    // Example: "3. Essay - Due Friday" gives Number 3, Name
                                    // "Essay" and DueDateLabel "Friday". The Spanish separator " -
                                    // Debido" has no trailing space, so its label keeps any space
                                    // that follows it.
                                    string idSeparator = " - Due ";
                                    int index = heading.LastIndexOf(idSeparator, StringComparison.Ordinal);
                                    if (index == -1)
                                    {
                                        idSeparator = " - Debido";
                                        index = heading.LastIndexOf(idSeparator, StringComparison.Ordinal);
                                    }
                                    if (index > -1)
                                    {
                                        string leftText = heading.Substring(0, index);
                                        int numberIndex = leftText.IndexOf(". ", StringComparison.Ordinal);
                                        if (numberIndex > -1)
                                        {
                                            assignment.Name = leftText.Substring(numberIndex + 2);
                                            // A prefix that is not a number leaves Number
                                            // unchanged, but the name after ". " is still used.
                                            if (Int32.TryParse(leftText.Substring(0, numberIndex), out int assignmentNumber))
                                            {
                                                assignment.Number = assignmentNumber;
                                            }
                                        }
                                        else
                                        {
                                            assignment.Name = leftText;
                                        }
                                        assignment.DueDateLabel = heading.Substring(index + idSeparator.Length);
                                    }
                                }
                                else
                                {
                                    // Bold nodes after the heading count only if they start with
                                    // the English or Spanish grade label. Example: "Grade
                                    // Received: 85 (Missing)" stores "85 (Missing)", the text
                                    // after the last ": ", and sets Missing.
                                    string gradeLine = node.DecodedInnerText();
                                    if (!string.IsNullOrEmpty(gradeLine) && (gradeLine.StartsWith("Grade Received", StringComparison.Ordinal) || gradeLine.StartsWith("Calificación recibida", StringComparison.Ordinal)))
                                    {
                                        int index = gradeLine.LastIndexOf(": ", StringComparison.Ordinal);
                                        if (index > -1)
                                        {
                                            assignment.GradeReceived = gradeLine.Substring(index + 2);
                                            if (gradeLine.Contains("(Dropped)") || gradeLine.Contains("(Excluido)"))
                                            {
                                                assignment.Dropped = true;
                                            }
                                            if (gradeLine.Contains("(Missing)") || gradeLine.Contains("(Falta)"))
                                            {
                                                assignment.Missing = true;
                                            }
                                        }
                                        comments.Clear();
                                    }
                                }
                            }
                            break;

                        case "a":
                            {
                                // Example: "Period 2. Algebra - Cycle 1" gives Cycle "1", Period
                                // "2" and ClassName "Algebra". The period is taken only when the
                                // text starts with "Period " or "Período " and contains ". ".
                                // Otherwise the whole remaining text becomes the class name.
                                if (node.Attributes.Contains("href"))
                                {
                                    string idText = node.DecodedInnerText();
                                    if (string.IsNullOrEmpty(idText))
                                    {
                                        continue;
                                    }

                                    string idSeparator = " - Cycle ";
                                    int index = idText.LastIndexOf(idSeparator, StringComparison.Ordinal);
                                    if (index == -1)
                                    {
                                        idSeparator = " - Ciclo ";
                                        index = idText.LastIndexOf(idSeparator, StringComparison.Ordinal);
                                    }
                                    if (index > -1)
                                    {
                                        assignment.Cycle = idText.Substring(index + idSeparator.Length);
                                        idText = idText.Substring(0, index);
                                    }

                                    int periodIndex = idText.IndexOf(". ", StringComparison.Ordinal);

                                    idSeparator = "Period ";
                                    if (periodIndex > -1)
                                    {
                                        if (idText.StartsWith(idSeparator, StringComparison.Ordinal))
                                        {
                                            assignment.Period = idText.Substring(idSeparator.Length, periodIndex - idSeparator.Length);
                                            idText = idText.Substring(periodIndex + 2);
                                        }
                                        else
                                        {
                                            idSeparator = "Período ";
                                            if (idText.StartsWith(idSeparator, StringComparison.Ordinal))
                                            {
                                                assignment.Period = idText.Substring(idSeparator.Length, periodIndex - idSeparator.Length);
                                                idText = idText.Substring(periodIndex + 2);
                                            }
                                        }
                                    }
                                    assignment.ClassName = idText;
                                    assignment.ClassUrl = node.GetDecodedAttributeValue("href");
                                    comments.Clear();
                                }
                                else if (node.Attributes.Contains("name"))
                                {
                                    // An anchor with a name attribute but no href marks the
                                    // assignment's id. Anchors with neither attribute are ignored.
                                    assignment.AssignmentId = node.GetDecodedAttributeValue("name");
                                    comments.Clear();
                                }
                            }
                            break;

                        case "br":
                            {
                                // A br reads the pending nodes only when there is exactly one and
                                // it is a text node. English and Spanish prefixes choose the
                                // field. An unlabeled line becomes the Description only while
                                // CategoryName is still null, so unlabeled lines after the
                                // category line are dropped.
                                if (comments.Count == 1 && comments[0].NodeType == HtmlAgilityPack.HtmlNodeType.Text)
                                {
                                    string data = comments[0].DecodedInnerText();
                                    if (!string.IsNullOrEmpty(data))
                                    {
                                        if (data.StartsWith("Category: ", StringComparison.Ordinal))
                                        {
                                            assignment.CategoryName = StringUtilities.RemovePrefix("Category: ", data);
                                        }
                                        else if (data.StartsWith("Categoría: ", StringComparison.Ordinal))
                                        {
                                            assignment.CategoryName = StringUtilities.RemovePrefix("Categoría: ", data);
                                        }
                                        else if (data.StartsWith("Assigned: ", StringComparison.Ordinal))
                                        {
                                            assignment.DateAssignedLabel = StringUtilities.RemovePrefix("Assigned: ", data);
                                        }
                                        else if (data.StartsWith("Asignado: ", StringComparison.Ordinal))
                                        {
                                            assignment.DateAssignedLabel = StringUtilities.RemovePrefix("Asignado: ", data);
                                        }
                                        else if (data.StartsWith("Note: ", StringComparison.Ordinal))
                                        {
                                            assignment.Note = StringUtilities.RemovePrefix("Note: ", data);
                                        }
                                        else if (data.StartsWith("Nota: ", StringComparison.Ordinal))
                                        {
                                            assignment.Note = StringUtilities.RemovePrefix("Nota: ", data);
                                        }
                                        else if (assignment.CategoryName == null)
                                        {
                                            assignment.Description = data;
                                        }
                                    }
                                }
                                comments.Clear();
                            }
                            break;

                        case "table":
                            {
                                // Only two-cell rows with a non-empty label and value are used.
                                // Labels are matched in order: grade label first, then retake text
                                // (each match is appended to Retakes), then points added, then
                                // override. The last two are compared as exact whole strings.
                                if (node.HasCssClass("AssignmentGradeDetail"))
                                {
                                    var gradeRows = node.Find("tr");
                                    foreach (var gradeRow in gradeRows)
                                    {
                                        HtmlNodes cells = gradeRow.Find("td");
                                        if (cells.Count == 2)
                                        {
                                            string field = cells[0].DecodedInnerText().FixWhiteSpace();
                                            string value = cells[1].DecodedInnerText().FixWhiteSpace();
                                            if (!string.IsNullOrEmpty(field) && !string.IsNullOrEmpty(value))
                                            {
                                                if (field.StartsWith("Grade Received") || field.StartsWith("Calificación recibida"))
                                                {
                                                    if (field.Contains("(Dropped)"))
                                                    {
                                                        assignment.Dropped = true;
                                                    }
                                                    if (field.Contains("(Excluido)"))
                                                    {
                                                        assignment.Dropped = true;
                                                    }
                                                    if (field.Contains("(Missing)"))
                                                    {
                                                        assignment.Missing = true;
                                                    }
                                                    if (field.Contains("(Falta)"))
                                                    {
                                                        assignment.Missing = true;
                                                    }
                                                    assignment.GradeReceived = value;
                                                }
                                                else if (field.Contains("Retake") || field.Contains("oportunidad"))
                                                {
                                                    assignment.Retakes.Add(value);
                                                }
                                                else if (field == "Points Added:" || field == "Añadido puntos:")
                                                {
                                                    assignment.PointsAdded = value;
                                                }
                                                else if (field == "Override:" || field == "Sobrescribir")
                                                {
                                                    assignment.Override = value;
                                                }
                                            }
                                        }
                                    }
                                    comments.Clear();
                                }
                            }
                            break;

                        default:
                            // Anything not handled above, including text nodes, is buffered for
                            // the next br.
                            comments.Add(node);
                            break;
                    }
                }
            }
            return assignments;
        }

        /// <summary>
        /// Sets capabilities
        /// </summary>
        /// <param name="page">Page</param>
        private void SetCapabilities(Html page)
        {
            // These three flags are turned off first and then turned on by nav links. The
            // lowercased href must equal a listed value exactly, so a link with extra query text
            // does not match. The "mode=topics" assignments link also turns on attendance.
            // AllowManageStudents is only ever set here when its link is found.
            ShowGrades = false;
            ShowAttendance = false;
            ShowRecentAssignments = false;

            HtmlNodes links = page.Find("ul.NavBarLinks a");
            foreach (HtmlNode link in links)
            {
                string url = link.GetDecodedAttributeValue("href").ToLower();
                switch (url)
                {
                    case "parentassignments.aspx":
                        ShowRecentAssignments = true;
                        break;

                    case "parentstudentgrades.aspx":
                        ShowGrades = true;
                        break;

                    case "parentassignments.aspx?mode=topics":
                    case "parentstudentattend.aspx":
                        ShowAttendance = true;
                        break;

                    case "parentmanagestudents.aspx":
                        AllowManageStudents = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Gets a list of students associated with this account
        /// </summary>
        /// <param name="credentials">Credentials</param>
        /// <returns>Students</returns>
        public override async Task<Students> GetStudentsAsync(LoginCredentials credentials)
        {
            Students students = new Students(credentials);

            if (credentials.DistrictUrl.LoginType == LoginTypes.Parent)
            {
                // Parent accounts read students from the manage-students page, cached for three
                // minutes. Capabilities are set from the nav bar on this same page.
                HtmlResponse page = await RequestPageAsync(credentials, "ParentManageStudents.aspx", null, Cache("Students"), true);
                SetCapabilities(page);
                HtmlNodes rows = page.Find("table.DataTable tr");

                // The table rows are read only when the response did not come from a redirect.
                if (!page.FromRedirect)
                {
                    foreach (HtmlNode rowNode in rows)
                    {
                        string rowClassName = rowNode.GetMatchingCssClassName("TableHeader", "DataRow", "DataRowAlt");
                        switch (rowClassName)
                        {
                            case "TableHeader":
                                {
                                }
                                break;

                            //Read regular cells
                            case "DataRow":
                            case "DataRowAlt":
                                {
                                    HtmlNodes cells = rowNode.Find("td");
                                    // Rows need at least six cells. Column 0 is the name, 1 the
                                    // id, 2 the school, 3 the student number and 5 the status,
                                    // while column 4 is not read. The status must contain "Activ",
                                    // matched case-sensitively, so "Inactive" is skipped.
                                    if (cells.Count >= 6)
                                    {
                                        string name = cells[0].DecodedInnerText();
                                        string studentId = cells[1].DecodedInnerText();
                                        string schoolName = cells[2].DecodedInnerText();
                                        string studentNumber = cells[3].DecodedInnerText();
                                        string status = cells[5].DecodedInnerText();
                                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(studentId)
                                            && !string.IsNullOrEmpty(status) && status.Contains("Activ"))
                                        {
                                            students.Add(name, studentId, schoolName, studentNumber);
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
                // Fallback when the table gave no students: every option in the student drop-down
                // becomes a student. If the drop-down has no options, one student is created from
                // #lblStudent with id "0". With no drop-down at all, the list stays empty.
                if (students.Count == 0)
                {
                    HtmlNode studentSelect = GetStudentSelect(page);
                    if (studentSelect != null)
                    {
                        HtmlNodes options = studentSelect.Find("option");
                        if (options.Count > 0)
                        {
                            foreach (HtmlNode option in options)
                            {
                                students.Add(option.DecodedInnerText(), option.GetDecodedAttributeValue("value"), "", "");
                            }
                        }
                        else
                        {
                            string studentName = page.Find("#lblStudent").Text()
                                .FixWhiteSpace();
                            students.Add(studentName, "0", "", "");
                        }
                    }
                }
                // This also records the page's switch form when more than one student exists,
                // which SetSelectedStudentAsync needs later.
                students.CurrentStudentId = GetSelectedStudentId(students, page);
            }
            else
            {
                // Student logins have one student, named from #lblStudent and identified by the
                // username, which is also set as the current student.
                HtmlResponse page = await RequestPageAsync(credentials, "StudentMain.aspx", null, Cache("StudentMain"), true);
                SetCapabilities(page);
                string studentName = page.Find("#lblStudent").Text()
                    .FixWhiteSpace();
                students.Add(studentName, credentials.Username, credentials.SchoolName, "");
                students.CurrentStudentId = credentials.Username;
            }
            return students;
        }

        /// <summary>
        /// Gets the value of the selected option
        /// </summary>
        /// <param name="dropDownList">Drop down list</param>
        /// <returns>Value of selected option (NULL if not exists)</returns>
        private string getSelectedValue(HtmlNode dropDownList)
        {
            // Returns the value of the first option that has non-empty text, a non-empty value and
            // a non-empty "selected" attribute value. Returns null when no option passes all three
            // checks.
            HtmlNodes options = dropDownList.Find("option");
            foreach (HtmlNode option in options)
            {
                string text = option.DecodedInnerText();
                string value = option.GetDecodedAttributeValue("value");
                bool selected = !string.IsNullOrEmpty(option.GetDecodedAttributeValue("selected"));
                if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(value))
                {
                    if (selected)
                    {
                        return value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets student select node
        /// </summary>
        /// <param name="page">Page</param>
        /// <returns>Student select node (NULL if not found)</returns>
        private HtmlNode GetStudentSelect(Html page)
        {
            // Uses the CSS general-sibling combinator: the first select that follows a
            // span.CurrentStudent under the same parent, or null.
            return page.Find("span.CurrentStudent ~ select").FirstItem();
        }

        /// <summary>
        /// Gets selected student Id
        /// </summary>
        /// <param name="students">Students</param>
        /// <param name="page">Page</param>
        /// <returns>Selected student Id (NULL if not found)</returns>
        protected override string GetSelectedStudentId(Students students, Html page)
        {
            // With one student, that student's id is returned without reading the page. With
            // several, the selected drop-down value is returned, and the page's form is stored
            // once for each selected id so it can be posted back later. No students gives null.
            if (students.Count > 0)
            {
                if (students.Count > 1)
                {
                    //Should not be null, but just in case
                    string selectedStudentId = null;
                    HtmlNode studentSelect = GetStudentSelect(page);
                    if (studentSelect != null)
                    {
                        selectedStudentId = getSelectedValue(studentSelect);
                        if (!p_studentForms.Contains(selectedStudentId))
                        {
                            string dropDownName = studentSelect.GetDecodedAttributeValue("name");
                            p_studentForms.Add(new SwitchStudentForm(selectedStudentId, dropDownName, page));
                        }
                    }
                    return selectedStudentId;
                }
                return students[0].StudentId;
            }
            return null;
        }

        /// <summary>
        /// Sets selected student
        /// </summary>
        /// <param name="credentials">Credentials</param>
        /// <param name="student">Student</param>
        /// <returns>Returns false if the student does not exist</returns>
        protected override async Task<bool> SetSelectedStudentAsync(LoginCredentials credentials, Student student)
        {
            Students students = student.Students;
            string studentId = student.StudentId;
            // No students returns false and one student returns true, both without any request.
            // Only lists with more than one student post a switch form.
            if (students.Count > 0)
            {
                if (students.Count > 1)
                {
                    // The stored form is chosen through GetFirstNonMatching for the target id.
                    // When none is available, SpecificErrorException with error code 2 is thrown.
                    int index = p_studentForms.GetFirstNonMatching(studentId);
                    if (index > -1)
                    {
                        SwitchStudentForm studentForm = p_studentForms[index];
                        studentForm.Form.SetElementValue(studentForm.StudentDropDownName, studentId);
                        // The drop-down is set to the target id and the form is posted without
                        // caching. The response must show the target as selected, or error code 1
                        // is thrown. Checking it also stores this new page's form for later
                        // switches.
                        HtmlResponse page = await RequestFormAsync(credentials, studentForm.Form, null, NoCache(), true);
                        if (GetSelectedStudentId(students, page) == studentId)
                        {
                            SetCapabilities(page);
                            return true;
                        }
                        throw new SpecificErrorException($"Could not switch students in GradeSpeed (Error code 1).  Please contact us at {SupportEmailAddress}.");
                    }
                    throw new SpecificErrorException($"Could not switch students in GradeSpeed (Error code 2).  Please contact us at {SupportEmailAddress}.");
                }
                return true;
            }
            return false;
        }
    }
}
