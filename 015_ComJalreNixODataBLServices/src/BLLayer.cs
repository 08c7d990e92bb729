using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Com.JalreNix.Base;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.BE.EMail;
using Com.JalreNix.BE.ResourceMgr;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.MSGraph;
using System.Runtime;

namespace Com.JalreNix.OData.BLServices
{
 public partial class BLLayer :  IBLServices, ISystem, ISaveChanges, ISelectionMgr, ILicMgr, IActionMgr, IRoleMgr, ITargetMgr, IUserCredsMgr, IConnectorMgr, IEmailInServices, IRunnerStatus, IDisposable
  {
    #region internal infrastructure

    readonly AppSystem _sys;
    readonly IRunner _runner;
    int _maxEUActions = 0;
    int _maxActions = 0;
    int _maxWebs = 0;
    int _maxUnlimitedWebs = 0;
    int _maxEIns = 0;
    bool _ALLOWCHANGEPUBLIC_;
    EmailListener _ImapClient;

    const string CMD_WIPECREDS = "WIPECREDS";
    const string CMD_GETENDUSERS = "GETENDUSERS";
    const string CMD_GETLICUSERS = "GETLICUSERS";
    const char SECSEPARATOR = '#';

    int MaxQueryCount;
    int MaxQueryTime;
    const int PORT_MIN = 1;
    const int PORT_MAX = 65535;
    const int PORT_HTTP = 5985;
    const int PORT_HTTPS = 5986;
    const int PORT_SSH = 22;

    public bool VisibleActionFilter(RequestInfo reqInfo, ActionContextItem action, bool dothrow)
    { if (_VisibleActionFilter(reqInfo, action)) return true;
      if (dothrow)
        CtrlHelper.ThrowWebAPIError(HttpStatusCode.Gone, "Not visible: " + action.ToStringD());
      return false;
    }

    bool _VisibleActionFilter(RequestInfo reqInfo, ActionContextItem action)
    { if (action.RT_RefMissing)  // omit actions with bad proxy references
        return false;
      // Admin and team roles see every action that has intact references. The target and
      // parameter-set checks below apply only to operators and end users.
      if (reqInfo.Roles.IsAdminRole() || reqInfo.Roles.IsTeamRole())
        return true;
      var ac = action as ActionContext;
      if (!Log.DALVIREN.DbgAssertFormat(ac!=null, "Unexpected action {0} in _VisibleActionFilter", action)) 
        return false;
      // An action with no targets is hidden from operators and end users.
      if (ac.MyTargets.Count() == 0)
        return false;
      // Operator
      if (reqInfo.Roles.IsOperatorRole())
        return true;
      // End user
      if (ac.SelectTarget)  // end user can't select targets, even if some are available
        return false;
      // parameter handling
      if (action.RT_ScriptHasParamSets && string.IsNullOrEmpty(ac.ParameterSetSelection))
        return false;  
      return true;
    }
    public IEnumerable<ActionContextItem> VisibleActionFilter(RequestInfo reqInfo, IEnumerable<ActionContextItem> actions)
    { return actions.Where(a => _VisibleActionFilter(reqInfo, a)).ToList(); }

    public void NotifyActionChanged(RequestInfo reqInfo, ActionContextItem action)
    { if (action is ActionContext ac) _sys.UpdateAction(reqInfo, ac); }

    public void NotifyActionDeleted(RequestInfo reqInfo, ActionContextItem action)
    { if (_maxActions > 0) CtrlHelper.ThrowForbiddenError("Access denied - Actions limited in OEM mode");
      if (action is ActionContext ac) _sys.DeleteAction(reqInfo, ac); }
    #endregion


    public ActionContextItem CreateAction(RequestInfo ReqInfo, string Title, long OwnerID, string Comment, long ScriptID, string IDLIST_Tags)
    { var stopwatch = new ASRuntime();
      var ctx = ReqInfo.Roles;
      var entCtx = ReqInfo.JobContext.MyJobCtx;
      // verify reference owner
      var owner = _CreationOwnerCheck(ReqInfo, OwnerID); // returns null for forbidden owner
      if (_maxActions > 0) CtrlHelper.ThrowForbiddenError("Access denied - Actions limited in OEM mode");
      // verify IDLIST_Targets
      var scriptRef = entCtx.GetEntity<ScriptRef>(ScriptID);
      if (scriptRef == null)
        CtrlHelper.ThrowNotFoundError($"Can't create action. Error: No such script (ScriptRef({ScriptID}))");
      else if (ctx.IsTeamRole() && !ctx.IsOwnerVisible(scriptRef))
        _ThrowTeamDeniedReference("script", scriptRef.DisplayName);
      else if (!ModelHelper.PublicOrHasParentOwner(scriptRef, OwnerID))
        _ThrowTeamDeniedReference("script", scriptRef.DisplayName);
      // create entity
      var action =  _GetEntityTemplate<ActionContext>(entCtx, "ActionContext", ActionContext.Schema.BaseSchema);
      action.SetMyOwner(owner);
      action.DisplayName = Title;
      action.Comment = Comment;
      action.SetMyScriptProxy(scriptRef.GetMyScriptProxy());
      // Tags are validated before RT_LIST_TagNames is derived from them, so the names always
      // reflect accepted IDs.
      action.IDLIST_Tags = ModelHelper.ValidateTagIDs(IDLIST_Tags, entCtx);  // may throw webapi error for invalid tags
      action.RT_LIST_TagNames = ModelHelper.ToTagNames(action, entCtx);
      action.Owner = ReqInfo.Owner;
      // publish
      action.Publish(null);
      // finish
      action.SetComputedProps();
      Log.DALVIREN.InfoFormat("{0} created ({1} '{2}', {3}).", action, action.IsOwnedPrivate() ? owner.DisplayName : "public", action.DisplayName, stopwatch.Elapsed);
      return action;
    }

    // ------ ChangeActionParams -----

    bool _MaybeNullRef(ScriptParameter param, string value)
    {
      if (String.IsNullOrEmpty(value))   // suppress empty values for cred 
        return true;
      // "$null" (in any case) and "0" both count as an absent reference. A reference parameter set
      // to either is left empty instead of being resolved.
      if (value.Equals("$null", StringComparison.OrdinalIgnoreCase) || value.Equals("0"))   // suppress empty references for this param
        return true;
      return false;
    }

    bool _IsParamValueEmpty(ScriptParameter param, string value)
    {
      if (String.IsNullOrEmpty(value))   // suppress empty values for cred and boolean
        return true;
      // A boolean "$false" is treated as no value and so is not stored as an argument.
      if ((param.ParamType == ParamType.BooleanType) && value.Equals("$false", StringComparison.OrdinalIgnoreCase))   // suppress false bool
        return true;
      return false;
    }

    void _SetQueryParams(RequestInfo reqInfo, ActionContext me, ParamQueryRef q,string value, bool hide, string inref)
    { var entCtx = reqInfo.JobContext.MyJobCtx;
      // Editable takes the hide flag from the request. The caller forces hide to true for
      // credential, OU and property parameters.
      q.Editable = hide;
      q.HideOnRun = false;  // special: per definition false, can't change
      var selId = StrHelper.StringToLong(value, 0, "ChangeActionParams QueryRef");
      ISelection newsel = null;
      // The selection is looked up and owner-checked only when the ID changes. An ID that resolves
      // to nothing clears MySelection, and then the query has no input names.
      if (selId != q.MySelection_ID)
        { newsel = entCtx.GetEntity<ISelection>(selId);
          if (newsel!=null && !ModelHelper.PublicOrHasParentOwner(newsel, me))
            _ThrowTeamDeniedReference("Query", newsel.DisplayName);
          q.MySelection = newsel;
        }
      var inputList = Com.JalreNix.Util.Entities.Framework.IDList.ToEntities<ParamProxy>(inref, entCtx);

      // patch query input references 
      IEnumerable<string>inputNames =  q.MySelection==null ? new List<string>() : q.MySelection.GetStrCollProp(ISelection.SchemaProperties.RT_InputNames);
      if (q.MySelection != null) {
        if (q.MySelection is QueryDir)
          Log.DALVIREN.DbgAssertFormat(inputNames.Count() >= 1, "[{0}] AD Query '{1}' has no query input", me.ToStringD(), q.MySelection.DisplayName);
        if (inputNames.Count() == 0)
          Log.DALVIREN.DbgAssertFormat(String.IsNullOrEmpty(q.RT_InputNames), "[{0}] Query input decoding error (Query '{1}' on parameter '{2}'): '{3}' -> ''", me.ToStringD(), q.MySelection.ToStringD(), q.DisplayName, q.RT_InputNames);
        else {
          // RT_InputNames is expected to equal the selection's names joined by commas. For
          // example, inputs "User" and "Group" give "User,Group".
          var reconstr = String.Join(",", inputNames);
          Log.DALVIREN.DbgAssertFormat(q.RT_InputNames.Equals(reconstr), "[{0}] Query input decoding error (Query '{1}' on parameter '{2}'): '{3}' -> '{4}'", me.ToStringD(), q.MySelection.ToStringD(), q.DisplayName, q.RT_InputNames, reconstr);
        }
      }
      var newinputRefs = inputList.ToIDs();
      // Input names from the selection are paired with the posted input references. ValInputNames
      // and IDLIST_MyMMInputRefs are then written from the same key set, so the name list and the
      // ID list stay the same length. A name with no matching reference gets NullID.
      var vals = ParamIDValues.FromLists(inputNames, newinputRefs);
      q.SetStrCollProp(ParamQueryRef.SchemaProperties.ValInputNames, vals.Keys, ",");
      var newRefIDs = vals.ExtractByNames(vals.Keys, WellKnownIDs.NullID);
      q.IDLIST_MyMMInputRefs = Com.JalreNix.Util.Entities.Framework.IDList.ToSerializedIDs(newRefIDs, false);
      if (q.MySelection != null) {
        if (!String.IsNullOrEmpty(q.ValInputNames))
        { if (!String.IsNullOrEmpty(inref))
            Log.DALVIREN.DbgAssertFormat(!String.IsNullOrEmpty(q.IDLIST_MyMMInputRefs), "[{0}] Invalid query input references '{1}' for Query '{2}' on parameter '{3}'!", me.ToStringD(), inref, q.MySelection.ToStringD(), q.DisplayName);
          if (inputList.Count()==1)
            Log.DALVIREN.DbgAssertFormat(inref.Equals(q.IDLIST_MyMMInputRefs), "[{0}] Invalid query input reference '{1}' for Query '{2}' on parameter '{3}'!", me.ToStringD(), inref, q.MySelection.ToStringD(), q.DisplayName);
        }
        var qvalnames  = StrHelper.StringToColl(q.ValInputNames, ',');
        var qvalrefs = StrHelper.StringToColl(q.IDLIST_MyMMInputRefs, ',');
        Log.DALVIREN.DbgAssertFormat(qvalnames.Count() == qvalrefs.Count(), "[{0}] Invalid query input reference encoding of '{1}' for Query '{2}' on parameter '{3}': names='{4}' refs='{5}'", me.ToStringD(), inref, q.MySelection.ToStringD(), q.DisplayName, q.ValInputNames, q.IDLIST_MyMMInputRefs);
      }

      q.SetComputedProps();
      // NotifySelectionUsed fires only when a different selection was assigned in this call.
      if (newsel!=null)
        NotifySelectionUsed(reqInfo, newsel);
    }

    public bool ChangeActionParams(RequestInfo ReqInfo, ActionContext me, long[] ScriptParameters, string[] Values, bool[] Hides, string[] Hints, string[] InputRefs)
    { 
        var stopwatch = new ASRuntime();
        var entCtx = ReqInfo.JobContext.MyJobCtx;

        // Argument checks run before any entity is touched. nvalues comes from ScriptParameters,
        // so the other arrays may be shorter; ElementAtOrDefault then yields null or false for the
        // missing entries.
        _checkArgs(ReqInfo.JobContext, me.RT_MyScript, ScriptParameters, Values);
        var nvalues = ScriptParameters.Length;
        // trigger target initialization, if not already done
        _GetVerifiedActionParams(me);
        // create the args mgr
        var argsMgr = new ArgsManager(me.GetMyArguments().ToList(), entCtx);
        for (var i = 0; i < nvalues; i++)  // iterate the json payload triple set
        { var spId = ScriptParameters == null ? 0 : ScriptParameters.ElementAtOrDefault(i);
          var _value = Values == null ? "" : Values.ElementAtOrDefault(i);
          var hidden = Hides != null && Hides.ElementAtOrDefault(i);
          var _hint = Hints == null ? "" : Hints.ElementAtOrDefault(i);
          var inref = InputRefs == null ? "" : InputRefs.ElementAtOrDefault(i);
          var param = entCtx.GetEntity<ScriptParameter>(spId);
          var queryHint = WellKnownStrings.QueryParameterHint.Equals(_hint, StringComparison.Ordinal);
          var isHideType = (param.ParamType == ParamType.CredentialType || param.ParamType == ParamType.OUType || param.ParamType == ParamType.PropertyType);
          // Skips entries with no value unless they carry the query hint, or are non-reference
          // parameters explicitly marked hidden. This keeps the hide flag on a plain parameter
          // that has no value, while an empty reference value on a credential, OU or property
          // parameter is skipped.
          if (!queryHint && _IsParamValueEmpty(param, _value) && !(!isHideType && hidden))
            continue;

          // Special handling for cred 
          if (isHideType) {
            // Credential, OU and property parameters always start hidden. They become editable
            // only when the value resolves to more than one reference.
            hidden = true;  // set to always true,
            if (!_MaybeNullRef(param, _value))   // else leave empty
            { IEnumerable<BaseOwnedEntity> refValues = null;
              if (param.ParamType == ParamType.CredentialType)
                refValues = ParamCredentialRef.GetRefValues(entCtx, _value);
              else if (param.ParamType == ParamType.OUType || param.ParamType == ParamType.PropertyType)
                refValues = ParamTargetRef.GetRefValues(entCtx, _value);
              if (refValues==null || refValues.Count()==0) {
                CtrlHelper.ThrowWebAPIError($"Error changing parameters for action '{me.DisplayName}': Invalid value '{_value}' for parameter '{param.Name}'.");
              }
              else if (!ModelHelper.PublicOrHaveParentOwner(refValues, me)) {
                string owner = ModelHelper.DbgGetParentOwnerError(refValues, me);
                // The format string has three placeholders but only two arguments are passed.
                Log.DALVIREN.WarnFormat("{0}: Invalid ref parameter '{1}' value '{2}': wrong owner, ignored.", param.Name,owner);
                // A reference owned by someone other than the action's owner is dropped rather
                // than rejected. The parameter is then stored with an empty value.
                _value = String.Empty;
              }
              else if (refValues.Count() > 1)  // set Editable to false for multiple references (else it is decided when resolving strings on webserver side).
                hidden = false;
            }
          }

          // create or update DB entity
          var paramValue = argsMgr.Extract(param, true, queryHint);
          if (paramValue == null)
          { paramValue = argsMgr.CreatePrivateParamValueItem(param, _value, queryHint);
            paramValue.SetMyAction(me);
            paramValue.HideOnRun = hidden;
            paramValue.Publish(null);
            if (queryHint) 
              _SetQueryParams(ReqInfo, me, paramValue as ParamQueryRef, _value, hidden, inref);
          }
          else if (paramValue is ParamQueryRef) 
            _SetQueryParams(ReqInfo, me, paramValue as ParamQueryRef, _value, hidden, inref);
          else 
          { ParamValueItem.SetStringValue(paramValue, _value);
            paramValue.HideOnRun = hidden;
          }
          Log.DALVIREN.DebugFormat("{0}: Setting value {1} of {2} ('{3}') to: '{4}'", me, paramValue, param, param.Name, _value);
        }

      me.Owner = ReqInfo.Owner;
      // This must run after the loop. Any existing argument value whose parameter was not
      // processed above, including skipped empty ones, is deleted here.
      var deleted = argsMgr.DeleteArgsLeft(me);
      
      Log.DALVIREN.InfoFormat("{0} changed: {1} argument values created, {2} deleted ('{3}', {4}).", me, argsMgr.GetCreatedCount(), deleted, me.DisplayName, stopwatch.Elapsed);
      return true;
    }


    // ------ ChangeActionTargets -----

    public bool ChangeActionTargets(RequestInfo reqInfo, ActionContext me, string IDLIST_Targets)
    { var stopwatch = new ASRuntime();
      var entCtx = reqInfo.JobContext.MyJobCtx;

      var targets = _GetElementsByID<TargetItem>(entCtx, IDLIST_Targets);
      if (!ModelHelper.PublicOrHaveParentOwner(targets, me))
        _ThrowTeamDeniedReference("target", ModelHelper.DbgGetParentOwnerError(targets, me));

      // Existing target links missing from the new list are removed, except pending ones. Adds are
      // computed against the same list.
      var toRemove = _GetMNsToRemove(me, targets);  // all unreferenced projections are to be removed, except pending
      var toAdd = _GetTargetsToAdd(me, targets);
      if (toRemove.Count > 0)
        { var missing = _GetTargetsToRemove(toRemove);
          Log.DALVIREN.DebugFormat("{0}: Deleting {1} target references, to: {2}", me, toRemove.Count, missing.DisplayList());
          entCtx.DeleteEntities(toRemove);   
        }
      if (toAdd.Count > 0)
        { Log.DALVIREN.DebugFormat("{0}: Adding {1} target references, to: {2}", me, toAdd.Count, toAdd.DisplayList());
          foreach (var t in toAdd) 
          { var mn = entCtx.CreatePrivateEntity<MNActionTarget>();
            mn.SetMyActionContext(me);
            mn.SetMyTargetItem(t);
            mn.Publish(null);
          }
        }
      // No change at all returns false. Pending links that were neither removed nor re-added can
      // also lead here.
      if (toRemove.Count+toAdd.Count==0) 
        return false;   // pending mns cause false return
      // With one target or none there is nothing to select, so SelectTarget is cleared. Without
      // this, end users would never see the action.
      if (me.SelectTarget && targets.Count <= 1)
      { Log.DALVIREN.InfoFormat("[{0}] {1} targets: removing SelectTarget flag.", me, targets.Count);
        me.SelectTarget = false;
      }
      Log.DALVIREN.InfoFormat("{0} changed: {1} targets added, {2} deleted ('{3}', {4}).", me, toAdd.Count, toRemove.Count, me.DisplayName, stopwatch.Elapsed);
      return true;
    }

    // ---------Get Open Action Script --------
    public ScriptRef GetOpenActionScript(RequestInfo reqInfo, ActionContextItem action)
    { var scrRef = action.GetRT_MyScript() as ScriptRef;
      if (scrRef == null)
        CtrlHelper.ThrowNotFoundError($"Action '{action.DisplayName}' has no script (ScriptProxy({action.MyScriptProxy_ID}))");
      return scrRef;
    }

    // -------- Get Open Action Params ---------
    public IEnumerable<ScriptParameter>GetOpenActionParams(RequestInfo ReqInfo, ActionContextItem action)
    { var stopwatch = new ASRuntime();
      var entCtx = ReqInfo.JobContext.MyJobCtx;
      // checks
      var me = action as ActionContext;
      if (me == null)
        CtrlHelper.ThrowWebAPIError($"{action}='{action.DisplayName}' is not a valid ActionContext!");
      // Get actual active parameterset values
      List<ScriptParameter>script_parameters = _GetVerifiedActionParams(me).ToList();  // always sorted by SetIndex
      if (script_parameters.Count == 0)
        return script_parameters; // no parameter that need to be specified -> return empty set
      // prepare evaluation
      var _docalc = new ArgsHandler(entCtx, me);
      // End users are evaluated against the parameter set chosen for them; other roles get their
      // own selection. The result holds only the parameters that still need values.
      var activeParamSet = _GetParameterSet(me, ReqInfo.Roles.IsEndUserRole());
      var params_opened = _docalc.ComputeOpenScriptParameters(script_parameters, activeParamSet).ToList();
      // return open parameter definitions
      Log.DALVIREN.InfoFormat("{0} will require {1} parameter values ('{2}', {3}).", me, params_opened.Count, me.DisplayName, stopwatch.Elapsed);
      return params_opened;
    }

  }
}
