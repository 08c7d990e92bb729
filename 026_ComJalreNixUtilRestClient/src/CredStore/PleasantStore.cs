/*
 * Reads one stored password. It logs on with OAuth2, attaches the returned token to every later
 * client, and asks the server's v4 REST API for the credential named by id. The password is either
 * read with a plain GET, or, when a comment is required, by POSTing the usage text as a comment
 * and reading the reply. opt_get_user adds a first request for the credential record, so the user
 * name and the server's comment requirement are known before the password call; otherwise the user
 * name stays empty.
 */
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Com.JalreNix.Util.RestClient.CredStore
{
    public class PleasantStore : CredSrvStore
    {
        public override string DisplayName
        {
            get { return "Pleasant Password Server"; }
        }

        /// <summary>
        /// Relative request paths, empty until the constructor calls _MyInit after _InitHttp.
        /// </summary>
        private string _AuthUri = "";

        private string _DataUri = "";

        public PleasantStore(CredSvrParams options)
        {
            _InitHttp(options);
            this._MyInit(options.WebInstance);
        }

        /// <summary>
        /// Forces the commented POST even when the credential record does not ask for a comment or
        /// was not fetched.
        /// </summary>
        public bool opt_force_comment { get; set; }

        /// <summary>
        /// Fetches the credential record first, which is needed for a non-empty user name and for
        /// honouring the server's comment prompt.
        /// </summary>
        public bool opt_get_user { get; set; }

        private void _MyInit(string webinstance)
        {
            _AuthUri = "/OAuth2/Token";
            _DataUri = "/api/v4/rest/";
        }

        /// <summary>
        /// The token item returned by the OAuth2 helper is the access item that _CreateAccessClient
        /// requires later.
        /// </summary>
        protected override CItem ConnectPwdServer(WebClient client, CItem connect)
        {
            return _OAuth2Logon(client, _AuthUri, connect);
        }

        protected override Task<CItem> ConnectPwdServerAsync(HttpClient client, CItem connect, CancellationToken cancelToken)
        {
            return _OAuth2LogonAsync(client, _AuthUri, connect, cancelToken);
        }

        /// <summary>
        /// A missing access item is rejected before any client is built, since every data call
        /// depends on its token.
        /// </summary>
        protected override WebClient _CreateAccessClient(CItem access)
        {
            if (access == null) { throw new ArgumentNullException("access", "Access token required!"); }
            WebClient client = base._CreateAccessClient(access);
            CredSrvStore._SetAuthToken(client, access);
            return client;
        }

        protected override HttpClient _CreateAccessClient(HttpClientHandler handler, CItem access)
        {
            if (access == null) { throw new ArgumentNullException("access", "Access token required!"); }
            HttpClient client = base._CreateAccessClient(handler, access);
            CredSrvStore._SetAuthToken(client, access);
            return client;
        }

        /// <summary>
        /// Formats the about reply as display name, server version, OS, .NET version and base
        /// address. A failed or empty reply goes to _ThrowError.
        /// </summary>
        protected override String GetPwdServerInfo(WebClient client, CItem access)
        {
            string uri = _DataUri + "about";
            var res = client.GetRESTType<PL_AboutServer>(uri);
            if (res == null || res.IsError || res.result == null) { CredSrvStore._ThrowError(uri,res); }
            return $"{DisplayName} v{res.result.ServerVersion} on {res.result.OsVersion} ({res.result.NetVersion}) ({BaseUri})";
        }

        protected override async Task<String> GetPwdServerInfoAsync(HttpClient client, CItem access, CancellationToken cancelToken)
        {
            string uri = _DataUri + "about";
            var res = await client.GetRESTTypeAsync<PL_AboutServer>(uri, cancelToken);
            if (res == null || res.IsError || res.result == null) { CredSrvStore._ThrowError(uri, res); }
            return $"{DisplayName} v{res.result.ServerVersion} on {res.result.OsVersion} ({res.result.NetVersion}) ({BaseUri})";
        }

        /// <summary>
        /// id is joined straight into the path, so it must already be URL-safe.
        /// </summary>
        protected override CItem GetPwdServerData(WebClient client, CItem access, string id, string usage)
        {
            string uri = _DataUri + "credential/" + id;
            string user = "";
            bool comment = false;
            // Without this block, comment stays false and user stays empty, so only
            // opt_force_comment can select the POST. A record without CommentPrompts also leaves
            // comment false.
            if(opt_get_user) {
                var cred = client.GetRESTType<PL_Credential>(uri);
                if (cred == null || cred.IsError || cred.result == null) { CredSrvStore._ThrowError(uri,cred); }
                user = cred.result.Username;
                comment = cred.result.CommentPrompts != null ? cred.result.CommentPrompts.AskForCommentOnViewPassword : comment;
            }
            string createrest = uri + "/password";
            CItem item_result = null;
            // Both branches call credential/{id}/password: the POST sends usage as the comment and
            // the GET sends nothing. Either way, an empty password counts as an error.
            if (comment || opt_force_comment)
            {
                var postval = new PL_PwdPost();
                postval.Comment = usage;
                var pw = client.PostRESTType<string, PL_PwdPost>(createrest, postval);
                if (pw == null || pw.IsError || pw.result == null || string.IsNullOrEmpty(pw.result)) { CredSrvStore._ThrowError(createrest,pw); }
                item_result = new CItemSimple(id, user, DPUtils.StringToSecureString(pw.result));
            }
            else
            {
                var pw = client.GetRESTType<string>( createrest);
                if (pw == null || pw.IsError || pw.result == null || string.IsNullOrEmpty(pw.result)) { CredSrvStore._ThrowError( createrest, pw); }
                item_result = new CItemSimple(id, user, DPUtils.StringToSecureString(pw.result));
            }
            return item_result;
        }

        /// <summary>
        /// Async twin of GetPwdServerData, with the same order of requests and the same checks,
        /// each awaited with cancelToken.
        /// </summary>
        protected override async Task<CItem> GetPwdServerDataAsync(HttpClient client, CItem access, string id, string usage, CancellationToken cancelToken)
        {
            string uri = _DataUri + "credential/" + id;
            string user = "";
            bool comment = false;
            if (opt_get_user)
            {
                var cred = await client.GetRESTTypeAsync<PL_Credential>(uri, cancelToken);
                if (cred == null || cred.IsError || cred.result == null) { CredSrvStore._ThrowError(uri,cred); }
                user = cred.result.Username;
                comment = cred.result.CommentPrompts != null ? cred.result.CommentPrompts.AskForCommentOnViewPassword : comment;
            }
            string createrest = uri + "/password";
            CItem item_result = null;
            if (comment || opt_force_comment)
            {
                var postval = new PL_PwdPost();
                postval.Comment = usage;
                var pw = await client.PostRESTTypeAsync<string, PL_PwdPost>(createrest, postval, cancelToken);
                if (pw == null || pw.IsError || pw.result == null || string.IsNullOrEmpty(pw.result)) { CredSrvStore._ThrowError(createrest, pw); }
                item_result = new CItemSimple(id, user, DPUtils.StringToSecureString(pw.result));
            }
            else
            {
                var pw = await client.GetRESTTypeAsync<string>(createrest, cancelToken);
                if (pw == null || pw.IsError || pw.result == null || string.IsNullOrEmpty(pw.result)) { CredSrvStore._ThrowError( createrest, pw); }
                item_result = new CItemSimple(id, user, DPUtils.StringToSecureString(pw.result));
            }
            return item_result;
        }

        /// <summary>
        /// About reply; the info text shows only ServerVersion, OsVersion and NetVersion.
        /// </summary>
        private class PL_AboutServer
        {
            public string ServerVersion { get; set; }
            public string NetVersion { get; set; }
            public string OsVersion { get; set; }
            public string PortSettings { get; set; }
            public string DnsInformation { get; set; }
            public string Ping { get; set; }
        }

        /// <summary>
        /// Credential record; only Username and CommentPrompts are read, since the password comes
        /// from the separate password call.
        /// </summary>
        private class PL_Credential
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Password { get; set; }
            public string Username { get; set; }
            public string GroupId { get; set; }
            public PL_SCommentPrompt CommentPrompts { get; set; }
        }

        private class PL_SCommentPrompt
        {
            public bool AskForCommentOnViewPassword { get; set; }
        }

        /// <summary>
        /// Body of the commented password request.
        /// </summary>
        private class PL_PwdPost
        {
            public string Comment { get; set; }
        }
    }
}
