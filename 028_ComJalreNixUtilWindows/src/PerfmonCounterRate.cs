using System.Diagnostics;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Events per second: each Inc counts one event, Windows shows the change per second between two
  /// samples.
  /// </summary>
  public class PerfmonCounterRate : PerfmonCtr, ItemCounter
  {
    public PerfmonCounterRate(string CategoryName, string CounterName, string CounterDescription)
      : base(CategoryName, CounterName, CounterDescription)
    {
    }

    public override PerformanceCounterType CtrType { get { return PerformanceCounterType.RateOfCountsPerSecond32; } }

    public void Inc() { IncValue(); }
    public void Dec() { DecValue(); }
    public void Inc(int delta) { IncValue(delta); }
    public void Set(int newValue) { SetValue(newValue); }
  }
}
