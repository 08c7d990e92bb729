using System;
using System.Collections.Concurrent;

using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Windows
{
	/// <summary>
	/// Base for PerfCounter Category with Instances.
	/// </summary>
	public abstract class EmptyCategoryInstance : EmptyCategory
	{
		/// <summary>
		/// Instances are keyed by name in a concurrent map, so add, lookup and remove can run from
		/// several threads without an outer lock.
		/// </summary>
		private ConcurrentDictionary<String, EmptyCategory> _Instances;

		/// <summary>
		/// Ctor.
		/// </summary>
		public EmptyCategoryInstance(String name)
			: base(name)
		{
			_Instances = new ConcurrentDictionary<string, EmptyCategory>();
		}

		/// <summary>
		/// Check if Instance with given name exists.
		/// </summary>
		public bool ExistInstance(String InstanceName)
		{
			return _Instances.ContainsKey(InstanceName);
		}

		/// <summary>
		/// Get Category instance with given name.
		/// </summary>
		public EmptyCategory GetInstance(String InstanceName)
		{
			EmptyCategory cat;
			// A missing instance is logged as a warning and returns null; callers must check for
			// null rather than expect an exception.
			if (_Instances.TryGetValue(InstanceName, out cat))
			{
				return cat;
			}
			Log.Util.WarnFormat("PerfCounter category '{0}': instance '{1}' does not exist!", Name, InstanceName);
			return null;
		}

		/// <summary>
		/// Add instance to category.
		/// </summary>
		public bool AddInstance(String InstanceName, EmptyCategory data)
		{
			// TryAdd never overwrites, so a duplicate name keeps the first instance, logs a
			// warning and returns false.
			bool ok = _Instances.TryAdd(InstanceName, data);
			if (!ok)
			{
				Log.Util.WarnFormat("PerfCounter category '{0}': instance '{1}' does already exist!", Name, InstanceName);
			}
			return ok;
		}

		/// <summary>
		/// Remove instance from category.
		/// </summary>
		public EmptyCategory RemoveInstance(String InstanceName)
		{
			EmptyCategory data = null;
			// On a failed remove, data stays null, so the caller gets null back plus a warning.
			if (!_Instances.TryRemove(InstanceName, out data))
			{
				Log.Util.WarnFormat("PerfCounter category '{0}': instance '{1}' does not exist!", Name, InstanceName);
			}
			return data;
		}
	}
}
