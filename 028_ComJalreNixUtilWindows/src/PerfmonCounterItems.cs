using System.Diagnostics;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Plain number counter (current count, on/off flag or last measured value) of a
  /// PerformanceCounterCategoryType.SingleInstance category, or of one instance when named.
  /// </summary>
  public class PerfmonCounterItems : PerfmonCtr, ItemCounter
  {
    public PerfmonCounterItems(string CategoryName, string CounterName, string CounterDescription, string InstanceName = "")
      : base(CategoryName, CounterName, CounterDescription, InstanceName)
    {
    }

    public override PerformanceCounterType CtrType { get { return PerformanceCounterType.NumberOfItems32; } }

    public void Inc() { IncValue(); }
    public void Dec() { DecValue(); }
    public void Inc(int delta) { IncValue(delta); }
    /// <summary>
    /// Without an argument it sets 1, the ON state of flag counters such as "connection opened".
    /// </summary>
    public void Set(int newValue = 1) { SetValue(newValue); }
  }
}
