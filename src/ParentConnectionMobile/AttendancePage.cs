/*
 * Shows a student's attendance events as a grouped list. Events passed to the constructor are
 * rendered at once and the page counts as initialized; otherwise the first OnShow fetches them.
 * AttendanceEventDataGroups decides the groups and their titles, and each group becomes one list
 * section in the order it yields them.
 */
using System;
using System.Collections.Generic;
using Telranix.Grades;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// A student's attendance events, grouped by date as AttendanceEventDataGroups does.
    /// </summary>
    public class AttendancePage : ContentPage, IStudentPage
    {
        LoginCredentials p_credentials;
        GradeAPIManager p_gradeAPI;
        Student p_student;
        bool p_initialized;

        public bool IsCurrentPage { get; set; }
        public bool IsNextPage { get; set; }
        public bool IsPreviousPage { get; set; }

        /// <summary>
        /// Events already fetched are shown without fetching again.
        /// </summary>
        public AttendancePage(LoginCredentials credentials, GradeAPIManager gradeAPI, Student student, AttendanceEvents attendanceEvents)
        {
            p_credentials = credentials;
            p_gradeAPI = gradeAPI;
            p_student = student;
            Title = "Attendance";
            Content = new LoadingView();
            // Null means the events have not been fetched yet, so the loading view stays until
            // OnShow.
            if (attendanceEvents != null)
            {
                p_initialized = true;
                OnAttendanceEventsReceived(credentials, this, gradeAPI, student, attendanceEvents);
            }
        }

        public bool IsInitialized()
        {
            return p_initialized;
        }

        public void OnShow()
        {
            if (!p_initialized)
            {
                // Set before the request is made, so later OnShow calls never ask again, even if
                // this request fails and the error view is shown.
                p_initialized = true;
                p_gradeAPI.GetAttendanceEventsAsync(p_credentials, this, p_student, OnAttendanceEventsReceived, OnError, OnError);
            }
        }

        public void OnDefer()
        {
        }

        public bool IsDeferred()
        {
            return false;
        }

        void OnAttendanceEventsReceived(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Student student, AttendanceEvents attendanceEvents)
        {
            if (attendanceEvents.Count == 0)
            {
                Content = new ErrorView("No attendance events found.");
                return;
            }
            var groups = new List<ListGroup>();
            // The loop only copies each group's title and items into list sections; the grouping
            // itself is left entirely to AttendanceEventDataGroups.
            foreach (AttendanceEventDataGroup dataGroup in new AttendanceEventDataGroups(attendanceEvents))
            {
                var group = new ListGroup(dataGroup.GroupTitle);
                foreach (AttendanceEventData data in dataGroup)
                {
                    group.Add(new ListRow(data.Title, data.DetailText, data.AttendanceCode, data));
                }
                groups.Add(group);
            }
            Content = ListRow.CreateListView(groups, true);
        }

        /// <summary>
        /// Shared by both failure callbacks; the error replaces the whole page content, including
        /// any list shown before.
        /// </summary>
        void OnError(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Exception ex)
        {
            Content = new ErrorView(ex);
        }
    }
}
