// Stand-in for Microsoft.Win32.Registry (Registry, RegistryKey, RegistryHive, RegistryValueKind):
// each hive is a JSON file under $JALRENIX_STUBS_HOME/registry (HKCU one per user). Key and value
// names are case-insensitive; '\' and '/' both separate subkeys (Path.Combine joins with '/' here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Stubs.Common;

namespace Microsoft.Win32
{
  /// <summary>
  /// This stub has no PerformanceData hive, which .NET offers both in RegistryHive and as
  /// Registry.PerformanceData.
  /// </summary>
  public enum RegistryHive
  {
    ClassesRoot = int.MinValue,
    CurrentUser = -2147483647,
    LocalMachine = -2147483646,
    Users = -2147483645,
    CurrentConfig = -2147483643
  }

  public enum RegistryValueKind
  {
    None = -1,
    Unknown = 0,
    String = 1,
    ExpandString = 2,
    Binary = 3,
    DWord = 4,
    MultiString = 7,
    QWord = 11
  }

  public static class Registry
  {
    public static readonly RegistryKey ClassesRoot = new RegistryKey(Hive.Get("HKEY_CLASSES_ROOT"), "", true);
    public static readonly RegistryKey CurrentUser = new RegistryKey(Hive.Get("HKEY_CURRENT_USER"), "", true);
    public static readonly RegistryKey LocalMachine = new RegistryKey(Hive.Get("HKEY_LOCAL_MACHINE"), "", true);
    public static readonly RegistryKey Users = new RegistryKey(Hive.Get("HKEY_USERS"), "", true);
    public static readonly RegistryKey CurrentConfig = new RegistryKey(Hive.Get("HKEY_CURRENT_CONFIG"), "", true);
  }

  public sealed class RegistryKey : IDisposable
  {
    private readonly Hive _hive;
    private readonly string _path;
    private readonly bool _writable;

    internal RegistryKey(Hive hive, string path, bool writable)
    {
      _hive = hive; _path = path; _writable = writable;
    }

    public string Name => _path.Length == 0 ? _hive.Name : _hive.Name + "\\" + _path;
    public override string ToString() => Name;

    public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey OpenSubKey(string name, bool writable)
    {
      var path = Join(name);
      return _hive.Read(root => Hive.Find(root, path) != null) ? new RegistryKey(_hive, path, writable) : null;
    }

    public RegistryKey CreateSubKey(string subkey) => CreateSubKey(subkey, true);

    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
      var path = Join(subkey);
      CheckWritable();
      _hive.Write(root =>
      {
        var n = Hive.Find(root, _path) ?? throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
        foreach (var part in Split(subkey))
        {
          if (Hive.Keys(n)[part] is not JsonObject next) Hive.Keys(n)[part] = next = Hive.NewNode();
          n = next;
        }
      });
      return new RegistryKey(_hive, path, writable);
    }

    public void DeleteSubKey(string subkey) => DeleteSubKey(subkey, true);
    public void DeleteSubKey(string subkey, bool throwOnMissingSubKey) => Delete(subkey, throwOnMissingSubKey, false);
    public void DeleteSubKeyTree(string subkey) => DeleteSubKeyTree(subkey, true);
    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey) => Delete(subkey, throwOnMissingSubKey, true);

    private void Delete(string subkey, bool throwOnMissing, bool tree)
    {
      CheckWritable();
      var parts = Split(subkey);
      if (parts.Length == 0) throw new ArgumentException("Cannot delete a registry hive's subtree.");
      _hive.Write(root =>
      {
        var parent = Hive.Find(root, Join(string.Join("\\", parts.Take(parts.Length - 1))));
        var node = parent == null ? null : Hive.Keys(parent)[parts[^1]] as JsonObject;
        if (node == null)
        {
          if (throwOnMissing) throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
          return;
        }
        if (!tree && Hive.Keys(node).Count > 0) throw new InvalidOperationException("Registry key has subkeys and recursive removes are not supported by this method.");
        Hive.Keys(parent).Remove(parts[^1]);
      });
    }

    public object GetValue(string name) => GetValue(name, null);

    public object GetValue(string name, object defaultValue)
    {
      var v = _hive.Read(root => Hive.Find(root, _path) is JsonObject n ? Hive.Values(n)[name ?? ""]?.DeepClone() : null);
      if (v == null) return defaultValue;
      var kind = (RegistryValueKind)(int)v["t"];
      var d = v["d"];
      switch (kind)
      {
        case RegistryValueKind.DWord: return (int)d;
        case RegistryValueKind.QWord: return (long)d;
        case RegistryValueKind.Binary: return Convert.FromBase64String((string)d);
        case RegistryValueKind.MultiString: return d.AsArray().Select(x => (string)x).ToArray();
        case RegistryValueKind.ExpandString: return Environment.ExpandEnvironmentVariables((string)d);
        default: return (string)d;
      }
    }

    public RegistryValueKind GetValueKind(string name)
    {
      var v = _hive.Read(root => Hive.Find(root, _path) is JsonObject n ? Hive.Values(n)[name ?? ""]?.DeepClone() : null);
      if (v == null) throw new IOException("The specified registry key does not exist.");
      return (RegistryValueKind)(int)v["t"];
    }

    public void SetValue(string name, object value) => SetValue(name, value, RegistryValueKind.Unknown);

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
      if (value == null) throw new ArgumentNullException(nameof(value));
      CheckWritable();
      if (valueKind == RegistryValueKind.Unknown)
        valueKind = value is int ? RegistryValueKind.DWord : value is byte[] ? RegistryValueKind.Binary
          : value is string[] ? RegistryValueKind.MultiString
          : value is Array ? throw new ArgumentException("RegistryKey.SetValue does not support arrays of type '" + value.GetType().Name + "'.") : RegistryValueKind.String;
      JsonNode data;
      try
      {
        switch (valueKind)
        {
          case RegistryValueKind.DWord: data = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
          case RegistryValueKind.QWord: data = Convert.ToInt64(value, CultureInfo.InvariantCulture); break;
          case RegistryValueKind.Binary: data = Convert.ToBase64String((byte[])value); break;
          case RegistryValueKind.MultiString:
            var arr = (string[])value;
            if (arr.Any(s => s == null)) throw new ArgumentException("RegistryKey.SetValue does not allow a String[] that contains a null String reference.");
            data = new JsonArray(arr.Select(s => (JsonNode)s).ToArray()); break;
          case RegistryValueKind.String:
          case RegistryValueKind.ExpandString: data = value.ToString(); break;
          default: throw new ArgumentException("The specified RegistryValueKind is an invalid value.");
        }
      }
      catch (Exception e) when (e is OverflowException || e is InvalidCastException || e is FormatException)
      {
        throw new ArgumentException("The type of the value object did not match the specified RegistryValueKind or the object could not be properly converted.", e);
      }
      _hive.Write(root =>
      {
        var n = Hive.Find(root, _path) ?? throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
        Hive.Values(n)[name ?? ""] = new JsonObject { ["t"] = (int)valueKind, ["d"] = data };
      });
    }

    public void DeleteValue(string name) => DeleteValue(name, true);

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
      CheckWritable();
      _hive.Write(root =>
      {
        var vals = Hive.Find(root, _path) is JsonObject n ? Hive.Values(n) : null;
        if (!(vals?.Remove(name ?? "") ?? false) && throwOnMissingValue) throw new ArgumentException("No value exists with that name.");
      });
    }

    public string[] GetSubKeyNames() => Names("k");
    public string[] GetValueNames() => Names("v");
    public int SubKeyCount => GetSubKeyNames().Length;
    public int ValueCount => GetValueNames().Length;

    private string[] Names(string what) =>
      _hive.Read(root => Hive.Find(root, _path) is JsonObject n ? ((JsonObject)n[what]).Select(k => k.Key).ToArray()
        : throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion."));

    /// <summary>
    /// Flush, Close and Dispose do nothing here, because every write already reaches the hive file
    /// and a closed key stays usable; .NET throws ObjectDisposedException for calls on a disposed
    /// key.
    /// </summary>
    public void Flush() { }
    public void Close() { }
    public void Dispose() { }

    private void CheckWritable()
    {
      if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
    }

    /// <summary>
    /// Splitting on '/' as well as '\' differs from Windows, where '/' is an ordinary character in
    /// a key name.
    /// </summary>
    private static string[] Split(string path) =>
      (path ?? throw new ArgumentNullException(nameof(path))).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

    private string Join(string sub) => string.Join("\\", Split(_path).Concat(Split(sub)));
  }

  /// <summary>One hive: a JSON tree {"k": subkeys, "v": values}, reloaded when its file changes.</summary>
  internal sealed class Hive
  {
    static readonly Dictionary<string, Hive> _all = new Dictionary<string, Hive>();
    public readonly string Name;
    readonly string _file;
    JsonObject _root;
    DateTime _stamp;

    Hive(string name)
    {
      Name = name;
      var file = name == "HKEY_CURRENT_USER" ? name + "-" + Environment.UserName : name;
      _file = Path.Combine(StubsHome.Dir("registry"), file + ".json");
    }

    public static Hive Get(string name)
    {
      lock (_all) return _all.TryGetValue(name, out var h) ? h : _all[name] = new Hive(name);
    }

    static readonly JsonNodeOptions _opt = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
    public static JsonObject NewNode() => new JsonObject(_opt) { ["k"] = new JsonObject(_opt), ["v"] = new JsonObject(_opt) };
    public static JsonObject Keys(JsonObject n) => (JsonObject)n["k"];
    public static JsonObject Values(JsonObject n) => (JsonObject)n["v"];

    public static JsonObject Find(JsonObject root, string path)
    {
      var n = root;
      foreach (var part in path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
        if ((n = Keys(n)[part] as JsonObject) == null) return null;
      return n;
    }

    void Load()
    {
      var stamp = File.Exists(_file) ? File.GetLastWriteTimeUtc(_file) : DateTime.MinValue;
      if (_root != null && stamp == _stamp) return;
      _root = stamp == DateTime.MinValue ? NewNode() : (JsonObject)JsonNode.Parse(File.ReadAllText(_file), _opt);
      _stamp = stamp;
    }

    public T Read<T>(Func<JsonObject, T> f)
    {
      lock (this) { Load(); return f(_root); }
    }

    public void Write(Action<JsonObject> f)
    {
      lock (this)
        StubsHome.Locked(_file, () =>
        {
          Load();
          try { f(_root); }
          catch { _root = null; throw; }
          StubsHome.WriteAtomic(_file, System.Text.Encoding.UTF8.GetBytes(_root.ToJsonString()));
          _stamp = File.GetLastWriteTimeUtc(_file);
        });
    }
  }
}
