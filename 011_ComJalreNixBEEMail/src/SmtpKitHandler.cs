/*
 * Keeps one MailKit SMTP client and lends it to a single caller at a time. TryUseSmtp creates the
 * client through the factory on first need and marks it in use; UnuseSmtp takes it back and
 * records the release time. CheckCloseConnections shuts the client down once it has sat idle long
 * enough, and a later TryUseSmtp creates a new one. Close and TryClose set the closed flag so
 * nothing new is lent out; a client still in use is closed when it is returned.
 */
using System;
using MailKit.Net.Smtp;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;

namespace Com.JalreNix.BE.EMail	
{
    public class SmtpKitHandler : ISmtpKitHandler, IDisposable
    {
		private ISmtpKitFactory _Factory;
		private bool _Closed = false;

		private SmtpClient _SmtpClient;
		private bool _inUse;
		private DateTime _LastSend = DateTime.Now;
		private object _lockobj = new object();

		/// <summary>
		/// Idle threshold in seconds: a client released at t is kept by a check at t+0.5 s and
		/// closed by a check at t+1.2 s.
		/// </summary>
		static private readonly int _MAXIDLESECONDS_ = 1;

		#region Constructor, TryClose, Close, Dispose
		public SmtpKitHandler(ISmtpKitFactory smtpFactory)
		{
			_Factory = smtpFactory;
		}

		/// <summary>
		/// While the client is lent out, returns false and leaves it open; the closed flag still
		/// blocks new loans, and UnuseSmtp finishes the close later.
		/// </summary>
		public bool TryClose()
		{
			_Closed = true;
			if (_inUse)
			{
				Log.Util.Warn("SmtpHandler should close but is still in use!");
				return false;
			}

			this.Close();
			return true;
		}

		public void Close()
		{
			_Closed = true;

			SmtpClient client = null;
			// The client is detached under the lock but shut down outside it, so other callers are
			// not blocked by the network disconnect.
			lock (_lockobj)
			{
				client = _SmtpClient;
				_SmtpClient = null;
			}
			if (client == null)
				return;

			Log.Util.DbgAssert(!_inUse, "Unexpected: Smtp handler closed but in use?!");

			using (var rt = new RuntimeLogger(Log.Util, "Close SMTP client and all current SMTP connections", true))
			{
				this._CloseConnection(client);
			}
		}

		public void Dispose()
		{
			_Closed = true;
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			_Closed = true;
			if (disposing)
			{
				if (_SmtpClient != null)
				{
					var client = _SmtpClient;
					_SmtpClient = null;
					this._CloseConnection(client);
				}
				this._Factory = null;
			}
		}
		#endregion

		#region Use, Unuse
		public SmtpClient TryUseSmtp()
		{
			// The checks before the lock are a fast path; they repeat inside it because another
			// thread may change the state in between.
			if (_Closed) return null;

			if (_inUse)
			{
				return null;
			}

			lock (_lockobj)
			{
				if (_Closed) return null;

				if (_inUse) return null;

				if (this._SmtpClient == null)
				{
					this._SmtpClient = _CreateConnection();
				}

				// A failed creation leaves the handler free, so the next call tries again.
				_inUse = (_SmtpClient != null);
				return _SmtpClient;
			}
		}

		public void UnuseSmtp(SmtpClient client)
		{
			// Returning a client after a close completes the close deferred by TryClose.
			if (_Closed)
			{
				_inUse = false;
				this.Close();
				return;
			}

			Log.Util.DbgAssert(_inUse, "Unexpected: Smtp client released but not in use?!");
			Log.Util.DbgAssert(client == _SmtpClient, "Unexpected Smtp client object released?!");
			lock (_lockobj)
			{
				_inUse = false;
				_LastSend = DateTime.Now;
			}
		}

		public bool CheckCloseConnections()
		{
			// _CheckUsed is false when the handler is off, so together these calls skip the
			// closed, empty and lent-out states.
			if (_CheckOff() || _CheckUsed())
				return false;

			SmtpClient client = null;
			lock (_lockobj)
			{
				if (_CheckOff() || _CheckUsed())
					return false;

				//close client if not recently used...
				TimeSpan ts = DateTime.Now - _LastSend;
				if (ts.TotalSeconds < _MAXIDLESECONDS_)
					return false;

				client = _SmtpClient;
				_SmtpClient = null;
			}
			//close connection(s)...
			if (client == null)
				return false;

			using (var rt = new RuntimeLogger(Log.Util, "Close SMTP client and all current SMTP connections", true))
			{
				this._CloseConnection(client);
			}

			return true;
		}

		private bool _CheckOff()
		{
			if (_Closed || _SmtpClient == null)
			{
				return true;
			}
			return false;
		}

		private bool _CheckUsed()
		{
			if (_CheckOff())
				return false;

			return _inUse;
		}

		#endregion

		#region  Client Factory
		private SmtpClient _CreateConnection()
		{
			if (_Factory != null)
				return _Factory.CreateSmtpClient();
			return null;
		}

		private void _CloseConnection(SmtpClient client)
		{
			if (_Factory != null)
				_Factory.ShutdownSmtpClient(client);
		}
		#endregion
	}
}
