/*
 * Watches for a reason to stop a PSRunner and then cancels it, optionally starting a
 * ProcessKiller. Start hands _CheckShutdown and _TriggerShutdown to a WorkerTrigger that runs
 * every intervalSecs. Each check may log process statistics, then reports a stop if DoTrigger was
 * called, the trigger file exists or the runner's timeout has passed. _stop only ever changes from
 * false to true, so every check after the first stop returns true.
 */
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Com.JalreNix.PSOp.MelnoDor
{
    class ShutdownTrigger
    {
        /// <summary>
        /// An empty triggerfile disables the file check, and a timeoutSec of 0 or less disables the
        /// timeout check.
        /// </summary>
        public ShutdownTrigger(PSRunner runner, string hostname, string triggerfile = "", long timeoutSec = 0)
        {
            this._runner = runner;
            this._hostname = hostname;
            this._triggerFile = triggerfile;
            this._timeout = TimeSpan.FromSeconds(timeoutSec);
        }


        /// <summary>
        /// _killer is set before the trigger starts because the trigger callback reads it. Returns
        /// this for chaining.
        /// </summary>
        public ShutdownTrigger Start(WorkerFactory workerFactory, int intervalSecs, ProcessKiller killer = null)
        {
            this._killer = killer;
            this._asyncTrigger = new WorkerTrigger("ShutdownTrigger",
                _CheckShutdown, _TriggerShutdown
                ).Start(workerFactory, intervalSecs);
            return this;
        }


        /// <summary>
        /// Only sets the flag; cancelling happens on the next periodic check.
        /// </summary>
        public ShutdownTrigger DoTrigger()
        {
            Log.JobO.Warn("Triggering...");
            this._stop = true;
            return this;
        }


        /// <summary>
        /// Peak sizes are rounded to MB. Failures are logged rather than thrown, so the periodic
        /// check goes on.
        /// </summary>
        public static void WriteProcessStatus(string hostname)
        {
            try
            {
                Process process = Process.GetCurrentProcess();
                int pid = process.Id;
                long maxPaged = process.PeakPagedMemorySize64;
                maxPaged = AvgHelper.RoundToMByte(maxPaged);
                long maxVirtual = process.PeakVirtualMemorySize64;
                maxVirtual = AvgHelper.RoundToMByte(maxVirtual);
                long maxWorkingSet = process.PeakWorkingSet64;
                maxWorkingSet = AvgHelper.RoundToMByte(maxWorkingSet);
                TimeSpan cpuTotal = process.TotalProcessorTime;
                Log.JobO.InfoFormat("{0} {1} ({2}) PagedMem={3}MB VirtualMem={4}MB WorkingSet={5}MB.",
                    hostname, pid, cpuTotal, maxPaged, maxVirtual, maxWorkingSet);
            }
            catch (Exception e)
            {
                Log.JobO.Error(e, "Failed to retrieve process statistics");
            }
        }


        private bool _CheckShutdown(CancellationToken cancelToken)
        {
            // Logging comes before the stop test, so statistics keep appearing after a stop.
            // _lastStatus starts at construction, so the first log comes at least 10 s later.
            if ((DateTime.Now - this._lastStatus) > TimeSpan.FromSeconds(10))
            {
                WriteProcessStatus(_hostname);
                _lastStatus = DateTime.Now;
            }
            if (_stop) return true;

            // The timeout is checked only when no trigger file is found.
            if (!String.IsNullOrEmpty(this._triggerFile) && File.Exists(this._triggerFile))
            {
                Log.JobO.Warn("Stopping - trigger found: " + this._triggerFile);
                this._stop = true;
                Console.WriteLine("*** SRX: Cancelling...");
            }
            else if (this._timeout.Ticks > 0 && this._runner!=null)
            {
                // Compares against UtcNow, so the runner's start time must be UTC. For example, a
                // start at 10:00:00 with timeoutSec 300 stops after 10:05:00.
                DateTime curtime = DateTime.UtcNow;
                DateTime endtime = this._runner.ASYNC_GetStartTime() + this._timeout;
                if (curtime > endtime)
                {
                    Log.JobO.WarnFormat("Stopping - exceeding timeout ({0} = {1})...", this._timeout, endtime);
                    this._stop = true;
                    Console.WriteLine("*** SRX: Stopping - exceeding timeout... ({0})", this._timeout);
                }
            }
            return this._stop;
        }

        /// <summary>
        /// The runner may be cancelled on each call, but _killerStarted keeps the killer to one
        /// start. The killer gets a token that can never be cancelled.
        /// </summary>
        private void _TriggerShutdown(CancellationToken cancelToken)
        {
            if (this._runner!=null)
                this._runner.ASYNC_Cancel();

            if (this._killer!=null && !this._killerStarted)
            {
                this._killerStarted = true;
                this._killer.Start(new CancellationToken());
            }
        }


        private PSRunner         _runner;
        private string           _hostname;
        private string           _triggerFile;
        private TimeSpan         _timeout;
        private bool             _stop;
        private WorkerTrigger    _asyncTrigger;
        private ProcessKiller    _killer;
        private bool             _killerStarted;
        private DateTime         _lastStatus = DateTime.Now;
    }
}
