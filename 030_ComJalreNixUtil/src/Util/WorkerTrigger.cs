/*
 * Polls a condition on a periodic WorkerTask and runs an action whenever the condition returns
 * true, passing the task's cancellation token to both. Start and Stop return the trigger itself,
 * so calls can be chained.
 */
using Com.JalreNix.Util.Logging;
using System.Linq;
using System.Threading;

namespace Com.JalreNix.Util.Util
{
	public class WorkerTrigger
	{
		public delegate bool CheckEvent(CancellationToken cancelToken);
		public delegate void ExecuteTrigger(CancellationToken cancelToken);
		string _dbgScope;
		WorkerTaskBase _workerTask;
		CheckEvent _checkTrigger;
		ExecuteTrigger _executeTrigger;

		public WorkerTrigger(string dbgScope, CheckEvent checkfunc, ExecuteTrigger triggerfunc)
		{
			_dbgScope = dbgScope;
			_checkTrigger = checkfunc;
			_executeTrigger = triggerfunc;
		}

		public WorkerTrigger Start(WorkerFactory workerFactory, int intervalSecs)
		{

			Log.Util.InfoFormat("Starting trigger WorkerTask '{0}'.", _dbgScope);
			// The interval is given in seconds and converted to the milliseconds that
			// WorkerFactory expects.
			_workerTask = workerFactory.StartNewPeriodic(CheckNextSchedule,
				_dbgScope,
				intervalSecs * 1000);
			return this;
		}

		public WorkerTrigger Stop()
		{
			var task = _workerTask;
			// Clearing the field first makes a second Stop do nothing.
			_workerTask = null;
			if (task != null)
			{
				Log.Util.InfoFormat("Stopping trigger WorkerTask '{0}'.", _dbgScope);
				task.Stop();
			}
			return this;
		}

		// Defines a callback to be called from the WorkerTask
		void CheckNextSchedule(WorkerTaskBase task, object obj)
		{
			if (_checkTrigger( task.CancelToken))
			{
				using (new RuntimeLogger("WorkerTask "+_dbgScope))
				{
					_executeTrigger( task.CancelToken );
				}
			}
		}
	}
}
