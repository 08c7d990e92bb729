/*
 * Runs a subclass's DoWork on a thread-pool timer, creating the timer on the first Start and
 * rescheduling it on later calls. Dispose stops the timer and blocks until the timer signals that
 * it has been disposed.
 */
using System;
using System.Threading;

namespace Com.JalreNix.Util.DotNet
{
    public abstract class TimerHandlerBase : IDisposable
    {
        protected abstract void DoWork(object state);

        private Timer _timer;
        private bool _disposed;

        public void Start(object state, int timerDelay, int timerPeriod)
        {
            // State is bound only when the timer is created; later calls change only delay and
            // period, so a new state is ignored.
            if (_timer == null)
            {
                TimerCallback timerCallback = DoWork;
                _timer = new Timer(timerCallback, state, timerDelay, timerPeriod);
            }
            else
            {
                _timer.Change(timerDelay, timerPeriod);
            }
        }
        public void Start(int timerDelay, int timerPeriod)
        {
            Start(null, timerDelay, timerPeriod);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path does nothing.
            if (!disposing)
            {
                return;
            }

            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            Dispose(autoResetEvent);
            autoResetEvent.WaitOne();
        }

        private bool Dispose(AutoResetEvent notifyObj)
        {
            if (!_disposed)
            {
                if (_timer != null)
                {
                    // Stops further callbacks from being scheduled before disposing.
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    // The timer signals notifyObj once it is disposed, which releases the caller's
                    // WaitOne.
                    _disposed = _timer.Dispose(notifyObj);
                    _timer = null;
                }
                else
                {
                    // With no timer, the event is set here so the caller's WaitOne returns at
                    // once.
                    notifyObj.Set();
                    _disposed = true;
                }
            }
            else
            {
                notifyObj.Set();
            }
            return _disposed;
        }
    }
}
