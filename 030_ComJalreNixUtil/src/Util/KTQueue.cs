/*
 * Provides thread-safe keyed collections of wrapper elements backed by ConcurrentDictionary. One
 * is generic over the key type, and the other is keyed by a long ID that the element computes
 * itself. Elements are added under their ID and looked up or removed by key. GetNext picks the
 * element with the smallest ID by sorting all values on each call. There is no insertion order:
 * Get returns whatever the dictionary enumerates first, and duplicate adds are rejected and
 * reported through a debug assertion.
 */
using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Com.JalreNix.Util.Util
{
	public class KTQueueElement<K,T>
		where T : class
	{
		public KTQueueElement(K id, T instance)
		{
			Instance = instance;
			ID = id;
			IsMarked = false;
		}

		public T Instance
		{
			get; set;
		}

		public K ID { get; set; }

		public bool HasInstance()
		{
			return Instance != null;
		}

		public bool IsMarked
		{
			get; set;
		}

		public string Name
		{
			get { return _GetName(); }
		}

		protected virtual string _GetName()
		{
			return ID.ToString();
		}

	}

	public class KTQueue<K,T>
		where T : class
	{
		ConcurrentDictionary<K, KTQueueElement<K,T>> Queue = new ConcurrentDictionary<K, KTQueueElement<K, T>>();

		public KTQueue(string dbgName)
		{
			this.dbgName = dbgName;
		}
		public string dbgName { get; private set; }

		public int Count { get { return Queue.Count; } }

		public ICollection<KTQueueElement<K, T>> Values { get { return Queue.Values; } }
		public ICollection<K> Keys { get { return Queue.Keys; } }

		public bool TryAdd(KTQueueElement<K,T> elem)
		{
			var key = elem.ID;
			bool added = Queue.TryAdd(key, elem);
			if (!added)
			{
				KTQueueElement<K,T> oldelem;
				Queue.TryGetValue(key, out oldelem);
				// A duplicate key leaves the stored element in place, and the method returns false
				// after the debug assertion.
				Log.Util.DbgAssertFormat("[{0} Queue] Element already queued: {1}", dbgName, key);
			}
			return added;
		}

		public void AddOrUpdate(KTQueueElement<K,T> elem)
		{
			// The indexer overwrites an existing entry silently, unlike TryAdd.
			Queue[elem.ID] = elem;
		}

		public void AddOrUpdate(KTQueueElement<K,T> elem, Func<K, KTQueueElement<K,T>, KTQueueElement<K,T>> UpdateMethod)
		{
			Queue.AddOrUpdate(elem.ID, elem, UpdateMethod);
		}

		public KTQueueElement<K,T> Remove(K key)
		{
			KTQueueElement<K,T> elem;
			if (Queue.TryRemove(key, out elem))
			{
				return elem;
			}
			return null;

		}

		public KTQueueElement<K,T> Remove(KTQueueElement<K,T> elem)
		{
			return Remove(elem.ID);
		}

		public KTQueueElement<K,T> Get()
		{
			// On an empty dictionary FirstOrDefault yields a default pair whose Value is null, so
			// Get returns null.
			var elem = Queue.FirstOrDefault();
			return elem.Value;
		}

		public KTQueueElement<K,T> Get(K key)
		{
			KTQueueElement<K,T> elem;
			if (Queue.TryGetValue(key, out elem))
			{
				return elem;
			}
			return null;
		}

		public KTQueueElement<K, T> GetNext()
		{
			// OrderBy uses the default comparer for K, so K must be comparable. Every call sorts
			// all values, which costs O(n log n).
			var elem = Queue.Values.OrderBy(e => e.ID).FirstOrDefault();
			return elem;

		}
	}

	public abstract class QueueElement<T>
		where T : class
	{
		protected long _id;
		protected bool _useThisID;

		protected abstract long _GetID();

		public QueueElement(long id, bool useThisID = false)
		{
			Instance = default(T);
			_id = id;
			_useThisID = useThisID;
			IsMarked = false;
			IsInRepo = false;
		}

		public QueueElement(T instance)
		{
			Instance = instance;
			_id = 0;
			_useThisID = false;
			IsMarked = false;
			IsInRepo = false;
		}

		public bool IsMarked
		{
			get; set;
		}

		public bool IsInRepo
		{
			get; set;
		}

		public T Instance
		{
			get; set;
		}

		public bool HasInstance()
		{
			return Instance != null;
		}

		/// <summary>
		/// With no instance the stored _id is used. With an instance, _id is used only when
		/// useThisID was set, and otherwise the subclass's _GetID. For example, an element built
		/// with id 42 and no instance reports 42 until Instance is assigned, then reports _GetID's
		/// value.
		/// </summary>
		public long ID
		{
			get
			{
				if (!HasInstance())
				{
					return _id;
				}
				return _useThisID ? _id : _GetID();
			}
		}

		public string Name
		{
			get { return _GetName(); }
		}

		protected virtual string _GetName()
		{
			return ID.ToString();
		}
	}

	public class TQueue<T>
	  where T : class
	{
		//Use a dictionary to make it faster to remove an element (O(1) vs. O(n)).

		ConcurrentDictionary<long, QueueElement<T>> Queue = new ConcurrentDictionary<long, QueueElement<T>>();
		string _dbgName;

		public TQueue(string dbgName)
		{
			_dbgName = dbgName;
		}

		public int Count { get { return Queue.Count; } }

		public ICollection<QueueElement<T>> Values { get { return Queue.Values; } }
		public ICollection<long> Keys { get { return Queue.Keys; } }

		public bool Add(QueueElement<T> elem)
		{
			// The key is the ID at insertion time. If the element's ID changes later, for example
			// because Instance gets set, Remove must be given the old key.
			var key = elem.ID;
			bool added = Queue.TryAdd(key, elem);
			if (!added)
			{
				QueueElement<T> oldelem;
				Queue.TryGetValue(key, out oldelem);
				Log.Util.DbgAssertFormat("[{0} Export Queue] Element already queued: {1}", _dbgName, key);
			}
			return added;
		}

		public QueueElement<T> Remove(long key)
		{
			QueueElement<T> elem;
			if (Queue.TryRemove(key, out elem))
			{
				return elem;
			}
			return null;

		}

		public QueueElement<T> GetNext()
		{
			// Returns the smallest ID first; like KTQueue.GetNext, it sorts all values on each
			// call.
			var elem = Queue.Values.OrderBy(e => e.ID).FirstOrDefault();
			return elem;

		}
	}
}
