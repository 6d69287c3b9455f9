/*
 * Sends HTTP requests for a web API through one shared HttpClient and answers them from a disk
 * cache when it can. RequestAsync is the hub that GetAsync, GetObjectAsync, both PostAsync
 * overloads and DebugOutputAsync all reach. It builds an authenticated request and looks up the
 * cached response for that URI and language. It then returns the cache, revalidates it with a
 * short timeout, or fetches and caches anew. SiteRootUrl and UserAgent are copied onto the client
 * only when it is set up, so they must be set before HttpClient is first read.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Galmeza.WebAPIClient
{
	public class APIClient
	{
		private string p_cachePath;

		private Uri p_siteRootUri;
		private string p_siteRootUrl;
		public string SiteRootUrl {
			get{ return p_siteRootUrl; }
			// An unparsable value is still stored as text, but the Uri becomes null, so
			// RelativeUri throws and a client set up afterwards gets no BaseAddress.
			set{ 
				p_siteRootUrl = value;
				try{
					p_siteRootUri = new Uri(p_siteRootUrl);
				}catch{
					p_siteRootUri = null;
				}
			}
		}

		public string CachePath {
			get {
				return this.p_cachePath;
			}
			set {
				this.p_cachePath = value;
			}
		}

		private HttpClient p_httpClient;
		public HttpClient HttpClient {
			get{
				// The client is created lazily on first read, and a null assignment through the
				// setter is ignored, so this never returns null.
				if (p_httpClient == null) {
					SetHttpClient(new HttpClient());
				}
				return p_httpClient;
			}
			set{ 
				if (value != null) {
					SetHttpClient(value);
				}
			}
		}

		/// <summary>
		/// Private method that sets the http client.
		/// </summary>
		/// <param name="httpClient">Http client.</param>
		private void SetHttpClient(HttpClient httpClient)
		{
			// BaseAddress and User-Agent are taken from the state at this moment, so later changes
			// to SiteRootUrl or UserAgent do not reach this client.
			httpClient.BaseAddress = p_siteRootUri;
			httpClient.DefaultRequestHeaders.Add ("User-Agent", UserAgent);
			p_httpClient = httpClient;
		}

		public string PublicKey = "";
		public string PrivateKey = "";
		public string DeviceId = "";
		public string Language = "en-US";
		public string UserAgent = "GalmezaWebAPIClient-1.1";

		public APIClient(string cachePath)
		{
			this.CachePath = cachePath;
		}

		public APIClient()
		{
		}

		public async Task<T> GetObjectAsync<T>(string url)
		{
			CachedHttpResponse response  = await GetAsync (url);
			return response.GetObject<T> ();
		}

		public async Task<CachedHttpResponse> GetAsync(string url)
		{
			return await RequestAsync (HttpMethod.Get, url, null);
		}

		public async Task<CachedHttpResponse> PostAsync(string url, IHttpRequestData requestData)
		{
			// With no request data, the POST is sent without a body.
			if (requestData != null) {
				CachedHttpResponse response;
				// The stream is disposed before Close so that a temp file behind it is no longer
				// open when Close deletes it; Close runs even when the request fails.
				try {
					using (var stream = requestData.GetStream ()) {
						var content = new StreamContent (stream);
						//Content-Type (Parse keeps parameters such as the multipart boundary)
						content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse (requestData.ContentType);
						response = await RequestAsync (HttpMethod.Post, url, content);
					}
				} finally {
					requestData.Close ();
				}
				return response;
			} else {
				return await RequestAsync (HttpMethod.Post, url, null);
			}
		}

		public async Task<CachedHttpResponse> PostAsync(string url, HttpContent content)
		{
			return await RequestAsync (HttpMethod.Post, url, content);
		}

		/// <summary>
		/// Every send links its own token to this one, so cancelling it would abort all of this
		/// instance's requests in flight.
		/// </summary>
		CancellationTokenSource cts = new CancellationTokenSource();

		public async Task<CachedHttpResponse> RequestAsync(HttpMethod method, string url, HttpContent content)
		{
			AuthenticatedHttpRequest authenticatedRequest = new AuthenticatedHttpRequest (this, method, url, content);
			Console.WriteLine (method.Method + " " + authenticatedRequest.Uri);
			CachedHttpResponse cachedResponse = new CachedHttpResponse (p_cachePath, Language, authenticatedRequest.Uri);
			if ((cachedResponse != null) && cachedResponse.Exists) {
				if (cachedResponse.CacheWithinTTL ()) {
					return cachedResponse;
				} else {
					if (IsNetworkReachable ()) {
						try {
							// Revalidation gets only 3 seconds, and on a timeout or any other
							// failure the catch below returns the stale cached response instead.
							HttpResponseMessage response = await RequestNoCache (authenticatedRequest, new TimeSpan (0,0,3));
							string cacheKey = CachedHttpResponse.GetCacheKey (response);
							string oldCacheKey = cachedResponse.CacheKey;
							// Equal keys mean the content is unchanged, so only the TTL and
							// headers are refreshed, the stored body is kept and the new body is
							// never read.
							if (string.Equals (cacheKey, oldCacheKey)) {
								cachedResponse.SetCacheTTLPeriod ();
								cachedResponse.ClearHeaders ();
								cachedResponse.CopyHeaders (response);
								Console.WriteLine ("CachedResponse (Cache Match):");
								Console.WriteLine (cachedResponse.ResponseString);
								return cachedResponse;
							} else {
								cachedResponse = await CacheResponseAsync (authenticatedRequest, response);
								Console.WriteLine ("Response:");
								Console.WriteLine (cachedResponse.ResponseString);
								return cachedResponse;
							}
						} catch {
							Console.WriteLine ("CachedResponse (No Network):");
							Console.WriteLine (cachedResponse.ResponseString);
							return cachedResponse;
						}
					} else {
						Console.WriteLine ("CachedResponse (Within TTL):");
						Console.WriteLine (cachedResponse.ResponseString);
						return cachedResponse;
					}
				}
			} else {
				if (IsNetworkReachable ()) {
					// With nothing cached there is no fallback: failures of this 30-second request
					// propagate to the caller, and an unreachable network throws
					// APIClientConnectionException.
					var response = await RequestNoCache (authenticatedRequest, new TimeSpan (0,0,30));
					return await CacheResponseAsync (authenticatedRequest, response);
				} else {
					throw new APIClientConnectionException("Cannot connect to the internet.  Please check your network connection and try again later.");
				}
			}
		}

		public async Task<CachedHttpResponse> CacheResponseAsync(AuthenticatedHttpRequest request, HttpResponseMessage response)
		{
			// The whole body is read into memory before the cache entry is built from it.
			var content = await response.Content.ReadAsByteArrayAsync ();
			return new CachedHttpResponse (p_cachePath, Language, request, response, content);
		}

		public Func<bool> NetworkReachabilityDelegate;
		public bool IsNetworkReachable()
		{
			// Without a delegate the network is assumed reachable, so failures only appear when
			// the send itself fails.
			if (NetworkReachabilityDelegate != null) {
				return NetworkReachabilityDelegate ();
			} else {
				return true;
			}
		}

		private async Task<HttpResponseMessage> RequestNoCache(AuthenticatedHttpRequest request, TimeSpan timeout)
		{
			// The authenticated request produces the headers, possibly asynchronously, and the
			// next overload adds them one by one.
			var requestHeaders = await request.GetRequestHeaders();
			return await RequestNoCache(request.Method, request.Uri, request.Content, requestHeaders, timeout);
		}

		private async Task<HttpResponseMessage> RequestNoCache(HttpMethod method, Uri requestUri, HttpContent content, Dictionary<string, string> requestHeaders, TimeSpan timeout)
		{
			var request = new HttpRequestMessage(method, requestUri);
			if (content != null) {
				request.Content = content;
			}
			foreach (var kvp in requestHeaders) {
				request.Headers.Add (kvp.Key, kvp.Value);
			}
			return await RequestNoCache (request, timeout);
		}

		private async Task<HttpResponseMessage> RequestNoCache(HttpRequestMessage request, TimeSpan timeout)
		{
			// Each send gets its own timeout through a token linked to the shared one; the shared
			// client's Timeout cannot change once it has sent a request.
			using (var requestCts = CancellationTokenSource.CreateLinkedTokenSource (cts.Token)) {
				requestCts.CancelAfter (timeout);
				return await this.HttpClient.SendAsync(request, requestCts.Token).ConfigureAwait(false);
			}
		}

		private int p_messageCount = 0;

		public async Task DebugOutputAsync(string message)
		{
			// The counter rises once per call to give each message an order number, and since the
			// form holds only plain values it is sent URL-encoded.
			p_messageCount++;
			var postData = new HttpFormData ();
			postData.AddValue ("DateTime", DateTime.Now.ToString ());
			postData.AddValue ("DateTimeUtc", DateTime.UtcNow.ToString ());
			postData.AddValue ("MessageOrder", p_messageCount.ToString ());
			postData.AddValue ("Message", message);
			await PostAsync ("DebugOutput", postData);
		}

		public string RelativeUrl(string relativeUrl)
		{
			return RelativeUri (relativeUrl).ToString ();
		}

		public Uri RelativeUri(string relativeUrl)
		{
			// Resolution follows standard Uri rules: with a root ending in "/api/", "items" gives
			// "/api/items", but with a root ending in "/api" and no slash it gives "/items".
			if (p_siteRootUri != null) {
				return new Uri (p_siteRootUri, relativeUrl);
			} else {
				throw new APIClientConnectionException ("SiteRootUrl not specified.");
			}
		}
	}
}
