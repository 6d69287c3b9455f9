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
        /// Recent is 0, which is also default(AssignmentSelection).
        /// </summary>
        Recent = 0,
        Upcoming = 1,
    }

    #endregion

    #region Delegates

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
}
