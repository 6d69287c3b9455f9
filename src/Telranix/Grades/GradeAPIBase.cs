/*
 * Shared engine for a gradebook website. Subclasses supply login, page checks, student selection
 * and parsing hooks, while this base fetches HTML through one HttpClient with its own cookie
 * container and caches pages to disk. RequestPageAsync and RequestFormAsync first try
 * LoadCacheFile, then switch the selected student if needed, then loop up to five times: they
 * fetch when p_loggedIn is set and call LoginAsync otherwise. IsLoggedIn judges every fetched
 * page, and a page that fails it is discarded and triggers a login before the next try. p_loggedIn
 * and the cookie container are shared by every call on one instance.
 */
using System;
using Telranix.Utilities;
using Galmeza.WebParsing;
using System.Net;
using System.Net.Http;
using System.IO;

namespace Telranix.Grades
{
	public abstract class GradeAPIBase
	{
        public string SupportEmailAddress = "support@gradebook-app.example";
        public bool ShowRecentAssignments = false;
        public bool ShowGrades = true;
        public bool ShowAttendance = true;
        public bool AllowManageStudents = false;

        /// <summary>
        /// Cleared whenever a fetched page fails IsLoggedIn, and set again only by a successful
        /// LoginAsync.
        /// </summary>
        protected bool p_loggedIn = false;
        protected HttpClient httpClient;
        protected HttpClientHandler httpClientHandler;

        public abstract System.Threading.Tasks.Task<LoginStatus> GetLoginStatusAsync(District district, DistrictUrl districtUrl);
        public abstract System.Threading.Tasks.Task<AttendanceEvents> GetAttendanceEventsAsync(LoginCredentials credentials, Student student);
        public abstract System.Threading.Tasks.Task<AssignmentCategories> GetAssignmentGradesAsync(LoginCredentials credentials, CycleGrade cycleGrade);
        public abstract System.Threading.Tasks.Task<Grades> GetGradesAsync(LoginCredentials credentials, Student student);
        public abstract System.Threading.Tasks.Task<bool> LoginAsync(LoginCredentials credentials);
        protected abstract bool IsLoggedIn(LoginCredentials credentials, Html document);
        protected abstract string GetSelectedStudentId(Students students, Html page);
        protected abstract System.Threading.Tasks.Task<bool> SetSelectedStudentAsync(LoginCredentials credentials, Student student);
        protected abstract string RelativeUrl(LoginCredentials credentials, string url);
        public abstract System.Threading.Tasks.Task<Students> GetStudentsAsync(LoginCredentials credentials);
        public abstract string GetProductName(District district, DistrictUrl districtUrl);
        public abstract System.Threading.Tasks.Task<Assignments> GetRecentAssignmentsAsync(LoginCredentials credentials, Student student);
        public abstract System.Threading.Tasks.Task<Assignments> GetUpcomingAssignmentsAsync(LoginCredentials credentials, Student student);
        public abstract System.Threading.Tasks.Task SignOutAsync(LoginCredentials credentials);
        protected abstract bool UseCache();

        /// <summary>
        /// Builds the client before any request can run. GetUserAgent is virtual and is called here
        /// before any subclass constructor body, so an override must not rely on subclass fields.
        /// </summary>
        public GradeAPIBase()
        {
            initHttpClient();
        }

        /// <summary>
        /// Walks each student, then each cycle grade of that student, and awaits attendance, grades
        /// and assignment grades one at a time. Only the grades result is used, to find cycles; the
        /// others are discarded, so the useful effect is whatever the calls leave behind, such as
        /// cache files.
        /// </summary>
        public async System.Threading.Tasks.Task LoadEverythingAsync(LoginCredentials credentials)
        {
            var students = await GetStudentsAsync(credentials);
            foreach (Student student in students)
            {
                await GetAttendanceEventsAsync(credentials, student);
                var grades = await GetGradesAsync(credentials, student);
                foreach (Cycle cycle in grades.Cycles)
                {
                    foreach (CycleGrade cycleGrade in cycle.Grades)
                    {
                        await GetAssignmentGradesAsync(credentials, cycleGrade);
                    }
                }
            }
        }

        protected string GetCachePath()
        {
			// The cache root is a folder named Cache inside the user's documents folder, created
			// on first use.
			string cachePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Cache");
            CreateDirectory(cachePath);
            return cachePath;
        }

        protected string GetSafeFilename(string filename)
        {
            // Splits on every character invalid in file names and rejoins the pieces with
            // underscores, so "a/b" becomes "a_b".
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }

        void CreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        protected string GetCacheFileName(LoginCredentials credentials, Student student, CacheInfo cacheInfo)
        {
            // Builds Cache/UserId/[Student-id-name/]CacheName.htm and creates the folders along
            // the way. It returns an empty string when caching is off or cacheInfo has no name,
            // which UseCacheFile treats as a miss.
            string fileName = "";
			if (UseCache() && cacheInfo.HasCacheName)
			{
				string cachePath = GetCachePath();
				cachePath = Path.Combine(cachePath, GetSafeFilename(credentials.UserId));
                if (student != null)
                {
					cachePath = Path.Combine(cachePath, GetSafeFilename("Student-" + student.StudentId + "-" + student.Name.OriginalString));
                }
				CreateDirectory(cachePath);
				fileName = Path.Combine(cachePath, GetSafeFilename(cacheInfo.CacheName) + ".htm");
			}
            return fileName;
        }

        /// <summary>
        /// Returns true only when caching is on, the name is non-empty and the file exists. If an
        /// expiration date is set, the file must also have been written at or after it. Otherwise,
        /// if a time span is set, the file's age must not exceed it; with neither set, any existing
        /// file is used. For example, with a 10-minute span, a file written 12 minutes ago is
        /// refused.
        /// </summary>
        protected bool UseCacheFile(string fileName, CacheInfo cacheInfo)
        {
			if (UseCache())
			{
				if (!string.IsNullOrEmpty(fileName))
				{
                    var fileInfo = new FileInfo(fileName);
                    if (fileInfo.Exists)
					{
						if (cacheInfo.HasExpirationDateUtc)
						{
                            if(cacheInfo.ExpirationDateUtc > fileInfo.LastWriteTimeUtc)
                            {
                                return false;
                            }
                            else
                            {
                                return true;
                            }
						}
						else if (cacheInfo.HasTimeSpan)
						{
							if ((DateTime.UtcNow - fileInfo.LastWriteTimeUtc) > cacheInfo.TimeSpan)
							{
								return false;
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
                return false;
            }
        }

        protected HtmlResponse LoadCacheFile(LoginCredentials credentials, string url, Student student, CacheInfo cacheInfo, bool allowRedirect)
        {
            string fileName = GetCacheFileName(credentials, student, cacheInfo);
            HtmlResponse response;
            if (UseCacheFile(fileName, cacheInfo))
            {
                try
                {
                    // A cached page has no response headers, so the redirect URL is empty and
                    // fromRedirect is false. Any read or construction failure becomes null, which
                    // callers treat as a cache miss and fetch from the network.
                    response = new HtmlResponse(RelativeUrl(credentials, url), File.ReadAllText(fileName), "", false, cacheInfo, allowRedirect);
                }
                catch (Exception)
                {
                    response = null;
                }
            }
            else
            {
                return null;
            }
            return response;
        }

        protected void SaveCacheFile(HtmlResponse result, LoginCredentials credentials, Student student, CacheInfo cacheInfo)
        {
            // Saves the page's OriginalString. Write errors are swallowed so that a failed save
            // does not fail the request that produced the page.
            if (UseCache() && result != null && cacheInfo.HasCacheName)
			{
	            string fileName = GetCacheFileName(credentials, student, cacheInfo);
                try
                {
			        File.WriteAllText(fileName, result.OriginalString);
                }
                catch (Exception)
                {
                }
			}
        }
        
        /// <summary>
        /// Returns a cached or freshly fetched page for url. A fresh page must pass IsLoggedIn and
        /// must show the requested student as selected. If all tries fail, this returns null rather
        /// than throwing.
        /// </summary>
        protected async System.Threading.Tasks.Task<HtmlResponse> RequestPageAsync(LoginCredentials credentials, string url, Student student, CacheInfo cacheInfo, bool allowRedirect)
        {
            // A cache hit returns at once, skipping student selection, login handling and the
            // selected-student check below.
            var result = LoadCacheFile(credentials, url, student, cacheInfo, allowRedirect);
            if (result == null)
			{
                if(student != null)
                {
                    // Switches the server-side selection first, because the fetched page is later
                    // checked for that student being selected.
                    if (!student.IsCurrentStudent)
                    {
                        await SetSelectedStudentAsync(credentials, student);
                    }
                }
                // Counts every pass, including passes that only log in. Starting logged out, try 1
                // logs in and try 2 fetches. A page that keeps failing IsLoggedIn ends the loop
                // with null after five passes.
                int maxRetries = 5;
				int retries = 0;
                do
                {
                    retries += 1;
					if (this.p_loggedIn)
					{
                        result = await GetHtmlAsync(RelativeUrl(credentials, url), false, credentials, student, cacheInfo, allowRedirect);
                        if (allowRedirect)
                        {
                            // Follows redirects one at a time until a response carries none,
                            // marking each follow-up fetch as fromRedirect.
                            while(!String.IsNullOrEmpty(result.RedirectUrl))
                            {
                                result = await GetHtmlAsync(result.RedirectUrl, true, credentials, student, cacheInfo, allowRedirect);
                            }
                        }
                        if(IsLoggedIn(credentials, result))
                        {
                            this.p_loggedIn = true;
                        }
                        else
                        {
                            // Dropping the page keeps the loop going. The next pass fetches again
                            // only if this login succeeded; otherwise it tries to log in again.
                            result = null;
                            
                            this.p_loggedIn = false;
                            if (await LoginAsync(credentials))
                            {
                                this.p_loggedIn = true;
                            }
                            else
                            {
                                this.p_loggedIn = false;
                            }
                        }
					}
					else
					{
                        if (await LoginAsync(credentials))
                        {
                            this.p_loggedIn = true;
                        }
                        else
                        {
                            this.p_loggedIn = false;
                        }
					}
				} while ((result == null && retries < maxRetries));
                // After a fresh fetch, the page must name the requested student as selected. On a
                // match, the shared Students list records that student as current; on a mismatch,
                // this throws.
                if(result != null && student != null)
                {
                    if (GetSelectedStudentId(student.Students, result) == student.StudentId)
					{
                        student.Students.CurrentStudentId = student.StudentId;
                    }
                    else
                    {
                        throw new Exception("Unable to select student " + student.StudentId);
                    }
                }
				// Only network results reach this point, and a null result is skipped inside
				// SaveCacheFile.
				SaveCacheFile(result, credentials, student, cacheInfo);
			}
            return result;
        }
        
        /// <summary>
        /// Same flow as RequestPageAsync, but the cache is keyed on form.Action and at most one
        /// redirect is followed. It does not check the selected student, and it throws
        /// LoginFailedException instead of returning null when all five passes fail.
        /// </summary>
        protected async System.Threading.Tasks.Task<HtmlResponse> RequestFormAsync(LoginCredentials credentials, HtmlForm form, Student student, CacheInfo cacheInfo, bool allowRedirect)
        {
            var result = LoadCacheFile(credentials, form.Action, student, cacheInfo, allowRedirect);
			if (result == null)
			{
                if (student != null)
                {
                    if (!student.IsCurrentStudent)
                    {
                        await SetSelectedStudentAsync(credentials, student);
                    }
                }
				int maxRetries = 5;
				int retries = 0;
				do
				{
					retries += 1;
					if (this.p_loggedIn)
					{
						result = await GetFormAsync(form, credentials, student, cacheInfo, allowRedirect);
                        // This single redirect hop is taken whether or not allowRedirect is set.
                        if (!String.IsNullOrEmpty(result.RedirectUrl))
						{
							result = await GetHtmlAsync(result.RedirectUrl, true, credentials, student, cacheInfo, allowRedirect);
						}
                        if (IsLoggedIn(credentials, result))
                        {
                            this.p_loggedIn = true;
                        }
                        else
                        {
                            result = null;
                            
                            this.p_loggedIn = false;
                            if (await LoginAsync(credentials))
                            {
                                this.p_loggedIn = true;
                            }
                            else
                            {
                                this.p_loggedIn = false;
                            }
                        }
					}
					else
					{
						if (await LoginAsync(credentials))
						{
							this.p_loggedIn = true;
						}
						else
						{
							this.p_loggedIn = false;
						}
					}
				} while ((result == null && retries < maxRetries));
				if (result == null)
				{
                    throw new LoginFailedException();
				}
				SaveCacheFile(result, credentials, student, cacheInfo);
			}
			return result;
        }

        public void initHttpClient()
        {
            this.httpClientHandler = new HttpClientHandler();
            // Automatic redirects are off so that GetRedirectUrl can see 3xx responses and the
            // request methods decide whether to follow them. The cookie container carries the site
            // session across requests.
            this.httpClientHandler.AllowAutoRedirect = false;
            this.httpClientHandler.CookieContainer = new System.Net.CookieContainer();
            this.httpClient = new HttpClient(this.httpClientHandler);
            this.httpClient.DefaultRequestHeaders.Add("User-Agent", GetUserAgent());
            this.httpClient.DefaultRequestHeaders.Add("Accept", "application/x-ms-application, image/jpeg, application/xaml+xml, image/gif, image/pjpeg, application/x-ms-xbap, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, application/x-shockwave-flash, */*");
            // Requests that take longer than 30 seconds are cancelled by HttpClient.
            this.httpClient.Timeout = new TimeSpan(0, 0, 30);
        }

        protected virtual string GetUserAgent()
        {
            return "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; WOW64; Trident/4.0; GTB6.5; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; InfoPath.2; OfficeLiveConnector.1.4; OfficeLivePatch.1.3; .NET4.0C; .NET4.0E)";
        }

        /// <summary>
        /// Rebuilding the client drops the cookie container and with it the session. p_loggedIn is
        /// left unchanged, so the next request still fetches first and relies on IsLoggedIn to
        /// notice that the session is gone.
        /// </summary>
        public void ClearCookies()
        {
            initHttpClient();
        }

        public async System.Threading.Tasks.Task<HtmlResponse> GetFormAsync(HtmlForm form, LoginCredentials credentials, Student student, CacheInfo cacheInfo, bool allowRedirect)
        {
            // GET forms become a URL. Query pairs already in Action are decoded, the form's post
            // data is merged in through NameValueList.Set, and the result is re-encoded. Without a
            // '?', the form's own encoding is appended after one.
            if (string.Compare(form.Method, "GET", true) == 0)
			{
                var url = form.Action;
                if(!String.IsNullOrEmpty(url))
                {
                    var questionMarkIndex =url.IndexOf("?", StringComparison.Ordinal);
                    if (questionMarkIndex > -1)
                    {
                        var strippedUrl = url.Substring(0, questionMarkIndex);
                        var nameValues = NameValueList.UrlDecode(url.Substring(questionMarkIndex + 1));
                        var postVars = form.GetPostData();
                        for (int i = 0; i < postVars.Count; i++)
                        {
                            nameValues.Set(postVars[i].Key, postVars[i].Value);
                        }
                        url = strippedUrl + "?" + nameValues.UrlEncode();
                    }
					else
					{
                        url = form.Action + "?" + form.UrlEncode();
					}
                }
                return await GetHtmlAsync(url, false, credentials, student, cacheInfo, allowRedirect);
			}
			if (IsNetworkReachable())
			{
				// POST forms send the form's content to Action. As with GET, the status code is
				// not checked, and the redirect target is only reported.
				HttpResponseMessage response = await this.httpClient.PostAsync(form.Action, form.GetPostContent());
				string page = await response.Content.ReadAsStringAsync();
				string redirectUrl = this.GetRedirectUrl(form.Action, response);

				return new HtmlResponse(form.Action, page, redirectUrl, false, cacheInfo, allowRedirect);
			}
			else
			{
				throw new SpecificErrorException("Cannot connect to the internet.  Please check your network connection and try again later.");
			}
        }

        /// <summary>
        /// Convenience overload: no credentials, no student, a default CacheInfo and no redirect
        /// following.
        /// </summary>
        public async System.Threading.Tasks.Task<HtmlResponse> GetHtmlAsync(string url)
        {
            return await GetHtmlAsync(url, false, null, null, new CacheInfo(), false);
        }

        public async System.Threading.Tasks.Task<HtmlResponse> GetHtmlAsync(string url, bool fromRedirect, LoginCredentials credentials, Student student, CacheInfo cacheInfo, bool allowRedirect)
        {
            // Checks reachability first, then issues a GET. The status code is not checked, so
            // error pages come back as ordinary content, and the redirect target is reported for
            // callers to follow.
            if (IsNetworkReachable())
			{
				HttpResponseMessage response = await this.httpClient.GetAsync(url);
                string page = await response.Content.ReadAsStringAsync();
				string redirectUrl = this.GetRedirectUrl(url, response);
				return new HtmlResponse(url, page, redirectUrl, fromRedirect, cacheInfo, allowRedirect);
			}
			else
			{
				throw new SpecificErrorException("Cannot connect to the internet.  Please check your network connection and try again later.");
			}
        }

        private string GetRedirectUrl(string baseUrl, HttpResponseMessage response)
		{
			try
			{
				HttpStatusCode statusCode = response.StatusCode;
				// Status codes 301 through 303, plus 307, count as redirects; any other status
				// returns null.
				if ((statusCode >= HttpStatusCode.MovedPermanently && statusCode <= HttpStatusCode.SeeOther) || statusCode == HttpStatusCode.TemporaryRedirect)
				{
					Uri baseUri = new Uri(baseUrl);
					Uri location = response.Headers.Location;
					// A relative Location resolves against the requested URL: "c" requested from
					// ".../a/b" gives ".../a/c". Any exception in building the URI is caught and
					// yields null.
					Uri absoluteUri = new Uri(baseUri, location);
                    return absoluteUri.AbsoluteUri;
				}
			} 
            catch
            {
			}
			return null;
		}

        public bool IsNetworkReachable()
        {
            // Without a delegate, the network is assumed reachable. A host can assign
            // NetworkReachabilityDelegate so that fetches fail fast with SpecificErrorException
            // when offline.
            if(NetworkReachabilityDelegate != null)
			{
				return NetworkReachabilityDelegate();
			}
            return true;
        }

		public Func<bool> NetworkReachabilityDelegate;
    }
}
