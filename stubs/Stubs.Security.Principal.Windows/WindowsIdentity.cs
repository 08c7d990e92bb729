// Stand-in for System.Security.Principal.Windows (WindowsIdentity, WindowsPrincipal, WindowsBuiltInRole,
// SecurityIdentifier, WellKnownSidType, SafeAccessTokenHandle). The current identity is the Linux
// user as MACHINE\user (an administrator when root or in group sudo/wheel/admin); inside
// RunImpersonated, or in a process started through Stubs.Win32.Advapi32, it is the stand-in account
// that was logged on, while the code still runs as the Linux user.
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Stubs.Win32;

namespace System.Security.Principal
{
  /// <summary>
  /// Only two roles are defined here; Windows also has Guest, PowerUser and other built-in roles.
  /// </summary>
  public enum WindowsBuiltInRole
  {
    Administrator = 544,
    User = 545
  }

  public enum WellKnownSidType
  {
    LocalSystemSid = 22
  }

  public class WindowsIdentity : IIdentity, IDisposable
  {
    static readonly AsyncLocal<WindowsIdentity> _impersonated = new AsyncLocal<WindowsIdentity>();

    internal WindowsIdentity(string name, SecurityIdentifier user, bool isAdmin)
    {
      Name = name; User = user; IsAdmin = isAdmin;
    }

    public string Name { get; }
    public SecurityIdentifier User { get; }
    /// <summary>
    /// The stub gives fixed values here; on Windows they depend on the token, for example Kerberos
    /// or Negotiate as the authentication type, or true for IsGuest on the guest account.
    /// </summary>
    public string AuthenticationType => "NTLM";
    public bool IsAuthenticated => true;
    public bool IsAnonymous => false;
    public bool IsGuest => false;
    /// <summary>No Linux account is taken for LocalSystem: root counts as an elevated administrator.</summary>
    public bool IsSystem => User.Value == "S-1-5-18";
    internal bool IsAdmin { get; }

    public static WindowsIdentity GetCurrent()
    {
      if (_impersonated.Value != null) return _impersonated.Value;
      var logon = Environment.GetEnvironmentVariable(Advapi32.LogonVariable);
      var acct = string.IsNullOrEmpty(logon) ? null : LocalAccounts.Find(logon);
      if (acct != null) return acct.Identity();
      var uid = geteuid();
      return new WindowsIdentity(Environment.MachineName.ToUpperInvariant() + "\\" + Environment.UserName,
        LocalAccounts.MachineSid(1000 + uid), uid == 0 || OsAdmin(Environment.UserName));
    }

    public static void RunImpersonated(SafeAccessTokenHandle safeAccessTokenHandle, Action action) =>
      RunImpersonated(safeAccessTokenHandle, () => { action(); return 0; });

    public static T RunImpersonated<T>(SafeAccessTokenHandle safeAccessTokenHandle, Func<T> func)
    {
      if (safeAccessTokenHandle == null) throw new ArgumentNullException(nameof(safeAccessTokenHandle));
      var token = Tokens.Get(safeAccessTokenHandle) ?? throw new ArgumentException("Invalid token for impersonation - it cannot be duplicated.");
      var saved = _impersonated.Value;
      _impersonated.Value = token.Identity;
      try { return func(); }
      finally { _impersonated.Value = saved; }
    }

    /// <summary>
    /// Dispose does nothing in this stub, whereas the Windows class releases its token handle.
    /// </summary>
    public void Dispose() { }

    [DllImport("libc")]
    static extern uint geteuid();

    static bool OsAdmin(string user)
    {
      try
      {
        return File.ReadAllLines("/etc/group").Select(l => l.Split(':')).Any(g => g.Length >= 4
          && (g[0] == "sudo" || g[0] == "wheel" || g[0] == "admin") && g[3].Split(',').Contains(user));
      }
      catch (IOException) { return false; }
    }
  }

  public class WindowsPrincipal : IPrincipal
  {
    readonly WindowsIdentity _identity;
    public WindowsPrincipal(WindowsIdentity ntIdentity) => _identity = ntIdentity ?? throw new ArgumentNullException(nameof(ntIdentity));
    public IIdentity Identity => _identity;

    public bool IsInRole(WindowsBuiltInRole role) =>
      role == WindowsBuiltInRole.User || (role == WindowsBuiltInRole.Administrator && _identity.IsAdmin);

    public bool IsInRole(string role)
    {
      // The stub knows only Users and Administrators, and every identity is in Users; Windows
      // checks the token's groups for any group name.
      var r = (role ?? "").Replace("BUILTIN\\", "", StringComparison.OrdinalIgnoreCase);
      return r.Equals("Users", StringComparison.OrdinalIgnoreCase) || (r.Equals("Administrators", StringComparison.OrdinalIgnoreCase) && _identity.IsAdmin);
    }
  }

  public sealed class SecurityIdentifier : IEquatable<SecurityIdentifier>
  {
    readonly byte _revision;
    readonly long _authority;
    readonly uint[] _subs;

    public SecurityIdentifier(string sddlForm)
    {
      // The stub accepts only the S-R-I-S... form, while Windows also accepts SDDL aliases such as
      // "BA" or "SY".
      var p = (sddlForm ?? throw new ArgumentNullException(nameof(sddlForm))).Split('-');
      if (p.Length < 3 || !p[0].Equals("S", StringComparison.OrdinalIgnoreCase) || !byte.TryParse(p[1], out _revision)
          || !long.TryParse(p[2], out _authority) || p.Length - 3 > 15)
        throw new ArgumentException("Value was invalid.", nameof(sddlForm));
      _subs = p.Skip(3).Select(s => uint.TryParse(s, out var v) ? v : throw new ArgumentException("Value was invalid.", nameof(sddlForm))).ToArray();
    }

    public SecurityIdentifier(byte[] binaryForm, int offset)
    {
      if (binaryForm == null) throw new ArgumentNullException(nameof(binaryForm));
      if (binaryForm.Length - offset < 8 || binaryForm.Length - offset < 8 + 4 * binaryForm[offset + 1])
        throw new ArgumentOutOfRangeException(nameof(binaryForm), "Array is too small.");
      _revision = binaryForm[offset];
      for (int i = 0; i < 6; i++) _authority = (_authority << 8) | binaryForm[offset + 2 + i];
      _subs = new uint[binaryForm[offset + 1]];
      for (int i = 0; i < _subs.Length; i++) _subs[i] = BitConverter.ToUInt32(binaryForm, offset + 8 + 4 * i);
    }

    /// <summary>
    /// Windows builds a SID for every WellKnownSidType; the stub supports only LocalSystemSid and
    /// never uses domainSid.
    /// </summary>
    public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier domainSid)
      : this(sidType == WellKnownSidType.LocalSystemSid ? "S-1-5-18" : throw new ArgumentException("The specified sidType is not supported.", nameof(sidType))) { }

    public string Value => "S-" + _revision + "-" + _authority + string.Concat(_subs.Select(s => "-" + s));
    public int BinaryLength => 8 + 4 * _subs.Length;

    public void GetBinaryForm(byte[] binaryForm, int offset)
    {
      binaryForm[offset] = _revision;
      binaryForm[offset + 1] = (byte)_subs.Length;
      for (int i = 0; i < 6; i++) binaryForm[offset + 2 + i] = (byte)(_authority >> (8 * (5 - i)));
      for (int i = 0; i < _subs.Length; i++) BitConverter.TryWriteBytes(binaryForm.AsSpan(offset + 8 + 4 * i), _subs[i]);
    }

    public override string ToString() => Value;
    public bool Equals(SecurityIdentifier other) => other is not null && other.Value == Value;
    public override bool Equals(object o) => Equals(o as SecurityIdentifier);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(SecurityIdentifier a, SecurityIdentifier b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(SecurityIdentifier a, SecurityIdentifier b) => !(a == b);
  }
}

namespace Microsoft.Win32.SafeHandles
{
  using System;

  public sealed class SafeAccessTokenHandle : SafeHandle
  {
    public SafeAccessTokenHandle() : base(IntPtr.Zero, true) { }
    public SafeAccessTokenHandle(IntPtr handle) : base(IntPtr.Zero, true) => SetHandle(handle);
    public static SafeAccessTokenHandle InvalidHandle => new SafeAccessTokenHandle(IntPtr.Zero);
    public override bool IsInvalid => handle == IntPtr.Zero || handle == new IntPtr(-1);
    protected override bool ReleaseHandle() => Tokens.Close(handle);
  }
}

namespace Stubs.Win32
{
  using System;
  using System.Security.Principal;

  /// <summary>The logon tokens handed out by the stand-in's LogonUser, by handle value.</summary>
  internal static class Tokens
  {
    internal sealed class Token
    {
      public WindowsIdentity Identity;
      public int Level;
      public uint Access;
    }

    static readonly ConcurrentDictionary<IntPtr, Token> _all = new ConcurrentDictionary<IntPtr, Token>();
    static long _next = 0x1000;

    public static SafeAccessTokenHandle Open(Token t)
    {
      var h = new IntPtr(Interlocked.Add(ref _next, 4));
      _all[h] = t;
      return new SafeAccessTokenHandle(h);
    }

    public static Token Get(SafeAccessTokenHandle h) =>
      h == null || h.IsInvalid || h.IsClosed ? null : _all.TryGetValue(h.DangerousGetHandle(), out var t) ? t : null;

    public static bool Close(IntPtr h) => _all.TryRemove(h, out _);
  }
}
