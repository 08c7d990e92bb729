/*
 * Starts and cancels actions for the business logic layer, holding the license limits and the
 * email-in lifetime for the class. Each action start first settles a target list, from the
 * action's configured targets, an explicit selection, target names or the local execution target.
 * It then checks the script and its parameters and hands a fresh JobControl to the runner.
 * Failures go through _rejectRequest, except for Poll25Remote requests, which get the failed
 * JobControl back. The constructor caches license counts and, when withServer is set, starts
 * email-in. StartStopping and Dispose stop email-in through two different calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security.Principal;
using System.Threading;
using Com.JalreNix.BE.ResourceMgr;
using Com.JalreNix.BE.EMail;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.DirectoryServices;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.OData.BLServices
{
    /// <summary>
    /// Business Logic Layer Interface
    /// </summary>
    public partial class BLLayer : IBLServices, ISystem, ISaveChanges, ISelectionMgr, ILicMgr, IActionMgr, IRoleMgr, ITargetMgr, IUserCredsMgr, IConnectorMgr, IEmailInServices, IRunnerStatus, IDisposable
    {
        #region Properties

        /// <summary>
        /// Configuration source supplied at construction; the license limits below and CfgModel are
        /// read from it.
        /// </summary>
        public IConfigHandler CfgHandler { get; }

        /// <summary>
        /// Reads CfgHandler.Model on every access instead of caching it, so it follows whatever
        /// model the handler currently holds.
        /// </summary>
        public ISchemaRegistry CfgModel => CfgHandler.Model;

        #endregion

        #region Constructors

        /// <summary>
        /// Copies the license limits into fields once, so later limit checks use the values present
        /// at construction. Role operations are set up before any server part starts.
        /// </summary>
        public BLLayer(AppSystem sys, IConfigHandler cfgHandler, IRunner runner, CancellationToken cancelToken, bool withServer = true)
        {
            _sys = sys; _runner = runner;
            CfgHandler = cfgHandler;
            var lic = CfgHandler.LocalConfig.License;
            _maxEUActions = lic.EndUserActions;
            _maxActions = lic.ActionLimit;
            _maxWebs = lic.WebsLimit; _maxUnlimitedWebs = lic.WebsMicroLimit;
            _maxEIns = lic.EmailInLimit;
            _InitRoleOperations(cfgHandler);
            // With withServer false, email-in is never started, so only the action, role and
            // target logic is usable.
            if (withServer)
            {
                _StartEmailIn(sys, cancelToken);
            }
        }
        #endregion

        #region IActionMgr
        /// <summary>
        /// Settles targets in a fixed order: an explicit targetOverrideIDs first, then targets
        /// resolved from TargetNames, else the configured targets, else the local execution target.
        /// For example, an action with no configured targets, SelectTarget false and TargetNames
        /// ["hostA"] runs on the target resolved for hostA, provided the dynamic mode is not
        /// DynTargetOFF.
        /// </summary>
        private IEnumerable<JobControl> _StartActionSimple(RequestInfo ReqInfo, ActionContext me, bool Verbose, string targetOverrideIDs, string[] TargetNames, string[] Values, string[] ParamNames, string[] Options, int[] runFlags)
        {
            var runtime = new ASRuntime();
            var jobCtx = ReqInfo.JobContext;

            // System-wide dynamic target mode, compared below and in _GetTargetsFromNames against
            // DynTargetOFF, DynTargetNew and DynTargetCreate.
            long DynTargetMode = _sys.GetStartDALVIRENDynTargetMode();
            var targets = me.GetMyTargets().ToList();
            List<TargetItem> targets2 = null;
            if (TargetNames != null && TargetNames.Count() > 0)
            {
                // dynamic target args
                if (me.SelectTarget || 0 == targets.Count || _sys.GetStartDALVIRENDynTargetForce())
                {
                    Log.DALVIREN.WarnFormat("[{0}] {1} Targets from dynamic name list: {2}", ReqInfo.Source, me, StrHelper.CollToString(TargetNames));
                    // For selecting actions the mode passed is DynTargetRef, which matches neither
                    // the New nor the Create branch. An unknown name then hits the not-found error
                    // instead of creating a target.
                    targets2 = _GetTargetsFromNames(ReqInfo, TargetNames, me.SelectTarget ? AppStrings.INI.StartDALVIREN.DynTargetRef : DynTargetMode);
                }
                else
                {
                    _rejectRequest(me, "Configured targets forbid TargetName parameter.", ReqInfo.Source, HttpStatusCode.Forbidden);
                }
            }

            // select target args (TargetID or TargetName -> select 1 target)
            if (!string.IsNullOrEmpty(targetOverrideIDs))
            {
                if (me.SelectTarget)
                {
                    var t = ActionContext.ValidateSelectedTarget(me, targetOverrideIDs);
                    if (t == null)
                        _rejectRequest(me, "Selected target not found", ReqInfo.Source, HttpStatusCode.NotFound);
                    Log.DALVIREN.InfoFormat("[{0}] {1} Using selected target: {2}", ReqInfo.Source, me, t.ToStringD());
                    // A successful selection replaces the whole target list with exactly that one
                    // target.
                    targets = Utils.AsList(t).ToList();
                }
                else
                {
                    _rejectRequest(me, "Unexpected target selection.", ReqInfo.Source, HttpStatusCode.BadRequest);
                }
            }
            else if (targets2 != null && targets2.Count > 0)
            {
                if (me.SelectTarget)
                {
                    // Name-resolved targets are turned into a serialized ID list and validated
                    // exactly like an explicit selection.
                    var spec1 = IDList.ToSerializedIDs(targets2);
                    var t = ActionContext.ValidateSelectedTarget(me, spec1);
                    if (t == null)
                        _rejectRequest(me, $"Selected target (TargetName parameter) is not configured", ReqInfo.Source, HttpStatusCode.NotFound);
                    Log.DALVIREN.InfoFormat("[{0}] {1} Using selected target: {2}", ReqInfo.Source, me, t.ToStringD());
                    targets = Utils.AsList(t).ToList();
                }
                else
                {
                    // Mode DynTargetOFF rejects name-based targets for non-selecting actions.
                    if (AppStrings.INI.StartDALVIREN.DynTargetOFF == DynTargetMode)
                    {
                        _rejectRequest(me, "TargetName parameter denied.", ReqInfo.Source, HttpStatusCode.Forbidden);
                    }
                    // Configured targets are kept unless there are none or dynamic targets are
                    // forced.
                    if (0 == targets.Count || _sys.GetStartDALVIRENDynTargetForce())
                    {
                        targets = targets2;
                    }
                }
            }
            else if (me.SelectTarget)
            {
                // A selecting action must receive either IDs or names.
                _rejectRequest(me, "Action requires target selection!", ReqInfo.Source, HttpStatusCode.BadRequest);
            }

            // Guarantees at least one target: with nothing configured or selected, the job runs on
            // the local execution target of the job context.
            if (0 == targets.Count)
            {
                targets.Add(WellKnownIDs.GetLocalExecutionTarget(jobCtx.MyJobCtx));
            }
            var parms = new ActionParams(me, Verbose, targets, Values, ParamNames);

            // Stage mode stays disabled on this path, because enableStageMode keeps its default of
            // false.
            var txt = _StartAction(ReqInfo, me, parms, Options, runFlags);
            var CreatedJobs = IDList.ToSerializedIDs(txt);
            Log.DALVIREN.InfoFormat("[{0}] {1} started with JobControl:[{2}] on {3} targets ('{4}', {5}).", ReqInfo.Source, me, CreatedJobs, targets.Count, me.DisplayName, runtime.Elapsed);
            return txt;
        }
        /// <summary>
        /// Resolves each name to a Target by exact, case-sensitive match on DisplayName or
        /// ComputerName, taking the first match. The result keeps the order of the names, and
        /// duplicate names give duplicate entries. With no match, DynTargetNew builds an
        /// unpublished in-memory Target and DynTargetCreate creates and publishes a private entity.
        /// Any other mode raises a not-found error.
        /// </summary>
        private List<TargetItem> _GetTargetsFromNames(RequestInfo ReqInfo, string[] TargetNames, long tmode)
        {
            var ret = new List<TargetItem>();
            var jobCtx = ReqInfo.JobContext;

            var targetset = jobCtx.GetEntities<Target>();
            foreach (var name in TargetNames)
            {
                var target = targetset.Where(t => name.Equals(t.DisplayName) || name.Equals(t.ComputerName)).FirstOrDefault();
                if (null != target)
                {
                    // Debug check that a name was not resolved while the mode is DynTargetOFF.
                    Log.DALVIREN.DbgAssert(tmode != AppStrings.INI.StartDALVIREN.DynTargetOFF, "Unexpected StartDALVIREN DynTargetMode value: DynTargetOFF");
                    // existing target
                    Log.DALVIREN.DebugFormat("Dynamic target existing: {0}", target.ToStringD());
                }
                else if (AppStrings.INI.StartDALVIREN.DynTargetNew == tmode)
                {
                    // This Target is not created through the job context and is not published.
                    target = new Target();
                    target.ComputerName = name;
                    target.DisplayName = name;
                    target.TargetKind = ConnectionTypes.SR_Daemon;
                    target.Owner = ReqInfo.Owner;
                    Log.DALVIREN.InfoFormat("Dynamic target created: {0}", target.ToStringD());
                }
                else if (AppStrings.INI.StartDALVIREN.DynTargetCreate == tmode)
                {
                    target = jobCtx.CreatePrivateEntity<Target>();
                    target.ComputerName = name;
                    target.DisplayName = name;
                    target.TargetKind = ConnectionTypes.SR_Daemon;
                    target.Owner = ReqInfo.Owner;
                    // Publishing makes the created target a stored entity, unlike the DynTargetNew
                    // branch.
                    target.Publish(null, false);
                    Log.DALVIREN.InfoFormat("Dynamic target created: {0}", target.ToStringD());
                }
                else
                {
                    CtrlHelper.ThrowNotFoundError(string.Format("No such target in JalreNix: {0}", name));
                }
                ret.Add(target);
            }
            return ret;
        }
        /// <summary>
        /// Interactive start: ScriptParameters are parameter IDs paired position by position with
        /// Values. tids replaces the configured targets, and stage mode is allowed. ActionParams is
        /// built from actionDummy, while _StartAction receives the resolved ActionContext.
        /// </summary>
        public IEnumerable<JobControl> StartAction(RequestInfo ReqInfo, ActionContextItem action, ActionContext actionDummy, string tids, bool Verbose, string[] Values, long[] ScriptParameters, string[] Options, int[] runFlags)
        {
            var runtime = new ASRuntime();
            var me = action as ActionContext;
            if (null == me)
            {
                // Uses Internal as the source here because ReqInfo.Source is only overwritten
                // further down.
                _rejectRequest(action, $"Can't run ActionContextItem", Com.JalreNix.Base.ModelData.ExecutionSource.Internal, HttpStatusCode.NotFound);
            }
            // Checks that every parameter ID belongs to this action's script and that the ID and
            // value counts match, before any job is created.
            var paramNames = _checkArgs(ReqInfo.JobContext, me.RT_MyScript, ScriptParameters, Values).ToArray();
            var targets = me.GetMyTargets().ToList();
            if (!string.IsNullOrEmpty(tids))
            {
                targets = this._GetElementsByID<TargetItem>(ReqInfo.JobContext.MyJobCtx, tids, true);
            }
            var ActionInvokationFlags = RunFlagsHelper.InitFlagsInteractive(runFlags);
            // Overwrites Source on the caller's RequestInfo object, so the caller also sees
            // Internal afterwards.
            ReqInfo.Source = Com.JalreNix.Base.ModelData.ExecutionSource.Internal;
            var parms = new ActionParams(actionDummy, Verbose, targets, Values, paramNames);
            var txt = _StartAction(ReqInfo, me, parms, Options, ActionInvokationFlags, enableStageMode: true);
            var CreatedJobs = IDList.ToSerializedIDs(txt);
            Log.DALVIREN.InfoFormat("[Interactive] {0} started with JobControl:[{1}] on {2} targets ('{3}', {4}).", me, CreatedJobs, targets.Count, action.DisplayName, runtime.Elapsed);
            return txt;

        }

        /// <summary>
        /// Cancels running jobs of an action; jobID 0 means all running jobs, any other value only
        /// that job. Only jobs for which CancelJob returns true are returned. For example, if job
        /// 42 is running but CancelJob fails, nothing is cancelled and a not-found error is raised
        /// for job 42.
        /// </summary>
        public IEnumerable<JobControl> CancelAction(RequestInfo ReqInfo, ActionContextItem action, long jobID = 0)
        {
            var runtime = new ASRuntime();
            var jobCtx = ReqInfo.JobContext;
            // Deferred query over the report context; Running is evaluated while the loop
            // enumerates it.
            var jcontrols = from x in action.GetMyJobControls(jobCtx.LocalConfig.ReportCtx)
                            where x.Running
                            select x;
            var jcancelled = new List<JobControl>();
            foreach (var c in jcontrols)
            {
                if (0 == jobID || jobID == c.ID)
                {
                    if (_sys.CancelJob(ReqInfo, c.ID, ""))
                    {
                        jcancelled.Add(c);
                    }
                }
            }
            // Empty result raises a not-found error, with wording that depends on whether a
            // specific job was requested.
            if (0 == jcancelled.Count())
            {
                if (0 == jobID)
                {
                    CtrlHelper.ThrowNotFoundError(string.Format("No running jobs found for Action '{0}'. (ID={1})", action.DisplayName, action.ID));
                }
                else
                {
                    CtrlHelper.ThrowNotFoundError(string.Format("Running job {0} not found for Action '{1}'. (ID={2})", jobID, action.DisplayName, action.ID));
                }
            }
            Log.DALVIREN.InfoFormat("'{0}': {1} running jobs cancelled ('{2}', {3}).", ReqInfo.Owner, jcancelled.Count(), action.ToStringD(), runtime.Elapsed);
            return jcancelled;
        }

        /// <summary>
        /// Common start path: license check, script check, parameter-set default, stage decision,
        /// then the runner. The JobControl is created before the run, so an exception during job
        /// creation can be recorded on it and reported.
        /// </summary>
        private IEnumerable<JobControl> _StartAction(RequestInfo requestContext, ActionContext me, ActionParams parms, string[] options, int[] runflags = null, bool enableStageMode = false)
        {
            if (!_sys.IsStartActionLicensed())
            {
                _rejectRequest(me, AppStrings.NotLicensed, requestContext.Source, HttpStatusCode.Forbidden);
            }
            var spec = me.GetRT_MyScript() as ScriptRef;
            if (null == spec)
            {
                _rejectRequest(me, $"Can't start Action '{me.DisplayName}': Action has no script (ScriptProxy:{me.MyScriptProxy_ID})", requestContext.Source, HttpStatusCode.NotFound);
            }
            var jobCtx = requestContext.JobContext;
            _GetVerifiedActionParams(me);
            // option params can override existing definition in the action
            string pset = RunOptionsHelper.getParamSetOrEmpty(options);
            // The action's ParameterSetSelection only applies when the options name no parameter
            // set; a set given in options wins.
            if (!string.IsNullOrEmpty(me.ParameterSetSelection) && string.IsNullOrEmpty(pset))
            {
                options = RunOptionsHelper.setParamSet(options, me.ParameterSetSelection);
            }
            bool staged = false;
            // Staging needs three things: the caller enables it, the run flags request it, and the
            // script has a base script; the system then decides through IsStaged.
            if (enableStageMode && RunFlagsHelper.isStageMode(runflags))
            {
                var baseScript = spec.GetBaseScript();
                if (null != baseScript)
                {
                    staged = _sys.IsStaged(baseScript, requestContext);
                }
            }
            JobControl ctl = JobControl.CreateFromStartingAction(jobCtx.LocalConfig.ReportCtx, me, jobCtx.MyJobCtx, requestContext.Owner);
            IEnumerable<JobControl> jc = null;
            try
            {
                // ctl is passed by ref, so the runner may replace it; the error handling below
                // uses whichever instance it holds afterwards.
                jc = _runner.RunJob(ref ctl, requestContext, me, parms, options, runflags, staged);
            }
            catch (System.Exception ex)
            {
                // this catches errors that are thrown when y job is created.
                Log.DALVIREN.ErrorFormat(ex, "Error starting Action '{0}'", me.DisplayName);
                ctl.IsError = true;
                // Keeps an error string the runner already set; only otherwise does it fill in the
                // exception chain.
                if (string.IsNullOrEmpty(ctl.OutErrorString))
                {
                    ctl.OutErrorString = ILog.GetInnerExceptionsString(ex);
                }
            }
            // A start counts as failed on a null or empty job list, or when ctl is flagged as
            // error, even if no exception occurred.
            if (null == jc || null == jc.FirstOrDefault() || ctl.IsError)
            {
                // Poll25Remote callers receive the failed JobControl as the result instead of a
                // rejected request.
                if (requestContext.Source == Base.ModelData.ExecutionSource.Poll25Remote)
                {
                    return Utils.AsList(ctl);
                }
                _rejectRequest(me, $"Error starting Action '{me.DisplayName}': {ctl.OutErrorString}", requestContext.Source, HttpStatusCode.InternalServerError);
            }
            return jc;
        }
        #endregion
        #region Privates

        /// <summary>
        /// Returns the action's target links whose target is missing or absent from the new list.
        /// Example: configured A, B, C and new list B, D return the links to A and C.
        /// </summary>
        private IList<MNActionTarget> _GetMNsToRemove(ActionContext me, IList<TargetItem> targets)
        {
            var tids = IDList.ToIDs(targets);
            var ret = new List<MNActionTarget>();
            // ToList takes a snapshot of the links before they are examined.
            foreach (var mn in me.NavigateMN<MNActionTarget>(ActionContext.SchemaProperties.MyTargets).ToList())
            {
                var t = mn.GetMyTargetItem();
                if (null == t || !tids.Contains(t.ID))
                {
                    ret.Add(mn);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the new targets not yet configured on the action; for configured A, B, C and new
        /// list B, D this yields D.
        /// </summary>
        private IList<TargetItem> _GetTargetsToAdd(ActionContext me, IList<TargetItem> targets)
        {
            var tids = IDList.ToIDs(me.GetMyTargets());
            return (from t in targets
                    where !tids.Contains(t.ID)
                    select t).ToList();
        }

        /// <summary>
        /// Maps links to their targets, skipping links whose target no longer resolves, so the
        /// result can be shorter than the input.
        /// </summary>
        private IList<TargetItem> _GetTargetsToRemove(IList<MNActionTarget> MNsToRemove)
        {
            var ret = new List<TargetItem>();
            foreach (var mn in MNsToRemove)
            {
                var t = mn.GetMyTargetItem();
                if (null != t)
                {
                    ret.Add(t);
                }
            }
            return ret;
        }

        /// <summary>
        /// Maps names to parameter IDs in the given order using case-insensitive invariant
        /// matching, taking the first match. An unknown name raises a not-found error.
        /// </summary>
        private IEnumerable<long> _GetPIDsFromParamNames(string[] ParamNames, IEnumerable<ScriptParameter> parms)
        {
            var ret = new List<long>();
            foreach (var name in ParamNames)
            {
                var p = parms.FirstOrDefault(x => name.Equals(x.Name, StringComparison.InvariantCultureIgnoreCase));
                if (null != p)
                {
                    ret.Add(p.ID);
                }
                else
                {
                    CtrlHelper.ThrowNotFoundError(string.Format("Error: No such script parameter: Name = '{0}'", name));
                }
            }
            return ret;
        }
        #endregion
        #region Internals
        /// <summary>
        /// Validates parameter IDs against the script and returns their names in the same order as
        /// the IDs. A null pids yields an empty list and the values are not checked at all.
        /// </summary>
        private IEnumerable<string> _checkArgs(IJobConfig jobCtx, ScriptItem script, IEnumerable<long> pids, IEnumerable<string> vals)
        {
            var ret = new List<string>();
            if (null != pids)
            {
                foreach (var pid in pids)
                {
                    var p = jobCtx.GetEntity<ScriptParameter>(pid);
                    if (null == p)
                    {
                        CtrlHelper.ThrowNotFoundError(string.Format("Error: No such script parameter (ID = {0})", pid));
                    }
                    if (p.MyScriptSpec_ID != script.ID)
                    {
                        CtrlHelper.ThrowWebAPIError(string.Format("Error: No such script parameter (ID = {0}) on script '{1}'", pid, script.DisplayName));
                    }
                    ret.Add(p.Name);
                }
                if (null == vals)
                {
                    CtrlHelper.ThrowWebAPIError(string.Format("Error: Arguments error - values missing"));
                }
                // Counts must be equal; for example, 3 IDs with 2 values report "1 values
                // missing", and 2 IDs with 3 values report "1 PIDs missing".
                if (pids.Count() > vals.Count())
                {
                    CtrlHelper.ThrowWebAPIError(string.Format("Error: Arguments error - {0} values missing", (pids.Count() - vals.Count())));
                }
                if (pids.Count() < vals.Count())
                {
                    CtrlHelper.ThrowWebAPIError(string.Format("Error: Arguments error - {0} PIDs missing", (vals.Count() - pids.Count())));
                }
            }
            return ret;
        }
        #endregion
        #region IBLServices
        /// <summary>
        /// saves automatically added and user edited entities.
        /// </summary>
        #region ISaveChanges
        public long SaveChanges()
        {
            // Only requests saving from the system and always returns 0, not a count of saved
            // entities.
            _sys.RequestSaving();
            return 0;
        }
        #endregion
        #region Administrative blind spot: Scripts / Proxies
        public void ReloadScriptLibrary()
        {
            Log.DALVIREN.Info("Business logic triggering script library scan...");
            _sys.ReloadScriptLibrary();
            // Saving is requested after the scan so that changes from the reload are included.
            SaveChanges();
        }
        #endregion
        #endregion
        #region Privates
        /// <summary>
        /// Visibility is exactly the role check CurrentRolesImpl.IsActionAllowed performs for the
        /// given role assignment.
        /// </summary>
        private bool _IsActionVisible(RoleAssignment restriction, ActionContextItem action)
        {
            return CurrentRolesImpl.IsActionAllowed(restriction, action);
        }

        /// <summary>
        /// Calls _StoppingEmailIn, a different step from the _StopEmailIn call made on Dispose.
        /// </summary>
        public void StartStopping()
        {
            _StoppingEmailIn();
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Email-in is stopped only on the explicit Dispose path; with disposing false nothing
        /// happens.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _StopEmailIn();
            }
        }
        #endregion

        #region Schema Handling
        #region Entity Template Handling
        /// <summary>
        /// this function returns an 'empty' template just telling the BLL
        /// what class of entity the UI needs, but without filling it with
        /// the actual DB infos
        /// </summary>
        /// <typeparam name="EntityType"></typeparam>
        /// <param name="reqInfo"><see cref="RequestInfo"/></param>
        /// <param name="type">what entity\'s template the UI needs</param>
        /// <param name="baseschema">scope to provide specific choices for field DropDowns</param>
        public EntityType GetTemplate<EntityType>(RequestInfo reqInfo, EntityContext ctx, string type, EntitySchema baseschema) where EntityType : BaseEntity
        {
            // The template depends only on ctx, type and baseschema.
            return _GetEntityTemplate<EntityType>(ctx, type, baseschema);
        }
        private EntityType _GetBaseEntityTemplate<EntityType>(EntityContext ctx, EntitySchema baseschema) where EntityType : BaseEntity
        {
            // Uses the schema's own ClassName as the entity type name, giving the template of the
            // base schema itself.
            return _GetEntityTemplate<EntityType>(ctx, baseschema.ClassName, baseschema);
        }
        #endregion
        #endregion
    }
}
