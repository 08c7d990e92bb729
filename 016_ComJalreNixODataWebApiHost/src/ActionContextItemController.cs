/*
 * Serves OData endpoints for ActionContextItem entities and filters what each caller may see or
 * run. Reads go through a visibility filter that admin and team roles skip. RegisterActions
 * declares the OData actions on the model builder. Each action method below reads its
 * ODataActionParameters, loads the entity, and calls the service context inside a LockerFactory
 * lock keyed by SRTypeSchema and the method name; writes usually call SaveChanges after the lock
 * is released. Both DALVIREN start actions share one static path that updates perf counters and
 * can poll the started job once per second until it stops or the wait time runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Query;

using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Windows;


namespace Com.JalreNix.OData.WebApiHost
{
	/// <summary>
	/// This role attribute covers the whole controller. Several methods below add their own
	/// AllowRole, AllowSlave and auth attributes on top of it.
	/// </summary>
	[AllowRole( Roles = "ActionEditor" )]
	public class ActionContextItemController : AuthorizedController<ActionContextItem>
	{
		/// <summary>
		/// Overrides the collection read only to add ExtendedBasicAuth and the visibility filter.
		/// </summary>
		[ExtendedBasicAuth]
		public override IQueryable<ActionContextItem> Get()
		{
			// ToList loads the whole base result into memory before filtering. The returned
			// queryable is LINQ-to-objects, so OData query options then run in memory over the
			// filtered list.
			var actions = base.Get().ToList();
			actions = this._VisibleFilter(actions).ToList();
			return actions.AsQueryable();
		} //end: Get override

		/// <summary>
		/// Only adds the ExtendedBasicAuth attribute; the per-entity visibility check sits in the
		/// GetEntityByKey override below.
		/// </summary>
		[ExtendedBasicAuth]
		public override IHttpActionResult Get( [FromODataUri] long key )
		{
			return base.Get( key );
		} //end: Get( id ) override


		#region helper methods  

		/// <summary>
		/// Every key lookup in this class goes through this override. The visibility check runs
		/// with dothrow true and its bool result is discarded, so a denial only has an effect if
		/// the filter throws.
		/// </summary>
		protected override ActionContextItem GetEntityByKey( long key )
		{
			var action = base.GetEntityByKey( key );
			this._VisibleFilter( action, true );
			return action;
		} //end: GetEntityByKey override


		/// <summary>
		/// Collection variant of the visibility check. Callers pass lists, so counting and then
		/// filtering does not re-run a query.
		/// </summary>
		private IEnumerable<ActionContextItem> _VisibleFilter( IEnumerable<ActionContextItem> actions )
		{
            // Admin and team roles get the input back unchanged and nothing is logged.
            if (SRRequestContext.Roles.IsAdminRole() || SRRequestContext.Roles.IsTeamRole()) 
			    return actions;	    

			// The count before filtering is used only for the log line. For example, 10 actions in
			// and 7 out logs "7 Actions (3 filtered)"; if nothing is removed, nothing is logged.
			var count = actions.Count();
			actions = this.SRServiceContext.VisibleActionFilter( this.SRRequestContext, actions ).ToList();
			if( count > actions.Count() )
				Log.OData.InfoFormat( "[{0}]: {1} Actions ({2} filtered).", this.SRIdentityName, actions.Count(), count - actions.Count() );


			return actions;
		} //end: _VisibleFilter


		/// <summary>
		/// Single-entity variant. dothrow is passed through to the service, so GetMyActionStatus
		/// can pass false and use the bool result to collect hidden actions without failing the
		/// request.
		/// </summary>
		private bool _VisibleFilter( ActionContextItem action, bool dothrow = true )
		{
            if (SRRequestContext.Roles.IsAdminRole() || SRRequestContext.Roles.IsTeamRole())
                return true;

            // For roles other than admin and team, the decision and any exception come from the
            // service context's VisibleActionFilter.
            return this.SRServiceContext.VisibleActionFilter(this.SRRequestContext, action, dothrow);
        } //end: _VisibleFilter

		#endregion // helper methods


		/// <summary>
		/// Declares the OData actions of this controller on the model builder. The action names
		/// must match the controller method names, and the parameter names must match the keys the
		/// methods read. Actions built through .Collection take no key; the others are bound to one
		/// entity and receive it as key.
		/// </summary>
		internal static int RegisterActions( ODataConventionModelBuilder modelBuilder )
		{
			// Incremented once per registration below, so the return value is the number of
			// actions declared: 21 as written.
			int optCount = 0;

			// HINT: The OdataModelBuilder interface doesn't tell what the return parameter should be.
			// Use ReturnsCollectionFromEntitySet or ReturnsFromEntitySet from ActionConfiguration (as needed).
			// Note: FromODataUri is only needed for Key Parameters - not here required then.


			var command00 = modelBuilder.EntityType<ActionContextItem>()
			  .Collection.Action( "GetTemplate" );
			// Collection-bound. GetTemplate reads Type as a required parameter.
			command00.Parameter<string>( "Type" );
			command00.ReturnsCollectionFromEntitySet<ActionContextItem>( "ActionContextItem" );
			optCount++;


			var command0 = modelBuilder.EntityType<ActionContextItem>()
						 .Collection.Action( "CreateAction" );
			// CreateAction reads all five values with the dictionary indexer and direct casts, so
			// a missing key or a null long fails with an exception instead of falling back to a
			// default.
			command0.Parameter<string>( "Title" );	
			command0.Parameter<long>( "OwnerID" );
			command0.Parameter<string>( "Comment" );	
			command0.Parameter<long>( "ScriptID" );
			command0.Parameter<string>( "IDLIST_Tags" );
			command0.ReturnsCollectionFromEntitySet<ActionContextItem>( "ActionContextItem" );
			optCount++;


			// Bound to one entity and takes no parameters; GetActionUsedBy returns EntityInfo
			// rows.
			modelBuilder.EntityType<ActionContextItem>()
					 .Action( "GetActionUsedBy" )
					 .ReturnsCollectionFromEntitySet<EntityInfo>( "EntityInfo" );
			optCount++;


			// Bound action. NewOwner is read by a direct cast in ChangeActionOwner, so it must be
			// sent.
			var command1 = modelBuilder.EntityType<ActionContextItem>()
						 .Action( "ChangeActionOwner" );
			command1.Parameter<long>( "NewOwner" );
			command1.ReturnsCollectionFromEntitySet<ActionContextItem>( "ActionContextItem" );
			optCount++;


			var command2 = modelBuilder.EntityType<ActionContextItem>()
						 .Action( "ChangeAction" );
			// Five parallel collections. ChangeAction requires ScriptParameters and Values and
			// treats Hides, TypeHints and InputRefs as optional.
			command2.CollectionParameter<long>( "ScriptParameters" );
			command2.CollectionParameter<string>( "Values" );
			command2.CollectionParameter<bool>( "Hides" );
			command2.CollectionParameter<string>( "TypeHints" );
			command2.CollectionParameter<string>( "InputRefs" );
			command2.ReturnsCollectionFromEntitySet<ActionContextItem>( "ActionContextItem" );
			optCount++;



			// Collection-bound. GetMyActions reads IDLIST_ActionIDs as optional.
			var command3 = modelBuilder.EntityType<ActionContextItem>().Collection
						 .Action( "GetMyActions" );

			command3.Parameter<string>( "IDLIST_ActionIDs" );
			command3.ReturnsCollectionFromEntitySet<ActionContextItem>( "ActionContextItem" );
			optCount++;


			// Collection-bound with no parameters; GetMyActionStatus returns the actions the
			// caller cannot use.
			modelBuilder.EntityType<ActionContextItem>().Collection
					 .Action( "GetMyActionStatus" )
					 .ReturnsCollectionFromEntitySet<ActionContextItem>( "ActionContextItem" );
			optCount++;



			// Bound action returning the job controls of one action.
			modelBuilder.EntityType<ActionContextItem>()
					 .Action( "GetActionJobControls" )
					 .ReturnsCollectionFromEntitySet<JobControl>( "JobControl" );
			optCount++;


			var command5 = modelBuilder.EntityType<ActionContextItem>()
						 .Action( "UpdateAssignments" );
			// UpdateAssignments resolves these IDs to RoleAssignment entities before applying
			// them.
			command5.CollectionParameter<long>( "Assignments" );	// of user IDs
			command5.ReturnsCollectionFromEntitySet<ActionContextItem>( "ActionContextItem" );
			optCount++;


			// Bound action returning the script reference of an open action.
			modelBuilder.EntityType<ActionContextItem>()
					 .Action( "GetOpenActionScript" )
					 .ReturnsCollectionFromEntitySet<ScriptRef>( "ScriptRef" );
			optCount++;


			// Declared with two parameter collections; GetOpenActionParams itself reads neither.
			var command8 = modelBuilder.EntityType<ActionContextItem>()
						 .Action( "GetOpenActionParams" );
			command8.CollectionParameter<long>( "ScriptParameters" );
			command8.CollectionParameter<string>( "Values" );
			command8.ReturnsCollectionFromEntitySet<ScriptParameter>( "ScriptParameter" );
			optCount++;



			// Bound action returning open parameter values.
			modelBuilder.EntityType<ActionContextItem>()
					 .Action( "GetOpenActionValues" )
					 .ReturnsCollectionFromEntitySet<ParamValueItem>( "ParamValueItem" );
			optCount++;


			// Bound action returning all parameter values, with no visibility check in its method.
			modelBuilder.EntityType<ActionContextItem>()
					 .Action( "GetAllActionValues" )
					 .ReturnsCollectionFromEntitySet<ParamValueItem>( "ParamValueItem" );
			optCount++;


			var command12 = modelBuilder.EntityType<ActionContextItem>()
						 .Action( "GetActionQueryValues" );
			// QueryRefID is required. Filter and SelectedTarget are optional, and Inputs and Names
			// are read as optional lists.
			command12.Parameter<long>( "QueryRefID" );
			command12.Parameter<string>( "Filter" );	// filter expression
			command12.CollectionParameter<string>( "Inputs" );
			command12.CollectionParameter<string>( "Names" );
			command12.Parameter<long>( "SelectedTarget" );
			command12.ReturnsCollectionFromEntitySet<QueryResult>( "QueryResult" ); 
			optCount++;


			// Verbose is read by a direct cast in StartActionSimple, so it must be sent; the other
			// parameters are optional.
			var command13 = modelBuilder.EntityType<ActionContextItem>()
						 .Action( "StartActionSimple" );
			command13.Parameter<bool>( "Verbose" );
			command13.CollectionParameter<long>( "ScriptParameters" );
			command13.CollectionParameter<string>( "Values" );
			command13.Parameter<long>( "SelectedTarget" );
			command13.CollectionParameter<string>( "Options" );
			command13.CollectionParameter<int>( "RunFlags" );
			command13.ReturnsCollectionFromEntitySet<JobControl>( "JobControl" );
			optCount++;



			// Key-bound DALVIREN start. Every parameter is an optional list, and RunFlags also
			// carries the wait time used by the shared start path.
			var command14 = modelBuilder.EntityType<ActionContextItem>()
						 .Action( "StartDALVIRENAction" );
			command14.CollectionParameter<string>( "TargetNames" );
			command14.CollectionParameter<string>( "ParamNames" );
			command14.CollectionParameter<string>( "ParamValues" );
			command14.CollectionParameter<string>( "Options" );
			command14.CollectionParameter<int>( "RunFlags" );
			command14.ReturnsCollectionFromEntitySet<JobControl>( "JobControl" );
			optCount++;


			// Collection-bound twin of StartDALVIRENAction: the action is found by ActionName
			// instead of key.
			var command14a = modelBuilder.EntityType<ActionContextItem>().Collection
						 .Action( "StartDALVIRENNamedAction" );
			command14a.Parameter<string>( "ActionName" );
			command14a.CollectionParameter<string>( "TargetNames" );
			command14a.CollectionParameter<string>( "ParamNames" );
			command14a.CollectionParameter<string>( "ParamValues" );
			command14a.CollectionParameter<string>( "Options" );
			command14a.CollectionParameter<int>( "RunFlags" );
			command14a.ReturnsCollectionFromEntitySet<JobControl>( "JobControl" );
			optCount++;


			// Collection-bound lookup by name; the method then hands off to the key-based
			// GetParameterInfo overload.
			var command15 = modelBuilder.EntityType<ActionContextItem>().Collection
						 .Action( "GetParameterInfo" );
			command15.Parameter<string>( "ActionName" );
			command15.ReturnsCollectionFromEntitySet<ParameterInfo>( "ParameterInfo" );
			optCount++;



			// direct action control


			var command16 = modelBuilder.EntityType<ActionContextItem>()
						 .Action( "StartAction" );
			// StartAction reads IDLIST_Targets, Verbose and TimeoutSecs with direct casts, so
			// those three must always be sent.
			command16.Parameter<string>( "IDLIST_Targets" );	// Service ID string list of target list
            command16.Parameter<long>("CredID");    // (Requested) credential ID for the action run
            command16.Parameter<bool>("PreferMyUserCredential");    // Use credential ID from the current web API user instead of the passed one (op-account)
            command16.Parameter<AuthMethod>("PSAuth");    // Authentication method for remotely executed PowerShell scripts
            command16.Parameter<bool>( "Verbose" );	// Writes run output also to the app's own log
			command16.Parameter<bool>( "ReportWidthLarge" ); // Enable 240 chars ReportWidth for sub-scripts
			command16.Parameter<bool>( "ReportSizeLarge" ); // Enable 'unlimited' ReportHalSize for sub-scripts
            // A value above zero makes StartAction run a copy of the action that carries this
            // timeout.
            command16.Parameter<int>("TimeoutSecs");    // Action run duration timeout
            command16.CollectionParameter<long>("ScriptParameters");
			command16.CollectionParameter<string>( "Values" );

			command16.CollectionParameter<string>( "Options" );
			command16.CollectionParameter<int>( "RunFlags" );			
			command16.ReturnsCollectionFromEntitySet<JobControl>( "JobControl" );
			optCount++;


			// Bound with no parameters; cancels with job ID 0.
			modelBuilder.EntityType<ActionContextItem>()
					 .Action( "CancelAction" )
					 .ReturnsCollectionFromEntitySet<JobControl>( "JobControl" );
			optCount++;


			// Read as optional and passed to the service cancel call as jobID.
			var command18 = modelBuilder.EntityType<ActionContextItem>()
						 .Action( "CancelActionJob" );
			command18.Parameter<long>( "JobID" );	// optional (?)
			command18.ReturnsCollectionFromEntitySet<JobControl>( "JobControl" );
			optCount++;


			// Logs the registration count once at model build time.
			Log.OData.InfoFormat( "ActionContextItemController: {0} OData actions registered.", optCount );
			return optCount;
		} //end: RegisterActions

		#region actions


		/// <summary>
		/// Runs against the job context's MyJobCtx rather than the request context. A null template
		/// for the given Type is turned into a not-found error.
		/// </summary>
		[HttpPost]
		public IHttpActionResult GetTemplate( ODataActionParameters parameters )
		{
			var type = base.GetParamRequired<string>( parameters, "Type" );

			var ctx = this.SRJobContext.MyJobCtx;
			var action = this.SRServiceContext.GetTemplate<ActionContextItem>( base.SRRequestContext, ctx, type, ActionContextItem.Schema );
			if( null == action ) 
				CtrlHelper.ThrowNotFoundError( String.Format( "Unexpected type in ActionContextItem.GetTemplate: '{0}'", type ) );

			// The single template is returned through AsQueryable, matching the collection return
			// type declared for GetTemplate.
			return base.Ok( action.AsQueryable() );
		} //end: GetTemplate

		
		[HttpPost]
		public IHttpActionResult CreateAction( ODataActionParameters parameters )
		{
			// Indexer plus casts: a missing key or a null ID throws before anything is created or
			// logged.
			var title = (string)parameters[ "Title" ];
			var ownerID = (long)parameters[ "OwnerID" ];
			var comment = (string)parameters[ "Comment" ];
			var scriptID = (long)parameters[ "ScriptID" ];
			var IDLIST_tags = (string)parameters[ "IDLIST_Tags" ];
			Log.OData.DebugFormat( "[{0}] CreateAction request: Title='{1}'", this.SRIdentityName, title );

			ActionContextItem action;

			// Creation and the change notification happen together under the per-method lock.
			// SaveChanges runs only after the lock is released.
			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				action = this.SRServiceContext.CreateAction( this.SRRequestContext, title, ownerID, comment, scriptID, IDLIST_tags );
				this.SRServiceContext.NotifyActionChanged( this.SRRequestContext, action );
			}

			this.SRServiceContext.SaveChanges();
			return base.Ok( action.AsQueryable() );
		} //end: CreateAction


		/// <summary>
		/// Admin-only. GetEntityOrThrow raises an error for an unknown key before the usage lookup
		/// runs.
		/// </summary>
		[HttpPost]
		public IHttpActionResult GetActionUsedBy( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			// The admin check comes first, so a non-admin is rejected before the entity is even
			// loaded.
			ODataHelper.RequireAdmin( SRRequestContext );
			var me = base.GetEntityOrThrow( key ) as ActionContext;

			var users = this.SRServiceContext.GetUsedBy( this.SRRequestContext, me ).ToList();
			Log.OData.InfoFormat( "[{0}] GetActionUsedBy {1} instances.", this.SRIdentityName, users.Count );

			return base.Ok( users.AsQueryable() );
		} //end: GetActionUsedBy


		/// <summary>
		/// No visibility check here; access is limited by the controller role and by the request
		/// policy filter applied to the jobs.
		/// </summary>
		[HttpPost]
		public IHttpActionResult GetActionJobControls( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			var job = base.GetEntityOrThrow( key );
			Log.OData.InfoFormat( "[{0}]: GetActionJobControls request for {1}...", this.SRIdentityName, job );

			var jobs = new List<JobControl>();
			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				// The job controls come from the local report context and are read under the lock.
				jobs = job.GetMyJobControls( this.SRLocalConfig.ReportCtx ).ToList(); 
			}

			// force the job policy!! PROBLEM: as opposed to the script jobs in WSB, the controlling request is gone!
			jobs = base.ReadRequestPolicyFilter( jobs, null ).ToList();

			return base.Ok( jobs.AsQueryable() );
		} //end: GetActionJobControls


		/// <summary>
		/// Requires RequireFullAdmin, not the RequireAdmin used by GetActionUsedBy.
		/// </summary>
		[HttpPost]
		public IHttpActionResult ChangeActionOwner( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			ODataHelper.RequireFullAdmin( SRRequestContext );
			var me = base.GetEntityOrThrow( key ) as ActionContext;

			var newOwnerID = (long)parameters[ "NewOwner" ];

			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				// The owner change happens under the lock. The same entity object is returned
				// afterwards.
				this.SRServiceContext.ChangeOwner( this.SRRequestContext, me, newOwnerID );
			}
			
			return base.Ok( me.AsQueryable() );
		} //end: ChangeActionOwner
		

		/// <summary>
		/// Updates the parameter settings of one action from parallel lists that line up by
		/// position.
		/// </summary>
		[HttpPost]
		public IHttpActionResult ChangeAction( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			var action = base.GetEntityOrThrow( key ) as ActionContext;

			// Required lists must be present; the three optional lists are passed on as the helper
			// returns them.
			var paramIDs = base.GetListParamRequired<long>( parameters, "ScriptParameters" );
			var values = base.GetListParamRequired<string>( parameters, "Values" );
			var hides = base.GetListParamOptional<bool>( parameters, "Hides" );
			var hints = base.GetListParamOptional<string>( parameters, "TypeHints" );
			var refs = base.GetListParamOptional<string>( parameters, "InputRefs" );

			Log.OData.InfoFormat( "[{0}]: ChangeAction request: Action='{1}', parameters: {2}", this.SRIdentityName, action.DbgStringDisplay(), paramIDs.Length );
			var reqInfo = this.SRRequestContext;

			// Team-role users may only change actions owned by their own team; other roles skip
			// this check.
			if( reqInfo.Roles.IsTeamRole() && !reqInfo.Roles.IsInOwningTeamOf( action ) )
				ODataHelper.ThrowTeamDeniedReference( "Action", action.DisplayName );

			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				this.SRServiceContext.ChangeActionParams( reqInfo, action, paramIDs, values, hides, hints, refs );
				// Computed properties are refreshed under the same lock as the change, so the
				// returned entity reflects the new parameters.
				action.SetComputedProps();
			}
			// Saved after the lock is released.
			this.SRServiceContext.SaveChanges();
			return base.Ok( action.AsQueryable() );
		} //end: ChangeAction


		/// <summary>
		/// Opens the read to ActionOperator and to slave hosts; the result is narrowed twice.
		/// </summary>
		[HttpPost]
		[AllowSlave]
		[AllowRole( Roles = "ActionOperator" )]
		[ExtendedBasicAuth]
		public IHttpActionResult GetMyActions( ODataActionParameters parameters )
		{
			// Optional: the raw ID list string goes straight into IDList.ToEntities.
			var idList = base.GetParamOptional<string>( parameters, "IDLIST_ActionIDs" );
			Log.OData.InfoFormat( "[{0}]: GetMyActions request: IDList = {1}", this.SRIdentityName, idList );

			List<ActionContextItem> actions;
			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				// Entities are resolved in the job context, then passed through the request policy
				// filter while still under the lock.
				var myActions = IDList.ToEntities<ActionContextItem>( idList, this.SRJobContext.MyJobCtx, true, true ).ToList();
				actions = base.ReadRequestPolicyFilter( myActions, null ).ToList(); // that's no typo!
			}

			// The visibility filter runs outside the lock, as the second narrowing step after the
			// policy filter.
			actions = this._VisibleFilter( actions ).ToList();
			return base.Ok( actions.AsQueryable() );
		} //end: GetMyActions


		/// <summary>
		/// Returns the actions the caller may not use, not the usable ones: those removed by the
		/// request policy plus those failing the visibility check.
		/// </summary>
		[HttpPost]
        [AllowSlave]
		[AllowRole( Roles = "ActionOperator" )]
		[ExtendedBasicAuth]
		public IHttpActionResult GetMyActionStatus( ODataActionParameters parameters )
		{
			List<ActionContextItem> actions = new List<ActionContextItem>();
			List<ActionContextItem> myactions = new List<ActionContextItem>();

            var roles = this.SRRequestContext.Roles;
			// Admin and team roles can use everything, so they get an empty list back.
			if( roles.IsAdminRole() || roles.IsTeamRole() ) // Admins or Teamadmins see all
				return base.Ok( actions.AsQueryable() );

			// Operators start from base.Get(), the base read, which skips this class's visibility
			// filter; the filter is applied further down.
			if( roles.IsOperatorRole() ) // AllOpAccounts see all
				myactions = base.Get().ToList();
			else
			{
				List<ActionContextItem> mydelegated;
				using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
				{
					// Delegated actions are read and their computed properties set under the lock.
					mydelegated = roles.GetMyDelegatedActions().ToList();
					BaseEntity.SetComputedProps( mydelegated );
				}
				// Whatever the policy filter removed is collected with Except and the entity
				// comparer. For example, 5 delegated actions with 4 kept puts 1 action into the
				// result.
				myactions = base.ReadRequestPolicyFilter( mydelegated, null ).ToList(); // that's no typo!

				// Missing actions are additionally pressed 
				if( mydelegated.Count != myactions.Count )
					actions = mydelegated.Except( myactions, new BaseEntity.EntityComparer<ActionContextItem>() ).ToList();
			} //end else: not all acions


			// Kept actions that fail the visibility check (with no throw) are appended. Continuing
			// the example, if 1 of the 4 fails, the response holds 2 actions.
			var vis = myactions.Where( a => { return !_VisibleFilter( a, false ); } ).ToList();
			actions.AddRange( vis );

			// Logs only when at least one action is suppressed.
			if( actions.Count > 0 ) Log.OData.InfoFormat( "[{0} ({1})]: GetMyActionStatus request: {2} subpressed actions!", this.SRIdentityName, roles.RoleName, actions.Count );

			return base.Ok( actions.AsQueryable() );
		} //end: GetMyActionStatus


		/// <summary>
		/// Replaces the role assignments of one action with the given list.
		/// </summary>
		[HttpPost]
		public IHttpActionResult UpdateAssignments( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			var action = base.GetEntityOrThrow( key ) as ActionContextItem;

			var reqInfo = this.SRRequestContext;
			// Same team-ownership rule as ChangeAction.
			if( reqInfo.Roles.IsTeamRole() && !reqInfo.Roles.IsInOwningTeamOf( action ) )
				ODataHelper.ThrowTeamDeniedReference( "Action", action.DisplayName );

			// Read with an as-cast, so a value of another type arrives as null.
			var newAssignments = parameters[ "Assignments" ] as IEnumerable<Int64>;
			Log.OData.InfoFormat( "[{0}] Changing role assignments for {1} to {2}...", SRIdentityName, action, IDList.ToSerializedIDs( newAssignments ) );

			var accounts = IDList.ToEntities<RoleAssignment>( newAssignments, this.SRJobContext.MyJobCtx ).ToList();
			// If any account fails SupportingAllowedActions, the whole update stops with an error
			// stating how many failed, before any assignment changes.
			var faulty = accounts.Where( a => !ModelHelper.SupportingAllowedActions( a ) ).ToList();
			if( faulty.Count > 0 )
				CtrlHelper.ThrowWebAPIError( string.Format( "{0} accounts cannot assign allowed actions.", faulty.Count() ) );

			// The service sets the assignments; computed properties are refreshed on both the
			// returned assignments and the action, then saved.
			var newroleAssignments = this.SRServiceContext.SYNC_SetAssignedAccountsToAction( reqInfo, action, accounts ).ToList();
			BaseEntity.SetComputedProps( newroleAssignments );
			BaseEntity.SetComputedProps( action );
			this.SRServiceContext.SaveChanges();
			return base.Ok( action.AsQueryable() );
		} //end: UpdateAssignments


		/// <summary>
		/// Returns every parameter value of the action, read under the lock.
		/// </summary>
		[HttpPost]
		public IHttpActionResult GetAllActionValues( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			var action = base.GetEntityOrThrow( key );
			var reqInfo = this.SRRequestContext;
			Log.OData.InfoFormat( "[{0}]: GetAllActionValues request: {1}='{2}'", this.SRIdentityName, action, action.DisplayName );

			List<ParamValueItem> ParamsWithValues;
			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				ParamsWithValues = this.SRServiceContext.GetAllActionValues( reqInfo, action ).ToList();
			}
			return base.Ok( ParamsWithValues.AsQueryable() );
		} //end: GetAllActionValues


		/// <summary>
		/// The visibility check runs with dothrow true before any logging or service call.
		/// </summary>
		[HttpPost]
        [AllowSlave]
		[AllowRole( Roles = "ActionOperator" )]
		[ExtendedBasicAuth]
		public IHttpActionResult GetOpenActionScript( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			var action = base.GetEntityOrThrow( key );
			this._VisibleFilter( action, true );

			var reqInfo = this.SRRequestContext;
			Log.OData.InfoFormat( "[{0}]: GetOpenActionScript request: {1}='{2}'", this.SRIdentityName, action, action.DisplayName );

			ScriptRef script;
			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				script = this.SRServiceContext.GetOpenActionScript( reqInfo, action );
				// Computed properties are set on the script reference inside the lock.
				BaseEntity.SetComputedProps( script );
			}
			return base.Ok( script.AsQueryable() );
		} //end: GetOpenActionScript


		/// <summary>
		/// Same pattern as GetOpenActionScript: entity, visibility check, then a service read under
		/// the lock.
		/// </summary>
		[HttpPost]
        [AllowSlave]
		[AllowRole( Roles = "ActionOperator" )]
		[ExtendedBasicAuth]
		public IHttpActionResult GetOpenActionParams( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			var action = base.GetEntityOrThrow( key );
			this._VisibleFilter( action, true );

			var reqInfo = this.SRRequestContext;
			Log.OData.InfoFormat( "[{0}]: GetOpenActionParams request: {1}='{2}'", this.SRIdentityName, action, action.DisplayName );

			List<ScriptParameter> scriptParams;
			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				scriptParams = this.SRServiceContext.GetOpenActionParams( reqInfo, action ).ToList();
			}
			return base.Ok( scriptParams.AsQueryable() );
		} //end: GetOpenActionParams


		/// <summary>
		/// Same pattern again, returning the open parameter values.
		/// </summary>
		[HttpPost]
        [AllowSlave]
		[AllowRole( Roles = "ActionOperator" )]
		[ExtendedBasicAuth]
		public IHttpActionResult GetOpenActionValues( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			var action = base.GetEntityOrThrow( key );
			this._VisibleFilter( action, true );

			var reqInfo = this.SRRequestContext;
			Log.OData.InfoFormat( "[{0}]: GetOpenActionValues request: {1}='{2}'", this.SRIdentityName, action, action.DisplayName );

			List<ParamValueItem> paramsWithValues;
			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				paramsWithValues = this.SRServiceContext.GetOpenActionValues( reqInfo, action ).ToList();
			}
			return base.Ok( paramsWithValues.AsQueryable() );
		} //end: GetOpenActionValues


		/// <summary>
		/// Runs a parameter query for the action. Lookup errors are raised as HTTP errors; failures
		/// of the query itself come back as a QueryResult.
		/// </summary>
		[HttpPost]
        [AllowSlave]
		[AllowRole( Roles = "ActionOperator" )]
		[ExtendedBasicAuth]

		public async Task<IHttpActionResult> GetActionQueryValues( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			// The action lookup, the visibility check and the parameter reads all happen before
			// the try block, so their errors still reach the client as HTTP failures.
			var me = base.GetEntityOrThrow( key );
			this._VisibleFilter( me, true );
			var qId = base.GetParamRequired<long>( parameters, "QueryRefID" );
			var filter = base.GetParamOptional<string>( parameters, "Filter" );
			var names = base.GetListParamOptional<string>( parameters, "Inputs" );
			var labels = base.GetListParamOptional<string>( parameters, "Names" );
			var selTarget = base.GetParamOptional<long>( parameters, "SelectedTarget" );

			// The query reference is resolved in the job context. A missing one gives a 404 naming
			// the ID.
			ParamQueryRef paramQR = this.SRJobContext.GetEntity<ParamQueryRef>( qId );
			if( null == paramQR )
			{
				CtrlHelper.ThrowHttpError( WebApiHelper.MakeMessage( HttpStatusCode.NotFound, "No such entity: " + BaseEntity.DbgString<ParamQueryRef>( qId ) ), "" );
			}

            // The ID is taken before the navigation property, so the 404 message can still name
            // the selection when MySelection is null.
            var itemID = paramQR.MySelection_ID;
			var item = paramQR.MySelection;
			if( null == item )
			{
				CtrlHelper.ThrowHttpError( WebApiHelper.MakeMessage( HttpStatusCode.NotFound, "No such entity: " + BaseEntity.DbgString<ISelection>(itemID) ), "" );
			}

			Log.OData.InfoFormat( "[{0}]: GetActionQueryValues request: {1} query '{2}' for parameter '{3}'", this.SRIdentityName, me, paramQR.RT_QueryName, paramQR.DisplayName );
			var reqInfo = this.SRRequestContext;

			// The request context is tagged with the parameter's display name before the query
			// runs.
			reqInfo.ReqContext = paramQR.DisplayName;

			QueryResult result;
			try
			{
				ParamStringValues subs;
				// Only building the query input is done under the lock.
				using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
				{
					subs = this.SRServiceContext.GetActionQueryInput( reqInfo, me, paramQR, names, labels );
				}
				// The query is awaited outside the lock.
				result = await this.SRServiceContext.UNSYNC_GetActionQueryValuesAsync( reqInfo, me, selTarget, item,filter, subs );
			} //end: try
			catch( Exception ex )
			{
				// Any exception from the input step or the query becomes an Ok response that
				// carries the inner exception text, not an HTTP error.
				result = QueryResult.CreateWithError( ILog.GetInnerExceptionsString( ex ) );
			}
			return base.Ok( result.AsQueryable() );
		} //end: GetActionQueryValues


		/// <summary>
		/// Simple start: the action must be visible to the caller, and the selected target is
		/// optional.
		/// </summary>
		[HttpPost]
        [AllowSlave]
		[AllowRole( Roles = "ActionOperator" )]
		[ExtendedBasicAuth]
		public IHttpActionResult StartActionSimple( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			var me = base.GetEntityOrThrow( key );
			this._VisibleFilter( me, true );

			// Direct cast, so Verbose must be present and non-null.
			var verbose = (bool)parameters[ "Verbose" ];
			var paramIDs = base.GetListParamOptional<long>( parameters, "ScriptParameters" );
			var values = base.GetListParamOptional<string>( parameters, "Values" );
			var selTarget = base.GetParamOptional<long>( parameters, "SelectedTarget" );
			var options = base.GetListParamOptional<string>( parameters, "Options" );
			var runFlags = base.GetListParamOptional<int>( parameters, "RunFlags" );

			Log.OData.InfoFormat( "[{0}]: StartActionSimple request: Action='{1}', parameters: {2}", this.SRIdentityName, me.DisplayName, paramIDs.Length );
			var reqInfo = this.SRRequestContext;

			IEnumerable<JobControl> runningJob;
			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				// The single optional target ID is serialized into the ID-list string form the
				// service expects.
				var target = IDList.ToSerializedIDs( selTarget );
				runningJob = this.SRServiceContext.StartActionSimple(reqInfo, me,verbose,target,values,paramIDs,options,runFlags);
			}

			// The started jobs are saved after the lock is released.
			this.SRServiceContext.SaveChanges();
			return base.Ok( runningJob.AsQueryable() );
		} //end: StartActionSimple


		/// <summary>
		/// Key-based DALVIREN start, instrumented with perf counters.
		/// </summary>
		[HttpPost]
        [AllowSlave]
		[AllowRole( Roles = "ActionOperator" )]
		[ExtendedBasicAuth]
		public async Task<IHttpActionResult> StartDALVIRENAction( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			// The lookup variant that records a failed request before rethrowing if the key is
			// unknown or the action is not visible.
			var me = _GetActionOrThrowWithPerfmon( key );

			var od_targets = base.GetListParamOptional<string>( parameters, "TargetNames" );
			var od_names = base.GetListParamOptional<string>( parameters, "ParamNames" );
			var od_values = base.GetListParamOptional<string>( parameters, "ParamValues" );
			var od_options = base.GetListParamOptional<string>( parameters, "Options" );
			var runflags = base.GetListParamOptional<int>( parameters, "RunFlags" );
			var jobresult = await _StartDALVIRENAction( this.SRServiceContext, this.SRTypeSchema, 
                                                this.SRRequestContext, null, me, 
                                                od_targets, od_names, od_values, od_options, runflags );
			return base.Ok( jobresult );
		} //end: StartDALVIRENAction


		/// <summary>
		/// Name-based DALVIREN start using AllowBasicAuth instead of ExtendedBasicAuth.
		/// </summary>
		[HttpPost]
        [AllowSlave]
        [AllowRole( Roles = "ActionOperator" )]
		[AllowBasicAuth]
		public async Task<IHttpActionResult> StartDALVIRENNamedAction( ODataActionParameters parameters )
		{

			var od_targets = base.GetListParamOptional<string>( parameters, "TargetNames" );
			var od_names = base.GetListParamOptional<string>( parameters, "ParamNames" );
			var od_values = base.GetListParamOptional<string>( parameters, "ParamValues" );
			var od_options = base.GetListParamOptional<string>( parameters, "Options" );
			var runflags = base.GetListParamOptional<int>( parameters, "RunFlags" );

			// Resolves the name without a visibility check. A failure here counts as one failed
			// request.
			var me1 = _GetActionOrThrowWithPerfmon( parameters, "ActionName" );
			// A second lookup by the found ID adds the visibility check. A failure here also
			// counts, once.
			var me = _GetActionOrThrowWithPerfmon( me1.ID );

			var jobresult = await _StartDALVIRENAction( this.SRServiceContext, this.SRTypeSchema, this.SRRequestContext, null, me, od_targets, od_names, od_values, od_options, runflags );
			return base.Ok( jobresult );
		} //end: StartDALVIRENNamedAction


		/// <summary>
		/// Resolves the action by name and delegates to the key overload below, which performs the
		/// visibility check.
		/// </summary>
		[HttpPost]
        [AllowSlave]
        [AllowRole( Roles = "ActionOperator" )]
		[AllowBasicAuth]
		public IHttpActionResult GetParameterInfo( ODataActionParameters parameters )
		{
			var name = base.GetParamRequired<string>( parameters, "ActionName" );
			var action = this.SRServiceContext.NameToAction( this.SRJobContext, name );
			if( null == action )
			{
				CtrlHelper.ThrowNotFoundError( string.Format( "No action with name: '{0}'", name ) );
			}
			// An unknown name has already raised a not-found error above, so action is non-null
			// here.
			return GetParameterInfo( action.ID );
		} //end: GetParameterInfo

		/// <summary>
		/// Key-based overload, also used by the name-based one.
		/// </summary>
		[HttpGet]
        [AllowSlave]
        [AllowRole( Roles = "ActionOperator" )]
		[AllowBasicAuth]
		public IHttpActionResult GetParameterInfo( [FromODataUri] Int64 id )
		{
			ASRuntime ctn = new ASRuntime();

			// Invalid model state is answered with 400 BadRequest before the entity is loaded.
			if( !base.ModelState.IsValid )
			{
				CtrlHelper.ThrowHttpError( WebApiHelper.MakeMessage( System.Net.HttpStatusCode.BadRequest, base.Request, base.ModelState ), "" );
			}
			var action = base.GetEntityOrThrow( id );
			this._VisibleFilter( action, true );

			List<ParameterInfo> ParamsWithValues;
			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				ParamsWithValues = this.SRServiceContext.GetParameterInfo( this.SRRequestContext, action ).ToList();
			}

			return base.Ok( ParamsWithValues.AsQueryable() );
		} //end: GetParameterInfo

	

		/// <summary>
		/// Turns the one-element array holding only null into an empty array. For example, [null]
		/// becomes [], while [] and [null, "a"] are returned unchanged.
		/// </summary>
		static string[] _NormalizeEmptyList( string[] list, string dbgName )
		{
			// Reads list.Length, so the list itself must not be null.
			if( list.Length == 1 && list[ 0 ] == null )
			{
				Log.OData.InfoFormat( "NULL entry detected - normalizing {0} to empty.", dbgName );
				list = new string[ 0 ];
			}
			return list;
		} //end: _NormalizeEmptyList



		/// <summary>
		/// Same 400 answer as GetParameterInfo, but it first records a failed request in the perf
		/// counters.
		/// </summary>
		void _VerifyModelStateWithPerfmon()
		{
			if( !base.ModelState.IsValid )
			{
				_WSCFailedCounter();
				CtrlHelper.ThrowHttpError( WebApiHelper.MakeMessage( System.Net.HttpStatusCode.BadRequest, base.Request, base.ModelState ), "" );
			}
		} //end: _VerifyModelStateWithPerfmon


		/// <summary>
		/// Key lookup plus visibility check. Any exception, whether not-found or denied, is counted
		/// as a failed request.
		/// </summary>
		ActionContextItem _GetActionOrThrowWithPerfmon( long id )
		{
			try
			{
				ActionContextItem action = base.GetEntityOrThrow( id );
				this._VisibleFilter( action, true );
				return action;
			}
			catch( Exception )
			{
				_WSCFailedCounter();
				// A bare throw rethrows the original exception with its stack trace intact.
				throw;
			}		
		} //end: _GetActionOrThrowWithPerfmon


		/// <summary>
		/// Name lookup that counts failures. The not-found error is thrown inside the try, so it is
		/// counted too.
		/// </summary>
		ActionContextItem _GetActionOrThrowWithPerfmon( ODataActionParameters parameters, string paramname )
		{
			try
			{
				var name = base.GetParamRequired<string>( parameters, paramname );
				var action = this.SRServiceContext.NameToAction( this.SRJobContext, name );
				if( action != null ) return action;				

				// The return after this call is reached only if the helper returns without
				// throwing.
				CtrlHelper.ThrowNotFoundError( string.Format( "No action with name: {0}", name ) );
				return null;
			}
			catch( Exception )
			{
				_WSCFailedCounter();
				throw;
			}
		} //end: _GetActionOrThrowWithPerfmon


		/// <summary>
		/// Called with no arguments, it records one failed request; _StartDALVIRENAction calls it
		/// with failed false on success. Request count and rate rise on every call.
		/// </summary>
		internal static void _WSCFailedCounter( bool failed = true, bool isDenied = false )
		{
			PerfMon.SCRConnectors.RestRequestCount.Inc();
			PerfMon.SCRConnectors.RestRequestRate.Inc();
			if( failed )
			{
				// The denied count rises only when failed and isDenied are both true.
				PerfMon.SCRConnectors.RestFailedRequestCount.Inc();
				if( isDenied )
					PerfMon.SCRConnectors.RestDeniedRequestCount.Inc();
				
			}
			// Receives the flag on every call, so this counter sees successes as well as failures.
			PerfMon.SCRConnectors.RestFailedRequestsPerc.Inc( failed );
		} //end: _WSCFailedCounter

		/// <summary>
		/// Static, so one instance is shared by every _StartDALVIRENAction call in the process. It
		/// is fed the active-waiting durations in milliseconds.
		/// </summary>
		static AverageEMA _WaitTimeAvg = new AverageEMA( 0.3 );

		static AverageEMA _RspTimeAvg = new AverageEMA( 0.3 );
		/// <summary>
		/// Fed the response time of each DALVIREN start; it returns the value published as
		/// RestResponseTimeMax.
		/// </summary>
		static MaxCounter _RspTimeMax = new MaxCounter();

		/// <summary>
		/// Shared start path for the key-based and name-based DALVIREN actions, and usable with a
		/// separate end-user RequestInfo. The job is started under the type lock. Changes are saved
		/// before any waiting, so the job is persisted even if the client then waits. Perf counters
		/// record only successful completions here; callers count failures via _WSCFailedCounter.
		/// </summary>
		internal static async Task<IQueryable<JobControl>> _StartDALVIRENAction( 
			IBLServices _Context, EntitySchema LockSchema, RequestInfo reqInfo, RequestInfo endInfo, 
			ActionContextItem me, string[] od_targets, string[] od_names, string[] od_vals, 
			string[] od_options, int[] runflags )
		{

			// The timer starts here. Response time is read after SaveChanges and before any
			// waiting, so it leaves out the wait loop.
			ASRuntime rtc = new ASRuntime();
			var reqName = endInfo != null ? endInfo.Owner : reqInfo.Owner; // do not put an entire webapp-user into the log-amount-of-people-app!
			Log.OData.InfoFormat( "[{0}]: StartDALVIRENAction request: Action='{1}', parameters: {2}", reqName, me.DisplayName, od_vals.Length );

			// Only the names are normalized. Because names and values pair up, an empty name list
			// also empties the values: names [null] with values ["x"] ends as two empty lists.
			od_names = _NormalizeEmptyList( od_names, "parameter names" );
			if( od_names.Length == 0 )
				od_vals = new string[ 0 ]; // emity name list means no values!!!

			List<JobControl> runningJobs;
			// The lock schema is passed in because this static method has no SRTypeSchema of its
			// own.
			using( LockerFactory.GetLocker( LockSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
				runningJobs = _Context.StartDALVIRENAction( reqInfo, endInfo, me, od_targets, od_vals, od_names, od_options, runflags ).ToList();
			}

	
			// Saved before any waiting, so the started job is stored even if the wait loop takes
			// the full time.
			_Context.SaveChanges();

			// Response time in whole milliseconds for the start and save only.
			var ms = (int)rtc.Elapsed.TotalMilliseconds;
			// The loop below takes off one unit per 1000 ms delay, so this value counts seconds.
			var waittime = runflags.getWaitTime();

			// Only the first job is watched and refreshed; any others are returned as started.
			var job = runningJobs.FirstOrDefault();

			// No waiting happens when the wait time is zero or negative, or when no job was
			// started.
			if( waittime > 0 && job != null )
			{
				using( new PerfmonResourceHelper( PerfMon.SCRConnectors.RestWaitingRequests ) ) // not async !!
				{
					using( var start = new RuntimeLogger( Log.WebAPI, "{0} active waiting", job ) )
					{
						while( waittime > 0 )
						{
							// Once the job stops, its details are reloaded under the JobControl
							// lock into slot 0 and the loop ends. For example, with a wait of 3
							// and a job that ends after about 1.5 s, the third pass finds it
							// stopped and refreshes it.
							if( !job.Running )
							{
								using( LockerFactory.GetLocker( JobControl.Schema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
								{
									// Only this stopped path refreshes the job. If the time runs
									// out while it is still running, it is returned as it was when
									// started.
									runningJobs[ 0 ] = ODataHelper.GetJobControlDetailsZombie( _Context, job );
								}
								break;
							}

							Log.DALVIREN.WarnFormat( "{0} execution: Waiting for another {1} seconds... ({2}, {3})", job, waittime, reqInfo.Source, me.ToStringD() );
							// One second of wait time is used per pass, logged as a warning each
							// time.
							waittime--;
							await Task.Delay( 1000 );
						}
						// The full waiting time, whether the job finished or the time ran out,
						// updates the shared average and its counter.
						var average = _WaitTimeAvg.AddValue( (int)start.Elapsed.TotalMilliseconds );
						PerfMon.SCRConnectors.RestWaitingRequestTimeAvg.Set( average );
					} //using
				} //Perfmon
			} //wait

			// A successful start is counted with failed false. Failures are counted by callers
			// through the lookup helpers.
			_WSCFailedCounter( failed: false );
			PerfMon.SCRConnectors.RestResponseTime.Set( ms );

			// The same response time updates both the maximum and the average counters.
			var max = _RspTimeMax.AddValue( ms );
			PerfMon.SCRConnectors.RestResponseTimeMax.Set( max );

			var avg = _RspTimeAvg.AddValue( ms );
			PerfMon.SCRConnectors.RestResponseTimeAvg.Set( avg );

			return runningJobs.AsQueryable();
		} //end: _StartDALVIRENAction


		/// <summary>
		/// Full start with explicit targets and an optional run timeout.
		/// </summary>
		[HttpPost]
		public IHttpActionResult StartAction( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			var me = base.GetEntityOrThrow( key );

            // Three direct casts: IDLIST_Targets, Verbose and TimeoutSecs must be present, or the
            // request fails before anything starts.
            var targetIDocs = (string)parameters["IDLIST_Targets"];
			var verbose = (bool)parameters[ "Verbose" ];
			var paramIDs = base.GetListParamOptional<long>( parameters, "ScriptParameters" );
			var values = base.GetListParamOptional<string>( parameters, "Values" );
			var options = base.GetListParamOptional<string>( parameters, "Options" );
			var runFlags = base.GetListParamOptional<int>( parameters, "RunFlags" );
			var timeOut = (int)parameters[ "TimeoutSecs" ];

			Log.OData.InfoFormat( "[{0}]: StartAction request: Action='{1}', targets: {2}, parameters: {3}", this.SRIdentityName, me.DisplayName, targetIDocs, paramIDs.Length );

			IEnumerable<JobControl> runningJob;
            var reqInfo = this.SRRequestContext;

            using ( LockerFactory.GetLocker(this.SRTypeSchema,System.Reflection.MethodBase.GetCurrentMethod().Name) )
			{
                // The service receives both the loaded entity and an action object. With no
                // positive timeout, the action object is the same entity, or null if it is not an
                // ActionContext.
                var action = me as ActionContext;
                if (action != null && timeOut > 0)
                {
                    // the requested run duration limit goes on a copy: the stored action keeps its own
                    action = new ActionContext();
                    // The copy gets the entity's data and the same ID, so the service can still
                    // match it to the stored action while using its own TimeoutSecs.
                    BaseEntity.CopyData(action, me);
                    BaseEntity.__SetFrmwkProp(action, "ID", me.ID);
                    action.TimeoutSecs = timeOut;
                }
				// Started under the lock; SaveChanges follows after the lock is released.
				runningJob = this.SRServiceContext.StartAction( reqInfo, me,
												action, targetIDocs, verbose, values, 
												paramIDs, options, runFlags );
			}
			this.SRServiceContext.SaveChanges();
			return base.Ok( runningJob.AsQueryable() );
		} //end: StartAction


		/// <summary>
		/// Passes no job ID, so _CancelJobs uses its default of 0.
		/// </summary>
		[HttpPost]
		public IHttpActionResult CancelAction( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			var action = base.GetEntityOrThrow( key );
			var jobs = this._CancelJobs( action );
			return base.Ok( jobs.AsQueryable() );
		} //end: CancelAction


		/// <summary>
		/// Passes the optional JobID from the request as it is read.
		/// </summary>
		[HttpPost]
		public IHttpActionResult CancelActionJob( [FromODataUri] Int64 key, ODataActionParameters parameters )
		{
			var action = base.GetEntityOrThrow( key );
			var jobID = base.GetParamOptional<long>( parameters, "JobID" );
			var jobs = this._CancelJobs( action, jobID: jobID );
			return base.Ok( jobs.AsQueryable() );
		} //end: CancelActionJob
		/// <summary>
		/// Shared cancel path: the service call runs under the per-method lock, and its job
		/// controls are returned without saving.
		/// </summary>
		IEnumerable<JobControl> _CancelJobs( ActionContextItem me, long jobID = 0 )
		{
            IEnumerable<JobControl> jobs;
			var reqInfo = this.SRRequestContext;
			using( LockerFactory.GetLocker( this.SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name ) )
			{
                jobs = this.SRServiceContext.CancelAction(reqInfo, me, jobID);
			}
			return jobs;
		} //end: _CancelJobs



		#endregion  // REST API actions


    #region additional EP stuff

        /// <summary>
        /// The service handler is given to the base controller; the initializer then sets the
        /// policy flag.
        /// </summary>
        public ActionContextItemController(IBLServices handler) : base(handler)
        {
            Initialize_ActionContextItemController();
        }

        /// <summary>
        /// Runs once per controller instance, right after base construction.
        /// </summary>
        void Initialize_ActionContextItemController()
        {
            // This extended ODataController is only used per class - thus the methods will have the security check.
            // The "EffectiveAccessPolicy" constraint is only used on the client side to reduce code and data load.
            IsPolicyOwnerOnly = true; // the default for ODataControllers, but make it explicit here.
        } //end: Initialize_ActionContextItemController


        #region Inheritance members

        /// <summary>
        /// This schema is the lock key for every per-method LockerFactory lock taken in this class.
        /// </summary>
        protected override EntitySchema SRTypeSchema { get { return ActionContextItem.Schema; } }
        #endregion // Inheritance member



        #region EP - only direct action controlling


        /// <summary>
        /// Loads the action, takes its script proxy, and runs it through the request policy filter
        /// before returning it.
        /// </summary>
        [AllowSlave]
        [EnableQuery]
        public ScriptProxy GetMyScriptProxy( [FromODataUri] Int64 key )
        {

            var me = base.GetEntityOrThrow( key );
            ScriptProxy script = me.GetMyScriptProxy();

            // Computed properties are set on the result of the filter, not on the original proxy.
            script = this.ReadRequestPolicyFilter( script, null ); // the owner should be the current user

            // needed here: LD lazy loading of scripts and links!
            // This is a detail and not critical (the JSON should always be in memory).
            BaseEntity.SetComputedProps( script ); // update computed properties
            return script;
        } // end: GetMyScriptProxy


		/// <summary>
		/// Same pattern as GetMyScriptProxy for the runtime script item.
		/// </summary>
		[AllowSlave]
		[EnableQuery]
		public ScriptItem GetRT_MyScript( [FromODataUri] Int64 key )
		{

			var me = base.GetEntityOrThrow( key );
			var script = me.GetRT_MyScript();

			script = this.ReadRequestPolicyFilter( script, null ); // the owner should be the current user

			// needed here: LD lazy loading of scripts and links!
			BaseEntity.SetComputedProps( script ); // update computed properties
			return script;
		} // end: GetRT_MyScript

		
		/// <summary>
		/// Same pattern for the script sequence of the action.
		/// </summary>
		[AllowSlave]
		[EnableQuery]
		public ScriptSequence GetMyScriptSequence( [FromODataUri] Int64 key )
		{

			var me = base.GetEntityOrThrow( key );
			var script = me.GetMyScriptSequence();

			script = this.ReadRequestPolicyFilter( script, null ); // the owner should be the current user

			// needed here: LD lazy loading of scripts and links!
			BaseEntity.SetComputedProps( script ); // update computed properties
			return script;
		} // end: GetMyScriptSequence
		

		/// <summary>
		/// As the ScriptRef can only tell the name of the master, the master profile has to be retrieved this way.
		/// Then, you can get the script with that name from me, i.e. the ActionContextItem.
		/// </summary>
		[AllowSlave]
        [EnableQuery]
        public ScriptProxy GetMyProfileScriptProxy( [FromODataUri] Int64 key )
        {
            // Looks up the profile proxy of the action; the filter and computed-property steps
            // follow the same order as the other proxy reads.
            var me = base.GetEntityOrThrow( key );
            var script = me.GetMyProfileScriptProxy();

            script = this.ReadRequestPolicyFilter( script, null ); // the owner should be the current user

            // needed here: LD lazy loading of scripts and links!
            // This is a detail and not critical (the JSON should always be in memory).
            BaseEntity.SetComputedProps( script ); // update computed properties
            return script;
        } //end GetMyProfileScriptProxy


        /// <summary>
        /// Collection variant: the policy filter runs over every proxy, then computed properties
        /// are set on what remains.
        /// </summary>
        [AllowSlave]
        [EnableQuery]
        public IQueryable<ScriptProxy> GetMyMMProfileScriptProxies( [FromODataUri] Int64 key )
        {
            var me = base.GetEntityOrThrow( key );
            IEnumerable<ScriptProxy> proxies = me.GetMyMMProfileScriptProxies();

            proxies = this.ReadRequestPolicyFilter( proxies, null );

            // Properties are set after filtering, so only the proxies that are returned get
            // computed.
            BaseEntity.SetComputedProps( proxies );
            return proxies.AsQueryable();
        } //end: GetMyMMProfileScriptProxies

        #endregion // EP action controls


    #endregion

	} //end: Class ActionContextItemController

} //end: ns Com.JalreNix.OData.WebApiHost
