/*
 * Runs one script action against one target and records its outcome on a JobControl entity, with
 * subclasses supplying the engine-specific DoStart, DoCancelAsync and DoGetResults. The
 * constructor captures the job, run parameters, target and copies of the token and access items,
 * then marks the job running. Start fills in the job's input fields, resolves the script path
 * (staged or repository), and hands off to DoStart. Any failure before or during start goes
 * through CancelStart, which writes the error onto the job and returns a null process. Completion
 * is polled with CheckFinished, and GetResults collects the outcome once under a lock and caches
 * it for later callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.PowerShell;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Shared.CredStore;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.BE.Backend.Execution
{
  abstract class ScriptJob
  {
    internal ScriptJob(
      ILocalConfig localCtx,
      RequestInfo requestContext,
      CItem access,
      CItem token,
      IStagingMgr stamgr,
      JobControl job,
      RunParams runParams,
      TargetItem target,
      TargetContainer parent = null)
    {
      // Token and access are duplicated so this job holds its own copies, independent of the
      // caller's instances.
      _LocalCfg = localCtx; _Token = token.Duplicate(); _Access = access.Duplicate(); _StageMgr = stamgr;
      RequestContext = requestContext;
      CurrentConfig = requestContext.JobContext;
      job.SRInstance = _GetSRInstanceName(localCtx);
      _Job = job;
      this.JobID = job.ID;
      _MyRunParams = runParams;
      _EffectiveTarget = target;
      var scriptAction = runParams.ActionDummy;
      // The job's own action context, when it resolves to one, is used for runtime accounting,
      // while the run parameters' action is the one actually executed.
      var jobAction = job.GetMyContext(this.CurrentConfig.MyJobCtx) as ActionContext;
      ExecutingAction = scriptAction;
      AccountingAction = jobAction != null ? jobAction : scriptAction;
      SYNCMode = ExecutingAction.SyncMode; SYNCAction = ExecutingAction.SyncAction; SYNCLimit = ExecutingAction.SyncCountLimit;
      TargetParent = parent;
      // Inside an action-sequence master container a global lock is narrowed to a container lock
      // with SkipMaster, so sequence members synchronise within their container only.
      if (TargetParent != null && TargetParent.ContainerMode == TargetContainerMode.ActionSequenceMaster && SYNCMode == ActionSyncMode.GlobalLock)
      {
        SYNCMode = ActionSyncMode.ContainerLock;
        SYNCAction = ActionSyncAction.SkipMaster;
      }
      _EffectiveUser = null;
      OutResultEmail = runParams.Options.getNotisOrEmpty();
      OutReportEmail = "";
      OutResultHtml = "";
      DisplayName = _getName(job);
      DbgName = job.ToString();
      _ExecRoot = job.Reason;
      _ExecReason = runParams.Options.getReasonOrEmpty();
      Engine = _NOENGINE_;
      // Engine starts at the -1 sentinel, which CancelStart logs as "-" until Start assigns a real
      // engine ID.
      RunnerRunning = false; IsCanceled = false;
      job.Running = true;
    }

    public string DisplayName { get; }
    public string DbgName { get; }
    public bool RunnerRunning { get; private set; }
    public bool IsCanceled { get; private set; }
    public int Engine { get; private set; }
    public long JobID { get; }
    public JobControl _Job { get; }

    public ActionContext AccountingAction { get; }
    public ActionContext ExecutingAction { get; }
    public IJobConfig CurrentConfig { get; }
    public RequestInfo RequestContext { get; }

    public ActionSyncMode SYNCMode { get; protected set; }
    public ActionSyncAction SYNCAction { get; protected set; }
    public int SYNCLimit { get; protected set; }

    public TargetContainer TargetParent { get; private set; }

    public bool IsQueryJob() { return _MyRunParams != null && _MyRunParams.RunFlags.isQueryExec(); }

    protected ILocalConfig _LocalCfg { get; }
    protected IINI _LocalINI { get { return _LocalCfg.LocalINI; } }
    protected ServiceEventLogger _Eventlog { get { return _LocalCfg.Eventlog; } }
    protected IStagingMgr _StageMgr { get; }
    protected RunParams _MyRunParams { get; }

    protected string _ExecRoot { get; }
    protected string _ExecReason { get; }
    protected TargetItem _EffectiveTarget { get; private set; }
    protected UserCredentials _EffectiveUser { get; private set; }

    public string OutResultEmail { get; protected set; }
    public string OutReportEmail { get; protected set; }
    public string OutResultHtml { get; protected set; }

    /// <summary>
    /// Only Fallback containers react: bumping ContainerModeLastIdx by one moves the container's
    /// fallback position past this target. Other modes and jobs without a parent are left
    /// unchanged.
    /// </summary>
    protected void notifyJobFailed()
    {
      if (TargetParent != null)
      {
        switch (TargetParent.ContainerMode)
        {
          case TargetContainerMode.Fallback:
            TargetParent.ContainerModeLastIdx++;
            break;
        }
      }
    }

    /// <summary>
    /// Picks the first non-empty of: job display name, action display name, script display name,
    /// and finally job.ToString().
    /// </summary>
    private string _getName(JobControl job)
    {
      string desc = job.DisplayName;
      if (string.IsNullOrEmpty(desc))
      {
        desc = ExecutingAction.DisplayName;
      }
      if (string.IsNullOrEmpty(desc))
      {
        ScriptItem sr = ExecutingAction.GetZombieScript(CurrentConfig.MyJobCtx);
        if (sr != null)
        {
          desc = sr.DisplayName;  // ... or we show the script name
        }
        else
        {
          desc = job.ToString();  // or at least the "order id"
        }
      }
      return desc;
    }

    public static string GetTargetName(TargetItem target)
    {
      return target.RT_DisplayString;
    }



    protected void CalcBaseRuntime()
    {
      // Elapsed time is measured from _Job.StartUTC, which Start sets, so this must run after
      // Start.
      TimeSpan exectime = DateTime.UtcNow - _Job.StartUTC;
      Log.DALVIREN.InfoFormat("[{0}]*** Script '{1}' finished ({2}). Getting results...", _Job, DisplayName, exectime);
      int baseHistoricRuntime = (int)exectime.TotalMilliseconds;
      _Job.OutRuntime = baseHistoricRuntime;

      if (!IsQueryJob())    // do not count monitor/query jobs for runtime statistics
      {
        // calculate simple runtime average for this action: (2 * old + new) / 3
        int runtimeCalc = AccountingAction.AvgRuntime;
        // A zero average means no history, so the first sample is used as both old and new value.
        // Example: old 0, new 600 gives (1200 + 600) / 3 = 600. Old 300, new 600 gives (600 + 600)
        // / 3 = 400.
        if (runtimeCalc == 0) { runtimeCalc = baseHistoricRuntime; }
        runtimeCalc = (2 * runtimeCalc + baseHistoricRuntime) / 3;
        AccountingAction.AvgRuntime = runtimeCalc;
      }
    }

    public static int CalcBaseRuntime(DateTime startUTC)
    {
      TimeSpan exectime = DateTime.UtcNow - startUTC;
      var result = (int)exectime.TotalMilliseconds;
      return result;
    }

    protected JobControl CreateJobControl()
    {
      // Copying needs a live (non-zombie) job, because the copy is created through the original's
      // entity context.
      Log.DALVIREN.DbgAssert(_Job != null && !_Job.IsZombie(), "JobControl to copy is NULL or zombie: " + this.DbgName);
      JobControl job = CopyJobControl(_Job);
      return job;
    }

    public static JobControl CopyJobControl(JobControl orig)
    {
      // The copy keeps the original's properties but has its output, target and error fields
      // reset, so it starts as a clean job for another run before being published.
      var result = orig.GetContext().CreatePrivateEntity<JobControl>();  // create a temp instance
      BaseEntity.CopyData(result, orig, true); // copy the properties of original entity
      result.OutReportString = string.Empty;
      result.OutErrorString = string.Empty;
      result.OutMetaReport = string.Empty;
      result.OutSerializedPSObjects = string.Empty;
      result.InTarget = string.Empty;
      result.MyUsedTarget_ID = 0;
      result.OutNumErrors = 0;
      result.IsError = false;
      result.Publish();  // send the inner entities to the PDB

      return result;
    }

    /// <summary>
    /// Always returns null so Start can return it directly as "no process". With ignore set, no
    /// error is recorded. Otherwise the message is merged into OutErrorString and IsError is set.
    /// In every case the job stops running and IsCanceled becomes true.
    /// </summary>
    protected Process CancelStart(string msgReason, bool ignore = false)
    {
      string completeError = AddErrorMessage(_Job.OutErrorString, msgReason);  // don't add "Cancelled..."
      Log.DALVIREN.WarnFormat("[{0}] Cancelling ScriptJob '{1}' (engine {2}): {3}", _Job, DisplayName, Engine == _NOENGINE_ ? "-" : Engine.ToString(), completeError);
      // A running job keeps its original start time and gets its real elapsed runtime. A job that
      // never started has StartUTC reset to now and a runtime of 0.
      if (RunnerRunning)
      {
        _Job.OutResultMessage = string.Format("Execution interrupted. ({0}, engine {1})", msgReason, Engine);
        _Job.OutRuntime = (int)DateTime.UtcNow.Subtract(_Job.StartUTC).TotalMilliseconds;
      }
      else
      {
        if (ignore)
        {
          _Job.OutResultMessage = string.Format("Execution ignored. ({0})", msgReason);
          _Job.StartUTC = DateTime.UtcNow; // don't use a meaningless error start time
          _Job.OutRuntime = 0;
        }
        else
        {
          _Job.OutResultMessage = string.Format("Execution cancelled - can't start. ({0})", msgReason);
          _Job.StartUTC = DateTime.UtcNow; // don't use a meaningless error start time
          _Job.OutRuntime = 0;
        }
      }
      if (!ignore)
      {
        _Job.OutErrorString = completeError;
        _Job.IsError = true;
        // The error count is incremented unless it is exactly 1.
        if (_Job.OutNumErrors != 1) { _Job.OutNumErrors += 1; }
      }
      _Job.Running = false;
      this.IsCanceled = true;
      return null;
    }

    /// <summary>
    /// The new message is prefixed to the old one. Example: previous "timeout", add "Job
    /// cancelled." gives "Job cancelled.: timeout". If either side is empty, the other is returned
    /// unchanged.
    /// </summary>
    protected static string AddErrorMessage(string previous, string add)
    {
      if (string.IsNullOrEmpty(previous))
        return add;
      else if (string.IsNullOrEmpty(add))
        return previous;
      else
        return string.Format("{0}: {1}", add, previous);
    }
    /// <summary>
    /// Same merge as the string overload, but also stores the result back on the job.
    /// </summary>
    protected static string AddErrorMessage(JobControl job, string add)
    {
      string complete = AddErrorMessage(job.OutErrorString, add);
      job.OutErrorString = complete;
      return complete;
    }

    /// <summary>
    /// Reads the RunAs credential from one of two stores, chosen by StoreMode: the token manager
    /// for ASRV and the local credential-manager store for MDLDB. Any other mode, including
    /// certificate thumbprints, returns null with an error. On the two supported paths,
    /// RT_RefMissing and RT_RefErrorMsg on runAs are updated to reflect whether a usable, non-empty
    /// item was read.
    /// </summary>
    protected CItem GetRunAs(UserCredentials runAs, ITokenMgr tokmgr, out string error)
    {
      CItem winItem = null;

      string msg = "";
      if (runAs.StoreMode == PwdSource.ASRV)
      {
        msg = AppStrings.NoPasswordServer;
        // Without a token manager, winItem stays null and the preset NoPasswordServer text becomes
        // the error.
        if (tokmgr != null)
        {
          Log.DALVIREN.DbgAssertFormat(WellKnownStrings.HasSlot(runAs.CredManKey, "ASRV", null),
            "Unexpected missing PSRemoting CredManKey prefix of {0}: '{1}'", runAs.ToStringD(), runAs.CredManKey);

          using (CItem tok = tokmgr.GetToken(_Token, out msg))
          {
            // The item is fetched when a token was obtained or when no error message came back.
            // Otherwise msg from GetToken is reported.
            if (tok != null || string.IsNullOrEmpty(msg))
              winItem = tokmgr.GetItem(runAs, out msg, tok, AppStrings.ProductName + " RunAs");
          }
        }
      }
      else if (runAs.StoreMode == PwdSource.MDLDB)
      {
        using (var credman = new CredManStore(_Access.Password, null))
        {
          winItem = credman.GetItem(runAs.CredManKey, out msg, null, AppStrings.ProductName + " RunAs");
        }
      }
      else
      {
        if (runAs.StoreMode == PwdSource.CertificateThumbPrint)
        {
          msg = "Client certificate-based authentication works for WSMan only, like local loopback execution. ";
        }
        string errmsg = string.Format("Can't use credential '{0}' - wrong type for local RunAs execution! {1}({2}={3})",
          runAs.DisplayName, msg, runAs.StoreMode.ToString(), runAs.CredManKey);
        Log.DALVIREN.WarnFormat(errmsg);
        error = errmsg;
        return null;
      }

      // error handling
      if (winItem == null)
      {
        Log.DALVIREN.ErrorFormat("Failed to read RunAs credential '{0}' ({1}): {2}", runAs.DisplayName, runAs.CredManKey, msg);
        runAs.RT_RefMissing = true;
      }
      else if (winItem.IsEmpty())
      {
        Log.DALVIREN.WarnFormat("???Value read from store seems to be empty: {0} ({1}={2})", runAs.DisplayName, runAs.CredManKey, winItem.UserName);
        runAs.RT_RefMissing = true;
      }
      else
      {
        // On success the error text is cleared so stale messages do not remain on runAs.
        msg = ""; runAs.RT_RefMissing = false;
      }
      runAs.RT_RefErrorMsg = msg;
      error = msg;
      return winItem;
    }

    private static readonly int _NOENGINE_ = -1;

    /// <summary>
    /// Builds "[root] reason", using the run options' reason or, failing that, the action comment
    /// truncated to 100 characters. Example: root "R1" with both empty gives "[R1] ".
    /// </summary>
    private string _MergeToReason(string root, RunParams runParams, ActionContextItem action)
    {
      string reason = runParams.Options.getReasonOrEmpty();
      if (string.IsNullOrEmpty(reason))
      {
        reason = action.Comment;
        if (!string.IsNullOrEmpty(reason))
        {
          reason = StrHelper.Truncate(reason, 100, "...", 3);
        }
      }
      return "[" + root + "] " + reason;
    }

    public Process Start(ITokenMgr tokmgr, int engineID, string enginedir)
    {
      // Start may run only once per instance. RunnerRunning is set only after DoStart succeeds
      // without cancelling.
      Log.DALVIREN.DbgAssertFormat(!RunnerRunning, "FATAL: ScriptJob '{0}' to start is already RunnerRunning", DisplayName);

      Engine = engineID;
      _WorkEngineDir = enginedir;
      _Job.StartUTC = DateTime.UtcNow;

      int[] flags = _MyRunParams.RunFlags;
      // The local-execution flag is set from the request before the flags are stored on the job.
      flags = flags.setLocalExec(RequestContext.IsLocal);
      _Job.RunFlags = flags.getFlags();
      _Job.MyScriptProxy_ID = ExecutingAction.MyScriptProxy_ID;
      _Job.Reason = _MergeToReason(_Job.Reason, _MyRunParams, ExecutingAction);
      _Job.ExecutionSource = RequestContext.Source;
      _Job.SourceIP = RequestContext.SourceIP;
      // Input parameters are recorded before the target check, so even a job cancelled for lacking
      // a target shows its parameters.
      SetInParams();
      if (_EffectiveTarget == null)
      {
        return CancelStart("Failed to start: No target machine specified");
      }
      _Job.InTarget = GetTargetName(_EffectiveTarget);
      _Job.MyUsedTarget_ID = _EffectiveTarget.ID;
      // The effective user is resolved and written to the job before any script checks, so
      // cancelled jobs still show the intended user.
      _EffectiveUser = GetEffectiveUser(_MyRunParams, _EffectiveTarget, CurrentConfig);
      this.SetInUser(_EffectiveUser);

      ScriptRef scref = ExecutingAction.GetZombieScript(CurrentConfig.MyJobCtx);
      string scriptPath = scref == null ? null : scref.FilePath;

      if (_StageMgr != null && _MyRunParams.UseStage) // 1) 'Stage / CheckIn' mode
      {
        PSScript pssc = scref.GetBaseScript();
        // A null base script means the staged path cannot be used, so the job is cancelled with
        // the script GUID.
        if (!Log.DALVIREN.DbgAssertFormat(pssc != null, "Module function is never staged! ({0})", scref.ToStringD()))
        {
          return CancelStart("Failed to start: Not a staged script: " + scref.GUID);
        }

        // An empty result means the request owner has no checked-out copy of this script.
        scriptPath = _StageMgr.GetStaged(pssc, RequestContext);
        if (string.IsNullOrEmpty(scriptPath))
        {
          return CancelStart("Failed to start: Script not checked out for owner '" + RequestContext.Owner + "': " + scref.GUID);
        }
        if (!File.Exists(scriptPath))
        {
          return CancelStart("Failed to start: Script file missing in check-out staging area (" + scriptPath + ")");
        }
        Log.DALVIREN.WarnFormat("Script '{0}' is in staged mode - using stage file: {1}", scref.GUID, scriptPath);
      }
      else if (scref is PSScript && !File.Exists(scriptPath)) // 2) Normal mode && checkin is enabled but not set
      {
        return CancelStart("Failed to start: Script file missing in script repository (" + scriptPath + ")");
      }
      
      try
      {
        // Result and report text are cleared so a subclass starts from empty output.
        _Job.OutResultMessage = "";
        _Job.OutReportString = "";

        Process result = DoStart(enginedir, tokmgr, _Access, _Token, scref, scriptPath);
        // DoStart may cancel the job itself through CancelStart; in that case RunnerRunning stays
        // false.
        if (!IsCanceled)
        {
          RunnerRunning = true;
        }
        return result;
      }
      catch (Exception x)
      {
        Log.DALVIREN.ErrorFormat(x, "Job {0} ({1}) failed to start", DbgName, DisplayName);
        // Any exception from DoStart turns into a cancelled job carrying the inner exception
        // messages.
        return CancelStart(ILog.GetInnerExceptionsString(x, "Failed to start"));
      }
    }

    /// <summary>
    /// Run parameters win when the action prefers its own credential or no target is given.
    /// Otherwise the target's default credential is used, looked up by ID through configCtx when
    /// the target is a zombie. A zombie target without configCtx yields null.
    /// </summary>
    public static UserCredentials GetEffectiveUser(RunParams runParams, TargetItem target = null, ICfgContext configCtx = null)
    {
      if (runParams.ActionDummy.PreferMyUserCredential || target == null)
        return runParams.User;

      UserCredentials result = null;
      if (!target.IsZombie())
      {
        result = target.MyDefaultUserCredential;
      }
      else
      {
        long id = target.MyDefaultUserCredential_ID;
        if (configCtx == null)
        {
          Log.DALVIREN.DbgAssertFormat("Missing EntityContext for Container Target credential override! (action = {0})", runParams.ActionDummy.ToStringD());
        }
        else
        {
          result = configCtx.GetEntity<UserCredentials>(id);
        }
      }
      return result;
    }

    /// <summary>
    /// The lock makes DoGetResults run at most once, and later callers get the cached JobControl. A
    /// cancelled job returns _Job itself without calling DoGetResults.
    /// </summary>
    public JobControl GetResults(ServiceEventLogger eventlog)
    {
      JobControl result = null;
      bool finishing = false;
      lock (_lock)
      {
        if (_finishedJob != null)
        {
          result = _finishedJob;
        }
        else
        {
          if (this.IsCanceled)
          {
            _finishedJob = _Job;
            result = _finishedJob;
          }
          else
          {
            _finishedJob = DoGetResults(_WorkEngineDir, eventlog);
            result = _finishedJob;
            finishing = true;
          }
        }
      }
      if (result != null)
      {
        result.Running = false;
        // Only the call that actually collected results reports a failure to the parent container,
        // so a fallback index advances once per failed job, not once per call.
        if (finishing && result.IsError)
        {
          notifyJobFailed();
        }
        return result;
      }
      return null;
    }

    /// <summary>
    /// Reports finished only on the second call after the runner started. The first call logs a
    /// delay and returns false, and the next clears RunnerRunning. SetFinished clears it at once.
    /// </summary>
    public bool CheckFinished()
    {
      if (RunnerRunning)
      {
        if (!_firstAsked)
        {
          _firstAsked = true;
          Log.DALVIREN.InfoFormat("[{0}] Job finished delay...", DbgName);
        }
        else
        {
          RunnerRunning = false;
        }
      }
      return !RunnerRunning;
    }
    public void SetFinished()
    {
      RunnerRunning = false;
    }

    public void Cancel(string message = "")
    {
      // Cancelling a job that is not running is only logged. CancelStart still runs and marks it
      // cancelled with an error.
      if (!RunnerRunning)
      {
        Log.DALVIREN.WarnFormat("Job to cancel '{0}' has already finished?!", this.DisplayName);
      }
      if (string.IsNullOrEmpty(message))
      {
        CancelStart("Running job cancelled.");
      }
      else
      {
        CancelStart("Running job cancelled: " + message);
      }
    }

    /// <summary>
    /// Intended for jobs not yet started. With ignore set, the job is closed without an error.
    /// </summary>
    public void CancelStarting(string message = "", bool ignore = false)
    {
      Log.DALVIREN.DbgAssertFormat(!RunnerRunning, "Job to skip '{0}' is already RunnerRunning?!", DisplayName);
      if (string.IsNullOrEmpty(message))
      {
        CancelStart("Job cancelled.", ignore);
      }
      else
      {
        CancelStart("Job cancelled: " + message, ignore);
      }
    }

    public void CancelAsync(string reason)
    {
      // Forwarded to the subclass only while the runner is running, using the engine directory set
      // by Start.
      if (RunnerRunning)
      {
        DoCancelAsync(_WorkEngineDir, reason);
      }
    }

    private string _WorkEngineDir;
    private CItem _Token;
    private CItem _Access;
    /// <summary>
    /// Guards _finishedJob so DoGetResults is called once even with concurrent GetResults callers.
    /// </summary>
    private readonly object _lock = new object();
    private JobControl _finishedJob;
    /// <summary>
    /// Set by the first CheckFinished call while running, and used to delay the finished report by
    /// one poll.
    /// </summary>
    private bool _firstAsked;

    protected abstract Process DoStart(string workdir, ITokenMgr tokmgr, CItem access, CItem token, ScriptItem script, string stagefile);
    protected abstract void DoCancelAsync(string workdir, string reason);
    protected abstract JobControl DoGetResults(string workdir, ServiceEventLogger eventlog);

    private static string _GetSRInstanceName(ILocalConfig localCtx)
    {
      return localCtx.MyLocalSettings.SRInstanceName;
    }
    protected virtual void SetInParams()
    {
      _Job.InParams = GetInParams(_MyRunParams);
    }

    /// <summary>
    /// Only parameter names are listed, each prefixed with "$" and placed on its own line. Example:
    /// keys a and b give "$a" and "$b" on separate lines; values are not included.
    /// </summary>
    public static string GetInParams(RunParams runParams)
    {
      IEnumerable<string> all = runParams.RawParams.Select(p => "$" + p.Key);
      return string.Join(Environment.NewLine , all);
    }

    protected virtual void SetInUser(UserCredentials effectiveUser)
    {
      SetInUser(_Job, effectiveUser);
    }

    /// <summary>
    /// Stores the credential on the job and sets InUser to its display name. With no credential it
    /// is empty for multi-target jobs, whose login users depend on targets. Otherwise it is the
    /// current process identity in parentheses.
    /// </summary>
    public static void SetInUser(JobControl job, UserCredentials effectiveUser, bool multitarget = false)
    {
      job.SetMyUsedUserCredentials(effectiveUser);

      if (effectiveUser != null)
      {
        job.InUser = effectiveUser.DisplayName;
        return;
      }
      else if (multitarget)
      {
        job.InUser = ""; // login users depend on targets
        return;
      }
      else
      {
        job.InUser = "(" + WinHelper.GetCurrentIdentityName("Service User") + ")";
      }
    }
  }
}
