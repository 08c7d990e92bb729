/*
 * A three-state flag (true, false or empty) is parsed from common text spellings and rendered back
 * as yes/no, on/off or 1/0, with the empty state mapping to an empty string. The static To…Value
 * helpers chain parsing and rendering to normalize text, so "ON" becomes "yes" through
 * ToYesNoValue.
 */
using System;


namespace Com.JalreNix.Util.Util
{
  // an option that can be 3-states (FALSE, TRUE, EMPTY) that rep. (-, +, 0)
  public class BoolOption
  {
    private BoolOption(bool? value)
    {
      _val = value;
    }
    private bool? _val { get; set; }

    public bool HasValue
    {
      get
      {
        return _val.HasValue;
      }
    }

    public bool Value
    {
      get
      {
        // Throws InvalidOperationException when the option is empty, so check HasValue first.
        return _val.Value;
      }
    }

    #region STATIC Factory & Utilities
    public static BoolOption Create(bool value)
    {
      return new BoolOption(value);
    }

    // $true, $false, true, false, on, off, yes, no, empty
    public static BoolOption Create(string value)
    {
      // Null and any unrecognized text both give an empty option rather than an error. Word
      // matching ignores case and surrounding whitespace, so " Yes " counts as true.
      if (value == null)
        return new BoolOption(null);
      const StringComparison comp = StringComparison.OrdinalIgnoreCase;
      string val = value.Trim();
      if (val.Equals("true", comp) || val.Equals("$true", comp) || val.Equals(BoolOption.On, comp) || val.Equals(BoolOption.Yes, comp) || val.Equals("1"))
        return Create(true);
      if (val.Equals("false", comp) || val.Equals("$false", comp) || val.Equals(BoolOption.Off, comp) || val.Equals(BoolOption.No, comp) || val.Equals("0"))
        return Create(false);
      return new BoolOption(null);
    }
    #endregion

    #region STATIC Methods
    // for yes/no, NULL IS EMPTY...
    public string YesNoValue
    {
      get
      {
        if (!_val.HasValue)
          return None;
        if (_val.Value)
          return Yes;
        return No;
      }
    }

    // for on/off, NULL IS EMPTY...
    public string OnOffValue
    {
      get
      {
        if (!_val.HasValue)
          return None;
        if (_val.Value)
          return On;
        return Off;
      }
    }

    // returns "1" or "0", NULL IS EMPTY...
    public string Value01
    {
      get
      {
        // A literal empty string is used here rather than None, with the same result.
        if (!_val.HasValue)
          return "";
        if (_val.Value)
          return "1";
        return "0";
      }
    }


    public static string None
    {
      get { return ""; }
    }

    public static string Yes
    {
      get { return "yes"; }
    }

    public static string No
    {
      get { return "no"; }
    }

    public static string On
    {
      get { return "on"; }
    }

    public static string Off
    {
      get { return "off"; }
    }

    public static string ToYesNoValue(string value)
    {
      return BoolOption.Create(value).YesNoValue;
    }

    public static string ToOnOffValue(string value)
    {
      return BoolOption.Create(value).OnOffValue;
    }
    #endregion
  }
}
