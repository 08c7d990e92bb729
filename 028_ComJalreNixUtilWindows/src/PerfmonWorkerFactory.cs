using System;
using System.Linq;

using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

using System.Threading.Tasks;
using System.Threading;

namespace Com.JalreNix.Util.Windows
{
	/// <summary>
	/// WorkerTask<>-worker factory with worker-task level performance accounting.
	/// 
	/// see also 
	/// - PMWorkerTask
	/// - WorkerTask
	/// - WorkerFactory
	/// </summary>
	public abstract class PMWorkerFactory : WorkerFactory
	{
		/*-----PUBLIC-------------------------------------------------------*/

		/// <summary>
		/// Callback to implement for special error handling
		/// (e.g. to increment some PC counter naming the faulty task name).
		/// </summary>
		/// <param name="ex">Exception bubbling from the inner child call.</param>
		/// <param name="dbgWorkerName">Name of the worker task</param>
		public abstract void ErrorOccured(Exception ex, string dbgWorkerName);

		/// <summary>
		/// All workertask run created by a worker factory (instance) share a common cancellation token
		/// via TaskStart().
		/// There are versions of the task start method, which allow to modify the
		/// default task creation period and special task creation options.
		/// </summary>
		/// <param name="period">Task creation period in milliseconds.</param>
		/// <param name="dbgLogMS">Time span in milliseconds. If a task does not terminate in all its aspects (including the task creation step) within the time span, additional debug log statements will be printed out.</param>
		/// <param name="options">Optional alternate creation options overriding the defaults (for all tasks created by this factory instance).</param>
		protected PMWorkerFactory(int period = 5000, int dbgLogMS = 10000, TaskCreationOptions options = TaskCreationOptions.None,
			PerfmonCounterItems WorkerThreadsCreated = null, PerfmonCounterItems WorkerThreadsActive = null, PerfmonCounterUsage WorkerThreadUsage = null)
			: base(period, options, dbgLogMS)
		{
			// Each counter may be null; PMWorkerTask checks WTCreated and the helper gets WTActive
			// and WTUsage as they are, null included.
			WTCreated = WorkerThreadsCreated;
			WTActive = WorkerThreadsActive;
			WTUsage = WorkerThreadUsage;
		}

		/*-----INTERNALS----------------------------------------------------*/

		internal PerfmonCounterItems WTCreated { get; private set; }
		internal PerfmonCounterItems WTActive { get; private set; }
		internal PerfmonCounterUsage WTUsage { get; private set; }

		/*-----Impl: WorkerFactory<T>--------------------------------------------*/

		public override WorkerTask<Object> StartNewPeriodic(WorkerTask<Object>.Worker worker, string dbgScope, int period)
		{
			// Every overload passes the factory's shared token source, so cancelling the factory
			// reaches every task it created.
			return new PMWorkerTask<Object>(this, worker, null, dbgScope,
				_tokenSource.Token,
				period, DefaultOptions);
		}
		/// <summary>
		/// This overload alone uses DefaultPeriod; the others take the period given by the caller.
		/// </summary>
		public override WorkerTask<T> StartNewPeriodic<T>(WorkerTask<T>.Worker worker, T data, string dbgScope)
		{
			return new PMWorkerTask<T>(this, worker, data, dbgScope,
				_tokenSource.Token,
				DefaultPeriod, DefaultOptions);
		}
		public override WorkerTask<T> StartNewPeriodic<T>(WorkerTask<T>.Worker worker, T data, string dbgScope, int period)
		{
			return new PMWorkerTask<T>(this, worker, data, dbgScope,
				_tokenSource.Token,
				period, DefaultOptions);
		}
		/// <summary>
		/// The options given here replace DefaultOptions for this one task only.
		/// </summary>
		public override WorkerTask<T> StartNewPeriodic<T>(WorkerTask<T>.Worker worker, T data, string dbgScope, TaskCreationOptions options, int period)
		{
			return new PMWorkerTask<T>(this, worker, data, dbgScope,
				_tokenSource.Token,
				period, options);
		}

		/// <summary>
		/// The async overloads also pass dbgLogSync through to the periodic run.
		/// </summary>
		public override WorkerTask<Object> StartNewPeriodic(WorkerTask<Object>.WorkerAsync worker, string dbgScope, int period, bool dbgLogSync = false)
		{
			return new PMWorkerTask<Object>(this, worker, null, dbgScope,
				_tokenSource.Token,
				period, DefaultOptions, dbgLogSync);
		}
		public override WorkerTask<T> StartNewPeriodic<T>(WorkerTask<T>.WorkerAsync worker, T data, string dbgScope, TaskCreationOptions options, int period, bool dbgLogSync = false)
		{
			return new PMWorkerTask<T>(this, worker, data, dbgScope,
				_tokenSource.Token,
				period, options, dbgLogSync);
		}

		/// <summary>
		/// Do not ever call unless you're shutting down and you'll
		/// care for (at least an) infinite timeout.
		/// Performs internal cleanup of the stock only.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

	} // end of class

	/// <summary>
	/// Wraps each async callback with a perfmonhelper that
	/// enforces performance counter updates.
	/// </summary>
	internal class PMWorkerTask<T> : WorkerTask<T>
	{
		private PMWorkerFactory _factory;

		// ctor: callback + non-periodic -------------------------------
		public PMWorkerTask(
				PMWorkerFactory factory,
				Worker callback,
				T data,
				string dbgScope,
				CancellationToken cancelToken,
				TaskCreationOptions options = TaskCreationOptions.None)
			: base(callback, dbgScope, factory.DBGLogMS, cancelToken)
		{
			_factory = factory;
			// The task starts from inside the constructor, so _factory must be set first; Run and
			// DoWork read it.
			RunNonPeriodic(data, options);
		}

		// ctor: callback + periodic ------------------------------------
		public PMWorkerTask(
				PMWorkerFactory factory,
				Worker callback,
				T data,
				string dbgScope,
				CancellationToken cancelToken,
				int period,
				TaskCreationOptions options = TaskCreationOptions.None)
			: base(callback, dbgScope, factory.DBGLogMS, cancelToken)
		{
			_factory = factory;
			// The synchronous callback always runs with dbgLogSync false.
			RunPeriodic(data, period, options, false);
		}

		// ctor: asynccallback + periodic --------------------------------
		public PMWorkerTask(
				PMWorkerFactory factory,
				WorkerAsync callback,
				T data,
				string dbgScope,
				CancellationToken cancelToken,
				int period,
				TaskCreationOptions options = TaskCreationOptions.None,
				bool dbgLogSync = false)
			: base(callback, dbgScope, factory.DBGLogMS, cancelToken)
		{
			_factory = factory;
			RunPeriodic(data, period, options, dbgLogSync);
		}

		// implement: Task<T: WorkerAsync> -------------------------
		protected override async Task Run(object state)
		{
			// The helper is disposed when the awaited run ends, including when it throws, so the
			// active and usage counters are charged for the whole async run.
			using (new PerfmonResourceHelper(_factory.WTActive, null, null, _factory.WTUsage))
			{
				await base.Run((T)state);
			}
		}

		// implements: Task<T: WorkerTask> -------------------------
		protected override void DoWork(object state)
		{
			// WTCreated is raised for the length of the work and lowered after it. If base.DoWork
			// throws, the decrement is skipped and the counter stays raised.
			if (_factory.WTCreated != null)
			{
				_factory.WTCreated.Inc();
			}
			base.DoWork(state);
			if (_factory.WTCreated != null)
			{
				_factory.WTCreated.Dec();
			}
		}

		// implements: Task<T: WorkerTask> -------------------------
		protected override void DoWork(object state, int period, bool dbgLogSync)
		{
			if (_factory.WTCreated != null)
			{
				_factory.WTCreated.Inc();
			}
			base.DoWork(state, period, dbgLogSync);
			if (_factory.WTCreated != null)
			{
				_factory.WTCreated.Dec();
			}
		}

		// notifies the factory instance -----------------------------
		protected override void ErrorOccured(Exception ex)
		{
			// The base handling runs first, then the factory is told, with the worker name, so it
			// can do its own accounting.
			base.ErrorOccured(ex);
			_factory.ErrorOccured(ex, DBGWorkerName);
		}


	} // end of class
}
