/*
 * Declares each password-server operation as a blocking WebClient form and a Task-returning
 * HttpClient form; CredSrvStore creates the clients and calls the form that matches its connection
 * mode.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Com.JalreNix.Util.DotNet;

namespace Com.JalreNix.Util.RestClient.CredStore
{
    public abstract class IPwdServerImpl
    {
        public abstract string DisplayName { get; }

        /// <summary>
        /// In implicit mode, CredSrvStore stores the returned item as the token for later data
        /// calls.
        /// </summary>
        protected abstract CItem ConnectPwdServer(WebClient client, CItem connect);
        protected abstract Task<CItem> ConnectPwdServerAsync(HttpClient client, CItem connect, CancellationToken cancelToken);

        protected abstract void DisconnectPwdServer(WebClient client, CItem access);
        protected abstract void DisconnectPwdServer(HttpClient client, CItem access, CancellationToken cancelToken);

        protected abstract string GetPwdServerInfo(WebClient client, CItem access);
        protected abstract Task<string> GetPwdServerInfoAsync(HttpClient client, CItem access, CancellationToken cancelToken);

        /// <summary>
        /// In implicit mode, an exception thrown here makes CredSrvStore reconnect and retry once.
        /// </summary>
        protected abstract CItem GetPwdServerData(WebClient client, CItem access, string id, string usage);
        protected abstract Task<CItem> GetPwdServerDataAsync(HttpClient client, CItem access, string id, string usage, CancellationToken cancelToken);
    }
}
