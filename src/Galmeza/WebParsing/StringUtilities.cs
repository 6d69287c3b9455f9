using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Galmeza.WebParsing
{
    public static class StringUtilities
    {
        /// <summary>
        /// Every run of white space (no-break spaces too) becomes one space, and the ends are
        /// trimmed; null gives "".
        /// </summary>
        public static string FixWhiteSpace(this string s)
        {
            return s == null ? "" : Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>
        /// The trimmed, non-empty parts of s.
        /// </summary>
        public static string[] TrimSplit(string s, string separator)
        {
            return (s ?? "").Split(new[] { separator }, StringSplitOptions.None).Select(p => p.Trim()).Where(p => p != "").ToArray();
        }

        /// <summary>
        /// The text between the first "from" at or after start and the next "to", "" when either
        /// is missing.
        /// </summary>
        public static string GetStringInBetween(int start, string s, string from, string to, bool excludeDelimiters = true, StringComparison comparison = StringComparison.Ordinal)
        {
            int end;
            return GetStringInBetween(start, s, from, to, excludeDelimiters, comparison, out end) ?? "";
        }

        // Null when not found; end is where the search may go on.
        private static string GetStringInBetween(int start, string s, string from, string to, bool excludeDelimiters, StringComparison comparison, out int end)
        {
            end = -1;
            int i = s == null || start > s.Length ? -1 : s.IndexOf(from, start, comparison);
            int j = i < 0 ? -1 : s.IndexOf(to, i + from.Length, comparison);
            if (j < 0)
            {
                return null;
            }
            end = j + to.Length;
            return excludeDelimiters ? s.Substring(i + from.Length, j - i - from.Length) : s.Substring(i, end - i);
        }

        /// <summary>
        /// Every non-overlapping piece of s between "from" and the next "to".
        /// </summary>
        public static List<string> GetStringsInBetween(string s, string from, string to, bool excludeDelimiters)
        {
            var result = new List<string>();
            int end = 0;
            string piece;
            while ((piece = GetStringInBetween(end, s, from, to, excludeDelimiters, StringComparison.Ordinal, out end)) != null)
            {
                result.Add(piece);
            }
            return result;
        }

        /// <summary>
        /// Decodes Base64 text taken from JavaScript string literals (escape backslashes and white
        /// space are dropped, missing padding is restored) as UTF-8.
        /// </summary>
        public static string Base64DecodeJS(string s)
        {
            var text = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c != '\\' && !char.IsWhiteSpace(c))
                {
                    text.Append(c);
                }
            }
            while (text.Length % 4 != 0)
            {
                text.Append('=');
            }
            return Encoding.UTF8.GetString(Convert.FromBase64String(text.ToString()));
        }

        /// <summary>
        /// s without the prefix (compared ignoring case) when it starts with it, else s.
        /// </summary>
        public static string RemovePrefix(string prefix, string s)
        {
            if (s != null && !string.IsNullOrEmpty(prefix) && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return s.Substring(prefix.Length);
            }
            return s;
        }

        /// <summary>
        /// "DOE,  JOHN " gives "Doe, John"; null gives "".
        /// </summary>
        public static string TitleCase(string s)
        {
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.FixWhiteSpace().ToLowerInvariant());
        }

        /// <summary>
        /// "092" gives "92"; "0" and "0.5" stay.
        /// </summary>
        public static string RemoveLeadingZero(string s)
        {
            s = s?.Trim();
            while (s != null && s.Length > 1 && s[0] == '0' && char.IsDigit(s[1]))
            {
                s = s.Substring(1);
            }
            return s;
        }
    }
}
