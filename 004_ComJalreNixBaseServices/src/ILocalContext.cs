using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Provides context for local administration (jobstore/admin rights)
    /// </summary>
    public interface ILocalContext
    {
        /// <summary>
        /// Holds jobstore and admin-rights entities.
        /// </summary>
        EntityContext LocalCtx { get; }

    }
}
