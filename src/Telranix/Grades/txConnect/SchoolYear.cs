using System;

namespace Telranix.Grades.txConnect
{
    /// <summary>
    /// A month and day without a year, as attendance column headers show them ("8/25").
    /// </summary>
    public class MonthDay
    {
        public int Month;
        public int Day;
        public bool Valid;

        public MonthDay(string text)
        {
            string[] parts = (text ?? "").Trim().Split('/');
            Valid = parts.Length == 2 && int.TryParse(parts[0], out Month) && int.TryParse(parts[1], out Day)
                && Month >= 1 && Month <= 12 && Day >= 1 && Day <= 31;
        }
    }

    /// <summary>
    /// The school year (July to June) that holds a given date; it gives a month and day its year.
    /// </summary>
    public class SchoolYear
    {
        private int p_startYear;

        public SchoolYear(DateTime date)
        {
            p_startYear = date.Month >= 7 ? date.Year : date.Year - 1;
        }

        /// <summary>
        /// Throws when the month and day make no date in that school year (e.g. 2/30, or 2/29 of a
        /// common year).
        /// </summary>
        public DateTime GetFullDate(MonthDay monthDay)
        {
            if (!monthDay.Valid)
            {
                throw new ArgumentOutOfRangeException(nameof(monthDay));
            }
            return new DateTime(monthDay.Month >= 7 ? p_startYear : p_startYear + 1, monthDay.Month, monthDay.Day);
        }
    }
}
