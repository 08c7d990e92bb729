/*
 * Pairs a performance counter with a companion counter in the same category and instance, named
 * after it with a _BASE suffix, and forwards Reset, Open and Close to both. Open adds up the
 * results of both counters' Open calls. Disposing closes and drops the companion, after which
 * GetValueBase returns 0 and the other methods act on the main counter alone.
 */
using System;
using Com.JalreNix.Util;


namespace Com.JalreNix.Util.Windows
{
  public abstract class PerfmonBasedCtr : PerfmonCtr, IDisposable
  {
    protected PerfmonCounterItems BaseCounter;
    protected readonly object _syncobj = new object();

    protected PerfmonBasedCtr(string CategoryName, string CounterName, string CounterDescription, string InstanceName = "")
      : base(CategoryName, CounterName, CounterDescription, InstanceName)
    {
      // For counter "Latency" the companion is "Latency_BASE" with description "BASE".
      BaseCounter = new PerfmonCounterItems(CategoryName, CounterName + "_BASE", "BASE", InstanceName);
    }

    public float GetValueBase()
    {
      return (BaseCounter != null) ? BaseCounter.GetValue() : 0;
    }

    public override void Reset()
    {
      // Holding the lock resets both counters together, the companion first.
      lock (_syncobj)
      {
      if (BaseCounter != null)
        BaseCounter.Reset();
      base.Reset();
      }
    }

    public override int Open()
    {
      int loaded = 0;
      if (BaseCounter != null)
        loaded += BaseCounter.Open();
      loaded += base.Open();
      return loaded;
    }
    public override void Close()
    {
      // BaseCounter stays, so a second Open reopens it.
      if (BaseCounter != null)
        BaseCounter.Close();
      base.Close();
    }
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (BaseCounter != null)
        {
          BaseCounter.Close();
          BaseCounter.Dispose();
          BaseCounter = null;
        }
      }
      Dispose();
    }
  }
}
