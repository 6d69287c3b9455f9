/*
 * Shows the assignments behind one cycle grade. The constructor shows a loading view and starts
 * the fetch. The callback then replaces the whole content with a grouped list, a "no assignments"
 * message or the error.
 */
using System;
using System.Collections.Generic;
using Telranix.Grades;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// The assignments behind one grade: a group per category (weight and average in its title),
    /// each assignment with its dates, grade and note.
    /// </summary>
    public class AssignmentGradesPage : ContentPage
    {
        public AssignmentGradesPage(LoginCredentials credentials, GradeAPIManager gradeAPI, CycleGrade cycleGrade)
        {
            Title = cycleGrade.CourseName;
            Content = new LoadingView();
            // OnError is given for both failure callbacks, so either kind of failure shows the
            // exception's message in place of the page.
            gradeAPI.GetAssignmentGradesAsync(credentials, this, cycleGrade.Student, cycleGrade, OnAssignmentGradesReceived, OnError, OnError);
        }

        void OnAssignmentGradesReceived(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Student student, CycleGrade cycleGrade, AssignmentCategories categories)
        {
            if (categories.Count == 0)
            {
                Content = new ErrorView("No assignments found.");
                return;
            }
            var groups = new List<ListGroup>();
            foreach (AssignmentCategory category in categories)
            {
                // Empty weight or average parts are dropped by Join, so a category "Homework" with
                // no weight and average "90" gets the title "Homework - Average: 90".
                var group = new ListGroup(Join(" - ", category.Name, category.Weight, string.IsNullOrEmpty(category.Average) ? "" : "Average: " + category.Average));
                foreach (AssignmentGrade grade in category.Assignments)
                {
                    string dates = Join("   ", string.IsNullOrEmpty(grade.DateAssignedLabel) ? "" : "Assigned: " + grade.DateAssignedLabel, string.IsNullOrEmpty(grade.DateDueLabel) ? "" : "Due: " + grade.DateDueLabel);
                    // The detail is the dates line and the note on separate lines. The value joins
                    // grade and weight with a space, so grade "95" with an empty weight gives just
                    // "95".
                    group.Add(new ListRow(grade.AssignmentName, Join(Environment.NewLine, dates, grade.Note), Join(" ", grade.Grade, grade.Weight), grade));
                }
                groups.Add(group);
            }
            Content = ListRow.CreateListView(groups, true);
        }

        void OnError(LoginCredentials credentials, Page page, GradeAPIManager gradeAPI, Exception ex)
        {
            Content = new ErrorView(ex);
        }

        /// <summary>
        /// The non-empty parts joined with the separator.
        /// </summary>
        internal static string Join(string separator, params string[] parts)
        {
            // Null and empty parts are skipped, so no separator is doubled or left at an end; when
            // every part is empty the result is "".
            return string.Join(separator, Array.FindAll(parts, p => !string.IsNullOrEmpty(p)));
        }
    }
}
