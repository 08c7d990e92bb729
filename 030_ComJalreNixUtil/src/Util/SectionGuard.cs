/*
 * Provides a base for using-scoped sections: a timer starts when the guard object is created, and
 * Dispose reports the elapsed time to the subclass's LeaveNotify before running the usual
 * Dispose(bool) pattern. DispHolder builds on this to dispose a held object when the section ends.
 */
using System;

namespace Com.JalreNix.Util.Util {
    public abstract class SectionGuard : IDisposable {
        /// <summary>
        /// Created by the field initializer, which runs before any derived constructor, so the
        /// timing includes subclass construction.
        /// </summary>
        protected ASRuntime Entered = new ASRuntime();

        /// <summary>
        /// Time since the section was entered.
        /// </summary>
        public TimeSpan Elapsed {
            get { return Entered.Elapsed; }
        }

        protected abstract void LeaveNotify(TimeSpan duration);

        public void Dispose() {
            // LeaveNotify runs on every Dispose call; SectionGuard itself does not stop a second
            // call.
            LeaveNotify(Entered.Elapsed);
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {}
    }

    public abstract class DispHolder<T> : SectionGuard where T : class, IDisposable {
        private T _t;

        protected DispHolder(T t) {
            _t = t;
        }

        protected T Value {
            get { return _t; }
        }

        protected override void LeaveNotify(TimeSpan duration) {
            // Clearing the field makes repeated Dispose calls dispose the held object once only.
            if (_t != null) {
                _t.Dispose();
                _t = null;
            }
        }
    }
}
