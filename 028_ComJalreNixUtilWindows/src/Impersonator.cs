using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Stubs.Win32;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Logs a user on (advapi32 LogonUser) and runs code impersonating that user.
  /// </summary>
  public static class Impersonator
  {
    /// <summary>
    /// LogonUser logon types, under their Win32 names and short names.
    /// </summary>
    public enum LogonType
    {
      LOGON32_LOGON_INTERACTIVE = 2,
      LOGON32_LOGON_BATCH = 4,
      Interactive = LOGON32_LOGON_INTERACTIVE,
      Batch = LOGON32_LOGON_BATCH
    }

    public enum LogonProvider
    {
      LOGON32_PROVIDER_DEFAULT = 0,
      Default = LOGON32_PROVIDER_DEFAULT
    }

    private const int SecurityImpersonation = 2, SecurityDelegation = 3, TokenImpersonation = 2;
    private const uint TOKEN_DUPLICATE = 0x0002, TOKEN_IMPERSONATE = 0x0004, TOKEN_QUERY = 0x0008, TOKEN_ALL_ACCESS = 0xF01FF;

    /// <summary>
    /// Logs the user on and returns an impersonation token; throws Win32Exception when the logon
    /// fails. logout: the token may be passed on to other machines (delegation level); withHandle:
    /// the token handle has full access instead of query/impersonate/duplicate only.
    /// </summary>
    public static SafeAccessTokenHandle GetAccessHandle(string user, string domain, SecureString password,
      LogonType logonType = LogonType.LOGON32_LOGON_INTERACTIVE, bool logout = false, bool withHandle = false,
      LogonProvider provider = LogonProvider.LOGON32_PROVIDER_DEFAULT)
    {
      IntPtr pwd = Marshal.SecureStringToGlobalAllocUnicode(password ?? new SecureString());
      try
      {
        SafeAccessTokenHandle logonToken;
        if (!Advapi32.LogonUser(user, domain, pwd, (int)logonType, (int)provider, out logonToken))
          throw new Win32Exception(Marshal.GetLastPInvokeError(), String.Format("LogonUser failed for '{0}\\{1}' ({2})", domain, user, logonType));
        using (logonToken)
        {
          SafeAccessTokenHandle token;
          if (!Advapi32.DuplicateTokenEx(logonToken, withHandle ? TOKEN_ALL_ACCESS : TOKEN_DUPLICATE | TOKEN_IMPERSONATE | TOKEN_QUERY,
                IntPtr.Zero, logout ? SecurityDelegation : SecurityImpersonation, TokenImpersonation, out token))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), String.Format("DuplicateTokenEx failed for '{0}\\{1}'", domain, user));
          return token;
        }
      }
      finally
      {
        Marshal.ZeroFreeGlobalAllocUnicode(pwd);
      }
    }

    public static void Impersonate(SafeAccessTokenHandle handle, Action action)
    {
      WindowsIdentity.RunImpersonated(handle, action);
    }

    public static T Impersonate<T>(SafeAccessTokenHandle handle, Func<T> func)
    {
      return WindowsIdentity.RunImpersonated(handle, func);
    }
  }
}
