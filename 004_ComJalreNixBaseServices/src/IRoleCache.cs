namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Store and reuse user role instance with a time-out so we don't constantly redo entity queries
    /// from ActiveDirectory, RADIUS or VDM token. 
    /// </summary>
    public interface IRoleCache
    {
        CurrentRoles TryGet(string owner);
        /// <summary>
        /// ms 0 uses the default lifetime, ValidSecs.
        /// </summary>
        void Set(string owner, CurrentRoles roles, int ms = 0);
        long ValidSecs { get; }
    }
}
