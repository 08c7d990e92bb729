/*
 * Watches an IMAP folder for changes on a background thread, using IDLE when the server advertises
 * it and otherwise a NOOP followed by a wait on a timeout token. StartWaiting stores the client,
 * folder and timeout, then starts a thread that opens the folder read-only, hooks its count and
 * flag events, and loops. Each pass arms a fresh timeout source. A folder event, StopWaiting or
 * workflow cancellation ends the loop: each sets _EXIT and cancels the current timeout source.
 * WAITING and ERROR report the thread's state, and Close stops an active wait before disposing the
 * token sources.
 */
using MailKit.Net.Imap;
using MailKit;

using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.Windows;
using System;
using System.Threading;

using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.BE.EMail
{
    //
    // Implements the waiting for additional emails - via IMAP 'IDLE' where the server supports it,
    // otherwise via 'manual polling' with NOOP.
    //
    public class ImapIdleWaiter : IDisposable
    {
        private static PerfMon._SCRConnectorsCategory PFMON => PerfMon.SCRConnectors;
        /// <summary>
        /// _STLOCK_ guards replacing and cancelling _stop; _TOLOCK_ guards creating and cancelling
        /// _timeout together with setting _EXIT.
        /// </summary>
        private readonly Object _STLOCK_ = new Object();
        private readonly Object _TOLOCK_ = new Object();

        private CancellationToken _cancel;          // workflow job ones ('script aborted')
        /// <summary>
        /// Passed by value to the waiter thread as its start state, so a running thread keeps the
        /// token it started with even after _stop is replaced.
        /// </summary>
        private CancellationToken _stopToken;       // stop the idle/waiting loop
        private CancellationTokenRegistration _stopReg;
        private CancellationTokenSource _stop;
        /// <summary>
        /// Per-pass source that cancels itself after _timeoutspan; it is set to null after every
        /// pass of IdleLoop.
        /// </summary>
        private CancellationTokenSource _timeout;

        private Thread _waiterthread;

        private ImapClient _client;
        private ImapFolder _infolder;

        private TimeSpan _timeoutspan;

        /// <summary>
        /// Set by _ExitTimeout and read by IdleLoop to tell a wake-up from a plain timeout; reset
        /// at the start of each RunWaiter.
        /// </summary>
        private Boolean _EXIT;

        /// <summary>
        /// Once Close sets this, StartWaiting refuses to start a new thread.
        /// </summary>
        private Boolean _Closing;

        public bool SimulateIDLE { get; private set;  } = false;
        public bool WAITING { get; private set; } = false;
        public bool ERROR { get; private set; } = false;

        public ImapIdleWaiter(CancellationToken cancel)
        {
            _cancel = cancel;
            // Creates a stop source up front so StopWaiting has something to cancel even before
            // the first StartWaiting.
            _RestartStopToken();    // first time in

            // W/o this, after the workflow is cancelled the wait would not stop
            // until the IMAP timeout is reached...
            _stopReg = cancel.Register(StopWaiting);
        }

        // from toplevel, on imap task close - stop the waiter religiously
        public void Close()
        {
            _Closing = true;

            // Repeats the stop request every 100 ms until the thread's finally block clears
            // WAITING; it gives up at once if the workflow token is already cancelled.
            while (WAITING && _waiterthread != null)
            {
                Log.DALVIREN.Warn("[IMAP4] Warning: shutting down, but the IMAP waiter is still active!");
                StopWaiting();

                Thread waiter = _waiterthread;
                if (_cancel.IsCancellationRequested || waiter == null)  // give up if the workflow is already cancelled
                    break;

                // StopWaiting ends the current wait via its timeout token
                waiter.Join(100);
            }

            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _stopReg.Dispose();

                if (_timeout != null)
                {
                    _timeout.Dispose();
                    _timeout = null;
                }

                if (_stop != null)
                {
                    _stop.Dispose();
                    _stop = null;
                }

                _client = null;

                _waiterthread = null;               // Thread class does not have a Dispose...
            }
        }

        // called from NEW EMAIL MESSAGE EVENT - to pull new email from this idle loop
        public void StopWaiting()
        {
            Log.DALVIREN.Warn("[IMAP4] Stopping IDLE loop...");

            lock (_STLOCK_)
            {
                // Cancelling _stop runs the _ExitTimeout registration made in RunWaiter, which
                // cancels the current timeout token so Idle or the NOOP wait returns early.
                if (_stop != null)
                    _stop.Cancel();
            }
        }

        private void _RestartStopToken()
        {
            lock (_STLOCK_)
            {
                // A cancelled source cannot be reset, so each start gets a new one.
                _stop = new CancellationTokenSource();
                _stopToken = _stop.Token;
            }
        }

        //
        // Startup the IDLE or NoOp waiter loop to handle new email; one new item
        // per loop iteration - one thread per loop/email.
        //
        public void StartWaiting(ImapClient client, ImapFolder infolder, TimeSpan timeout)
        {
            Log.DALVIREN.DbgAssert(!WAITING, "FATAL: StartWaiting but already waiting???");

            if (_Closing)
            {
                Log.DALVIREN.DbgAssertFormat("[IMAP4] Can't start IDLE - closing.");
                return;
            }

            // Replacing the source before the thread starts means a stop issued during the
            // previous round does not end the new wait immediately.
            _RestartStopToken();

            // Set before the thread starts so the event handlers and Close already see an active
            // waiter.
            WAITING = true;
            ERROR = false;

            // Sets: _timeoutspan, _client, _infolder - to use in RunWaiter
            InitWaiter(client, infolder, timeout);

            _waiterthread = new Thread(RunWaiter);
            _waiterthread.Start(_stopToken);
        }

        private void InitWaiter(ImapClient client, ImapFolder infolder, TimeSpan timeout)
        {
            _client = client;
            _infolder = infolder;
            _timeoutspan = timeout;

            // servers w/o IDLE support are polled manually via NOOP
            SimulateIDLE = !client.Capabilities.HasFlag(ImapCapabilities.Idle);
        }

        private CancellationToken _SetTimeout()
        {
            lock(_TOLOCK_)
            {
                // For example, with a 5-minute span, the token cancels itself after 5 minutes;
                // IDLE or the NOOP wait then ends and the loop arms a new source.
                _timeout = new CancellationTokenSource(_timeoutspan);
                return _timeout.Token;
            }
        }

        private void _ExitTimeout()
        {
            lock(_TOLOCK_)
            {
                _EXIT = true;
                if (_timeout != null)   // StopWaiting() may call us after the timeout was already reset
                    _timeout.Cancel();
            }
        }

        private void RunWaiter(Object state)
        {
            CancellationToken stop = (CancellationToken)state;

            ImapClient client = _client;
            ImapFolder infolder = null;

            // Cleared per run so a wake-up from the previous round does not end this one.
            _EXIT = false;

            using (new RuntimeLogger(Log.DALVIREN, "IMAP4 IDLE Thread", true))
            using (new PerfmonResourceHelper(PFMON.ImapIsIdle))
            using (CancellationTokenRegistration reg = stop.Register(_ExitTimeout))
            {
                try
                {
                    infolder = _infolder;
                    infolder.Open(FolderAccess.ReadOnly);
                    // Both handlers call _ExitTimeout, so any change in the folder ends the
                    // current wait and the loop.
                    infolder.CountChanged += CountChangedHandler;
                    infolder.MessageFlagsChanged += MessageFlagsChangedHandler;

                    IdleLoop(client, stop);
                }
                catch(Exception ex)
                {
                    PFMON.ImapErrors.Inc();
                    Log.DALVIREN.ErrorFormat(ex, "Exception {0} from folder open ({1})", ex.HResult, ex.Source);
                    ERROR = true;
                }
                finally
                {
                    // infolder stays null if reading _infolder failed, so unhooking and closing
                    // are skipped.
                    if (infolder != null)
                    {
                        infolder.CountChanged -= CountChangedHandler;
                        infolder.MessageFlagsChanged -= MessageFlagsChangedHandler;

                        if (infolder.IsOpen)
                            infolder.Close();
                    }

                    _infolder = null;
                    _client = null;
                    // Cleared last so Close keeps waiting until the folder is closed and the
                    // fields are reset.
                    WAITING = false;
                }
            }
        }

        private void CountChangedHandler(object sender, EventArgs e)
        {
            // Events that arrive after the thread has finished are ignored.
            if (!WAITING)
                return;

            ImapFolder folder = (ImapFolder)sender;
            if (folder != null)
                Log.DALVIREN.InfoFormat("[IMAP4] {0}: New message count: {1}.", folder, folder.Count);

            _ExitTimeout();     // the main event: wake up waiter and re-run C/W inside it
        }

        private void MessageFlagsChangedHandler(object sender, MessageFlagsChangedEventArgs e)
        {
            if (!WAITING)
                return;

            ImapFolder folder = (ImapFolder)sender;
            // Identifies the message by its UID when the server reported one, otherwise by its
            // index in the folder.
            string msgId = e.UniqueId.HasValue ? EmailListener.UidToString(e.UniqueId.Value) : e.Index.ToString();
            if (folder != null)
                Log.DALVIREN.InfoFormat("[IMAP4] {0}: New flags for message '{1}': {2}.", folder, msgId, e.Flags);

            _ExitTimeout();
        }

        private void IdleLoop(ImapClient client, CancellationToken stop)
        {
            // Each pass runs one timed wait; a plain timeout leaves _EXIT false and starts another
            // pass.
            while (!stop.IsCancellationRequested && !_EXIT)
            {
                try
                {
                    CancellationToken run = _SetTimeout();

                    if (!SimulateIDLE)
                    {
                        Log.DALVIREN.WarnFormat("[IMAP4] IMAP going IDLE for {0}...", _timeoutspan);
                        client.Idle(run);
                    }
                    else
                    {
                        Log.DALVIREN.WarnFormat("[IMAP4] IDLE not supported - use NoOp command instead for {0}...", _timeoutspan);
                        client.NoOp(run);
                        // NOOP returns as soon as the server replies; blocking on the token's
                        // handle until it is cancelled, by the timeout or by _ExitTimeout, makes
                        // _timeoutspan the polling interval.
                        WaitHandle.WaitAny(new[] { run.WaitHandle });
                    }

                    // Only a wake-up through _ExitTimeout ends the loop here; a timeout alone goes
                    // round again.
                    if (_EXIT)
                    {
                        Log.DALVIREN.Info("[IMAP4] IDLE loop cancelled.");
                        break;
                    }
                }
                catch(ImapProtocolException ipEx)
                {
                    PFMON.ImapErrors.Inc();
                    Log.DALVIREN.ErrorFormat(ipEx, "ImapProtocolException {0} from IDLE/NOOP ({1})", ipEx.HResult, ipEx.Source);
                    ERROR = true;
                    break;
                }
                catch(ImapCommandException icEx)
                {
                    PFMON.ImapErrors.Inc();
                    Log.DALVIREN.ErrorFormat(icEx, "ImapCommandException {0} from IDLE/NOOP ({1})", icEx.HResult, icEx.Source);
                    ERROR = true;
                    break;
                }
                catch(Exception ex)
                {
                    PFMON.ImapErrors.Inc();
                    Log.DALVIREN.ErrorFormat(ex, "Exception {0} from IDLE/NOOP ({1})", ex.HResult, ex.Source);
                    ERROR = true;
                    break;
                }
                finally
                {
                    // Cleared after each pass, so an _ExitTimeout between passes finds no source
                    // to cancel and only sets _EXIT.
                    _timeout = null;
                }
            }
        }
    }
}
