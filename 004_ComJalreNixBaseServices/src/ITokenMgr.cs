using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Low-level functionality for creding stores for the creation of automation target specific tokens
    /// </summary>
    public interface ITokenMgr
    {
        IPwdStore Server { get; }

        string DisplayName { get; }
        string BaseUri { get; }

        /// <summary>
        /// Returns a CItem, containing a ready to use token for targets
        /// </summary>
        CItem GetToken(CItem item, out string error);

        /// <summary>
        /// Returns the bare CItem entity for the given credentials from the current configuration
        /// </summary>
        CItem GetItem(UserCredentials cred, out string error, CItem access, string usage = "");
    }
}
