using Com.JalreNix.Base.ModelData;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Com.JalreNix.Base.Services
{
    public interface IRoleMgr
    {
        RoleAssignment CreateAccount(RequestInfo reqInfo, Role role, string displayName, string IDLIST_ActionIDs);

        RoleClaim CreateClaim(RequestInfo reqInfo, RoleAssignment role, string displayName);
   
        /// <summary>
        /// Returns how many ownerships were changed.
        /// </summary>
        int ResetTeamAccountOwnership(IJobConfig jobCtx, RoleAssignment account);

        Task<IEnumerable<RoleClaim>> RetrieveClaimDataAsync(ClaimScope scope, string searchString, string searchDomain, TargetO365 target);

        /// <summary>
        /// assigns a sequence of actions to an account
        ///  it either maintains a set of current actions impinging or replaces all with the new ones
        /// </summary>
        /// <param name="account"></param>
        /// <param name="actionIDs"></param>
        /// <returns></returns>
        RoleAssignment SYNC_AssignActionsToAccount(RequestInfo reqCtx, RoleAssignment account, string actionIDs);
        /// <summary>
        /// Sets the accounts assigned to the action and returns them.
        /// </summary>
        IEnumerable<RoleAssignment> SYNC_SetAssignedAccountsToAction(RequestInfo reqCtx, ActionContextItem action, IEnumerable<RoleAssignment> accounts);
    }
}
