/*
 * Fetches one account credential at a time from a CyberArk Central Credential Provider REST
 * endpoint, with sync (WebClient) and async (HttpClient) paths that mirror each other. No logon
 * step is made: the connect credentials are copied as the access item. That item either drives
 * Windows impersonation around the request or becomes an explicit NetworkCredential. Client
 * creation stores whether impersonation worked in _DoAsyncImpersonate, which
 * _CheckedImpersonator(HttpClient) reads later, so the client must be built before data is
 * requested. An id such as "Safe:dir/acct" is split into the Safe, Folder and Object query
 * parameters of a GET to {_DataUri}Accounts.
 */
namespace Com.JalreNix.Util.RestClient.CredStore
{
    using Com.JalreNix.Util.DotNet;
    using Com.JalreNix.Util.Windows;
    using Com.JalreNix.Util.DotNet.Crypto;
    using Com.JalreNix.Util.Logging;
    using Com.JalreNix.Util.Util;
    using Microsoft.Win32.SafeHandles;
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Security;
    using System.Threading;
    using System.Threading.Tasks;

    public class CyberArkAIMStore : CredSrvStore
    {
        /// <summary>
        /// Fixed label; _PwdServerInfo uses it as the start of its summary text.
        /// </summary>
        public override string DisplayName
        {
            get { return "CyberArk AIM (Central Credential Provider REST API)"; }
        }

        /// <summary>
        /// Base of every data request: the normalized web instance with the "AIMWebService"
        /// segment, followed directly by "api/"; "Accounts" is appended per request.
        /// </summary>
        private string _DataUri = "";

        public CyberArkAIMStore(CredSvrParams options)
        {
            // Set before _InitHttp so that the base initialisation already sees implicit mode.
            options.ImplicitMode = true;
            _InitHttp(options);
            opt_impersonate = false;
            opt_AppID =   "";
            opt_defaultsafe =  "";
            opt_defaultfolder =  "";
            // The option defaults are set first because _defaultpath and _ToAIMQuery call Trim on
            // them and need non-null strings.
            var aimUri = CredSrvStore._NormalizeURISegment(options.WebInstance, "AIMWebService");
            _DataUri = string.Format("{0}api/", aimUri);
        }

        public bool opt_impersonate { get; set; }

        public string opt_AppID { get; set; }

        public string opt_defaultsafe { get; set; }

        public string opt_defaultfolder { get; set; }

        /// <summary>
        /// Built only from local settings, with no server call, so the info methods never touch the
        /// network.
        /// </summary>
        private string _PwdServerInfo
        {
            get {
                return $"{DisplayName}: {BaseUri} {opt_AppID} {_defaultpath}";
            }
        }

        private string _GetPwdServerInfo(WebClient client, CItem access)
        {
            return _PwdServerInfo;
        }

        private Task<string> _GetPwdServerInfoAsync(HttpClient client, CItem access, CancellationToken cancelToken)
        {
            return Task.Run(() => _PwdServerInfo, cancelToken);
        }

        /// <summary>
        /// Example: safe " Vault1/ " and folder "a/b" give "Vault1:\a\b\"; safe alone gives
        /// "Vault1:\"; folder alone gives "\a\b\"; both empty give "".
        /// </summary>
        private string _defaultpath
        {
            get
            {
                var safe = opt_defaultsafe.Trim().Trim(new char[] { '/', '\\' }).Trim(new char[] { ':' });
                var folder = opt_defaultfolder.Trim().Trim(new char[] { '/', '\\' }).Replace('/', '\\');
                if (string.IsNullOrEmpty(safe) && string.IsNullOrEmpty(folder)) { return ""; }
                if (!string.IsNullOrEmpty(safe)) { safe += ":"; }
                if (!string.IsNullOrEmpty(folder)) { folder += "\\"; }
                return safe + "\\" + folder;
            }
        }

        /// <summary>
        /// Splits at the first ':'. "Safe1:dir/acct" gives safe "Safe1" and returns "dir/acct".
        /// With no colon, safe becomes the trimmed default and iddata comes back unchanged.
        /// </summary>
        static private string _extractSafe(string iddata,out string safe,string defaultsafe)
        {
            var safedef = defaultsafe.Trim().Trim(new char[] { '/', '\\' }).Trim(new char[] { ':' }).Trim();
            var di = iddata.IndexOf(':');
            safe = (di < 0) ? safedef : iddata.Substring(0, di).Trim();
            return (di < 0) ? iddata : iddata.Substring(di + 1).Trim();
        }

        /// <summary>
        /// A folder part that is empty once backslashes are trimmed (from an id like "\acct") falls
        /// back to the default folder.
        /// </summary>
        static private string _getFolders(string folders,string defaultfolder)
        {
            var fd = folders.Trim().Trim(new char[] { '\\' }).Trim();
            return (string.IsNullOrEmpty(fd)) ? defaultfolder : fd;
        }

        /// <summary>
        /// Splits at the last separator after '/' becomes '\'. "dir/sub/acct" gives folder
        /// "dir\sub" and returns "acct". With no separator, folder is the default and iddata comes
        /// back as given.
        /// </summary>
        static private string _extractFolders(string iddata,out string folder,string defaultfolder)
        {
            var folderdef = defaultfolder.Trim().Replace('/', '\\').Trim(new char[] { '\\' }).Trim();
            var id =iddata.Replace('/', '\\');
            var di = id.LastIndexOf('\\');
            folder = (di < 0) ? folderdef : _getFolders(id.Substring(0, di),folderdef);
            return (di < 0) ? iddata : id.Substring(di + 1);
        }

        /// <summary>
        /// The safe is taken off before the folders, so a ':' inside a folder path would be read as
        /// the safe separator.
        /// </summary>
        static private string _decodeID(string iddata,out string safe,out string folder,string defaultsafe,string defaultfolder)
        {
            var res1 = _extractSafe(iddata.Trim(), out safe, defaultsafe);
            var res2 =_extractFolders(res1, out folder, defaultfolder);
            return res2.Trim();
        }

        /// <summary>
        /// With empty defaults, "acct" yields AppID, Folder=Root and Object=acct. "S1:f/acct"
        /// yields Safe=S1, Folder=f and Object=acct. Reason is added only when non-empty; the
        /// callers pass usage as the reason.
        /// </summary>
        private RestClientAdds.UrlQuery _ToAIMQuery(string AppID,string id,string reason = "")
        {
            var query = new RestClientAdds.UrlQuery();
            query.Add("AppID", AppID.Trim());
            var obj = _decodeID(id, out string safe, out string folder, opt_defaultsafe, opt_defaultfolder);
            // When neither the id nor the defaults name a safe or a folder, Folder is set to
            // "Root" so the query still names a location.
            if (string.IsNullOrEmpty(safe) && string.IsNullOrEmpty(folder)) { folder = "Root"; }
            if (!string.IsNullOrEmpty(safe)) { query.Add("Safe", safe); }
            if (!string.IsNullOrEmpty(folder)) { query.Add("Folder", folder); }
            query.Add("Object", obj);
            if(!string.IsNullOrEmpty(reason)) { query.Add("Reason", reason); }
            return query;
        }

        /// <summary>
        /// A bare user name is qualified: "bob" with LogonDomain "CORP" becomes "CORP\bob". Without
        /// a domain but with Address "host1" it becomes "bob@host1". Names that already hold '\' or
        /// '@' are kept as they are.
        /// </summary>
        static private CItem _FromAIMResult(string id,CY_GetPassword result)
        {
            var user = result.UserName.GetTrimmed("");
            if(!string.IsNullOrEmpty(user) && !user.Contains("\\") && !user.Contains("@"))
            {
                if (!string.IsNullOrEmpty(result.LogonDomain)) { user = result.LogonDomain + "\\" + user; }
                else if (!string.IsNullOrEmpty(result.Address)) { user = user + "@" + result.Address; }
            }
            // A missing Content gives an empty SecureString rather than null, so the returned item
            // always has a password object.
            var pwd = result.Content == null ? new SecureString() : DPUtils.StringToSecureString(result.Content);
            return new CItemSimple(id, user, pwd);
        }

        private CItem _GetPwdServerData(WebClient client, CItem access, string id, string usage)
        {
            var query = _ToAIMQuery(opt_AppID,id,usage);
            var uri = query.AppendToUri($"{_DataUri}Accounts");
            var res = client.GetRESTType<CY_GetPassword>(uri);
            // A null response, an error flag or an empty result body are all reported through
            // CredSrvStore._ThrowError with the request URI.
            if (res == null || res.IsError || res.result == null) { CredSrvStore._ThrowError(uri,res); }
            return _FromAIMResult(id, res.result);
        }

        private async Task<CItem> _GetPwdServerDataAsync(HttpClient client, CItem access, string id, string usage, CancellationToken cancelToken)
        {
            var query = _ToAIMQuery(opt_AppID, id, usage);
            var uri = query.AppendToUri($"{_DataUri}Accounts");
            var res = await client.GetRESTTypeAsync<CY_GetPassword>(uri, cancelToken);
            if (res == null || res.IsError || res.result == null) { CredSrvStore._ThrowError(uri,res); }
            return _FromAIMResult(id, res.result);
        }

        /// <summary>
        /// No logon request exists for this store; the caller's credentials are copied unchanged.
        /// </summary>
        protected override CItem ConnectPwdServer(WebClient client, CItem connect)
        {
            return connect.Copy();
        }

        protected override Task<CItem> ConnectPwdServerAsync(HttpClient client, CItem connect, CancellationToken cancelToken)
        {
            return Task.Run(() => connect.Copy(), cancelToken);
        }

        /// <summary>
        /// A null handle means no impersonation, and the request runs under the current identity or
        /// the credentials set by the fallback. The using block disposes the logon handle after the
        /// call.
        /// </summary>
        protected override string GetPwdServerInfo(WebClient client, CItem access)
        {
            using (SafeAccessTokenHandle safeAccessTokenHandle = this._CheckedImpersonator(client, access))
            {
                if (safeAccessTokenHandle == null) { return _GetPwdServerInfo(client, access); }
                return Impersonator.Impersonate(safeAccessTokenHandle, () => _GetPwdServerInfo(client, access));
            }
        }

        protected override Task<String> GetPwdServerInfoAsync(HttpClient client, CItem access, CancellationToken cancelToken)
        {
            using (SafeAccessTokenHandle safeAccessTokenHandle = this._CheckedImpersonator(client, access))
            {
                if (safeAccessTokenHandle == null) { return _GetPwdServerInfoAsync(client, access, cancelToken); }
                return Impersonator.Impersonate(safeAccessTokenHandle, () => _GetPwdServerInfoAsync(client, access, cancelToken));
            }
        }

        protected override CItem GetPwdServerData(WebClient client, CItem access, string id, string usage)
        {
            using (SafeAccessTokenHandle safeAccessTokenHandle = this._CheckedImpersonator(client, access))
            {
                if (safeAccessTokenHandle == null) { return _GetPwdServerData(client, access, id, usage); }
                return Impersonator.Impersonate(safeAccessTokenHandle, () => _GetPwdServerData(client, access, id, usage));
            }
        }

        /// <summary>
        /// The await is inside the using block, so the handle stays open until the request task has
        /// finished.
        /// </summary>
        protected override async Task<CItem> GetPwdServerDataAsync(HttpClient client, CItem access, string id, string usage, CancellationToken cancelToken)
        {
            using (SafeAccessTokenHandle safeAccessTokenHandle = this._CheckedImpersonator(client, access))
            {
                if (safeAccessTokenHandle == null) { return await _GetPwdServerDataAsync(client, access, id, usage, cancelToken); }
                return await Impersonator.Impersonate(safeAccessTokenHandle, () => _GetPwdServerDataAsync(client, access, id, usage, cancelToken));
            }
        }

        /// <summary>
        /// Always starts with default credentials, which _CheckedImpersonator(WebClient) reads
        /// later to decide whether to try impersonation. The flag set here is not read on the
        /// WebClient path.
        /// </summary>
        protected override WebClient _CreateAccessClient(CItem access)
        {
            WebClient client = base._CreateAccessClient(access);
            client.UseDefaultCredentials = true;
            if(opt_impersonate && access != null && !string.IsNullOrEmpty(access.UserName))
            {
                this._DoAsyncImpersonate = true;
                return client;
            }
            else
            {
                this._DoAsyncImpersonate = false;
                return client;
            }

        }

        /// <summary>
        /// The handler is configured by _CheckImpersonatedAccess before the base creates the
        /// HttpClient from it, so the credential choice is in place when the client is built.
        /// </summary>
        protected override HttpClient _CreateAccessClient(HttpClientHandler handler, CItem access)
        {
            if (opt_impersonate && access != null && !string.IsNullOrEmpty(access.UserName))
            {
                this._DoAsyncImpersonate = this._CheckImpersonatedAccess(handler, access);
            }
            else {
                this._DoAsyncImpersonate = false;
            }
            return base._CreateAccessClient(handler, access); ;
        }

        /// <summary>
        /// Shared between _CreateAccessClient(HttpClientHandler, ...) and
        /// _CheckedImpersonator(HttpClient). It is true only after a successful impersonation probe
        /// with impersonation enabled.
        /// </summary>
        private bool _DoAsyncImpersonate = true;

        /// <summary>
        /// Three outcomes. With no user name, it returns null and uses default credentials. With
        /// default credentials still on, it tries to get a logon handle, and on failure switches
        /// the client to an explicit NetworkCredential and returns null. Otherwise it returns null,
        /// and the credentials already on the client apply.
        /// </summary>
        private SafeAccessTokenHandle _CheckedImpersonator(WebClient client,CItem access)
        {
            if(access == null || string.IsNullOrEmpty(access.UserName)) {
                Log.Util.Warn("Access token empty: Using DefaultCredentials.");
                client.UseDefaultCredentials = true;
                return null;
            }
            if(client.UseDefaultCredentials)
            {
                try {
                    // GetWinUserDomain splits the name; the two elements are passed to
                    // GetAccessHandle in the order it returns them.
                    var user = access.UserName.GetWinUserDomain();
                    return  Impersonator.GetAccessHandle(user[0], user[1], access.Password);
                }
                catch (Exception exp) {
                    Log.Util.Warn(exp, "Impersonation failed");
                }
                Log.Util.Warn("Retry with Credentials");
                client.UseDefaultCredentials = false;
                client.Credentials = _GetICredential(access);
            }
            return null;
        }

        /// <summary>
        /// Opens a logon handle and disposes it at once, only to test that the credentials can
        /// impersonate. On success the handler keeps default credentials and true is returned. On
        /// failure it gets explicit credentials and false is returned.
        /// </summary>
        private bool _CheckImpersonatedAccess(HttpClientHandler handler, CItem access)
        {
            if (access == null || string.IsNullOrEmpty(access.UserName)) {
                Log.Util.Warn("Access token empty: Using DefaultCredentials.");
                handler.UseDefaultCredentials = true;
                return false;
            }
            // This call sits outside the try, so an exception from splitting the name is not
            // caught here.
            var user = access.UserName.GetWinUserDomain();
            try
            {
                using (Impersonator.GetAccessHandle(user[0], user[1], access.Password))
                {
                    handler.UseDefaultCredentials = true;
                }
                return true;
            }
            catch (Exception exp)
            {
                Log.Util.Warn(exp, "Impersonation failed");
            }
            Log.Util.Warn("Retry with Credentials");
            handler.UseDefaultCredentials = false;
            handler.Credentials = _GetICredential(access);
            return false;
        }

        /// <summary>
        /// Impersonation is attempted only when client creation recorded a successful probe. A
        /// logon failure here is logged and gives null, so the request goes ahead without
        /// impersonation.
        /// </summary>
        private SafeAccessTokenHandle _CheckedImpersonator(HttpClient client, CItem access)
        {
            if (access == null || string.IsNullOrEmpty(access.UserName)) { return null; }
            if (this._DoAsyncImpersonate == false) { return null;  }
            try
            {
                var user = access.UserName.GetWinUserDomain();
                return Impersonator.GetAccessHandle(user[0], user[1], access.Password);
            }
            catch (Exception exp)
            {
                Log.Util.Warn(exp, "Impersonation failed");
                return null;
            }
        }

        /// <summary>
        /// Only names containing '\' are split; the first element becomes the user and the second
        /// the domain. Names like "bob@host1" are passed whole with no domain.
        /// </summary>
        private NetworkCredential _GetICredential(CItem access)
        {
            string user = access.UserName;
            string domain = "";
            if (user.Contains("\\")) {
                var u = user.GetWinUserDomain();
                user = u[0];
                domain = u[1];
            }
            if (!string.IsNullOrEmpty(domain)) { return new NetworkCredential(user, access.Password, domain); }
            return new NetworkCredential(user, access.Password);
        }

        /// <summary>
        /// Response body of the Accounts call; _FromAIMResult reads Content, UserName, LogonDomain
        /// and Address.
        /// </summary>
        private class CY_GetPassword
        {
            public string Content { get; set; }
            public string UserName { get; set; }
            public string LogonDomain { get; set; }
            public string Address { get; set; }
            public string Safe { get; set; }
            public bool PasswordChangeInProcess { get; set; }
        }
    }
}
