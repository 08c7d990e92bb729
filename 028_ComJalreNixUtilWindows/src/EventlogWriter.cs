/*
 * Sends informational, warning and error entries with numeric event IDs to the Windows Application
 * event log under one source. When that log is not open, or refuses an entry, the entry goes to
 * the utility log at the matching level instead. Derived classes write through the three protected
 * methods, which share _Write. The static methods register and remove the source, which needs
 * administrative rights. Close drops the EventLog handle, after which every entry goes to the
 * utility log.
 */
using System;
using System.Diagnostics;
using Com.JalreNix.Util.Logging;


namespace Com.JalreNix.Util.Windows
{
  /// <summary>
  /// Event IDs of the JalreNix service in the Application event log; the suffix is the ID.
  /// IST_ informational, WRN_ warning, ERR_ error.
  /// </summary>
  public enum EventIDs : uint
  {
    /// <summary>
    /// Callers pass these values as the uint eventId, and _Write hands it to WriteEntry as an int.
    /// </summary>
    IST_StartupCommand_1 = 1,
    IST_StartupSuccess_2 = 2,
    IST_ShutdownCommand_3 = 3,
    IST_ShutdownSuccess_4 = 4,
    ERR_ApplicationError_5 = 5,
    WRN_ActionStart_6 = 6,
    ERR_ServiceTask_7 = 7,
    ERR_RuntimeError_8 = 8,
    WRN_Runtime_9 = 9,
    IST_ValidLicense_10 = 10,
    WRN_ValidEvalLicense_12 = 12,
    ERR_NoLicense_13 = 13,
    IST_License_14 = 14,
    ERR_LicenseExpired_15 = 15,
    ERR_License_17 = 17,
    WRN_License_18 = 18,
    ERR_UserNotLicensed_19 = 19,
    IST_StartingJob_20 = 20,
    IST_ScheduleEnd_21 = 21,
    ERR_StartingJob_22 = 22,
    WRN_ScheduleDisabled_23 = 23,
    WRN_StartingJobDelayed_24 = 24,
    IST_ActionResult_25 = 25,
    WRN_ActionResult_26 = 26,
    WRN_ProxyDeleted_30 = 30,
    IST_ScriptReload_31 = 31,
    IST_ScriptMissing_32 = 32,
    WRN_CredentialsMissing_34 = 34,
    WRN_ScriptParsing_35 = 35,
    WRN_ParamsParsing_36 = 36,
    IST_ModuleLoad_38 = 38,
    WRN_ModuleParsing_39 = 39,
    ERR_LocalDatabase_41 = 41,
    WRN_LocalDatabaseTooBig_44 = 44,
    ERR_LocalDatabaseTooBig_45 = 45,
    IST_ConnectDB_50 = 50,
    ERR_DatabaseLost_51 = 51,
    ERR_ExternalDatabase_52 = 52,
    ERR_ExternalDatabase_53 = 53,
    WRN_ExportQueue_54 = 54,
    ERR_ExportQueue_55 = 55,
    IST_ExportQueueRetry_56 = 56,
    IST_ExportQueueRetryDone_57 = 57,
    ERR_Notification_60 = 60,
    IST_IMAPEmailConnect_61 = 61,
    IST_IMAPEmailListening_62 = 62,
    IST_IMAPEmailReceived_63 = 63,
    ERR_IMAPEmail_64 = 64,
    WRN_IMAPEmail_65 = 65,
    ERR_PwdServer_66 = 66,
    IST_PwdServerSuccess_67 = 67,
    IST_STSOpen_70 = 70,
    ERR_STSOpen_71 = 71,
    WRN_WebAPIRejected_77 = 77,
    WRN_QueryExt_80 = 80,
    WRN_XChoice_81 = 81,
    ERR_JobExable_90 = 90,
    ERR_AssertError_99 = 99,
    WRN_Connector_101 = 101
  }

  /// <summary>
  /// Writes entries of one event source to the Application event log. With logOnly (or without a
  /// source) the entries go to the utility log instead; so does an entry the event log refuses.
  /// </summary>
  public class EventlogWriter : IDisposable
  {
    public static readonly string LOGNAME = "Application";
    /// <summary>
    /// The longest message the event log takes; longer ones are cut.
    /// </summary>
    private const int MAXMESSAGE = 31839;

    /// <summary>
    /// Null when logOnly was set, when the source was empty, or after Close; _Write then uses the
    /// utility log.
    /// </summary>
    private EventLog _Eventlog;

    public EventlogWriter(string source, bool logOnly)
    {
      // A null source counts as empty, which also keeps the event log closed.
      Source = source ?? "";
      if (!logOnly && Source.Length > 0)
        _Eventlog = new EventLog(LOGNAME, ".", Source);
    }

    public string Source { get; private set; }

    /// <summary>
    /// Registers source in the Application log (needs administrative rights); true when it is
    /// registered afterwards.
    /// </summary>
    public static bool RegisterEventSource(string source)
    {
      try
      {
        // SourceExists searches every log, so a source already registered under another log still
        // returns true; the message names that log.
        if (EventLog.SourceExists(source))
        {
          Log.Util.InfoFormat("Eventlog source '{0}' is already registered ({1}).", source, EventLog.LogNameFromSourceName(source, "."));
          return true;
        }
        EventLog.CreateEventSource(source, LOGNAME);
        Log.Util.InfoFormat("Eventlog source '{0}' registered.", source);
        return true;
      }
      catch (Exception e)
      {
        // Any failure, such as missing rights, is logged and gives false instead of throwing.
        Log.Util.ErrorFormat(e, "Failed to register Eventlog source '{0}'", source);
      }
      return false;
    }

    /// <summary>
    /// Removes source from its log; false when it was not registered or removing failed.
    /// </summary>
    public static bool UnregisterEventSource(string source)
    {
      try
      {
        if (!EventLog.SourceExists(source))
        {
          Log.Util.WarnFormat("Eventlog source '{0}' is not registered.", source);
          return false;
        }
        // Removes the source from whichever log it is registered in.
        EventLog.DeleteEventSource(source);
        Log.Util.InfoFormat("Eventlog source '{0}' unregistered.", source);
        return true;
      }
      catch (Exception e)
      {
        Log.Util.ErrorFormat(e, "Failed to unregister Eventlog source '{0}'", source);
      }
      return false;
    }

    protected void WriteEventLogInfo(uint eventId, string format, params object[] args)
    {
      _Write(EventLogEntryType.Information, eventId, format, args);
    }

    protected void WriteEventLogWarning(uint eventId, string format, params object[] args)
    {
      _Write(EventLogEntryType.Warning, eventId, format, args);
    }

    protected void WriteEventLogError(uint eventId, string format, params object[] args)
    {
      _Write(EventLogEntryType.Error, eventId, format, args);
    }

    private void _Write(EventLogEntryType type, uint eventId, string format, object[] args)
    {
      // Without args the format is used as it is, so a plain message with braces, such as 'value
      // {x}', is not parsed by String.Format and cannot throw FormatException.
      string msg = (args == null || args.Length == 0) ? format : String.Format(format, args);
      // Reads the field once so that a concurrent Close cannot set it to null between the check
      // and the write.
      var evtlog = _Eventlog;
      if (evtlog != null)
      {
        try
        {
          // A 40000-character message is cut to its first 31839 characters; the utility-log
          // fallback below still gets the full text.
          evtlog.WriteEntry(msg.Length > MAXMESSAGE ? msg.Substring(0, MAXMESSAGE) : msg, type, (int)eventId);
          return;
        }
        catch (Exception e)
        {
          // After a refused write, control falls through to the utility log so the entry is not
          // lost.
          Log.Util.ErrorFormat(e, "Failed to write event {0} of '{1}' to the Eventlog", eventId, Source);
        }
      }
      // Error and Warning keep their levels; every other type, audit types included, is logged as
      // Info.
      switch (type)
      {
        case EventLogEntryType.Error: Log.Util.ErrorFormat("Event {0}: {1}", eventId, msg); break;
        case EventLogEntryType.Warning: Log.Util.WarnFormat("Event {0}: {1}", eventId, msg); break;
        default: Log.Util.InfoFormat("Event {0}: {1}", eventId, msg); break;
      }
    }

    public void Close()
    {
      var evtlog = _Eventlog;
      // Clearing the field first makes repeated Close calls harmless and sends later writes to the
      // utility log.
      _Eventlog = null;
      if (evtlog != null)
        evtlog.Close();
    }

    public void Dispose()
    {
      Close();
    }
  }
}
