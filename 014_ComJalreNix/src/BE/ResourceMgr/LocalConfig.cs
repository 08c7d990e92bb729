/*
 * Bundles the application environment, an event logger and two entity contexts, one over the local
 * schema registry and one over the report registry, behind the local-config, local-context and
 * report-context interfaces. License, app stats and local settings are looked up again in the
 * local context on every access, as the first stored entity of each type.
 */
namespace Com.JalreNix.BE.ResourceMgr {
    using System.Linq;

    using Com.JalreNix.Base.ModelData;
    using Com.JalreNix.Base.Services;
    using Com.JalreNix.Base.Settings;
    using Com.JalreNix.Util.Entities.Framework;
    using Com.JalreNix.Util.INI;

    internal class LocalConfig : ILocalConfig, ILocalContext, IReportContext {

        internal      LocalConfig(AppEnv appEnv, ISchemaRegistry localModel, ISchemaRegistry reportModel, ServiceEventLogger evtlog) { this.LocalAppEnv = appEnv; this.LocalCtx = new EntityContext(localModel); this.ReportCtx = new EntityContext(reportModel); this.Eventlog = evtlog; }

        /// <summary>
        /// Hands the license and the local context to ConfigReloader.CreateSingleton and returns
        /// what that call returns.
        /// </summary>
        internal LicInfo SetLicense(LicInfo license) => ConfigReloader.CreateSingleton(license, this.LocalCtx);

        #region ILocalContext Members

        public EntityContext LocalCtx { get; private set; }
        public EntityContext ReportCtx { get; private set; }

        public AppEnv LocalAppEnv { get; }

        public IINI LocalINI => this.LocalAppEnv.INI;

        public ServiceEventLogger Eventlog { get; }

        /// <summary>
        /// FirstOrDefault yields null when no LicInfo is stored in the local context, so License
        /// and IsOEM depend on one having been stored.
        /// </summary>
        public LicInfo License => this.LocalCtx.GetEntities<LicInfo>(false).FirstOrDefault();

        public bool IsOEM => this.License.IsOEM();

        public AppStats MyAppStats => this.LocalCtx.GetEntities<AppStats>(false).FirstOrDefault();

        public LocalSettings MyLocalSettings => this.LocalCtx.GetEntities<LocalSettings>(false).FirstOrDefault();

        #endregion

    }
}
