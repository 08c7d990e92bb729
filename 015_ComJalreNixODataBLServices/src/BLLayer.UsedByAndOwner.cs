/*
 * Business-layer helpers that turn ID lists into entities, check owners, find the objects that
 * depend on a given object, change ownership, run the inbound email listener and collect tags. The
 * GetUsedBy overloads each build a fresh EntityContext on the EntityInfo registry, feed the
 * referencing entities through Dehydrator under a guard made from the request, and return the
 * collected EntityInfo records. ChangeOwner relies on them: it validates the new owner, picks the
 * overload by runtime type, and rejects the change if any dependent is not owned by the new owner.
 * The three email methods share the _ImapClient field and are meant to run in the order start,
 * stopping, stop.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Com.JalreNix.BE.ResourceMgr;
using Com.JalreNix.BE.EMail;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.MSGraph;

namespace Com.JalreNix.OData.BLServices
{
    /// <summary>SRAS business layer - Service side functionality.</summary>
    /// <remarks>Business rules, workflow, security, data integrity.</remarks>
    public partial class BLLayer : Base.Services.IBLServices, ISystem, ISaveChanges, ISelectionMgr, ILicMgr, IActionMgr, IRoleMgr, ITargetMgr, IUserCredsMgr, IConnectorMgr, IEmailInServices, IRunnerStatus, IDisposable
    {
  #region Generic helper

        /// <summary>
        /// Resolves an ID list to entities of one type, skipping zero IDs; for example IDs 5, 0 and
        /// 7 give lookups for 5 and 7 only, and a missing 7 raises a not-found error naming the
        /// type and ID. With required set, a list that yields no entity (empty, or only zeros)
        /// raises a Web API error.
        /// </summary>
        private List<EntityType> _GetElementsByID<EntityType>(EntityContext ctx, string ids, bool required = false) where EntityType : BaseEntity
        {
            List<EntityType> lst = new List<EntityType>();
            long[] a_lst = IDList.ToIDs(ids).ToArray();
            foreach( long lid in a_lst ) {
                if( lid == 0 ) { continue; }
                EntityType ent = ctx.GetEntity<EntityType>(lid);
                if( ent != null ) { lst.Add(ent); }
                else { CtrlHelper.ThrowNotFoundError(String.Format("Error: No such element {0}", BaseEntity.DbgString<EntityType>(lid))); }
            }
            if( required && lst.Count == 0 ) { CtrlHelper.ThrowWebAPIError(String.Format("Error: No {0} element specified", typeof(EntityType).Name)); }
            return lst;
        }
        /// <summary>
        /// Single-ID version of the lookup above: ID 0 means no reference and returns null without
        /// a lookup, while any other ID that does not resolve raises a not-found error.
        /// </summary>
        private EntityType _GetElementByID<EntityType>(EntityContext ctx, long id) where EntityType : BaseEntity
        {
            EntityType ret = default(EntityType);
            if( id != 0 ) {
                ret = ctx.GetEntity<EntityType>(id);
                if( ret == null ) { CtrlHelper.ThrowNotFoundError(String.Format("Error: No such element {0}", BaseEntity.DbgString<EntityType>(id))); }
            }
            return ret;
        }

        /// <summary>Creates missing ParamProxy items. This scenario should not exist but is possible in some cases. (4.0.674, 4.3.674)</summary>
        /// <remarks>Checked at import/copy/create.</remarks>
        private int _GrantParamProxies( EntityContext ctx, IEnumerable<ScriptParameter> scriptparameters )
        {
            // Counts only proxies created here, so the caller learns how many parameters had no
            // ParamProxy.
            int cProxies = 0;
            foreach( var paramItem in scriptparameters ) {
                // This test is for rare cases where somebody makes life hard...
                var proxyItem = ctx.GetEntity<ParamProxy>( paramItem.MyParamProxy_ID );
                if( proxyItem == null ) {
                    // ConnectProxy's result tells whether a new proxy was made; the entity is then
                    // fetched again so the logged value is the connected proxy.
                    bool bCreated = ProxyHelper.ConnectProxy<ParamProxy>(ctx, paramItem, paramItem.DisplayName, paramItem.GUID, ScriptParameter.SchemaProperties.MyParamProxy, true, true);
                    proxyItem = ctx.GetEntity<ParamProxy>( paramItem.MyParamProxy_ID );
                    if( bCreated ) {
                        ++cProxies;
                        Log.DALVIREN.WarnFormat("On-demand ParamProxy creation required for {0}: {1}", paramItem.GUID, proxyItem);
                        continue;
                    }
                    else { Log.DALVIREN.DbgAssertFormat("FATAL: On-demand creating a ParamProxy for {0}, but is not new: {1}", paramItem.GUID, proxyItem.ExtRef); }
                }
            }
            return cProxies;
        }
        #endregion

  #region Security helper

        /// <summary>Create Owner security check. Takes owner from identity if not specified.</summary>
        private RoleAssignment _CreationOwnerCheck( RequestInfo req, long OwnerID, bool allowPublic = false )
        {
            // The owner is resolved with public always allowed; this method's own allowPublic flag
            // only relaxes the team membership check below.
            CurrentRoles allowedroles = req.Roles;
            RoleAssignment owner = _ChangeOwnerCheck(req.JobContext.MyJobCtx, OwnerID, allowPublic: true);
            // Any explicit owner must be a team account; a null owner skips this check.
            if( owner != null && ! WellKnownIDs.IsATEAMAccount(owner) ) { CtrlHelper.ThrowForbiddenError(@"Owner must be a Team account!", AppStrings.PermissionDenied); }
            // Admins may create for any team owner; team-role users only for one of their own
            // teams unless allowPublic is set; every other role is refused.
            if( ! allowedroles.IsAdminRole() ) {
                if( allowedroles.IsTeamRole() ) {
                    if( ! allowPublic && ! ModelHelper.HasSuchOwner( allowedroles.GetMyTeams(), OwnerID) ) { CtrlHelper.ThrowForbiddenError(String.Format("Can't create element. Error: Wrong owner ({0})", OwnerID), AppStrings.PermissionDenied); }
                }
                else { CtrlHelper.ThrowForbiddenError("Access denied (Admin required): " + allowedroles.AccountNames, AppStrings.PermissionDenied); }
            }
            return owner;
        }

        /// <summary>Change Owner security check.</summary>
        private static RoleAssignment _ChangeOwnerCheck( EntityContext ctx, long OwnerID, bool allowPublic = false )
        {
            // The owner is looked up before the checks so the same result serves both the public
            // test and the not-found test.
            RoleAssignment owner = ModelHelper.GetOwner(OwnerID, ctx);
            // WellKnownIDs.NullID stands for public ownership, which is refused unless the caller
            // allows it.
            if( !allowPublic && OwnerID == WellKnownIDs.NullID ) { CtrlHelper.ThrowWebAPIError("Change to public is not implemented"); }
            // A non-public ID that resolves to no account is a not-found error rather than a
            // silent switch to public.
            if( OwnerID != WellKnownIDs.NullID && owner == null) { CtrlHelper.ThrowNotFoundError(String.Format("Error: No such owner account ({0})", OwnerID)); }
            return owner;
        }

        /// <summary>Throw ErrorInfo exception regarding illegal owner reference.</summary>
        private void _ThrowTeamDeniedReference( string elemtype, string deniedhint)
        {
            // Message names the kind of referencing element and its display name, so the user sees
            // which dependency blocks the owner change.
            string strMsg = string.Format("Incompatible owner - {0} reference '{1}'.", elemtype, deniedhint);
            Log.DALVIREN.Warn("Throwing WebAPIError: " + strMsg);
            CtrlHelper.ThrowWebAPIError(strMsg);
        }
        #endregion

  #region [GETs with dependencies - IBLServices]

#region [GET - Used By]

        /// <summary>
        /// Get a list of other JalreNix objects depending on a specific object
        /// </summary>
        /// <param name="reqInfo"> request information </param>
        /// <param name="entity"> entity to check </param>
        /// <returns> enumeration of dependencies on the selected object </returns>
        public IEnumerable<EntityInfo> GetUsedBy( RequestInfo reqInfo, UserCredentials entity )
        {
            // A separate context on the EntityInfo registry collects the results, so the returned
            // records stay apart from the model entities being scanned.
            EntityContext entityCtx = new EntityContext(ModelHelper.GetEntityInfoRegistry());
            // The guard derived from the request and entity is passed to every Dehydrate call
            // below.
            RequestInfo guard = Dehydrator.GetGuard( reqInfo, entity );

            // Each call adds one kind of referrer with a hint string that later appears as
            // SourceHint in ownership errors.
            Dehydrator.Dehydrate( guard, entityCtx, entity.GetMyActionContexts(), "Action RunAs" );
            foreach( var paramItem in entity.GetMyParamCredentialRefs() ) { Dehydrator.Dehydrate( guard, entityCtx, paramItem.GetMyAction(), String.Format("'{0}' Parameter Default", paramItem.DisplayName) ); }
            // Besides direct references, every ParamCredentialRef in the entity's context is
            // scanned and kept when its comma-separated credential ID list contains this entity's
            // ID; each match is paired with its action and a hint that includes the parameter
            // name.
            var actionsWithParamCreds = ((BaseEntity)entity).GetContext().GetEntities<ParamCredentialRef>(false).Where(pcr => IDList.ContainsID(pcr.IDLIST_MyMMUserCredentials, entity.ID, ',')).Select(pcr => new KeyValuePair<ActionContext, string>(pcr.GetMyAction(), String.Format("'{0}' Parameter selectable input", pcr.DisplayName))).ToList();
            Dehydrator.Dehydrate( guard, entityCtx, actionsWithParamCreds );

            Dehydrator.Dehydrate( guard, entityCtx, entity.GetMyTargetItems(), "Target RunAs" );
            Dehydrator.Dehydrate( guard, entityCtx, entity.GetMySelections(), "AD Query");
            // Scripted queries are matched the same way, by this credential's ID in their
            // comma-separated credential input list.
            var queryParams = ((BaseEntity)entity).GetContext().GetEntities<QueryScripted>(false).Where(query => IDList.ContainsID(query.IDLIST_MyMMCredsInputs, entity.ID, ','));
            Dehydrator.Dehydrate(guard, entityCtx, queryParams, "Query Parameter Default" );

            // Everything the Dehydrate calls added to the private context is returned as one
            // enumeration.
            return entityCtx.GetEntities<EntityInfo>();
        }

        /// <summary>
        /// Get a list of other JalreNix objects depending on a specific object
        /// </summary>
        /// <param name="reqInfo"> request information </param>
        /// <param name="entity"> entity to check </param>
        /// <returns> enumeration of dependencies on the selected object </returns>
        public IEnumerable<EntityInfo> GetUsedBy(RequestInfo reqInfo, TargetItem entity)
        {
            EntityContext entityCtx = new EntityContext(ModelHelper.GetEntityInfoRegistry());
            RequestInfo guard = Dehydrator.GetGuard(reqInfo, entity);

            // Connections add three extra referrer sets: containers, session parameters, and
            // parameters that list this connection as a selectable input in their comma-separated
            // ID list.
            if (entity is TargetConnection)
            {
                Dehydrator.Dehydrate(guard, entityCtx, (entity as TargetConnection).GetMyContainers(), "Target collection");
                foreach (var paramItem in (entity as TargetConnection).GetMyParamTargetRefs()) { Dehydrator.Dehydrate(guard, entityCtx, paramItem.GetMyAction(), String.Format("'{0}' Session Parameter", paramItem.DisplayName)); }
                var actionsWithParamCreds = ((BaseEntity)entity).GetContext().GetEntities<ParamTargetRef>(false).Where(ptr => IDList.ContainsID(ptr.IDLIST_MyMMTargetConnections, entity.ID, ',')).Select(ptr => new KeyValuePair<ActionContext, string>(ptr.GetMyAction(), String.Format("'{0}' Parameter selectable input", ptr.DisplayName))).ToList();
                Dehydrator.Dehydrate(guard, entityCtx, actionsWithParamCreds);
            }
            // This test is separate from the one above, so an entity that is both a connection and
            // a target gets both sets; every target item then adds its actions and queries.
            if (entity is Target) { Dehydrator.Dehydrate(guard, entityCtx, (entity as Target).GetMyTargetItemsVia(), "Via Management Host"); }
            Dehydrator.Dehydrate( guard, entityCtx, entity.GetMyMNActions(), "Action" );
            Dehydrator.Dehydrate( guard, entityCtx, entity.GetMySelectionQueries(), "Query" );

            return entityCtx.GetEntities<EntityInfo>();
        }

        /// <summary>
        /// Where is the script in use.
        /// Get a list of other JalreNix objects depending on a specific object
        /// </summary>
        /// <param name="reqInfo"> request information </param>
        /// <param name="entity"> entity to check </param>
        /// <returns> enumeration of dependencies on the selected object </returns>
        public IEnumerable<EntityInfo> GetUsedBy(RequestInfo reqInfo, ScriptRef entity)
        {
            EntityContext entityCtx = new EntityContext(ModelHelper.GetEntityInfoRegistry());
            RequestInfo guard = Dehydrator.GetGuard(reqInfo, entity);
            _GetUsedBy(guard, entityCtx, entity);
            // Functions of the script are scanned too, so a function used elsewhere counts as a
            // dependency of its parent script.
            foreach( ScriptFunction func in entity.GetScriptFunctions() ) { _GetUsedBy(guard, entityCtx, func); }
            return entityCtx.GetEntities<EntityInfo>();
        }

        /// <summary>
        /// Adds actions and queries that reference the script through its ScriptProxy; hints get a
        /// "Function name: " prefix when the script is a function.
        /// </summary>
        private void _GetUsedBy(RequestInfo guard, EntityContext dstctx, ScriptRef script)
        {
            ScriptProxy proxy = script.MyScriptProxy as ScriptProxy;
            // Without a ScriptProxy nothing can reference the script, so no entries are added.
            if (proxy == null)
                return;

            string strSourcePrefix = (script is ScriptFunction) ? String.Format("Function {0}: ", script.DisplayName) : "";
            Dehydrator.Dehydrate(guard, dstctx, proxy.GetMyActionItems(), strSourcePrefix + "Action");
            Dehydrator.Dehydrate(guard, dstctx, proxy.GetMyQueryScripteds(), strSourcePrefix + "Query");

            {
                var qPS = script as PSScript;
                // Only PowerShell scripts are checked for use as a library script: direct profile
                // references first, then actions and queries whose comma-separated profile proxy
                // list contains this proxy's ID.
                if( qPS != null ) {
                    Dehydrator.Dehydrate(guard, dstctx, proxy.GetMyProfileActionContextItems(), "Action _LIB_ script");
                    var actionsWithScript = script.GetContext().GetEntities<ActionContextItem>(false).Where(action => IDList.ContainsID(action.IDLIST_MyMMProfileScriptProxies, proxy.ID, ','));
                    Dehydrator.Dehydrate(guard, dstctx, actionsWithScript, "Action _LIB_ script");
                    var queryWithScript = script.GetContext().GetEntities<QueryScripted>(false).Where(query => IDList.ContainsID(query.IDLIST_MyMMProfileScriptProxies, proxy.ID, ','));
                    Dehydrator.Dehydrate(guard, dstctx, queryWithScript, "Query _LIB_ script");
                }
            }
        }
        /// <summary>
        /// Get a list of other JalreNix objects depending on a specific object
        /// </summary>
        /// <param name="reqInfo"> request information </param>
        /// <param name="entity"> entity to check </param>
        /// <returns> enumeration of dependencies on the selected object </returns>
        public IEnumerable<EntityInfo> GetUsedBy(RequestInfo reqInfo, ISelection entity)
        {
            EntityContext entityCtx = new EntityContext(ModelHelper.GetEntityInfoRegistry());
            RequestInfo guard = Dehydrator.GetGuard(reqInfo, entity);
            
            // Each parameter query reference is mapped to the action that owns it, so the result
            // lists actions, not parameters.
            Dehydrator.Dehydrate( guard, entityCtx, entity.GetParamQueryRefs().Select( (pqr) => pqr.GetMyAction() ), "Action parameter");
            // Only selection choices add actions that use them directly as a choice.
            if( entity is SelectionChoice ) { Dehydrator.Dehydrate( guard, entityCtx, (entity as SelectionChoice).GetMyActionContexts(), "Action choice"); }
            
            return entityCtx.GetEntities<EntityInfo>();
        }

        /// <summary>
        /// Get a list of other JalreNix objects depending on a specific object
        /// </summary>
        /// <param name="reqInfo"> request information </param>
        /// <param name="entity"> entity to check </param>
        /// <returns> enumeration of dependencies on the selected object </returns>
        public IEnumerable<EntityInfo> GetUsedBy(RequestInfo reqInfo, ActionContext entity)
        {
            // ActionContext dependencies always come back empty, so ChangeOwner finds nothing to
            // check for them.
            return new List<EntityInfo>(); // no reference implemented yet
        }
#endregion

  #region SetOwner

        /// <summary>Set owner</summary>
        /// <typeparam name="EntityType"></typeparam>
        /// <param name="reqInfo">Request info, used to access the target entity</param>
        /// <param name="entity">Target entity</param>
        /// <param name="newOwnerID">ID of new owner. Must be a Team account</param>
        /// <remarks>Exceptions:
        /// - Entity type ScriptRef is used for Scripts and Functions
        /// - At ScriptRef entity switches the owner will be set form any used ScriptFunction to the parent.</remarks>
        public void ChangeOwner<EntityType>(RequestInfo reqInfo, EntityType entity, long newOwnerID) where EntityType : BaseOwnedEntity
        {
            // Scripts are handled apart: public ownership is allowed for them, and their proxy and
            // functions follow the owner.
            ScriptRef script = entity as ScriptRef;
            // Public is allowed when _ALLOWCHANGEPUBLIC_ is set or the entity is a script.
            RoleAssignment newOwner = _ChangeOwnerCheck(entity.GetContext(), newOwnerID, _ALLOWCHANGEPUBLIC_ || script != null);
            if( script != null ) {
                // A function's owner comes from its parent script, and a script that is not a
                // PSScript has no owner, so both are rejected before any change.
                if( script is ScriptFunction ) { CtrlHelper.ThrowWebAPIError("Error: Set owner at parent script element!"); }
                else if( ! (script is PSScript) ) { CtrlHelper.ThrowWebAPIError("Error: Module cmdlets have no owner."); }
            }
            // Stays null when the entity matches none of the handled types, which raises the
            // not-found error below.
            List<EntityInfo> lstEntitiesUsedBy = null;

            // Check for existing dependencies and evtl. for team permissions
            if( entity is UserCredentials ) { lstEntitiesUsedBy = GetUsedBy(reqInfo, entity as UserCredentials).ToList(); }
            else if( entity is TargetItem ) { lstEntitiesUsedBy = GetUsedBy(reqInfo, entity as TargetItem).ToList(); }
            else if( entity is ActionContext ) { lstEntitiesUsedBy = GetUsedBy(reqInfo, entity as ActionContext).ToList(); }
            else if( entity is ISelection ) { lstEntitiesUsedBy = GetUsedBy(reqInfo, entity as ISelection).ToList(); }
            else if( entity is ScriptRef ) { lstEntitiesUsedBy = GetUsedBy(reqInfo, entity as ScriptRef).ToList(); }
            // An owned entity of any other type cannot be checked for dependencies, so it is
            // rejected.
            if( lstEntitiesUsedBy == null) { CtrlHelper.ThrowNotFoundError(String.Format("Error: Invalid element type ({0})", entity)); }

            // All dependents are checked before any owner is set, so the first dependent not owned
            // by the new owner stops the call with nothing changed; null entries are skipped.
            foreach( var item in lstEntitiesUsedBy ) {
                if( item != null && ! ModelHelper.IsOwner(newOwner, item) ) { _ThrowTeamDeniedReference(item.SourceHint, item.DisplayName); }
            }

            // Change owner
            ModelHelper.SetEntityOwner(entity, newOwner);
            // The script's proxy, each function and each function's proxy get the same owner,
            // keeping the whole script tree under one team.
            if( script != null ) {
                ModelHelper.SetEntityOwner(script.MyScriptProxy, newOwner);
                foreach( ScriptFunction func in script.GetScriptFunctions() ) {
                    ModelHelper.SetEntityOwner(func, newOwner);
                    ModelHelper.SetEntityOwner(func.MyScriptProxy, newOwner);
                }
            }
        }
#endregion

  #region RefreshMail

        /// <summary>
        /// Stores the system's email-in client in _ImapClient and starts it with this instance and
        /// the token; when the system gives no client nothing starts and the field stays null.
        /// </summary>
        void _StartEmailIn(AppSystem sys, CancellationToken cancelToken)
        {
            _ImapClient = sys.GetEmailIn();
            if( _ImapClient != null) {
                Log.DALVIREN.Info("Starting Email Listener...");
                _ImapClient.Start(this, cancelToken);
            }
        }
        /// <summary>
        /// First shutdown step: only asks the running client to begin closing, keeping it in the
        /// field so _StopEmailIn can finish it.
        /// </summary>
        void _StoppingEmailIn()
        {
            if( _ImapClient != null ) {
                Log.DALVIREN.Info("Stopping EmailIn Listener...");
                _ImapClient.StartClosing();
            }
        }
        /// <summary>
        /// Final shutdown step, safe to repeat: the field is taken and cleared before closing, so a
        /// later call sees null and does nothing.
        /// </summary>
        void _StopEmailIn()
        {
            var imap = _ImapClient;
            _ImapClient = null;
            if( imap != null ) {
                // Started before Close so the log line reports how long closing took.
                var asrt = new ASRuntime();
                Log.DALVIREN.Warn("Shutdown: Closing EmailIn Listener...");
                imap.Close();
                Log.DALVIREN.WarnFormat("EmailListener closed ({0}).", asrt.Elapsed);
            }
        }
        #endregion
  #endregion

  #region GetAppTags

        /// <summary>
        /// Tags for action items, including extra tags computed from those items and merged into
        /// the result.
        /// </summary>
        public IEnumerable<TagItem> UNSYNC_GetActionTagItems(RequestInfo ReqInfo)
        {
            EntityContext ctx = ReqInfo.JobContext.MyJobCtx;
            // The items are materialized once because they are read twice, by the tag computation
            // and by the consolidation.
            IEnumerable<ActionContextItem> entities = ctx.GetEntities<ActionContextItem>().ToList();
            IEnumerable<TagItem> addTags = _ComputeTabTags(ctx, entities);

            // No sorting is applied and the result is materialized before it is returned.
            return ModelHelper.GetConsolidatedTags<ActionContextItem>(entities, ctx, ModelHelper.EntitySorter.None, addTags).ToList();
        }

        /// <summary>Get a distinct list of TagItem's.</summary>
        public IEnumerable<TagItem> UNSYNC_GetTagItems<EntityType>(RequestInfo ReqInfo) where EntityType : BaseEntity, IIDListTags
        {
            EntityContext ctx = ReqInfo.JobContext.MyJobCtx;
            // Same consolidation for any tagged entity type, without extra tags and without
            // sorting; unlike the action variant it is returned without ToList.
            return ModelHelper.GetConsolidatedTags<EntityType>(ctx.GetEntities<EntityType>(), ctx, ModelHelper.EntitySorter.None, null);
        }
        #endregion
    }
}
