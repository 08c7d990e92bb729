/*
 * Reads credentials from a password server's Windows-authenticated REST API and turns them into
 * CItemSimple entries. The abstract base appends relative paths to _DataUri, fetches typed JSON
 * through SimpleRestClient in paired sync (WebClient) and async (HttpClient) versions, and
 * converts a password record into an id, a qualified user name and a SecureString. The derived
 * store points _DataUri at the instance's winapi/ path and makes no logon request. It wraps each
 * base call so it can run under a Windows access token obtained from the access item's user name
 * and password. When that logon fails, the client falls back to explicit NetworkCredentials, or to
 * the current user's default credentials when no user name is given. The field _DoAsyncImpersonate
 * links client creation to the later async calls, so the HttpClient is created before the async
 * fetch methods decide whether to impersonate.
 */
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable IDE1006 // Naming styles

namespace Com.JalreNix.Util.RestClient.CredStore
{
    public abstract class PwdstateStoreBase : CredSrvStore
    {
        /// <summary>
        /// Derived constructors set this to an address ending in a slash, because the relative
        /// segments below are appended without one.
        /// </summary>
        protected string _DataUri = "";

        /// <summary>
        /// Serves as a reachability check. The response body is only tested for being present and
        /// error-free, and the returned text is built from DisplayName and BaseUri, not from server
        /// data.
        /// </summary>
        protected override string GetPwdServerInfo(WebClient client, CItem access)
        {
            var uri1 = _DataUri + "reporting/22";
            var rsp1 = SimpleRestClient.GetRESTType<PS_AboutServer>(client, uri1);
            // A null response, an error flag and an empty result all go to _ThrowError, which gets
            // the requested URI for context.
            if (rsp1 == null || rsp1.IsError || rsp1.result == null)
            {
                _ThrowError(uri1, rsp1);
            }
            return string.Format("{0} - {1} ({2})", DisplayName,
                "success", BaseUri);
        }

        /// <summary>
        /// Async form of GetPwdServerInfo, with the same URI, the same checks and the same result
        /// text; the token is passed on to the request.
        /// </summary>
        protected override async Task<string> GetPwdServerInfoAsync(System.Net.Http.HttpClient client, CItem access, CancellationToken cancelToken)
        {
            var uri1 = _DataUri + "reporting/22";
            var rsp1 = await SimpleRestClient.GetRESTTypeAsync<PS_AboutServer>(client, uri1, cancelToken);
            if (rsp1 == null || rsp1.IsError || rsp1.result == null)
            {
                _ThrowError(uri1, rsp1);
            }
            return string.Format("{0} - {1} ({2})", DisplayName,
                "success", BaseUri);
        }

        /// <summary>
        /// Builds the returned item from a password record. The numeric id becomes the string key
        /// and the password is moved into a SecureString. The user name is qualified only when it
        /// is non-empty and has neither a backslash nor an at sign, so names that are already
        /// qualified pass through unchanged.
        /// </summary>
        private static CItemSimple _Extract(PS_Password item)
        {
            var pwdid = item.PasswordID.ToString();
            var pwduser = StrHelper.GetTrimmed(item.UserName, "");
            var pwddomain = StrHelper.GetTrimmed(item.Domain, "");
            if (!string.IsNullOrEmpty(pwduser) && !pwduser.Contains("\\") && !pwduser.Contains("@"))
            {
                // A non-empty trimmed domain takes priority; otherwise the host name is used.
                // Example: user 'svc' with domain 'CORP' goes to GetWinLogonName('svc', 'CORP'),
                // while an empty domain with host 'srv01' goes to GetWinUPN('svc', 'srv01').
                if (!string.IsNullOrEmpty(pwddomain))
                {
                    pwduser = StrHelper.GetWinLogonName(pwduser, item.Domain);
                }
                else
                {
                    pwduser = StrHelper.GetWinUPN(pwduser, item.HostName);
                }
            }
            var secpwd = DPUtils.StringToSecureString(item.Password);
            return new CItemSimple(pwdid, pwduser, secpwd);
        }

        /// <summary>
        /// Fetches one record at passwords/ followed by the id exactly as given, then converts it
        /// with _Extract.
        /// </summary>
        protected override CItem GetPwdServerData(WebClient client, CItem access, string id, string usage)
        {
            var uri1 = _DataUri + "passwords/" + id;
            var rsp1 = SimpleRestClient.GetRESTType<PS_Password>(client, uri1);
            if (rsp1 == null || rsp1.IsError || rsp1.result == null)
            {
                _ThrowError(uri1, rsp1);
            }
            var xval = rsp1.result.Title;
            return _Extract(rsp1.result);
        }

        /// <summary>
        /// Async form of GetPwdServerData, with the same URI and the same checks.
        /// </summary>
        protected override async Task<CItem> GetPwdServerDataAsync(System.Net.Http.HttpClient client, CItem access, string id, string usage, CancellationToken cancelToken)
        {
            var uri1 = _DataUri + "passwords/" + id;
            var rsp1 = await SimpleRestClient.GetRESTTypeAsync<PS_Password>(client, uri1, cancelToken);
            if (rsp1 == null || rsp1.IsError || rsp1.result == null)
            {
                _ThrowError(uri1, rsp1);
            }
            var xval = rsp1.result.Title;
            return _Extract(rsp1.result);
        }

        /// <summary>
        ///  Json definition
        /// </summary>
        private class PS_AboutServer
        {
            public PS_AboutServer()
            {
            }
        }

        /// <summary>
        /// JSON shape of one password record; _Extract reads PasswordID, UserName, Domain, HostName
        /// and Password.
        /// </summary>
        private class PS_Password
        {
            public PS_Password()
            {
            }

            public int PasswordID { get; set; }

            public string Title { get; set; }

            public string Domain { get; set; }

            public string HostName { get; set; }

            public string UserName { get; set; }

            public string Description { get; set; }

            public int AccountTypeID { get; set; }

            public string Notes { get; set; }

            public string URL { get; set; }

            public string Password { get; set; }

            /// <summary>
            /// yyyy-MM-dd HH:mm:ss.ffffff
            /// </summary>
            public string ExpiryDate { get; set; }

            public bool AllowExport { get; set; }

            public string AccountType { get; set; }
        }
    }

    /// <summary>
    /// Passwordstate is a Web Application running on IIS. Support an impersonation
    /// using a configured access token. If no explicit credentials are given using
    /// an impersonation, all subsequential calls are made using the current user
    /// context.
    /// </summary>
    public class PwdstateWinStore : PwdstateStoreBase
    {
        /// <summary>
        /// Shared between client creation and the async fetch path. Either _CreateAccessClient
        /// overload sets it, and the HttpClient overload of _CheckedImpersonator reads it. It
        /// starts as true.
        /// </summary>
        private bool _DoAsyncImpersonate = true;

        /// <summary>
        /// Sets ImplicitMode on the caller's options object before _InitHttp receives them. It then
        /// builds _DataUri as the normalized instance root plus winapi/, passing an empty default
        /// segment to _NormalizeURISegment.
        /// </summary>
        public PwdstateWinStore(CredSvrParams options)
        {
            options.ImplicitMode = true;
            _InitHttp(options);
            var winroot = _NormalizeURISegment(options.WebInstance, "");
            _DataUri = string.Format("{0}winapi/", winroot);
        }

        /// <summary>
        /// (Optional) Switch to execute connect with credentials 'IMPLICIT CONTEXT' instead of DefaultCredentials
        ///            using impersonated access token. default: false
        /// </summary>
        public bool opt_impersonate { get; set; }

        /// <summary>
        /// String used by DisplayName
        /// </summary>
        public override string DisplayName
        {
            get { return "Passwordstate (Windows Integrated Access)"; }
        }

        /// <summary>
        /// No logon request is made; the access item is whatever connect.Copy() returns. The 'as'
        /// cast yields null if Copy returns something that is not a CItem.
        /// </summary>
        protected override CItem ConnectPwdServer(WebClient client, CItem connect)
        {
            return connect.Copy() as CItem;
        }

        protected override Task<CItem> ConnectPwdServerAsync(System.Net.Http.HttpClient client, CItem connect, CancellationToken cancelToken)
        {
            // Because the token goes to Task.Run, an already cancelled token ends the task as
            // cancelled without running the copy.
            return Task.Run(() =>
            {
                return connect.Copy() as CItem;
            }, cancelToken);
        }

        /// <summary>
        /// Asks for an impersonation handle and runs the base request under it. When no handle
        /// comes back, the base request runs with whatever credentials _CheckedImpersonator left on
        /// the client. The using block disposes a non-null handle after the call and skips a null
        /// one.
        /// </summary>
        protected override string GetPwdServerInfo(WebClient client, CItem access)
        {
            using (var acClient = _CheckedImpersonator(client, access))
            {
                if (acClient == null)
                {
                    return base.GetPwdServerInfo(client, access);
                }
                return Impersonator.Impersonate(acClient, () =>
                {
                    return base.GetPwdServerInfo(client, access);
                });
            }

        }

        protected override async Task<string> GetPwdServerInfoAsync(System.Net.Http.HttpClient client, CItem access, CancellationToken cancelToken)
        {
            using (var acClient = _CheckedImpersonator(client, access))
            {
                if (acClient == null)
                {
                    return await base.GetPwdServerInfoAsync(client, access, cancelToken);
                }
                // The handle is disposed only after the returned task completes, so the whole
                // call runs under the impersonated account.
                return await Impersonator.Impersonate(acClient, () =>
                {
                    return base.GetPwdServerInfoAsync(client, access, cancelToken);
                });
            }
        }

        /// <summary>
        /// Same pattern as GetPwdServerInfo, applied to fetching one record.
        /// </summary>
        protected override CItem GetPwdServerData(WebClient client, CItem access, string id, string usage)
        {
            using (var acClient = _CheckedImpersonator(client, access))
            {
                if (acClient == null)
                {
                    return base.GetPwdServerData(client, access, id, usage);
                }
                return Impersonator.Impersonate(acClient, () =>
                {
                    return base.GetPwdServerData(client, access, id, usage);
                });
            }
        }

        /// <summary>
        /// Async record fetch. As in GetPwdServerInfoAsync, the handle stays open until the awaited
        /// base call finishes.
        /// </summary>
        protected override async Task<CItem> GetPwdServerDataAsync(System.Net.Http.HttpClient client, CItem access, string id, string usage, CancellationToken cancelToken)
        {
            using (var acClient = _CheckedImpersonator(client, access))
            {
                if (acClient == null)
                {
                    return await base.GetPwdServerDataAsync(client, access, id, usage, cancelToken);
                }
                return await Impersonator.Impersonate(acClient, () =>
                {
                    return base.GetPwdServerDataAsync(client, access, id, usage, cancelToken);
                });
            }
        }

        /// <summary>
        /// Starts every WebClient on default credentials, which is the condition the sync
        /// _CheckedImpersonator checks before trying a logon. It also copies opt_impersonate into
        /// _DoAsyncImpersonate.
        /// </summary>
        protected override WebClient _CreateAccessClient(CItem access)
        {
            WebClient client = base._CreateAccessClient(access);
            client.UseDefaultCredentials = true;
            _DoAsyncImpersonate = opt_impersonate;
            return client;
        }
        /// <summary>
        /// Decides once per HttpClient whether async calls impersonate: only when opt_impersonate
        /// is set and a test logon succeeds. The handler's credential settings are made before the
        /// handler is handed to the base to build the client.
        /// </summary>
        protected override System.Net.Http.HttpClient _CreateAccessClient(System.Net.Http.HttpClientHandler handler, CItem access)
        {
            _DoAsyncImpersonate = (opt_impersonate
                                   ? _CheckImpersonatedAccess(handler, access)
                                   : false);
            return base._CreateAccessClient(handler, access);
        }

        /// <summary>
        /// Sync helper that returns a handle and may also change the client's credentials. With no
        /// user name it returns null and keeps default credentials. With a user name and default
        /// credentials still on, it tries a batch-type logon for the split user and domain. If that
        /// throws, it switches the client to explicit NetworkCredentials, so later calls on the
        /// same client skip the logon attempt. opt_impersonate is not read on this path.
        /// </summary>
        private Microsoft.Win32.SafeHandles.SafeAccessTokenHandle _CheckedImpersonator(WebClient client, CItem access)
        {
            if (access == null || string.IsNullOrEmpty(access.UserName))
            {
                Log.Util.Warn("Access token empty: Using DefaultCredentials.");
                client.UseDefaultCredentials = true;
                return null;
            }
            if (client.UseDefaultCredentials)
            {
                try
                {
                    var acct = StrHelper.GetWinUserDomain(access.UserName);
                    return Impersonator.GetAccessHandle(
                        acct[0], acct[1], access.Password,
                        Impersonator.LogonType.LOGON32_LOGON_BATCH,
                        logout: false, withHandle: false);
                }
                catch (Exception ex)
                {
                    Log.Util.Warn(ex, "Impersonation failed");
                }
                Log.Util.Warn("Retry with Credentials");
                client.UseDefaultCredentials = false;
                client.Credentials = _GetICredential(access);
            }
            return null;
        }

        /// <summary>
        /// Test logon only: the handle is opened and disposed at once, and the HttpClient overload
        /// of _CheckedImpersonator opens a new one for each call. Success keeps default credentials
        /// and returns true; failure switches the handler to explicit credentials and returns
        /// false. Here the user name is split outside the try block, so an exception from
        /// GetWinUserDomain reaches the caller.
        /// </summary>
        private bool _CheckImpersonatedAccess(System.Net.Http.HttpClientHandler handler, CItem access)
        {
            if (access == null || string.IsNullOrEmpty(access.UserName))
            {
                Log.Util.Warn("Access token empty: Using DefaultCredentials.");
                handler.UseDefaultCredentials = true;
                return false;
            }
            var acct = StrHelper.GetWinUserDomain(access.UserName);
            try
            {
                using (var acClient = Impersonator.GetAccessHandle(
                    acct[0], acct[1], access.Password,
                    Impersonator.LogonType.LOGON32_LOGON_BATCH,
                    logout: false, withHandle: false))
                {
                    handler.UseDefaultCredentials = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Util.Warn(ex, "Impersonation failed");
            }
            Log.Util.Warn("Retry with Credentials");
            handler.UseDefaultCredentials = false;
            handler.Credentials = _GetICredential(access);

            return false;
        }

        /// <summary>
        /// Gets a handle for one async call. It returns null without touching credentials when
        /// there is no user name, when client creation decided against impersonation, or when the
        /// logon throws. In those cases the handler settings made at client creation supply the
        /// credentials.
        /// </summary>
        private Microsoft.Win32.SafeHandles.SafeAccessTokenHandle _CheckedImpersonator(System.Net.Http.HttpClient client, CItem access)
        {
            if (access == null || string.IsNullOrEmpty(access.UserName))
            {
                return null;
            }
            if (!_DoAsyncImpersonate)
            {
                return null;
            }
            try
            {
                var acct = StrHelper.GetWinUserDomain(access.UserName);
                return Impersonator.GetAccessHandle(
                    acct[0], acct[1], access.Password,
                    Impersonator.LogonType.LOGON32_LOGON_BATCH,
                    logout: false, withHandle: false);
            }
            catch (Exception ex)
            {
                Log.Util.Warn(ex, "Impersonation failed");
                return null;
            }
        }

        /// <summary>
        /// Builds explicit credentials from the access item. Only a name containing a backslash is
        /// split: acct[0] becomes the user and acct[1] the domain. Any other form, such as a name
        /// with an at sign, is passed whole as the user with no domain.
        /// </summary>
        private NetworkCredential _GetICredential(CItem access)
        {
            var ICuser = access.UserName;
            var ICdomain = "";
            if (ICuser.Contains("\\"))
            {
                var acct = StrHelper.GetWinUserDomain(ICuser);
                ICuser = acct[0];
                ICdomain = acct[1];
            }
            if (!string.IsNullOrEmpty(ICdomain))
            {
                return new NetworkCredential(ICuser, access.Password, ICdomain);
            }
            return new NetworkCredential(ICuser, access.Password);
        }
    }
}
