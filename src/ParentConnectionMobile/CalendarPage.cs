/*
 * Builds a static seven-column grid for the current month. Row 0 holds weekday initials, the
 * month's days fill the following rows by weekday, and days of the adjacent months fill the first
 * and last weeks. Columns follow DayOfWeek enum order, so Sunday comes first.
 */
using System;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// CalendarPage
    /// </summary>
    public class CalendarPage : ContentPage
    {
        /// <summary>
        /// CalendarPage
        /// </summary>
        public CalendarPage()
        {
            // The calendar shows the current month.
            int month = DateTime.Today.Month;
            int year = DateTime.Today.Year;
            int daysInMonth = DateTime.DaysInMonth(year, month);
            // Enum values come back in value order with Sunday at index 0, so a day's column
            // equals its DayOfWeek index.
            DayOfWeek[] weekDays = (DayOfWeek[])Enum.GetValues(typeof(DayOfWeek));

            DateTime firstDayOfMonth = new DateTime(year, month, 1);
            DateTime lastDayOfMonth = new DateTime(year, month, daysInMonth);

            DayOfWeek firstWeekDay = firstDayOfMonth.DayOfWeek;
            DayOfWeek lastWeekDay = lastDayOfMonth.DayOfWeek;

            int firstDayOfMonthIndex = Array.IndexOf(weekDays, firstWeekDay);
            int lastDayOfMonthIndex = Array.IndexOf(weekDays, lastWeekDay);

            Grid g = new Grid();
            g.Padding = new Thickness(5, 5);
            g.MinimumHeightRequest = 40;
            g.VerticalOptions = LayoutOptions.Center;
            g.HorizontalOptions = LayoutOptions.FillAndExpand;

            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            //	Weekday Label
            for (int i = 0; i < weekDays.Length; i++)
            {
                // The header uses the first letter of the enum name, so Sunday and Saturday both
                // show "S".
                string s = weekDays[i].ToString();
                if (!string.IsNullOrEmpty(s))
                    s = s.Substring(0, 1);
                g.Children.Add(DayLabel(s), i, 0);
            }

            //	pre-month label
            if (firstDayOfMonthIndex > 0)
            {
                // Fills the columns before day 1 with the previous month's last days: if the 1st
                // falls on Wednesday (index 3), i from 0 to 2 gives offsets -3 to -1 in row 1.
                for (int i = 0; i < firstDayOfMonthIndex; i++)
                {
                    int j = i - firstDayOfMonthIndex;
                    DateTime dateTime = firstDayOfMonth.AddDays(j);
                    g.Children.Add(DayLabel(dateTime.Day.ToString()), i, 1);
                }
            }

            // Holds the row of the month's final day, so the trailing days of the next month go
            // into the same row.
            int lastRow = 0;

            for (int i = 1; i <= daysInMonth; i++)
            {
                // j is the zero-based cell offset counted from row 1; x is its column and y its
                // row, with row 0 kept for the header. For example, with the 1st on index 3, day
                // 10 gives j 12, column 5 and row 2.
                int j = i + firstDayOfMonthIndex - 1;
                int x = j % 7;
                int y = Convert.ToInt32(Math.Floor(j / 7.00M)) + 1;
                lastRow = y;
                g.Children.Add(DayLabel(i.ToString()), x, y);
            }

            //	post-month label
            if (lastDayOfMonthIndex < 6)
            {
                // Fills the columns after the last day with the next month's first days: with the
                // last day on Thursday (index 4), i is 5 and 6, and the offsets 1 and 2 give
                // labels 1 and 2.
                for (int i = lastDayOfMonthIndex + 1; i <= 6; i++)
                {
                    int j = i - lastDayOfMonthIndex;
                    DateTime dateTime = lastDayOfMonth.AddDays(j);
                    g.Children.Add(DayLabel(dateTime.Day.ToString()), i, lastRow);
                }
            }

            Content = g;
        }

        /// <summary>
        /// Each label's text is centered, and the label itself is centered within its cell.
        /// </summary>
        Label DayLabel(string day)
        {
            Label label = new Label { Text = day, HorizontalTextAlignment = TextAlignment.Center };
            label.HorizontalOptions = LayoutOptions.Center;
            return label;
        }
    }
}
