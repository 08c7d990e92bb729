/*
 * Static helpers for a REST client that set or clear the Authorization header on WebClient and
 * HttpClient, and perform the OAuth 2 password grant. The logon methods build a form body from
 * UrlQuery and post it through PostFormURLEncoded or PostFormURLEncodedAsync. These send the body,
 * read the reply and deserialize its JSON into OAuth2Response, logging through SimpleRestClient's
 * command log. Errors are folded into a SimpleHttpStatus instead of being thrown. The CItem
 * overloads turn a returned token into an "Authorization" credential with an expiry, which the
 * SecureString SetAuthHeader overloads can put back onto a client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Newtonsoft.Json;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using static Com.JalreNix.Util.RestClient.SimpleRestClient;
using SystemTexts = System.Text;

namespace Com.JalreNix.Util.RestClient
{
	/// <summary>
	/// Helpers for RestClient
	/// </summary>
	public class RestClientAdds
	{
		#region ----- private access header helper methods -----

		public static void RemoveAuthHeader(WebClient  client) { }

		public static void SetAuthHeader(WebClient client, string scheme, string auth)
		{
			// Set replaces any Authorization value already on the client, so repeated calls leave
			// one header of the form "scheme value".
			client.Headers.Set(HttpRequestHeader.Authorization, scheme + " " + auth);
		}
		
		public static void SetAuthHeaderBasic(WebClient client, string username, string password)
		{
			// Basic credentials are "user:password" as UTF-8, then Base64; for example user "a"
			// and password "b" give "a:b", which becomes "YTpi".
			string auth = string.Format("{0}:{1}", username, password);
			string auth64 = System.Convert.ToBase64String(SystemTexts.Encoding.UTF8.GetBytes(auth));
			SetAuthHeader(client, "Basic", auth64);
		}

		public static void SetAuthHeaderBasic(WebClient client, CItem access)
		{
			// The password is held as a SecureString and turned into a plain string here only to
			// build the header value.
			string auth = string.Format("{0}:{1}", access.UserName, DPUtils.SecureStringToString(access.Password));
			string auth64 = System.Convert.ToBase64String(SystemTexts.Encoding.UTF8.GetBytes(auth));
			SetAuthHeader(client, "Basic", auth64);
		}

		public static void SetAuthHeader(HttpClient client, string scheme, string auth)
		{
			// DefaultRequestHeaders apply to every later request sent through this HttpClient
			// instance, not just the next one.
			client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(scheme, auth);
		}
		
		public static void SetAuthHeaderBasic(HttpClient client, string username, string password)
		{
			string auth = string.Format("{0}:{1}", username, password);
			string auth64 = System.Convert.ToBase64String(SystemTexts.Encoding.UTF8.GetBytes(auth));
			SetAuthHeader(client, "Basic", auth64);
		}
		
		public static void SetAuthHeaderBasic(HttpClient client, CItem access)
		{
			string auth = string.Format("{0}:{1}", access.UserName, DPUtils.SecureStringToString(access.Password));
			string auth64 = System.Convert.ToBase64String(SystemTexts.Encoding.UTF8.GetBytes(auth));
			SetAuthHeader(client, "Basic", auth64);
		}

		public static void RemoveAuthHeader(HttpClient client)
		{
			HttpRequestHeaders headers = client.DefaultRequestHeaders;
			// The header is removed only if present, so calling this on a client without one does
			// nothing.
			if (headers.Contains("Authorization"))
				headers.Remove("Authorization");
		}

		#endregion


		#region ----- authentication helper methods -----

		/// <summary>
		/// Client Password Flow (OAuth 2)
		/// </summary>
		public static RestResult<OAuth2Response> OAuth2Logon(WebClient client, string authuri, string user, string password)
		{
			// Form fields for the password grant; the server's JSON reply is expected to match
			// OAuth2Response.
			UrlQuery dict = new UrlQuery();
			dict.Add("grant_type", "password");
			dict.Add("username", user);
			dict.Add("password", password);

			// this may raised errors (in some variants)
			RestResult<OAuth2Response> ret = PostFormURLEncoded<OAuth2Response>(client, authuri, dict);
			return ret;
		}

		public static async Task<RestResult<OAuth2Response>>  OAuth2LogonAsync(
				HttpClient		client, 
				string			authuri, 
				string			user, 
				string			password, 
				CancellationToken cancelToken = default(CancellationToken) // default(CancellationToken) ==> CancellationToken.None
		)
		{
			UrlQuery dict = new UrlQuery();
			dict.Add("grant_type", "password");
			dict.Add("username", user);
			dict.Add("password", password);

			// this may raised errors (in some variants)
			RestResult<OAuth2Response> ret = await PostFormURLEncodedAsync<OAuth2Response>(client, authuri, dict, cancelToken);
			return ret;
		}

		public static RestResult<CItem> OAuth2Logon(WebClient client, string  authuri, CItem access)
		{
			UrlQuery dict = new UrlQuery();
			dict.Add("grant_type", "password");
			dict.Add("username", access.UserName);
			dict.Add("password", DPUtils.SecureStringToString(access.Password));

			// this may raised errors (in some variants)
			RestResult <OAuth2Response> oar1 = PostFormURLEncoded<OAuth2Response>(client, authuri, dict);

			// On a failed call, a missing body or an empty access_token, the credential is null,
			// but the raw JSON and status are still passed back for the caller to inspect.
			if (oar1 == null || oar1.IsError || oar1.result == null || string.IsNullOrEmpty(oar1.result.access_token))
			{
				return new RestResult<CItem>(null, oar1.json, oar1.status);
			}
			
			// The stored value is the complete header value; for example token_type "Bearer" with
			// token "abc" gives "Bearer abc". It is kept under the name "Authorization" so it can
			// be handed straight to SetAuthHeader(client, SecureString).
			string auth  = oar1.result.token_type + " " + oar1.result.access_token;
			var cred = new CItemSimple(authuri, "Authorization", DPUtils.StringToSecureString(auth));
			// Expiry is local time plus the server's lifetime; expires_in 3600 gives one hour from
			// now, and a reply without expires_in deserializes to 0, making the credential expire
			// immediately.
			cred.ValidUntil = System.DateTime.Now + System.TimeSpan.FromSeconds(oar1.result.expires_in);
			return new RestResult<CItem>(cred, oar1.json, oar1.status);
		}

		public static async Task<RestResult<CItem>>  OAuth2LogonAsync(
				HttpClient			client, 
				string				authuri, 
				CItem				access, 
				CancellationToken	cancelToken = default(CancellationToken) // default(CancellationToken) ==> CancellationToken.None
		)
		{
			UrlQuery dict = new UrlQuery();
			dict.Add("grant_type", "password");
			dict.Add("username", access.UserName);
			dict.Add("password", DPUtils.SecureStringToString(access.Password));

			// this may raised errors (in some variants)
			RestResult <OAuth2Response> oar1 = await PostFormURLEncodedAsync<OAuth2Response>(client, authuri, dict, cancelToken);

			if (oar1 == null || oar1.IsError || oar1.result == null || string.IsNullOrEmpty(oar1.result.access_token) )
			{
				// Same failure rule as the synchronous overload: null credential, with the raw
				// JSON and status kept.
				return new RestResult<CItem>(null, oar1.json, oar1.status);
			}
			
			string auth  = oar1.result.token_type + " " + oar1.result.access_token;
			var cred = new CItemSimple(authuri, "Authorization", DPUtils.StringToSecureString(auth));
			cred.ValidUntil = System.DateTime.Now + System.TimeSpan.FromSeconds(oar1.result.expires_in);
			return new RestResult<CItem>(cred, oar1.json, oar1.status);
		}

		#endregion

		#region ----- client headers helpers -----

		/// <summary>
		/// Unlike the scheme/auth overloads, headerval is the whole header value including its
		/// scheme; a null or empty value sets no header.
		/// </summary>
		public static void SetAuthHeader(WebClient  client, string     headerval = "")
		{
			RemoveAuthHeader(client);
			if (string.IsNullOrEmpty(headerval))
				return ;

			client.Headers.Set(HttpRequestHeader.Authorization, headerval);
		}

		public static void SetAuthHeader(WebClient  client, SecureString headerval)
		{
			RemoveAuthHeader(client);
			// A null or empty SecureString sets no header, and nothing is converted to a plain
			// string.
			if (headerval == null || headerval.Length == 0)
				return ;

			string authhdr = DPUtils.SecureStringToString(headerval);
			client.Headers.Set(HttpRequestHeader.Authorization, authhdr);
		}

		public static void  SetAuthHeader(HttpClient  client, string     headerval = "")
		{
			// HttpHeaders.Add appends rather than replaces, so the old Authorization value is
			// removed first to keep a single value.
			RemoveAuthHeader(client);
			if (string.IsNullOrEmpty(headerval))
				return ;

			// Add validates the value against the Authorization header format, so a malformed
			// value throws here instead of being sent.
			client.DefaultRequestHeaders.Add("Authorization", headerval);
		}

		public static void  SetAuthHeader(HttpClient  client, SecureString headerval)
		{
			RemoveAuthHeader(client);
			if (headerval == null || headerval.Length == 0)
				return ;

			string authhdr = DPUtils.SecureStringToString(headerval);
			client.DefaultRequestHeaders.Add("Authorization", authhdr);
		}
		#endregion

		#region ----- PostFormURLEncoded methods -----

		/// <summary>
		/// Wrapper to create a Json request and parse the response,
		/// (not-async)
		/// </summary>
		/// <returns>T or null on error.</returns>
		public static RestResult<T> PostFormURLEncoded<T>(WebClient client, string uri, UrlQuery urlbody) where T : class
		{
			// The status starts as 200 OK with the combined address for logging and is overwritten
			// only when an error is detected; data stays null unless deserialization succeeds.
			T data = null;
			ASRuntime start = new ASRuntime();
			SimpleHttpStatus respStatus = new SimpleHttpStatus(client.BaseAddress + uri, HttpStatusCode.OK, "", 0, "");
			string respContent = null;
			try
			{
				client.Headers.Set(HttpRequestHeader.Accept, SimpleRestClient._MEDIA_TYPE_JSON_ACCEPT);
				client.Headers.Set("Content-Type", SimpleRestClient._MEDIA_TYPE_FORM_UTF8);
				string body = urlbody.ToUrlQueryString();
				// Only the body length is logged, not its text, which for logon calls contains the
				// password.
				SimpleRestClient._DO_CMDLOG_REQ("POST", respStatus.Uri, body.Length, "");

				// UploadString posts by default and throws a WebException for non-success HTTP
				// status codes, which moves control to the catch block.
				respContent = client.UploadString(uri, body);
				
				respStatus.Duration = start.Elapsed;
				// An empty reply skips deserialization: data stays null and the status is left as
				// it was.
				if (String.IsNullOrEmpty(respContent))
				{
					Log.Util.DebugFormat("Empty response! ({0})", uri);
					goto Quit;
				}

				respStatus.Size = respContent.Length;
				Log.Util.DebugFormat("Deserializing... ({0})", uri);

				data = JsonConvert.DeserializeObject<T>(respContent);
					
				// Json.NET returns null for a literal "null" body, which is recorded as an error
				// even though the HTTP call succeeded.
				if (data == null)
				{
					respStatus.Error = "nothing received";
				}
				Log.Util.DebugFormat("...done. ({0})", uri);
			}
			catch (System.Exception ex)
			{
				WebException wex = ex as WebException;
				// When the exception carries an HTTP response, the status is rebuilt from it by
				// CreateErrorMessage; otherwise the message is built from the exception chain.
				if (wex != null && wex.Response != null) // create detailed error message if available,
				{
					respStatus = SimpleRestClient.CreateErrorMessage(wex);
				}
				else
				{
					string procname = $"Error in PostFormURLEncoded({respStatus.Uri})";
					respStatus.Error = ILog.GetInnerExceptionsString(ex, procname);

					// Try to create an output from error text, if JSON (->self logged)
					SimpleRestClient.CheckJSONResponse(procname, respContent);
				}

				// Duration is set again here because an exception can occur before the assignment
				// inside the try block runs.
				respStatus.Duration = start.Elapsed;
				Log.Util.Error(ex, respStatus.Error);
			}
		// Every path, whether success, empty reply or exception, ends here so exactly one response
		// or error log entry is written before returning.
		Quit:
			if (respStatus.IsError)
			{
				SimpleRestClient._DO_CMDLOG_RSPERR(respStatus.Uri, respStatus.StatusCode, respStatus.Error, respStatus.Size, respStatus.Duration);
			}
			else
			{ 
				SimpleRestClient._DO_CMDLOG_RSP(respStatus.Uri, respStatus.StatusCode, respStatus.Size, typeof(T).Name, respStatus.Duration);
			}

			return new RestResult<T>(data, respContent, respStatus);
		}

		/// <summary>
		/// Wrapper to create a Json request and parse the response,
		/// async-version
		/// </summary>
		/// <returns>T or null on error.</returns>
		public static async Task<RestResult<T>> PostFormURLEncodedAsync<T>(
					      HttpClient		client, 
						  string			uri, 
						  UrlQuery			urlbody,
						  CancellationToken cancelToken = default(CancellationToken) // default(CancellationToken) ==> CancellationToken.None
		) where T : class
		{
			T data = null;
			ASRuntime start = new ASRuntime();
			// With no BaseAddress the null-conditional yields null, and the logged URI is just the
			// relative uri.
			SimpleHttpStatus respStatus = new SimpleHttpStatus(client.BaseAddress?.AbsoluteUri + uri, HttpStatusCode.OK, "", 0, "");
			string respContent = null;
			try
			{
				Log.Util.DebugFormat("Client.PostAsync... ({0})", uri);

				HttpResponseMessage response = null;
				using (FormUrlEncodedContent content = new FormUrlEncodedContent(urlbody))
				{
					// FormUrlEncodedContent brings its own Content-Type; clearing it first lets
					// the UTF-8 form media type replace it instead of adding a second value.
					content.Headers.Clear();
					content.Headers.Add("Content-Type", SimpleRestClient._MEDIA_TYPE_FORM_UTF8);
				
				
					// A relative uri is resolved against the client's BaseAddress by HttpClient
					// when the request is sent.
					HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, uri);
					msg.Content = content;
					
					// The encoded body length is not computed here, so -1 is logged as the request
					// size.
					SimpleRestClient._DO_CMDLOG_REQ("POST", respStatus.Uri, -1, "");
					// ResponseContentRead buffers the whole body before SendAsync completes, so
					// the body can still be read after the request content is disposed.
					response = await client.SendAsync(msg, HttpCompletionOption.ResponseContentRead, cancelToken);
				}

				if (response.IsSuccessStatusCode)
				{
					Log.Util.DebugFormat("Response.Content.ReadAsStringAsync... ({0})", uri);
					respContent = await response.Content.ReadAsStringAsync();
				}
				else 
				{
					// For a non-success code the status is replaced with one built from the
					// response, and respContent stays null. For example, a 401 reply leads to the
					// empty-content branch and then to the error log at Quit.
					respStatus = await SimpleRestClient.CreateErrorMessageAsync(response);
				}
			
				respStatus.Duration = start.Elapsed;
				if (String.IsNullOrEmpty(respContent))
				{
					Log.Util.DebugFormat("Empty response! ({0})", uri);
					goto Quit;
				}

				respStatus.Size = respContent.Length;
				Log.Util.DebugFormat("Deserializing... ({0})", uri);

				data = JsonConvert.DeserializeObject<T>(respContent);
					
				if (data == null)
				{
					respStatus.Error = "nothing received";
				}
				
				Log.Util.DebugFormat("...done. ({0})", uri);
			}
			catch (System.Exception ex)
			{
				// Cancellation through cancelToken also lands here and is reported as an error
				// status instead of being rethrown.
				string procname = $"Error in PostFormURLEncodedAsync({respStatus.Uri})";
				respStatus.Error = ILog.GetInnerExceptionsString(ex, procname);
				respStatus.Duration = start.Elapsed;

				// Try to create an output from error text, if JSON (->self logged)
				SimpleRestClient.CheckJSONResponse(procname, respContent);
				Log.Util.ErrorFormat(ex, "PostFormURLEncodedAsync({0}) exception", respStatus.Uri);
			}
		Quit:
			if (respStatus.IsError)
			{
				SimpleRestClient._DO_CMDLOG_RSPERR(respStatus.Uri, respStatus.StatusCode, respStatus.Error, respStatus.Size, respStatus.Duration);
			}
			else
			{ 
				SimpleRestClient._DO_CMDLOG_RSP(respStatus.Uri, respStatus.StatusCode, respStatus.Size, typeof(T).Name, respStatus.Duration);
			}

			return new RestResult<T>(data, respContent, respStatus);
		}

		#endregion

		/// <summary>
		///  url parameter mit name/value - wird intern verkodiert
		/// </summary>
		public class UrlQuery : Dictionary<string, string>
		{
			/// <summary>
			/// Convert the "urlbody" into an correct encoded URL string.
			/// </summary>
			public string ToUrlQueryString()
			{
				List<string> elems = new List<string>();
				foreach (string name in Keys)
				{
					string val  = this[name];
					// Only values are URL-encoded, and names are written as given; for example the
					// value "a b" becomes "a+b", so {username: "a b"} renders as "username=a b"
					// with the value encoded to "username=a+b".
					string elem = string.Format("{0}={1}", name, System.Web.HttpUtility.UrlEncode(val));
					elems.Add(elem);
				}
				// Pairs are joined with '&', and an empty dictionary yields an empty string.
				return String.Join("&", elems);
			}
			
			/// <summary>
			/// Construct Query-String and append this to 'uri'.
			/// </summary>
			/// <returns>The to uri.</returns>
			public string AppendToUri(string uri)
			{
				string query = ToUrlQueryString();
				// An empty query returns the uri unchanged, without a trailing '?'.
				if (string.IsNullOrEmpty(query))
					return uri;

				string ret  = String.Format("{0}?{1}", uri, query);
				return ret;
			}
			
			/// <summary>
			/// Conten-Lenght of the the "urlbody".
			/// </summary>
			public int Size
			{
				get
				{
					// Computed by rendering the whole query string on each access, and counted in
					// characters.
					return ToUrlQueryString().Length;
				}
			}
		}


		/// <summary>
		/// Well known answer for "Client Password Flow" for static Client-Server authentication
		/// </summary>
		public class OAuth2Response
		{
			public string access_token { get; set; }
			public string token_type { get; set; }
			/// <summary>
			/// Deserialized as a whole number of seconds; when the field is absent it keeps its
			/// default of 0.
			/// </summary>
			public int expires_in { get; set; }	// lifetime in seconds
		}
	}
}
