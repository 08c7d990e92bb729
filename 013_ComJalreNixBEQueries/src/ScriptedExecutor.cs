/*
 * Runs a scripted query as a job through the IRunner and turns the job's output into a
 * QueryResult. GetQueryDataAsync refuses scheduled runs while the engine is not green. It builds
 * the ActionParams under a selection lock via _GetActionParams, which merges inputs, checks
 * mandatory parameters, creates a dummy action and picks one target. It then sets timeout, flags
 * and PSCore use, starts the job and polls it once a second. Afterwards it either extracts the
 * output or cancels the job on timeout. Every refusal goes through _ThrowCancelledError, which
 * counts the error and throws a plain Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Entities.Framework;



namespace Com.JalreNix.BE.Queries
{
	// responsible for executing a scripted query
	class ScriptedExecutor : IQueryExecutor
	{
		private IRunner _Runner;
		/// <summary>
		/// Timeout in seconds for interactive runs; scheduled runs get ten times this value.
		/// </summary>
		private int _SCRIPTEDQUERYMAXTIME_;
		

		public ScriptedExecutor(IRunner runner, int maxtime)
		{
			_Runner = runner;
			_SCRIPTEDQUERYMAXTIME_ = maxtime;
		}

		/// <summary>
		/// Merges the query's default inputs, the resolved credential keys and the caller's
		/// inputdata, in that order, into one name/value set keyed by parameter display name, and
		/// pairs it with a dummy action and a single target.
		/// </summary>
		private ActionParams _GetActionParams(QueryScripted query, ParamStringValues inputdata, QueryContext qc)
		{
			IJobConfig jobCtx = qc.GetRequestInfo().JobContext;
			ScriptProxy proxy = query.MyScriptProxy;
			ScriptRef script = _GetScript(proxy);
			// _ThrowCancelledError always throws, so script is never null past this block.
			if(script == null)
			{ 
				// With no proxy loaded, a debug string is built from the proxy ID alone.
				string proxydbg = proxy != null ? proxy.DisplayName : BaseEntity.DbgString<ScriptProxy>(query.MyScriptProxy_ID);
				_ThrowCancelledError(query.ToStringD(), string.Format("Missing Query script '{0}'", proxydbg));
			}
			List<ScriptParameter> paras = script.GetMyScriptParameters().ToList();
			ParamValues<ScriptParameter> keys = ParamValues<ScriptParameter>.FromValues(paras, p => p.DisplayName);

			// The out value holds default inputs given as UserCredentials IDs rather than strings.
			ParamStringValues actionargs = IQueryExecutor.GetQueryInputDefaults(query, out ParamIDValues inputcreds);
			if(inputcreds != null && inputcreds.Count > 0)
			{ 
				ParamStringValues cinputs = _PrepareCredsInputs(jobCtx, query, keys, inputcreds);
				actionargs.FillFromOther(cinputs);
			}
			if(inputdata != null)
			{ 
				actionargs.FillFromOther(inputdata);
			}

			// keyseq and args follow the script's parameter order, taking only the parameters with
			// a value, so values lines up by index with the parameter names.
			var given = paras.Where(p => actionargs.ExtractByName(p.DisplayName) != null).ToList();
			string[] keyseq = given.Select(p => p.Name).ToArray();
			string[] args = given.Select(p => p.DisplayName).ToArray();
			var values = actionargs.ExtractByNames(args);

			// A mandatory parameter whose value is null or empty fails here; an empty string still
			// counts as given when keyseq is built above.
			foreach(ScriptParameter para in paras.Where( p => p.IsMandatory))
			{
				if(string.IsNullOrEmpty(actionargs.ExtractByName(para.DisplayName)))
				{ 
					string msg = string.Format("Missing mandatory Query input '{0}'", para.DisplayName);
					_ThrowCancelledError(query.ToStringD(), msg);
				}
			}

			ActionContext actiondummy = _CreateActionDummy(jobCtx, query, qc.GetRequestInfo().Owner);
			TargetItem item = null;
			// Dynamic targets come from the originating action, static ones from the query; if
			// either yields null, the local execution target is used.
			if(query.DynamicTarget)
			{
				item = _GetActionTarget(query, qc);
			}
			else
			{
				item = query.MyTargetItem;
			}
			if(item == null)
			{ 
				item = WellKnownIDs.GetLocalExecutionTarget(jobCtx.MyJobCtx);
			}
			TargetItem[] targets = new TargetItem[] { item };

			ActionParams retval = new ActionParams(actiondummy, qc.GetVerbose(), targets, values, keyseq);
			// Only parameter names are logged, never their values; "-" means no inputs.
			string argstr = keyseq.Length > 0 ? StrHelper.TruncateListToShortString(keyseq, 100, ",", "...", 3) : "-";
			Log.DALVIREN.InfoFormat("[{0}] Script '{1}' on {2} with input: {3}", query, script.FQScriptName, item.ToStringD(), argstr);

			return retval;
		}


		public async override Task<QueryResult> GetQueryDataAsync(ISelection sel, int maxcount, string filter,
			ParamStringValues inputdata, QueryContext qc, CancellationToken cancelToken)
		{
			QueryScripted query = sel as QueryScripted;

			// Only non-interactive refreshes are rejected under load; the value from CanEnqueueJob
			// is reported as a percentage in the error text.
			if(!qc.GetInteractive() && !_Runner.IsEngineGreen())
			{ 
				int runqueuepressure = _Runner.CanEnqueueJob();
				string error = string.Format("Query refresh: Script execution pipeline under heavy load ({0}%)", runqueuepressure);
				_ThrowCancelledError(query.ToStringD(), error);
			}

			RequestInfo requestContext = qc.GetRequestInfo();
			using(new PerfmonDoneHelper(PerfMon.SCRScripting.ScriptQueries, PerfMon.SCRScripting.ScriptQueryInteractivePerc, qc.GetInteractive()))
			{
				IJobConfig jobCtx = requestContext.JobContext;
				Log.DALVIREN.DbgAssert(jobCtx != null, "FATAL: IJobConfig element missing for scripted query execution!");

				ActionParams actionparams;
				using (LockerFactory.GetSelectionLocker("QueryScriptedExecution", 1, 5))
				{
					actionparams = _GetActionParams(query, inputdata, qc);
				}
				// The unprefixed reason goes into the run options, while the action comment and
				// later logs use the "Query '...' execution:" form.
				string reason = IQueryExecutor.MakeQueryReason(qc);
				string[] sets = RunOptionsHelper.Create(actionparams.Action.ParameterSetSelection, reason);
				reason = "Query '" + sel.DisplayName + "' execution: " + reason;
				int[] flags = qc.GetInteractive()? RunFlagsHelper.InitFlagsInteractive(null, false, false) : RunFlagsHelper.InitFlagsScheduled();
				flags = RunFlagsHelper.setQueryExec(flags, true);
				// With a field value of 30, an interactive run gets 30 seconds and a scheduled one
				// gets 300; the same value also bounds the polling loop.
				int maxtime = qc.GetInteractive() ? _SCRIPTEDQUERYMAXTIME_ : 10 * _SCRIPTEDQUERYMAXTIME_;
				actionparams.Action.TimeoutSecs = maxtime;
				actionparams.Action.Comment = reason;
				// PSCore is used if the query asks for it or requires it at runtime, or if a
				// dynamic target's originating action runs on PSCore.
				bool usePSCore = query.UsePSCore || query.RT_RequiresPSCore;
				ActionContext originatingAction = qc.GetOriginatingAction() as ActionContext;
				if(query.DynamicTarget && originatingAction != null && originatingAction.UsePSCore)
					usePSCore = true;
				actionparams.Action.UsePSCore = usePSCore;

				// Checked before the job is started, so no job is queued once shutdown is
				// requested.
				if(cancelToken.IsCancellationRequested)
				{
					_ThrowCancelledError(reason, "Shutting down");
				}

				using (PerfmonResourceHelper perfmon = new PerfmonResourceHelper(PerfMon.SCRScripting.ScriptQueryRunning))
				{ 
					JobControl job = _Runner.RunQueryJob(requestContext, actionparams, sets, flags, originatingAction, query, filter);
					bool success = await _WaitForResultsAsync(query,job, reason, maxtime, cancelToken);

					// Checked again after waiting, so no results are read during shutdown.
					if(cancelToken.IsCancellationRequested)
					{
						_ThrowCancelledError(reason, "Shutting down");
					}

					int size = 0;
					QueryResult results;
					// A false result from the wait means the time ran out; the job is then
					// cancelled through the runner and an error result is returned instead.
					if(success)
					{ 
						results = _ExtractResults(query, maxcount, filter, job, out size);
					}
					else
					{ 
						string timeoutError = string.Format("Query timeout - {0} ({1} sec)", reason, maxtime);
						Log.DALVIREN.WarnFormat("[{0}/{1}] {2}! Cancelling job...", sel, job, timeoutError);
						_Runner.CancelJob(requestContext, job, timeoutError);
						results = QueryResult.CreateWithError(string.Format("Query execution timeout ({0} sec)", maxtime));
					}
					// Timeouts and script errors alike raise the error counter and are logged with
					// the elapsed time.
					if(results.HasError)
					{
						Log.DALVIREN.InfoFormat("[{0}/{1}] Error: {2} ({3}).", sel, job, results.ErrorMsg, perfmon.Elapsed);
						PerfMon.SCRScripting.ScriptQueryErrors.Inc();
					}
					else
					{
						Log.DALVIREN.InfoFormat("[{0}/{1}] {2} results ({3} Bytes, {4}).", sel, job, results.Count, size, perfmon.Elapsed);
					}
					return results;
				}
			}
		}

		/// <summary>
		/// Always throws. The counter is raised first, and the name only reaches the log, not the
		/// exception message.
		/// </summary>
		private static void _ThrowCancelledError(string name, string error)
		{
			PerfMon.SCRScripting.ScriptQueryErrors.Inc();
			string emsg = error + "! Skipping query execution";
			Log.DALVIREN.WarnFormat("{0}: {1} - Throwing...", emsg, name);
			throw new Exception(emsg);
		}

		/// <summary>
		/// Maps credential-type inputs from UserCredentials IDs to their CredManKey strings, keyed
		/// by input name. A key is skipped when its ID is NullID, when the script has no such
		/// parameter, or when the parameter is not a credential. It is also skipped when no
		/// UserCredentials entity exists for the ID.
		/// </summary>
		ParamStringValues _PrepareCredsInputs(IJobConfig jobCtx, QueryScripted query,
			ParamValues<ScriptParameter> paras, // actual supported parameter list of the script
			ParamIDValues credrefs) // user declared defaults
		{ 
			ParamStringValues credrep = new ParamStringValues(false);
			foreach(string key in credrefs.Keys)
			{
				long cid = credrefs.ExtractByName(key, WellKnownIDs.NullID);
				if(cid == WellKnownIDs.NullID)
				{ 
					continue;
				}
				ScriptParameter para = paras.ExtractByName(key);
				if(! Log.DALVIREN.DbgAssertFormat(para != null, "[{0}] Invalid query input name '{1}' - no such ScriptParameter!", query.ToStringD(), key))
				{ 
					continue;
				}
				if(para.ParamType != ParamType.Credential)
				{ 
					continue;
				}
				UserCredentials cent = jobCtx.MyJobCtx.GetEntity<UserCredentials>(cid);
				if(Log.DALVIREN.DbgAssertFormat(cent != null, "[{0}] Invalid query input UserCredentials ID '{1}' - no such UserCredentials!", query.ToStringD(), cid) )
				{
					credrep.Set(key, cent.CredManKey);
				}
			}
			return credrep;
		}


		/// <summary>
		/// A null return tells the caller to fall back to the local execution target. It happens
		/// when there is no originating action, when a selected target fails validation, or when
		/// the action has no targets.
		/// </summary>
		private static TargetItem _GetActionTarget(QueryScripted query, QueryContext qc)
		{
			ActionContext act = qc.GetOriginatingAction() as ActionContext;
			if(act == null)
			{
				Log.DALVIREN.WarnFormat("[{0}] Dynamic target: Action missing, using local target.", query);
				return null;
			}

			TargetItem item;
			if(act.SelectTarget)
			{ 
				// With SelectTarget the request's target override is validated against the action;
				// otherwise the action's first target is taken.
				item = ActionContext.ValidateSelectedTarget(act, qc.GetTargetOverride().ToSerializedIDs());
				if(item == null)
				{
					Log.DALVIREN.WarnFormat("[{0}] Dynamic target: Invalid selection '{1}', using local target.", query, qc.GetTargetOverride());
				}
			}
			else
			{
				item = act.MyTargets.FirstOrDefault();
				if(item == null)
				{
					Log.DALVIREN.WarnFormat("[{0}] Dynamic target: Action target missing, using local target.", query);
				}
			}
			return item;
		}

		private static ScriptRef _GetScript(ScriptProxy proxy)
		{
			if(proxy == null)
			{
				// the ScriptProxy must be missing in that case
				return null;
			}
			return proxy.MyScript;
		}

		// creates an action with the properties we need for the script parameter access
		private ActionContext _CreateActionDummy(IJobConfig jobCtx, QueryScripted query, string owner)
		{
			ActionContext actiondummy = jobCtx.CreatePrivateEntity<ActionContext>();
			actiondummy.DisplayName = query.DisplayName;

			// The query's tags plus the well-known query tag are set both as IDs and as names.
			IEnumerable<TagItem> tags = ModelHelper.AddTag(query.IDLIST_Tags,
				WellKnownIDs.ID_TAG_QUERY, jobCtx.MyJobCtx);
			actiondummy.IDLIST_Tags = tags.ToSerializedIDs();
			actiondummy.RT_LIST_TagNames = ModelHelper.ToTagNames(tags);
			actiondummy.Owner = owner;

			ModelHelper.TransferOwner(query, actiondummy, jobCtx.MyJobCtx);

			actiondummy.MyScriptProxy_ID = query.MyScriptProxy_ID;
			actiondummy.RT_ScriptName = query.RT_ScriptName;
			actiondummy.IDLIST_MyMMProfileScriptProxies = query.IDLIST_MyMMProfileScriptProxies;
			// Script references are copied from the query so the runner resolves the same script
			// and parameters.
			actiondummy.Insensitive = true;
			actiondummy.Verbose = query.Verbose;
			return actiondummy;
		}

		// returns success
		private async Task<bool> _WaitForResultsAsync(QueryScripted query, JobControl job, string reason, int maxSecs, CancellationToken cancelToken)
		{
			// With looppersec at 1, waittime counts whole seconds; each pass checks cancellation,
			// then job state, then sleeps one second.
			int looppersec = 1;
			int waittime = maxSecs * looppersec;
			while(waittime > 0)
			{
				if(cancelToken.IsCancellationRequested)
				{
					_ThrowCancelledError(reason, "Shutting down");
				}
				if(! job.Running)
				{
					Log.DALVIREN.InfoFormat("[{0}/{1}] Finished: {2}", query, job, reason);
					return true;
				}
				// Integer division makes this true only for multiples of ten: for maxSecs 30,
				// progress is logged at 30, 20 and 10.
				if(waittime / 10 * 10 == waittime)
				{
					Log.DALVIREN.InfoFormat("[{0}/{1}] Waiting for another {2} seconds...", query, job, waittime / looppersec);
				}
				waittime--;
				await Task.Delay(1000 / looppersec);
			}
			return false;
		}


		/// <summary>
		/// Reads both output lists and then clears them on the job. Size is the character count of
		/// what is returned, including the interactive report.
		/// </summary>
		private QueryResult _ExtractResults(QueryScripted query, int maxcount, string filter, JobControl job, out int size)
		{ 
			string objresult = job.RT_OutResultList;
			string strresult = job.RT_OutResultList2;
			job.RT_OutResultList = string.Empty;
			job.RT_OutResultList2 = string.Empty;

			QueryResult qr;
			JobControl det = _Runner.ToDetailed(job);
			if(job.IsError)
			{
				// An empty result message falls back to the error string.
				string errstr = det.OutResultMessage;
				if(string.IsNullOrEmpty(errstr))
				{
					errstr = det.OutErrorString;
				}
				size = errstr.Length;
				qr = QueryResult.CreateWithError(errstr);
			}
			else
			{
				size = objresult.Length + strresult.Length;
				// The list separator comes from the schema property, with "\n" as the default
				// passed in.
				string strseparator = JobControl.SchemaProperties.RT_OutResultList.GetStrCollSeparator("\n");
				qr = IQueryExecutor._FilterFromStringProps(objresult, strresult, strseparator,maxcount,
					filter, query.FilterWithCase, query.FilterWithKeys);
			}
			// The interactive report is attached to both error and normal results.
			qr.InteractiveReport = det.OutReportString;
			size += qr.InteractiveReport.Length;

			return qr;
		}
	}
}
