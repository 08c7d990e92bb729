/*
 * Queues email notifications and sends them over SMTP with MailKit. Callers pass recipients plus
 * either a job result or ready-made text and HTML. A MimeMessage is built at once and added to an
 * in-memory queue, so Notify returns before delivery. After Start, a periodic worker drains the
 * queue over one SMTP session per batch, and a monitor lets only one drain run at a time. A failed
 * batch raises an error count and makes the worker skip ticks before retrying; a fully sent batch
 * clears both.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using MailKit.Net.Smtp;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;


namespace Com.JalreNix.BE.EMail
{
	public class EmailNotifierMailKit : IEmailNotifier
	{
		#region String resources
		/// <summary>
		/// Label texts written in front of job values in the text and HTML bodies.
		/// </summary>
		private const string EmailErrorOccured = "An error has occurred.";
		private const string EmailOK = "OK";

		private const string EmailResultColon = "Result: ";
		private const string EmailResultMessage = "Result message: ";
		private const string EmailScriptErrors = "Script errors: ";

		private const string EmailInputColon = "Parameter values: ";
		private const string EmailOutputColon = "Script output: ";
		private const string EmailErrorMsgs = "Error messages: ";
		private const string EmailErrorNotes = "Error notes: ";

		/// <summary>
		/// Contains literal CSS braces, so it is only appended with AppendLine; passing it through
		/// AppendFormat would treat the braces as format items and throw FormatException.
		/// </summary>
		private const string htmlHeader0 = @"
			<head>
				<style>
					.ico-danger {
						color: #E73C3C;
					}
					.ico-success {
						color: #85C744;
					}
				</style>
			</head>
			<body>
		";
		/// <summary>
		/// Composite-format templates: each pair fills a bold label and a plain value, and the
		/// digit in the name is the number of format items.
		/// </summary>
		private const string htmlPara2 = @"<p>
				<b><span>{0}</span></b><span>{1}</span>
			</p>
		";
		private const string htmlPara4 = @"<p>
				<b><span>{0}</span></b><span>{1}</span>
				<b><span>{2}</span></b><span>{3}</span>
			</p>
		";

		private const string htmlPara6 = @"<p>
				<b><span>{0}</span></b><span>{1}</span>
				<b><span>{2}</span></b><span>{3}</span>
				<b><span>{4}</span></b><span>{5}</span>
			</p>
		";

		/// <summary>
		/// Filled with a label, a CSS class from the header's style block, a status mark, the error
		/// count and a trailing word.
		/// </summary>
		private const string htmlStatus5 = @"<p>
				<b><span>{0}</span></b>
				<span class='{1}'>{2}</span>
				<span>{3}</span>&nbsp;<span>{4}</span>
			</p>
		";

		private const string htmlHr0 = "<hr>";
		private const string htmlHeadline1 = "<h3>{0}</h3>";
		private const string htmlListline1 = "<span>{0}</span><br />";

		/// <summary>
		/// The pre element keeps the line breaks of multi-line result and error texts, which are
		/// HTML-encoded before insertion.
		/// </summary>
		private const string htmlReport2 = @"<div>
				<h3>{0}</h3>
				<pre class=""reportarea"">{1}</pre><br />
			</div>
		";

		private const string htmlTrailer0 = "</body>";
		#endregion

		/// <summary>
		/// Only stores dependencies; no connection is opened until a drain runs. The active counter
		/// rises once here if the configuration is active at construction.
		/// </summary>
		public EmailNotifierMailKit(EmailOutConnect eoc, Util.DotNet.CredBucket creds, ServiceEventLogger eventlogger, CancellationToken cancelToken)
		{
			_SmtpHandler = new(eventlogger);
			_EOC = eoc;
			_Creds = creds;
			_EventLogger = eventlogger;
			_CancelToken = cancelToken;
			if (_EOC.Active)
				PerfMon.SCRConnectors.EOutIsActive.Inc();
		}
		/// <summary>
		/// Credentials are reset when no connection is passed or when a specific item is given.
		/// Clearing the skip and error counters lets the next worker tick send at once instead of
		/// waiting out a back-off.
		/// </summary>
		public void ResetConfiguration(EmailOutConnect eoc = null, Util.DotNet.CItem item = null)
		{
			if (eoc == null || item != null)
				if (_Creds != null)
					_Creds.ResetCredential(item);

			_ErrorSkip = 0;
			_ErrorCount = 0;
			PerfMon.SCRConnectors.SmtpRetries.Reset();
		}
		/// <summary>
		/// msInterval is the period between worker ticks; errorSkip is the tick count that
		/// _DoNextSend uses as the back-off base.
		/// </summary>
		public IEmailNotifier Start(PMWorkerFactory workerFactory, int msInterval, int errorSkip)
		{
			Log.DALVIREN.Info("Starting Email Notifier...");
			_ERRORSKIP_ = errorSkip;
			_ErrorSkip = 0;
			_ErrorCount = 0;
			PerfMon.SCRConnectors.SmtpRetries.Reset();
			workerFactory.StartNewPeriodic(CheckNextSend, "EmailNotifierMailKit", msInterval);
			return this;
		}
		/// <summary>
		/// While _ErrorSkip is positive, a tick only counts it down. With a skip of 6, the send
		/// happens on the seventh tick after the failure.
		/// </summary>
		private void CheckNextSend(WorkerTaskBase task, object obj)
		{
			if (_ErrorSkip <= 0)
				_CheckNextSendSYNCED(task.CancelToken);
			else
				_ErrorSkip--;
		}
		/// <summary>
		/// Runs a final synchronous drain with the constructor's token. It is skipped after Dispose
		/// and while the last batch had failed (error count above zero).
		/// </summary>
		public void TryClose()
		{
			if (_SmtpHandler == null)
				return;

			if (_ErrorCount > 0)
				return;

			_CheckNextSendSYNCED(_CancelToken);
		}
		/// <summary>
		/// Credentials are cleared before Dispose drops the reference.
		/// </summary>
		public void Close()
		{
			Log.DALVIREN.Warn("Shutting down SMTP notifier...");
			if (_Creds != null)
				_Creds.ResetCredential(null);
			Dispose();
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Only drops references. A drain running on another thread still reaches its finally
		/// block, which calls the factory null-conditionally.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				_SmtpHandler = null;
				_Creds = null;
			}
		}
		/// <summary>
		/// The requested counter rises before any check, so it also counts rejected calls. True
		/// means queued, not delivered. False means the connection is inactive, the list is empty,
		/// or no address is valid.
		/// </summary>
		public bool Notify(string[] to, string subject, JobControl jobresult, bool detailed, string reportHTML = null)
		{
			PerfMon.SCRConnectors.EOutRequested.Inc();

			if (_EOC == null || !_EOC.Active)
				return false;
			
			if (to.Length == 0)
				return false;

			var message = _CreateMailMessage(to, subject, jobresult, detailed, reportHTML);
			return _Notify(message);
		}
        /// <summary>
        /// Unlike the job overload, this one has no empty-list check; an empty or all-invalid list
        /// yields a null message and false.
        /// </summary>
        public bool Notify(string[] to, string subject, string bodyText, string bodyHtml = "")
        {
			PerfMon.SCRConnectors.EOutRequested.Inc();

			if (_EOC == null || !_EOC.Active)
				return false;
			
			var message = _CreateMailMessage(to, subject, bodyText, bodyHtml);
			if (message == null)
				return false;

			return _Notify(message);
        }
		private bool _Notify(MimeMessage message)
		{
			if (_EOC == null || !_EOC.Active)
			{ return false; }

			if (message == null)
			{ return false; }

			// IDs run from 1 to 1000 and then restart. With _QueueID at 1000, this element gets
			// 1000 and the counter is set back to 1 for the next one.
			var queueid = _QueueID++;
			if (queueid > _MAXSENDQUEUE_)
				_QueueID = 1;

            var to = _GetDBGString(message.To);
			Log.DALVIREN.InfoFormat("New Email notification queue element:{0} for {1}: {2}", queueid, to, message.Subject);
			MessageQueueElement e = new(queueid, message);
			_mySendQueue.Add(e);
			return true;
		}
		/// <summary>
		/// The queue is checked before and after taking the lock. TryEnter does not wait, so a tick
		/// that meets a running drain returns at once. The inner check covers a queue that the
		/// other drain emptied in the meantime.
		/// </summary>
		private void _CheckNextSendSYNCED(CancellationToken cancelToken)
		{
			if (_EOC == null || !_EOC.Active)
				return;

			if (!_ShouldSend())
				return;

			if (Monitor.TryEnter(_Reent_Monitor))
				try
				{
					if (!_ShouldSend())
						return;

					_DoNextSend(cancelToken);
				}
				finally
				{
					Monitor.Exit(_Reent_Monitor);
				}
		}
		/// <summary>
		/// One SMTP session sends queued messages until the queue is empty or cancellation throws.
		/// The protocol log goes to an in-memory stream that is only read and logged when something
		/// fails.
		/// </summary>
		private void _DoNextSend(CancellationToken cancelToken)
		{
			var queueinfo = $"Email Notify ({_mySendQueue.Count} elements queued)";
			using var dur = new RuntimeLogger(Log.DALVIREN, queueinfo, true);

			SmtpClient smtp = null;
			Stream logstream = new MemoryStream();
			try
			{
				smtp = CreateSMTPClient(logstream, cancelToken);
				using (var countconnected = new PerfmonResourceHelper(PerfMon.SCRConnectors.SmtpIsConnected))
				{
					bool cont = true;
					while (cont)
					{
						cancelToken.ThrowIfCancellationRequested();
						cont = _TrySend(smtp, cancelToken);
					}
					// Reached only when the whole batch succeeded, so failures are counted across
					// consecutive batches and cleared here.
					_ErrorCount = 0;
					PerfMon.SCRConnectors.SmtpRetries.Reset();
				}

				// On success the client is shut down with true here. The finally block then also
				// calls shutdown with false.
				_SmtpHandler.ShutdownSmtpClient(smtp, true, cancelToken);
			}
			catch (Exception ex)
			{
				var errenc = ((MemoryStream)logstream).ToArray();
				var errlog = Encoding.UTF8.GetString(errenc);

				_Log(ex, "Error sending notification emails", "SMTP");
				Log.DALVIREN.Error("SMTP protocol log:");
				Log.DALVIREN.Error(errlog);

				_ErrorCount++;
				PerfMon.SCRConnectors.SmtpErrors.Inc();
				PerfMon.SCRConnectors.SmtpRetries.Inc();

				// With _ERRORSKIP_ at 6, the first and second consecutive failures skip 6 ticks
				// each; the third and later ones skip 30.
				var waitinterval = (_ErrorCount >= 3) ? 5 : 1;
				_ErrorSkip = waitinterval * _ERRORSKIP_;
			}
			finally
			{
				// Runs after both success and failure; the null-conditional covers a Dispose that
				// happened during the batch.
				_SmtpHandler?.ShutdownSmtpClient(smtp, false, cancelToken);
				smtp = null;
			}
		}
		/// <summary>
		/// A null client becomes an exception, so it follows the same logging and back-off path as
		/// a failed connect.
		/// </summary>
		private SmtpClient CreateSMTPClient(Stream logstream, CancellationToken cancelToken)
		{
			var sadr = $"{_EOC.Host}:{_EOC.Port}";
			var smtp = _SmtpHandler.CreateClient(_EOC, _Creds, sadr, cancelToken, logstream);
			if (smtp == null)
				throw new Exception("Failed to create SMTP client");
			return smtp;
		}
		/// <summary>
		/// The message is dequeued before Send, so a message whose send throws is no longer queued.
		/// Any exception aborts the batch and leaves later messages for the next drain. The return
		/// value says whether more are waiting, which drives the loop in _DoNextSend.
		/// </summary>
		private bool _TrySend(SmtpClient smtp, CancellationToken cancelToken)
		{
			var next = _GetNextMailMessage();
			if (next == null)
				return false;

			var message = next.Instance;
			var to = _GetDBGString(message.To);
			var subject = message.Subject;
			var msginfo = $"MailQueue[{next.ID}] for {to}: '{subject}'";
			using var dur = new RuntimeLogger(Log.DALVIREN, "Email notification " + msginfo, true);
			try
			{
				smtp.Send(message, cancelToken);
				// Send time enters the moving average in whole seconds; the cast drops fractions,
				// so a 0.8 s send counts as 0.
				_WriteTimeAvg.AddValue((int)dur.Elapsed.TotalSeconds);
				PerfMon.SCRConnectors.EOutProcessed.Inc();

				return _ShouldSend();
			}
			catch (SmtpCommandException smtpEx)
			{
				// Each catch rewraps the exception with queue ID, recipients and subject, so the
				// log written in _DoNextSend names the message.
				var err = _GetErrorString(smtpEx);
				err = $"[SMTP] Error {smtpEx.StatusCode} sending message: {err} ({msginfo})";
				throw new Exception(err, smtpEx);
			}
			catch (SmtpProtocolException proEx)
			{
				throw new Exception($"[SMTP] Protocol error while sending message: {msginfo}", proEx);
			}
			catch (Exception ex)
			{
				throw new Exception($"Email notification exception - email notification failed: {msginfo}", ex);
			}
		}

		private void _Log(Exception ex, string error, string to, string note = "")
		{
			Log.DALVIREN.ErrorFormat(ex, error);
			if (_EventLogger != null)
				_EventLogger.ESendNotification(error, to, note, ex);
		}
		/// <summary>
		/// Recipient and sender rejections name the mailbox; other codes fall back to the enum
		/// name.
		/// </summary>
		private static string _GetErrorString(SmtpCommandException ex)
		{
			var err = "";
			switch (ex.ErrorCode)
			{
				case SmtpErrorCode.RecipientNotAccepted:
					err = $"Recipient not accepted: {ex.Mailbox}";
					break;
				case SmtpErrorCode.SenderNotAccepted:
					err = $"Sender not accepted: {ex.Mailbox}";
					break;
				case SmtpErrorCode.MessageNotAccepted:
					err = "Message not accepted.";
					break;
				default:
					err = ex.ErrorCode.ToString();
					break;
			}
			return err;
		}
		private bool _ShouldSend()
		{
			return _mySendQueue.Count > 0;
		}
		/// <summary>
		/// Get and Remove are separate calls, both keyed by the element ID.
		/// </summary>
		private QueueElement<MimeMessage> _GetNextMailMessage()
		{
			var next = _mySendQueue.GetNext();
			if (next != null)
				_mySendQueue.Remove(next.ID);
			return next;
		}
		/// <summary>
		/// Blank entries and entries without '@' are skipped. If none remain, the method returns
		/// null, which callers report as false.
		/// </summary>
		private MimeMessage _CreateMailMessage(IEnumerable<string> to, string subject, string bodyText, string bodyHtml, MemoryStream attatext = null, MemoryStream attahtml = null)
        {
			if (_EOC == null || !_EOC.Active)
			{ return null; }

			var message = new MimeMessage();
			foreach (var adr in to)
			{
				if (string.IsNullOrWhiteSpace(adr) || !adr.Contains('@'))
					continue;
				var receiver = new MailboxAddress("", adr);
				message.To.Add(receiver);
			}
			if (message.To.Count <= 0)
				return null;

			// Sender order: the credential user when UseCredAsSender is set and it is non-empty,
			// else the configured sender. A candidate without '@' falls back to the product
			// default and is not added as Bcc.
			var sender = AppStrings.EOutDefaultSender;
			if (_EOC != null)
			{
				var csender = _EOC.Sender;
				if (_EOC.UseCredAsSender && !string.IsNullOrEmpty(_EOC.CredUser))
					csender = _EOC.CredUser;
				if (!string.IsNullOrWhiteSpace(csender) && csender.Contains('@'))
				{
					sender = csender;
					if (_EOC.CCSender)
					{
						var dccsender = new MailboxAddress(Encoding.UTF8, AppStrings.ProductRaw, csender);
						message.Bcc.Add(dccsender);
					}
				}
			}
			var from = new MailboxAddress(Encoding.UTF8, AppStrings.ProductRaw, sender);
			message.From.Add(from);

			message.Subject = subject;

			BodyBuilder bodyBuilder = new();
			// Only one body part is set when the other is empty. With both set, BodyBuilder
			// produces a text/plain and text/html alternative.
			if (string.IsNullOrEmpty(bodyHtml))
				bodyBuilder.TextBody = bodyText;
			else if (string.IsNullOrEmpty(bodyText))
				bodyBuilder.HtmlBody = bodyHtml;
            else
            {
				bodyBuilder.TextBody = bodyText;
				bodyBuilder.HtmlBody = bodyHtml;
			}
			// Attachments are read from the given streams, encoded quoted-printable and given
			// fixed file names.
			if (attatext != null)
            {
				var att = new MimePart("text/plain")
				{
					Content = new MimeContent(attatext, ContentEncoding.QuotedPrintable),
					FileName = "report.txt"
				};
				bodyBuilder.Attachments.Add(att);
			}
			if (attahtml != null)
			{
				var att = new MimePart("text/html")
				{
					Content = new MimeContent(attahtml, ContentEncoding.QuotedPrintable),
					FileName = "report.html"
				};
				bodyBuilder.Attachments.Add(att);
			}
			message.Body = bodyBuilder.ToMessageBody();

			return message;
		}
		
		/// <summary>
		/// The count prefix appears only for more than one address: two recipients give "(2) first,
		/// second", and one gives just the address. Entries that are not mailboxes show their name.
		/// </summary>
		private string _GetDBGString(InternetAddressList addrs)
		{
			var txt = @"(" + addrs.Count.ToString() + @") ";
			var adrs = addrs.Select(a => {
				return a is MailboxAddress mda ? mda.Address : a.Name;
			});
			var str = string.Join(", ", adrs);
			if (addrs.Count > 1)
				str = txt + str;
			return str;
		}

		private MimeMessage _CreateMailMessage(IEnumerable<string> recipients, string subject, JobControl jobresult, bool detailed, string reportHTML)
		{
			// The text body is always built. The HTML body is added while isHTML is set, so
			// recipients normally get both alternatives.
			var bodyText = _GetAsTextBody(jobresult, detailed);
			var bodyHtml = "";
			if (isHTML)
			{
				bodyHtml = _GetAsHTMLBody(jobresult, detailed);
			}
			MemoryStream attatext = null;
			MemoryStream attahtml = null;
			// Detailed mode attaches the report text as report.txt. A reportHTML that is not blank
			// after trimming becomes report.html.
			if (detailed)
			{
				var reportdata = _GetReportDetails(jobresult);
				attatext = new MemoryStream(Encoding.UTF8.GetBytes(reportdata));
			}
			if (reportHTML != null)
			{
				reportHTML = reportHTML.Trim();
				if (!string.IsNullOrEmpty(reportHTML))
					attahtml = new MemoryStream(Encoding.UTF8.GetBytes(reportHTML));
			}
			return _CreateMailMessage(recipients, subject, bodyText, bodyHtml, attatext, attahtml);
		}
		private string _GetReportDetails(JobControl job)
        {
			var sb = new StringBuilder();
			sb.AppendLine(job.OutReportString);
			sb.AppendLine();
			return sb.ToString();
		}
		/// <summary>
		/// Error text appears only for an erroring job with error text, and then only when detailed
		/// or when no result message is shown.
		/// </summary>
		private string _GetAsTextBody(JobControl job, bool detailed)
		{
			var sb = new StringBuilder();
			var hasResultMessage = false;
			if (!string.IsNullOrEmpty(job.OutResultMessage))
			{
				sb.AppendLine(EmailResultMessage);
				sb.AppendLine(job.OutResultMessage);
				sb.AppendLine();
				hasResultMessage = true;
			}
			if (detailed || !hasResultMessage)
			{
				if (job.IsError && !string.IsNullOrEmpty(job.OutErrorString))
				{
					sb.AppendLine(EmailErrorMsgs);
					sb.AppendLine(job.OutErrorString);
					sb.AppendLine();
				}
			}

			sb.AppendLine("Action: " + job.DisplayName);
			// OutRuntime is in milliseconds: 90500 becomes 00:01:30.5000000.
			var ts = new TimeSpan(0, 0, 0, 0, job.OutRuntime);
			sb.AppendFormat("Started: {0} Duration: {1} By: {2}", job.StartUTC.ToLocalTime(), ts, job.Owner);
			sb.AppendLine();
			sb.AppendLine("Reason: " + job.Reason);
			if (detailed)
			{
				sb.AppendFormat("Target: {0} Run as: {1}", job.InTarget, job.InUser);
				sb.AppendLine();
				var stat = job.IsError ? EmailErrorOccured : EmailOK;
				sb.AppendLine(EmailResultColon + stat);
				sb.AppendLine(EmailScriptErrors + job.OutNumErrors.ToString());
			}
			sb.AppendLine();

			return sb.ToString();
		}
		/// <summary>
		/// Follows _GetAsTextBody section for section; every job value passes through _HtmlText
		/// first.
		/// </summary>
		private string _GetAsHTMLBody(JobControl job, bool detailed)
		{
			var sb = new StringBuilder();
			sb.AppendLine(htmlHeader0);
			var hasResultMessage = false;
			if (!string.IsNullOrEmpty(job.OutResultMessage))
			{
				sb.AppendFormat(htmlReport2, EmailResultMessage, _HtmlText(job.OutResultMessage));
				sb.AppendLine();
				hasResultMessage = true;
			}
			if (detailed || !hasResultMessage)
			{
				if (job.IsError && !string.IsNullOrEmpty(job.OutErrorString))
				{
					sb.AppendFormat(htmlReport2, EmailErrorMsgs, _HtmlText(job.OutErrorString));
					sb.AppendLine();
				}
			}
			sb.AppendLine(htmlHr0);

			sb.AppendFormat(htmlPara2, "Action: ", _HtmlText(job.DisplayName));
			sb.AppendLine();
			var ts = new TimeSpan(0, 0, 0, 0, job.OutRuntime);
			sb.AppendFormat(htmlPara6, "Started: ", _HtmlText(job.StartUTC.ToLocalTime()), "Duration: ", _HtmlText(ts), "By: ", _HtmlText(job.Owner));
			sb.AppendLine();
			sb.AppendFormat(htmlPara2, "Reason: ", _HtmlText(job.Reason));
			sb.AppendLine();
			if (detailed)
			{
				sb.AppendFormat(htmlPara4, "Target: ", _HtmlText(job.InTarget), "Run as: ", _HtmlText(job.InUser));
				sb.AppendLine();
				// The class selects a colour from the header's style block.
				var statusclass = job.IsError ? "ico-danger" : "ico-success";
				var statustext = job.IsError ? "X" : ":-)";
				sb.AppendFormat(htmlStatus5, EmailResultColon, statusclass, statustext, job.OutNumErrors, "Errors");
				sb.AppendLine();
			}
			sb.AppendLine(htmlTrailer0);

			return sb.ToString();
		}
		/// <summary>
		/// Convert.ToString turns null into an empty string, and HtmlEncode escapes characters such
		/// as &lt; and &amp;, so job text shows as text rather than markup.
		/// </summary>
		private static string _HtmlText(object value)
		{
			return System.Net.WebUtility.HtmlEncode(Convert.ToString(value));
		}

		/// <summary>
		/// Highest queue ID before numbering restarts at 1; see _Notify.
		/// </summary>
		private static readonly long _MAXSENDQUEUE_ = 999;

		/// <summary>
		/// Exponential moving average of send durations in seconds, with weight 0.3.
		/// </summary>
		private readonly Util.Util.AverageEMA _WriteTimeAvg = new(0.3);

		private Util.Util.TQueue<MimeMessage> _mySendQueue = new(@"NotificationSendQueue");
		private long _QueueID = 1;
		private ServiceEventLogger _EventLogger = null;
		private CancellationToken _CancelToken;
		private SmtpClientFactory _SmtpHandler = null;
		private EmailOutConnect _EOC = null;
		private Util.DotNet.CredBucket _Creds = null;
		/// <summary>
		/// Ticks still to skip before the next send attempt; counted down in CheckNextSend.
		/// </summary>
		private int _ErrorSkip = 0;
		/// <summary>
		/// Consecutive failed batches; three or more lengthen the back-off.
		/// </summary>
		private int _ErrorCount = 0;
		private int _ERRORSKIP_ = 6;
		/// <summary>
		/// Lock object that lets only one drain run at a time.
		/// </summary>
		private readonly object _Reent_Monitor = new();

		/// <summary>
		/// Carries the ID given at queueing time to the base element, which _GetNextMailMessage
		/// uses for removal; _GetID returns 0 regardless.
		/// </summary>
		private class MessageQueueElement : Util.Util.QueueElement<MimeMessage>
		{
			public MessageQueueElement(long id, MimeMessage instance)
				: base(id, true)
			{
				Instance = instance;
			}

			protected override long _GetID()
			{
				return 0;
			}
		}

		private bool isHTML = true;
    }
}
