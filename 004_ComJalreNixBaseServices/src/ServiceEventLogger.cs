/*
 * Writes the service's entries to the Windows event log. Each public method formats one kind of
 * event and passes a fixed EventIDs value and a composite format string to the inherited
 * WriteEventLogInfo, WriteEventLogWarning or WriteEventLogError. The events cover startup,
 * licensing, scheduling, action results, the script library, databases, e-mail, the password
 * server, the WebAPI, queries, connectors and asserts. Three methods can hold back repeated
 * entries through filter fields: user rejections, STS open failures keyed by port, and WebAPI
 * rejections keyed by a caller-supplied filter string. Close detaches this instance from Log's
 * default assert writer before closing the base log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.Services
{
    #region IEventWriter

    /// <summary>
    /// Implementation of Windows Eventlog interface.
    /// Inherits from <see cref="EventlogWriter"></see>
    /// Implements <see cref="ILog.IAssertWriter"></see>
    /// </summary>
    public class ServiceEventLogger : EventlogWriter, ILog.IAssertWriter
    {
        /// <summary>
        /// Stays false until the first STS open failure is written. While it is false,
        /// ESTSOpenFailed writes without consulting _stsFilter, so the first failure always reaches
        /// the log.
        /// </summary>
        private bool _initialDone = false;
        /// <summary>
        /// Gate for EUserNotLicensed. The key is the user name and the span is null, so no time
        /// window is passed.
        /// </summary>
        SubsequentEventFilter _userFilter = new SubsequentEventFilter(StringComparison.OrdinalIgnoreCase, true);
        /// <summary>
        /// Gate for ESTSOpenFailed, keyed by the port number as a string and used together with
        /// _stsSpan.
        /// </summary>
        OrdinalEventFilter _stsFilter = new OrdinalEventFilter(false, true);
        /// <summary>
        /// Window passed with each STS failure check after the first written failure.
        /// </summary>
        TimeSpan _stsSpan = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Gate for WWebAPIRejected, keyed by the caller's filter string and used together with
        /// _span.
        /// </summary>
        OrdinalEventFilter _uriFilter = new OrdinalEventFilter(false, true);
        /// <summary>
        /// Window passed with each WebAPI rejection check.
        /// </summary>
        TimeSpan _span = TimeSpan.FromMinutes(1);

        #region Constructors

        /// <summary>
        /// Passes the given source and false to the base writer. The parameterless constructor
        /// instead passes an empty source and true.
        /// </summary>
        public ServiceEventLogger(String source)
            : base(source, false)
        {
        }

        public ServiceEventLogger() : base("", true)
        {
        }

        /// <summary>
        /// Called at shutdown after the last entry: asserts stop going to this logger, then the
        /// event log is closed.
        /// </summary>
        public new void Close()
        {
            // Only clears the default when it is this instance, so another writer registered as
            // default stays in place. Detaching first means no assert is routed here once the base
            // log is closed.
            if (Log.DefaultAssertWriter == this)
                Log.SetDefaultAssertWriter(null);
            base.Close();
        }

        #endregion

        #region Private Helper Methods


        /// <summary>
        /// Returns an empty string for a null action. Otherwise the result reads 'DisplayName'
        /// (RT_ScriptName, text of action.ToString()).
        /// </summary>
        private string _ActionDisplayString(ActionContextItem action)
        {
            string actiondisplay = "";
            if (action != null)
            {
                actiondisplay = string.Format("'{0}' ({1}, {2})", action.DisplayName, action.RT_ScriptName, action);
            }
            return actiondisplay;
        }

        /// <summary>
        /// For example, a failed job whose MyContext_ID is 42 gives "Action:42 failed", and a
        /// successful one gives "Action:42 success".
        /// </summary>
        private string _GetActionResultLine(JobControl actionresult)
        {
            string status = (actionresult.IsError) ? "failed" : "success";
            string actionresultprefix = String.Format("Action:{0} {1}", actionresult.MyContext_ID, status);
            return actionresultprefix;
        }

        /// <summary>
        /// The start time is formatted by StrHelper.DateTimeToString, so its look is set there and
        /// not here.
        /// </summary>
        private string _GetActionStartUTC(JobControl actionresult)
        {
            return StrHelper.DateTimeToString(actionresult.StartUTC);
        }

        /// <summary>
        /// Null or empty input comes back unchanged.
        /// </summary>
        private string _MaskConnectionSecrets(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return connectionString;
            // The match is case-insensitive and runs from a word-boundary "password" or "pwd" key,
            // across an optional space around '=', up to the next ';'. The key keeps its original
            // spelling and the spaces are dropped. Example: "Server=db;Password = abc;User=x"
            // becomes "Server=db;Password=*****;User=x".
            return Regex.Replace(connectionString, @"(?i)\b(password|pwd)\s*=\s*[^;]*", "$1=*****");
        }

        #endregion

        #region Service Status

        public void IStartupCommand(String product, Version productversion, string machinename)
        {
            WriteEventLogInfo((uint)EventIDs.IST_StartupCommand_1, "{0} {1} received a startup command. Starting... ({2})",
                 product, productversion, machinename);
        }


        public void IStartupSuccess(String product, Version productversion, String urlmsg, string machinename, bool isSlave)
        {
            // The suffix is appended to the machine name before formatting, so a slave on HOST is
            // logged as "listening on HOST as Slave: ...".
            if (isSlave)
                machinename += " as Slave";
            WriteEventLogInfo((uint)EventIDs.IST_StartupSuccess_2, "{0} {1} startup successful, listening on {2}: {3}.",
                 product, productversion, machinename, urlmsg);
        }


        public void IShutdownCommand(String product, Version productversion)
        {
            WriteEventLogInfo((uint)EventIDs.IST_ShutdownCommand_3, "{0} {1} received a shutdown command and is shutting down...",
                product, productversion);
        }

        public void IShutdownSuccess(String product, Version productversion, TimeSpan uptime)
        {
            WriteEventLogInfo((uint)EventIDs.IST_ShutdownSuccess_4, "{0} {1} shutdown complete. Uptime was {2}",
                product, productversion, uptime);
        }

        #endregion

        #region Disasters

        /// <summary>
        /// Only records the event. Nothing in this method stops the service, despite the wording of
        /// the message.
        /// </summary>
        public void EApplicationError(String product, Version productversion, string message)
        {
            WriteEventLogError((uint)EventIDs.ERR_ApplicationError_5,
                "{0} {1} received a serious error and is shutting down. Error message: {2}",
                product, productversion, message);
        }

        #endregion

        #region 6 Warning Job start issue

        /// <summary>
        /// Builds the reason as reason (source, script, action). For example, reason "Disabled",
        /// source "Scheduler" and an action with script "a.ps1" give "Disabled (Scheduler, a.ps1, "
        /// followed by the action's ToString text and ")". The display name goes into the headline
        /// and not into the reason.
        /// </summary>
        public void WStartAction(ActionContextItem action, string reason, string source = "")
        {
            string reasoninfo = reason + " (";
            if (!String.IsNullOrEmpty(source))
            {
                reasoninfo += source + ", ";
            }

            string actiondisplay = "";
            if (action != null)
            {
                actiondisplay = string.Format(" '{0}'", action.DisplayName);
                reasoninfo += action.RT_ScriptName + ", " + action;
            }
            reasoninfo += ")";

            WriteEventLogWarning((uint)EventIDs.WRN_ActionStart_6, "JalreNix did not start Action{0}. Reason: {1}", actiondisplay, reasoninfo);
        }

        /// <summary>
        /// Name-only overload. The source is parenthesized only when non-empty, so "Disabled" with
        /// source "Api" gives "Disabled (Api)", and with no source just "Disabled".
        /// </summary>
        public void WStartAction(String actionname, string reason, string source = "")
        {
            string prefix = reason;
            if (!String.IsNullOrEmpty(source))
            {
                prefix += " (" + source + ")";
            }

            string actiondisplay = string.Format(" '{0}'", actionname);
            WriteEventLogWarning((uint)EventIDs.WRN_ActionStart_6, "JalreNix did not start Action{0}. Reason: {1}", actiondisplay, prefix);
        }

        #endregion

        #region 7 Errors

        public void EWorkerTask(string error)
        {
            WriteEventLogError((uint)EventIDs.ERR_ServiceTask_7, "JalreNix failed to run background task. The reported error was: {0}", error);
        }

        /// <summary>
        /// With an exception, the logged text comes from ILog.GetInnerExceptionsString called with
        /// msg. Without one, msg alone is logged. Most of the error methods below use the same
        /// rule.
        /// </summary>
        public void EError(Exception ex, string msg)
        {
            string details = (ex != null) ? Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex, msg) : msg;
            WriteEventLogError((uint)EventIDs.ERR_RuntimeError_8, "JalreNix runtime exception: {0}", details);
        }

        public void WWarning(string msg, string comment = "")
        {
            // The comment is wrapped in parentheses only when present, so an empty comment adds
            // nothing after msg but the separating space.
            string details = string.IsNullOrEmpty(comment)? "" : string.Format("({0})", comment);
            WriteEventLogWarning((uint)EventIDs.WRN_Runtime_9, "JalreNix Warning: {0} {1}", msg, details);
        }

        #endregion

        #region 10 Licensing

        String _GetLicProduct(LicInfo lic)
        {
            // A null license falls back to the product name "JalreNix", so the licensing methods
            // that take a LicInfo can log without one.
            return (lic != null) ? lic.GetLicensedProduct() : "JalreNix";
        }
        public void IFullLicenseValid(LicFull lic)
        {
            string licproduct = _GetLicProduct(lic);

            // Only the date part of today is compared. A maintenance end equal to today still
            // counts as covered and gets the "maintenance until" wording, while an earlier date
            // gets "no maintenance since".
            if (lic.MntUntil >= DateTime.Today)
            {
                WriteEventLogInfo((uint)EventIDs.IST_ValidLicense_10, "{0} License ({1}-User until {2}): {3}, maintenance until {4}.",
                    licproduct, lic.UserLimit,
                    lic.ExpiresOn.ToShortDateString(), lic.RT_LicOwner,
                    lic.MntUntil.ToShortDateString());
            }
            else
            {
                WriteEventLogInfo((uint)EventIDs.IST_ValidLicense_10, "{0} License ({1}-User until {2}): {3}, no maintenance since {4}.",
                    licproduct, lic.UserLimit,
                    lic.ExpiresOn.ToShortDateString(), lic.RT_LicOwner,
                    lic.MntUntil.ToShortDateString());
            }
        }

        public void WEvalLicenseValid(LicDemo lic)
        {
            string licproduct = _GetLicProduct(lic);
            string comment = lic.Comment;
            // The comment is parenthesized only when non-empty. A null or empty comment leaves {3}
            // blank.
            if (!string.IsNullOrEmpty(comment))
                comment = "(" + comment + ")";
            WriteEventLogWarning((uint)EventIDs.WRN_ValidEvalLicense_12, "{0} Evaluation License ({1} Users). This license will expire in {2} days. {3}",
                licproduct, lic.UserLimit, lic.RemainingDays, comment);
        }


        public void ENoLicense(LicInfo lic, string message)
        {
            string licproduct = _GetLicProduct(lic);
            WriteEventLogError((uint)EventIDs.ERR_NoLicense_13, "Error reading {0} license: {1}", licproduct, message);
        }

        public void ILicense(LicInfo lic, string message)
        {
            string licproduct = _GetLicProduct(lic);
            WriteEventLogInfo((uint)EventIDs.IST_License_14, "{0} license: {1}", licproduct, message);
        }

        public void ELicenseExpired(LicInfo lic)
        {
            string licproduct = _GetLicProduct(lic);
            WriteEventLogError((uint)EventIDs.ERR_LicenseExpired_15, "{0} license expired. All functions have been disabled.", licproduct);
        }

        public void ELicense(String message, Exception ex = null, LicInfo lic = null)
        {
            string licproduct = _GetLicProduct(lic);
            string details = (ex != null) ? Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex, message) : message;
            WriteEventLogError((uint)EventIDs.ERR_License_17, "{0} License: {1}", licproduct, details);
        }

        public void WLicense(LicInfo lic, string message)
        {
            string licproduct = _GetLicProduct(lic);
            WriteEventLogWarning((uint)EventIDs.WRN_License_18, "{0} License: {1}", licproduct, message);
        }

        /// <summary>
        /// The product name is computed on every call, but the entry is written only when
        /// _userFilter.ShouldI returns true for this user name.
        /// </summary>
        public void EUserNotLicensed(LicInfo lic, string user, int licensedUsers, string reason)
        {
            string licproduct = _GetLicProduct(lic);
            if (_userFilter.ShouldI(user, null))
            {
                WriteEventLogError((uint)EventIDs.ERR_UserNotLicensed_19, "{0} License ({1} Users): rejecting user '{2}'. Reason: {3}", licproduct, licensedUsers, user, reason);
            }
        }

        #endregion

        #region 20 Scheduling

        public void IStartScheduledAction(ActionContext action)
        {
            string actionname = _ActionDisplayString(action);
            // Targets come from action.GetMyTargets and are rendered by BaseEntity.DisplayList
            // into a single string.
            string targetInfo = BaseEntity.DisplayList(action.GetMyTargets().ToList());
            WriteEventLogInfo((uint)EventIDs.IST_StartingJob_20, "JalreNix Scheduler: Starting action on schedule: {0} on targets: {1}", actionname, targetInfo);
        }

        public void IScheduledEnd(ActionContext action, DateTime nextScheduled)
        {
            string actionname = _ActionDisplayString(action);
            // Both nextScheduled and action.ScheduleEnd use the default DateTime formatting of
            // string.Format.
            WriteEventLogInfo((uint)EventIDs.IST_ScheduleEnd_21, "JalreNix Scheduler: End of Schedule reached for action {0}. Schedule set to OFF (next schedule: {1}, end of schedule: {2}).", actionname, nextScheduled, action.ScheduleEnd);
        }


        public void EStartScheduledAction(ActionContext action, string error)
        {
            string actionname = _ActionDisplayString(action);
            WriteEventLogError((uint)EventIDs.ERR_StartingJob_22, "JalreNix Scheduler: Failed to start scheduled action {0}. The reported error was: {1}", actionname, error);
        }


        public void WScheduleDisabled(ActionContext action, string error)
        {
            string actionname = _ActionDisplayString(action);
            WriteEventLogError((uint)EventIDs.WRN_ScheduleDisabled_23, "JalreNix Scheduler: Invalid schedule disabled for action {0}. The reported error was: {1}", actionname, error);
        }

        public void WStartScheduledActionDelayed(ActionContext action, string error)
        {
            string actionname = _ActionDisplayString(action);
            WriteEventLogWarning((uint)EventIDs.WRN_StartingJobDelayed_24,
                "JalreNix Scheduler: Deferring scheduled action {0}. {1}",
                actionname, error);
        }

        #endregion

        #region 25 Action Result

        /// <summary>
        /// Routes by IsError: failed jobs become warnings under ID 26, and successful ones become
        /// information entries under ID 25. Both use the same four-line layout.
        /// </summary>
        public void ActionResult(JobControl actionresult)
        {
            if (actionresult.IsError)
            {
                WActionError(actionresult);
            }
            else
            {
                IActionSuccess(actionresult);
            }
        }

        public void IActionSuccess(JobControl actionresult)
        {
            string actionresultprefix = _GetActionResultLine(actionresult);
            // The lines are separated by CRLF. For example: "Action:42 success", then the start
            // time, the display name and the result message.
            WriteEventLogInfo((uint)EventIDs.IST_ActionResult_25, "{0}\r\n{1}\r\n{2}\r\n{3}",
                    actionresultprefix, _GetActionStartUTC(actionresult), actionresult.DisplayName, actionresult.OutResultMessage);
        }

        public void WActionError(JobControl actionresult)
        {
            string actionresultprefix = _GetActionResultLine(actionresult);
            // Same layout as IActionSuccess, but written as a warning so failed actions stand out
            // in the log.
            WriteEventLogWarning((uint)EventIDs.WRN_ActionResult_26, "{0}\r\n{1}\r\n{2}\r\n{3}",
                    actionresultprefix, _GetActionStartUTC(actionresult), actionresult.DisplayName, actionresult.OutResultMessage);
        }

        #endregion

        #region 30 Script Library Monitoring

        public void WScriptProxyDeleted(IEnumerable<string> deletedScriptProxies, IEnumerable<string> deletedParamProxies, TimeSpan deletetime)
        {
            // List of script and param references
            List<string> listParams = new List<string>(deletedScriptProxies);
            // Script references come before parameter references in the combined list.
            listParams.AddRange(deletedParamProxies);
            // The combined list is shortened by StrHelper before logging. The counts in the
            // message come from the two input sequences, so they stay complete even when the list
            // is cut with "...".
            string deletedlist = StrHelper.TruncateListToShortString(listParams, 2000, ",", "...", 3);

            WriteEventLogWarning((uint)EventIDs.WRN_ProxyDeleted_30, "JalreNix script library status ({0}): {1} old script references and {2} old script parameter references deleted: {3}",
                deletetime, deletedScriptProxies.Count(), deletedParamProxies.Count(), deletedlist);
        }

        public void IScriptReload(string lib, int newScripts, int newScriptFunctions, int newParams, int removedParams, int newProxies, TimeSpan loadtime)
        {
            // The script-function part appears only when the count is above zero. Example: 12
            // scripts with 3 functions, 40 parameters, 5 new and 2 removed gives "12 scripts (with
            // 3 script functions) loaded from script library, with 40 parameters: lib (5 new, 2
            // removed)".
            string additional = (newScriptFunctions > 0) ? string.Format(" (with {0} script functions)", newScriptFunctions) : "";
            WriteEventLogInfo((uint)EventIDs.IST_ScriptReload_31,
                "JalreNix script library status ({0}): {1} scripts{2} loaded from script library, with {3} parameters: {4} ({5} new, {6} removed).", 
                loadtime, newScripts, additional, newParams, lib, newProxies, removedParams);
        }

        public void IScriptProxyStatus(bool isInitial, IEnumerable<string> missingScriptProxies, IEnumerable<string> missingParamProxies, TimeSpan loadtime)
        {
            // List of script and param references
            List<string> listParams = new List<string>(missingScriptProxies);
            listParams.AddRange(missingParamProxies);
            // Shortened the same way as in WScriptProxyDeleted. The counts are taken from the
            // original sequences.
            string missinglist = StrHelper.TruncateListToShortString(listParams, 2000, ",", "...", 3);

            WriteEventLogInfo((uint)EventIDs.IST_ScriptMissing_32, 
                "{0}JalreNix script library status ({1}): {2} scripts and {3} script parameters missing from script library references: {4}", 
                isInitial? "Initial " : "", loadtime, missingScriptProxies.Count(), missingParamProxies.Count(), missinglist);
        }

        public void WCredsMissing(List<string> missingKeys, string account)
        {
            int total = missingKeys.Count;
            // All missing keys are listed, joined by ", ", and the total is missingKeys.Count.
            WriteEventLogWarning((uint)EventIDs.WRN_CredentialsMissing_34, "JalreNix: {0} credentials missing in Windows Credential Manager ({1}): {2}", total, account, string.Join(", ", missingKeys));
        }

        public void WScriptParsing(string path, string message)
        {
            WriteEventLogWarning((uint)EventIDs.WRN_ScriptParsing_35, "JalreNix: Error reading script library - file will be ignored! '{0}': {1}", path, message);
        }

        public void WParamsParsing(string path, string message)
        {
            WriteEventLogWarning((uint)EventIDs.WRN_ParamsParsing_36, "JalreNix: Error reading params - file will be ignored! '{0}': {1}", path, message);
        }

        public void IModuleLoad(string module, int newScripts, int newParams, int newProxies, TimeSpan loadtime)
        {
            // The argument order differs from the parameter order: scripts, parameters, module
            // name, then new proxies and load time inside the parentheses.
            WriteEventLogInfo((uint)EventIDs.IST_ModuleLoad_38, "JalreNix: {0} cmdlets with {1} parameters loaded from module: {2} ({3} new, {4}).", newScripts, newParams, module,
                newProxies, loadtime);
        }

        public void WModuleParsing(string module, string message, Exception ex = null)
        {
            if (ex != null)
            {
                // When an exception is given, the caller's message is replaced by the text built
                // from the exception and that message.
                message = Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex, message);
            }
            WriteEventLogWarning((uint)EventIDs.WRN_ModuleParsing_39, "JalreNix: Error reading module '{0}' - module will be ignored! {1}", module, message);
        }

        #endregion

        #region 4x DB

        public void ELocalDatabaseError(Exception ex, string dbFilePath, string msg)
        {
            string details = (ex != null) ? Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex, msg) : msg;
            WriteEventLogError((uint)EventIDs.ERR_LocalDatabase_41, "JalreNix DbManager: Local database error: {0}. Database: {1}", details, dbFilePath);
        }

        public void WLocalDatabaseTooBig(Exception ex, string connectionInfo, string msg)
        {
            string details = (ex != null) ? Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex, msg) : msg;
            WriteEventLogWarning((uint)EventIDs.WRN_LocalDatabaseTooBig_44, "JalreNix DbManager: Local database force cleanup: {0}. Database: {1}", details, connectionInfo);
        }

        public void ELocalDatabaseTooBig(Exception ex, string connectionInfo, string msg)
        {
            string details = (ex != null) ? Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex, msg) : msg;
            WriteEventLogError((uint)EventIDs.ERR_LocalDatabaseTooBig_45, "JalreNix DbManager: Local database cleanup failed: {0}. Database: {1}", details, connectionInfo);
        }

        /// <summary>
        /// Password and pwd values are masked before the connection string reaches the log.
        /// </summary>
        public void IDatabaseInitialized(string providerConnectionString)
        {
            WriteEventLogInfo((uint)EventIDs.IST_ConnectDB_50, "JalreNix DbManager: External database connection initialized. ConnectionString: '{0}'", _MaskConnectionSecrets(providerConnectionString));
        }

        public void EExternalDatabaseLost(string name, string elemInfo)
        {
            // The name argument is shown as the element's ID in the local database.
            WriteEventLogError((uint)EventIDs.ERR_DatabaseLost_51, "JalreNix DbManager: Failed to export report to the external database - element may be missing! The element is ID={0} in the local database ({1}).", name, elemInfo);
        }

        public void EExternalDatabaseError(string connectionInfo, string msg)
        {
            WriteEventLogError((uint)EventIDs.ERR_ExternalDatabase_52, "JalreNix DbManager: External database error: {0}. Database: {1}", msg, connectionInfo);
        }

        /// <summary>
        /// Exception overload, written under ID 53. The string-only overload above uses ID 52.
        /// </summary>
        public void EExternalDatabaseError(Exception ex, string connectionInfo, string msg)
        {
            string details = (ex != null) ? ILog.GetInnerExceptionsString(ex, msg) : msg;
            WriteEventLogError((uint)EventIDs.ERR_ExternalDatabase_53, "JalreNix DbManager: External database error: {0}. Database: {1}", details, connectionInfo);
        }

        public void WExportQueueFull(string path, int total, int limit)
        {
            WriteEventLogWarning((uint)EventIDs.WRN_ExportQueue_54, "JalreNix DbManager: There are {0} report elements queued in the local filesystem buffer, waiting for the external report database. Make sure your external database is operational and connected, so that JalreNix can successfully write these reports to the external database! The buffer size is limited to {1} reports; if the buffer is full, your external database may start missing reports. The local filesystem buffer is: {2}", total, limit, path);
        }

        public void EExportQueueError(Exception ex, string path, string msg)
        {
            string details = (ex != null) ? Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex, msg) : msg;
            WriteEventLogError((uint)EventIDs.ERR_ExportQueue_55, "JalreNix DbManager: Local filesystem buffer error: {0}. If the local filesystem buffer does not work, your external database may start missing reports. The local filesystem buffer is: {1}", details, path);
        }

        public void IExportQueueRetrying(int count)
        {
            WriteEventLogInfo((uint)EventIDs.IST_ExportQueueRetry_56, "JalreNix DbManager: Successfully reconnected to the external database! Starting to retry {0} queued reports...", count);
        }

        public void IExportQueueRetryDone(int count)
        {
            WriteEventLogInfo((uint)EventIDs.IST_ExportQueueRetryDone_57, "JalreNix DbManager: Finished retrying {0} queued reports, external database is up to date.", count);
        }

        #endregion

        #region 60 EMail Notification

        public void ESendNotification(string msg, string to, string note, Exception ex = null)
        {
            string details = (ex != null) ? Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex, msg) : msg;
            // Without a recipient, the message omits the 'to' part and shows only the note inside
            // the parentheses.
            if (string.IsNullOrEmpty(to))
            {
                WriteEventLogError((uint)EventIDs.ERR_Notification_60, "JalreNix E-Mail Notifier: Email notification failed ({0}). Reason: {1}", note, details);
            }
            else
            {
                WriteEventLogError((uint)EventIDs.ERR_Notification_60, "JalreNix E-Mail Notifier: Email notification failed ({0}, {1}). Reason: {2}", to, note, details);
            }
        }

        public void IIMAPEmailConnected(string folder, string imapserver, int msgcount)
        {
            WriteEventLogInfo((uint)EventIDs.IST_IMAPEmailConnect_61, "JalreNix E-Mail Inbound Connector: Successfully connected to mailbox folder '{0}' on '{1}' ({2} messages).", folder, imapserver, msgcount);
        }

        public void IIMAPEmailListening(string folder, string details)
        {
            WriteEventLogInfo((uint)EventIDs.IST_IMAPEmailListening_62, "JalreNix E-Mail Inbound Connector: Listening on '{0}' ({1})...", folder, details);
        }

        public void IIMAPEmailReceived(string email, int iniSize)
        {
            WriteEventLogInfo((uint)EventIDs.IST_IMAPEmailReceived_63, "JalreNix E-Mail Inbound Connector: Email {0} received and queued for processing: {1} properties.", email, iniSize);
        }

        public void EIMAPError(string error, string msg, Exception ex = null)
        {
            // Here error is the text paired with the exception, while msg is the context shown in
            // parentheses.
            string details = (ex != null) ? Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex, error) : error;
            WriteEventLogError((uint)EventIDs.ERR_IMAPEmail_64, "JalreNix E-Mail Inbound Connector: Email processing failed ({0}). Reason: {1}", msg, details);
        }

        public void WIMAPEmailSkipped(int running, string msg)
        {
            WriteEventLogWarning((uint)EventIDs.WRN_IMAPEmail_65, "JalreNix E-Mail Inbound Connector: Shutting down but {0} jobs may be still running: {1}", running, msg);
        }

        #endregion

        #region Password Server Connector

        public void EPwdServerFailed(string server, string error, Exception ex = null)
        {
            string details = (ex != null) ? Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex, error) : error;
            WriteEventLogError((uint)EventIDs.ERR_PwdServer_66, "JalreNix Password Server Connector: Failed to connect to '{0}'. Reason: {1}", server, details);
        }

        public void IPwdServerSuccess(string msg, TimeSpan connecttime)
        {
            WriteEventLogInfo((uint)EventIDs.IST_PwdServerSuccess_67, "JalreNix Password Server Connector: {0} ({1})", msg, connecttime);
        }

        #endregion

        #region 70 WebAPI STS

        public void ISTSOpenSuccessful(string url)
        {
            WriteEventLogInfo((uint)EventIDs.IST_STSOpen_70, "JalreNix WebAPI: Successfully initialized REST pipeline on '{0}'.", url);
        }

        public void ESTSOpenFailed(Exception ex, string url, int port)
        {
            string msg = string.Format("Failed to start STS pipeline on URL '{0}'", url);
            string details = (ex != null) ? ILog.GetInnerExceptionsString(ex, msg) : msg;
            // The first failure is written without calling the filter, because the || stops at
            // !_initialDone. Later failures are written only when _stsFilter.ShouldI returns true
            // for the port string with the ten-minute span. The details are built even when the
            // entry is then held back.
            if (!_initialDone || _stsFilter.ShouldI(port.ToString(), _stsSpan))
            {
                WriteEventLogError((uint)EventIDs.ERR_STSOpen_71, "JalreNix WebAPI Error: {0}", details);
                _initialDone = true;
            }
        }

        public void WWebAPIRejected(string msg, string filter, string[] details = null)
        {
            // When the filter holds the entry back, only the raw msg goes to Log.Util.Warn and no
            // event-log entry is made.
            if (!_uriFilter.ShouldI(filter, _span))
            {
                Log.Util.Warn("Eventlog 77 suppressed: " + msg);
                return;
            }
            // Each detail is added on its own CRLF line under a "Token claims:" header. For
            // example, details {"sub=x", "aud=y"} add three lines after msg.
            if (details != null)
            {
                msg += "\r\nToken claims:";
                foreach (string s in details)
                {
                    msg += "\r\n" + s;
                }
            }
            WriteEventLogWarning((uint)EventIDs.WRN_WebAPIRejected_77, "JalreNix WebAPI: {0}", msg);
        }

        #endregion

        #region 80 Qeries and Parameters

        public void WQueryExecError(string msg, string error = "Failed.")
        {
            // When no error text is given, it defaults to "Failed.", giving "msg: Failed.".
            WriteEventLogWarning((uint)EventIDs.WRN_QueryExt_80, "{0}: {1}", msg, error);
        }

        public void WQueryChoiceMissing(string info, string errmsg = "")
        {
            WriteEventLogWarning((uint)EventIDs.WRN_XChoice_81, "Can't resolve Choice reference {0}. {1}", info, errmsg);
        }

        #endregion

        #region 90 Action Execution

        public void EJobExecutionError(JobControl job, string error)
        {
            WriteEventLogError((uint)EventIDs.ERR_JobExable_90, "JalreNix: Error executing Action '{0}': {1}", job.DisplayName, error);
        }

        #endregion

        #region 99 Internal Assert

        /// <summary>
        /// Writes assert messages as errors under ID 99.
        /// </summary>
        public void WriteAssertError(string message)
        {
            WriteEventLogError((uint)EventIDs.ERR_AssertError_99, "JalreNix Service internal error (Assert error): {0}", message);
        }

        #endregion

        #region 101 New Connector framework

        public void WConnectorExecute(ActionContextItem action, string message, IConnectInstance conn)
        {
            // The action part is added only for a non-null action, as " for Action " followed by
            // its display string.
            string actionname = (action == null) ? "" : string.Format(" for Action {0}", _ActionDisplayString(action));
            string connTypeName = "";
            string connName = "";
            if (conn != null)
            {
                // Any connector that is not a WebSvcConnect is labelled "Inbound". The connector
                // is cast to BaseEntity for its display name, so a connector that is not a
                // BaseEntity throws here.
                connTypeName = (conn is WebSvcConnect) ? "WebService" : "Inbound";
                connName = " '" + ((BaseEntity)conn).DisplayName + "'";
            }
            WriteEventLogWarning((uint)EventIDs.WRN_Connector_101, "JalreNix {0} Connector{1}{2}: {3}", connTypeName, connName, actionname, message);
        }

        #endregion

    }

    #endregion
}
