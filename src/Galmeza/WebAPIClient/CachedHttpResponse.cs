using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Galmeza.WebAPIClient
{
	/// <summary>
	/// A response with its headers, cache key and expiry, kept per language as one file under the
	/// cache path; with a null cache path nothing is kept and no entry ever exists.
	/// </summary>
	[JsonObject (MemberSerialization.OptIn)]
	public class CachedHttpResponse
	{
		/// <summary>The TTL of a response that names none in its cache headers.</summary>
		public static readonly TimeSpan DefaultTTL = TimeSpan.FromMinutes (5);

		private string p_fileName;
		[JsonProperty] private Dictionary<string, string> p_headers = new Dictionary<string, string> ();
		[JsonProperty] private DateTime p_expiresUtc;
		[JsonProperty] private byte[] p_data = new byte[0];
		[JsonProperty] public string CacheKey { get; private set; }

		public bool Exists { get; private set; }

		public CachedHttpResponse (string cachePath, string language, Uri uri)
		{
			p_fileName = GetFileName (cachePath, language, uri);
			if (p_fileName != null && File.Exists (p_fileName)) {
				try {
					JsonConvert.PopulateObject (File.ReadAllText (p_fileName), this);
					Exists = true;
				} catch {
					// An unreadable entry counts as missing and is overwritten by the next response.
				}
			}
		}

		public CachedHttpResponse (string cachePath, string language, AuthenticatedHttpRequest request, HttpResponseMessage response, byte[] content)
		{
			p_fileName = GetFileName (cachePath, language, request.Uri);
			p_data = content ?? new byte[0];
			CacheKey = GetCacheKey (response, p_data);
			Exists = true;
			ReadHeaders (response);
			ReadCacheTTLPeriod ();
			Save ();
		}

		private static string GetFileName (string cachePath, string language, Uri uri)
		{
			if (cachePath == null) {
				return null;
			}
			string name = Convert.ToHexString (SHA256.HashData (Encoding.UTF8.GetBytes (uri.AbsoluteUri)));
			return Path.Combine (cachePath, language ?? "", name + ".json");
		}

		private void Save ()
		{
			if (p_fileName != null) {
				Directory.CreateDirectory (Path.GetDirectoryName (p_fileName));
				File.WriteAllText (p_fileName, JsonConvert.SerializeObject (this));
			}
		}

		/// <summary>
		/// The ETag, else Last-Modified, else a hash of the body: unchanged content keeps its key.
		/// </summary>
		public static string GetCacheKey (HttpResponseMessage response)
		{
			// SendAsync has already buffered the body, so this read does not block.
			return GetCacheKey (response, response.Content.ReadAsByteArrayAsync ().Result);
		}

		private static string GetCacheKey (HttpResponseMessage response, byte[] body)
		{
			if (response.Headers.ETag != null) {
				return response.Headers.ETag.ToString ();
			}
			if (response.Content.Headers.LastModified != null) {
				return response.Content.Headers.LastModified.Value.ToString ("r");
			}
			return Convert.ToHexString (SHA256.HashData (body));
		}

		public bool CacheWithinTTL ()
		{
			return DateTime.UtcNow < p_expiresUtc;
		}

		/// <summary>
		/// Sets the expiry from the stored Cache-Control (no-cache/no-store: none, else max-age), else
		/// Expires, else DefaultTTL.
		/// </summary>
		public void SetCacheTTLPeriod ()
		{
			ReadCacheTTLPeriod ();
			Save ();
		}

		private void ReadCacheTTLPeriod ()
		{
			CacheControlHeaderValue cacheControl;
			DateTimeOffset expires;
			CacheControlHeaderValue.TryParse (GetResponseHeader ("Cache-Control"), out cacheControl);
			if (cacheControl != null && (cacheControl.NoCache || cacheControl.NoStore)) {
				p_expiresUtc = DateTime.UtcNow;
			} else if (cacheControl != null && cacheControl.MaxAge != null) {
				p_expiresUtc = DateTime.UtcNow + cacheControl.MaxAge.Value;
			} else if (DateTimeOffset.TryParse (GetResponseHeader ("Expires"), out expires)) {
				p_expiresUtc = expires.UtcDateTime;
			} else {
				p_expiresUtc = DateTime.UtcNow + DefaultTTL;
			}
		}

		public void ClearHeaders ()
		{
			p_headers.Clear ();
			Save ();
		}

		public void CopyHeaders (HttpResponseMessage response)
		{
			ReadHeaders (response);
			Save ();
		}

		private void ReadHeaders (HttpResponseMessage response)
		{
			foreach (var header in response.Headers.Concat (response.Content.Headers)) {
				p_headers [header.Key] = String.Join (", ", header.Value);
			}
		}

		/// <summary>The header's value, or null when the response had none.</summary>
		public string GetResponseHeader (string name)
		{
			return p_headers.FirstOrDefault (h => String.Equals (h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
		}

		public byte[] ResponseData {
			get { return p_data; }
		}

		/// <summary>The body decoded by the Content-Type charset (UTF-8 when none), less any BOM.</summary>
		public string ResponseString {
			get {
				Encoding encoding = Encoding.UTF8;
				MediaTypeHeaderValue contentType;
				if (MediaTypeHeaderValue.TryParse (GetResponseHeader ("Content-Type"), out contentType) && !String.IsNullOrEmpty (contentType.CharSet)) {
					try {
						encoding = Encoding.GetEncoding (contentType.CharSet.Trim ('"'));
					} catch (ArgumentException) {
					}
				}
				using (var reader = new StreamReader (new MemoryStream (p_data), encoding, true)) {
					return reader.ReadToEnd ();
				}
			}
		}

		public T GetObject<T> ()
		{
			return JsonConvert.DeserializeObject<T> (ResponseString);
		}

		/// <summary>How long images of this page may come from the image cache: the backend's
		/// X-Image-Cache-Validity header in seconds, else 180 days.</summary>
		public TimeSpan ImageCacheValidity {
			get {
				int seconds;
				return int.TryParse (GetResponseHeader ("X-Image-Cache-Validity"), out seconds) ? TimeSpan.FromSeconds (seconds) : TimeSpan.FromDays (180);
			}
		}

		/// <summary>False only when the backend's X-Image-Caching header is "false".</summary>
		public bool ImageCachingEnabled {
			get { return !String.Equals (GetResponseHeader ("X-Image-Caching"), "false", StringComparison.OrdinalIgnoreCase); }
		}
	}
}
