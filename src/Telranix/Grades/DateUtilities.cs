using System;
using System.Globalization;

namespace Telranix.Grades
{
    public static class DateUtilities
    {
        /// <summary>
        /// A heading for a day: "Today", "Tomorrow", "Yesterday", the weekday for the rest of the
        /// coming week, else the date ("Monday, September 11", with the year when not this year).
        /// </summary>
        public static string GetDateGroup(DateTime date)
        {
            var culture = CultureInfo.GetCultureInfo("en-US");
            int days = (date.Date - DateTime.Today).Days;
            switch (days)
            {
                case 0:
                    return "Today";
                case 1:
                    return "Tomorrow";
                case -1:
                    return "Yesterday";
            }
            if (days > 1 && days < 7)
            {
                return date.ToString("dddd", culture);
            }
            return date.ToString(date.Year == DateTime.Today.Year ? "dddd, MMMM d" : "dddd, MMMM d, yyyy", culture);
        }
    }
}
