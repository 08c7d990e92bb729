/*
 * Runs an IMAP receive loop that alternates between receiving mail and waiting on an
 * ImapIdleWaiter for the configured number of minutes. CheckNextSYNCED drives each round: it does
 * nothing while the waiter is waiting, shuts the client down once the listener is closing, and
 * otherwise obtains a client, receives, and starts the next wait. TriggerReset interrupts the
 * waiter and _Close discards it, so that the next CheckNextSYNCED can act. The waiter is created
 * in Start before the base listener starts.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Logging;
using MailKit;
using MailKit.Net.Imap;
using System;
using System.Threading;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Base.Services;

namespace Com.JalreNix.BE.EMail
{
	public class ImapIdleListener : EmailListener
	{
		ImapIdleWaiter _IMAPWaiter;
		/// <summary>
		/// _Closed becomes true once the closing branch of CheckNextSYNCED has run.
		/// </summary>
		bool _Closed;
		/// <summary>
		/// _Reset is consumed by the next CheckNextSYNCED round, where it is passed to
		/// GrantIMAPClient together with the waiter's error flag.
		/// </summary>
		bool _Reset;

		public ImapIdleListener(ImapClientFactory factory, EmailInConnect eic, CredBucket creds, ServiceEventLogger eventlogger,
			PMWorkerFactory workerFactory, int qInterval, int msInterval, int errorSkip, int limit = 2)
			: base(factory, eic, creds, eventlogger, workerFactory, qInterval, msInterval, errorSkip, limit)
		{
		}
		// Call Multithread Start before processworker queue start.
		public override EmailListener Start(IEmailInServices services, CancellationToken cancelToken)
		{
			// Created before base.Start, so any round started by the base finds a waiter.
			_IMAPWaiter = new ImapIdleWaiter(cancelToken);
			return base.Start(services, cancelToken);
		}

		protected override void TriggerReset(EmailInConnect eic = null)
		{
			_Reset = true;
			// Interrupts an active wait so the reset does not have to wait for the idle span to
			// run out.
			if (_IMAPWaiter.WAITING)
			{
				_IMAPWaiter.StopWaiting();
			}
		}

		// "Stop" the waiter
		protected override void _Close()
		{
			base._Close();
			if (!_Closed)
			{
				ImapIdleWaiter waiter = _IMAPWaiter;
				if (waiter != null)
				{
					// The field is cleared before Close, so CheckNextSYNCED no longer sees a
					// waiter to wait for.
					_IMAPWaiter = null;
					waiter.Close();
					CheckNextSYNCED();
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (!_Closed)
				{
					Log.DALVIREN.Warn("[IMAP4] Warning: shutting down, but the IMAP client has not been shutdown yet!");
				}
				// Dispose only warns and releases the waiter; shutting down the IMAP client is
				// left to the closing branch of CheckNextSYNCED.
				ImapIdleWaiter waiter = _IMAPWaiter;
				if (waiter != null)
				{
					_IMAPWaiter = null;
					if (waiter.WAITING)
					{
						Log.DALVIREN.Warn("[IMAP4] Warning: shutting down, but the IMAP waiter is still active!");
					}
					waiter.Close();
				}
			}
			base.Dispose(disposing);
		}

		// IMAPIdleListener
		protected override void CheckNextSYNCED()
		{
			// Wait for the waiter to end
			if ((_IMAPWaiter) != null)
			{
				if ((_IMAPWaiter.WAITING))
				{
					return;
				}
			}

			if (_Closing)
			{
				// Shut down the IMAP client.
				if (_Client != null)
				{
					Log.DALVIREN.Warn("[IMAP4] Closing: shutting down the IMAP client...");
					// Keeps the connected-client counter in step with the client being released.
					PerfMon.SCRConnectors.ImapIsConnected.Dec();
					_ClientFactory.ShutdownClient(_Client, _CancelToken);
					_Client = null;
				}

				_Closed = true;
				return;
			}

			// Start the next IMAP iteration. Only if there are no more MULTITHREAD processing items
			ImapClient next = GrantIMAPClient(_IMAPWaiter.ERROR || _Reset);
			// Cleared right after use, so a reset affects only one grant.
			_Reset = false;

			// Fire the event to process the found email(s)
			if (!DoNextReceive(next))
			{
				return;
			}

			// Start next IDLE round if required
			int idle = _EIC.IdleMinutes;
			// Zero or negative idle minutes start no wait, so the round ends after receiving.
			if (idle > 0)
			{
				Log.DALVIREN.InfoFormat("[IMAP4] Starting IDLE ({0} minutes)...", idle);
				TimeSpan idlespan = TimeSpan.FromMinutes(idle);
                MailKit.Net.Imap.ImapFolder infolder = GetInFolder(next);
				_IMAPWaiter.StartWaiting(next, infolder, idlespan);

				// Check for success
				if ((_IMAPWaiter.WAITING))
				{
					// Success. Try to find good output params...
					string host = $"{_ClientFactory.CurrentHost} {(_EIC).CredUser}";
					string sFolder = $"{infolder.DirectorySeparator}{infolder.FullName}";
					// Five idle minutes with real IDLE give "IDLE 00:05:00", and simulated idle
					// gives "NoOp 00:05:00".
					string how = $"{(_IMAPWaiter.SimulateIDLE ? "NoOp" : "IDLE")} {idlespan}";
					// Reported once: to the event logger when it is present, otherwise to the log.
					if (_EventLogger != null)
					{
						_EventLogger.IIMAPEmailListening(host + sFolder, how);
					}
                    else
                    {
					    Log.DALVIREN.InfoFormat("[IMAP4] Listening on '{0}' ({1})...", host + sFolder, how);
                    }
				}
			}
		}
	}
}
