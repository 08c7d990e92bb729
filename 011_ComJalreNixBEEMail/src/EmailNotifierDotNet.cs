/*
 * Queues outgoing email notifications and sends them over SMTP from a periodic worker. Either
 * Notify overload builds a MailMessage, from a job result or from plain text and HTML, and adds it
 * to _mySendQueue; nothing is sent at that point. Start registers CheckNextSend with the worker
 * factory, and each tick drains the whole queue through one SMTP client, holding a non-blocking
 * lock so drains never overlap. After a failed drain, _ErrorSkip makes the following ticks do
 * nothing but count down, and that pause grows fivefold once failures repeat. TryClose performs a
 * last flush, and Close or Dispose release the handler and credentials.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;

using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Base.Settings;


namespace Com.JalreNix.BE.EMail
{
    public class EmailNotifierDotNet : IEmailNotifier
    {
        #region Variables

        private ServiceEventLogger _EventLogger;
        private CancellationToken _CancelToken;

        private SmtpDotNetFactory _SmtpHandler;

        private EmailOutConnect _EOC;
        private CredBucket _Creds;

        //SMTP error counters for delayed error report
        private int _ErrorSkip;
        /// <summary>
        /// Consecutive failed drains; it returns to 0 only after a drain empties the queue without
        /// an exception, and TryClose skips its flush while it is non-zero.
        /// </summary>
        private int _ErrorCount;

        //Mailing queue
        private AverageEMA _WriteTimeAvg = new AverageEMA(0.3);
        /// <summary>
        /// Holds messages that Notify has accepted but not yet sent; _GetNextMailMessage removes
        /// each one before it is sent.
        /// </summary>
        private TQueue<MailMessage> _mySendQueue = new TQueue<MailMessage>("NotificationSendQueue");
        /// <summary>
        /// Next ID to hand out; it is used for log lines and as the queue key.
        /// </summary>
        private long _QueueID = 1;
        private static readonly long _MAXSENDQUEUE_ = 999;
        /// <summary>
        /// Base number of periodic ticks skipped after a failure. Start overwrites it with the
        /// errorSkip argument.
        /// </summary>
        private int _ERRORSKIP_ = 6;

        /// <summary>
        /// Taken with Monitor.TryEnter, so a tick or TryClose that finds a drain already running
        /// returns at once instead of waiting for it.
        /// </summary>
        private readonly object _Reent_Monitor = new object();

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
        /// Outlook only honours styles placed in the head, so the two result classes used by
        /// htmlStatus5 are defined here.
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
        /// The digit in each template name is the number of format placeholders it expects, here
        /// one label and one value.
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
        /// Placeholders: label, CSS class (ico-danger or ico-success), icon text, error count, and
        /// trailing word.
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
        /// The pre element keeps the line breaks of multi-line result and error text.
        /// </summary>
        private const string htmlReport2 = @"<div>
				<h3>{0}</h3>
				<pre class=""reportarea"">{1}</pre><br />
			</div>
		";

        private const string htmlTrailer0 = "</body>";

        /// <summary>
        /// When false, job notifications carry only the text body.
        /// </summary>
        private bool isHTML = true;

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores its dependencies and creates the SMTP factory; sending starts when Start is
        /// called. An active connection bumps the EOutIsActive performance counter.
        /// </summary>
        public EmailNotifierDotNet(EmailOutConnect eoc, CredBucket creds, ServiceEventLogger eventlogger, CancellationToken cancelToken)
        {
            //create the client as needed
            _SmtpHandler = new SmtpDotNetFactory(eventlogger);

            _EOC = eoc;
            _Creds = creds;
            _EventLogger = eventlogger;
            _CancelToken = cancelToken;

            if (_EOC.Active)
            {
                PerfMon.SCRConnectors.EOutIsActive.Inc();
            }
        }

        /// <summary>
        /// Credentials are reset when no connection is passed or when a credential item is given.
        /// The error counters are always cleared, so the next tick tries to send at once.
        /// </summary>
        public void ResetConfiguration(EmailOutConnect eoc = null, CItem item = null)
        {
            if (eoc == null || item != null)
            {
                if (_Creds != null)
                {
                    _Creds.ResetCredential(item);
                }
            }
            _ErrorSkip = 0;
            _ErrorCount = 0;
            PerfMon.SCRConnectors.SmtpRetries.Reset();
        }

        #endregion

        #region Initialization

        /// <summary>
        /// The worker calls CheckNextSend every msInterval milliseconds. Error counters are
        /// cleared, so a restarted notifier does not inherit an old back-off.
        /// </summary>
        public IEmailNotifier Start(PMWorkerFactory workerFactory, int msInterval, int errorSkip)
        {
            Log.DALVIREN.Info("Starting Email Notifier...");

            _ERRORSKIP_ = errorSkip;
            _ErrorSkip = 0;
            _ErrorCount = 0;
            PerfMon.SCRConnectors.SmtpRetries.Reset();

            workerFactory.StartNewPeriodic(CheckNextSend, "EmailNotifierDotNet", msInterval);

            return this;
        }


        #endregion

        #region IEmailNotifier Members

        /// <summary>
        /// While _ErrorSkip is positive, a tick only decrements it. With _ERRORSKIP_ = 6, a failure
        /// therefore suppresses the next six ticks, and the seventh tries again.
        /// </summary>
        private void CheckNextSend(WorkerTaskBase task, object obj)
        {
            if (_ErrorSkip <= 0)
            {
                _CheckNextSendSYNCED(task.CancelToken);
                return;
            }

            _ErrorSkip--;
        }

        /// <summary>
        /// Flushes the queue synchronously with the constructor's token, but only while the handler
        /// still exists and no SMTP error is pending.
        /// </summary>
        public void TryClose()
        {
            //If object is still initialised (dispose check is not good, because it can be a copy)
            if (_SmtpHandler != null && _ErrorCount == 0) //do not flush email after SMTP errors
            {
                _CheckNextSendSYNCED(_CancelToken);
            }
        }

        public void Close()
        {
            Log.DALVIREN.Warn("Shutting down SMTP notifier...");

            if (_Creds != null)
            {
                _Creds.ResetCredential();
            }
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clearing _SmtpHandler is why the finally block in _DoNextSend calls it with a null
        /// check.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _SmtpHandler = null;

                _Creds = null;
            }
        }

        #endregion

        #region Public Notify

        /// <summary>
        /// Returns true when the message is queued, not when it is delivered. It returns false when
        /// the connection is missing or inactive, or when there are no recipients.
        /// </summary>
        public bool Notify(string[] to, string subject, JobControl jobresult, bool detailed, string reportHTML = null)
        {
            PerfMon.SCRConnectors.EOutRequested.Inc();

            if (_EOC == null || !_EOC.Active)
            {
                return false;
            }
            if (to.Length == 0)
            {
                return false;
            }

            var message = _CreateMailMessage(to, subject, jobresult, detailed, reportHTML);

            return _Notify(message);
        }

        /// <summary>
        /// Returns false when no recipient contains '@', because _CreateMailMessage then yields
        /// null.
        /// </summary>
        public bool Notify(string[] to, string subject, string bodyText, string bodyHtml = "")
        {
            PerfMon.SCRConnectors.EOutRequested.Inc();

            if (_EOC == null || !_EOC.Active)
            {
                return false;
            }

            var message = _CreateMailMessage(to, subject, bodyText, bodyHtml);
            if (message == null)
            {
                return false;
            }

            return _Notify(message);
        }

        private bool _Notify(MailMessage message)
        {
            if (_EOC == null || !_EOC.Active)
            {
                return false;
            }

            if (message == null)
            {
                return false;
            }

            // Post-increment hands out the current value. Once the handed-out ID passes
            // _MAXSENDQUEUE_, the counter restarts at 1.
            var queueID = _QueueID++;
            if (queueID > _MAXSENDQUEUE_)
            {
                _QueueID = 1;
            }

            string DBStr = _GetDBGString(message.To);
            Log.DALVIREN.InfoFormat("New Email notification queue element:{0} for {1}: {2}", queueID, DBStr, message.Subject);

            var el = new MessageQueueElement(queueID, message);
            // Only queues the message; the next periodic tick or TryClose sends it.
            _mySendQueue.Add(el);
            return true;
        }

        private void _CheckNextSendSYNCED(CancellationToken cancelToken)
        {
            //only if not in amount of seconds in error
            if (_EOC == null || !_EOC.Active)
            {
                return;
            }

            // A cheap check before the lock, so an empty queue never contends for the monitor.
            if (!_ShouldSend())
            {
                return;
            }

            if (Monitor.TryEnter(_Reent_Monitor))
            { //dont let it enter if you cant
                try
                {
                    // Checked again inside the lock, because another drain may have emptied the
                    // queue between the first check and TryEnter.
                    if (_ShouldSend())
                    {
                        _DoNextSend(cancelToken);
                    }
                }
                finally
                {
                    Monitor.Exit(_Reent_Monitor);
                }
            }
        }

        /// <summary>
        /// Opens a single client for the whole batch and sends until the queue is empty. Any
        /// exception stops the batch, logs it, and sets the back-off; messages still queued wait
        /// for a later tick.
        /// </summary>
        private void _DoNextSend(CancellationToken cancelToken)
        {
            var url = string.Format("{0}:{1}", _EOC.Host, _EOC.Port);

            var addinfo = string.Format("Email Notify ({0} elements queued)", _mySendQueue.Count);

            using (var dbg = new RuntimeLogger(Log.DALVIREN, addinfo))
            {
                SmtpClient smtp = null;
                try
                {
                    //Get or Create a new SMTP client
                    smtp = CreateSMTPClient(url, cancelToken);

                    using (var h = new PerfmonResourceHelper(PerfMon.SCRConnectors.SmtpIsConnected))
                    {
                        var next = true;
                        while (next)
                        {
                            cancelToken.ThrowIfCancellationRequested();

                            // _TrySend returns false once the queue is empty, and the token is
                            // checked before every message, so cancellation stops the batch
                            // between messages.
                            next = _TrySend(smtp, url, cancelToken);
                        }

                        // Reached only when the loop ends normally, so a completed drain clears
                        // the failure streak and the retry counter.
                        _ErrorCount = 0;
                        PerfMon.SCRConnectors.SmtpRetries.Reset();
                    }

                    _SmtpHandler.ShutdownSmtpClient(smtp, true, cancelToken);
                }
                catch (Exception ex)
                {
                    _Log(ex, "Error sending notification emails", "", url);
                    _ErrorCount++;
                    PerfMon.SCRConnectors.SmtpErrors.Inc();
                    PerfMon.SCRConnectors.SmtpRetries.Inc();

                    // Failures one and two skip _ERRORSKIP_ ticks; from the third consecutive
                    // failure on, the skip is five times longer. With 6, that is 6, 6, 30, 30 and
                    // so on.
                    var backoffMult = _ErrorCount >= 3 ? 5 : 1;
                    _ErrorSkip = backoffMult * _ERRORSKIP_;
                }
                finally
                {
                    // Runs on both paths, so the client is released even when sending throws.
                    _SmtpHandler?.ShutdownSmtpClient(smtp, false, cancelToken);
                    smtp = null;
                }
            }
        }


        #endregion

        #region Private SMTP Functions

        /// <summary>
        /// Turns a null client from the factory into an exception, so _DoNextSend handles it as a
        /// failed drain with back-off.
        /// </summary>
        private SmtpClient CreateSMTPClient(string operationMsg, CancellationToken cancelToken)
        {
            //Get or Create a new SMTP client
            var smtp = _SmtpHandler.CreateClient(_EOC, _Creds, operationMsg, cancelToken);
            if (smtp == null)
            {
                throw new Exception("Failed to create SMTP client");
            }
            else
            {
                return smtp;
            }
        }

        /// <summary>
        /// Sends at most one message. It returns whether more are queued, and wraps any send
        /// failure in a new exception whose text names the queue entry.
        /// </summary>
        private bool _TrySend(SmtpClient smtp, string operationMsg, CancellationToken cancelToken)
        {
            // The element leaves the queue here, before Send. A message whose send throws is
            // therefore not put back into the queue.
            var elem = _GetNextMailMessage();
            if (elem == null) //quit if no mail
            {
                return false;
            }

            //if we have one to send
            {
                var message = elem.Instance;

                var msgTo = _GetDBGString(message.To);
                var msgSubject = message.Subject;
                var smsg = string.Format("MailQueue[{0}] for {1}: '{2}'", elem.ID, msgTo, msgSubject);

                var addinfo = "Email notification " + smsg;

                using (var dbg = new RuntimeLogger(Log.DALVIREN, addinfo))
                {
                    try
                    {
                        //mail sending
                        smtp.Send(message);

                        // Elapsed time is truncated to whole seconds, so any send under one second
                        // adds 0 to the moving average.
                        _WriteTimeAvg.AddValue((int)dbg.Elapsed.TotalSeconds);

                        PerfMon.SCRConnectors.EOutProcessed.Inc();
                        // True while the queue is non-empty, which keeps the loop in _DoNextSend
                        // going.
                        return _ShouldSend(); //return true if we have to send more
                    }
                    catch (SmtpException se)
                    {
                        // Summarises the exception's Data dictionary into a short string of at
                        // most 200 characters for the error text.
                        var StrError = StrHelper.TruncateDictToShortString(se.Data, 200, ",", "...", 3);

                        throw new Exception(
                            string.Format("SMTP error (StatusCode={0}, HResult={1}, Source={2}, SmtpException[{3}]) sending {4}",
                                se.StatusCode, se.HResult, se.Source, StrError, smsg), se);
                    }
                    catch (Exception e)
                    {
                        throw new Exception(
                            string.Format("{0} (HResult={1}) sending {2}",
                                e.GetType().Name, e.HResult, smsg), e);
                    }
                }
            }
        }

        /// <summary>
        /// Reports the failure to the service event logger if there is one, and writes it to the
        /// log with inner exceptions expanded. Returns the logged text with the operation in
        /// brackets, for example "msg [host:25]".
        /// </summary>
        private string _Log(Exception ex, string error, string to, string operationMsg)
        {
            _EventLogger?.ESendNotification(error, to, operationMsg, ex);

            var strError = ex != null ? ILog.GetInnerExceptionsString(ex, error) : error;

            var consoleMsg = string.Format("{0} [{1}]", strError, operationMsg);
            if (ex != null)
            {
                Log.DALVIREN.Error(ex, "[SMTP] " + consoleMsg);
            }
            else
            {
                Log.DALVIREN.Error("[SMTP] " + consoleMsg);
            }

            return consoleMsg;
        }

        #endregion

        #region Private Notify

        private bool _ShouldSend()
        {
            return _mySendQueue.Count > 0;
        }

        /// <summary>
        /// Removing the element as it is taken ensures that a message is handed out once only.
        /// </summary>
        private QueueElement<MailMessage> _GetNextMailMessage()
        {
            var elem = _mySendQueue.GetNext();
            if (elem != null)
            {
                //remove it form the queue
                _mySendQueue.Remove(elem.ID);
            }
            return elem;
        }

        private MailMessage _CreateMailMessage(IEnumerable<string> to, string subject, string bodyText, string bodyHtml, 
            MemoryStream attatext = null, MemoryStream attahtml = null)
        {
            if (_EOC == null || !_EOC.Active)
            {
                return null;
            }

            var message = new MailMessage();

            // Entries that are blank or lack '@' are dropped silently; the rest go through
            // MailAddressCollection.Add.
            foreach (var toAddr in to)
            {
                if (string.IsNullOrWhiteSpace(toAddr) || !toAddr.Contains('@')) //skip invalid addresses
                {
                    continue;
                }
                message.To.Add(toAddr);
            }
            // Without any valid recipient no message is built, and both Notify overloads then
            // return false.
            if (message.To.Count <= 0)
            {
                return null;
            }

            var from = AppStrings.EOutDefaultSender;
            if (_EOC != null)
            {
                var sender = _EOC.Sender;
                // With UseCredAsSender and a non-empty credential user, that user replaces the
                // configured sender. Either one is used only if it contains '@'; otherwise the
                // default sender from AppStrings stays.
                if (_EOC.UseCredAsSender && !string.IsNullOrEmpty(_EOC.CredUser))
                {
                    sender = _EOC.CredUser;
                }

                if (!string.IsNullOrWhiteSpace(sender) && sender.Contains('@'))
                {
                    from = sender;

                    // The sender is added as a blind copy, not a visible one, so it receives its
                    // own notification.
                    if (_EOC.CCSender)
                    {
                        var FORMMAIL = new MailAddress(sender, AppStrings.ProductRaw, Encoding.UTF8);
                        message.Bcc.Add(FORMMAIL);
                    }
                }
                //else default from can't be invalid
            }

            // The display name is always the product name, whichever address is used.
            message.From = new MailAddress(from, AppStrings.ProductRaw, Encoding.UTF8);
            message.Subject = subject;
            message.SubjectEncoding = Encoding.UTF8;

            // An empty HTML body gives a plain message and an empty text body gives an HTML
            // message. When both are present, the two go as alternate views, text added first and
            // HTML, the preferred one, last. If both are empty, a plain message with the text body is sent.
            if (string.IsNullOrEmpty(bodyHtml))
            {
                //plaintext
                message.Body = bodyText;
                message.BodyEncoding = Encoding.UTF8;
                message.IsBodyHtml = false;
            }
            else if (string.IsNullOrEmpty(bodyText))
            {
                //html
                message.Body = bodyHtml;
                message.BodyEncoding = Encoding.UTF8;
                message.IsBodyHtml = true;
            }
            else
            {
                //Add the Html version
                var msHtml = new MemoryStream(Encoding.UTF8.GetBytes(bodyHtml));
                var ctHtml = new ContentType("text/html;charset=utf-8");
                var viewHtml = new AlternateView(msHtml, ctHtml);

                //Add the Text version
                var viewtext = new MemoryStream(Encoding.UTF8.GetBytes(bodyText));
                var ctText = new ContentType("text/plain;charset=utf-8");
                var viewText = new AlternateView(viewtext, ctText);
                message.AlternateViews.Add(viewText);
                message.AlternateViews.Add(viewHtml);
            }


            // Attachments are named report.txt and report.html, with no explicit media type.
            if (attatext != null)
            {
                var t = new Attachment(attatext, "report.txt", null);
                message.Attachments.Add(t);
            }

            if (attahtml != null)
            {
                var t = new Attachment(attahtml, "report.html", null);
                message.Attachments.Add(t);
            }

            return message;
        }

        /// <summary>
        /// Builds a log-friendly recipient list. For two addresses this gives "(2) a@x,b@y"; a
        /// single address appears without the count prefix.
        /// </summary>
        private string _GetDBGString(MailAddressCollection addrs)
        {
            var sprefix = "(" + addrs.Count.ToString() + ") ";
            var adds0 = addrs.Select(a => a.Address).ToList();
            var to = string.Join(",", adds0);
            if (addrs.Count > 1)
            {
                to = sprefix + to;
            }
            return to;
        }


        #endregion

        #region Private Formatting

        /// <summary>
        /// Builds the text body and, when isHTML is set, the HTML body. A detailed request adds the
        /// job report as report.txt, and a non-blank reportHTML becomes report.html.
        /// </summary>
        private MailMessage _CreateMailMessage(IEnumerable<string> recipients, string subject, JobControl jobresult, bool detailed, string reportHTML)
        {
            var bodyText = _GetAsTextBody(jobresult, detailed);

            var bodyHtml = "";
            if (isHTML)
            {
                bodyHtml = _GetAsHTMLBody(jobresult, detailed);
            }

            var attatext = default(MemoryStream);
            var attahtml = default(MemoryStream);
            if (detailed)
            {
                var reptext = _GetReportDetails(jobresult);
                attatext = new MemoryStream(Encoding.UTF8.GetBytes(reptext));
            }

            // Whitespace-only report HTML is trimmed to empty and attaches nothing.
            if (reportHTML != null)
            {
                reportHTML = reportHTML.Trim();
                if (!string.IsNullOrEmpty(reportHTML))
                {
                    attahtml = new MemoryStream(Encoding.UTF8.GetBytes(reportHTML));
                }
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
        /// The result message comes first. Error text appears when detailed is set or no result
        /// message exists, but only for a failed job with error text. The action, timing and reason
        /// lines follow, and detailed adds target, user, result and error count.
        /// </summary>
        private string _GetAsTextBody(JobControl job, bool detailed)
        {
            var sb = new StringBuilder();

            var messageDone = false;
            if (!string.IsNullOrEmpty(job.OutResultMessage))
            {
                sb.AppendLine(EmailResultMessage);
                sb.AppendLine(job.OutResultMessage);
                sb.AppendLine();
                messageDone = true;
            }
            // Without detailed, a present result message hides the error text, keeping short
            // notifications to one explanation.
            if (detailed || !messageDone)
            {
                if (job.IsError && !string.IsNullOrEmpty(job.OutErrorString))
                {
                    sb.AppendLine(EmailErrorMsgs);
                    sb.AppendLine(job.OutErrorString);
                    sb.AppendLine();
                }
            }

            sb.AppendLine("Action: " + job.DisplayName);

            // OutRuntime is read as milliseconds: 90500 prints as 00:01:30.5000000.
            var span = new TimeSpan(0, 0, 0, 0, job.OutRuntime);

            sb.AppendFormat("Started: {0} Duration: {1} By: {2}", job.StartUTC.ToLocalTime(), span, job.Owner);
            sb.AppendLine();
            sb.AppendLine("Reason: " + job.Reason);

            if (detailed)
            {
                sb.AppendFormat("Target: {0} Run as: {1}", job.InTarget, job.InUser);
                sb.AppendLine();

                var retCode = job.IsError ? EmailErrorOccured : EmailOK;
                sb.AppendLine(EmailResultColon + retCode);
                sb.AppendLine(EmailScriptErrors + job.OutNumErrors.ToString());
            }
            sb.AppendLine();

            return sb.ToString();
        }

        //HTML formatting @ Outlook needs to be put into head otherwise it is just ignored
        //indents are not necessary (just for good looks)
        private string _GetAsHTMLBody(JobControl job, bool detailed)
        {
            // Follows the same selection rules as _GetAsTextBody, wrapped in the HTML templates.
            // Job strings pass through _HtmlText, so markup in them is shown as text.
            var sb = new StringBuilder();

            sb.AppendLine(htmlHeader0);

            var messageDone = false;
            if (!string.IsNullOrEmpty(job.OutResultMessage))
            {
                sb.AppendFormat(htmlReport2, EmailResultMessage, _HtmlText(job.OutResultMessage));
                sb.AppendLine();
                messageDone = true;
            }
            if (detailed || !messageDone)
            {
                if (job.IsError && !string.IsNullOrEmpty(job.OutErrorString))
                {
                    sb.AppendFormat(htmlReport2, EmailErrorMsgs, _HtmlText(job.OutErrorString));
                    sb.AppendLine();
                }
            }

            // The rule separates the result and error blocks from the job facts.
            sb.AppendLine(htmlHr0);

            sb.AppendFormat(htmlPara2, "Action: ", _HtmlText(job.DisplayName));
            sb.AppendLine();

            var span = new TimeSpan(0, 0, 0, 0, job.OutRuntime);

            // The start time and duration are formatted values, not job-supplied text, so only
            // Owner is encoded.
            sb.AppendFormat(htmlPara6, "Started: ", job.StartUTC.ToLocalTime(), "Duration: ", span, "By: ", _HtmlText(job.Owner));
            sb.AppendLine();
            sb.AppendFormat(htmlPara2, "Reason: ", _HtmlText(job.Reason));
            sb.AppendLine();

            if (detailed)
            {
                sb.AppendFormat(htmlPara4, "Target: ", _HtmlText(job.InTarget), "Run as: ", _HtmlText(job.InUser));
                sb.AppendLine();

                // Picks the CSS class defined in htmlHeader0, red for a failed job and green for
                // success.
                var resClass = job.IsError ? "ico-danger" : "ico-success";
                var resIcon = job.IsError ? "X" : ":-)";

                sb.AppendFormat(htmlStatus5, EmailResultColon, resClass, resIcon, job.OutNumErrors, "Errors");
                sb.AppendLine();
            }

            sb.AppendLine(htmlTrailer0);

            return sb.ToString();
        }

        /// <summary>
        /// Converts any value to a string and HTML-encodes it, so "a&lt;b" becomes "a&amp;lt;b" and
        /// a null value becomes an empty string.
        /// </summary>
        private static string _HtmlText(object value)
        {
            return WebUtility.HtmlEncode(Convert.ToString(value));
        }


        #endregion

        #region Queue Element

        /// <summary>
        /// Queue entry that wraps one MailMessage under the ID assigned in _Notify.
        /// </summary>
        private class MessageQueueElement : QueueElement<MailMessage>
        {
            public MessageQueueElement(long id, MailMessage instance)
                : base(id, true)
            {
                Instance = instance;
            }

            protected override long _GetID()
            {
                return 0;
            }
        }

        #endregion
    }
}
