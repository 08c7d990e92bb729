using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.INI;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Provides contexts and configuration items needed for local (admin) activity (settings, report resolution, etc)
    /// </summary>
    public interface ILocalConfig: ILocalContext, IReportContext
    {
        /// <summary>
        /// The license currently in force.
        /// </summary>
        LicInfo License { get; }
        /// <summary>
        /// True for an OEM license; callers may branch on it.
        /// </summary>
        bool IsOEM { get; }
        AppStats MyAppStats { get; }

        AppEnv LocalAppEnv { get; }

        /// <summary>
        /// Access to the local INI settings.
        /// </summary>
        IINI LocalINI { get; }

        LocalSettings MyLocalSettings { get; }

        ServiceEventLogger Eventlog { get; }

    }
}
