// Stand-in for System.DirectoryServices.AccountManagement (PrincipalContext, Principal, User-, Group-,
// ComputerPrincipal, PrincipalSearcher). A Domain context is the directory of Stubs.DirectoryServices
// (JALRENIX_LDAP_* settings): accounts are user, computer and group objects, credentials are checked
// by an LDAP bind. A Machine context is this computer: accounts from /etc/passwd and /etc/group (SIDs
// S-1-5-21-<machine>-rid as Stubs.Security.Principal.Windows makes them: users 1000+uid, groups
// 2000000+gid), credentials checked by Stubs.Win32.Advapi32.LogonUser against the stand-in's accounts.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Stubs.DirectoryServices;
using P = System.DirectoryServices.Protocols;

namespace System.DirectoryServices.AccountManagement
{
  public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }
  [Flags] public enum ContextOptions { Negotiate = 1, SimpleBind = 2, SecureSocketLayer = 4, Signing = 8, Sealing = 16, ServerBind = 32 }
  public enum IdentityType { SamAccountName = 0, Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

  public class PrincipalContext : IDisposable
  {
    internal static readonly string[] Attrs = { "objectClass", "sAMAccountName", "objectSid", "cn", "userAccountControl" };
    internal readonly string Endpoint, Password;

    public PrincipalContext(ContextType contextType) : this(contextType, null, null, null) { }
    public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null) { }

    public PrincipalContext(ContextType contextType, string name, string userName, string password)
    {
      ContextType = contextType; Name = name; UserName = userName; Password = password;
      // A Machine context opens no connection and checks nothing here. The name, userName and
      // password are stored, but the accounts are always read from this computer's files. In .NET,
      // the name of a Machine context picks the computer to connect to.
      if (contextType == ContextType.Machine) return;
      try
      {
        Endpoint = Ldap.Endpoint(name);
        using (Connect()) { }
      }
      catch (DirectoryServicesCOMException ex) when (ex.ErrorCode == Ldap.E_LOGON_FAILURE)
      {
        throw new System.Security.Authentication.AuthenticationException(ex.Message, ex);
      }
      catch (DirectoryServicesCOMException ex)
      {
        throw new PrincipalServerDownException("The server could not be contacted.", ex);
      }
    }

    public ContextType ContextType { get; }
    public string Name { get; }
    public string UserName { get; }
    public string ConnectedServer => Endpoint ?? Environment.MachineName;

    public bool ValidateCredentials(string userName, string password) => ValidateCredentials(userName, password, ContextOptions.Negotiate);

    /// <summary>True when the account exists, is enabled and the password is right.</summary>
    public bool ValidateCredentials(string userName, string password, ContextOptions options)
    {
      // The options argument is never read, so both context kinds ignore it. In .NET it selects
      // the bind method, such as Negotiate or SimpleBind, and whether SSL, signing or sealing is
      // used.
      if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)) return false;
      if (ContextType == ContextType.Machine)
      {
        var i = userName.IndexOf('\\');
        var ptr = Marshal.StringToHGlobalUni(password);
        try
        {
          var ok = Stubs.Win32.Advapi32.LogonUser(i < 0 ? userName : userName.Substring(i + 1), i < 0 ? "." : userName.Substring(0, i), ptr, 2, 0, out var token);
          token.Dispose();
          return ok;
        }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
      }
      try { using (Ldap.Connect(Endpoint, userName, password)) return true; }
      catch (DirectoryServicesCOMException ex) when (ex.ErrorCode == Ldap.E_LOGON_FAILURE) { return false; }
      catch (DirectoryServicesCOMException ex) { throw new PrincipalServerDownException("The server could not be contacted.", ex); }
    }

    internal P.LdapConnection Connect() => Ldap.Connect(Endpoint, UserName, Password);

    internal List<LdapEntry> Search(string filter, string baseDn = null, P.SearchScope scope = P.SearchScope.Subtree)
    {
      using (var c = Connect())
        return Ldap.Search(c, Endpoint, baseDn ?? Ldap.BaseDn(Endpoint), filter, scope, Attrs);
    }

    internal string PathOf(string dn) => "LDAP://" + (Name != null ? Name + "/" : "") + dn;

    /// <summary>
    /// Dispose does nothing, and each search opens and closes its own connection, so the context
    /// stays usable after disposal. In .NET, later calls on a disposed context throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() { }
  }

  public abstract class Principal : IDisposable
  {
    protected Principal() { }

    public PrincipalContext Context { get; internal set; }
    public ContextType ContextType => Context.ContextType;
    public string SamAccountName { get; set; }
    public SecurityIdentifier Sid { get; internal set; }
    public string Name { get; internal set; }
    public string DistinguishedName { get; internal set; }
    internal int Gid;

    /// <summary>The directory entry of a domain account (a Machine account has none here).</summary>
    public object GetUnderlyingObject() =>
      DistinguishedName == null ? null : new DirectoryEntry(Context.PathOf(DistinguishedName), Context.UserName, Context.Password);

    public override string ToString() => Name;

    public static Principal FindByIdentity(PrincipalContext context, string identityValue) => Find<Principal>(context, null, identityValue);
    public static Principal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => Find<Principal>(context, identityType, identityValue);

    internal static T Find<T>(PrincipalContext ctx, IdentityType? type, string value) where T : Principal
    {
      if (ctx == null) throw new ArgumentNullException(nameof(ctx));
      if (value == null) throw new ArgumentNullException(nameof(value));
      var found = ctx.ContextType == ContextType.Machine
        ? Local.All(ctx).OfType<T>().Where(p => Local.Matches(p, type, value)).ToList()
        : ctx.Search("(&" + ClassFilter(typeof(T)) + IdFilter(type, value) + ")").Select(e => Create(ctx, e)).OfType<T>().ToList();
      if (found.Count > 1) throw new MultipleMatchesException("Multiple principals contain a matching Identity.");
      return found.FirstOrDefault();
    }

    static string IdFilter(IdentityType? type, string v)
    {
      var sam = v.Contains('\\') ? v.Substring(v.IndexOf('\\') + 1) : v;
      var e = Ldap.Escape(v);
      switch (type)
      {
        case IdentityType.SamAccountName: return "(sAMAccountName=" + Ldap.Escape(sam) + ")";
        case IdentityType.Name: return "(cn=" + e + ")";
        case IdentityType.UserPrincipalName: return "(userPrincipalName=" + e + ")";
        case IdentityType.DistinguishedName: return "(distinguishedName=" + e + ")";
        case IdentityType.Sid: return "(objectSid=" + e + ")";
        case IdentityType.Guid: return "(entryUUID=" + e + ")";
      }
      return "(|(sAMAccountName=" + Ldap.Escape(sam) + ")(userPrincipalName=" + e + ")(cn=" + e + ")"
        + (v.Contains('=') ? "(distinguishedName=" + e + ")" : "")
        + (v.StartsWith("S-", StringComparison.OrdinalIgnoreCase) ? "(objectSid=" + e + ")" : "")
        + (Guid.TryParse(v, out var g) ? "(entryUUID=" + g + ")" : "") + ")";
    }

    internal static string ClassFilter(Type t) =>
      t == typeof(GroupPrincipal) ? "(objectClass=group)"
      : t == typeof(ComputerPrincipal) ? "(objectClass=computer)"
      : t == typeof(UserPrincipal) ? "(&(objectClass=user)(!(objectClass=computer)))"
      : "(|(objectClass=user)(objectClass=group))";

    /// <summary>The principal for a directory entry; null for objects that are no security principals.</summary>
    internal static Principal Create(PrincipalContext ctx, LdapEntry e)
    {
      bool Is(string c) => e.Values.TryGetValue("objectClass", out var oc) && oc.Any(o => c.Equals(o as string, StringComparison.OrdinalIgnoreCase));
      Principal p = Is("group") ? new GroupPrincipal(ctx) : Is("computer") ? new ComputerPrincipal(ctx) : Is("user") ? new UserPrincipal(ctx) : null;
      if (p == null) return null;
      object First(string n) => e.Values.TryGetValue(n, out var v) && v.Count > 0 ? v[0] : null;
      p.DistinguishedName = e.Dn;
      p.SamAccountName = First("sAMAccountName") as string;
      p.Name = First("cn") as string;
      if (First("objectSid") is byte[] sid) p.Sid = new SecurityIdentifier(sid, 0);
      if (p is AuthenticablePrincipal ap && First("userAccountControl") is int uac) ap.Enabled = (uac & 2) == 0;
      return p;
    }

    public void Dispose() { }
  }

  public abstract class AuthenticablePrincipal : Principal
  {
    public bool? Enabled { get; set; }
  }

  public class UserPrincipal : AuthenticablePrincipal
  {
    public UserPrincipal(PrincipalContext context) { Context = context ?? throw new ArgumentNullException(nameof(context)); }
    public static new UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) => Find<UserPrincipal>(context, null, identityValue);
    public static new UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => Find<UserPrincipal>(context, identityType, identityValue);
  }

  public class ComputerPrincipal : AuthenticablePrincipal
  {
    public ComputerPrincipal(PrincipalContext context) { Context = context ?? throw new ArgumentNullException(nameof(context)); }
    public static new ComputerPrincipal FindByIdentity(PrincipalContext context, string identityValue) => Find<ComputerPrincipal>(context, null, identityValue);
    public static new ComputerPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => Find<ComputerPrincipal>(context, identityType, identityValue);
  }

  public class GroupPrincipal : Principal
  {
    public GroupPrincipal(PrincipalContext context) { Context = context ?? throw new ArgumentNullException(nameof(context)); }
    public static new GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) => Find<GroupPrincipal>(context, null, identityValue);
    public static new GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => Find<GroupPrincipal>(context, identityType, identityValue);

    public PrincipalSearchResult<Principal> GetMembers() => GetMembers(false);

    /// <summary>The member principals; recursive: the users and computers of nested groups as well,
    /// without the groups themselves.</summary>
    public PrincipalSearchResult<Principal> GetMembers(bool recursive)
    {
      var result = new List<Principal>();
      // In a Machine context the recursive flag is not used, and only users are returned, never
      // groups. In .NET, a local group's members can include other groups, which recursive
      // expands.
      if (Context.ContextType == ContextType.Machine) result.AddRange(Local.Members(this));
      else Members(DistinguishedName, recursive, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { DistinguishedName }, result);
      return new PrincipalSearchResult<Principal>(result);
    }

    void Members(string dn, bool recursive, HashSet<string> seen, List<Principal> result)
    {
      List<LdapEntry> group;
      using (var c = Context.Connect())
        group = Ldap.Search(c, Context.Endpoint, dn, "(objectClass=*)", P.SearchScope.Base, new[] { "member" });
      var members = group.Count > 0 && group[0].Values.TryGetValue("member", out var m) ? m : new List<object>();
      foreach (string mdn in members)
      {
        if (!seen.Add(mdn)) continue;
        LdapEntry e;
        try { e = Context.Search("(objectClass=*)", mdn, P.SearchScope.Base).FirstOrDefault(); }
        catch (DirectoryServicesCOMException ex) when (ex.ErrorCode == Ldap.E_NO_SUCH_OBJECT) { continue; }
        var p = e == null ? null : Create(Context, e);
        if (p is GroupPrincipal && recursive) Members(mdn, true, seen, result);
        else if (p != null) result.Add(p);
      }
    }
  }

  public class PrincipalSearcher : IDisposable
  {
    public PrincipalSearcher() { }
    public PrincipalSearcher(Principal queryFilter) { QueryFilter = queryFilter; }

    /// <summary>Query by example: the kind of principal and, when set, its SamAccountName (* wildcards).</summary>
    public Principal QueryFilter { get; set; }

    public PrincipalSearchResult<Principal> FindAll()
    {
      var q = QueryFilter ?? throw new InvalidOperationException("A query filter must be set.");
      var sam = q.SamAccountName;
      if (q.Context.ContextType == ContextType.Machine)
        return new PrincipalSearchResult<Principal>(Local.All(q.Context).Where(p => p.GetType() == q.GetType()
          && (sam == null || System.Text.RegularExpressions.Regex.IsMatch(p.SamAccountName,
            "^" + string.Join(".*", sam.Split('*').Select(System.Text.RegularExpressions.Regex.Escape)) + "$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))).ToList());
      var f = "(&" + Principal.ClassFilter(q.GetType()) + (sam == null ? "" : "(sAMAccountName=" + string.Join("*", sam.Split('*').Select(Ldap.Escape)) + ")") + ")";
      return new PrincipalSearchResult<Principal>(q.Context.Search(f).Select(e => Principal.Create(q.Context, e)).Where(p => p != null).ToList());
    }

    public Principal FindOne() => FindAll().FirstOrDefault();
    public void Dispose() { }
  }

  public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
  {
    readonly List<T> _list;
    internal PrincipalSearchResult(List<T> list) { _list = list; }
    public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    public void Dispose() { }
  }

  /// <summary>The accounts of this computer: /etc/passwd and /etc/group.</summary>
  static class Local
  {
    internal static List<Principal> All(PrincipalContext ctx)
    {
      var all = new List<Principal>();
      // Every local user is reported with Enabled true, whatever the state of its password or
      // shell. In .NET, Enabled reflects the account flags stored on the computer.
      foreach (var f in Lines("/etc/passwd"))
        if (f.Length > 3 && int.TryParse(f[2], out var uid))
          all.Add(new UserPrincipal(ctx) { SamAccountName = f[0], Name = f[0], Sid = MachineSid(1000 + uid), Gid = int.TryParse(f[3], out var g) ? g : -1, Enabled = true });
      foreach (var f in Lines("/etc/group"))
        if (f.Length > 2 && int.TryParse(f[2], out var gid))
          all.Add(new GroupPrincipal(ctx) { SamAccountName = f[0], Name = f[0], Sid = MachineSid(2000000 + gid), Gid = gid });
      return all;
    }

    internal static bool Matches(Principal p, IdentityType? type, string v)
    {
      var name = v.Contains('\\') ? v.Substring(v.IndexOf('\\') + 1) : v;
      bool Name() => string.Equals(p.SamAccountName, name, StringComparison.OrdinalIgnoreCase);
      bool Sid() => string.Equals(p.Sid?.Value, v, StringComparison.OrdinalIgnoreCase);
      switch (type)
      {
        case IdentityType.SamAccountName: case IdentityType.Name: return Name();
        case IdentityType.Sid: return Sid();
        case null: return Name() || Sid();
        default: return false;
      }
    }

    /// <summary>The users listed in the group and those with it as primary group.</summary>
    internal static IEnumerable<Principal> Members(GroupPrincipal g)
    {
      var listed = Lines("/etc/group").Where(f => f.Length > 3 && f[0] == g.SamAccountName)
        .SelectMany(f => f[3].Split(',', StringSplitOptions.RemoveEmptyEntries)).ToHashSet();
      return All(g.Context).OfType<UserPrincipal>().Where(u => listed.Contains(u.SamAccountName) || u.Gid == g.Gid);
    }

    static IEnumerable<string[]> Lines(string file) =>
      File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split(':')) : Enumerable.Empty<string[]>();

    /// <summary>S-1-5-21-a-b-c-rid, a-b-c from /etc/machine-id (as Stubs.Security.Principal.Windows).</summary>
    static SecurityIdentifier MachineSid(long rid)
    {
      string id;
      try { id = File.ReadAllText("/etc/machine-id").Trim(); }
      catch (IOException) { id = Environment.MachineName; }
      var h = SHA256.HashData(Encoding.UTF8.GetBytes(id));
      return new SecurityIdentifier("S-1-5-21-" + BitConverter.ToUInt32(h, 0) + "-" + BitConverter.ToUInt32(h, 4) + "-" + BitConverter.ToUInt32(h, 8) + "-" + (uint)rid);
    }
  }

  public class MultipleMatchesException : Exception
  {
    public MultipleMatchesException() { }
    public MultipleMatchesException(string message) : base(message) { }
  }

  public class PrincipalServerDownException : Exception
  {
    public PrincipalServerDownException() { }
    public PrincipalServerDownException(string message) : base(message) { }
    public PrincipalServerDownException(string message, Exception inner) : base(message, inner) { }
  }
}
