using Com.JalreNix.Base.ModelData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// Denied in slave mode at controller level. The read-only navigation methods below opt back in
    /// with AllowSlave, so writes stay blocked while nav reads remain available. Access
    /// additionally requires the SelectionEditor role.
    /// </summary>
    [SlaveModeDenied]
    [AllowRole(Roles = "SelectionEditor")]
    public class QueryScriptedController : AuthorizedController<QueryScripted>
    {
        /// <summary>
        /// A delete only proceeds when the shared ISelection rule agrees. A false result here stops
        /// the base controller from removing the entity.
        /// </summary>
        protected override bool BeforeDeleteEntity(QueryScripted entity) 
        {
            return ISelectionController.IsDeletePossible(entity);
        }
        /// <summary>
        /// Validation runs first and may throw, which aborts the update before the selection
        /// manager is consulted. The return value of BeforeChange then decides whether the update
        /// proceeds.
        /// </summary>
        protected override bool BeforeEntityUpdate(QueryScripted Update, QueryScripted OriginalEntity, Delta<QueryScripted> Patch = null) 
        {
            ISelectionController.ValidateChange(SRJobContext, Update);
            // Both entities are cast to SelectionQuery, so this relies on QueryScripted being a
            // SelectionQuery. The service context must implement ISelectionMgr, otherwise the cast
            // throws.
            return ((Com.JalreNix.Base.Services.ISelectionMgr)SRServiceContext).BeforeChange(SRRequestContext, (SelectionQuery)Update, (SelectionQuery)OriginalEntity);
        }
        /// <summary>
        /// Runs after the update is stored. The base handling is done first so that the change
        /// notification reflects the completed update.
        /// </summary>
        protected override void EntityUpdated(QueryScripted Update, QueryScripted updatedEntity, Delta<QueryScripted> Patch = null)
        {
            base.EntityUpdated(Update, updatedEntity, Patch);
            // Patch defaults to null for full replacements, so DetectForce must cope with a
            // missing delta.
            Boolean forced = ISelectionController.DetectForce(Patch);
            ISelectionController.NotifyChange(SRServiceContext, SRRequestContext, updatedEntity, forced);
        }
        /// <summary>
        /// Ties this controller to QueryScripted's schema, which is the same schema registered in
        /// Supporter.RegisterModel.
        /// </summary>
        protected override EntitySchema SRTypeSchema { get { return QueryScripted.Schema; } }
        public QueryScriptedController(Com.JalreNix.Base.Services.IBLServices handler) : base(handler) {
            Initialize_QueryScriptedController();
        }
        /// <summary>
        /// The policy is writable but owner-only, so reads and writes are limited to entities the
        /// caller owns, as applied by the base controller.
        /// </summary>
        private void Initialize_QueryScriptedController() {
            IsPolicyReadOnly = false;
            IsPolicyOwnerOnly = true;
					}

        #region GetMethods

        /// <summary>
		/// Provides nav access on server to the property MyScriptProxy of type Selection_QUERY_RESOLVER in model class SelectionList which implements ISelection.
		/// </summary>
		[AllowSlave]
		[EnableQuery] // Note that paging, sorting and filtering are NOT effective for methods!
		public ScriptProxy GetMyScriptProxy([FromODataUri] System.Int64 key)
		{
			// Get References to Entities
			ScriptProxy retVal = GetEntityOrThrow(key).GetMyScriptProxy();
			// InitializeAppPolicies et al
			retVal = ReadRequestPolicyFilter(retVal);
			// Computed properties are filled only after policy filtering, so they are set on
			// exactly what will be returned.
			BaseEntity.SetComputedProps(retVal);
			// Operation result
			return retVal;
		}

		/// <summary>
		/// Provides nav access on server to the property MyMMCredsInputs of type Selection_QUERY_RESOLVER in model class SelectionList which implements ISelection.
		/// </summary>
		[AllowSlave]
		[EnableQuery] // Note that paging, sorting and filtering are NOT effective for methods!
		public IQueryable<UserCredentials> GetMyMMCredsInputs([FromODataUri] System.Int64 key)
		{
			// Get References to Entities
			IEnumerable<UserCredentials> retVal = GetEntityOrThrow(key).GetMyMMCredsInputs();
			// InitializeAppPolicies et al
			retVal = ReadRequestPolicyFilter(retVal);
			// The list is filtered before computed properties are set. AsQueryable wraps the
			// in-memory result, which is why EnableQuery options do not reach a data source.
			BaseEntity.SetComputedProps(retVal);
			// Operation result
			return retVal.AsQueryable();
		}

		/// <summary>
		/// Provides nav access on server to the property MyMMProfileScriptProxies of type Selection_QUERY_RESOLVER in model class SelectionList which implements ISelection.
		/// </summary>
		[AllowSlave]
		[EnableQuery] // Note that paging, sorting and filtering are NOT effective for methods!
		public IQueryable<ScriptProxy> GetMyMMProfileScriptProxies([FromODataUri] System.Int64 key)
		{
			// Get References to Entities
			IEnumerable<ScriptProxy> retVal = GetEntityOrThrow(key).GetMyMMProfileScriptProxies();
			// InitializeAppPolicies et al
			retVal = ReadRequestPolicyFilter(retVal);
			// Same ordering as above: filter first, then compute, for each proxy.
			BaseEntity.SetComputedProps(retVal);
			// Operation result
			return retVal.AsQueryable();
		}

		/// <summary>
		/// Provides nav access on server to the property MyUserCredential of type Selection_QUERY_RESOLVER in model class SelectionQuery which implements ISelection.
		/// </summary>
		[AllowSlave]
		[EnableQuery] // Note that paging, sorting and filtering are NOT effective for methods!
		public UserCredentials GetMyUserCredential([FromODataUri] System.Int64 key)
		{
			// Get References to Entities
			UserCredentials retVal = ((Com.JalreNix.Base.ModelData.SelectionQuery)GetEntityOrThrow(key)).GetMyUserCredential();
			// InitializeAppPolicies et al
			retVal = ReadRequestPolicyFilter(retVal);
			// This cast requires the stored entity to be a SelectionQuery. GetEntityOrThrow fails
			// first if the key is not found.
			BaseEntity.SetComputedProps(retVal);
			// Operation result
			return retVal;
		}

		/// <summary>
		/// Provides nav access on server to the property MyTargetItem of type Selection_QUERY_RESOLVER in model class SelectionQuery which implements ISelection.
		/// </summary>
		[AllowSlave]
		[EnableQuery] // Note that paging, sorting and filtering are NOT effective for methods!
		public TargetItem GetMyTargetItem([FromODataUri] System.Int64 key)
		{
			// Get References to Entities
			TargetItem retVal = ((Com.JalreNix.Base.ModelData.SelectionQuery)GetEntityOrThrow(key)).GetMyTargetItem();
			// InitializeAppPolicies et al
			retVal = ReadRequestPolicyFilter(retVal);
			// The target is filtered by read policy before its computed properties are set.
			BaseEntity.SetComputedProps(retVal);
			// Operation result
			return retVal;
		}

		/// <summary>
		/// Provides nav access on server to the property ParamQueryRefs of type Selection_QUERY_RESOLVER in model class SelectionQuery which implements ISelection.
		/// </summary>
		[AllowSlave]
		[EnableQuery] // Note that paging, sorting and filtering are NOT effective for methods!
		public IQueryable<ParamQueryRef> GetParamQueryRefs([FromODataUri] System.Int64 key)
		{
			// Get References to Entities
			IEnumerable<ParamQueryRef> retVal = ((ISelection)GetEntityOrThrow(key)).GetParamQueryRefs();
			// InitializeAppPolicies et al
			retVal = ReadRequestPolicyFilter(retVal);
			// The entity is read through the ISelection interface, so this query-reference
			// navigation uses the shared selection contract.
			BaseEntity.SetComputedProps(retVal);
			// Operation result
			return retVal.AsQueryable();
		}

		#endregion // GetMethods
    }
}
