/*
 * Exposes selection entities over the OData Web API: one controller for the ISelection base type,
 * which carries the custom actions and shared static helpers, and four controllers for
 * SelectionList, SelectionChoice, QueryDir and QueryAz that reuse those helpers in their delete,
 * update and notification hooks. RegisterActions declares the five ISelection actions on the model
 * builder, and the action methods read the same parameter names back from ODataActionParameters
 * and pass the work to SRServiceContext together with the request context. Each derived
 * controller's update hooks validate tag IDs before the update and, after the base EntityUpdated
 * has run, report the change through NotifyChange. QueryDir and QueryAz also let the service veto
 * an update and force the notification when the target or credential ID changed. Every controller
 * marks its entities as owner-only, and every navigation getter filters results through the read
 * policy before computing their derived properties.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Routing;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm;
using Microsoft.OData;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;

using AllowAnonymous = System.Web.Http.AllowAnonymousAttribute;
using Services = Com.JalreNix.Base.Services;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// Hosts the ISelection entity set and the static helpers that the four controllers below call,
    /// so changing a helper changes the delete, update and notify behaviour of all of them.
    /// </summary>
    [SlaveModeDenied]
    [AllowRole(Roles = "SelectionEditor")]
    public class ISelectionController : AuthorizedController<ISelection>
    {

        /// <summary>
        /// Shared delete guard, reached through BeforeDeleteEntity in the derived-type controllers;
        /// each passes its entity as an ISelection.
        /// </summary>
        public static bool IsDeletePossible(ISelection entity)
        {
            // An ID at or below WellKnownIDs.NullID marks a built-in selection, and deleting it is
            // refused with a forbidden error that includes the display name.
            if (entity.ID <= WellKnownIDs.NullID)
            {
                CtrlHelper.ThrowForbiddenError("Can't delete built-in ISelection: " + entity.DisplayName,
                    global::Com.JalreNix.Base.Settings.AppStrings.PermissionDenied);
            }
            // The method has no path that returns false, so a refusal is signalled only through
            // the error helper, never through the return value.
            return true;
        }

        /// <summary>
        /// Use this function to avoid acidentally referencing a specific model type
        /// , and to signal method deprecation that are spanning model types
        /// </summary>
        public static void ThrowUseISelection(string type, string method)
        {
            // The method name fills both the second and third placeholders; for type "QueryDir"
            // and method "Run" the message reads "No QueryDir.Run; use ISelection.Run instead".
            CtrlHelper.ThrowWebAPIError(string.Format("No {0}.{1}; use ISelection.{2} instead",
                type, method, method));
        }

        /// <summary>
        /// Validates tags
        /// </summary>
        public static void ValidateChange(Services.IJobConfig jobCtx, ISelection update)
        {
            // The validated list is written back onto the update entity, so whatever
            // ValidateTagIDs returns is what gets stored, not the raw client value.
            update.IDLIST_Tags = ODataHelper.ValidateTagIDs(jobCtx, update.IDLIST_Tags);
        }

        /// <summary>
        /// notify possible chages
        /// </summary>
        public static void NotifyChange(Services.IBLServices handler, Services.RequestInfo reqInfo, ISelection entity, bool force = false) 
        {
            //for Patch/put notify about change of Target, credential or parameters, etc.
            handler.NotifySelectionChanged(reqInfo, entity, force);
        }

        /// <summary>
        /// detect to be forced from end users, if the target is in view
        /// </summary>
        public static bool DetectForce<T>(Delta<T> Patch) where T : SelectionQuery 
        {
            // A null delta means no per-property change list is available, so the notification is
            // not forced.
            if (Patch == null) return false;

            // Only properties the client actually set appear here; an unchanged target or
            // credential does not force a notification.
            var lst = Patch.GetChangedPropertyNames().ToList();
            // Foreign keys are matched by schema property name plus "_ID"; if the property is
            // named "MyTargetItem", the changed name checked is "MyTargetItem_ID".
            if (lst.Contains(SelectionQuery.SchemaProperties.MyTargetItem.Name + "_ID")) 
            { // targetID is changed
                return true; // enforce
            }
            if (lst.Contains(SelectionQuery.SchemaProperties.MyUserCredential.Name + "_ID"))
            { // authID is changed
                return true; // enforce
            }
            return false;
        }

        /// <returns>number of registered actions</returns>
        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder)
        {
            // Five actions are declared, so the returned count is 5; the parameter names given
            // here must match the strings the action methods pass to the GetParam helpers.
            int numActions = 0;

            // GetTemplate
            var Action_ISelection_GetTemplate = modelBuilder.EntityType<ISelection>().Collection.Action("GetTemplate");
            Action_ISelection_GetTemplate.Parameter<string>("Type");
            // GetTemplate and CreateSelection are bound to the collection and take no key, while
            // the three actions below are bound to a single entity and receive its key.
            Action_ISelection_GetTemplate.ReturnsCollectionFromEntitySet<ISelection>("ISelection");
            numActions++;

            // CreateSelection
            var Action_ISelection_CreateSelection = modelBuilder.EntityType<ISelection>().Collection.Action("CreateSelection");
            Action_ISelection_CreateSelection.Parameter<string>("Type");
            Action_ISelection_CreateSelection.Parameter<string>("DisplayName");
            Action_ISelection_CreateSelection.Parameter<long>("OwnerID");
            Action_ISelection_CreateSelection.Parameter<string>("Comment");
            Action_ISelection_CreateSelection.Parameter<string>("TagNames");
            Action_ISelection_CreateSelection.ReturnsCollectionFromEntitySet<ISelection>("ISelection");
            numActions++;

            // GetSelectionUsedBy
            modelBuilder.EntityType<ISelection>().Action("GetSelectionUsedBy").ReturnsCollectionFromEntitySet<EntityInfo>("EntityInfo");
            numActions++;

            // ChangeSelectionOwner
            var Action_ISelection_ChangeSelectionOwner = modelBuilder.EntityType<ISelection>().Action("ChangeSelectionOwner");
            Action_ISelection_ChangeSelectionOwner.Parameter<long>("NewOwner");
            Action_ISelection_ChangeSelectionOwner.ReturnsCollectionFromEntitySet<ISelection>("ISelection");
            numActions++;

            // RunSelection
            var Action_ISelection_RunSelection = modelBuilder.EntityType<ISelection>().Action("RunSelection");
            // Inputs and Names are declared as collection parameters, which is why RunSelection
            // reads them with GetListParamOptional.
            Action_ISelection_RunSelection.CollectionParameter<string>("Inputs");
            Action_ISelection_RunSelection.CollectionParameter<string>("Names");
            Action_ISelection_RunSelection.Parameter<string>("Filter");
            Action_ISelection_RunSelection.Parameter<bool>("Verbose");
            Action_ISelection_RunSelection.ReturnsCollectionFromEntitySet<QueryResult>("QueryResult");
            numActions++;

            // The count lets the caller tally how many actions were registered.
            return numActions;
        }

        /// <summary>
        /// Returns a template for a potential new ISelection entity.
        /// </summary>
        [HttpPost()]
        public IHttpActionResult GetTemplate(ODataActionParameters parameters)
        {
            // Type is required; the third argument supplies the default handed to the parameter
            // helper.
            String pType = GetParamRequired(parameters, "Type", "");

            var reqInfo = SRRequestContext;
            var cfgCtx = SRJobContext.MyJobCtx;
            var handler = SRServiceContext;
            // The template comes from the service for the requested type and is built against the
            // ISelection schema.
            var entity = (ISelection)handler.GetTemplate<ISelection>(reqInfo, cfgCtx, pType, ISelection.Schema);

            // A null template means the service did not recognise the type, which is reported as
            // not found, with the type name in the message.
            if (entity == null)
                CtrlHelper.ThrowNotFoundError($"Unexpected type in ISelection.GetTemplate: '{pType}'");
            // The single entity is wrapped as a queryable so it matches the collection return type
            // declared in RegisterActions.
            return Ok(entity.AsQueryable());

        }

        /// <summary>
        /// Creates a new ISelection entity.
        /// </summary>
        [HttpPost()]
        public IHttpActionResult CreateSelection(ODataActionParameters parameters)
        {
            // Type, DisplayName and OwnerID are required, while Comment and TagNames fall back to
            // empty strings when absent.
            String pType = GetParamRequired(parameters, "Type", String.Empty);
            String pDisplayName = GetParamRequired(parameters, "DisplayName", String.Empty);
            long pOwnerID = GetParamRequired(parameters, "OwnerID", (long)0);
            String pComment = GetParamOptional(parameters, "Comment", String.Empty);
            String pTags = GetParamOptional(parameters, "TagNames", String.Empty);

            var reqInfo = SRRequestContext;
            Log.OData.DebugFormat("[{0}] CreateSelection({1}) request: DisplayName='{2}'", SRIdentityName, pType, pDisplayName);

            ISelection queryDefinition;
            // The lock is keyed by this controller's schema and the method name "CreateSelection",
            // so concurrent CreateSelection requests for this schema run the creation step one at
            // a time.
            using (var myLocker = LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
            {
                queryDefinition = SRServiceContext.CreateSelection(reqInfo, pType,
                    pDisplayName, pOwnerID, pComment, pTags);
                // Computed properties are filled while still under the lock, before the entity is
                // returned to the client.
                queryDefinition.SetComputedProps();
            }
            // Changes are persisted only after the lock is released; if creation throws,
            // SaveChanges is not reached.
            SRServiceContext.SaveChanges(); // persist changes
            return Ok(queryDefinition.AsQueryable());

        }

        /// <summary>
        /// Returns all entities that refer a query/selection
        /// </summary>
        [HttpPost()]
        public IHttpActionResult GetSelectionUsedBy([FromODataUri] long key, ODataActionParameters parameters)
        {
            var reqInfo = SRRequestContext;
            // The admin check runs before the entity is loaded, so a non-admin caller is rejected
            // whether or not the key exists.
            ODataHelper.RequireAdmin(reqInfo);

            ISelection entity = GetEntityOrThrow(key);
            // ToList materialises the result once, so the count in the log and the returned data
            // come from the same enumeration.
            var l = SRServiceContext.GetUsedBy(reqInfo, entity).ToList(); // this is the real job here!
            Log.OData.InfoFormat("[{0}] GetSelectionUsedBy {1} instances.", SRIdentityName, l.Count);
            return Ok(l.AsQueryable());
        }

        /// <summary>
        /// Changes the owner of a selection
        /// </summary>
        [HttpPost()]
        public IHttpActionResult ChangeSelectionOwner([FromODataUri] long key, ODataActionParameters parameters)
        {
            var reqInfo = SRRequestContext;
            // Changing ownership requires RequireFullAdmin, a different check from the
            // RequireAdmin used by GetSelectionUsedBy.
            ODataHelper.RequireFullAdmin(reqInfo);

            ISelection entity = GetEntityOrThrow(key);
            // NewOwner is read straight from the dictionary and cast to long, unlike the other
            // actions, which go through the GetParam helpers.
            long newOwner = (long)parameters["NewOwner"];

            // Uses the same schema-and-method-name lock key scheme as CreateSelection, here keyed
            // by "ChangeSelectionOwner".
            using (var myLocker = LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
            {
                SRServiceContext.ChangeOwner(reqInfo, entity, newOwner);
            }

            return Ok(entity.AsQueryable());
        }

        /// <summary>
        /// Run a query defined by this entity
        /// </summary>
        [HttpPost()]
        public async Task<IHttpActionResult> RunSelection([FromODataUri] long key, ODataActionParameters parameters)
        {
            // The entity is resolved first because its Verbose value supplies the default for the
            // Verbose parameter below.
            var entity = GetEntityOrThrow(key);

            var reqInfo = SRRequestContext;
            var pInputs = GetListParamOptional(parameters, "Inputs", new string[0]); // empty, but not null
            var pNames = GetListParamOptional<string>(parameters, "Names"); // null, if the param is not present
            var pFilter = GetParamOptional(parameters, "Filter", String.Empty);
            // When the client omits Verbose, the stored setting of the selection is used; when it
            // is sent, it overrides that setting for this run only.
            var pVerbose = GetParamOptional(parameters, "Verbose", entity.Verbose);
            Log.OData.DebugFormat("[{0}] RunSelection({1}) request", SRIdentityName, entity.ToStringD());

            // The filter defaults to an empty string, while Names may be null; both are passed
            // unchanged to the service, which runs the query asynchronously.
            var res = await SRServiceContext.RunSelectionAsync(reqInfo, entity, pInputs, pNames, 
                pFilter, pVerbose);
            return Ok(res.AsQueryable());
        }

        /// <summary>
        /// Identifies the entity schema this controller serves; CreateSelection and
        /// ChangeSelectionOwner also use it as part of their lock key.
        /// </summary>
        protected override Com.JalreNix.Util.Entities.Framework.EntitySchema SRTypeSchema
        {
            get { return global::Com.JalreNix.Base.ModelData.ISelection.Schema; }
        }

        /// <summary>
        /// Factory constructor used by controller factory
        /// </summary>
        public ISelectionController(Services.IBLServices handler) : base(handler)
        {
            // The service handler is passed to the base controller before the policy flags are
            // set, so the initializer runs on a base that already holds the handler.
            Initialize_ISelectionController();
        }

        void Initialize_ISelectionController()
        {            
            // Unlike the four controllers below, this initializer sets IsPolicyOwnerOnly only and
            // leaves IsPolicyReadOnly untouched.
            IsPolicyOwnerOnly = true; // only owner may read
        }

                /// <summary>
                /// Navigation getter for a selection's ParamQueryRefs: it loads the parent or
                /// fails, filters the children through the read policy, fills their computed
                /// properties and returns them for EnableQuery to apply OData query options; it
                /// carries AllowSlave, unlike the class-level SlaveModeDenied.
                /// </summary>
                [AllowSlave, EnableQuery()]        public IQueryable<global::Com.JalreNix.Base.ModelData.ParamQueryRef> GetParamQueryRefs([FromODataUri] long key)        {            var entity = GetEntityOrThrow(key);            var entities = entity.GetParamQueryRefs();            entities = ReadRequestPolicyFilter(entities);            global::Com.JalreNix.Base.ModelData.ParamQueryRef.SetComputedProps(entities);            return entities.AsQueryable();        }
    }

    /// <summary>
    /// Adds the shared ISelection guard, tag validation and change notification to the standard
    /// entity handling for SelectionList.
    /// </summary>
    [SlaveModeDenied]
    [AllowRole(Roles = "SelectionEditor")]
    public class SelectionListController : AuthorizedController<SelectionList>
    {

        /// <summary>
        /// Delegates to the shared guard, so built-in lists cannot be deleted.
        /// </summary>
        protected override bool BeforeDeleteEntity(SelectionList entity)
        {
            return ISelectionController.IsDeletePossible(entity);
        }

        /// <summary>
        /// Tags are normalised and the update is always allowed; unlike QueryDir and QueryAz, no
        /// service-side BeforeChange check takes part.
        /// </summary>
        protected override bool BeforeEntityUpdate(SelectionList Update, SelectionList OriginalEntity, Delta<SelectionList> Patch = null)
        {
            // validates tags
            ISelectionController.ValidateChange(SRJobContext, Update);
            return true;
        }

        /// <summary>
        /// notify possible chages
        /// </summary>
        protected override void EntityUpdated(SelectionList Update, 
            SelectionList updatedEntity, Delta<SelectionList> Patch = null)
        {
            // The base handling runs first, so the notification reports the entity after the
            // standard update processing.
            base.EntityUpdated(Update, updatedEntity, Patch);
            //for Patch/put notify about change of overslaye etc...
            ISelectionController.NotifyChange(SRServiceContext, SRRequestContext, updatedEntity, false);
        }

        protected override Com.JalreNix.Util.Entities.Framework.EntitySchema SRTypeSchema
        {
            get { return global::Com.JalreNix.Base.ModelData.SelectionList.Schema; }
        }

        /// <summary>
        /// Factory constructor used by controller factory
        /// </summary>
        public SelectionListController(Services.IBLServices handler) : base(handler)
        {
            Initialize_SelectionListController();
        }

        void Initialize_SelectionListController()
        {
            // Both policy flags are set explicitly here: writes are allowed and only the owner may
            // read.
            IsPolicyReadOnly = false;
            IsPolicyOwnerOnly = true; // only owner may read
        }

                /// <summary>
                /// Same ParamQueryRefs navigation pattern as on ISelectionController: load the
                /// parent, filter by read policy, compute properties, return a queryable.
                /// </summary>
                [AllowSlave, EnableQuery()]        public IQueryable<global::Com.JalreNix.Base.ModelData.ParamQueryRef> GetParamQueryRefs([FromODataUri] long key)        {            var entity = GetEntityOrThrow(key);            var entities = entity.GetParamQueryRefs();            entities = ReadRequestPolicyFilter(entities);            global::Com.JalreNix.Base.ModelData.ParamQueryRef.SetComputedProps(entities);            return entities.AsQueryable();        }
    }

    /// <summary>
    /// Same hooks as SelectionListController, applied to SelectionChoice, plus an extra navigation
    /// to its action contexts.
    /// </summary>
    [SlaveModeDenied]
    [AllowRole(Roles = "SelectionEditor")]
    public class SelectionChoiceController : AuthorizedController<SelectionChoice>
    {

        protected override bool BeforeDeleteEntity(SelectionChoice entity)
        {
            return ISelectionController.IsDeletePossible(entity);
        }

        protected override bool BeforeEntityUpdate(SelectionChoice Update, SelectionChoice OriginalEntity, Delta<SelectionChoice> Patch = null)
        {
            // validates tags
            ISelectionController.ValidateChange(SRJobContext, Update);
            return true;
        }

        /// <summary>
        /// notify possible chages
        /// </summary>
        protected override void EntityUpdated(SelectionChoice Update, 
            SelectionChoice updatedEntity, Delta<SelectionChoice> Patch = null)
        {
            base.EntityUpdated(Update, updatedEntity, Patch);
            //for Patch/put notify about change of overslaye etc...
            ISelectionController.NotifyChange(SRServiceContext, SRRequestContext, updatedEntity, false);
        }

        protected override Com.JalreNix.Util.Entities.Framework.EntitySchema SRTypeSchema
        {
            get { return global::Com.JalreNix.Base.ModelData.SelectionChoice.Schema; }
        }

        /// <summary>
        /// Factory constructor used by controller factory
        /// </summary>
        public SelectionChoiceController(Services.IBLServices handler) : base(handler)
        {
            Initialize_SelectionChoiceController();
        }

        void Initialize_SelectionChoiceController()
        {
            IsPolicyReadOnly = false;
            IsPolicyOwnerOnly = true; // only owner may read
        }

                /// <summary>
                /// Navigation to the ActionContexts of a choice, following the same load,
                /// policy-filter and compute sequence as the ParamQueryRefs getter.
                /// </summary>
                [AllowSlave, EnableQuery()]        public IQueryable<global::Com.JalreNix.Base.ModelData.ActionContext> GetMyActionContexts([FromODataUri] long key)        {            var entity = GetEntityOrThrow(key);            var entities = entity.GetMyActionContexts();            entities = ReadRequestPolicyFilter(entities);            global::Com.JalreNix.Base.ModelData.ActionContext.SetComputedProps(entities);            return entities.AsQueryable();        }

        [AllowSlave, EnableQuery()]        public IQueryable<global::Com.JalreNix.Base.ModelData.ParamQueryRef> GetParamQueryRefs([FromODataUri] long key)        {            var entity = GetEntityOrThrow(key);            var entities = entity.GetParamQueryRefs();            entities = ReadRequestPolicyFilter(entities);            global::Com.JalreNix.Base.ModelData.ParamQueryRef.SetComputedProps(entities);            return entities.AsQueryable();        }
    }

    /// <summary>
    /// QueryDir hooks add two things to the shared pattern: the service may veto an update, and a
    /// target or credential change forces the notification.
    /// </summary>
    [SlaveModeDenied]
    [AllowRole(Roles = "SelectionEditor")]
    public class QueryDirController : AuthorizedController<QueryDir>
    {

        protected override bool BeforeDeleteEntity(QueryDir entity)
        {
            return ISelectionController.IsDeletePossible(entity);
        }

        /// <summary>
        /// Tags are validated first, so BeforeChange sees the cleaned tag list; its boolean result
        /// decides whether the update proceeds.
        /// </summary>
        protected override bool BeforeEntityUpdate(QueryDir Update, QueryDir OriginalEntity, Delta<QueryDir> Patch = null)
        {
            // validates tags
            ISelectionController.ValidateChange(SRJobContext, Update);

            //for Patch/put notify about change of overslaye etc...
            return SRServiceContext.BeforeChange(SRRequestContext, Update, OriginalEntity);
        }

        /// <summary>
        /// notify possible chages
        /// </summary>
        protected override void EntityUpdated(QueryDir Update, 
            QueryDir updatedEntity, Delta<QueryDir> Patch = null)
        {
            base.EntityUpdated(Update, updatedEntity, Patch);
            // Only a PATCH delta that changes the target or credential ID forces the notification;
            // without a delta, force stays false.
            bool force = ISelectionController.DetectForce<QueryDir>(Patch);
            ISelectionController.NotifyChange(SRServiceContext, SRRequestContext, updatedEntity, force);
        }

        protected override Com.JalreNix.Util.Entities.Framework.EntitySchema SRTypeSchema
        {
            get { return global::Com.JalreNix.Base.ModelData.QueryDir.Schema; }
        }

        /// <summary>
        /// Factory constructor used by controller factory
        /// </summary>
        public QueryDirController(Services.IBLServices handler) : base(handler)
        {
            Initialize_QueryDirController();
        }

        void Initialize_QueryDirController()
        {
            IsPolicyReadOnly = false;
            IsPolicyOwnerOnly = true; // only owner may read
        }

                /// <summary>
                /// Single-valued navigation: returns the one credential object, filtered by read
                /// policy, instead of a queryable collection.
                /// </summary>
                [AllowSlave, EnableQuery()]        public global::Com.JalreNix.Base.ModelData.UserCredentials GetMyUserCredential([FromODataUri] long key)        {            var entity = GetEntityOrThrow(key); var entities = entity.GetMyUserCredential(); entities = ReadRequestPolicyFilter(entities); global::Com.JalreNix.Base.ModelData.UserCredentials.SetComputedProps(entities); return entities;        }

        /// <summary>
        /// Same single-valued pattern for the target item attached to this query.
        /// </summary>
        [AllowSlave, EnableQuery()]        public global::Com.JalreNix.Base.ModelData.TargetItem GetMyTargetItem([FromODataUri] long key)        {            var entity = GetEntityOrThrow(key); var entities = entity.GetMyTargetItem(); entities = ReadRequestPolicyFilter(entities); global::Com.JalreNix.Base.ModelData.TargetItem.SetComputedProps(entities); return entities;        }

        [AllowSlave, EnableQuery()]        public IQueryable<global::Com.JalreNix.Base.ModelData.ParamQueryRef> GetParamQueryRefs([FromODataUri] long key)        {            var entity = GetEntityOrThrow(key);            var entities = entity.GetParamQueryRefs();            entities = ReadRequestPolicyFilter(entities);            global::Com.JalreNix.Base.ModelData.ParamQueryRef.SetComputedProps(entities);            return entities.AsQueryable();        }
    }

    /// <summary>
    /// Mirrors QueryDirController for QueryAz, including the service veto in BeforeEntityUpdate and
    /// the forced notification.
    /// </summary>
    [SlaveModeDenied]
    [AllowRole(Roles = "SelectionEditor")]
    public class QueryAzController : AuthorizedController<QueryAz>
    {

        protected override bool BeforeDeleteEntity(QueryAz entity)
        {
            return ISelectionController.IsDeletePossible(entity);
        }

        protected override bool BeforeEntityUpdate(QueryAz Update, QueryAz OriginalEntity, Delta<QueryAz> Patch = null)
        {
            // validates tags
            ISelectionController.ValidateChange(SRJobContext, Update);

            //for Patch/put notify about change of overslaye etc...
            return SRServiceContext.BeforeChange(SRRequestContext, Update, OriginalEntity);
        }

        /// <summary>
        /// notify possible chages
        /// </summary>
        protected override void EntityUpdated(QueryAz Update, 
            QueryAz updatedEntity, Delta<QueryAz> Patch = null)
        {
            base.EntityUpdated(Update, updatedEntity, Patch);
            // DetectForce accepts QueryAz because of its SelectionQuery constraint, so the target
            // and credential foreign-key check applies here too.
            bool force = ISelectionController.DetectForce<QueryAz>(Patch);
            ISelectionController.NotifyChange(SRServiceContext, SRRequestContext, updatedEntity, force);
        }

        protected override Com.JalreNix.Util.Entities.Framework.EntitySchema SRTypeSchema
        {
            get { return global::Com.JalreNix.Base.ModelData.QueryAz.Schema; }
        }

        /// <summary>
        /// Factory constructor used by controller factory
        /// </summary>
        public QueryAzController(Services.IBLServices handler) : base(handler)
        {
            Initialize_QueryAzController();
        }

        void Initialize_QueryAzController()
        {
            IsPolicyReadOnly = false;
            IsPolicyOwnerOnly = true; // only owner may read
        }

                /// <summary>
                /// Credential and target getters behave as in QueryDirController: each returns one
                /// policy-filtered object with its computed properties filled.
                /// </summary>
                [AllowSlave, EnableQuery()]        public global::Com.JalreNix.Base.ModelData.UserCredentials GetMyUserCredential([FromODataUri] long key)        {            var entity = GetEntityOrThrow(key); var entities = entity.GetMyUserCredential(); entities = ReadRequestPolicyFilter(entities); global::Com.JalreNix.Base.ModelData.UserCredentials.SetComputedProps(entities); return entities;        }

        [AllowSlave, EnableQuery()]        public global::Com.JalreNix.Base.ModelData.TargetItem GetMyTargetItem([FromODataUri] long key)        {            var entity = GetEntityOrThrow(key); var entities = entity.GetMyTargetItem(); entities = ReadRequestPolicyFilter(entities); global::Com.JalreNix.Base.ModelData.TargetItem.SetComputedProps(entities); return entities;        }

        [AllowSlave, EnableQuery()]        public IQueryable<global::Com.JalreNix.Base.ModelData.ParamQueryRef> GetParamQueryRefs([FromODataUri] long key)        {            var entity = GetEntityOrThrow(key);            var entities = entity.GetParamQueryRefs();            entities = ReadRequestPolicyFilter(entities);            global::Com.JalreNix.Base.ModelData.ParamQueryRef.SetComputedProps(entities);            return entities.AsQueryable();        }
    }

}
