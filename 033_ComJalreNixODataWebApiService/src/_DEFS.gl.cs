using System;
using System.ServiceProcess;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.OData.WebApiHost;

namespace Com.JalreNix.OData.WebApiService
{
  //-------------------------------------------------------
  // Main() for Install Utility
  // install with:           "CALL %windir%\Microsoft.NET\Framework64\v4.0.30319\installutil.exe WelvoRa.exe"
  // deinstall with:         "CALL %windir%\Microsoft.NET\Framework64\v4.0.30319\installutil.exe /u WelvoRa.exe"
  // deinstall / always yes: "CALL %windir%\Microsoft.NET\Framework64\v4.0.30319\installutil.exe /u /AU WelvoRa.exe"
  // or without install util:
  // sc create "JalreNix WebService Host" binpath=D:\SandBox\Com.JalreNix\Dev\JalreNixService\bin\Debug\WelvoRa.exe displayname= "Com JalreNix OData Service" type= own start= auto
  internal static class Program
  {
    /// <summary>
    /// ServiceBase.Run blocks until every listed service has stopped. It works only when the
    /// Service Control Manager starts the process, not when the exe is run directly.
    /// </summary>
    private static void Main()
    {
      ServiceBase[] ServicesToRun;
      ServicesToRun = new ServiceBase[]
      {
        new BackendService()
      };
      ServiceBase.Run(ServicesToRun);
    }
  }

  //-------------------------------------------------------
  // A service can be Installed / Uninstalled with:
  //    -) installutil utility from VS dev command prompt , use Path/installutil.exe
  //    -) sc.exe , a command line utility path is windows/system32/sc.exe ,
  //        sc create JalreNixService binPath= "Path/WelvoRa.exe"
  //        sc delete JalreNixService
  //        with quotes              "@%windir%/Microsoft.NET/Framework64/v4.0.30319/InstallUtil.exe /InitPropertyInvert=1 /uninstall WelvoRa.exe" /D "Executes Command /InitPropertyInvert=1"
  //        install: InstallUtil.exe /InitPropertyInvert=1 /uninstall WelvoRa.exe
  //  NOTE: if the service is created as a Local System Account (the system creates a user to run the service),
  //        then do not select the "Allow service to interact with the desktop" Checkbox in the 'Log On' Tab
  //-------------------------------------------------------
  [System.ComponentModel.RunInstaller(true)]
  public class SRServiceInstaller : System.Configuration.Install.Installer
  {
    private System.ComponentModel.IContainer components = null;

    public SRServiceInstaller()
    {
      InitializeComponent();

      var serviceProcessInstaller
        = new ServiceProcessInstaller();
      // LocalSystem needs no user name or password, so installing never prompts for credentials.
      serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

      var serviceInstaller = new ServiceInstaller();

      // This must run before AppStrings.Variant is read. BackendService makes the same call, so
      // the installed service name matches the name the running service reports.
      AppStrings.SetServiceVariant();

      serviceInstaller.ServiceName = AppStrings.Variant.ServiceName;
      serviceInstaller.StartType = ServiceStartMode.Automatic;
      // This may be an empty string. A missing description never stops the install.
      serviceInstaller.Description = GetAssemblyDescription();

      // The process installer goes first so the account settings apply to the service installer
      // that follows.
      this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                                     serviceProcessInstaller,
                                     serviceInstaller
                                    });
    }

    /// <summary>
    ///   Gets the service description.
    /// </summary>
    /// <returns>Newly created service description.</returns>
    private string GetAssemblyDescription()
    {
      // The empty default is kept when the attribute is absent or reflection throws. Exceptions
      // are swallowed on purpose so that installing never fails here.
      string serviceDescription = string.Empty;
      try {
        Type type = typeof(System.Reflection.AssemblyDescriptionAttribute);
        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
        if (assembly != null && Attribute.IsDefined(assembly, type)) {
          var attribute = Attribute.GetCustomAttribute(assembly, type)
                           as System.Reflection.AssemblyDescriptionAttribute;
          if (attribute != null) {
            serviceDescription = attribute.Description;
          }
        }
      }
      catch (Exception) { /*Ignore exceptions */}
      return serviceDescription;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
    }
  }

} //end of namespace
