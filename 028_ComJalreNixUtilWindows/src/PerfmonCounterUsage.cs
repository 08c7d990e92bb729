using System;
using System.Diagnostics;
using Com.JalreNix.Util.Util;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Percentage of time in use: each Inc adds a busy duration, Windows shows the busy time per
  /// elapsed time between two samples (two workers busy for a whole second give 200%). As an
  /// IAverageCounter it takes the busy milliseconds of PerfmonResourceHelper.
  /// </summary>
  public class PerfmonCounterUsage : PerfmonCtr, UsageCounter, IAverageCounter
  {
    public PerfmonCounterUsage(string CategoryName, string CounterName, string CounterDescription)
      : base(CategoryName, CounterName, CounterDescription)
    {
    }

    public override PerformanceCounterType CtrType { get { return PerformanceCounterType.Timer100Ns; } }

    public void Inc(TimeSpan duration)
    {
      // Timer100Ns counts in 100 ns units, which are TimeSpan ticks.
      IncValue(duration.Ticks);
    }

    /// <summary>
    /// Adds newValue busy milliseconds; returns the same milliseconds, as there is no average.
    /// </summary>
    public int AddValue(int newValue)
    {
      Inc(TimeSpan.FromMilliseconds(newValue));
      return newValue;
    }
  }
}
