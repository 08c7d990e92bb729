using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Server-side operations on actions. Every call takes the RequestInfo so it can be checked
    /// against the caller's roles.
    /// </summary>
    public interface IActionMgr
    {

        /// <summary>
        /// return the status of an actions visibilty but with the option to throw an informational exception
        /// </summary>
        /// <param name="reqInfo"></param>
        /// <param name="action"></param>
        /// <param name="dothrow"></param>
        /// <returns>true only if visible</returns>
        bool VisibleActionFilter(RequestInfo reqInfo, ActionContextItem action, bool dothrow);

        /// <summary>
        /// return the subset of actions visibilty for us
        /// </summary>
        /// <param name="reqInfo"></param>
        /// <param name="actions"></param>
        /// <returns>true only if visible</returns>
        IEnumerable<ActionContextItem> VisibleActionFilter(RequestInfo reqInfo, IEnumerable<ActionContextItem> actions);

        /// <summary>
        /// Called after an action has been changed, so dependent state can react.
        /// </summary>
        void NotifyActionChanged(RequestInfo reqInfo, ActionContextItem action);

        void NotifyActionDeleted(RequestInfo reqInfo, ActionContextItem action);
   
        // ================================

        /// <summary>
        /// Make the professional services call from a validated client to create an action
        /// Uses the client's account or requestor or licOwner to take over the role of owner if
        /// none given
        /// </summary>
        /// <param name="ReqInfo"></param>
        /// <param name="Title"></param>
        /// <param name="OwnerID"></param>
        /// <param name="Comment"></param>
        /// <param name="ScriptID"></param>
        /// <param name="IDLIST_Tags"></param>
        /// <returns></returns>
        ActionContextItem CreateAction(RequestInfo ReqInfo, string Title, long OwnerID, string Comment, long ScriptID, string IDLIST_Tags);

        IEnumerable<EntityInfo> GetUsedBy(RequestInfo reqInfo, ActionContext entity);

        // old action code from the SynchExec class
        bool ChangeActionParams(RequestInfo ReqInfo, ActionContext me, long[] ScriptParameters, string[] Values, bool[] Hides, string[] Hints, string[] InputRefs);

        /// <summary>
        /// IDLIST_Targets is a delimited list of target identifiers.
        /// </summary>
        bool ChangeActionTargets(RequestInfo ReqInfo, ActionContext me, string IDLIST_Targets);

        #region open action stuff

        IEnumerable<ParamValueItem> GetAllActionValues(RequestInfo reqInfo, ActionContextItem action);

        /// <summary>
        /// Run the action with full control over settings.
        /// tids, which could be missing (action applied at full) are identifiers understood by all clients
        /// </summary>
        /// <param name="Options">select pre/post/report/mail options based on key=value pairs</param>
        /// <param name="runFlags">select the runmode</param>
        /// <returns>jobControls</returns>
        IEnumerable<JobControl> StartAction(RequestInfo reqInfo, ActionContextItem action,
                                ActionContext actiondummy, string tids, bool Verbose,
                                string[] Values, long[] ScriptParameters, string[] Options, int[] runFlags);

        /// <summary>
        /// jobID 0 cancels all of the action's jobs rather than one job.
        /// </summary>
        IEnumerable<JobControl> CancelAction(RequestInfo reqInfo, ActionContextItem action, long jobID = 0);

        #region new open functions

        ScriptRef GetOpenActionScript(RequestInfo reqInfo, ActionContextItem action);
        IEnumerable<ScriptParameter> GetOpenActionParams(RequestInfo reqInfo, ActionContextItem action);
        IEnumerable<ParamValueItem> GetOpenActionValues(RequestInfo reqInfo, ActionContextItem action);

        ///
        /// if the ParaQueryRef names a query it's run. the input strings describe the available values and
        /// the names describe the columns values. if the queryref is against an external instance only possible values are defined and no query is run
        ParamStringValues GetActionQueryInput(RequestInfo reqInfo, ActionContextItem action, ParamQueryRef queryref, string[] inputs, string[] names);

        // UNSYNCED async for HTTP server
        Task<QueryResult> UNSYNC_GetActionQueryValuesAsync(
            RequestInfo reqInfo, 
            ActionContextItem action, 
            long selectedTarget, 
            ISelection sel, 
            string filter, 
            ParamStringValues dynInputs);
        
        #endregion

        #endregion // openaction functions

        #region SYNC PUBLIC ACTION

        // buildin action sync code stuff
        IEnumerable<JobControl> StartActionSimple(RequestInfo reqInfo, ActionContextItem action, bool Verbose,
                                string tids, string[] Values, long[] ScriptParameters, string[] Options, int[] runFlags);


        /// <summary>
        /// Starts the DALVIREN action "action" which must be an DALVIREN default action and matches
        /// the DALVIREN scriptname, also extracted to define the valuesmap that is used to parse the parameters.
        /// Several checks are done to alleviate parameter mishaps against the existing script.
        /// Takes non-generic asked inputs (for now: reportconfig, selectionName) and turns them stage, machine, report.
        /// </summary>
        /// <param name="reqInfo"></param>
        /// <param name="endInfo"></param>
        /// <param name="action"></param>
        /// <param name="TargetNames"></param>
        /// <param name="ParamValues"></param>
        /// <param name="ParamNames"></param>
        /// <param name="Options"></param>
        /// <param name="runFlags"></param>
        /// <returns></returns>
        IEnumerable<JobControl> StartDALVIRENAction(RequestInfo reqInfo, RequestInfo endInfo, ActionContextItem action, string[] TargetNames, string[] ParamValues, string[] ParamNames, string[] Options, int[] runFlags);

        IEnumerable<ParameterInfo> GetParameterInfo(RequestInfo reqInfo, ActionContextItem action);

        #endregion

        /// <summary>
        /// Resolves an action by its name within the given job context, not within a request.
        /// </summary>
        ActionContextItem NameToAction(IJobConfig jobCtx, string name);
    }
}
