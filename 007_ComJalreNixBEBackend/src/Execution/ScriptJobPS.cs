using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Diagnostics;

using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Shared.CredStore;

namespace Com.JalreNix.BE.Backend.Execution
{
  //######################## ScriptJobPS ########################

  /// <summary>
  /// Execution of Powershell scripts throu PS engine.
  /// </summary>
  internal class ScriptJobPS : ScriptJob
  {
    #region private fields

    private ParamChoices _ChoiceMgr; //MM_Choices muss hier vor Backend benutzt werden

    #endregion private fields

    #region PS Host strings

    public static readonly string debug             = "debug";
    public static readonly string verbose           = "verbose";
    public static readonly string SRXOutput         = "SRXOutput";
    public static readonly string SRXStagedExecution = "SRXStagedExecution";
    public static readonly string SRXSensitive      = "SRXSensitive";
    public static readonly string OutStrings        = "OutStrings";

    public static readonly string ReportWidthLarge  = "ReportWidthLarge";
    public static readonly string ReportSizeLarge   = "ReportSizeLarge";

    private static readonly string GENERIC_ERROR_RESULT1 = "<INIXml><total><mainerror>1</mainerror><mainreport>The PowerShell Host terminated unexpectedly (Engine";
    private static readonly string GENERIC_ERROR_RESULT2 = ").\r\n</mainreport></total></INIXml>";

    private static readonly string STAGE_MODE = "===> STAGE MODE <===> STAGE MODE <===> STAGE MODE <===" + Environment.NewLine;

    #endregion PS Host strings

    #region Constructor

    /// <summary>
    /// Constructor: Creates a new execution entry
    /// </summary>
    /// <param name="localConfig"></param>
    /// <param name="requestContext"></param>
    /// <param name="access"></param>
    /// <param name="token"></param>
    /// <param name="stamgr"></param>
    /// <param name="choiceMgr"></param>
    /// <param name="job"></param>
    /// <param name="runParams"></param>
    /// <param name="target"></param>
    /// <param name="parent"></param>
    private ScriptJobPS(ILocalConfig localConfig, RequestInfo requestContext, CItem access, CItem token, IStagingMgr stamgr, ParamChoices choiceMgr,
        JobControl job, RunParams runParams, TargetItem target, TargetContainer parent = null) :
        base(localConfig, requestContext, access, token, stamgr, job, runParams, target, parent)
    {
      _ChoiceMgr = choiceMgr;
    }

    #endregion Constructor

    #region Static methods

    #region CreateJobs

    /// <summary>
    /// Static factory method
    /// </summary>
    /// <param name="localConfig"></param>
    /// <param name="requestContext"></param>
    /// <param name="access"></param>
    /// <param name="token"></param>
    /// <param name="stamgr"></param>
    /// <param name="choiceMgr"></param>
    /// <param name="job"></param>
    /// <param name="runParams"></param>
    /// <returns></returns>
    public static List<ScriptJobPS> CreateJobs(ILocalConfig localConfig, RequestInfo requestContext, CItem access, CItem token, IStagingMgr stamgr, ParamChoices choiceMgr,
        JobControl job, RunParams runParams)
    {
      var retval = new List<ScriptJobPS>();

      _CreateJobs(runParams.Targets, retval, localConfig, requestContext, access, token, stamgr, choiceMgr, job, runParams);

      return retval;
    } //CreateJobs

    /// <summary>
    /// Recursive helper for CreateJobs. Calls itself for TargetContainer
    /// </summary>
    /// <param name="targets">relevant Targets list</param>
    /// <param name="requests">ScriptJobPS output list</param>
    /// <param name="localConfig"></param>
    /// <param name="requestContext"></param>
    /// <param name="access"></param>
    /// <param name="token"></param>
    /// <param name="stamgr"></param>
    /// <param name="choiceMgr"></param>
    /// <param name="job"></param>
    /// <param name="runParams"></param>
    /// <param name="parent"></param>
    private static void _CreateJobs(IEnumerable<TargetItem> targets, List<ScriptJobPS> requests,
         ILocalConfig localConfig, RequestInfo requestContext, CItem access, CItem token, IStagingMgr stamgr, ParamChoices choiceMgr,
         JobControl job, RunParams runParams,
         TargetContainer parent = null)
    {
      foreach (var target in targets)
      {
        if (target is TargetContainer)
        {
          var tc = target as TargetContainer;
          var childs = _ExtractTargets(localConfig, tc);
          Log.DALVIREN.InfoFormat("{0}: Extracting {1} to {2} targets", job.DisplayName, tc.ToStringD(), childs.Count);
          _CreateJobs(childs, requests, localConfig, requestContext, access, token, stamgr, choiceMgr,
              job, runParams, tc);
        }
        else
        {
          // Only the first job created uses the passed JobControl; every later target gets its own
          // JobControl derived from the first job.
          var lastJob = requests.FirstOrDefault();
          var job1 = lastJob != null ? lastJob.CreateJobControl() : job;

          var newJob = new ScriptJobPS(localConfig, requestContext, access, token, stamgr, choiceMgr, job1, runParams, target, parent);
          requests.Add(newJob);
        }
      }
    } //_CreateJobs

    /// <summary>
    /// Flatten out the target container. If OverwriteChildSettings, a coloring with the settings if container is performed
    /// </summary>
    /// <param name="localConfig"></param>
    /// <param name="tc"></param>
    /// <returns></returns>
    private static List<TargetItem> _ExtractTargets(ILocalConfig localConfig, TargetContainer tc)
    {
      var appenv = localConfig.LocalAppEnv;

      var childKids = _GetModeChilds(appenv, tc);

      // Without OverwriteChildSettings the children are returned as they are; with it, each child
      // is cloned first so the container's settings never change the shared child entities.
      if (!tc.OverwriteChildSettings)
        return childKids;

      //overwrite child settings with container settings. clone of children is mandatory
      var retval = new List<TargetItem>();
      foreach (TargetItem child in childKids)
      {
        retval.Add(_Overwrite(child, tc));
      }
      return retval;
    } //_ExtractTargets

    /// <summary>
    /// Checks the container mode and filters reachable clients if applicable. Adjusts the ContainerModeLastIdx if required.
    /// </summary>
    /// <param name="appenv"></param>
    /// <param name="tc"></param>
    /// <returns></returns>
    private static List<TargetItem> _GetModeChilds(AppEnv appenv, TargetContainer tc)
    {
      var mode = tc.ContainerMode;
      var childs = tc.GetMyContainedTargets().ToList();

      int lastIdx = tc.ContainerModeLastIdx;

      if (childs.Count <= 0)
        return childs;

      if (mode == TargetContainerMode.All || mode == TargetContainerMode.Fallback)
        return childs;

      // Random modes return exactly one child; the index stored on the container moves on for
      // every job created.
      if (mode == TargetContainerMode.RandomIdx || mode == TargetContainerMode.RandomConn)
      {
        if (mode == TargetContainerMode.RandomIdx)
        {
          // RandomIdx advances round-robin; an index past the end is reset to 0 below, e.g. 3
          // children at index 2 go to 3, then 0.
          tc.ContainerModeLastIdx++;
        }
        else if (mode == TargetContainerMode.RandomConn)
        {
          var connChilds = childs.Where(child => child is TargetConnection).Cast<TargetConnection>().ToList();
          // Reachability is checked only when every child is a connection; mixed lists keep the
          // stored index.
          if (connChilds.Count == childs.Count)
          {
            tc.ContainerModeLastIdx = _SelectTarget(appenv, connChilds, tc.ContainerModeLastIdx);
          }
        }
        var chosen = childs.ElementAtOrDefault(tc.ContainerModeLastIdx);
        // An index beyond the list wraps to the first child; chosen is never null here, because
        // the list is not empty.
        if (chosen == null)
        {
          tc.ContainerModeLastIdx = 0;
          chosen = childs.ElementAtOrDefault(tc.ContainerModeLastIdx);
        }
        Log.DALVIREN.InfoFormat("[{0}] ContainerMode '{1}' selecting {2} -> {3}: {4}", tc.ToStringD(), mode, lastIdx, tc.ContainerModeLastIdx, chosen.ToStringD());
        return Utils.AsList(chosen).ToList();
      }
      Log.DALVIREN.DbgAssertFormat("[{0}] Unexpected ContainerMode '{1}'", tc.ToStringD(), mode);
      return childs;
    } //_GetModeChilds

    /// <summary>
    /// Selects the next working target starting at idx. performs ping checks
    /// </summary>
    /// <param name="appenv"></param>
    /// <param name="childs"></param>
    /// <param name="idx"></param>
    /// <returns></returns>
    private static int _SelectTarget(AppEnv appenv, List<TargetConnection> childs, int idx)
    {
      //get ini timeout
      int timeoutMS = (int)appenv.INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.PingTimeoutMS, AppStrings.PingTimeoutMSDefault);
      // A timeout of zero or less turns the ping checks off and keeps the current index.
      if (timeoutMS <= 0)
        return idx;

      //check wanted target
      int maxTimeMS = Math.Min(2000, 4 * timeoutMS);
      ASRuntime asrt = new ASRuntime();
      if (_CheckTarget(childs.ElementAtOrDefault(idx), timeoutMS))
        return idx;

      //iterate through others
      for (int i = 0; i < childs.Count; i++)
      {
        if (i != idx)
        {
          // The time limit is checked before each further ping, so the last ping can run up to one
          // timeout past the limit.
          if (asrt.Elapsed > TimeSpan.FromMilliseconds(maxTimeMS))
            break; //we have stopped too long

          if (_CheckTarget(childs.ElementAtOrDefault(i), timeoutMS))
            return i;
        }
      }
      //return to default on failure
      return idx;
    } //_SelectTarget

    /// <summary>
    /// Checks wether the remote machine is reachable or not
    /// </summary>
    /// <param name="target"></param>
    /// <param name="timeoutMS"></param>
    /// <returns></returns>
    private static bool _CheckTarget(TargetConnection target, int timeoutMS)
    {
      if (target == null)
        return false;

      string compsel = target.ComputerName;
      // Local execution counts as reachable without a ping.
      if (target.IsLocalExecution())
        return true;

      if (string.IsNullOrEmpty(compsel))
        return false;

      //ping 
      var state = NetworkInfo.DoPing(compsel, timeoutMS);
      Log.DALVIREN.InfoFormat("Ping {0}: {1}", compsel, state.Message);
      return state.Status == NetworkInfo.ErrorStatus.Ok;
    } //_CheckTarget

    /// <summary>
    /// Clone a target, adjust DisplayName, DefaultUser and SessionOptions and overwrite settings on it with the containers settings
    /// </summary>
    /// <param name="child"></param>
    /// <param name="tc"></param>
    /// <returns></returns>
    private static TargetItem _Overwrite(TargetItem child, TargetContainer tc)
    {
      // The clone is a zombie copy, so changing its name, credential and session options leaves
      // the configured child untouched.
      var tif = BaseEntity.CloneToZombie(child, true, true);
      var conn = tif as TargetConnection;
      tif.DisplayName = tif.DisplayName + " (" + tc.DisplayName + ")";
      tif.MyDefaultUserCredential_ID = tc.MyDefaultUserCredential_ID;
      tif.SessionOptionsINI = tc.SessionOptionsINI;

      if (conn != null)
      {
        conn.TargetKind = tc.TargetKind;
        conn.PSAuth = tc.PSAuth;
        conn.PSConfigName = tc.PSConfigName;
        conn.UriApplicationName = tc.UriApplicationName;
        conn.UseSSL = tc.UseSSL;
      }
      return tif;
    } //_Overwrite

    /// <summary>
    /// Generate the remoting uri for a target. result is always a url!
    /// </summary>
    /// <param name="target"></param>
    /// <param name="uriapp"></param>
    /// <returns></returns>
    private static string _CreateRemotingUri(TargetConnection target, string uriapp = null)
    {
      // RunAs, impersonation and SSH targets use no WinRM URI, so the result is empty for them.
      if (target.IsLocalRunAs() || target.IsLocalImpersonate())
        return "";

      if (target.TargetKind == ConnectionTypes.Ssh)
        return "";

      if (string.IsNullOrEmpty(uriapp))
        uriapp = target.UriApplicationName;

      // An application name that already holds a scheme is taken as the complete URI.
      if (uriapp.Contains("://"))
        return uriapp;

      Log.DALVIREN.DbgAssertFormat(!target.IsLocalExecution() || target.IsLocalLoopback(),
          "Internal Error: local target {0} has no URI!", target.ToStringD());
      string appname = "WSMAN";
      if (!string.IsNullOrEmpty(uriapp))
        appname = uriapp;

      var scheme = target.UseSSL ? "https" : "http";
      var port = target.Port;
      if (port == 0)
      {
        port = target.UseSSL ? 5986 : 5985;
      }
      var uri = string.Format("{0}://{1}:{2}/{3}", scheme, target.ComputerName, port, appname);
      return uri;
    } //_CreateRemotingUri

    #endregion CreateJobs

    #region DoCancel

    /// <summary>
    /// Cancel the exection async: Create the cancel file in the working directory and log an execution error
    /// </summary>
    /// <param name="workdir"></param>
    /// <param name="reason"></param>
    protected override void DoCancelAsync(string workdir, string reason)
    {
      AddErrorMessage(_Job, reason);
      string cancelfile = Path.Combine(workdir, _CANCELFILE);
      try
      {
        // The cancel file is the signal that the host polls for; it is created only once and never
        // overwritten.
        if (!File.Exists(cancelfile))
          File.CreateText(cancelfile).Close();
      }
      catch (Exception ex)
      {
        Log.DALVIREN.ErrorFormat(ex, "Failed to create Cancel file ({0})", cancelfile);
      }
    } //DoCancelAsync

    #endregion DoCancel

    #region DoStart

    /// <summary>
    /// Deletes all old files
    /// </summary>
    /// <param name="workdir"></param>
    /// <returns></returns>
    private static string _Cleanup(string workdir)
    {
      var request2 = Path.Combine(workdir, _REQUESTXML2);
      try
      {
        var srxreportfile = Path.Combine(workdir, _REPORTFILE);
        if (File.Exists(srxreportfile))
        {
          Log.DALVIREN.WarnFormat("Renaming report file: {0}", srxreportfile);
          // The old report is kept as a .bck.log copy, so a later run's missing report is never
          // mixed up with an old one.
          var bckname = Path.ChangeExtension(srxreportfile, ".bck.log");
          File.Copy(srxreportfile, bckname, true);
          File.Delete(srxreportfile);
        }

        if (File.Exists(request2))
        {
          Log.DALVIREN.WarnFormat("Request file found, deleting: {0}", request2);
          File.Delete(request2);
        }
      }
      catch (Exception ex)
      {
        Log.DALVIREN.ErrorFormat(ex, "Exception cleaning up engine request/response files - ignore: {0}.", workdir);
      }
      return request2;
    } //_Cleanup

    /// <summary>
    /// Adjust the payload of the request (script, function, command, dummy)
    /// </summary>
    /// <param name="req"></param>
    /// <param name="executingAction"></param>
    /// <param name="officialContext"></param>
    /// <param name="script"></param>
    /// <param name="stagefile"></param>
    private static void _SetSRXPayload(SRXRequest req, ActionContext executingAction,
        ICfgContext officialContext, ScriptItem script, string stagefile)
    {
      var profilescripts = executingAction.GetZombieProfileScripts(officialContext.MyJobCtx).Select(p => p.CallableName).ToList();

      var scriptref = script as ScriptRef;
      // Functions have no working directory, so the staged file is loaded as a profile script and
      // the function is called by name.
      if (script is ScriptFunction) //for Functions, we have no working directory - so we add all referenced scripts to profiles list
      {
        var callable = scriptref.CallableName;
        profilescripts.Add(stagefile);
        req.pldSRXPayload = callable;
        req.pldSRXPayloadKind = PayloadKind.PSFunction;
      }
      else if (script is PSScript)
      {
        req.pldSRXPayload = stagefile;
        req.pldSRXPayloadKind = PayloadKind.PSScript;
      }
      else if (scriptref != null) //commands, referenced PS scripts or functions
      {
        var callable = scriptref.CallableName;
        req.pldSRXPayload = callable;
        req.pldSRXPayloadKind = PayloadKind.Command;
      }
      else
      {
        var stdcmd = "Test-SRXTarget";
        req.pldSRXPayload = stdcmd;
        req.pldSRXPayloadKind = PayloadKind.SRXDummy;
      }
      // The profile list goes into the request only when it has entries.
      if (profilescripts.Count > 0)
      {
        ModelHelper.SetStrCollProp(req, SRXRequest.SchemaProperties.pldSRXProfile, profilescripts, ",");
      }
    } //_SetSRXPayload

    /// <summary>
    /// Adjust the effective target (incl. user) to the real runtime settings, adjusting username, credman key & remoting uri
    /// </summary>
    /// <param name="requestCtx"></param>
    /// <param name="effectiveTarget"></param>
    /// <param name="effectiveUser"></param>
    /// <param name="executingAction"></param>
    /// <returns></returns>
    private static TargetItem _SetSRXEffectiveTarget(EntityContext requestCtx, TargetItem effectiveTarget, UserCredentials effectiveUser, ActionContext executingAction)
    {
      var myTarget = BaseEntity.CloneToContext(effectiveTarget, requestCtx, true);
      if (effectiveUser != null)
      {
        myTarget.SRXRemotingUser = effectiveUser.Username;
        myTarget.SRXRemotingCred = effectiveUser.CredManKey;
      }

      if (effectiveTarget is TargetServices)
        return myTarget;

      TargetConnection conn = myTarget as TargetConnection;
      if (!Log.DALVIREN.DbgAssertFormat(conn != null, "Warning: Unexpected Target type: {0}", myTarget.ToStringD()))
        return myTarget;

      // Remote or loopback connections take the action's auth, configuration name, URI and
      // implicit remoting settings; purely local targets keep theirs.
      if (!conn.IsLocalExecution() || conn.IsLocalLoopback())
      {
        // Negotiate on the action counts as "not set", so it never replaces the auth configured on
        // the target.
        if (executingAction.PSAuth != AuthMethod.Negotiate) //dont overwrite Negotiate
        {
          conn.PSAuth = executingAction.PSAuth;
        }
        if (!string.IsNullOrEmpty(executingAction.PSConfigName))
        {
          // The action's configuration name is used only when it is set, with no fallback to the
          // target.
          conn.PSConfigName = executingAction.PSConfigName; //no fallback as TargetItems don't must not have that setting a priori
        }
        var uri = executingAction.UriApplicationName;
        myTarget.SRXRemotingURI = _CreateRemotingUri(conn, uri);

        if (executingAction.ImplicitRemoting) //overwrite imp remoting: use action instead of target?
        {
          conn.ImplicitRemoting = true;
          conn.ImplicitNoImport = !executingAction.ImplicitWithImport;
          // Imports are copied only when ImplicitWithImport is set; otherwise ImplicitNoImport is
          // true and the imports stay as they are.
          if (executingAction.ImplicitWithImport)
          {
            conn.ImplicitImports = executingAction.ImplicitImports;
          }
        }
      }
      return conn;
    } //_SetSRXEffectiveTarget

    private static bool _IsLocalRunAs(TargetItem target)
    {
      if (target == null || !(target is TargetConnection))
        return false;

      TargetConnection conn = target as TargetConnection;
      return conn != null && conn.IsLocalRunAs();
    }

    /// <summary>
    /// Transfer a target to a new request entity context, optionally replacing the credential
    /// </summary>
    /// <param name="requestCtx"></param>
    /// <param name="target"></param>
    /// <param name="cred"></param>
    /// <returns></returns>
    private static TargetConnection _TransferTarget(EntityContext requestCtx, TargetConnection target, UserCredentials cred)
    {
      var myTarget = BaseEntity.CloneToContext(target, requestCtx, true);
      if (cred != null)
      {
        myTarget.SRXRemotingUser = cred.Username;
        myTarget.SRXRemotingCred = cred.CredManKey;
      }
      myTarget.SRXRemotingURI = _CreateRemotingUri(myTarget);
      return myTarget;
    } //_TransferTarget

    /// <summary>
    /// Evaluate the via hosts for the target and create a jump chain in the request
    /// </summary>
    /// <param name="srccfg"></param>
    /// <param name="requestCtx"></param>
    /// <param name="engine"></param>
    /// <param name="srcTarget"></param>
    /// <param name="destTarget"></param>
    /// <param name="p_requireTokens"></param>
    /// <param name="p_requireCredMan"></param>
    /// <param name="firstSrcTarget"></param>
    /// <returns></returns>
    private static List<TargetItem> _TransferViaTargets(ICfgContext srccfg, EntityContext requestCtx, int engine, TargetItem srcTarget, TargetItem destTarget,
        ref bool p_requireTokens, ref bool p_requireCredMan, out TargetItem firstSrcTarget)
    {
      firstSrcTarget = srcTarget;
      List<TargetItem> viaHosts = new List<TargetItem>();
      List<TargetItem> transVias = new List<TargetItem>();

      var jumpid = firstSrcTarget.MyViaTarget_ID;
      while (jumpid != WellKnownIDs.NullID)
      {
        var viaTarget = srccfg.GetEntity<Target>(jumpid);
        if (viaTarget == null)
        {
          Log.DALVIREN.WarnFormat("[Engine {0}] Invalid via host: {1} points to {2}!", engine, firstSrcTarget.ToStringD(), jumpid);
          return null;
        }

        // A via host seen before in this chain means a loop; returning null makes the caller
        // cancel the start.
        if (viaHosts.Contains(viaTarget)) //prevent circ ref
        {
          Log.DALVIREN.WarnFormat("[Engine {0}] Via host list loop detected: {1} points to {2}!", engine, firstSrcTarget.ToStringD(), viaTarget.ToStringD());
          return null;
        }
        viaHosts.Add(viaTarget);

        var viaUser = viaTarget.MyDefaultUserCredential;
        if (!_IsLocalRunAs(viaTarget))
        {
          _MayRequireFlags(viaUser, ref p_requireTokens, ref p_requireCredMan); //cover special logon cases which are not local runas
        }

        Log.DALVIREN.WarnFormat("[Engine {0}] Adding via host '{1}' ({2})...", engine, viaTarget.ToStringD(), viaUser != null ? viaUser.CredManKey : "");
        var viaTif = _TransferTarget(requestCtx, viaTarget, viaUser);
        // Each cloned via host becomes the jump host of the previous hop, so the request holds the
        // chain target -> via1 -> via2.
        destTarget.MyViaTarget_ID = viaTif.ID;
        transVias.Add(viaTif);
        destTarget = viaTif;

        firstSrcTarget = viaTarget; //load next jump
        jumpid = viaTarget.MyViaTarget_ID;
      }
      // The list is reversed so that the outermost jump host comes first and the host walks the
      // chain from there.
      transVias.Reverse(); //cover they jump checks are starting in ws1
      return transVias;
    } //_TransferViaTargets

    /// <summary>
    /// Get the credential referenced by a PSCredential parameter value
    /// </summary>
    /// <returns></returns>
    private static UserCredentials _GetCredExport(ICfgContext configCtx, ScriptValue val)
    {
      var paramref = val.ValObj as ParamCredentialRef;
      var cred = paramref != null ? paramref.MyUserCredential : ParamCredentialRef.GetRefValue(configCtx.MyJobCtx, val.Value);
      if (cred == null)
      {
        Log.DALVIREN.WarnFormat("PSCredential parameter '{0}' with value '{1}' does not reference a credential!", val.Name, val.Value);
      }
      return cred;
    } //_GetCredExport

    /// <summary>
    /// Set the flags to the required settings
    /// </summary>
    /// <param name="cred"></param>
    /// <param name="p_requireTokens"></param>
    /// <param name="p_requireCredMan"></param>
    private static void _SetRequireFlags(UserCredentials cred, ref bool p_requireTokens, ref bool p_requireCredMan)
    {
      // Tokens are always needed here, even without a credential; CredMan use is also marked only
      // for CredMgr-stored credentials.
      p_requireTokens = true;
      if (cred != null)
      {
        if (cred.StoreMode == PwdSource.PwdServer)
        {
          Log.DALVIREN.DbgAssertFormat(WellKnownStrings.HasSlot(cred.CredManKey, "ASRV", null), "Unexpected missing PwdServer CredManKey prefix of {0}: '{1}'", cred.ToStringD(), cred.CredManKey);
        }
        else if (cred.StoreMode == PwdSource.CredMgr)
        {
          p_requireCredMan = true;
        }
      }
    } //_SetRequireFlags

    /// <summary>
    /// Set the flags to the required settings if required, otherwise keeps settings
    /// </summary>
    /// <param name="cred"></param>
    /// <param name="p_requireTokens"></param>
    /// <param name="p_requireCredMan"></param>
    private static void _MayRequireFlags(UserCredentials cred, ref bool p_requireTokens, ref bool p_requireCredMan)
    {
      if (cred == null)
        return;

      // Unlike _SetRequireFlags, the flags are set only for credentials stored by the password
      // server or the credential manager, so other stores leave them unchanged.
      if (cred.StoreMode == PwdSource.PwdServer || cred.StoreMode == PwdSource.CredMgr)
      {
        _SetRequireFlags(cred, ref p_requireTokens, ref p_requireCredMan);
      }
    } //_MayRequireFlags

    /// <summary>
    /// Transit the ScriptParameters to the request, create new SRXParams as needed. Target use duplicate targets, CredentialRef uses username 
    /// if not disabled. If a CredentialRef leads to PwdServer or CredMan mode, the flags are set accordingly.
    /// </summary>
    /// <param name="req">request for the new parameters</param>
    /// <param name="officialContext">config for call context to the params, taken from UI/transfer</param>
    /// <param name="p_requireTokens"></param>
    /// <param name="p_requireCredMan"></param>
    private static List<string> _SetSRXParams(RequestInfo requestContext, SRXRequest req, ServiceEventLogger eventLogger,
        ActionContext executingAction, RunParams myRunParams, ICfgContext officialContext,
        ref bool p_requireTokens, ref bool p_requireCredMan)
    {
      var retval = new List<string>();

      var requestCtx = req.GetContext();

      //alphetize request parameters to cover the unlikely case that someone uses two differently written params 
      //for the same variable with different priorities; this way we at least have a predictable behavior!

      var myvalues1 = myRunParams.RawParams.Values.ToList();
      // Sorting gives a fixed order, so duplicate spellings of the same variable always resolve
      // the same way.
      myvalues1.Sort(ScriptValue.ScriptValueCompare);
      var myvalues = myvalues1;

      string ParamSetChoice = RunOptionsHelper.getParamSetOrEmpty(myRunParams.Options);
      foreach (var scriptvalue in myvalues)
      {
        var name = scriptvalue.Name;

        // A parameter without a name or definition is skipped; only in debug mode is the note
        // added to the display list.
        if (string.IsNullOrWhiteSpace(name) || scriptvalue.Param == null)
        {
          //Ignore empty variable names - can not happen, but to be save in case of problems to create valid request XML
          var srxparamentry = string.Format("Ignoring invalid parameter '{0}'", name);
          Log.DALVIREN.WarnFormat("{0} for job '{1}'.", srxparamentry, req.DisplayName);
          if (AppEnv.DebugMode)
          {
            retval.Add(srxparamentry + ".");
          }
          if ((requestContext.Source == ExecutionSource.Connector || requestContext.Source == ExecutionSource.Command) && eventLogger != null)
          {
            eventLogger.WConnectorExecute(executingAction, srxparamentry, requestContext.Conn);
          }
        }
        else if (!string.IsNullOrEmpty(scriptvalue.Param.LIST_ParamSetFilter) && !string.IsNullOrEmpty(ParamSetChoice) && !ModelHelper.ParameterSetContains(ParamSetChoice, scriptvalue.Param, ScriptParameter.SchemaProperties.LIST_ParamSetFilter))
        {
          var sFilters = StrHelper.RemoveLinebreaks(scriptvalue.Param.LIST_ParamSetFilter, " ");
          var debugmessage = $"${name}: ignored - ParameterSet '{ParamSetChoice}' different from '{sFilters}'";
          Log.DALVIREN.DebugFormat("Job {0}: Parameter {1}", req.DisplayName, debugmessage);
          if (AppEnv.DebugMode)
          {
            retval.Add(debugmessage);
          }
        }
        else
        {
          var paramtype = scriptvalue.Param.ParamType;
          var hidden = scriptvalue.Param.HasDALVIRENDisplayFlag(DALVIRENDisplayAttributes.Hide);
          var isArray = scriptvalue.Param.IsArray;
          DateTime? dateConv = null;
          // The date is parsed once and used both for the display text and the date-only value
          // below.
          if (paramtype == ParamType.DateTimePicker && !isArray)
          { dateConv = _TryParseDateTime(scriptvalue.Value); }

          //predetermined display value if possible
          var valdis = "$" + name + " = ";
          if (hidden)
            valdis += "<hidden>";
          else if (paramtype == ParamType.DateTimePicker)
            valdis += dateConv != null ? _DateTimeDisplayValue(scriptvalue, dateConv.Value) : scriptvalue.Value;
          else if (paramtype == ParamType.Hashtable)
            valdis += "<Hashtable>";
          else if (paramtype == ParamType.PSCustomObject)
            valdis += "<PSCustomObject>";
          else if (paramtype == ParamType.PSSessionTarget || paramtype == ParamType.PSSessionCoded)
            valdis += _SessionDisplayValue(scriptvalue);
          else
            valdis += scriptvalue.Value;
          retval.Add(valdis);

          // Arrays skip the type-specific handling and send the raw value, with empty as $null.
          if (isArray)
          {
            var stVal = _KeepRaw(scriptvalue);
            _RequestXMLAddParameter(requestCtx, name, paramtype, stVal, hidden, isArray);
            continue;
          }

          switch (paramtype)
          {
            case ParamType.CodedList:
              {
                var stVal = _KeepRaw(scriptvalue);
                _RequestXMLAddParameter(requestCtx, name, paramtype, stVal, hidden);
                break;
              }
            case ParamType.PSSessionTarget:
            case ParamType.PSSessionCoded:
              {
                TargetConnection remConn;
                var sparam = scriptvalue.ValObj as ParamTargetRef;
                if (sparam != null) { remConn = sparam.MyTarget; }
                else { remConn = ParamTargetRef.GetRefValue(officialContext.MyJobCtx, scriptvalue.Value); }

                if (remConn == null)
                {
                  Log.DALVIREN.WarnFormat("Can't set session parameter '{0}': No target specified!", name);
                  break;
                }
                // Session parameters accept only a single remote connection with no jump host;
                // failing any check logs and sends no parameter.
                if (!Log.DALVIREN.DbgAssertFormat(!(remConn is TargetContainer), "Can't set session parameter '{0}': Unexpected target type: '{1}'", name, remConn.ToStringD()))
                {
                  remConn = null;
                  break;
                }
                if (!Log.DALVIREN.DbgAssertFormat(remConn.TargetKind != ConnectionTypes.Local, "Can't set session parameter '{0}': Unexpected target type: '{1}'", name, remConn.ToStringD()))
                {
                  remConn = null;
                  break;
                }
                if (!Log.DALVIREN.DbgAssertFormat(remConn.MyViaTarget_ID == WellKnownIDs.NullID, "Can't set session parameter '{0}': Jump host configured: '{1}'", name, remConn.ToStringD()))
                {
                  remConn = null;
                  break;
                }

                var remUser = remConn.MyDefaultUserCredential; //we don't care for session target param...?)

                var reqParam = _RequestXMLAddParameter(requestCtx, name, paramtype, scriptvalue.Value, hidden);
                reqParam.prmTargetValue = _TransferTarget(requestCtx, remConn, remUser);
                _MayRequireFlags(remUser, ref p_requireTokens, ref p_requireCredMan);
                break;
              }
            case ParamType.Credential: //Credential ists als Parameter nur als Referenz auf Target-Element bekannt, nicht Direktspeicherung
              {
                var stVal = scriptvalue.Value;
                var cred = _GetCredExport(officialContext, scriptvalue);

                // A credential marked NoExport is never passed as a parameter.
                if (cred != null && cred.NoExport)
                {
                  Log.DALVIREN.WarnFormat("Can't set PSCredential parameter '{0}' to value '{1}': UserCredential does not allow parameter export!", name, stVal);
                  break;
                }
                // A resolved credential must come from the password server or the credential
                // manager; an unresolved value must be empty or a slot usable with a token.
                var badForParam = cred != null ? (cred.StoreMode != PwdSource.PwdServer && cred.StoreMode != PwdSource.CredMgr) : !string.IsNullOrEmpty(stVal) && !WellKnownStrings.MaySlotUseToken(stVal);
                if (!Log.DALVIREN.DbgAssertFormat(!badForParam, "Can't set PSCredential parameter '{0}': Unexpected cred type: '{1}'", name, stVal))
                {
                  break;
                }

                _RequestXMLAddParameter(requestCtx, name, paramtype, stVal, hidden);
                _SetRequireFlags(cred, ref p_requireTokens, ref p_requireCredMan);
                break;
              }
            case ParamType.Boolean:
              {
                var stVal = scriptvalue.Value;
                // Empty or "$false" (any case) becomes $null, so a switch is only passed when it
                // is true.
                if (string.IsNullOrEmpty(stVal) || stVal.Equals("$false", StringComparison.OrdinalIgnoreCase))
                { stVal = "$null"; } //false->$null
                _RequestXMLAddParameter(requestCtx, name, paramtype, stVal, hidden);
                break;
              }
            case ParamType.DateTimePicker:
              {
                var bShowDateOnly = scriptvalue.Param.HasDALVIRENDisplayFlag(DALVIRENDisplayAttributes.LongDateValue);
                // Date-only parameters send "yyyy-MM-dd" taken from the parsed value without a
                // local-time shift; otherwise the raw text is sent.
                var stVal = dateConv != null && bShowDateOnly ? dateConv.Value.Date.ToString("yyyy-MM-dd") : scriptvalue.Value;
                if (string.IsNullOrEmpty(stVal))
                { stVal = "$null"; } //empty->$null
                _RequestXMLAddParameter(requestCtx, name, paramtype, stVal, hidden);
                break;
              }
            default: //text, integer, code, hashmap
              {
                var stVal = _KeepRaw(scriptvalue);

                _RequestXMLAddParameter(requestCtx, name, paramtype, stVal, hidden);
                break;
              }
          }
        }
      }
      return retval;
    } //_SetSRXParams

    /// <summary>
    /// Set $null as needed instead of empty
    /// </summary>
    /// <param name="val"></param>
    /// <returns></returns>
    private static string _KeepRaw(ScriptValue val)
    {
      var stVal = val.Value;
      // Empty values become the literal $null, so the host never receives an empty string as a
      // value.
      if (string.IsNullOrEmpty(stVal)) { stVal = "$null"; }
      return stVal;
    } //_KeepRaw

    /// <summary>
    /// Display value for remote target
    /// </summary>
    /// <param name="val"></param>
    /// <returns></returns>
    private static string _SessionDisplayValue(ScriptValue val)
    {
      var sval = val.ValObj as ParamTargetRef;
      return sval == null || sval.MyTarget == null ? "<Session>" : string.Format("<Session to '{0}'>", ScriptJob.GetTargetName(sval.MyTarget));
    }

    /// <summary>
    /// Try parsing as ISO-UTC date time and then invariant
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    private static DateTime? _TryParseDateTime(string value)
    {
      DateTime dateVal;
      var styles = DateTimeStyles.AllowWhiteSpaces;

      //general expectation here is ISO-UTC!
      var bOK = DateTime.TryParseExact(value, "u", DateTimeFormatInfo.InvariantInfo, styles, out dateVal);
      if (!bOK)
      {
        //if needed, just try diverse parsings to get a DT object
        bOK = DateTime.TryParse(value, DateTimeFormatInfo.InvariantInfo, styles, out dateVal);
      }
      if (!bOK)
      { return null; }
      return dateVal;
    } //_TryParseDateTime

    /// <summary>
    /// Get the right display value, DateOnly or DateTime
    /// </summary>
    /// <param name="val"></param>
    /// <param name="dateval"></param>
    /// <returns></returns>
    private static string _DateTimeDisplayValue(ScriptValue val, DateTime dateval)
    {
      var bShowDateOnly = val.Param.HasDALVIRENDisplayFlag(DALVIRENDisplayAttributes.LongDateValue);
      if (bShowDateOnly)
      {
        // Display uses local time, so a UTC value near midnight can show a different date than the
        // one sent to the script.
        return dateval.ToLocalTime().ToString("yyyy-MM-dd"); //only date
      }
      return dateval.ToLocalTime().ToString("s"); //including time in ISO-style
    } //_DateTimeDisplayValue

    private static SRXParam _RequestXMLAddParameter(EntityContext requestCtx, string name, ParamType type, string value, bool hidden, bool array = false)
    {
      var param = requestCtx.CreatePublishedEntity<SRXParam>();
      param.DisplayName = name;
      param.prmName = name;
      param.prmType = type;
      param.prmHidden = hidden;
      param.prmArray = array;
      param.prmValue = value;
      return param;
    } //_RequestXMLAddParameter

    /// <summary>
    /// Adjusts the required request settings
    /// </summary>
    /// <param name="req"></param>
    /// <param name="executingAction"></param>
    /// <param name="effectiveTarget"></param>
    private static void _SetSRXRequest(RequestInfo requestContext, SRXRequest req, ActionContext executingAction, TargetItem effectiveTarget, RunParams myRunParams)
    {
      List<string> imports = new List<string>();
      _AddValue(imports, executingAction.ImportModules);
      var o365target = effectiveTarget as TargetO365;
      if (o365target != null)
      {
        if (o365target.ConnectAzureRM)
          _AddValue(imports, o365target.ARMModule);
        if (o365target.ConnectAADOnline)
          _AddValue(imports, o365target.AADModule);
        if (o365target.ConnectMSOnline)
          _AddValue(imports, o365target.MSModule);
        if (o365target.ConnectSPOnline)
          _AddValue(imports, o365target.SPModule);
        if (o365target.ConnectSBOnline)
          _AddValue(imports, o365target.SBModule);
        if (o365target.ConnectEXO2)
          _AddValue(imports, o365target.EXO2Module);
      }
      var codedtarget = effectiveTarget as TargetCoded;
      if (codedtarget != null)
      {
        _AddValue(imports, codedtarget.CodedModule);
      }
      if (imports.Count > 0)
      {
        var sImports = string.Join(",", imports);
        req.srxSRXImports = sImports;
      }

      req.srxSRXSnapIns = StrHelper.GetTrimmed(executingAction.AddPSSnapIns, "");

      if (executingAction.TimeoutSecs > 0)
      {
        req.srxSRXTimeoutSec = executingAction.TimeoutSecs;
      }

      // Without a request context no user, IP or filter values are set.
      if (requestContext != null) //!==dalviren has no user and IP info
      {
        req.srxSRXStartedBy = StrHelper.GetTrimmed(requestContext.Owner, "");
        req.srxSRXStartedIP = StrHelper.GetTrimmed(requestContext.SourceIP, "");
        req.srxSRXFilterValue = StrHelper.GetTrimmed(myRunParams.SRXFilterValue, "");
      }
    } //_SetSRXRequest

    private static bool _AddValue(List<string> list, string value, string defaultmodule = "")
    {
      if (!string.IsNullOrEmpty(value)) { value = value.Trim(); }
      // Leading and trailing blanks are trimmed; blank values fall back to defaultmodule and are
      // skipped if that is blank too.
      if (string.IsNullOrEmpty(value)) value = defaultmodule.Trim();
      if (string.IsNullOrEmpty(value)) return false;

      list.Add(value);
      return true;
    } //_AddValue

    /// <summary>
    /// Calculate PS call options
    /// </summary>
    /// <param name="req"></param>
    /// <param name="p_debug"></param>
    private static void _SetSRXOptions(SRXRequest req, ActionContext executingAction, RunParams myRunParams, bool p_debug)
    {
      // Fixed at 1, so SRXOutput is always among the options.
      int outmode = 1;

      var options = new List<string>();
      if (p_debug)
        options.Add(debug);
      if (myRunParams.Verbose)
        options.Add(verbose);
      if (outmode != 0)
        options.Add(SRXOutput);
      if (myRunParams.UseStage)
        options.Add(SRXStagedExecution);
      if (!executingAction.Insensitive)
        options.Add(SRXSensitive);
      if (executingAction.MySelectionChoice_ID != WellKnownIDs.NullID)
        options.Add(OutStrings);
      if (executingAction.ReportWidthLarge)
        options.Add(ReportWidthLarge);
      if (executingAction.ReportSizeLarge)
        options.Add(ReportSizeLarge);

      req.optOptions = string.Join(",", options);
    }//_SetSRXOptions

    private static void _SetSRXToken(SRXRequest req, CItem access, ITokenMgr tokmgr, CItem token)
    {
      string problem = "";
      // A failed token lookup only logs a warning; the request still carries the serialized
      // result, which may be null.
      using (CItem tokenPlain = tokmgr != null ? tokmgr.GetToken(token, out problem) : null)
      {
        if (tokenPlain == null && !string.IsNullOrEmpty(problem))
        {
          Log.DALVIREN.WarnFormat("WARNING: Password Server will not be operational: {0}", problem);
        }
        req.srxToken = TokenStore.SerializeItem(tokenPlain, access.Password);
      }
    } //_SetSRXToken

    /// <summary>
    /// Do cleanups
    /// </summary>
    /// <param name="workdir"></param>
    /// <returns></returns>
    private static string _Prepare(string workdir)
    {
      var cancelfile = Path.Combine(workdir, _CANCELFILE);
      if (File.Exists(cancelfile))
      {
        Log.DALVIREN.WarnFormat("Old cancel file found, deleting: {0}", cancelfile);
        File.Delete(cancelfile);
      }
      var requestfile = Path.Combine(workdir, _REQUESTXML);
      if (File.Exists(requestfile))
      {
        Log.DALVIREN.WarnFormat("Old request file found, deleting: {0}", requestfile);
        File.Delete(requestfile);
      }
      return _Cleanup(workdir);
    } //_Prepare

    /// <summary>
    /// Start the job: Write Request XML, start process
    /// </summary>
    /// <param name="workdir"></param>
    /// <param name="tokmgr"></param>
    /// <param name="access"></param>
    /// <param name="token"></param>
    /// <param name="script"></param>
    /// <param name="stagefile"></param>
    /// <returns></returns>
    protected override Process DoStart(string workdir, ITokenMgr tokmgr, CItem access, CItem token, ScriptItem script, string stagefile)
    {
      // Deletes leftovers of an earlier run (cancel file, both request files, report file) before
      // the new request is written, so stale files cannot be read as this run's results.
      var request2 = _Prepare(workdir);

      //get combined settings, pass to xml
      var requestCtx = new EntityContext(Generated.ModelSchemaRegistry);
      var req = requestCtx.CreatePublishedEntity<SRXRequest>();
      req.jobID = _Job.MyContext_ID;
      req.jobTitle = DisplayName; //OK redundant - test before changing to jobname; also easier to read on executors' side
      req.DisplayName = DisplayName; //only zombie/serialization need it this time
      req.jobActionID = ExecutingAction.ID;
      req.jobContext = _ExecRoot;
      req.jobReason = _ExecReason;

      _SetSRXPayload(req, ExecutingAction, CurrentConfig, script, stagefile);

      // The target is cloned into the request context before the parameters are added; the via
      // chain is attached to this clone later.
      req.MyEffectiveTarget = _SetSRXEffectiveTarget(requestCtx, _EffectiveTarget, _EffectiveUser, ExecutingAction);

      //start with untransferred target, then don't loose user credential for RunAs
      bool requireTokens = false;
      bool requireCredMan = false;

      var curChoiceList = _SetSRXParams(RequestContext, req, _Eventlog, ExecutingAction, _MyRunParams, CurrentConfig, ref requireTokens, ref requireCredMan);
      // The display lines returned for the parameters become the job's input text; hidden values
      // show as <hidden>.
      _Job.InParams = string.Join(Environment.NewLine, curChoiceList);

      _SetSRXRequest(RequestContext, req, ExecutingAction, _EffectiveTarget, _MyRunParams);

      var p_debug = AppEnv.DebugMode;
      _SetSRXOptions(req, ExecutingAction, _MyRunParams, p_debug);

      // The job user's credential store drives the token and CredMan flags, except for local
      // RunAs, where the logon is done at process start.
      if (!_IsLocalRunAs(_EffectiveTarget))
        _SetRequireFlags(_EffectiveUser, ref requireTokens, ref requireCredMan);
      var effectiveTarget = _EffectiveTarget;
      var effectiveUser = _EffectiveUser;

      List<TargetItem> viaHosts = new List<TargetItem>();
      var viaChain = _EffectiveTarget.MyViaTarget_ID;
      if (viaChain != WellKnownIDs.NullID) //check if a via host chain exists to add
      {
        // Walks the jump chain from the effective target outward and links each cloned via host in
        // front of the previous one; on return effectiveTarget is the outermost via host, so its
        // default credential replaces the job user below.
        var vlist = _TransferViaTargets(CurrentConfig, requestCtx, Engine, _EffectiveTarget, req.MyEffectiveTarget,
          ref requireTokens, ref requireCredMan, out effectiveTarget);
        // A null list means a dangling via ID or a loop in the chain; the job is cancelled instead
        // of running with a partial chain.
        if (vlist == null) //returns null on error
          return CancelStart("Can't execute this target setting - via hosts chain is broken.", false);

        viaHosts.AddRange(vlist); //via jumps have first priority, not the main alias reference

        if (effectiveTarget != _EffectiveTarget)
        {
          effectiveUser = effectiveTarget.MyDefaultUserCredential;
        }
      }
      // The request's own target goes last, so viaHosts[0] is the first hop the host contacts, or
      // the target itself when there are no via hosts.
      viaHosts.Add(req.MyEffectiveTarget); //set own EntityContext
      var firstHost = viaHosts[0];

      // RunAs applies only when the host that actually starts is a local RunAs connection and a
      // user is known; a RunAs target without a user falls through to a normal process start.
      var isLocalRunAs = _IsLocalRunAs(effectiveTarget) && effectiveUser != null;
      // A RunAs process cannot reach the service account's credential manager entries, so CredMgr
      // parameters are refused, except for the built-in local execution target.
      if (isLocalRunAs && requireCredMan)
      {
        if (effectiveTarget.ID == WellKnownIDs.ID_TARGETITEM_LOCALEXECUTION)
          isLocalRunAs = false; //local button in RDP or httpserver is okay
        else
          return CancelStart("Can't use local [PSCredential] parameters for Process-Run-As execution!", false);
      }

      // In RunAs mode the logon happens at process start, so the first hop must not also carry a
      // remoting user and credential key.
      if (isLocalRunAs)
      {
        //RunAs-Mode: Clear remote CredSSP user name and Token. Credentials managed in StartProcessAsDALVIRENServiceUser
        firstHost.SRXRemotingUser = "";
        firstHost.SRXRemotingCred = "";
      }
      else if (effectiveUser != null) //empty user=SSO ignored
      {
        var firstConn = firstHost as TargetConnection;
        // Only with the INI switch, a loopback connection and Negotiate auth is the first hop
        // moved to CredSSP; any explicitly chosen auth method is left alone.
        if (firstConn != null && _LocalINI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.SRXLocalCredSSP, false) && firstConn.IsLocalLoopback() && firstConn.PSAuth == AuthMethod.Negotiate)
        {
          firstConn.PSAuth = AuthMethod.CredSSP;
        }
      }
      // The token is serialized only when a credential from the password server or the credential
      // manager was seen in the target, a via host or a parameter.
      if (requireTokens)
      {
        //send deserialized ScriptParameter (if exists: encode them with access)
        _SetSRXToken(req, access, tokmgr, token);
      }

      //always use the official target config for password server settings because we must consider changes in job params of the UI!
      //e.g. passwords that the user entered in the UI and that solely exist in the editorcache
      var pwcon = WellKnownIDs.GetPwdConnector(CurrentConfig.LocalConfig.LocalCtx);
      // The active password connector is copied into the request with its original ID, so
      // references to that ID still resolve in the host's request context.
      if (pwcon != null && pwcon.Active) //clone clean of jobctx
      {
        // Cloning gives a new ID, so the original ID is written back right after.
        BaseEntity.CloneToContext(pwcon, requestCtx, true).ID = pwcon.ID;
      }

      //requeststream and sending
      long srxSTDinput = 1;
      // RunAs processes get no redirected streams, so they always read the request from the file;
      // otherwise the INI chooses, with 1 (STDIN) as the default.
      srxSTDinput = isLocalRunAs ? 0 : _LocalINI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.SRXStdIN, srxSTDinput);

      string srxcmdarg = "";
      // With 0 the quoted request file path is the only argument; with STDIN in debug mode the
      // file is still written as a copy for inspection.
      if (srxSTDinput == 0)
      {
        _SaveRequestXML(requestCtx, request2); //needed for service
        srxcmdarg = "\"" + request2 + "\"";
      }
      else
      {
        if (p_debug)
        {
          srxcmdarg = "STD -debug";
          _SaveRequestXML(requestCtx, request2); //needed for service
        }
        else
        {
          srxcmdarg = "STD";
        }
      }

      // PowerShell Core is used when the action asks for it, when the action needs it at runtime,
      // or when the INI forces it.
      bool usecore = ExecutingAction.UsePSCore || ExecutingAction.RT_RequiresPSCore || _LocalINI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.SRXUseCore, false);
      string hostexe = AppStrings.MelnoDor;
      var codepath = _LocalCfg.LocalAppEnv.GetCodeFolder();
      var wpsfolder = Path.Combine(codepath, "WinPS");
      if (usecore)
      {
        var core = _LocalCfg.MyLocalSettings;
        var pwshPath = core.PwshInstallPath;
        req.srxPwshPath = pwshPath;
        Log.DALVIREN.WarnFormat("Using Powershell installed in: '{0}'", pwshPath);

        var sModDir = core.SRXCoreHost;
        hostexe = !string.IsNullOrEmpty(sModDir) ? sModDir : AppStrings.RalroTro;
      }
      // A Windows PowerShell host placed in the WinPS subfolder takes precedence over the one in
      // the code folder itself.
      if (!usecore && File.Exists(Path.Combine(wpsfolder, hostexe)))
      {
        codepath = wpsfolder;
      }
      codepath = Path.Combine(codepath, hostexe);
      // A missing host executable throws instead of cancelling, because the installation itself is
      // broken, not this job.
      if (!File.Exists(codepath))
      {
        Log.DALVIREN.ErrorFormat("!!!Fatal: {0} not properly installed - SRX PowerShell Host missing: {1}", AppStrings.Variant.ServiceName, codepath);
        throw new Exception(string.Format("{0} not properly installed - SRX PowerShell Host missing: {1}", AppStrings.Variant.ServiceName, codepath));
      }
      // A Core host built as a .dll is started through dotnet.exe with the quoted dll path put in
      // front of the original arguments, e.g. "\"C:\\code\\host.dll\" STD".
      if (usecore && hostexe.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
      {
        srxcmdarg = "\"" + codepath + "\" " + srxcmdarg;
        codepath = "dotnet"; //dotnet core PS is a dotnet.exe app
      }
      // With the SRXRunCmd switch set to 1 the host is wrapped in cmd.exe /c; a path with spaces
      // gets doubled quotes so cmd keeps it as one token.
      if (1 == _LocalINI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.SRXRunCmd, 0))
      {
        if (codepath.Contains(" "))
          codepath = "\"\"" + codepath + "\"\"";
        srxcmdarg = $"/c {codepath} {srxcmdarg}";
        codepath = @"C:\Windows\System32\cmd.exe";
      }

      var stageModeNote = _MyRunParams.UseStage ? " (STAGE MODE)" : "";
      var targetname = ScriptJob.GetTargetName(req.MyEffectiveTarget);
      Log.DALVIREN.InfoFormat("*** Engine {0}: Starting {1} '{2}'{3} as '{4}' on: {5}", Engine, DbgName, DisplayName, stageModeNote, _Job.InUser, targetname);

      Process proc = null;
      if (isLocalRunAs)
      {
        string unauthstring = "";
        var firsttarget = firstHost as Target;
        Log.DALVIREN.DbgAssertFormat(firsttarget != null, "Local RunAs requires local target, but it is {0} (from {1})!", firstHost, _EffectiveTarget.ToStringD());
        using (CItem item = GetRunAs(effectiveUser, tokmgr, out unauthstring))
        {
          if (item == null)
          {
            if (!string.IsNullOrEmpty(unauthstring))
            {
              unauthstring = "Reason: " + unauthstring;
            }
            return CancelStart(string.Format("Unable to start script as user '{0}': Failed to retrieve RunAs credential ({1}). {2}",
                effectiveUser.Username, effectiveUser.CredManKey, unauthstring), false);
          }

          var logonBatch = firsttarget.LogonBatch;
          proc = _RunAsLocal(_LocalINI, item, codepath, srxcmdarg, logonBatch, Engine, workdir, effectiveUser.DisplayName);
        }
      }
      else
      {
        ProcessStartInfo mystart = new ProcessStartInfo(codepath, srxcmdarg);
        mystart.ErrorDialog = false;
        mystart.WorkingDirectory = workdir;
        mystart.UseShellExecute = false;
        mystart.RedirectStandardOutput = true;
        mystart.StandardOutputEncoding = System.Text.Encoding.UTF8;
        mystart.RedirectStandardError = true;
        mystart.StandardErrorEncoding = System.Text.Encoding.UTF8;
        // Standard input is redirected only in STDIN mode; the request XML is written to it after
        // the process starts.
        if (srxSTDinput == 1)
        {
          mystart.RedirectStandardInput = true;
        }
        mystart.CreateNoWindow = true;
        Log.DALVIREN.WarnFormat("[Engine {0}] Running MelnoDor as '{1}': '{2} {3}'...", Engine, WinHelper.GetCurrentIdentityNameDbg(), codepath, srxcmdarg);
        proc = Process.Start(mystart);
      }

      // Output can only be subscribed for a process started here with redirected streams; RunAs
      // processes write only the report file.
      if (proc == null)
      {
        Log.DALVIREN.WarnFormat("[Engine {0}] MelnoDor process is NULL, can't subscribe to output: {1}", Engine, codepath);
      }
      else if (isLocalRunAs)
      {
        Log.DALVIREN.WarnFormat("[Engine {0}] MelnoDor process is RunAs, can't subscribe to output, can't use StdIN!", Engine);
      }
      else
      {
        _SubscribeProcOutput(proc, codepath);

        // If the host has already exited, writing to its standard input would fail, so the request
        // is sent only while it is still running.
        if (proc.HasExited)
        {
          Log.DALVIREN.WarnFormat("[Engine {0}] MelnoDor process exited unexpectedly with ExitCode '{1}': {2}", Engine, proc.ExitCode, codepath);
        }
        else if (srxSTDinput == 1)
        {
          _SendProcInput(proc, requestCtx);
        }
      }
      return proc;
    } //DoStart

    /// <summary>
    /// sending request by STDIN
    /// </summary>
    /// <param name="proc"></param>
    /// <param name="requestCtx"></param>
    private void _SendProcInput(Process proc, EntityContext requestCtx)
    {
      //UTF8 encoding string
      var writeresult = _WriteToString(requestCtx);

      // UTF-8 without BOM and with throwOnInvalidBytes; the writer is disposed right after
      // writing, which closes standard input so the host sees the end of the request.
      using (StreamWriter cinStreamWriter = new StreamWriter(proc.StandardInput.BaseStream, new UTF8Encoding(false, true)))
      {
        var peek = proc.StandardInput.Encoding;
        Log.DALVIREN.InfoFormat("[Engine {0}] Writing {1} characters XML as {2} to STDIN ({3} {4})...", Engine,
            writeresult.Length, cinStreamWriter.Encoding.EncodingName, peek.EncodingName, peek.CodePage);
        cinStreamWriter.WriteLine(writeresult);
        cinStreamWriter.Flush();
      }
    } //_SendProcInput

    private static string _WriteToString(EntityContext requestCtx)
    {
      SerializerXML dummySerializer = new SerializerXML("StdIN");
      StringBuilder stringBuilder = new StringBuilder();
      using (TextWriter myWriter = new StringWriter(stringBuilder))
      {
        dummySerializer.Open();
        dummySerializer.SaveEntities(requestCtx, myWriter, writePublishedOnly: false); //every entity
        dummySerializer.Close();
      }
      return stringBuilder.ToString();
    } //_WriteToString

    /// <summary>
    /// Start process as another user
    /// </summary>
    /// <param name="localINI"></param>
    /// <param name="item"></param>
    /// <param name="exepath"></param>
    /// <param name="args"></param>
    /// <param name="logon_batch"></param>
    /// <param name="engine"></param>
    /// <param name="workdir"></param>
    /// <returns></returns>
    private static Process _RunAsLocal(IINI localINI, CItem item, string exepath, string args, bool logon_batch, int engine, string workdir, string runasdisplay)
    {
      var domain = StrHelper.GetWinDomain(item.UserName);
      var user = StrHelper.GetWinUsername(item.UserName);

      //default: false
      bool logonProfile = localINI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.SRXLogonProfile, false);
      bool netCredentialsOnly = localINI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.SRXLogonNetOnly, false);
      string logonFlags = "";
      if (logonProfile)
      {logonFlags += " LOGON_WITH_PROFILE";}
      if (netCredentialsOnly)
      {logonFlags += " LOGON_NETCREDENTIALS_ONLY";}

      using (UserToken utok = new UserToken(domain, user, item.Password))
      {
        var sMode = localINI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.SRXImpersonate, 0);
        // Mode 3 skips the LogonUser check and uses only StartProcessWithLogon; modes 2 and 3
        // start the same way, and the other modes start with the logged-on token.
        if (sMode == 3)
        {
          Log.DALVIREN.WarnFormat("[Engine {0}] Running MelnoDor as '{1}': user '{2}' in domain '{3}' ({4})...", engine, runasdisplay, user, domain, logonFlags);
        }
        else 
        {
          // A target with LogonBatch always uses a batch logon; otherwise the INI chooses, with
          // interactive as the default.
          var lgType = logon_batch ? Impersonator.LogonType.LOGON32_LOGON_BATCH : (Impersonator.LogonType)localINI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.SRXLogonType, (long)Impersonator.LogonType.LOGON32_LOGON_INTERACTIVE);
          var provType = (Impersonator.LogonProvider)localINI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.SRXLogonProvider, (long)Impersonator.LogonProvider.LOGON32_PROVIDER_DEFAULT);
          Log.DALVIREN.WarnFormat("[Engine {0}] Running MelnoDor as '{1}': user '{2}' in domain '{3}' ({4} {5} {6})...", engine, runasdisplay, user, domain, lgType, provType, logonFlags);

          if (!utok.Logon(lgType, provType))
          {
            Log.DALVIREN.ErrorFormat("[Engine {0}] Failed to logon as user '{1}' for RunAs ({2}). Unable to start SRXHost process.", engine, runasdisplay, lgType);
            throw new Exception("Unable to start MelnoDor process as user '" + runasdisplay + "'" + (logon_batch ? " (LOGON32_LOGON_BATCH)" : ""));
          }
        }
        Log.DALVIREN.WarnFormat("[Engine {0}] Running MelnoDor as '{1}': '{2} {3}'...", engine, runasdisplay, exepath, args);
        if (sMode == 3)
        {
          return utok.StartProcessWithLogon(exepath, args, workdir, logonProfile, netCredentialsOnly);
        }
        else if (sMode == 2)
        {
          return utok.StartProcessWithLogon(exepath, args, workdir, logonProfile, netCredentialsOnly);
        }
        else
        {
          return utok.StartProcess(exepath, args, workdir);
        }
      }
    } //_RunAsLocal

    /// <summary>
    /// Write the request.xml
    /// </summary>
    /// <param name="requestCtx"></param>
    /// <param name="spec"></param>
    private static int _SaveRequestXML(EntityContext requestCtx, string spec)
    {
      var provider = new EntityXMLFileStreamProvider();
      var countEntities = 0;
      var mySerializer = new SerializerXML(spec);
      using (var writer = provider.GetEntityXMLStreamToWrite(spec))
      {
        mySerializer.Open();
        countEntities = mySerializer.SaveEntities(requestCtx, writer, writePublishedOnly: false); //every entity
        mySerializer.Close();
        writer.Flush();
      }
      return countEntities;
    } //_SaveRequestXML

    #region Live output

    private readonly object _sync = new object();

    /// <summary>
    /// Add a string to the output stream live
    /// </summary>
    /// <param name="output"></param>
    private void _AddLiveOutput(string output)
    {
      var appendThis = output + Environment.NewLine;
      // The output and error handlers run on different threads, so appends to the report are
      // locked.
      lock (_sync)
      {
        _Job.OutReportString += appendThis;
      }
    } //_AddLiveOutput

    /// <summary>
    /// output from PS process
    /// </summary>
    /// <param name="sendingProcess"></param>
    /// <param name="outLine"></param>
    private void ProcRcvr(object sendingProcess, DataReceivedEventArgs outLine)
    {
      if (outLine.Data != null) //save output
      {
        _AddLiveOutput(outLine.Data);
      }
    } //ProcRcvr

    private string _ProcErrs = string.Empty;

    /// <summary>
    /// error output from PS process
    /// </summary>
    /// <param name="sendingProcess"></param>
    /// <param name="outLine"></param>
    private void ProcErrRcvr(object sendingProcess, DataReceivedEventArgs outLine)
    {
      // Error lines are collected for the report, logged, and also shown live.
      if (!string.IsNullOrEmpty(outLine.Data))
      {
        _ProcErrs += outLine.Data + Environment.NewLine;
        Log.DALVIREN.Error(outLine.Data);

        //warning hier nicht adden, das wird auch von den SchedulerProcessHandler aus den Prozeßparametern entnommen
        _AddLiveOutput(outLine.Data);
      }
    } //ProcErrRcvr

    /// <summary>
    /// start capturing procoutput
    /// </summary>
    /// <param name="proc"></param>
    /// <param name="exepath"></param>
    private void _SubscribeProcOutput(Process proc, string exepath)
    {
      _ProcErrs = string.Empty;
      proc.OutputDataReceived += new DataReceivedEventHandler(ProcRcvr);
      proc.BeginOutputReadLine();
      proc.ErrorDataReceived += new DataReceivedEventHandler(ProcErrRcvr);
      proc.BeginErrorReadLine();
    } //_SubscribeProcOutput

    /// <summary>
    /// add error string
    /// </summary>
    private string _ReportProcOutput()
    {
      var procout = string.Empty;
      if (!string.IsNullOrEmpty(_ProcErrs))
      {
        procout += Environment.NewLine;
        procout += "PowerShell Host execution error:" + Environment.NewLine;
        procout += _ProcErrs;
        procout += Environment.NewLine;
      }
      return procout;
    } //_ReportProcOutput

    #endregion Live output

    #endregion DoStart

    #region DoGetResults

    /// <summary>
    /// Main result handling: Report File => JobControl
    /// </summary>
    /// <param name="workdir"></param>
    /// <param name="eventlog"></param>
    /// <returns></returns>
    protected override JobControl DoGetResults(string workdir, ServiceEventLogger eventlog)
    {
      CalcBaseRuntime();
      //the report xml will be created only if the script exit code reaches up to SRXExitCode.cs:finish

      //if PShost crashed, fake an error message with all preserved information we have
      string spec = Path.Combine(workdir, _REPORTFILE);
      // No report file means the host ended before writing its result; a main error mentioning the
      // engine number is built from the fixed template.
      var different = !File.Exists(spec);
      if (different == true)
      {
        string reportXMLStr = GENERIC_ERROR_RESULT1 + " " + Engine + GENERIC_ERROR_RESULT2;
        var reportresult = _GenerateReports(reportXMLStr);
        if (eventlog != null && reportresult != null)
        {
          eventlog.EJobExecutionError(reportresult, reportresult.OutErrorString);
        }
        return reportresult;
      }

      JobControl result;
      try
      {
        FileInfo reportinfo = new FileInfo(spec);
        Log.DALVIREN.InfoFormat("Engine {0} report file: {1} Bytes...", Engine, reportinfo.Length);
        var reportXMLStr = File.ReadAllText(spec);

        result = _GenerateReports(reportXMLStr);
        // Request and report files are removed only after the report was read into the job.
        _Cleanup(workdir);
        return result;
      }
      catch (Exception ex)
      {
        Log.DALVIREN.ErrorFormat(ex, "Engine {0}: Error getting job report", Engine);
        throw;
      }
    } //DoGetResults

    /// <summary>
    /// Get the Job object filled with the result
    /// </summary>
    /// <param name="reportXMLStr"></param>
    /// <returns></returns>
    private JobControl _GenerateReports(string reportXMLStr)
    {
      var myJob = _Job;
      try
      {
        var reportXML = INIXml.CreateFromString(reportXMLStr, "");
        var results = reportXML.GetLong("job", "results", -1);
        // A negative result count means the host failed as a whole; only the main error and stderr
        // go into the job.
        if (results < 0)
        {
          _ReportMainError(myJob, reportXML);
          return myJob; //early abort
        }

        var message = reportXML.GetString("job", "message", "");
        myJob.OutResultMessage = message;

        myJob.OutSerializedPSObjects = reportXML.GetString("job", "outjson", "");

        var emailout = reportXML.GetString("job", "resultemail", "");
        // Result email addresses from the report are put in front of those already set, separated
        // by a comma.
        if (string.IsNullOrEmpty(OutResultEmail)) { OutResultEmail = emailout; }
        else if (!string.IsNullOrEmpty(emailout)) { OutResultEmail = emailout + "," + OutResultEmail; }

        OutReportEmail = reportXML.GetString("job", "reportemail", "");
        OutResultHtml = reportXML.GetString("job", "resulthtml", "");

        // Zero results means a local run: the "local" section is read and the meta report is
        // skipped.
        var islocal = results <= 0;
        var section = islocal ? "local" : "result0";

        _FillJobControl(myJob, reportXML, section, ScriptJob.GetTargetName(_EffectiveTarget), _EffectiveTarget, skipMeta: islocal);

        var outcount = reportXML.GetLong("job", "outs", 0);
        var actionChoice = ExecutingAction.GetZombieChoice(CurrentConfig.MyJobCtx);
        // Choice output is handled only when the report says there are outputs.
        if (outcount > 0)
          _GenerateOutStrings(reportXML, actionChoice, myJob);
      }
      catch (Exception e)
      {
        Log.DALVIREN.Error(e, "Exception reading report XML");
        myJob.OutErrorString = ILog.GetInnerExceptionsString(e, "Error reading report XML", "", false, false);
        // If the report cannot be parsed, its raw text and stderr are added to the job as one
        // error.
        myJob.OutReportString = myJob.OutReportString + reportXMLStr + Environment.NewLine;
        myJob.OutReportString += _ReportProcOutput();
        myJob.OutNumErrors = 1;
        myJob.IsError = true;
      }
      return myJob;
    } //_GenerateReports

    /// <summary>
    /// Fills the job with the main error of the report
    /// </summary>
    /// <param name="firstJob"></param>
    /// <param name="reportXML"></param>
    private void _ReportMainError(JobControl firstJob, INIXml reportXML)
    {
      firstJob.OutReportString = _ReportProcOutput();
      firstJob.OutNumErrors = _FillError(firstJob, reportXML, "total", "mainerror", "mainreport");
      firstJob.IsError = firstJob.OutNumErrors != 0;
    } //_ReportMainError

    /// <summary>
    /// Fills the report XML with output strings for ParamChoices
    /// </summary>
    /// <param name="reportXML"></param>
    /// <param name="choice"></param>
    /// <param name="job"></param>
    private void _GenerateOutStrings(INIXml reportXML, SelectionChoice choice, JobControl job)
    {
      var outcount = reportXML.GetLong("out", "count", 0);
      var outstring1 = reportXML.GetString("out", "outentry", "");
      var outstring2 = reportXML.GetString("out", "outentry2", "");
      if (!string.IsNullOrEmpty(outstring1))
      {
        if (outcount > 0)
        {
          outstring1 = StrHelper.NormalizeLinebreaks(outstring1);
          outstring2 = StrHelper.NormalizeLinebreaks(outstring2);

          if (choice != null)
          {
            Log.DALVIREN.InfoFormat("Writing Choice list for '{0}' ({1} entries)...", choice.ToStringD(), outcount);
            // With a selection choice on the action, the output lists fill that choice; otherwise
            // they go onto the job.
            _ChoiceMgr.SetChoice(choice, outstring1, outstring2); //MM_Choices vor Backend
          }
          else
          {
            job.RT_OutResultList = outstring1;
            job.RT_OutResultList2 = outstring2;
          }
        }
      }
    } //_GenerateOutStrings

    /// <summary>
    /// fills the JobControl object with the result
    /// </summary>
    /// <param name="jc"></param>
    /// <param name="reportXML"></param>
    /// <param name="section"></param>
    private void _FillJobControl(JobControl jc, INIXml reportXML, string section, string inTargetName, TargetItem inTarget, bool skipMeta = false)
    {
      jc.SetMyUsedTarget(inTarget);
      jc.InTarget = (inTarget == null)
                          ? inTargetName
                          : ScriptJob.GetTargetName(inTarget);

      _FillJobControlResult(jc, reportXML, section, _MyRunParams.UseStage);

      //Mail-Meta-Report from first element in resultset only
      if (!skipMeta)
      {
        _FillMetaReport(jc, reportXML);
      }
    } //_FillJobControl

    private static long _FillError(JobControl jc, INIXml reportXML, string resultSection, string errKey = "errors", string repKey = "errorreport")
    {
      var errs = reportXML.GetLong(resultSection, errKey, 0L);
      var repo = reportXML.GetString(resultSection, repKey, string.Empty);
      AddErrorMessage(jc, repo);
      return errs;
    }

    private void _FillJobControlResult(JobControl jc, INIXml reportXML, string resultSection, bool stagemode)
    {
      jc.OutRuntime = _GetRunTime(reportXML, resultSection);
      var message = reportXML.GetString(resultSection, "message", string.Empty);
      if (!string.IsNullOrEmpty(message))
      {
        jc.OutResultMessage = message;
      }
      // The section report replaces any live output collected while the host ran.
      jc.OutReportString = reportXML.GetString(resultSection, "report", string.Empty); //overwrites instead of concat helps to avoid showing report twice for this entry?
      if (AppEnv.DebugMode)
      {
        jc.OutReportString += _ReportProcOutput();
      }

      jc.OutNumErrors = _FillError(jc, reportXML, resultSection);

      if (stagemode)
      {
        // In stage mode the report starts with the stage banner followed by a blank line.
        jc.OutReportString = STAGE_MODE + Environment.NewLine + jc.OutReportString;
      }

      // Any error count other than 0 marks the job as failed.
      jc.IsError = jc.OutNumErrors != 0; //Wegen ReportOnErrorOnly
    } //_FillJobControlResult

    private static void _FillMetaReport(JobControl jc, INIXml reportXML)
    {
      var section = "local";
      var results = reportXML.GetLong("job", section, -1);
      jc.OutMetaReport = reportXML.GetString(section, "report", string.Empty);
      var errs = reportXML.GetLong(section, "errors", -1);
      // With errors the meta report is replaced by an error heading and the error report only.
      if (errs > 0)
      {
        var title = string.Format("E R R O R S ({0}):", errs);
        jc.OutMetaReport = title + Environment.NewLine + @"--------------------" + Environment.NewLine
            + reportXML.GetString(section, "errorreport", string.Empty) + Environment.NewLine;
      }
    } //_FillMetaReport

    private static int _GetRunTime(INIXml reportXML, string section)
    {
      // "elapsed" is a TimeSpan string, e.g. "00:01:02.5" gives 62500 ms; an invalid value throws
      // and is caught in _GenerateReports.
      return (int)TimeSpan.Parse(reportXML.GetString(section, "elapsed", "0")).TotalMilliseconds;
    } //_GetRunTime

    #endregion DoGetResults

    #region Helper functions

    private static string _CANCELFILE = "cancel.xml";
    private static string _REPORTFILE = "report.log";
    private static string _REQUESTXML = "111.xml";
    private static string _REQUESTXML2 = "222.xml";

    #endregion Helper functions

    #endregion Static methods
  } // class
}
