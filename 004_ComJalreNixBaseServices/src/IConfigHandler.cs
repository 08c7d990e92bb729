using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Provides context to find configurations and roles as well as get some access to report- and localctx
    /// </summary>
    public interface IConfigHandler
    {
        /// <summary>
        /// Unlike GetRecentExecutionContext, this always supplies a new context.
        /// </summary>
        IJobConfig GetNewExecutionContext();
        IJobConfig GetRecentExecutionContext();

        // model resolution for the ctxs and import/export facilities
        ISchemaRegistry Model { get; }

        // local administrative context
        ILocalConfig LocalConfig { get; }
    }
}
