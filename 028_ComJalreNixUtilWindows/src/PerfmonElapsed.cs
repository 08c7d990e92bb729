using System.Diagnostics;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Age counter: Windows shows the seconds since the time stamp that Start stored. Reset restarts
  /// the age, e.g. after the event whose age is shown happened again.
  /// </summary>
  public class PerfmonElapsed : PerfmonCtr, ElapsedCounter
  {
    public PerfmonElapsed(string CategoryName, string CounterName, string CounterDescription)
      : base(CategoryName, CounterName, CounterDescription)
    {
    }

    public override PerformanceCounterType CtrType { get { return PerformanceCounterType.ElapsedTime; } }

    public void Start()
    {
      SetValue(Stopwatch.GetTimestamp());
    }

    public override void Reset()
    {
      Start();
    }
  }
}
