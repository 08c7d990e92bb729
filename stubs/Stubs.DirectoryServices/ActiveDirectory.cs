// Stand-in for System.DirectoryServices.ActiveDirectory (Domain, Forest, DirectoryContext, trusts and
// their exceptions): the domain is the directory Stubs.DirectoryServices.Ldap is set to (or a server
// a context names); its trusts are the trustedDomain objects the directory holds.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Stubs.DirectoryServices;
using P = System.DirectoryServices.Protocols;

namespace System.DirectoryServices.ActiveDirectory
{
  public enum DirectoryContextType { Domain = 0, Forest = 1, DirectoryServer = 2, ConfigurationSet = 3, ApplicationPartition = 4 }
  public enum TrustDirection { Inbound = 1, Outbound = 2, Bidirectional = 3 }

  public class DirectoryContext
  {
    public DirectoryContext(DirectoryContextType contextType) : this(contextType, null, null, null) { }
    public DirectoryContext(DirectoryContextType contextType, string name) : this(contextType, name, null, null) { }
    public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
    {
      ContextType = contextType; Name = name; UserName = username; Password = password;
    }

    public DirectoryContextType ContextType { get; }
    public string Name { get; }
    public string UserName { get; }
    internal string Password { get; }
  }

  public class Domain : IDisposable
  {
    readonly DirectoryContext _ctx;
    readonly string _endpoint;

    Domain(DirectoryContext ctx)
    {
      _ctx = ctx;
      try
      {
        _endpoint = Ldap.Endpoint(ctx.Name);
        using (Ldap.Connect(_endpoint, ctx.UserName, ctx.Password)) { }
        Name = Ldap.DomainName(_endpoint);
      }
      catch (DirectoryServicesCOMException ex) when (ex.ErrorCode == Ldap.E_LOGON_FAILURE)
      {
        throw new System.Security.Authentication.AuthenticationException(ex.Message, ex);
      }
      catch (Exception ex) when (!(ex is ActiveDirectoryOperationException))
      {
        if (ex is DirectoryServicesCOMException d && d.ErrorCode == Ldap.E_NO_DOMAIN)
          throw new ActiveDirectoryOperationException("Current security context is not associated with an Active Directory domain or forest.", ex);
        throw new ActiveDirectoryObjectNotFoundException("The specified domain does not exist or cannot be contacted.", ex);
      }
    }

    public string Name { get; }

    public static Domain GetCurrentDomain() => new Domain(new DirectoryContext(DirectoryContextType.Domain));

    public static Domain GetDomain(DirectoryContext context) =>
      new Domain(context ?? throw new ArgumentNullException(nameof(context)));

    public Forest Forest => new Forest(this);

    /// <summary>The trustedDomain objects of the domain (trustPartner, trustDirection).</summary>
    public TrustRelationshipInformationCollection GetAllTrustRelationships() => Trusts(null);

    internal TrustRelationshipInformationCollection Trusts(string extra)
    {
      using (var c = Ldap.Connect(_endpoint, _ctx.UserName, _ctx.Password))
      {
        var found = Ldap.Search(c, _endpoint, Ldap.BaseDn(_endpoint), "(&(objectClass=trustedDomain)" + extra + ")", P.SearchScope.Subtree,
          new[] { "trustPartner", "trustDirection" });
        return new TrustRelationshipInformationCollection(found.Select(e => new TrustRelationshipInformation(
          Name, First(e, "trustPartner") as string, (TrustDirection)(First(e, "trustDirection") as int? ?? 0))).ToList());
      }
    }

    static object First(LdapEntry e, string n) => e.Values.TryGetValue(n, out var v) && v.Count > 0 ? v[0] : null;

    public override string ToString() => Name;
    /// <summary>
    /// Dispose releases nothing here, because this Domain opens and closes its own connection on
    /// each call; the real Domain's Dispose frees the directory objects it keeps.
    /// </summary>
    public void Dispose() { }
  }

  /// <summary>The forest of a domain; this stand-in's forests have their one domain as root.</summary>
  public class Forest : IDisposable
  {
    readonly Domain _root;
    internal Forest(Domain root) { _root = root; }

    public string Name => _root.Name;
    public Domain RootDomain => _root;

    public static Forest GetCurrentForest() => new Forest(Domain.GetCurrentDomain());

    /// <summary>The forest trusts: trustedDomain objects with trustAttributes FOREST_TRANSITIVE (8).</summary>
    public TrustRelationshipInformationCollection GetAllTrustRelationships() =>
      _root.Trusts("(trustAttributes:1.2.840.113556.1.4.803:=8)");

    public override string ToString() => Name;
    public void Dispose() { }
  }

  public class TrustRelationshipInformation
  {
    internal TrustRelationshipInformation(string source, string target, TrustDirection direction)
    {
      SourceName = source; TargetName = target; TrustDirection = direction;
    }

    public string SourceName { get; }
    public string TargetName { get; }
    public TrustDirection TrustDirection { get; }
  }

  public class TrustRelationshipInformationCollection : ReadOnlyCollectionBase
  {
    internal TrustRelationshipInformationCollection(List<TrustRelationshipInformation> list) { InnerList.AddRange(list); }
    public TrustRelationshipInformation this[int index] => (TrustRelationshipInformation)InnerList[index];
  }

  public class ActiveDirectoryOperationException : Exception
  {
    public ActiveDirectoryOperationException() { }
    public ActiveDirectoryOperationException(string message) : base(message) { }
    public ActiveDirectoryOperationException(string message, Exception inner) : base(message, inner) { }
    public ActiveDirectoryOperationException(string message, int errorCode) : base(message) { ErrorCode = errorCode; }
    public int ErrorCode { get; }
  }

  public class ActiveDirectoryObjectNotFoundException : Exception
  {
    public ActiveDirectoryObjectNotFoundException() { }
    public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    public ActiveDirectoryObjectNotFoundException(string message, Exception inner) : base(message, inner) { }
  }
}
