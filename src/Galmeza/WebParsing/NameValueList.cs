/*
 * Parses a query string into ordered, URL-decoded name/value pairs, lets one name be set in place,
 * and encodes the list back; duplicate names are kept in their original order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Galmeza.WebAPIClient;

namespace Galmeza.WebParsing
{
    /// <summary>
    /// Ordered name/value pairs of a query string.
    /// </summary>
    public class NameValueList : List<KeyValuePair<string, string>>
    {
        public static NameValueList UrlDecode(string query)
        {
            var list = new NameValueList();
            // Null parses as empty, and empty pieces such as the middle of "a=1&&b=2" are skipped,
            // so no blank pair is added.
            foreach (string pair in (query ?? "").Split('&').Where(p => p != ""))
            {
                var parts = new ParseInfo(pair, "=", false, false, pair, "");
                list.Add(new KeyValuePair<string, string>(WebUtility.UrlDecode(parts.LeftPart), WebUtility.UrlDecode(parts.RightPart)));
            }
            return list;
        }

        /// <summary>
        /// Replaces the first pair of that name, or adds one.
        /// </summary>
        public void Set(string name, string value)
        {
            // Matching is ordinal and case-sensitive; only the first pair of the name is replaced
            // and later pairs of the same name stay.
            int i = FindIndex(p => p.Key == name);
            if (i < 0)
            {
                Add(new KeyValuePair<string, string>(name, value));
            }
            else
            {
                this[i] = new KeyValuePair<string, string>(name, value);
            }
        }

        public string UrlEncode()
        {
            return string.Join("&", this.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value)));
        }
    }
}
