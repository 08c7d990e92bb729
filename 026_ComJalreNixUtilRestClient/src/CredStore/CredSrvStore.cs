using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.RestClient.CredStore
{
    /// <summary>
    /// Password server parameters supplied to password store initialization.
    /// </summary>
    public class CredSvrParams
    {
        /// <summary>
        /// The URI of the of the target REST service instance, as in "http(s)://server:port/webinstance/api/
        /// </summary>
        public string BaseUri { get; set; }

        /// <summary>
        /// Name of the web server instance in addess. Typically empty, in which case the default name of the REST API 
        /// container (typically 'api') will be used. In a distributed environment, the gateway server may use
        /// differnent instance names to separate distinct REST API services.
        /// </summary>
        public string WebInstance { get; set; }

        /// <summary>
        /// Operation timeout in seconds. 0 = Use default operation timeout.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// If true, use implictit login (like basic auth), i.e. send credentials with each API operation.
        /// </summary>
        public bool ImplicitMode { get; set; }


        /// <summary>
        /// If true, always use certificate based auth if available with the target API.
        /// </summary>
        public bool UseClientCert { get; set; }

        /// <summary>
        /// <paramref name="baseuri"/>: "http(s)://server:port/webinstance/api/", without
        /// that part regarding the target REST API endpoint, e.g. containing path to REST API version e.g. '/v1/'.
        /// </summary>
        /// <param name="webinstance">Name of the REST API container</param>
        /// <param name="timeout">Connection and operation timeout, in seconds.</param>
        public CredSvrParams(string baseuri, string webinstance = "", bool useClientCert = false, int timeout = 0)
        {
            BaseUri = baseuri;
            WebInstance = webinstance;
            UseClientCert = useClientCert;
            Timeout = timeout;
            ImplicitMode = false;
        }
    }

    /// <summary>
    /// Base class for password server implementation using HTTP(s)
    /// This class is meant to be used indirectly through one of the high-level Credential Store interfaces.
    /// </summary>
    public abstract class CredSrvStore: IPwdServerImpl, ICredSrvStore
    {
        /// <summary>
        /// Initialize access parameters
        /// </summary>
        /// <param name="options"></param>
        protected void _InitHttp(CredSvrParams options)
        {
            BaseUri = options.BaseUri;
            UseClientCert = options.UseClientCert;
            IsImplicit = options.ImplicitMode;
            if (IsImplicit)
                Log.Util.InfoFormat("[{0}] Implicit mode.", DisplayName);
            if (options.Timeout > 0)
                Timeout = options.Timeout * 1000;
        }
        private int Timeout = -1;


        /// <summary>
        /// Implicit API mode. If true, do not use explicit login. Instead, send credentials
        /// based on the method used (AuthHeader vs contentBody).
        /// </summary>
        public bool IsImplicit { get; private set; }

        private bool _IsImplicitConnected()
        {
            return _ImplicitToken != null;
        }

        /// <summary>
        /// If true, always use certificate based auth if available with the target API.
        /// </summary>
        public bool UseClientCert { get; protected set; }

        /// <summary>
        /// Set password server access data, meant to be called only once.
        /// Unit tests can create additional instances.
        /// </summary>
        /// <param name="connect">adapter specific access parameters</param>
        /// <param name="error">Error message, if error returned.</param>
        /// <returns>OAuth2 style access ("bearer") token</returns>
        public CItem Connect(CItem connect, out string error, CancellationToken cancelToken = default(CancellationToken))
        {
            CItem access;
            try
            {
                // The synchronous path also runs through the async implementation, but with sync
                // true it makes no awaited call, so blocking on GetResult does not wait on another
                // thread.
                access = _ConnectImplAsync(connect, true, false, cancelToken).GetAwaiter().GetResult();
                error = "";
            }
            catch (Exception e)
            {
                // Failures never propagate from here; callers get null and must check the error
                // text.
                error = ILog.GetInnerExceptionsString(e);
                access = null;
            }
            return access;
        }

        /// <summary>
        /// Only exceptions thrown before the first await land in this catch; later connect failures
        /// surface through the returned task and leave error empty.
        /// </summary>
        public Task<CItem> ConnectAsync(CItem connect, out string error, CancellationToken cancelToken = default(CancellationToken))
        {
            Task<CItem> task;
            try
            {
                task = _ConnectImplAsync(connect, false, false, cancelToken);
                error = "";
            }
            catch (Exception e)
            {
                error = ILog.GetInnerExceptionsString(e);
                task = null;
            }
            return task;
        }

        private async Task<CItem> _ConnectImplAsync(CItem connect, bool sync, bool test, CancellationToken cancelToken)
        {
            // In implicit mode there is no logon round trip; the connect parameters themselves
            // become the access item and the real logon happens on the first item fetch.
            if (IsImplicit)
            {
                var res = new CItemImpl(connect);
                // force access client creation
                res.ValidUntil = new DateTime(2099, 9, 9); // never...
                return res;
            }

            CItem access = null;
            if (sync)
            {
                var lClient = _CreateConnectClient();
                access = ConnectPwdServer(lClient, connect);
            }
            else
            {
                var lClient = _CreateConnectClient(_CreateHttpDefaultHandler());
                access = await ConnectPwdServerAsync(lClient, connect, cancelToken);
            }
            // Checked after the connect call so a cancelled request never installs a new access
            // client.
            cancelToken.ThrowIfCancellationRequested();

            // test true returns the access item without replacing the current access client.
            if (!test)
                _SwitchAccess(access, sync);

            return access;
        }

        public void UseConnected(CItem access, bool sync = true)
        {
            if (!IsImplicit)
                _SwitchAccess(access, sync);
        }

        private void _SwitchAccess(CItem token, bool sync)
        {
            // A store holds either a WebClient or an HttpClient, never both in use; switching mode
            // on a live store trips this assert.
            if (_HasClient())
                Log.DALVIREN.DbgAssert(_IsA() == !sync, "Internal Error: Sync mode change detected!");

            if (IsImplicit)
            {
                // The implicit token is swapped before the client so that item fetches following
                // the new client already see the new credentials.
                Interlocked.Exchange(ref _ImplicitToken, token);
            }

            IDisposable oldclient = null;
            if (sync)
            {
                var lClient = _CreateAccessClient(token);
                oldclient = Interlocked.Exchange(ref AccessClient, lClient);
            }
            else
            {
                var lClient = _CreateAccessClient(_CreateHttpDefaultHandler(), token);
                oldclient = Interlocked.Exchange(ref AccessClientA, lClient);
            }
            // The replaced client is disposed without a server-side disconnect, so its session is
            // simply abandoned.
            if (oldclient != null)
            {
                Log.Util.WarnFormat("[{0}] Disposing {1} connection without disconnecting!", DisplayName, sync ? "WebClient" : "HttpClient");
                _DisposeClient(oldclient);
            }
        }

        /// <summary>
        /// Disconnect from the password server.
        /// </summary>
        /// <param name="access"></param>
        public void Disconnect(CItem access, CancellationToken cancelToken = default(CancellationToken))
        {
            // In implicit mode the stored token replaces the access argument, and a second call
            // returns early once the token is null.
            if (IsImplicit)
            {
                if (!_IsImplicitConnected())
                    return;
                access = Interlocked.Exchange(ref _ImplicitToken, null);
            }
            else
                Log.Util.DbgAssert(IsConnected(), "FATAL: Password Server Store not connected.");

            IDisposable old;
            // _IsA is evaluated before the exchange; once AccessClientA is nulled the store would
            // report sync mode.
            if (_IsA())
                old = Interlocked.Exchange(ref AccessClientA, null);
            else
                old = Interlocked.Exchange(ref AccessClient, null);

            _DisconnectImpl(old, access, cancelToken);
        }

        private void _DisconnectImpl(IDisposable client, CItem access, CancellationToken cancelToken)
        {
            if (client == null)
                return;
            try
            {
                Log.Util.WarnFormat("[{0}] Disconnecting {1} connection asynchronously...", DisplayName, client.GetType().Name);
                // Disconnect is fire-and-forget: errors inside the task are not observed here, and
                // the catch only covers failure to start it.
                Task.Run(() =>
                {
                    if (client is WebClient)
                        DisconnectPwdServer(client as WebClient, access);
                    else if (client is HttpClient)
                        DisconnectPwdServer(client as HttpClient, access, cancelToken);
                    else
                        Log.Util.DbgAssert(false, "Unexpected type: " + client.GetType().Name);

                }, cancelToken);
            }
            catch (Exception e)
            {
                Log.Util.DbgAssertFormat("[{0}] Error disconnecting {1} asynchronously: {2}", DisplayName, client.GetType().Name, ILog.GetInnerExceptionsString(e));
            }
        }

        /// <summary>
        /// Get a nice humanized display string to identify connected resource in the UI.
        /// Uses a temporary connection of its own.
        /// </summary>
        /// <returns></returns>
        public string GetStartupInfo(CItem connect, CancellationToken cancelToken)
        {
            string res = null;
            var lClient = _CreateConnectClient();
            // A throwaway connection separate from AccessClient, so the store's current state is
            // untouched; the connect client itself is not disposed here.
            var lAccess = ConnectPwdServer(lClient, connect);
            cancelToken.ThrowIfCancellationRequested();

            var aClient = _CreateAccessClient(lAccess);
            res = GetPwdServerInfo(aClient, lAccess);

            // Disconnect runs in the background, so the result returns before the temporary client
            // is released.
            _DisconnectImpl(aClient, lAccess, cancelToken);
            return res;
        }

        /// <summary>
        /// Get a nice humanized display string to identify connected resource in the UI.
        /// Uses a temporary connection of its own.
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetStartupInfoAsync(CItem connect, CancellationToken cancelToken)
        {
            string res = null;
            var lClient = _CreateConnectClient(_CreateHttpDefaultHandler());
            var lAccess = await ConnectPwdServerAsync(lClient, connect, cancelToken);

            var aClient = _CreateAccessClient(_CreateHttpDefaultHandler(), lAccess);
            res = await GetPwdServerInfoAsync(aClient, lAccess, cancelToken);

            _DisconnectImpl(aClient, lAccess, cancelToken);
            return res;
        }

        /// <summary>
        /// Fetch a password from the server.
        /// Assumes a connection has been established with matching sync and async mode.
        /// </summary>
        /// <param name="id">Password id</param>
        /// <returns>The password item, NULL on error.</returns>
        public CItem GetItem(string id, CItem access, string usage = "")
        {
            string dummy = "";
            return GetItem(id, out dummy, access, usage);
        }

        /// <summary>
        /// Fetch a password from the server.
        /// Assumes a connection has been established with matching sync and async mode.
        /// </summary>
        /// <param name="id">password id</param>
        /// <param name="error">Return of error message</param>
        /// <returns>The password item, NULL on error.</returns>
        public CItem GetItem(string id, out string error, CItem access, string usage = "")
        {
            // The store must have been connected in sync mode; an async-mode store would pass
            // AccessClient as null to the implementation.
            if (!IsImplicit)
                Log.Util.DbgAssert(IsConnected() && !_IsA(), "FATAL: Password Server Store not synchronously connected.");
            try
            {
                error = "";
                return _GetItemImplAsync(id, access, usage, true).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                error = ILog.GetInnerExceptionsString(e);
                return null;
            }
        }

        /// <summary>
        /// Fetch a password from the server via asynchronous API.
        /// Assumes a connection has been established with matching sync and async mode.
        /// </summary>
        /// <param name="id">Password id</param>
        /// <returns>The password item task, NULL on error.</returns>
        public Task<CItem> GetItemAsync(string id, out string error, CItem access, string usage = "", CancellationToken cancelToken = default(CancellationToken))
        {
            if (!IsImplicit)
                Log.Util.DbgAssert(IsConnected() && _IsA(), "FATAL: Password Server Store not asynchronously connected.");
            try
            {
                error = "";
                // As with ConnectAsync, faults after the first await arrive in the task, not in
                // error.
                return _GetItemImplAsync(id, access, usage, false, cancelToken); 
            }
            catch (Exception e)
            {
                error = ILog.GetInnerExceptionsString(e);
                return null;
            }
        }

        private async Task<CItem> _GetItemImplAsync(string id, CItem access, string usage, bool sync, CancellationToken cancelToken = default(CancellationToken))
        {
            if (sync)
            {
                if(IsImplicit)
                    return _GetItemImplicit(AccessClient, access, id, usage);
                return GetPwdServerData(AccessClient, access, id, usage);
            }
            else
            {
                if (IsImplicit)
                    return await _GetItemImplicitAsync(AccessClientA, access, id, usage, cancelToken);
                return await GetPwdServerDataAsync(AccessClientA, access, id, usage, cancelToken);
            }
        }

        private CItem _GetItemImplicit(WebClient client, CItem connect, string id, string usage)
        {
            // A failed fetch with the cached token is logged and treated as expired, falling
            // through to a full reconnect and one retry; a second failure throws to the caller.
            if (_IsImplicitConnected())
            {
                try
                {
                    return GetPwdServerData(client, _ImplicitToken, id, usage);
                }
                catch (Exception e)
                {
                    string msg = ILog.GetInnerExceptionsString(e, "GetPwdServerData exception - will re-connect");
                    Log.Util.WarnFormat(e, msg);
                }
            }

            var lClient = _CreateConnectClient();
            var access = ConnectPwdServer(lClient, connect);
            // Reconnecting replaces AccessClient and the implicit token, so the retry uses
            // AccessClient and _ImplicitToken rather than the client and token passed in.
            _SwitchAccess(access, true);

            return GetPwdServerData(AccessClient, _ImplicitToken, id, usage);
        }

        private async Task<CItem> _GetItemImplicitAsync(HttpClient client, CItem connect, string id, string usage, CancellationToken cancelToken) 
        {
            if (_IsImplicitConnected())
            {
                try
                {
                    return await GetPwdServerDataAsync(client, _ImplicitToken, id, usage, cancelToken);
                }
                catch (Exception e)
                {
                    string msg = ILog.GetInnerExceptionsString(e, "GetPwdServerDataAsync exception - will re-connect");
                    Log.Util.WarnFormat(e, msg);
                }
            }

            var lClient = _CreateConnectClient(_CreateHttpDefaultHandler());
            var access = await ConnectPwdServerAsync(lClient, connect, cancelToken);
            // Same reconnect-and-retry as the sync path, switching to a fresh HttpClient in async
            // mode.
            _SwitchAccess(access, false);

            return await GetPwdServerDataAsync(AccessClientA, _ImplicitToken, id, usage, cancelToken);
        }

        //
        // implement http transport
        //

        protected override void DisconnectPwdServer(WebClient client, CItem access)
        {
            // Transport-level disconnect only disposes the client; derived classes can override to
            // call a server logout first.
            if (client != null)
                _DisposeClient(client);
        }

        protected override void DisconnectPwdServer(HttpClient client, CItem access, CancellationToken cancelToken)
        {
            if (client != null)
                _DisposeClient(client);
        }

        //
        // helper
        //
        private HttpClientHandler _CreateHttpDefaultHandler()
        {
            var handler = SimpleRestClient.CreateClientHandler();
            // Disables the process's Windows credentials so only explicit tokens or certificates
            // authenticate.
            handler.UseDefaultCredentials = false;
            return handler;
        }

        protected virtual WebClient _CreateConnectClient()
        {
            var client = SimpleRestClient.CreateWebClient(BaseUri, UseClientCert);
            return client;
        }

        protected virtual HttpClient _CreateConnectClient(HttpClientHandler handler)
        {
            var client = SimpleRestClient.CreateClient(handler, BaseUri);
            // Timeout is stored in milliseconds; a configured 30 seconds becomes 30000 here, and
            // -1 leaves the HttpClient default.
            if (Timeout > 0)
                client.Timeout = TimeSpan.FromMilliseconds(Timeout);
            return client;
        }

        protected virtual WebClient _CreateAccessClient(CItem access)
        {
            var client = SimpleRestClient.CreateWebClient(BaseUri, UseClientCert);
            return client;
        }

        protected virtual HttpClient _CreateAccessClient(HttpClientHandler handler, CItem access)
        {
            var client = SimpleRestClient.CreateClient(handler, BaseUri);
            if (Timeout > 0)
                client.Timeout = TimeSpan.FromMilliseconds(Timeout);
            return client;
        }

        protected void _DisposeClient<T>(T client) where T: IDisposable
        {
            if (client != null)
            {
                // Pending HttpClient requests are cancelled before disposal so awaiting callers
                // fail promptly instead of hanging.
                HttpClient hc = client as HttpClient;
                if (hc != null)
                    hc.CancelPendingRequests();
                client.Dispose();
            }
        }

        /// <summary>
        /// Low level logic. Check if connected
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            if (IsImplicit)
                return _IsImplicitConnected();
            return _HasClient();
        }

        private bool _HasClient()
        {
            return AccessClient != null || AccessClientA != null;
        }
        private bool _IsA()
        {
            return AccessClientA != null;
        }

        /// <summary>
        /// Shut down everything
        /// </summary>
        public virtual void Close()
        {
            // Close drops the token and client without any server logout, unlike Disconnect.
            Interlocked.Exchange(ref _ImplicitToken, null); // no disconnect
            IDisposable old;
            if (_IsA())
                old = Interlocked.Exchange(ref AccessClientA, null);
            else
                old = Interlocked.Exchange(ref AccessClient, null);
            if (old != null)
            {
                Log.Util.WarnFormat("[{0}] Shutdown: Disposing HttpClient connection without disconnecting!", DisplayName);
                _DisposeClient(old);
            }
        }

        protected static void _ThrowError<T>(string uri, SimpleRestClient.RestResult<T> resp)
        {
            // Uses the server's error message when one is present; otherwise reports the URI with
            // no data received.
            throw new Exception(resp != null && resp.IsError ? resp.errormsg : uri + ": No data received");
        }

        //
        // URI etc helpers
        //

        public string BaseUri { get; private set; }
        private CItem _ImplicitToken;
        private WebClient AccessClient;
        private HttpClient AccessClientA;

        /// <summary>
        /// Example: " /vault/ " becomes "vault/"; null or blank falls back to the default, and an
        /// empty default yields "" with no slash.
        /// </summary>
        protected static string _NormalizeURISegment(string webinstance, string webinstdefault)
        {
            string wi = string.IsNullOrEmpty(webinstance) ? "" : webinstance.Trim();
            if (string.IsNullOrEmpty(wi))
                wi = webinstdefault;
            else
                wi = wi.Trim(new[] { '/', '\\' });
            return string.IsNullOrEmpty(wi) ? "" : wi + "/";
        }
        //
        // PwdServerStore PwdServer methods delegate to implementation
        //

        protected static void _SetAuthToken(WebClient client, CItem access)
        {
            // An empty or missing token removes any Authorization header left from an earlier
            // access, instead of sending an empty one.
            if (access == null || access.Password == null || access.Password.Length == 0)
                RestClientAdds.RemoveAuthHeader(client);
            else
                RestClientAdds.SetAuthHeader(client, access.Password);
        }
        protected CItem _OAuth2Logon(WebClient client, string authuri, CItem access)
        {
            if (access == null)
                throw new ArgumentNullException("access", "Access credentials required.");
            var resp = RestClientAdds.OAuth2Logon(client, authuri, access);
            // Any failed, null, or empty logon response throws, so a returned item always holds a
            // token and the base URI as its target.
            if (resp == null || resp.IsError || resp.result == null)
                _ThrowError(authuri, resp);
            return new CItemSimple(resp.result) { TargetName = BaseUri };
        }

        protected static void _SetAuthToken(HttpClient client, CItem access)
        {
            if (access == null || access.Password == null || access.Password.Length == 0)
                RestClientAdds.RemoveAuthHeader(client);
            else
                RestClientAdds.SetAuthHeader(client, access.Password);
        }
        protected async Task<CItem> _OAuth2LogonAsync(HttpClient client, string authuri, CItem access, CancellationToken cancelToken = default(CancellationToken))
        {
            if (access == null)
                throw new ArgumentNullException("access", "Access credentials required.");
            var resp = await RestClientAdds.OAuth2LogonAsync(client, authuri, access, cancelToken);
            if (resp == null || resp.IsError || resp.result == null)
                _ThrowError(authuri, resp);
            return new CItemSimple(resp.result) { TargetName = BaseUri };
        }
    }
}
