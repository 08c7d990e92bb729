using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Results;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using System.Threading;
using Com.JalreNix.Util;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Base.Services;
using System.Security.Principal;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// Generic base for entity-set controllers. Reads are optionally locked and owner-filtered.
    /// POST and PUT are refused, and PATCH and DELETE are allowed only after owner and write
    /// checks.
    /// </summary>
    public abstract class AuthorizedController<EntityType> : FrameworkController<EntityType> where EntityType : BaseEntity
    {
        /// <summary>
        /// Generic text handed to ThrowForbiddenError alongside the detailed message.
        /// </summary>
        private static readonly string PermissionDenied = "Permission denied.";
        private IJobConfig _MyJobCfg = null;
        private RequestInfo _MyReqInfo = null;
        /// <summary>The service context</summary>
        protected readonly IBLServices SRServiceContext;

        /// <summary>
        /// The local configuration for this controller's requests. It is initialized by the service handle
        /// during startup.
        /// </summary>
        protected readonly ILocalConfig SRLocalConfig;
        /// <summary>
        /// Used in error texts and as the lock key per entity type.
        /// </summary>
        protected abstract EntitySchema SRTypeSchema { get; }

        /// <summary>
        /// The configuration handler reference, so derived controllers can create new referenced
        /// context objects if needed
        /// </summary>
        private readonly IConfigHandler _ConfigHandler;

        /// <summary>
        /// ActionContext is not available during construction; this logs and returns false instead
        /// of throwing.
        /// </summary>
        private bool _CheckInitialized()
        {
            if (ActionContext != null && ActionContext.Request != null)
                return true;

            Log.OData.WarnFormat("FATAL: Controller ActionContext not yet initialized: {0}", this.GetType().Name);
            return false;
        }

        /// <summary>
        /// Runs only when no job configuration is cached; without a request the call is refused
        /// with 403.
        /// </summary>
        private IJobConfig _GetJobConfig()
        {
            if (!_CheckInitialized())
            {
                CtrlHelper.ThrowForbiddenError(String.Format("JobConfig object missing in {0} controller!", SRTypeSchema.ClassName), PermissionDenied);
            }
            _MyJobCfg = OwinHelper.GetJobConfig(ActionContext.Request);
            return _MyJobCfg;
        }

        /// <summary>
        /// Builds the request context from OWIN-provided roles. Null or invalid roles are refused
        /// with 403.
        /// </summary>
        private RequestInfo _GetRequestInfo()
        {
            if (!_CheckInitialized())
            {
                CtrlHelper.ThrowForbiddenError(String.Format("CurrentRoles object missing in {0} controller!", SRTypeSchema.ClassName), PermissionDenied);
            }
            // Get roles from request context set by OWIN middleware pipeline
            var roles = OwinHelper.GetCurrentRoles(ActionContext.Request);

            // Missing roles => not authorized
            if (roles == null || !roles.IsValid())
            {
                CtrlHelper.ThrowForbiddenError(String.Format("CurrentRoles object missing in {0} controller!", SRTypeSchema.ClassName), PermissionDenied);
            }

            // Simply obtain source IP
            string req_sourceip = OwinHelper.GetRequestSourceIP(ActionContext);

            // Reading SRJobContext here may fill the job configuration cache first.
            _MyReqInfo = new RequestInfo(SRJobContext, roles.Requestor, ActionContext.RequestContext.IsLocal, roles, req_sourceip);
            return _MyReqInfo;
        }

        /// <summary>
        /// The standard RequestInfo object through which the IBLServices interface
        /// will be passed into the action handler functions transparently.
        /// </summary>
        /// <remarks>
        /// This is read-only, because we shouldn't have a person-dependent configuration object which
        /// is later used when executing anything in the BL loop with a different user!
        /// This is about the *request* context, it won't change over time.
        /// </remarks>
        protected RequestInfo SRRequestContext
        {
            // Built once per controller instance and reused for the rest of the request.
            get
            {
                if (_MyReqInfo != null)
                    return _MyReqInfo;

                return _GetRequestInfo();
            }
        }
        /// <summary>
        /// The standard JobConfig object through which the IBLServices interface
        /// will be passed into the action handler functions transparently.
        /// </summary>
        protected IJobConfig SRJobContext
        {
            // Fetched once per controller instance.
            get
            {
                if (_MyJobCfg != null)
                    return _MyJobCfg;

                return _GetJobConfig();
            }
        }

        /// <summary>
        /// Get a new RequestInfo object with the same inherited values as the original, but with the given set of Roles.
        /// </summary>
        protected RequestInfo GetRequestInfo(RequestInfo orig, CurrentRoles explicitRoles, string newname = null)
        {
            // An empty or null name falls back to the requestor of the explicit roles. IsLocal and
            // SourceIP are always copied from orig.
            if (string.IsNullOrEmpty(newname))
            {
                newname = explicitRoles.Requestor;
            }
            return new RequestInfo(SRJobContext, newname, orig.IsLocal, explicitRoles, orig.SourceIP);
        }

        /// <summary>
        /// Override from base classes to make it use the Context from the request - not from the logging static!
        /// </summary>
        protected override EntityContext _Ctx
        {
            get
            {
                 // Entity access uses the per-request job context.
                 if (_CheckInitialized())
                    return SRJobContext.MyJobCtx;

                CtrlHelper.ThrowForbiddenError(String.Format("EntityContext object missing in {0} controller!", SRTypeSchema.ClassName), PermissionDenied);
                // Reached only if ThrowForbiddenError returns; it satisfies the compiler's return
                // requirement.
                return SRLocalConfig.LocalCtx;
            }
        }

        /// <summary>
        /// Constructors wants a business logic service handle
        /// </summary>
        protected AuthorizedController(IBLServices data) 
        {
            SRServiceContext = data;
            _ConfigHandler = data.CfgHandler;
            Log.OData.DbgAssertFormat(_ConfigHandler != null, "FATAL: Wrong IBLServices '{0}' in WebAPI Controller container! Should be a IConfigHandler.", data.GetType().FullName);
            SRLocalConfig = _ConfigHandler.LocalConfig;
            
            // Policy defaults - can be overridden in derived classes and configured with IsPolicy() functions
            this.IsPolicyReadOnly = true; // this is set for *ALL* by default - in derived ctrl, an op can be overridden to handle POST
            // Read-only is on by default. Derived controllers must change these flags in their own
            // constructor, after this one has run.
            this.IsPolicyRemoteReadOnly = false;
            this.IsPolicyLocalOnly = false; // AllowLocal or not
            this.IsPolicyOwnerOnly = false; // controller pre-filters all entities based on RequestInfo in SRRequestContext
            this.SynchGet = true; // lock free reads or several read locks can be held concurrently
            this.SynchSet = true; // exclusive write locks or not
        }

        /// <summary>
        /// Shortcut...
        /// </summary>
        protected string SRIdentityName { get { return SRRequestContext.Roles.IdentityName; /* note: further down we use RequestInfo.Requestor, which might be an override for other type of operation */ } }

        /// <summary>
        /// To lock or not against other read requests handled by separate worker threads? NOTE:
        /// Not quite sure about ReaderWriterLock still, it was *very* slow, i.e. slow-motion - quasi-sequential
        /// - using my <see cref="SingleRWLocker"/> class - however using two, one from the
        /// write side as well as one for concurrent read operations, and making THIS one a
        /// single active read operation at any time, seems only to marginally slowdown reads.
        /// (In general it doesn't persist to disk, so that slowdown is not a real issue.) Btw, the
        /// SingleRWLocker class is only an attempt to avoid the hard-locking behaviour of the .Net
        /// ReaderWriterLock class. It seems to be a bit more responsive...
        /// </summary>
        protected bool SynchGet { get; set; }
        /// <summary>
        /// To lock or not against other (write) requests handled by separate worker threads? NOTE:
        /// On a process network-interface level nope, because there are only worker-threads but
        /// not process-level worker synchronization happening - this makes it threaded and cheaply
        /// parallelized.
        /// </summary>
        protected bool SynchSet { get; set; }

        /// <summary>
        /// If true, controller pre-filters lists and single ones before reading entities or higher-level Owner/Delegated visibility policies
        /// </summary>
        protected bool IsPolicyOwnerOnly { get; set; }

        /// <summary>
        /// Helper to apply filter using the requestor's context! - to filter an enumerable of entities on Owner/Delegated visibility
        /// </summary>
        protected IEnumerable<T> ReadRequestPolicyFilter<T>(IEnumerable<T> entities, RequestInfo reqInfo = null) where T : BaseEntity
        {
            // The policy check runs first, so a refused request never reaches the filter.
            CheckReadRequestPolicy();

            if (reqInfo == null)
            {
                reqInfo = SRRequestContext;
            }
            // Materialized immediately with ToList against the request's job context.
            return reqInfo.Roles.FilterOwnerVisible(entities, reqInfo.JobContext.MyJobCtx).ToList();
        }

        /// <summary>
        /// Helper to apply filter using the requestor's context! - to filter a single entity on Owner/Delegated visibility
        /// </summary>
        protected T ReadRequestPolicyFilter<T>(T entity, RequestInfo reqInfo = null) where T : BaseEntity
        {
            CheckReadRequestPolicy();

            // Null and unowned entities pass through unchanged. Only owned ones can raise 403.
            if ((entity != null) && (entity is BaseOwnedEntity))
            {
                if (reqInfo == null)
                {
                    reqInfo = SRRequestContext;
                }
                if (!reqInfo.Roles.IsOwnerVisible(entity as BaseOwnedEntity, reqInfo.JobContext.MyJobCtx))
                {
                    CtrlHelper.ThrowForbiddenError(String.Format("Read permission denied - not owning/delegated: '{0}'", entity.ToStringD()));
                }
            }
            return entity;
        }

        /// <summary>
        /// Helper to apply filter using the requestor's context! - to determine if write is allowed on Owner/Delegated visibility
        /// </summary>
        protected override void CheckWriteRequestPolicy(EntityType entity = null, Delta<EntityType> patch = null, EntityType update = null)
        {
            // The base checks run first. The owner checks below only add further refusals and
            // never grant anything.
            base.CheckWriteRequestPolicy(entity, patch, update);

            // Applies only with owner-only policy and an owned entity. Otherwise the base result
            // stands alone.
            if (IsPolicyOwnerOnly && (entity != null) && (entity is BaseOwnedEntity))
            {
                _CheckWriteOrThrow(entity as BaseOwnedEntity, patch);
            }
        }
        
        /// <summary>
        /// Helper to apply filter using the requestor's context! - to determine if write is allowed on Owner/Delegated visibility
        /// </summary>
        private void _CheckWriteOrThrow(BaseOwnedEntity entity, Delta<EntityType> patch, RequestInfo reqInfo = null)
        {
            if (entity == null)
                return;

            if (reqInfo == null)
            {
                reqInfo = SRRequestContext;
            }

            // Writing needs owning-team membership, which is stricter than the read visibility
            // used by the filters. A delegated reader can see a record but not change it.
            if (!reqInfo.Roles.IsInOwningTeamOf(entity))
            {
                CtrlHelper.ThrowForbiddenError(String.Format("Write permission denied - not owning: '{0}'", entity.ToStringD()));
            }

            // With a PATCH, the delta must not touch either owner field. Otherwise a caller could
            // hand the record away, or rename its owner, past these checks.
            if (patch != null)
            {
                // patch method changes MyOwner? - was a POST w/ owner override earlier, but this is no posting...
                if (_HasValueChangedInternal(patch, BaseOwnedEntity.SchemaProperties.MyOwner_ID))
                {
                    CtrlHelper.ThrowForbiddenError("Permission denied to change owner");
                }
                // "RT_OwnerName" also changed directly? BEWARE: Needs to be done *AFTER* switch of MyOwner, for subsequent read access control!
                if (_HasValueChangedInternal(patch, BaseOwnedEntity.SchemaProperties.RT_OwnerName))
                {
                    CtrlHelper.ThrowForbiddenError("Permission denied to change owner");
                }
            }
        }

        /// <summary>
        /// Just override this method if you don't need further method specific behaviour. Set <see cref="IsPolicyReadOnly"/> to false to allow POST.
        /// </summary>
        [AllowSlave]
        [AllowRole(Roles="Everyone")]
        public override IQueryable<EntityType> Get()
        {
            // Materialized inside the lock. The returned IQueryable wraps an in-memory list, so
            // any OData query options are applied to that list.
            ASRuntime elapsed = new ASRuntime();
            IEnumerable<EntityType> entities = null;

            if (this.SynchGet)
            {
                using (LockerFactory.GetLocker(SRTypeSchema, "Get", 1, 5))
                {
                    entities = base.Get().ToList(); // force queryable to enumeration so we get lock held span right
                }
            }
            else
            {
                entities = base.Get().ToList(); // force queryable to enumeration so we get lock held span right
            }
            Log.OData.InfoFormat("[{0}] Get {1} {2} instances ({3}{4}).", SRIdentityName, entities.Count(), SRTypeSchema.ClassName, IsPolicyOwnerOnly ? "OWNED:" : "", elapsed.Elapsed);
            return entities.AsQueryable();
        }

        /// <summary>
        /// Just override this method if you don't need further method specific behaviour. Set <see cref="IsPolicyReadOnly"/> to false to allow POST.
        /// </summary>
        [AllowSlave]
        [AllowRole(Roles = "Everyone")]
        public override IHttpActionResult Get([FromODataUri] long key)
        {
            // Delegates to the base, which is expected to use GetEntityByKey and FilterGetEntity
            // below.
            return base.Get(key);
        }

        /// <summary>
        /// Override configuration helper to add user-based postfiltering before instance is pushed through OData engine
        /// </summary>
        protected override EntityType GetEntityByKey(long key)
        {
            // Only looks up and logs the entity. The ownership check for single reads is done in
            // FilterGetEntity.
            ASRuntime elapsed = new ASRuntime();
            EntityType entity = null;

            if (this.SynchGet)
            {
                using (LockerFactory.GetLocker(SRTypeSchema, "GetEntityByKey", 1, 5))
                {
                    entity = base.GetEntityByKey(key);
                }
            }
            else
            {
                entity = base.GetEntityByKey(key);
            }
            if (entity == null)
            {
                Log.OData.ErrorFormat("[{0}] No such entity: {1}{2}", SRIdentityName, IsPolicyOwnerOnly ? "OWNED:" : "", BaseEntity.DbgString<EntityType>(key));
            }
            else
            {
                Log.OData.InfoFormat("[{0}] Get {1} ('{2}', {3}{4}).", SRIdentityName, entity.ToString(), entity.DisplayName, IsPolicyOwnerOnly ? "OWNED:" : "", elapsed.Elapsed);
            }
            return entity;
        }

        /// <summary>
        /// Override configuration helper to add user-based prefiltering before entity list is pushed through OData engine
        /// </summary>
        protected override IEnumerable<EntityType> FilterGetEntities(IEnumerable<EntityType> entities)
        {
            // Base filtering runs first; ownership filtering then narrows its result.
            entities = base.FilterGetEntities(entities);

            if (this.IsPolicyOwnerOnly)
            {
                entities = this.ReadRequestPolicyFilter<EntityType>(entities).ToList();
            }
            return entities;
        }

        /// <summary>
        /// Override configuration helper to add user-based postfiltering before instance is pushed through OData engine
        /// </summary>
        protected override bool FilterGetEntity(EntityType entity)
        {
            // An entity the base rejects is refused before the ownership check runs.
            if (base.FilterGetEntity(entity) == false)
                return false;

            if (this.IsPolicyOwnerOnly)
            {
                // Throws 403 for an owned record the caller cannot see; otherwise it returns the
                // same entity.
                entity = this.ReadRequestPolicyFilter<EntityType>(entity);
            }
            return entity != null;
        }

        /// <summary>
        /// Rejects POST by default; derived controllers override this to allow creation
        /// </summary>
        [HttpPost]
        public virtual CreatedODataResult<EntityType> Post(EntityType entity)
        {
            // ThrowWebAPIError ends the request with 400; the return below only satisfies the
            // compiler.
            CtrlHelper.ThrowWebAPIError(HttpStatusCode.BadRequest, "No 'POST'");
            return Created(entity);
        }

        /// <summary>
        /// Rejects PUT, updates are done with PATCH
        /// </summary>
        [HttpPut]
        public virtual IHttpActionResult Put(Int64 key, EntityType update)
        {
            // Full replacement is refused so owner fields can only change through PATCH, where
            // they are checked.
            return BadRequest("No 'PUT', use 'PATCH'");
        }

        /// <summary>
        /// Override configuration helper to add user-based filtering before entity list is pushed through Patch
        /// </summary>
        public virtual IHttpActionResult Patch(Int64 key, Delta<EntityType> patch)
        {
            ASRuntime elapsed = new ASRuntime();
            // The lookup throws for a missing key before any lock is taken, so a missing entity
            // never holds the write lock.
            EntityType entity = base.GetEntityOrThrow(key);

            if (this.SynchSet)
            {
                using (LockerFactory.GetLocker(SRTypeSchema, "PatchEntity", 1, 5))
                {
                    // Only the in-memory change runs under the write lock, named per entity type.
                    // SaveChanges below runs after the lock is released.
                    base.Patch(entity, patch);
                }
            }
            else
            {
                base.Patch(entity, patch);
            }
            // Persists through the shared service handle.
            SRServiceContext.SaveChanges();
            Log.OData.InfoFormat("[{0}] {1} patched ({2}).", SRIdentityName, entity, elapsed.Elapsed);
            return Updated(entity);
        }

        /// <summary>
        /// Override configuration helper to add user-based filtering before entity list is pushed through Delete
        /// </summary>
        [HttpDelete]
        public virtual IHttpActionResult Delete([FromODataUri] Int64 key)
        {
            ASRuntime elapsed = new ASRuntime();
            // Same rule as PATCH: a missing key throws before any lock is taken.
            EntityType entity = base.GetEntityOrThrow(key);
            
            if (this.SynchSet)
            {
                using (LockerFactory.GetLocker(SRTypeSchema, "Delete", 1, 5))
                {
                    base.Delete(entity);
                }
            }
            else
            {
                base.Delete(entity);
            }
            SRServiceContext.SaveChanges();
            Log.OData.InfoFormat("[{0}] {1} deleted ({2}).", SRIdentityName, entity, elapsed.Elapsed);
            // Returns 204 with no body after a successful delete.
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Must check additional computed properties, because they might not change in the Dynamic map.
        /// </summary>
        protected static bool HasValueChanged(Delta<EntityType> Patch, SchemaDataProperty prop)
        {
            // Debug check only; for non-computed properties the result is the same plain
            // changed-name test.
            Log.OData.DbgAssertFormat(((TaggedClass)prop).HasTag(DYNTAGS.COMPUTED), "Property is not COMPUTED: '{0}.{1}'.",
                   Patch.StructuredType.Name, ((PropertySchema)prop).Name);

            return _HasValueChangedInternal(Patch, prop);
        }

        private static bool _HasValueChangedInternal(Delta<EntityType> Patch, SchemaDataProperty prop)
        {
            // Only the names recorded in the delta count. A value set to its current value still
            // counts as changed.
            if (Patch.GetChangedPropertyNames().Contains(((PropertySchema)prop).Name)) // standard check in the OData supplemental object
                return true;

            return false;
        }
    }
}
