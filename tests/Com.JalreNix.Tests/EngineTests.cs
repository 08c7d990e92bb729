using System;
using System.IO;
using System.Linq;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.BE.Backend;
using Com.JalreNix.BE.Backend.Execution;
using Com.JalreNix.BE.Backend.ScriptLibrary;
using Com.JalreNix.BE.Queries;
using Com.JalreNix.BE.ResourceMgr;
using Com.JalreNix.Shared.License;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace Com.JalreNix.Tests
{
    /// <summary>Script library (ScriptMgr) and job execution (OpController) of 002/007 on the 014 configuration classes.</summary>
    [Collection("Global")]
    public class EngineTests
    {
        private readonly string _root = Directory.CreateTempSubdirectory("engine").FullName;
        private readonly string _lib;
        private readonly ISchemaRegistry _model = Generated.Register(true);
        private readonly LocalConfig _local;
        private readonly ScriptMgr _mgr;

        public EngineTests()
        {
            _lib = Directory.CreateDirectory(Path.Combine(_root, "lib", "Tools")).Parent.FullName;
            File.WriteAllText(Path.Combine(_lib, "Tools", "Get-Greeting.ps1"),
                "<#\n.SYNOPSIS\nGreets somebody.\n#>\nparam(\n  [Parameter(Mandatory=$true)][string]$Name,\n  [int]$Count = 1,\n  [switch]$Loud\n)\n\"Hello $Name\"\n");
            File.WriteAllText(Path.Combine(_lib, "Set-Thing.ps1"),
                "param([pscredential]$Cred, [hashtable]$Data, [datetime]$When = '2020-01-01', [securestring]$Secret, [byte]$Level, [bool]$Force, [string[]]$Names)\n'x'\n");
            var ini = INIFile.CreateFromString($"[General]\nScriptMgr={_lib}\nEngines={_root}/engines\nRepos={_root}/repos\nLicense={_root}/license\nLog={_root}/log\n");
            _local = new LocalConfig(new AppEnv(ini), _model, _model, null);
            _mgr = new ScriptMgr(_local);
        }

        private CurrentConfig NewConfig()
        {
            var ctx = new EntityContext(_model);
            var handler = ConfigHelper.CreateHandlerAndNewConfig(ctx, Path.Combine(_root, "cfg" + Guid.NewGuid().ToString("N") + ".xml"), new Version(1, 0));
            return new CurrentConfig(_local, handler, new TagHelper(ctx));
        }

        private static PSScript Script(IJobConfig cfg, string name) => cfg.GetEntities<PSScript>().FirstOrDefault(s => s.DisplayName == name);

        private static string Params(ScriptRef s) => string.Join(" ", s.GetMyScriptParameters().OrderBy(p => p.Order).Select(p => p.DisplayName + (p.IsMandatory ? "!" : "")));

        [Fact]
        public void TheLibraryIsScannedIntoTheModelWithParameters()
        {
            var cfg = NewConfig();
            Assert.True(_mgr.CheckScriptLibrary());
            Assert.Equal(2, _mgr.ReloadScriptLibrary(cfg, true));
            var greet = Script(cfg, "Get-Greeting.ps1");
            Assert.Equal("tools.get-greeting.ps1", greet.GUID);
            Assert.Equal(ScriptType.POWERSHELL, greet.Type);
            Assert.Equal("$Name! $Count $Loud", Params(greet));
            Assert.Contains("Greets somebody", greet.HelpSynopsis);
            Assert.Equal("$Cred $Data $When $Secret $Level $Force $Names", Params(Script(cfg, "Set-Thing.ps1")));
            Assert.Equal(0, _mgr.ReloadScriptLibrary(cfg, true)); // nothing new on a second scan
        }

        [Fact]
        public void ParametersAreTypedFromTheirPowerShellTypesAndMatchedByGuid()
        {
            var cfg = NewConfig();
            _mgr.ReloadScriptLibrary(cfg, true);
            var thing = Script(cfg, "Set-Thing.ps1");
            var p = thing.GetMyScriptParameters().ToDictionary(x => x.Name);
            Assert.Equal(ParamType.CRED, p["Cred"].ParamType);
            Assert.Equal(ParamType.HASHTABLE, p["Data"].ParamType);
            Assert.Equal(ParamType.DATETIME, p["When"].ParamType);
            Assert.Equal("", p["When"].DefaultValue); // no direct default for a date
            Assert.Equal(ParamType.PWD, p["Secret"].ParamType);
            Assert.Equal(ParamType.INT32, p["Level"].ParamType);
            Assert.Equal(ParamType.BOOL, p["Force"].ParamType);
            Assert.Equal("$true\n$false", p["Force"].ValidateSet);
            Assert.Equal(ParamType.STRING, p["Names"].ParamType);
            Assert.True(p["Names"].IsArray);
            var greet = Script(cfg, "Get-Greeting.ps1").GetMyScriptParameters().ToDictionary(x => x.Name);
            Assert.Equal(ParamType.INT32, greet["Count"].ParamType);
            Assert.Equal(ParamType.SWITCH, greet["Loud"].ParamType);

            // ParamHandler: a known GUID gives the stored parameter, an unknown one a new parameter, the rest is left over
            var h = new ParamHandler(thing);
            Assert.Same(p["Cred"], h.GetScriptParameter(cfg.MyJobCtx, ScriptFolder.CombineParamGUID(thing.GUID, "CRED"), out bool isNew));
            Assert.False(isNew);
            Assert.Same(p["Cred"], h.GetScriptParameter(cfg.MyJobCtx, p["Cred"].GUID, out isNew));
            Assert.False(isNew);
            var added = h.GetScriptParameter(cfg.MyJobCtx, ScriptFolder.CombineParamGUID(thing.GUID, "Extra"), out isNew);
            Assert.True(isNew);
            Assert.Equal(thing.ID, added.MyScriptSpec_ID);
            Assert.Equal(6, h.GetWhatsLeft().Count);
            Assert.DoesNotContain(p["Cred"], h.GetWhatsLeft());
        }

        [Fact]
        public void AScriptChangedOnDiskIsPickedUpOnReload()
        {
            var cfg = NewConfig();
            _mgr.ReloadScriptLibrary(cfg, true);
            var greet = Script(cfg, "Get-Greeting.ps1");
            File.WriteAllText(Path.Combine(_lib, "Tools", "Get-Greeting.ps1"), "param([Parameter(Mandatory=$true)][string]$Name, [datetime]$When)\n\"Hello $Name at $When\"\n");
            File.Delete(Path.Combine(_lib, "Set-Thing.ps1"));
            File.WriteAllText(Path.Combine(_lib, "New-Thing.ps1"), "param([string]$Path)\n'made ' + $Path\n");

            Assert.Equal(1, _mgr.ReloadScriptLibrary(cfg, true));
            Assert.Same(greet, Script(cfg, "Get-Greeting.ps1"));
            Assert.Equal("$Name! $When", Params(greet));
            Assert.Equal(ParamType.DATETIME, greet.GetMyScriptParameters().Single(p => p.Name == "When").ParamType);
            Assert.Null(Script(cfg, "Set-Thing.ps1"));
            Assert.Equal("$Path", Params(Script(cfg, "New-Thing.ps1")));
        }

        [Fact]
        public void TheLibraryIsExportedAndImported()
        {
            var cfg = NewConfig();
            _mgr.ReloadScriptLibrary(cfg, true);
            var xml = Path.Combine(_root, "scripts.xml");
            int exported = _mgr.ExportScripts(cfg, xml);
            Assert.Equal(2 + 3 + 7, exported); // two scripts and their parameters
            var other = NewConfig();
            Assert.Equal(exported, _mgr.ImportScripts(other, xml, true, true));
            foreach (var s in cfg.GetEntities<PSScript>())
            {
                var copy = Script(other, s.DisplayName);
                Assert.Equal(s.GUID, copy.GUID);
                Assert.Equal(s.FilePath, copy.FilePath);
                Assert.Equal(Params(s), Params(copy));
            }
        }

        [Fact]
        public async Task AScriptedQueryHandsEachInputToItsOwnParameter()
        {
            var cfg = NewConfig();
            _mgr.ReloadScriptLibrary(cfg, true);
            var query = cfg.MyJobCtx.CreatePublishedEntity<QueryScripted>();
            query.DisplayName = "Greetings"; query.MyTargetItem = cfg.MyJobCtx.CreatePublishedEntity<Target>();
            query.SetQueryScript(cfg.MyJobCtx, Script(cfg, "Get-Greeting.ps1").ID);
            ActionParams started = null;
            var runner = QueryTests.Proxy<IRunner>.Make((m, a) => { started = (ActionParams)a[1]; throw new InvalidOperationException("no engine here"); });
            var handler = QueryTests.Proxy<IConfigHandler>.Make((m, a) => m.Name == "get_LocalConfig" ? _local : cfg);
            // no input for $Count, which lies between the two given ones: it keeps its default
            var inputs = ParamStringValues.FromLists(new[] { "$Loud", "$Name" }, new[] { "true", "World" });
            var r = await new QueryHandler(handler, runner).GetQueryDataAsync(new RequestInfo(cfg), null, 0, query, "", inputs);
            Assert.Contains("no engine here", r.ErrorMsg);
            Assert.Equal(new[] { "Name", "Loud" }, started.ParamNames);
            Assert.Equal(new[] { "World", "true" }, started.Values);
        }

        [Fact]
        public void AJobIsRefusedWithoutLicence()
        {
            var cfg = NewConfig();
            _mgr.ReloadScriptLibrary(cfg, true);
            LicenseOperations.Initialize(Path.Combine(_root, "license", AppStrings.LicFile));
            var lic = new LicenseChecker(_local, AppStrings.LicCheckIntervalHours).ReadLicense(out _);
            Assert.Equal(LicenseTypes.NoLicense, lic.LicenseType);
            Assert.Same(lic, _local.License);

            var ctx = cfg.MyJobCtx;
            var sc = Script(cfg, "Get-Greeting.ps1");
            var target = ctx.CreatePublishedEntity<Target>();
            target.DisplayName = "Local"; target.ComputerName = ".";
            var action = ctx.CreatePublishedEntity<ActionContext>();
            action.DisplayName = "Greet"; action.SetMyScriptProxy(sc.MyScriptProxy);
            var defaults = ScriptValue.GetParamDefaults(action.ToStringD(), sc.GetMyScriptParameters().ToList(), action.GetMyArguments().ToList());
            ScriptValue.MergeRuntimeParams(ctx, sc.DisplayName, defaults, new[] { "Name" }, new[] { "World" }, true, true);
            var rp = new RunParams(action, new TargetItem[] { target }, null, defaults, false, RunOptionsHelper.Create("", "test", ""), RunFlagsHelper.InitFlagsInteractive(null, false, false), false, "");
            var job = JobControl.CreateFromStartingAction(_local.ReportCtx, action, ctx, "tester");
            using (var opc = new OpController(_local, null, null, null, null, null, null, null))
            {
                Assert.Null(opc.RunJob(ref job, new RequestInfo(cfg, "tester", true) { Source = ExecutionSource.AppAdmin }, rp));
                Assert.True(job.IsError);
                Assert.Equal(1, job.OutNumErrors);
                Assert.Equal(AppStrings.NotLicensed, job.OutErrorString);
                Assert.Equal("Not licensed.", job.OutErrorString);
            }
        }

        [Fact]
        public void ALicensedJobRunsInRalroTroAndLeavesItsResultInTheEventLog()
        {
            var cfg = NewConfig();
            _mgr.ReloadScriptLibrary(cfg, true);
            // behind the licence check: a licensed LicInfo where the code reads it
            _local.SetLicense(new LicFull { LicenseType = LicenseTypes.Full, ExpiresOn = DateTime.Today.AddYears(1) });
            _local.LocalCtx.__GrantEntity<LocalSettings>(1L, out _).SRXCoreHost = Path.Combine(AppContext.BaseDirectory, "RalroTro.dll");
            const string source = "JalreNixEngineT";
            EventlogWriter.RegisterEventSource(source);

            var ctx = cfg.MyJobCtx;
            var sc = Script(cfg, "Get-Greeting.ps1");
            var target = ctx.CreatePublishedEntity<Target>();
            target.DisplayName = "Local"; target.ComputerName = ".";
            var action = ctx.CreatePublishedEntity<ActionContext>();
            action.DisplayName = "Greet"; action.UsePSCore = true; action.SetMyScriptProxy(sc.MyScriptProxy);
            var values = ScriptValue.GetParamDefaults(action.ToStringD(), sc.GetMyScriptParameters().ToList(), action.GetMyArguments().ToList());
            ScriptValue.MergeRuntimeParams(ctx, sc.DisplayName, values, new[] { "Name" }, new[] { "World" }, true, true);
            var rp = new RunParams(action, new TargetItem[] { target }, null, values, false, RunOptionsHelper.Create("", "test", ""), RunFlagsHelper.InitFlagsInteractive(null, false, false), false, "");
            var job = JobControl.CreateFromStartingAction(_local.ReportCtx, action, ctx, "tester");
            var workers = new ServiceWorkerFactory(500);
            using (var opc = new OpController(_local, null, null, null, null, null, null, new ServiceEventLogger(source)).Start(workers, 200))
            {
                Assert.NotNull(opc.RunJob(ref job, new RequestInfo(cfg, "tester", true) { Source = ExecutionSource.AppAdmin }, rp));
                EventLogEntry Result() => new EventLog("Application").Entries.Cast<EventLogEntry>().LastOrDefault(e => e.Source == source && (e.EventID == 25 || e.EventID == 26));
                for (int i = 0; i < 150 && Result() == null; i++) System.Threading.Thread.Sleep(200);
                Assert.Equal(25, Result()?.EventID);
                Assert.Contains("Greet", Result().Message);
                workers.CancelAll();
            }
            EventlogWriter.UnregisterEventSource(source);
        }

        [Theory]
        // Wednesday 15 Jan 2025, 10:00
        [InlineData("8,17;30,0", "2025-01-15 17:00")]          // daily at 8:30 and 17:00
        [InlineData("9;0;1", "2025-01-20 09:00")]              // Mondays at 9:00
        [InlineData("12;0;5;-1", "2025-01-31 12:00")]          // the last Friday of the month
        [InlineData("7;0;1;1;3,6", "2025-03-03 07:00")]         // Mondays, in the first week of March or June
        [InlineData("M;30", "2025-01-15 10:30")]               // every 30 minutes
        [InlineData("M;60;6;22", "2025-01-15 11:00")]          // hourly, quiet 22:00-04:00
        [InlineData("X;6;15;1", "2025-02-01 06:15")]           // the 1st of the month at 6:15
        [InlineData("X;23;0;0", "2025-01-31 23:00")]           // the last day of the month
        [InlineData("X;23;0;-1", "2025-01-30 23:00")]          // the day before
        [InlineData("8;0;1;6;1", "2026-01-05 08:00")]          // once, the first Monday of January: this year's has passed
        [InlineData("0;0;1;6;9", "2025-09-01 00:00")]          // once, the first Monday of September at 0:00, a 1st
        public void ScheduleGivesTheNextRun(string schedule, string next)
        {
            var s = new Schedule(schedule);
            Assert.True(s.Active, s.DbgParseError);
            Assert.Equal(DateTime.Parse(next), s.NextSchedule(new DateTime(2025, 1, 15, 10, 0, 0)));
        }

        [Fact]
        public void ScheduleQuietHoursAndBadStrings()
        {
            Assert.Equal(new DateTime(2025, 1, 16, 4, 30, 0), new Schedule("M;60;6;22").NextSchedule(new DateTime(2025, 1, 15, 21, 30, 0)));
            Assert.Equal(ScheduleMode.__MIN, new Schedule("M;5").Mode);
            foreach (var (bad, part) in new[] { ("25;0", Schedule.PART_HOURS), ("8;61", Schedule.PART_MINUTES), ("8;0;9", Schedule.PART_WDAYS), ("M", Schedule.PART_MINUTES), ("M;0", Schedule.PART_MINUTES), ("X;1;0", Schedule.PART_MDAYS), ("8;0;x", Schedule.PART_WDAYS) })
            {
                var s = new Schedule(bad);
                Assert.False(s.Active, bad);
                Assert.Contains("part " + part, s.DbgParseError);
                Assert.Equal(default, s.NextSchedule(DateTime.Now));
            }
        }
    }
}
