/*
 * Declares the shared in-memory store that the REST client fills and reads: entities keyed by ID,
 * the signed-in user's identity, role and owner IDs, tag items and team assignments.
 */
using System.Collections.Generic;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.UI.ClientModel;

namespace Com.JalreNix.UI.ISEAddOn.Model
{
    /// <summary>
    /// interface for Data manager
    /// </summary>
    public interface IDataMgr<T> where T : BaseEntity
    {
        Dictionary<long, T> Values { get; set; }
        string CurrentUser { get; set; }
        string CurrentUserAccounts { get; set; }
        long CurrentUserRoleID { get; set; }
        List<long> CurrentUserOwnerIDs { get; set; }
        List<long> LastUploads { get; set; }

        List<Com.JalreNix.UI.ClientModel.TagItem> TagItems { get; set; }
        List<RoleAssignment> AdminTeams { get; set; }
    }

    public interface IScriptDataMgr<U> : IDataMgr<U>
        where U: BaseEntity
    {
        /// <summary>
        /// Raw script bytes keyed by script ID; they are decoded from Base64 when fetched and
        /// re-encoded when uploaded.
        /// </summary>
        Dictionary<long, byte[]> Content { get; set; }
    }
}
