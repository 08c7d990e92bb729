// Stand-in for System.DirectoryServices.DirectoryEntry and its property cache (PropertyCollection,
// PropertyValueCollection), children (DirectoryEntries) and DirectoryServicesCOMException, as the
// ADSI LDAP provider behaves: binding on first use, an implicit load of all attributes on the first
// read of an uncached property, RefreshCache for named (also constructed: tokenGroups, back links
// memberOf and directReports, and ranged: member;range=N-*) attributes. The directory is reached through Stubs.DirectoryServices.Ldap.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Stubs.DirectoryServices;
using P = System.DirectoryServices.Protocols;

namespace System.DirectoryServices
{
  public class DirectoryEntry : IDisposable
  {
    readonly string _password;
    readonly LdapPath _path;
    string _endpoint, _dn;
    PropertyCollection _props;
    internal bool FullyLoaded;

    public DirectoryEntry(string path) : this(path, null, null) { }

    public DirectoryEntry(string path, string username, string password)
    {
      Path = path;
      Username = username;
      _password = password;
      _path = LdapPath.Parse(path);
    }

    internal DirectoryEntry(LdapPath at, string dn, string username, string password) : this(at.ToPath(dn), username, password) { }

    /// <summary>
    /// Path and Username only have getters in this stub, but on the real DirectoryEntry both can
    /// also be set after the entry is constructed.
    /// </summary>
    public string Path { get; }
    public string Username { get; }

    internal string Endpoint => _endpoint ??= Ldap.Endpoint(_path.Server);
    internal string Dn => _dn ??= _path.Dn ?? Ldap.BaseDn(Endpoint);
    internal LdapPath At => _path;
    internal string Password => _password;

    /// <summary>The relative name, e.g. CN=Alice Smith.</summary>
    public string Name => Dn.Length == 0 ? "" : Ldap.SplitDn(Dn)[0];

    public Guid Guid
    {
      get
      {
        RefreshCache(new[] { "objectGUID" });
        var v = Properties["objectGUID"].Value as byte[];
        return v == null ? Guid.Empty : new Guid(v);
      }
    }

    public PropertyCollection Properties => _props ??= new PropertyCollection(this);

    public DirectoryEntries Children => new DirectoryEntries(this);

    public DirectoryEntry Parent
    {
      get
      {
        var p = Ldap.ParentDn(Dn);
        return p == null ? null : new DirectoryEntry(_path, p, Username, _password);
      }
    }

    internal P.LdapConnection Connect() => Ldap.Connect(Endpoint, Username, _password);

    /// <summary>Loads all attributes into the cache.</summary>
    public void RefreshCache() => Load(null);

    /// <summary>Loads the named attributes into the cache, constructed and ranged ones too.</summary>
    public void RefreshCache(string[] propertyNames) => Load(propertyNames);

    void Load(string[] names)
    {
      using (var c = Connect())
      {
        var e = Ldap.Search(c, Endpoint, Dn, "(objectClass=*)", P.SearchScope.Base, names).FirstOrDefault()
          ?? throw Ldap.Com(Ldap.E_NO_SUCH_OBJECT, "There is no such object on the server.");
        if (names == null)
        {
          foreach (var kv in e.Values) if (!Properties.Has(kv.Key)) Properties.Set(kv.Key, kv.Value);
          FullyLoaded = true;
          return;
        }
        foreach (var n in names)
        {
          var parts = n.Split(';');
          var name = parts[0];
          e.Values.TryGetValue(name, out var vals);
          if (name.Equals("tokenGroups", StringComparison.OrdinalIgnoreCase)) vals = Ldap.TokenGroups(c, Endpoint, Dn);
          vals ??= new List<object>();
          var range = parts.Skip(1).FirstOrDefault(p => p.StartsWith("range=", StringComparison.OrdinalIgnoreCase));
          if (range != null)
          {
            // member;range=lo-hi: the values from lo on; past the last value AD answers with an error.
            var lohi = range.Substring(6).Split('-');
            var lo = int.Parse(lohi[0]);
            if (lo > 0 && lo >= vals.Count) throw Ldap.Com(Ldap.E_OPERATIONS, "An operations error occurred.");
            var hi = lohi.Length > 1 && int.TryParse(lohi[1], out var h) ? h : int.MaxValue;
            vals = vals.Skip(lo).Take(hi == int.MaxValue ? int.MaxValue : hi - lo + 1).ToList();
          }
          Properties.Set(name, vals);
        }
      }
    }

    /// <summary>Writes the changed properties to the directory.</summary>
    public void CommitChanges()
    {
      var changed = Properties.Changed().ToList();
      if (changed.Count == 0) return;
      using (var c = Connect())
      {
        var req = new P.ModifyRequest(Dn);
        foreach (var pv in changed)
        {
          var m = new P.DirectoryAttributeModification { Name = pv.PropertyName, Operation = P.DirectoryAttributeOperation.Replace };
          foreach (var v in pv) { var lv = Ldap.ToLdap(v); if (lv is byte[] b) m.Add(b); else m.Add((string)lv); }
          req.Modifications.Add(m);
        }
        try { c.SendRequest(req); } catch (Exception ex) { throw Ldap.Map(ex); }
        foreach (var pv in changed) pv.Changed = false;
      }
    }

    public static bool Exists(string path)
    {
      using (var e = new DirectoryEntry(path))
      {
        try { e.Load(new[] { "objectClass" }); return true; }
        catch (DirectoryServicesCOMException ex) when (ex.ErrorCode == Ldap.E_NO_SUCH_OBJECT) { return false; }
      }
    }

    /// <summary>
    /// Close and Dispose release nothing, because the stub keeps no connection open between calls;
    /// the real DirectoryEntry releases its bound ADSI object here.
    /// </summary>
    public void Close() { }
    public void Dispose() { }
  }

  public class PropertyCollection : IEnumerable
  {
    readonly DirectoryEntry _entry;
    readonly Dictionary<string, PropertyValueCollection> _values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

    internal PropertyCollection(DirectoryEntry entry) { _entry = entry; }

    /// <summary>A property not in the cache loads all attributes first (ADSI's implicit GetInfo).</summary>
    public PropertyValueCollection this[string propertyName]
    {
      get
      {
        if (!_values.TryGetValue(propertyName, out var pv))
        {
          if (Ldap.BackLinks.ContainsKey(propertyName)) _entry.RefreshCache(new[] { propertyName });
          else if (!_entry.FullyLoaded) _entry.RefreshCache();
          if (!_values.TryGetValue(propertyName, out pv)) _values[propertyName] = pv = new PropertyValueCollection(propertyName, null);
        }
        return pv;
      }
    }

    public bool Contains(string propertyName) => this[propertyName].Count > 0;
    public int Count { get { if (!_entry.FullyLoaded) _entry.RefreshCache(); return _values.Values.Count(v => v.Count > 0); } }
    public ICollection PropertyNames { get { if (!_entry.FullyLoaded) _entry.RefreshCache(); return _values.Where(v => v.Value.Count > 0).Select(v => v.Key).ToList(); } }
    public IEnumerator GetEnumerator() { if (!_entry.FullyLoaded) _entry.RefreshCache(); return _values.Values.Where(v => v.Count > 0).ToList().GetEnumerator(); }

    internal bool Has(string name) => _values.ContainsKey(name);
    internal void Set(string name, List<object> values) => _values[name] = new PropertyValueCollection(name, values);
    internal IEnumerable<PropertyValueCollection> Changed() => _values.Values.Where(v => v.Changed);
  }

  public class PropertyValueCollection : IEnumerable
  {
    readonly List<object> _list;

    internal PropertyValueCollection(string name, List<object> values)
    {
      PropertyName = name;
      _list = values ?? new List<object>();
    }

    public string PropertyName { get; }
    internal bool Changed;
    public int Count => _list.Count;

    public object this[int index]
    {
      get => _list[index];
      set { _list[index] = value; Changed = true; }
    }

    /// <summary>null without values, the value itself for one, object[] for several.</summary>
    public object Value
    {
      get => _list.Count == 0 ? null : _list.Count == 1 ? _list[0] : _list.ToArray();
      set
      {
        _list.Clear();
        if (value is object[] many) _list.AddRange(many);
        else if (value != null) _list.Add(value);
        Changed = true;
      }
    }

    public int Add(object value) { _list.Add(value); Changed = true; return _list.Count - 1; }
    public void Remove(object value) { _list.Remove(value); Changed = true; }
    public void Clear() { _list.Clear(); Changed = true; }
    public bool Contains(object value) => _list.Contains(value);
    public void CopyTo(object[] array, int index) => _list.CopyTo(array, index);
    public IEnumerator GetEnumerator() => _list.GetEnumerator();
  }

  /// <summary>The children of an entry (one level), narrowed by SchemaFilter to object classes.</summary>
  public class DirectoryEntries : IEnumerable
  {
    readonly DirectoryEntry _parent;
    internal DirectoryEntries(DirectoryEntry parent) { _parent = parent; }

    public SchemaNameCollection SchemaFilter { get; } = new SchemaNameCollection();

    public IEnumerator GetEnumerator()
    {
      var f = SchemaFilter.Count == 0 ? "(objectClass=*)" : "(|" + string.Concat(SchemaFilter.Select(s => "(objectClass=" + Ldap.Escape(s) + ")")) + ")";
      using (var c = _parent.Connect())
        return Ldap.Search(c, _parent.Endpoint, _parent.Dn, f, P.SearchScope.OneLevel, new[] { "1.1" })
          .Select(e => new DirectoryEntry(_parent.At, e.Dn, _parent.Username, _parent.Password)).ToList().GetEnumerator();
    }
  }

  public class SchemaNameCollection : List<string> { }

  public class DirectoryServicesCOMException : COMException
  {
    public DirectoryServicesCOMException() { }
    public DirectoryServicesCOMException(string message) : base(message) { }
    public DirectoryServicesCOMException(string message, Exception inner) : base(message, inner) { }

    internal DirectoryServicesCOMException(string message, int hresult, int extendedError, string extendedMessage) : base(message, hresult)
    {
      ExtendedError = extendedError;
      ExtendedErrorMessage = extendedMessage;
    }

    public int ExtendedError { get; }
    public string ExtendedErrorMessage { get; }
  }
}
