/*
 * Adds instance handling for multi-instance categories by retargeting the single underlying
 * counter object. AddInstance switches it to the given instance name and zeroes that instance.
 * RemoveInstance switches to the name and deletes that instance.
 */
using System.Diagnostics;
using Com.JalreNix.Util;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Counter with PerformanceCounterCategoryType.MultiInstance only
  /// </summary>
  public class PerfmonCounterInstance : PerfmonCounterItems, HasInstances
  {
    public PerfmonCounterInstance(
      string CategoryName,
      string CounterName,
      string CounterDescription,
      string InstanceName
    ) : base(CategoryName, CounterName, CounterDescription, InstanceName)
    {
    }

    public bool AddInstance(string InstanceName)
    {
      // Does nothing and returns false while no underlying counter is held; later operations keep
      // acting on whichever instance was last named.
      if (_PerfCounter != null)
      {
        _PerfCounter.InstanceName = InstanceName;
        _PerfCounter.RawValue = 0;
        return true;
      }
      return false;
    }

    public void RemoveInstance(string InstanceName)
    {
      if (_PerfCounter != null)
      {
        _PerfCounter.InstanceName = InstanceName;
        _PerfCounter.RemoveInstance();
      }
    }

  }
}
