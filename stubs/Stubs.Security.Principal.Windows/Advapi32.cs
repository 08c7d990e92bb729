// Stand-in for the advapi32 logon functions (LogonUser, DuplicateTokenEx, CreateProcessAsUser,
// CreateProcessWithLogonW) and the local account database they check: accounts are kept in
// $JALRENIX_STUBS_HOME/accounts.json (salted PBKDF2 hashes), set with LocalAccounts.Set. A logon
// checks the password there; the processes and impersonated code then run as the Linux user.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;
using Stubs.Common;

namespace Stubs.Win32
{
  public static class Advapi32
  {
    public const int ERROR_INVALID_PARAMETER = 87, ERROR_LOGON_FAILURE = 1326, ERROR_INVALID_HANDLE = 6;
    public const int LOGON_WITH_PROFILE = 1, LOGON_NETCREDENTIALS_ONLY = 2;
    /// <summary>Tells a started process which stand-in account it was started for.</summary>
    public const string LogonVariable = "JALRENIX_STUBS_LOGON";

    public static bool LogonUser(string lpszUsername, string lpszDomain, IntPtr lpszPassword, int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken)
    {
      phToken = SafeAccessTokenHandle.InvalidHandle;
      if (dwLogonType < 2 || dwLogonType > 11 || dwLogonProvider < 0 || dwLogonProvider > 3) return Fail(ERROR_INVALID_PARAMETER);
      // The stub checks the password for every logon type, including 9 (new credentials), which
      // Windows accepts with any password.
      var acct = LocalAccounts.Check(lpszDomain, lpszUsername, lpszPassword);
      if (acct == null) return Fail(ERROR_LOGON_FAILURE);
      phToken = Tokens.Open(new Tokens.Token { Identity = acct.Identity(), Level = 2, Access = 0xF01FF });
      return true;
    }

    public static bool DuplicateTokenEx(SafeAccessTokenHandle hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes,
      int impersonationLevel, int tokenType, out SafeAccessTokenHandle phNewToken)
    {
      phNewToken = SafeAccessTokenHandle.InvalidHandle;
      var t = Tokens.Get(hExistingToken);
      if (t == null) return Fail(ERROR_INVALID_HANDLE);
      if (impersonationLevel < 0 || impersonationLevel > 3) return Fail(ERROR_INVALID_PARAMETER);
      // The stub ignores tokenType and lpTokenAttributes, and the new token only copies the
      // identity.
      phNewToken = Tokens.Open(new Tokens.Token { Identity = t.Identity, Level = impersonationLevel, Access = dwDesiredAccess == 0 ? t.Access : dwDesiredAccess });
      return true;
    }

    public static bool CreateProcessAsUser(SafeAccessTokenHandle hToken, ProcessStartInfo startInfo, out Process process)
    {
      process = null;
      var t = Tokens.Get(hToken);
      if (t == null) return Fail(ERROR_INVALID_HANDLE);
      process = Start(startInfo, t.Identity.Name);
      return true;
    }

    public static bool CreateProcessWithLogonW(string lpUsername, string lpDomain, IntPtr lpPassword, int dwLogonFlags, ProcessStartInfo startInfo, out Process process)
    {
      process = null;
      var acct = LocalAccounts.Check(lpDomain, lpUsername, lpPassword);
      // LOGON_NETCREDENTIALS_ONLY: the process runs as the caller, the account is for the network only.
      if (acct == null && (dwLogonFlags & LOGON_NETCREDENTIALS_ONLY) == 0) return Fail(ERROR_LOGON_FAILURE);
      process = Start(startInfo, (dwLogonFlags & LOGON_NETCREDENTIALS_ONLY) != 0 ? null : acct.Identity().Name);
      return true;
    }

    static Process Start(ProcessStartInfo psi, string logon)
    {
      psi.UseShellExecute = false;
      if (logon != null) psi.Environment[LogonVariable] = logon;
      return Process.Start(psi);
    }

    static bool Fail(int error)
    {
      Marshal.SetLastPInvokeError(error);
      return false;
    }
  }

  public static class LocalAccounts
  {
    internal sealed class Account
    {
      public string Name;
      public int Rid;
      public bool Admin;
      public WindowsIdentity Identity() => new WindowsIdentity(Name, MachineSid(Rid), Admin);
    }

    static string File_ => Path.Combine(StubsHome.Root, "accounts.json");
    static readonly JsonNodeOptions _opt = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

    /// <summary>Adds or changes a local (domain "", "." or the machine name) or domain account.</summary>
    public static void Set(string domain, string user, string password, bool admin = false)
    {
      Directory.CreateDirectory(StubsHome.Root);
      var salt = RandomNumberGenerator.GetBytes(16);
      StubsHome.Locked(File_, () =>
      {
        var all = ReadAll();
        var key = Key(domain, user);
        var rid = all[key] is JsonObject old ? (int)old["rid"] : 1000000 + all.Count;
        all[key] = new JsonObject { ["salt"] = Convert.ToBase64String(salt), ["hash"] = Convert.ToBase64String(Hash(password, salt)), ["rid"] = rid, ["admin"] = admin };
        StubsHome.WriteAtomic(File_, Encoding.UTF8.GetBytes(all.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
      });
    }

    public static bool Remove(string domain, string user) =>
      StubsHome.Locked(File_, () =>
      {
        var all = ReadAll();
        if (!all.Remove(Key(domain, user))) return false;
        StubsHome.WriteAtomic(File_, Encoding.UTF8.GetBytes(all.ToJsonString()));
        return true;
      });

    internal static Account Check(string domain, string user, IntPtr password)
    {
      var acct = ReadAll()[Key(domain, user)] as JsonObject;
      if (acct == null || password == IntPtr.Zero) return null;
      var hash = Hash(Marshal.PtrToStringUni(password), Convert.FromBase64String((string)acct["salt"]));
      return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String((string)acct["hash"])) ? ToAccount(Key(domain, user), acct) : null;
    }

    internal static Account Find(string qualifiedName)
    {
      var i = qualifiedName.IndexOf('\\');
      var key = i < 0 ? Key("", qualifiedName) : Key(qualifiedName.Substring(0, i), qualifiedName.Substring(i + 1));
      return ReadAll()[key] is JsonObject acct ? ToAccount(key, acct) : null;
    }

    static Account ToAccount(string key, JsonObject o) => new Account { Name = key, Rid = (int)o["rid"], Admin = (bool)o["admin"] };

    static string Key(string domain, string user)
    {
      if (string.IsNullOrEmpty(domain) || domain == ".") domain = Environment.MachineName;
      return domain.ToUpperInvariant() + "\\" + user;
    }

    static byte[] Hash(string password, byte[] salt) =>
      Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, 20000, HashAlgorithmName.SHA256, 32);

    static JsonObject ReadAll() =>
      File.Exists(File_) ? (JsonObject)JsonNode.Parse(File.ReadAllText(File_), _opt) : new JsonObject(_opt);

    /// <summary>This machine's account SIDs: S-1-5-21-a-b-c-rid, a-b-c from /etc/machine-id.</summary>
    internal static SecurityIdentifier MachineSid(long rid)
    {
      string id;
      try { id = File.ReadAllText("/etc/machine-id").Trim(); }
      catch (IOException) { id = Environment.MachineName; }
      var h = SHA256.HashData(Encoding.UTF8.GetBytes(id));
      return new SecurityIdentifier("S-1-5-21-" + BitConverter.ToUInt32(h, 0) + "-" + BitConverter.ToUInt32(h, 4) + "-" + BitConverter.ToUInt32(h, 8) + "-" + (uint)rid);
    }
  }
}
