/*
 * Talks to a Thycotic Secret Server through its Windows-authenticated API path, reusing the
 * request logic of ThycoticStoreBase and changing only how each request is authenticated. No login
 * request is sent; the connect item is just copied. Creating a client picks one of three modes:
 * the process's own identity, a Windows logon of the access user whose token wraps each base call,
 * or a NetworkCredential from the same user and password when that logon fails.
 * _DoAsyncImpersonate carries the choice from client creation into the later async calls.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Win32.SafeHandles;


using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Windows;


namespace Com.JalreNix.Util.RestClient.CredStore
{
  /// <summary>
  /// Implements a CredSrvStore with Windows-Integrated authentication.
  /// </summary>
  public class ThycoticWinStore : ThycoticStoreBase
  {
    /// <summary>
    /// Defaults to true, so until an access client is created, the async calls attempt
    /// impersonation whenever a user name is given.
    /// </summary>
    private bool _DoAsyncImpersonate = true;

    //-------- Constructor
    public ThycoticWinStore(CredSvrParams options)
    {
      options.ImplicitMode = true;
      _InitHttp(options);
      var winInstUri = CredSrvStore._NormalizeURISegment(options.WebInstance, "SecretServer");

      _DataUri = $"{winInstUri}winauthwebservices/api/v1/";
    }

    #region Accessors (Get/Post/Delete)

    /// <summary>
    ///  This when true allows the HttpClient to be impersonated using the access
    ///  if the connect (access) user is different form the one of the
    ///  default application owner.
    /// </summary>
    public bool opt_impersonate { get; set; }

    public override string DisplayName => @"Thycotic Secret Server (Windows Integrated Access)";

    protected override CItem ConnectPwdServer(WebClient client, CItem connect)
    {
      // With Windows authentication the identity travels with each data call, so the access item
      // is a plain copy of the connect item.
      return connect.Copy();
    }

    protected override Task<CItem> ConnectPwdServerAsync(HttpClient client, CItem connect,
      CancellationToken cancelToken)
    {
      // Runs the copy on the thread pool; a token already cancelled yields a cancelled task
      // without copying.
      return Task.Run(() => connect.Copy(), cancelToken);
    }


    protected override string GetPwdServerInfo(WebClient client, CItem access)
    {
      // A null handle means there is no user name, the logon failed, or the client already sends
      // explicit credentials; the base call then runs under the current identity.
      using (var token = _CheckedImpersonator(client, access))
      {
        if (token == null)
          return base.GetPwdServerInfo(client, access);
        return Impersonator.Impersonate(token, () => base.GetPwdServerInfo(client, access));
      }
    }

    protected override async Task<string> GetPwdServerInfoAsync(HttpClient client, CItem access,
      CancellationToken cancelToken)
    {
      // The handle is kept until the returned task has finished.
      using (var token = _CheckedImpersonator(client, access))
      {
        if (token == null)
          return await base.GetPwdServerInfoAsync(client, access, cancelToken);
        return await Impersonator.Impersonate(token, () => base.GetPwdServerInfoAsync(client, access, cancelToken));
      }
    }


    protected override CItem GetPwdServerData(WebClient client, CItem access, string id, string usage)
    {
      using (var token = _CheckedImpersonator(client, access))
      {
        if (token == null)
          return base.GetPwdServerData(client, access, id, usage);
        return Impersonator.Impersonate(token, () => base.GetPwdServerData(client, access, id, usage));
      }
    }

    protected override async Task<CItem> GetPwdServerDataAsync(HttpClient client, CItem access,
      string id, string usage, CancellationToken cancelToken)
    {
      using (var token = _CheckedImpersonator(client, access))
      {
        if (token == null)
          return await base.GetPwdServerDataAsync(client, access, id, usage, cancelToken);
        return await Impersonator.Impersonate(token,
          () => base.GetPwdServerDataAsync(client, access, id, usage, cancelToken));
      }
    }

    protected override WebClient _CreateAccessClient(CItem access)
    {
      var clt = base._CreateAccessClient(access);
      // Every sync client starts in default-credentials mode; _CheckedImpersonator then either
      // keeps it and impersonates, or switches it to explicit credentials.
      clt.UseDefaultCredentials = true; // The real one
      // Only the async path reads this flag; the sync path decides per call from
      // client.UseDefaultCredentials.
      _DoAsyncImpersonate       = opt_impersonate; // When no credentials were used.
      return clt;
    }


    protected override HttpClient _CreateAccessClient(HttpClientHandler handler, CItem access)
    {
      //required for data calls that are made on a background thread: Task.Run etc!                  
      _DoAsyncImpersonate = opt_impersonate ? _CheckImpersonatedAccess(handler, access) : false;
      // The trial logon runs before the base builds the client, so the handler's credential mode
      // is settled first. With opt_impersonate off, the handler is left as the base configures it
      // and async calls run without impersonation.
      return base._CreateAccessClient(handler, access);
    }


    private SafeAccessTokenHandle _CheckedImpersonator(WebClient client, CItem access)
    {
      // Without a user name nothing can be impersonated, so the call falls back to the process
      // identity.
      if (access == null || string.IsNullOrEmpty(access.UserName))
      {
        Log.Util.Warn(@"Access token empty: Using DefaultCredentials.");
        client.UseDefaultCredentials = true; // It was the test
        return null;
      }

      // Only a client still in default-credentials mode tries a logon. Once a failed logon below
      // has switched it to explicit credentials, later calls on the same client skip the logon and
      // return null.
      if (client.UseDefaultCredentials)
      {
        try
        {
          // Does not work LocalSystem...
          // We have to impersonate for the "fixed" winserver user
          var parts = StrHelper.GetWinUserDomain(access.UserName);
          return Impersonator.GetAccessHandle(parts[0], parts[1], access.Password,
            Impersonator.LogonType.Batch, false, false, Impersonator.LogonProvider.Default);
        }

        catch (Exception ex)
        {
          Log.Util.Warn(ex, @"Impersonation failed");
        }

        // Otherwise next try credentials
        Log.Util.Warn(@"Retry with Credentials");
        client.UseDefaultCredentials = false;  // Ok Thycotic servers use NTLM negotiatiat header
        client.Credentials           = _GetICredential(access);
      }
      return null;
    }


    private bool _CheckImpersonatedAccess(HttpClientHandler handler, CItem access)
    {
      if (access == null || string.IsNullOrEmpty(access.UserName))
      {
        Log.Util.Warn(@"Access token empty: Using DefaultCredentials.");
        handler.UseDefaultCredentials = true;
        return false;
      }

      var parts = StrHelper.GetWinUserDomain(access.UserName);

      try
      {
        // The handle is disposed at once: this only proves the account can log on, and async calls
        // get their own handle through _CheckedImpersonator.
        using (Impersonator.GetAccessHandle(parts[0], parts[1], access.Password,
          Impersonator.LogonType.Batch, false, false, Impersonator.LogonProvider.Default))
        {
          handler.UseDefaultCredentials = true;
        }

        return true;
      }
      catch (Exception ex)
      {
        Log.Util.Warn(ex, @"Impersonation failed");
      }

      // Otherwise next try credentials
      Log.Util.Warn(@"Retry with Credentials");
      handler.UseDefaultCredentials = false;  
      handler.Credentials           = _GetICredential(access);
      return false;
    }



    private SafeAccessTokenHandle _CheckedImpersonator(HttpClient client, CItem access)
    {
      if (access == null || string.IsNullOrEmpty(access.UserName))
        return null;

      if (!_DoAsyncImpersonate) // We are in DefaultCredentials mode
        return null; // That is the call context;

      try
      {
        var parts = StrHelper.GetWinUserDomain(access.UserName);
        return Impersonator.GetAccessHandle(parts[0], parts[1], access.Password,
          Impersonator.LogonType.Batch, false, false, Impersonator.LogonProvider.Default);
      }
      catch (Exception ex)
      {
        Log.Util.Warn(ex, @"Impersonation failed");
      }

      // A failed logon is only logged; the base call then runs without impersonation.
      return null; // We cannot access the servers
    }

    private NetworkCredential _GetICredential(CItem access)
    {
      var user = access.UserName;
      var dom  = "";
      // A name without a backslash gives a credential with no domain; otherwise the helper's first
      // part is the user and the second the domain.
      if (user.Contains("\\"))
      {
        var parts = StrHelper.GetWinUserDomain(user);
        user = parts[0];
        dom  = parts[1];
      }

      return string.IsNullOrEmpty(dom)
               ? new NetworkCredential(user, access.Password)
               : new NetworkCredential(user, access.Password, dom);
    }

    #endregion Accessors (Get/Post/Delete)
  }
}
