using System;
using System.Diagnostics;
using Com.JalreNix.Util.Logging;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Base of all counters: names the counter of an installed category and updates it once Open has
  /// attached it. Until then (or when the category is not installed) every update is a no-op and
  /// GetValue reads 0, so the service runs the same without installed counters.
  /// </summary>
  public abstract class PerfmonCtr : IPerfmonCtr, IDisposable
  {
    protected PerformanceCounter _PerfCounter;

    protected PerfmonCtr(string CategoryName, string CounterName, string CounterDescription, string InstanceName = "")
    {
      this.CategoryName = CategoryName;
      this.CounterName = CounterName;
      this.CounterDescription = CounterDescription;
      this.InstanceName = InstanceName ?? "";
    }

    public string CategoryName { get; private set; }
    public string CounterDescription { get; private set; }
    public string CounterName { get; private set; }
    public string InstanceName { get; private set; }

    public abstract PerformanceCounterType CtrType { get; }

    public virtual float GetValue()
    {
      var ctr = _PerfCounter;
      return (ctr != null) ? ctr.NextValue() : 0;
    }

    public virtual void Reset()
    {
      SetValue(0);
    }

    /// <summary>
    /// Attaches the writable counter; returns 1 when it is attached, 0 when the category or counter
    /// is not installed.
    /// </summary>
    public virtual int Open()
    {
      if (_PerfCounter != null)
        return 1;
      try
      {
        _PerfCounter = new PerformanceCounter(CategoryName, CounterName, InstanceName, false);
        return 1;
      }
      catch (Exception e)
      {
        Log.Util.DebugFormat("PerfCounter '{0}\\{1}' not available: {2}", CategoryName, CounterName, e.Message);
      }
      return 0;
    }

    public virtual void Close()
    {
      var ctr = _PerfCounter;
      _PerfCounter = null;
      if (ctr != null)
        ctr.Close();
    }

    /// <summary>
    /// Releases this counter only; the IDisposable path goes through Dispose(bool), which derived
    /// counters extend to release their companions.
    /// </summary>
    public void Dispose()
    {
      Close();
    }

    void IDisposable.Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      Dispose();
    }

    protected void IncValue()
    {
      var ctr = _PerfCounter;
      if (ctr != null) ctr.Increment();
    }

    protected void IncValue(long delta)
    {
      var ctr = _PerfCounter;
      if (ctr != null) ctr.IncrementBy(delta);
    }

    protected void DecValue()
    {
      var ctr = _PerfCounter;
      if (ctr != null) ctr.Decrement();
    }

    protected void SetValue(long value)
    {
      var ctr = _PerfCounter;
      if (ctr != null) ctr.RawValue = value;
    }
  }
}
