/*
 * A growable sequence of bool flags that can be built from a string of one-character flags,
 * rendered back with StrHelper, counted, and indexed with padding on write and false on
 * out-of-range read. Instances come only from the static Create methods, since both constructors
 * are private.
 */
using System.Text;
using System.Collections.Generic;
using Com.JalreNix.Util.Logging;


namespace Com.JalreNix.Util.Util
{

  // simple list of bools
  //
  public class BList
  {
    // internal list of bool values
    List<bool> _vals;

    private BList()
    {
      _vals = new List<bool>();
    }

    private BList(IEnumerable<bool> values)
    {
      _vals = new List<bool>(values);
    }

    /// <summary>
    /// Each character of the trimmed string is parsed on its own through StrHelper.StringToBool,
    /// with false as the default. The log message carries a shortened copy of the input so that
    /// long strings stay readable. Null adds nothing, and inner whitespace is not removed, so each
    /// inner space is parsed as its own entry.
    /// </summary>
    private void _AddFromString(string blist)
    {
      if (blist == null)
        return;
      blist = blist.Trim();
      string subList = StrHelper.Truncate(blist, 15, "...", 3);
      string charStr;
      bool val;

      foreach (char ch in blist)
      {
        charStr = new string(ch, 1);
        string msg = string.Format("BList '{0}' at char '{1}'", subList, charStr);  // log msg
        val = StrHelper.StringToBool(charStr, false, msg);
        _vals.Add(val);
      }
    }

    public override string ToString()
    {
      if (_vals.Count == 0)
        return string.Empty;
      // Capacity is one char per flag plus a little slack, matching one BoolToString call per
      // value.
      StringBuilder sb = new StringBuilder(_vals.Count + 5);
      foreach (bool b in _vals)
        sb.Append(StrHelper.BoolToString(b));
      return sb.ToString();
    }

    public int Count
    {
      get
      {
        return _vals.Count;
      }
    }

    public int SetCount
    {
      get
      {
        int result = 0;
        foreach (bool b in _vals)
        {
          if (b)
            result++;
        }
        return result;
      }
    }

    // add b at end, ret new count
    public int Add(bool value)
    {
      _vals.Add(value);
      return _vals.Count;
    }

    /// <summary>
    /// Returns the internal list itself, not a copy, so later Add or Set calls are visible through
    /// the returned sequence.
    /// </summary>
    public IEnumerable<bool> ToArray()
    {
      return _vals;
    }

    // becomes equivalent to Add() at the end of _vals, otherwise no expansion
    public void Set(int pos, bool value, bool defaults = false)
    {
      if (pos < 0)
      {
        Log.Util.DbgAssertFormat("Invalid pos '{0}' in BList.Set, ignored.", pos);
        return;
      }
      // Writes past the end pad the gap with the defaults value: with Count 2, Set(5, true)
      // appends three defaults at 2, 3 and 4, then true at 5.
      if (pos >= _vals.Count)
      {
        int countdiff = pos - _vals.Count;
        for (int k = 0; k < countdiff; k++)
            _vals.Add(defaults);
        _vals.Add(value);
      }
      else  // pos < _vals.Count
      {
        _vals[pos] = value;
      }
    }

    // Get value from _vals[pos] (0-based).
    // if pos is invalid for _vals, return false
    public bool Get(int pos)
    {
      // Out-of-range reads never throw; they report through DbgAssertFormat and fall through to
      // return false.
      if (pos < 0)
      {
        Log.Util.DbgAssertFormat("Invalid pos '{0}' in BList.Get, returning FALSE.", pos);
      }
      else if (pos >= _vals.Count)
      {
        Log.Util.DbgAssertFormat("Invalid pos '{0}' in BList.Get length {1}, returning FALSE.", pos, _vals.Count);
      }
      else
      {
        return _vals[pos];
      }
      return false;
    }


    // STATIC Utilities
    //
    public static BList Create()
    {
      return new BList();
    }

    public static BList Create(IEnumerable<bool> bools)
    {
      return new BList(bools);
    }

    public static BList Create(bool value)
    {
      BList list = new BList();
      list.Add(value);
      return list;
    }

    public static BList Create(string blist)
    {
      BList list = new BList();
      list._AddFromString(blist);
      return list;
    }

    // convenience method
    public static IEnumerable<bool> ToArray(string blist)
    {
      return BList.Create(blist).ToArray();
    }
  }  // end of class BList
}  // end of ns Com.JalreNix.Util.Util
