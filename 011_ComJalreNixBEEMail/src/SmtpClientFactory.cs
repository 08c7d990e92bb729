/*
 * Builds MailKit SMTP clients from the EmailOutConnect settings and a CredBucket: CreateClient
 * sets timeout and certificate checking, connects via _Connect, then authenticates via _Login when
 * a login applies. Test runs that path, optionally sends a generated test message through _Send,
 * and turns any failure into an exception. Every failure goes through _Log, which notifies the
 * event logger, writes the log and stores the text in _LastError. Test reads that shared field
 * after the steps run, so it must be cleared first.
 */
using System;
using System.IO;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MimeKit;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Windows;
using StrHlp = Com.JalreNix.Util.Util.StrHelper;

namespace Com.JalreNix.BE.EMail
{
	public class SmtpClientFactory
	{
		private ServiceEventLogger _EventLogger;
		/// <summary>
		/// Empty means no error; each _Log call overwrites it with the formatted message.
		/// </summary>
		private string _LastError = "";

		public SmtpClientFactory(ServiceEventLogger eventlogger)
		{
			_EventLogger = eventlogger;
		}

		private string _HostPort(EmailOutConnect eoc)
		{
			return string.Format("{0}:{1}", eoc.Host, eoc.Port);
		}

		private bool _Anonymous(EmailOutConnect eoc)
		{
			// For example, Anonymous false with an empty CredUser still counts as anonymous.
			return eoc.Anonymous || string.IsNullOrEmpty(eoc.CredUser);
		}

		private string _TestDescription(EmailOutConnect eoc, CredBucket cred, string from, string to)
		{
			string hostport = _HostPort(eoc);
			// Shows "anonymous" also when cred is null, the same rule CreateClient uses to skip
			// login.
			string user = _Anonymous(eoc) || cred == null ? "anonymous" : eoc.CredUser;
			string res = string.Format("SMTP test '{0}' ({1})", hostport, user);
			if (!string.IsNullOrEmpty(to))
			{
				res += string.Format(": email '{0}'->'{1}'", from, to);
			}
			return res + " (MailKit)";
		}

		public string Test(EmailOutConnect eoc, CredBucket cred)
		{
			// Runs a connect-and-login test only, because the recipient is empty and no protocol
			// log is kept; the description is dropped and "" returned, while failures still come
			// out as the exception thrown by the other overload.
			this.Test(eoc, cred, "", null);
			return "";
		}

		public string Test(EmailOutConnect eoc, CredBucket cred, string to, Stream stream)
		{
			// Cleared so that a message stored by an earlier call cannot fail this test.
			_LastError = "";

			string sender = _GetSender(eoc);
			string operationDesc = _TestDescription(eoc, cred, sender, to);

			var client = this.CreateClient(eoc, cred, operationDesc, CancellationToken.None, stream);
			if (client == null)
			{
				// A null client means _Connect or _Login already stored its message through _Log,
				// so this only adds a prefix.
				_LastError = "Failed to connect - " + _LastError;
			}
			else if (!string.IsNullOrEmpty(to))
			{
				Log.DALVIREN.Warn("[SMTP] " + operationDesc + "...");
				var msgTest = _CreateTestEmail(sender, to, eoc.CCSender);
				// _Send returns "" on success, which leaves _LastError empty and lets the test
				// pass.
				_LastError = _Send(client, msgTest, operationDesc);
			}

			if (!string.IsNullOrEmpty(_LastError))
			{
				Log.DALVIREN.Error("[SMTP] " + _LastError);
				throw new Exception(_LastError);
			}
			Log.DALVIREN.Info("[SMTP] ...done.");
			// Reached only with a non-null client, since a null client leaves _LastError set and
			// throws above; quit true sends QUIT before closing.
			this.ShutdownSmtpClient(client, true, CancellationToken.None);
			return operationDesc;
		}

		private MimeMessage _CreateTestEmail(string from, string to, bool ccsender)
		{
			var msgTest = new MimeMessage();
			// When ccsender is set, the sender gets a blind copy, so the copy is not listed in the
			// visible headers.
			var mailSender = new MailboxAddress(Encoding.UTF8, "JalreNix", from);
			msgTest.From.Add(mailSender);
			if (ccsender)
				msgTest.Bcc.Add(mailSender);
			var mailTo = new MailboxAddress("", to);
			msgTest.To.Add(mailTo);
			msgTest.Subject = "JalreNix Test Notification Email";
            var bd = new BodyBuilder();
            bd.TextBody = "JalreNix Test Notification Email";
            msgTest.Body = bd.ToMessageBody();

			return msgTest;
		}

		/// <summary>
		/// Turns every exception from Send into a logged message and returns it, or "" on success,
		/// so callers test the string instead of catching.
		/// </summary>
		private string _Send(SmtpClient client, MimeMessage msg, string operationMsg)
		{
			try
			{
				client.Send(msg);
				return ""; //OK
			}
			catch (SmtpCommandException ex)
			{
				string error = _GetErrorString(ex);
				error = string.Format("SMTP error: {0} (StatusCode={1}, HResult={2}, Source={3})", error,
								ex.StatusCode, ex.HResult, ex.Source);
				return _Log(ex, error, "", operationMsg);
			}
			catch (SmtpProtocolException ex)
			{
				string error = string.Format("SMTP Protocol error while sending message (HResult={0})", ex.HResult);
				return _Log(ex, error, "", operationMsg);
			}
			catch (Exception ex)
			{
				string error = string.Format("{0} (HResult={1})", ex.GetType().Name, ex.HResult);
				return _Log(ex, error, "", operationMsg);
			}
		}

		private string _GetSender(EmailOutConnect eoc)
		{
			// Fallback used when no configured address qualifies. With UseCredAsSender set and
			// CredUser "svc@x", the result is "svc@x"; with the flag off and Sender "admin", which
			// has no "@", the fallback stays.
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

		/// <summary>
		/// Accepts null, so callers need not check whether CreateClient failed.
		/// </summary>
		public void ShutdownSmtpClient(SmtpClient instance, bool quit, CancellationToken cancelToken)
		{
			if (instance != null)
			{
				instance.Disconnect(quit, cancelToken);
				Log.DALVIREN.Warn("[SMTP] disconnected.");
			}
		}

		/// <summary>
		/// Returns a connected and, where possible, authenticated client, or null after the error
		/// has been logged and stored in _LastError; the caller owns the returned client and closes
		/// it with ShutdownSmtpClient.
		/// </summary>
		public SmtpClient CreateClient(EmailOutConnect eoc, CredBucket cred, string operationMsg, CancellationToken cancelToken, Stream stream=null)
		{
			bool anonymous = this._Anonymous(eoc) || (cred == null);

			if (!anonymous)
			{
				// Reached only when cred is non-null, so the credential is prepared before _Login
				// uses it.
				cred.PrepareCredential("");
			}

			Log.DALVIREN.WarnFormat("[SMTP] Creating MailKit SMTP client... [{0}]", operationMsg);
			var res = (stream == null) ? new SmtpClient() : new SmtpClient(new MailKit.ProtocolLogger(stream));
			int timeout = eoc.Timeout;
			// Timeout is given in seconds, so 30 becomes 30000 ms; zero or negative keeps
			// MailKit's default.
			if (timeout > 0)
				res.Timeout = timeout * 1000;

			// A server certificate is accepted only when the TLS policy check reports no errors.
			res.ServerCertificateValidationCallback = (s, c, h, e) => e == System.Net.Security.SslPolicyErrors.None;

			//Connect(...)
			if (!this._Connect(res, eoc.Host, eoc.Port, eoc.UseTLS, operationMsg, cancelToken))
			{
				res.Disconnect(false, CancellationToken.None);
				return null;
			}
			// Removing XOAUTH2 keeps authentication on the mechanisms that a user name and
			// password can satisfy; Connect fills the list from the server's answer.
			res.AuthenticationMechanisms.Remove("XOAUTH2");
			//Login...?
			if (!anonymous && res.Capabilities.HasFlag(SmtpCapabilities.Authentication))
			{
				if (!this._Login(res, cred, eoc.CredUser, operationMsg, cancelToken))
				{
					//error happened during login... close (final)
					res.Disconnect(true, cancelToken);
					return null;
				}
			}
			else
			{
				Log.DALVIREN.WarnFormat("[SMTP] No login, anonymous mode. [{0}]", operationMsg);
			}

			return res;
		}

		/// <summary>
		/// 'to' reaches only the event-logger notification; the returned and stored text adds inner
		/// exceptions and the operation description.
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

		/// <summary>
		/// Rejected sender or recipient messages include the mailbox; other codes fall back to the
		/// enum name.
		/// </summary>
		private static string _GetErrorString(SmtpCommandException ex)
		{
			string error = "";
			switch (ex.ErrorCode)
			{
				case SmtpErrorCode.RecipientNotAccepted:
					error = string.Format("Recipient not accepted: {0}", ex.Mailbox);
					break;
				case SmtpErrorCode.SenderNotAccepted:
					error = string.Format("Sender not accepted: {0}", ex.Mailbox);
					break;
				case SmtpErrorCode.MessageNotAccepted:
					error = "Message not accepted.";
					break;
				default:
					error = ex.ErrorCode.ToString();
					break;
			}
			return error;
		}

		private bool _Login(SmtpClient client, CredBucket cred, string user, string operationMsg, CancellationToken cancelToken)
		{
			// The credential must belong to the configured user, compared case-insensitively, so
			// "Mail@X" matches "mail@x"; on a mismatch the login fails before any AUTH command is
			// sent.
			if (!cred.UserName.Equals(user, StringComparison.OrdinalIgnoreCase))
			{
				this._Log(null, string.Format("Logon: Wrong credential ('{0}' vs. '{1}')", user, cred.UserName), "", operationMsg);
				return false;
			}

			try
			{
				Log.DALVIREN.InfoFormat("[SMTP] Login as user '{0}'... [{1}]", cred.UserName, operationMsg);
				client.Authenticate(cred, cancelToken);
				return true;
			}
			catch (MailKit.Security.AuthenticationException ex)
			{
				this._Log(ex, "Invalid user name or password", "", operationMsg);
				return false;
			}
			catch (SmtpCommandException ex)
			{
				string error = _GetErrorString(ex);
				this._Log(ex, string.Format("Error {0} trying to authenticate ({1})", ex.StatusCode, error), "", operationMsg);
				return false;
			}
			catch (SmtpProtocolException ex)
			{
				this._Log(ex, "SMTP Protocol error while trying to authenticate", "", operationMsg);
				return false;
			}
			catch (Exception ex)
			{
				string error = string.Format("{0} (HResult={1})", ex.GetType().Name, ex.HResult);
				this._Log(ex, error, "", operationMsg);
				return false;
			}
		}

		private bool _Connect(SmtpClient client, string host, int port, bool useSSL, string operationMsg, CancellationToken cancelToken)
		{
			// UseTLS demands STARTTLS, and connecting fails if the server does not offer it;
			// otherwise Auto lets MailKit pick SSL-on-connect for port 465 or STARTTLS when
			// available.
			SecureSocketOptions sso = SecureSocketOptions.None;
			if (useSSL)
			{
				//Force StartTLS:
				sso = SecureSocketOptions.StartTls;
				Log.DALVIREN.Warn("[SMTP] Forcing StartTLS.");
			}
			else
			{
				sso = SecureSocketOptions.Auto;
			}

			// Each catch logs and returns false, so CreateClient can return null without an
			// exception escaping.
			try
			{
				client.Connect(host, port, sso, cancelToken);
				return true;
			}
			catch (SmtpCommandException ex)
			{
				string error = _GetErrorString(ex);
				this._Log(ex, string.Format("Error {0} trying to connect ({1})", ex.StatusCode, error), "", operationMsg);
				return false;
			}
			catch (SmtpProtocolException ex)
			{
				this._Log(ex, "SMTP Protocol error trying to connect", "", operationMsg);
				return false;
			}
			catch (Exception ex)
			{
				string error = string.Format("{0} (HResult={1})", ex.GetType().Name, ex.HResult);
				this._Log(ex, error, "", operationMsg);
				return false;
			}
		}

	}

}
