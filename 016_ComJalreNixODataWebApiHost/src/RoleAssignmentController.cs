/*
 * Exposes RoleAssignment entities through an OData Web API controller. Get adds an admin-or-team
 * role check on top of the base query. Update and delete go through base-class hooks that validate
 * action lists, resync actions, clear claim fields and delete owned claims, and then refresh roles
 * in the job context. RegisterActions declares two collection actions on the model builder, and
 * the GetTemplate and CreateAccount POST methods serve them. Navigation getters return a related
 * Role, connect instances or role claims after read-policy filtering.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;

using Microsoft.OData.Edm;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;


namespace Com.JalreNix.OData.WebApiHost
{
    [SlaveModeDenied]
    [AllowRole(Roles = "RoleEditor")]
    public class RoleAssignmentController : AuthorizedController<RoleAssignment>
    {
        public override System.Linq.IQueryable<RoleAssignment> Get()
        {
            CurrentRoles rolesCtx = SRRequestContext.Roles;
            // Only a caller lacking both the admin and the team role is sent to
            // ThrowForbiddenError; either role alone passes.
            if (!rolesCtx.IsAdminRole() && !rolesCtx.IsTeamRole())
            {
                CtrlHelper.ThrowForbiddenError("Non-Admin Not Authorized", AppStrings.PermissionDenied);
            }

            var result = base.Get();
            // Count() executes the query to log how many rows it yields before the result is
            // returned.
            Log.OData.InfoFormat("[{0}]: {1} Accounts.", SRIdentityName, result.Count());
            return result.AsQueryable();
        }

        /// <summary>
        /// Called at the end of EntityUpdated and EntityDeleted, after the base hooks, so roles are
        /// refreshed once the change has been handled.
        /// </summary>
        private void _ChangeNotification()
        {
            SRJobContext.RefreshRoles();
        }

        protected override bool BeforeEntityUpdate(RoleAssignment Update, RoleAssignment OriginalEntity, Delta<RoleAssignment> Patch = null)
        {
            // Rejects an update only when both hold: the original entity does not support allowed
            // actions and the update carries a non-empty RT_IDLIST_ActionIDs. A null or empty list
            // always goes on to the base check.
            if(!ModelHelper.SupportingAllowedActions(OriginalEntity) 
                && !string.IsNullOrEmpty(Update.RT_IDLIST_ActionIDs))
            {
                CtrlHelper.ThrowWebAPIError(string.Format("Error: This account does not accept allowed Actions '{0}'!", Update.RT_IDLIST_ActionIDs));
            }

            return base.BeforeEntityUpdate(Update, OriginalEntity, Patch);
        }

        protected override void EntityUpdated(RoleAssignment Update, RoleAssignment updatedEntity, Delta<RoleAssignment> Patch = null)
        {
            // Actions are resynced only when the patch marks the action ID field as changed, so an
            // update to other fields leaves the assignments as they are.
            if(HasValueChanged(Patch, RoleAssignment.SchemaProperties.RT_IDLIST_ActionIDs))
            {
                var actstr = Update.RT_IDLIST_ActionIDs;
                SRServiceContext.SYNC_AssignActionsToAccount(SRRequestContext, updatedEntity, actstr);
            }

            // On every update, the scope is reset to AnyMatching and the four claim strings are
            // emptied before the base hook runs, whatever the patch sent.
            updatedEntity.Scope = ClaimScope.AnyMatching;
            updatedEntity.ClaimName = string.Empty;
            updatedEntity.Domain = string.Empty;
            updatedEntity.ClaimType = string.Empty;
            updatedEntity.ClaimValue = string.Empty;
            base.EntityUpdated(Update, updatedEntity, Patch);
            _ChangeNotification();
        }

        protected override bool BeforeDeleteEntity(RoleAssignment account)
        {
            // IDs at or below NullID count as built-in and are refused before the base check runs.
            if(account.ID <= WellKnownIDs.NullID)
            {
                CtrlHelper.ThrowForbiddenError("Can't delete built-in Admin", AppStrings.PermissionDenied);
            }

            // A base veto returns false before any claim is deleted, so a refused delete leaves
            // MyRoleClaims intact.
            if(!base.BeforeDeleteEntity(account))
            {
                return false;
            }

            // Each owned claim is deleted through the job context as part of deleting the account.
            foreach (RoleClaim claim in account.MyRoleClaims)
            {
                SRJobContext.DeleteEntity(claim);
            }

            return true;
        }

        protected override void EntityDeleted(RoleAssignment deletedEntity)
        {
            // Only team accounts have their ownership reset. The reset runs while holding a locker
            // keyed on the MNRoleActionRestriction schema and this method's name.
            if (WellKnownIDs.IsATEAMAccount(deletedEntity))
            {
                using (LockerFactory.GetMNLocker(MNRoleActionRestriction.Schema, MethodBase.GetCurrentMethod().Name))
                {
                    SRServiceContext.ResetTeamAccountOwnership(SRJobContext, deletedEntity);
                }
            }

            base.EntityDeleted(deletedEntity);
            _ChangeNotification();
        }

        /// <summary>
        /// Returns the count of registered actions, which is 2 here. Each block adds one
        /// collection-bound action whose result comes from the RoleAssignment entity set.
        /// </summary>
        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder)
        {
            int nActions = 0;
            {
                ActionConfiguration act = modelBuilder.EntityType<RoleAssignment>().Collection.Action("GetTemplate");
                act.Parameter<string>("Type");
                act.ReturnsCollectionFromEntitySet<RoleAssignment>("RoleAssignment");
                ++nActions;

            }
            {
                // CreateAccount reads the keys RoleID, DisplayName and ActionIDs, so these
                // parameter names must match them.
                ActionConfiguration act = modelBuilder.EntityType<RoleAssignment>().Collection.Action("CreateAccount");
                act.Parameter<Int64>("RoleID");
                act.Parameter<string>("DisplayName");
                act.Parameter<ClaimScope>("Scope");
                act.Parameter<string>("Domain");
                act.Parameter<string>("ClaimName");
                act.Parameter<string>("ClaimValue");
                act.Parameter<string>("ClaimType");
                act.Parameter<string>("ActionIDs");
                act.ReturnsCollectionFromEntitySet<RoleAssignment>("RoleAssignment");
                ++nActions;
			}

            return nActions;
        }

        [HttpPost]
        public IHttpActionResult GetTemplate(ODataActionParameters parameters)
        {
            // Type is fetched through GetParamRequired, with an empty string as its default.
            string type = GetParamRequired<string>(parameters, "Type", "");
            EntityContext jobCtx = SRJobContext.MyJobCtx;

            var newEntity = SRServiceContext.GetTemplate<RoleAssignment>(SRRequestContext, jobCtx, type, RoleAssignment.Schema);
            // A null template means the service did not produce one for this type, and the type is
            // reported as not found.
            if (newEntity == null)
            {
                CtrlHelper.ThrowNotFoundError(string.Format("Unexpected type in RoleAssignment.GetTemplate: '{0}'", type));
            }

            return Ok(newEntity.AsQueryable());
        }

        [HttpPost]
        public IHttpActionResult CreateAccount(ODataActionParameters parameters)
        {
            // Indexing a key missing from the parameters throws, and calling ToString on a null
            // ActionIDs value throws as well.
            var roleID = (System.Int64)parameters["RoleID"];
            var displayName = (string)parameters["DisplayName"];
            string actIDs = parameters["ActionIDs"].ToString();

            Log.OData.InfoFormat("[{0}]: CreateAccount request '{1}' for actions '{2}'...", SRIdentityName, displayName, actIDs);
            var newEntity = _CreateAccount(SRRequestContext, roleID, displayName, actIDs);

            // Changes are saved only after _CreateAccount has returned the new entity.
            SRServiceContext.SaveChanges();
            return Ok(newEntity.AsQueryable());
        }

        private RoleAssignment _CreateAccount(RequestInfo req, long roleID, string _displayName, string _ids = "")
        { 
            Role role = SRJobContext.GetEntity<Role>(roleID);
            // A missing role is reported as not found before any lock is taken.
            if(role == null)
            {
                CtrlHelper.ThrowNotFoundError("No such role: " + BaseEntity.DbgString<Role>(roleID));
            }

            RoleAssignment newEntity;
            // Creation, the duplicate-name check and SetComputedProps all run under a locker keyed
            // on SRTypeSchema and this method's name.
            using(var l = LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
            {
                newEntity = SRServiceContext.CreateAccount(req, role, _displayName, _ids);
                // A null result from the service is reported as an account with that name already
                // existing.
                if(newEntity == null)
                {
                    CtrlHelper.ThrowWebAPIError(string.Format("Error: RoleAssignment with a name like '{0}' does already exist!", _displayName));
                }
                newEntity.SetComputedProps();
            }
            return newEntity;
        }

        protected override EntitySchema SRTypeSchema { get { return RoleAssignment.Schema; } }

        public RoleAssignmentController(IBLServices handler): base(handler)
        {
            Initialize_RoleAssignmentController();
        }
        private void Initialize_RoleAssignmentController()
        {
            IsPolicyReadOnly = false;
            IsPolicyOwnerOnly = true;
        }

        /// <summary>
        /// Each navigation getter loads the parent by key through GetEntityOrThrow. It then passes
        /// the related data through ReadRequestPolicyFilter and sets computed properties before
        /// returning the data.
        /// </summary>
        [Microsoft.AspNet.OData.EnableQuery, AllowSlave]
        public Role GetRole([FromODataUri] long key)
        {
            Role related = base.GetEntityOrThrow(key).GetRole();
            related = ReadRequestPolicyFilter<Role>(related);
            related.SetComputedProps();
            return related;
        }

        [Microsoft.AspNet.OData.EnableQuery, AllowSlave]
        public IQueryable<IConnectInstance> GetIConnectInstances([FromODataUri] long key)
        {
            var related = base.GetEntityOrThrow(key).GetIConnectInstances();
            related = ReadRequestPolicyFilter<IConnectInstance>(related);
            related.SetComputedProps();
            return related.AsQueryable();
        }

        [Microsoft.AspNet.OData.EnableQuery, AllowSlave]
        public IQueryable<RoleClaim> GetMyRoleClaims([FromODataUri] long key)
        {
            var related = base.GetEntityOrThrow(key).GetMyRoleClaims();
            related = ReadRequestPolicyFilter<RoleClaim>(related);
            related.SetComputedProps();
            return related.AsQueryable();
        }
    }
}
