using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Util
{
  public abstract class IEventFilter<T, C>
  {
    // this is to avoid synchronization at all, means no locking!
    protected bool _locked;

    protected readonly Object _syncObj = new Object();
    protected IEventFilter(bool locked)
    {
      _locked = locked;
    }

    // must be called only on locked state
    protected abstract bool _Check(T myEvent, C crit);
    /// <summary>
    /// When unlocked, the caller must keep all access on one thread.
    /// </summary>
    public bool ShouldI(T myEvent, C crit = default(C))
    {
      if (!_locked)
        return _Check(myEvent, crit);
      else
        lock (_syncObj) { return _Check(myEvent, crit); }
    }

    // must be called only on locked state
    protected abstract bool _Reset(T myEvent);
    public bool Reset(T myEvent)
    {
      if (!_locked)
        return _Reset(myEvent);
      else
        lock (_syncObj) { return _Reset(myEvent); }
    }

    // must be called only on locked state
    protected abstract void _Reset();

    public void Reset()
    {
      if (!_locked)
        _Reset();
      else
        lock (_syncObj) { _Reset(); }
    }
  }


  public class SubsequentEventFilter : IEventFilter<string, object>
  {
    public SubsequentEventFilter(
      StringComparison comp = StringComparison.OrdinalIgnoreCase, bool locked = true) : base(locked)
    {
      _comp = comp;
      _Reset();
    }

    string _last;
    StringComparison _comp;

    protected override bool _Check(string myEvent, object crit)
    {
      // Only a repeat of the immediately previous event is suppressed; A, B, A all pass.
      if (_last.Equals(myEvent, _comp))
        return false;
      _last = myEvent;
      return true;
    }

    /// <summary>
    /// Clears only if myEvent is the remembered last one; returns whether it was.
    /// </summary>
    protected override bool _Reset(string myEvent)
    {
      if (!_last.Equals(myEvent, _comp))
        return false;
      _Reset();
      return true;
    }

    protected override void _Reset()
    {
      _last = string.Empty;
    }
  }


  // 'myEvent' is event key of type T, _last holds key and last occurrence.
  // ShouldI(key) returns TRUE if last occurrence OR ctor defined interval has past.
  public class TimedEventFilter<T> : IEventFilter<T, TimeSpan>
  {
    public TimedEventFilter(IEqualityComparer<T> comp, bool locked = true) : base(locked)
    {
      _last = new Dictionary<T, System.DateTime>(comp);
    }

    protected Dictionary<T, DateTime> _last = null;

    protected override bool _Check(T myEvent, TimeSpan span)
    {
      DateTime now = DateTime.UtcNow;
      if (_last.ContainsKey(myEvent))
      {
        DateTime then = _last[myEvent];
        // The timestamp is not renewed while suppressed, so the interval counts from the last
        // accepted event.
        if (now < then + span)
          return false;
      }
      // if not found add and return TRUE for executing event
      _last[myEvent] = now;
      return true;
    }

    protected override bool _Reset(T myEvent)
    {
      if (!_last.ContainsKey(myEvent))
        return false;
      _last.Remove(myEvent);
      return true;
    }

    protected override void _Reset()
    {
      _last.Clear();
    }
  }


  // doesn't add anything...
  public class OrdinalEventFilter : TimedEventFilter<string>
  {
    public OrdinalEventFilter(bool casesensitive = false, bool locked = true) :
        base((casesensitive) ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase, locked) { }
  }

  // shortcut for long == glabal ID
  public class IDEventFilter : TimedEventFilter<long>
  {
    public IDEventFilter(bool locked = true) : base(EqualityComparer<long>.Default, locked) { }
  }
}
