/*
 * Shows what share of a capacity is in use, as RawFraction: the primary divided by the base, times
 * 100. Set(newValue, baseValue) writes both under the shared lock. The other methods change one
 * side alone without the lock. For example, after SetBase(10), three Inc calls show 30%.
 */
using System.Diagnostics;
using Com.JalreNix.Util;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Counter with PerformanceCounterCategoryType.SingleInstance
  /// </summary>
  public class PerfmonInUsePerc : PerfmonBasedCtr, InUsePercCounter, ItemCounter
  {
    public PerfmonInUsePerc(string CategoryName, string CounterName, string CounterDescription)
      : base(CategoryName, CounterName, CounterDescription)
    {
    }

    public override PerformanceCounterType CtrType { get { return PerformanceCounterType.RawFraction; } }

    public void Set(int newValue, int baseValue)
    {
      lock (_syncobj)
      {
      BaseCounter.Set(baseValue);
      SetValue(newValue);
    }
    }
    public void Inc() { IncValue(); }
    public void Dec() { DecValue(); }
    public void Inc(int delta) { IncValue(delta); }
    /// <summary>
    /// Changes only the in-use value; the base stays as last set.
    /// </summary>
    public void Set(int val) { SetValue(val); }

    public void IncBase() { BaseCounter.Inc(); }
    public void DecBase() { BaseCounter.Dec(); }
    public void IncBase(int delta) { BaseCounter.Inc(delta); }
    public void SetBase(int baseValue) { BaseCounter.Set(baseValue); }
  }
}
