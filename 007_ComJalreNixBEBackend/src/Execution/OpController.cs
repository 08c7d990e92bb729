/*
 * Accepts script-run requests, turns them into queued script jobs and drives those jobs through a
 * pool of script engines until their results are stored. RunJob checks the license and shutdown
 * state and builds one job per target for PowerShell, or a single job for other script types, then
 * appends them to a pending queue. A periodic handler, scheduled by Start, moves queued jobs into
 * free engines while respecting per-action or per-script concurrency rules. On the same pass it
 * collects canceled or exited jobs, writes their HTML result files, sends e-mail notifications and
 * hands all results, plus any finished bulk overviews, to the report manager. The pending queue
 * and the running list are shared between callers and the handler under two separate locks.
 * StartStopping, Stop and Dispose set a shutdown flag that blocks new requests and job starts,
 * then cancel running and pending work.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.PowerShell;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.JalreNix.BE.Backend.Execution
{
    /// <summary>
    /// Serves as the runner status source for the service. It must be constructed and then started
    /// with a worker factory before queued jobs execute.
    /// </summary>
    public sealed class OpController : IRunnerStatus, IDisposable
    {
        #region Member

        // Services
        private IActionReportMgr _ReportMgr;
        /// <summary>
        /// Optional sender of result and admin e-mails; when null, _SendNotifications returns
        /// without sending anything.
        /// </summary>
        private IMessageNotifier _EmailNotifier;
        private ITokenMgr _TokenMgr;
        private IStagingMgr _StageMgr;
        /// <summary>
        /// Stores the HTML result files that _GenerateHtmlResultFile produces for finished jobs.
        /// </summary>
        private IBulkMgr _ResultMgr;

        // init data
        private ParamChoices _pChoices;
        /// <summary>
        /// Set only at the end of the constructor and cleared by Dispose. While false, Start
        /// refuses to schedule the handler and CanEnqueueJob reports 200.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Percentage of busy engines up to which IsEngineGreen still reports true. It is read from
        /// the INI file in the constructor.
        /// </summary>
        private int _psenginesgreenlimit;
        /// <summary>
        /// Set by StartStopping, Stop and Dispose and never cleared. Once true, new requests are
        /// rejected, no queued job is started and CancelJob returns true without acting.
        /// </summary>
        private bool _isShuttingDown;

        /// <summary>
        /// Engine pool that runs the jobs. It can grow in _ScriptJobHandler but is never shrunk
        /// here.
        /// </summary>
        private ScriptEngine _PSEngine;
        /// <summary>
        /// Tracks the overview JobControl of multi-target requests so it can be reported once all
        /// of its jobs are done.
        /// </summary>
        private BulkReporter _bulkReporter;

        //members
        private ILocalConfig _LocalCfg;
        /// <summary>
        /// Optional Windows event log sink; every use is null-checked.
        /// </summary>
        private ServiceEventLogger _Eventlog;

        /// <summary>
        /// Jobs waiting for an engine, in arrival order. They are added, copied and removed under
        /// _reqlock.
        /// </summary>
        private List<ScriptJob> _requestQueue;
        private readonly object _reqlock = new object();

        /// <summary>
        /// Jobs handed to an engine, plus canceled jobs moved out of the queue, until
        /// _GetFinishedJobs collects them. The list is guarded by _lock.
        /// </summary>
        private List<ScriptJob> _runningJobs;
        private readonly object _lock = new object();

        #endregion Member

        #region public - manage
        /// <summary>
        /// Stores the services, makes sure the engines folder exists and sizes the engine pool from
        /// the local configuration. The handler is not scheduled until Start is called.
        /// </summary>
        public OpController(ILocalConfig localCfg,
                            IActionReportMgr rep,
                            IBulkMgr resultfiles,
                            IMessageNotifier emailNotifier,
                            ITokenMgr tokmgr,
                            IStagingMgr stamgr,
                            ParamChoices pChoices,
                            ServiceEventLogger eventlog)
        {
            _LocalCfg = localCfg;
            _ReportMgr = rep;
            _TokenMgr = tokmgr;
            _StageMgr = stamgr;
            _ResultMgr = resultfiles;
            _pChoices = pChoices;
            _EmailNotifier = emailNotifier;
            _Eventlog = eventlog;
            string engineIncludeFolder = localCfg.LocalAppEnv.GetEnginesFolder();

            // A missing engines folder is created rather than treated as fatal, so a partial
            // installation still starts.
            if (!System.IO.Directory.Exists(engineIncludeFolder))
            {
                Log.DALVIREN.WarnFormat("{0} not properly installed - Creating Engines folder: {1}", AppStrings.Variant.ServiceName, engineIncludeFolder);
                System.IO.Directory.CreateDirectory(engineIncludeFolder);
            }
            // detemine the number of the powershell engines
            _PSEngine = new ScriptEngine(engineIncludeFolder, _LocalCfg.LocalAppEnv.GetPSEngines());
            // read how many free engines are still green
            _psenginesgreenlimit = (int)_LocalCfg.LocalINI.GetLong(
                    AppStrings.INI.General.Section,
                    AppStrings.INI.General.PSEnginesGreen,
                    AppStrings.PSEnginesGreenDefault);

            _requestQueue = new List<ScriptJob>();
            _runningJobs = new List<ScriptJob>();
            _bulkReporter = new BulkReporter();

            // Marked last, so the object counts as initialized only after all fields above are
            // assigned.
            _initialized = true;
        }

        /// <summary>
        /// First stage of shutdown: it asks running jobs to cancel asynchronously and cancels
        /// pending ones, without waiting or collecting results.
        /// </summary>
        public void StartStopping()
        {
            Log.DALVIREN.Warn("Execution engines preparing for shutdown...");
            _isShuttingDown = true;
            _PSEngine.StartShutdown();
            _CancelRunningJobs(true);
            _ShutdownPendingQueue();
        }

        /// <summary>
        /// Final stage of shutdown: it cancels running jobs synchronously and then runs the handler
        /// directly.
        /// </summary>
        public void Stop()
        {
            _isShuttingDown = true;
            _PSEngine.StartShutdown();
            _CancelRunningJobs(false);
            _ShutdownPendingQueue();
            // With _isShuttingDown set, the handler starts nothing. Each pass only collects,
            // reports and releases jobs that are canceled or have exited.
            _ScriptJobHandler();    // handle the shutdown of the running jobs
            _ScriptJobHandler();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed teardown runs only once, because _initialized is cleared after the engines are
        /// closed. The service references are nulled on every disposing call.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_initialized)
                {
                    _isShuttingDown = true;
                    _PSEngine.StartShutdown();
                    // Uses the synchronous cancel path, and the single handler pass collects and
                    // reports those jobs before the engine pool is closed.
                    _CancelRunningJobs();
                    _ShutdownPendingQueue();
                    _ScriptJobHandler();    // handle the shutdown of the running jobs
                    _PSEngine.Close();
                    _initialized = false;
                }

                // clear references
                _ResultMgr = null;
                _EmailNotifier = null;
                _TokenMgr = null;
            }
        }

        /// <summary>
        /// Initialize and start the engine.
        /// </summary>
        public OpController Start(PMWorkerFactory workerFactory, int msInterval)
        {
            // Refuses to schedule after shutdown has begun or after Dispose. It returns this in
            // every case so the call can be chained after the constructor.
            if (_initialized && !_isShuttingDown)
            {
                // The handler runs every msInterval milliseconds on a worker thread, concurrently
                // with RunJob and CancelJob callers.
                workerFactory.StartNewPeriodic(_ScriptJobHandler,
                                        "ScriptJobHandler",
                                        msInterval);
            }
            else
            {
                Log.DALVIREN.Warn("Unable to start - not initialized or shutting down.");
            }

            return this;
        }

        #endregion public - manage

        #region IOpController implements

        /// <summary>
        /// Call main.
        /// </summary>
        /// <param name="request">job control structures</param>
        /// <param name="requestContext">context of the request</param>
        /// <param name="runParams">request parameters</param>
        /// <param name="access">windows credentials</param>
        /// <param name="token">authentification tocken passed to run scripts</param>
        /// <returns>list of server responses</returns>
        public IEnumerable<JobControl> RunJob(ref JobControl request,      // input/output parameter (extended in Launch)
                                                RequestInfo requestContext,
                                                RunParams runParams,
                                                CItem access = null,
                                                CItem token = null)
        {
            // Requires a LicInfo license that is neither a development-time license nor expired;
            // any other license object, or none, rejects the request.
            if (!((_LocalCfg.License is LicInfo lic)
                    && (lic.LicenseType != LicenseTypes.eDevTime)
                    && (!lic.Expired)))
            {
                // On every rejection the method returns null and marks the request as an error, so
                // callers must check for null or for request.IsError.
                return _ReturnError(request, AppStrings.NotLicensed);
            }

            var action = runParams.ActionDummy; // unified action without target
            if (action is null)
            {
                Log.DALVIREN.DbgAssertFormat("Invalid request: no proper actions");
                return _ReturnError(request, "Invalid request");
            }

            // Checked after the license and action tests, so during shutdown an unlicensed request
            // still reports the license error first.
            if (_isShuttingDown)
            {
                Log.DALVIREN.WarnFormat("Invalid request: shutting down");
                return _ReturnError(request, "Service is shutting down, try again later");
            }

            // Fill request reason to save time in jobs
            _CreateReasonString(action, request, requestContext);

            // Fill job list 
            var jobs = new List<ScriptJob>();
            // Set only when a PowerShell request produces more than one job. It then becomes an
            // extra JobControl that summarizes the whole bulk.
            JobControl bulkOverview = null;

            try
            {
                // if the script is specified we MUST use it, else we can create a query/target test job here
                var script = action.GetZombieScript(requestContext.JobContext.MyJobCtx);
                // A missing script falls back to PowerShell, so the PowerShell job factory is used
                // for the target test.
                ScriptType? type = script?.Type;
                // if no script is specified we do a target test
                if (script is null) // must not happen anymore!
                {
                    Log.DALVIREN.WarnFormat("[{0}] No script given - executing Target Test.", action.ToStringD());
                    type = ScriptType.PowerShell;
                }

                // type is never null here: it either comes from the script or was forced to
                // PowerShell above.
                switch (type.Value)
                {
                    // PowerShell, we can handle multiple targets here!
                    // Because here we just create the jobs, the engine will execute it!
                    case ScriptType.PowerShell:
                        {
                            var PSjobs = ScriptJobPS.CreateJobs(_LocalCfg,
                                requestContext,
                                access,
                                token,
                                _StageMgr,
                                _pChoices,
                                request,
                                runParams);

                            jobs.AddRange(PSjobs);

                            // job distribution: we add another JobOverview at the end for the bulk execution
                            if (PSjobs.Count > 1)
                            {
                                // The overview is a copy of the request, so it is separate from
                                // the JobControl objects of the individual jobs.
                                bulkOverview = ScriptJob.CopyJobControl(request);
                                _bulkReporter.AddBulkJob(
                                    bulkOverview,
                                    runParams,
                                    PSjobs.Select(job => job._Job));
                            }

                            break;
                        }

                    // VB Script, we accept only one target    
                    case ScriptType.VBScript:
                        {
                            // _GetSingleTarget throws on zero or several targets. The catch below
                            // turns that into an error result for the request.
                            jobs.Add(new ScriptJobVB(_LocalCfg,
                                requestContext,
                                access,
                                token,
                                _StageMgr,
                                request,
                                runParams,
                                _GetSingleTarget(runParams)));
                            break;
                        }

                    // should not happen
                    case ScriptType.Undefined:
                    // Undefined and any unknown script type share this branch; the job is created
                    // without credentials or a token.
                    default:
                        jobs.Add(new ScriptJobUnknown(_LocalCfg,
                            requestContext,
                            null,
                            null,
                            _StageMgr,
                            request,
                            runParams,
                            _GetSingleTarget(runParams)));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised while creating jobs, including the target checks, reject only
                // this request. The message includes the inner exceptions.
                string errormsg = ILog.GetInnerExceptionsString(ex, "Invalid request");

                Log.DALVIREN.WarnFormat("Can't start action '{0}': {1}", action.DisplayName, errormsg);
                return _ReturnError(request, errormsg);
            }

            // For example, a PowerShell request whose target list resolves to no jobs ends here
            // instead of reaching the queue.
            if (jobs.Count == 0)
            {
                const string jobMissingError = "Nothing to execute (no target?).";

                Log.DALVIREN.WarnFormat("Can't start action '{0}': {1}",
                                    action.DisplayName,
                                    jobMissingError);
                return _ReturnError(request, jobMissingError);
            }

            int jobCount = jobs.Count;

            // counter handling
            PerfMon.SCRScripting.ExecutionTotal.Inc(jobCount);
            if (RunFlagsHelper.isScheduled(runParams.RunFlags))
            {
                PerfMon.SCRScripting.ExecutionScheduled.Inc(jobCount);
            }
            else if (RunFlagsHelper.isNonInteractive(runParams.RunFlags))
            {
                PerfMon.SCRScripting.ExecutionREST.Inc(jobCount);
            }
            else
            {
                PerfMon.SCRScripting.ExecutionInteractive.Inc(jobCount);
                PerfMon.SCRScripting.ExecutionDelegatedPerc.Inc(jobCount,
                    RunFlagsHelper.isDelegated(runParams.RunFlags));
                if (RunFlagsHelper.isStageMode(runParams.RunFlags))
                {
                    PerfMon.SCRScripting.ExecutionStaged.Inc(jobCount);
                }
            }

            // logging
            Log.DALVIREN.DebugFormat("New job actions: '{0}'[{1}]...", jobs.First().DisplayName, jobCount);

            // add to queue, the jobs are started by _ScriptJobHandler()
            _EnqueueJobRequests(jobs);

            var result = jobs.Select(job => job._Job).ToList();
            // The caller's request variable is replaced by the overview, so through the ref
            // parameter it follows the whole bulk. The overview is also appended last to the
            // returned list.
            if (bulkOverview is object)
            {
                request = bulkOverview;
                result.Add(bulkOverview);
            }

            return result;
        }

        /// <summary>
        /// Builds the reason from the trigger name, then the connection, then the account names.
        /// For example, with a connection "C" and no roles the reason reads trigger + " 'C'". The
        /// returned value is ignored by RunJob; only the stored request.Reason is used.
        /// </summary>
        private string _CreateReasonString(ActionContext action, JobControl request, RequestInfo requestContext)
        {
            string trigger = RunSource.ExecutionSourceName(requestContext.Source);
            string callInfo = requestContext.Roles is null ? "" : " by '" + requestContext.Roles?.AccountNames + "'"; // name of a user or RCP
            string connInfo = requestContext.Conn is null ? "" : " '" + requestContext.Conn.DisplayName + "'"; // name of a connection (SYS or user)

            request.Reason = trigger + connInfo + callInfo;
            return request.Reason;
        }

        /// <summary>
        /// Helper: Builds response structure.
        /// </summary>
        private static IEnumerable<JobControl> _ReturnError(JobControl request, string error = null)
        {
            // An empty message keeps whatever error text the request already had. The error count
            // and flag are still set.
            if (!string.IsNullOrEmpty(error))
            {
                request.OutErrorString = error;
            }

            // The error count is set to 1, not incremented, so repeated rejections still report
            // one error.
            request.OutNumErrors = 1;
            request.IsError = true;
            return null;
        }

        /// <summary>
        /// Some operations have a probability that they need dlls and other shared components equal targets need.
        /// This might lead into inconsistent DLL issues. The solution is that equal targets should not run simultanously, expect on specfic cases.
        /// In the future the action should hold a state: run parallel whenever the script detects sequential calls.
        /// </summary>
        public Target _GetSingleTarget(RunParams runParams)
        {
            // for all unknown scripts and scripts that don't allow bulk processing
            var first = runParams.Targets.FirstOrDefault();
            // The first target must be a Target instance. Any other element type, or an empty
            // list, leads to the "Target setting missing" exception below.
            var target = (first as Target);

            // check unexpected cases
            var targetsCount = runParams.Targets.Count();
            Log.DALVIREN.DbgAssertFormat((first is null) || (target is object), "Invalid target type: {0}", first?.GetType().FullName);
            // The missing-target check comes before the count check. With two targets whose first
            // element is not a Target, the message is therefore "Target setting missing".
            if (target is null)
            {
                throw new Exception("Target setting missing");
            }

            if (targetsCount > 1)
            {
                throw new Exception("Can't run on multiple targets");
            }

            return target;
        }

        #endregion

        #region ICanStartOperation

        /// <summary>
        /// Returns true when the job was found and told to cancel. During shutdown it returns true
        /// without looking, because shutdown already cancels all pending and running jobs.
        /// </summary>
        public bool CancelJob(long jobID, string reason)
        {
            if (_isShuttingDown)
            {
                return true;
            }

            // The pending queue is searched first. Only if the ID is not queued are running jobs
            // tried, and those must still have an active runner.
            bool result = _CancelEnqueuedJob(jobID, reason);
            if (!result)
            {
                result = _CancelRunningJob(jobID, reason);
            }

            return result;
        }

        // return the load level we are currently working on, works when the engine has not been started yet.
        // 0..100 - engines in use; 100..200 - queue in use; 200 - not available or queue full
        public int CanEnqueueJob()
        {
            // An uninitialized or disposed controller, or one shutting down, reports 200, which
            // means no capacity.
            if (!_initialized) return 200;
            if (_isShuttingDown) return 200;
            int maxEngines = _PSEngine.Size;
            int running = _runningJobs.Count;
            // The queue may hold up to three jobs per engine. For example, with 4 engines the
            // queue counts as full at 12 entries.
            int maxQueue = 3 * maxEngines;
            int queue = _requestQueue.Count;

            if (queue >= maxQueue) return 200; // queue is full
            // Worked example with 4 engines: 2 running gives 50 and 4 running gives 100. Canceled
            // jobs moved to the running list count too, so running can exceed the engine count
            // until the next collection.
            if (running <= maxEngines) return (100 * running) / maxEngines; // may use 100%
            // Past full engine use the load is reported in the 100..200 band by queue fill. With 4
            // engines, 5 running and 6 queued, this gives 100 + 600/12 = 150.
            return 100 + (100 * queue / maxQueue); // but stop new sync jobs!
        }

        /// <summary>
        /// Reports whether the busy-engine percentage is at or below the configured green limit.
        /// The handler uses the result to decide whether long-running sync jobs may start.
        /// </summary>
        public bool IsEngineGreen()
        {
            int maxEngines = _PSEngine.Size;
            int running = _runningJobs.Count;

            if (!_initialized || _isShuttingDown
                || (maxEngines == 0))
                return false;

            var stopbuffer = _psenginesgreenlimit;
            // Worked example with limit 50 and 4 engines: 2 running gives 50, which is still
            // green, while 3 running gives 75, which is not.
            if (((100 * running) / maxEngines) > stopbuffer)
            {
                return false;
            };
            return true;
        }
        #endregion

        #region private

        /// <summary>
        /// Periodic heart of the controller. The parameters only match the worker callback
        /// signature and are not used. The same method is also called directly during Stop and
        /// Dispose.
        /// </summary>
        private void _ScriptJobHandler(WorkerTaskBase task = null, object state = null)
        {
            var jobQueuedTimer = new ASRuntime();
            int jobsStarted = 0;
            int jobsCanceled = 0;

            // grow the engine pool when no engine is free
            if (!_isShuttingDown && !_PSEngine.IsEngineFree())
            {
                int engines = _LocalCfg.LocalAppEnv.GetPSEngines();
                if (engines > _PSEngine.Size)
                {
                    _PSEngine.IncrementSize(engines);
                };
            };

            // start jobs
            while (!_isShuttingDown && _PSEngine.IsEngineFree())
            {
                // Green is recomputed on every iteration, because each started job raises the
                // running count.
                ScriptJob job = _GetJobToStart(IsEngineGreen());
                if (job is null) break;

                // Canceled jobs get no engine but still go to the running list, so
                // _GetFinishedJobs picks them up below and reports them like finished jobs.
                if (job.IsCanceled)
                {
                    jobsCanceled++;
                }
                else
                {
                    _PSEngine.StartJob(job, _TokenMgr);
                    jobsStarted++;
                }
                _EnqueueRunningJob(job);
            };

            // The warning thresholds of 2, 3, 4 and 5 seconds all measure from the start of this
            // pass, not from the previous step.
            if (jobQueuedTimer.Elapsed > TimeSpan.FromSeconds(2))
            {
                Log.DALVIREN.WarnFormat("OpController JobHandler took {0} to start {1} new jobs ({2} cancelled)!", jobQueuedTimer.Elapsed, jobsStarted, jobsCanceled);
            }

            // get and clear finished jobs
            List<ScriptJob> finishedJobs = _GetFinishedJobs();
            if (jobQueuedTimer.Elapsed > TimeSpan.FromSeconds(3))
            {
                Log.DALVIREN.WarnFormat("OpController JobHandler took {0} to get {1} finished jobs!", jobQueuedTimer.Elapsed, finishedJobs.Count);
            }

            if (finishedJobs.Count > 0)
            {
                // write results
                ScriptJob job0 = finishedJobs.FirstOrDefault();
                if (finishedJobs.Count > 1)
                {
                    Log.DALVIREN.WarnFormat("{0} jobs finished at the same time...", finishedJobs.Count);
                }

                List<JobControl> results = new List<JobControl>();
                foreach (ScriptJob finishedJob in finishedJobs)
                {
                    // write to log
                    var job = finishedJob.GetResults(_Eventlog);

                    // result is calculated - send result
                    if (job is null)
                    {
                        Log.DALVIREN.DbgAssertFormat("[{0}] {1}: No Results because finished job is not finished?!", finishedJob.DbgName, finishedJob.DisplayName);
                    }
                    else
                    {
                        // The result file is written before notifications, and both append lines
                        // to OutReportString. The e-mail and database results therefore include
                        // the file link.
                        _WriteResultFile(finishedJob, job);
                        _SendNotifications(finishedJob, job);
                        _Eventlog?.ActionResult(job);
                        results.Add(job);
                    }
                    // Release runs for every collected job, including canceled ones that were
                    // never started on an engine.
                    _PSEngine.Release(finishedJob);
                }

                if (jobQueuedTimer.Elapsed > TimeSpan.FromSeconds(4))
                {
                    Log.DALVIREN.WarnFormat("OpController JobHandler took {0} til release {1} finished jobs!", jobQueuedTimer.Elapsed, finishedJobs.Count);
                }

                // bulk jobs
                var bulkJobControls = _bulkReporter.GetFinishedBulkJobs();
                results.AddRange(bulkJobControls);

                // send result to registered clients
                // a report manager for clients may have been not registered yet.
                _WriteResultToDB(job0.CurrentConfig, results);

                if (jobQueuedTimer.Elapsed > TimeSpan.FromSeconds(5))
                {
                    Log.DALVIREN.WarnFormat("OpController JobHandler took {0} til write {1} finished JobControls to DB!", jobQueuedTimer.Elapsed, results.Count);
                }
            };
        }

        #endregion private

        #region job queue

        /// <summary>
        /// The message is set before the jobs become visible in the queue, so the handler never
        /// picks up a job without it. The jobs sequence is enumerated more than once, so a list is
        /// expected.
        /// </summary>
        private void _EnqueueJobRequests(IEnumerable<ScriptJob> jobs)
        {
            foreach (ScriptJob job in jobs)
            {
                job._Job.OutResultMessage = "Ready to start...";
            }

            lock (_reqlock)
            {
                _requestQueue.AddRange(jobs);
                PerfMon.SCRScripting.ScriptJobsQueued.Inc(jobs.Count());
            }
        }

        /// <summary>
        /// Picks at most one job and removes it from the queue. The search works on a snapshot
        /// taken under _reqlock, so it runs without holding the lock.
        /// </summary>
        private ScriptJob _GetJobToStart(bool green)
        {
            List<ScriptJob> jobscopy = null;
            lock (_reqlock)
            {
                jobscopy = new List<ScriptJob>(_requestQueue);
            }

            // at first look for a canceled job
            ScriptJob job = jobscopy.Where(queued => queued.IsCanceled).FirstOrDefault();
            if (job is null)
            {
                // then for a non-sync job
                foreach (ScriptJob j in jobscopy)
                {
                    // A short job that sync rules allow wins immediately. An allowed long-running
                    // job is only remembered, and only while green, so a later allowed short job
                    // in the queue still replaces it. Example with green: queue [L1, S1] yields
                    // S1; with only [L1] it yields L1.
                    bool longrunning = _IsLongrunning(j);
                    if ((longrunning && (job != null)))
                    {
                        continue; // we have one normal already..
                    }

                    // This call has side effects. For CANCEL and IGNORE sync actions it cancels
                    // the job, and it does so even when a long-running job is then skipped, so the
                    // next pass dequeues that job as canceled.
                    bool jobMayStart = _IsJobSYNCAllowed(j);
                    if (!jobMayStart)
                    {
                        continue; // prohibited by sync setting, may job can be canceled, anyway we will continue the search
                    }
                    if (longrunning && green)
                    {
                        job = j;
                        continue; // another job queued while this one is pending, or a job which must not got pending... 
                    }
                    if (longrunning)
                    {
                        continue; // in this case for the moment let the long-running job schedule...
                    }

                    job = j;
                    break;    // done
                }
            }

            // and last for next queued job, take the first that can run
            bool found = false;
            if (!(job is null))
            {
                lock (_reqlock)
                {
                    // remove from queue
                    found = _requestQueue.Remove(job);
                }
            }

            if (found)
            {
                PerfMon.SCRScripting.ScriptJobsQueued.Dec();
                return job;
            }

            return null;
        }

        /// <summary>
        /// A job counts as long-running when it has a sync mode and allows more than one parallel
        /// instance. A limit of 1 or less is treated as a plain exclusive job.
        /// </summary>
        private static bool _IsLongrunning(ScriptJob job)
        {
            return ((job.SYNCMode != ActionSyncMode.NONE) && (job.SYNCLimit > 1));
        }

        /// <summary>
        /// Returns whether the job may leave the queue. KEEP leaves it queued. CANCEL and IGNORE
        /// let it leave, but only after marking it canceled, so it is reported instead of executed.
        /// </summary>
        private bool _IsJobSYNCAllowed(ScriptJob job)
        {
            if (!_NeedsJobSYNC(job, job.SYNCMode, job.SYNCLimit))
            {
                return true;
            }

            // With a limit of 3 the cancel text reads "Already running (3 instances)."; with a
            // limit of 1 it reads "Already running."
            string alactive = (job.SYNCLimit > 1) ? string.Format("running ({0} instances).", job.SYNCLimit) : "running.";
            switch (job.SYNCAction)
            {
                case ActionSyncAction.KEEP:
                    return false; // try again later

                case ActionSyncAction.CANCEL:
                    // when queued - start cancel
                    job.CancelStarting("Already " + alactive);
                    PerfMon.SCRScripting.ExecutionCancelled.Inc();
                    break;

                case ActionSyncAction.IGNORE:
                    // when queued - start without reporting
                    job.CancelStarting("Ignored - already " + alactive, true);
                    break;

                default:
                    Log.DALVIREN.DbgAssertFormat("Unexpected ActionSyncAction value '{0}' in OpController._IsJobSYNCAllowed", job.SYNCAction);
                    return false;
            }
            return true;
        }

        /// <summary>
        /// ACTION mode compares the accounting action ID, and SCRIPT mode compares the script ID of
        /// that action. Any other mode never blocks.
        /// </summary>
        private bool _NeedsJobSYNC(ScriptJob job, ActionSyncMode mode, int limit)
        {
            switch (mode)
            {
                case ActionSyncMode.NONE:
                    return false;

                case ActionSyncMode.ACTION:
                    return _HasSameActionRunning(job, limit);

                case ActionSyncMode.SCRIPT:
                    return _HasSameScriptRunning(job, limit);

                default:
                    Log.DALVIREN.DbgAssertFormat("Unexpected ActionSyncMode value '{0}' in OpController._NeedsJobSYNC", mode);
                    break;
            }
            return false;
        }

        /// <summary>
        /// Cancels every pending job and decrements the queued counter for each, but leaves them in
        /// _requestQueue. Event log warnings are written in a second loop after all cancels.
        /// </summary>
        private void _ShutdownPendingQueue()
        {
            Log.DALVIREN.DbgAssertFormat(_requestQueue != null, "Request queue missing!");
            if (_requestQueue is null) return;

            List<ScriptJob> jobscopy = new List<ScriptJob>(_requestQueue); // get a stable copy
            foreach (ScriptJob job in jobscopy)
            {
                Log.DALVIREN.InfoFormat("Cancelling script job '{0}' from pending queue - service shutting down.", job.DisplayName);
                PerfMon.SCRScripting.ScriptJobsQueued.Dec();
                job.CancelStarting("Shutting down.");
                PerfMon.SCRScripting.ExecutionCancelled.Inc();
            };

            if (_Eventlog != null)
            {
                foreach (ScriptJob job in jobscopy)
                {
                    _Eventlog.WWarning(string.Format("Cancelling script job '{0}' from pending queue - service shutting down.", job.DisplayName));
                }
            };
        }

        /// <summary>
        /// Marks a queued job as canceled without removing it. The handler later dequeues it first,
        /// because it prefers canceled jobs, and then reports it. Any exception is logged and
        /// yields false.
        /// </summary>
        private bool _CancelEnqueuedJob(long jobID, string reason)
        {
            try
            {
                ScriptJob job = _requestQueue.FirstOrDefault(x => (x.JobID == jobID));
                if (job is object)
                {
                    Log.DALVIREN.DbgAssertFormat(job.JobID == jobID, "Job cancel mismatch?! should {0} got {1}", jobID, job.JobID);
                    // remove from queue - cancel may fail if the job is already running, but not yet in current view
                    Log.DALVIREN.InfoFormat("Canceling job from queue: {0} '{1}'...", job.DbgName, job.DisplayName);
                    job.CancelStarting(reason);
                    PerfMon.SCRScripting.ExecutionCancelled.Inc();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.DALVIREN.ErrorFormat(ex, "No enqueued ScriptJob with ID {0} found.", jobID);
            }
            return false;
        }

        /// <summary>
        /// Every job that leaves the queue goes through here, whether it was started or canceled.
        /// </summary>
        private void _EnqueueRunningJob(ScriptJob job)
        {
            lock (_lock)
            {
                _runningJobs.Add(job);
            }
        }

        /// <summary>
        /// Counts running, non-canceled jobs of the same action. Jobs whose engine has exited but
        /// which have not been collected yet still count.
        /// </summary>
        private bool _HasSameActionRunning(ScriptJob job, int limit)
        {
            long ActionID = job.AccountingAction.ID;
            Log.DALVIREN.DbgAssert(ActionID != 0, "Unexpected 0 ID in _HasSameActionRunning");

            int same = 0;
            lock (_lock ) {
                same = _runningJobs.Where(rjob => !rjob.IsCanceled && (rjob.AccountingAction.ID == ActionID)).Count();
            }

            // trapped when we have an other job that's runnning already
            if (limit > 1)
            {
                return same >= limit; // so we may start if there are no other running an 2nd is tolerated
            }
            else
            {
                return same > 0; // we want to exclude it, so we may not start if there is another one
            }
        }

        /// <summary>
        /// Same counting rule as _HasSameActionRunning, keyed on the script ID of the accounting
        /// action instead of the action ID.
        /// </summary>
        private bool _HasSameScriptRunning(ScriptJob job, int limit)
        {
            long ScriptID = job.AccountingAction.RT_MyScript_ID;
            Log.DALVIREN.DbgAssert(ScriptID != 0, "Unexpected 0 ID in _HasSameScriptRunning");

            int same = 0;
            lock (_lock)
            {
                same = _runningJobs.Where(rjob => !rjob.IsCanceled && (rjob.AccountingAction.RT_MyScript_ID == ScriptID)).Count();
            }

            // trapped when we have an other job that's runnning already
            if (limit > 1)
            {
                return same >= limit; // so we may start if there are no other running an 2nd is tolerated
            }
            else
            {
                return same > 0; // we want to exclude it, so we may not start if there is another one
            }
        }

        /// <summary>
        /// Collects both canceled and exited jobs and removes them from the running list while
        /// still holding _lock. Each job is therefore returned by exactly one call.
        /// </summary>
        private List<ScriptJob> _GetFinishedJobs()
        {
            List<ScriptJob> finishedJobs = new List<ScriptJob>();
            lock (_lock)
            {
                if (_runningJobs.Count > 0)
                {
                    finishedJobs.AddRange(_runningJobs.Where(job => { return job.IsCanceled || _PSEngine.HasJobExited(job); }));
                    _runningJobs.RemoveAll(job => finishedJobs.Contains(job));
                };
            }

            return finishedJobs;
        }

        /// <summary>
        /// The lookup runs under _lock, but the cancel request is sent outside it. A job that is
        /// not found, or whose runner is not active, yields false.
        /// </summary>
        private bool _CancelRunningJob(long jobID, string reason)
        {
            ScriptJob job = null;
            lock (_lock)
            {
                job = _runningJobs.Find(j => j.JobID == jobID);
            }

            return _CancelRunningJobAsync(job, reason);
        }

        /// <summary>
        /// Only jobs with an active runner are asked to cancel and counted. The request is sent
        /// without waiting for the job to stop.
        /// </summary>
        private static bool _CancelRunningJobAsync(ScriptJob job, string reason)
        {
            if (job != null && job.RunnerRunning)
            {
                Log.DALVIREN.InfoFormat("[Engine {0}] Telling job {1} '{2}' to cancel: {3}.", job.Engine, job.DbgName, job.DisplayName, reason);
                job.CancelAsync(reason);
                PerfMon.SCRScripting.ExecutionCancelled.Inc();
                return true;
            }

            return false;
        }

        /// <summary>
        /// With async set, only jobs with an active runner get a cancel request. Otherwise Cancel
        /// is called on every job in the list, including already canceled ones, and each is
        /// counted. _lock is held for the whole loop, so collection and new starts wait until it
        /// ends.
        /// </summary>
        private void _CancelRunningJobs(bool async = false)
        {
            Log.DALVIREN.DbgAssertFormat(_runningJobs != null, "Running queue missing!");
            if (_runningJobs is null) return;

            // We simply stop all (very unclean!), but should be enough for this cleanup
            lock (_lock)
            {
                foreach (ScriptJob job in _runningJobs)
                {
                    if (async)
                    {
                        Log.DALVIREN.InfoFormat("Telling job '{0}' in engine {1} to cancel - service shutting down.", job.DisplayName, job.Engine);
                        if (_Eventlog != null)
                        {
                            _Eventlog.WWarning(string.Format("Telling running script '{0}' to cancel - service shutting down.", job.DisplayName));
                        };

                        _CancelRunningJobAsync(job, "Shutting down.");
                    }
                    else
                    {
                        Log.DALVIREN.InfoFormat("Cancel job '{0}' in engine {1}.", job.DisplayName, job.Engine);
                        if (_Eventlog != null)
                        {
                            _Eventlog.WWarning(string.Format("Cancelling running script '{0}' - service shutting down.", job.DisplayName));
                        };

                        job.Cancel("Shutting down.");
                        PerfMon.SCRScripting.ExecutionCancelled.Inc();
                    };
                };
            }
        }
        #endregion

        #region writing to DB

        /// <summary>
        /// Returns the report manager's success flag; it throws if _ReportMgr is null, so callers
        /// check for that first.
        /// </summary>
        private bool _WriteToDB(IJobConfig config, IEnumerable<JobControl> jobs)
        {
            return _ReportMgr.Add(jobs, config);
        }

        // Writes the finished jobs to _ReportMgr
        private void _WriteResultToDB(IJobConfig config, IEnumerable<JobControl> jobControls)
        {
            // Without a report manager, results of this batch are logged as lost and are not kept
            // for a later pass.
            if (_ReportMgr is object)
            {
                var sw = new ASRuntime();
                if (_WriteToDB(config, jobControls))
                {
                    // The controls are enumerated again for the count only after the write.
                    Log.DALVIREN.InfoFormat("Written {1} job(s) to report database ({0}).", sw.Elapsed, jobControls.Count());
                }
                else
                {
                    Log.DALVIREN.ErrorFormat("Failed to write {1} job(s) to report database ({0}).", sw.Elapsed, jobControls.Count());
                }
            }
            else
            {
                Log.DALVIREN.ErrorFormat("Failed to write any job to report database. ReportMgr is not initialized.");
            }
        }
        #endregion
        #region result file

        /// <summary>
        /// Stores the HTML as a new .htm bulk file and returns the name from WriteBulkFile. On any
        /// exception it logs to the debug log and the event log and returns null, so the job keeps
        /// no link.
        /// </summary>
        private string _GenerateHtmlResultFile(string contents)
        {
            try
            {
                return _ResultMgr.WriteBulkFile(contents, ".htm", null);
            }
            catch (Exception ex)
            {
                var errMsg = string.Format("[{0}] Failed to store HTML result file to '{1}'",
                     _ResultMgr.DbgName, _ResultMgr.Folder);

                Log.DALVIREN.Error(ex, (object)errMsg);
                if (_Eventlog != null)
                {
                    _Eventlog.EError(ex, errMsg);
                };
            }

            return null;
        }

        /// <summary>
        /// Only non-blank HTML output produces a file. On success the link is stored on the result
        /// and a line with the file name is appended to its report text.
        /// </summary>
        private void _WriteResultFile(ScriptJob finishedJob, JobControl job)
        {
            string html = finishedJob.OutResultHtml.Trim();
            if (!string.IsNullOrEmpty(html))
            {
                string filename = _GenerateHtmlResultFile(html);
                if (!string.IsNullOrEmpty(filename))
                {
                    job.OutResultLink = filename;
                    job.OutReportString += (System.Environment.NewLine + AppStrings.ResultHtmlCreated + filename);
                }
            }
        }

        #endregion

        #region Notifications

        /// <summary>
        /// Sends nothing when no notifier is configured, for query jobs, or when the job has no
        /// accounting action.
        /// </summary>
        private void _SendNotifications(ScriptJob finishedJob, JobControl job)
        {
            if (_EmailNotifier is null)
            {
                return;
            }

            if (finishedJob.IsQueryJob())
            {
                return; // we don't notify query jobs
            }

            var action = finishedJob.AccountingAction;
            if (action is null)
            {
                return;
            }

            string adminRecipients = action.AdminNotiRecs.Trim();
            var adminSwitch = action.AdminNotiSwitcher;
            // NONE drops the admin recipients, WARNING drops them for successful jobs, and ERROR
            // drops them for failed jobs. In all other cases the configured admins are kept.
            if ((adminSwitch == ImplicationType.NONE)
                || ((!job.IsError) && (adminSwitch == ImplicationType.WARNING))
                || ((job.IsError) && (adminSwitch == ImplicationType.ERROR))
                )
            {
                adminRecipients = "";
            }
            List<string> allAdmins = _GetRecipients(adminRecipients).ToList();
            // Report addresses produced by the job are added to the admin list whatever the switch
            // says.
            string reportMail = finishedJob.OutReportEmail;
            if (!string.IsNullOrEmpty(reportMail))
            {
                allAdmins.AddRange(_GetRecipients(reportMail));
            }

            // Result recipients form a separate list and are sent a separate mail with the false
            // flag instead of true.
            IEnumerable<string> resultRecipients = _GetRecipients(finishedJob.OutResultEmail);

            string subject = (job.IsError ? AppStrings.EmailSubjectError : AppStrings.EmailSubjectSuccess) + action.DisplayName;
            string body = finishedJob.OutResultHtml.Trim();

            // Each list gets its own Notify call, and only a successful call appends the matching
            // "notified" line with the joined addresses.
            if (allAdmins.Count() > 0 && _EmailNotifier.Notify(allAdmins.ToArray(), subject, job, true, body))
            {
                job.OutReportString += System.Environment.NewLine + AppStrings.ReportNotified + string.Join(", ", allAdmins);
            };
            if (resultRecipients.Count() > 0 && _EmailNotifier.Notify(resultRecipients.ToArray(), subject, job, false, body))
            {
                job.OutReportString += System.Environment.NewLine + AppStrings.ResultNotified + string.Join(", ", resultRecipients);
            };
        }

        /// <summary>
        /// Returns an empty list for null, empty or blank input. Only the first separator found in
        /// the order ';', ',' and space is used, so "a;b c" is split on ';' alone. Text with no
        /// separator is returned as a single entry.
        /// </summary>
        private static IEnumerable<string> _GetRecipients(string recipients)
        {
            List<string> results = new List<string>();

            if (string.IsNullOrEmpty(recipients))
            {
                return results;
            }

            if (string.IsNullOrEmpty(recipients.Trim()))
            {
                return results; // no action
            }

            if (recipients.Contains(';'))
            {
                results.AddRange(StrHelper.StringToColl(recipients, ';'));
            }
            else if (recipients.Contains(','))
            {
                results.AddRange(StrHelper.StringToColl(recipients, ','));
            }
            else if (recipients.Contains(' '))
            {
                results.AddRange(StrHelper.StringToColl(recipients, ' '));
            }
            else
            {
                results.Add(recipients);
            }

            return results;
        }

        #endregion
    }
}
