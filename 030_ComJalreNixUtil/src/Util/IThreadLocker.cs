using System;

namespace Com.JalreNix.Util.Util
{
    /// <summary>
    /// Simple means to stop running multiple scrripts at once.
    /// </summary>
    public interface IThreadLocker : IDisposable
    {
        /// <summary>
        /// Blocks until the lock is held; LockAcquired reports the outcome.
        /// </summary>
        void EnterLock();

        /// <summary>
        /// property: LockStatus.
        /// </summary>
        bool LockAcquired
        {
            get;
        }

        /// <summary>
        /// property: LockName.
        /// </summary>
        string LockName
        {
            get;
        }

        /// <summary>
        /// property: LockUser.
        /// </summary>
        string LockUser
        {
            get;
        }

        /// <summary>
        /// property of LockAgency: WaitTime.
        /// </summary>
        TimeSpan WaitTime
        {
            // How long acquiring the lock took or may take, as the implementation defines.
            get;
        }

    }
    //~Class IThreadLocker
}
