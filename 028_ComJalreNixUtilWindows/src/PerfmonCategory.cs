/*
 * Collects counter definitions and registers them with Windows as one performance counter
 * category. AddCounter appends a definition. For types that Windows computes against a
 * denominator, it also adds a companion definition named with a _BASE suffix directly after it.
 * AddCounters feeds in existing counter objects and checks in debug builds that the count matches
 * whether the object keeps a base counter. CreateCategory then installs the whole collection at
 * once. It deletes an existing category first only when the instance was built with recreate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Com.JalreNix.Util.Logging;


namespace Com.JalreNix.Util.Windows
{
  public class PerfmonCategory
  {
    /// <summary>
    /// Order matters: each _BASE entry directly follows its counter, as Windows requires for base
    /// counters.
    /// </summary>
    private CounterCreationDataCollection _PerfmonData;
    private bool _recreate;

    public PerfmonCategory(bool recreate = false)
    {
      _recreate = recreate;
      _PerfmonData = new CounterCreationDataCollection();
    }

    /// <summary>
    /// Returns 1 or 2, e.g. AverageTimer32 adds the name plus name_BASE of type AverageBase and
    /// returns 2, while NumberOfItems32 adds one entry and returns 1.
    /// </summary>
    public int AddCounter(string CounterName, string CounterHelp, PerformanceCounterType CounterType)
    {
      int counters = 0;
      if (_PerfmonData == null)
        return counters;     
      var data = new CounterCreationData(CounterName, CounterHelp, CounterType);
      _PerfmonData.Add(data);
      counters++;
      var baseType = GetBaseType(CounterType);
      if (baseType != CounterType)
      {
        // The type is computed, so add our base counter too
        _PerfmonData.Add(new CounterCreationData(CounterName + "_BASE", "BASE", baseType));
        counters++;
      }
      return counters;
    }

    public int AddCounters(IList<PerfmonCtr> ctrs)
    {
      int result = 0;
      foreach (var ctr in ctrs)
      {
        int count = AddCounter(ctr.CounterName, ctr.CounterDescription, ctr.CtrType);
        if (ctr is PerfmonBasedCtr)
        {
          Log.Util.DbgAssertFormat(count == 2, "PerfmonBasedCtr must have base counter, but size is {0}", count);
        }
        else
        {
          Log.Util.DbgAssertFormat(count == 1, "Simple counter must have size 1, but size is {0}", count);
        }
        result += count;
      }
      return result;
    }

    /// <summary>
    /// Returns 1 on success, and 0 when the category exists without recreate or Create throws
    /// (logged).
    /// </summary>
    public int CreateCategory(string CategoryName, string CategoryHelp, bool HasInstances)
    {
      if (PerformanceCounterCategory.Exists(CategoryName))
      {
        if (_recreate)
          DeleteCategory(CategoryName);
        else
        {
          Log.Util.ErrorFormat("Failed to create Counter category '{0}' - does already exist", CategoryName);
          return 0;
        }
      }
      try
      {
        PerformanceCounterCategory.Create(
          CategoryName,
          CategoryHelp,
          HasInstances ?
            PerformanceCounterCategoryType.MultiInstance :
            PerformanceCounterCategoryType.SingleInstance,
          _PerfmonData
        );
        Log.Util.InfoFormat("Counter category '{0}' created with {1} counters.", CategoryName, _PerfmonData.Count);
        return 1 ;
      }
      catch (Exception e)
      {
        Log.Util.ErrorFormat(e, "Failed to create Counter category '{0}'", CategoryName);
      }
      return 0;
    }

    /// <summary>
    /// Returns 1 only when the category existed and was deleted; absence or a logged failure gives
    /// 0.
    /// </summary>
    public static int DeleteCategory(string CategoryName)
    {
      try
      {
        if (PerformanceCounterCategory.Exists(CategoryName))
        {
          PerformanceCounterCategory.Delete(CategoryName);
          Log.Util.InfoFormat("Counter category '{0}' deleted.", CategoryName);
          return 1;
        }
      }
      catch (Exception e)
      {
        Log.Util.ErrorFormat(e, "Failed to delete Counter category '{0}'", CategoryName);
      }
      return 0;
    }

    /// <summary>
    /// Returns the input type unchanged when no base is needed, which is how AddCounter detects the
    /// single-counter case.
    /// </summary>
    private PerformanceCounterType GetBaseType(PerformanceCounterType type)
    {
      switch (type)
      {
        case PerformanceCounterType.AverageTimer32:
        case PerformanceCounterType.AverageCount64:
          return PerformanceCounterType.AverageBase;
        case PerformanceCounterType.RawFraction:
          return PerformanceCounterType.RawBase;
        case PerformanceCounterType.SampleCounter:
        case PerformanceCounterType.SampleFraction:
          return PerformanceCounterType.SampleBase;
        case PerformanceCounterType.CounterMultiTimer:
        case PerformanceCounterType.CounterMultiTimer100Ns:
        case PerformanceCounterType.CounterMultiTimerInverse:
        case PerformanceCounterType.CounterMultiTimer100NsInverse:
          return PerformanceCounterType.CounterMultiBase;
      }
      return type;
    }
  }
}
