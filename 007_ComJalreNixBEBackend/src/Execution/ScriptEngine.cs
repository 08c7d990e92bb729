/*
 * Keeps a growable pool of numbered script-engine slots, each free (null) or reserved by a job
 * with the process it started. StartJob reserves the first free slot, makes sure the slot has its
 * own work folder under the engines directory, and starts the job there. HasJobExited then polls
 * that process, and Release kills it if it is still running and frees the slot. Performance
 * counters follow the slot count and the busy slots: StartJob's finally raises them and Release
 * lowers them. After StartShutdown, StartJob cancels new jobs instead of reserving a slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Base.Settings;


namespace Com.JalreNix.BE.Backend.Execution
{
    class ScriptEngine
    {
        /// <summary>
        /// Taken only in IncrementSize, while new slots are added.
        /// </summary>
        private readonly object _lock = new object();

        internal int Size { get; private set; }

        /// <summary>
        /// Keys run from 0 to Size-1; a null value marks a free slot, an _EngineData value a slot
        /// reserved by a job.
        /// </summary>
        private Dictionary<int, _EngineData> _Engines;
        private DirectoryInfo _EnginesDir;

        private bool _isShuttingDown;

        internal void IncrementSize(int size)
        {
            // The pool only grows. If the cap were 8, a request for 10 becomes 8; if Size is
            // already 8, nothing changes.
            size = Math.Min(size, AppStrings.PSEnginesMax);
            if (size <= this.Size) return;
            Log.DALVIREN.WarnFormat("Increasing engines from {0} to {1} engines...", Size, size);
            lock (_lock)
            {
                // Checked again under the lock so two callers can't both add the same keys, which
                // Dictionary.Add would reject. Example: Size 2, size 5 adds keys 2, 3 and 4, and
                // Size ends at 5.
                if (size <= this.Size) return;
                for (int i=this.Size; i<size; i++)
                {
                    _Engines.Add(i, null);
                    this.Size ++;
                    PerfMon.SCRScripting.ScriptingHostCount.Inc();
                    // IncBase raises the percentage counter's base, one step per slot; StartJob's
                    // Inc raises its numerator for each busy slot.
                    PerfMon.SCRScripting.ScriptingHostsActivePerc.IncBase();
                }
            }
        }

        /// <summary>
        /// Counters are reset before the first IncrementSize so the host count matches the slots
        /// added here.
        /// </summary>
        internal ScriptEngine(string enginesdir, int size)
        {
            _EnginesDir = new DirectoryInfo(enginesdir);
            _Engines = new Dictionary<int,_EngineData>(AppStrings.PSEnginesMax);
            this.Size = 0;
            ((PerfmonCtr)PerfMon.SCRScripting.ScriptingHostCount).Reset();
            ((PerfmonCtr)PerfMon.SCRScripting.ScriptingHostsActivePerc).Reset();
            this.IncrementSize(size);
        }

        
        /// <summary>
        /// Only sets the flag and logs the busy slots; running processes are neither waited for nor
        /// killed.
        /// </summary>
        internal void StartShutdown()
        {
            _isShuttingDown = true;
            var engines = _Engines.Where(p => p.Value != null).Select(p => p.Key.ToString()).ToList();
            Log.DALVIREN.WarnFormat("Engines starting shutdown - {0} engines still in use ({1}).", engines.Count, engines.AsLogList(","));

        }

        /// <summary>
        /// Only zeroes the host counter; slots and processes are left as they are.
        /// </summary>
        internal void Close()
        {
            PerfMon.SCRScripting.ScriptingHostCount.Set(0);
        }

        internal bool StartJob(ScriptJob job, Base.Services.ITokenMgr tokmgr)
        {
            if (_isShuttingDown)
            {
                Log.DALVIREN.WarnFormat("Can't start job - shutting down: {0}.", job.DbgName);
                job.CancelStarting("Shutting down.", false);
                return false;
            }

            // Deferred query, so Count and FirstOrDefault each enumerate it; the slot taken is the
            // first null in dictionary order.
            var emptyengines = _Engines.Where(p => p.Value == null).Select(p => p.Key);
            // When DbgAssert returns false for an empty free list, nothing is reserved.
            if (!Log.DALVIREN.DbgAssert(emptyengines.Count() > 0, "No free engine available in ScriptEngine.StartJob???")) return false;
            var engine = emptyengines.FirstOrDefault();
            var enginedata = new _EngineData();
            // The slot is reserved before the process exists. If job.Start throws, the slot stays
            // reserved with a null process until Release frees it.
            _Engines[engine] = enginedata;
            Log.DALVIREN.InfoFormat("[Engine {0}] reserved for job {1} '{2}'...", engine, job.DbgName, job.DisplayName);
            try
            {
                // IMPORTANT - we are passing the engine's workdir - otherwise we'd be changing the global working
                //             directory, which will start less and less usable the more parallel jobs we have...
                var enginedir = Path.Combine(_EnginesDir.FullName, engine.ToString());
                if (!Directory.Exists(enginedir))
                {
                    Log.DALVIREN.WarnFormat("Creating engine workdir folder: {0}", enginedir);
                    Directory.CreateDirectory(enginedir);
                }
                // Each job runs in its own slot folder, for example engine 3 in the "3" subfolder
                // of the engines directory.
                enginedata.process = job.Start(tokmgr, engine, enginedir);
                // A job cancelled during Start still holds its slot; the caller gets false.
                return !job.IsCanceled;
            }
            catch (Exception ex)
            {
                Log.DALVIREN.ErrorFormat(ex, "[Engine {0}] Failed to start execution engine for {1} '{2}'", engine, job.DbgName, job.DisplayName);
                job.CancelStarting(ILog.GetInnerExceptionsString(ex), false);
                return false;
            }
            finally
            {
                // Runs on every path once the slot is reserved, including failure, so it pairs
                // with the decrements in Release.
                PerfMon.SCRScripting.ScriptingHostsActiveCount.Inc();
                PerfMon.SCRScripting.ScriptingHostsActivePerc.Inc();
            }
        }

        internal void CancelJobAsync(ScriptJob job, string reason)
        {
            job.CancelAsync(reason);
        }

        internal bool IsEngineFree()
        {
            return _Engines.ContainsValue(null);
        }

        /// <summary>
        /// Returns true when the slot is unknown or free, when it has no process, or when the
        /// process has exited and CheckFinished is true; false while the process runs.
        /// </summary>
        internal bool HasJobExited(ScriptJob job)
        {
            var engine = job.Engine;
            if (!Log.DALVIREN.DbgAssertFormat(_Engines.ContainsKey(engine), "FATAL: Invalid engine ID {0} from Job '{1}'", engine, job.DisplayName)) return true;
            var engineinfo = _Engines[engine];
            if (!Log.DALVIREN.DbgAssertFormat(engineinfo != null, "FATAL: NULL engine {0} from Job '{1}'", engine, job.DisplayName)) return true;
            var enginepr = engineinfo.process;
            if (enginepr == null)
            {
                Log.DALVIREN.WarnFormat("[Engine {0}] No Process anymore ({1}).", engine, job.DisplayName);
                job.SetFinished();
                return true;
            }
            // [SCR-627] sometimes "Access is denied (-2147467259)" - according to stackoverflow this seems to
            //           be a .NET/Windows bug...
            // http://social.msdn.microsoft.com/Forums/vstudio/en-US/792b3807-325d-44a5-be7a-696fa531a5ae/processhasexited-gives-access-is-denied-error
            try { if (!enginepr.HasExited) return false; }
            catch(Exception ex)
            {
                Log.DALVIREN.ErrorFormat(ex, "Exception from Process.HasExited");
                // This error code is treated as "still running".
                if (ex.HResult == -2147467259) // Access is denied
                {
                    Log.DALVIREN.Warn("'Access is denied' workaround: assume NOT exited");
                    return false;
                }
                // Any other exception falls through to the exited path below.
                Log.DALVIREN.Error("FATAL: can't check process - must treat like exited!");
            }

            Log.DALVIREN.WarnFormat("[Engine {0}] Process seems to have exited ({1} '{2}').", engine, job.DbgName, job.DisplayName);
            // The result is whatever the job reports about finishing.
            return job.CheckFinished();
        }

        /// <summary>
        /// Does nothing for an unknown or already free slot, so a second Release has no effect. The
        /// finally frees the slot and lowers the counters even if Kill or Close throws.
        /// </summary>
        internal void Release(ScriptJob job)
        {
            var engine = job.Engine;
            if (_Engines.ContainsKey(engine) && _Engines[engine] != null)
            {
                try
                {
                    Log.DALVIREN.InfoFormat("[Engine {0}] releasing...", engine);
                    var enginepr = _Engines[engine].process;
                    if (enginepr != null)
                    {
                        if (!enginepr.HasExited)
                        {
                            Log.DALVIREN.ErrorFormat("[Engine {0}] Process not exited - killing...", engine);
                            enginepr.Kill();
                        }
                        enginepr.Close();
                    }
                }
                catch (Exception ex)
                {
                    Log.DALVIREN.ErrorFormat(ex, "[Engine {0}] {1} ({2}) Error releasing script engine!", engine, job.DbgName, job.DisplayName);
                }
                finally
                {
                    _Engines[engine] = null;
                    PerfMon.SCRScripting.ScriptingHostsActiveCount.Dec();
                    PerfMon.SCRScripting.ScriptingHostsActivePerc.Dec();
                }
            }
        }

        /// <summary>
        /// Holds the slot's process; a non-null instance in _Engines is what marks the slot as
        /// reserved.
        /// </summary>
        private class _EngineData
        {
            public Process process { get; set; }
            public _EngineData()
            {
                process = null;
            }
        }
    }
}
