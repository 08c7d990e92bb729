/*
 * Declares the contract for a credential-server store built on IPwdStore. A caller connects with a
 * CItem and gets a CItem back. The methods with an access CItem parameter then use it for
 * UseConnected, Disconnect and GetItemAsync, while GetStartupInfo takes the connect item.
 * Synchronous and Task-returning variants sit side by side, and several take an optional
 * CancellationToken.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.CredStore;


namespace Com.JalreNix.Util.RestClient.CredStore
{
  public interface ICredSrvStore : IPwdStore
  {
    string              DisplayName                              { get; }
    string              BaseUri                                  { get; }
    bool                IsImplicit                               { get; }
    /// <summary>
    /// error is an out parameter, so every implementation must assign it on each return path.
    /// </summary>
    CItem               Connect(CItem connect, out string error, CancellationToken cancelToken = default(CancellationToken));

    /// <summary>
    /// This returns a Task but still has an out parameter, so error is fixed when the Task is
    /// handed back and cannot report failures that happen later inside it.
    /// </summary>
    Task<CItem>         ConnectAsync(CItem connect, out string error,
                                             CancellationToken cancelToken = default(CancellationToken));
    /// <summary>
    /// sync defaults to true when a caller omits it.
    /// </summary>
    void                UseConnected(CItem access, bool sync = true);
    void                Disconnect(CItem access, CancellationToken cancelToken = default (CancellationToken));

    string              GetStartupInfo(CItem connect, CancellationToken cancelToken = default(CancellationToken));
    Task<string>        GetStartupInfoAsync(CItem connect, CancellationToken cancelToken = default(CancellationToken));

    /// <summary>
    /// As with ConnectAsync, error is set before the Task is returned. access defaults to null and
    /// usage to an empty string.
    /// </summary>
    Task<CItem>         GetItemAsync(string      id, out string   error,
                                                    CItem       access = null,
                                                    string      usage ="",
                                                    CancellationToken cancelToken = default(CancellationToken));

    bool                IsConnected();
    void                Close();
  }
}
