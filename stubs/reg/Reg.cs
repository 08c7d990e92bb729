// Stand-in for Windows' reg.exe over the registry stand-in (Stubs.Win32.Registry), with what an
// installation needs: reg add KEY [/v NAME | /ve] [/t REG_SZ|REG_DWORD] [/d DATA] [/f], reg query KEY.
using System;
using System.Linq;
using Microsoft.Win32;

internal static class Reg
{
  private static int Main(string[] args)
  {
    if (args.Length < 2 || !(args[0].Equals("add", StringComparison.OrdinalIgnoreCase) || args[0].Equals("query", StringComparison.OrdinalIgnoreCase)))
    {
      Console.Error.WriteLine("Usage: reg add KEY [/v NAME | /ve] [/t REG_SZ|REG_DWORD] [/d DATA] [/f]\n       reg query KEY");
      return 1;
    }
    string Opt(string name) { int i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase)); return i > 0 && i + 1 < args.Length ? args[i + 1] : null; }
    int sep = args[1].IndexOf('\\');
    RegistryKey root = (sep < 0 ? args[1] : args[1].Substring(0, sep)).ToUpperInvariant() switch
    {
      "HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
      "HKCU" or "HKEY_CURRENT_USER" => Registry.CurrentUser,
      "HKCR" or "HKEY_CLASSES_ROOT" => Registry.ClassesRoot,
      "HKU" or "HKEY_USERS" => Registry.Users,
      "HKCC" or "HKEY_CURRENT_CONFIG" => Registry.CurrentConfig,
      _ => null
    };
    if (root == null)
    {
      Console.Error.WriteLine("ERROR: Invalid key name.");
      return 1;
    }
    string path = sep < 0 ? "" : args[1].Substring(sep + 1);

    if (args[0].Equals("query", StringComparison.OrdinalIgnoreCase))
    {
      using var key = path.Length == 0 ? root : root.OpenSubKey(path);
      if (key == null)
      {
        Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
        return 1;
      }
      Console.WriteLine(key.Name);
      foreach (var v in key.GetValueNames())
      {
        var kind = key.GetValueKind(v);
        var data = key.GetValue(v);
        Console.WriteLine("    {0}    {1}    {2}", v.Length == 0 ? "(Default)" : v, kind == RegistryValueKind.DWord ? "REG_DWORD" : "REG_SZ",
          kind == RegistryValueKind.DWord ? "0x" + ((int)data).ToString("x") : data);
      }
      foreach (var k in key.GetSubKeyNames())
        Console.WriteLine(key.Name + "\\" + k);
      return 0;
    }

    using (var key = root.CreateSubKey(path))
    {
      string name = args.Any(a => a.Equals("/ve", StringComparison.OrdinalIgnoreCase)) ? "" : Opt("/v");
      if (name != null)
      {
        string type = Opt("/t") ?? "REG_SZ", data = Opt("/d") ?? "";
        if (type.Equals("REG_DWORD", StringComparison.OrdinalIgnoreCase))
          key.SetValue(name, data.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(data, 16) : int.Parse(data), RegistryValueKind.DWord);
        else if (type.Equals("REG_SZ", StringComparison.OrdinalIgnoreCase))
          key.SetValue(name, data, RegistryValueKind.String);
        else
        {
          Console.Error.WriteLine("ERROR: Invalid type '{0}'.", type);
          return 1;
        }
      }
    }
    Console.WriteLine("The operation completed successfully.");
    return 0;
  }
}
