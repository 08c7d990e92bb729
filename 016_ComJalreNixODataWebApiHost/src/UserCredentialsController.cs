/*
 * Serves UserCredentials entities over OData. It is limited to one role and refused in slave mode.
 * Basic reads and writes come from AuthorizedController, with overrides that keep the credential
 * store in step with the entity: a delete is mirrored into the store, and an update is written to
 * the store before the entity is saved. RegisterActions declares five OData actions on the model
 * builder, and the POST methods of the same names serve them by reading parameters under the
 * declared names. Creation, job-control lookup and owner change each run under a lock from
 * LockerFactory, keyed by schema and calling method name. The functions at the end are read-only,
 * are allowed in slave mode, and pass their results through the read-policy filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;

using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Entities;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;

using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.ModelData;

using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Builder;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// The class-level attributes refuse slave mode and require the CredsEditor role; only the
    /// methods in the final region carry AllowSlave.
    /// </summary>
    [SlaveModeDenied]
    [AllowRole(Roles = "CredsEditor")]
    public class UserCredentialsController : AuthorizedController<UserCredentials>
    {
        protected override EntitySchema SRTypeSchema { get { return UserCredentials.Schema; } }

        public override IQueryable<UserCredentials> Get()
        {
            // The role is checked again before base.Get() builds the query, with the class name
            // passed along, so a caller outside CredsEditor gets an error instead of a queryable.
            ODataHelper.DenyRolesExcept(SRRequestContext, "CredsEditor", SRTypeSchema.ClassName);
            return base.Get();
        }

        protected override void EntityDeleted(UserCredentials DeletedEntity)
        {
            // The timer starts before the base deletion, so the logged elapsed time covers both
            // the entity deletion and the store deletion.
            var RTix = new ASRuntime();

            // The base deletion runs first; if the store deletion then fails, a Conflict error is
            // thrown after the base step has already run.
            base.EntityDeleted(DeletedEntity);

            if (!SRServiceContext.DeleteInCredsStore(SRRequestContext, DeletedEntity))
            {
                CtrlHelper.ThrowWebAPIError(HttpStatusCode.Conflict, String.Format("Error: Delete Credential {0} failed.", DeletedEntity.CredManKey));
            }
            Log.OData.InfoFormat("[{0}] {1} deleted ({2}).", SRIdentityName, DeletedEntity.DbgStringDisplay(), RTix.Elapsed);
        }

        protected override bool BeforeEntityUpdate(UserCredentials Update, UserCredentials OriginalEntity, Delta<UserCredentials> Patch = null)
        {
            // The store is updated before anything else; on failure the Conflict error leaves the
            // method, so it never reaches its return of true.
            if (!SRServiceContext.UpdateInCredsStore(SRRequestContext, Update, OriginalEntity))
            {
                CtrlHelper.ThrowWebAPIError(HttpStatusCode.Conflict, String.Format("Error: Update Credential {0} failed.", OriginalEntity.CredManKey));
            }
            // Once the store holds the new values, the password is blanked and the
            // missing-reference flag reset, so the saved entity does not carry the password; tag
            // IDs are checked against the job context.
            Update.RT_Password = "";
            Update.RT_RefMissing = false;
            Update.IDLIST_Tags = ODataHelper.ValidateTagIDs(this.SRJobContext, Update.IDLIST_Tags);
            return true;
        }

        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder)
        {
            // The counter rises once per block, so with all five blocks active the method logs and
            // returns 5.
            int ActionsRegistered = 0;

            // GET .../UserCredentials/...GetTemplate(...)
            if (true)
            {
                // This is bound to the collection, so it is called on the set without a key; the
                // "Type" parameter is the one GetTemplate reads.
                var d = modelBuilder.EntityType<UserCredentials>().Collection.Action("GetTemplate");
                d.Parameter<string>("Type");
                d.ReturnsCollectionFromEntitySet<UserCredentials>("UserCredentials");
                ActionsRegistered += 1;
            }

            // .../UserCredentials/...CreateUserCredentials(...)
            if (true)
            {
                // These parameter names must match the keys CreateUserCredentials reads, because
                // it indexes the parameter dictionary directly and casts each value.
                var z = modelBuilder.EntityType<UserCredentials>().Collection.Action("CreateUserCredentials");
                z.Parameter<string>("DisplayName");
                z.Parameter<long>("OwnerID");
                z.Parameter<string>("Username");
                z.Parameter<string>("Domain");
                z.Parameter<string>("CredManKey");
                z.Parameter<string>("RT_Password");
                z.Parameter<string>("RT_Tags");
                z.ReturnsCollectionFromEntitySet<UserCredentials>("UserCredentials");
                ActionsRegistered += 1;
            }

            // .../UserCredentials/
            //           (NNN)/...GetCredUsedBy(...)
            if (true)
            {
                // This is bound to a single entity, so the URL carries the key that GetCredUsedBy
                // receives through FromODataUri.
                var d = modelBuilder.EntityType<UserCredentials>().Action("GetCredUsedBy");
                d.ReturnsCollectionFromEntitySet<EntityInfo>("EntityInfo");
                ActionsRegistered += 1;
            }

            // .../UserCredentials/
            //           (NNN)/...GetCredJobControls(...)
            if (true)
            {
                var d = modelBuilder.EntityType<UserCredentials>().Action("GetCredJobControls");
                d.ReturnsCollectionFromEntitySet<JobControl>("JobControl");
                ActionsRegistered += 1;
            }

            // .../UserCredentials/
            //           (NNN)/...ChangeCredOwner(...)
            if (true)
            {
                // "NewOwner" is declared as long because ChangeCredOwner unboxes it straight to
                // long.
                var z = modelBuilder.EntityType<UserCredentials>().Action("ChangeCredOwner");
                z.Parameter<long>("NewOwner");
                z.ReturnsCollectionFromEntitySet<UserCredentials>("UserCredentials");
                ActionsRegistered += 1;
            }

            Log.OData.InfoFormat("UserCredentialsController: {0} OData actions registered.", ActionsRegistered);
            return ActionsRegistered;
        }

        [HttpPost]
        public IHttpActionResult GetTemplate(ODataActionParameters parameters)
        {
            // The type string selects the template in the service; a null result becomes a
            // NotFound error naming the type.
            string Typ = GetParamRequired<string>(parameters, "Type", "");
            var JobCtx = this.SRJobContext.MyJobCtx;
            var e = this.SRServiceContext.GetTemplate<UserCredentials>(this.SRRequestContext, JobCtx, Typ, UserCredentials.Schema);
            if (e == null)
                CtrlHelper.ThrowNotFoundError(String.Format("Unexpected type in UserCredentials.GetTemplate: '{0}'", Typ));
            return Ok(e.AsQueryable());
        }

        [HttpPost]
        public IHttpActionResult CreateUserCredentials(ODataActionParameters parameters)
        {
            var RTix = new ASRuntime();
            // Unlike GetTemplate, values are taken by direct index and cast, so a missing key
            // throws KeyNotFoundException and a null OwnerID throws on unboxing.
            string DisplayName = (string)parameters["DisplayName"];
            long OwnerID = (long)parameters["OwnerID"];
            string Username = (string)parameters["Username"];
            string Domain = (string)parameters["Domain"];
            string CredManKey = (string)parameters["CredManKey"];
            string RT_Password = (string)parameters["RT_Password"];
            string RT_Tags = (string)parameters["RT_Tags"];

            Log.OData.InfoFormat("[{0}] Create: '{1}', key: {2}, owner: {3}", SRIdentityName, DisplayName, CredManKey, OwnerID);
            RequestInfo MyRequestInfo = this.SRRequestContext;
            UserCredentials Created = null;
            // The lock is keyed by schema and the method name "CreateUserCredentials". Tag
            // granting and creation share it, so Create receives the tag string returned by the
            // grant.
            using (LockerFactory.GetLocker(SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name))
            {
                RT_Tags = this.SRServiceContext.UNSYNC_GrantTagNames(MyRequestInfo, RT_Tags);
                Created = this.SRServiceContext.Create(MyRequestInfo, DisplayName, OwnerID, Username, Domain,
                                                       CredManKey, RT_Password, RT_Tags);

                // A null result throws Conflict, so Created is non-null from here on, which the
                // log and return below rely on.
                if (Created != null)
                    Created.SetComputedProps();
                else
                    CtrlHelper.ThrowWebAPIError(HttpStatusCode.Conflict, String.Format("[{0}] OData error create UserCredentials '{1}' failed: {2} {3}", SRIdentityName, DisplayName, CredManKey, Username));
            }

            // Changes are saved only after the lock is released.
            this.SRServiceContext.SaveChanges();

            Log.OData.InfoFormat("[{0}] {1} created: {2} ({3}).", SRIdentityName, Created, Created.CredManKey, RTix.Elapsed);
            return Ok(Created.AsQueryable());
        }

        [HttpPost]
        public IHttpActionResult GetCredUsedBy([FromODataUri] long key, ODataActionParameters parameters)
        {
            var MyRequestContext = this.SRRequestContext;
            // Admin rights are required before the entity is even loaded.
            ODataHelper.RequireAdmin(MyRequestContext);
            UserCredentials entity = GetEntityOrThrow(key);

            var EntityUsageInfo = SRServiceContext.GetUsedBy(MyRequestContext, entity).ToList();
            Log.OData.InfoFormat("[{0}] GetCredUsedBy {1} instances.", SRIdentityName, EntityUsageInfo.Count);

            return Ok(EntityUsageInfo.AsQueryable());
        }

        [HttpPost]
        public IHttpActionResult GetCredJobControls([FromODataUri] long key, ODataActionParameters parameters)
        {
            UserCredentials entity = GetEntityOrThrow(key);

            Log.OData.InfoFormat("[{0}]: GetCredJobControls request for {1}...", SRIdentityName, entity);
            var JCL = new List<JobControl>();
            // The empty list is replaced inside the lock; the read-policy filter runs after the
            // lock is released.
            using (LockerFactory.GetLocker(SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name))
            {
                JCL = entity.GetMyJobControls(this.SRLocalConfig.ReportCtx).ToList();
            }
            JCL = ReadRequestPolicyFilter(JCL).ToList();
            return Ok(JCL.AsQueryable());
        }

        [HttpPost]
        public IHttpActionResult ChangeCredOwner([FromODataUri] long key, ODataActionParameters parameters)
        {
            RequestInfo MyRequestInfo = SRRequestContext;
            // Changing the owner needs full admin rights, which is a stricter check than
            // RequireAdmin in GetCredUsedBy.
            ODataHelper.RequireFullAdmin(MyRequestInfo);

            UserCredentials Entity = GetEntityOrThrow(key);
            // This is a direct cast, as in CreateUserCredentials, so a missing or null "NewOwner"
            // throws here.
            long TargetUserId = (long)parameters["NewOwner"];

            using (LockerFactory.GetLocker(SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name))
            {
                SRServiceContext.ChangeOwner<UserCredentials>(MyRequestInfo, Entity, TargetUserId);
            }
            // The same entity object is returned after ChangeOwner has acted on it.
            return Ok(Entity.AsQueryable());
        }

        public UserCredentialsController(IBLServices handler) : base(handler)
        {
            Initialize_UserCredentialsController();
        }

        /// <summary>
        /// The constructor calls this, so the base policy flags are set before any action runs.
        /// </summary>
        void Initialize_UserCredentialsController()
        {
            IsPolicyReadOnly = false;   // default: r/w OK for request's user

            IsPolicyOwnerOnly = true;   // only the your own entries
        }


        #region "Open functions, slave mode allowed"
        [AllowSlave]
        [EnableQuery]
        public IQueryable<ActionContext> GetMyActionContexts([FromODataUri] long key)
        {
            // The steps are: load by key or throw, fetch related items, drop those the read policy
            // hides, fill computed properties, then let EnableQuery apply the request's OData
            // query options.
            var TheOne = GetEntityOrThrow(key);
            var Result = TheOne.GetMyActionContexts();
            Result = ReadRequestPolicyFilter(Result);
            Result.SetComputedProps();
            return Result.AsQueryable();
        }

        [AllowSlave]
        [EnableQuery]
        public IQueryable<TargetItem> GetMyTargetItems([FromODataUri] long key)
        {
            var TheOne = GetEntityOrThrow(key);
            var Result = TheOne.GetMyTargetItems();
            Result = ReadRequestPolicyFilter(Result);
            Result.SetComputedProps();
            return Result.AsQueryable();
        }

        [AllowSlave]
        [EnableQuery]
        public IQueryable<ParamCredentialRef> GetMyParamCredentialRefs([FromODataUri] long key)
        {
            var TheOne = GetEntityOrThrow(key);
            var Result = TheOne.GetMyParamCredentialRefs();
            Result = ReadRequestPolicyFilter(Result);
            Result.SetComputedProps();
            return Result.AsQueryable();
        }

        [AllowSlave]
        [EnableQuery]
        public SQLConnect GetMySQLConnector([FromODataUri] long key)
        {
            // This returns a single connector rather than a queryable, but it goes through the
            // same filter and computed-property steps.
            var TheOne = GetEntityOrThrow(key);
            var Result = TheOne.GetMySQLConnector();
            Result = ReadRequestPolicyFilter(Result);
            Result.SetComputedProps();
            return Result;
        }

        [AllowSlave]
        [EnableQuery]
        public IQueryable<SelectionQuery> GetMySelections([FromODataUri] long key)
        {
            var TheOne = GetEntityOrThrow(key);
            var Result = TheOne.GetMySelections();
            Result = ReadRequestPolicyFilter(Result);
            Result.SetComputedProps();
            return Result.AsQueryable();
        }
        #endregion
    }
}
