using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Com.JalreNix.Util.Entities.Framework
{
    /// <summary>
    /// Named objects attached to an entity at runtime (never serialized), e.g. the source entity
    /// of a clone (EntityContext.Clone). The store is created on first write.
    /// </summary>
    public class PrivateBag : IPrivateBag
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ConcurrentDictionary<string, Object> _Bag;

        public Object GetBagObject(string name)
        {
            Object value = null;
            if (_Bag != null) _Bag.TryGetValue(name, out value);
            return value;
        }

        /// <summary>Returns the object that was replaced, or null.</summary>
        public Object SetBagObject(string name, Object value)
        {
            var bag = LazyInitializer.EnsureInitialized(ref _Bag, () => new ConcurrentDictionary<string, Object>());
            Object replaced = null;
            bag.AddOrUpdate(name, value, (key, old) => { replaced = old; return value; });
            return replaced;
        }

        public IEnumerable<string> GetBagKeys()
        {
            return _Bag != null ? _Bag.Keys.ToList() : new List<string>();
        }

        /// <summary>Returns the object that was removed, or null.</summary>
        public Object ClearBagObject(string name)
        {
            Object value = null;
            if (_Bag != null) _Bag.TryRemove(name, out value);
            return value;
        }

        public void ClearBagObjects()
        {
            if (_Bag != null) _Bag.Clear();
        }
    }
}
