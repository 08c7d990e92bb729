using System;
using System.Linq;

namespace Com.JalreNix.Util.Entities.Framework
{
    /// <summary>
    /// The AppConfig entries of a context: schema version, product name and version stamps, and
    /// the schema update log. CfgType names the entry; versions live in CfgValue1.
    /// </summary>
    public static class AppConfigHelper
    {
        public const string APPCFG_TYPE_SCHEMAVERSION = "SchemaVersion";
        public const string APPCFG_TYPE_SCHEMAVERSIONMIN = "SchemaVersionMin";
        public const string APPCFG_TYPE_PRODUCTNAME = "ProductName";
        public const string APPCFG_TYPE_PRODUCTVERSIONINITIAL = "ProductVersionInitial";
        public const string APPCFG_TYPE_PRODUCTVERSION = "ProductVersion";
        public const string APPCFG_TYPE_UPDATEINFO = "UpdateInfo";

        /// <summary>Result of CompareVersion(a, b): a is less than, equal to or greater than b.</summary>
        public enum VersionCompare { LSS = -1, EQU = 0, GTR = 1 }

        /// <summary>The first (lowest ID) entry of the type, or null.</summary>
        public static AppConfig ReadCfg(EntityContext ctx, string cfgType)
        {
            return ctx.GetEntities<AppConfig>().Where(c => cfgType.Equals(c.CfgType, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.ID).FirstOrDefault();
        }
        public static AppConfig ReadSchemaVersionCfg(EntityContext ctx) { return ReadCfg(ctx, APPCFG_TYPE_SCHEMAVERSION); }
        public static AppConfig ReadProductNameCfg(EntityContext ctx) { return ReadCfg(ctx, APPCFG_TYPE_PRODUCTNAME); }

        public static string ReadProductDisplayName(EntityContext ctx)
        {
            var cfg = ReadProductNameCfg(ctx);
            return cfg != null ? cfg.DisplayName : null;
        }

        /// <summary>Stamps the version that first wrote the file; an existing stamp is kept.</summary>
        public static AppConfig GrantInitialProductVersion(EntityContext ctx, Version productversion, string productname)
        {
            return ReadCfg(ctx, APPCFG_TYPE_PRODUCTVERSIONINITIAL) ?? _Add(ctx, APPCFG_TYPE_PRODUCTVERSIONINITIAL, productname, productversion.ToString());
        }

        /// <summary>
        /// Stamps the running version and returns the one stamped before, or null for a file that
        /// had none (fresh file).
        /// </summary>
        public static Version GrantCurrentVersion(EntityContext ctx, Version productversion, string productname)
        {
            var cfg = ReadCfg(ctx, APPCFG_TYPE_PRODUCTVERSION);
            if (cfg == null)
            {
                _Add(ctx, APPCFG_TYPE_PRODUCTVERSION, productname, productversion.ToString());
                return null;
            }
            cfg.DisplayName = productname;
            return cfg.WriteAsVersion(productversion, true);
        }

        /// <summary>Null counts as lower than any version.</summary>
        public static VersionCompare CompareVersion(Version a, Version b)
        {
            if (a == null)
                return (b == null) ? VersionCompare.EQU : VersionCompare.LSS;
            int rc = a.CompareTo(b);
            return (rc < 0) ? VersionCompare.LSS : (rc > 0) ? VersionCompare.GTR : VersionCompare.EQU;
        }

        /// <summary>Logs a schema update as an UpdateInfo entry (CfgValue1 = new schema version).</summary>
        public static AppConfig AddSchemaUpdate(EntityContext ctx, string productname, Version productversion, Version fromVer, Version toVer)
        {
            var cfg = _Add(ctx, APPCFG_TYPE_UPDATEINFO, string.Format("{0} {1}->{2} by {3} {4}", APPCFG_TYPE_UPDATEINFO, fromVer, toVer, productname, productversion), null);
            cfg.WriteAsVersion(toVer);
            return cfg;
        }

        private static AppConfig _Add(EntityContext ctx, string cfgType, string displayName, string value1)
        {
            var cfg = ctx.CreatePrivateEntity<AppConfig>();
            cfg.CfgType = cfgType;
            cfg.DisplayName = displayName ?? "";
            if (value1 != null)
                cfg.CfgValue1 = value1;
            cfg.Publish();
            return cfg;
        }
    }
}
