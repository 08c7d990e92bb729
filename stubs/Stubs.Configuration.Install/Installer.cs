// Stand-in for System.Configuration.Install (Installer, InstallerCollection, InstallContext) and the
// .NET Framework's System.ServiceProcess ServiceInstaller/ServiceProcessInstaller/ServiceAccount:
// installing a ServiceInstaller registers the service with the stand-in Service Control Manager
// (Stubs.ServiceProcess.ServiceManager), for the program in Context.Parameters["assemblypath"] or,
// by default, the entry assembly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using Stubs.ServiceProcess;

namespace System.Configuration.Install
{
  public class InstallContext
  {
    public InstallContext() { }
    public StringDictionary Parameters { get; } = new StringDictionary();
  }

  public class Installer : Component
  {
    public Installer() => Installers = new InstallerCollection(this);

    public InstallerCollection Installers { get; }
    public Installer Parent { get; internal set; }

    private InstallContext _context;
    public InstallContext Context
    {
      get => _context ?? Parent?.Context;
      set => _context = value;
    }

    /// <summary>
    /// The .NET Framework Installer rejects a null stateSaver with ArgumentException and raises
    /// BeforeInstall and AfterInstall; this only installs the children in order.
    /// </summary>
    public virtual void Install(IDictionary stateSaver)
    {
      foreach (Installer i in Installers) i.Install(stateSaver);
    }

    public virtual void Uninstall(IDictionary savedState)
    {
      for (int n = Installers.Count - 1; n >= 0; n--) Installers[n].Uninstall(savedState);
    }
  }

  public class InstallerCollection : CollectionBase
  {
    private readonly Installer _owner;
    internal InstallerCollection(Installer owner) => _owner = owner;

    public Installer this[int index] => (Installer)List[index];

    public int Add(Installer value) => List.Add(value);

    public void AddRange(Installer[] value)
    {
      foreach (var i in value) Add(i);
    }

    protected override void OnInsert(int index, object value) => ((Installer)value).Parent = _owner;
  }
}

namespace System.ServiceProcess
{
  using System.Configuration.Install;

  public enum ServiceAccount
  {
    LocalService = 0,
    NetworkService = 1,
    LocalSystem = 2,
    User = 3
  }

  /// <summary>
  /// Account, Username and Password are never read, so no login prompt appears, whereas the .NET
  /// Framework asks for credentials when Account is User and none are set.
  /// </summary>
  public class ServiceProcessInstaller : Installer
  {
    public ServiceAccount Account { get; set; } = ServiceAccount.User;
    public string Username { get; set; }
    public string Password { get; set; }
  }

  public class ServiceInstaller : Installer
  {
    public string ServiceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public ServiceStartMode StartType { get; set; } = ServiceStartMode.Manual;

    public override void Install(IDictionary stateSaver)
    {
      if (string.IsNullOrEmpty(ServiceName)) throw new ArgumentException("Service name must be set before installing.");
      var path = Context?.Parameters["assemblypath"];
      if (string.IsNullOrEmpty(path)) path = Assembly.GetEntryAssembly()?.Location ?? Environment.ProcessPath;
      ServiceManager.Register(ServiceName, DisplayName, Description, StartType, path);
      base.Install(stateSaver);
    }

    public override void Uninstall(IDictionary savedState)
    {
      base.Uninstall(savedState);
      ServiceManager.Unregister(ServiceName);
    }
  }
}
