/*
 * Serves application statistics over OData by building a per-request copy of the one stored
 * AppStats entity. Both the collection query and the lookup by key go through _GetRuntimeStats,
 * which reads the entity from the local context. It then fills in item counts from the job context
 * and identity fields from the current request's roles. Get wraps the single result in a queryable
 * so that the allowed OData query options can apply to it.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System.Linq;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;

namespace Com.JalreNix.OData.WebApiHost {
    #region Controller

    // =========================================================================
    /// <summary>
    /// OData controller for read-access to a 'AppStats' collection.
    /// </summary>
    // -------------------------------------------------------------------------
    public class AppStatsController : AuthorizedController<AppStats> {
        // =====================================================================
        /// <summary>
        /// Get the newest AppStats entity.
        /// </summary>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        AppStats _GetRuntimeStats() {
            // Only the first AppStats in the local context is used; any further ones are ignored.
            var stats = SRLocalConfig.LocalCtx.GetEntities<AppStats>().FirstOrDefault();
            if (null != stats) {
                stats.SetComputedProps();

                // Runtime statistics looked up for given user/role/account:
                var reqInfo = SRRequestContext;
                // A fresh instance is filled instead of the stored one, so the per-user values set
                // below never land on the entity held by the local context.
                var userStats = new AppStats();
                userStats.CopyData(stats);
                // The copy skips computed properties; the counts are those of the configuration
                // (the job context), not of the local context that holds AppStats.
                var cfgCtx = SRJobContext.MyJobCtx;
                userStats.RT_NumActions = cfgCtx.GetSize(ActionContextItem.Schema);
                userStats.RT_NumTargets = cfgCtx.GetSize(TargetItem.Schema);
                userStats.RT_NumScripts = cfgCtx.GetSize(ScriptItem.Schema);
                userStats.RT_NumCreds = cfgCtx.GetSize(UserCredentials.Schema);
                userStats.RT_DynCurrentUser = reqInfo.Roles.IdentityName;
                userStats.RT_DynCurrentUserAccounts = reqInfo.Roles.AccountNames;
                userStats.RT_DynCurrentUserRoleID =reqInfo.Roles.RoleID;
                // Only accounts that pass WellKnownIDs.IsATEAMAccount contribute their IDs; the
                // serialized list is stored in the owner-IDs field.
                userStats.RT_IDLIST_DynCurrentUserOwnerIDs = IDList.ToSerializedIDs(
                    reqInfo.Roles.Accounts.Where((account) => WellKnownIDs.IsATEAMAccount(account)).Select(account => account.ID), 
                    true);
                // Callers receive the per-request copy, never the stored entity.
                stats = userStats;
            } else {
                // With no stored entity, nothing is copied or filled in and the method returns
                // null after this debug assertion.
                Log.OData.DbgAssertFormat("No AppStats entity?!");
            }
            return stats;
        }

        // ---------------------------------------------------------------------
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.All)]
        [ExtendedBasicAuth]
        public override IQueryable<AppStats> Get() {
            // The timer starts before the lookup, so the logged elapsed time covers building the
            // statistics.
            var _t = new ASRuntime(); // nb: measures execution time
            var stats = _GetRuntimeStats();
            Log.OData.InfoFormat("[{0}] {1} statistics ({2}).", SRIdentityName, stats, _t.Elapsed);
            return ODataHelper.AsQueryable(stats);
        }

        // ---------------------------------------------------------------------
        protected override AppStats GetEntityByKey(long key) => _GetRuntimeStats();

        // =====================================================================
        /// <summary>
        /// Standard-Ctor.
        /// </summary>
        /// <param name="handler">Application private logic handler.</param>
        // ---------------------------------------------------------------------
        public AppStatsController(IBLServices handler) : base(handler) { }

        // =====================================================================
        /// <summary>
        /// Overridden from EntityController.
        /// </summary>
        // ---------------------------------------------------------------------
        protected override EntitySchema SRTypeSchema => AppStats.Schema;

        /// <summary>
        /// The base class's entity operations use the local context, the same context the AppStats
        /// entity is read from.
        /// </summary>
        protected override EntityContext _Ctx => SRLocalConfig.LocalCtx;
    } // class AppStatsController

    #endregion Controller
} // namespace
