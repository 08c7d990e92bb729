/*
 * Reloads the script library through AppSystem on a fixed minute interval, or sooner after Trigger
 * is called. Start sets the first deadline and registers CheckNextSchedule as a periodic worker.
 * Trigger raises a flag under a lock. Each check that fires clears the flag, moves the deadline
 * and then reloads.
 */
using System;
using System.Threading;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;

namespace Com.JalreNix.BE.ResourceMgr
{
    internal class ScriptLibChecker
    {
        private AppSystem _SYS;

        private readonly object _lockobj = new object();
        private int _intervalMinutes;
        private DateTime _nextTime;
        /// <summary>
        /// Set by Trigger and cleared in CheckNextSchedule; both writes happen under _lockobj.
        /// </summary>
        private bool _triggered;

        public ScriptLibChecker(AppSystem sys, int intervalMinutes)
        {
            _SYS = sys;
            _intervalMinutes = intervalMinutes;
        }

        /// <summary>
        /// msInterval sets how often the check runs, not how often reloads happen. With 30 minutes
        /// and 60000 ms, the check runs every minute and a scheduled reload comes about 30 minutes
        /// after the last one.
        /// </summary>
        public ScriptLibChecker Start(PMWorkerFactory workerFactory, int msInterval)
        {
            DateTime now = DateTime.Now;
            _SetNextTime(now);
            workerFactory.StartNewPeriodic(CheckNextSchedule, "ScriptLib", msInterval);
            return this;
        }

        public void Trigger(string path="", string name="",string oldPath="",string oldName="")
        {
            lock ( _lockobj )
            {
                // The counter and log fire only on the first trigger since the last reload, so a
                // burst of file events leads to one scan.
                if (!_triggered)
                {
                    PerfMon.SCRScripting.ScriptLibTriggered.Inc();
                    Log.DALVIREN.DebugFormat("Triggered! ({0}\\{1} -> {2}\\{3})",oldPath,oldName,path,name);
                }
                _triggered = true;
            }
        }

        private void CheckNextSchedule(WorkerTaskBase task, object obj)
        {
            DateTime now = DateTime.Now;
            if ( _triggered )
            {
                Log.DALVIREN.Info("Requesting triggered script library scan...");
            }
            else if (now > _nextTime)
            {
                Log.DALVIREN.Info("Requesting scheduled script library scan...");
            }
            else
            {
             return;
            }

            lock ( _lockobj )
            {
                // The deadline restarts from this check's time, so a triggered reload also
                // postpones the next scheduled one. A trigger that arrives after this block is
                // kept for the next cycle.
                _SetNextTime(now);
                _triggered = false;
                PerfMon.SCRScripting.ScriptLibTriggered.Reset();
            }
            _PerformScriptReload(task.CancelToken);
       }
        private void _SetNextTime(DateTime now)
        {
            _nextTime = now.AddMinutes(_intervalMinutes);
        }

        private void _PerformScriptReload(CancellationToken cancelToken)
        {
            _SYS.ReloadScriptLibrary();
        }
    }
}
