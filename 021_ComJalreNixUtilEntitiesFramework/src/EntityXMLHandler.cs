using System;
using System.IO;
using System.Text;

using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Entities.Framework
{
    /// <summary>
    /// Holds an entity context that lives in an EntityXML file (primary), optionally with a
    /// secondary file that is used when the primary can't be loaded.
    /// </summary>
    public class EntityXMLHandler : IEntitiesHandler
    {
        private readonly IEntityXMLStreamProvider _Provider;
        private readonly string _Primary;
        private readonly string _Secondary;
        private readonly Version _AppVersion;
        private readonly string _Name;

        internal EntityContext _CTX { get; private set; }

        /// <summary>Handler for a context already in memory, saved to path.</summary>
        public EntityXMLHandler(EntityContext ctx, IEntityXMLStreamProvider provider, string path, Version appVersion, string name = "")
        {
            _CTX = ctx;
            _Provider = provider;
            _Primary = path;
            _Secondary = "";
            _AppVersion = appVersion;
            _Name = string.IsNullOrEmpty(name) ? path : name;
        }

        /// <summary>
        /// Loads path; if that fails and a secondary file is given, loads that one instead
        /// (IsLoadedFromSecondary). Throws if nothing can be loaded.
        /// </summary>
        public EntityXMLHandler(ISchemaRegistry registry, IEntityXMLStreamProvider provider, string path, string secondary, Version appVersion)
        {
            _Provider = provider;
            _Primary = path;
            _Secondary = secondary ?? "";
            _AppVersion = appVersion;
            _Name = path;
            try
            {
                _CTX = LoadEntityXML(provider, path, registry);
            }
            catch (Exception e) when (!string.IsNullOrEmpty(_Secondary))
            {
                Log.FrmWrk.Warn(e, "Failed to load EntityXML '" + path + "' - loading secondary '" + _Secondary + "'.");
                _CTX = LoadEntityXML(provider, _Secondary, registry);
                IsLoadedFromSecondary = true;
            }
        }

        public static EntityContext LoadEntityXML(IEntityXMLStreamProvider provider, string path, ISchemaRegistry registry)
        {
            var ctx = new EntityContext(registry);
            var ser = new SerializerXML(path);
            using (TextReader reader = provider.GetEntityXMLStreamToRead(path))
            {
                ser.Open();
                ser.LoadEntities(ctx, reader);
                ser.Close();
            }
            return ctx;
        }

        /// <summary>
        /// Writes ctx to path and returns the number of entities written. The XML is built in
        /// memory first, so a failure while serializing leaves the file as it was.
        /// </summary>
        public static int SaveEntityXML(EntityContext ctx, IEntityXMLStreamProvider provider, string path, bool writePublishedOnly = true)
        {
            var ser = new SerializerXML(path);
            var sb = new StringBuilder();
            int count;
            using (var sw = new StringWriter(sb))
            {
                ser.Open();
                count = ser.SaveEntities(ctx, sw, writePublishedOnly);
                ser.Close();
            }
            sb.Replace("encoding=\"utf-16\"", "encoding=\"utf-8\"", 0, Math.Min(sb.Length, 64));
            using (TextWriter writer = provider.GetEntityXMLStreamToWrite(path))
                writer.Write(sb.ToString());
            return count;
        }

        #region IEntitiesHandler
        public EntityContext GetCtx() { return _CTX; }

        /// <summary>
        /// Saves to the file the context was loaded from (the secondary one unless forcePrimary);
        /// -1 on error.
        /// </summary>
        public long SaveChanges(bool forcePrimary = false)
        {
            string path = (IsLoadedFromSecondary && !forcePrimary) ? _Secondary : _Primary;
            try
            {
                return SaveEntityXML(_CTX, _Provider, path);
            }
            catch (Exception e)
            {
                Log.FrmWrk.Error(e, "[" + _Name + "] Failed to save EntityXML: " + path);
                return -1;
            }
        }

        public bool IsLoadedFromSecondary { get; private set; }

        public bool IsInofficialBuild { get { return IsLoadedFromSecondary; } }

        public Version GetSchemaVersion()
        {
            var cfg = AppConfigHelper.ReadSchemaVersionCfg(_CTX);
            return cfg != null ? cfg.ReadAsVersion() : null;
        }

        /// <summary>The product version stamped into the context, else the one given to the handler.</summary>
        public Version GetAppVersion()
        {
            var cfg = AppConfigHelper.ReadCfg(_CTX, AppConfigHelper.APPCFG_TYPE_PRODUCTVERSION);
            return (cfg != null ? cfg.ReadAsVersion() : null) ?? _AppVersion;
        }

        public string GetProductName()
        {
            var cfg = AppConfigHelper.ReadProductNameCfg(_CTX);
            return cfg != null ? cfg.CfgValue1 : null;
        }
        #endregion IEntitiesHandler

        public Version SchemaVersion { get { return GetSchemaVersion(); } }

        /// <summary>Sets the schema version entry (created if missing) and returns the previous version.</summary>
        public Version SetSchemaUpdated(Version toVer)
        {
            var cfg = AppConfigHelper.ReadSchemaVersionCfg(_CTX);
            if (cfg == null)
            {
                cfg = _CTX.CreatePrivateEntity<AppConfig>();
                cfg.CfgType = AppConfigHelper.APPCFG_TYPE_SCHEMAVERSION;
                cfg.Publish();
            }
            return cfg.WriteAsVersion(toVer);
        }
    }
}
