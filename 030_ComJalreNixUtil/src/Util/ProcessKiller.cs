using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Com.JalreNix.Util.Util
{
    /// <summary>
    /// Last resort of a shutdown: once started, it waits the given seconds, then calls the notify
    /// action and kills the own process, unless it is stopped or cancelled before.
    /// </summary>
    public class ProcessKiller
    {
        private readonly Action _notify;
        private readonly int _seconds;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public ProcessKiller(Action notify, int seconds)
        {
            _notify = notify;
            _seconds = seconds;
        }

        public void Start(CancellationToken cancelToken)
        {
            var token = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, _stop.Token).Token;
            Task.Delay(TimeSpan.FromSeconds(_seconds), token).ContinueWith(t =>
            {
                if (t.IsCanceled)
                    return;
                _notify?.Invoke();
                Process.GetCurrentProcess().Kill();
            });
        }

        public void Stop()
        {
            _stop.Cancel();
        }
    }
}
