using System;
using System.Globalization;

namespace Galmeza.WebAPIClient.Utilities
{
    /// <summary>
    /// Conversions of page text that give a default instead of failing. Dates are read as en-US.
    /// </summary>
    public static class TryConvert
    {
        public static int GetInt(string s, int defaultValue = 0)
        {
            int value;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// DateTime.MinValue when s is not a date.
        /// </summary>
        public static DateTime GetDate(string s)
        {
            DateTime value;
            return DateTime.TryParse(s, new CultureInfo("en-US"), DateTimeStyles.AllowWhiteSpaces, out value) ? value : DateTime.MinValue;
        }
    }
}
