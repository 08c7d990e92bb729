using System.Collections.Generic;

namespace Com.JalreNix.Util.DotNet.CredStore
{
    /// <summary>
    /// Password store that can also list, write and delete items. SetItem and DeleteItem return an
    /// error text, empty on success.
    /// </summary>
    public interface ICredStore : IPwdStore
    {
        /// <summary>
        /// The item in the form the store keeps it.
        /// </summary>
        CItem Prepare(CItem item);

        /// <summary>
        /// Items whose target matches filter (wildcard '*').
        /// </summary>
        IEnumerable<CItem> GetItems(CItem access = null, string filter = "");

        string SetItem(CItem item, CItem access = null, string usage = "");

        string DeleteItem(string id, CItem access = null, string usage = "");
    }
}
