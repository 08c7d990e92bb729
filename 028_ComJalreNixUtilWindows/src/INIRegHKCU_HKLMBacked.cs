/*
 * Reads settings from the current-user hive first and falls back to the local-machine hive under
 * the same section path when the current-user lookup fails. Writes, enumeration and existence
 * checks are inherited unchanged and so touch only the current-user hive. TryGetBool also gets the
 * fallback, because it calls the overridden TryGetLong.
 */
using Microsoft.Win32;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Windows
{
  public class INIRegHKCU_HKLMBacked : INIRegistry
  {
    INIRegistry _HKLMReg;

    public INIRegHKCU_HKLMBacked(string section, bool use32bitHive)
      : base(RegistryHive.HKCU, section, use32bitHive)
    {
      // Uses the same section and 32-bit choice, so the Wow6432Node check runs separately against
      // HKLM.
      _HKLMReg = new INIRegistry(RegistryHive.HKLM, section, use32bitHive);
    }

    public override bool TryGetRaw(string Section, string Key, out object Value)
    {
      if (base.TryGetRaw(Section, Key, out Value))
        return true;
      if (_HKLMReg.TryGetRaw(Section, Key, out Value))
        return true;
      Value = null;
      return false;
    }

    public override bool TryGetString(string Section, string Key, out string Value)
    {
      if (base.TryGetString(Section, Key, out Value))
        return true;
      if (_HKLMReg.TryGetString(Section, Key, out Value))
        return true;
      // Falls back to the empty string, the same default the base readers leave on failure.
      Value = "";
      return false;
    }

    public override bool TryGetLong(string Section, string Key, out long Value)
    {
      if (base.TryGetLong(Section, Key, out Value))
        return true;
      if (_HKLMReg.TryGetLong(Section, Key, out Value))
        return true;
      Value = 0;
      return false;
    }
  }
}
