/*
 * Runs a caller-supplied callback, either plain or returning a Task, on a Task started with the
 * default scheduler, either once or repeatedly until stopped or cancelled. A WorkerTask<T>
 * constructor stores the delegate and starts the task at once. The task calls DoWork, which calls
 * the overridden Run, which invokes the delegate with the data cast back to T. Before each pass
 * the loops check the shared _Stopped flag and the cancellation token, and any exception from Run
 * is caught and passed to ErrorOccured. Timings and debug texts built from the scope and the
 * delegate target go through RuntimeLogger.
 */
using Com.JalreNix.Util.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Com.JalreNix.Util.Util
{
	public abstract class WorkerTaskBase
	{
		public CancellationToken CancelToken { get; private set; }
		public int DBGLogMS { get; set; }
		public string DBGScope { get; private set; }
		public string DBGWorkerName
		{
			get {
				// Before a task has been assigned, the id part is empty, giving WorkerTask 'Sync'
				// rather than, say, WorkerTask12 'Sync'.
				string taskID = (_OSTask != null) ? _OSTask.Id.ToString() : "";
				return string.Format("WorkerTask{0} '{1}'", taskID, DBGScope);
			}
		}
		/// <summary>
		/// With no target, period 500 gives (500ms) and period 0 gives an empty string. With target
		/// X, period 500 gives (500ms, X) and period 0 gives (X).
		/// </summary>
		protected string _DBGDetails(int period = 0)
		{
			if (string.IsNullOrEmpty(_DBGTarget))
			{
				return (period <= 0) ? "" : string.Format("({0}ms)", period);
			}
			if (period>0)
			{
				return string.Format("({0}ms, {1})", period, _DBGTarget);
			}
			return string.Format("({0})", _DBGTarget);
		}
		protected Task _OSTask;
		protected bool _Stopped;
		protected string _DBGTarget = "";

		public Task TaskHandle { get { return _OSTask; } }

		protected WorkerTaskBase(CancellationToken cancelToken, string dbgScope, int dbgLogMS)
		{
			CancelToken = cancelToken;
			DBGScope = dbgScope;
			DBGLogMS = dbgLogMS;
		}

		protected abstract Task Run(object state);

		/// <summary>
		/// Only sets the flag, so a Run already in progress still finishes. The periodic loop ends
		/// at its next check, and its wait between passes also wakes on this flag.
		/// </summary>
		public void Stop()
		{
			_Stopped = true;
		}

		protected virtual void ErrorOccured(Exception ex)
		{
			Log.Util.ErrorFormat(ex, "Error on {0}", DBGWorkerName );
		}

		/// <summary>
		/// Runs Run once and blocks the calling thread until its Task completes. It does nothing if
		/// Stop or cancellation came first.
		/// </summary>
		protected virtual void DoWork(object state)
		{
			if (_Stopped || CancelToken.IsCancellationRequested)
			{
				return;
			}
			try
			{
				using (new RuntimeLogger(Log.Util, string.Format("Run-once {0} {1}", DBGWorkerName, _DBGDetails()), true))
				{
					Run(state).GetAwaiter().GetResult();
				}
			}
			catch (Exception ex)
			{
				ErrorOccured(ex);
			}
		}

		// not very efficent!!!
		protected virtual async void DoWork(object state, int period, bool dbgLogSync)
		{
			using (new RuntimeLogger(Log.Util, string.Format("{0} {1}", DBGWorkerName, _DBGDetails(period)), true))
			{
				while (!_Stopped && !CancelToken.IsCancellationRequested)
				{
					if (dbgLogSync)
					{
						Log.Util.WarnFormat("#########1START-{0}###", DBGScope);
					}
					try
					{
						// Only the caller that raises the counter from 0 to 1 runs the work, and
						// an overlapping pass skips Run. The finally block undoes every increment.
						var entry = Interlocked.Increment(ref entered);
						if (dbgLogSync)
						{
							Log.Util.WarnFormat("#########2ENTERED-{0}:{1}###", DBGScope, entry);
						}
						if (entry == 1)
						{
							// DBGLogMS is passed as this entry's time limit, and a value of 0 also
							// asks for the start to be logged.
							using (new RuntimeLogger(Log.Util, DBGWorkerName, startAlso: DBGLogMS==0, endAfterMS: DBGLogMS))
							{
								await Run(state);
							}
							if (dbgLogSync)
							{
								Log.Util.WarnFormat("#########3FINISHED-{0}###", DBGScope);
							}
						}
					}
					catch (Exception ex)
					{
						ErrorOccured(ex);
					}
					finally
					{
						if (dbgLogSync)
						{
							Log.Util.WarnFormat("#########4LEAVING-{0}:{1}...###", DBGScope, entered);
						}
						var left= Interlocked.Decrement(ref entered);
						if (dbgLogSync)
						{
							Log.Util.WarnFormat("#########5LEFT-{0}:{1}###", DBGScope, left);
						}
					}
					if (dbgLogSync)
					{
						Log.Util.WarnFormat("#########6ENDED-{0}###", DBGScope);
					}
					// Waits up to period milliseconds between passes but returns early once Stop
					// or cancellation is seen, so the loop can exit without sleeping out the full
					// period.
					SpinWait.SpinUntil(() => CancelToken.IsCancellationRequested || _Stopped, period);
				}
			}
		}

		int entered = 0;
	}

	public class WorkerTask<T> : WorkerTaskBase
	{
		public delegate void Worker(WorkerTaskBase task, T data);
		public delegate Task WorkerAsync(WorkerTaskBase task, T data);
		protected Worker _worker;
		protected WorkerAsync _workerasync;

		public WorkerTask(Worker callback, T data, string dbgScope, int dbgLogMS, CancellationToken cancelToken, int period, TaskCreationOptions options = TaskCreationOptions.None)
			: this(callback, dbgScope, dbgLogMS, cancelToken)
		{
			RunPeriodic(data, period, options);
		}

		public WorkerTask(WorkerAsync callback, T data, string dbgScope, int dbgLogMS, bool dbgLogSync, CancellationToken cancelToken, int period, TaskCreationOptions options = TaskCreationOptions.None)
			: this(callback, dbgScope, dbgLogMS, cancelToken)
		{
			RunPeriodic(data, period, options, dbgLogSync);
		}

		public WorkerTask(Worker callback, T data, string dbgScope, int dbgLogMS, CancellationToken cancelToken, TaskCreationOptions options = TaskCreationOptions.None)
			: this(callback, dbgScope, dbgLogMS, cancelToken)
		{
			RunNonPeriodic(data, options);
		}

		protected WorkerTask(Worker worker, string dbgScope, int dbgLogMS, CancellationToken cancelToken )
			: base(cancelToken, dbgScope, dbgLogMS)
		{
			_worker = worker;
			// A static method delegate has no Target, so _DBGTarget stays empty and the debug
			// texts show only the period.
			if (worker != null && worker.Target != null)
			{
				_DBGTarget = worker.Target.ToString();
			}
		}

		protected WorkerTask(WorkerAsync worker, string dbgScope, int dbgLogMS, CancellationToken cancelToken)
			: base(cancelToken, dbgScope, dbgLogMS)
		{
			_workerasync = worker;
			if (worker != null && worker.Target != null)
			{
				_DBGTarget = worker.Target.ToString();
			}
		}

		protected void RunPeriodic(T data, int period, TaskCreationOptions options = TaskCreationOptions.None, bool dbgLogSync = false)
		{
			// LongRunning is always added to the caller's options. A token that is already
			// cancelled when StartNew is called keeps the task from starting.
			_OSTask = Task.Factory.StartNew(() => DoWork(data, period, dbgLogSync), CancelToken, options | TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		protected void RunNonPeriodic( T data, TaskCreationOptions options = TaskCreationOptions.None)
		{
			_OSTask = Task.Factory.StartNew(() => DoWork(data), CancelToken, options, TaskScheduler.Default);
		}

		protected override async Task Run(object data)
		{
			// The plain delegate is used if both are set. With neither set, Run completes without
			// doing anything, and the cast throws if data is not a T.
			if (_worker != null)
			{
				_worker.Invoke(this, (T)data);
			}
			else if (_workerasync != null)
			{
				await _workerasync.Invoke(this, (T)data);
			}
		}
	}
}
