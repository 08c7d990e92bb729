// Stand-in for the Active Directory side of System.DirectoryServices (the ADSI LDAP provider): how
// ADsPaths, account names and AD's filter idioms map onto a plain LDAP server (Debian's slapd, see
// .ci/ldap-setup.sh), talked to through System.DirectoryServices.Protocols. Settings (environment):
//   JALRENIX_LDAP_SERVER    host[:port] of the domain's directory server; unset = no domain
//   JALRENIX_LDAP_BASE      the domain's naming context (default: the server's first namingContexts)
//   JALRENIX_LDAP_USER, JALRENIX_LDAP_PASSWORD  this machine's own domain account, used where Windows
//                           binds with the logged-on credentials (anonymous when unset)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.DirectoryServices;
using P = System.DirectoryServices.Protocols;

namespace Stubs.DirectoryServices
{
  /// <summary>An ADsPath taken apart: LDAP://[server/]DN, LDAP://server, LDAP://[server/]rootDSE.</summary>
  public sealed class LdapPath
  {
    public string Server;   // null: the domain of this machine
    public string Dn;       // null: the naming context of the server; "" for rootDSE
    public bool IsRootDse => Dn == "";

    public static LdapPath Parse(string path)
    {
      var p = new LdapPath();
      var s = path ?? "";
      if (s.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase)) s = s.Substring(7);
      else if (s.StartsWith("LDAP:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(5);
      var slash = -1;
      for (int i = 0; i < s.Length && slash < 0 && s[i] != '='; i++)
        if (s[i] == '\\') i++;
        else if (s[i] == '/') slash = i;
      if (slash >= 0) { p.Server = s.Substring(0, slash); s = s.Substring(slash + 1); }
      else if (s.Length > 0 && !s.Contains('=') && !s.Equals("rootDSE", StringComparison.OrdinalIgnoreCase)) { p.Server = s; s = ""; }
      p.Dn = s.Equals("rootDSE", StringComparison.OrdinalIgnoreCase) ? "" : s.Length == 0 ? null : s.Replace("\\/", "/");
      if (string.IsNullOrEmpty(p.Server)) p.Server = null;
      return p;
    }

    public string ToPath(string dn) => "LDAP://" + (Server != null ? Server + "/" : "") + dn;
  }

  /// <summary>One entry as read: its DN (AD spelling) and its values by attribute name.</summary>
  public sealed class LdapEntry
  {
    public string Dn;
    public Dictionary<string, List<object>> Values = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
  }

  public static class Ldap
  {
    public const int E_OPERATIONS = unchecked((int)0x80072020), E_NO_SUCH_OBJECT = unchecked((int)0x80072030),
      E_LOGON_FAILURE = unchecked((int)0x8007052E), E_SERVER_DOWN = unchecked((int)0x8007203A),
      E_NO_DOMAIN = unchecked((int)0x8007054B), E_ACCESS_DENIED = unchecked((int)0x80070005);

    static readonly HashSet<string> Binary = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      { "objectSid", "objectGUID", "tokenGroups", "nTSecurityDescriptor", "jpegPhoto", "thumbnailPhoto", "userCertificate", "sIDHistory" };
    static readonly HashSet<string> Integer = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      { "userAccountControl", "groupType", "sAMAccountType", "primaryGroupID", "instanceType", "systemFlags", "adminCount", "badPwdCount", "logonCount", "trustDirection", "trustType", "trustAttributes" };
    static readonly HashSet<string> Large = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      { "pwdLastSet", "lastLogon", "lastLogonTimestamp", "badPasswordTime", "accountExpires", "lockoutTime" };
    static readonly HashSet<string> DnValued = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      { "member", "memberOf", "manager", "directReports", "objectCategory", "managedBy", "owner", "seeAlso", "namingContexts", "defaultNamingContext", "distinguishedName", "entryDN" };
    /// <summary>Made by the stand-in from what slapd has, as AD makes them.</summary>
    static readonly HashSet<string> Made = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      { "name", "distinguishedName", "adspath", "objectGUID", "tokenGroups", "defaultNamingContext", "memberOf", "directReports" };
    /// <summary>AD's back links: made from the forward links (member, manager) when asked for.</summary>
    public static readonly Dictionary<string, string> BackLinks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
      { { "memberOf", "member" }, { "directReports", "manager" } };

    public static string ConfiguredServer => Environment.GetEnvironmentVariable("JALRENIX_LDAP_SERVER");

    static readonly ConcurrentDictionary<string, string> _bases = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>host and port for a server name of a path or context: the domain's names (DNS,
    /// NetBIOS) and no name mean the configured server, any other name is a host[:port] itself.</summary>
    public static string Endpoint(string server)
    {
      var conf = ConfiguredServer;
      if (string.IsNullOrEmpty(server) || (!string.IsNullOrEmpty(conf) && IsDomainName(server)))
      {
        if (string.IsNullOrEmpty(conf)) throw Com(E_NO_DOMAIN, "The specified domain either does not exist or could not be contacted.");
        return conf;
      }
      return server;
    }

    static bool IsDomainName(string name)
    {
      if (name.Equals(ConfiguredServer, StringComparison.OrdinalIgnoreCase)) return true;
      var dns = DomainName(null);
      return name.Equals(dns, StringComparison.OrdinalIgnoreCase) || name.Equals(dns.Split('.')[0], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The naming context of a server (null: the domain's).</summary>
    public static string BaseDn(string server)
    {
      var conf = ConfiguredServer;
      var ep = string.IsNullOrEmpty(server) ? conf : server;
      if (string.IsNullOrEmpty(ep)) throw Com(E_NO_DOMAIN, "The specified domain either does not exist or could not be contacted.");
      var env = Environment.GetEnvironmentVariable("JALRENIX_LDAP_BASE");
      if (ep.Equals(conf, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(env)) return AdDn(env);
      return _bases.GetOrAdd(ep, e =>
      {
        using (var c = Connect(e, null, null, anonymous: true))
        {
          var root = SearchRaw(c, "", "(objectClass=*)", P.SearchScope.Base, new[] { "namingContexts" }, 0, 0).FirstOrDefault();
          List<object> nc = null;
          if (root == null || !root.Values.TryGetValue("namingContexts", out nc) || nc.Count == 0)
            throw Com(E_NO_SUCH_OBJECT, "The server has no naming context.");
          return (string)nc[0];
        }
      });
    }

    /// <summary>DNS name of a naming context: DC=jalrenix,DC=test is jalrenix.test.</summary>
    public static string DomainName(string server) =>
      string.Join(".", SplitDn(BaseDn(server)).Where(r => r.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(r => r.Substring(3)));

    /// <summary>Opens a bound connection. No user: this machine's account (the setting) or anonymous.
    /// A user may be a DN, a sAMAccountName (also DOMAIN\name) or a userPrincipalName.</summary>
    public static P.LdapConnection Connect(string endpoint, string user, string password, bool anonymous = false)
    {
      if (!anonymous && user == null && password == null)
      {
        user = Environment.GetEnvironmentVariable("JALRENIX_LDAP_USER");
        password = Environment.GetEnvironmentVariable("JALRENIX_LDAP_PASSWORD");
        anonymous = string.IsNullOrEmpty(user);
      }
      var i = endpoint.LastIndexOf(':');
      var host = i > 0 ? endpoint.Substring(0, i) : endpoint;
      var port = i > 0 && int.TryParse(endpoint.Substring(i + 1), out var pt) ? pt : 389;
      var c = new P.LdapConnection(new P.LdapDirectoryIdentifier(host, port));
      c.SessionOptions.ProtocolVersion = 3;
      c.SessionOptions.ReferralChasing = P.ReferralChasingOptions.None;
      c.Timeout = TimeSpan.FromSeconds(30);
      try
      {
        if (anonymous) { c.AuthType = P.AuthType.Anonymous; c.Bind(); return c; }
        var dn = ResolveDn(endpoint, user);
        // An empty password would be an unauthenticated bind: AD refuses those as a logon failure.
        if (dn == null || string.IsNullOrEmpty(password)) throw new P.LdapException(49, "Invalid Credentials");
        c.AuthType = P.AuthType.Basic;
        c.Bind(new NetworkCredential(dn, password));
        // AD refuses the logon of a disabled account (userAccountControl bit 2); slapd does not know it.
        var me = SearchRaw(c, dn, "(objectClass=*)", P.SearchScope.Base, new[] { "userAccountControl" }, 0, 0).FirstOrDefault();
        if (me != null && me.Values.TryGetValue("userAccountControl", out var uac) && uac.Count > 0 && ((int)uac[0] & 2) != 0)
          throw new P.LdapException(49, "Account disabled");
        return c;
      }
      catch (Exception ex)
      {
        c.Dispose();
        throw Map(ex);
      }
    }

    static readonly ConcurrentDictionary<string, string> _dns = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The DN of an account name, looked up anonymously (sAMAccountName, userPrincipalName).</summary>
    public static string ResolveDn(string endpoint, string user)
    {
      if (string.IsNullOrEmpty(user)) return null;
      if (user.Contains('=')) return user;
      var name = user.Contains('\\') ? user.Substring(user.IndexOf('\\') + 1) : user;
      if (_dns.TryGetValue(endpoint + "|" + name, out var known)) return known;
      using (var c = Connect(endpoint, null, null, anonymous: true))
      {
        var e = SearchRaw(c, BaseDn(endpoint), string.Format("(|(sAMAccountName={0})(userPrincipalName={0}))", Escape(name)),
          P.SearchScope.Subtree, new[] { "1.1" }, 2, 0);
        if (e.Count != 1) return null;
        return _dns[endpoint + "|" + name] = e[0].Dn;
      }
    }

    /// <summary>A search as ADSI does it: AD filter idioms translated, AD's made attributes added.</summary>
    public static List<LdapEntry> Search(P.LdapConnection c, string endpoint, string baseDn, string filter, P.SearchScope scope,
      ICollection<string> attrs, int sizeLimit = 0, int pageSize = 0)
    {
      var all = attrs == null || attrs.Count == 0;
      var want = all ? new List<string> { "*", "entryUUID" }
        : attrs.Select(a => a.Split(';')[0]).Where(a => !Made.Contains(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      if (!all && attrs.Any(a => a.Equals("objectGUID", StringComparison.OrdinalIgnoreCase))) want.Add("entryUUID");
      if (baseDn == "") want.AddRange(new[] { "namingContexts", "+" });
      if (want.Count == 0) want.Add("1.1");
      var list = SearchRaw(c, baseDn, Translate(filter, endpoint), scope, want.ToArray(), sizeLimit, pageSize);
      foreach (var e in list) Complete(e, all ? null : attrs);
      if (!all)
        foreach (var link in BackLinks.Where(b => attrs.Contains(b.Key, StringComparer.OrdinalIgnoreCase)))
          foreach (var e in list.Where(x => x.Dn.Length > 0))
            e.Values[link.Key] = SearchRaw(c, BaseDn(endpoint), "(" + link.Value + "=" + Escape(e.Dn) + ")", P.SearchScope.Subtree, new[] { "1.1" }, 0, 0)
              .Select(x => (object)x.Dn).ToList();
      return list;
    }

    static void Complete(LdapEntry e, ICollection<string> attrs)
    {
      bool Want(string n) => attrs == null || attrs.Any(a => a.Equals(n, StringComparison.OrdinalIgnoreCase));
      if (e.Dn.Length > 0)
      {
        if (Want("name")) e.Values["name"] = new List<object> { RdnValue(e.Dn) };
        if (Want("distinguishedName")) e.Values["distinguishedName"] = new List<object> { e.Dn };
      }
      if (e.Values.TryGetValue("entryUUID", out var u) && Guid.TryParse((string)u[0], out var g) && Want("objectGUID"))
        e.Values["objectGUID"] = new List<object> { g.ToByteArray() };
      if (e.Dn.Length == 0 && e.Values.TryGetValue("namingContexts", out var nc))
        e.Values["defaultNamingContext"] = new List<object> { nc[0] };
    }

    public static List<LdapEntry> SearchRaw(P.LdapConnection c, string baseDn, string filter, P.SearchScope scope, string[] attrs, int sizeLimit, int pageSize)
    {
      var result = new List<LdapEntry>();
      var req = new P.SearchRequest(baseDn, filter, scope, attrs) { SizeLimit = sizeLimit };
      var page = pageSize > 0 ? new P.PageResultRequestControl(pageSize) : null;
      if (page != null) req.Controls.Add(page);
      try
      {
        while (true)
        {
          P.SearchResponse resp;
          try { resp = (P.SearchResponse)c.SendRequest(req); }
          catch (P.DirectoryOperationException ex) when (ex.Response is P.SearchResponse r && r.ResultCode == P.ResultCode.SizeLimitExceeded) { resp = r; }
          foreach (P.SearchResultEntry se in resp.Entries) result.Add(Read(se));
          var pr = resp.Controls.OfType<P.PageResultResponseControl>().FirstOrDefault();
          if (page == null || pr == null || pr.Cookie == null || pr.Cookie.Length == 0 || resp.ResultCode == P.ResultCode.SizeLimitExceeded) break;
          page.Cookie = pr.Cookie;
        }
      }
      catch (Exception ex) { throw Map(ex); }
      return result;
    }

    static LdapEntry Read(P.SearchResultEntry se)
    {
      var e = new LdapEntry { Dn = AdDn(se.DistinguishedName) };
      foreach (string name in se.Attributes.AttributeNames)
      {
        var n = name.Split(';')[0];
        var raw = (byte[][])se.Attributes[name].GetValues(typeof(byte[]));
        e.Values[n] = raw.Select(b => Value(n, b)).ToList();
      }
      return e;
    }

    static readonly UTF8Encoding _strict = new UTF8Encoding(false, true);

    /// <summary>An LDAP value typed as ADSI gives it: byte[], int, long or string (DNs in AD spelling).</summary>
    public static object Value(string attr, byte[] b)
    {
      if (Binary.Contains(attr)) return b;
      string s;
      try { s = _strict.GetString(b); } catch (ArgumentException) { return b; }
      if (Integer.Contains(attr) && long.TryParse(s, out var l)) return unchecked((int)l);
      if (Large.Contains(attr) && long.TryParse(s, out var ll)) return ll;
      return DnValued.Contains(attr) ? AdDn(s) : s;
    }

    /// <summary>An LDAP value to send: strings, numbers (AD's INTEGER is signed 32 bit), byte[].</summary>
    public static object ToLdap(object v) => v switch
    {
      byte[] b => b,
      bool f => f ? "TRUE" : "FALSE",
      uint u => unchecked((int)u).ToString(),
      DateTime d => d.ToUniversalTime().ToString("yyyyMMddHHmmss.0Z"),
      Guid g => g.ToByteArray(),
      _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>AD's server-side filter idioms slapd lacks: objectCategory by class name, objectSid in
    /// its string form, distinguishedName as a filter attribute.</summary>
    public static string Translate(string filter, string endpoint)
    {
      if (string.IsNullOrWhiteSpace(filter)) return "(objectClass=*)";
      filter = filter.Trim();
      if (!filter.StartsWith("(")) filter = "(" + filter + ")";
      var at = 0;
      filter = Tidy(filter, ref at);
      return Regex.Replace(filter, @"\(\s*([A-Za-z][A-Za-z0-9-]*)\s*=([^()]*)\)", m =>
      {
        var a = m.Groups[1].Value; var v = m.Groups[2].Value;
        if (a.Equals("objectCategory", StringComparison.OrdinalIgnoreCase) && !v.Contains('=') && !v.Contains('*'))
          return "(objectCategory=CN=" + CategoryCn(v) + ",CN=Schema,CN=Configuration," + BaseDn(endpoint) + ")";
        if (a.Equals("objectSid", StringComparison.OrdinalIgnoreCase) && v.StartsWith("S-", StringComparison.OrdinalIgnoreCase))
        {
          var sid = SidBytes(v);
          return sid == null ? m.Value : "(objectSid=" + string.Concat(sid.Select(x => "\\" + x.ToString("x2"))) + ")";
        }
        if (a.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase)) return "(entryDN=" + v + ")";
        return m.Value;
      });
    }

    /// <summary>Drops the redundant parentheses Windows' filter parser accepts and libldap refuses:
    /// ((&amp;(a=1))) is (&amp;(a=1)).</summary>
    static string Tidy(string f, ref int i)
    {
      while (i < f.Length && f[i] == ' ') i++;
      if (i >= f.Length || f[i] != '(') throw Com(E_OPERATIONS, "The search filter is invalid.");
      i++;
      string r;
      if (f[i] == '(') r = Tidy(f, ref i);
      else if (f[i] == '&' || f[i] == '|' || f[i] == '!')
      {
        var sb = new StringBuilder("(").Append(f[i++]);
        while (i < f.Length && f[i] != ')') { sb.Append(Tidy(f, ref i)); while (i < f.Length && f[i] == ' ') i++; }
        r = sb.Append(')').ToString();
      }
      else
      {
        var start = i;
        while (i < f.Length && f[i] != ')') i += f[i] == '\\' ? 2 : 1;
        r = "(" + f.Substring(start, i - start) + ")";
      }
      while (i < f.Length && f[i] == ' ') i++;
      if (i >= f.Length || f[i] != ')') throw Com(E_OPERATIONS, "The search filter is invalid.");
      i++;
      return r;
    }

    /// <summary>AD's objectCategory short names: user is Person, organizationalUnit is Organizational-Unit.</summary>
    static string CategoryCn(string name)
    {
      if (name.Equals("user", StringComparison.OrdinalIgnoreCase)) return "Person";
      var s = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", "-");
      return char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    /// <summary>S-1-5-21-... to the binary form objectSid holds.</summary>
    public static byte[] SidBytes(string sid)
    {
      var p = sid.Split('-');
      if (p.Length < 3 || !byte.TryParse(p[1], out var rev) || !long.TryParse(p[2], out var auth)) return null;
      var subs = new List<uint>();
      foreach (var s in p.Skip(3)) { if (!uint.TryParse(s, out var u)) return null; subs.Add(u); }
      var b = new byte[8 + 4 * subs.Count];
      b[0] = rev; b[1] = (byte)subs.Count;
      for (int i = 0; i < 6; i++) b[2 + i] = (byte)(auth >> (8 * (5 - i)));
      for (int i = 0; i < subs.Count; i++) BitConverter.TryWriteBytes(b.AsSpan(8 + 4 * i), subs[i]);
      return b;
    }

    /// <summary>The security groups an account is in, nested ones too (AD's tokenGroups), as SIDs.</summary>
    public static List<object> TokenGroups(P.LdapConnection c, string endpoint, string dn)
    {
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var sids = new List<object>();
      var todo = new Queue<string>();
      todo.Enqueue(dn);
      while (todo.Count > 0)
        foreach (var g in SearchRaw(c, BaseDn(endpoint), "(&(objectClass=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(member=" + Escape(todo.Dequeue()) + "))",
          P.SearchScope.Subtree, new[] { "objectSid" }, 0, 0))
          if (seen.Add(g.Dn))
          {
            todo.Enqueue(g.Dn);
            if (g.Values.TryGetValue("objectSid", out var s)) sids.Add(s[0]);
          }
      return sids;
    }

    /// <summary>Escapes a value for an LDAP filter.</summary>
    public static string Escape(string v)
    {
      var sb = new StringBuilder();
      foreach (var ch in v)
        if (ch == '\\' || ch == '*' || ch == '(' || ch == ')' || ch == '\0') sb.Append('\\').Append(((int)ch).ToString("x2"));
        else sb.Append(ch);
      return sb.ToString();
    }

    /// <summary>The RDNs of a DN (split at unescaped commas).</summary>
    public static List<string> SplitDn(string dn)
    {
      var r = new List<string>();
      if (string.IsNullOrEmpty(dn)) return r;
      var start = 0;
      for (int i = 0; i < dn.Length; i++)
        if (dn[i] == '\\') i++;
        else if (dn[i] == ',') { r.Add(dn.Substring(start, i - start).Trim()); start = i + 1; }
      r.Add(dn.Substring(start).Trim());
      return r;
    }

    /// <summary>A DN in AD's spelling: attribute types upper case (CN=, OU=, DC=).</summary>
    public static string AdDn(string dn) =>
      string.Join(",", SplitDn(dn).Select(r => r.IndexOf('=') is var i && i > 0 ? r.Substring(0, i).ToUpperInvariant() + r.Substring(i) : r));

    public static string ParentDn(string dn)
    {
      var r = SplitDn(dn);
      return r.Count > 1 ? string.Join(",", r.Skip(1)) : null;
    }

    static string RdnValue(string dn)
    {
      var r = SplitDn(dn)[0];
      var v = r.Substring(r.IndexOf('=') + 1);
      return Regex.Replace(v, @"\\(.)", "$1");
    }

    /// <summary>LDAP failures as the COM errors ADSI reports.</summary>
    public static Exception Map(Exception ex)
    {
      if (ex is DirectoryServicesCOMException || ex is COMException) return ex;
      int code = ex is P.LdapException le ? le.ErrorCode
        : ex is P.DirectoryOperationException de && de.Response != null ? (int)de.Response.ResultCode : -1;
      var msg = ex is P.DirectoryOperationException d2 && !string.IsNullOrEmpty(d2.Response?.ErrorMessage) ? d2.Response.ErrorMessage : ex.Message;
      switch (code)
      {
        case 32: return Com(E_NO_SUCH_OBJECT, "There is no such object on the server.", code, msg);
        case 49: return Com(E_LOGON_FAILURE, "The user name or password is incorrect.", code, msg);
        case 50: return Com(E_ACCESS_DENIED, "Access is denied.", code, msg);
        case 81: case 91: return Com(E_SERVER_DOWN, "The server is not operational.", code, msg);
        case -1: return ex;
        default: return Com(E_OPERATIONS, "An operations error occurred.", code, msg);
      }
    }

    public static DirectoryServicesCOMException Com(int hr, string message, int extended = 0, string extendedMessage = null) =>
      new DirectoryServicesCOMException(message, hr, extended, extendedMessage);
  }
}
