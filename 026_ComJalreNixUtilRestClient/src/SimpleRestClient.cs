/*
 * Sends JSON GET and POST requests through either a synchronous WebClient or an async HttpClient,
 * deserializes the answer with Newtonsoft.Json and returns it as a RestResult<T> holding the
 * object, the raw text and a SimpleHttpStatus. Each request method creates a timer, builds a
 * status for base address plus uri, logs the request through _DO_CMDLOG_REQ, then fills Error,
 * Size and Duration and finally logs either an RSP or an RSPERR line. Exceptions raised inside the
 * request methods' try blocks are recorded in status.Error instead of being rethrown, and HTTP
 * error responses are turned into a status by CreateErrorMessage or CreateErrorMessageAsync. The
 * static _DO_CMDLOG flag, shared by every call, decides whether log lines go to RuntimeFeedback
 * events or to Log.Util. The async overloads that take a baseuri build and dispose their own
 * handler and client per call, so nothing is shared between those calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Util.RestClient {
    /// <summary>
    /// Static holder of the REST helpers; the GET and POST methods taking a WebClient or HttpClient
    /// as first parameter are extension methods, so callers can write
    /// client.GetRESTType&lt;T&gt;(uri).
    /// </summary>
    public static class SimpleRestClient {

    #region internal CMD-Logging Helper functions

        /// <summary>
        /// Public, mutable and static, so one assignment switches the logging target for every
        /// thread and every request at once; the default false sends everything to Log.Util.
        /// </summary>
        public static bool _DO_CMDLOG = false;
        /// <summary>
        /// When the flag is set, the RuntimeFeedback call runs under RuntimeFeedback._LOCKOBJ_ so
        /// messages from concurrent requests are serialized, with a RuntimeLogSwitcher over
        /// Log.Util created before the call and disposed right after it.
        /// </summary>
        internal static void _DO_CMDLOG_INFO(string format, params object[] args) {
            if (_DO_CMDLOG) {
                lock (Util.RuntimeFeedback._LOCKOBJ_) {
                    using (new RuntimeLogSwitcher(Log.Util)) {
                        Util.RuntimeFeedback.InfoEvent(format, args); //This sends a message to the progress handler (following commands/workflow...)
                    }
                }
            }
            else {
                Log.Util.InfoFormat(format, args);
            }
        }
        /// <summary>
        /// Same routing as _DO_CMDLOG_INFO; without the flag a success message falls back to an
        /// info-level entry in Log.Util.
        /// </summary>
        internal static void _DO_CMDLOG_SUCC(string format, params object[] args) {
            if (_DO_CMDLOG) {
                lock (Util.RuntimeFeedback._LOCKOBJ_) {
                    using (new RuntimeLogSwitcher(Log.Util)) {
                        Util.RuntimeFeedback.SuccessEvent(format, args); //This sends a message to the progress handler (following commands/workflow...)
                    }
                }
            }
            else {
                Log.Util.InfoFormat(format, args);
            }
        }
        /// <summary>
        /// Same routing as _DO_CMDLOG_INFO; without the flag the message is written with
        /// ErrorFormat.
        /// </summary>
        internal static void _DO_CMDLOG_ERR(string format, params object[] args) {
            if (_DO_CMDLOG) {
                lock (Util.RuntimeFeedback._LOCKOBJ_) {
                    using (new RuntimeLogSwitcher(Log.Util)) {
                        Util.RuntimeFeedback.ErrorEvent(format, args); //This sends a message to the progress handler (following commands/workflow...)
                    }
                }
            }
            else {
                Log.Util.ErrorFormat(format, args);
            }
        }

        /// <summary>
        /// Accept value with quality weights: JSON is preferred at 0.9, any other media type is
        /// still accepted at 0.1.
        /// </summary>
        internal readonly static string _MEDIA_TYPE_JSON_ACCEPT = "application/json;q=0.9,*/*;q=0.1";
        internal readonly static string _MEDIA_TYPE_JSON = "application/json";
        /// <summary>
        /// Content type set by PostRESTType for the JSON body it serializes and uploads as UTF-8.
        /// </summary>
        internal readonly static string _MEDIA_TYPE_JSON_UTF8 = "application/json;charset=utf-8";
        internal readonly static string _MEDIA_TYPE_FORM_UTF8 = "application/x-www-form-urlencoded;charset=utf-8";

        internal static void _DO_CMDLOG_REQ(string method, string uri, int bytes, string runas = "") {
            _DO_CMDLOG_INFO("[RESTClient] <- {0}{1} {2} (size={3})...", method, runas, uri, bytes);
        }
        /// <summary>
        /// Prints the status both as number and as enum name, e.g. "200 OK"; type is "string" for
        /// raw downloads or typeof(T).Name for typed ones.
        /// </summary>
        internal static void _DO_CMDLOG_RSP(string uri, HttpStatusCode statuscode, int bytes, string type, TimeSpan elapsed) {
            _DO_CMDLOG_SUCC("[RESTClient] -> RSP {0}: {1} {2} {3} (size={4} {5}ms)", uri, (int)statuscode, statuscode, type, bytes, elapsed.TotalMilliseconds);
        }
        internal static void _DO_CMDLOG_RSPERR(string uri, HttpStatusCode statuscode, string error, int bytes, TimeSpan elapsed) {
            _DO_CMDLOG_ERR("[RESTClient] -> RSP {0}: {1} {2} (size={3} {4}ms): {5}", uri, (int)statuscode, statuscode, bytes, elapsed.TotalMilliseconds, error);
        }

    #endregion

    #region Context Stack / HTTP Status handling

        /// <summary>
        /// Error state is carried by a non-empty Error, not by StatusCode: a 200 response with an
        /// empty body gets Error "nothing received" and counts as an error, while failures without
        /// a response keep the default OK code.
        /// </summary>
        public class SimpleHttpStatus {
            public string Uri { get; set; }
            public HttpStatusCode StatusCode { get; set; }
            public string StatusDescription { get; set; }
            public string Error { get; set; }
            public int Size { get; set; }
            public TimeSpan Duration { get; set; }
            public string RunAs { get; set; }
            /// <summary>
            /// Duration and RunAs start empty; the request methods set them after the call returns
            /// or fails.
            /// </summary>
            public SimpleHttpStatus(string uri, HttpStatusCode statuscode = HttpStatusCode.OK, string statusdescr = "", int size = 0, string error = "") {
                this.Uri = uri;
                this.StatusCode = statuscode;
                this.StatusDescription = statusdescr;
                this.Error = error;
                this.Size = size;
                this.Duration = TimeSpan.Zero;
                this.RunAs = "";
            }
            public bool IsError => !string.IsNullOrEmpty(this.Error);
        }

        /// <summary>
        /// Envelope for OData JSON whose payload sits under "value" and metadata under
        /// "odata.metadata"; pass it as T, e.g. ODataWrapper&lt;List&lt;X&gt;&gt;, to unwrap a
        /// list.
        /// </summary>
        public class ODataWrapper<T> {
            [JsonProperty("odata.metadata")]
            public string MetaData { get; set; }
            [JsonProperty("value")]
            public T Value { get; set; }
        }

        public class ODataWrapperV4<T> {
            [JsonProperty("@odata.context")]
            public string MetaData { get; set; }
            [JsonProperty("value")]
            public T Value { get; set; }
        }

        /// <summary>
        /// result can be null without an error (empty body, "{}" or Empty_Body); json keeps the raw
        /// response text, null when nothing was read; IsError is false when status is null.
        /// </summary>
        public class RestResult<T> {
            public T result { get; set; }
            public string json { get; set; }
            public SimpleHttpStatus status { get; set; }
            public bool IsError => this.status != null && this.status.IsError;
            public string errormsg => this.IsError ? this.status.Error : "";
            public RestResult(T res, string rawjson, SimpleHttpStatus httpstatus) { this.result = res; this.json = rawjson; this.status = httpstatus; }
        }

        /// <summary>
        /// HTTP content whose text is the Newtonsoft serialization of obj, encoded as UTF-8 and
        /// labelled application/json.
        /// </summary>
        public class JsonContent : StringContent {
            public JsonContent(object obj) : base(JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json") {
            }
        }

    #endregion

    #region .NET Framework System.Net.WebClient Functions

        private static System.Net.WebClient _CreateWebClient(bool withcert = false) {
            return new System.Net.WebClient();
        }
        /// <summary>
        /// An invalid baseuri makes the BaseAddress setter throw; it is logged and rethrown as a
        /// plain Exception whose message carries the uri and HResult, without the original as inner
        /// exception.
        /// </summary>
        public static System.Net.WebClient CreateWebClient(string baseuri, bool withcert) {
            var client = _CreateWebClient(withcert);
            try {
                client.BaseAddress = baseuri;
            }
            catch (Exception ex) {
                Log.Util.ErrorFormat(ex, "{0} during client.BaseAddress = '{1}': {2}", ex.GetType(), baseuri, ex.HResult);
                throw new Exception(string.Format("{0} ({1}, {2})", ex.Message, baseuri, ex.HResult));
            }
            // UTF-8 is what DownloadString and UploadString then use to decode and encode text.
            client.Encoding = Encoding.UTF8;
            return client;
        }

        private static string _DbgWebClientUser(System.Net.WebClient client) {
            if (client.UseDefaultCredentials) { //IIS Kerberos Authentication
                var wi = WindowsIdentity.GetCurrent(); //Restriction: Only the effective User Token can be determined (thread impersonation level)
                if (wi == null) return " (as -)";
                return string.Format(" (as {0}{1})", wi.Name, (wi.IsSystem ? "***" : ""));
            } // ELSE: NetworkCredentials
            if (client.Credentials != null) {
                var nc = client.Credentials as System.Net.NetworkCredential;
                if (nc != null) {
                    //UserName is the raw user name, the domain may be a non-NetBIOS name
                    return string.Format(" as {0}\\{1}", nc.Domain, nc.UserName);
                }
                else {
                    return string.Format(" as -{0}-", client.Credentials.GetType().Name);
                }
            }
            return ""; //ANONYMOUS...
        }

        /// <summary>
        /// Precondition: wex.Response is non-null, which every caller checks first. Status code and
        /// description come from the response when it is an HttpWebResponse; otherwise only the
        /// WebException status text is known and StatusCode stays OK.
        /// </summary>
        public static SimpleHttpStatus CreateErrorMessage(WebException wex, string runas = "") {
            var resp = wex.Response;
            string uri = resp.ResponseUri.AbsoluteUri;
            var respStatus = new SimpleHttpStatus(uri);
            respStatus.RunAs = runas;

            string statuscode;
            HttpWebResponse hr = resp as HttpWebResponse;
            if (hr != null) {
                respStatus.StatusCode = hr.StatusCode;
                respStatus.StatusDescription = hr.StatusDescription;
                // Example of the resulting text: "ProtocolError NotFound (Not Found)".
                statuscode = string.Format("{0} {1} ({2})", wex.Status, hr.StatusCode, hr.StatusDescription);
            }
            else {
                statuscode = wex.Status.ToString();
            }

            // ContentLength is -1 when the server gave no length, so Size can be -1 here; the cast
            // to int truncates lengths beyond the int range.
            respStatus.Size = (int)resp.ContentLength;
            string error = ILog.GetInnerExceptionsString(wex, string.Format("HttpRequestError: {0}{1} ({2})", statuscode, runas, uri));
            string details = "";
            // The body is read only for a positive length, so an unknown length (-1) leaves
            // details empty.
            if (resp.ContentLength > 0) {
                Log.Util.InfoFormat("{0}: Reading {1} content bytes '{2}'...", statuscode, resp.ContentLength, resp.ContentType); //ErrDetails=(JSON or HTML: probably "Problem with response data (400 - Bad Request)"
                var stream = resp.GetResponseStream();
                if (stream != null && stream.CanRead) {
                    try {
                        // The body is read with one Read sized by stream.Length after seeking to
                        // the start; any failure while reading, including from Length or Seek,
                        // lands in the catch, so details then hold that read error instead of the
                        // body.
                        int imax = (int)stream.Length;
                        byte[] buf = new byte[imax];
                        stream.Seek(0, System.IO.SeekOrigin.Begin);
                        int cnt = stream.Read(buf, 0, imax);
                        resp.Close();
                        // Decodes only the cnt bytes actually read, as UTF-8.
                        string res = Encoding.UTF8.GetString(buf, 0, cnt);
                        if (!string.IsNullOrEmpty(res)) {
                            details = " (Details: " + res + ")";
                        }
                    } catch (Exception ex) {
                        details = ILog.GetInnerExceptionsString(ex, "Error reading response content"); //SocketException - read timeout, ...
                    }
                }
            }
            // Final Error is the exception text with the "HttpRequestError" prefix followed by "
            // (Details: body)" when a body was read.
            respStatus.Error = error + details;
            resp.Close();
            return respStatus;
        }

    #endregion

    #region .NET 4+ HttpClient System.Net.Http+WebClient Functions

        /// <summary>
        /// The handler authenticates with the default credentials of the current identity and picks
        /// a client certificate automatically.
        /// </summary>
        public static HttpClientHandler CreateClientHandler(bool withcert = false) {
            return new HttpClientHandler() {
                UseDefaultCredentials = true,
                ClientCertificateOptions = ClientCertificateOption.Automatic
            };
        }
        /// <summary>
        /// Convenience overload: default handler and an Accept header of plain application/json.
        /// </summary>
        public static HttpClient CreateClient(string baseuri) { return CreateClient(CreateClientHandler(false), baseuri, _MEDIA_TYPE_JSON); }
        public static HttpClient CreateClient(HttpClientHandler clientHandler, string baseuri, string mediatype = "application/json") {
            var client = new HttpClient(clientHandler);
            try {
                client.BaseAddress = new Uri(baseuri);
            }
            catch (Exception ex) {
                Log.Util.ErrorFormat(ex, "{0} during client.BaseAddress = '{1}': {2}", ex.GetType(), baseuri, ex.HResult);
                throw new Exception(string.Format("{0} ({1}, {2})", ex.Message, baseuri, ex.HResult));
            }
            client.DefaultRequestHeaders.Accept.Clear(); //First clear, for reusing the same client while manipulating the Accept header!
            // An empty or null mediatype leaves the Accept list empty after the Clear above, so no
            // Accept header is sent by default.
            if (!string.IsNullOrEmpty(mediatype)) {
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(mediatype));
            }
            return client;
        }

        /// <summary>
        /// The body is read whatever its content type; an empty body adds no details.
        /// </summary>
        public static async System.Threading.Tasks.Task<SimpleHttpStatus> CreateErrorMessageAsync(HttpResponseMessage response) {
            // Builds a fresh status, so RunAs is empty and Duration zero until the caller sets
            // them; the uri comes from the request message, not from the caller's concatenated
            // uri.
            string uri = response.RequestMessage.RequestUri.AbsoluteUri;
            var respStatus = new SimpleHttpStatus(uri, response.StatusCode, response.ReasonPhrase);

            var details = "";
            var resp = response.Content;
            if (resp != null) {
                string strData = await resp.ReadAsStringAsync();
                // Size is the length of the decoded text in characters, not in bytes.
                respStatus.Size = strData.Length;
                if (!string.IsNullOrEmpty(strData)) { details = " (Details: " + strData + ")"; }
            }
            respStatus.Error = string.Format("HttpRequestError: {0} ({1}). RequestUri: {2}.{3}", response.StatusCode, response.ReasonPhrase, uri, details);
            return respStatus;
        }
        
        /// <summary>
        /// Returns the text between the next two double quotes at or after idx, without handling
        /// escaped quotes; for rawdata {"a":"b"} and idx 0, idx1 is 1, idx2 is 3 and the result is
        /// "a". idx must lie between 0 and rawdata.Length or IndexOf throws.
        /// </summary>
        public static string ParseJSONNextString(string rawdata, int idx) {
            //"... {"ADObjectType":"ADUserObject", ...." - Parsing sucks, but FASTEST without LINQ and/or intermediate Data Model Object
            int idx1 = rawdata.IndexOf('"', idx);
            int idx2 = rawdata.IndexOf('"', idx1 + 1);
            // With fewer than two quotes left, idx1 or idx2 is -1 and an empty string is returned.
            if (idx1 < 0 || idx2 < 0 || idx2 <= idx1) { return string.Empty; }
            return rawdata.Substring(idx1 + 1, idx2 - idx1 - 1);
        }

        /// <summary>
        /// This method is for clients/cases that only expect the text of the requested uri: Getting REST resource as string json - no GetAsync/EnsureSuccess in Client...
        /// </summary>
        public static RestResult<string> GetRESTRaw(WebClient client, string uri) {
            // DownloadString throws a WebException for non-success statuses, so HTTP errors are
            // handled in the catch. Unlike GetRESTType, an empty body is reported as an error
            // here, and result and json both receive the same raw text.
            var start = new ASRuntime();
            var respStatus = new SimpleHttpStatus(client.BaseAddress + uri);
            string strData = null;
            try {
                client.Headers.Add(HttpRequestHeader.Accept, _MEDIA_TYPE_JSON_ACCEPT); //Should be already the default!
                respStatus.RunAs = _DbgWebClientUser(client);
                _DO_CMDLOG_REQ("GET", respStatus.Uri, 0, respStatus.RunAs);
                strData = client.DownloadString(uri);
                respStatus.Duration = start.Elapsed;
                if (!string.IsNullOrEmpty(strData)) {
                    respStatus.Size = strData.Length;
                }
                else {
                    respStatus.Error = "nothing received";
                }
            }
            catch (Exception ex) {
                var wex = ex as WebException; //Net.WebException: The remote server returned an error: (500) Internal Server Error.
                if (wex != null && wex.Response != null) {
                    // The status is rebuilt from the error response while keeping RunAs; its
                    // Duration is set just below.
                    respStatus = CreateErrorMessage(wex, respStatus.RunAs);
                }
                else {
                    // Failures without a response keep StatusCode at its OK default, so callers
                    // must test IsError rather than the code.
                    respStatus.Error = ILog.GetInnerExceptionsString(ex, string.Format("Error in GetRESTRaw({0}{1})", respStatus.Uri, respStatus.RunAs));
                }
                respStatus.Duration = start.Elapsed;
                Log.Util.Error(ex, respStatus.Error);
            }
            if (respStatus.IsError) { _DO_CMDLOG_RSPERR(respStatus.Uri, respStatus.StatusCode, respStatus.Error, respStatus.Size, respStatus.Duration); }
            else { _DO_CMDLOG_RSP(respStatus.Uri, respStatus.StatusCode, respStatus.Size, "string", respStatus.Duration); }
            return new RestResult<string>(strData, strData, respStatus);
        }

        /// <summary>
        /// This method is for clients/cases that only expect the text of the requested uri: Getting REST resource as string json - no GetAsync/EnsureSuccess in Client...
        /// </summary>
        public static async Task<RestResult<string>> GetRESTRawAsync(HttpClient client, string uri, CancellationToken cancelToken = default(CancellationToken)) {
            // HttpClient does not throw for non-success statuses, so the IsSuccessStatusCode
            // branch handles them; no identity is inspected here, which is why RunAs is logged
            // empty.
            var start = new ASRuntime();
            var respStatus = new SimpleHttpStatus(client.BaseAddress.AbsoluteUri + uri);
            string strData = null;
            try {
                // Blocks the calling thread for up to about five seconds before the request; a
                // cancellation raised there is caught below and recorded as Error.
                WaitForAvailableThreads(cancelToken);

                _DO_CMDLOG_REQ("GET", respStatus.Uri, 0, "");
                // ResponseContentRead makes the task complete only after the whole body is
                // buffered, so the following read works on data already received.
                HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseContentRead, cancelToken);
                if (response.IsSuccessStatusCode) {
                    strData = await response.Content.ReadAsStringAsync();
                }
                else {
                    respStatus = await CreateErrorMessageAsync(response);
                }
                respStatus.Duration = start.Elapsed;
                // On the error path strData is null but IsError is already true, so "nothing
                // received" is set only for a successful response with an empty body.
                if (!string.IsNullOrEmpty(strData)) {
                    respStatus.Size = strData.Length;
                }
                else if (!respStatus.IsError) {
                    respStatus.Error = "nothing received";
                }
            }
            catch (Exception ex) {
                respStatus.Error = ILog.GetInnerExceptionsString(ex, string.Format("Error in GetRESTRawAsync({0})", respStatus.Uri));
                respStatus.Duration = start.Elapsed;
                Log.Util.ErrorFormat(ex, "GetRESTRawAsync({0}) exception", respStatus.Uri);
            }
            if (respStatus.IsError) { _DO_CMDLOG_RSPERR(respStatus.Uri, respStatus.StatusCode, respStatus.Error, respStatus.Size, respStatus.Duration); }
            else { _DO_CMDLOG_RSP(respStatus.Uri, respStatus.StatusCode, respStatus.Size, "string", respStatus.Duration); }
            return new RestResult<string>(strData, strData, respStatus);
        }

        /// <summary>
        /// This method is for clients/cases that only expect the text of the requested uri: Getting REST resource as string json - no GetAsync/EnsureSuccess in Client...
        /// </summary>
        public static async Task<RestResult<string>> GetRESTRawAsync(string baseuri, string uri, CancellationToken cancelToken = default(CancellationToken)) {
            // Awaiting inside the using blocks keeps the handler and client alive until the
            // request finishes; both are disposed afterwards.
            using (var clientHandler = CreateClientHandler()) using (var client = CreateClient(clientHandler, baseuri)) {
                return await GetRESTRawAsync(client, uri, cancelToken);
            }
        }

        /// <summary>
        /// An empty body or the literal "{}" is not deserialized: result stays null and the call is
        /// not an error. The JSON literal null deserializes to null and sets "nothing received".
        /// Parse failures land in the catch, where CheckJSONResponse logs bodies that start with
        /// "&lt;".
        /// </summary>
        public static RestResult<T> GetRESTType<T>(this System.Net.WebClient client, string uri) where T:class {
            T dataobj = default(T);
            var start = new ASRuntime();
            var respStatus = new SimpleHttpStatus(client.BaseAddress + uri);
            string strData = null;
            try {
                client.Headers.Add(HttpRequestHeader.Accept, _MEDIA_TYPE_JSON_ACCEPT); //Should be already the default!
                respStatus.RunAs = _DbgWebClientUser(client);
                _DO_CMDLOG_REQ("GET", respStatus.Uri, 0, respStatus.RunAs);
                strData = client.DownloadString(uri);
                respStatus.Duration = start.Elapsed;
                // Example: body "{}" skips deserialization, leaves Size at 0 and IsError false.
                if (!string.IsNullOrEmpty(strData) && !strData.Equals("{}", StringComparison.Ordinal)) {
                    respStatus.Size = strData.Length;
                    Log.Util.DebugFormat("Deserializing... ({0})", uri);
                    dataobj = JsonConvert.DeserializeObject<T>(strData);
                    if (dataobj == null) {
                        respStatus.Error = "nothing received";
                    }
                    Log.Util.DebugFormat("...done. ({0})", uri);
                }
                else {
                    Log.Util.DebugFormat("Empty response! ({0})", uri);
                }
            }
            catch (Exception ex) {
                var wex = ex as WebException; //Net.WebException: The remote server returned an error: (500) Internal Server Error.
                if (wex != null && wex.Response != null) {
                    respStatus = CreateErrorMessage(wex, respStatus.RunAs);
                }
                else {
                    string txt = string.Format("Error in GetRESTType({0}{1})", respStatus.Uri, respStatus.RunAs);
                    respStatus.Error = ILog.GetInnerExceptionsString(ex, txt);
                    // strData is still null when DownloadString itself failed, in which case
                    // CheckJSONResponse only returns false.
                    CheckJSONResponse(txt, strData);
                }
                respStatus.Duration = start.Elapsed;
                Log.Util.Error(ex, respStatus.Error);
            }
            if (respStatus.IsError) { _DO_CMDLOG_RSPERR(respStatus.Uri, respStatus.StatusCode, respStatus.Error, respStatus.Size, respStatus.Duration); }
            else { _DO_CMDLOG_RSP(respStatus.Uri, respStatus.StatusCode, respStatus.Size, typeof(T).Name, respStatus.Duration); }
            return new RestResult<T>(dataobj, strData, respStatus);
        }
        
        /// <summary>
        /// Async twin of GetRESTType, with the same "{}" and null rules; errors from HTTP status
        /// come from CreateErrorMessageAsync instead of an exception.
        /// </summary>
        public static async Task<RestResult<T>> GetRESTTypeAsync<T>(this HttpClient client, string uri, CancellationToken cancelToken = default(CancellationToken)) where T: class {
            T data = default(T);
            var start = new ASRuntime();
            var respStatus = new SimpleHttpStatus(client.BaseAddress.AbsoluteUri + uri);
            string strData = null;
            try {
                WaitForAvailableThreads(cancelToken);

                _DO_CMDLOG_REQ("GET", respStatus.Uri, 0, "");
                HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseContentRead, cancelToken);
                if (response.IsSuccessStatusCode) {
                    strData = await response.Content.ReadAsStringAsync();
                }
                else {
                    respStatus = await CreateErrorMessageAsync(response);
                }
                respStatus.Duration = start.Elapsed;
                // After a non-success response strData is null, so this falls to the "Empty
                // response!" debug line while IsError is already set.
                if (!string.IsNullOrEmpty(strData) && !strData.Equals("{}", StringComparison.Ordinal)) {
                    respStatus.Size = strData.Length;
                    Log.Util.DebugFormat("Deserializing... ({0})", uri);
                    data = JsonConvert.DeserializeObject<T>(strData);
                    if (data == null) {
                        respStatus.Error = "nothing received";
                    }
                    Log.Util.DebugFormat("...done. ({0})", uri);
                }
                else {
                    Log.Util.DebugFormat("Empty response! ({0})", uri);
                }
            }
            catch (Exception ex) {
                string txt = string.Format("Error in GetRESTTypeAsync({0})", respStatus.Uri);
                respStatus.Error = ILog.GetInnerExceptionsString(ex, txt);
                respStatus.Duration = start.Elapsed;
                // Runs for every exception here, including cancellation; it has an effect only
                // when a body starting with "<" was received.
                CheckJSONResponse(txt, strData);
                Log.Util.ErrorFormat(ex, "GetRESTTypeAsync({0}) exception", respStatus.Uri);
            }
            if (respStatus.IsError) { _DO_CMDLOG_RSPERR(respStatus.Uri, respStatus.StatusCode, respStatus.Error, respStatus.Size, respStatus.Duration); }
            else { _DO_CMDLOG_RSP(respStatus.Uri, respStatus.StatusCode, respStatus.Size, typeof(T).Name, respStatus.Duration); }
            return new RestResult<T>(data, strData, respStatus);
        }

        // Helper function for Async Methods to wait for available thread pool threads
        private static void WaitForAvailableThreads(CancellationToken cancelToken = default(CancellationToken), int minWorkerThreads = 3, int minCompletionPortThreads = 3, int maxWaitCount = 50) {
            int workerThreads = 0;
            int portThreads = 0;
            int waitCnt = 0;
            // don't set to 0 or very small values as it then causes an deadlock of available threads in thread pool and additional tasks never getting executed
            minWorkerThreads = (minWorkerThreads < 3) ? 3 : minWorkerThreads;
            minCompletionPortThreads = (minCompletionPortThreads < 3) ? 3 : minCompletionPortThreads;
            // Minimums are raised to at least 3 and the poll count to at least 1, so callers
            // cannot disable the wait by passing 0.
            maxWaitCount = (maxWaitCount < 1) ? 1 : maxWaitCount;
            // Both counts start at 0, which forces at least one poll.
            while (waitCnt < maxWaitCount && (workerThreads < minWorkerThreads || portThreads < minCompletionPortThreads)) {
                cancelToken.ThrowIfCancellationRequested();
                // Post-increment compares the old value, so the first poll runs without sleeping.
                if (waitCnt++ > 0) {
                    // only wait 100ms (if needed) so overall possible wait is about 5 seconds as default
                    Thread.Sleep(100);
                }
                // verify available worker threads and async I/O threads
                ThreadPool.GetAvailableThreads(out workerThreads, out portThreads);
                Log.Util.DebugFormat("Available WorkerThreads: {0}, Available CompletionPortThreads: {1}", workerThreads, portThreads);
            }
            // A final check reports a cancellation that arrived during the last sleep even when
            // the loop ended by reaching its count.
            cancelToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Each call builds and disposes its own handler and client, so no connection or header
        /// state is shared between calls.
        /// </summary>
        public static async Task<RestResult<T>> GetRESTTypeAsync<T>(string baseuri, string uri, CancellationToken cancelToken = default(CancellationToken)) where T : class {
            using (var clientHandler = CreateClientHandler()) using (var client = CreateClient(clientHandler, baseuri)) {
                return await GetRESTTypeAsync<T>(client, uri, cancelToken);
            }
        }

        /// <summary>
        /// Passing Empty_Body as T tells the POST methods not to deserialize the response; result
        /// stays null and the call is not an error.
        /// </summary>
        public class Empty_Body{}
        /// <summary>
        /// Headers.Set replaces any earlier Accept and Content-Type values on a reused client. The
        /// body is serialized with JsonConvert, and a null body becomes the text "null"; the logged
        /// size is its length in characters. An empty response is not an error here.
        /// </summary>
        public static RestResult<T> PostRESTType<T,B>(this System.Net.WebClient client, string uri, B body) where T : class {
            T dataobj = default(T);
            var start = new ASRuntime();
            var respStatus = new SimpleHttpStatus(client.BaseAddress + uri);
            string strData = null;
            try {
                string strBody = JsonConvert.SerializeObject(body);
                client.Headers.Set(HttpRequestHeader.Accept, _MEDIA_TYPE_JSON_ACCEPT);
                client.Headers.Set(HttpRequestHeader.ContentType, _MEDIA_TYPE_JSON_UTF8);
                respStatus.RunAs = _DbgWebClientUser(client);
                _DO_CMDLOG_REQ("POST", respStatus.Uri, strBody.Length, respStatus.RunAs);
                // UploadString sends the text with POST, encoded with client.Encoding, which
                // CreateWebClient sets to UTF-8.
                strData = client.UploadString(uri, strBody);
                respStatus.Duration = start.Elapsed;
                if (!string.IsNullOrEmpty(strData)) {
                    respStatus.Size = strData.Length;
                    if (typeof(T) == typeof(Empty_Body)) {
                        Log.Util.DebugFormat("Empty_Body: ignoring {0} byte response body ({1})", strData.Length, uri);
                    }
                    else {
                        Log.Util.DebugFormat("Deserializing... ({0})", uri);
                        dataobj = JsonConvert.DeserializeObject<T>(strData);
                        if (dataobj == null) {
                            respStatus.Error = "nothing received";
                        }
                        Log.Util.DebugFormat("...done. ({0})", uri);
                    }
                }
                else {
                    Log.Util.DebugFormat("Empty response! ({0})", uri);
                }
            }
            catch (Exception ex) {
                var wex = ex as WebException; //Net.WebException: The remote server returned an error: (500) Internal Server Error.
                if (wex != null && wex.Response != null) {
                    respStatus = CreateErrorMessage(wex, respStatus.RunAs);
                }
                else {
                    string txt = string.Format("Error in PostRESTType({0}{1})", respStatus.Uri, respStatus.RunAs);
                    respStatus.Error = ILog.GetInnerExceptionsString(ex, txt);
                    CheckJSONResponse(txt, strData);
                }
                respStatus.Duration = start.Elapsed;
                Log.Util.Error(ex, respStatus.Error);
            }
            if (respStatus.IsError) { _DO_CMDLOG_RSPERR(respStatus.Uri, respStatus.StatusCode, respStatus.Error, respStatus.Size, respStatus.Duration); }
            else { _DO_CMDLOG_RSP(respStatus.Uri, respStatus.StatusCode, respStatus.Size, typeof(T).Name, respStatus.Duration); }
            return new RestResult<T>(dataobj, strData, respStatus);
        }

        /// <summary>
        /// Async POST; the body is serialized inside PostAsJsonAsync, so its length is unknown here
        /// and -1 is logged as size.
        /// </summary>
        public static async Task<RestResult<T>> PostRESTTypeAsync<T,B>(this HttpClient client, string uri, B body, CancellationToken cancelToken = default(CancellationToken)) where T : class {
            T data = default(T);
            var start = new ASRuntime();
            var respStatus = new SimpleHttpStatus(client.BaseAddress.AbsoluteUri + uri);
            string strData = null;
            try {
                WaitForAvailableThreads(cancelToken);

                _DO_CMDLOG_REQ("POST", respStatus.Uri, -1, "");
                HttpResponseMessage response = await client.PostAsJsonAsync(uri, body, cancelToken);
                if (response.IsSuccessStatusCode) {
                    strData = await response.Content.ReadAsStringAsync();
                }
                else {
                    respStatus = await CreateErrorMessageAsync(response);
                }
                respStatus.Duration = start.Elapsed;
                // After a non-success response strData is null, so this logs "Empty response!"
                // while IsError is already set by CreateErrorMessageAsync.
                if (string.IsNullOrEmpty(strData)) {
                    Log.Util.DebugFormat("Empty response! ({0})", uri);
                }
                else {
                    respStatus.Size = strData.Length;
                    if (typeof(T) == typeof(Empty_Body)) {
                        Log.Util.DebugFormat("Empty_Body: ignoring {0} byte response body ({1})", strData.Length, uri);
                    }
                    else {
                        Log.Util.DebugFormat("Deserializing... ({0})", uri);
                        data = JsonConvert.DeserializeObject<T>(strData);
                        if (data == null) {
                            respStatus.Error = "nothing received";
                        }
                        Log.Util.DebugFormat("...done. ({0})", uri);
                    }
                }
            }
            catch (Exception ex) {
                string txt = string.Format("Error in PostRESTTypeAsync({0})", respStatus.Uri);
                respStatus.Error = ILog.GetInnerExceptionsString(ex, txt);
                respStatus.Duration = start.Elapsed;
                CheckJSONResponse(txt, strData);
                Log.Util.ErrorFormat(ex, "PostRESTTypeAsync({0}) exception", respStatus.Uri);
            }
            if (respStatus.IsError) { _DO_CMDLOG_RSPERR(respStatus.Uri, respStatus.StatusCode, respStatus.Error, respStatus.Size, respStatus.Duration); }
            else { _DO_CMDLOG_RSP(respStatus.Uri, respStatus.StatusCode, respStatus.Size, typeof(T).Name, respStatus.Duration); }
            return new RestResult<T>(data, strData, respStatus);
        }
        /// <summary>
        /// Builds and disposes its own handler and client per call, like the GET overloads taking a
        /// baseuri.
        /// </summary>
        public static async Task<RestResult<T>> PostRESTTypeAsync<T, B>(string baseuri, string uri, B body, CancellationToken cancelToken = default(CancellationToken)) where T : class {
            using (var clientHandler = CreateClientHandler()) using (var client = CreateClient(clientHandler, baseuri)) {
                return await PostRESTTypeAsync<T, B>(client, uri, body, cancelToken);
            }
        }

        /// <summary>
        /// Returns true and logs an error plus the full raw body when the content starts with
        /// "&lt;", as an HTML or XML page would; otherwise false. Leading whitespace is not
        /// trimmed, so " &lt;html&gt;" returns false, and the callers ignore the return value.
        /// </summary>
        public static bool CheckJSONResponse(string msg, string respContent) {
            if (!string.IsNullOrEmpty(respContent) && respContent.StartsWith("<")) {
                Log.Util.Error(msg + ": Unexpected non-JSON response!");
                Log.Util.Info("Raw response data: " + respContent);
                return true;
            }
            return false;
        }

    #endregion

	}
}
