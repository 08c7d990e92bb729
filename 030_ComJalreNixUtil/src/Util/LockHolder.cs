using Com.JalreNix.Util.Logging;
using System;

namespace Com.JalreNix.Util.Util
{
	// not using asynch calls here, as it does not work well with a lock like Monitor.Enter()
	public class LockHolder : DispHolder<IThreadLocker>
	{
		public LockHolder(IThreadLocker locker) : base(locker)
		{
			// If EnterLock throws, the caller never receives the holder and cannot dispose it.
			try
			{
				Value.EnterLock();
			}
			catch (Exception ex)
			{
				if (Value.LockAcquired)
				{
					Log.Util.ErrorFormat(ex, "Lock({0}): Exception on '{1}' after entering the lock", Value.LockName, Value.LockUser);
				}
				else
				{
					Log.Util.ErrorFormat(ex, "Lock({0}): Exception on '{1}' before entering the lock", Value.LockName, Value.LockUser);
				}
				// Dispose has to run here, before rethrowing, so a lock taken before the exception
				// is still released.
				Dispose();
				throw;
			}
		}
	}
}
