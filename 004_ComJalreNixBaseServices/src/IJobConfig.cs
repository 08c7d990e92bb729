using Com.JalreNix.Base.ModelData;
using System.Collections.Generic;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// A job context that adds role resolution and tag access.
    /// </summary>
    public interface IJobConfig: ICfgContext
    {
        CurrentRoles TryGetRoles(string key);

        IEnumerable<RoleAssignment> GetRoles(string claimtype, string claimvalue);

        /// <summary>
        /// Convert request authentication information into a non-persisted roles object.
        /// Current implementations derive users from ADS , Radius or locals.
        /// 
        /// This is the function to enable other services link into srlite and authenticate users from other sources;
        /// the tryremote implementation does this by providing an Account or Team given radius login information
        /// </summary>
        /// <param name="requestor"></param>
        /// <param name="licID"></param>
        /// <param name="auth"></param>
        /// <param name="assms">can be an account, a team, multiple accounts</param>
        /// <returns></returns>        
        CurrentRoles CreateRoles(string requestor, string licID, string auth, List<RoleAssignment> assms, string authSource, string key = "", int ms = 0);

        /// <summary>
        /// Tags are reached through the context's TagHelper rather than queried directly.
        /// </summary>
        TagHelper MyTags { get; } // Used just for compat. with old code

        ILocalConfig LocalConfig {get;} //provided to be able to get to the local model and sent report infos

        /// <summary>
        /// Drops cached role data so that later lookups rebuild it.
        /// </summary>
        void RefreshRoles();
    }
}
