/*
 * Chooses the first page the app shows. It loads districts from the API client, reads the saved
 * accounts for them, and opens the student view for the last-used account, or the login page when
 * no account is saved. An account whose login fails is removed and saved, and the remaining
 * accounts are tried until none are left and the login page appears. Any other error gives an
 * error page whose retry runs the whole startup again and replaces the main page.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using Telranix.Grades;
using Galmeza;

namespace ParentConnectionMobile
{
    public class GradesMainPage
    {
        Galmeza.WebAPIClient.APIClient p_apiClient;
        public GradesMainPage(Galmeza.WebAPIClient.APIClient apiClient)
        {
            p_apiClient = apiClient;
        }

        public async Task<Page> GetMainPageAsync()
        {
            Districts districts = new Districts();
            // Districts must be loaded before the credentials, since LoadCredentials takes them.
            await districts.LoadDistrictsAsync(p_apiClient);

            LoginCredentialsCollection credentialsCollection = AccountUtilities.LoadCredentials(districts);

            return await GetCredentialsPageAsync(credentialsCollection);
        }

        /// <summary>
        /// Prefers the account saved as LastUserId. With saved accounts [a, b] and LastUserId b,
        /// index 1 is used; an id that is missing or not found gives an index ValidIndex rejects,
        /// and the first account is used.
        /// </summary>
        private async Task<Page> GetCredentialsPageAsync(LoginCredentialsCollection credentialsCollection)
        {
            if (credentialsCollection.Count > 0)
            {
                string userId = UserPrefs.GetValue("LastUserId");
                int initialIndex = 0;
                if (!string.IsNullOrEmpty(userId))
                {
                    initialIndex = credentialsCollection.IndexOf(userId);
                    if (!credentialsCollection.ValidIndex(initialIndex))
                    {
                        initialIndex = 0;
                    }
                }
                return await this.GetCredentialsPageAsync(credentialsCollection[initialIndex]);
            }
            else
            {
                return await this.GetLoginPageAsync(credentialsCollection);
            }
        }

        /// <summary>
        /// Fetches the account's students and builds the student page for them.
        /// </summary>
        private async Task<Page> GetCredentialsPageAsync(LoginCredentials credentials)
        {
            try
            {
                GradeAPIManager gradeAPI = GradeAPIManager.GetGradeAPI(credentials);
                Students students = await gradeAPI.APIBase.GetStudentsAsync(credentials);
                return await this.GetStudentsPageAsync(gradeAPI, credentials, students);
            }
            catch (LoginFailedException ex)
            {
                if (ex != null)
                {
                    // Each failed login removes one saved account before the recursive call, so
                    // the retries end at the login page once the collection is empty; an account
                    // not found in its parent collection goes straight to the login page.
                    LoginCredentialsCollection credentialsCollection = credentials.Parent;
                    int index = credentialsCollection.IndexOf(credentials.UserId);
                    if (index > -1)
                    {
                        credentialsCollection.RemoveAt(index);
                        AccountUtilities.SaveCredentials(credentialsCollection);
                        return await this.GetCredentialsPageAsync(credentialsCollection);
                    }
                    else
                    {
                        return await this.GetLoginPageAsync(credentialsCollection);
                    }
                }
            }
            catch (Exception ex)
            {
                // Retrying goes through RetryLoadAsync, which reloads districts and accounts from
                // the start.
                return new LogoNavigationPage(new ErrorPage("Error", ex, "Try Again", RetryLoadAsync), "Error");
            }
            return null;
        }

        /// <summary>
        /// Preloads the data for the page type last shown. Grades or attendance are fetched up
        /// front only when the API enables them and passed to the master-detail page; assignments,
        /// other types and an empty student list get no preloaded data.
        /// </summary>
        private async Task<Page> GetStudentsPageAsync(GradeAPIManager gradeAPI, LoginCredentials credentials, Students students)
        {
            if (students.Count > 0)
            {
                StudentPageTypes pageType = StudentPage.GetLastPageType();
                switch (pageType)
                {
                    case StudentPageTypes.Grades:
                        if (gradeAPI.APIBase.ShowGrades)
                        {
                            Student student = gradeAPI.GetDefaultStudent(students);
                            Telranix.Grades.Grades grades = await gradeAPI.APIBase.GetGradesAsync(credentials, student);
                            return new StudentMasterDetailPage(gradeAPI, credentials, students, grades, null);
                        }
                        else
                        {
                            return new StudentMasterDetailPage(gradeAPI, credentials, students);
                        }
                    case StudentPageTypes.Attendance:
                        if (gradeAPI.APIBase.ShowAttendance)
                        {
                            Student student = gradeAPI.GetDefaultStudent(students);
                            AttendanceEvents attendanceEvents = await gradeAPI.APIBase.GetAttendanceEventsAsync(credentials, student);
                            return new StudentMasterDetailPage(gradeAPI, credentials, students, null, attendanceEvents);
                        }
                        else
                        {
                            return new StudentMasterDetailPage(gradeAPI, credentials, students);
                        }
                    case StudentPageTypes.Assignments:
                        return new StudentMasterDetailPage(gradeAPI, credentials, students);
                    default:
                        return new StudentMasterDetailPage(gradeAPI, credentials, students);
                }
            }
            else
            {
                return new StudentMasterDetailPage(gradeAPI, credentials, students);
            }
        }

        private async Task<Page> GetLoginPageAsync(LoginCredentialsCollection credentialsCollection)
        {
            return new LogoNavigationPage(await LoginPage.Create(credentialsCollection), "E-notes for Syvilio CISD");
        }

        private async Task RetryLoadAsync()
        {
            // Builds the whole first page again and swaps it in as the app's main page.
            App.ReplaceMainPage(await GetMainPageAsync());
            return;
        }
    }
}
