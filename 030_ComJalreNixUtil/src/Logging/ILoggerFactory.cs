using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Util.Logging
{
    /// <summary>
    /// Optional base class for an log manager component.
    /// </summary>
    public abstract class ILoggerFactory
    {
        /// <summary>
        /// The only method a log manager must implement.
        /// </summary>
        public abstract ILog CreateLogger(Log.Category category);
    }
}
