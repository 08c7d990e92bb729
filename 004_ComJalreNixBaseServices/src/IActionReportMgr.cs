using Com.JalreNix.Base.ModelData;
using System.Collections.Generic;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Collects job results for reporting.
    /// </summary>
    public interface IActionReportMgr
    {
        /// <summary>
        /// Add a number of jobcontrols - the context is still attached to the source JobCtx
        /// </summary>
        /// <param name="jobControls"></param>
        /// <param name="cfgContext"></param>
        /// <returns></returns>
        bool Add(IEnumerable<JobControl> jobControls, ICfgContext cfgContext);

        /// <summary>
        /// Add a single jobcontrol
        /// </summary>
        /// <param name="jobControl"></param>
        /// <param name="cfgContext"></param>
        /// <returns></returns>
        bool Add(JobControl jobControl, ICfgContext cfgContext);

    }
}
