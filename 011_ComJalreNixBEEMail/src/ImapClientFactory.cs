/*
 * Builds MailKit IMAP clients from connection settings and credentials: it connects, removes
 * XOAUTH2 from the offered mechanisms, and logs in unless no user is configured. CreateClient
 * returns null on a handled failure and leaves the reason in LastError, which _Log fills for
 * _Connect and _Login. CurrentHost holds the host:port of the latest attempt. Test follows the
 * same path, optionally opens the configured Inbox subfolder read-write, and closes the folder and
 * disconnects the client in its finally block.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Logging;
using MailKit.Security;
using MimeKit;
using MailKit.Net.Imap;
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using Com.JalreNix.Util.DotNet;
using System.Collections.Generic;
using System.Linq;
using MailKit;

namespace Com.JalreNix.BE.EMail
{
	public class ImapClientFactory
	{
		/// <summary>
		/// Optional; _Log skips the event report when it is null.
		/// </summary>
		ServiceEventLogger _EventLogger;

		public ImapClientFactory(ServiceEventLogger eventlogger)
		{
			_EventLogger = eventlogger;
			// Both start as empty strings, so readers see "" rather than null before the first
			// CreateClient call.
			CurrentHost = "";
			LastError = "";
		}

		public string CurrentHost { get; private set; }
		public string LastError { get; private set; }

		/// <summary>
		/// Returns "" when connect, login and any folder open succeed, otherwise the error text;
		/// exceptions not caught in _Connect, _Login or the FolderNotFoundException branch
		/// propagate after the finally block runs.
		/// </summary>
		public string Test(EmailInConnect eic, CredBucket cred)
		{
			LastError = "";
			// A default token can never be cancelled.
			CancellationToken cancelToken = new CancellationToken();
			ImapFolder folder = null;
			ImapClient mailclient = null;
			try
			{
				mailclient = CreateClient(eic, cred, cancelToken);
				if (mailclient == null)
				{
					// CreateClient has already written the failure reason here through _Log.
					return LastError;
				}

				// Defaults to Inbox
				if (String.IsNullOrEmpty(eic.InFolder)) return "";

				// The user did specify a specific folder, check if it exists
				ImapFolder inbox = mailclient.Inbox as ImapFolder;
				try
				{
					// Resolving the name under Inbox and then opening it read-write checks both
					// that the folder exists and that it opens with write access.
					folder = inbox.GetSubfolder(eic.InFolder, cancelToken) as ImapFolder;
					folder.Open(FolderAccess.ReadWrite, cancelToken);
					// OK!
				}
				catch (FolderNotFoundException x)
				{
					// Check which subfolder exists...
					IList<IMailFolder> subfolders = inbox.GetSubfolders(false, cancelToken);
					// GetSubfolders with false lists only direct children, so the message names
					// the choices a user could enter, e.g. "Available Inbox subfolders: 2 -
					// Archive, Done".
					string[] foldernames = subfolders.Select(f => f.Name).ToArray();

					return ILog.GetInnerExceptionsString(x, $"[IMAP4] Error getting Inbox subfolder '{x.FolderName}'", "", false, false)
						+ $" Available Inbox subfolders: {subfolders.Count()} - {String.Join(", ", foldernames)}";
				}
			}
			finally
			{
				// Runs on every exit, including the early returns, so the server connection does
				// not outlive the test.
				if (folder != null)
					if (folder.IsOpen)
						folder.Close(true, cancelToken);

				if (mailclient != null)
					ShutdownClient(mailclient, cancelToken);
			}

			return "";
		}

		// Imap4 implementation for ImapIdleListener
		public void ShutdownClient(ImapClient instance, CancellationToken cancelToken)
		{
			if (instance != null)
			{
				instance.Disconnect( true, cancelToken);
				Log.DALVIREN.Warn("[IMAP4] Listener disconnected.");
			}
		}

		// Imap4 implementation for ImapIdleListener
		public ImapClient CreateClient(EmailInConnect eic, CredBucket cred, CancellationToken cancelToken)
		{
			string host = eic.Host;
			int port = eic.Port;
			// With host "mailhost" and port 993 this gives "mailhost:993", which is used in log
			// lines and as the error source.
			string hostport = $"{host}:{port}";
			CurrentHost = hostport;
			LastError = "";

			int timeout = eic.Timeout;
			bool tkSSL = eic.UseSSL;
			// A null or empty user selects anonymous mode, so the credential is neither prepared
			// nor used to authenticate.
			bool noc = String.IsNullOrEmpty(eic.CredUser);
			if (!noc)
			{
				cred.PrepareCredential();
			}
			Log.DALVIREN.WarnFormat("[IMAP4] Creating IMAP4 client for '{0}'...", hostport);

			ImapClient instance = new ImapClient();

			// Timeout is configured in seconds and the client expects milliseconds, so 30 becomes
			// 30000; zero or negative keeps the client default.
			if (timeout > 0)
				instance.Timeout = timeout * 1000;

			// Only accept server certificates that pass validation
			instance.ServerCertificateValidationCallback = delegate (System.Object s, System.Security.Cryptography.X509Certificates.X509Certificate c, System.Security.Cryptography.X509Certificates.X509Chain h, System.Net.Security.SslPolicyErrors e)
			{
				return e == System.Net.Security.SslPolicyErrors.None;
			};
			// Connect
			if (!_Connect(instance, host, port, tkSSL, cancelToken))
			{
				instance.Disconnect(false, new CancellationToken());
				// Callers treat null as failure and read LastError for the reason.
				return null;
			}
			// No point in trying OAUTH2 if no Microsoft Server app registration (after Connect, which fills the list)
			instance.AuthenticationMechanisms.Remove("XOAUTH2");

			// Log in.
			if (!noc)
			{
				if (!_Login(instance, cred, eic.CredUser, hostport, cancelToken))
				{
					// A connected but unauthenticated client is logged out before the null result.
					instance.Disconnect(true, cancelToken);
					return null;
				}
			}
			else
			{
				// No auth, so anonymous login
				Log.DALVIREN.Warn("[IMAP4] No login, anonymous mode.");
			}

			return instance;
		}

		// Sets 'LastError'
		void _Log(Exception ex, string error, string from)
		{
			// Combines the inner exception text with the source, e.g. "... (mailhost:993)", for
			// Test and other callers to show.
			LastError = $"{ILog.GetInnerExceptionsString(ex, error, "", false, false)} ({from})";
			Log.DALVIREN.ErrorFormat(ex, error);
			if (_EventLogger != null)
			{
				_EventLogger.EIMAPError(error, from, ex);
			}
		}

		// Imap4 client.
		bool _Login(ImapClient client, CredBucket cred, string user, string hostport, CancellationToken cancelToken)
		{
			// The case-insensitive user name check throws instead of returning false, so this
			// failure skips _Log and leaves LastError empty.
			if (!cred.UserName.Equals(user, StringComparison.OrdinalIgnoreCase))
			{
				throw new Exception($"[IMAP4] Login: Can't access credential, may be about to change ({user} vs. {cred.UserName}).");
			}

			try
			{
				Log.DALVIREN.InfoFormat("[IMAP4] Login to '{0}' as user '{1}'...", hostport, cred.UserName);
				// Only SASL, authentication and protocol failures become a false result; other
				// exceptions reach the caller.
				client.Authenticate(cred, cancelToken);
				Log.DALVIREN.InfoFormat("[IMAP4] Capabilities: {0}", client.Capabilities);
				return true;
			}
			catch (SaslException sx)
			{
				_Log(sx, $"[IMAP4] SASL error {sx.ErrorCode} on mechanism '{sx.Mechanism}'", hostport);
			}
			catch (AuthenticationException ax)
			{
				_Log(ax, "[IMAP4] Invalid user name or password", hostport);
			}
			catch (ProtocolException px)
			{
				_Log(px, "[IMAP4] Protocol error while trying to authenticate", hostport);
			}

			return false;
		}

		// Imap4 client.
		bool _Connect(ImapClient client, string host, int port, bool useSSL, CancellationToken cancelToken)
		{
			string hostport = $"{host}:{port}";
			// Auto lets MailKit pick the security mode from the port. When useSSL is set, StartTls
			// is chosen if the StartTLS capability flag is present, otherwise SslOnConnect.
			SecureSocketOptions sButton = SecureSocketOptions.Auto;
			if (useSSL)
			{
				if (client.Capabilities.HasFlag(ImapCapabilities.StartTLS))
				{
					sButton = SecureSocketOptions.StartTls; // Needed for Imap on outlook.office365.com
					Log.DALVIREN.Warn("[IMAP4] Using StartTLS.");
				}
				else
				{
					sButton = SecureSocketOptions.SslOnConnect;
				}
			}
			try
			{
				// Only ProtocolException is caught here; other connection errors propagate out of
				// CreateClient.
				client.Connect(host, port, sButton, cancelToken);
				Log.DALVIREN.InfoFormat("[IMAP4] Capabilities: {0}", client.Capabilities);
				return true;
			}
			catch (ProtocolException px)
			{
				_Log(px, "[IMAP4] Protocol error trying to connect", hostport);
			}

			return false;
		}
	}
}
