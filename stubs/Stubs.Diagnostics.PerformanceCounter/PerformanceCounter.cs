// Stand-in for System.Diagnostics.PerformanceCounter (PerformanceCounter, PerformanceCounterCategory,
// CounterCreationData(Collection), PerformanceCounterType, PerformanceCounterCategoryType): category
// definitions persist in $JALRENIX_STUBS_HOME/perfcounters/categories.json; counter values live in
// the memory of the process, computed by NextValue with the Windows formula of each counter type.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Stubs.Common;

namespace System.Diagnostics
{
  public enum PerformanceCounterType
  {
    NumberOfItemsHEX32 = 0,
    NumberOfItemsHEX64 = 256,
    NumberOfItems32 = 65536,
    NumberOfItems64 = 65792,
    CounterDelta32 = 4195328,
    CounterDelta64 = 4195584,
    SampleCounter = 4260864,
    CountPerTimeInterval32 = 4523008,
    CountPerTimeInterval64 = 4523264,
    RateOfCountsPerSecond32 = 272696320,
    RateOfCountsPerSecond64 = 272696576,
    RawFraction = 537003008,
    CounterTimer = 541132032,
    Timer100Ns = 542180608,
    SampleFraction = 549585920,
    CounterTimerInverse = 557909248,
    Timer100NsInverse = 558957824,
    CounterMultiTimer = 574686464,
    CounterMultiTimer100Ns = 575735040,
    CounterMultiTimerInverse = 591463680,
    CounterMultiTimer100NsInverse = 592512256,
    AverageTimer32 = 805438464,
    ElapsedTime = 807666944,
    AverageCount64 = 1073874176,
    SampleBase = 1073939457,
    AverageBase = 1073939458,
    RawBase = 1073939459,
    CounterMultiBase = 1107494144
  }

  public enum PerformanceCounterCategoryType
  {
    Unknown = -1,
    SingleInstance = 0,
    MultiInstance = 1
  }

  public class CounterCreationData
  {
    public CounterCreationData() { }

    public CounterCreationData(string counterName, string counterHelp, PerformanceCounterType counterType)
    {
      CounterName = counterName; CounterHelp = counterHelp; CounterType = counterType;
    }

    public string CounterName { get; set; } = "";
    public string CounterHelp { get; set; } = "";
    public PerformanceCounterType CounterType { get; set; } = PerformanceCounterType.NumberOfItems32;
  }

  public class CounterCreationDataCollection : Collection<CounterCreationData>
  {
    public new int Add(CounterCreationData value)
    {
      base.Add(value ?? throw new ArgumentNullException(nameof(value)));
      return Count - 1;
    }

    public void AddRange(CounterCreationData[] value)
    {
      foreach (var v in value) Add(v);
    }
  }

  public sealed class PerformanceCounterCategory
  {
    public PerformanceCounterCategory(string categoryName)
    {
      var def = Def(categoryName) ?? throw new InvalidOperationException("Category does not exist.");
      CategoryName = categoryName;
      CategoryHelp = (string)def["help"];
      CategoryType = (PerformanceCounterCategoryType)(int)def["type"];
    }

    public string CategoryName { get; }
    public string CategoryHelp { get; }
    public PerformanceCounterCategoryType CategoryType { get; }

    public static bool Exists(string categoryName) => Def(categoryName) != null;

    public static bool CounterExists(string counterName, string categoryName) =>
      (Def(categoryName) ?? throw new InvalidOperationException("Category does not exist.")).Counter(counterName) != null;

    public static PerformanceCounterCategory Create(string categoryName, string categoryHelp,
      PerformanceCounterCategoryType categoryType, CounterCreationDataCollection counterData)
    {
      if (string.IsNullOrEmpty(categoryName)) throw new ArgumentException("Invalid empty or null string for category name.");
      var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var counters = new JsonArray();
      for (int i = 0; i < counterData.Count; i++)
      {
        var c = counterData[i];
        if (string.IsNullOrEmpty(c.CounterName) || !names.Add(c.CounterName))
          throw new ArgumentException("Cannot create Performance Category with invalid or duplicate counter name '" + c.CounterName + "'.");
        bool needsBase = Values.BaseOf(c.CounterType) != null;
        bool hasBase = i + 1 < counterData.Count && Values.BaseOf(c.CounterType) == counterData[i + 1].CounterType;
        if (needsBase && !hasBase)
          throw new InvalidOperationException("Counter layout for Category " + categoryName + " is invalid, a counter of the type: AverageCount64, AverageTimer32, CounterMultiTimer, CounterMultiTimerInverse, CounterMultiTimer100Ns, CounterMultiTimer100NsInverse, RawFraction, or SampleFraction has to be immediately followed by any of the base counter types: AverageBase, CounterMultiBase, RawBase or SampleBase.");
        counters.Add(new JsonObject { ["name"] = c.CounterName, ["help"] = c.CounterHelp ?? "", ["type"] = (int)c.CounterType });
      }
      Update(all =>
      {
        if (all.ContainsKey(categoryName)) throw new InvalidOperationException("Cannot create Performance Category '" + categoryName + "' because it already exists.");
        all[categoryName] = new JsonObject { ["help"] = categoryHelp ?? "", ["type"] = (int)categoryType, ["counters"] = counters };
      });
      return new PerformanceCounterCategory(categoryName);
    }

    public static void Delete(string categoryName)
    {
      Update(all =>
      {
        if (!all.Remove(categoryName)) throw new InvalidOperationException("Cannot delete Performance Category because this category is not registered or is a system category.");
      });
      Values.Forget(categoryName, null);
    }

    static readonly JsonNodeOptions _opt = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
    static string File_ => Path.Combine(StubsHome.Dir("perfcounters"), "categories.json");

    static JsonObject ReadAll() =>
      File.Exists(File_) ? (JsonObject)JsonNode.Parse(File.ReadAllText(File_), _opt) : new JsonObject(_opt);

    internal static CategoryDef Def(string categoryName) =>
      ReadAll()[categoryName ?? ""] is JsonObject o ? new CategoryDef(o) : null;

    static void Update(Action<JsonObject> change)
    {
      var file = File_;
      StubsHome.Locked(file, () =>
      {
        var all = ReadAll();
        change(all);
        StubsHome.WriteAtomic(file, Encoding.UTF8.GetBytes(all.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
      });
    }
  }

  internal sealed class CategoryDef
  {
    readonly JsonObject _o;
    public CategoryDef(JsonObject o) => _o = o;
    public JsonNode this[string key] => _o[key];
    public PerformanceCounterCategoryType Type => (PerformanceCounterCategoryType)(int)_o["type"];
    JsonArray Counters => (JsonArray)_o["counters"];

    public JsonNode Counter(string name) =>
      Counters.FirstOrDefault(c => string.Equals((string)c["name"], name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The counter defined right after the named one (where Windows keeps a base counter).</summary>
    public JsonNode Next(string name)
    {
      var i = Counters.IndexOf(Counter(name));
      return i >= 0 && i + 1 < Counters.Count ? Counters[i + 1] : null;
    }
  }

  /// <summary>The raw values of all counters of this process, shared by every PerformanceCounter object.</summary>
  internal static class Values
  {
    static readonly ConcurrentDictionary<string, StrongBox> _raw = new ConcurrentDictionary<string, StrongBox>(StringComparer.OrdinalIgnoreCase);
    internal sealed class StrongBox { public long Value; }

    public static StrongBox Get(string category, string counter, string instance) =>
      _raw.GetOrAdd(category + "\u0001" + counter + "\u0001" + instance, _ => new StrongBox());

    public static void Forget(string category, string instance)
    {
      foreach (var k in _raw.Keys.Where(k => k.StartsWith(category + "\u0001", StringComparison.OrdinalIgnoreCase)
                                             && (instance == null || k.EndsWith("\u0001" + instance, StringComparison.OrdinalIgnoreCase))))
        _raw.TryRemove(k, out _);
    }

    public static PerformanceCounterType? BaseOf(PerformanceCounterType t)
    {
      switch (t)
      {
        case PerformanceCounterType.AverageTimer32:
        case PerformanceCounterType.AverageCount64: return PerformanceCounterType.AverageBase;
        case PerformanceCounterType.RawFraction: return PerformanceCounterType.RawBase;
        case PerformanceCounterType.SampleFraction: return PerformanceCounterType.SampleBase;
        case PerformanceCounterType.CounterMultiTimer:
        case PerformanceCounterType.CounterMultiTimerInverse:
        case PerformanceCounterType.CounterMultiTimer100Ns:
        case PerformanceCounterType.CounterMultiTimer100NsInverse: return PerformanceCounterType.CounterMultiBase;
      }
      return null;
    }
  }

  public sealed class PerformanceCounter : Component
  {
    /// <summary>The stand-in's counter frequency: timer counters count in 100 ns ticks.</summary>
    const double Frequency = TimeSpan.TicksPerSecond;

    private string _instance = "";
    private Values.StrongBox _value, _base;
    private long _oldRaw, _oldBase, _oldTime;
    private bool _hasOld;

    public PerformanceCounter(string categoryName, string counterName) : this(categoryName, counterName, "", true) { }
    public PerformanceCounter(string categoryName, string counterName, bool readOnly) : this(categoryName, counterName, "", readOnly) { }
    public PerformanceCounter(string categoryName, string counterName, string instanceName) : this(categoryName, counterName, instanceName, true) { }

    public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly)
    {
      var def = PerformanceCounterCategory.Def(categoryName) ?? throw new InvalidOperationException("Category does not exist.");
      var c = def.Counter(counterName) ?? throw new InvalidOperationException("Counter '" + counterName + "' does not exist in the specified Category.");
      CategoryName = categoryName; CounterName = (string)c["name"]; CounterHelp = (string)c["help"];
      CounterType = (PerformanceCounterType)(int)c["type"];
      _categoryType = def.Type;
      var next = def.Next(CounterName);
      _baseName = Values.BaseOf(CounterType) != null && next != null ? (string)next["name"] : null;
      ReadOnly = readOnly;
      InstanceName = instanceName;
    }

    private readonly PerformanceCounterCategoryType _categoryType;
    private readonly string _baseName;

    public string CategoryName { get; }
    public string CounterName { get; }
    public string CounterHelp { get; }
    public PerformanceCounterType CounterType { get; }
    public bool ReadOnly { get; set; }
    public string MachineName => ".";

    public string InstanceName
    {
      get => _instance;
      set
      {
        _instance = value ?? "";
        if (_categoryType == PerformanceCounterCategoryType.SingleInstance && _instance.Length > 0)
          throw new InvalidOperationException("Counter is single instance, instance name '" + _instance + "' is not valid for this counter category.");
        if (_categoryType == PerformanceCounterCategoryType.MultiInstance && _instance.Length == 0)
          throw new InvalidOperationException("Counter is not single instance, an instance name needs to be specified.");
        _value = Values.Get(CategoryName, CounterName, _instance);
        _base = _baseName == null ? null : Values.Get(CategoryName, _baseName, _instance);
        _hasOld = false;
      }
    }

    public long RawValue
    {
      get => Interlocked.Read(ref _value.Value);
      set { CheckWritable(); Interlocked.Exchange(ref _value.Value, value); }
    }

    public long Increment() { CheckWritable(); return Interlocked.Increment(ref _value.Value); }
    public long Decrement() { CheckWritable(); return Interlocked.Decrement(ref _value.Value); }
    public long IncrementBy(long value) { CheckWritable(); return Interlocked.Add(ref _value.Value, value); }

    public void RemoveInstance()
    {
      CheckWritable();
      if (_categoryType == PerformanceCounterCategoryType.SingleInstance)
        throw new InvalidOperationException("Single instance categories are only valid with the Global lifetime.");
      Values.Forget(CategoryName, _instance);
      InstanceName = _instance;
    }

    public float NextValue()
    {
      long raw = RawValue, bas = _base == null ? 0 : Interlocked.Read(ref _base.Value), now = Stopwatch.GetTimestamp();
      bool had = _hasOld;
      long dRaw = raw - _oldRaw, dBase = bas - _oldBase;
      double dSecs = (now - _oldTime) / (double)Stopwatch.Frequency;
      _oldRaw = raw; _oldBase = bas; _oldTime = now; _hasOld = true;
      switch (CounterType)
      {
        case PerformanceCounterType.RawFraction:
          return bas == 0 ? 0f : (float)(100.0 * raw / bas);
        case PerformanceCounterType.ElapsedTime:
          return raw == 0 ? 0f : (float)((now - raw) / (double)Stopwatch.Frequency);
        case PerformanceCounterType.RateOfCountsPerSecond32:
        case PerformanceCounterType.RateOfCountsPerSecond64:
          return !had || dSecs <= 0 ? 0f : (float)(dRaw / dSecs);
        case PerformanceCounterType.CounterDelta32:
        case PerformanceCounterType.CounterDelta64:
          return had ? dRaw : 0f;
        case PerformanceCounterType.AverageTimer32:
          return !had || dBase == 0 ? 0f : (float)(dRaw / Stopwatch.Frequency / dBase);
        case PerformanceCounterType.AverageCount64:
        case PerformanceCounterType.SampleFraction:
          return !had || dBase == 0 ? 0f : (float)((CounterType == PerformanceCounterType.SampleFraction ? 100.0 : 1.0) * dRaw / dBase);
        case PerformanceCounterType.Timer100Ns:
        case PerformanceCounterType.CounterTimer:
          return !had || dSecs <= 0 ? 0f : (float)(100.0 * dRaw / Frequency / dSecs);
        default:
          return raw;
      }
    }

    public void Close() => Dispose();

    private void CheckWritable()
    {
      if (ReadOnly) throw new InvalidOperationException("Cannot update Performance Counter, this object has been initialized as ReadOnly.");
    }
  }
}
