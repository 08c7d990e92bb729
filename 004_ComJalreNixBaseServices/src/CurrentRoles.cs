using System.Collections.Generic;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Describes the authenticated caller of one request: request source, accounts and teams, and
    /// role checks used to filter visible entities.
    /// </summary>
    public interface CurrentRoles
    {
        #region some questionable customs
        /// <summary>
        /// Returns a roles object limited to end-user rights; the reason is optional.
        /// </summary>
        CurrentRoles EndUserRestricted(string reason = null);
        #endregion

        #region request context
        string AuthSource { get; }     // set by the service when it starts request 
        string ReqAuth { get; }
        string Requestor { get; }
        string LicenseId { get; }
        #endregion

        #region EndUserRole account/role (if any)
        string IdentityName { get; }     // have to find out for ourselves (could be machine)
        /// <summary>
        /// One caller may map to several role assignments, for example several accounts.
        /// </summary>
        List<RoleAssignment> Accounts { get; }          // needed to find out silos
        bool IsValid();
        /// <summary>
        /// The displayname(s) of the role(s)
        /// </summary>
        string AccountNames { get; }
        #endregion

        #region Team
        IEnumerable<RoleAssignment> GetMyTeams();       // needed to find out silos
        IEnumerable<ActionContextItem> GetMyDelegatedActions();
        #endregion

        #region role info
        string[] AllowedRoles { get; }
        bool IsInAllowedRole(string allowRole);
        string RoleName { get; }
        long RoleID { get; }
        #endregion

        #region role type check
        /// <summary>
        /// Kept apart from IsAdminRole, which covers any admin role; this one checks only the
        /// single built-in admin.
        /// </summary>
        bool IsTheBuiltinAdmin();        // grandfathered..
        bool IsAdminRole();
        bool IsOperatorRole();
        bool IsTeamRole();
        bool IsEndUserRole();

        /// <summary>
        /// Check if given job is allowed to be controlled by Requestor/CurrentOwner
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="foreignctx"></param>
        /// <returns></returns>
        bool IsJobControlAllowed(JobControl entity, EntityContext foreignctx);

        /// <summary>
        /// Calls IsInOwningTeamOf with basic decisions made at construction such as client ip and known accounts.
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool IsInOwningTeamOf(BaseOwnedEntity entity);

        /// <summary>
        /// True if entity is visible for the associated account
        /// - considering the given entity is connected to the current account so we can call IsInOwningTeamOf
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="foreignctx"></param>
        /// <returns></returns>
        bool IsOwnerVisible(BaseOwnedEntity entity, EntityContext foreignctx=null);

        // returns IsInOwningTeamOf result for each of the given entities
        IEnumerable<EntityType> FilterOwnerVisible<EntityType>(IEnumerable<EntityType> entities, EntityContext foreignctx = null)
            where EntityType : BaseEntity;
        #endregion

    }
}
