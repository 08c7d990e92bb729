// Stand-in for System.ServiceProcess.ServiceController (ServiceBase, ServiceController,
// ServiceControllerStatus, ServiceStartMode) and the Service Control Manager behind it. A known
// service is a program registered in $JALRENIX_STUBS_HOME/services/<name>.json (by ServiceInstaller
// or ServiceManager.Register); ServiceController starts it as a process and stops it with SIGTERM.
// ServiceBase.Run calls OnStart, records the service as running in services/<name>.state, waits
// for Ctrl-C/SIGTERM (or Stop) and calls OnStop.
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Stubs.Common;
using Stubs.ServiceProcess;

namespace System.ServiceProcess
{
  public enum ServiceControllerStatus
  {
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
  }

  public enum ServiceStartMode
  {
    Boot = 0,
    System = 1,
    Automatic = 2,
    Manual = 3,
    Disabled = 4
  }

  public class TimeoutException : SystemException
  {
    public TimeoutException(string message) : base(message) { }
  }

  public class ServiceBase : Component
  {
    private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim(false);
    private EventLog _eventLog;

    public string ServiceName { get; set; } = "";
    public bool CanStop { get; set; } = true;
    public bool CanShutdown { get; set; }
    public bool AutoLog { get; set; } = true;
    public int ExitCode { get; set; }

    public virtual EventLog EventLog => _eventLog ??= new EventLog("Application", ".", ServiceName);

    protected virtual void OnStart(string[] args) { }
    protected virtual void OnStop() { }
    protected virtual void OnShutdown() { }

    /// <summary>Stops the service as the SCM would: OnStop, then Run returns.</summary>
    public void Stop()
    {
      if (_stopped.IsSet) return;
      ServiceManager.SetState(ServiceName, ServiceControllerStatus.StopPending);
      try { OnStop(); }
      finally { _stopped.Set(); }
    }

    public static void Run(ServiceBase service) => Run(new[] { service });

    public static void Run(ServiceBase[] services)
    {
      var signalled = new ManualResetEventSlim(false);
      var regs = new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT, PosixSignal.SIGQUIT }
        .Select(s => PosixSignalRegistration.Create(s, c => { c.Cancel = true; signalled.Set(); })).ToList();
      var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
      try
      {
        foreach (var s in services)
        {
          ServiceManager.SetState(s.ServiceName, ServiceControllerStatus.StartPending);
          s.OnStart(args);
          ServiceManager.SetState(s.ServiceName, ServiceControllerStatus.Running);
          if (s.AutoLog) s.Log("Service started successfully.");
        }
        WaitHandle.WaitAny(services.Select(s => s._stopped.WaitHandle).Append(signalled.WaitHandle).ToArray());
        foreach (var s in Enumerable.Reverse(services))
          if (s.CanStop)
          {
            s.Stop();
            if (s.AutoLog) s.Log("Service stopped successfully.");
          }
      }
      finally
      {
        foreach (var s in services) ServiceManager.ClearState(s.ServiceName);
        regs.ForEach(r => r.Dispose());
        Environment.ExitCode = services.Select(s => s.ExitCode).FirstOrDefault(c => c != 0);
      }
    }

    private void Log(string message)
    {
      try { EventLog.WriteEntry(message, EventLogEntryType.Information); }
      catch (Exception) { }
    }
  }

  public class ServiceController : Component
  {
    public ServiceController(string name) : this(name, ".") { }

    public ServiceController(string name, string machineName)
    {
      ServiceName = name ?? throw new ArgumentNullException(nameof(name));
      MachineName = machineName;
    }

    public string ServiceName { get; }
    public string MachineName { get; }
    public string DisplayName => (string)Registration()["DisplayName"];
    public ServiceStartMode StartType => (ServiceStartMode)(int)Registration()["StartType"];
    public bool CanStop => Status == ServiceControllerStatus.Running;

    public ServiceControllerStatus Status
    {
      get { Registration(); return ServiceManager.GetState(ServiceName, out _); }
    }

    public void Refresh() { }
    public void Close() => Dispose();

    public void Start() => Start(Array.Empty<string>());

    public void Start(string[] args)
    {
      var reg = Registration();
      if (Status != ServiceControllerStatus.Stopped)
        throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '" + MachineName + "'.", new Win32Exception(1056));
      if ((ServiceStartMode)(int)reg["StartType"] == ServiceStartMode.Disabled)
        throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '" + MachineName + "'.", new Win32Exception(1058));
      var path = (string)reg["BinaryPath"];
      var psi = path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? new ProcessStartInfo("dotnet") : new ProcessStartInfo(path);
      if (psi.FileName == "dotnet") psi.ArgumentList.Add(path);
      foreach (var a in ((JsonArray)reg["Arguments"]).Select(x => (string)x).Concat(args)) psi.ArgumentList.Add(a);
      psi.UseShellExecute = false;
      psi.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
      // a service has no console: it does not hold the controlling program's standard handles
      psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
      var p = Process.Start(psi);
      p.BeginOutputReadLine();
      p.BeginErrorReadLine();
      ServiceManager.SetState(ServiceName, ServiceControllerStatus.StartPending, p.Id);
    }

    public void Stop()
    {
      Registration();
      var status = ServiceManager.GetState(ServiceName, out int pid);
      if (status == ServiceControllerStatus.Stopped)
        throw new InvalidOperationException("Cannot stop " + ServiceName + " service on computer '" + MachineName + "'.", new Win32Exception(1062));
      ServiceManager.SetState(ServiceName, ServiceControllerStatus.StopPending, pid);
      if (kill(pid, 15) != 0) throw new InvalidOperationException("Cannot stop " + ServiceName + " service on computer '" + MachineName + "'.", new Win32Exception(Marshal.GetLastPInvokeError()));
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus) => WaitForStatus(desiredStatus, Timeout.InfiniteTimeSpan);

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
      var sw = Stopwatch.StartNew();
      while (Status != desiredStatus)
      {
        if (timeout != Timeout.InfiniteTimeSpan && sw.Elapsed > timeout) throw new TimeoutException("Time out has expired and the operation has not been completed.");
        Thread.Sleep(100);
      }
    }

    private JsonObject Registration() =>
      ServiceManager.Get(ServiceName) ?? throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '" + MachineName + "'.", new Win32Exception(1060));

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
  }
}

namespace Stubs.ServiceProcess
{
  using System;
  using System.ServiceProcess;

  /// <summary>The stand-in Service Control Manager's database of services and their states.</summary>
  public static class ServiceManager
  {
    static readonly JsonNodeOptions _opt = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
    static string FileOf(string name, string ext) => Path.Combine(StubsHome.Dir("services"), name + ext);

    public static void Register(string serviceName, string displayName, string description, ServiceStartMode startType, string binaryPath, params string[] arguments)
    {
      var o = new JsonObject
      {
        ["ServiceName"] = serviceName, ["DisplayName"] = string.IsNullOrEmpty(displayName) ? serviceName : displayName,
        ["Description"] = description ?? "", ["StartType"] = (int)startType, ["BinaryPath"] = Path.GetFullPath(binaryPath),
        ["Arguments"] = new JsonArray((arguments ?? Array.Empty<string>()).Select(a => (JsonNode)a).ToArray())
      };
      StubsHome.Locked(FileOf(serviceName, ".json"), () => StubsHome.WriteAtomic(FileOf(serviceName, ".json"),
        Encoding.UTF8.GetBytes(o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }))));
    }

    public static bool Unregister(string serviceName)
    {
      var f = FileOf(serviceName, ".json");
      if (!File.Exists(f)) return false;
      File.Delete(f);
      return true;
    }

    internal static JsonObject Get(string serviceName)
    {
      var f = FileOf(serviceName, ".json");
      return File.Exists(f) ? (JsonObject)JsonNode.Parse(File.ReadAllText(f), _opt) : null;
    }

    internal static void SetState(string serviceName, ServiceControllerStatus status, int pid = 0)
    {
      if (string.IsNullOrEmpty(serviceName)) return;
      var f = FileOf(serviceName, ".state");
      StubsHome.Locked(f, () => StubsHome.WriteAtomic(f, Encoding.UTF8.GetBytes((pid == 0 ? Environment.ProcessId : pid) + " " + status)));
    }

    internal static void ClearState(string serviceName)
    {
      if (!string.IsNullOrEmpty(serviceName)) File.Delete(FileOf(serviceName, ".state"));
    }

    /// <summary>The recorded state while its process lives, else Stopped.</summary>
    internal static ServiceControllerStatus GetState(string serviceName, out int pid)
    {
      pid = 0;
      var f = FileOf(serviceName, ".state");
      if (!File.Exists(f)) return ServiceControllerStatus.Stopped;
      var parts = File.ReadAllText(f).Split(' ');
      pid = int.Parse(parts[0]);
      try
      {
        using (var p = Process.GetProcessById(pid))
          if (!p.HasExited) return Enum.Parse<ServiceControllerStatus>(parts[1]);
      }
      catch (ArgumentException) { }
      ClearState(serviceName);
      return ServiceControllerStatus.Stopped;
    }
  }
}
