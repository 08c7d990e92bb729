/*
 * Percentage counter typed RawFraction, shown as primary divided by base times 100. Set writes
 * both under the lock, so Set(3, 4) shows 75%. Inc always adds a trial to the base and adds a hit
 * to the primary only when doCount is true.
 */
using System.Diagnostics;
using Com.JalreNix.Util;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Counter with PerformanceCounterCategoryType.SingleInstance
  /// </summary>
  public class PerfmonCounterPerc : PerfmonBasedCtr, PercentCounter
  {
    public PerfmonCounterPerc(string CategoryName, string CounterName, string CounterDescription)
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
    public void Inc(bool doCount)
    {
      BaseCounter.Inc();
      if (doCount)
      IncValue();
    }
    public void Inc(int delta, bool doCount)
    {
      BaseCounter.Inc(delta);
      if (doCount)
        IncValue(delta);
    }
  }
}
