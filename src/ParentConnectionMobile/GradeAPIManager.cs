/*
 * Wraps the portal-specific grade API behind one manager per login and turns each asynchronous
 * request into a callback run on the main thread. GetGradeAPI picks the portal implementation from
 * the district URL and keeps the manager for as long as its credentials object lives. Each Get
 * method hands a request to CallAsync. CallAsync awaits the request, chooses the received,
 * login-failed or error callback from the outcome and posts that one call to the main thread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Newtonsoft.Json;
using Telranix.Grades;
using Telranix;
using HtmlAgilityPack;

namespace ParentConnectionMobile
{
    #region Enumerations

    /// <summary>
    /// Assignment selection.
    /// </summary>
    public enum AssignmentSelection
    {
        /// <summary>
        /// Recent is 0, so it is the value an unset AssignmentSelection has.
        /// </summary>
        Recent = 0,
        Upcoming = 1,
    }

    #endregion

    #region Delegates

    /// <summary>
    /// Every callback gets the credentials, page and manager back, so a handler can start the next
    /// request without keeping them itself.
    /// </summary>
    public delegate void StudentsReceivedCallback(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Students students);

    public delegate void GradesReceivedCallback(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Student student, Grades grades);

    public delegate void OnErrorCallback(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Exception ex);

    public delegate void LoginFailedCallback(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Exception ex);

    public delegate void CredentialsChangedDelegate(LoginCredentialsCollection credentialsCollection);

    /// <summary>
    /// Assignment grades received callback.
    /// </summary>
    public delegate void AssignmentGradesReceivedCallback(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Student student, CycleGrade cycleGrade, AssignmentCategories assignments);

    /// <summary>
    /// Assignments received callback.
    /// </summary>
    public delegate void AssignmentsReceivedCallback(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Student student, Assignments assignments);

    /// <summary>
    /// Attendance events received callback.
    /// </summary>
    public delegate void AttendanceEventsReceivedCallback(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Student student, AttendanceEvents attendanceEvents);

    #endregion

    /// <summary>
    /// The portal API of one account. GetGradeAPI gives the same instance for the same credentials,
    /// so the portal session (cookies, selected student) is kept. The async calls answer through
    /// the callbacks on the main thread: a rejected login goes to loginFailed, any other error to
    /// onError.
    /// </summary>
    public class GradeAPIManager
    {
        /// <summary>
        /// ConditionalWeakTable matches keys by reference, so only the same credentials object
        /// finds the same manager, and an entry goes away once its credentials object is collected.
        /// </summary>
        static ConditionalWeakTable<LoginCredentials, GradeAPIManager> p_managers = new ConditionalWeakTable<LoginCredentials, GradeAPIManager>();

        GradeAPIBase p_apiBase;
        public GradeAPIBase APIBase { get { return p_apiBase; } }

        GradeAPIManager(GradeAPIBase apiBase)
        {
            p_apiBase = apiBase;
        }

        /// <summary>
        /// The district URL's portal type picks the API.
        /// </summary>
        public static GradeAPIManager GetGradeAPI(LoginCredentials credentials)
        {
            return p_managers.GetValue(credentials, c =>
            {
                // Only txConnect districts get the txConnect API; every other portal type uses
                // GradeSpeed.
                if (c.DistrictUrl.PortalType == PortalTypes.txConnect)
                {
                    return new GradeAPIManager(new Telranix.Grades.txConnect.txConnectAPI());
                }
                return new GradeAPIManager(new Telranix.Grades.GradeSpeed.GradeSpeedAPI());
            });
        }

        /// <summary>
        /// The student the portal has selected, else the first one.
        /// </summary>
        public Student GetDefaultStudent(Students students)
        {
            // With no selected student and an empty list, this returns null.
            return students.CurrentStudent ?? (students.Count > 0 ? students[0] : null);
        }

        public Task GetStudentsAsync(LoginCredentials credentials, Page page, StudentsReceivedCallback received, OnErrorCallback onError, LoginFailedCallback loginFailed)
        {
            // The request is passed as a lambda so that it starts inside CallAsync's try block,
            // and an exception it throws before its first await is still caught.
            return CallAsync(credentials, page, () => p_apiBase.GetStudentsAsync(credentials), r => received(credentials, page, this, r), onError, loginFailed);
        }

        public Task GetGradesAsync(LoginCredentials credentials, Page page, Student student, GradesReceivedCallback received, OnErrorCallback onError, LoginFailedCallback loginFailed)
        {
            return CallAsync(credentials, page, () => p_apiBase.GetGradesAsync(credentials, student), r => received(credentials, page, this, student, r), onError, loginFailed);
        }

        public Task GetAssignmentGradesAsync(LoginCredentials credentials, Page page, Student student, CycleGrade cycleGrade, AssignmentGradesReceivedCallback received, OnErrorCallback onError, LoginFailedCallback loginFailed)
        {
            return CallAsync(credentials, page, () => p_apiBase.GetAssignmentGradesAsync(credentials, cycleGrade), r => received(credentials, page, this, student, cycleGrade, r), onError, loginFailed);
        }

        public Task GetAssignmentsAsync(LoginCredentials credentials, Page page, Student student, AssignmentSelection selection, AssignmentsReceivedCallback received, OnErrorCallback onError, LoginFailedCallback loginFailed)
        {
            // Any selection other than Upcoming, which here means Recent, loads recent
            // assignments.
            return CallAsync(credentials, page, () => selection == AssignmentSelection.Upcoming ? p_apiBase.GetUpcomingAssignmentsAsync(credentials, student) : p_apiBase.GetRecentAssignmentsAsync(credentials, student), r => received(credentials, page, this, student, r), onError, loginFailed);
        }

        public Task GetAttendanceEventsAsync(LoginCredentials credentials, Page page, Student student, AttendanceEventsReceivedCallback received, OnErrorCallback onError, LoginFailedCallback loginFailed)
        {
            return CallAsync(credentials, page, () => p_apiBase.GetAttendanceEventsAsync(credentials, student), r => received(credentials, page, this, student, r), onError, loginFailed);
        }

        async Task CallAsync<T>(LoginCredentials credentials, Page page, Func<Task<T>> call, Action<T> received, OnErrorCallback onError, LoginFailedCallback loginFailed)
        {
            Action answer;
            try
            {
                // The await can resume on another thread, so the outcome is captured in answer and
                // run later on the main thread.
                T result = await call();
                // The received callback is only wrapped here, not called, so an exception it
                // throws later is not turned into onError.
                answer = () => received(result);
            }
            catch (LoginFailedException ex)
            {
                answer = () => loginFailed(credentials, page, this, ex);
            }
            catch (Exception ex)
            {
                answer = () => onError(credentials, page, this, ex);
            }
            // Exactly one of the three callbacks is queued. The returned task completes once it is
            // queued, which can be before the callback has run.
            Device.BeginInvokeOnMainThread(answer);
        }
    }
}
