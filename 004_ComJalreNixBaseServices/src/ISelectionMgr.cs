/*
 * Declares selection lifecycle operations: creation, lookup of what uses a selection, asynchronous
 * query execution, a pre-update hook, and change or use notifications.
 */
using Com.JalreNix.Base.ModelData;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Com.JalreNix.Base.Services
{
    public interface ISelectionMgr
    {
        ISelection CreateSelection(RequestInfo reqInfo, string type, string DisplayName, long ownerID, string Comment, string TagNames);

        IEnumerable<EntityInfo> GetUsedBy(RequestInfo reqInfo, ISelection entity);

        Task<QueryResult> RunSelectionAsync(RequestInfo reqInfo, ISelection me, string[] inputs, string[] names, string filter, bool verbose);

        /// <summary>
        /// Receives the updated query together with the original entity, so both states are
        /// available before the change applies.
        /// </summary>
        bool BeforeChange(RequestInfo ReqInfo, SelectionQuery Update, SelectionQuery OriginalEntity);

        void NotifySelectionChanged(RequestInfo reqInfo, ISelection sel, bool force);
        void NotifySelectionUsed(RequestInfo reqInfo, ISelection sel);
    }
}
