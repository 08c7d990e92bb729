/*
 * Runs an OData Web API host as a Windows service, doing all the work on its own foreground
 * thread. OnStart starts that thread; it sets the working folder, loads registry settings and
 * logging, and opens the event logger and perf counters. It then starts the AppSystem and opens
 * one or two web hosts, blocking on a static stop event until told to stop. OnStop, OnShutdown and
 * internal errors all go through _StartStopping, which sets that event, cancels the shared static
 * token source, waits with a timeout and at last interrupts the thread. Failures in startup, run
 * or error shutdown set exit codes 1, 2 or 3, do an emergency cleanup and rethrow; a normal exit
 * runs the orderly shutdown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Com.JalreNix.BE.ResourceMgr;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.Startup;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.OData.BLServices;
using Com.JalreNix.OData.WebApiHost;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;


namespace Com.JalreNix.OData.WebApiService
{
  public class BackendService : ServiceBase
  {
    //-------------------------------------------------------
    // Service Members
    //-------------------------------------------------------
    private Thread _thread = null;

    /// <summary>
    /// Set only by ErrorOccured; checked after the run phase so that a run ended by an internal
    /// error still leaves with exit code 3 instead of a normal shutdown.
    /// </summary>
    private bool _IsErrorShutdown = false;
    /// <summary>
    /// Created in the constructor around the static _cancelEvent and handed to AppSystem, so
    /// business logic can request cancellation or report errors back to this service.
    /// </summary>
    private ServiceStatus _ServiceStatus = null;
    private IContainer components = null;

    /// <summary>
    /// This type implements the IServiceStatus interface
    /// </summary>
    public class ServiceStatus : IServiceStatus
    {
      private readonly BackendService _Service;
      /// <summary>
      /// The token source goes to the base type; the service reference is kept so that ErrorOccured
      /// can start this service's stop sequence.
      /// </summary>
      public ServiceStatus(BackendService service, CancellationTokenSource cancelTokenSrc)
        : base(cancelTokenSrc)
      {
        _Service = service;
      }

      /// <summary>
      /// Gate for TryCancelService calls made through this object: when false they are only logged
      /// and dropped. _Run turns it off while the web hosts run and back on afterwards.
      /// </summary>
      private bool _doCancel = true;
      /// <summary>
      ///   Sets whether or not all running tasks are to be cancels.
      ///   Per default this is 'true'.
      /// </summary>
      public bool SetCancel(bool doCancel)
      {
        // Returns the previous setting so a caller can restore it later.
        bool rc = _doCancel;
        _doCancel = doCancel;
        return rc;
      }

      public override void TryCancelService()
      {
        if (_doCancel) {
          // Cancels the shared static token source, which every token handed out by this service
          // comes from.
          BackendService.TryCancelService();
        } else {
          Log.DALVIREN.Warn("CANCEL ignored!");
        }
      }

      public override void ErrorOccured()
      {
        // The cancel here obeys the gate, but _Service.ErrorOccured always sets the stop event, so
        // an error during the run still unblocks the waiting worker thread.
        this.TryCancelService();
        _Service.ErrorOccured();
      }
    }

    /// <summary>
    /// Manual-reset, so once set it stays set: a stop request that arrives before _Run reaches
    /// WaitOne still ends the wait at once.
    /// </summary>
    private static ManualResetEvent _stopEvent = new ManualResetEvent(false);
    /// <summary>
    /// Never reset or replaced, so once cancelled it stays cancelled for the life of the process.
    /// </summary>
    private static CancellationTokenSource _cancelEvent = new CancellationTokenSource();
    /// <summary>
    /// Seconds the worker thread gets to finish after OnStop, before the direct cancel and
    /// interrupt in _StartStopping.
    /// </summary>
    private static readonly int _ServiceShutdownTime = 20;
    private static readonly int _WindowsShutdownTime = 10;
    private static readonly int _ErrorShutdownTime = 10;

    private static void TrySetStopEvent()
    {
      // A closed handle is skipped and any exception is only logged, so the rest of the stop
      // sequence still runs.
      if (_stopEvent != null && !_stopEvent.SafeWaitHandle.IsClosed) {
        try {
          Log.DALVIREN.Warn("!!! >>>>>> Set Application Stop Event <<<<<<");
          _stopEvent.Set();
        } catch (Exception ex) {
          Log.DALVIREN.Error(ex, "Exception on _stopEvent.Cancel()");
        }
      }
    }

    private static void TryCancelService()
    {
      // Only the first call cancels; later calls see IsCancellationRequested and do nothing.
      if (_cancelEvent != null && !_cancelEvent.IsCancellationRequested) {
        try {
          Log.DALVIREN.Warn("!!! >>>>>> Set Application Cancel Event <<<<<<");
          _cancelEvent.Cancel();
        } catch (Exception ex) {
          Log.DALVIREN.Error(ex, "Exception on _cancelEvent.Cancel()");
        }
      }
    }

    /// <summary>
    /// Null until _Run creates it and set back to null by shutdown or cleanup; while null, callers
    /// fall back to _WriteEmergencyEventlog.
    /// </summary>
    private static ServiceEventLogger EventLogger = null;

    #region EventLogger related
    /// <summary>
    /// Fallback when no ServiceEventLogger exists: writes to the log and, if present, to the
    /// EventLog of ServiceBase.
    /// </summary>
    private void _WriteEmergencyEventlog(EventLogEntryType type, string msg)
    {
      Log.DALVIREN.Warn(msg);
      if (this.EventLog != null) {
        this.EventLog.WriteEntry(msg, type);
      }
    }
    private void _WriteEmergencyEventlog(EventLogEntryType type, string format, params object[] args)
    {
      var msg = string.Format(format, args);
      _WriteEmergencyEventlog(type, msg);
    }
    #endregion // EventLogger related

    /// <summary>
    /// The constructor needs to set a minimum setup for the Backend BackendService
    /// </summary>
    public BackendService()
    {
      // InitializeComponent sets a fixed ServiceName, which the variant name below then
      // overwrites.
      InitializeComponent();

      AppStrings.SetServiceVariant();
      this.ServiceName = AppStrings.Variant.ServiceName;

      this.CanStop = true;
      this.CanShutdown = true;

      // The gate starts open, so cancel requests work during startup.
      _ServiceStatus = new ServiceStatus(this, _cancelEvent);
      _ServiceStatus.SetCancel(true);
    }

    protected override void OnStart(string[] args)
    {
      try {
        // Running the work on a separate thread lets OnStart return to the service control manager
        // quickly. Exceptions here are only logged.
        ParameterizedThreadStart threadStart = new ParameterizedThreadStart(this._Run);
        _thread = new Thread(threadStart);
        // A foreground thread keeps the process alive until _Run returns.
        _thread.IsBackground = false;
        _thread.Start(args);
      } catch (Exception ex) {
        Log.DALVIREN.Error(ex, "Error on Start");
      }
    }

    protected override void OnStop()
    {
      if (EventLogger != null) {
        EventLogger.IShutdownCommand(AppStrings.Variant.ServiceName,
                     AppSystem.ProductVersion);
      } else {
        _WriteEmergencyEventlog(EventLogEntryType.Information, "{0} {1} received a shutdown command and is shutting down...",
                    AppStrings.Variant.ServiceName,
                    AppSystem.ProductVersion);
      }
      Log.DALVIREN.WarnFormat("Service stopping ({0} secs).", _ServiceShutdownTime);

      _StartStopping(_ServiceShutdownTime);
    }

    protected override void OnShutdown()
    {
      if (EventLogger != null) {
        EventLogger.IShutdownCommand(AppStrings.Variant.ServiceName,
                     AppSystem.ProductVersion);
      } else {
        _WriteEmergencyEventlog(EventLogEntryType.Information, "System is shutting down: {0} {1} received a shutdown command...",
                      AppStrings.Variant.ServiceName,
                      AppSystem.ProductVersion);
      }
      Log.DALVIREN.WarnFormat("Windows is shutting down - stopping ({0} secs)!", _WindowsShutdownTime);

      _StartStopping(_WindowsShutdownTime);
    }

    private static ASRuntime Started = new ASRuntime();

    public void ErrorOccured()
    {
      _IsErrorShutdown = true;
      Log.DALVIREN.ErrorFormat("Internal error - stopping ({0} secs)!", _ErrorShutdownTime);
      _StartStopping(_ErrorShutdownTime);
    }

    private void _StartStopping(int secs)
    {
      // Stop sequence: set the stop event, cancel (gated), wait secs seconds, cancel directly,
      // wait one more second, then interrupt. Example: OnStop passes 20, so the thread gets 20000
      // ms, then 1000 ms after the forced cancel, about 21 s in all.
      Log.DALVIREN.WarnFormat("Call Stop signal for {0}.", AppStrings.Variant.ServiceName);

      TrySetStopEvent();
      if (_ServiceStatus != null) {
        _ServiceStatus.TryCancelService();
      } else {
        TryCancelService();
      }
      if (!_thread.Join(secs * 1000)) {
        // Calls the static method directly, so it bypasses a closed ServiceStatus gate.
        TryCancelService();
        if (!_thread.Join(1000)) {
          Log.DALVIREN.WarnFormat("Aborting {0}.", AppStrings.Variant.ServiceName);
          // Interrupt only takes effect when the thread blocks in a wait, sleep or join, where it
          // raises ThreadInterruptedException.
          _thread.Interrupt(); // :-/ we really should since SRWebApi is the only LISTENER (Thread.Abort is not supported on .NET)
        }
      }
    }

    /// <summary>
    /// Performs the actual work of the service. 
    /// This method executes on a separate thread.
    /// </summary>
    private void _Run(object obj)
    {
      // Declared outside the try blocks so the catch handlers and the later phases can reach them;
      // sys stays null if startup failed before AppSystem was built.
      AppEnv appEnv = null;
      AppSystem sys = null;
      ConfigHandler cfgHandler = null;
      IRunner runner = null;
      bool isSlave = false;
      try {
        // Service is working in %windir%\System32 so ChangeDirectory to somewhere...
        Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        IINI registry = new INIRegistry(INIRegistry.RegistryHive.LocalMachine,
                        AppStrings.Variant.Registry,
                        AppStrings.Variant.Registry32);
        // Service processes start in the system folder, so the folder is switched to the
        // assembly's own so that relative paths resolve.
        appEnv = new AppEnv(registry);
        // Initialize logging default settings and afterwards hot-update from registry
        LogMgr.Instance.InitializeLogging(appEnv, registry);
        RuntimeFeedback.SetEventCallbacks(LogCallbacks.CreateLogCallbacks(Log.DALVIREN));

        // Slave mode is passed on to AppSystem.Initialize as !isSlave and to the Web API startup.
        isSlave = AppEnv.SlaveMode;

        Log.DALVIREN.Info("**********************************************");
        Log.DALVIREN.Info("**********************************************");
        Log.DALVIREN.Info("**********************************************");
        Log.DALVIREN.InfoFormat("{0} v{1} startup at {2} ({3}{4})",
                           AppStrings.Variant.ServiceName,
                           AppSystem.GetProductVersionString(),
                           DateTime.Now,
                           WinHelper.GetProcessBitness(),
                           isSlave ? " Slave" : "");
        Log.DALVIREN.InfoFormat("Set WorkingDir: {0}", Environment.CurrentDirectory);
        Log.DALVIREN.InfoFormat("Product Folder: {0}", appEnv.GetProductFolder());
        Log.DALVIREN.InfoFormat("AppData Folder: {0}", appEnv.GetAppDataBaseFolder());
        Log.DALVIREN.InfoFormat("Roaming Folder: {0}", appEnv.GetRoamingDataFolder());

        #region OnStart initialization

        // Initialize the event source
        EventLogger = new ServiceEventLogger(AppStrings.Variant.EventlogSource);
        // From here on, asserts and startup messages go to the event source just created.
        Log.SetDefaultAssertWriter(EventLogger);
        EventLogger.IStartupCommand(AppStrings.Variant.ServiceName,
                                    AppSystem.ProductVersion, NetworkInfo.GetMachineNameFQDN());

        // Enable PerfMons, System might not have enough PerfMons !!!
        int pmCnt = PerfMon.OpenCounters();
        Log.DALVIREN.InfoFormat("{0} PerfMon counters enabled.", pmCnt);

        // Start up the business logic.
        using (var logger = new RuntimeLogger(Log.DALVIREN, "{0} Startup", AppStrings.Variant.ServiceName)) {
          // Any exception here other than cancellation ends the thread below with exit code 1.
          sys = _StartUp(appEnv, _ServiceStatus, isSlave, EventLogger, out cfgHandler, out runner);
          Log.DALVIREN.InfoFormat("************ {0} {1} **************", AppStrings.ProductName, AppSystem.GetProductVersionString());
        }
        #endregion // OnStart initialization
      } catch (OperationCanceledException ex2) {
        // A cancelled startup is not treated as an error: control goes on to the run block, which
        // sees the cancelled token and skips straight to shutdown.
        Log.DALVIREN.WarnFormat(ex2, "Startup cancelled");
      } catch (Exception ex) {
        // Exit code 1, emergency cleanup, then rethrow so the worker thread ends with the
        // exception.
        _LogError(ex, "StartUp error, exiting");
        this.ExitCode = 1;
        _Cleanup(sys);
        throw;
      }
      try {
        // Comes from the same static source that _StartStopping cancels.
        var tok = _ServiceStatus.CancelServiceToken;
        if (tok.IsCancellationRequested) {
          Log.DALVIREN.Warn("Cancellation requested - shutting down.");
          // fall trough to ShutDown() method
        } else {
          // Main work loop of the service is encapsulated in the Run() method
          _ServiceStatus.SetCancel(false); // Reset TryCancelService() handling for ASTA workers

          // With the gate closed, cancel requests routed through ServiceStatus are ignored while
          // the hosts run, so the stop event is what ends the run; the timeout path in
          // _StartStopping still cancels directly.
          using (var runLogger = new RuntimeLogger(Log.DALVIREN, "Running OData service")) {
            using (var services = new BLLayer(sys, cfgHandler, runner, tok, true)) {
              _Run(appEnv, sys, services, isSlave, tok);
            }
          }
          // The gate is reopened before shutdown, so the cancel in _ShutDown takes effect.
          _ServiceStatus.SetCancel(true); // Set TryCancelService() not handled
          // Starts shutdown in AppSystem; _ShutDown later calls Shutdown on the same instance.
          sys.StartShutdown();
        }
      } catch (Exception ex) {
        _LogError(ex, "Run Exception caught, exiting");
        this.ExitCode = 2;
        _Cleanup(sys);
        throw;
      }
      try {
        // The exception turns the error flag into the same log, cleanup and rethrow path as the
        // other phases, with exit code 3.
        if (_IsErrorShutdown) {
          throw new Exception("Internal error!");
        }
      } catch (Exception ex) {
        _LogError(ex, "AppSystem error set, exiting...");
        this.ExitCode = 3;
        _Cleanup(sys);
        throw;
      }
      Log.DALVIREN.InfoFormat("Shutting down {0} ...", AppStrings.Variant.ServiceName);
      _ShutDown(sys);
    }

    private void _LogError(Exception ex, string msg)
    {
      // The full inner-exception text goes first to the log, then to the event log as an
      // application error, or to the fallback when EventLogger is null.
      Log.DALVIREN.Error(msg + " - Exception: " + ILog.GetInnerExceptionsString(ex, "", "", false, false));
      var srcName = AppStrings.ProductName + " Service";
      var eventMsg = ILog.GetInnerExceptionsString(ex, msg, "", false, false);
      if (EventLogger != null) {
        EventLogger.EApplicationError(srcName,
                    AppSystem.ProductVersion, eventMsg);
      } else {
        _WriteEmergencyEventlog(EventLogEntryType.Error, "{0} {1} received a serious error and is shutting down. Error message: {2}",
                    srcName,
                    AppSystem.ProductVersion,
                    eventMsg);
      }

      var strErrMsg = string.Format("{0} v{1}: {2}", srcName, AppSystem.GetProductVersionString(), msg);
      Log.DALVIREN.Error(ex, strErrMsg);
    }

    /// <summary>
    /// Business logic startup code.
    /// </summary>
    private static AppSystem _StartUp(AppEnv appEnv,
                              IServiceStatus service, bool isSlave,
                              ServiceEventLogger eventLogger,
                              out ConfigHandler cfgHandler,
                              out IRunner runner)
    {
      // Initialize receives !isSlave, so it gets true only when the process is not in slave mode.
      var sys = new AppSystem(appEnv, eventLogger, service);
      cfgHandler = sys.Initialize(!isSlave, out runner);
      return sys;
    }

    /// <summary>
    /// We need to hold here until global StopEvent is set or we close the WebAPISelfHost 'bastards'
    /// </summary>
    private static void _Run(AppEnv appEnv,
                 AppSystem sys,
                BLLayer services,
                 bool isSlave, CancellationToken cancelToken)
    {
      var stsOptions = appEnv.GetSTSOptions();

      // Must run before Startup.OpenHost below, which opens hosts for the route and options set
      // here.
      Startup.Initialize(appEnv, services, AppStrings.ODataRoute, stsOptions, isSlave, EventLogger, appEnv.GetDebugMode());

      int svcPort = sys.GetServicePort();
      string svrBaseURL = sys.GetServiceBaseURL(svcPort, sys.GetServiceSSL());

      int stsLclPort = stsOptions.LocalPort;
      // The local STS endpoint uses SSL unless ForceHttp is set.
      string lclBaseURL = sys.GetServiceBaseURL(stsLclPort, !stsOptions.ForceHttp);
      var svcEndPntMsg = string.Format("'{0}' for {1}", svrBaseURL + AppStrings.ODataRoute + "/", stsOptions.AuthMsg(false));
      var lclEndPntMsg = string.Format("'{0}' for {1}", lclBaseURL + AppStrings.ODataRoute + "/", stsOptions.AuthMsg(true));

      Log.DALVIREN.InfoFormat("Starting OData service at {0}...", svcEndPntMsg);
      if (stsOptions.STSEnable) {
        Log.DALVIREN.InfoFormat("Starting OData service at {0}...", lclEndPntMsg);
      }

      // If cancellation came first, no host is opened and only the end message is logged.
      if (!cancelToken.IsCancellationRequested) {
        // One worker factory serves both hosts; the nesting disposes the hosts before the factory.
        using (var workQueue = new WorkerFactory(5000, TaskCreationOptions.LongRunning, 1000)) {
          using (IDisposable webApi = Startup.OpenHost(workQueue, svcPort, svrBaseURL)) {
            // The second host opens only when STSEnable is set; a using statement with null simply
            // disposes nothing.
            using (IDisposable webApiClt = stsOptions.STSEnable
                               ? Startup.OpenHost(workQueue, stsLclPort, lclBaseURL) : null
            ) {
              // Only the main host and sys decide success; a local host that fails to connect only
              // changes the reported status to STSError.
              if (webApi != null && sys != null) {
                Log.DALVIREN.InfoFormat("****** {0} WebAPI initialization complete at {1} *******", AppStrings.ProductName, DateTime.Now);
                string stsStatus = "";
                bool locallyConnected = Startup.Connected(webApiClt);
                if (stsOptions.STSEnable) {
                  stsStatus = ", " + (locallyConnected
                                         ? lclEndPntMsg
                                         : AppStrings.STSError);
                }
                // After success is reported, the thread waits on the static stop event, which
                // _StartStopping sets.
                EventLogger.IStartupSuccess(AppStrings.ProductName,
                                            AppSystem.ProductVersion,
                                            svcEndPntMsg + stsStatus,
                                            NetworkInfo.GetMachineNameFQDN(),
                                            isSlave);

                // BLOCK HERE UNTIL SERVICE IS BEING STOPPED
                _stopEvent.WaitOne();

                Log.DALVIREN.Info("Ending WebApiHost pipelines...");
              } else {
                Log.DALVIREN.InfoFormat("****** {0} WebAPI startUp failed at {1} *******", AppStrings.ProductName, DateTime.Now);
              }
              // Runs after both success and failure, before the using blocks close the hosts.
              services.StartStopping();
            } // WebApiSelfHost will shutdown here
          }
        }
      }
      Log.DALVIREN.InfoFormat("****** {0} WebAPI ended at {1} *******", AppStrings.ProductName, DateTime.Now);
    }

    private void _ShutDown(AppSystem sys)
    {
      // The gate was reopened after the run, so this cancel goes through.
      if (_ServiceStatus != null) {
        _ServiceStatus.TryCancelService();
      } else {
        TryCancelService();
      }

      if (sys != null) {
        sys.Shutdown();
      }

      if (EventLogger != null) {
        // Started is a static ASRuntime created when the type first loads; its elapsed time is
        // reported as uptime.
        EventLogger.IShutdownSuccess(AppStrings.ProductName,
                                     AppSystem.ProductVersion,
                                     Started.Elapsed);
        EventLogger.Close();
        // Cleared so that later event writes use the fallback instead of a closed logger.
        EventLogger = null;
      } else {
        _WriteEmergencyEventlog(EventLogEntryType.Information, "{0} {1} shutdown complete. Uptime was {2}",
                                AppStrings.ProductName,
                                AppSystem.ProductVersion,
                                Started.Elapsed);
      }

      Log.DALVIREN.InfoFormat("{0} shutdown finished at {1}.", AppStrings.ProductName, DateTime.Now);
    }

    /// <summary>
    /// Emergency path: cancels directly, without the gate, and disposes AppSystem instead of
    /// calling Shutdown.
    /// </summary>
    private static void _Cleanup(AppSystem sys)
    {
      Log.DALVIREN.InfoFormat("{0} emergency shutdown at {1}...", AppStrings.ProductName, DateTime.Now);

      TryCancelService();

      if (sys != null) {
        sys.Dispose();
        sys = null;
      }

      if (EventLogger != null) {
        EventLogger.Close();
        EventLogger = null;
      }

      Log.DALVIREN.InfoFormat("{0} emergency shutdown finished at {1}.", AppStrings.ProductName, DateTime.Now);
    }

    protected override void Dispose(bool disposing)
    {
      // Releases the designer container only on an explicit dispose, then lets ServiceBase finish.
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Service Startup InitializeComponent()
    /// <summary>
    ///   Required method for Designer support - do not modify
    ///   the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.ServiceName = "JalreNixService";
    }
    #endregion
  }
}
