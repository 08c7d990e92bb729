/*
*   .SYNOPSIS
*     Central point to handle the JalreNix configuration.
*   .DESCRIPTION
*     Convenience class for the PowerShell CmdLets to access the configuration.
*/
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Windows;
using System;
using System.IO;
using System.Management.Automation;

namespace Com.JalreNix.BE.PsModule
{
    /// <summary>
    /// Loads the add-on configuration once, in the constructor, and then gives the cmdlets access
    /// to its handler, its entity context and a save call.
    /// </summary>
    internal class ConfigMgr
    {
        /// <summary>
        /// Loading happens here, so a usable handler exists as soon as construction returns; only a
        /// failure while building the fresh default config can still throw out of the constructor.
        /// </summary>
        public ConfigMgr(AppEnv appEnv)
        {
            Handler = _LoadAddonConfig(appEnv);
        }

        public EntityXMLHandler Handler { get; private set; }

        /// <summary>
        /// Fetched from the handler on every access rather than cached, so it follows whatever
        /// context the handler currently holds.
        /// </summary>
        public EntityContext Ctx => Handler.GetCtx();

        /// <summary>
        /// Passes false to SaveChanges and returns its long result unchanged.
        /// </summary>
        public long SaveConfig()
        {
            return Handler.SaveChanges(false);
        }

        #region Setup JalreNix Model

        /// <summary>
        /// Builds the schema registry for all entities, then tags three schema properties with
        /// DYNTAGS.RUNTIME set to true.
        /// </summary>
        private static SchemaRegistry RegisterServerModel()
        {
            SchemaRegistry Registry = Generated.Register(false); //all entities
            IConnect.SchemaProperties.RT_NoLicense.SetTag(DYNTAGS.RUNTIME, true);
            EmailInConnect.SchemaProperties.RT_LicCount.SetTag(DYNTAGS.RUNTIME, true);
            SQLConnect.SchemaProperties.ConnectionString.SetTag(DYNTAGS.RUNTIME, true);
            return Registry;
        }

        // Load own add-on config XML
        private static EntityXMLHandler _LoadAddonConfig(AppEnv appEnv)
        {
            SchemaRegistry Registry = RegisterServerModel();

            string ProductUpper = AppStrings.ProductRaw;
            string ServiceId = AppStrings.Variant.ServiceName;
            
            EntityXMLHandler handler = _ReadAddonConfig(
                appEnv
                , Registry
                , AppStrings.Company
                , /*check upper*/ ProductUpper
                , ServiceId
                , /*schemaMajor*/ 1
                , /*schemaMinor*/ 0
                );
            // The out value is required by the call's signature.
            bool bPreExisting;
            // Guarantees a LocalSettings entity with id 1 exists, whether the config was loaded,
            // restored or newly created.
            handler.GetCtx().__GrantEntity<LocalSettings>(1L, out bPreExisting);
            // Runs only after the handler is loaded and checked, because the connectors are set up
            // inside its context.
            ConfigHelper.SetupBuiltInConnectors_Addon(appEnv, handler.GetCtx());
            return handler;
        }

        // Try to load the add-on config; fall back to the last known good backup, then to a new default config.
        private static EntityXMLHandler _ReadAddonConfig(
            AppEnv appEnv
            , ISchemaRegistry model
            , string company
            , string checkedproductname
            , string productname
            , int schemaMajor
            , int schemaMinor
            )
        {
            string path = appEnv.GetEntityXMLAddonPath();
            string lkgpath = appEnv.GetEntityXMLAddonBackupPath();

            Version ownVersion = WinHelper.GetVersion(true);

            EntityXMLHandler handler = null;
            try
            {
                // The backup is written only after loading and the product check both succeed, so
                // a config that fails either step never overwrites the last known good copy.
                handler = ConfigHelper.CreateHandlerAndLoadConfig(appEnv, model, path, "");
                ConfigHelper.CheckHandlerProduct(handler._CTX, path, checkedproductname, "JalreNixSvc");
                ConfigHelper.BackupConfig(handler, path, lkgpath);
            }
            catch (Exception e)
            {
                Log.DALVIREN.Error(e, "Failed to load add-on config XML: " + path);
                handler = null;
            }
            if (null == handler)
            {
                try
                {
                    Log.DALVIREN.Warn("!!!Recovering: Use last known good add-on config: " + lkgpath);
                    // Overwrites the main file with the backup, so the handler loads from the main
                    // path just as on the first attempt.
                    File.Copy(lkgpath, path, true);
                    handler = ConfigHelper.CreateHandlerAndLoadConfig(appEnv, model, path, "");
                    ConfigHelper.CheckHandlerProduct(handler._CTX, path, checkedproductname, "JalreNixSvc");
                }
                catch (Exception e)
                {
                    Log.DALVIREN.Warn(e, "Failed to use copy of last known good add-on config: " + lkgpath);
                    handler = null;
                }
            }
            // Reached when both the main file and the backup failed to load or failed the product
            // check.
            if (null == handler)
            {
                // recover with fresh new default data
                Log.DALVIREN.Warn("!!!Recovering: Create empty add-on config: " + path);
                EntityContext ctx = new EntityContext(model);
                ConfigHelper.GrantDefaultAppConfigs(ctx, company, checkedproductname, productname, schemaMajor, schemaMinor);
                // This last fallback has no catch, so an exception here leaves the method.
                handler = ConfigHelper.CreateHandlerAndNewConfig(ctx, path, ownVersion);
            }
            // Runs on all three paths, so the stamped version matches the running binary however
            // the config was obtained.
            ConfigHelper.VersionStamp(handler.GetCtx(), productname, ownVersion);
            var SchemaVersion = new Version(schemaMajor, schemaMinor);
            AppConfigHelper.VersionCompare versionCompare = AppConfigHelper.CompareVersion(SchemaVersion, handler.SchemaVersion);
            // A schema mismatch is only logged through a debug assertion; it is not thrown, and
            // loading continues.
            Log.DALVIREN.DbgAssertFormat(versionCompare is AppConfigHelper.VersionCompare.EQU, "Schema version is {0} - {1} expected. Update failed?", handler.SchemaVersion, SchemaVersion);
            // Filtering happens last, on the config that is finally returned.
            ConfigHelper.FilterConfig(handler.GetCtx());
            return handler;
        }

        #endregion
    }
}
