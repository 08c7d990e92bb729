/*
 * Writes job control reports to an external SQL Server database through Entity Framework, with an
 * export queue that holds every exported report until it is committed or failed. Init must run
 * first: it completes the connection string, loads earlier queue entries and checks the schema
 * version, and on a match starts draining the queue. Export clones the caller's reports, queues
 * them and writes them on a background task. Each write commits its successes and fails the rest
 * in the queue, and a write with no failures pulls the next queued report. When a Windows account
 * is given with integrated security, each database access runs impersonated as that account.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.BE.DataMgr.Base;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using Microsoft.Win32.SafeHandles;
using ModelData = Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.BE.DataMgr.SqlClient
{
    /// <summary>
    /// State is shared between the caller's thread and the background write tasks: IsInitialized
    /// gates new writes and retries, and the export queue tracks each exported report.
    /// </summary>
    public class SqlClientActionReportMgr
    {
        /// <summary>
        /// Schema version this code expects; Init compares it with the SchemaVersion row in the
        /// database.
        /// </summary>
        private int _dbVersion;
        /// <summary>
        /// Optional account: with SQL authentication its name and password go into the connection
        /// string, and with integrated security it is impersonated.
        /// </summary>
        private CItem _dbAccount;
        private bool _dbIntegrated;
        /// <summary>
        /// Static, so the average write time is shared by all manager instances; each Add feeds it
        /// the elapsed milliseconds.
        /// </summary>
        private static AverageEMA _WriteTimeAvg = new AverageEMA(0.3);
        private ExportQueue<ModelData.JobControl> _myExportQueue = null;
        /// <summary>
        /// Entity Framework metadata naming the conceptual, SQL Server storage and mapping model
        /// resources; Init puts it into the entity connection string.
        /// </summary>
        private static readonly string _dBMeta = @"res://*/ActionReportModel.csdl|res://*/Com.JalreNix.BE.DataMgr.Base.ActionReportModel.SqlClient.ssdl|res://*/ActionReportModel.msl";
        /// <summary>
        /// Full entity connection string, including credentials; only Init sets it, and
        /// OpenConnection uses it.
        /// </summary>
        private string ConnectionString { get; set; }
        /// <summary>
        /// Provider connection string as passed in, before Init adds the account's credentials.
        /// </summary>
        private string ProviderConnectionString { get; set; }
        private ServiceEventLogger EventLogger { get; set; }
        private bool IsInitialized { get; set; }
        private int ItemCount { get; set; }
        /// <summary>
        /// Provider connection string with any password replaced by asterisks, used in logs and
        /// event log entries.
        /// </summary>
        public string ConnectionInfo { get; private set; }

        public SqlClientActionReportMgr(ServiceEventLogger eventlogger, string connectionString, CItem item, int dbVersion, ExportQueue<ModelData.JobControl> queue)
        {
            _dbVersion = dbVersion;
            _dbAccount = item;
            _myExportQueue = queue;
            EventLogger = eventlogger;
            ProviderConnectionString = connectionString;
            // isInitial suppresses the missing-password warning because Init may still add the
            // account's credentials; ConnectionInfo is set here so errors raised during Init can
            // name the database.
            SetConnectionInfo(ProviderConnectionString, true);
            IsInitialized = false;
        }

        public bool Init()
        {
            try
            {
                Log.DALVIREN.Info("Init external database connection...");
                // Marked closed until the schema version check passes.
                PerfMon.SCRDatabase.ExternalDbIsOpened.Reset();
                var pcsb = new SqlConnectionStringBuilder(ProviderConnectionString);

                // 1. Build connection info for external database
                _dbIntegrated = pcsb.IntegratedSecurity;
                // With integrated security the account is not written into the string; GetVersion
                // and Add impersonate it instead.
                if (_dbIntegrated)
                {
                    if (_dbAccount != null)
                    {
                        Log.DALVIREN.InfoFormat("Using Windows Integrated user '{0}' for external database connection.", _dbAccount.UserName);
                    }
                    else
                    {
                        Log.DALVIREN.Info("Using Windows Integrated for external database connection.");
                    }

                }
                else if (_dbAccount != null)
                {
                    // SQL authentication: the account's credentials override any in the given
                    // string, and the password is turned into plain text only inside the builder.
                    pcsb.UserID = _dbAccount.UserName;
                    pcsb.Password = DPUtils.SecureStringToString(_dbAccount.Password);
                    Log.DALVIREN.InfoFormat("Using SQL credential 'User ID={0}' for external database connection.", pcsb.UserID);
                }

                var entityString = new EntityConnectionStringBuilder();
                entityString.ProviderConnectionString = pcsb.ConnectionString;
                // Yields the provider invariant name System.Data.SqlClient.
                entityString.Provider = typeof(SqlClientFactory).Namespace;
                entityString.Metadata = _dBMeta;
                ConnectionString = entityString.ConnectionString;
                // Masks the completed string again, now warning if it still holds no password.
                SetConnectionInfo(pcsb.ConnectionString);

                // 2. Load previous failed entries
                int version;
                ASRuntime rt = new ASRuntime();
                // Loads entries left in the queue before the database is checked, so they can be
                // retried once the version matches.
                var queueCount = _myExportQueue.Init();
                Log.DALVIREN.InfoFormat("ExportQueue: {0} initial elements read from queue ({1}).", queueCount, rt.Elapsed);

                // 3. Init external database
                version = GetVersion();
                // An unreadable version still leaves the manager operational, so Export keeps
                // writing, but no retry is started here and the opened counter stays reset.
                if (version < 0)
                {
                    IsInitialized = true;
                    Log.DALVIREN.ErrorFormat("Init external database connection failed - could not read database schema version. The database may not be operational!");
                }
                else if (_dbVersion != version)
                {
                    // A mismatch, for example database 11 against expected 12, disables writing;
                    // Export then fails each report into the queue.
                    IsInitialized = false;
                    EventLogger.EExternalDatabaseError(ConnectionInfo, string.Format("Init external database connection failed. SchemaVersion {0} expected {1}. The database will NOT be operational!", version, _dbVersion));
                }
                else
                {
                    IsInitialized = true;
                    Log.DALVIREN.InfoFormat("External database connection initialized successfully. DbSchemaVersion: {0}.", version);
                    PerfMon.SCRDatabase.ExternalDbIsOpened.Set();
                    PerfMon.SCRDatabase.ExternalDbErrors.Reset();
                    EventLogger.IDatabaseInitialized(ConnectionInfo);
                    // Starts draining the queue loaded above, one report per successful write.
                    StartRetry();
                }
            }
            catch (Exception ex)
            {
                // Reached by, for example, an invalid connection string or a failing queue Init;
                // GetVersion handles its own exceptions.
                IsInitialized = false;
                Log.DALVIREN.Error(ex, "Could not build connection string for external database. ");
                EventLogger.EExternalDatabaseError(ex, ConnectionInfo, "Could not build connection string for external database. The database will NOT be operational!");
            }

            return IsInitialized;
        }

        private int GetVersion()
        {
            BaseEntities_AppConfig dbConfig;
            int version = -1;
            try
            {
                dbConfig = null;
                // Integrated security with an account: the connection is opened under that Windows
                // identity, because integrated security authenticates as the current thread's
                // identity.
                if (_dbIntegrated && (_dbAccount != null))
                {
                    // run as user
                    string username = _dbAccount.UserName.GetWinUsername();
                    string domain = _dbAccount.UserName.GetWinDomain();
                    using (new RuntimeLogger(Log.DALVIREN, "Impersonating ExtDB access as '{0}' in '{1}'", username, domain))
                    {

                        // The token handle is disposed after the impersonated call returns.
                        using (SafeAccessTokenHandle safeAccessTokenHandle = Impersonator.GetAccessHandle(username, domain, _dbAccount.Password))
                        {
                            Impersonator.Impersonate(safeAccessTokenHandle, () =>
                            {
                                dbConfig = _ExecuteGetVersion();
                            });

                        }
                    }
                }
                else
                {

                    dbConfig = _ExecuteGetVersion();
                }

                if (dbConfig != null)
                {
                    // Example: CfgValue1 "12" gives 12, while "abc" or null gives -1.
                    if (!int.TryParse(dbConfig.CfgValue1, out version))
                    {
                        version = -1;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed connection also marks the database as not open and counts one error.
                Log.DALVIREN.Error(ex, "Failed to read external database version");
                PerfMon.SCRDatabase.ExternalDbErrors.Inc();
                PerfMon.SCRDatabase.ExternalDbIsOpened.Reset();
                EventLogger.EExternalDatabaseError(ex, ConnectionInfo, "Failed to connect to the external database! Unable to read schema version");
            }

            return version;
        }

        private BaseEntities_AppConfig _ExecuteGetVersion()
        {
            BaseEntities_AppConfig dbConfig = null;
            using (EntityConnection entity = OpenConnection())
            {
                using (ActionReportSqlClientEntities dbCtx = new ActionReportSqlClientEntities(entity))
                {
                    // First throws when there is no SchemaVersion row; GetVersion catches that and
                    // returns -1.
                    dbConfig = dbCtx.BaseEntities_AppConfigSet.First(d => d.CfgType == "SchemaVersion");
                }
            }

            return dbConfig;
        }
        /// <summary>
        /// Sets ConnectionInfo to a loggable copy of the string and does not throw; on a parse
        /// error ConnectionInfo becomes empty.
        /// </summary>
        private void SetConnectionInfo(string connectionString, bool isInitial = false)
        {
            try
            {
                var pcsb = new SqlConnectionStringBuilder(connectionString);
                // On the first call a missing password is expected, since Init may add it later.
                if (string.IsNullOrEmpty(pcsb.Password))
                {
                    if (!isInitial)
                    {
                        Log.DALVIREN.Warn("No password defined in connection string.");
                    }
                }
                else
                {
                    pcsb.Password = "*****";
                }

                ConnectionInfo = pcsb.ConnectionString;
                Log.DALVIREN.InfoFormat("Init external database ConnectionString: {0}", ConnectionInfo);
            }
            catch (Exception ex)
            {
                Log.DALVIREN.Error(ex, "Could not build connectionstring for external database.");
                ConnectionInfo = string.Empty;
            }
        }

        #region Export
        private string _connectionString = string.Empty;

        /// <summary>
        /// Afterwards Export fails each report into the queue and StartRetry stops chaining; a
        /// write already running still finishes and reports its results.
        /// </summary>
        public void Close()
        {
            IsInitialized = false;
            PerfMon.SCRDatabase.ExternalDbIsOpened.Reset();
            _myExportQueue.Close();
        }

        /// <summary>
        /// Copies reports so the background write works on its own objects; the clone's ID is set
        /// from the source after CopyData.
        /// </summary>
        private IEnumerable<ModelData.JobControl> _MakePrivateClones(IEnumerable<ModelData.JobControl> jobControls)
        {
            List<ModelData.JobControl> privateClones = new List<ModelData.JobControl>();
            foreach (var jobControl in jobControls)
            {
                var privateClone = new ModelData.JobControl();
                ModelData.JobControl.CopyData(privateClone, jobControl);
                privateClone.ID = jobControl.ID;
                privateClones.Add(privateClone);
            }

            return privateClones;
        }

        /// <summary>
        /// Returns true when the write was handed to a background task, not when it has finished;
        /// results arrive through the queue's Commit or Fail.
        /// </summary>
        public bool Export(IEnumerable<ModelData.JobControl> jobControls)
        {
            // The clones form a fixed list, so the queue and the background task see the same
            // instances and the same count.
            jobControls = _MakePrivateClones(jobControls);
            // Queued before the write starts, so each report is in the queue before its Commit or
            // Fail.
            _myExportQueue.AddElements(jobControls);

            if (IsInitialized)
            {
                Task.Run(() => Add(jobControls));
            }
            else
            {
                Log.DALVIREN.ErrorFormat("External database not operational - {0} reports failing.", jobControls.Count());
                _myExportQueue.Fail(jobControls);
            }

            return IsInitialized;
        }

        /// <summary>
        /// Retries one queued report; its Add calls StartRetry again on full success, so the queue
        /// drains one report at a time until a write fails or GetNext returns null.
        /// </summary>
        void StartRetry()
        {
            if (!IsInitialized)
            {
                Log.DALVIREN.Warn("Skipping next retry: database not operational!");
                return;
            }

            var job = _myExportQueue.GetNext();
            if (job != null)
            {
                Log.DALVIREN.InfoFormat("ExportQueue: Retrying {0}, RT_DBID={1}...", job, job.RT_DBID);
                Task.Run(() => Add(job));
            }
        }



        /// <summary>
        /// Wraps a single retried report so it goes through the same write path.
        /// </summary>
        void Add(ModelData.JobControl jobControl)
        {
            ModelData.JobControl[] arr = { jobControl };
            Add(arr.AsEnumerable());
        }

        /// <summary>
        /// Runs on a background task: writes the reports, records timing counters, commits
        /// successes and fails the rest in the queue.
        /// </summary>
        void Add(IEnumerable<ModelData.JobControl> jobControls)
        {
            ASRuntime rt = new ASRuntime();
            string error = "";
            List<ModelData.JobControl> jobSucc = new List<ModelData.JobControl>();
            try
            {
                // Same impersonation rule as GetVersion.
                if (_dbIntegrated && (_dbAccount != null))
                {
                    // run as user
                    string username = _dbAccount.UserName.GetWinUsername();
                    string domain = _dbAccount.UserName.GetWinDomain();
                    using (new RuntimeLogger(Log.DALVIREN, string.Format("Impersonated ExtDB access as '{0}' in domain '{1}'", username, domain)))
                    {

                        using (SafeAccessTokenHandle safeAccessTokenHandle = Impersonator.GetAccessHandle(username, domain, _dbAccount.Password))
                        {
                            Impersonator.Impersonate(safeAccessTokenHandle, () =>
                            {
                                _ExportEntries(jobControls, rt, jobSucc);
                            });
                        }
                    }
                }
                else
                {

                    _ExportEntries(jobControls, rt, jobSucc);
                }

                // Timing counters are set only when no exception escapes the write.
                var rtMs = (int)rt.Elapsed.TotalMilliseconds;
                PerfMon.SCRDatabase.ExternalDbWriteTime.Set(rtMs);
                PerfMon.SCRDatabase.ExternalDbWriteTimeAvg.Set(_WriteTimeAvg.AddValue(rtMs));
            }
            catch (Exception ex)
            {
                PerfMon.SCRDatabase.ExternalDbIsOpened.Reset();
                // The exception is not rethrown; its text is carried into the failure report.
                error = ILog.GetInnerExceptionsString(ex);
            }

            // Reports saved before an exception are still committed, because _ExportEntries adds
            // to jobSucc as each save succeeds.
            _ReportSuccs(rt, jobSucc);
            // Failures are the reports not in jobSucc, or all of them when none succeeded; for
            // example, 3 reports with 2 saved leave 1 failure.
            var jobFails = jobSucc.Count > 0 ? jobControls.Where(j => !jobSucc.Contains(j)).ToList() : jobControls;
            if (jobFails.Count() > 0)
            {
                _ReportFails(rt, jobFails, error);
            }
            else
            {
                // Only a write with no failures chains the next retry.
                StartRetry();
            }
        }

        private void _ExportEntries(IEnumerable<ModelData.JobControl> jobControls, ASRuntime rt, List<ModelData.JobControl> jobSucc)
        {
            using (EntityConnection entity = OpenConnection())
            {
                PerfMon.SCRDatabase.ExternalDbIsOpened.Set();
                using (ActionReportSqlClientEntities dbCtx = new ActionReportSqlClientEntities(entity))
                {
                    // Each report gets its own SaveChanges, so an exception part way leaves
                    // earlier reports saved and listed in jobSucc.
                    foreach (var jobControl in jobControls)
                    {
                        var dbJobControl = ConvertToExtDb(jobControl);
                        dbJobControl = dbCtx.BaseEntities_JobControlSet.Add(dbJobControl);
                        if (dbCtx.SaveChanges() > 0)
                        {
                            jobSucc.Add(jobControl);
                        }
                    }

                    // The table is counted only after at least one save, to update the total
                    // counter.
                    if (jobSucc.Count > 0)
                    {
                        ItemCount = dbCtx.BaseEntities_JobControlSet.Count();
                        PerfMon.SCRDatabase.ExternalDbTotal.Set(ItemCount);
                    }
                }
            }

            // Skipped when an exception escapes; Add's catch resets the counter instead.
            PerfMon.SCRDatabase.ExternalDbIsOpened.Reset();
        }

        /// <summary>
        /// Counts each failed report as an error, logs them with their RT_DBID values and hands
        /// them back to the queue as failed.
        /// </summary>
        private void _ReportFails(ASRuntime rt, IEnumerable<ModelData.JobControl> jobFails, string error)
        {
            var failed = _GetAddFailedRefs(jobFails);
            PerfMon.SCRDatabase.ExternalDbErrors.Inc(jobFails.Count());
            if (!string.IsNullOrEmpty(error))
            {
                // With an error the message reads like "Failed to write 2 reports - error text:
                // 17,42"; without one the separator is left out.
                error = " - " + error;
            }

            Log.DALVIREN.ErrorFormat("Failed to write {0} reports{1}: {2} ({3})", jobFails.Count(), error, failed, rt.Elapsed);
            EventLogger.EExternalDatabaseError(ConnectionInfo, string.Format("Failed to write {0} reports to the external database{1} ({2})", jobFails.Count(), error, failed));
            _myExportQueue.Fail(jobFails);
        }

        /// <summary>
        /// Logs, counts and commits each saved report in the queue, in save order.
        /// </summary>
        private void _ReportSuccs(ASRuntime rt, IEnumerable<ModelData.JobControl> jobSuccs)
        {
            foreach (var job in jobSuccs)
            {
                Log.DALVIREN.InfoFormat("Report written to external database: {0}, {1}, '{2}', {3} ({4}). {5}", job, job.RT_DBID, job.DisplayName, job.StartUTC, rt.Elapsed, ConnectionInfo);
                PerfMon.SCRDatabase.ExternalDbAdded.Inc();
                _myExportQueue.Commit(job);
            }
        }

        /// <summary>
        /// Converts each report in turn with the single-report overload.
        /// </summary>
        private IEnumerable<BaseEntities_JobControl> ConvertToExtDb(IEnumerable<ModelData.JobControl> jobControls)
        {
            List<BaseEntities_JobControl> jobList = new List<BaseEntities_JobControl>();
            foreach (var jobControl in jobControls)
            {
                var jc = ConvertToExtDb(jobControl);
                jobList.Add(jc);
            }

            return jobList;
        }

        private BaseEntities_JobControl ConvertToExtDb(ModelData.JobControl jobControl)
        {
            var ret = JobControlConvert.ToDbJobControl(jobControl);
            // The report's RT_DBID is kept in the database row's Comment column.
            ret.Comment = jobControl.RT_DBID.ToString();
            return ret;
        }

        private string _GetAddFailedRefs(IEnumerable<ModelData.JobControl> jobControls)
        {
            // Example: reports with RT_DBID 17 and 42 give "17,42".
            var addFail = jobControls.Select(jc => jc.RT_DBID.ToString());
            return String.Join(",", addFail);
        }

        /// <summary>
        /// Returns an open connection that the caller must dispose, since the context built on it
        /// does not own it; errors are logged with the masked string and rethrown.
        /// </summary>
        private EntityConnection OpenConnection()
        {
            try
            {
                EntityConnection entityConn = new EntityConnection(this.ConnectionString);
                entityConn.Open();
                return entityConn;
            }
            catch (Exception ex)
            {
                Log.DALVIREN.ErrorFormat(ex, "Exception opening external database ({0})", ConnectionInfo);
                throw;
            }
        }
        #endregion
    }
}
