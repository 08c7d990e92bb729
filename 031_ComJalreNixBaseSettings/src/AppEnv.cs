/*
 * Reads and writes application settings through an IINI store and derives the application's folder
 * layout from them. Settings live in the General, Test and Logging sections; the private
 * SetOrClear helpers remove a key instead of storing an empty or default value, so an absent key
 * always means "use the default". Folder getters build on each other (data folder → app data base
 * → local or roaming data → engines, repos, logs, staging and so on) and re-read the store on
 * every call. Only the script manager folder and the three static mode flags are captured once, in
 * the constructor.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System.Text.RegularExpressions;
using Com.JalreNix.Util.INI;

namespace Com.JalreNix.Base.Settings
{
    public class AppEnv
    {
        /// <summary>
        /// Settings store used by every getter and setter; assigned first in the constructor
        /// because the cached folder lookup below already reads it.
        /// </summary>
        IINI _INI;
        /// <summary>
        /// Filled once by the constructor; later SetScriptMgrFolder calls change the stored setting
        /// but not this value, so a new AppEnv is needed to see them.
        /// </summary>
        string _CachedScriptMgrFolder;

        // USE THESE SPECIAL FUNCTIONS TO READ REGISTRY!  Example: AppEnv.DebugMode 
        private readonly bool ArchiveVersionsDefault = true;
        public AppEnv(IINI ini)
        {
            _INI = ini;
            // Walks the full data-folder chain (GetDataFolder, then the ScriptMgr setting), so
            // _INI must already be set here.
            _CachedScriptMgrFolder = __GetRegScriptMgrFolder();

            // Cached values
            DebugMode = GetDebugMode();
            // The mode flags are static, so each new AppEnv overwrites the values set by any
            // earlier instance; the last one constructed wins.
            SlaveMode = GetSlaveMode();
            ConfigMode = GetConfigMode();
        }
        /// <summary>
        /// Static snapshot of the Test-section flag taken at construction; GetDebugMode re-reads
        /// the store if a live value is needed.
        /// </summary>
        public static bool DebugMode { get; private set; }
        public static bool SlaveMode { get; private set; }
        public static bool ConfigMode { get; private set; }

        /// <summary>
        /// Unlike the three flags above, this one has a public setter and is never assigned from
        /// the settings store in this class.
        /// </summary>
        public static bool RegTestMode { get; set; }

        public IINI INI { get { return _INI; } }


        // Basic INI "Set" and "Clear" functions 
        public bool SetOrClearRegString(string regkey, string value, string section = null)
        {
            if (section == null)
                section = AppStrings.INI.General.Section;

            Log.DALVIREN.InfoFormat("New '{0}' registry setting '{1}': {2}", section, regkey, value);
            // A null or empty value removes the key rather than storing an empty string; the
            // method returns true whether it writes or removes.
            if (!string.IsNullOrEmpty(value))
                _INI.SetString(section, regkey, value);
            else
                _INI.RemoveValue(section, regkey);
            return true;
        }

        private void SetOrClearRegBool(string regkey, bool value, bool defaultvalue, string section = null)
        {
            if (section == null)
                section = AppStrings.INI.General.Section;

            Log.DALVIREN.InfoFormat("New '{0}' registry setting '{1}': {2}", section, regkey, value);
            // Storing only non-default values keeps the file minimal: setting a value equal to
            // defaultvalue removes the key, and later reads fall back to the getter's own default.
            if(value != defaultvalue)
                _INI.SetBool(section, regkey, value);
            else 
                _INI.RemoveValue(section, regkey);
        }

        private void SetOrClearRegLong(string regkey, long value, long defaultvalue, string section = null)
        {
            if (section == null)
                section = AppStrings.INI.General.Section;

            Log.DALVIREN.InfoFormat("New '{0}' registry setting '{1}': {2}", section, regkey, value);
            // Same rule as the bool helper: a value equal to defaultvalue is removed, not written.
            if(value != defaultvalue)
                _INI.SetLong(section, regkey, value);
            else 
                _INI.RemoveValue(section, regkey);
        }

        // Special Boolean Getter Functions
        public bool GetTestFlag(string name, bool def = false)
        {
            // Reads from the Test section and logs only when the flag is on, so an enabled test
            // mode is visible in the log.
            bool val = _INI.GetBool(AppStrings.INI.Test.Section, name, def);
            if (val)
                Log.DALVIREN.InfoFormat("'{0}' mode is ON.", name);
            return val;
        }

        public bool GetDebugMode() { return GetTestFlag(AppStrings.INI.Test.DebugMode); }
        private bool GetSlaveMode() { return GetTestFlag(AppStrings.INI.Test.SlaveMode); }
        public bool GetConfigMode() { return GetTestFlag(AppStrings.INI.Test.ConfigMode); }

        public long GetInitWaitTime()
        {
            // Defaults to 0; only a positive value is reported as an active test setting.
            long waitTime = _INI.GetLong(AppStrings.INI.Test.Section, AppStrings.INI.Test.InitSplash, 0);
            if (waitTime > 0)
                Log.DALVIREN.Info("InitSplash Initial wait time test setting ON.");

            return waitTime;
        }

        public bool GetLicensedUserMode()
        {
            // Off by default; enabling it is logged each time it is read.
            bool val = _INI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.LicUserMode, false);
            if (val)
                Log.DALVIREN.Info("Forcing licensed user to normalized case.");

            return val;
        }

        /// <summary>
        /// Writes the value even when false, unlike the SetOrClear helpers, so the key stays
        /// present after being turned off.
        /// </summary>
        public bool SetLicensedUserMode(bool forceNormalize) { return _INI.SetBool(AppStrings.INI.General.Section, AppStrings.INI.General.LicUserMode, forceNormalize); }

        public int GetMaxOperatorReports()
        {
            // Stored as long and narrowed to int.
            long val = _INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.OpHistoryNum, AppStrings.OpHistoryNumDefault);
            return (int)val;
        }

        public int GetScriptReloadIntervalMins()
        {
            int defMins = AppStrings.ScriptReloadIntervalOFF;
            defMins = AppStrings.ScriptReloadIntervalMins;
            // The value finally used as the default is ScriptReloadIntervalMins.
            return (int)_INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.ScriptReload, defMins);
        }
        /// <summary>
        /// The stored value is clamped into the range PSEnginesDefault..PSEnginesMax, so the
        /// default is also the minimum; a stored value below it reads as the default.
        /// </summary>
        public int GetPSEngines()
        {
            long val = _INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.PSEngines, AppStrings.PSEnginesDefault);
            if(val < AppStrings.PSEnginesDefault)
                val = AppStrings.PSEnginesDefault;
            if(val > AppStrings.PSEnginesMax)
                val = AppStrings.PSEnginesMax;
            
            return (int)val;
        }

        public int SetPSEngines(int engines)
        {
            if(engines < AppStrings.PSEnginesDefault)
                engines = AppStrings.PSEnginesDefault;
            if(engines > AppStrings.PSEnginesMax)
                engines = AppStrings.PSEnginesMax;
            // After the same clamping as the getter, a value equal to PSEnginesDefault removes the
            // key; for example passing anything at or below the default clears the setting.
            SetOrClearRegLong(AppStrings.INI.General.PSEngines, engines, AppStrings.PSEnginesDefault);
            // Returns the value read back through the getter, not the clamped argument.
            return GetPSEngines();
        }

        // PORTAL PROXY SETTINGS 
        public string GetInternetProxy()
        {
            // Returns null when no proxy is stored.
            string value = _INI.GetString(AppStrings.INI.General.Section, AppStrings.INI.General.InternetProxy, null);
            return value;
        }

        public string SetInternetProxy(string newvalue)
        {
            char[] charsToTrim = {'\'', '"', ' ', '\t'};
            // Strips quotes, spaces and tabs from both ends, so "'proxy:8080'" becomes proxy:8080;
            // if nothing remains the key is removed. newvalue must not be null.
            string value = newvalue.Trim(charsToTrim);
            SetOrClearRegString(AppStrings.INI.General.InternetProxy, value);
            return value;
        }

        public string SetInternetProxy(string server, ushort port)
        {
            char[] charsToTrim = {'\'', '"', ' ', '\t'};

            string fixedServer = server.Trim(charsToTrim);
            // The result always contains a colon and the port, so this overload always writes the
            // key and never clears it.
            string value = $"{fixedServer}:{port}";
            SetOrClearRegString(AppStrings.INI.General.InternetProxy, value);
            return value;
        }

        public bool GetLicenseProxyUpdated()
        {
            return _INI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.InternetProxyUpdated, false);
        }

        public bool SetLicenseProxyUpdated()
        {
            return _INI.SetBool(AppStrings.INI.General.Section, AppStrings.INI.General.InternetProxyUpdated, true);
        }

        public void ClearLicenseProxyUpdated()
        {
            _INI.RemoveValue(AppStrings.INI.General.Section, AppStrings.INI.General.InternetProxyUpdated);
        }

        public bool CheckHKLMProxy()
        {
            // Defaults to true when the key is absent.
            bool checkPerUser = _INI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.HKLMProxy, true);
            return checkPerUser;
        }

        // PORTAL SERVER Port Nuber / SSL Presence
        public int GetIPPort()
        {
            return (int)_INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.IPPort, AppStrings.DefaultIPPort);
        }
        
        public bool UseSSL()
        {
            return _INI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.UseSSL, AppStrings.DefaultSSL);
        }

        // PORTAL HOST 
        public string ServerHost()
        {
            return _INI.GetString(AppStrings.INI.General.Section, AppStrings.INI.General.ServerHost, AppStrings.DefaultServerHost);
        }

        // UI HOST 
        public string UIHost()
        {
            // Fallback order: the UIHost setting, then ServerHost (which itself falls back to
            // DefaultServerHost), then DefaultUIHost if the result is still empty or is the
            // wildcard "*" or "+".
            string ui = _INI.GetString(AppStrings.INI.General.Section, AppStrings.INI.General.UIHost, "");
            if (string.IsNullOrEmpty(ui))
                ui = ServerHost();

            if (string.IsNullOrEmpty(ui) == true || ui == "*" || ui == "+")
                ui = AppStrings.DefaultUIHost;

            return ui;
        }

        // NEW - MAY REQUIRE HIGHER PRIVILEGES
        public bool SetIPPort(int value)
        {
            string key = AppStrings.INI.General.IPPort;
            Log.DALVIREN.InfoFormat("Set {0}: {1}", key, value);
            // Writes the value directly, even when it equals DefaultIPPort, so the key stays
            // present.
            return _INI.SetLong(AppStrings.INI.General.Section, key, value);
        }

        public IEnumerable<string> GetCorsOrigins()
        {
            // The stored comma-separated list is trimmed and split on ',' by StrHelper.
            string value = _INI.GetString(AppStrings.INI.General.Section, AppStrings.INI.General.CorsOrigins, "").Trim();
            return StrHelper.StringToColl(value, ',', true);
        }

        public void SetCorsOrigins(IEnumerable<string> origins = null)
        {
            // A null collection becomes an empty string, which SetOrClearRegString turns into
            // removal of the key.
            string value = (origins != null) ? StrHelper.CollToString(origins, ", ", false) : "";
            SetOrClearRegString(AppStrings.INI.General.CorsOrigins, value);
        }

        public string NormalizeCorsOrigin(string origin)
        {
            if (origin == null)
                return "";

            // Fix proper origin format
            origin = origin.Trim();
            if (origin.EndsWith("/", StringComparison.Ordinal)
                || origin.EndsWith(@"\", StringComparison.Ordinal))
            { 
                origin = origin.Substring(0, origin.Length - 1).Trim();
            }
            // Any whitespace left inside the origin makes it invalid, and the empty string signals
            // the rejection to the caller.
            if (Regex.IsMatch(origin, @"\s"))
            {
                return ""; // Fail!
            }
            return origin;
        }

        public string GetImportModulesRaw()
        {
            string value = _INI.GetString(AppStrings.INI.General.Section, AppStrings.INI.General.ImportModules, "");
            return value;
        }

        public IEnumerable<string> GetImportModules()
        {
            // Reads the same ImportModules key as GetImportModulesRaw, but as a collection.
            var scol = _INI.GetStringCollection(AppStrings.INI.General.Section, AppStrings.INI.General.ImportModules, true);
            return scol;
        }

        public string SetImportModules(string value)
        {
            // Splitting and rejoining normalizes the raw text to the same serialized form the
            // collection overload stores.
            var coll = StrHelper.StringToColl(value);
            return SetImportModules(coll.ToArray());
        }
        public string SetImportModules(IEnumerable<string> modules)
        {
            // Returns the serialized string that was stored; an empty result removes the key.
            string value = StrHelper.CollToString(modules);
            SetImportModulesRaw(value);
            return value;
        }

        public string NormalizeImportModule(string module)
        {
            // module must not be null; the trimmed text is then passed to StrHelper.FixString.
            return StrHelper.FixString(module.Trim());
        }

        public void SetImportModulesRaw(string value)
        {
            SetOrClearRegString(AppStrings.INI.General.ImportModules, value);
        }


        public bool WouldChangeImportModules(IEnumerable<string> modules)
        {
            // Uses the same serializer as SetImportModules so the comparison matches what would be
            // stored; the string comparison is ordinal and exact, so a different order or spelling
            // counts as a change.
            string serial = StrHelper.CollToString(modules);
            string current = GetImportModulesRaw();

            return !current.Equals(serial);
        }

        public bool GetArchiveVersions()
        {
            // Defaults to ArchiveVersionsDefault (true) when the key is absent.
            return _INI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.ArchiveVersions, ArchiveVersionsDefault);
        }
        public void SetArchiveVersions(bool changed)
        {
            // Because the default is true, only false is actually written; setting true removes
            // the key.
            SetOrClearRegBool(AppStrings.INI.General.ArchiveVersions, changed, ArchiveVersionsDefault);
        }

        public STSOptions GetSTSOptions()
        {
            // A fresh STSOptions is built on each call, and InitSTS runs before it is returned.
            var stso = new STSOptions(_INI);
            stso.InitSTS();

            return stso;
        }

        // PATH HANDLING //

        // internal setting is relative to basePath, or a default is used 
        private string _GetFolderWithDefault(string INIsetting, string basePath, string defaultSetting)
        {
            string folder = _INI.GetString(AppStrings.INI.General.Section, INIsetting, "");

            // Whitespace-only settings count as unset.
            if (!string.IsNullOrWhiteSpace(folder))
            {
                // Path.Combine returns the second path when it is rooted, so an absolute setting
                // replaces basePath; a relative one such as Logs under C:\App becomes C:\App\Logs.
                folder = Path.Combine(basePath, folder);
            }
            else
            {
                // With an empty basePath and empty default this returns an empty string, which
                // some callers use to detect that a setting is absent.
                folder = Path.Combine(basePath, defaultSetting);
            }
            Log.DALVIREN.DebugFormat("{0}: {1}", INIsetting, folder);

            return folder;
        }

        public string GetProductFolder()
        {
            string folder = _INI.GetString(AppStrings.INI.General.Section, AppStrings.INI.General.Product, "");

            if (string.IsNullOrWhiteSpace(folder))
            {
                // Without a Product setting the parent of the current working directory is used.
                DirectoryInfo info = new DirectoryInfo(Environment.CurrentDirectory);
                folder = info.Parent.FullName;
                Log.DALVIREN.WarnFormat("No Product Folder setting, using current folder parent {0}", folder);
            }
            else
            {
                Log.DALVIREN.DebugFormat("Product Folder: {0}", folder);
            }
            return folder;
        }

        public string GetCodeFolder()
        {
            // Shares the Product key with GetProductFolder, but appends CodeDir when it is set and
            // falls back to the current directory itself, not its parent.
            string folder = _INI.GetString(AppStrings.INI.General.Section, AppStrings.INI.General.Product, "");

            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = GetDynamicCodeFolder();
                Log.DALVIREN.WarnFormat("Code Folder: No Product Folder setting, using current folder {0}", folder);
            }
            else
            {
                folder = Path.Combine(folder, AppStrings.CodeDir);
                Log.DALVIREN.DebugFormat("Code Folder: {0}", folder);
            }
            return folder;
        }
        public string GetDynamicCodeFolder()
        {
            DirectoryInfo info = new DirectoryInfo(Environment.CurrentDirectory);
            return info.FullName;
        }

        /* Intended UI Host data behavior now (after moving install/product) */
        public string GetDataFolder()
        { 
            // Probes with empty base and default, so the result is non-empty only when the Data
            // setting is present and not whitespace.
            if(!string.IsNullOrEmpty(_GetFolderWithDefault(AppStrings.INI.General.Data, "", "")))
            {
                string productFolder = GetProductFolder();
                // A relative Data setting is resolved against the product folder.
                return _GetFolderWithDefault(AppStrings.INI.General.Data, productFolder, "");
            }
            // Without a Data setting, the ProgramData setting is used relative to
            // AppStrings.ProgramData, defaulting to ProgramDataDir.
            return _GetFolderWithDefault(AppStrings.INI.General.ProgramData, AppStrings.ProgramData, AppStrings.ProgramDataDir);
        }

        /// <summary>
        /// Base of the per-user folders; AppData is relative to GetDataFolder, defaulting to
        /// AppDataBaseDir.
        /// </summary>
        public string GetAppDataBaseFolder()
        {
            /*- Intended behavior, now that install/product is moved. -*/
            return _GetFolderWithDefault(AppStrings.INI.General.AppData, GetDataFolder(), AppStrings.AppDataBaseDir);
        }

        public string GetRoamingPassiveFolder()
        {
            return Path.Combine(GetAppDataBaseFolder(), AppStrings.AppDataSettingsDir);
        }


        public string GetRoamingDataFolder()
        {
            // A relative RoamingData setting is returned as it is, because the base path is empty.
            string folder = _GetFolderWithDefault(AppStrings.INI.General.RoamingData, "", ""); // No Default Otherwise
            if (string.IsNullOrEmpty(folder))
            {
                // Without the setting, roaming data lives in AppDataSettingsDir under the app data
                // base folder.
                folder = GetRoamingPassiveFolder();
            }
            return folder;
        }

        public string GetLocalDataFolder()
        {
            string userDataFolder = GetAppDataBaseFolder();
            return _GetFolderWithDefault(AppStrings.INI.General.LocalData, userDataFolder, AppStrings.AppDataLocalDir);
        }
        public string GetLicenseFolder()
        {
            // When the variant defines no license directory, the current working directory is used
            // and the License setting is ignored.
            if(string.IsNullOrEmpty(AppStrings.Variant.LicenseDir))
                return GetDynamicCodeFolder();

            string appDataFolder = GetAppDataBaseFolder();
            return _GetFolderWithDefault(AppStrings.INI.General.License, appDataFolder, AppStrings.Variant.LicenseDir);
        }
        public string GetEnginesFolder()
        {
            // Engines, like logs and result files, sit under the local data folder, which in turn
            // rests on the app data base and data folders.
            string localDataFolder = GetLocalDataFolder();
            return _GetFolderWithDefault(AppStrings.INI.General.Engines, localDataFolder, AppStrings.DefaultEnginesDir);
        }
        public string GetReposFolder()
        {
            // Repos, staging, queues and store all hang off the roaming data folder.
            string roamingDataFolder = GetRoamingDataFolder();
            return _GetFolderWithDefault(AppStrings.INI.General.Repos, roamingDataFolder, AppStrings.DefaultReposDir);
        }

        public string GetEntityXMLPath()
        {
            string entityFolder = GetReposFolder();
            // The Config setting names a file path, relative to the repos folder, defaulting to
            // DefaultConfigFile.
            return _GetFolderWithDefault(AppStrings.INI.General.Config, entityFolder, AppStrings.DefaultConfigFile);
        }

        public string GetEntityXMLSecondaryPath()
        {
            // The secondary and backup files are placed next to the main config file, wherever
            // that setting points.
            return Path.Combine(Path.GetDirectoryName(GetEntityXMLPath()), AppStrings.SecondaryConfigFile);
        }

        public string GetEntityXMLBackupPath()
        {
            return Path.Combine(Path.GetDirectoryName(GetEntityXMLPath()), AppStrings.ConfigFileBackup);
        }

        public string GetRepoModulesPath()
        {
            return Path.Combine(GetReposFolder(), AppStrings.ModulesDir);
        }

        public string GetScriptLibXMLPath()
        {
            return Path.Combine(GetRepoModulesPath(), AppStrings.ScriptLibExport);
        }

        public string GetChoicesPath()
        {
            // Both parameter paths are built under DefaultParamsDir in the roaming data folder.
            return Path.Combine(GetRoamingDataFolder(), AppStrings.DefaultParamsDir, AppStrings.DefaultChoicesDir);
        }

        public string GetQueryCachePath()
        {
            return Path.Combine(GetRoamingDataFolder(), AppStrings.DefaultParamsDir, AppStrings.DefaultQueryCache);
        }

        public bool IsResultFilesLocal()
        {
            // Only the presence of the ResultFiles key matters here, not its value.
            bool local = !this._INI.ExistKey(AppStrings.INI.General.Section, AppStrings.INI.General.ResultFiles);
            return local;
        }

        public int GetResultFilesAge()
        {
            return (int)_INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.ResultAge, AppStrings.INI.General.ResultAgeDefault);
        }

        public string GetResultFilesFolder()
        { 
            string localDataFolder = GetLocalDataFolder();
            // The ResultFiles key name also serves as the default folder name.
            return _GetFolderWithDefault(AppStrings.INI.General.ResultFiles, localDataFolder, AppStrings.INI.General.ResultFiles);
        }

        public string GetLocalResultFilesFolder()
        {
            // Ignores the ResultFiles setting and always uses the folder under local data.
            return System.IO.Path.Combine(GetLocalDataFolder(), AppStrings.INI.General.ResultFiles);
        }

        public string GetLocalSettingsFolder()
        {
            string settingsfolder = System.IO.Path.Combine(GetLocalDataFolder(), AppStrings.LocalSettingsDir);
            // The folder is not created here; if it is missing, the directory of the main config
            // file is returned instead.
            if (!Directory.Exists(settingsfolder))
            {
                string oldAddonPath = _GetOldAddonPath();
                Log.DALVIREN.WarnFormat("Expected LocalSettings path '{0}' does not exist - use old: {1}", settingsfolder, oldAddonPath);
                return oldAddonPath;
            }
            return settingsfolder;
        }
        public string GetEntityXMLAddonPath()
        {
            // An existing add-on file in the local settings folder is used as it is.
            string addonpath = Path.Combine(GetLocalSettingsFolder(), AppStrings.ConfigFileAddon);
            if (File.Exists(addonpath))
                return addonpath;

            // Move old file if necessary 
            string oldPath = Path.Combine(_GetOldAddonPath(), AppStrings.ConfigFileAddon);
            // Otherwise an add-on file left beside the main config file is moved over, so existing
            // settings are kept.
            if (File.Exists(oldPath))
            {
                try
                {
                    Log.DALVIREN.WarnFormat("{0} does not exist, try to move old one from '{1}'...", AppStrings.ConfigFileAddon, oldPath);
                    // Copying before deleting leaves the old file in place if the copy fails;
                    // overwrite is false, so an existing target makes the copy throw.
                    File.Copy(oldPath, addonpath, overwrite: false);
                    File.Delete(oldPath);
                }
                catch (Exception ex)
                {
                    // Failures are only logged; the new path is returned even if no file exists
                    // there.
                    Log.DALVIREN.WarnFormat(ex, "Exception moving old addon file to '{0}'", addonpath);
                }
            }
            return addonpath;
        }

        public string GetEntityXMLAddonBackupPath()
        {
            return Path.Combine(GetLocalSettingsFolder(), AppStrings.ConfigFileAddonBackup);
        }

        private string _GetOldAddonPath()
        {
            // The earlier location of the add-on files is the main config file's directory.
            return Path.GetDirectoryName(GetEntityXMLPath());
        }

        public string __GetRegScriptMgrFolder()
        {
            // ScriptMgr is resolved relative to the data folder, defaulting to DefaultSMgrDir.
            string scriptmgrFolder = GetDataFolder();
            return _GetFolderWithDefault(AppStrings.INI.General.ScriptMgr, scriptmgrFolder, AppStrings.DefaultSMgrDir);
        }

        public string GetScriptMgrFolder()
        {
            // Returns the value computed in the constructor, not the current setting.
            return _CachedScriptMgrFolder;
        }

        public bool SetScriptMgrFolder(string value)
        {
            string key = AppStrings.INI.General.ScriptMgr;
            Log.DALVIREN.InfoFormat("Setting {0}: {1}", key, value);
            // Writes even an empty value, unlike SetOrClearRegString.
            return _INI.SetString(AppStrings.INI.General.Section, key, value);
        }

        public string GetStagingFolder()
        {
            string roamingDataFolder = GetRoamingDataFolder();
            return _GetFolderWithDefault(AppStrings.INI.General.Staging, roamingDataFolder, AppStrings.DefaultStagingDir);
        }

        public string GetCheckoutFolder()
        {
            return Path.Combine(GetStagingFolder(), AppStrings.CheckoutDir);
        }

        public string GetVersionArchiveFolder()
        {
            return Path.Combine(GetStagingFolder(), AppStrings.ArchiveDir);
        }

        public string GetQueueFolder(string name)
        {
            string roamingDataFolder = GetRoamingDataFolder();
            // name must not be null, since Path.Combine throws on a null argument.
            string queueFolder = _GetFolderWithDefault(AppStrings.INI.General.Queues, roamingDataFolder, AppStrings.DefaultQueuesDir);
            return Path.Combine(queueFolder, name);
        }

        public string GetStoreFolder(string name = "")
        {
            string roamingDataFolder = GetRoamingDataFolder();
            string storeFolder = _GetFolderWithDefault(AppStrings.INI.General.Store, roamingDataFolder, AppStrings.DefaultStoreDir);
            // A null or empty name returns the store folder itself.
            if (name != null && name != "")
                return Path.Combine(storeFolder, name);
            else
                return storeFolder;
        }

        public string GetLogFolder()
        {
            string localDataFolder = GetLocalDataFolder();
            return _GetFolderWithDefault(AppStrings.INI.General.Log, localDataFolder, AppStrings.DefaultLogDir);
        }

        public bool IsLogEnabled()
        {
            // Logging counts as enabled when the key is absent.
            return _INI.GetBool(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.Enabled, true);
        }

        public long GetLogType()
        {
            // Defaults to 1 when the key is absent.
            return _INI.GetLong(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.Logger, 1);
        }

        public long GetKeepLogs()
        {
            return _INI.GetLong(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.KeepLogs, AppStrings.LogFileCountDefault);
        }

        public void SetKeepLogs(long keepLogs)
        {
            Log.DALVIREN.InfoFormat("New Logging registry setting 'KeepLogs': {0}", keepLogs);
            // Negative counts become 0.
            if (keepLogs <= 0)
                keepLogs = 0;
            // The default passed here is 0, so a count of 0 removes the key, after which
            // GetKeepLogs returns LogFileCountDefault; for example SetKeepLogs(-3) behaves like
            // clearing the setting.
            SetOrClearRegLong(AppStrings.INI.Logging.KeepLogs, keepLogs, 0, AppStrings.INI.Logging.Section);
        }

        public void SetLogLevels()
        {
            // -1 marks an unset level; any stored value of 0 or more is cast to Log.Level.
            long logLevel = _INI.GetLong(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.LogLevel, -1);
            // Modules with override value, or one by one
            if (logLevel >= 0)
                Log.SetLogLevel((Log.Level)logLevel);
            else if (IsLogEnabled())
                Log.SetLogLevel(Log.Level.Info);

            // The general level is applied first, then WebAPI is lowered to Warn, and each module
            // override below is applied afterwards so it wins; a WebAPILogLevel setting therefore
            // replaces this Warn.
            Log.WebAPI.SetLogLevel(Log.Level.Warn);  // Always set to Warn for verbose modules
            logLevel = _INI.GetLong(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.UtilLogLevel, -1);
            // Each module key is optional and leaves the module's current level unchanged when
            // absent.
            if (logLevel >= 0)
                Log.Util.SetLogLevel((Log.Level)logLevel);

            logLevel = _INI.GetLong(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.DALVIRENLogLevel, -1);
            if (logLevel >= 0)
                Log.DALVIREN.SetLogLevel((Log.Level)logLevel);
            logLevel = _INI.GetLong(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.JobOLogLevel, -1);
            if (logLevel >= 0)
                Log.JobO.SetLogLevel((Log.Level)logLevel);
            logLevel = _INI.GetLong(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.WebAPILogLevel, -1);
            if (logLevel >= 0)
                Log.WebAPI.SetLogLevel((Log.Level)logLevel);
            logLevel = _INI.GetLong(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.ODataLogLevel, -1);
            if (logLevel >= 0)
                Log.OData.SetLogLevel((Log.Level)logLevel);
            logLevel = _INI.GetLong(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.FrmWrkLogLevel, -1);
            if (logLevel >= 0)
                Log.FrmWrk.SetLogLevel((Log.Level)logLevel);
        }
    }
}
