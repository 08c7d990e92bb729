// Stand-in for the .NET Framework's installutil.exe: runs the [RunInstaller(true)] installers of the
// given assembly through the System.Configuration.Install stand-in (Install, or Uninstall with /u),
// so a ServiceInstaller registers its service with the Service Control Manager stand-in.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

internal static class InstallUtil
{
  private static int Main(string[] args)
  {
    bool uninstall = args.Any(a => a.Equals("/u", StringComparison.OrdinalIgnoreCase) || a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
    // options start with '/' or '-' (a Linux path starts with '/' too)
    var files = args.Where(a => File.Exists(a) || !(a.StartsWith("/") || a.StartsWith("-"))).ToList();
    if (files.Count == 0)
    {
      Console.Error.WriteLine("Usage: installutil [/u] <assembly>");
      return 1;
    }
    foreach (var file in files)
    {
      try
      {
        var path = Path.GetFullPath(file);
        var asm = Assembly.LoadFrom(path);
        var installers = asm.GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t) && !t.IsAbstract
          && t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true).ToList();
        if (installers.Count == 0)
          Console.WriteLine("No public installers with the RunInstallerAttribute.Yes attribute could be found in the {0} assembly.", path);
        foreach (var t in installers)
        {
          var installer = (Installer)Activator.CreateInstance(t);
          installer.Context = new InstallContext();
          installer.Context.Parameters["assemblypath"] = path;
          Console.WriteLine("Running {0} {1} of {2}.", t.Name, uninstall ? "Uninstall" : "Install", path);
          if (uninstall) installer.Uninstall(null);
          else installer.Install(new Hashtable());
        }
        Console.WriteLine("The {0} has completed.", uninstall ? "uninstall" : "install");
      }
      catch (Exception e)
      {
        Console.Error.WriteLine("An exception occurred during the {0}: {1}", uninstall ? "uninstall" : "install", (e.InnerException ?? e).Message);
        return 1;
      }
    }
    return 0;
  }
}
