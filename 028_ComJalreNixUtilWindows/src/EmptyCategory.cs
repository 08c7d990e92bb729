/*
 * Holds a list of counters that subclasses register, and passes Reset and Open on to each of them
 * in order; Open returns the sum of what each counter's Open reports.
 */
using System.Collections.Generic;


namespace Com.JalreNix.Util.Windows
{
  public abstract class EmptyCategory
  {
    protected List<PerfmonCtr> _Counters;

    public EmptyCategory(string name)
    {
      Name = name;
      _Counters = new List<PerfmonCtr>();
    }

    public string Name { get; private set; }

    public void Reset()
    {
      foreach (var ctr in _Counters)
        ctr.Reset();
    }

    public int Open()
    {
      int loaded = 0;
      foreach (var ctr in _Counters)
        loaded += ctr.Open();
      return loaded;
    }

    /// <summary>
    /// Returns the same instance with its own type, so a subclass can register a counter and keep a
    /// typed field in one step.
    /// </summary>
    protected CTR_TYPE AddCounter<CTR_TYPE>(CTR_TYPE ctr) where CTR_TYPE : PerfmonCtr
    {
      _Counters.Add(ctr);
      return ctr;
    }
  }
}
