/*
 * Keeps job reports (JobControl objects) in an encrypted SQL Server Compact file through Entity
 * Framework, and holds that file within configured size, age and row limits. The constructor reads
 * the limits from the INI settings and clamps them. OpenAsync opens one shared EntityConnection,
 * and each read or write wraps that connection in a short-lived ActionReportEntities context that
 * does not own it. Add saves reports one row at a time under the static _lockThis, writes each new
 * row Id back to RT_DBID, and after DbCleanupCycle saved rows starts Cleanup in the background,
 * which drops expired and oldest rows and clears references to configuration items that no longer
 * exist. SQL CE errors on open or write go to HandleDbCeError, which recreates or shrinks the
 * file; reports that still cannot be stored go to the dead queue. Schema upgrades step through
 * ActionReportMigrator one version at a time and record each step in the AppConfig table.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.BE.DataMgr.Base;
using Com.JalreNix.BE.DataMgr.SqlClient;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;

namespace Com.JalreNix.BE.DataMgr.SqlCe
{
    /// <summary>
    /// Disposing an instance only disposes the shared connection; Close must be called to close the
    /// SQL client. File path, size limit and the write lock are static, so all instances work on
    /// one database file.
    /// </summary>
    public class ActionReportMgr : IActionReportMgr, IDisposable
    {
        // STG_E_MEDIUMFULL // The specified medium is most likely full.
        private const uint STG_E_MEDIUMFULL = 0x80030070;
        private const int SSCE_M_FILENOTFOUND = 25046; // 'Unable to find the requested .sdf file. Verify the file exists and has read permission.'
        private const int SSCE_M_DATABASETOOBIG = 25104; // 'The maximum database size of %d megabytes has been reached.'
        /// <summary>
        /// Number of asynchronous retries OpenAsync allows before it turns to HandleDbCeError; with
        /// a 5000 ms pause before each, a failing open can block for about 15 seconds first.
        /// </summary>
        private const int MAX_DB_OPEN_RETRY = 3;

        /// <summary>
        /// GetConnectionString puts this password, together with Encrypt = true, into every
        /// connection string, so files created by CreateDatabase and files opened later use the
        /// same value.
        /// </summary>
        private static readonly string _dBPwd = @"<db-password>";
        /// <summary>
        /// Entity Framework model resources that GetConnectionString adds when meta is true;
        /// strings for SqlCeEngine are built without them.
        /// </summary>
        private static readonly string _dBMeta = @"res://*/ActionReportModel.csdl|res://*/ActionReportModel.ssdl|res://*/ActionReportModel.msl";
        private static readonly string _dBProvider = @"System.Data.SqlServerCe.4.0";
        private static readonly string _dBFileMode = @"Read Write";
        /// <summary>
        /// Emergency cleanup and backup reads open the file with this limit, so a file that is past
        /// the user limit can still be opened.
        /// </summary>
        private static readonly int _dBMaxSize = 4091; // MB Database Maximum Size in MegaBytes (Max = 4091)
        private static readonly int _dBMinSize = 16; // MB
        /// <summary>
        /// The constructor clamps the INI DbMaxSize to 16..4000 MB; any value outside that range,
        /// e.g. 8 or 5000, becomes 4000 rather than 512, which is only the default passed to
        /// GetLong.
        /// </summary>
        private static readonly int _dBDefaultMaxSizeMax = 4000; // MB Db Max Size for users
        private static readonly int _dBDefaultMaxSize = 512; // MB
        /// <summary>
        /// A DbMaxItems below 5000 is replaced by 20000; CleanupTop trims only when the row count
        /// is above DbMaxItems.
        /// </summary>
        private static readonly int _dBDefaultMaxItems = 20000; // Max items after Cleanup
        private static readonly int _dBMinItems = 5000; // Min items after Cleanup
        /// <summary>
        /// A lifetime of 0 turns expiry off; any other value below 10 days, negative ones included,
        /// is replaced by 365, e.g. 5 becomes 365.
        /// </summary>
        private static readonly int _dBDefaultReportLifetime = 365; // Days after expiration
        private static readonly int _dBMinReportLifetime = 10; // Days
        /// <summary>
        /// Pause between OpenAsync retries; it is spent in Thread.Sleep, so the calling thread is
        /// blocked.
        /// </summary>
        private static readonly int _dBOpenRetryTimeout = 5000; // 5 sec
        /// <summary>
        /// Number of saved rows after which Add starts a background Cleanup; INI values outside
        /// 100..1000 fall back to 200.
        /// </summary>
        private static readonly int _dBDefaultCleanupCycle = 200; // StoreReport Items
        private static readonly int _dBMinCleanupCycle = 100;
        private static readonly int _dBMaxCleanupCycle = 1000;
        /// <summary>
        /// Share of rows CleanupTop removes in a regular cleanup, e.g. 5% of 21,000 rows is 1,050.
        /// </summary>
        private static readonly int _cleanupRatio = 5; // % of entries
        /// <summary>
        /// Lower bound, in percent, for how much CleanupDbTooBig drops when the database is full.
        /// </summary>
        private static readonly int _cleanupRatioOnError = 20; // % of entries

        /// <summary>
        /// Exponential moving averages with weight 0.3; they are static, so all instances feed the
        /// same write, cleanup and compact time counters.
        /// </summary>
        private static AverageEMA _WriteTimeAvg = new AverageEMA(0.3);
        private static AverageEMA _CleanupTimeAvg = new AverageEMA(0.3);
        private static AverageEMA _CompactTimeAvg = new AverageEMA(0.3);

        /// <summary>
        /// Shared connection, created lazily by Open, OpenAsync or CreateDbContext. Contexts
        /// receive it with ownership off, so disposing a context leaves it alive; it is disposed
        /// and set to null when opening fails, and disposed in Dispose.
        /// </summary>
        private EntityConnection _entityConnection;
        /// <summary>
        /// Optional second store, set by SetAuditDBOption; Add exports reports to it and Close
        /// closes it. Null means no export.
        /// </summary>
        private SqlClientActionReportMgr _sqlClient;

        /// <summary>
        /// Guard taken by the private Cleanup before _lockThis, so background cleanups run one
        /// after another.
        /// </summary>
        private readonly object _Reent_Monitor = new object(); // Protect from Cleanup() reentrance
        
        /// <summary>
        /// Rows saved since the last CleanupCE. The private Add raises it, the public Add and both
        /// Cleanup methods compare it with DbCleanupCycle, and it is reset to 0 only after
        /// CleanupCE has run both trimming steps.
        /// </summary>
        private int _itemsAddedSinceLastCleanup;
        /// <summary>
        /// Counts OpenAsync retries for the lifetime of this instance and is not reset after a
        /// successful open, so all OpenAsync calls share the three retries.
        /// </summary>
        private int _dbOpenRetryCount;

        /// <summary>
        /// Status values that SetUpdateInfo stores in CfgValue1 of an UpdateInfo row; _updateInfo
        /// is the CfgType of these rows, and WriteUpdateLog selects by it.
        /// </summary>
        private static readonly string _stateDone = "Succeeded";
        private static readonly string _stateFailed = "Failed";
        private static readonly string _updateInfo = "UpdateInfo";

        /// <summary>
        /// Static lock shared by every instance: HandleDbCeError, the public Add, FillEntryDetails
        /// and the private Cleanup take it. Monitor locks are reentrant, so HandleDbCeError can
        /// take it again while Add already holds it.
        /// </summary>
        private static readonly object _lockThis = new object();
        /// <summary>
        /// Filled on the first read of ConnectionString and kept afterwards.
        /// </summary>
        private string _connectionString = string.Empty;

        /// <summary>
        /// May be null; _ReportErrors then only logs the reports it cannot store.
        /// </summary>
        private readonly IInstanceRepository<JobControl, string> _DeadQueue;

        /// <summary>
        /// Order matters here: paths and DbMaxSize are set before the DbConfiguration call, because
        /// that call reads ConnectionString, which caches the string with the size known at that
        /// moment. The static DbFilePath, DbFolderPath and DbMaxSize are overwritten by every new
        /// instance.
        /// </summary>
        public ActionReportMgr(AppEnv appEnv, IInstanceRepository<JobControl, string> deadQ, ServiceEventLogger eventLogger)
        {
            EventLogger = eventLogger;
            _DeadQueue = deadQ;
            DbFolderPath = appEnv.GetReposFolder();
            DbFilePath = Path.Combine(DbFolderPath, AppStrings.ReportDBFile);
            DbMaxSize = (int)appEnv.INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.DbMaxSize, _dBDefaultMaxSize);
            if (DbMaxSize < _dBMinSize || DbMaxSize > _dBDefaultMaxSizeMax)
            {
                DbMaxSize = _dBDefaultMaxSizeMax; // 4000 MB limit for unconstrained database files
            }

            ReportLifetime = (int)appEnv.INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.DbReportLifetime, _dBDefaultReportLifetime);
            if (ReportLifetime != 0 && ReportLifetime < _dBMinReportLifetime)
            {
                ReportLifetime = _dBDefaultReportLifetime;
            }

            DbMaxItems = (int)appEnv.INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.DbMaxReportItems, _dBDefaultMaxItems);
            if (DbMaxItems < _dBMinItems)
            {
                DbMaxItems = _dBDefaultMaxItems;
            }

            DbCleanupCycle = (int)appEnv.INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.DbCleanupCycle, _dBDefaultCleanupCycle);
            if (DbCleanupCycle < _dBMinCleanupCycle || DbCleanupCycle > _dBMaxCleanupCycle)
            {
                DbCleanupCycle = _dBDefaultCleanupCycle;
            }

            // Registers the app-wide Entity Framework configuration before any context is created
            // here; it gets the folder and the cached connection string.
            DbConfiguration.SetConfiguration(new SqlCeDbConfiguration(DbFolderPath, ConnectionString));
            Log.DALVIREN.InfoFormat("Init ActionReportMgr with MaxSize {0} MB, MaxItemCount {1}, ReportLifetime {2} days (0 = infinite), Cleanup after {3} adds.", DbMaxSize, DbMaxItems, ReportLifetime, DbCleanupCycle);
            PerfMon.SCRDatabase.Reset();
        }

        public void SetAuditDBOption(SqlClientActionReportMgr db)
        {
            _sqlClient = db;
        }

        /// <summary>
        /// Returns false when the database could not be opened even after retries and repair.
        /// </summary>
        public async Task<bool> InitAsync()
        {
            return await OpenAsync();
        }

        public IReportContext ReportContext { get; set; }

        private static ServiceEventLogger EventLogger { get; set; }

        /// <summary>
        /// Built once per instance from DbMaxSize; later changes to the static DbMaxSize made by
        /// another instance do not reach this cached string.
        /// </summary>
        private string ConnectionString
        {
            get
            {
                if (string.IsNullOrEmpty(_connectionString))
                {
                    _connectionString = GetConnectionString(DbMaxSize);
                }

                return _connectionString;
            }
        }

        public int ReportLifetime { get; private set; }

        public static int DbMaxSize { get; private set; }

        /// <summary>
        /// Size in bytes above which GetFileSizeRatio treats the file as too big. For 512 MB this
        /// is 536,870,912 × 1.15 = 617,401,548 bytes after truncation.
        /// </summary>
        public static long DbMaxFileSize => (long)((long)DbMaxSize * 1024 * 1024 * 1.15); // with max. 15% tolerance...

        public int DbMaxItems { get; private set; }

        public int DbCleanupCycle { get; private set; }
        /// <summary>
        /// Whole megabytes, truncated by _SetStats; 0 when the file size could not be read.
        /// </summary>
        public int DbFileSizeMB { get; private set; }
        /// <summary>
        /// Set by GetVersion when it reads a positive version, and by SetVersion after a saved
        /// change; _SetStats resets it to 0 on each successful open.
        /// </summary>
        public int DbVersion { get; private set; }
        public static string DbFilePath { get; private set; }
        public static string DbFolderPath { get; private set; }

        public bool HasSqlClient()
        {
            if (_sqlClient != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Called after each successful open. Bytes are divided twice by 1024 with integer
        /// division, e.g. 5,000,000 bytes give 4 MB. DbVersion is zeroed here, so GetVersion must
        /// run again to fill it.
        /// </summary>
        private void _SetStats()
        {
            DbFileSizeMB = 0;
            DbVersion = 0;
            long size = _GetDBFileSize();
            if (size > 0)
            {
                size = size / 1024 / 1024;
                DbFileSizeMB = (int)size;
            }
        }

        /// <summary>
        /// Synchronous open, used as the last step of OpenAsync and by its own single retry. On
        /// failure the connection is closed, disposed and dropped, so the next attempt builds a new
        /// one. If HandleDbCeError can repair the file, the method calls itself once with isRetry
        /// set, so a second failure is only logged. Unrecovered errors are logged and reported as
        /// false.
        /// </summary>
        private bool Open(string connectionString = null, bool isRetry = false)
        {
            bool bGoOn = true;

            if (string.IsNullOrEmpty(connectionString))
            {
                connectionString = ConnectionString;
            }

            try
            {
                if (_entityConnection == null)
                {
                    _entityConnection = new EntityConnection(connectionString);
                    // Removing before adding keeps a single subscription; the handler lowers the
                    // LocalDbActive counter when the connection is disposed.
                    _entityConnection.Disposed -= _entityConnection_Disposed;
                    _entityConnection.Disposed += _entityConnection_Disposed;
                }

                _entityConnection.Open();
                PerfMon.SCRDatabase.LocalDbActive.Inc();
            }
            catch (Exception e)
            {
                Close();
                _entityConnection.Dispose();
                _entityConnection = null;
                try
                {
                    if (!isRetry && HandleDbCeError(null, e))
                    {
                        // The retry runs the same code with a fresh connection; isRetry stops
                        // further repair attempts.
                        bGoOn = Open(connectionString, true);
                        if (bGoOn)
                        {
                            // The repair may have deleted rows, so in-memory reports older than
                            // the oldest remaining row are pruned.
                            CleanupEntityContext();                            
                        }
                    }
                    else
                    {
                        // Rethrows the original error into the catch below, which logs it and
                        // returns false.
                        throw;
                    }
                }
                catch (Exception e1)
                {
                    bGoOn = false;
                    Log.DALVIREN.Error(e1, "Could not open ActionReport database");
                    EventLogger?.ELocalDatabaseError(e1, DbFilePath, "Open database failed.");
                }
            }

            if (bGoOn)
            {
                _SetStats();
            }

            return bGoOn;
        }

        /// <summary>
        /// Opens only when the connection is not open yet. A failed open is retried after a 5
        /// second sleep, up to MAX_DB_OPEN_RETRY times per instance; after that, HandleDbCeError
        /// may repair the file and the synchronous Open tries once more. A retry returns its own
        /// result directly, including its own _SetStats call.
        /// </summary>
        public async Task<bool> OpenAsync()
        {
            bool bGoOn = true;

            try
            {
                if (_entityConnection == null)
                {
                    _entityConnection = new EntityConnection(ConnectionString);
                    _entityConnection.Disposed -= _entityConnection_Disposed;
                    _entityConnection.Disposed += _entityConnection_Disposed;
                }

                if (_entityConnection.State != System.Data.ConnectionState.Open)
                {
                    Log.DALVIREN.Info("Opening async...");
                    await _entityConnection.OpenAsync();
                }

                // The counter is raised even when the connection was already open.
                PerfMon.SCRDatabase.LocalDbActive.Inc();
            }
            catch (Exception e0)
            {
                Log.DALVIREN.Error(e0, "Error");
                Close();
                _entityConnection?.Dispose();
                _entityConnection = null;
                try
                {
                    // Example: the first three failures sleep and retry; the fourth one goes to
                    // HandleDbCeError.
                    if (_dbOpenRetryCount < MAX_DB_OPEN_RETRY)
                    {
                        _dbOpenRetryCount++;
                        const string msg = "The {0}. attempt to open the report database failed. Retry to open in {1} ms.";
                        Log.DALVIREN.WarnFormat(e0, msg, _dbOpenRetryCount, _dBOpenRetryTimeout);
                        EventLogger?.ELocalDatabaseError(e0, DbFilePath, string.Format(msg, _dbOpenRetryCount, _dBOpenRetryTimeout));
                        Thread.Sleep(_dBOpenRetryTimeout);
                        // retry
                        return await OpenAsync();
                    }
                    else if (HandleDbCeError(null, e0))
                    {
                        Log.DALVIREN.Info("Opening sync...");
                        bGoOn = Open(null, true);
                        if (!bGoOn)
                        {
                            return false;
                        }

                        CleanupEntityContext();
                    }
                    else
                    {
                        Log.DALVIREN.Error("Rethrowing exception...");
                        // Goes to the catch below, which logs the error and returns false.
                        throw;
                    }
                }
                catch (Exception e1)
                {
                    bGoOn = false;
                    Log.DALVIREN.Error(e1, "Could not open ActionReport database");
                    EventLogger?.ELocalDatabaseError(e1, DbFilePath, "Open database failed.");
                }
            }

            if (bGoOn)
            {
                _SetStats();
            }

            return bGoOn;
        }

        /// <summary>
        /// Closes the connection but keeps the object, so Open or OpenAsync can reopen it; close
        /// errors are only logged. The LocalDbActive counter is reset rather than decremented.
        /// </summary>
        public void Close()
        {
            if (_entityConnection != null)
            {
                try
                {
                    _entityConnection.Close();
                }
                catch (Exception e)
                {
                    Log.DALVIREN.Error(e, "Could not close connection to ActionReport database");
                    EventLogger?.ELocalDatabaseError(e, DbFilePath, "Closing database failed.");
                }
            }

            if (HasSqlClient())
            {
                _sqlClient.Close();
            }

            PerfMon.SCRDatabase.LocalDbActive.Reset();
        }

        /// <summary>
        /// Reads CfgValue1 of the schema version row as text; e.g. "7" returns 7 and sets DbVersion
        /// to 7. A non-numeric string gives -1, a value that is not a string leaves the initial -1,
        /// and a read error is logged and gives -1. Values of 0 or below are returned but not
        /// stored in DbVersion.
        /// </summary>
        public int GetVersion()
        {
            int version = -1;
            try
            {
                object ov = GetConfigItem(AppConfigHelper.APPCFG_TYPE_SCHEMAVERSION, ActionReportEntities.CfgVal1Column);
                if (ov is string && !Int32.TryParse(ov as string, out version))
                {
                    version = -1;
                }
            }
            catch (Exception e)
            {
                Log.DALVIREN.Error(e, "Could not read database version");
                EventLogger?.ELocalDatabaseError(e, DbFilePath, "Reading database version failed.");
            }

            if (version > 0)
            {
                DbVersion = version;
            }

            return version;
        }

        /// <summary>
        /// Same parsing as GetVersion, applied to the minimum schema version row, without touching
        /// DbVersion.
        /// </summary>
        public int GetVersionMin()
        {
            int version = -1;
            try
            {
                object ov = GetConfigItem(AppConfigHelper.APPCFG_TYPE_SCHEMAVERSIONMIN, ActionReportEntities.CfgVal1Column);
                if (ov is string && !Int32.TryParse(ov as string, out version))
                {
                    version = -1;
                }
            }
            catch (Exception e)
            {
                Log.DALVIREN.Error(e, "Could not read database version min");
                EventLogger?.ELocalDatabaseError(e, DbFilePath, "Reading database version min failed.");
            }

            return version;
        }

        /// <summary>
        /// Returns the value of the named property of the first AppConfig row whose CfgType
        /// matches, read by reflection. An unknown column name or a failed context gives null. When
        /// no row matches, First throws, and the version readers catch that.
        /// </summary>
        public object GetConfigItem(string cfgType, string columnName)
        {
            using (var context = CreateDbContext())
            {
                if (context != null)
                {
                    BaseEntities_AppConfig model = context.BaseEntities_AppConfigSet.First(d => d.CfgType == cfgType);
                    if (model != null)
                    {
                        PropertyInfo propertyInfo = typeof(BaseEntities_AppConfig).GetProperty(columnName);
                        if (propertyInfo != null)
                        {
                            return propertyInfo.GetValue(model, null);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps a connection in a new context that does not own it: the given one, or else the
        /// shared one, which is created if needed. The caller disposes the context with using and
        /// the connection stays. A broken connection is closed first so it can be opened again.
        /// Failures are logged and give null.
        /// </summary>
        private ActionReportEntities CreateDbContext(EntityConnection connection = null)
        {
            ActionReportEntities context = null;
            try
            {
                if (connection == null)
                {
                    if (_entityConnection == null)
                    {
                        _entityConnection = new EntityConnection(ConnectionString);
                        _entityConnection.Disposed -= _entityConnection_Disposed;
                        _entityConnection.Disposed += _entityConnection_Disposed;
                    }

                    connection = _entityConnection;
                }

                if (connection.State == System.Data.ConnectionState.Broken)
                {
                    Log.DALVIREN.WarnFormat("EntityConnection is broken. Closing connection. {0}", connection.Database);
                    connection.Close();
                    Log.DALVIREN.WarnFormat("Closed connection to {0}", connection.Database);
                }

                context = new ActionReportEntities(connection, false);
            }
            catch (Exception e)
            {
                Log.DALVIREN.Error(e, "Open DbContext failed.");
                EventLogger?.ELocalDatabaseError(e, DbFilePath, "Open DbContext failed.");
            }

            return context;
        }

        private ActionReportEntities CreateDbContext(string connectionString)
        {
            ActionReportEntities context = null;

            if (string.IsNullOrEmpty(connectionString))
            {
                connectionString = ConnectionString;
            }

            try
            {
                context = new ActionReportEntities(new EntityConnection(connectionString), false);
            }
            catch (Exception e)
            {
                Log.DALVIREN.Error(e, "Open DbContext failed.");
                EventLogger?.ELocalDatabaseError(e, DbFilePath, "Open DbContext failed.");
            }

            return context;
        }

        /// <summary>
        /// Static, so one handler works for every connection; it balances the Inc made on each
        /// open.
        /// </summary>
        private static void _entityConnection_Disposed(object sender, EventArgs e)
        {
            PerfMon.SCRDatabase.LocalDbActive.Dec();
        }

        /// <summary>
        /// Rewrites the schema version row: the comment records the old and new value, CfgValue1
        /// gets the new number, and LastChanged gets the UTC time. Only a save that changed rows
        /// sets DbVersion. Errors, including a missing row from First, are logged and give false,
        /// which stops the migration loop in _UpdateSchema.
        /// </summary>
        private bool SetVersion(ActionReportEntities context, int version, string note=null)
        {
            bool ret = false;
            try
            {
                BaseEntities_AppConfig cfgItemToChange = context.BaseEntities_AppConfigSet.First(d => d.CfgType.Equals(AppConfigHelper.APPCFG_TYPE_SCHEMAVERSION));
                if (cfgItemToChange != null)
                {
                    cfgItemToChange.Comment = String.Format("Database Schema Update from Version {0} to Version {1}", cfgItemToChange.CfgValue1, version);
                    cfgItemToChange.CfgValue1 = version.ToString();
                    cfgItemToChange.LastChanged = DateTime.UtcNow;
                }

                if (!string.IsNullOrEmpty(note))
                {
                    var cfgItemForUpdateLog = new BaseEntities_AppConfig
                    {
                        CfgType = _updateInfo,
                        CfgValue1 = _stateDone,
                        CfgValue2 = version,
                        DisplayName = note,
                        Comment = _updateInfo + " " + version,
                        Created = DateTime.UtcNow,
                        LastChanged = DateTime.UtcNow,
                    };
                }

                ret = (context.SaveChanges() > 0);
            }
            catch (Exception e)
            {
                Log.DALVIREN.Error(e, "Could not update database version");
                EventLogger?.ELocalDatabaseError(e, DbFilePath, "Update database version failed.");
            }

            if (ret)
            {
                DbVersion = version;
            }

            return ret;
        }

        private void SetUpdateInfo(ActionReportEntities context, int previousVersion, int currentVersion, string status, string note, string productName, string productVersion)
        {
            try
            {
                var updateInfo = new BaseEntities_AppConfig
                {
                    CfgType = _updateInfo,
                    CfgValue1 = status,
                    CfgValue2 = currentVersion
                };
                updateInfo.DisplayName = string.Format("{0} {1}->{2} {3} by {4} {5}", updateInfo.CfgType, previousVersion, currentVersion, status, productName, productVersion);
                updateInfo.Comment = note;
                updateInfo.Created = DateTime.UtcNow;
                updateInfo.LastChanged = DateTime.UtcNow;

                Log.DALVIREN.InfoFormat("{0} Version {5} {1} at {2} - {3} {4}", updateInfo.CfgType, updateInfo.CfgValue1, updateInfo.LastChanged.ToString("yyyy-MM-dd HH:mm:ss"), updateInfo.DisplayName, updateInfo.Comment, updateInfo.CfgValue2);
                context.BaseEntities_AppConfigSet.Add(updateInfo);
                context.SaveChanges();
            }
            catch (DbEntityValidationException ex)
            {
                LogEntityValidationError(ex);
                throw;
            }
            catch (Exception e)
            {
                Log.DALVIREN.Error(e, "Could not write UpdateInfo to database.");
            }
        }

        /// <summary>
        /// Builds the SQL CE string for a file. A dbMaxSize of 0 means the 512 MB default, not
        /// DbMaxSize, and a null path means DbFilePath. With meta, the provider string is wrapped
        /// in an Entity Framework string with model resources and provider name; without it, the
        /// raw string suits SqlCeEngine.
        /// </summary>
        private static string GetConnectionString(int dbMaxSize = 0, bool meta = true, string dbFilePath = null)
        {
            if (dbMaxSize == 0)
            {
                dbMaxSize = _dBDefaultMaxSize;
            }

            if (string.IsNullOrEmpty(dbFilePath))
            {
                dbFilePath = DbFilePath;
            }

            // MaxDatabaseSize is in megabytes and limits how far the file can grow over a
            // connection made with this string.
            var sqlCeConBuilder = new SqlCeConnectionStringBuilder
            {
                DataSource = dbFilePath,
                Password = _dBPwd,
                Encrypt = true,
                FileMode = _dBFileMode,
                MaxDatabaseSize = dbMaxSize
            };

            if (meta)
            {
                var entityConnectionString = new EntityConnectionStringBuilder
                {
                    Metadata = _dBMeta,
                    Provider = _dBProvider,
                    ProviderConnectionString = sqlCeConBuilder.ConnectionString
                };

                return entityConnectionString.ConnectionString;
            }

            return sqlCeConBuilder.ConnectionString;
        }

        private long GetLatestId()
        {
            using (var context = CreateDbContext())
            {
                if (context?.BaseEntities_JobControlSet != null && context.BaseEntities_JobControlSet.Count() > 0)
                {
                    try
                    {
                        BaseEntities_JobControl model = (context.BaseEntities_JobControlSet.OrderByDescending(item => item.LastChanged)).First();
                        if (model != null)
                        {
                            return model.Id;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.Error(e, "Could not read ActionReport ID from database.");
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Newest report by LastChanged, converted with full details. Returns null when the table
        /// is empty, the context could not be created, or reading fails; a null ReportContext also
        /// ends in the logged catch.
        /// </summary>
        public JobControl GetLastEntry()
        {
            using (var context = CreateDbContext())
            {
                if (context?.BaseEntities_JobControlSet != null && context.BaseEntities_JobControlSet.Count() > 0)
                {
                    try
                    {
                        BaseEntities_JobControl model = (context.BaseEntities_JobControlSet.OrderByDescending(item => item.LastChanged)).First();
                        if (model != null)
                        {
                            return JobControlConvert.ToJobControl(model, ReportContext.ReportCtx, true);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.Error(e, "Could not read ActionReport Id from database");
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Smallest row Id, or 0 when the table is empty or unreadable; CleanupEntityContext uses
        /// it as the lower limit of the rows still stored.
        /// </summary>
        private long GetOldestId()
        {
            using (var context = CreateDbContext())
            {
                if (context?.BaseEntities_JobControlSet != null && context.BaseEntities_JobControlSet.Count() > 0)
                {
                    try
                    {
                        BaseEntities_JobControl model = (context.BaseEntities_JobControlSet.OrderBy(item => item.Id)).First();
                        if (model != null)
                        {
                            return model.Id;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.Error(e, "Could not read ActionReport ID from database.");
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Looks the row up by primary key; returns null when the row is missing, the table is
        /// empty, or reading fails.
        /// </summary>
        public JobControl GetEntryById(long id)
        {
            JobControl jc = null;
            using (var context = CreateDbContext())
            {
                if (context?.BaseEntities_JobControlSet != null && context.BaseEntities_JobControlSet.Count() > 0)
                {
                    try
                    {
                        var model = context.BaseEntities_JobControlSet.Find(id);
                        if (model != null)
                        {
                            jc = JobControlConvert.ToJobControl(model, ReportContext.ReportCtx, true);

                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.ErrorFormat(e, "Could not read ActionReport by Id from database");
                    }
                }
            }

            return jc;
        }

        /// <summary>
        /// Decides whether an error is one this class can repair, and repairs it. The inner
        /// exception chain is searched for the first SqlCeException; without one, it returns false.
        /// If no context is given, a new one opens the file with DbMaxSize + 10 MB (e.g. 522 for
        /// 512), so a file at its limit can still be opened. Under _lockThis, a missing file is
        /// created without backup, a full database is shrunk, and any other SQL CE error recreates
        /// the file after a backup.
        /// </summary>
        internal static bool HandleDbCeError(ActionReportEntities dbContext, Exception ex)
        {
            SqlCeException sqlCeException = null;
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                sqlCeException = e as SqlCeException;
                if (sqlCeException != null)
                {
                    break;
                }
            }

            if (sqlCeException != null && dbContext == null)
            {
                dbContext = new ActionReportEntities(GetConnectionString(DbMaxSize + 10));
            }

            if (sqlCeException == null || dbContext == null)
            {
                return false;
            }

            lock (_lockThis)
            {
                bool bSuccess = false;
                if (sqlCeException.NativeError == SSCE_M_FILENOTFOUND)
                {
                    // Nothing to back up when the file does not exist.
                    CreateDatabase(dbContext, false); // no backup
                    bSuccess = true;
                }
                else
                {
                    string m = string.Format("Unexpected error occured: NativeError={0}, HResult={1}",
                        sqlCeException.NativeError, sqlCeException.HResult);
                    // Debug check only: it flags SQL CE errors that are neither too-big nor
                    // full-medium, which then fall through to recreating the file.
                    Log.DALVIREN.DbgAssert(sqlCeException.NativeError == SSCE_M_DATABASETOOBIG ||
                                      (sqlCeException.NativeError == 0 &&
                                       sqlCeException.HResult == unchecked((int)STG_E_MEDIUMFULL)), m);
                    // HResult is an int, so the unsigned storage error code is compared after an
                    // unchecked cast.
                    if (sqlCeException.NativeError == SSCE_M_DATABASETOOBIG ||
                        (sqlCeException.NativeError == 0 &&
                         sqlCeException.HResult == unchecked((int)STG_E_MEDIUMFULL)))
                    {
                        bSuccess = CleanupDbTooBig(dbContext, sqlCeException);
                    }
                    else
                    {
                        // The repair is reported as successful once CreateDatabase returns,
                        // whether or not a backup path came back.
                        CreateDatabase(dbContext);
                        bSuccess = true;
                    }
                }

                return bSuccess;
            }
        }

        /// <summary>
        /// Closes the caller's connection so the file can be moved, and optionally renames the
        /// current file to a timestamped backup. It then creates an empty file with SqlCeEngine,
        /// runs Entity Framework initialization on a fresh context, and reopens the caller's
        /// connection. Returns the backup path, or null when no backup was asked for or the rename
        /// failed. The LocalDbActive counter is lowered and raised to match each close and open.
        /// </summary>
        private static string CreateDatabase(ActionReportEntities dbContext, bool createBackup=true)
        {
            string backupFilePath = null;
            if (dbContext != null)
            {
                dbContext.Database.Connection.Close();
                PerfMon.SCRDatabase.LocalDbActive.Dec();
            }

            if (createBackup)
            {
                backupFilePath = RenameDatabaseFile();
            }

            // Raw provider string with the 512 MB default, because SqlCeEngine does not take the
            // Entity Framework format.
            using (var sqlCeEngine = new SqlCeEngine(GetConnectionString(0, false)))
            {
                sqlCeEngine.CreateDatabase();
            }

            using (var dbContext1 = new ActionReportEntities(new EntityConnection(GetConnectionString()), false))
            {
                PerfMon.SCRDatabase.LocalDbActive.Inc();
                // Initialize(true) forces database initialization on the new file, even if it
                // already ran in this process.
                dbContext1.Database.Initialize(true);
                PerfMon.SCRDatabase.LocalDbActive.Dec();
            }

            if (dbContext != null)
            {
                dbContext.Database.Connection.Open();
                PerfMon.SCRDatabase.LocalDbActive.Inc();
            }

            return backupFilePath;
        }

        /// <summary>
        /// Frees space in one of two ways, with the caller's connection closed. When the file is
        /// over DbMaxFileSize, the file is backed up and recreated, and only the newer rows are
        /// copied back. Otherwise 20% of the rows are deleted in place and the file is compacted.
        /// Afterwards the caller's context is reopened and its pending changes are saved, which
        /// counts as success. Errors are logged and return false.
        /// </summary>
        private static bool CleanupDbTooBig(ActionReportEntities dbContext, SqlCeException e)
        {
            bool success = false;
            var sw = new ASRuntime();
            Log.DALVIREN.WarnFormat(e, "Database is too big. Try to remove top {0} percent of entries from local database '{1}'.", _cleanupRatioOnError, DbFilePath);
            EventLogger?.WLocalDatabaseTooBig(e, DbFilePath, string.Format("Database is too big. Try to remove top {0} percent of entries from local database '{1}'.", _cleanupRatioOnError, DbFilePath));

            try
            {
                using (new PerfmonResourceHelper(
                    PerfMon.SCRDatabase.LocalDbCompactActive, 
                    null, null, null))
                {
                    if (dbContext != null)
                    {
                        dbContext.Database.Connection.Close();
                        PerfMon.SCRDatabase.LocalDbActive.Dec();
                    }

                    int itemCount1 = 0;
                    int itemCount2 = 0;

                    // Example: an 800 MB file (838,860,800 bytes) with a 512 MB limit gives
                    // 617,401,548 / 838,860,800 = 0.736, so the ratio is 100 - 73 = 27; a ratio of
                    // 20 or less is set to 20.
                    int sizeRatio = GetFileSizeRatio();

                    if (sizeRatio != 0)
                    {
                        // Calc top 20% from file ratio
                        if (sizeRatio <= _cleanupRatioOnError)
                        {
                            sizeRatio = _cleanupRatioOnError;
                        }

                        Log.DALVIREN.WarnFormat("Database file is too big. Preserve {0} percent of report items.", 100 - sizeRatio);
                        // Renames the full file and creates an empty one. Without a backup path
                        // nothing can be copied, and success stays false unless a caller context
                        // is saved below.
                        string backupFilePath = CreateDatabase(null);
                        // read all values to preserve
                        IEnumerable<BaseEntities_JobControl> bjl = null;
                        if (!string.IsNullOrEmpty(backupFilePath))
                        {
                            // The backup is opened with the 4091 MB limit, so its size does not
                            // block reading.
                            using (var backupContext = new ActionReportEntities(new EntityConnection(GetConnectionString(_dBMaxSize, true, backupFilePath)), false))
                            {
                                itemCount1 = backupContext.BaseEntities_JobControlSet.Count();
                                // Number of oldest rows, by ID, to skip: with 10,000 rows and a
                                // ratio of 27, the first 2,700 are dropped and 7,300 are copied.
                                int topItemCountToPreserve = (int)((double)itemCount1 * sizeRatio / 100.0);
                                var sql =
                                    $"SELECT * FROM [{ActionReportEntities.JobControlTable}] ORDER BY ID OFFSET {topItemCountToPreserve} ROWS";
                                bjl = backupContext.BaseEntities_JobControlSet.SqlQuery(sql).ToList();
                            }

                            // write to new db
                            using (var newContext = new ActionReportEntities(new EntityConnection(GetConnectionString(0, true)), false))
                            {
                                PerfMon.SCRDatabase.LocalDbActive.Inc();
                                foreach (BaseEntities_JobControl jc in bjl)
                                {
                                    newContext.BaseEntities_JobControlSet.Add(jc);
                                }

                                int itemCount3 = SaveContextChanges(newContext);
                                // Rows left behind, e.g. 10,000 - 7,300 = 2,700, which feed the
                                // compacted-items counter.
                                itemCount2 = itemCount1 - itemCount3;
                                Log.DALVIREN.InfoFormat("Preserved {0}/{1} report items.", itemCount3, itemCount1);
                                PerfMon.SCRDatabase.LocalDbCompactItems.Inc(itemCount2);
                                PerfMon.SCRDatabase.LocalDbActive.Dec();
                            }

                            success = true;
                        }
                    }
                    else
                    {
                        using (var newContext = new ActionReportEntities(new EntityConnection(GetConnectionString(_dBMaxSize)), false))
                        {
                            PerfMon.SCRDatabase.LocalDbActive.Inc();
                            itemCount1 = newContext.BaseEntities_JobControlSet.Count();
                            // Integer percentage: 9,999 rows give 1,999 rows to delete.
                            int topCountItems = itemCount1 * _cleanupRatioOnError / 100;
                            Log.DALVIREN.WarnFormat("Remove {0} of {1} top entries from local database.", topCountItems, itemCount1);
                            var sqlRaw =
                                $"DELETE FROM [{ActionReportEntities.JobControlTable}] WHERE ID IN (SELECT TOP {topCountItems} ID FROM [{ActionReportEntities.JobControlTable}])";
                            // itemCount2 becomes the number of rows the DELETE reports as
                            // affected.
                            itemCount2 = newContext.Database.ExecuteSqlCommand(sqlRaw);
                            PerfMon.SCRDatabase.LocalDbCompactItems.Inc(topCountItems);
                            PerfMon.SCRDatabase.LocalDbActive.Dec();
                        }

                        using (var sqlCeEngine = new SqlCeEngine(GetConnectionString(_dBMaxSize, false)))
                        {
                            PerfMon.SCRDatabase.LocalDbActive.Inc();
                            // Compact rewrites the file without the space of the deleted rows; it
                            // runs after the contexts above are disposed, and with the caller's
                            // connection still closed.
                            sqlCeEngine.Compact(null);
                            PerfMon.SCRDatabase.LocalDbActive.Dec();
                        }
                    }

                    if (dbContext != null)
                    {
                        dbContext.Database.Connection.Open();
                        PerfMon.SCRDatabase.LocalDbActive.Inc();
                        // Saves whatever the caller's context still holds, such as the insert that
                        // hit the size limit; the count replaces the one logged below.
                        itemCount2 = SaveContextChanges(dbContext);
                        success = true;
                    }

                    Log.DALVIREN.WarnFormat(e, "Removed {3} items (top {0} percent of entries) from local database {1}. ({2})", _cleanupRatioOnError, DbFilePath, sw.Elapsed, itemCount2);
                    EventLogger?.WLocalDatabaseTooBig(e, DbFilePath, string.Format("Removed {3} items (top {0} percent of entries) from local database '{1}'. ({2})", _cleanupRatioOnError, DbFilePath, sw.Elapsed, itemCount2));
                    PerfMon.SCRDatabase.LocalDbLastCompact.Reset();
                    PerfMon.SCRDatabase.LocalDbCompactCount.Inc();
                }
            }
            catch (Exception ex)
            {
                Log.DALVIREN.ErrorFormat(ex, "Handle SqlCeException database to big failed.");
                EventLogger?.ELocalDatabaseTooBig(ex, DbFilePath, string.Format("Removed top {0} percent of entries from local database '{1}' failed.", _cleanupRatioOnError, DbFilePath));
            }
            finally
            {
                // Runs after failures as well, so the compact time counters include every attempt.
                int ms = (int)sw.Elapsed.TotalMilliseconds;
                PerfMon.SCRDatabase.LocalDbCompactTime.Set(ms);
                PerfMon.SCRDatabase.LocalDbCompactTimeAvg.Set(_CompactTimeAvg.AddValue(ms));
            }

            return success;
        }

        /// <summary>
        /// File size in bytes; a missing or unreadable file is logged and gives 0.
        /// </summary>
        private static long _GetDBFileSize()
        {
            try
            {
                FileInfo fi = new FileInfo(DbFilePath);
                return fi.Length;
            }
            catch (Exception e)
            {
                Log.DALVIREN.Error(e, "Error reading DB file size");
            }

            return 0;
        }

        /// <summary>
        /// Percent by which the file exceeds DbMaxFileSize, or 0 when within it; see the example in
        /// CleanupDbTooBig. The cast truncates, so a file only slightly over the limit gives 1.
        /// </summary>
        private static int GetFileSizeRatio()
        {
            int iRetRatio = 0;
            long length = _GetDBFileSize();
            if (length > DbMaxFileSize)
            {
                Log.DALVIREN.WarnFormat("The current size of the database file is {0} bytes.", length);
                iRetRatio = 100 - (int)((Convert.ToDouble(DbMaxFileSize) / (double)length) * 100);
            }

            return iRetRatio;
        }

        /// <summary>
        /// Moves the current file to '&lt;ReportDBBase&gt;_yyyy-MM-dd_HHmmss&lt;ext&gt;' in the
        /// same folder, using UTC time, and returns the new path. Any failure, such as a second
        /// backup within the same second, gives null, so CleanupDbTooBig skips the copy step.
        /// </summary>
        private static string RenameDatabaseFile()
        {
            string backupFile = null;
            try
            {
                Log.DALVIREN.Warn("Create local database backup...");
                string backupFileName = AppStrings.ReportDBBase + "_" + DateTime.UtcNow.ToString("yyyy-MM-dd_HHmmss") + AppStrings.SqlCeDBExt;
                backupFile = Path.Combine(DbFolderPath, backupFileName);
                File.Move(DbFilePath, backupFile);
                Log.DALVIREN.WarnFormat("{1} bytes written to {0}.", backupFileName, new FileInfo(backupFile).Length);
            }
            catch (Exception e)
            {
                Log.DALVIREN.ErrorFormat(e, "Database backup failed! {0}", backupFile);
                backupFile = null; // DO NOT DELETE ANYTHING !!
            }

            return backupFile;
        }

        /// <summary>
        /// Background cleanup, started by Add through Task.Run. Monitor.Enter waits until an
        /// earlier cleanup is done, so runs queue up rather than overlap. The counter is checked
        /// again under _lockThis, so a queued run finds it reset and does nothing unless forced.
        /// The ID cleanups run only when ReportContext is set.
        /// </summary>
        private void Cleanup(ICfgContext configCtx, bool force = false)
        {
            try
            {
                Monitor.Enter(_Reent_Monitor); // at end
                if (!Monitor.IsEntered(_Reent_Monitor))
                {
                    return;
                }

                using (new RuntimeLogger(Log.DALVIREN, "SQLCE Cleanup", true))
                {
                    lock (_lockThis)
                    {
                        if (force || _itemsAddedSinceLastCleanup >= DbCleanupCycle)
                        {
                            CleanupCE();

                            if (ReportContext != null)
                            {
                                CleanupActionContextItemIDs(configCtx);
                                CleanupTargetIDs(configCtx);
                                CleanupQueryIDs(configCtx);
                                CleanupUserCredentialsIDs(configCtx);
                                CleanupScriptProxyIDs(configCtx);
                            }
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(_Reent_Monitor);
            }
        }

        /// <summary>
        /// Caller-driven cleanup, without the guard or _lockThis. The token is checked before each
        /// step, so cancelling skips the remaining steps but does not stop a step that has started.
        /// </summary>
        public void Cleanup(ICfgContext configCtx, CancellationToken cancelToken, bool force = false)
        {
            if (force || _itemsAddedSinceLastCleanup >= DbCleanupCycle)
            {
                if (!cancelToken.IsCancellationRequested)
                {
                    CleanupCE();
                }

                if (ReportContext != null)
                {
                    if (!cancelToken.IsCancellationRequested)
                    {
                        CleanupActionContextItemIDs(configCtx);
                    }

                    if (!cancelToken.IsCancellationRequested)
                    {
                        CleanupTargetIDs(configCtx);
                    }

                    if (!cancelToken.IsCancellationRequested)
                    {
                        CleanupQueryIDs(configCtx);
                    }

                    if (!cancelToken.IsCancellationRequested)
                    {
                        CleanupUserCredentialsIDs(configCtx);
                    }

                    if (!cancelToken.IsCancellationRequested)
                    {
                        CleanupScriptProxyIDs(configCtx);
                    }
                }
            }
        }

        /// <summary>
        /// Expired rows go first, so the top trim counts only what remains. The counter and the
        /// cleanup counters are reset only when both steps succeed; an error is logged and leaves
        /// the counter, so the next Add starts another attempt. When rows were removed, in-memory
        /// reports older than the oldest remaining row are pruned.
        /// </summary>
        private int CleanupCE()
        {
            int iRet = 0;
            var sw = new ASRuntime();
            
            using (var context = CreateDbContext())
            {
                if (context != null)
                {
                    try
                    {
                        //  Count controlled by this.DbMaxItems and cleanupRatio
                        iRet += CleanupExpired(context);
                        iRet += CleanupTop(context, _cleanupRatio);

                        _itemsAddedSinceLastCleanup = 0;
                        PerfMon.SCRDatabase.LocalDbCleanupAddedSinceLast.Reset();
                        PerfMon.SCRDatabase.LocalDbCleanupLastRun.Reset();
                        PerfMon.SCRDatabase.LocalDbEntries.Set(context.BaseEntities_JobControlSet.Count());
                        PerfMon.SCRDatabase.LocalDbCleanupItems.Inc(iRet);
                        if (iRet > 0)
                        {
                            CleanupEntityContext();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.Error(e, "Error on Report Database cleanup.");
                    }
                }
            }

            Log.DALVIREN.InfoFormat("Cleanup: Removed {0} items from Report Database ({1}).", iRet, sw.Elapsed);
            int ms = (int)sw.Elapsed.TotalMilliseconds;
            PerfMon.SCRDatabase.LocalDbCleanupTime.Set(ms);
            PerfMon.SCRDatabase.LocalDbCleanupTimeAvg.Set(_CleanupTimeAvg.AddValue(ms));
            return iRet;
        }

        /// <summary>
        /// Trims only when the table holds more than DbMaxItems rows, or when forced. Example:
        /// 21,000 rows, DbMaxItems 20,000 and ratio 5 give a count of 1,050 and leave 19,950; at
        /// exactly 20,000, nothing is removed. The rows are loaded and removed through the context,
        /// so SaveContextChanges can settle conflicts; the result is the count that SaveChanges
        /// reports.
        /// </summary>
        private int CleanupTop(ActionReportEntities context, int ratio, bool force = false)
        {
            int iRet = 0;
            int count = 0;
            int totalItems = context.BaseEntities_JobControlSet.Count();
            if (totalItems > DbMaxItems | force)
            {
                count = totalItems * ratio / 100;
                var sql =
                    $"SELECT * FROM [{ActionReportEntities.JobControlTable}] WHERE ID IN (SELECT TOP {count} ID FROM [{ActionReportEntities.JobControlTable}])";
                var list = context.BaseEntities_JobControlSet.SqlQuery(sql).ToList();

                foreach (var bjl in list)
                {
                    context.BaseEntities_JobControlSet.Remove(bjl);
                }

                iRet = SaveContextChanges(context);
            }

            Log.DALVIREN.InfoFormat("Removed {0} of {1} reports from Report Database. Cleanup ratio {2}% ({3} items).", iRet, totalItems, ratio, count);
            return iRet;
        }

        /// <summary>
        /// Removes rows whose LastChanged is older than ReportLifetime days before the current UTC
        /// time; e.g. 365 removes everything not changed within the last year. A lifetime of 0
        /// skips the step. The query runs once for the logged count and again for the removals, and
        /// SaveContextChanges runs even when nothing matched, returning 0.
        /// </summary>
        private int CleanupExpired(ActionReportEntities context, bool force = false)
        {
            int iRet = 0;
            if (ReportLifetime > 0)
            {
                TimeSpan ts = new TimeSpan(ReportLifetime, 0, 0, 0);
                DateTime expired = DateTime.UtcNow.Subtract(ts);

                var list = context.BaseEntities_JobControlSet.Where(d => d.LastChanged < expired);
                if (list != null)
                {
                    Log.DALVIREN.DebugFormat("Remove {0} expired reports from Report Database.", list.Count());
                    foreach (var bjl in list)
                    {
                        context.BaseEntities_JobControlSet.Remove(bjl);
                    }
                }

                iRet = SaveContextChanges(context);
                Log.DALVIREN.InfoFormat("Removed {0} expired reports from Report Database.", iRet);
            }

            return iRet;
        }

        /// <summary>
        /// Retries SaveChanges until it succeeds. On a concurrency conflict for JobControl or
        /// AppConfig rows, the original values are replaced by the current database values, so the
        /// next attempt sees no conflict and the in-memory values are written. Any other entity
        /// type throws NotSupportedException. Other exceptions pass to the caller unchanged.
        /// </summary>
        private static int SaveContextChanges(ActionReportEntities context)
        {
            int iRet = 0;
            bool bSaved = false;
            while (!bSaved)
            {
                try
                {
                    iRet = context.SaveChanges();
                    bSaved = true;
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    foreach (var entry in ex.Entries)
                    {
                        if (entry.Entity is BaseEntities_JobControl)
                        {
                            var databaseValues = entry.GetDatabaseValues();
                            Log.DALVIREN.WarnFormat(ex, "Bypass concurrency check for JobControl Id '{0}'. ", entry.CurrentValues["Id"]);
                            entry.OriginalValues.SetValues(databaseValues);
                        }
                        else if (entry.Entity is BaseEntities_AppConfig)
                        {
                            var databaseValues = entry.GetDatabaseValues();
                            Log.DALVIREN.WarnFormat(ex, "Bypass concurrency check for AppConfig Id '{0}'. ", entry.CurrentValues["Id"]);
                            entry.OriginalValues.SetValues(databaseValues);
                        }
                        else
                        {
                            Log.DALVIREN.ErrorFormat(ex, "Can not handle concurrency conflicts for '{0}'.", entry.Entity);
                            throw new NotSupportedException("Don't know how to handle concurrency conflicts for " + entry.Entity);
                        }
                    }
                }
            }

            return iRet;
        }

        /// <summary>
        /// Clears references to action context items that the configuration no longer has. The
        /// distinct non-zero IDs are listed first with ToList, so rows can be changed while
        /// iterating. Each ID the configuration cannot find is set to 0 in every row that holds it.
        /// The result counts changed rows, not IDs: one missing ID used by 3 rows gives 3. Changes
        /// are saved only when something changed, and errors, including a null configCtx, are
        /// logged.
        /// </summary>
        private int CleanupActionContextItemIDs(ICfgContext configCtx)
        {
            int iRet = 0;
            
            using (var context = CreateDbContext())
            {
                if (context != null)
                {
                    try
                    {
                        foreach (long id in context.BaseEntities_JobControlSet
                            .Where(d => d.MyContext_Id != 0)
                            .Select(i => i.MyContext_Id)
                            .Distinct().ToList())
                        {
                            if (configCtx.MyJobCtx.GetEntity(ActionContextItem.Schema, id) == null)
                            {
                                Log.DALVIREN.InfoFormat("Info: Clean up ActionReport database - ActionContextId {0} not found.", id);
                                var list = context.BaseEntities_JobControlSet.Where(d => d.MyContext_Id == id);
                                Log.DALVIREN.WarnFormat("Info: Cleaning ActionContextId {0} from {1} ActionReport database entries...", id, list.Count());
                                foreach (var bjl in list)
                                {
                                    bjl.MyContext_Id = 0;
                                    iRet++;
                                }
                            }
                        }

                        if (iRet > 0)
                        {
                            Log.DALVIREN.InfoFormat("Cleanup: {0} Action IDs.", iRet);
                            SaveContextChanges(context);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.Error(e, "Could not clean up ActionReport by ContextId in database");
                    }
                }
            }

            return iRet;
        }

        /// <summary>
        /// Same pattern for target IDs; the column is nullable, so both null and 0 count as no
        /// reference.
        /// </summary>
        private int CleanupTargetIDs(ICfgContext configCtx)
        {
            int ct1 = 0;

            using (var context = CreateDbContext())
            {
                if (context?.BaseEntities_JobControlSet != null)
                {
                    try
                    {
                        foreach (long? id in context.BaseEntities_JobControlSet
                            .Where(d => 
                                d.MyUsedTarget_Id != null && 
                                d.MyUsedTarget_Id != (int)0)
                            .Select(i => i.MyUsedTarget_Id)
                            .Distinct().ToList())
                        {
                            if (configCtx.MyJobCtx.GetEntity(TargetItem.Schema, id.Value) == null)
                            {
                                Log.DALVIREN.InfoFormat("Info: Clean up ActionReport database - TargetId {0} not found.", id);
                                var list = context.BaseEntities_JobControlSet.Where(d => d.MyUsedTarget_Id == id);
                                Log.DALVIREN.WarnFormat("Info: Cleaning TargetId {0} from {1} ActionReport database entries...", id, list.Count());
                                foreach (var bjl in list)
                                {
                                    bjl.MyUsedTarget_Id = 0;
                                    ct1++;
                                }
                            }
                        }

                        if (ct1 > 0)
                        {
                            Log.DALVIREN.InfoFormat("Cleanup: {0} Target IDs.", ct1);
                            SaveContextChanges(context);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.Error(e, "Could not clean up ActionReport by TargetId in database");
                    }
                }
            }

            return ct1;
        }

        /// <summary>
        /// Same pattern for query IDs, looked up under the ISelection schema; null and 0 mean no
        /// reference.
        /// </summary>
        private int CleanupQueryIDs(ICfgContext configCtx)
        {
            int ct1 = 0;

            using (var context = CreateDbContext())
            {
                if (context?.BaseEntities_JobControlSet != null)
                {
                    try
                    {
                        foreach (long? id in context.BaseEntities_JobControlSet
                            .Where(d => 
                                d.MyQuery_Id != null && 
                                d.MyQuery_Id != (int)0)
                            .Select(i => i.MyQuery_Id)
                            .Distinct().ToList())
                        {
                            if (configCtx.MyJobCtx.GetEntity(ISelection.Schema, id.Value) == null)
                            {
                                Log.DALVIREN.InfoFormat("Info: Clean up ActionReport database - QueryId {0} not found.", id);
                                var list = context.BaseEntities_JobControlSet.Where(d => d.MyQuery_Id == id);
                                Log.DALVIREN.WarnFormat("Info: Cleaning QueryId {0} from {1} ActionReport database entries...", id, list.Count());
                                foreach (var bjl in list)
                                {
                                    bjl.MyQuery_Id = 0;
                                    ct1++;
                                }
                            }
                        }

                        if (ct1 > 0)
                        {
                            Log.DALVIREN.InfoFormat("Cleanup: {0} Query IDs.", ct1);
                            SaveContextChanges(context);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.Error(e, "Could not clean up ActionReport by MyQuery_Id in database");
                    }
                }
            }

            return ct1;
        }

        /// <summary>
        /// Same pattern for user credential IDs; null and 0 mean no reference.
        /// </summary>
        private int CleanupUserCredentialsIDs(ICfgContext configCtx)
        {
            int ct1 = 0;

            using (var context = CreateDbContext())
            {
                if (context?.BaseEntities_JobControlSet != null)
                {
                    try
                    {
                        foreach (long? id in context.BaseEntities_JobControlSet
                            .Where(d => 
                                d.MyUsedUserCredentials_Id != null && 
                                d.MyUsedUserCredentials_Id != 0)
                            .Select(i => i.MyUsedUserCredentials_Id)
                            .Distinct().ToList())
                        {
                            if (configCtx.MyJobCtx.GetEntity(UserCredentials.Schema, id.Value) == null)
                            {
                                Log.DALVIREN.InfoFormat("Info: Clean up ActionReport database - UserCredentialId {0} not found.", id);
                                var list = context.BaseEntities_JobControlSet.Where(d => d.MyUsedUserCredentials_Id == id);
                                Log.DALVIREN.WarnFormat("Info: Cleaning UserCredentialId {0} from {1} ActionReport database entries...", id, list.Count());
                                foreach (var bjl in list)
                                {
                                    bjl.MyUsedUserCredentials_Id = 0;
                                    ct1++;
                                }
                            }
                        }

                        if (ct1 > 0)
                        {
                            Log.DALVIREN.InfoFormat("Cleanup: {0} Credential IDs.", ct1);
                            SaveContextChanges(context);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.Error(e, "Could not clean up ActionReport by UserCredentialId from database");
                    }
                }
            }

            return ct1;
        }

        /// <summary>
        /// Same pattern for script proxy IDs, a non-nullable column in which 0 means no reference.
        /// </summary>
        private int CleanupScriptProxyIDs(ICfgContext configCtx)
        {
            int ct1 = 0;

            using (var context = CreateDbContext())
            {
                if (context != null)
                {
                    try
                    {
                        foreach (long id in context.BaseEntities_JobControlSet
                            .Where(d => d.MyScriptProxy_Id != 0)
                            .Select(i => i.MyScriptProxy_Id)
                            .Distinct().ToList())
                        {
                            if (configCtx.MyJobCtx.GetEntity(ScriptProxy.Schema, id) == null)
                            {
                                Log.DALVIREN.InfoFormat("Info: Clean up ActionReport database - ScriptProxyId {0} not found.", id);
                                var list = context.BaseEntities_JobControlSet.Where(d => d.MyScriptProxy_Id == id);
                                Log.DALVIREN.WarnFormat("Info: Cleaning ScriptProxyId {0} from {1} ActionReport database entries...", id, list.Count());
                                foreach (var bjl in list)
                                {
                                    bjl.MyScriptProxy_Id = 0;
                                    ct1++;
                                }
                            }
                        }

                        if (ct1 > 0)
                        {
                            Log.DALVIREN.InfoFormat("Cleanup: {0} Script IDs.", ct1);
                            SaveContextChanges(context);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.Error(e, "Could not clean up ActionReport by ScriptProxyId from database");
                    }
                }
            }

            return ct1;
        }

        /// <summary>
        /// Drops in-memory reports whose rows have been deleted, using the oldest stored row Id as
        /// the boundary. The in-memory report with that RT_DBID is passed to RemoveRawUpto with the
        /// condition RT_DBID &lt; boundary; e.g. after rows 1..1,050 are deleted, the boundary is
        /// 1,051. If no in-memory report has that RT_DBID, nothing is removed, and an empty table
        /// or a missing ReportContext skips the step.
        /// </summary>
        private void CleanupEntityContext()
        {
            var rt_DBID = GetOldestId();
            if (rt_DBID > 0 && ReportContext != null)
            {
                // check if report with id still exist in reports context
                var jcs = ReportContext.ReportCtx.GetEntities<JobControl>(false);
                var jc = jcs.FirstOrDefault(x => x.RT_DBID == rt_DBID);
                if (jc != null)
                {
                    int iRet = ReportContext.ReportCtx.RemoveRawUpto(jc, x => x.RT_DBID < rt_DBID);
                    Log.DALVIREN.InfoFormat("Cleanup: Removed {2} jobcontrols from context with ID < '{1}'. (RT_DBID={0})", rt_DBID, jc.ID, iRet);
                }
                else
                {
                    Log.DALVIREN.InfoFormat("Cleanup: No jobcontrols found in context with RT_DBID '{0}'.", rt_DBID);
                }
            }
        }

        /// <summary>
        /// Loads the stored details of a report into it. An RT_DBID of 0 means the report was never
        /// stored, so the method returns false without touching the database; a missing row or a
        /// read error also gives false. It runs under _lockThis, so it does not overlap with
        /// writes.
        /// </summary>
        public bool FillEntryDetails(JobControl jc)
        {
            if (0 == jc.RT_DBID)
            {
                return false;
            }

            bool bRet = false;

            lock (_lockThis)
            {
                using (var context = CreateDbContext())
                {
                    if (context != null)
                    {
                        try
                        {
                            var model = context.BaseEntities_JobControlSet.Find(jc.RT_DBID);
                            if (model != null)
                            {
                                JobControlConvert.FillJobControl(model, jc);
                                bRet = true;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.DALVIREN.Error(e, string.Format("Could not read ActionReports from database at RT_DBID {0}.", jc.RT_DBID));
                        }
                    }
                }
            }

            return bRet;
        }

        /// <summary>
        /// Drops the details from the in-memory report through JobControlConvert; the database is
        /// not touched, and the result is always true.
        /// </summary>
        public bool CleanEntryDetails(JobControl jc)
        {
            JobControlConvert.CleanJobControl(jc, false);
            return true;
        }

        /// <summary>
        /// Deletes the row with the given primary key. For an unknown ID, Find returns null and
        /// Remove fails on it; that lands in the catch and returns false.
        /// </summary>
        public bool Remove(long id)
        {
            bool retCode = false;

            using (var context = CreateDbContext())
            {
                if (context != null)
                {
                    try
                    {
                        var model = context.BaseEntities_JobControlSet.Find(id);
                        context.BaseEntities_JobControlSet.Remove(model);
                        retCode = context.SaveChanges() > 0;
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.ErrorFormat(e, "Could not remove ActionReport:{0} from database", id);
                    }
                }
            }

            return retCode;
        }

        public IEnumerable<JobControl> GetEntriesByContextId(long id)
        {
            return null;
        }

        /// <summary>
        /// full selects complete reports; otherwise only header fields are converted.
        /// </summary>
        public IEnumerable<JobControl> GetEntries(CancellationToken cancelToken, bool full = false)
        {
            if (full)
            {
                return GetEntriesComplete(cancelToken);
            }

            return GetEntriesHeader(cancelToken);
        }

        /// <summary>
        /// Reads every row with details, in the order the database returns them. Cancellation
        /// returns the reports read so far, and a read error is logged and also returns the partial
        /// list.
        /// </summary>
        public IEnumerable<JobControl> GetEntriesComplete(CancellationToken cancelToken)
        {
            var ret = new List<JobControl>();

            using (var context = CreateDbContext())
            {
                if (context != null && !cancelToken.IsCancellationRequested)
                {
                    try
                    {
                        var modellist = context.BaseEntities_JobControlSet.Select(d => d);
                        foreach (var model in modellist)
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                return ret;
                            }

                            ret.Add(JobControlConvert.ToJobControl(model, ReportContext.ReportCtx, true));
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.ErrorFormat(e, "Could not read ActionReports from database '{0}'", DbFilePath);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// First stage of loading: reads the newest top rows by Id and gives them in-memory IDs
        /// counting down from the row count, e.g. 1,000 rows and top 50 give IDs 1,000..951. The
        /// list is reversed to ascending order before it is returned, and GetEntriesHeaderAsync
        /// later fills the IDs below the lowest one. Cancellation throws
        /// OperationCanceledException; when the assertion finds more rows than the earlier count,
        /// an empty list is returned.
        /// </summary>
        public async Task<IEnumerable<JobControl>> GetEntriesHeaderTopAsync(CancellationToken cancelToken, int top=50)
        {
            var jobs = new List<JobControl>();
            using (var startC = new RuntimeLogger(Log.DALVIREN, "TopX report database loading", true))
            {
                using (var context = CreateDbContext())
                {
                    if (context == null)
                    {
                        Log.DALVIREN.Warn("Cannot load report database: Can't access database.");
                        return jobs;
                    }

                    cancelToken.ThrowIfCancellationRequested();
                    int total = context.BaseEntities_JobControlSet.Count();
                    // Cannot use this:
                    // System.NotSupportedException: LINQ to Entities does not recognize the method 'System.Data.Entity.DbSet`1[Com.JalreNix.BE.DataMgr.Base.BaseEntities_JobControl] Reverse[BaseEntities_JobControl](System.Data.Entity.DbSet`1[Com.JalreNix.BE.DataMgr.Base.BaseEntities_JobControl])' method, and this method cannot be translated into a store expression.
                    List<BaseEntities_JobControl> modellist = await context.BaseEntities_JobControlSet.OrderByDescending(x => x.Id).Take(top).ToListAsync();
                    if (!Log.DALVIREN.DbgAssertFormat(modellist.Count <= total, "Unexpected top{0} count {1} > total count {2}?!", top, modellist.Count, total))
                    {
                        return jobs;
                    }

                    Log.DALVIREN.InfoFormat("Pre-loading {0} JobControls from DB entries {1}..{2}... ({3})", modellist.Count, (total - modellist.Count), total, startC.Elapsed);

                    int id = total;
                    foreach (var model in modellist)
                    {
                        cancelToken.ThrowIfCancellationRequested();
                        JobControl jobControl = _GrantJobControl(ReportContext.ReportCtx, id, model);
                        jobs.Add(jobControl);
                        id--;
                    }
                }
            }

            // load before deferred loading
            jobs.Reverse();
            return jobs;
        }

        /// <summary>
        /// Second stage: loads the rows older than those from GetEntriesHeaderTopAsync into the
        /// report context. The lowest in-memory ID among jobs sets the limit, e.g. 951 gives upto
        /// 950. Rows are read in Id order and granted IDs 1, 2, … until upto is reached. The IDs
        /// are positions, so they line up with the first stage only if no rows were added or
        /// removed in between. Nothing is returned; the entities live in ReportCtx.
        /// </summary>
        public async Task GetEntriesHeaderAsync(IEnumerable<JobControl> jobs, CancellationToken cancelToken)
        {
            JobControl first = jobs.OrderBy(x => x.ID).FirstOrDefault();
            // No jobs, or a lowest ID of 1, means there is nothing older to load.
            if (first == null || first.ID <= 1)
            {
                Log.DALVIREN.InfoFormat("Report DB too empty for deferred report loading.");
                return;
            }

            long upto = first.ID - 1;

            using (var startC = new RuntimeLogger(Log.DALVIREN, "Deferred report database loading", true))
            {
                using (var context = CreateDbContext())
                {
                    if (context == null)
                    {
                        Log.DALVIREN.WarnFormat("Cannot deferred-load report database 1..{0}: Can't access database.", upto);
                        return;
                    }
                    // Cannot use this:
                    // System.NotSupportedException: LINQ to Entities does not recognize the method 'System.Data.Entity.DbSet`1[Com.JalreNix.BE.DataMgr.Base.BaseEntities_JobControl] Reverse[BaseEntities_JobControl](System.Data.Entity.DbSet`1[Com.JalreNix.BE.DataMgr.Base.BaseEntities_JobControl])' method, and this method cannot be translated into a store expression.
                    List<BaseEntities_JobControl> modellist = await context.BaseEntities_JobControlSet.OrderBy(x => x.Id).ToListAsync();
                    Log.DALVIREN.InfoFormat("Loading {0} JobControls from {1} DB entries... ({2})", upto, modellist.Count, startC.Elapsed);

                    int id = 0;
                    foreach (var model in modellist)
                    {
                        cancelToken.ThrowIfCancellationRequested();
                        // Stops at upto or at the row that the first stage already loaded,
                        // whichever comes first.
                        if (id >= upto || model.Id == first.RT_DBID)
                        {
                            break;
                        }

                        id++;
                        _GrantJobControl(ReportContext.ReportCtx, id, model);

                        if (id % 1000 == 0) Log.DALVIREN.InfoFormat("{0} reports deferred-loaded from Report Database ({1}).", id, startC.Elapsed);
                    }

                    Log.DALVIREN.InfoFormat("Deferred report loading finished at JobControl:{0} (from {1} DB entries).", id, modellist.Count);
                }
            }
        }

        /// <summary>
        /// Gets or creates the report with this ID in the context. The assertion expects that no
        /// report with that ID existed yet; if one did, this is only logged, and the row data
        /// overwrite it.
        /// </summary>
        private static JobControl _GrantJobControl(EntityContext reportCtx, int id, BaseEntities_JobControl jc)
        {
            JobControl ret = reportCtx.__GrantEntity<JobControl>(id, out var changed);
            Log.DALVIREN.DbgAssertFormat(changed, "Unexpected existing {0} while loading from DB? Overwrite with: RT_DBID={1} '{2}'", ret.ToStringD(), jc.Id, jc.DisplayName);
            JobControlConvert.UpdateJobControl(ret, jc, reportCtx);
            return ret;
        }

        /// <summary>
        /// Reads all rows ordered by Id, converting header fields only; cancellation or a read
        /// error returns what was read so far.
        /// </summary>
        public IEnumerable<JobControl> GetEntriesHeader(CancellationToken cancelToken)
        {
            var ret = new List<JobControl>();

            using (var context = CreateDbContext())
            {
                if (context != null && !cancelToken.IsCancellationRequested)
                {
                    try
                    {
                        var modellist = context.BaseEntities_JobControlSet.OrderBy(d => d.Id);
                        foreach (var model in modellist)
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                return ret;
                            }

                            ret.Add(JobControlConvert.ToJobControl(model, ReportContext.ReportCtx, false));
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.ErrorFormat(e, "Could not read ActionReportHeaders from database '{0}'", DbFilePath);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// One write attempt for the reports not yet in addedJobs. addedJobs survives between
        /// attempts, so after a repair the retry counts and writes only the rest: with 5 reports
        /// and 2 already saved, toBeAdded is 3. Saved rows raise the cleanup counter. A null
        /// context throws ArgumentNullException, which the public Add handles like any other write
        /// error.
        /// </summary>
        private bool Add(ActionReportEntities context, IEnumerable<JobControl> jobControls, Dictionary<long, BaseEntities_JobControl> addedJobs)
        {
            if (context == null)
            {
                throw new ArgumentNullException("DBContext missing.");
            }

            int toBeAdded = jobControls.Count() - addedJobs.Count;
            int added = AddToDbContext(context, jobControls, addedJobs);
            _itemsAddedSinceLastCleanup += added;

            bool retCode = (added >= toBeAdded);

            if (!retCode)
            {
                Log.DALVIREN.ErrorFormat("Could not write {0} of {1} ActionReports to database '{2}'.", toBeAdded - added, toBeAdded,
                    DbFilePath);
            }

            return retCode;
        }

        /// <summary>
        /// Saves each report as its own row with its own SaveChanges, so the new Id is known at
        /// once and written back to RT_DBID. If a save throws, the reports saved before it stay
        /// saved and recorded in addedJobs. Reports whose ID is already a key in addedJobs are
        /// skipped, which also skips a second report with the same ID in one batch.
        /// </summary>
        private int AddToDbContext(ActionReportEntities context, IEnumerable<JobControl> jobControls, Dictionary<long, BaseEntities_JobControl> addedJobs)
        {
            int added = 0;

            foreach (var jc in jobControls)
            {
                if (!addedJobs.ContainsKey(jc.ID))
                {
                    BaseEntities_JobControl model = JobControlConvert.ToDbJobControl(jc);

                    model = context.BaseEntities_JobControlSet.Add(model);
                    added += SaveContextChanges(context);
                    jc.RT_DBID = model.Id; // report current DBID to caller
                    PerfMon.SCRDatabase.LocalDbAddSinceRestart.Inc();
                    PerfMon.SCRDatabase.LocalDbCleanupAddedSinceLast.Inc();
                    // Counts the whole table after every single insert, to keep the entries
                    // counter current.
                    PerfMon.SCRDatabase.LocalDbEntries.Set(context.BaseEntities_JobControlSet.Count());
                    Log.DALVIREN.InfoFormat("Add report ID: {0} RT_DBID: {1} ('{2}') to database.", jc.ID, model.Id, model.DisplayName);
                    addedJobs.Add(jc.ID, model);
                }
            }

            return added;
        }

        /// <summary>
        /// Writes reports under _lockThis. On an error, HandleDbCeError may repair the database;
        /// one more attempt then writes the remaining reports and prunes in-memory reports of
        /// deleted rows. If the write is incomplete, _ReportErrors sends unsaved reports to the
        /// dead queue and keeps the saved ones. The kept list, which holds every report after
        /// success, is exported to the SQL client and passed to CleanJobControl. A background
        /// Cleanup starts once enough rows have been saved.
        /// </summary>
        public bool Add(IEnumerable<JobControl> jobControls, ICfgContext configCtx)
        {
            bool retCode = false;
            // Copy of the input; after a failure it is replaced by the reports that were saved.
            List<JobControl> errorJobs = new List<JobControl>(jobControls);
            lock (_lockThis)
            {
                Exception fex = null;
                Dictionary<long, BaseEntities_JobControl> addedJobs = new Dictionary<long, BaseEntities_JobControl>();
                var stopw = new ASRuntime();
                using (var context = CreateDbContext())
                {
                    try
                    {
                        retCode = Add(context, errorJobs, addedJobs);
                    }
                    catch (Exception ex)
                    {
                        // The SqlCeException may sit deep in the inner exceptions; without one, no
                        // repair is tried and ex becomes the reported error.
                        if (HandleDbCeError(context, ex))
                        {
                            try
                            {
                                retCode = Add(context, errorJobs, addedJobs);
                                CleanupEntityContext();
                            }
                            catch (Exception ex2)
                            {
                                fex = ex2;
                            }
                        }
                        else
                        {
                            fex = ex;
                        }
                    }
                }

                int ms = (int)stopw.Elapsed.TotalMilliseconds;
                PerfMon.SCRDatabase.LocalDbWriteTimeAvg.Set(_WriteTimeAvg.AddValue(ms));
                PerfMon.SCRDatabase.LocalDbWriteTime.Set(ms);

                if (!retCode)
                {
                    errorJobs = _ReportErrors(errorJobs, addedJobs, fex);
                }

                if (HasSqlClient() && errorJobs.Count() > 0)
                {
                    _sqlClient.Export(errorJobs);
                }

                if (_itemsAddedSinceLastCleanup >= DbCleanupCycle)
                {
                    // Runs on a thread pool thread and waits for _lockThis, so it starts only
                    // after this call has released the lock.
                    Task.Run(() => Cleanup(configCtx, false));
                }
            }

            // Reports sent to the dead queue are not in this list, so they keep their data.
            foreach (var jobControl in errorJobs)
            {
                // remove control job in any case - outFile is already inherited so no further access is needed.
                JobControlConvert.CleanJobControl(jobControl, true);
            }
            
            return retCode;
        }

        /// <summary>
        /// Logs and reports the failure, then splits the batch. Reports found in addedJobs were
        /// saved and are returned. Every other report gets a new GUID as job ID and the validation
        /// summary in OutMetaReport, and is added to the dead queue. A failure of the dead queue is
        /// logged, and the loop continues.
        /// </summary>
        private List<JobControl> _ReportErrors(IEnumerable<JobControl> jobControls, Dictionary<long, BaseEntities_JobControl> addedJobs, Exception rex)
        {
            var result = new List<JobControl>();
            // Number of reports not saved, e.g. 5 in the batch and 2 saved give 3.
            int toBeAdded = jobControls.Count() - addedJobs.Count;
            string dbg = _GetDBValidationErrors(rex);
            if (rex != null)
            {
                Log.DALVIREN.ErrorFormat(rex, "Could not write {0} ActionReports to database '{1}': {2}", toBeAdded, DbFilePath, dbg);
            }
            else
            {
                Log.DALVIREN.ErrorFormat("Could not write {0} ActionReports to database '{1}': {2}", toBeAdded, DbFilePath, dbg);
            }

            EventLogger?.ELocalDatabaseError(rex, DbFilePath, string.Format("Writing {0} Action reports to database failed: {1}.", toBeAdded, dbg));

            foreach (var jc in jobControls)
            {
                if (addedJobs.ContainsKey(jc.ID))
                {
                    result.Add(jc);
                }
                else // FATAL - DIRECT ERROR LOGGING
                {
                    Log.DALVIREN.DbgAssertFormat(jc.RT_DBID == 0, "Failed to write JobControl to internal DB, but has an unexpected RT_DBID '{0}'?", jc.RT_DBID);
                    string jobId = Guid.NewGuid().ToString();
                    string queueInfo = _DeadQueue != null ? _DeadQueue.RepoSpecificInfo(jobId) : jobId;
                    try
                    {
                        Log.DALVIREN.WarnFormat("Writing failed {0} to DeadQueue: {1}", jc, queueInfo);
                        jc.OutMetaReport = dbg;
                        _DeadQueue?.Add(jc, jobId);
                    }
                    catch (Exception ex)
                    {
                        Log.DALVIREN.ErrorFormat("{0} ({1})",
                            ILog.GetInnerExceptionsString(
                                ex, "FATAL: Failed to write dead JobControl"), queueInfo);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Text for logs and the dead queue: a validation exception becomes 'Property: message'
        /// pairs joined by ';', any other exception becomes its type name, and no exception gives
        /// an empty string.
        /// </summary>
        private string _GetDBValidationErrors(Exception ex)
        {
            var dbException = ex as DbEntityValidationException;
            if (dbException?.EntityValidationErrors == null)
            {
                return ex != null ? ex.GetType().Name : "";
            }

            var errorMessages = new List<string>();
            foreach (var entityValidationErrors in dbException.EntityValidationErrors)
            {
                if (!entityValidationErrors.IsValid)
                {
                    if (entityValidationErrors.ValidationErrors != null)
                        foreach (var validationError in entityValidationErrors.ValidationErrors)
                            errorMessages.Add($"{validationError.PropertyName}: {validationError.ErrorMessage}");
                }
            }

            return string.Join(";", errorMessages);
        }

        /// <summary>
        /// A single report goes through the batch path, with its lock, repair and dead queue
        /// handling.
        /// </summary>
        public bool Add(JobControl jobControl, ICfgContext configCtx)
        {
            JobControl[] jobControls = new JobControl[1];
            jobControls[0] = jobControl;

            return Add(jobControls, configCtx);
        }

        /// <summary>
        /// The current version comes from GetVersion, which gives -1 when the version row cannot be
        /// read; that value is then the starting point of the loop.
        /// </summary>
        public bool UpdateSchema(ICfgContext configCtx, int version, string productName, Version productVersion)
        {
            return _UpdateSchema(configCtx, GetVersion(), version, productName, productVersion);
        }

        /// <summary>
        /// Upgrades the database one version at a time. A copy of the file named after the current
        /// version, e.g. '&lt;ReportDBBase&gt;_007&lt;ext&gt;' for version 7, is made once and kept
        /// if it already exists. In each step the migrator updates to the next version, SetVersion
        /// stores it, and SetUpdateInfo records the step with its status and elapsed time. The loop
        /// stops after the first failed step, whose UpdateInfo row is still written. Any exception
        /// is logged and returns false.
        /// </summary>
        private bool _UpdateSchema(ICfgContext configCtx, int currentVersion, int version, string productName, Version productVersion)
        {
            bool success = true;
            try
            {
                string backupFileName = AppStrings.ReportDBBase + "_" + currentVersion.ToString("D3") + AppStrings.SqlCeDBExt;
                string backupFilePath = Path.Combine(DbFolderPath, backupFileName);
                if (!File.Exists(backupFilePath))
                {
                    Log.DALVIREN.InfoFormat("Write database backup to: {0}", backupFilePath);
                    File.Copy(DbFilePath, backupFilePath);
                }
                
                string peVersion = productVersion == null ? string.Empty : productVersion.ToString(4);

                using (ActionReportEntities context = CreateDbContext())
                {
                    if (context != null)
                    {
                        var migrator = new ActionReportMigrator(context, configCtx, productName, productVersion);
                        while ((currentVersion < version) && success)
                        {
                            var stopw = new ASRuntime();
                            int oldVersion = currentVersion;

                            string note = string.Empty;
                            // Pre-increment: the migrator gets the target version, while
                            // oldVersion keeps the one before it.
                            if (migrator.Update(++currentVersion, out note))
                            {
                                success = SetVersion(context, currentVersion);
                            }
                            else
                            {
                                success = false;
                            }

                            note = string.Format("{0} ({1})", note, stopw.Elapsed);
                            SetUpdateInfo(context, oldVersion, currentVersion, success ? _stateDone : _stateFailed, note, productName, peVersion);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.DALVIREN.Error(e, "Database schema update failed.");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Writes every UpdateInfo row to the log, in the same format SetUpdateInfo uses; errors
        /// are only logged.
        /// </summary>
        public void WriteUpdateLog()
        {
            using (var context = CreateDbContext())
            {
                if (context != null)
                {
                    try
                    {
                        var list = context.BaseEntities_AppConfigSet.Where(c => _updateInfo.Equals(c.CfgType, StringComparison.OrdinalIgnoreCase));
                        foreach (var item in list )
                        {
                            Log.DALVIREN.InfoFormat("{0} Version {5} {1} at {2} - {3} {4}", item.CfgType, item.CfgValue1, item.LastChanged.ToString("yyyy-MM-dd HH:mm:ss"), item.DisplayName, item.Comment, item.CfgValue2);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.DALVIREN.ErrorFormat(e, "Write update log failed");
                    }
                }
            }
        }

        /// <summary>
        /// Disposal only disposes the shared connection, which lowers the LocalDbActive counter
        /// through the Disposed handler; the SQL client is left alone.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _entityConnection?.Dispose();
            }
        }

        /// <summary>
        /// Logs one line per invalid entity with its type and state, then one line per property
        /// error.
        /// </summary>
        private void LogEntityValidationError(DbEntityValidationException ex)
        {
            foreach (var eve in ex.EntityValidationErrors)
            {
                Log.DALVIREN.ErrorFormat("Entity of type \"{0}\" in state \"{1}\" has the following validation errors:", eve.Entry.Entity.GetType().Name, eve.Entry.State);
                foreach (var ve in eve.ValidationErrors)
                {
                    Log.DALVIREN.ErrorFormat(" - Property: \"{0}\", Error: \"{1}\"", ve.PropertyName, ve.ErrorMessage);
                }
            }
        }
    }
}
