using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Galmeza.WebAPIClient
{
	/// <summary>
	/// A request to the client's server, with the headers that identify the app: its language, its
	/// device id and, when a key pair is set, a signature of the method, URI, time and body.
	/// </summary>
	public class AuthenticatedHttpRequest
	{
		private APIClient p_client;

		public Uri Uri { get; private set; }
		public HttpMethod Method { get; private set; }
		public HttpContent Content { get; private set; }

		public AuthenticatedHttpRequest (APIClient client, HttpMethod method, string url, HttpContent content)
		{
			p_client = client;
			Method = method;
			Content = content;
			// An absolute url keeps its own host; a relative one is resolved against SiteRootUrl.
			Uri = client.RelativeUri (url);
		}

		public async Task<Dictionary<string, string>> GetRequestHeaders ()
		{
			var headers = new Dictionary<string, string> ();
			if (!String.IsNullOrEmpty (p_client.Language)) {
				headers ["Accept-Language"] = p_client.Language;
			}
			if (!String.IsNullOrEmpty (p_client.DeviceId)) {
				headers ["X-Device-Id"] = p_client.DeviceId;
			}
			if (!String.IsNullOrEmpty (p_client.PublicKey)) {
				// Reading the body buffers it, so it can still be sent afterwards.
				byte[] body = Content != null ? await Content.ReadAsByteArrayAsync () : new byte[0];
				string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds ().ToString ();
				string toSign = Method.Method + "\n" + Uri.AbsoluteUri + "\n" + timestamp + "\n" + Convert.ToBase64String (SHA256.HashData (body));
				using (var hmac = new HMACSHA256 (Encoding.UTF8.GetBytes (p_client.PrivateKey ?? ""))) {
					headers ["X-Api-Key"] = p_client.PublicKey;
					headers ["X-Api-Timestamp"] = timestamp;
					headers ["X-Api-Signature"] = Convert.ToBase64String (hmac.ComputeHash (Encoding.UTF8.GetBytes (toSign)));
				}
			}
			return headers;
		}
	}
}
