/*
 * Base for CyberArk stores that log on with a user name and password and then send a session token
 * on each request. ConnectPwdServer posts the credentials to the logon URI and wraps the returned
 * token in an item named "Authorization" keyed by BaseUri. Both _CreateAccessClient overloads need
 * that item and attach it through CredSrvStore._SetAuthToken, so connecting must come before any
 * data client is built. Disconnect can post a logoff first when opt_disconnect is set.
 */
using Com.JalreNix.Util.DotNet;
using System;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.DotNet.Crypto;

namespace Com.JalreNix.Util.RestClient.CredStore
{
    internal abstract class CyberArkStoreBase : CredSrvStore
    {
        private string _AuthUri = "";

        private string _DiscUri = "";

        /// <summary>
        /// When false, disconnecting only runs the base cleanup and no logoff request is sent.
        /// </summary>
        public bool opt_disconnect { get; set; }

        protected override CItem ConnectPwdServer(WebClient client, CItem connect)
        {
            // Credentials are required here because the logon body is built from them; a null item
            // is logged and rejected.
            if (connect == null) {
                Log.Util.Error("access credentials missing");
                throw new ArgumentNullException("connect", "Access credentials required.");
            }
            var postval = new CY_AuthRequest();
            // Every backslash is removed instead of splitting the domain, so "CORP\bob" is sent as
            // "CORPbob".
            postval.username = connect.UserName.Replace("\\", "");
            postval.password = DPUtils.SecureStringToString(connect.Password);
            postval.useRadiusAuthentication = false;
            postval.connectionNumber = 1;
            var uri = _AuthUri + "/Logon";
            var res = client.PostRESTType<CY_AuthResponse, CY_AuthRequest>(uri, postval);
            // A reply without a token counts as a failed logon, just like an HTTP error or an
            // empty body.
            if (res == null || res.IsError || res.result == null || string.IsNullOrEmpty(res.result.CyberArkLogonResult)) { CredSrvStore._ThrowError(uri, res); }
            // The token is stored as the password of an item whose user name is "Authorization";
            // this is the item _CreateAccessClient expects.
            return new CItemSimple(this.BaseUri, "Authorization", DPUtils.StringToSecureString(res.result.CyberArkLogonResult));
        }

        protected override async Task<CItem> ConnectPwdServerAsync(HttpClient client, CItem connect, CancellationToken cancelToken)
        {
            if (connect == null) {
                Log.Util.Error("access credentials missing");
                throw new ArgumentNullException("connect", "Access credentials required.");
            }
            var postval = new CY_AuthRequest();
            postval.username = connect.UserName.Replace("\\", "");
            postval.password = DPUtils.SecureStringToString(connect.Password);
            postval.useRadiusAuthentication = false;
            postval.connectionNumber = 1;
            var uri = _AuthUri + "/Logon";
            var res = await client.PostRESTTypeAsync<CY_AuthResponse, CY_AuthRequest>(uri, postval, cancelToken);
            if (res == null || res.IsError || res.result == null || string.IsNullOrEmpty(res.result.CyberArkLogonResult)) { CredSrvStore._ThrowError(uri, res); }
            return new CItemSimple(this.BaseUri, "Authorization", DPUtils.StringToSecureString(res.result.CyberArkLogonResult));
        }

        protected override WebClient _CreateAccessClient(CItem access)
        {
            // A missing token item is rejected before the client is created, so no request goes
            // out unauthenticated.
            if (access == null) { throw new ArgumentNullException("access", "Access token required!"); }
            var client = base._CreateAccessClient(access);
            CredSrvStore._SetAuthToken(client, access);
            return client;
        }

        protected override HttpClient _CreateAccessClient(HttpClientHandler handler, CItem access)
        {
            if (access == null) { throw new ArgumentNullException("access", "Access token required!"); }
            var client = base._CreateAccessClient(handler,access);
            CredSrvStore._SetAuthToken(client, access);
            return client;
        }

        /// <summary>
        /// Only a response flagged as error sets err; a null response leaves it empty.
        /// </summary>
        protected override void DisconnectPwdServer(WebClient client, CItem access)
        {
            string err = "";
            if (opt_disconnect)
            {
                var postval = new SimpleRestClient.Empty_Body();
                var res = client.PostRESTType<String, SimpleRestClient.Empty_Body>(_DiscUri, postval);
                err = res != null && res.IsError ? res.errormsg : "";
            }
            // The base cleanup runs before the logoff error is raised, so the client is
            // disconnected even when the logoff reported a failure.
            base.DisconnectPwdServer(client, access);
            if (!string.IsNullOrEmpty(err))  { throw new Exception(err); }
        }

        /// <summary>
        /// Unlike the sync overload, a logoff error is only logged here, not thrown.
        /// </summary>
        protected override async void DisconnectPwdServer(HttpClient client, CItem access, CancellationToken cancelToken)
        {
            string err = "";
            if (opt_disconnect)
            {
                var postval = new SimpleRestClient.Empty_Body();
                var res = await client.PostRESTTypeAsync<String, SimpleRestClient.Empty_Body>(_DiscUri, postval,cancelToken);
                err = res != null && res.IsError ? res.errormsg : "";
            }
            base.DisconnectPwdServer(client, access, cancelToken);
            if (!string.IsNullOrEmpty(err)) { Log.Util.Error(err); }
        }

        /// <summary>
        /// JSON body of the logon request; property names are kept in this casing because they are
        /// serialized as written.
        /// </summary>
        private class CY_AuthRequest
        {
            public string username { get; set; }
            public string password { get; set; }
            public bool useRadiusAuthentication { get; set; }
            public int connectionNumber { get; set; }
        }

        private class CY_AuthResponse
        {
            public string CyberArkLogonResult { get; set; }
        }
    }
}
