/*
 * Filters a script's parameters down to those an action should show, using the action's current
 * argument values. Each public method reads the action's arguments and runs the shared filter,
 * which keeps a parameter only if its parameter set matches and it is not a token, credential,
 * target-reference or hidden-on-run one. The caller gets the kept parameters, extended
 * ParameterInfo objects, or the matching existing argument values.
 */
namespace Com.JalreNix.OData.BLServices
{
    using Base.ModelData;
    using Base.Services;
    using System;
    using System.Collections.Generic;
    using Util.Util;
    using Util.Entities.Framework;
    using System.Linq;

    internal class ArgsHandler
    {
      
        private EntityContext _ctx;
        private ActionContext _action;
        /// <summary>
        /// Filled only by ComputeOpenActionParameters and never cleared, so repeated calls on one
        /// instance append to the same list.
        /// </summary>
        private List<ParameterInfo> _args;

        public ArgsHandler(EntityContext ctx, ActionContext action)
        {
            _ctx = ctx;
            _action = action;
            _args = new List<ParameterInfo>();
        }

        public IEnumerable<ScriptParameter> ComputeOpenScriptParameters(List<ScriptParameter> scriptparameters, string paramSet)
        {
            var currentAnswer = _action.GetMyArguments().ToList();
            return _ComputeActionParams(scriptparameters, currentAnswer, paramSet);
        }

        public IEnumerable<ParameterInfo> ComputeOpenActionParameters(List<ScriptParameter> scriptparameters, string paramSet)
        {
            var currentAnswer = _action.GetMyArguments().ToList();
            // The returned list is ignored here; extend is true, so the result arrives through
            // _args instead.
            _ComputeActionParams(scriptparameters, currentAnswer, paramSet, true);
            return _args;
        }

        public IEnumerable<ParamValueItem> ComputeOpenActionValues(List<ScriptParameter> scriptparameters, string paramSet)
        {
            var currentAnswer = _action.GetMyArguments().ToList();
            var act = _ComputeActionParams(scriptparameters, currentAnswer, paramSet);

            // Kept parameters select the existing arguments to return. If A and B are kept and
            // arguments exist for A and C, only A's argument is returned, and B yields nothing.
            var idlist = act.Select(p => p.MyParamProxy_ID);
            return currentAnswer.Where(arg => idlist.Contains((arg.MyParamProxy_ID))).ToList(); ;
        }
        /// <summary>
        /// An empty parameter list returns that same list instance without creating the
        /// ArgsManager.
        /// </summary>
        private IEnumerable<ScriptParameter> _ComputeActionParams(List<ScriptParameter> scriptparameters, List<ParamValueItem> existingArgs, string paramSet, bool extend = false)
        {
            // no parameters is fast without db access...
            if (scriptparameters.Count == 0)
                return scriptparameters;

            // wrap the argument collection functionality
            var argMgr = new ArgsManager(existingArgs, _ctx);

            var newActionParams = new List<ScriptParameter>();
            foreach (var param in scriptparameters)
            {
                // extract the (maybe default) value; do not allow evaluate lists or persist defaults (no side effects)
                var val = argMgr.Extract(param, false, false);

                // include all without a paramset, and those that match
                if (_IsParamSetParam(paramSet, param) && _IsOperatorParam(param, val))
                {
                    newActionParams.Add(param);
                    if (extend)
                    {                        
                        // Each kept parameter is extended and stamped with the action's
                        // DelegateRequireReason and ParameterSetSelection.
                        var info = param.ExtendToZombie<ParameterInfo>();
                        info.DelegateRequireReason = _action.DelegateRequireReason;
                        info.ParameterSetSelection = _action.ParameterSetSelection;
                        _args.Add(info);
                    }
                }


            }

            return newActionParams;
        }

        /// <summary>
        /// Excludes a parameter only when a paramSet is requested, the parameter has a filter, and
        /// that filter does not contain the set. An empty paramSet keeps everything.
        /// </summary>
        private static bool _IsParamSetParam(string paramSet, ScriptParameter param)
        {
            // if no paramSet is filtered, or the parameter is not filtered -> it is in
            if (!string.IsNullOrEmpty(paramSet) && !String.IsNullOrEmpty(param.LIST_ParamSetFilter) &&
                !ModelHelper.ParameterSetContains(paramSet, param, ScriptParameter.SchemaProperties.LIST_ParamSetFilter))
                return false;
            return true;
        }

        /// <summary>
        /// Type checks on the parameter come first, then reference value types. A null value counts
        /// as visible.
        /// </summary>
        private static bool _IsOperatorParam(ScriptParameter param, ParamValueItem val)
        {
            // backup: skip certain parameters from web frontend
            if (param != null)
                if (param.ParamType == ParamType.token || param.ParamType == ParamType.credential || param.ParamType == ParamType.targetref)
                    return false;
            // if the value is a reference, it is never shown
            if (val is ParamCredentialRef || val is ParamTargetRef)
                return false;


            // only show web visible or non infered values
            if (val == null || val.HideOnRun == false)
                return true;
            // Reached only for a non-null value whose HideOnRun is true.
            return false;
            
        }

    }
}
