/*
 * Wraps the login view in a page. Creation is asynchronous because the view is built
 * asynchronously, and the private constructor makes Create the only way in. Students returned
 * after a login go to OnLogin when a handler is set; otherwise the app's main page is replaced by
 * the student master-detail page.
 */
using System;
using System.Threading.Tasks;
using System.IO;

using Xamarin.Forms;

using Galmeza;
using Telranix.Grades;

namespace ParentConnectionMobile
{
    public class LoginPage
        : ContentPage
    {
        public StudentsReceivedCallback OnLogin;

        private LoginView p_loginView;
        public LoginView LoginView { get { return p_loginView; } }

        private LoginPage()
        {
        }

        public static async Task<LoginPage> Create(LoginCredentialsCollection credentialsCollection)
        {
            LoginPage loginPage = new LoginPage();
            LoginView loginView = await ParentConnectionMobile.LoginView.Create(loginPage, credentialsCollection);
            loginPage.p_loginView = loginView;
            loginPage.p_loginView.OnStudentsReceived = loginPage.OnStudentsReceived;
            loginPage.Content = loginPage.p_loginView;

            return loginPage;
        }

        /// <summary>
        /// A set OnLogin handler takes over entirely, so the main page is not replaced.
        /// </summary>
        private void OnStudentsReceived(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Students students)
        {
            if (this.OnLogin != null)
            {
                this.OnLogin(credentials, page, gradeAPI, students);
                return;
            }
            App.ReplaceMainPage(new StudentMasterDetailPage(gradeAPI, credentials, students));
        }
    }
}
