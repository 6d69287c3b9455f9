/*
 * Models a class's grade breakdown as a three-level tree: categories hold assignment grades, and
 * each grade holds title and text detail pairs. Every parent creates its child list in its
 * constructor, so Assignments and Details are never null and callers fill them in place. Weight,
 * average and grade values are all kept as text.
 */
using System.Collections.Generic;

namespace Telranix.Grades
{
    /// <summary>
    /// A list of assignment categories. Each category stores the list of assignments
    /// </summary>
    public class AssignmentCategories : List<AssignmentCategory>
    {
        public AssignmentCategories()
        {

        }

    }

    public class AssignmentCategory
    {
        public string Name;
        public string Weight;
        public string Average;
        AssignmentGrades p_assignments;
        public AssignmentGrades Assignments { get { return p_assignments; } }

        public AssignmentCategory()
        {
            p_assignments = new AssignmentGrades();
        }
    }

    public class AssignmentGrades : List<AssignmentGrade>
    {
        public AssignmentGrades()
        {
        }
    }

    public class AssignmentGrade
    {
        public string AssignmentName;
        public string DateAssignedLabel;
        public string DateDueLabel;
        public string Grade;
        public string Weight;
        public string Note;

        AssignmentDetails p_details;
        public AssignmentDetails Details { get { return p_details; } }

        public AssignmentGrade()
        {
            p_details = new AssignmentDetails();
        }
    }

    public class AssignmentDetails : List<AssignmentDetail>
    {
        /// <summary>
        /// Overloads the inherited Add with a two-string form that wraps the pair and returns the
        /// new entry so the caller can keep a handle to it. The Add(AssignmentDetail) overload
        /// stays available.
        /// </summary>
        public AssignmentDetail Add(string title, string text)
        {
            AssignmentDetail assignmentDetail = new AssignmentDetail(title, text);
            base.Add(assignmentDetail);
            return assignmentDetail;
        }
    }

    public class AssignmentDetail
    {
        public string Title;
        public string Text;

        /// <summary>
        /// Starts both fields as empty strings, not null, so callers can append or display them
        /// without null checks.
        /// </summary>
        public AssignmentDetail()
        {
            this.Title = "";
            this.Text = "";
        }

        public AssignmentDetail(string title, string text)
        {
            this.Title = title;
            this.Text = text;
        }
    }
}
