/*
 * Starts script jobs for actions through AppSystem in four ways: caller-driven runs, query-driven
 * runs, one-off target tests and scheduled runs, plus a static entry point for services. Each path
 * finds the action's script, builds parameter defaults with _GetParamDefaults, packs them with run
 * options and flags into RunParams, and passes a JobControl by reference to _Sys.RunJob so the run
 * can replace it. The instance paths that create their own job go through _RunChecked, which turns
 * an empty result or an error job into an exception. The static path reports the same failure
 * through an out string instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.BE.ResourceMgr
{
    /// <summary>
    /// Status handling comes from RunnerStatusDelegate, which is built from the same AppSystem
    /// instance kept in _Sys.
    /// </summary>
    public class RunnerService : RunnerStatusDelegate,IRunner,IRunnerStatus
    {
        private readonly AppSystem _Sys;
        private readonly ILocalConfig _localCfg;

        #region constructor
        public RunnerService(AppSystem sys, ILocalConfig localCfg)
            : base(sys)
        {
            _Sys = sys;
            _localCfg = localCfg;
        }
        #endregion

        #region run job
        /// <summary>
        /// Returns a new JobControl filled from the given job plus the entry details AppSystem
        /// adds, instead of filling the passed job.
        /// </summary>
        public JobControl ToDetailed(JobControl job)
        {
            var detailed = new JobControl();
            detailed.CopyData(job, true);
            BaseEntity.__SetFrmwkProp(detailed, "ID", job.ID);  // would be copied as zero because of light load
            _Sys.FillEntryDetails(detailed);
            return detailed;
        }

        /// <summary>
        /// The job goes by reference to _Sys.RunJob, so the caller's variable holds whatever job
        /// the run leaves there. The result is returned unchecked, so error handling is left to the
        /// caller.
        /// </summary>
        public IEnumerable<JobControl> RunJob(ref JobControl job,RequestInfo requestContext, ActionContext me, ActionParams para, string[] options,int[] runflags, bool useStage)
        {
            EntityContext myJobCtx = requestContext.JobContext.MyJobCtx;
            // Credentials come from para.Action within the job's entity context and are passed
            // into RunParams.
            UserCredentials cred = para.Action.GetZombieCred(myJobCtx);

            ScriptRef script = me.GetRT_MyScript() as ScriptRef;
            if (script == null)
            {
                Log.DALVIREN.WarnFormat("Action {0} has no script! Can't start.", me);
                throw new Exception(string.Format("Action has no script! Script file missing: '{0}'", me.RT_ScriptName));
            }
            // MergeRuntimeParams writes the caller's ParamNames and Values into this dictionary,
            // so RunParams must be built after the merge to see the final values.
            Dictionary<string, ScriptValue> paramDefaults = _GetParamDefaults(me, script);
            ScriptValue.MergeRuntimeParams(myJobCtx, script.DisplayName, paramDefaults, para.ParamNames, para.Values, true, true);

            // The empty last argument means no query filter; RunQueryJob passes its filter in this
            // slot.
            var parms = new RunParams(para.Action, para.TargetsOvr, cred, paramDefaults, para.Verbose, options, runflags, useStage, "");
            return _Sys.RunJob(ref job, requestContext, parms);
        }

        /// <summary>
        /// Checks the licence before anything else. Credentials are passed as null and staging is
        /// off. The caller's targets and query filter are used as given.
        /// </summary>
        public JobControl RunQueryJob(RequestInfo requestContext, ActionParams para, string[] options, int[] runflags, ActionContextItem accountingAction, Com.JalreNix.Base.ModelData.SelectionQuery query, string queryfilter)
        {
            if (! _Sys.IsStartActionLicensed())
            {
                throw new Exception(AppStrings.NotLicensed);
            }
            ActionContext me = para.Action;
            EntityContext myJobCtx = requestContext.JobContext.MyJobCtx;
            ScriptRef script = me.GetZombieScript(myJobCtx);
            if (script == null)
            {
                Log.DALVIREN.WarnFormat("Action {0} has no script! Can't start.", me);
                throw new Exception(string.Format("Action has no script! Script file missing: '{0}'", me.RT_ScriptName));
            }
            Dictionary<string, ScriptValue> paramDefaults = _GetParamDefaults(me, script);
            ScriptValue.MergeRuntimeParams(myJobCtx, script.DisplayName, paramDefaults, para.ParamNames, para.Values, false, false);

            IEnumerable<TargetItem> targets = para.TargetsOvr;

            var parms = new RunParams(me, targets, null, paramDefaults, para.Verbose, options, runflags, false, queryfilter);
            JobControl job = JobControl.CreateFromStartingAction(requestContext.JobContext.LocalConfig.ReportCtx, me, myJobCtx, requestContext.Owner);

            // Without an accounting action, MyContext_ID keeps the value CreateFromStartingAction
            // gave it.
            if ( accountingAction != null )
            {
                job.MyContext_ID = accountingAction.ID;
            }
            // The query has to be attached before _RunChecked hands the job to the run.
            job.SetMyQuery(query);

            _RunChecked(ref job, requestContext, parms);
            return job;
        }

        /// <summary>
        /// Runs a throwaway action against this one target, interactively and with verbose output.
        /// </summary>
        public JobControl RunTargetTestJob(RequestInfo requestContext, TargetItem target, bool usePSCore)
        {
            ActionContext action = _CreateActionDummy(requestContext, target, usePSCore);
            requestContext.Source = ExecutionSource.Unknown;    // hiding TESTING value from framework!
            string reason = AppStrings.ReasonTargetTest;
            // The first slot takes the parameter set selection in the scheduled path; it stays
            // empty because a dummy action has none.
            string[] options = RunOptionsHelper.Create("", reason, "");
            int[] flags = RunFlagsHelper.InitFlagsInteractive(null, false, false);
            // For a target shown as "Srv1", the comment reads "Target 'Srv1': " followed by the
            // test reason text.
            action.Comment = "Target '" + target.DisplayName+"': "+reason;

            IEnumerable<TargetItem> targets = new TargetItem[]{target};
            // With no script, the defaults come only from the dummy action's own arguments.
            Dictionary<string, ScriptValue> paramDefaults = _GetParamDefaults(action, null);

            var parms = new RunParams(action, targets, null, paramDefaults, true, options, flags, false, "");
            JobControl job = JobControl.CreateFromStartingAction(requestContext.JobContext.LocalConfig.ReportCtx, action, requestContext.JobContext.MyJobCtx, requestContext.Owner);
            _RunChecked(ref job, requestContext, parms);
            return job;

        }

        /// <summary>
        /// Builds an in-memory action for a target test. It carries the target's valid tags and
        /// owner and forces insensitive, verbose, large-report settings.
        /// </summary>
        private ActionContext _CreateActionDummy(RequestInfo requestContext, TargetItem target, bool usePSCore)
        {
            IJobConfig jobCtx = requestContext.JobContext;

            // DO NOT STORE THIS RECORD !!!
            ActionContext action = jobCtx.CreatePrivateEntity<ActionContext>();
            action.DisplayName = "Testing target: " + target.RT_DisplayString;

            // Only tags that are valid in the job context are kept. They are stored both as a
            // serialized ID list and as names so that both views match.
            var vtags = ModelHelper.ToValidTags(target.IDLIST_Tags, jobCtx.MyJobCtx);
            action.IDLIST_Tags = IDList.ToSerializedIDs(vtags, true);
            action.RT_LIST_TagNames = ModelHelper.ToTagNames(vtags);

            // content does not matter, but set it to the requesting owner.
            action.Owner = requestContext.Owner;
            // Runs after the plain Owner assignment, so whatever TransferOwner writes takes
            // precedence.
            ModelHelper.TransferOwner(target, action, jobCtx.MyJobCtx);

            action.UsePSCore = usePSCore;
            action.Insensitive = true;
            action.Verbose = true;
            action.ReportSizeLarge = true;

            return action;
        }

        /// <summary>
        /// Unlike the request-driven paths, there is no caller request, so a RequestInfo is made
        /// here with the scheduler owner and a Scheduled source. The entity context comes from the
        /// action itself, and no runtime parameters are merged beyond the defaults.
        /// </summary>
        public JobControl RunScheduledJob(IJobConfig jobCtx, ActionContext action)
        {
            if (!_Sys.IsStartActionLicensed())
            {
                throw new Exception(AppStrings.NotLicensed);
            }

            EntityContext entityCtx = action.GetContext();
            ScriptRef script = action.GetRT_MyScript() as ScriptRef;
            if (script == null)
            {
                Log.DALVIREN.WarnFormat("Action {0} has no script! Can't scheduled-start.", action);
                throw new Exception(string.Format("Action has no script! Script file missing: '{0}'", action.RT_ScriptName));
            }
            string owner = AppStrings.SCHEDULER_OWNER;
            var req = new RequestInfo(jobCtx, owner, true, null, "");
            req.Source = ExecutionSource.Scheduled;

            string[] options = RunOptionsHelper.Create(action.ParameterSetSelection, AppStrings.ReasonActionSched, "");
            int[] flags = RunFlagsHelper.InitFlagsScheduled();

            Dictionary<string, ScriptValue> paramDefaults = _GetParamDefaults(action, script);

            // This RunParams overload gets no target override, credentials or query filter.
            var parms = new RunParams(action, paramDefaults, options, flags, false);
            JobControl job = JobControl.CreateFromStartingAction(req.JobContext.LocalConfig.ReportCtx, action, entityCtx, owner);
            _RunChecked(ref job, req, parms);
            return job;
        }

        /// <summary>
        /// Checks the job that the ref argument holds after the run, so the error text comes from
        /// the job the run left in place.
        /// </summary>
        private void _RunChecked(ref JobControl job, RequestInfo requestContext, RunParams parms)
        {
            IEnumerable<JobControl> res = _Sys.RunJob(ref job, requestContext, parms);
            // An empty result, a null first element or an error flag on the job all count as
            // failure.
            if ( res == null || res.FirstOrDefault() == null || job.IsError )
            {
                throw new Exception(job.OutErrorString);
            }
        }
        #endregion

        /// <summary>
        /// Only the job's ID is passed on; the rest of the job object plays no part.
        /// </summary>
        public bool CancelJob(RequestInfo req, JobControl job, string reason)
        {
            return _Sys.CancelJob(req, job.ID, reason);
        }

        #region API stuff
        // those static methods can be used by services (webservice client)
       internal static IEnumerable<JobControl> RunJob(AppSystem sys, IJobConfig jobCtx, ActionContext action, string owner, out string error)
        {
            // A null script is passed through, and then the defaults come from the action's
            // arguments alone.
            ScriptRef script = action.GetRT_MyScript() as ScriptRef;
            var req = new RequestInfo(jobCtx, owner, true,null, "");
            req.Source = ExecutionSource.Scheduled;

            string[] options = RunOptionsHelper.Create(action.ParameterSetSelection, "RegTest", "");
            int[] flags = RunFlagsHelper.InitFlagsScheduled();

            Dictionary<string, ScriptValue> paramDefaults = _GetParamDefaults(action, script);

            var parms = new RunParams(action, paramDefaults, options, flags, false);
            JobControl job = JobControl.CreateFromStartingAction(req.JobContext.LocalConfig.ReportCtx, action, jobCtx.MyJobCtx, owner);
            IEnumerable<JobControl> res = sys.RunJob(ref job,req, parms);
            // Uses the same success rule as _RunChecked, but reports failure through error instead
            // of throwing.
            bool success = res != null && res.FirstOrDefault() != null && !job.IsError;
            error = success ? "" : job.OutErrorString;
            // On failure the caller gets a one-element list holding the failed job, so its state
            // can still be inspected.
            return  success ? res : new List<JobControl> { job };
       }
        #endregion

        #region helper
        /// <summary>
        /// Merges the script's declared parameters with the action's stored arguments. The action's
        /// ToStringD text is passed along with them.
        /// </summary>
        private static Dictionary<string, ScriptValue> _GetParamDefaults(ActionContext action, ScriptRef script)
        {
            // There is no good way to find those stupid _Internal parameters.
            // This is not taken care of by Framework itself.
            // Action specific values are currently not stored with prefixed keys.
            var defined = script == null ? null : script.GetMyScriptParameters().ToList();
            var values = action == null ? null : action.GetMyArguments().ToList();

            return ScriptValue.GetParamDefaults(action.ToStringD(), defined, values);
        }
        #endregion
    }
}
