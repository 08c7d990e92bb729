using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Provides context for report generation
    /// </summary>
    public interface IReportContext
    {
        /// <summary>
        /// Separate from LocalCtx, so report data is kept apart from admin data.
        /// </summary>
        EntityContext ReportCtx { get; }
    }
}
