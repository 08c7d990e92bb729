using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.Startup;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.BE.Backend;
using Com.JalreNix.BE.Backend.Execution;
using Com.JalreNix.BE.Backend.ScriptLibrary;
using Com.JalreNix.BE.DataMgr.SqlCe;
using Com.JalreNix.BE.DataMgr.SqlClient;
using Com.JalreNix.BE.EMail;
using Com.JalreNix.BE.Queries;
using Com.JalreNix.Shared.CredStore;
using Com.JalreNix.Shared.License;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.MSGraph;
using Com.JalreNix.Util.PowerShell;
using Com.JalreNix.Util.RestClient.CredStore;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Util.Windows.Crypto;

namespace Com.JalreNix.BE.ResourceMgr
{
    /// <summary>
    /// Wires the service together: loads the configurations, creates the managers from the
    /// settings and starts their workers; the business layer and the runner reach them through it.
    /// </summary>
    public class AppSystem : IRunnerStatus, IConfigSaver, IConfigCompleter, IDisposable
    {
        private const int _JOBHANDLER_MS_ = 1000, _QUERY_MS_ = 60000, _LICCHECK_MS_ = 60000, _LIBCHECK_MS_ = 5000,
            _WATCH_MS_ = 60000, _SAVE_MS_ = 5000, _SCHED_MS_ = 10000, _DBCLEAN_MS_ = 3600000;

        private readonly AppEnv _AppEnv;
        private readonly ServiceEventLogger _Evt;
        private readonly IServiceStatus _Svc;
        private readonly object _libLock = new object(), _saveLock = new object();
        private ServiceWorkerFactory _Workers;
        private ConfigHandler _CfgHandler;
        private LocalConfig _LocalCfg;
        private SchemaRegistry _Model;
        private IEntitiesHandler _MainHandler;
        private RunnerService _Runner;
        private OpController _OpCtrl;
        private ScriptMgr _ScriptMgr;
        private ModuleMgr _ModuleMgr;
        private QueryHandler _Query;
        private ActionReportMgr _ReportMgr;
        private SqlClientActionReportMgr _SqlReportMgr;
        private BulkMgr _BulkMgr;
        private TokenMgr _TokenMgr;
        private IEmailNotifier _Notifier;
        private EmailListener _EmailIn;
        private LicenseChecker _LicChecker;
        private ScriptLibChecker _LibChecker;
        private ScriptLibMonitor _LibMonitor;
        private ProcessWatcher _Watcher;
        private readonly List<LicenseeMgr> _Licensees = new List<LicenseeMgr>();
        private readonly Dictionary<RegistryType, UserRegistry> _Registries = new Dictionary<RegistryType, UserRegistry>();
        private CItem _Access, _Token;
        private bool _isMaster, _saveRequested, _shuttingDown, _disposed;

        public AppSystem(AppEnv appEnv, ServiceEventLogger eventLogger, IServiceStatus service)
        {
            _AppEnv = appEnv ?? throw new ArgumentNullException(nameof(appEnv));
            _Evt = eventLogger;
            _Svc = service;
        }

        #region version and service endpoint
        public static Version ProductVersion => WinHelper.GetVersion(true);

        public static string GetProductVersionString()
        {
            return ProductVersion + (AppEnv.DebugMode ? " (Debug)" : "");
        }

        /// <summary>The configured port; a busy one is replaced by the next free one (stored).</summary>
        public int GetServicePort() => ConfigHelper.GetServiceBase(_AppEnv, _AppEnv.ServerHost(), true).Port;

        public bool GetServiceSSL() => _AppEnv.UseSSL();

        public string GetServiceBaseURL(int port, bool ssl) => string.Format("{0}://{1}:{2}/", ssl ? "https" : "http", _AppEnv.ServerHost(), port);
        #endregion

        public StoreMgr StoreMgr { get; private set; }
        public StageMgr StageMgr { get; private set; }

        #region startup
        /// <summary>
        /// Loads local and job configuration, reads the licence and starts every manager. A slave
        /// has no store or staging and re-reads the master's configuration file.
        /// </summary>
        public ConfigHandler Initialize(bool isMaster, out IRunner runner)
        {
            _isMaster = isMaster;
            CancellationToken cancel = _Svc != null ? _Svc.CancelServiceToken : CancellationToken.None;
            IINI ini = _AppEnv.INI;
            string gen = AppStrings.INI.General.Section;
            if (ini.GetBool(gen, AppStrings.INI.General.ForceFIPS))
                CryptoFactory.FIPS140 = true;
            _Model = Generated.Register(true);
            IConnect.SchemaProperties.RT_NoLicense.SetTag(DYNTAGS.RUNTIME, true);
            EmailInConnect.SchemaProperties.RT_LicCount.SetTag(DYNTAGS.RUNTIME, true);
            SQLConnect.SchemaProperties.ConnectionString.SetTag(DYNTAGS.RUNTIME, true);
            _Workers = new ServiceWorkerFactory(5000, 10000, TaskCreationOptions.LongRunning, _Evt,
                PerfMon.SCRStatus.WorkerThreadsCreated, PerfMon.SCRStatus.WorkerThreadsActive, PerfMon.SCRStatus.WorkerThreadsUsage);

            // local (add-on) configuration: settings and connectors, as the PowerShell module writes
            // them (the service only reads it: those schemata are runtime here), and the licence
            _LocalCfg = new LocalConfig(_AppEnv, _Model, _Model, _Evt);
            _LoadConfig(_AppEnv.GetEntityXMLAddonPath(), _AppEnv.GetEntityXMLAddonBackupPath(), "").GetCtx().Clone(_LocalCfg.LocalCtx);
            EntityContext lctx = _LocalCfg.LocalCtx;
            lctx.__GrantEntity<LocalSettings>(1L, out _);
            lctx.__GrantEntity<AppStats>(1L, out _);
            ConfigHelper.SetupBuiltInConnectors_Addon(_AppEnv, lctx);

            bool licFixed = ini.GetBool(gen, AppStrings.INI.General.LicFixed);
            LicenseOperations.Initialize(Path.Combine(_AppEnv.GetLicenseFolder(), licFixed ? AppStrings.LicFixed : AppStrings.LicFile),
                _AppEnv.GetLicensedUserMode(), licFixed, _AppEnv.GetTestFlag(AppStrings.INI.Test.LicTest));
            LicenseOperations.SetProxy(_AppEnv.GetInternetProxy());
            _LicChecker = new LicenseChecker(_LocalCfg, AppStrings.LicCheckIntervalHours);
            LicInfo lic = ReadLicense("startup");

            // job configuration
            _MainHandler = _LoadMainConfig();
            var cfg = new CurrentConfig(_LocalCfg, _MainHandler, new TagHelper(_MainHandler.GetCtx()));
            cfg.QueryBucket = new CredBucketMulti();
            ConfigReloader reloader = isMaster ? null : new ConfigReloader(cfg, _LoadMainConfig, this, AppStrings.CfgSlaveReloadMinutes);
            _CfgHandler = new ConfigHandler(_LocalCfg, cfg, reloader, isMaster);

            // credential store key and password server
            _Access = _LoadStoreKey();
            PwdConnect pwd = WellKnownIDs.GetPwdConnector(lctx);
            ICredSrvStore pwdServer = null;
            if (pwd != null && pwd.Active && _HasFeature(LicenseFeature.LFPwdServer))
            {
                _Token = _LicItem(LicStore.CREDSTOREKEY_PWD, pwd.CredUser);
                pwdServer = _CreatePwdServer(pwd);
            }
            long tokSecs = ini.GetLong(gen, AppStrings.INI.General.TokenCacheLimitSecs, AppStrings.TokenCacheLimitSecsDefault);
            _TokenMgr = new TokenMgr(pwd, pwdServer, TimeSpan.FromSeconds(tokSecs), _Evt);
            if (_Token != null) _TokenMgr.StartStartupTest(_Token, cancel);
            _FillQueryBucket(cfg);

            // files: results, store, staging
            _BulkMgr = new BulkMgr(_AppEnv.GetResultFilesFolder(), "ResultFiles");
            _BulkMgr.Cleanup(_AppEnv.GetResultFilesAge());
            if (isMaster)
            {
                StoreMgr = new StoreMgr(_LocalCfg);
                Directory.CreateDirectory(_AppEnv.GetCheckoutFolder());
                Directory.CreateDirectory(_AppEnv.GetVersionArchiveFolder());
                Directory.CreateDirectory(_AppEnv.GetChoicesPath());
                Directory.CreateDirectory(_AppEnv.GetQueryCachePath());
                StageMgr = new StageMgr(_LocalCfg);
            }

            _StartReports(cfg, cancel);
            _StartEmail(lic, cancel);
            _StartRegistries(lic);

            // script library, queries, execution
            _ScriptMgr = new ScriptMgr(_LocalCfg, ini.GetBool(gen, AppStrings.INI.General.ScriptFunctions, false));
            _ModuleMgr = new ModuleMgr(cfg.MyJobCtx, cfg.MyTags, _Evt);
            if (!_ScriptMgr.CheckScriptLibrary())
                Log.DALVIREN.Error(AppStrings.ScriptLibraryMissing + ": " + _ScriptMgr.ScriptLibrary);
            _Runner = new RunnerService(this, _LocalCfg);
            _Query = new QueryHandler(_CfgHandler, _Runner);
            _OpCtrl = new OpController(_LocalCfg, _ReportMgr, _BulkMgr, _Notifier, _TokenMgr, StageMgr, new ParamChoices(_Query.SetChoice), _Evt);
            if (isMaster)
            {
                _ImportModules();
                _ScriptMgr.MatchScriptProxies(cfg.MyJobCtx, true);
                ReloadScriptLibrary();
            }
            else
                CompleteSlaveConfig(cfg, null);
            _OpCtrl.Start(_Workers, _JOBHANDLER_MS_);
            _Query.Start(_Workers, _QUERY_MS_);

            // periodic workers
            _LicChecker.Start(_Workers, _LICCHECK_MS_);
            _Watcher = new ProcessWatcher(GetProductVersionString(), _Workers, _WATCH_MS_, _LocalCfg.ReportCtx, cfg.MyJobCtx);
            if (isMaster)
            {
                // With the periodic scan OFF only triggered scans run.
                int mins = _AppEnv.GetScriptReloadIntervalMins();
                _LibChecker = new ScriptLibChecker(this, mins > AppStrings.ScriptReloadIntervalOFF ? mins : int.MaxValue / 4).Start(_Workers, _LIBCHECK_MS_);
                if (ini.GetBool(gen, AppStrings.INI.General.MonitorScriptLib, true) && _ScriptMgr.CheckScriptLibrary())
                    _LibMonitor = new ScriptLibMonitor(this, _ScriptMgr.ScriptLibrary).Start();
                _Workers.StartNewPeriodic(_SaveWorker, "ConfigSaver", _SAVE_MS_);
                _Workers.StartNewPeriodic(_ScheduleWorker, "ActionScheduler", _SCHED_MS_);
            }
            _Workers.StartNewPeriodic((t, o) => _ReportMgr.Cleanup(_CfgHandler.CurrentCfg, t.CancelToken), "ReportCleanup", _DBCLEAN_MS_);
            _UpdateStats(cfg);
            runner = _Runner;
            return _CfgHandler;
        }

        /// <summary>
        /// Loads an EntityXML file; a broken one is replaced by its last known good copy, and
        /// without either a new default configuration is created.
        /// </summary>
        private IEntitiesHandler _LoadConfig(string path, string lkgpath, string secondary)
        {
            string product = AppStrings.ProductRaw, name = AppStrings.Variant.ServiceName;
            EntityXMLHandler handler = null;
            for (int i = 0; i < 2 && handler == null; i++)
            {
                try
                {
                    if (i == 1)
                    {
                        if (!File.Exists(lkgpath)) break;
                        Log.DALVIREN.Warn("!!!Recovering: Use last known good config: " + lkgpath);
                        File.Copy(lkgpath, path, true);
                    }
                    if (!File.Exists(path) && !File.Exists(secondary)) break;
                    handler = ConfigHelper.CreateHandlerAndLoadConfig(_AppEnv, _Model, path, secondary);
                    ConfigHelper.CheckHandlerProduct(handler.GetCtx(), path, product, "JalreNixSvc");
                    if (i == 0) ConfigHelper.BackupConfig(handler, path, lkgpath);
                }
                catch (Exception e)
                {
                    handler = null;
                    Log.DALVIREN.Error(e, "Failed to load config XML: " + path);
                }
            }
            if (handler == null)
            {
                Log.DALVIREN.Warn("Creating new config: " + path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var ctx = new EntityContext(_Model);
                ConfigHelper.GrantDefaultAppConfigs(ctx, AppStrings.Company, product, name, AppStrings.SchemaVersionMaj, AppStrings.SchemaVersionMin);
                handler = ConfigHelper.CreateHandlerAndNewConfig(ctx, path, ProductVersion);
            }
            ConfigHelper.VersionStamp(handler.GetCtx(), name, ProductVersion);
            ConfigHelper.FilterConfig(handler.GetCtx());
            return handler;
        }

        private IEntitiesHandler _LoadMainConfig()
        {
            IEntitiesHandler h = _LoadConfig(_AppEnv.GetEntityXMLPath(), _AppEnv.GetEntityXMLBackupPath(), _AppEnv.GetEntityXMLSecondaryPath());
            EntityContext ctx = h.GetCtx();
            ConfigHelper.GrantDefaultRoles(ctx);
            ConfigHelper.GrantBuiltInEntities(ctx);
            ConfigHelper.SetupBuiltInConnectorInstances(_AppEnv, ctx);
            ConfigHelper.SetupBuiltInVCConnector(_AppEnv, ctx);
            ConfigHelper.SetupBuiltInAzureHomeConnector(_AppEnv, ctx);
            ConfigHelper.SetupBuiltInAzureHomeTenant(_AppEnv, ctx);
            return h;
        }

        /// <summary>
        /// The local credential store key: 128 random characters made on first start, kept
        /// protected for the service account in the local data folder.
        /// </summary>
        private CItem _LoadStoreKey()
        {
            string file = Path.Combine(_AppEnv.GetLocalDataFolder(), "credstore.key");
            SecureString key;
            if (File.Exists(file))
                key = ConvertDP.GetPDString(File.ReadAllBytes(file), null, ConvertDP.DPScope.CURRENT_LOCAL_USER);
            else
            {
                key = DPUtils.GetRandomSecureString(128);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, ConvertDP.PutPDData(key, null, ConvertDP.DPScope.CURRENT_LOCAL_USER));
            }
            return new CItemSimple(AppStrings.ProductName, Environment.UserName, key);
        }

        private static CItem _LicItem(string key, string user)
        {
            CItem item = new LicStore().GetItem(key);
            item.UserName = user;
            return item;
        }

        private static ICredSrvStore _CreatePwdServer(PwdConnect pwd)
        {
            var opt = new CredSvrParams(pwd.HostURI, pwd.WebInstance, pwd.Opt_ClientCert, pwd.Timeout);
            switch (pwd.PwdAPI)
            {
                case PwdServer.Pleasant: return new PleasantStore(opt) { opt_force_comment = true, opt_get_user = true };
                case PwdServer.Thycotic: return new ThycoticStore(opt);
                case PwdServer.ThycoticWin: return new ThycoticWinStore(opt) { opt_impersonate = pwd.Opt_Impersonate };
                case PwdServer.PwdstateWin: return new PwdstateWinStore(opt) { opt_impersonate = pwd.Opt_Impersonate };
                case PwdServer.CyberArkAIM:
                    return new CyberArkAIMStore(opt) { opt_impersonate = pwd.Opt_Impersonate, opt_AppID = pwd.Opt_AIMAppID,
                        opt_defaultsafe = pwd.Opt_AIMDefaultSafe, opt_defaultfolder = pwd.Opt_AIMDefaultFolder };
                default:
                    Log.DALVIREN.WarnFormat("No password server for API '{0}'.", pwd.PwdAPI);
                    return null;
            }
        }

        /// <summary>
        /// Local report database, with dead-letter queue; the SQL Server export when the connector
        /// is active and licensed.
        /// </summary>
        private void _StartReports(CurrentConfig cfg, CancellationToken cancel)
        {
            IINI ini = _AppEnv.INI;
            string gen = AppStrings.INI.General.Section;
            int qlimit = (int)Math.Min(ini.GetLong(gen, AppStrings.INI.General.DbQueueLimit, AppStrings.DefaultDBQueueMax), AppStrings.MaxDBQueueMax);
            long repo = ini.GetLong(gen, AppStrings.INI.General.DbRepoMode, AppStrings.INI.General.DbRepoFS);
            var deadQ = new FileRepository<JobControl>(_Model, "DeadQ", _AppEnv.GetQueueFolder(AppStrings.QueueDeadDB), qlimit);
            _ReportMgr = new ActionReportMgr(_AppEnv, deadQ, _Evt) { ReportContext = _LocalCfg };
            SQLConnect sql = WellKnownIDs.GetSQLConnector(_LocalCfg.LocalCtx);
            if (sql != null && sql.Active && _HasFeature(LicenseFeature.LFSQLConnect))
            {
                var extRepo = repo >= AppStrings.INI.General.DbRepoFS ? new FileRepository<JobControl>(_Model, "ExtDB", _AppEnv.GetQueueFolder(AppStrings.QueueExtDB), qlimit) : null;
                var queue = new ExportQueue<JobControl>(_Evt, new MyQueueElementFactory(), extRepo, repo == AppStrings.INI.General.DbRepoSafe);
                _SqlReportMgr = new SqlClientActionReportMgr(_Evt, LicenseOperations.GetData(AppStrings.SQLConnect), _LicItem(LicStore.CREDSTOREKEY_SQL, sql.CredUser), AppStrings.DBVersion, queue);
                if (_SqlReportMgr.Init())
                    _ReportMgr.SetAuditDBOption(_SqlReportMgr);
            }
            // Without DBSyncStartup the database opens while the service goes on starting.
            Task open = _ReportMgr.InitAsync().ContinueWith(t =>
            {
                if (t.Result) _ReportMgr.UpdateSchema(cfg, AppStrings.DBVersion, AppStrings.ProductName, ProductVersion);
                else Log.DALVIREN.Error("Report database not operational.");
            });
            if (ini.GetBool(gen, AppStrings.INI.General.DBSyncStartup, true))
                open.Wait(cancel);
        }

        private void _StartEmail(LicInfo lic, CancellationToken cancel)
        {
            IINI ini = _AppEnv.INI;
            string gen = AppStrings.INI.General.Section;
            EntityContext lctx = _LocalCfg.LocalCtx;
            EmailOutConnect eoc = WellKnownIDs.GetEmailOutConnector(lctx);
            if (eoc != null && eoc.Active && _HasFeature(LicenseFeature.LFEOutConnect))
            {
                var creds = eoc.Anonymous ? null : new CredBucket(_LicItem(LicStore.CREDSTOREKEY_EOUT, eoc.CredUser));
                _Notifier = ini.GetBool(gen, AppStrings.INI.General.SMTPTestAlt, false)
                    ? new EmailNotifierDotNet(eoc, creds, _Evt, cancel) : (IEmailNotifier)new EmailNotifierMailKit(eoc, creds, _Evt, cancel);
                _Notifier.Start(_Workers, (int)ini.GetLong(gen, AppStrings.INI.General.SMTPIntervalMS, 5000), (int)ini.GetLong(gen, AppStrings.INI.General.SMTPErrorSkip, 5));
            }
            EmailInConnect eic = WellKnownIDs.GetEmailInConnector(lctx);
            if (eic != null && eic.Active && _isMaster && GetStartDALVIRENEnabledEIn())
            {
                eic.RT_LicCount = lic.EmailInLimit;
                var creds = new CredBucket(_LicItem(LicStore.CREDSTOREKEY_EIN, eic.CredUser));
                int ms = (int)ini.GetLong(gen, AppStrings.INI.General.IMAPIntervalMS, 10000);
                int skip = (int)ini.GetLong(gen, AppStrings.INI.General.IMAPErrorSkip, 5);
                int limit = (int)ini.GetLong(gen, AppStrings.INI.General.IMAPLimit, 2);
                var factory = new ImapClientFactory(_Evt);
                _EmailIn = eic.IdleMinutes > 0
                    ? new ImapIdleListener(factory, eic, creds, _Evt, _Workers, _JOBHANDLER_MS_, ms, skip, limit)
                    : new EmailListener(factory, eic, creds, _Evt, _Workers, _JOBHANDLER_MS_, ms, skip, limit);
            }
        }

        /// <summary>Licensed users and end users, each kept in its licensee database.</summary>
        private void _StartRegistries(LicInfo lic)
        {
            string folder = _AppEnv.GetLicenseFolder();
            foreach (var (type, file, key, max) in new[] {
                (RegistryType.User, AppStrings.AdminUserDBFile, LicStore.CREDSTOREKEY_AUL, lic.UserLimit),
                (RegistryType.EndUser, AppStrings.EndUserDBFile, LicStore.CREDSTOREKEY_EUL, lic.EndUserLimit) })
            {
                var mgr = new LicenseeMgr(folder, file, _LicItem(key, ""), max, _Evt);
                _Licensees.Add(mgr);
                _Registries[type] = new UserRegistry(mgr);
            }
        }

        /// <summary>
        /// Module functions come from the module's cache file; a missing cache is made by
        /// analysing the module in PowerShell.
        /// </summary>
        private void _ImportModules()
        {
            foreach (string spec in _AppEnv.GetImportModules())
            {
                var mod = new PSModule(_AppEnv.GetRepoModulesPath(), spec);
                try
                {
                    var provider = new EntityXMLFileStreamProvider();
                    EntityContext raw;
                    if (File.Exists(mod.CacheFile))
                        raw = EntityXMLHandler.LoadEntityXML(provider, mod.CacheFile, _Model);
                    else
                    {
                        raw = new EntityContext(_Model);
                        var stats = new Stats();
                        using (var parser = new PSModuleParser())
                            foreach (var res in parser.AnalyzeModule(mod.Name, mod.Spec))
                                ScriptRefHelper.CreateRawModuleFunction(raw, stats, mod.Name, res);
                        Directory.CreateDirectory(Path.GetDirectoryName(mod.CacheFile));
                        EntityXMLHandler.SaveEntityXML(raw, provider, mod.CacheFile, false);
                    }
                    _ModuleMgr.LoadModuleFunctionsRaw(mod.Name, raw, true);
                }
                catch (Exception ex)
                {
                    Log.DALVIREN.Error(ex, "Module import failed: " + spec);
                    _Evt?.WModuleParsing(spec, "Import failed", ex);
                }
            }
        }

        /// <summary>Slave: the master's exported script library is imported into the new config.</summary>
        public void CompleteSlaveConfig(IJobConfig newConfig, IJobConfig prevConfig)
        {
            string lib = _AppEnv.GetScriptLibXMLPath();
            if (File.Exists(lib))
                _ScriptMgr.ImportScripts(newConfig, lib, true, false);
            if (newConfig is CurrentConfig cc)
            {
                cc.QueryBucket = (prevConfig as CurrentConfig)?.QueryBucket ?? new CredBucketMulti();
                _FillQueryBucket(cc);
            }
        }
        #endregion

        #region shutdown
        public void StartShutdown()
        {
            Log.DALVIREN.Warn("AppSystem starting shutdown...");
            _shuttingDown = true;
            _LibMonitor?.Close();
            _OpCtrl?.StartStopping();
            _Notifier?.TryClose();
        }

        /// <summary>Stops the workers and engines, saves the configuration and closes the stores.</summary>
        public void Shutdown()
        {
            if (_disposed) return;
            if (!_shuttingDown) StartShutdown();
            _Workers?.CancelAll();
            _OpCtrl?.Stop();
            _Save(true);
            _Close();
            Log.DALVIREN.Warn("AppSystem shut down.");
        }

        public void Dispose()
        {
            if (_disposed) return;
            _shuttingDown = true;
            _LibMonitor?.Close();
            _Workers?.CancelAll();
            _Close();
            GC.SuppressFinalize(this);
        }

        private void _Close()
        {
            _disposed = true;
            _OpCtrl?.Dispose();
            _Notifier?.Close();
            _TokenMgr?.Close();
            _ReportMgr?.Close();
            _ReportMgr?.Dispose();
            foreach (var l in _Licensees) l.Dispose();
            _CfgHandler?.CurrentCfg.Close();
            _CfgHandler?.Close();
            _Workers?.Dispose();
        }
        #endregion

        #region configuration
        public void RequestSaving()
        {
            lock (_saveLock)
            {
                if (!_saveRequested) PerfMon.SCRStatus.StoreRequestsPending.Inc();
                _saveRequested = true;
            }
        }

        private void _SaveWorker(WorkerTaskBase task, object obj) => _Save(false);

        /// <summary>Only the master writes the job configuration.</summary>
        private void _Save(bool force)
        {
            lock (_saveLock)
            {
                if (!_isMaster || (!_saveRequested && !force)) return;
                _saveRequested = false;
                PerfMon.SCRStatus.StoreRequestsPending.Reset();
                PerfMon.SCRStatus.StoringConfiguration.Inc();
                try
                {
                    _MainHandler?.SaveChanges();
                    PerfMon.SCRStatus.StoredConfigAge.Start();
                }
                finally { PerfMon.SCRStatus.StoringConfiguration.Dec(); }
            }
        }

        /// <summary>
        /// Scans the script library into the current configuration: new and removed scripts,
        /// proxy matching, old proxy removal and #DALVIREN choice references.
        /// </summary>
        public void ReloadScriptLibrary()
        {
            if (_ScriptMgr == null || !_ScriptMgr.CheckScriptLibrary()) return;
            lock (_libLock)
            {
                CurrentConfig cfg = _CfgHandler.CurrentCfg;
                EntityContext ctx = cfg.MyJobCtx;
                int news = _ScriptMgr.ReloadScriptLibrary(cfg, true);
                _ScriptMgr.MatchScriptProxies(ctx, false);
                IINI ini = _AppEnv.INI;
                int days = (int)ini.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.ScriptKeepUnused, AppStrings.ScriptKeepUnusedDefault);
                int unmatched = (int)ini.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.ScriptKeepUnmatched, AppStrings.ScriptKeepUnmatchedDefault);
                var rt = new ASRuntime();
                var delScripts = ScriptMgr.RemoveOldProxies<ScriptProxy>(ctx, days, unmatched).ToList();
                var delParams = ScriptMgr.RemoveOldProxies<ParamProxy>(ctx, days, unmatched).ToList();
                if (delScripts.Count + delParams.Count > 0)
                    _Evt?.WScriptProxyDeleted(delScripts, delParams, rt.Elapsed);
                _Query?.SyncDALVIRENChoiceRefs(cfg);
                ProcessWatcher.SetJobConfigPerfmon(ctx);
                // The exported library is what slaves import.
                Directory.CreateDirectory(_AppEnv.GetRepoModulesPath());
                _ScriptMgr.ExportScripts(cfg, _AppEnv.GetScriptLibXMLPath());
                if (news > 0) Log.DALVIREN.InfoFormat("{0} new scripts in the library.", news);
                _UpdateStats(cfg);
            }
            RequestSaving();
        }

        /// <summary>A file system event: the script library checker scans on its next round.</summary>
        public void RequestReloadAsync(string path, string name, string oldPath, string oldName)
        {
            _LibChecker?.Trigger(path, name, oldPath, oldName);
        }

        public PSScript CreateDevScript(IJobConfig jobCtx, string name, byte[] content, long owner)
        {
            PSScript res = _ScriptMgr.CreateDevScript(jobCtx.MyJobCtx, name, content, AppStrings.UPLOAD_FOLDERNAME, owner);
            RequestSaving();
            return res;
        }

        public bool IsStaged(PSScript script, RequestInfo req) => StageMgr != null && StageMgr.IsStaged(script, req);

        public long GetISEMode()
        {
            long mode = _AppEnv.INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.ISEMode, AppStrings.INI.General.ISEDEVTagCIO);
            return mode < 0 || mode > AppStrings.INI.General.ISEMode_MAX ? AppStrings.INI.General.ISEOFF : mode;
        }

        public bool GetCheckInRequiresComment() => _AppEnv.INI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.ISERequireComment, false);

        public bool GetStartDALVIRENEnabled() => _StartEnabled() && _HasFeature(LicenseFeature.LFWebSvcConnect);

        public bool GetStartDALVIRENEnabledEIn() => _StartEnabled() && _HasFeature(LicenseFeature.LFEInConnect);

        public long GetStartDALVIRENDynTargetMode()
        {
            long mode = _AppEnv.INI.GetLong(AppStrings.INI.StartDALVIREN.Section, AppStrings.INI.StartDALVIREN.DynTargetMode, AppStrings.INI.StartDALVIREN.DynTargetOFF);
            return mode < 0 || mode > AppStrings.INI.StartDALVIREN.DynTargetMode_MAX ? AppStrings.INI.StartDALVIREN.DynTargetOFF : mode;
        }

        public bool GetStartDALVIRENDynTargetForce() => _AppEnv.INI.GetBool(AppStrings.INI.StartDALVIREN.Section, AppStrings.INI.StartDALVIREN.DynTargetForce, false);

        private bool _StartEnabled() => _AppEnv.INI.GetBool(AppStrings.INI.StartDALVIREN.Section, AppStrings.INI.StartDALVIREN.Enabled, true);

        private void _UpdateStats(CurrentConfig cfg)
        {
            AppStats st = _LocalCfg.MyAppStats;
            if (st == null) return;
            st.RT_NumActions = cfg.GetEntities<ActionContext>().Count();
            st.RT_NumTargets = cfg.GetEntities<TargetItem>().Count();
            st.RT_NumCreds = cfg.GetEntities<UserCredentials>().Count();
            st.RT_NumScripts = cfg.GetEntities<ScriptRef>().Count();
            st.RT_DBFileSizeMB = _ReportMgr != null ? _ReportMgr.DbFileSizeMB : 0;
            st.RT_ProductVersion = GetProductVersionString();
        }
        #endregion

        #region jobs
        internal IEnumerable<JobControl> RunJob(ref JobControl job, RequestInfo requestContext, RunParams parms)
        {
            return _OpCtrl.RunJob(ref job, requestContext, parms, _Access, _Token);
        }

        public bool CancelJob(RequestInfo req, long jobID, string reason)
        {
            Log.DALVIREN.InfoFormat("'{0}' cancels job {1}: {2}", req?.Owner, jobID, reason);
            return _OpCtrl.CancelJob(jobID, reason);
        }

        public int CanEnqueueJob() => _OpCtrl != null ? _OpCtrl.CanEnqueueJob() : RunnerStatusDelegate._ENGINES_FULL_;

        public bool IsEngineGreen() => _OpCtrl != null && _OpCtrl.IsEngineGreen();

        public bool FillEntryDetails(JobControl jc) => _ReportMgr.FillEntryDetails(jc);

        public bool CleanEntryDetails(JobControl jc) => _ReportMgr.CleanEntryDetails(jc);

        public void UpdateAction(RequestInfo req, ActionContext action) => _Schedule(action, DateTime.Now);

        /// <summary>Queued and running jobs of a deleted action are cancelled.</summary>
        public void DeleteAction(RequestInfo req, ActionContext action)
        {
            action.RT_ScheduledNext = default;
            foreach (JobControl jc in action.GetMyJobControls(_LocalCfg.ReportCtx).Where(j => j.Running).ToList())
                CancelJob(req, jc.ID, "Action deleted");
        }

        private void _Schedule(ActionContext a, DateTime from)
        {
            var sched = new Schedule(a.Schedule);
            if (!a.IsScheduled || !sched.Active)
            {
                a.RT_ScheduleState = a.IsScheduled ? ScheduleFeedback.schOFFOther : ScheduleFeedback.schOFFNone;
                a.RT_ScheduledNext = default;
                if (a.IsScheduled) _Evt?.WScheduleDisabled(a, sched.DbgParseError);
            }
            else if (!_HasFeature(LicenseFeature.LFSched))
            {
                a.RT_ScheduleState = ScheduleFeedback.schOFFLic;
                a.RT_ScheduledNext = default;
            }
            else
            {
                DateTime next = sched.NextSchedule(from);
                bool ended = a.ScheduleEnd != default && next > a.ScheduleEnd;
                a.RT_ScheduleState = ended ? ScheduleFeedback.schOFFEnd : ScheduleFeedback.schOK;
                a.RT_ScheduledNext = ended ? default : next;
            }
        }

        /// <summary>Starts the scheduled actions that are due and computes their next run.</summary>
        private void _ScheduleWorker(WorkerTaskBase task, object obj)
        {
            if (_shuttingDown || _CfgHandler == null) return;
            IJobConfig cfg = _CfgHandler.GetNewExecutionContext();
            DateTime now = DateTime.Now;
            foreach (ActionContext a in cfg.GetEntities<ActionContext>().Where(x => x.IsScheduled).ToList())
            {
                if (task.CancelToken.IsCancellationRequested) return;
                if (a.RT_ScheduledNext == default)
                {
                    // Switched off schedules wait for a change of the action, or of the licence.
                    if (a.RT_ScheduleState == ScheduleFeedback.schOK || a.RT_ScheduleState == ScheduleFeedback.schOFFLic)
                        _Schedule(a, now);
                    continue;
                }
                if (now < a.RT_ScheduledNext) continue;
                if (CanEnqueueJob() >= RunnerStatusDelegate._ENGINES_FULL_)
                {
                    _Evt?.WStartScheduledActionDelayed(a, "Engines busy");
                    continue;
                }
                _Evt?.IStartScheduledAction(a);
                try { _Runner.RunScheduledJob(cfg, a); }
                catch (Exception ex) { _Evt?.EStartScheduledAction(a, ex.Message); }
                _Schedule(a, now.AddMinutes(1));
                _Evt?.IScheduledEnd(a, a.RT_ScheduledNext);
            }
        }
        #endregion

        #region queries
        public Task<QueryResult> GetQueryDataAsync(RequestInfo req, ActionContextItem action, ISelection sel, string filter, ParamStringValues inputs, bool verbose, long targetOverride = 0)
        {
            return _Query.GetQueryDataAsync(req, action, targetOverride, sel, filter, inputs, verbose);
        }

        public void NotifyQueryUsed(RequestInfo req, ISelection sel) => _Query.NotifyQueryChanged(sel, false);

        public void NotifyQueriesUsed(RequestInfo req, IEnumerable<ParamValueItem> values)
        {
            foreach (ISelection sel in values.OfType<ParamQueryRef>().Select(q => q.MySelection).Where(s => s != null).Distinct())
                NotifyQueryUsed(req, sel);
        }

        public void NotifyQueryChanged(RequestInfo req, ISelection sel) => _Query.NotifyQueryChanged(sel, true);

        /// <summary>The changed credential item of the query replaces the cached one.</summary>
        public void NotifyQueryChanged(RequestInfo req, ISelection sel, CItem item)
        {
            string name = (sel as SelectionQuery)?.GetQueryCredName();
            if (name != null && item != null)
                (req.JobContext as CurrentConfig ?? _CfgHandler.CurrentCfg).QueryBucket?.Add(name, item);
            _Query.NotifyQueryChanged(sel, true);
        }

        /// <summary>Like NotifyQueryChanged, and the query's credential is read again from its store.</summary>
        public void NotifyQueryChangedEx(RequestInfo req, ISelection sel)
        {
            if (sel is SelectionQuery q && ModelHelper.GetQueryCred(q) is UserCredentials cred)
                using (CItem item = _GetCredItem(cred))
                    NotifyQueryChanged(req, sel, item);
            else
                _Query.NotifyQueryChanged(sel, true);
        }

        private void _FillQueryBucket(CurrentConfig cfg)
        {
            foreach (UserCredentials cred in cfg.GetEntities<SelectionQuery>().Select(ModelHelper.GetQueryCred).Where(c => c != null).Distinct())
                using (CItem item = _GetCredItem(cred))
                    if (item != null) cfg.QueryBucket.Add(ModelHelper.GetCredNameString(cred), item);
        }
        #endregion

        #region credentials
        private CredManStore _CredStore() => new CredManStore(_Access.Password, null);

        private CItem _GetCredItem(UserCredentials cred)
        {
            string error = "";
            CItem item = null;
            if (cred.StoreMode == PwdSource.CREDMAN)
                using (var store = _CredStore()) item = store.GetItem(cred.CredManKey, out error, null, AppStrings.ProductName);
            else if (cred.StoreMode == PwdSource.ASRV && _TokenMgr != null)
                using (CItem tok = _TokenMgr.GetToken(_Token, out error))
                    item = _TokenMgr.GetItem(cred, out error, tok, AppStrings.ProductName);
            if (!string.IsNullOrEmpty(error))
                Log.DALVIREN.WarnFormat("{0}: credential not read - {1}", cred.ToStringD(), error);
            return item;
        }

        /// <summary>Stores a credential; an empty key gets a new one, returned as the item's TargetName.</summary>
        public CItem SetItem(string key, string user, SecureString password, out string error)
        {
            var item = new CItemImpl(key, user, password);
            using (var store = _CredStore())
                error = store.SetItem(item, null, AppStrings.ProductName);
            return item;
        }

        public string DeleteItem(string key)
        {
            using (var store = _CredStore())
                return store.DeleteItem(key, null, AppStrings.ProductName);
        }

        public int WipeItems(RequestInfo req)
        {
            int n = 0;
            using (var store = _CredStore())
                foreach (CItem item in store.GetItems().ToList())
                    using (item)
                        if (string.IsNullOrEmpty(store.DeleteItem(item.TargetName, null, AppStrings.ProductName))) n++;
            Log.DALVIREN.WarnFormat("'{0}' wiped {1} stored credentials.", req?.Owner, n);
            return n;
        }

        public MSGraphClient GetMSGraphInstance(TargetO365 target)
        {
            var info = new AzureInfo();
            using (CItem item = target.MyDefaultUserCredential != null ? _GetCredItem(target.MyDefaultUserCredential) : null)
                target.FillAzureConnectInfo(info, item?.Password);
            return new MSGraphClient(new AADConnectInfo(info.TenantId, info.ApplicationId, info.Secret, info.ClientCertThumbprint, "", "",
                info.ClientPermissionScopes, info.AuthorityUrl, info.RedirectUri));
        }

        private class AzureInfo : IAzureConnectInfo
        {
            internal string Secret = "";
            public string TenantId { get; set; }
            public string ApplicationId { get; set; }
            public string ClientCertThumbprint { get; set; }
            public SecureString ClientSecret { set { Secret = value == null ? "" : DPUtils.SecureStringToString(value); } }
            public string ClientSecretPlain { set { if (!string.IsNullOrWhiteSpace(value)) Secret = value.Trim(); } }
            public string[] ClientPermissionScopes { get; set; }
            public string RedirectUri { get; set; }
            public string AuthorityUrl { get; set; }
        }
        #endregion

        #region e-mail
        /// <summary>The inbound e-mail listener; BLLayer, which starts it, also closes it.</summary>
        public EmailListener GetEmailIn() => _EmailIn;

        public bool EmailConnectorSend(string to, string subject, string bodyText, string bodyHtml = "")
        {
            if (_Notifier == null) return false;
            return _Notifier.Notify(to.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray(), subject, bodyText, bodyHtml);
        }
        #endregion

        #region licence
        /// <summary>Reads the licence now (LicenseChecker) and stores it in the local configuration.</summary>
        public LicInfo ReadLicense(string reason)
        {
            LicInfo lic = _LicChecker.ReadLicense(out string error);
            Log.DALVIREN.InfoFormat("License read ({0}): {1}{2}", reason, lic.LicenseType, string.IsNullOrEmpty(error) ? "" : " - " + error);
            return lic;
        }

        public LicInfo RegisterDemoVersion(RequestInfo req, LicInfo licDummy)
        {
            if (!LicenseOperations.RegisterDemoVersion(licDummy, out string error))
                Log.DALVIREN.WarnFormat("'{0}': demo registration failed - {1}", req?.Owner, error);
            return ReadLicense("demo registration");
        }

        public bool IsStartActionLicensed()
        {
            LicInfo lic = _LocalCfg.License;
            return lic != null && lic.LicenseType != LicenseTypes.NoLicense && lic.LicenseType != LicenseTypes.eDevTime && !lic.Expired;
        }

        private bool _HasFeature(LicenseFeature feature) => IsStartActionLicensed() && LicFeatures.Create(_LocalCfg.License.Features).HasFeature(feature);

        public bool CheckUserLicense(string user, out string error) => _CheckRegistry(RegistryType.User, user, out error);

        public bool CheckEndUserLicense(string user, out string error) => _CheckRegistry(RegistryType.EndUser, user, out error);

        private bool _CheckRegistry(RegistryType type, string user, out string error)
        {
            error = "";
            if (!IsStartActionLicensed())
                error = _LocalCfg.License is LicInfo l && l.LicenseType != LicenseTypes.NoLicense && l.Expired ? AppStrings.LicenseExpired : AppStrings.NotLicensed;
            else if (!_Registries[type].CheckRegistry(user))
                error = AppStrings.OutOfUserLicenses;
            if (error.Length > 0)
                _Evt?.EUserNotLicensed(_LocalCfg.License, user, _Registries[type].GetMaximumCount(), error);
            return error.Length == 0;
        }

        public List<string> GetLicUsers() => _Registries[RegistryType.User].Items;

        public List<string> GetEndUsers() => _Registries[RegistryType.EndUser].Items;
        #endregion
    }
}
