using System;
using System.Collections.Generic;
using System.Linq;

using Com.JalreNix.Util.Entities.Framework;

using Com.JalreNix.Base.Services;  // for ConfigHelper!

using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.BE.ResourceMgr
{
    using Com.JalreNix.Base.ModelData;


    /// <summary>
    /// Authentication round trip container
    /// </summary>
    public class CurrentRolesImpl : CurrentRoles
    {
        private readonly int _maxOpReports;
        private readonly int _maxEUActions;
        private readonly int _maxActionID;
        public CurrentRolesImpl(string requestor, string licID, string auth, List<RoleAssignment> assms, string authSource, int maxOpReports,int maxEUActions, int maxActionID )
        {
            Requestor = requestor;
            LicenseId = licID;
            ReqAuth = auth;
            AuthSource = authSource;
            _maxOpReports = maxOpReports;
            _maxEUActions = maxEUActions;
            _maxActionID = maxActionID;
            Accounts = new List<RoleAssignment>();
            _Roles = new SparseArray<Role>();
            _MyRoleKind = new Role { DisplayName = "no-role" };
            AllowedRoles = new string[] {  };
            _AddRoles(assms);
        }
        public CurrentRoles EndUserRestricted(string reason = null)
        {
            if ( String.IsNullOrEmpty(reason))
            {
                reason = "SelfService";
            }
            // Only end user accounts are kept, so the new instance merges to the end user role at
            // most, even for an admin requestor.
            List<RoleAssignment> accounts = Accounts.Where(

                                                                acc =>
                                                                {
                                                                    return WellKnownIDs.IsAnENDUSERAccount(acc);
                                                                }).ToList();

            // The reason wraps the old source, giving for example "SelfService(ldap)" for an
            // original source of "ldap".
            return new CurrentRolesImpl(Requestor, LicenseId, ReqAuth, accounts, reason+"(" + AuthSource + ")", _maxOpReports, _maxEUActions, _maxActionID);
        }
        /// <summary>
        /// the authentication source is the system that returns the claims as strings
        /// </summary>
        public string AuthSource { get; }



        public string ReqAuth { get; }
        public string Requestor { get; }

        public string IdentityName => Requestor + "(" + ReqAuth + ")";
        public string LicenseId { get; }
        public List<RoleAssignment>  Accounts
        {
            get; private set;
        }

        public bool IsValid()
        {

            return Accounts.Count > 0;
        }
        public string AccountNames
        {
            get
            {
                return IDList.DisplayList(Accounts);
            }
        }

        public IEnumerable<RoleAssignment> GetMyTeams()

        {
            // Team accounts are only reported when the merged role is the team role; a user who
            // also holds admin gets no teams here.
            if (!IsTeamRole()) return new List<RoleAssignment>();
            return Accounts.Where(

                                                                account =>
                                                                {
                                                                    return WellKnownIDs.IsATEAMAccount(account);
                                                                }).ToList();
        }

        public string[] AllowedRoles { get; private set; }
        /// <summary>
        /// roles are checked after computed / merged role kind
        /// </summary>
        public bool IsInAllowedRole(string allowRole)
        {
            return AllowedRoles.Any(s => String.Compare(s, allowRole, StringComparison.OrdinalIgnoreCase) == 0);
        }
        private SparseArray<Role> _Roles { get; set; }
        /// <summary>
        /// return the display name of the computed role kind
        /// </summary>
        public string RoleName
        {
            get
            {
                return _MyRoleKind?.DisplayName ?? "no-role";
            }
        }
        /// <summary>
        /// return the computed merged role kind ID
        /// </summary>
        public long RoleID
        {
            get
            {
                return _MyRoleKind?.ID ?? WellKnownIDs.NullID;
            }
        }

        public bool IsTheBuiltinAdmin()
        {
            return Accounts.Any(a => WellKnownIDs.IsTheADMINAccount(a));
        }
        public bool IsAdminRole()
        {
            return RoleID == WellKnownIDs.ID_ROLE_ADMIN;
        }
        public bool IsOperatorRole()
        {
            return RoleID == WellKnownIDs.ID_ROLE_OPERATOR;
        }


        public bool IsTeamRole()
        {
            return RoleID == WellKnownIDs.ID_ROLE_TEAM;
        }
        public bool IsEndUserRole()
        {
            return RoleID == WellKnownIDs.ID_ROLE_ENDUSER;
        }

        public IEnumerable<ActionContextItem> GetMyDelegatedActions()
        {
            List<ActionContextItem> actions = new List<ActionContextItem>();
            foreach(RoleAssignment account in Accounts)
            {
                if ( ModelHelper.SupportingAllowedActions(account))
                {
                    actions.AddRange( account.GetMNRoleActions());
                }
            }
            // Sorting first means Distinct keeps one copy of each action in name order when
            // several accounts delegate the same action.
            actions.Sort(new BaseEntity.EntityCComparer());
            return actions.Distinct(new BaseEntity.EntityComparer<ActionContextItem>());
        }
        private bool _IsMyDelegatedAction(ActionContextItem action)
        {
            return Accounts.Any(account =>
                                  {
                                          return _HasActionDelegated(account, action);
                                  });
        }
        /// <summary>
        /// check if the account supports AllowedActions like TeamAccount or role mapping accounts
        /// avoids handling and checking of the allowedAction property union (not a 1:n)
        /// in multiple points and spread over the whole system
        /// </summary>
        private static bool _HasActionDelegated(RoleAssignment account, ActionContextItem action)
        {
            return ModelHelper.SupportingAllowedActions(account) && account.GetMNRoleActions().Contains(action);
        }

        /// <summary>
        /// account needs special authorization for this action type
        /// check if the account is an admin
        /// check ownership for team member accounts
        /// check the account allowed actions
        /// role accounts with allowed actions can NOT access public actions
        /// </summary>
        public static bool IsActionAllowed(RoleAssignment account, ActionContextItem action, bool allowTeamPublic=false)
        {
            // Admin accounts pass for every action, before ownership or delegation are looked at.
            if ( WellKnownIDs.IsAnADMINAccount(account))
            {
                return true;
            }
            if ( WellKnownIDs.IsATEAMAccount(account))
            {
                // Public actions are opened to team accounts only when the caller asks for it;
                // role mapping accounts with allowed actions still need the action delegated.
                if ( allowTeamPublic && ModelHelper.IsPublicEntity(action))
                { 
                    // must be opened for team members even if not the owner, but not if a role account
                    return true;
                }
                if ( ModelHelper.IsOwner(account, action))
                {
                    return true;
                }

            }
            // Non-team accounts and team accounts that neither own the action nor got it as public
            // need an explicit delegation.
            return _HasActionDelegated(account, action);
        }


        public bool IsJobControlAllowed(JobControl entity, EntityContext foreignctx )
        {

            if ( entity == null )
            {
                return false;
            }
            if (IsAdminRole())
            {
                return true;
            }
            // Team members may control a job when their team owns its query or its action;
            // otherwise they fall back to the owner string check like any other role.
            if (IsTeamRole())
            {
                // check the job relations
                ActionContextItem action = entity.GetMyContext(foreignctx);
                SelectionQuery query = entity.GetMyQuery(foreignctx);

                if ( query != null && IsInOwningTeamOf(query))
                {
                    return true;
                }

                   if (action != null && IsInOwningTeamOf(action))
                {
                    return true;
                }

            }
            // For operators, end users and team members without team ownership, only the job's own
            // owner string grants control.
            if ( !entity.IsOwnerStringMatching(Requestor))
            {
                return false;
            }
            return true;
        }

        private static bool _IsTeamAllowed(RoleAssignment account)
        {
            if (account == null )
            { 
                return false;
            }
            return ModelHelper.SupportingAllowedActions(account);
        }

        /// <summary>
        /// checks if one of the requestor's team accounts owns the entity;
        /// admins and missing entities always match
        /// </summary>
        public bool IsInOwningTeamOf(BaseOwnedEntity entity)
        {

            // A null entity counts as owned, so callers must reject null entities before relying
            // on this result.
            if ( IsAdminRole() || entity==null )
            {
                return true;
            }
            if ( !IsTeamRole())
            {
                return false;
            }
            return ModelHelper.HasSuchOwner(GetMyTeams(), entity);
        }

        /// <summary>
        ///  - actions beyond the maximum action ID are not visible
        ///  - admin users can see any entity
        ///  - team members can see public and team owned entities
        ///  - delegated actions are visible to their accounts
        /// </summary>
        private bool _IsOwnerVisible_Base(BaseOwnedEntity entity, EntityContext foreignctx =null)
        {

            if ( entity==null )
            {
                return false;
            }
            // A limit of 0 or less switches the action ID range check off; with a limit of 100, an
            // action with ID 101 is hidden even from admins.
            if (_maxActionID > 0 && entity is ActionContextItem && (entity.ID > _maxActionID))
            {
                return false;    // beyond the visible action range
            }
            if (IsAdminRole())
            {
                return true;            
            }
            // Job controls are decided by their own ownership rules and never reach the public or
            // team checks below, so a public job is not visible to a team member because it is
            // public.
            if (entity is JobControl)
            {
                return IsJobControlAllowed( entity as JobControl, foreignctx);
            }
            if (IsTeamRole() )
            {
                if ( ModelHelper.IsPublicEntity(entity))
                {
                    return true;            // Team see public all
                }

                if ( IsInOwningTeamOf(entity) )
                { 
                    return true;
                }
            }

            // Delegation applies to actions only; other owned entity types fall through to false
            // for non-admin, non-team roles.
            if (entity is ActionContextItem && _IsMyDelegatedAction(entity as ActionContextItem))
            {
                return true;            // only ActionContextItems are delegated can be allowed
            }

            return false;
        }

        public bool IsOwnerVisible(BaseOwnedEntity entity, EntityContext foreignctx=null )
        {

            ActionContextItem action = entity as ActionContextItem;
            if ( entity== null )
            {
                return false;
            }
            // End users see an action only if it survives the full filter and cap of its own
            // context, so an action dropped by the _maxEUActions limit is not visible to them
            // either.
            if (action != null && IsEndUserRole())
            {
                return _IsEndUserAction(action);
            }
            return _IsOwnerVisible_Base(entity, foreignctx);
        }

        private bool _IsEndUserAction(ActionContextItem action)
        {
            // An action without a context cannot be checked against its siblings, so it is treated
            // as not visible.
            if ( !Log.DALVIREN.DbgAssertFormat(!action.IsZombie(), "Unexpected {0} without Context",action) )
            {
                return false;
            }
            var actionsOfCTX = action.GetContext().GetEntities<ActionContextItem>(false).ToList();
            // The foreign context is null here, so job controls in this list would be judged on
            // the requestor string alone.
            actionsOfCTX = FilterOwnerVisible(actionsOfCTX,null).ToList();
            return actionsOfCTX.Contains(action);
        }


        /// <summary>
        /// allows visibility for entities and limit the behavior controlling the
        /// access/visibility - so modidying it opens loopholes and priv escalation
        /// its the main authorization logic separates END-User-Modus from admin etc. modus
        ///    <para>The IsAdmin role see all</para>
        ///    <para>The IsOP role see the last n OperatorReports</para> 
        ///    <para>The IsTeam Role see team entities and public entries</para> 
        /// </summary>
        public IEnumerable<EntityType> FilterOwnerVisible<EntityType>(IEnumerable<EntityType> entities, EntityContext foreignctx) where EntityType : BaseEntity
        {

            List<EntityType> result = (from entity in entities
                                       where entity != null &&
                                            (
                                             (!(entity is BaseOwnedEntity) ||
                                               _IsOwnerVisible_Base(entity as BaseOwnedEntity, foreignctx))

                                             )

                                       select entity).ToList();

            result = _FilterTypeSpecific<EntityType>(result);
            return result;
        }

        /// <summary>
        /// by reports (JobControl) and actions and roles
        /// </summary>
        private List<EntityType> _FilterTypeSpecific<EntityType>(List<EntityType> entities) where EntityType : BaseEntity
        {
            if ( entities.Count==0)
            {
                return entities;
            }

            // The first element decides which type rule applies, so a mixed list is filtered by
            // the type of its first entry only.
            EntityType first = entities.FirstOrDefault();
            if (first is JobControl && IsOperatorRole())
            {
                // Reverse works in place on the list built by FilterOwnerVisible, then Take keeps
                // the first _maxOpReports; with 50 reports and a cap of 10, the last 10 of the
                // incoming order remain, newest first if reports arrive oldest first.
                entities.Reverse();    // reports come in reverse order
                return entities.Take(_maxOpReports).ToList();
            }
            if (first is ActionContextItem && IsEndUserRole())
            {
                // Sorting before Take makes the end-user cap keep the same actions on every call;
                // a cap of 0 or less yields an empty list.
                entities.Sort(new BaseEntity.EntityCComparer());   // actions come by names
                return entities.Take(_maxEUActions).ToList();
            }

            // Role entries are hidden from everyone but admins and team members; operators and end
            // users get an empty list, and team members see only accounts that support allowed
            // actions.
            if (first is RoleAssignment ||
                first is RoleClaim)
            {
                if (IsAdminRole()) return entities;
                if ( IsTeamRole() && first is RoleAssignment)
                {
                    return entities.Where(e => _IsTeamAllowed(e as RoleAssignment)).ToList();
                }
                return new List<EntityType>();
            }

            return entities;
        }



        private  Role _MyRoleKind { get; set; }




        static bool _CheckRoles( long id, IEnumerable<Role> roles)
        {
            return roles.ToIDs().ContainsID(id);
        }

        private void _AddRoles(List<RoleAssignment> accounts)
        {
            // A null or empty account list leaves the role as "no-role" with NullID and no allowed
            // roles, and IsValid stays false.
            if (accounts != null && accounts.Count>0)
            {
                Accounts.AddRange(accounts);

                var roles = accounts.Select(a => a.GetRole());
                // Roles are collected in a sparse array so a role shared by several accounts is
                // merged only once.
                _Roles.TryAdd(roles);


                roles = _Roles.Values;
                _MyRoleKind = _MergeRoles(roles);

                // Allowed role strings come from the merged role, so IsInAllowedRole reflects the
                // winning role kind, not every individual account role.
                AllowedRoles = ConfigHelper.GetRoleStrings(_MyRoleKind);
            }

        }

        /// <summary>
        /// always returns a merged role - or it returns a NO ACCESS
        /// </summary>
        /// <returns>a newly created entity or a null superior role</returns>
        private static Role _MergeRoles(IEnumerable<Role> roles)
        {
            Role myRole = new Role();
            var id = _MergeRoles(myRole, roles);
            myRole.ID = id;
            myRole.DisplayName = "[" + IDList.DisplayList(roles) + "]";
            return myRole;
        }

        private static long _MergeRoles(Role myRole, IEnumerable<Role> roles)
        {
            foreach(Role role in roles)
            {
                _MergeRole(myRole, role);
            }
            // The ID follows a fixed precedence: admin beats team, team beats operator, operator
            // beats end user; an account set with team and operator roles becomes a team role.
            if ( _CheckRoles(WellKnownIDs.ID_ROLE_ADMIN, roles))
            { 
                return WellKnownIDs.ID_ROLE_ADMIN;
            }
            if (_CheckRoles(WellKnownIDs.ID_ROLE_TEAM, roles))
            {
                return WellKnownIDs.ID_ROLE_TEAM;
            }
            if (_CheckRoles(WellKnownIDs.ID_ROLE_OPERATOR, roles))
            {
                return WellKnownIDs.ID_ROLE_OPERATOR;
            }
            if (_CheckRoles(WellKnownIDs.ID_ROLE_ENDUSER, roles))
            {
                return WellKnownIDs.ID_ROLE_ENDUSER;
            }

            // No known role kind yields NullID, so all the Is...Role checks answer false.
            return WellKnownIDs.NullID;
        }
        /// <summary>
        /// boolean role properties are merged by OR:
        /// a flag set in the other role is set in the merged role
        /// </summary>
        private static void _MergeRole(Role myRole, Role other)
        {
            foreach ( var prop in Role.Schema.DataProperties)
            {
                bool otherValue = false;
                // Only boolean properties are read; other property types keep their default value
                // in the merged role.
                if ( prop.ClrType == typeof(Boolean))
                {
                   prop.GetData(other, out otherValue );
                }
                // Flags are merged by OR and never cleared, so a flag set by any one role is set
                // in the merged role.
                if ( otherValue)
                {
                    prop.SetData(myRole, true);
                }
            }
            return;
        }

    }
}
