using System;

namespace Telranix.Utilities
{
    public static class CompareUtility
    {
        public static int DateComp(DateTime x, DateTime y)
        {
            return DateTime.Compare(x, y);
        }

        /// <summary>
        /// Natural order, case ignored: runs of digits compare by value, so "P2" comes before
        /// "P10". Null sorts before any text.
        /// </summary>
        public static int StrCompLogical(string x, string y)
        {
            if (x == null || y == null)
            {
                // Two nulls are equal. A null sorts before any string, the empty string included.
                return x == null ? (y == null ? 0 : -1) : 1;
            }
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    // Leading zeros are dropped, so "007" equals "7", and "0" and "00" both become
                    // empty.
                    string a = x.Substring(si, i - si).TrimStart('0'), b = y.Substring(sj, j - sj).TrimStart('0');
                    // A shorter digit run is the smaller number, for example "9" before "10". This
                    // compares runs of any length without parsing, so it cannot overflow.
                    int comp = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                    if (comp != 0)
                    {
                        return comp;
                    }
                }
                else
                {
                    // Case is ignored by comparing invariant upper case.
                    int comp = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (comp != 0)
                    {
                        return comp;
                    }
                    i++;
                    j++;
                }
            }
            // Once one side runs out, the side with text left sorts later, so "a" comes before
            // "ab". "a007" and "a7" compare equal.
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
