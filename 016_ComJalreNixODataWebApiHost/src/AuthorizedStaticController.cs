using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using System.Web.Http;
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
    /// Base for controllers that serve entities without a per-type generic argument. It resolves
    /// the caller's roles and job configuration from the request, optionally hides records the
    /// caller does not own, and optionally serializes reads.
    /// </summary>
    public abstract class AuthorizedStaticController : StaticController
    {
        /// <summary>
        /// Generic text handed to ThrowForbiddenError alongside the detailed message, so callers
        /// see only this while the detail carries the controller name.
        /// </summary>
        private static readonly string PermissionDenied = "Permission denied.";
        /// <summary>
        /// Cached per controller instance on first use, so later reads within the same request
        /// reuse the same job configuration.
        /// </summary>
        private IJobConfig _MyJobCfg = null;
        /// <summary>
        /// Cached on first use of SRRequestContext. Every later call in the same request gets this
        /// instance, with the same roles and source IP.
        /// </summary>
        private RequestInfo _MyReqInfo = null;
        /// <summary>The service context</summary>
        protected readonly IBLServices SRServiceContext;
        /// <summary>
        /// The local configuration for this controller's requests. It is initialized by the service handle
        /// during startup.
        /// </summary>
        protected readonly ILocalConfig SRLocalConfig;
        /// <summary>
        /// Used in error texts and as the key for the read lock, so each entity type gets its own
        /// lock.
        /// </summary>
        public abstract EntitySchema SRTypeSchema { get; }

        /// <summary>
        /// The configuration handler reference, so derived controllers can create new referenced
        /// context objects if needed
        /// </summary>
        private readonly IConfigHandler _ConfigHandler;

        /// <summary>
        /// Web API sets ActionContext only after construction, so the constructor and anything it
        /// calls must not touch request-bound members. This logs and returns false instead of
        /// throwing, and leaves the decision to the caller.
        /// </summary>
        private bool _CheckInitialized()
        {
            if (ActionContext != null && ActionContext.Request != null)
                return true;

            Log.OData.WarnFormat("FATAL: Controller ActionContext not yet initialized: {0}", this.GetType().Name);
            return false;
        }

        /// <summary>
        /// Runs only when no job configuration is cached yet. Without a request there is nothing to
        /// read it from, so the call is refused as forbidden.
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
        /// Builds the request context from the roles the OWIN pipeline attached to the request.
        /// Null or invalid roles are refused with 403, so no action runs without a known caller.
        /// </summary>
        private RequestInfo _GetRequestInfo()
        {
            Log.OData.DbgAssert(ActionContext.Request != null, "FATAL: ActionContext not yet initialized!");
            if (!_CheckInitialized())
            {
                CtrlHelper.ThrowForbiddenError(String.Format("CurrentRoles object missing in {0} controller!", SRTypeSchema.ClassName), PermissionDenied);
            }
            // Get roles from request context set by OWIN middleware pipeline
            var roles = OwinHelper.GetCurrentRoles(ActionContext.Request);

            // Missing roles => not authorized
            if (roles == null || !roles.IsValid())
            {
                CtrlHelper.ThrowForbiddenError("CurrentRoles object missing in AuthorizedStaticController!", PermissionDenied);
            }

            // Simply obtain source IP
            string req_sourceip = OwinHelper.GetRequestSourceIP(ActionContext);

            // Reading SRJobContext here may itself fill the job configuration cache. Requestor
            // comes from the roles, so it matches IdentityName only if the roles set it that way.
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
            // Lazily builds the context once per controller instance; Web API creates a controller
            // per request.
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
            // Lazily fetched from the request once per controller instance.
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
            // A null or empty name falls back to the requestor of the explicit roles. Locality and
            // source IP are always copied from orig, so the new context still describes the same
            // connection.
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
                // Entity access uses the per-request job context rather than the process-wide
                // local one.
                if (_CheckInitialized())
                    return SRJobContext.MyJobCtx;

                CtrlHelper.ThrowForbiddenError(String.Format("EntityContext object missing in {0} controller!", SRTypeSchema.ClassName), PermissionDenied);
                // Reached only if ThrowForbiddenError returns; it is there to satisfy the
                // compiler's return requirement.
                return SRLocalConfig.LocalCtx;
            }
        }

        /// <summary>
        /// Constructors wants a business logic service handle
        /// </summary>
        protected AuthorizedStaticController(IBLServices data) 
        {
            // Web API builds this through the Unity resolver set up in Bootstrapper, which
            // supplies IBLServices.
            SRServiceContext = data;
            _ConfigHandler = data.CfgHandler;
            Log.OData.DbgAssertFormat(_ConfigHandler != null, "FATAL: Wrong IBLServices '{0}' in WebAPI Controller container! Should be a IConfigHandler.", data.GetType().FullName);
            SRLocalConfig = _ConfigHandler.LocalConfig;
            
            // Policy defaults - can be overridden in derived classes and configured with IsPolicy() functions
            this.IsPolicyLocalOnly = false; // AllowLocal or not
            // Both policy flags start off, so a derived controller must opt in to locality or
            // ownership filtering in its own constructor.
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
        protected IEnumerable<T> RequestPolicyFilter<T>(IEnumerable<T> entities, RequestInfo reqInfo = null) where T : BaseEntity
        {
            // CheckRequestPolicy runs before any filtering, so a refused request fails before the
            // entity context is touched.
            CheckRequestPolicy();

            if (reqInfo == null)
            {
                reqInfo = SRRequestContext;
            }
            // ToList materializes the filtered result now, while the request's job context is
            // still in use.
            return reqInfo.Roles.FilterOwnerVisible(entities, reqInfo.JobContext.MyJobCtx).ToList();
        }

        /// <summary>
        /// Helper to apply filter using the requestor's context! - to filter a single entity on Owner/Delegated visibility
        /// </summary>
        protected T RequestPolicyFilter<T>(T entity, RequestInfo reqInfo = null) where T : BaseEntity
        {
            CheckRequestPolicy();

            // Only owned entities are checked. Null or unowned entities pass through unchanged, so
            // null still means "not found" to the caller.
            if ((entity != null) && (entity is BaseOwnedEntity))
            {
                if (reqInfo == null)
                {
                    reqInfo = SRRequestContext;
                }
                if (!reqInfo.Roles.IsOwnerVisible(entity as BaseOwnedEntity, reqInfo.JobContext.MyJobCtx))
                {
                    // A visible-but-foreign record fails with 403 rather than being hidden as
                    // null, so the caller learns it exists.
                    CtrlHelper.ThrowForbiddenError(String.Format("Read permission denied - not owning/delegated: '{0}'", entity.ToStringD()));
                }
            }
            return entity;
        }

        /// <summary>
        /// Override configuration helper to add user-based prefiltering before entity list is pushed through OData engine
        /// </summary>
        protected override IEnumerable<EntityType> GetEntities<EntityType>()
        {
            // Marks the start time for the elapsed value in the log line.
            ASRuntime elapsed = new ASRuntime();
            IEnumerable<EntityType> entities = null;

            if (this.SynchGet)
            {
                // Separate lock names for list and single reads. With concurrent: 1, only one read
                // of each kind per type runs at a time. wait: 5 is passed through to the locker
                // unchanged.
                using (LockerFactory.GetLocker(SRTypeSchema, "Get", 1, 5))
                {
                    // The query must run inside the using block. A deferred IQueryable would
                    // otherwise execute after the lock is released.
                    entities = base.GetEntities<EntityType>().ToList(); // force queryable to enumeration so we get lock held span right
                }
            }
            else
            {
                entities = base.GetEntities<EntityType>().ToList(); // force queryable to enumeration so we get lock held span right
            }
            if (this.IsPolicyOwnerOnly)
            {
                // Ownership filtering runs outside the lock, on the already materialized list.
                entities = this.RequestPolicyFilter<EntityType>(entities).ToList();
            }
            // entities.Count() is cheap here because entities is always a List at this point.
            Log.OData.InfoFormat("[{0}] Get {1} {2} instances ({3}{4}).", SRIdentityName, entities.Count(), SRTypeSchema.ClassName, IsPolicyOwnerOnly ? "OWNED:":"", elapsed.Elapsed);
            return entities;
        }

        /// <summary>
        /// Override configuration helper to add user-based postfiltering before instance is pushed through OData engine
        /// </summary>
        protected override EntityType GetEntityByKey<EntityType>(long key)
        {
            ASRuntime elapsed = new ASRuntime();
            EntityType entity = null;

            if (this.SynchGet)
            {
                // Same locking rule as the list read, under its own lock name.
                using (LockerFactory.GetLocker(SRTypeSchema, "GetEntityByKey", 1, 5))
                {
                    entity = base.GetEntityByKey<EntityType>(key);
                }
            }
            else
            {
                entity = base.GetEntityByKey<EntityType>(key);
            }
            if (this.IsPolicyOwnerOnly)
            {
                // Throws 403 for an owned record the caller cannot see. A null from the base stays
                // null and is logged as missing below.
                entity = this.RequestPolicyFilter(entity);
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
    }
}
