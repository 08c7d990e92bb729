using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.WinPerfMon;

using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.INI;

namespace Com.JalreNix.BE.EMail
{

    /// <summary>
    /// Container for IMAP4 Email inbox receiver client
    /// </summary>
    public class EmailListener : IDisposable
    {

        #region Own Member Vars
        private static readonly string CQINI_SECTION = "srxsection"; // Generic string, no restriction here

        //Configuration Constants
        private static readonly string CQINI_SR_PRAEFIX = "srx";
        private static readonly string CQINI_SR_ACTION = "srxaction";
        private static readonly string CQINI_SR_TARGET = "srxtarget";
        private static readonly string CQINI_SR_REASON = "srxreason";

        private AverageEMA _WriteTimeAvg = new AverageEMA(0.3);

        private int _MAX_RECEIVED_ = 2;

        private bool _firstTimeLog = true;
        #endregion

        #region Protected Member Vars


        /// <summary>
        /// Service instance.
        /// </summary>
        protected IEmailInServices _Services;

        /// <summary>
        /// Our EventLogger
        /// </summary>
        protected ServiceEventLogger _EventLogger;

        /// <summary>
        /// The IMAP4 Client factory, creating clients for several connectors
        /// </summary>
        protected ImapClientFactory _ClientFactory;

        /// <summary>
        /// IMAP4 Connection Settings
        /// </summary>
        protected EmailInConnect _EIC;

        /// <summary>
        /// IMAP4 Credential Bucket
        /// </summary>
        protected CredBucket _Creds;

        /// <summary>
        /// IMAP4 Worker Factory
        /// </summary>
        private PMWorkerFactory _WorkerFactory;

        /// <summary>
        /// IMAP4 Client used for reading one of the inboxes.
        /// </summary>
        protected ImapClient _Client;

        /// <summary>
        /// Cancellation support object
        /// </summary>
        private CancellationTokenSource _Closer;

        /// <summary>
        /// Cancellation token for cancelling the task loophering
        /// </summary>
        protected CancellationToken _CancelToken;

        private CancellationTokenRegistration _closeReg;

        /// <summary>
        /// Flag to store the fact that I'm in a closing operation
        /// </summary>
        protected bool _Closing;

        /// <summary>
        /// Command queue for actions received by email
        /// </summary>
        protected CommandQ _CmdQ;
        #endregion

        #region EmailListener .Ctor and configuration

        /// <summary>
        /// Constructor, receives thread management type and interval length for receive operations
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="eic">Imap4 setup</param>
        /// <param name="creds">Credentials for server login</param>
        /// <param name="workerFactory">Worker factory</param>
        /// <param name="qInterval">Interval index for ClientQ</param>
        /// <param name="msInterval">Interval ms for listen polling</param>
        /// <param name="errorSkip">Interval ms skipping after error</param>
        /// <param name="eventlogger">Service eventlogger (may be NULL)</param>
        /// <param name="limit">Maximum number of actions received per check</param>
        public EmailListener(ImapClientFactory factory, EmailInConnect eic, CredBucket creds, ServiceEventLogger eventlogger, PMWorkerFactory workerFactory, int qInterval, int msInterval, int errorSkip, int limit = 2)
        {
            _ClientFactory = factory;
            _EIC = eic;
            _Creds = creds;
            _EventLogger = eventlogger;
            _WorkerFactory = workerFactory;
            _QInterval = qInterval;
            _MSInterval = msInterval;
            _ERRORSKIP_ = errorSkip;
            _MAX_RECEIVED_ = limit;

            _RunningElements = new List<CommandElement>();

            _CmdQ = new CommandQ(eventlogger);

            if (_EIC.Active && _EIC.RT_LicCount>0)
            {   //Each _EIC is a setting, direct readout, thus only and exactly when loaded and active, we shall update the number
                PerfMon.SCRConnectors.EInIsActive.Inc();
            }

            _Closer = new CancellationTokenSource();
            _CancelToken = _Closer.Token;
        }

        readonly object _RSYNC_ = new object();
        private int _QInterval;
        private int _MSInterval;
        private int _ErrorSkip;
        private int _ErrorCount;

        private List<CommandElement> _RunningElements;
        private int _ERRORSKIP_ = 5;

        private string _RunningNames = "";

        private int _CleanupRunningElements()
        {
            List<string> runningNames = new List<string>();
            lock (_RSYNC_)
            {
                List<CommandElement> dones = new List<CommandElement>();
                foreach (var elem in _RunningElements)
                {
                    if (!elem.GetRunning())
                    {
                        dones.Add(elem);
                    }
                    else
                    {
                        runningNames.Add( _GetName( elem )  );
                    }
                }
                foreach (var elem in dones)
                {
                    _RunningElements.Remove(elem);
                }
            }

            _RunningNames = "[" + string.Join(", ", runningNames) + "]";

            PerfMon.SCRConnectors.EInPending.Set( runningNames.Count );

            return runningNames.Count;
        }

        private void _AddRunningElement(CommandElement elem)
        {
            lock (_RSYNC_)
            {
                _RunningElements.Add(elem);
            }
            PerfMon.SCRConnectors.EInPending.Inc();
        }

        private string _GetName(CommandElement elem)
        {
            string runName = elem.Owner.Owner + ":" + elem.Ref;
            if (elem.Action != null)
            {
                runName = runName + "('" + elem.Action + "')";
            }
            return runName;
        }

        /// <summary>
        /// re-configure this instance with new credentials or different EIC/Item. Assignment done here are to be done in EnterCriticalSection.
        /// Check if successful reassignment is possible, because it is called when the old ones are still running, i.e. loop trigger is stopped before
        /// </summary>
        /// <param name="eic"></param>
        /// <param name="item"></param>
        public void ResetConfiguration(EmailInConnect eic = null, CItem item = null)
        {
            // May be called when reloading items

            if (eic != null && item == null)
            { //unchanged or empty item
              // do nothing
            }
            else
            {
                if (_Creds != null)
                {
                    _Creds.ResetCredential(item);
                }
            }

            _ErrorSkip = 0;
            _ErrorCount = 0;
            PerfMon.SCRConnectors.ImapRetries.Reset();

            TriggerReset(eic);
        }

        protected virtual void TriggerReset(EmailInConnect eic=null)
        {
            if( _Client != null )
            {
                // do not reconnect till new config is in place!
                PerfMon.SCRConnectors.ImapIsConnected.Dec();
                PerfMon.SCRConnectors.EInInFolder.Reset();
                _ClientFactory.ShutdownClient(_Client, _CancelToken);
                _Client = null;
            }
        }
        #endregion


        #region Implementation of EmailListener Start/Close

        /// <summary>
        /// Start service, kind of public/external Ctor. Do spawn activities here!
        /// </summary>
        /// <param name="services"></param>
        /// <param name="cancelToken"></param>
        public virtual EmailListener Start(IEmailInServices services, CancellationToken cancelToken)
        {
            _Services = services;
            _closeReg = cancelToken.Register(_CancelAll);

            _ErrorSkip = 0;
            PerfMon.SCRConnectors.ImapRetries.Reset();
            _ErrorCount = 0; 

            _WorkerFactory.StartNewPeriodic(CheckNext, "EmailInListener", _MSInterval);

            _CmdQ.Start( _WorkerFactory, _QInterval, services);

            return this;
        }

        private void CheckNext(WorkerTaskBase task, object obj)
        {
            if (task.CancelToken.IsCancellationRequested)
            {
                _CancelAll();
            }
            
            if (_ErrorSkip <= 0)
            {
                _Work();
            }
            else
            {
                _ErrorSkip--;
            }

            if (task.CancelToken.IsCancellationRequested)
            {
                _CancelAll();
            }

        }

        private void _CancelAll()
        {
            _Closing = true;

            if (_Closer!=null)
            { 
                _Closer.Cancel();
            }
        }

        public void StartClosing()
        {  // called by software shutdown
            Log.DALVIREN.Warn("[IMAP4] Start shutting down IMAP4 listener...");
            _Closing = true;

            ResetConfiguration();

            if (_CmdQ != null)
            {
                Log.DALVIREN.Info("[IMAP4] Stopping EmailIn CmdQ...");
                _CmdQ.Stop();
            }
        }

        /// <summary>
        /// Close works like a Dispose() call, but closing the client including the event wait at the end
        /// </summary>
        public void Close()
        {  // called by software shutdown
            Log.DALVIREN.Warn("[IMAP4] Shutting down IMAP4 listener...");
            _Closing = true;

            _Closer.Cancel();

            ResetConfiguration();
            _Close();

            int rem = _CleanupRunningElements();
            if (rem>0)
            {
                string runNames = _RunningNames;

                if (_EventLogger != null)
                {
                    _EventLogger.WIMAPEmailSkipped(rem, runNames);
                }
                else
                {
                    Log.DALVIREN.WarnFormat("[IMAP4] Shutting down but {0} jobs may be still running: {1}", rem, runNames);
                }
            }
        }

        /// <summary>
        /// Optional action on close hook
        /// </summary>
        protected virtual void _Close()
        {

        }

        #endregion

        #region Implementation of IDisposable



        /// <summary> Dispose() calls Dispose(true) </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// NON-Finalizing Dispose(bool disposing) executes in two distinct scenarios.
        /// ~If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// ~If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference
        /// other objects. Only unmanaged resources can be disposed.
        /// <para/>
        /// Note: Finalizer should be implemented just (a) in an unmanaged implementation or (b) in a secure-handle implementation.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {   // Release the managed resources.

                // Remove own registrations
                _closeReg.Dispose();

                if (_Closer != null)
                {
                    _Closer.Dispose();
                    _Closer = null;
                }

                var cmdQ = Interlocked.Exchange<CommandQ>(ref _CmdQ, null);
                if (cmdQ != null)
                    cmdQ.Stop();

                _Client = null;
                _EventLogger = null;
                _ClientFactory = null;
                _EIC = null;
                _Creds = null;
                _WorkerFactory = null;
            }
        }
        #endregion

        // Reentrancy monitor
        private readonly object _Reent_Monitor = new object();

        /// <summary>
        /// Work task, loop send & listen
        /// </summary>
        private void _Work()
        {
            if (_CancelToken.IsCancellationRequested)
            {
                return;
            }

            if (_EIC == null || !_EIC.Active || _EIC.RT_LicCount<=0 )
            {   //Lizenz = Null oder ausgelastet, Inbox nicht weiter verarbeiten.
                return;
            }

            var rem = _CleanupRunningElements();
            var runStatus = $"{rem} actions executing";
            if (rem>_MAX_RECEIVED_)

            { 
                _EIC.RT_StatusInfo = runStatus + " - paused.";
                Log.DALVIREN.WarnFormat("[IMAP4] {0} - paused.", runStatus);
                return;
            }

            if (rem>0)
            {
                _EIC.RT_StatusInfo = runStatus + " - listening...";
                Log.DALVIREN.WarnFormat("[IMAP4] {0} - listening...", runStatus);
            }
            else
            {
                _EIC.RT_StatusInfo = "Listening...";
            }

            if (Monitor.TryEnter(_Reent_Monitor))
            {
                try
                {
                    PerfMon.SCRConnectors.EInInFolder.Reset();

                    CheckNextSYNCED();

                    _ErrorCount = 0;
                    PerfMon.SCRConnectors.ImapRetries.Reset();
                }
                catch (Exception ex)
                {
                    PerfMon.SCRConnectors.ImapErrors.Inc();
                    string caption = "IMAP4 error";
                    _EIC.RT_StatusInfo = "IMAP4 error - "+ex.Message;

                    Log.DALVIREN.ErrorFormat(ex, caption);

                    if (_EventLogger != null)
                    {
                        _EventLogger.EIMAPError(caption, _ClientFactory.CurrentHost, ex);
                    }

                    _ErrorCount++;

                    PerfMon.SCRConnectors.ImapRetries.Inc();

                    // skip longer from the 3rd error in a row on
                    var skipFactor = _ErrorCount >= 3 ? 5 : 1;

                    _ErrorSkip = skipFactor * _ERRORSKIP_;  //Counted by DispatchRunner Intervals
                }
                finally
                {
                    Monitor.Exit(_Reent_Monitor);
                }
            }
        }

        /// <summary>
        /// Receive message from server using IMAP4
        /// </summary>
        protected virtual void CheckNextSYNCED()
        {
            if (_CancelToken.IsCancellationRequested || _Closing)
            {
                return;
            }

            var client = GrantIMAPClient(closeFirst: false);

            // Do receive all messages and send responses as desired
            DoNextReceive(client);
        }


        protected ImapClient GrantIMAPClient(bool closeFirst)
        {
            var client = _Client;
            if (client != null)
            {
                if (closeFirst || !client.IsConnected)
                {
                    _Client = null;  // may be called when shutting down certain inboxes
                    PerfMon.SCRConnectors.ImapIsConnected.Dec();
                    PerfMon.SCRConnectors.EInInFolder.Reset();
                    _ClientFactory.ShutdownClient(client, _CancelToken);
                }
            }
            if (_Client == null)
            {
                // returns NULL on error
                _Client = _ClientFactory.CreateClient(_EIC, _Creds, _CancelToken);
                _firstTimeLog = true;

                if (_Client == null)
                {
                    throw new Exception("Failed to create IMAP4 client: " + _ClientFactory.LastError);
                }

                PerfMon.SCRConnectors.ImapIsConnected.Inc();
            }

            return _Client;
        }

        /// <summary>
        /// Open the inbox folder, close it after reading messages.
        /// </summary>
        /// <param name="client"></param>
        /// <returns>true, if loop completed from the Linq then clause</returns>
        protected bool DoNextReceive(ImapClient client)
        {
            using (new RuntimeLogger(Log.DALVIREN, "IMAP4 receiving", true)) //of verbosity 0
            {
                ImapFolder folder = null;
                try
                {

                    folder = GetInFolder(client);

                    // open the Inbox folder, but allow flags to be to be set..
                    folder.Open(FolderAccess.ReadWrite, _CancelToken);


                    SearchQuery q = SearchQuery.NotDeleted;   //All messages in the folder, including already read ones

                    List<UniqueId> uids;
                    if (client.Capabilities.HasFlag(ImapCapabilities.Sort))
                    {   // IMAP server supports all this
                        OrderBy[] orderby = { OrderBy.Arrival };
                        uids = folder.Sort(q, orderby, _CancelToken).ToList();
                    }
                    else
                    {   // Server cannot sort, take search order
                        uids = folder.Search(q, _CancelToken).ToList();
                    }

                    string foldername = _EIC.CredUser + folder.DirectorySeparator + folder.FullName;
                    if (_EventLogger != null && _firstTimeLog)
                    {
                        _firstTimeLog = false;
                        _EventLogger.IIMAPEmailConnected(foldername, _ClientFactory.CurrentHost, uids.Count);
                    }
                    else
                    {
                        Log.DALVIREN.InfoFormat("[IMAP4] Successfully connected to mailbox folder '{0}' on '{1}' ({2} messages).", foldername, _ClientFactory.CurrentHost, uids.Count);
                    }

                    PerfMon.SCRConnectors.EInInFolder.Set(uids.Count);

                    if (uids.Count > 0)
                    {
                        var donefolder = _GetDoneFolder(client);

                        string rwdbgUids = string.Format(" ({0}->{1})", folder.FullName, donefolder != null ? donefolder.FullName : "DELETE");

                        //Limit exeuction to _MAX_RECEIVED_ actions.
                        var mailsleft = _MAX_RECEIVED_;

                        foreach (var uid in uids)
                        {
                            using (var rwUT = new RuntimeLogger(Log.DALVIREN, "IMAP4 GetMessage " + uid.ToString() + rwdbgUids, true))
                            {

                                var message = folder.GetMessage(uid, _CancelToken);
                                _WriteTimeAvg.AddValue((int)rwUT.Elapsed.TotalSeconds);

                                PerfMon.SCRConnectors.EInChecked.Inc();

                                // intial filter, but NOT the context filtering. Messages intended for other contexts will be just marked done.
                                RequestInfo request = _FilterMessage(client, uid, message);
                                if (request == null)
                                {
                                    Log.DALVIREN.InfoFormat("[IMAP4] Email skipped: {0} = {1} ('{2}')", uid, message.MessageId, message.Subject);
                                    continue;
                                }
                                else
                                {
                                    Log.DALVIREN.InfoFormat("[IMAP4] Email received: {0} from {1} ('{2}')", uid, request.Owner, message.Subject);
                                }

                                UniqueId? newuid = _MarkDone(client, uid, message, folder, donefolder);

                                PerfMon.SCRConnectors.EInInFolder.Dec();
                                PerfMon.SCRConnectors.EInProcessed.Inc();

                                // Register the command
                                var cmd = _AddMailMessage(client, uid, message, request, newuid);
                                if (cmd != null)
                                {
                                    PerfMon.SCRConnectors.EInRejectedPerc.Inc(cmd.HasError());
                                    if (!cmd.HasError())
                                    {
                                        PerfMon.SCRConnectors.EInActions.Inc();
                                    }
                                    else
                                    {
                                        PerfMon.SCRConnectors.EInRejected.Inc();
                                    }

                                    _AddRunningElement(cmd);

                                    if ((--mailsleft) <= 0)
                                        return false;
                                }
                            }   // .../using rwUT

                            _CancelToken.ThrowIfCancellationRequested();
                            if (_Closing)
                                return false;

                        } //Fill CmdQ with messages
                    } //Got Messages
                    return true;
                }
                finally
                {
                    if (folder != null && folder.IsOpen)
                    {
                        folder.Close(true, _CancelToken);   // Always expunge/close the folder
                    }
                }
            }
        }

        protected ImapFolder GetInFolder(ImapClient client)
        {
            ImapFolder infolder = client.Inbox as ImapFolder;
            if (string.IsNullOrEmpty(_EIC.InFolder))
            {
                return infolder;
            }

            try
            {
                return infolder.GetSubfolder(_EIC.InFolder, _CancelToken) as ImapFolder;
            }
            catch (FolderNotFoundException fnfEx)
            {
                Log.DALVIREN.ErrorFormat(fnfEx, "[IMAP4] Error getting IMAP subfolder '{0}' - {1}: {2}", _EIC.InFolder, fnfEx.Message, fnfEx.FolderName);
                // Retrieving IMAP folders fails with some servers: See here https://github.com/jstedfast/MailKit/issues/524
                // Logging " [IMAP4.572,ERR] IMAP4 error `Error getting IMAP subfolder 'INBOX.Neuer Ordner' - Folder does not exist: 'INBOX.Neuer Ordner'.`"
                var infolders = infolder.GetSubfolders(false, _CancelToken);
                var folderChoice = infolders.Select(f => f.Name).ToArray();
                Log.DALVIREN.WarnFormat("Available Inbox subfolders - {0}: {1}", infolders.Count(), string.Join(", ", folderChoice));

                throw;
            }
        }

        private ImapFolder _GetDoneFolder(ImapClient client)
        {
            var donename = _EIC.DoneFolder;
            if (string.IsNullOrEmpty(donename))
            {
                return null;
            }

            ImapFolder done_folder = null;
            try
            {
                done_folder = client.Inbox.GetSubfolder(donename, _CancelToken) as ImapFolder;
            }
            catch (FolderNotFoundException fnfEx)
            {
                Log.DALVIREN.ErrorFormat(fnfEx, "[IMAP4] Error getting IMAP subfolder '{0}' - {1}: {2}", donename, fnfEx.Message, fnfEx.FolderName);
                // Retrieving IMAP folders fails with some servers: See here https://github.com/jstedfast/MailKit/issues/524
                // Logging " [IMAP4.572,ERR] IMAP4 error `Error getting IMAP subfolder 'INBOX.Neuer Ordner' - Folder does not exist: 'INBOX.Neuer Ordner'.`"
                var folders = client.Inbox.GetSubfolders(false, _CancelToken);
                var folderChoice = folders.Select(f => f.Name).ToArray();
                Log.DALVIREN.WarnFormat("Available Inbox subfolders - {0}: {1}", folders.Count(), string.Join(", ", folderChoice));
            }
            if (done_folder == null)
            {
                done_folder = _CreateSubFolder(client, donename);
            }
            return done_folder;
        }

        private ImapFolder _CreateSubFolder(ImapClient client, string folderName)
        {
            Log.DALVIREN.WarnFormat("[IMAP4] Creating IMAP subfolder '{0}'...", folderName);

            return client.Inbox.Create(folderName, true, _CancelToken) as ImapFolder;
        }

        private UniqueId? _MarkDone(ImapClient client, UniqueId uid, MimeMessage message, ImapFolder infolder, ImapFolder donefolder)
        {
            UniqueId? newuid = uid;
            infolder.SetFlags(uid, MessageFlags.Seen, true, _CancelToken);

            if (donefolder == null)
            {   //Do delete #UID
                infolder.SetFlags(uid, MessageFlags.Deleted, true, _CancelToken);
            }
            else
            {   //Move
                try
                {
                    newuid = infolder.MoveTo(uid, donefolder, _CancelToken);
                }
                catch (FolderNotFoundException fnfEx)
                {
                    var donename = _EIC.DoneFolder;
                    Log.DALVIREN.ErrorFormat(fnfEx, "[IMAP4] Error MoveTo IMAP subfolder '{0}' - {1}: {2}", donename, fnfEx.Message, fnfEx.FolderName);

                    if (string.IsNullOrEmpty(donename))
                    {
                        Log.DALVIREN.DbgAssert(false, "Unexpected empty EmailInConnect.DoneFolder in EmailListener._MarkDone!");
                    }
                    else
                    {
                        // See here: https://github.com/jstedfast/MailKit/issues/524
                        donefolder = _CreateSubFolder(client, donename);
                    }

                    throw;
                }
            }

            return newuid;
        }

        /// <summary>
        /// Filter received messages by subject name.
        /// </summary>
        /// <param name="client"></param>
        /// <param name="uid"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private RequestInfo _FilterMessage(ImapClient client, UniqueId uid, MimeMessage message)
        {
            string from = GetDBGString(message.From).Trim();

            IJobConfig jobInfo = _Services.GetJobExecutionContext();

            RequestInfo requestContext = new RequestInfo(jobInfo, from, false);
            requestContext.Source = ExecutionSource.EmailIn;

            string markedSubject = _Demark(message.Subject, _EIC.InMarker);
            if (string.IsNullOrEmpty(markedSubject))
            {
                return null;
            }

            if (_EIC.ActionFromSubject && !_Services.MaybeValidActionName(jobInfo, markedSubject))
            {   // Do not accept invalid action name. Do not log.
                return null;
            }

            return requestContext;
        }

        private string _Demark(string subject, string inMarker)
        {
            subject = subject.GetTrimmed();
            inMarker = inMarker.GetTrimmed();
            if (string.IsNullOrEmpty(inMarker))
            {
                return subject;
            }

            if (subject.StartsWith(inMarker, StringComparison.InvariantCultureIgnoreCase))
            {
                return subject.Substring(inMarker.Length).Trim();
            }

            return null;
        }

        private CommandElement _AddMailMessage(ImapClient client, UniqueId uid, MimeMessage message, RequestInfo requestContext, UniqueId? newuid)
        {
            string uidstring = newuid.HasValue ? UidToString(newuid.Value) : "";
            string markedSubject = _Demark(message.Subject, _EIC.InMarker);
            // Attention: Do not use iniString variable in counter part method _GetParams()
            string uidsubstr = string.Format("{0} from '{1}' (Subject: '{2}')", uidstring, requestContext.Owner, message.Subject);

            string action = "";
            CommandElement command = null;
            try
            {
                string iniString = message.TextBody;

                if (iniString == null)
                    iniString = "";

                var ini = new IINI(requestContext.Owner);  // '#' char no comment character so we can write C# code in string
                ini.DeserializeFromString(iniString, CQINI_SECTION);

                string section = CQINI_SECTION;
                string[] sections = ini.GetSections();
                if (sections.Length == 1)
                    section = sections.FirstOrDefault();

                Log.DALVIREN.InfoFormat("EmailIN: Deserialized {0} characters mail text body to {1} INI entries ({2}).", iniString.Length, ini.Size(), uidsubstr);

                // ActionContext from INI optional, intially but not always expected empty
                if (_EIC.ActionFromSubject)
                {
                    action = markedSubject;
                }
                else
                {
                    action = ini.GetString(section, CQINI_SR_ACTION, "");
                }

                string user = ini.GetString(section, CQINI_SR_TARGET, "");
                if (!string.IsNullOrEmpty(user))
                {
                    Log.DALVIREN.WarnFormat("EmailIn: Ignoring target setting '{0}': Dynamic target override not implemented.", user);
                }

                string reason = ini.GetString(section, CQINI_SR_REASON, "");

                // Setup command
                string[] names; string[] vals;
                _GetParams(ini, section, out names, out vals);

                ActionParams actionParams = new ActionParams(null, false, null, vals, names);
                command = new CommandElement(action, actionParams, reason, requestContext, uidstring);

                _CmdQ.AddCommand(command);

                if (_EventLogger != null)
                {
                    _EventLogger.IIMAPEmailReceived(uidsubstr, ini.Size());
                }
            }
            catch (Exception x)
            {
                var msg = ILog.GetInnerExceptionsString(x,
                    "EmailIn: Error with email " + uidsubstr, "", false, false);

                Log.DALVIREN.Error(msg);

                if (_EventLogger != null)
                {
                    _EventLogger.WStartAction(action, msg, AppStrings.EInConnector);
                }

                command = new CommandElement(action, null, null, requestContext, uidstring);
                command.SetError(msg);
            }

            return command;
        }

        /// <summary>
        /// INI entries will be evaluated as parameter names, values
        /// </summary>
        /// <param name="ini"></param>
        /// <param name="section"></param>
        /// <param name="names"></param>
        /// <param name="vals"></param>
        /// <returns></returns>
        private int _GetParams(IINI ini, string section, out string[] names, out string[] vals)
        {
            List<string> lnames = new List<string>();
            List<string> lvals = new List<string>();
            var keys = ini.GetKeys(section);
            foreach (var key in keys)
            {
                string akey = key;
                if (key.StartsWith("$", StringComparison.Ordinal))
                {
                    akey = key.Substring(1);
                }

                if (!akey.StartsWith(CQINI_SR_PRAEFIX, StringComparison.OrdinalIgnoreCase))
                {
                    lnames.Add(akey);
                    string val = ini.GetString(section, key, "");
                    lvals.Add(val);
                }
            }

            names = lnames.ToArray();
            vals = lvals.ToArray();

            return lnames.Count;
        }
        #region Private Tools

        #region Static Methods

        public static string UidToString(UniqueId uniqueId)
        {
            var uid = (uniqueId.IsValid ? uniqueId.Validity.ToString() : "") + ":" + uniqueId.Id.ToString();
            return uid;
        }

        public static UniqueId UidFromString(string uidstring)
        {
            var uidValidity = "";
            var uid = "";

            var split = uidstring.Split(new[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 2)
            {
                uidValidity = split[0];
                uid = split[1];
            }
            else if (split.Length == 1)
            {
                uidValidity = "";
                uid = split[0];
            }
            else
            {
                Log.DALVIREN.WarnFormat("[IMAP4] Unexpected UniqueId string: {0}", uidstring);
            }

            uint iUidValidity = 0;
            uint iUid = 0;

            if (!string.IsNullOrEmpty(uidValidity))
            {
                iUidValidity = Convert.ToUInt32(uidValidity);
            }

            if (!string.IsNullOrEmpty(uid))
            {
                iUid = Convert.ToUInt32(uid);
            }

            var res = !string.IsNullOrEmpty(uidValidity)
                      ? new UniqueId(iUidValidity, iUid)
                      : new UniqueId(iUid);

            return res;
        }

        /// <summary>
        /// Generate nice debug string from mail addresses. Note: Serialization does not work because there's no setter, requires special constructor content.
        /// </summary>
        /// <param name="addrs"></param>
        /// <returns></returns>
        public static string GetDBGString(InternetAddressList addrs)
        {
            string left = "(" + addrs.Count.ToString() + ") ";
            var dbgadrs = from a in addrs select a is MailboxAddress ? ((MailboxAddress)a).Address : a.Name;
            string allAddrs = string.Join(", ", dbgadrs);
            if (addrs.Count > 1)
            {
                allAddrs = left + allAddrs;
            }
            return allAddrs;
        }
        #endregion

        #endregion
    }
}
