/*
 * Holds one assignment's fields, mostly as text, and derives a parsed due date from the due-date
 * label. Setting DueDateLabel stores the raw label and runs DateTime.TryParse on it. HasDueDate,
 * DueDate, GetDueDateGroup and FormatDueDate then choose between the parsed date and the raw
 * label. Ordering compares only SortOrder, as a string.
 */
using System;
using System.Collections.Generic;
using Telranix.Utilities;

namespace Telranix.Grades
{
    /// <summary>
    /// A single assignment of a class
    /// </summary>
    public class Assignment : IComparable<Assignment>
    {
        public string Name;
		string p_dueDateLabel;
        bool p_hasDueDate;
        DateTime p_dueDate;
		public string ClassName;
		public string ClassUrl;
		public string CategoryName;
		public string AssignmentId;
		public string Description;
		public string DateAssignedLabel;
		public string GradeReceived;
		public bool Dropped;
		public bool Missing;
		public string Cycle;
		public string Period;
        List<string> p_retakes;
		public string PointsAdded;
		public string Override;
		public string Note;
		/// <summary>
		/// Starts at -1 until a value is assigned.
		/// </summary>
		public int Number = -1;
        public string SortOrder;
        public string DueDateLabel 
        {
            get
            {
                return p_dueDateLabel;
            }
            set
            {
                p_dueDateLabel = value;
                // A null, empty or unparseable label clears HasDueDate but leaves p_dueDate at its
                // previous value, so DueDate means something only while HasDueDate is true.
                if(!string.IsNullOrEmpty(value))
                {
                    DateTime date;
                    // TryParse uses the current culture, so the same label can parse differently,
                    // or fail, under another culture.
                    if(DateTime.TryParse(value, out date))
                    {
                        p_hasDueDate = true;
                        p_dueDate = date;
                    }
                    else
                    {
                        p_hasDueDate = false;
                    }
                }
                else
                {
                    p_hasDueDate = false;
                }
            }
        }

        public bool HasDueDate
        {
            get
            {
                return p_hasDueDate;
            }            
        }

        public DateTime DueDate
        {
            get 
            { 
                return p_dueDate;
            }
        }

        public string GetDueDateGroup()
        {
            // With no parsed date and a label of "TBD" this returns "Due: TBD". When there is
            // neither a date nor a label it returns a single space rather than an empty string.
            string group = "";
            if(p_hasDueDate)
            {
                group = DateUtilities.GetDateGroup(p_dueDate);
            }
            else
            {
                group = p_dueDateLabel;
            }
            if (!string.IsNullOrEmpty(group))
            {
                return "Due: " + group;
            }
            return " ";
        }

        /// <summary>
        /// When no date parsed, returns the raw label unformatted, which may be null.
        /// </summary>
        public string FormatDueDate(string format)
        {
            if(p_hasDueDate)
            {
                return p_dueDate.ToString(format);
            }
            return p_dueDateLabel;
        }

        public List<string> Retakes
        {
            get { return p_retakes; }
        }

        public Assignment()
        {
            p_retakes = new List<string>();
        }

        /// <summary>
        /// String.Compare orders a null SortOrder before any non-null one. Neither x nor y may be
        /// null, since both are dereferenced.
        /// </summary>
        public static int Compare(Assignment x, Assignment y)
        {
            return String.Compare(x.SortOrder, y.SortOrder);
        }

        public int CompareTo(Assignment other)
        {
            return Compare(this, other);
        }
    }
}
