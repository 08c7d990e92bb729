// Stand-in for System.DirectoryServices.DirectorySearcher, SearchScope, SearchResult(Collection) and
// the result property collections: an LDAP search under SearchRoot through Stubs.DirectoryServices.Ldap
// (AD filter idioms translated, adspath and AD's made attributes added, as ADSI returns them).
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Stubs.DirectoryServices;
using P = System.DirectoryServices.Protocols;

namespace System.DirectoryServices
{
  public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

  public class DirectorySearcher : IDisposable
  {
    int _sizeLimit, _pageSize;

    public DirectorySearcher() { }
    public DirectorySearcher(string filter) { Filter = filter; }
    public DirectorySearcher(DirectoryEntry searchRoot) { SearchRoot = searchRoot; }
    public DirectorySearcher(DirectoryEntry searchRoot, string filter) { SearchRoot = searchRoot; Filter = filter; }

    /// <summary>Null: the naming context of this machine's domain.</summary>
    public DirectoryEntry SearchRoot { get; set; }
    public string Filter { get; set; } = "(objectClass=*)";
    public StringCollection PropertiesToLoad { get; } = new StringCollection();
    public SearchScope SearchScope { get; set; } = SearchScope.Subtree;

    public int SizeLimit
    {
      get => _sizeLimit;
      set => _sizeLimit = value >= 0 ? value : throw new ArgumentException("The value must be zero or more.", nameof(value));
    }

    public int PageSize
    {
      get => _pageSize;
      set => _pageSize = value >= 0 ? value : throw new ArgumentException("The value must be zero or more.", nameof(value));
    }

    public SearchResult FindOne() => Run(1).FirstOrDefault();

    public SearchResultCollection FindAll() => new SearchResultCollection(Run(SizeLimit));

    List<SearchResult> Run(int sizeLimit)
    {
      var root = SearchRoot ?? new DirectoryEntry("LDAP://");
      var attrs = PropertiesToLoad.Cast<string>().ToList();
      using (var c = root.Connect())
        return Ldap.Search(c, root.Endpoint, root.Dn, Filter, (P.SearchScope)(int)SearchScope, attrs, sizeLimit, PageSize)
          .Select(e => new SearchResult(root, e)).ToList();
    }

    /// <summary>
    /// Dispose does nothing here; the real searcher disposes a search root that it created itself
    /// when SearchRoot was null.
    /// </summary>
    public void Dispose() { }
  }

  public class SearchResult
  {
    readonly DirectoryEntry _root;

    internal SearchResult(DirectoryEntry root, LdapEntry e)
    {
      _root = root;
      Path = root.At.ToPath(e.Dn);
      Properties = new ResultPropertyCollection();
      foreach (var kv in e.Values) Properties.Add(kv.Key, kv.Value);
      Properties.Add("adspath", new List<object> { Path });
    }

    public string Path { get; }
    public ResultPropertyCollection Properties { get; }

    /// <summary>The found object, bound with the credentials of the search.</summary>
    public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(Path, _root.Username, _root.Password);
  }

  public class SearchResultCollection : IEnumerable, IDisposable
  {
    readonly List<SearchResult> _list;
    internal SearchResultCollection(List<SearchResult> list) { _list = list; }
    public int Count => _list.Count;
    public SearchResult this[int index] => _list[index];
    public IEnumerator GetEnumerator() => _list.GetEnumerator();
    /// <summary>
    /// Dispose frees nothing in this stub, while the real collection releases its native search
    /// handle.
    /// </summary>
    public void Dispose() { }
  }

  /// <summary>Result values by lower-case attribute name; a missing name gives an empty collection.</summary>
  public class ResultPropertyCollection : IEnumerable
  {
    readonly Dictionary<string, ResultPropertyValueCollection> _values = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

    internal void Add(string name, List<object> values) => _values[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);

    public ResultPropertyValueCollection this[string name] =>
      _values.TryGetValue(name, out var v) ? v : new ResultPropertyValueCollection(new List<object>());

    public bool Contains(string propertyName) => _values.ContainsKey(propertyName);
    public int Count => _values.Count;
    public ICollection PropertyNames => _values.Keys.ToList();
    public ICollection Values => _values.Values.ToList();
    /// <summary>
    /// Enumeration yields KeyValuePair&lt;string, ResultPropertyValueCollection&gt; items; the real
    /// collection derives from DictionaryBase and yields DictionaryEntry, so a foreach over
    /// DictionaryEntry fails against this stub.
    /// </summary>
    public IEnumerator GetEnumerator() => _values.GetEnumerator();
  }

  public class ResultPropertyValueCollection : IEnumerable
  {
    readonly List<object> _list;
    internal ResultPropertyValueCollection(List<object> values) { _list = values; }
    public int Count => _list.Count;
    public object this[int index] => _list[index];
    public bool Contains(object value) => _list.Contains(value);
    public int IndexOf(object value) => _list.IndexOf(value);
    public void CopyTo(object[] values, int index) => _list.CopyTo(values, index);
    public IEnumerator GetEnumerator() => _list.GetEnumerator();
  }
}
