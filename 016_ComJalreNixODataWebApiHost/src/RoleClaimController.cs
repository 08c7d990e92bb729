/*
 * Edits RoleClaim records over OData for the RoleEditor role, with plain listing disabled. For
 * enabled claims, updates trim the claim text fields and clear name and domain for the two
 * any-matching scopes. Updates, deletes and claim creation then refresh the job context's roles.
 * RegisterActions declares GetTemplate; CreateClaim, which attaches a new claim to an existing
 * account and saves; and RetrieveClaimData, which fetches claim data asynchronously for a scope.
 * GetMyRoleAssignment navigates from a claim to its account.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using System.Threading.Tasks;

using Microsoft.OData.Edm;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Base.Services;


namespace Com.JalreNix.OData.WebApiHost
{
    [SlaveModeDenied]
    [AllowRole(Roles = "RoleEditor")]
    public class RoleClaimController : AuthorizedController<RoleClaim>
    {
        public override System.Linq.IQueryable<RoleClaim> Get()
        {
            // Claims are still reachable per account through
            // RoleAssignmentController.GetMyRoleClaims.
            CtrlHelper.ThrowWebAPIError("No RoleClaim.Get");
            return null;
        }

        private void _ChangeNotification()
        {
            SRJobContext.RefreshRoles();
        }

        protected override bool BeforeEntityUpdate(RoleClaim Update, RoleClaim OriginalEntity, Delta<RoleClaim> Patch = null)
        {
            // Disabled claims are stored as sent. For enabled ones, each of the four text fields
            // is trimmed, with null or empty values kept as they are; for example, ' value '
            // becomes 'value'.
            if(! Update.Disabled)
            {
                Update.ClaimType = (string.IsNullOrEmpty(Update.ClaimType)) ? Update.ClaimType : Update.ClaimType.Trim();
                Update.ClaimValue = (string.IsNullOrEmpty(Update.ClaimValue)) ? Update.ClaimValue : Update.ClaimValue.Trim();
                Update.Domain = (string.IsNullOrEmpty(Update.Domain)) ? Update.Domain : Update.Domain.Trim();
                Update.ClaimName = (string.IsNullOrEmpty(Update.ClaimName)) ? Update.ClaimName : Update.ClaimName.Trim();
            }

            return base.BeforeEntityUpdate(Update, OriginalEntity, Patch);
        }

        protected override void EntityUpdated(RoleClaim Update, RoleClaim updatedEntity, Delta<RoleClaim> Patch = null)
        {
            if (!updatedEntity.Disabled)
            {
                // Under either any-matching scope, name and domain are blanked; disabled claims
                // and other scopes keep theirs.
                if ((updatedEntity.Scope == ClaimScope.AnyMatching) || (updatedEntity.Scope == ClaimScope.AnyMatchingisMember))
                {
                    updatedEntity.ClaimName = string.Empty;
                    updatedEntity.Domain = string.Empty;
                }
            }

            base.EntityUpdated(Update, updatedEntity, Patch);
            // The role refresh follows the base hook on both update and delete.
            _ChangeNotification();
        }

        protected override void EntityDeleted(RoleClaim deletedEntity)
        {
            base.EntityDeleted(deletedEntity);
            _ChangeNotification();
        }

        /// <summary>
        /// Declares GetTemplate, CreateClaim and RetrieveClaimData on the RoleClaim collection and
        /// returns 3.
        /// </summary>
        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder)
        {
            int nActions = 0;
            {
                ActionConfiguration act = modelBuilder.EntityType<RoleClaim>().Collection.Action("GetTemplate");
                act.Parameter<string>("Type");
                act.ReturnsCollectionFromEntitySet<RoleClaim>("RoleClaim");
                ++nActions;
            }
            {
                ActionConfiguration act = modelBuilder.EntityType<RoleClaim>().Collection.Action("CreateClaim");
                act.Parameter<string>("DisplayName");
                act.Parameter<Int64>("RoleAssignmentID");
                act.ReturnsCollectionFromEntitySet<RoleClaim>("RoleClaim");
                ++nActions;
            }

            {
                ActionConfiguration act = modelBuilder.EntityType<RoleClaim>().Collection.Action("RetrieveClaimData");
                act.Parameter<ClaimScope>("Scope");
                act.Parameter<string>("Search");
                act.Parameter<string>("Domain");
                act.Parameter<Int64>("TargetID");
                act.ReturnsCollectionFromEntitySet<RoleClaim>("RoleClaim");
                ++nActions;
            }

            return nActions;
        }
        [HttpPost]
        public IHttpActionResult GetTemplate(ODataActionParameters parameters)
        {
            string type = GetParamRequired<string>(parameters, "Type", "");
            EntityContext jobCtx = SRJobContext.MyJobCtx;

            // A null template means the service does not handle the type, reported as not found.
            var newEntity = SRServiceContext.GetTemplate<RoleClaim>(SRRequestContext, jobCtx, type, RoleClaim.Schema);
            if (newEntity == null)
            {
                CtrlHelper.ThrowNotFoundError(string.Format("Unexpected type in RoleClaim.GetTemplate: '{0}'", type));
            }

            return Ok(newEntity.AsQueryable());
        }

        [HttpPost]
        public IHttpActionResult CreateClaim(ODataActionParameters parameters)
        {
            var displayName = GetParamRequired<string>(parameters, "DisplayName", string.Empty);
            var roleAssignmentID = GetParamRequired<long>(parameters, "RoleAssignmentID", 0);
            // The account must exist before a claim is created for it; a missing one ends in a
            // not-found error.
            RoleAssignment account = SRJobContext.GetEntity<RoleAssignment>(roleAssignmentID);
            if(account == null)
            {
                CtrlHelper.ThrowNotFoundError("No such role: " + BaseEntity.DbgString<RoleAssignment>(roleAssignmentID));
            }

            Log.OData.InfoFormat("[{0}]: CreateClaim request '{1}' for account {2}...", SRIdentityName, displayName, account.ToStringD());

            RoleClaim newEntity;
            // Creation and computed properties happen under the schema lock; the role refresh and
            // the save follow once it is released.
            using(var l = LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
            {
                newEntity = SRServiceContext.CreateClaim(SRRequestContext, account, displayName);
                newEntity.SetComputedProps();
            }
            _ChangeNotification();

            SRServiceContext.SaveChanges();
            return Ok(newEntity.AsQueryable());
        }

        [HttpPost]
        public async Task<IHttpActionResult> RetrieveClaimData(ODataActionParameters parameters)
        {
            // Scope is cast directly from the parameters, while the other three values go through
            // GetParamRequired.
            var scope = (ClaimScope)parameters["Scope"];
            string searchName = GetParamRequired<string>(parameters, "Search", string.Empty);
            string domain = GetParamRequired<string>(parameters, "Domain", string.Empty);
            long tid = GetParamRequired<long>(parameters, "TargetID", 0L);
            TargetO365 target = null;

            // retrieve and dbg only feed the log line; the service call below receives searchName
            // and domain unchanged.
            string retrieve = searchName;
            string dbg = scope.ToString();
            switch (scope)
            {
                case ClaimScope.SpecificDomainUser:
                    retrieve = string.Format(@"{0}\{1}", domain, searchName);
                    break;
                case ClaimScope.SpecificO365:
                    // Only this scope looks up a TargetO365; for every other scope, target stays
                    // null when it is passed to the service.
                    target = SRJobContext.GetEntity<TargetO365>(tid);
                    if (target == null)
                    {
                        CtrlHelper.ThrowNotFoundError("No such target: " + BaseEntity.DbgString<TargetO365>(tid));
                    }
                    dbg += ": " + target.ToStringD();
                    break;
                // Invalid passes through to the service call; AnyMatching, AnyMatchingisMember and
                // any other scope reach default and are rejected.
                case ClaimScope.Invalid:
                    break;
                default:
                    Log.OData.DbgAssertFormat("Invalid claims scope: {0}", scope.ToString());
                    CtrlHelper.ThrowWebAPIError(string.Format("Invalid claims scope: {0}", scope.ToString()));
                    break;
            }

            Log.OData.InfoFormat("[{0}]: RetrieveClaimData '{1}' {2}", SRIdentityName, retrieve, dbg);

            // The service call is awaited, so the request thread is not held while claim data is
            // fetched.
            var result = await SRServiceContext.RetrieveClaimDataAsync(scope, searchName, domain, target);
            return Ok(result.AsQueryable());
        }

        protected override EntitySchema SRTypeSchema { get { return RoleClaim.Schema; } }

        public RoleClaimController(IBLServices handler): base(handler)
        {
            Initialize_RoleClaimController();
        }
        private void Initialize_RoleClaimController()
        {
            // These are the same policy flags RoleAssignmentController sets.
            IsPolicyReadOnly = false;
            IsPolicyOwnerOnly = true;
        }

        [Microsoft.AspNet.OData.EnableQuery, AllowSlave]
        public RoleAssignment GetMyRoleAssignment([FromODataUri] long key)
        {
            // Follows the claim's account link, applies the read policy filter, then fills in
            // computed properties.
            RoleAssignment related = base.GetEntityOrThrow(key).GetMyRoleAssignment();
            related = ReadRequestPolicyFilter<RoleAssignment>(related);
            related.SetComputedProps();
            return related;
        }
    }
}
