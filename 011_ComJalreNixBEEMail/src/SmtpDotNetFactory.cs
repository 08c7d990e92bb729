/*
 * Runs the same test-and-connect flow as the MailKit factory, built on System.Net.Mail.
 * CreateClient only configures host, port, TLS, timeout and credentials without contacting the
 * server, so connection and login failures first appear when Test sends. Errors flow through _Log
 * into _LastError, and Test throws with that text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Windows;
using StrHlp = Com.JalreNix.Util.Util.StrHelper;

namespace Com.JalreNix.BE.EMail
{
	public class SmtpDotNetFactory
	{
		private ServiceEventLogger _EventLogger;
		private string _LastError = "";

		public SmtpDotNetFactory(ServiceEventLogger eventlogger)
		{
			_EventLogger = eventlogger;
		}

		private string _HostPort(EmailOutConnect eoc)
		{
			return string.Format("{0}:{1}", eoc.Host, eoc.Port);
		}

		private bool _Anonymous(EmailOutConnect eoc)
		{
			return eoc.Anonymous || string.IsNullOrEmpty(eoc.CredUser);
		}

		private string _TestDescription(EmailOutConnect eoc, CredBucket cred, string from, string to)
		{
			string hostport = _HostPort(eoc);
			string user = _Anonymous(eoc) || cred == null ? "anonymous" : eoc.CredUser;
			string res = string.Format("SMTP test '{0}' ({1})", hostport, user);
			if (!string.IsNullOrEmpty(to))
			{
				res += string.Format(": email '{0}'->'{1}'", from, to);
			}
			return res + " (.NET)";
		}

		/// <summary>
		/// There is no connect-only mode here: the test message is always sent, so a recipient is
		/// expected.
		/// </summary>
		public string Test(EmailOutConnect eoc, CredBucket cred, string to)
		{
			_LastError = "";
						
			string sender = _GetSender(eoc);
			string operationDesc = _TestDescription(eoc, cred, sender, to);

			var client = this.CreateClient(eoc, cred, operationDesc, CancellationToken.None);
			if (client == null)
			{
				// CreateClient returns null only when the credential user name does not match the
				// configured one.
				_LastError = "Failed to create SMTP client - " + _LastError;
			}
			else
			{
				Log.DALVIREN.Warn("[SMTP] " + operationDesc + "...");
				var msgTest = _CreateTestEmail(sender, to, eoc.CCSender);
				_LastError = _Send(client, msgTest, operationDesc);
			}

			if (!string.IsNullOrEmpty(_LastError))
			{
				Log.DALVIREN.Error("[SMTP] " + _LastError);
				throw new Exception(_LastError);
			}
			Log.DALVIREN.Info("[SMTP] ...done.");
			this.ShutdownSmtpClient(client, true, CancellationToken.None);
			return operationDesc;
		}

		/// <summary>
		/// The sender receives a visible copy here, whereas the MailKit variant uses a blind copy.
		/// </summary>
		private MailMessage _CreateTestEmail(string from, string to, bool ccsender)
		{
			MailMessage msg = new MailMessage(from, to, "JalreNix Test Notification Email", "JalreNix Test Notification Email");
			if (ccsender)
				msg.CC.Add(from);
			return msg;
		}

		private string _Send(SmtpClient client, MailMessage msg, string operationMsg)
		{
			try
			{
				client.Send(msg);
				return ""; //OK
			}
			catch (SmtpException ex)
			{
				// The exception's Data entries are flattened into the error text, with a limit of
				// 200 passed to the truncation helper.
				string stuff = TruncateDictToShortString(ex.Data, 200, ",", "...", 3);
				string error = string.Format("SMTP error (StatusCode={0}, HResult={1}, Source={2}, SmtpException[{3}])", 
					ex.StatusCode, ex.HResult, ex.Source, stuff);
				return _Log(ex, error, "", operationMsg);
			}
			catch (Exception ex)
			{
				string error = string.Format("{0} (HResult={1})", ex.GetType().Name, ex.HResult);
				return _Log(ex, error, "", operationMsg);
			}
		}

		/// <summary>
		/// Formats each entry as key=value, e.g. a key code with value 550 gives code=550. Joining
		/// and shortening are left to StrHelper.TruncateListToShortString with the given limit,
		/// separator and ellipsis.
		/// </summary>
		public static string TruncateDictToShortString(IDictionary dict, int maxlen, string separator="," , string substr="...", int minSub=3)
		{
			List<string> l = new List<string>();
			foreach (var key in dict.Keys)
			{
				string s = string.Format("{0}={1}", key, dict[key]);
				l.Add(s);
			}
			return StrHlp.TruncateListToShortString(l, maxlen, separator, substr, minSub);
		}

		private string _GetSender(EmailOutConnect eoc)
		{
			string res = "noreply@mailer.example";

			if (eoc != null)
			{
				string user = eoc.Sender;
				if (eoc.UseCredAsSender && !string.IsNullOrEmpty(eoc.CredUser))
					user = eoc.CredUser;
				if (!string.IsNullOrWhiteSpace(user) && user.Contains("@"))
					res = user;
			}

			return res;
		}

		public void ShutdownSmtpClient(SmtpClient instance, bool quit, CancellationToken cancelToken)
		{
			if (instance != null)
			{
				instance = null;
				Log.DALVIREN.Warn("[SMTP] disconnected.");
			}

		}

		/// <summary>
		/// Anonymous under the same rule as _Anonymous, and also when the credential is null.
		/// </summary>
		public SmtpClient CreateClient(EmailOutConnect eoc, CredBucket cred, string operationMsg, CancellationToken cancelToken)
		{
			bool anonymous = this._Anonymous(eoc) || (cred == null);

			if (!anonymous)
			{
				cred.PrepareCredential("");
			}

			Log.DALVIREN.WarnFormat("[SMTP] Creating .NET SMTP client... [{0}]", operationMsg);
			var res = new SmtpClient(eoc.Host, eoc.Port);
			// EnableSsl in System.Net.Mail upgrades the connection with STARTTLS on the given
			// port.
			res.EnableSsl = eoc.UseTLS;
			int timeout = eoc.Timeout;
			if (timeout > 0)
				res.Timeout = timeout*1000;

			if (!anonymous)
			{
				// Uses the same case-insensitive user name check as the MailKit login; a mismatch
				// yields null, and Test reports it.
				if (!cred.UserName.Equals(eoc.CredUser, StringComparison.OrdinalIgnoreCase))
				{
					this._Log(null, string.Format("Logon: Wrong credential ('{0}' vs. '{1}')", eoc.CredUser, cred.UserName), "", operationMsg);
					return null;
				}

				Log.DALVIREN.InfoFormat("[SMTP] Login as user '{0}'... [{1}]", cred.UserName, operationMsg);
				// Turned off before Credentials is assigned, so the process's default network
				// credentials are not used in their place.
				res.UseDefaultCredentials = false;
				var ncred = cred.GetCredential(null, null);
				res.Credentials = ncred;
			}
			else
			{
				Log.DALVIREN.WarnFormat("[SMTP] No login, anonymous mode. [{0}]", operationMsg);
			}

			return res;
		}

		/// <summary>
		/// Handles failures the same way as the MailKit factory: event notification,
		/// inner-exception text, operation label, log entry and _LastError.
		/// </summary>
		private string _Log(Exception ex, string error, string to, string operationMsg)
		{
			if (this._EventLogger != null)
			{
				this._EventLogger.ESendNotification(error, to, operationMsg, ex);
			}

			string errStr = (ex != null) ? Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex, error, "", false, false) : error;
			string msg = string.Format("{0} [{1}]", errStr, operationMsg);
			if (ex != null)
				Log.DALVIREN.Error(ex, "[SMTP] " + msg);
			else
				Log.DALVIREN.Error("[SMTP] " + msg);

			this._LastError = msg;
			return msg;
		}		

	}

}
