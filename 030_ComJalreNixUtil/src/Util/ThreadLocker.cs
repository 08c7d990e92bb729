/*
 * Wraps a lock in a SectionGuard that times how long the caller waited for it and how long it held
 * it. It logs a warning when either time exceeds its limit in seconds. EnterLock measures the wait
 * around the subclass's _EnterLock and records the entry time. LeaveNotify, the SectionGuard hook,
 * releases through _LeaveLock and reports the hold time. The two variants use a SemaphoreSlim or a
 * Monitor, and each clears its lock object on leave, so one instance serves a single enter and
 * leave.
 */
using Com.JalreNix.Util.Logging;
using System;
using System.Runtime.CompilerServices;
using System.Threading;


namespace Com.JalreNix.Util.Util
{
	public abstract class ThreadLockerBase : SectionGuard, IThreadLocker
	{
		bool _LockAcquired;
		bool _LockNotified;
		protected int LimitEnterSec;
		protected int LimitLeaveSec;

		protected abstract void LockEnteredNotify(TimeSpan waited);
		protected abstract void LockLeftNotify(TimeSpan kept);

		protected abstract void _EnterLock(ref bool lockIsAcquired);
		protected abstract void _LeaveLock(ref bool lockIsAcquired);

		protected ThreadLockerBase(string lockname, string lockuser, int warnLimitSecEnter, int warnLimitSecLeave) : base()
		{
			LockName = lockname;
			LockUser = lockuser;
			LimitEnterSec = warnLimitSecEnter;
			LimitLeaveSec = warnLimitSecLeave;
		}

		public bool LockAcquired { get { return _LockAcquired; } }
		public string LockName { get; private set; }
		public string LockUser { get; private set; }
		public TimeSpan WaitTime { get; private set; }

		public void EnterLock()
		{
			var createdNow = new ASRuntime();
			// _LockAcquired is passed by ref so it is already true if acquisition succeeded before
			// an exception. This lets LockAcquired tell callers whether the lock must still be
			// left.
			_EnterLock(ref _LockAcquired);
			_LockEntered(createdNow);
		}

		private void _LockEntered(ASRuntime created)
		{
			WaitTime = created.Elapsed;
			Entered = new ASRuntime();
			LockEnteredNotify(WaitTime);
			_LockNotified = true;
			// Compared against the limit in seconds: with LimitEnterSec 5, a 5.2 second wait warns
			// and a 4.9 second wait does not.
			if (WaitTime.TotalSeconds > LimitEnterSec)
			{
				Log.Util.WarnFormat("Lock({0}): '{1}' had to wait {2} for the lock.", LockName, LockUser, WaitTime);
			}
		}

		protected override void LeaveNotify(TimeSpan duration)
		{
			// There is nothing to release when acquisition never succeeded.
			if (!_LockAcquired)
			{
				return;
			}

			try
			{
				_LeaveLock(ref _LockAcquired);
				var length = Entered.Elapsed;
				// LockLeftNotify is called only when the matching LockEnteredNotify ran.
				if (_LockNotified)
				{
					LockLeftNotify(length);
				}
				if (length.TotalSeconds > LimitLeaveSec)
				{
					Log.Util.WarnFormat("Lock({0}): '{1}' had the lock for {2}.", LockName, LockUser, length);
				}
			}
			catch (Exception ex)
			{
				Log.Util.ErrorFormat(ex, "Lock({0}): Exception on '{1}' leaving the lock", LockName, LockUser);
				throw;
			}
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

		}
	}

	public abstract class ThreadLockerAsync : ThreadLockerBase
	{
		SemaphoreSlim _LockObject;
		protected ThreadLockerAsync(SemaphoreSlim lockobject, string lockname, string lockuser, int warnLimitSecEnter, int warnLimitSecLeave)
			: base(lockname, lockuser, warnLimitSecEnter, warnLimitSecLeave)
		{
			_LockObject = lockobject;
		}

		protected override void _EnterLock(ref bool lockIsAcquired)
		{
			// This is only a warning; the count can change before Wait blocks.
			if (_LockObject.CurrentCount == 0)
			{
				Log.Util.WarnFormat("{0} will have to wait for {1}...", LockUser, LockName);
			}
			_LockObject.Wait();
			lockIsAcquired = true;
		}

		protected override void _LeaveLock(ref bool lockIsAcquired)
		{
			lockIsAcquired = false;
			// Swapping the field to null makes a second leave a no-op instead of releasing the
			// semaphore twice.
			var temp = Interlocked.Exchange(ref _LockObject, null);
			if (temp != null)
			{
				temp.Release();
			}
		}

	}

	public abstract class ThreadLockerMonitor : ThreadLockerBase
	{
		object _LockObject;
		protected ThreadLockerMonitor(object lockobject, string lockname, string lockuser, int warnLimitSecEnter, int warnLimitSecLeave)
			: base(lockname, lockuser, warnLimitSecEnter, warnLimitSecLeave)
		{
			_LockObject = lockobject;
		}

		protected override void _EnterLock(ref bool lockIsAcquired)
		{
			// Monitor.Enter sets lockIsAcquired only once the monitor is held, even if an
			// exception follows.
			Monitor.Enter(_LockObject, ref lockIsAcquired);
		}

		protected override void _LeaveLock(ref bool lockIsAcquired)
		{
			lockIsAcquired = false;
			var temp = Interlocked.Exchange(ref _LockObject, null);
			if (temp!=null)
			{
				Monitor.Exit(temp);
			}
		}
	}
}
