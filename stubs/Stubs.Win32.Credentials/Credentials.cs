// Stand-in for the Windows Credential Manager (advapi32 CredRead, CredWrite, CredDelete,
// CredEnumerate): each user's credentials persist in $JALRENIX_STUBS_HOME/credman/<user>.json
// (owner-only). Failures return false and set the Win32 last error, as the API does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Stubs.Common;

namespace Stubs.Win32
{
  public enum CRED_TYPE
  {
    GENERIC = 1,
    DOMAIN_PASSWORD = 2,
    DOMAIN_CERTIFICATE = 3,
    DOMAIN_VISIBLE_PASSWORD = 4
  }

  public enum CRED_PERSIST
  {
    SESSION = 1,
    LOCAL_MACHINE = 2,
    ENTERPRISE = 3
  }

  public sealed class CREDENTIAL
  {
    public CRED_TYPE Type = CRED_TYPE.GENERIC;
    public string TargetName;
    public string Comment;
    public DateTime LastWritten;
    public byte[] CredentialBlob;
    public CRED_PERSIST Persist = CRED_PERSIST.LOCAL_MACHINE;
    public string TargetAlias;
    public string UserName;
  }

  public static class Credentials
  {
    public const int ERROR_NOT_FOUND = 1168, ERROR_INVALID_PARAMETER = 87, ERROR_NO_SUCH_LOGON_SESSION = 1312;
    public const int CRED_MAX_CREDENTIAL_BLOB_SIZE = 5 * 512;

    /// <summary>SESSION credentials live only as long as this process (the stand-in's logon session).</summary>
    static readonly JsonNodeOptions _opt = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
    static readonly JsonObject _session = new JsonObject(_opt);

    public static bool CredRead(string targetName, CRED_TYPE type, int flags, out CREDENTIAL credential)
    {
      credential = null;
      var key = Key(targetName, type);
      var o = (JsonObject)(Load()[key] ?? Session(s => s[key]?.DeepClone()));
      if (o == null) return Fail(ERROR_NOT_FOUND);
      credential = From(o);
      return true;
    }

    /// <summary>
    /// flags is ignored here, so the stored blob is always replaced; Windows CredWrite keeps the
    /// existing blob when given CRED_PRESERVE_CREDENTIAL_BLOB.
    /// </summary>
    public static bool CredWrite(CREDENTIAL credential, int flags)
    {
      if (credential == null || string.IsNullOrEmpty(credential.TargetName) || (credential.CredentialBlob?.Length ?? 0) > CRED_MAX_CREDENTIAL_BLOB_SIZE)
        return Fail(ERROR_INVALID_PARAMETER);
      var o = new JsonObject
      {
        ["Type"] = (int)credential.Type, ["TargetName"] = credential.TargetName, ["Comment"] = credential.Comment,
        ["LastWritten"] = DateTime.UtcNow.ToString("o"), ["Persist"] = (int)credential.Persist, ["TargetAlias"] = credential.TargetAlias,
        ["UserName"] = credential.UserName, ["CredentialBlob"] = credential.CredentialBlob == null ? null : Convert.ToBase64String(credential.CredentialBlob)
      };
      var key = Key(credential.TargetName, credential.Type);
      Update(all => all.Remove(key));
      Session(s => s.Remove(key));
      if (credential.Persist == CRED_PERSIST.SESSION) Session(s => s[key] = o);
      else Update(all => all[key] = o);
      return true;
    }

    public static bool CredDelete(string targetName, CRED_TYPE type, int flags)
    {
      var key = Key(targetName, type);
      bool found = Session(s => s.Remove(key));
      found |= Update(all => all.Remove(key));
      return found || Fail(ERROR_NOT_FOUND);
    }

    /// <summary>filter: null for all, or a target name prefix ending in '*'.</summary>
    public static bool CredEnumerate(string filter, int flags, out CREDENTIAL[] credentials)
    {
      credentials = null;
      if (filter != null && (filter.Length == 0 || filter.IndexOf('*') >= 0 && filter.IndexOf('*') != filter.Length - 1))
        return Fail(ERROR_INVALID_PARAMETER);
      var prefix = filter?.TrimEnd('*');
      var all = Load().Select(k => k.Value).Concat(Session(s => s.Select(k => k.Value.DeepClone()).ToList()))
        .Select(n => From((JsonObject)n))
        .Where(c => filter == null || (filter.EndsWith("*") ? c.TargetName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                                           : c.TargetName.Equals(filter, StringComparison.OrdinalIgnoreCase)))
        .ToArray();
      if (all.Length == 0) return Fail(ERROR_NOT_FOUND);
      credentials = all;
      return true;
    }

    static CREDENTIAL From(JsonObject o) => new CREDENTIAL
    {
      Type = (CRED_TYPE)(int)o["Type"], TargetName = (string)o["TargetName"], Comment = (string)o["Comment"],
      LastWritten = DateTime.Parse((string)o["LastWritten"], null, System.Globalization.DateTimeStyles.RoundtripKind),
      Persist = (CRED_PERSIST)(int)o["Persist"], TargetAlias = (string)o["TargetAlias"], UserName = (string)o["UserName"],
      CredentialBlob = o["CredentialBlob"] == null ? null : Convert.FromBase64String((string)o["CredentialBlob"])
    };

    static string Key(string target, CRED_TYPE type) => (int)type + ":" + target;

    static T Session<T>(Func<JsonObject, T> f)
    {
      lock (_session) return f(_session);
    }

    static string File_ => Path.Combine(StubsHome.Dir("credman"), Environment.UserName + ".json");

    static JsonObject Load() =>
      File.Exists(File_) ? (JsonObject)JsonNode.Parse(File.ReadAllText(File_), _opt) : new JsonObject(_opt);

    static T Update<T>(Func<JsonObject, T> change)
    {
      var file = File_;
      return StubsHome.Locked(file, () =>
      {
        var all = Load();
        var r = change(all);
        StubsHome.WriteAtomic(file, Encoding.UTF8.GetBytes(all.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
        return r;
      });
    }

    static bool Fail(int error)
    {
      Marshal.SetLastPInvokeError(error);
      return false;
    }
  }
}
