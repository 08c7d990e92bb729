/*
 * Creates worker tasks that all share one CancellationTokenSource, so CancelAll or Dispose stops
 * every task it started at that task's next cancellation check. Each StartNew method only builds a
 * WorkerTask, whose constructor starts the work right away. The overloads differ in whether the
 * callback is synchronous or returns a Task, and in which of period and creation options come from
 * the defaults. Periods are in milliseconds.
 */
using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Com.JalreNix.Util.Util
{
	public class WorkerFactory : IDisposable
	{
		protected CancellationTokenSource _tokenSource;

		/// <summary>
		/// The defaults are a 5000 ms period, no creation options, and 10000 for DBGLogMS, which is
		/// handed to every task created.
		/// </summary>
		public WorkerFactory(int period = 5000, TaskCreationOptions options = TaskCreationOptions.None, int dbgLogMS = 10000)
			: base()
		{
			_tokenSource = new CancellationTokenSource();
			DefaultOptions = options;
			DefaultPeriod = period;
			DBGLogMS = dbgLogMS;
		}

		public TaskCreationOptions DefaultOptions { get; set; }
		public int DefaultPeriod { get; set; }
		public int DBGLogMS { get; set; }

		public void CancelAll(bool throwOnFirstException = false)
		{
			_tokenSource.Cancel(throwOnFirstException);
		}

		public virtual WorkerTask<T> StartNew<T>(WorkerTask<T>.Worker callback, string dbgScope, T data, TaskCreationOptions options)
		{
			// Runs the callback once; DefaultOptions is not applied here.
			return new WorkerTask<T>(callback, data, dbgScope, DBGLogMS, _tokenSource.Token, options);
		}

		public virtual WorkerTask<object> StartNewPeriodic(WorkerTask<object>.Worker callback, string dbgScope, int period)
		{
			// Passes null as data, for callbacks that need none.
			return new WorkerTask<object>(callback, null, dbgScope, DBGLogMS, _tokenSource.Token, period, DefaultOptions);
		}

		public virtual WorkerTask<T> StartNewPeriodic<T>(WorkerTask<T>.Worker callback, T data, string dbgScope)
		{
			// This is the only overload that uses DefaultPeriod.
			return new WorkerTask<T>(callback, data, dbgScope, DBGLogMS, _tokenSource.Token, DefaultPeriod, DefaultOptions);
		}

		public virtual WorkerTask<T> StartNewPeriodic<T>(WorkerTask<T>.Worker callback, T data, string dbgScope, int period)
		{
			return new WorkerTask<T>(callback, data, dbgScope, DBGLogMS, _tokenSource.Token, period, DefaultOptions);
		}

		public virtual WorkerTask<T> StartNewPeriodic<T>(WorkerTask<T>.Worker callback, T data, string dbgScope, TaskCreationOptions options, int period)
		{
			return new WorkerTask<T>(callback, data, dbgScope, DBGLogMS, _tokenSource.Token, period, options);
		}


		public virtual WorkerTask<object> StartNewPeriodic(WorkerTask<object>.WorkerAsync callback, string dbgScope, int period, bool dbgLogSync)
		{
			return new WorkerTask<object>(callback, null, dbgScope, DBGLogMS, dbgLogSync, _tokenSource.Token, period, DefaultOptions);
		}

		public virtual WorkerTask<T> StartNewPeriodic<T>(WorkerTask<T>.WorkerAsync callback, T data, string dbgScope, TaskCreationOptions options, int period, bool dbgLogSync)
		{
			return new WorkerTask<T>(callback, data, dbgScope, DBGLogMS, dbgLogSync, _tokenSource.Token, period, options);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				CancelAll();
				// Every task takes its token from this source, so no task can be started after
				// disposal, because reading Token then throws ObjectDisposedException.
				_tokenSource.Dispose();
			}
		}
	}
}
