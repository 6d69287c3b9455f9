/*
 * Holds attendance events plus a note, with a check for whether any event names a period and a
 * sort that orders events by date and then by period.
 */
using System;
using System.Collections.Generic;
using Telranix.Utilities;

namespace Telranix.Grades
{
    public class AttendanceEvents : List<AttendanceEvent>
    {
        public string Note;
        public void SortByDateAndPeriod()
        {
            base.Sort(new AttendanceEventDateAndPeriod());
        }

        public bool HasPeriods
        {
            get
            {
                foreach(AttendanceEvent attendanceEvent in this)
                {
                    // True as soon as one event has a non-empty period; an empty list gives false.
                    if(!string.IsNullOrEmpty(attendanceEvent.Period))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }

    public class AttendanceEvent
    {
        public string EventDateDescription;
        public DateTime EventDate;
        public string Period;
        public string Description;
        public string Code;
        public string Course;
        public FullName TeacherName;
    }

    public class AttendanceEventDateAndPeriod : IComparer<AttendanceEvent>
    {
        public int Compare(AttendanceEvent x, AttendanceEvent y)
        {
            // Dates decide the order on their own. Only when they are equal is the logical period
            // comparison used, and it is negated, so periods within one day run in reverse of that
            // comparison.
            int dateComp = CompareUtility.DateComp(x.EventDate, y.EventDate);
            if (dateComp == 0)
            {
                return CompareUtility.StrCompLogical(x.Period, y.Period) * -1;
            }
            return dateComp;
        }
    }
 

}
