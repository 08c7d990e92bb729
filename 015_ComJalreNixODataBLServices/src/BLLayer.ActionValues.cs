/*
 * Holds the action-related business logic of BLLayer: it resolves an action's script parameters
 * and their values for a request, builds inputs for dynamic parameter queries, and starts actions
 * for web service connectors or interactive callers. GetParameterInfo and GetOpenActionValues
 * share one path. Each casts the item to ActionContext, loads the script's parameters through
 * _GetVerifiedActionParams, picks a parameter set with _GetParameterSet, and then lets ArgsHandler
 * compute the result. GetActionQueryInput checks the caller's names and values, maps each query
 * input name to a ScriptParameter through the query reference's proxy IDs, and falls back to the
 * action's stored argument values. The start methods turn failed checks into _rejectRequest calls
 * before handing off to _StartActionSimple.
 */
using Com.JalreNix.Base.Services;
using Com.JalreNix.BE.ResourceMgr;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using System.Collections.Generic;
using System.Linq;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Util;
using System.Threading.Tasks;
using Com.JalreNix.Util.MSGraph;
using Com.JalreNix.Base.Settings;
using System;
using Com.JalreNix.Base.WinPerfMon;
using System.Net;
using System.Net.Http;

namespace Com.JalreNix.OData.BLServices
{
    public partial class BLLayer : IBLServices, ISystem, ISaveChanges, ISelectionMgr, ILicMgr, IActionMgr, IRoleMgr, ITargetMgr,
        IUserCredsMgr, IConnectorMgr, IEmailInServices, IRunnerStatus, IDisposable
    {
        #region IActionBL

        /// <summary>
        /// Returns the parameter descriptions still open for this action under the chosen parameter
        /// set. A script with no parameters yields an empty list without consulting ArgsHandler.
        /// ASRuntime is used only to report elapsed time in the log.
        /// </summary>
        public IEnumerable<ParameterInfo> GetParameterInfo(RequestInfo ReqInfo, ActionContextItem action)
        {
            ASRuntime rt = new ASRuntime();
            EntityContext ctxt = ReqInfo.JobContext.MyJobCtx;
            ActionContext me = action as ActionContext;
            if (me == null)
                CtrlHelper.ThrowWebAPIError($"{action}='{action.DisplayName}' is not a valid ActionContext!");
            var ps = _GetVerifiedActionParams(me).ToList();
            if (ps.Count == 0)
                return new List<ParameterInfo>();

            // An end user whose action has no selected set gets one enforced. Admins and operators
            // use the action's selection as is, which may be empty.
            string pset = _GetParameterSet(me, ReqInfo.Roles.IsEndUserRole());

            ArgsHandler ah = new ArgsHandler(ctxt, me);
            var pinfos = ah.ComputeOpenActionParameters(ps, pset).ToList();
            Log.DALVIREN.InfoFormat("{0} has {1} open parameters ('{2}', {3}).", me, pinfos.Count, me.DisplayName, rt.Elapsed);
            return pinfos;
        }

        /// <summary>
        /// Picks a script's parameter set in priority order: the trimmed default, else the first
        /// decoded entry of LIST_ParameterSets, else "". Example: an empty default and a list
        /// decoding to Basic, Full gives "Basic".
        /// </summary>
        string _EnforceParameterSet(ScriptRef script)
        {
            string pset = script.DefaultParamSet.Trim();
            if (!string.IsNullOrEmpty(pset))
                return pset; // select the DEFAULT
            if (string.IsNullOrEmpty(script.LIST_ParameterSets.Trim()))
                return ""; // no parameter sets defined...
            var list = ModelHelper.DecompileParameterSet(script.LIST_ParameterSets).ToList();
            // This assert only logs; an empty decoded list still falls through to return "".
            Log.DALVIREN.DbgAssertFormat(list.Count > 0, "Unexpected empty ParameterSet list from: ", script.LIST_ParameterSets);
            pset = list.FirstOrDefault();   // ...take the FIRST one...
            if (!string.IsNullOrEmpty(pset))
                return pset;   // ... or, if user has not set up ANY... none will always work!
            return "";
        }

        /// <summary>
        /// Same resolution path as GetParameterInfo but yields the open values, and reports them to
        /// _sys through NotifyQueriesUsed before returning.
        /// </summary>
        public IEnumerable<ParamValueItem> GetOpenActionValues(RequestInfo reqInfo, ActionContextItem action)
        {
            ASRuntime rt = new ASRuntime();
            EntityContext ctxt = reqInfo.JobContext.MyJobCtx;
            ActionContext me = action as ActionContext;
            if (me == null)
                CtrlHelper.ThrowWebAPIError($"{action}='{action.DisplayName}' is not a valid ActionContext!");
            var ps = _GetVerifiedActionParams(me).ToList();
            if (ps.Count == 0)
                return new List<ParamValueItem>();
            var pset = _GetParameterSet(me, reqInfo.Roles.IsEndUserRole());

            ArgsHandler ah = new ArgsHandler(ctxt, me);
            var avals = ah.ComputeOpenActionValues(ps, pset).ToList();
            _sys.NotifyQueriesUsed(reqInfo, avals);
            Log.DALVIREN.InfoFormat("{0} has {1} open parameter values ('{2}', {3}).", me, avals.Count, me.DisplayName, rt.Elapsed);
            return avals;
        }

        /// <summary>
        /// Returns every stored argument of the action, regardless of role or parameter set. It
        /// skips the script lookup and parameter granting done by the other two methods.
        /// </summary>
        public IEnumerable<ParamValueItem> GetAllActionValues(RequestInfo reqInfo, ActionContextItem action)
        {
            ASRuntime rt = new ASRuntime();
            ActionContext me = action as ActionContext;
            if (me == null)
                CtrlHelper.ThrowWebAPIError($"{action}='{action.DisplayName}' is not a valid ActionContext!");
            var avals = me.GetMyArguments().ToList();
            _sys.NotifyQueriesUsed(reqInfo, avals);
            Log.DALVIREN.InfoFormat("{0} has {1} parameter values ('{2}', {3}).", me, avals.Count, me.DisplayName, rt.Elapsed);
            return avals;
        }

        /// <summary>
        /// A set is forced only for end users with an empty selection. If the action's script is
        /// not a ScriptRef, the empty selection is returned unchanged.
        /// </summary>
        string _GetParameterSet(ActionContext action, bool isEndUser)
        {
            string pset = action.ParameterSetSelection.Trim();
            // presumably, UI displays the name...
            if (isEndUser && string.IsNullOrEmpty(pset))
            {   // end users only get limited parameter sets...
                if (action.GetRT_MyScript() is ScriptRef script)
                    pset = _EnforceParameterSet(script);   // add mandatory parameter!            
            }
            return pset; // note that the API currently returns the NAME!
        }

        #endregion

        #region IActionBL - Helpers for GetParameterInfo and GetParameterValue

        /// <summary>
        /// Loads the parameters of the action's script and passes them, with the script's context,
        /// to _GrantParamProxies before returning them. A missing script is reported with the
        /// script proxy ID in the message.
        /// </summary>
        IEnumerable<ScriptParameter> _GetVerifiedActionParams(ActionContext me)
        {
            ScriptRef script = me.GetRT_MyScript() as ScriptRef;
            if (script == null)
                CtrlHelper.ThrowWebAPIError($"ActionContext '{me.DisplayName}' has no script (ScriptProxy({me.MyScriptProxy_ID}))");
            // Materialized once so the same list is granted and returned.
            List<ScriptParameter> ps = script.GetMyScriptParameters().ToList();
            _GrantParamProxies(script.GetContext(), ps);
            return ps;
        }

        #endregion


        #region IActionBL: GetActionQueryValues, GetActionQueryInput

        /// <summary>
        /// Pure delegation to _sys.GetQueryDataAsync, which receives the selection's own Verbose
        /// flag; sel is dereferenced here, so it must not be null.
        /// </summary>
        public async Task<QueryResult> UNSYNC_GetActionQueryValuesAsync(RequestInfo ReqInfo, ActionContextItem action, long selectedTarget, ISelection sel, string filter, ParamStringValues dynInputs)
        {
            return await _sys.GetQueryDataAsync(ReqInfo, action, sel, filter, dynInputs, sel.Verbose, selectedTarget);
        }

        /// <summary>
        /// Builds the input values for a dynamic selection query referenced by a parameter. Returns
        /// null when the referenced selection is not a SelectionQuery or is not dynamic.
        /// </summary>
        public ParamStringValues GetActionQueryInput(RequestInfo ReqInfo, ActionContextItem action, ParamQueryRef queryref, string[] inputs, string[] names)
        {
            ActionContext me = action as ActionContext;
            if (me == null)
            {
                Log.DALVIREN.DbgAssertFormat("[{0}] is not an Action Context???", action.ToStringD());
                CtrlHelper.ThrowWebAPIError($"{action}='{action.DisplayName}' is not an Action Context???");
            }
            ISelection sel = queryref.MySelection;
            if (!(sel is SelectionQuery qsel))
                return null;
            if (!(sel is SelectionQuery) || !sel.Dynamic)
                return null;
            // Input names come from the reference's own ValInputNames when set, otherwise from the
            // selection's runtime input names.
            var names0 = !string.IsNullOrEmpty(queryref.ValInputNames)
                ? queryref.GetStrCollProp(ParamQueryRef.SchemaProperties.ValInputNames)
                : qsel.GetStrCollProp(ISelection.SchemaProperties.RT_InputNames);
            // Comma-separated proxy IDs, paired by position with names0 in _PrepareQueryRefs.
            var refs = queryref.IDLIST_MyMMInputRefs.ToIDs(',').ToList();
            var prefs = _PrepareQueryRefs(ReqInfo.JobContext, me, names0, refs);
            // Without explicit names, the caller's inputs are taken by position in the order of
            // the expected names.
            if (names == null)
                names = names0.ToArray();
            _CheckInputThrow(me, sel, names0.ToArray(), names, inputs);
            var ivs = ParamStringValues.FromLists(names, inputs);
            Log.DALVIREN.DbgAssertFormat(refs.Count <= names0.Count(), "Too many dynamic query input references - will ignore! ({0} refs, {1} names)", refs.Count, names0.Count());

            var args = me.GetMyArguments().ToList();
            var RetArgs = new ParamStringValues(false);

            // Walks the expected names, not the caller's, so the result holds only expected inputs
            // that have a query reference; an input with neither a value nor a default is left
            // out. Example: names0 A,B with the caller sending A="x" gives A="x", and B gets the
            // action's stored argument for B's proxy if one exists.
            foreach (var ip in names0)
            {
                var val = ivs.ExtractByName(ip);
                if (prefs.ContainsKey(ip))
                {
                    if (val == null)
                        val = _TryGetParamDefault(me, args, prefs[ip]);
                    if (val != null)
                        RetArgs.Set(ip, val);
                }
            }
            return RetArgs;
        }

        /// <summary>
        /// Wraps _CheckInput: any non-empty message is logged and raised as a Web API error.
        /// </summary>
        void _CheckInputThrow(ActionContextItem action, ISelection sel, string[] inputnames, string[] names, string[] inputs)
        {
            string error = _CheckInput(inputnames, names, inputs);
            if (!string.IsNullOrEmpty(error))
            {
                Log.DALVIREN.DbgAssertFormat("[{0}] Query '{1}' input error: {2}", action.ToStringD(), sel.ToStringD(), error);
                CtrlHelper.ThrowWebAPIError(error);
            }
        }

        /// <summary>
        /// Returns "" when valid, otherwise the first problem found. Inputs may be fewer than
        /// names, and names are matched case-insensitively. Example: expected City, names city,
        /// inputs Paris,Rome gives 2 values for 1 name and so an error.
        /// </summary>
        string _CheckInput(string[] inputnames, string[] names, string[] inputs)
        {
            if (names.Length > inputnames.Length)
                return $"Too much dynamic query input ({names.Length} names, {inputnames.Length} input)";
            if (inputs.Length > names.Length)
                return $"Too much dynamic query input ({inputs.Length} values, {names.Length} names)";
            foreach (var n in names)
                if (!inputnames.Contains(n, StringComparer.InvariantCultureIgnoreCase))
                    return $"Unexpected Query input: '{n}'";
            return "";
        }

        ParamValues<ScriptParameter> _PrepareQueryRefs(IJobConfig jobCtx, ActionContext me, IEnumerable<string> inputnames, IEnumerable<long> inputrefs) // typically, ParamProxies
        {
            // Each proxy ID resolves to its ScriptParameter or to null. An unknown non-null ID is
            // logged but kept as null, so positions still line up with the names.
            var inputparams = inputrefs.Select(pid => {
                var pp = jobCtx.GetEntity<ParamProxy>(pid);
                var param = pp?.MyScriptParameter;
                if (pid != WellKnownIDs.NullID && param == null)
                {
                    Log.DALVIREN.WarnFormat("[{0}] Invalid query input reference '{1}' - no such ScriptParameter! Renamed?", me.ToStringD(), pid);
                }
                return param;
            }).ToList();
            return ParamValues<ScriptParameter>.FromLists(inputnames, inputparams);
        }

        /// <summary>
        /// Uses as default the action argument whose proxy ID matches the parameter's.
        /// ParamQueryRef arguments are skipped; with no match a warning is logged and null
        /// returned.
        /// </summary>
        string _TryGetParamDefault(ActionContext me, IEnumerable<ParamValueItem> args, ScriptParameter param)
        {
            long ppid = param.MyParamProxy_ID;
            ParamValueItem a = args.FirstOrDefault(a1=> a1.MyParamProxy_ID == ppid );
            if (a != null && !(a is ParamQueryRef))
            {
                Log.DALVIREN.DbgAssertFormat(!string.IsNullOrEmpty(a.RT_StringVal), "[{0}({1})] Unexpected empty string from input reference {2} default ({3})",
                    me, param.DisplayName, param.MyParamProxy_ID, a);
                return a.RT_StringVal;
            }
            Log.DALVIREN.WarnFormat("[{0}({1})] No parameter default for missing query input reference {2}!", me, param.DisplayName, param.MyParamProxy_ID);
            return null;
        }

        #endregion

        #region web services (via action names only!)

        /// <summary>
        /// Trimmed, case-insensitive match on DisplayName; the first match wins, and null is
        /// returned when none matches.
        /// </summary>
        public ActionContextItem NameToAction(IJobConfig jobCtx, string name)
        {
            name = name.GetTrimmed();
            // note: XXX.MyName and XXX.DisplayName are NOT the same!
            var act = jobCtx.GetEntities<ActionContextItem>().Where(a => name.Equals(a.DisplayName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            return act;
        }

        /// <summary>
        /// Records the start attempt and reason in the event log. Connector requests also bump the
        /// REST request and failure counters, plus the denied counter for 401 and 403. Job sources
        /// get a plain Exception; every other source gets a Web API error carrying the code.
        /// </summary>
        void _rejectRequest(ActionContextItem action, string reason, ExecutionSource source, HttpStatusCode code = HttpStatusCode.BadRequest)
        {
            CfgHandler.LocalConfig.Eventlog.WStartAction(action, reason, RunSource.ExecutionSourceName(source));
            if (source == ExecutionSource.WebSvcConnector)
            {
                PerfMon.SCRConnectors.RestRequestCount.Inc();
                PerfMon.SCRConnectors.RestRequestRate.Inc();
                PerfMon.SCRConnectors.RestFailedRequestCount.Inc();
                PerfMon.SCRConnectors.RestFailedRequestsPerc.Inc(true);
                if (code == HttpStatusCode.Unauthorized || code == HttpStatusCode.Forbidden)
                    PerfMon.SCRConnectors.RestDeniedRequestCount.Inc();
            }
            if (source == ExecutionSource.Job)
                throw new Exception(reason);
            CtrlHelper.ThrowWebAPIError(code, reason);
        }

        /// <summary>
        /// Starts an action for a web service connector. It checks, in order, that connector starts
        /// are enabled, that the item is an ActionContext and that the connector is verified, and
        /// only then runs the action.
        /// </summary>
        public IEnumerable<JobControl> StartDALVIRENAction(
                RequestInfo ReqInfo, RequestInfo endInfo, ActionContextItem action, string[] TargetNames, string[] ParamValues, string[] ParamNames, string[] Options, int[] runFlags)
        {
            if (!_sys.GetStartDALVIRENEnabled())
                _rejectRequest(action, AppStrings.WebSvcConnector + " " + AppStrings.NotLicensed, ExecutionSource.WebSvcConnector, HttpStatusCode.Forbidden);

            var me = action as ActionContext;
            if (me == null)
                _rejectRequest(action, "Can't run ActionContextItem", ExecutionSource.WebSvcConnector, HttpStatusCode.NotFound);
            ReqInfo.Source = ExecutionSource.WebSvcConnector;
            var conns = _CheckWebSvc(ReqInfo);
            var conn = _VerifyWebSvc(action, conns, ReqInfo, out string error);
            if (conn == null)
                _rejectRequest(action, error, ExecutionSource.WebSvcConnector, HttpStatusCode.Forbidden);
            ReqInfo.Conn = conn;
            int[] flags = RunFlagsHelper.InitFlagsNonInteractive(runFlags);
            bool verbose = me.Verbose;

            // With endInfo present, the action runs on behalf of that end user after an end-user
            // license check, and ReqInfo serves only to verify the connector.
            if (endInfo != null)
            {
                endInfo.Source = ExecutionSource.WebSvcConnector;   // stays through action processing!
                endInfo.Conn = conn;
                if (!CheckEndUserLicense(endInfo.Owner, out error))
                    _rejectRequest(action, error, ExecutionSource.WebSvcConnector, HttpStatusCode.Forbidden);
                return _StartActionSimple(endInfo, me, verbose, null, TargetNames, ParamValues, ParamNames, Options, flags);
            }

            return _StartActionSimple(ReqInfo, me, verbose, null, TargetNames, ParamValues, ParamNames, Options, flags);
        }

        /// <summary>
        /// Interactive start: the caller passes ScriptParameter IDs, which _checkArgs turns into
        /// the parameter names _StartActionSimple expects.
        /// </summary>
        public IEnumerable<JobControl> StartActionSimple(
            RequestInfo ReqInfo, ActionContextItem action, bool Verbose, string tids, string[] Values, long[] ScriptParameters, string[] Options, int[] runFlags)
        {
            var me = action as ActionContext;
            if (me == null)
                _rejectRequest(action, "Can't run ActionContextItem", ReqInfo.Source, HttpStatusCode.NotFound);
            var names = _checkArgs(ReqInfo.JobContext, me.RT_MyScript, ScriptParameters, Values).ToArray();
            var roles = ReqInfo.Roles;
            // The run flags treat every non-admin as an end user, while the source uses
            // IsEndUserRole, so the two role tests can disagree.
            bool isEndUser = !roles.IsAdminRole();
            int[] flags = RunFlagsHelper.InitFlagsInteractive(runFlags, isEndUser, false);
            ReqInfo.Source = roles.IsEndUserRole() ? ExecutionSource.EndUser : ExecutionSource.Operator;
            return _StartActionSimple(ReqInfo, me, Verbose, tids, null, Values, names, Options, flags);
        }

        #endregion 
    }
}
