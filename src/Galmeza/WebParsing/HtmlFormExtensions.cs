/*
 * Turns the input elements of an HtmlForm into name-value pairs, and from those into URL-encoded
 * HTTP content or a query-style string.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using HtmlAgilityPack;

namespace Galmeza.WebParsing
{
	public static class HtmlFormExtensions
	{
		public static List<KeyValuePair<string, string>> GetPostData(this HtmlForm form)
		{
			var nvc = new List<KeyValuePair<string, string>> ();
			if (form != null) {
				foreach (HtmlInput input in form.InputElements) {
					var value = input.Value;
					// Inputs whose Value is null are left out entirely, while empty values are
					// kept and encode as "name=".
					if (value != null) {
						nvc.Add (new KeyValuePair<string, string> (input.Name, value));
					}
				}
			}
			return nvc;
		}

		public static FormUrlEncodedContent GetPostContent(this HtmlForm form)
		{
			// A null form yields an empty pair list, so this returns empty content rather than
			// failing.
			var nvc = form.GetPostData ();
			return new FormUrlEncodedContent (nvc);
		}

		public static string UrlEncode(this HtmlForm form)
		{
			var sb = new StringBuilder ();
			foreach (KeyValuePair<string, string> kvp in form.GetPostData()) {
				if (sb.Length > 0) {
					sb.Append ("&");
				}
				sb.Append (WebUtility.UrlEncode (kvp.Key));
				sb.Append ("=");
				sb.Append (WebUtility.UrlEncode (kvp.Value));
			}
			return sb.ToString ();
		}
	}
}
