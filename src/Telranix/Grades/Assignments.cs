/*
 * Extends a list of Assignment with a descending sort and a check for whether any assignment
 * carries a due-date label.
 */
using System;
using System.Collections.Generic;

namespace Telranix.Grades
{
    /// <summary>
    /// A List of assignments
    /// </summary>
    public class Assignments : List<Assignment>
    {
        public Assignments()
        {
           
        }

        /// <summary>
        /// Sort assignments by sort order, descending.
        /// </summary>
        public void SortDescending()
        {
            // The comparer negates Assignment.CompareTo, so SortOrder strings run from highest to
            // lowest.
            this.Sort(new AssignmentSortDescending());
        }

        public bool HasDueDate
        {
            get
            {
                foreach (Assignment assignment in this)
                {
                    // Tests the raw label rather than HasDueDate, so a label that failed to parse
                    // as a date still counts. An empty list returns false.
                    if(!string.IsNullOrEmpty(assignment.DueDateLabel))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }

    public class AssignmentSortDescending : IComparer<Assignment>
    {
        public int Compare(Assignment x, Assignment y)
        {
            return x.CompareTo(y) * -1;
        }
    }
}
