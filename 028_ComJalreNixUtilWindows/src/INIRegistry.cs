/*
 * Maps the INI-style section/key/value interface onto the Windows registry. A root path sits under
 * one hive, each section is a subkey beneath that root, and each key is a named value. Every
 * operation opens its subkey through buildRegPath and disposes it straight away, so no handle is
 * held between calls. Readers log conversion errors and return false with a default value. Writers
 * never create a missing section: they log it and return false, and they log and rethrow
 * exceptions. Enumeration and existence checks return null or false instead of throwing.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Windows
{
  public class INIRegistry : IINI
  {
    /// <summary>
    /// HKLM and LocalMachine are the same value, as are HKCU and CurrentUser, so either spelling
    /// selects the same hive.
    /// </summary>
    public enum RegistryHive
    {
      HKLM,
      HKCU,
      HKCR,
      LocalMachine = HKLM,
      CurrentUser = HKCU
    }
    /// <summary>
    /// Hive root chosen in the constructor; every path is opened relative to it.
    /// </summary>
    private RegistryKey _Key;
    /// <summary>
    /// Root path under the hive, which may be redirected to Wow6432Node; sections are joined onto
    /// it.
    /// </summary>
    private string _Section;
    

    public INIRegistry(RegistryHive hive, string section, bool use32bitHive)
      : base("", ignoreCase:true, comment:'\0')
    {
      switch (hive)
      {
        case RegistryHive.HKLM: _Key = Registry.LocalMachine; break;
        case RegistryHive.HKCU: _Key = Registry.CurrentUser; break;
        case RegistryHive.HKCR: _Key = Registry.ClassesRoot; break;
      }
      // Must come after the hive switch, because the Wow6432Node probe opens keys on _Key.
      if (use32bitHive)
        _Section = buildWow6432Section(section);
      else _Section = section;
      // E.g. HKCU with root Software\Vendor gives HKEY_CURRENT_USER\Software\Vendor, which this
      // class's log messages use.
      Name = _Key.ToString() + "\\" + _Section;
    }

    /// <summary>
    /// Opens the section read-only; a missing section and a missing value both give false with
    /// Value null, and the raw object keeps the registry's own type.
    /// </summary>
    public override bool TryGetRaw(string Section, string Key, out object Value)
    {
      var regPath = buildRegPath(Section);
      Value = null;
      using (var subKey = _Key.OpenSubKey(regPath))
      {
        if (subKey != null)
        {
          Value = subKey.GetValue(Key);
        }
      }
      return Value != null;
    }

    public virtual bool SetRaw(string Section, string Key, object Value, RegistryValueKind Valuekind)
    {
      try
      {
        var regPath = buildRegPath(Section);
        // Opened writable; a missing section is logged and gives false rather than being created.
        using (var subKey = _Key.OpenSubKey(regPath, true))
        {
          if (subKey != null)
          {
            subKey.SetValue(Key, Value, Valuekind);
            return true;
          }
          else Log.Util.ErrorFormat("ERROR: Section '{0}' does not exist in {1}!", Section, Name);
        }
      }
      catch (Exception e)
      {
        Log.Util.ErrorFormat(e, "!!!ERROR set key '{0}' of section '{1}' to RawValue '{2}' in: {3}", Key, Section, Value, Name);
        throw;
      }
      return false;
    }

    public override bool TryGetString(string Section, string Key, out string Value)
    {
      var regPath = buildRegPath(Section);
      Value = "";
      using (var subKey = _Key.OpenSubKey(regPath))
      {
        if (subKey == null) return false;
        var tmp = subKey.GetValue(Key);
        if (tmp == null) return false;
        try
        {
          // Any registry type goes through Convert.ToString, so a DWORD 5 reads as "5"; on a
          // failure the error is logged and Value stays empty.
          Value = Convert.ToString(tmp);
          return true;
        }
        catch (Exception e)
        {
          Log.Util.ErrorFormat(e, "!!!ERROR converting value '{0}' of key '{1}' to String (Section '{2}')", tmp, Key, Section);
        }
      }
      return false;
    }

    public override bool TryGetLong(string Section, string Key, out long Value)
    {
      var regPath = buildRegPath(Section);
      Value = 0;
      using (var subKey = _Key.OpenSubKey(regPath))
      {
        if (subKey == null) return false;
        var tmp = subKey.GetValue(Key);
        if (tmp == null) return false;
        try
        {
          // A stored string "42" converts to 42, while "abc" fails with a logged error, a false
          // result and Value 0.
          Value = Convert.ToInt64(tmp);
          return true;
        }
        catch (Exception e)
        {
          Log.Util.ErrorFormat(e, "!!!ERROR converting value '{0}' of key '{1}' to Int64 (Section '{2}')", tmp, Key, Section);
        }
      }
      return false;
    }

    public override bool SetString(string Section, string Key, string Value)
    {
      try
      {
        var regPath = buildRegPath(Section);
        using (var subKey = _Key.OpenSubKey(regPath, true))
        {
          if (subKey != null)
          {
            subKey.SetValue(Key, Value, RegistryValueKind.String);
            return true;
          }
          else Log.Util.ErrorFormat("ERROR: Section '{0}' does not exist in {1}!", Section, Name);
        }
      }
      catch (Exception e)
      {
        Log.Util.ErrorFormat(e, "!!!ERROR set key '{0}' of section '{1}' to StringValue '{2}' in: {3}", Key, Section, Value, Name);
        throw;
      }
      return false;
    }

    public override bool SetLong(string Section, string Key, long Value)
    {
      try
      {
        var regPath = buildRegPath(Section);
        using (var subKey = _Key.OpenSubKey(regPath, true))
        {
          if (subKey != null)
          {
            // The long is written with DWord kind, the registry's 32-bit integer type.
            subKey.SetValue(Key, Value, RegistryValueKind.DWord);
            return true;
          }
          else Log.Util.ErrorFormat("ERROR: Section '{0}' does not exist in {1}!", Section, Name);
        }
      }
      catch (Exception e)
      {
        Log.Util.ErrorFormat(e, "!!!ERROR set key '{0}' of section '{1}' to LongValue '{2}' in: {3}", Key, Section, Value, Name);
        throw;
      }
      return false;
    }

    /// <summary>
    /// Reads through the virtual TryGetLong, so a subclass's fallback applies here too; a missing
    /// or non-numeric value gives false.
    /// </summary>
    public override bool TryGetBool(string Section, string Key, out bool Value)
    {
      Value = false;
      long value;
      if (!TryGetLong(Section, Key, out value)) return false;
      // Any nonzero number, such as 2 or -1, reads as true.
      Value = value != 0;
      return true;
    }

    public override bool SetBool(string Section, string Key, bool Value)
    {
      // Written as DWORD 1 or 0, the form TryGetBool reads back.
      return SetLong(Section, Key, Value ? 1 : 0);
    }

    public override String[] GetSections()
    {
      String[] result = null;
      try
      {
        // Lists the subkeys directly under the root path, not under a section; returns null if the
        // root is missing or the call throws.
        using (var sectionKey = _Key.OpenSubKey(_Section))
        {
          if (sectionKey != null)
          {
            result = sectionKey.GetSubKeyNames();
          }
          else Log.Util.ErrorFormat("{0} does not exist!", Name);
        }
      }
      catch (Exception e)
      {
        Log.Util.ErrorFormat(e, "!!!ERROR get sections for {0}", Name);
      }
      return result;
    }

    public override string[] GetKeys(string Section)
    {
      String[] result = null;
      try
      {
        var regPath = buildRegPath(Section);
        using (var sectionKey = _Key.OpenSubKey(regPath))
        {
          if (sectionKey != null)
          {
            // Value names are the section's keys; the result is null when the section is missing
            // or on error.
            result = sectionKey.GetValueNames();
          }
          else Log.Util.ErrorFormat("{0} does not exist!", Name);
        }
      }
      catch (Exception e)
      {
        Log.Util.ErrorFormat(e, "!!!ERROR get Keys for Section '{0}' of '{1}'", Section, Name);
      }
      return result;
    }

    public override bool RemoveValue(string Section, string Key)
    {
      try
      {
        var regPath = buildRegPath(Section);
        using (var subKey = _Key.OpenSubKey(regPath, true))
        {
          if (subKey != null)
          {
            // A value that is already absent is no error, so the result is true whenever the
            // section exists.
            subKey.DeleteValue(Key, false /*throwOnMissingValue*/);
            return true;
          }
          else Log.Util.ErrorFormat("ERROR: Section '{0}' does not exist in {1}!", Section, Name);
        }
      }
      catch (Exception e)
      {
        Log.Util.ErrorFormat(e, "!!!ERROR: Error removing key '{0}' from section '{1}' in: {2}", Key, Section, Name);
        throw;
      }
      return false;
    }

    /// <summary>
    /// Any exception raised while opening, such as denied access, is swallowed and reported as
    /// false.
    /// </summary>
    public override bool ExistSection(string Section)
    {
      bool exist = false;
      try
      {
        var regPath = buildRegPath(Section);
        using (var subKey = _Key.OpenSubKey(regPath))
        {
          exist = (subKey != null);
        }
      }
      catch (Exception)
      {
      }
      return exist;
    }

    public override bool ExistKey(string Section, string Key)
    {
      bool exist = false;
      try
      {
        var regPath = buildRegPath(Section);
        using (var subKey = _Key.OpenSubKey(regPath))
        {
          exist = (subKey != null);
          if (exist)
          {
            // A key counts as existing only if its section exists and GetValue returns non-null.
            exist = (subKey.GetValue(Key) != null);
          }
        }
      }
      catch (Exception)
      {
      }
      return exist;
    }

    private string buildRegPath(string section)
    {
      // E.g. root Software\Vendor and section Db give Software\Vendor\Db; an empty section gives
      // the root itself.
      return Path.Combine(_Section, section);
    }


    /// <summary>
    /// Checks if Section is in 64bit path and returns either the 
    /// existing 32bit path or the appropriately replaced
    /// </summary>
    /// <param name="section"></param>
    /// <returns></returns>
    private string buildWow6432Section(string section)
    {
      Log.Util.Debug("Checking for Wow6432Node-Hive");
      // Only paths that begin with Software, in any letter case, are candidates; all others are
      // used unchanged.
      if (! section.StartsWith("Software", StringComparison.OrdinalIgnoreCase))
        return section;
      // Skips the eight letters of Software plus the separator after them, e.g.
      // Software\Vendor\App becomes Vendor\App.
      var restSection = section.Substring(9);
      var regPath = Path.Combine(@"Software\Wow6432Node", restSection);
      // The redirected path is used only when it already exists in this hive; otherwise the plain
      // path stays.
      using (var subKey = _Key.OpenSubKey(regPath))
      {
        if (subKey != null)
        {
          Log.Util.DebugFormat("Wow6432Node '{0}' Registry-Hive found.", regPath);
          return regPath;
        }
        else
        {
          Log.Util.DebugFormat("No Wow6432Node '{0}' Registry-Hive found, using direct path.", section);
          return section;
        }
      }
    }
  }
}
