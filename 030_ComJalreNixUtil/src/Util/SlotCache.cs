/*
 * Keeps string-keyed entries that expire: each SlotElement stores an absolute expiry time computed
 * from DateTime.Now plus a maximum age when it is created. Expiry is lazy, so GetSlotElement
 * removes an old entry only when it is looked up, and Cleanup forces that check for every key.
 * Entries of any other element type found in the queue are reported through a debug assertion and
 * removed.
 */
using System;
using System.Linq;

using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Util {
    public class SlotElement<T> : KTQueueElement<string, T> where T : class {
        public SlotElement(string id, T instance, TimeSpan maxage) : base(id, instance) {
            // Example: a max age of five minutes gives an expiry five minutes after construction,
            // measured in local time.
            Age = DateTime.Now + maxage;
        }

        public DateTime Age { get; set; }

        public bool IsOld() {
            return DateTime.Now > Age;
        }
    }

    public class SlotCache<T> : KTQueue<string, T> where T : class {
        public SlotCache(string dbgName) : base(dbgName) {}

        public void Cleanup() {
            // .ToArray: avoid error: Collection was modified; enumeration operation may not execute.
            foreach (string key in Keys.ToArray()) {
                GetSlotElement(key);
            }
        }

        public SlotElement<T> GetSlotElement(string key) {
            KTQueueElement<string, T> cached = Get(key);
            if (cached == null) {
                return null;
            }
            SlotElement<T> sloted = cached as SlotElement<T>;
            if (sloted == null) {
                Log.Util.DbgAssertFormat("FATAL: Unexpected element type [SlotCache {0}({1})]: {2}", dbgName, key, cached.GetType().FullName);
                Remove(cached);
                return null;
            }
            // An expired entry is removed on access, so the next lookup of that key finds nothing.
            if (sloted.IsOld()) {
                Remove(sloted);
                return null;
            }
            return sloted;
        }

        public SlotElement<T> SetSlotElement(string key, T instance, TimeSpan maxage) {
            SlotElement<T> slot = new SlotElement<T>(key, instance, maxage);
            // A zero or negative max age builds the slot but never stores it; the caller still
            // gets the unstored element back.
            if (maxage.Ticks > 0) {
                AddOrUpdate(slot);
            }
            return slot;
        }
    }
}
