using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Com.JalreNix.BE.Queries
{
    /// <summary>
    /// Executes on-demand queries, caches query results
    /// </summary>
    /// <remarks>
    /// The component offers access to an in-memory cache which is populated by refresh cycles or by on-demand queries. Realtime queries are never cached.
    /// 
    /// On request from the UI this worker will execute queries (configuration and object data alike) on behalf of it.
    /// 
    /// Cache maintenance and refresh cycles will be provisioned here as well. 
    /// </remarks>
    public class QueryHandler : ICacheRefresher
    {
        int _QUERYMAXCOUNT_;
        int _QUERYCACHEMAXCOUNT_;
        ExecutorMux _Mux;
        CacheExecutor _Cache;
        IConfigHandler _CfgHandler;
        CacheFileHandler _CacheHandler;
        ServiceEventLogger _Eventlogger;
        DateTime _started;

        /// <summary>
        /// ctor
        /// </summary>
        /// <remarks>
        /// The handler requires an execution context to start up initially. It sets up all Executors and the CacheExecutor as well.
        /// </remarks>
        public QueryHandler(IConfigHandler context, IRunner runner)
        {
            _CfgHandler = context;
            _Eventlogger = _CfgHandler.LocalConfig.Eventlog;

            AppEnv appenv = _CfgHandler.LocalConfig.LocalAppEnv;
            _QUERYMAXCOUNT_ = (int)appenv.INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.QueryMaxCount, AppStrings.QueryMaxCountDefault);
            _QUERYCACHEMAXCOUNT_ = (int)appenv.INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.QueryCacheMaxCount, AppStrings.QueryCacheMaxCountDefault);
            int cachetimeoutsecs = (int)appenv.INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.QueryMaxSecs, AppStrings.QueryMaxSecsDefault);

            _CacheHandler = new CacheFileHandler(appenv, _Eventlogger);
            _Cache = new CacheExecutor(_CacheHandler);
            var dict = new Dictionary<EntitySchema, IQueryExecutor>
            {
                { SelectionList.Schema, new ListExecutor() },
                { SelectionChoice.Schema, new ChoiceExecutor(_CacheHandler) },
                { QueryScripted.Schema, new ScriptedExecutor(runner, cachetimeoutsecs) },
                { QueryAz.Schema, new AzureExecutor() },
                { QueryDir.Schema, new ADExecutor() }
            };
            _Mux = new ExecutorMux(dict, _Cache, _Eventlogger);
        }

        /// <summary>
        /// Starts a periodic worker for Query-Cache refresh
        /// </summary>
        /// <param name="workerFactory">A cache refresh shall be handled by a periodic worker. Because of the notifications on changes within Queryconfigs it is not neccessary to refresh uncached content.</param>
        /// <param name="msInterval">Internals need to considered against maximum refresh cycle times. One minute is a good compromise, low values could cause CPU consumption wihtout apparent benefit.</param>
        public void Start(PMWorkerFactory workerFactory, int msInterval)
        {
            // The startup hold-back lasts ten refresh intervals. For example, with msInterval
            // 60000 the first 10 minutes count as delayed, so slow remote queries wait during that
            // time.
            _started = DateTime.UtcNow + TimeSpan.FromMilliseconds(10 * msInterval);
            workerFactory.StartNewPeriodic(_RefreshCallbackAsync, "QueryScheduler", msInterval);
        }

        #region Requests ...................................................................................................

        /// <summary>
        /// Call the appropriate queryexecutor for the querytype. This path starts external / interactive requests.
        /// </summary>
        /// <remarks>
        /// Cacheable queries that have been cached at least once are answered from the cache, all others are executed.
        /// </remarks>
        public async Task<QueryResult> GetQueryDataAsync(RequestInfo reqInfo, ActionContextItem action, long targetOverride, ISelection sel, string filter, ParamStringValues inputdata, bool verbose = false)
        {
            // A missing action marks the request as a test.
            bool istest = (action == null);
            reqInfo.Source = istest ? ExecutionSource.Test : ExecutionSource.Action;
            var usedContext = new QueryContext().SetInteractive(true).SetRequestInfo(reqInfo).SetOriginatingAction(action).SetTargetOverride(targetOverride).SetVerbose(verbose).SetTest(istest);

            if (!istest)
            {
                // Test requests skip this, so trying out a query never marks the cached result
                // dirty.
                NotifyQueryChanged(sel, false);
            }

            // Only non-realtime, non-test requests whose selection has been cached at least once
            // are answered from the cache. Tests always execute, so they show live results.
            if (sel.Realtime == false && !istest && sel.RT_Cached)
            {
                // This query is cacheable and caching has been effective at least one time, so get it.
                return await _Mux.GetCacheDataAsync(sel, _QUERYMAXCOUNT_, filter, CancellationToken.None);
            }
            return await _Mux.GetQueryDataAsync(sel, _QUERYMAXCOUNT_, filter, inputdata, usedContext, CancellationToken.None);
        }

        /// <summary>
        /// With force, the last error is reset, computed properties are rebuilt and the cache is
        /// marked dirty without further checks. Otherwise realtime or already-dirty selections are
        /// left as they are.
        /// </summary>
        public void NotifyQueryChanged(ISelection sel, bool force = false)
        {
            if (force)
            {
                sel.RT_LastErrorMsg = "";
                sel.SetComputedProps();
                sel.RT_CacheDirty = true;
                return;
            }
            if (sel.Realtime == true || sel.RT_CacheDirty == true)
            {
                return;
            }

            bool poorhistory = false;
            if (!string.IsNullOrEmpty(sel.RT_LastErrorMsg))
            {
                poorhistory = true; // Flagged last invokations as erroneous
            }
            else if (sel.CacheIntervalMins == 0)
            {
                poorhistory = true; // This is a query to be refreshed manually
            }

            // Refresh poor history queries every 1 minute should be sufficient
            if (poorhistory && DateTime.UtcNow - sel.RT_CacheRefreshed > TimeSpan.FromMinutes(1))
            {
                sel.RT_CacheDirty = true;
            }
        }
        #endregion

        #region Cache handling ..............................................................................................
        private SelectionChoice  _toEntity(IJobConfig config, string choicename)
        {
            // Names are normalized first and compared without case, so references with different
            // spelling or case resolve to the same choice.
            string officialName = _CacheHandler.ToValidChoiceName(choicename);
            return config.GetEntities<SelectionChoice>().Where(s => s.ChoiceName.Equals(officialName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
        }
        private SelectionChoice _GetDALVIRENChoice(IJobConfig config, string officialName, string info)
        {
            var entity = _toEntity(config, officialName);
            if (entity == null)
            {
                return null;
            }
            entity.RT_IsBuiltIn = true;
            _AddSourceInfo(entity, info);
            return entity;
        }
        private static void _AddSourceInfo(SelectionChoice sel, string info)
        {
            if (!string.IsNullOrEmpty(info))
            {
                // Each source entry ends with a newline, so appended entries stay on separate
                // lines.
                if (!info.EndsWith("\n")) info += "\n";
                sel.RT_SourceInfo += info;
            }
        }

        public void SetChoice(SelectionChoice choice, string values, string displays)
        {
            _CacheHandler.SetCacheContent(choice, values, displays);
            NotifyQueryChanged(choice, true);
        }

        public int SyncDALVIRENChoiceRefs(IJobConfig config)
        {
            var entities = config.GetEntities<SelectionChoice>();
            string query = string.Format("Checking {0} SelectionChoice files", entities.Count());
            using (new RuntimeLogger(Log.DALVIREN, query))
            {

                foreach (var c in entities)
                {
                    string info = _CacheHandler.GetCacheFileInfo(c);
                    // Source info is reset first; otherwise repeated syncs would keep appending to
                    // it.
                    c.RT_SourceInfo = ""; _AddSourceInfo(c, info);
                }
            }

            var refparas = config.GetEntities<ScriptParameter>().Where(p => !string.IsNullOrEmpty(p.DALVIRENChoiceRef));
            query = string.Format("Checking {0} #DALVIREN Choice references", refparas.Count());
            using (new RuntimeLogger(Log.DALVIREN, query))
            {
                var seps = ModelHelper.GetStrCollSeparator(ScriptParameter.SchemaProperties.ValidateSet);
                // The value set of each found choice entity is read once per sync and reused for
                // every parameter that refers to it. References to choices that are not found are
                // read again each time.
                var cache = new Dictionary<SelectionChoice, string>();

                foreach (ScriptParameter para in refparas)
                {
                    _ResolveDALVIRENRef(config, para, seps, cache);
                }

                // Counts the parameters with a choice reference, whether or not they resolved to a
                // value set.
                return refparas.Count();
            }
        }

        private void _ResolveDALVIRENRef(IJobConfig config, ScriptParameter para, string sep, Dictionary<SelectionChoice, string> valsetCache)
        {
            string officialName = para.DALVIRENChoiceRef;
            string scriptfqdn = para.MyScriptSpec.FQScriptName;
            string debuginfo = string.Format("'#DALVIREN Parameter:{0} Type:Choice({1})' in {2}", para.Name, officialName, scriptfqdn);

            var asrentity = _GetDALVIRENChoice(config, officialName, debuginfo);

            string vset = "";
            string errorinfo = "";
            if (asrentity != null && valsetCache.ContainsKey(asrentity))
            {
                vset = valsetCache[asrentity];
            }
            else
            {
                try
                {
                    IEnumerable<string> values;
                    if (asrentity != null)
                    {
                        _CacheHandler.GetCacheContent(asrentity, out values, out _);
                    }
                    else
                    {
                        _CacheHandler.GetChoiceContent(officialName, out values);
                    }

                    // Set before reading the values so that, if the resulting set is empty, the
                    // warning below gives this reason. When no exception occurs the message is
                    // only used for an empty set.
                    errorinfo = "File missing or empty";
                    vset = StrHelper.CollToString(values, sep);
                }
                catch (Exception e)
                {
                    errorinfo = ILog.GetInnerExceptionsString(e);
                    Log.DALVIREN.Warn(e, debuginfo);
                }
                if (asrentity != null)
                {
                    // A failure is cached as an empty set too, so later parameters using the same
                    // choice get the empty set and are warned about without a new read.
                    valsetCache[asrentity] = vset;
                }
            }
            para.ValidateSet = vset;

            // Any empty result, whether from a missing file, empty content or an exception, is
            // logged and reported to the event log if one is configured.
            if (string.IsNullOrEmpty(vset))
            {
                Log.DALVIREN.WarnFormat("#DALVIREN Choice {0} empty for script: {1}, parameter '{2}' ({3})", officialName, scriptfqdn, para.DisplayName, errorinfo);
                _Eventlogger?.WQueryChoiceMissing(debuginfo, errorinfo);
            }
        }
        #endregion

        #region QueryScheduler Worker ......................................................................................
        private async Task _RefreshCallbackAsync(WorkerTaskBase task, object obj)
        {
            // Computed once per cycle, so one pass is treated as all delayed or all normal, even
            // if the window ends partway through the pass.
            bool delayed = (_started > DateTime.UtcNow);
            int delaycount = 0;
            int refreshed = 0;

            // Each cycle works on a fresh execution context, so selections added or changed since
            // the last cycle are picked up.
            IJobConfig ctxNew = _CfgHandler.GetNewExecutionContext();

            IEnumerable<ISelection> selections = ctxNew.GetEntities<ISelection>();
            foreach (ISelection sel in selections)
            {
                // Cancellation is checked only between selections. A query already running
                // receives the token through _RefreshQueryCacheAsync.
                if(task.CancelToken.IsCancellationRequested)
                {
                    break;
                }

                if (sel.Realtime)
                {
                    _Cache.Cache_Clear(sel);  // Extra safety, a configuration should not have updated to be Realtime/RT_Cached, but cache could be present otherwise
                    continue; // this query executor can not be cached at all
                }

                // Choice selections are filled by _CacheHandler (see SetChoice), never by this
                // refresh, so any memory cache for them is cleared.
                if ((sel is SelectionChoice))
                {
                    _Cache.Cache_Clear(sel);  // DALVIREN Choice queries do not support caching as of now
                    continue; // #DALVIREN Choice based parameter are bound to the updates in _CacheHandler only
                }

                if (!_RefreshNow(sel))
                {
                    continue; // cache is up to date
                }

                // At last: a candidate for pro-active caching or a required cache refresh. Denial-of-Service-Protection here:
                if (delayed)
                {
                    // During the startup window, a file-cached selection that is not yet in memory
                    // is loaded from its cache file rather than executed. Its result count is not
                    // added to the refreshed total.
                    if (sel.UseFileCache() && !sel.RT_Cached)
                    {
                        await _InitMemCacheAsync(sel);
                        continue; // Found a fresh, persistable cachefile
                    }
                    if (sel is QueryAz || sel is QueryDir || sel is QueryScripted)
                    {
                        delaycount++;
                        // Delayed remote queries stay uncached and are tried again on a later
                        // cycle, because _RefreshNow keeps returning true until RT_Cached is set.
                        continue; // execution time can be in order of secs, delay until more near-term selection needed
                    }
                }
                refreshed += await _RefreshQueryCacheAsync(ctxNew, sel, task.CancelToken);
            }
            if (refreshed > 0)
            {
                Log.DALVIREN.InfoFormat("{0} queries refreshed.", refreshed);
            }
            if (delayed)
            {
                Log.DALVIREN.WarnFormat("{0} initial Query executions delayed...", delaycount);
            }
        }
        /// <summary>
        /// Order matters here: a dirty flag forces a refresh even when CacheIntervalMins is 0,
        /// which otherwise means never refresh automatically.
        /// </summary>
        private bool _RefreshNow(ISelection sel)
        {
            if (!sel.RT_Cached)
            {
                return true; // Forcing first cache init
            }
            if (sel.RT_CacheDirty)
            {
                return true; // triggered priorly after errors or choice change etc.
            }
            if (sel.CacheIntervalMins == 0)
            {
                return false; // Single query tests
            }

            TimeSpan age = TimeSpan.FromMinutes(sel.CacheIntervalMins);
            // Stale once the interval has fully passed. For example, with a refresh at 10:00 and
            // 15 minutes, the entry is refreshed on the first cycle after 10:15.
            return sel.RT_CacheRefreshed + age < DateTime.UtcNow;
        }

        private async Task<int> _InitMemCacheAsync(ISelection sel)
        {
            // A maxcount of 0 and an empty filter ask for the whole cache-file content. A failure
            // there is logged, and the selection is retried on later cycles.
            QueryResult cachefileResult = await _Mux.GetCacheDataAsync(sel, 0, "", CancellationToken.None);
            if (cachefileResult.HasError)
            {
                Log.DALVIREN.WarnFormat("Cache refresh from Cachefile for {0} failed.", sel);
                return 0;
            }
            _Cache.Cache_SetMemCache(sel, cachefileResult, _QUERYMAXCOUNT_);
            return cachefileResult.Count;
        }

        private async Task<int> _RefreshQueryCacheAsync(IJobConfig jobCtx, ISelection sel, CancellationToken cancelToken)
        {
            Log.DALVIREN.DbgAssertFormat(!sel.Realtime, "_RefreshQueryCache: Unexpected Cache refresh for runtime query {0}", sel.ToStringD());

            // An empty filter caches the full result. Filtering of cached data is applied when it
            // is read.
            string filter = ""; // Filter always evaluated in UI
            var rInfoCache = new RequestInfo(jobCtx, AppStrings.SCHEDULER_OWNER, true) { Source = ExecutionSource.Cache };
            var context = new QueryContext().SetInteractive(false).SetRequestInfo(rInfoCache).SetVerbose(sel.Verbose);

            // File-backed caches may hold up to the cache limit of rows, yet Cache_Store below is
            // given the interactive limit.
            int maxcount = sel.UseFileCache() ? _QUERYCACHEMAXCOUNT_ : _QUERYMAXCOUNT_;
            QueryResult qr = await _Mux.GetQueryDataAsync(sel, maxcount, filter, null, context, cancelToken);
            if (qr.HasError)
            {
                Log.DALVIREN.WarnFormat("Cache refresh for {0} failed.", sel);
                // A failed refresh is stored as unsuccessful rather than leaving the old result
                // untouched.
                _Cache.Cache_StoreUnsuccessful(sel);
                return 0;
            }

            // A successful store counts as one refreshed query, whatever the row count.
            _Cache.Cache_Store(sel, qr, _QUERYMAXCOUNT_);
            return 1;
        }
        #endregion
    }
}
