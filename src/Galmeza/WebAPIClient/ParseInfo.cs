/*
 * Splits a string at the first occurrence of a delimiter into a left and a right part, optionally
 * keeping the delimiter on either side, and records whether it was found.
 */
using System;

namespace Galmeza.WebAPIClient
{
	public class ParseInfo
	{
		private string p_originalString;
		public string OriginalString
		{
			get{ return this.p_originalString; }
		}

		private string p_delimeter;
		public string Delimeter {
			get {
				return this.p_delimeter;
			}
		}

		private string p_leftPart;
		public string LeftPart {
			get {
				return this.p_leftPart;
			}
		}

		private string p_rightPart;
		public string RightPart {
			get {
				return this.p_rightPart;
			}
		}

		private bool p_delimeterFound;
		public bool DelimeterFound {
			get {
				return this.p_delimeterFound;
			}
		}

		/// <summary>
		/// The two shorter constructors fall back to the whole input on the left and null on the
		/// right when no split happens.
		/// </summary>
		public ParseInfo (string s, string delimeter)
		{
			Init (s, delimeter, false, false, s, null);
		}

		public ParseInfo (string s, string delimeter, bool includeDelimeterLeftPart, bool includeDelimeterRightPart)
		{
			Init (s, delimeter, includeDelimeterLeftPart, includeDelimeterRightPart, s, null);
		}

		public ParseInfo (string s, string delimeter, bool includeDelimeterLeftPart, bool includeDelimeterRightPart, string defaultLeftPart, string defaultRightPart)
		{
			Init (s, delimeter, includeDelimeterLeftPart, includeDelimeterRightPart, defaultLeftPart, defaultRightPart);
		}

		private void Init(string s, string delimeter, bool includeDelimeterLeftPart, bool includeDelimeterRightPart, string defaultLeftPart, string defaultRightPart)
		{
			this.p_originalString = s;
			this.p_delimeter = delimeter;
			if ((!String.IsNullOrEmpty (s)) && (!String.IsNullOrEmpty (delimeter))) {
				// Only the first match counts: "a=b=c" split on "=" gives "a" and "b=c", and with
				// both include flags it gives "a=" and "=b=c", so the delimiter appears in both
				// parts.
				int i = s.IndexOf (delimeter);
				if (i > -1) {
					this.p_delimeterFound = true;
					if (includeDelimeterLeftPart) {
						this.p_leftPart = s.Substring (0, i + delimeter.Length);
					} else {
						this.p_leftPart = s.Substring (0, i);
					}
					if (includeDelimeterRightPart) {
						this.p_rightPart = s.Substring (i);
					} else {
						this.p_rightPart = s.Substring (i + delimeter.Length);
					}
				} else {
					// No match leaves DelimeterFound false and uses the caller's defaults.
					this.p_leftPart = defaultLeftPart;
					this.p_rightPart = defaultRightPart;
				}
			} else {
				// A null or empty input or delimiter takes the same default path without any
				// search.
				this.p_leftPart = defaultLeftPart;
				this.p_rightPart = defaultRightPart;
			}
		}
	}
}
