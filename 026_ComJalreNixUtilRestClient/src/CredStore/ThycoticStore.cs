/*
 * Reads secrets from a secret server's REST API using OAuth2 tokens. The abstract base probes the
 * server with a two-item secrets listing and fetches one secret by id, in matching WebClient and
 * HttpClient versions. It folds the secret's field list into a CItemSimple holding a user name
 * built by GetWinUPN and a SecureString password. The derived store builds the token, data and
 * token-expiration URIs from the instance root and logs on through _OAuth2Logon. It hands the
 * access item to _SetAuthToken for each client it creates, and on disconnect posts to the
 * expiration endpoint before running the base disconnect. Client creation rejects a null access
 * item, so a successful connect has to come first.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

#pragma warning disable IDE1006 // Naming styles

namespace Com.JalreNix.Util.RestClient.CredStore
{
    /// <summary>
    /// Thycotic - https://thycotic.com/
    ///
    /// v9 API specification:
    /// https://app.swaggerhub.com/apis-docs/thycotic/secret_server_rest_api/9.0.000#/
    /// </summary>
    public abstract class ThycoticStoreBase : CredSrvStore
    {
        /// <summary>
        /// The derived constructor sets this to a path ending in a slash; relative paths such as
        /// secrets/ are appended to it directly.
        /// </summary>
        protected string _DataUri = "";

        /// <summary>
        /// Requests at most two secrets, only to confirm access. On success it reports the
        /// listing's total, otherwise the severity text. Example: success with a total of 57 gives
        /// '&lt;DisplayName&gt; - 57 secrets (&lt;BaseUri&gt;)'.
        /// </summary>
        protected override string GetPwdServerInfo(WebClient client, CItem access)
        {
            var uri1 = _DataUri + "secrets?take=2";
            var rsp1 = SimpleRestClient.GetRESTType<TY_AboutServer>(client, uri1);
            if (rsp1 == null || rsp1.IsError || rsp1.result == null)
            {
                _ThrowError(uri1, rsp1);
            }
            if (rsp1.result.success)
            {
                return string.Format("{0} - {1} secrets ({2})", DisplayName,
                    rsp1.result.total, BaseUri);
            }
            return string.Format("{0} - {1} ({2})", DisplayName,
                rsp1.result.severity, BaseUri);
        }

        /// <summary>
        /// Async form of GetPwdServerInfo, with the same URI, checks and result texts.
        /// </summary>
        protected override async Task<string> GetPwdServerInfoAsync(System.Net.Http.HttpClient client, CItem access, CancellationToken cancelToken)
        {
            var uri1 = _DataUri + "secrets?take=2";
            var rsp1 = await SimpleRestClient.GetRESTTypeAsync<TY_AboutServer>(client, uri1, cancelToken);
            if (rsp1 == null || rsp1.IsError || rsp1.result == null)
            {
                _ThrowError(uri1, rsp1);
            }
            if (rsp1.result.success)
            {
                return string.Format("{0} - {1} secrets ({2})", DisplayName,
                    rsp1.result.total, BaseUri);
            }
            return string.Format("{0} - {1} ({2})", DisplayName,
                rsp1.result.severity, BaseUri);
        }

        /// <summary>
        /// Folds a secret's item list into an id, a user and a password. Each item is classified in
        /// order: the isPassword flag takes priority over its field name, then the names username,
        /// password and domain are matched case-insensitively, and any other field is skipped. When
        /// several items fill the same slot, the last one in the list wins, and slots with no match
        /// stay empty strings.
        /// </summary>
        private static CItemSimple _Extract(TY_Secret rsp)
        {
            var pwdid = rsp.id.ToString();
            var pwduser = "";
            var pwddomain = "";
            var secpwd = "";
            foreach (var item in rsp.items)
            {
                if (item.isPassword)
                {
                    secpwd = item.itemValue;
                }
                else if (item.fieldName.Equals("username", StringComparison.OrdinalIgnoreCase))
                {
                    pwduser = item.itemValue;
                }
                else if (item.fieldName.Equals("password", StringComparison.OrdinalIgnoreCase))
                {
                    secpwd = item.itemValue;
                }
                else if (item.fieldName.Equals("domain", StringComparison.OrdinalIgnoreCase))
                {
                    pwddomain = item.itemValue;
                }
                else
                {
                    var xval = item.itemValue;
                }
            }
            // The domain is applied even when empty; a secret with user 'svc' and no domain field
            // gives GetWinUPN('svc', '').
            var xpwduser = StrHelper.GetWinUPN(pwduser, pwddomain);
            var xsecpwd = DPUtils.StringToSecureString(secpwd);
            return new CItemSimple(pwdid, xpwduser, xsecpwd);
        }

        /// <summary>
        /// Fetches one secret at secrets/ followed by the id exactly as given, then folds it with
        /// _Extract.
        /// </summary>
        protected override CItem GetPwdServerData(WebClient client, CItem access, string id, string usage)
        {
            var uri1 = _DataUri + "secrets/" + id;
            var rsp1 = SimpleRestClient.GetRESTType<TY_Secret>(client, uri1);
            if (rsp1 == null || rsp1.IsError || rsp1.result == null)
            {
                _ThrowError(uri1, rsp1);
            }
            var xval = rsp1.result.name;
            return _Extract(rsp1.result);
        }

        /// <summary>
        /// Async form of GetPwdServerData, with the same URI and checks.
        /// </summary>
        protected override async Task<CItem> GetPwdServerDataAsync(System.Net.Http.HttpClient client, CItem access, string id, string usage, CancellationToken cancelToken)
        {
            var uri1 = _DataUri + "secrets/" + id;
            var rsp1 = await SimpleRestClient.GetRESTTypeAsync<TY_Secret>(client, uri1, cancelToken);
            if (rsp1 == null || rsp1.IsError || rsp1.result == null)
            {
                _ThrowError(uri1, rsp1);
            }
            var xval = rsp1.result.name;
            return _Extract(rsp1.result);
        }

        /// <summary>
        /// Json definition
        /// </summary>
        private class TY_AboutServer
        {
            public int skip { get; set; }

            public int take { get; set; }

            public int total { get; set; }

            public int pageCount { get; set; }

            public int currentPage { get; set; }

            public int batchCount { get; set; }

            public int prevSkip { get; set; }

            public int nextSkip { get; set; }

            public bool hasPrev { get; set; }

            public bool hasNext { get; set; }

            public TY_SecretSummary[] records { get; set; }

            /// <summary>
            /// success, total and severity are the members read by GetPwdServerInfo; the paging
            /// fields and records mirror the rest of the listing's JSON.
            /// </summary>
            public bool success { get; set; }

            public string severity { get; set; }
        }

        /// <summary>
        /// Shape of one entry in the listing's records array.
        /// </summary>
        private class TY_SecretSummary
        {
            public int id { get; set; }

            public string name { get; set; }

            public int secretTemplateId { get; set; }

            public string secretTemplateName { get; set; }

            public int folderId { get; set; }

            public int siteId { get; set; }

            public bool active { get; set; }

            public bool checkedOut { get; set; }

            public bool isRestricted { get; set; }

            public bool isOutOfSync { get; set; }

            public string outOfSyncReason { get; set; }

            public string lastHeartBeatStatus { get; set; }

            public string lastPasswordChangeAttempt { get; set; }

            public string[] responseCodes { get; set; }
        }

        /// <summary>
        /// One field of a secret; _Extract reads isPassword, fieldName and itemValue.
        /// </summary>
        private class TY_RestSecretItem
        {
            public int itemId { get; set; }

            public string itemValue { get; set; }

            public int fieldId { get; set; }

            public string fieldName { get; set; }

            public string slug { get; set; }

            public string fieldDescription { get; set; }

            public bool isFile { get; set; }

            public bool isNotes { get; set; }

            public bool isPassword { get; set; }
        }

        /// <summary>
        /// Full secret returned by secrets/{id}; id becomes the item key and items holds the
        /// fields.
        /// </summary>
        private class TY_Secret
        {
            public int id { get; set; }

            public string name { get; set; }

            public bool active { get; set; }

            public TY_RestSecretItem[] items { get; set; }

            public string[] responseCodes { get; set; }
        }
    }

    public class ThycoticStore : ThycoticStoreBase
    {
        /// <summary>
        /// Token endpoint used by both logon methods.
        /// </summary>
        private string _AuthUri = "";
        /// <summary>
        /// Token-expiration endpoint that the disconnect methods post to.
        /// </summary>
        private string _DiscUri = "";

        /// <summary>
        /// Normalizes the instance root with 'SecretServer' as the default segment and derives all
        /// three URIs from it. opt_disconnect is switched on here, so each new store expires its
        /// token on disconnect until the caller turns it off.
        /// </summary>
        public ThycoticStore(CredSvrParams options)
        {
            _InitHttp(options);
            var tswroot = _NormalizeURISegment(options.WebInstance, "SecretServer");
            _AuthUri = string.Format("{0}oauth2/token", tswroot);
            _DataUri = string.Format("{0}api/v1/", tswroot);
            _DiscUri = _DataUri + "oauth-expiration";
            opt_disconnect = true;
        }

        /// <summary>
        /// (Optional) Apply implicit disconnect to disable token on missing "Disconnect"
        /// command. default: true.
        /// </summary>
        public bool opt_disconnect { get; set; }

        public override string DisplayName
        {
            get { return "Thycotic Secret Server"; }
        }

        /// <summary>
        /// OAuth2 logon against _AuthUri; the returned item is the access item later passed to
        /// _CreateAccessClient.
        /// </summary>
        protected override CItem ConnectPwdServer(WebClient client, CItem connect)
        {
            return _OAuth2Logon(client, _AuthUri, connect);
        }

        protected override Task<CItem> ConnectPwdServerAsync(System.Net.Http.HttpClient client, CItem connect, CancellationToken cancelToken)
        {
            return _OAuth2LogonAsync(client, _AuthUri, connect, cancelToken);
        }

        /// <summary>
        /// A null access item throws before any client is built, because the token has to come from
        /// it. _SetAuthToken then receives the new client together with the access item.
        /// </summary>
        protected override WebClient _CreateAccessClient(CItem access)
        {
            if (access == null)
            {
                throw new ArgumentNullException("access", "Access token required!");
            }
            WebClient client = base._CreateAccessClient(access);
            _SetAuthToken(client, access);
            return client;
        }

        /// <summary>
        /// HttpClient form of the same null check and token step.
        /// </summary>
        protected override System.Net.Http.HttpClient _CreateAccessClient(System.Net.Http.HttpClientHandler handler, CItem access)
        {
            if (access == null)
            {
                throw new ArgumentNullException("access", "Access token required!");
            }
            var client = base._CreateAccessClient(handler, access);
            _SetAuthToken(client, access);
            return client;
        }

        /// <summary>
        /// When opt_disconnect is set, posts an empty body to the expiration endpoint. A server
        /// error is only stored at first, so the base disconnect still runs before the error is
        /// thrown. A null response counts as no error.
        /// </summary>
        protected override void DisconnectPwdServer(WebClient client, CItem access)
        {
            var disconnectError = "";
            if (opt_disconnect)
            {
                var empty = new SimpleRestClient.Empty_Body();
                var disc = SimpleRestClient.PostRESTType<string, SimpleRestClient.Empty_Body>(
                    client, _DiscUri, empty);
                disconnectError = (disc != null && disc.IsError) ? disc.errormsg : "";
            }
            base.DisconnectPwdServer(client, access);
            if (!string.IsNullOrEmpty(disconnectError))
            {
                throw new Exception(disconnectError);
            }
        }

        /// <summary>
        /// This is async void, so errors cannot reach the caller; they are caught and logged here
        /// instead. The caller cannot wait for completion.
        /// </summary>
        protected override async void DisconnectPwdServer(System.Net.Http.HttpClient client, CItem access, CancellationToken cancelToken)
        {
            try
            {
                var disconnectError = "";
                if (opt_disconnect)
                {
                    var empty = new SimpleRestClient.Empty_Body();
                    var disc = await SimpleRestClient.PostRESTTypeAsync<string, SimpleRestClient.Empty_Body>(
                                    client, _DiscUri, empty, cancelToken);
                    disconnectError = (disc != null && disc.IsError) ? disc.errormsg : "";
                }
                base.DisconnectPwdServer(client, access, cancelToken);
                if (!string.IsNullOrEmpty(disconnectError))
                {
                    // The server's error text is logged here, whereas the sync version throws it
                    // after the base disconnect.
                    Log.Util.Error(disconnectError);
                }
            }
            catch (Exception ex)
            {
                Log.Util.Error(ex, ex.Message);
            }
        }
    }
}
