/*
 * Brings entities to an export and retries the ones that fail. AddElement places new items in the
 * pending queue. The caller then reports each one with Commit or Fail. Failed items move to the
 * deferred queue, and also to the repository if one is configured; GetNext later moves them back
 * to pending for another attempt. Init loads leftover repository entries at startup, and Close
 * stops intake and writes the remaining pending items to the repository.
 */
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.JalreNix.Base.Services
{
	/// <summary>
	///This class contains the queing-logic for database exports. Failed elements
	///are buffered (optionally in a repository) and handed out again for retrying.
	/// </summary>
	public class ExportQueue<T> where T : BaseEntity
	{
		private ServiceEventLogger _EventLogger { get; set; }

		// pending = in the repo or new, mix of deferred instances that can be
		//           re-read from the repo or a new item passed to Add(), updated during retrying
		private TQueue<T> _Pending = new TQueue<T>("PendingQ");

		// deferred = initially read from the repo or sending wasn't successful
		private TQueue<T> _Queue = new TQueue<T>("DeferredQ");

		private IInstanceRepository<T, string> _Repo = null; // may be null
		private bool _useRepo = false; // replaces the many _repo != null checks, is false always if _repo == null
		private bool _exportTroughRepo = false; // stores the data into the repo immediately
		private readonly object _lockobj = new object();
		/// <summary>
		/// The two flags drive the retry events: _addedToQueue means new deferred items arrived
		/// since the last hand-out, and _removedFromQueue means items were handed out since the
		/// queue was last found empty.
		/// </summary>
		private bool _addedToQueue = false;
		private bool _removedFromQueue = false;
		/// <summary>
		/// With this start value the first full-queue warning fires once the repository holds 10
		/// items. After that, warnings fire at each further hundred.
		/// </summary>
		private int _lastcount = -90;
		private int _retrycount = 0; // number of items in the repo or queue that unsuccessfully tried to export prior
		private QueueElementFactory<T> _ElemFactory;
		private Boolean _IsClosed = false;

		public ExportQueue(ServiceEventLogger eventlogger,
				QueueElementFactory<T> factory,
				IInstanceRepository<T, string> repo = null, bool exportThroughRepo = false)
		{
			_ElemFactory = factory;
			_Repo = repo;
			_useRepo = _Repo != null;
			_exportTroughRepo = exportThroughRepo;
			if (eventlogger == null)
				throw new ArgumentNullException("ServiceEventLogger not given");
			_EventLogger = eventlogger;
		}

		/// <summary>
		/// The closed state is checked here only by a debug assertion. With exportThroughRepo the
		/// element is written to the repository as soon as it is added, not only after it fails.
		/// </summary>
		public void AddElement(T instance)
		{
			Log.DALVIREN.DbgAssert(!_IsClosed, "FATAL: ExportQueue is closed!!!");
			QueueElement<T> elem = _ElemFactory.Create(instance);
			_Pending.Add(elem);
			if (_useRepo && _exportTroughRepo)
				_TryAddToRepo(elem);
		}

		public void AddElements(IEnumerable<T> instances)
		{
			foreach (T instance in instances)
			{
				AddElement(instance);
			}
		}

		/// <summary>
		/// If the instance is not pending, its repository copy is still removed by name so it will
		/// not be loaded again. IsMarked is true only for elements handed out by GetNext, so the
		/// deferred percentage counts successful retries.
		/// </summary>
		public void Commit(T instance)
		{
			long id = _ElemFactory.GetInstanceID(instance);
			QueueElement<T> committed = _Pending.Remove(id);
			if (committed == null)
			{
				Log.DALVIREN.DbgAssertFormat("ExtDB Queue: Committed instance ID={0} not pending! ({1})", id, instance);
				if (_useRepo)
				{
					var name = _ElemFactory.GetInstanceName(instance);
					_Repo.Remove(name);
				}
				return;
			}

			PerfMon.SCRDatabase.ExternalDbDeferredPerc.Inc(committed.IsMarked);
			Log.DALVIREN.DbgAssertFormat(instance.Equals(committed.Instance),
				"ExtDB Queue: Element mismatch on ID={0} removing {1} from pending queue: {2}",
				id, instance, committed.Instance);
			if (_useRepo)
				_Repo.Remove(committed.Name);
		}

		public void Fail(T instance)
		{
			// Once closed, failures are ignored, because Close has already dealt with the pending
			// elements.
			if (_IsClosed)
				return;

			long id = _ElemFactory.GetInstanceID(instance);
			QueueElement<T> failed = _Pending.Remove(id);
			if (failed == null)
			{
				Log.DALVIREN.DbgAssertFormat("ExtDB Queue: Failed instance ID={0} not pending! ({1})", id, instance);
				return;
			}
			failed.IsMarked = false;
			Log.DALVIREN.DbgAssertFormat(instance.Equals(failed.Instance),
				"ExtDB Queue: Element mismatch on ID={0} removing {1} from pending queue: {2}",
				id, instance, failed.Instance);

			// With a repository, an element is requeued only if it is now stored there. If the
			// repository write failed, the element is reported as lost instead. Without a
			// repository, it stays in memory.
			if (_useRepo && !failed.IsInRepo)
				_TryAddToRepo(failed);
			if (!_useRepo || failed.IsInRepo)
			{
				_Queue.Add(failed);
				_addedToQueue = true;
				PerfMon.SCRDatabase.ExternalDbQueued.Inc();
			}
			else
			{
				PerfMon.SCRDatabase.ExternalDbExportFailed.Inc();
				var info = _ElemFactory.GetInstanceInfo(failed.Instance);
				_EventLogger.EExternalDatabaseLost(failed.Name, info);
			}
		}

		public void Fail(IEnumerable<T> instances)
		{
			foreach (T instance in instances)
			{
				Fail(instance);
			}
		}

		public Boolean HasNext()
		{
			return _Queue.Count > 0;
		}

		/// <summary>
		/// Returns null when the queue is closed or empty. The loop skips elements whose instance
		/// could not be read from the repository; TryReadFromRepo has already dropped those from
		/// pending.
		/// </summary>
		public T GetNext()
		{
			QueueElement<T> next = null;
			do
			{
				next = _IsClosed ? null : _TryGetNext();
				if (next != null)
				{
					PerfMon.SCRDatabase.ExternalDbQueued.Dec();
					// Without a repository, every element must still carry its instance, because
					// there is nowhere to reload it from.
					if (!_useRepo)
						Log.DALVIREN.DbgAssertFormat(next.HasInstance(), "In-memory buffer element has no instance: {0}", next.Name);
					else if (!next.HasInstance())
						TryReadFromRepo(next);
				}
			} while (next != null && !next.HasInstance());
			if (next == null)
				return null;

			next.IsMarked = true; // to count pending retries that have been successful
			PerfMon.SCRDatabase.ExternalDbRetries.Inc();
			return next.Instance;
		}

		/// <summary>
		/// Under the lock, the head of the deferred queue moves to pending. The events are raised
		/// after the lock is released.
		/// </summary>
		private QueueElement<T> _TryGetNext()
		{
			var retries = false;
			var moreretries = false;
			var count = 0;
			QueueElement<T> elem;
			lock (_lockobj)
			{
				elem = _Queue.GetNext();
				if (elem != null)
				{
					_Pending.Add(elem);
					_Queue.Remove(elem.ID);
					// When new failures arrived, _retrycount records the batch size including this
					// element: with 4 deferred items it becomes 3 remaining + 1 = 4.
					if (_addedToQueue)
						_retrycount = _Queue.Count + 1;
					retries = _addedToQueue;
					_addedToQueue = false;
					_removedFromQueue = true;
					count = _retrycount;
				}
				else
				{
					// The first empty poll after items were handed out triggers the retry-done
					// event exactly once.
					moreretries = _removedFromQueue;
					_removedFromQueue = false;
					count = _retrycount;
				}
			}
			if (retries)
				_EventLogger.IExportQueueRetrying(count);
			if (moreretries)
				_EventLogger.IExportQueueRetryDone(count);
			return elem;
		}

		///<summary>
		/// Read pending instances from repo and enqueue.
		///</summary>
		public int Init()
		{
			// Entries are created from their ID only; GetNext reads the instance lazily. The
			// return value is the repository count.
			if (!_useRepo)
				return 0;

			var names = _TryLoadFromRepo();
			foreach (string name in names)
			{
				var id = StrHelper.StringToLong(name, 0, "ExportQueue repository names");
				// A name that does not parse becomes 0, so the entry is marked faulty rather than
				// queued.
				if (id == 0)
				{
					Log.DALVIREN.WarnFormat("ExtDB Queue: Unexpected file '{0}' in ExportQueue repository.", name);
					_Repo.Faulty(name);
				}
				else
				{
					QueueElement<T> elem = _ElemFactory.Create(id);
					_Queue.Add(elem);
					_addedToQueue = true;
					PerfMon.SCRDatabase.ExternalDbQueued.Inc();
					elem.IsInRepo = true;
				}
			}

			return _CheckCount();
		}

		/// <summary>
		/// Stop receiving new elements, return counted elements in the queue.
		/// </summary>
		public int Close()
		{
			// Returns the number of pending elements at the first call, and -1 on later calls.
			// With exportThroughRepo the items are already stored, so nothing is written here and
			// pending is left as it is.
			if (!_IsClosed)
			{
				// stop receiving new elements (AddElement() and Fail())
				_IsClosed = true;

				//move pending elements to repo and remove them
				var values = _Pending.Values.ToList();
				int count = values.Count;
				if (_useRepo && count > 0 && !_exportTroughRepo)
				{
					Log.DALVIREN.InfoFormat("ExtDB Queue: Storing {0} pending elements to the repository...", count);
					foreach (QueueElement<T> elem in values)
					{
						if (elem.HasInstance() && !elem.IsInRepo)
						{
							_Repo.Add(elem.Instance, elem.Name);
						}
						_Pending.Remove(elem.ID);
					}
				}

				return count;
			}

			return -1;
		}

		private int _CheckCount()
		{
			// Example: a count of 250 against _lastcount 90 sets _lastcount to 200 and warns, so
			// the next warning comes at 300.
			var info = _Repo.Count;
			if (info >= _lastcount + 100)
			{
				_lastcount = ((info / 100) * 100);
				_EventLogger.WExportQueueFull(_Repo.Name, info, _Repo.Limit);
			}
			return info;
		}

		/// <summary>
		/// If the write throws, IsInRepo stays false, which makes Fail report the element as lost.
		/// </summary>
		private void _TryAddToRepo(QueueElement<T> elem)
		{
			try
			{
				const string PID_UNBOUND = "0";
				var name = elem.Name;
				Log.DALVIREN.DbgAssertFormat(!PID_UNBOUND.Equals(name),
					"Unexpected write ExtDB queue element '0'?");
				_Repo.Add(elem.Instance, name);
				elem.IsInRepo = true;
				_CheckCount();
			}
			catch (Exception ex)
			{
				var info = _ElemFactory.GetInstanceInfo(elem.Instance);
				var msg = string.Format("Failed to store element '{0}' ({1})", elem.Name, info);
				Log.DALVIREN.ErrorFormat(ex, msg);
				_EventLogger.EExportQueueError(ex, _Repo.Name, msg);
			}
		}

		private IEnumerable<string> _TryLoadFromRepo()
		{
			try
			{
				// If loading fails, an empty list is returned, so Init queues nothing.
				return _Repo.Load();
			}
			catch (Exception ex)
			{
				_EventLogger.EExportQueueError(ex, _Repo.Name, "Failed to load buffered reports for the external database");
			}
			return new List<string>();
		}

		/// <summary>
		/// If the read fails or returns no instance, the entry is marked faulty, counted as lost
		/// and removed from pending. GetNext then moves on to the next element. The timer only
		/// feeds the success log.
		/// </summary>
		private void TryReadFromRepo(QueueElement<T> elem)
		{
			ASRuntime timer = new ASRuntime();
			var name = elem.Name;
			var repoinfo = _Repo.RepoSpecificInfo(name);
			try
			{
				elem.Instance = _Repo.Read(name);
			}
			catch (Exception ex)
			{
				var msg = string.Format("Failed to read queued element '{0}' from {1} (also check *.err)", name, repoinfo);
				Log.DALVIREN.ErrorFormat(ex, msg);
				_EventLogger.EExportQueueError(ex, _Repo.Name, msg);
			}
			if (elem.HasInstance())
				Log.DALVIREN.InfoFormat("Queue element read from repository: {0}, {1} ({2}): {3}",
					elem.Instance, name, timer.Elapsed, repoinfo);
			else
			{
				PerfMon.SCRDatabase.ExternalDbExportFailed.Inc();
				_EventLogger.EExternalDatabaseLost(name, repoinfo);
				_Repo.Faulty(name);
				_Pending.Remove(elem.ID);
			}
		}
	}
}
