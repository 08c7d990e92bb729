using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;
using Com.JalreNix.Util.Logging;
using Stubs.Win32;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// A user's credentials for starting processes as that user: either with the token of Logon
  /// (CreateProcessAsUser) or with a logon of its own (CreateProcessWithLogonW).
  /// </summary>
  public class UserToken : IDisposable
  {
    private readonly string _Domain;
    private readonly string _User;
    private SecureString _Password;
    private SafeAccessTokenHandle _Token;

    public UserToken(string domain, string user, SecureString password)
    {
      _Domain = domain;
      _User = user;
      _Password = (password != null) ? password.Copy() : new SecureString();
    }

    /// <summary>
    /// Logs the user on; false (logged) when the logon is refused.
    /// </summary>
    public bool Logon(Impersonator.LogonType logonType, Impersonator.LogonProvider provider)
    {
      _CloseToken();
      IntPtr pwd = Marshal.SecureStringToGlobalAllocUnicode(_Password);
      try
      {
        SafeAccessTokenHandle token;
        if (!Advapi32.LogonUser(_User, _Domain, pwd, (int)logonType, (int)provider, out token))
        {
          Log.Util.ErrorFormat("LogonUser failed for '{0}\\{1}' ({2}, {3}): {4}", _Domain, _User, logonType, provider,
            new Win32Exception(Marshal.GetLastPInvokeError()).Message);
          return false;
        }
        _Token = token;
        return true;
      }
      finally
      {
        Marshal.ZeroFreeGlobalAllocUnicode(pwd);
      }
    }

    /// <summary>
    /// Starts the program with the token of Logon, which must have succeeded.
    /// </summary>
    public Process StartProcess(string exepath, string args, string workdir)
    {
      if (_Token == null || _Token.IsInvalid)
        throw new InvalidOperationException(String.Format("User '{0}\\{1}' is not logged on.", _Domain, _User));
      Process proc;
      if (!Advapi32.CreateProcessAsUser(_Token, _StartInfo(exepath, args, workdir), out proc))
        throw new Win32Exception(Marshal.GetLastPInvokeError(), String.Format("CreateProcessAsUser failed for '{0}\\{1}': {2}", _Domain, _User, exepath));
      return proc;
    }

    /// <summary>
    /// Starts the program with a logon of its own: withProfile loads the user's profile,
    /// netCredentialsOnly uses the credentials for network access only.
    /// </summary>
    public Process StartProcessWithLogon(string exepath, string args, string workdir, bool withProfile, bool netCredentialsOnly)
    {
      int flags = (withProfile ? Advapi32.LOGON_WITH_PROFILE : 0) | (netCredentialsOnly ? Advapi32.LOGON_NETCREDENTIALS_ONLY : 0);
      IntPtr pwd = Marshal.SecureStringToGlobalAllocUnicode(_Password);
      try
      {
        Process proc;
        if (!Advapi32.CreateProcessWithLogonW(_User, _Domain, pwd, flags, _StartInfo(exepath, args, workdir), out proc))
          throw new Win32Exception(Marshal.GetLastPInvokeError(), String.Format("CreateProcessWithLogonW failed for '{0}\\{1}': {2}", _Domain, _User, exepath));
        return proc;
      }
      finally
      {
        Marshal.ZeroFreeGlobalAllocUnicode(pwd);
      }
    }

    private static ProcessStartInfo _StartInfo(string exepath, string args, string workdir)
    {
      var psi = new ProcessStartInfo(exepath, args ?? "");
      psi.WorkingDirectory = workdir ?? "";
      psi.UseShellExecute = false;
      psi.CreateNoWindow = true;
      return psi;
    }

    private void _CloseToken()
    {
      if (_Token != null)
      {
        _Token.Dispose();
        _Token = null;
      }
    }

    public void Dispose()
    {
      _CloseToken();
      if (_Password != null)
      {
        _Password.Dispose();
        _Password = null;
      }
    }
  }
}
