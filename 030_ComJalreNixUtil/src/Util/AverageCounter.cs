/*
 * Two thread-safe running counters share the IAverageCounter shape: AverageEMA keeps an
 * exponential moving average rounded to an int, and MaxCounter keeps the largest value seen. Each
 * AddValue updates state under a per-instance lock and returns the new figure. Reset puts each
 * counter back to its starting state.
 */
using Com.JalreNix.Util.Logging;


namespace Com.JalreNix.Util.Util
{
  // AverageCounter ala EMA with threadsafety
  // smooth factor is 0 < smooth < 1
  // next_avg = average * (1 - smooth) + new_value * smooth;
  //
  // Pk(i) = averagePk(i-1) + smooth * [new_value-averagePk(i-1)]
  public class AverageEMA : IAverageCounter
  {
    double _Smooth;
    int _Avg;
    bool _Start;
    private object _lockThis = new object();

    public AverageEMA(double smooth = 0.3)
    {
      Log.Util.DbgAssert(smooth < 1 && smooth > 0, "0 < smooth < 1 required!");
      _Smooth = smooth;
      _Avg = 0;
      _Start = true;
    }

    public int AddValue(int newValue)
    {
      int result;
      lock (_lockThis)
      {
        // The first value after construction or Reset seeds the average directly, so it is not
        // pulled toward the initial 0.
        if (_Start)
        {
          _Start = false;
          _Avg = newValue;
        }
        else
        {
          // With smooth 0.3, an average of 10 and a new value of 20, this gives 6 + 7 = 13.0,
          // which rounds to 13. The stored average is an int, so each step's rounding feeds into
          // the next.
          double newavg = newValue * _Smooth;
          newavg += (_Avg * (1 - _Smooth));
          _Avg = AvgHelper.RoundToInt32(newavg);
        }
        result = _Avg;
      }
      return result;
    }

    public void Reset()
    {
      lock (_lockThis)
      {
        _Avg = 0;
        _Start = true;
      }
    }
  }


  // max counter with threadsafety
  public class MaxCounter : IAverageCounter
  {
    int _Max;
    private object _lockThis = new object();

    public MaxCounter()
    {
      _Max = 0;
    }

    public int AddValue(int newValue)
    {
      int result;
      lock (_lockThis)
      {
        // Since _Max starts at 0, values at or below 0 leave the result at 0.
        if (newValue > _Max)
          _Max = newValue;
        result = _Max;
      }
      return result;
    }

    public void Reset()
    {
      lock (_lockThis)
      {
        _Max = 0;
      }
    }
  }
}  // end of ns Com.JalreNix.Util.Util
