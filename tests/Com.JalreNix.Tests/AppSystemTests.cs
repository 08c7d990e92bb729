using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Com.JalreNix.BE.DataMgr.SqlCe;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.Startup;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.BE.ResourceMgr;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.BE.EMail;
using Com.JalreNix.OData.BLServices;
using Com.JalreNix.Shared.License;
using HarmonyLib;
using Xunit;

namespace Com.JalreNix.Tests
{
    /// <summary>AppSystem (014) started as BackendService starts it, against a settings folder made for the test.</summary>
    [Collection("Global")]
    public class AppSystemTests : IDisposable
    {
        private class Status : IServiceStatus
        {
            public int Errors;
            public Status() : base(new CancellationTokenSource()) { }
            public override void TryCancelService() { }
            public override void ErrorOccured() => Errors++;
        }

        private static string _reportDb; // a report database made by the first start: a fresh one waits ~15 s for its first open
        private readonly VarStrings _variant = AppStrings.Variant;
        private readonly string _root = Directory.CreateTempSubdirectory("appsys").FullName;
        private readonly string _lib;
        private readonly AppEnv _env;
        private readonly Status _status = new Status();
        private readonly AppSystem _sys;
        private readonly ConfigHandler _cfgh;
        private readonly IRunner _runner;

        public AppSystemTests()
        {
            _lib = Directory.CreateDirectory(Path.Combine(_root, "lib", "Tools")).Parent.FullName;
            File.WriteAllText(Path.Combine(_lib, "Tools", "Get-Greeting.ps1"), "param([Parameter(Mandatory=$true)][string]$Name, [int]$Count = 1)\n\"Hello $Name\"\n");
            File.WriteAllText(Path.Combine(_lib, "Get-Date2.ps1"), "param([string]$Format = 'o')\nGet-Date -Format $Format\n");
            var settings = Path.Combine(_root, "settings.ini");
            File.WriteAllText(settings, $"[General]\nProduct={_root}/product\nAppData={_root}/svc\nLocalData={_root}/local\nRoamingData={_root}/roaming\n" +
                $"ScriptMgr={_lib}\nEngines={_root}/engines\nRepos={_root}/repos\nLicense={_root}/license\nLog={_root}/log\nPSEngines=2\n[Logging]\nLogLevel=3\n");
            if (_reportDb != null) File.Copy(_reportDb, Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "repos")).FullName, AppStrings.ReportDBFile));
            // BackendService: service variant, settings, logging, event log, counters, then AppSystem.Initialize
            AppStrings.SetServiceVariant();
            IINI ini;
            using (var r = File.OpenText(settings)) ini = new INIFile(r, settings);
            _env = new AppEnv(ini);
            LogMgr.Instance.InitializeLogging(_env, ini);
            PMInstaller.Install(); // as the service's installer does
            PerfMon.OpenCounters();
            _sys = new AppSystem(_env, new ServiceEventLogger(AppStrings.Variant.EventlogSource), _status);
            _cfgh = _sys.Initialize(true, out _runner);
        }

        public void Dispose()
        {
            _sys.Shutdown();
            if (_reportDb == null) File.Copy(ActionReportMgr.DbFilePath, _reportDb = Path.Combine(Directory.CreateTempSubdirectory("reportdb").FullName, AppStrings.ReportDBFile));
            Log.InitializeLogging(null);
            PMInstaller.Uninstall();
            AppStrings.Variant = _variant;
        }

        private IJobConfig Cfg => _cfgh.GetRecentExecutionContext();

        private PSScript Script(string name) => Cfg.GetEntities<PSScript>().FirstOrDefault(s => s.DisplayName == name);

        private static bool WaitFor(Func<bool> cond, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!cond() && DateTime.UtcNow < end) Thread.Sleep(200);
            return cond();
        }

        [Fact]
        public void StartUpScansTheLibraryOpensTheReportDatabaseAndRefusesJobsUnlicensed()
        {
            Assert.Equal("$Name! $Count", string.Join(" ", Script("Get-Greeting.ps1").GetMyScriptParameters().OrderBy(p => p.Order).Select(p => p.DisplayName + (p.IsMandatory ? "!" : ""))));
            Assert.NotNull(Script("Get-Date2.ps1"));
            Assert.Equal(Path.Combine(_root, "repos", AppStrings.ReportDBFile), ActionReportMgr.DbFilePath);
            Assert.True(File.Exists(ActionReportMgr.DbFilePath));
            Assert.True(File.Exists(Path.Combine(_root, "local", "credstore.key")));
            Assert.NotNull(_sys.StoreMgr);
            Assert.Equal(0, _status.Errors);

            // the licence engine refuses: the checker stores an unlicensed LicInfo and every start is refused
            LicInfo lic = _cfgh.LocalConfig.License;
            Assert.Equal(LicenseTypes.NoLicense, lic.LicenseType);
            Assert.Equal(LicenseTypes.NoLicense, _sys.ReadLicense("test").LicenseType);
            Assert.False(_sys.IsStartActionLicensed());
            Assert.False(_sys.CheckUserLicense("tester", out string error));
            Assert.Equal(AppStrings.NotLicensed, error);

            var cfg = Cfg;
            var ctx = cfg.MyJobCtx;
            var target = ctx.CreatePublishedEntity<Target>();
            target.DisplayName = "Local"; target.ComputerName = ".";
            var action = ctx.CreatePublishedEntity<ActionContext>();
            action.DisplayName = "Greet"; action.SetMyScriptProxy(Script("Get-Greeting.ps1").MyScriptProxy);
            var req = new RequestInfo(cfg, "tester", true) { Source = ExecutionSource.AppAdmin };
            var job = JobControl.CreateFromStartingAction(_cfgh.LocalConfig.ReportCtx, action, ctx, "tester");
            var para = new ActionParams(action, false, new TargetItem[] { target }, new[] { "World", "2" }, new[] { "Name", "Count" });
            Assert.Null(_runner.RunJob(ref job, req, action, para, RunOptionsHelper.Create("", "test", ""), RunFlagsHelper.InitFlagsInteractive(null, false, false), false));
            Assert.True(job.IsError);
            Assert.Equal("Not licensed.", job.OutErrorString);
            Assert.Equal("Not licensed.", Assert.Throws<Exception>(() => _runner.RunScheduledJob(cfg, action)).Message);
            Assert.Equal("Not licensed.", Assert.Throws<Exception>(() => _runner.RunTargetTestJob(req, target, true)).Message);
        }

        [Fact]
        public void ANewScriptIsPickedUpAndShutdownStopsEveryWorker()
        {
            Assert.True(WaitFor(() => PerfMon.SCRStatus.WorkerThreadsCreated.GetValue() >= 7, 5), "workers: " + PerfMon.SCRStatus.WorkerThreadsCreated.GetValue());
            File.WriteAllText(Path.Combine(_lib, "Tools", "New-Item2.ps1"), "param([string]$Path)\n'made ' + $Path\n");
            Assert.True(WaitFor(() => Script("New-Item2.ps1") != null, 20), "ScriptLibMonitor did not bring in the new script");
            Assert.Equal("$Path", Script("New-Item2.ps1").GetMyScriptParameters().Single().DisplayName);

            _sys.StartShutdown();
            _sys.Shutdown();
            Assert.True(WaitFor(() => PerfMon.SCRStatus.WorkerThreadsCreated.GetValue() == 0, 15), "workers still running: " + PerfMon.SCRStatus.WorkerThreadsCreated.GetValue());
            Assert.Equal(RunnerStatusDelegate._ENGINES_FULL_, _sys.CanEnqueueJob());
            // the configuration was saved with the library
            Assert.Contains("New-Item2.ps1", File.ReadAllText(_env.GetEntityXMLPath()));
            File.WriteAllText(Path.Combine(_lib, "After-Stop.ps1"), "'x'\n");
            Thread.Sleep(1000);
            Assert.Equal(0, PerfMon.SCRStatus.WorkerThreadsCreated.GetValue());
            Assert.Null(Script("After-Stop.ps1"));
        }

        /// <summary>Behind the licence check: the licence read answers a licensed LicFull with the inbound e-mail feature.</summary>
        private static bool LicensedRead(ref LicInfo __result, ref string errmsg)
        {
            __result = new LicFull { LicenseType = LicenseTypes.Full, ExpiresOn = DateTime.Today.AddYears(1), Features = nameof(LicenseFeature.LFEInConnect), EmailInLimit = 1 };
            errmsg = "";
            return false;
        }

        [Fact]
        public void AnIdleMailListenerIsClosedOnceWhenTheServiceStops()
        {
            _sys.Shutdown();
            // the inbound e-mail connector on, in IDLE mode, in the add-on configuration (as Set-DalvirenEMailInboundConnector leaves it)
            File.WriteAllText(_env.GetEntityXMLAddonPath(), $"<EntityXML><AppConfig ID=\"1\"><CfgType>ProductName</CfgType><CfgValue1>{AppStrings.ProductRaw}</CfgValue1></AppConfig>" +
                "<EmailInConnect ID=\"-5\"><Active>true</Active><CredUser>jnuser</CredUser><Host>127.0.0.1</Host><Port>143</Port><IdleMinutes>1</IdleMinutes></EmailInConnect></EntityXML>");
            var harmony = new Harmony("tests.licence");
            harmony.Patch(AccessTools.Method(typeof(LicenseOperations), "ReadLicense"), prefix: new HarmonyMethod(typeof(AppSystemTests), nameof(LicensedRead)));
            var sys = new AppSystem(_env, new ServiceEventLogger(AppStrings.Variant.EventlogSource), _status);
            ConfigHandler cfgh;
            IRunner runner;
            try { cfgh = sys.Initialize(true, out runner); }
            finally { harmony.UnpatchAll("tests.licence"); }
            Assert.IsType<ImapIdleListener>(sys.GetEmailIn());
            // as BackendService: the business layer starts and closes the listener, then the service shuts down
            using (new BLLayer(sys, cfgh, runner, CancellationToken.None, true)) { }
            sys.StartShutdown();
            sys.Shutdown();
            Assert.Equal(0, _status.Errors);
        }

        [Fact]
        public void AScriptIsCheckedOutEditedAndCheckedInWithHistory()
        {
            StageMgr st = _sys.StageMgr;
            PSScript sc = Script("Get-Greeting.ps1");
            var alice = new RequestInfo(Cfg, "alice", true);
            var bob = new RequestInfo(Cfg, "bob", true);
            // check-out (as BLLayer.GetScriptContent does)
            sc.RT_Locked = true; sc.RT_LockOwner = "alice";
            string staged = st.SetStaged(sc, alice);
            Assert.Equal(Path.Combine(_env.GetCheckoutFolder(), sc.GUID), staged);
            Assert.True(st.IsStaged(sc, alice));
            Assert.False(st.IsStaged(sc, bob));
            Assert.Null(st.GetStaged(sc, bob));
            st.ChangeStaged(sc, alice, Encoding.UTF8.GetBytes("param([string]$Name)\n\"Hi $Name\"\n"));
            st.ChangeStaged(sc, bob, Encoding.UTF8.GetBytes("bob was here"));
            Assert.Equal("param([string]$Name)\n\"Hi $Name\"\n", File.ReadAllText(st.GetStaged(sc, alice)));
            Assert.Contains("Hello", File.ReadAllText(sc.FilePath));

            // check-in (BLLayer.SetScriptContent): the file is written, history and archive, staged copy removed
            File.WriteAllBytes(sc.FilePath, File.ReadAllBytes(staged));
            st.AddVersionHistory(sc, alice, "first edit");
            st.ArchiveStaged(sc, alice);
            sc.RT_Locked = false; sc.RT_LockOwner = "";
            st.RemoveStaged(sc, alice);
            Assert.False(File.Exists(staged));
            Assert.False(_sys.IsStaged(sc, alice));
            st.AddVersionHistory(sc, bob, "second edit");
            var hist = st.GetVersionHistory(sc, alice).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            Assert.Equal(new[] { $"{today} [alice] {sc.ScriptVersion}: first edit", $"{today} [bob] {sc.ScriptVersion}: second edit" }, hist);
            var archived = Directory.GetFiles(_env.GetVersionArchiveFolder());
            Assert.Equal("param([string]$Name)\n\"Hi $Name\"\n", File.ReadAllText(Assert.Single(archived)));
            Assert.StartsWith("tools.get-greeting_", Path.GetFileName(archived[0]));
        }
    }
}
