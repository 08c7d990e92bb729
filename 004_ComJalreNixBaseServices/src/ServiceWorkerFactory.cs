using System;
using System.Threading.Tasks;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Perfmon enabled factory that creates <see cref="PMScheduledWorker"/> objects.
    /// </summary>
    public class ServiceWorkerFactory : PMWorkerFactory
    {
        /// <summary>
        /// Optional. When it is null, worker errors are not written to the event log.
        /// </summary>
        private ServiceEventLogger _evt;
        #region Constructors

        /// <summary>
        /// These parameters are passed through to PMWorkerFactory. Only evt is kept by this class.
        /// </summary>
        public ServiceWorkerFactory(int period = 5000, int dbgLogMS = 10000,
            TaskCreationOptions options = TaskCreationOptions.None,
            ServiceEventLogger evt = null,
            PerfmonCounterItems WorkerThreadsCreated = null, PerfmonCounterItems WorkerThreadsActive = null,
            PerfmonCounterUsage WorkerThreadUsage = null)
            : base(period, dbgLogMS, options, WorkerThreadsCreated, WorkerThreadsActive, WorkerThreadUsage)
        {
            _evt = evt;
        }

        #endregion

        #region Overrides of base class method ErrorOccured

        /// <summary>
        /// Process an exception thrown out of the creator task.
        /// </summary>
        /// <remarks>
        /// Writes the error to the event log through the <see cref="ServiceEventLogger"/>, if one was given.
        /// </remarks>
        /// <param name="ex">Exception that was thrown on creation.</param>
        /// <param name="dbgWorkerName">Information about the Worker (for logging).</param>
        public override void ErrorOccured(Exception ex, string dbgWorkerName)
        {
            // Without an event logger the error is dropped here.
            if (_evt != null)
            {
                string msg = "Error on " + dbgWorkerName;
                if (ex != null)
                {
                    // The exception chain is put on its own lines after the worker name, and the
                    // stack trace follows when there is one.
                    msg += Environment.NewLine + ILog.GetInnerExceptionsString(ex, "", "", true, true) + Environment.NewLine;
                    if (ex.StackTrace != null)
                    {
                        msg += ex.StackTrace;
                    }
                }
                _evt.EWorkerTask(msg);
            }
        }

        #endregion

    }
}
