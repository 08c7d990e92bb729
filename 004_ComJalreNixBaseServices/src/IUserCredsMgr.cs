/*
 * Declares, for UserCredentials, creation, lookup of what uses them, and delete and update in the
 * credential store.
 */
using System.Collections.Generic;
using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.Base.Services
{
    public interface IUserCredsMgr
    {
        UserCredentials Create(RequestInfo reqInfo, string displayName, long OwnerID, string userName,
            string domain, string credMgrKey, string password, string tagIds);

        IEnumerable<EntityInfo> GetUsedBy(RequestInfo reqInfo, UserCredentials entity);

        bool DeleteInCredsStore(RequestInfo reqInfo, UserCredentials entity);

        /// <summary>
        /// An update receives the changed entity and the original one side by side.
        /// </summary>
        bool UpdateInCredsStore(RequestInfo reqInfo, UserCredentials updateEntity, UserCredentials originalEntity);
    }
}
