/*
 * Runs a query by choosing an executor from the selection's virtual schema and records the outcome
 * on the selection. GetQueryDataAsync times the call. It delegates to _ExecuteAsync, then writes
 * the last error message, the error time or an averaged response time back onto the ISelection.
 * _ExecuteAsync resolves the executor, publishes the job's cached items through
 * CurrentAppCall.Items, and turns any exception into an error QueryResult, so callers receive a
 * result object rather than a throw. GetCacheDataAsync reads a stored result from the
 * CacheExecutor and handles failures the same way.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Com.JalreNix.BE.Queries
{
    class ExecutorMux : IQueryExecutor
    {
        public static int _QUERYMAXCOUNT_ = 100;

        public ExecutorMux(Dictionary<EntitySchema, IQueryExecutor> executors, CacheExecutor cache,
                            ServiceEventLogger eventlogger)
        {
            _Executors = executors;
            _Cache     = cache;
            _Eventlogger = eventlogger;
        }

        public async override Task<QueryResult> GetQueryDataAsync(ISelection sel, int maxcount, string filter, 
                                    ParamStringValues inputdata, QueryContext qc, CancellationToken cancelToken)
        {
            // The RuntimeLogger is disposed only after the selection's runtime fields are set, so
            // its Elapsed value covers the whole execution, including any wait for the lock.
            using (var tt = new RuntimeLogger(Log.DALVIREN, "Executing query " + sel.ToStringD(), true))
            {
                QueryResult qr = await _ExecuteAsync(sel, maxcount, filter, inputdata, qc, cancelToken);

                if (qr.HasError)
                {
                    sel.RT_LastErrorMsg = qr.ErrorMsg;
                    sel.RT_LastErrorTime = DateTime.UtcNow;
                }
                else
                {
                    sel.RT_LastErrorMsg = string.Empty;
                    // Averages the stored seconds with this run's seconds in integer arithmetic,
                    // so an old value of 4 and a 7.9 s run give (4 + 7) / 2 = 5. Failed runs leave
                    // the average unchanged.
                    sel.ResponseTimeSec = (sel.ResponseTimeSec + (int)(tt.Elapsed.TotalSeconds)) / 2;
                }
                
                sel.RT_LastResponseTimeMS = (int)tt.Elapsed.TotalMilliseconds;

                return qr;
            }
        }

        async Task<QueryResult> _ExecuteAsync(ISelection sel, int maxcount, string filter, 
                                    ParamStringValues inputdata, QueryContext qc, CancellationToken cancelToken)
        {
            string dbgQuery = "Query '" + sel.DisplayName + "' execution: " + IQueryExecutor.MakeQueryReason(qc);

            try
            {
                IQueryExecutor qe = null;
                EntitySchema schema = sel.VirtualSchema;
                // Ends up null when there is no request info or its JobContext is not an
                // ICacheProvider. It is set on every call, so items from an earlier query are
                // replaced.
                CurrentAppCall.Items = (qc.GetRequestInfo()?.JobContext as ICacheProvider)?.CachedItems;

                // A missing schema entry and an entry mapped to null are both reported as an error
                // result rather than thrown.
                if (!_Executors.TryGetValue(schema, out qe) || null == qe)
                {
                    string clName = schema.ClassName;
                    Log.DALVIREN.DbgAssertFormat("GetQueryData: Unexpected ISelection schema '{0}' in {1}", clName, dbgQuery);
                    return QueryResult.CreateWithError("Unexpected query type: " + clName);
                }

                // Scripted queries call their executor directly, outside the selection locker that
                // every other query type goes through.
                if (sel is QueryScripted)
                    return await qe.GetQueryDataAsync(sel, maxcount, filter, inputdata, qc, cancelToken);

                // The locker stays held until the awaited executor call completes, because
                // disposal runs only after the returned task finishes.
                using (LockerFactory.GetSelectionLocker("QueryExecution", 1, 5))
                    return await qe.GetQueryDataAsync(sel, maxcount, filter, inputdata, qc, cancelToken);
            }
            catch (Exception ex)
            {
                Log.DALVIREN.Warn(ex, dbgQuery);
                // Every exception, including cancellation, becomes an error QueryResult carrying
                // the flattened inner-exception text. GetQueryDataAsync then stores that text as
                // the selection's last error.
                string msg = ILog.GetInnerExceptionsString(ex, "", "", false, false);
                if (null != _Eventlogger) _Eventlogger.WQueryExecError(dbgQuery, msg);
                return QueryResult.CreateWithError(msg);
            }
        }

        /// <summary>
        /// Contains no await, so the cache read runs synchronously on the caller's thread and the
        /// returned task is already complete.
        /// </summary>
        public async Task<QueryResult> GetCacheDataAsync(ISelection sel, int maxcount, string filter, CancellationToken cancelToken)
        {
            try
            {
                return _Cache.Cache_Read(sel, maxcount, filter);
            }
            catch (Exception ex)
            {
                string msg = ILog.GetInnerExceptionsString(ex, "", "", false, false);

                // A missing cache file is logged only as a warning and is not sent to the event
                // logger. Any other failure is logged as an error and also reported there, and
                // both cases return an error result.
                if (ex is FileNotFoundException)
                    Log.DALVIREN.WarnFormat(ex, "Reading query cache: {0}", sel.ToStringD());
                else
                {
                    Log.DALVIREN.ErrorFormat(ex, "Reading query cache: {0}", sel.ToStringD());
                    if (null != _Eventlogger)
                        _Eventlogger.WQueryExecError("Reading query '" + sel.DisplayName + "' cache", msg);
                }

                return QueryResult.CreateWithError(msg);
            }
        }

        //Fields
        Dictionary<EntitySchema, IQueryExecutor> _Executors = null;
        CacheExecutor                            _Cache = null;
        ServiceEventLogger                       _Eventlogger = null;
    }
}
