using System;
using System.Diagnostics;
using Com.JalreNix.Util;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Counter with PerformanceCounterCategoryType.SingleInstance
  /// </summary>
  public class PerfmonCounterDuration : PerfmonBasedCtr, DurationCounter
  {
    public PerfmonCounterDuration(string CategoryName, string CounterName, string CounterDescription)
      : base(CategoryName, CounterName, CounterDescription)
    {
    }

    /// <summary>
    /// AverageTimer32 reads as (change in value in ticks) divided by the tick frequency, divided by
    /// (change in base). The base counts operations.
    /// </summary>
    public override PerformanceCounterType CtrType { get { return PerformanceCounterType.AverageTimer32; } }

    public void Inc(TimeSpan duration)
    {
      BaseCounter.Inc();
      // duration.Ticks are 100 ns units, which do not match the performance-counter ticks that
      // AverageTimer32 expects, so they are converted using the timer frequency.
      IncValue((long)(duration.Ticks * (double)Stopwatch.Frequency / TimeSpan.TicksPerSecond));
  }
  }
}
