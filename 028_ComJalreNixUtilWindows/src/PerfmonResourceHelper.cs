using System;
using Com.JalreNix.Util.Util;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Accounts for one use of a resource in a using block: the in-use counter is raised for the
  /// block, and at its end the duration goes to the duration counter and (in milliseconds, through
  /// the average when one is given) to the time counter. Every counter may be null.
  /// </summary>
  public class PerfmonResourceHelper : SectionGuard
  {
    private PerfmonCounterItems _InUse;
    private PerfmonCounterDuration _Duration;
    private PerfmonCounterItems _TimeMs;
    private IAverageCounter _Average;

    internal PerfmonResourceHelper(PerfmonCounterItems inUse, PerfmonCounterDuration duration = null,
      PerfmonCounterItems timeMs = null, IAverageCounter average = null)
    {
      _InUse = inUse;
      _Duration = duration;
      _TimeMs = timeMs;
      _Average = average;
      if (_InUse != null)
        _InUse.Inc();
    }

    protected override void LeaveNotify(TimeSpan duration)
    {
      if (_InUse != null)
        _InUse.Dec();
      if (_Duration != null)
        _Duration.Inc(duration);
      int ms = AvgHelper.RoundToInt32(duration.TotalMilliseconds);
      if (_Average != null)
        ms = _Average.AddValue(ms);
      if (_TimeMs != null)
        _TimeMs.Set(ms);
    }
  }
}
