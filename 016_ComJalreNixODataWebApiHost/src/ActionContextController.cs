/*
 * Serves ActionContext entities over OData to callers with the ActionEditor role, on top of the
 * AuthorizedController base class. Reads go through key-based navigation endpoints. Each one loads
 * the action, asks the ActionContextItem for a related entity or list, filters it by the request's
 * read policy and fills computed properties. Writes pass through BeforeEntityUpdate, which
 * restores the runtime statistics, stamps the owner, and checks that each referenced script,
 * credential and profile belongs to the caller's team or is public. It may also start the action
 * on new targets. Deletes and completed updates are reported to the service context so listeners
 * can react.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;

#pragma warning disable 1591

namespace Com.JalreNix.OData.WebApiHost {

    [AllowRole(Roles = "ActionEditor")]
    public class ActionContextController : AuthorizedController<ActionContext>
    {

        #region Default Generated CRUD methods.
        public override IQueryable<ActionContext> Get()
        {
            // Listing all actions through this controller is refused with a Web API error whose
            // message points callers to ActionContextItem.Get.
            CtrlHelper.ThrowWebAPIError("No ActionContext.Get; use ActionContextItem.Get instead");
            return null;
        }

        #region PrepareEntity

        protected override bool BeforeDeleteEntity(ActionContext entity)
        {
            // Listeners are notified only after the base delete check allows the delete.
            bool allowed = base.BeforeDeleteEntity(entity);
            if (allowed)
                SRServiceContext.NotifyActionDeleted(SRRequestContext, entity);
            return allowed;
        }

        /// <summary>
        /// Runs before an update is persisted. Returning true lets it proceed, and any Throw call
        /// below aborts it. Patch is used only to detect which runtime (RT_) properties the client
        /// actually changed.
        /// </summary>
        protected override bool BeforeEntityUpdate(ActionContext Update, ActionContext OriginalEntity, Delta<ActionContext> Patch = null)
        {
            // exclude these from patches of the main property values
            Update.AvgRuntime = OriginalEntity.AvgRuntime;
            // The runtime counters are kept from the stored entity, so a client patch can never
            // overwrite statistics gathered while running.
            Update.LastStartUTC = OriginalEntity.LastStartUTC;
            Update.StartedCount = OriginalEntity.StartedCount;
            // The owner always comes from the current request, not from the client payload, so
            // ownership cannot be reassigned by an update.
            Update.Owner = SRRequestContext.Owner;

            // -------------------------------------------------
            // find the actual tags to persist by mapping the passed ids by rawdata, if needed
            // -------------------------------------------------
            Update.IDLIST_Tags = ODataHelper.ValidateTagIDs(SRJobContext, Update.IDLIST_Tags);
            // Tab IDs are rebuilt from the tab names, so any IDLIST_Tabs value sent by the client
            // is replaced by the granted names' IDs.
            Update.IDLIST_Tabs = SRServiceContext.UNSYNC_GrantTagNames(SRRequestContext, Update.LIST_TabNames);

            // -------------------------------------------------
            // validate that any script or credential this new entity uses is accessible to the operator
            // Used the passed in updated value, not OriginalEntity's!
            // -------------------------------------------------
            long profileID = Update.MyScriptProxy_ID;
            if (!ModelHelper.PublicOrHasParentOwner<ScriptProxy>(profileID, OriginalEntity))
            {
                ODataHelper.ThrowTeamDeniedReference("Script", ModelHelper.DbgGetParentOwnerError<ScriptProxy>(profileID, OriginalEntity));
            }

            // The credential is checked only when PreferMyUserCredential is set; otherwise the ID
            // is discarded.
            long credentialID = Update.MyUserCredential_ID;
            if (!Update.PreferMyUserCredential)
            {
                // they are ignored
                Log.DALVIREN.DbgAssertFormat(credentialID == WellKnownIDs.NullID, "[{0}]: Ignoring RunAs credential ID {1} due to PreferMyUserCredential", OriginalEntity.ToStringD(), credentialID);
                // With PreferMyUserCredential false, a supplied credential ID is cleared to NullID
                // rather than rejected. The assert above only flags in debug that a non-null ID
                // arrived.
                Update.MyUserCredential_ID = (long)WellKnownIDs.NullID;
            }
            else if (!ModelHelper.PublicOrHasParentOwner<UserCredentials>(credentialID, OriginalEntity))
            {
                ODataHelper.ThrowTeamDeniedReference("Credential", ModelHelper.DbgGetParentOwnerError<UserCredentials>(credentialID, OriginalEntity));
            }
            
            // The false flag is passed to both the entity lookup and the re-serialization below.
            bool updatePersisted = false;
            var profileProxies = IDList.ToEntities<ScriptProxy>(Update.IDLIST_MyMMProfileScriptProxies, SRJobContext.MyJobCtx, true, updatePersisted);
            // Ownership is checked on each proxy's underlying script, not on the proxy itself.
            var profiles = profileProxies.Select<ScriptProxy, ScriptRef>(proxy => proxy.MyScript);
            if (!ModelHelper.PublicOrHaveParentOwner(profiles, OriginalEntity))
            {
                ODataHelper.ThrowTeamDeniedReference("Profile Script", ModelHelper.DbgGetParentOwnerError(profiles, OriginalEntity));
            }
            // The list is re-serialized from the resolved entities, so only IDs that resolved to
            // ScriptProxy entities are stored.
            Update.IDLIST_MyMMProfileScriptProxies = IDList.ToSerializedIDs(profileProxies, updatePersisted);

            // When the client changed the runtime profile list, it is given as ScriptRef IDs.
            // These are mapped to their proxies, and the result replaces the list computed just
            // above, so the RT_ form wins when both are sent.
            if (HasValueChanged(Patch, ActionContextItem.SchemaProperties.RT_IDLIST_ProfileIDs))
            {
                // If we are patching to invokle a profile list, do the RT->SER mapping here.
                bool updateRT = false;
                // Here ownership is checked on the ScriptRef entities themselves, before their
                // proxies are serialized.
                var profileRefs = IDList.ToEntities<ScriptRef>(Update.RT_IDLIST_ProfileIDs, SRJobContext.MyJobCtx, true, updateRT);
                var profileProxies2 = profileRefs.Select<ScriptRef, ScriptProxy>(profile => profile.MyScriptProxy);
                if (!ModelHelper.PublicOrHaveParentOwner(profileRefs, OriginalEntity))
                {
                    ODataHelper.ThrowTeamDeniedReference("Profile Script", ModelHelper.DbgGetParentOwnerError(profileRefs, OriginalEntity));
                }
                else
                {
                    Update.IDLIST_MyMMProfileScriptProxies = IDList.ToSerializedIDs(profileProxies2, updateRT);
                }
            }
            else if (HasValueChanged(Patch, ActionContextItem.SchemaProperties.RT_ProfileID) && Update.RT_ProfileID != WellKnownIDs.NullID)
            {
                // For backward compatibility, support for the tunneled RT_ProfileID to IDLIST_MyMMProfileScriptProxies is removed.
                throw new Exception(string.Format("{0} ({1})", AppStrings.FunctionDeprecated, AppStrings.ProductName_AdminApp));
            }

            // Changing the targets starts the action at once, and this happens after the checks
            // above, which may throw.
            if (HasValueChanged(Patch, ActionContextItem.SchemaProperties.RT_IDLIST_Targets))
            {
                // Sepcial case for invoking an action if its RT_IDLIST_Targets was updated (UNSYNC).
                string targetIdList = Update.RT_IDLIST_Targets;
                // The targets change is applied against OriginalEntity, the stored state, before
                // the update itself is persisted.
                SRServiceContext.ChangeActionTargets(SRRequestContext, OriginalEntity, targetIdList);
            }


            // Reaching this point means every reference check passed, so the update is always
            // allowed.
            return true;
        }

        /// <summary>
        /// Called after the update is stored. Listeners then receive the persisted entity,
        /// including the rewritten profile proxy list.
        /// </summary>
        protected override void EntityUpdated(ActionContext Update, ActionContext updatedEntity, Delta<ActionContext> Patch = null)
        {
            /* Because the IDLIST_MyMMProfileScriptProxies and RT_... have changed, notify them */
            SRServiceContext.NotifyActionChanged(SRRequestContext, updatedEntity);
        }

        #endregion
        #endregion

        #region Generated Code

        /// <summary>
        /// Schema the base class uses to describe ActionContext properties.
        /// </summary>
        protected override EntitySchema SRTypeSchema => Base.ModelData.ActionContext.Schema;

        #region CTOR
        public ActionContextController(IBLServices handler) : base(handler)
        {
            // Sets the policy flags before the controller serves any request.
            Initialize_ActionContextController();
        }


        void Initialize_ActionContextController()
        {
            // Marks the entity as writable and restricted to its owner for the base class's policy
            // checks.
            IsPolicyReadOnly = false;
            IsPolicyOwnerOnly = true;
        }

        #endregion


    /// <summary>
    /// Action object basics
    /// </summary>
    /// <param name="key">framework OData key</param>
    [AllowSlave]
    [EnableQuery]
    public IQueryable<ParamValueItem> GetMyArguments([FromODataUri] long key)
    {
        // GetEntityOrThrow resolves the key, and the cast below requires the loaded entity to be
        // an ActionContextItem, or an InvalidCastException is raised.
        var action = GetEntityOrThrow(key);
            IEnumerable < ParamValueItem > arguments = ((ActionContextItem)action).GetMyArguments(); 
            // The read policy is applied first, so computed properties are set only on arguments
            // the caller is allowed to see.
            arguments = ReadRequestPolicyFilter<ParamValueItem>(arguments);
            BaseEntity.SetComputedProps(arguments);
            // Returned as IQueryable so that EnableQuery can apply OData query options to the
            // in-memory list.
            return arguments.AsQueryable();
    }

    /// <summary>
    /// Action object basics
    /// </summary>
    /// <param name="key">framework OData key</param>
    [AllowSlave]
    [EnableQuery]
    public UserCredentials GetMyUserCredential([FromODataUri] long key)
    {
        // This and the following single-entity navigations share one sequence: load the action by
        // key, fetch the related entity, apply the read policy to it, then set its computed
        // properties.
        var action = GetEntityOrThrow(key);
            UserCredentials credential = ((ActionContextItem)action).GetMyUserCredential(); 
            credential = ReadRequestPolicyFilter<UserCredentials>(credential); 
            BaseEntity.SetComputedProps(credential);
            return credential;
    }

    /// <summary>
    /// Action object basics
    /// </summary>
    /// <param name="key">framework OData key</param>
    [AllowSlave]
    [EnableQuery]
    public SelectionChoice GetMySelectionChoice([FromODataUri] long key)
    {
        var action = GetEntityOrThrow(key);
            // The selection choice is read directly from the action item and goes through the same
            // policy filter as other navigations.
            SelectionChoice selectionChoice = ((ActionContextItem)action).GetMySelectionChoice(); 
            selectionChoice = ReadRequestPolicyFilter<SelectionChoice>(selectionChoice); 
            BaseEntity.SetComputedProps(selectionChoice);
            return selectionChoice;
    }

    /// <summary>
    /// Action object basics
    /// </summary>
    /// <param name="key">framework OData key</param>
    [AllowSlave]
    [EnableQuery]
    public ScriptProxy GetMyScriptProxy([FromODataUri] long key)
    {
        var action = GetEntityOrThrow(key);
            // This returns the action's main script proxy, the same one whose ownership
            // BeforeEntityUpdate checks through MyScriptProxy_ID.
            ScriptProxy scriptProxy = ((ActionContextItem)action).GetMyScriptProxy(); 
            scriptProxy = ReadRequestPolicyFilter<ScriptProxy>(scriptProxy); 
            BaseEntity.SetComputedProps(scriptProxy);
            return scriptProxy;
    }

    /// <summary>
    /// Action object basics
    /// </summary>
    /// <param name="key">framework OData key</param>
    [AllowSlave]
    [EnableQuery]
    public ScriptItem GetRT_MyScript([FromODataUri] long key)
    {
        var action = GetEntityOrThrow(key);
            // RT_MyScript is a runtime view exposed by the item. Like the stored references, it
            // passes the read policy before it is returned.
            ScriptItem script = ((ActionContextItem)action).GetRT_MyScript(); 
            script = ReadRequestPolicyFilter<ScriptItem>(script); 
            BaseEntity.SetComputedProps(script);
            return script;
    }

    /// <summary>
    /// Action object basics
    /// </summary>
    /// <param name="key">framework OData key</param>
    [AllowSlave]
    [EnableQuery]
    public ScriptSequence GetMyScriptSequence([FromODataUri] long key)
    {
        var action = GetEntityOrThrow(key);
            // The script sequence follows the same load, filter and compute order as the
            // navigations above.
            ScriptSequence scriptSequence = ((ActionContextItem)action).GetMyScriptSequence(); 
            scriptSequence = ReadRequestPolicyFilter<ScriptSequence>(scriptSequence); 
            BaseEntity.SetComputedProps(scriptSequence);
            return scriptSequence;
    }

    /// <summary>
    /// Action object basics
    /// </summary>
    /// <param name="key">framework OData key</param>
    [AllowSlave]
    [EnableQuery]
    public ScriptProxy GetMyProfileScriptProxy([FromODataUri] long key)
    {
        var action = GetEntityOrThrow(key);
            // Returns a single profile proxy, separate from the multi-profile list served by
            // GetMyMMProfileScriptProxies.
            ScriptProxy profileProxy = ((ActionContextItem)action).GetMyProfileScriptProxy(); 
            profileProxy = ReadRequestPolicyFilter<ScriptProxy>(profileProxy); 
            BaseEntity.SetComputedProps(profileProxy);
            return profileProxy;
    }

    /// <summary>
    /// Action object basics
    /// </summary>
    /// <param name="key">framework OData key</param>
    [AllowSlave]
    [EnableQuery]
    public IQueryable<ScriptProxy> GetMyMMProfileScriptProxies([FromODataUri] long key)
    {
        var action = GetEntityOrThrow(key);
            // These are the proxies stored in IDLIST_MyMMProfileScriptProxies, the list
            // BeforeEntityUpdate validates and rewrites.
            IEnumerable < ScriptProxy > profileProxies = ((ActionContextItem)action).GetMyMMProfileScriptProxies(); 
            profileProxies = ReadRequestPolicyFilter<ScriptProxy>(profileProxies);
            BaseEntity.SetComputedProps(profileProxies);
            // As with the arguments, the filtered list is wrapped as IQueryable so that OData
            // query options apply after the policy filter.
            return profileProxies.AsQueryable();
    }

        #endregion

    }
}
#pragma warning restore 1591
