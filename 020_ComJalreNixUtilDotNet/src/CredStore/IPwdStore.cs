namespace Com.JalreNix.Util.DotNet.CredStore
{
    /// <summary>
    /// Read access to a password store. access is the credential to reach the store (if it needs
    /// one), usage a text saying what the item is fetched for (for the store's audit).
    /// </summary>
    public interface IPwdStore
    {
        /// <summary>
        /// The item stored under id, or null; the caller disposes it.
        /// </summary>
        CItem GetItem(string id, CItem access = null, string usage = "");

        /// <summary>
        /// As GetItem; error tells why no item is returned.
        /// </summary>
        CItem GetItem(string id, out string error, CItem access = null, string usage = "");
    }
}
