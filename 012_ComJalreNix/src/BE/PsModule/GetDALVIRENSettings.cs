/*
 * Builds a snapshot of the configuration from the application environment and from the first
 * LocalSettings entity, which is read through a ConfigMgr created in BeginProcessing.
 * ProcessRecord passes that entity to one of two static builders that gather the same values under
 * the same conditions: one returns labelled text lines, the other a Hashtable with short keys.
 * Optional local values appear only when set. The engine count and log count appear only when they
 * differ from their defaults, and archiving only when it is off. The version comes from the
 * assembly's file version attribute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Reflection;


using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Settings;



namespace Com.JalreNix.BE.PsModule
{
    /// <summary>
    /// Cmdlet Get-DalvirenSettings: prints the current configuration as labelled lines, or returns it as
    /// a hashtable when -AsObject is set.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "DalvirenSettings")]
    [OutputType(new Type[] { typeof(string[]) })]
    public class GetDALVIRENSettings : Cmdlet
    {
        // Created in BeginProcessing after the admin check, and ProcessRecord reads settings
        // through its Ctx.
        private ConfigMgr _cfgMgr;



        [Parameter(HelpMessage = "Return a value hashmap object, instead of print string output.")]
        public SwitchParameter AsObject { get; set; }


        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
            WriteVerbose("Loading current settings...");
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());
        }


        protected override void ProcessRecord()
        {
            // FirstOrDefault gives null when no LocalSettings entity exists, and both builders
            // then leave out the instance, pwsh path and core host entries.
            var local = _cfgMgr.Ctx.GetEntities<LocalSettings>().FirstOrDefault();

            if(AsObject.IsPresent && AsObject.ToBool())
            {
                var hash = GetSettingsHashtable(local);

                WriteObject(hash);

                return;

            }
            

            string[] stgs = GetSettings(local);

            // Enumerated, so each labelled line is written as a separate string.
            WriteObject(stgs, true);
        }


        private static Hashtable GetSettingsHashtable(LocalSettings local)
        {
            var version = GetDALVIRENVersion();
            var env = DALVIRENModule.GetAppEnv();
            var opt = env.GetSTSOptions();
            string srvc = _GeneralSettingsString(env, opt);
            string sts = _STSSettingsString(env, opt);
            int numEng = env.GetPSEngines();
            var numLog = env.GetKeepLogs();

            var hash = new Hashtable();
            hash.Add("Version", version.ToString());
            // "Uri" is added even when _GeneralSettingsString returned null, because Hashtable
            // accepts null values, while "STS" is added only when non-empty.
            hash.Add("Uri", srvc);

            if (!string.IsNullOrEmpty(sts))
                hash.Add("STS", sts);

            hash.Add("ScriptLibrary", DALVIRENModule.GetAppEnv().__GetRegScriptMgrFolder());

            if (local != null)
            {
                if (!string.IsNullOrEmpty(local.SRInstanceName))
                    hash.Add("InstanceName", local.SRInstanceName);

                if (!string.IsNullOrEmpty(local.PwshInstallPath))
                    hash.Add("PwshInstallPath", local.PwshInstallPath);

                if (!string.IsNullOrEmpty(local.SRXCoreHost))
                    hash.Add("SRXCoreHost", local.SRXCoreHost);
            }
            
            // If the engine count equals AppStrings.PSEnginesDefault, the key is left out, so the
            // hashtable shows only deviations from the default.
            if (numEng != AppStrings.PSEnginesDefault)
                hash.Add("PSEngines", numEng);

            hash.Add("UseModules", env.GetImportModulesRaw());

            if (numLog != AppStrings.LogFileCountDefault)
                hash.Add("KeepLogfiles", numLog);

            // The key appears only with the value false, and it is absent while archiving is on.
            if (!env.GetArchiveVersions())
                hash.Add("ArchiveScriptVersions", false);

            return hash;
        }



        public static string[] GetSettings(LocalSettings local)
        {
            var list = new List<string>();

            var version = GetDALVIRENVersion();
            var env = DALVIRENModule.GetAppEnv();
            var opt = env.GetSTSOptions();
            string srvc = _GeneralSettingsString(env, opt);
            string sts = _STSSettingsString(env, opt);
            int numEng = env.GetPSEngines();
            var numLog = env.GetKeepLogs();

            list.Add("JalreNix version:     " + version.ToString());
            list.Add("Service URI:              " + srvc);

            if (!string.IsNullOrEmpty(sts))
                list.Add("Service STS:              " + sts);

            list.Add("ScriptLibrary folder:     " + DALVIRENModule.GetAppEnv().__GetRegScriptMgrFolder());

            if (local != null)
            {
                if (!string.IsNullOrEmpty(local.SRInstanceName))
                    list.Add("JalreNix instance:    " + local.SRInstanceName);

                if (!string.IsNullOrEmpty(local.PwshInstallPath))
                    list.Add("PowerShell Core path:     " + local.PwshInstallPath);

                if (!string.IsNullOrEmpty(local.SRXCoreHost))
                    list.Add("JalreNix PSCore host: " + local.SRXCoreHost);
            }

            list.Add("Functions from Modules:   " + env.GetImportModulesRaw());

            if (numEng != AppStrings.PSEnginesDefault)
                list.Add("PS execution engines:     " + numEng.ToString());

            if (numLog != AppStrings.LogFileCountDefault)
                list.Add("Hourly logfiles kept:     " + numLog.ToString());

            if (!env.GetArchiveVersions())
                list.Add("Archive script versions:  disabled");


            return list.ToArray();
        }


        private static string _GeneralSettingsString(AppEnv appenv, STSOptions opt)
        {
            // The service URI is built with a null host, while the STS string uses UIHost. Both
            // are formatted as "uri: message", with AuthMsg given false for the service and true
            // for the STS.
            var srvc = Com.JalreNix.Base.Services.ConfigHelper.GetServiceODataUri(appenv, null);

            if (srvc != null)
                return string.Format("{0}: {1}", srvc.OriginalString, opt.AuthMsg(false));

            // Null when no service URI can be built, so the Uri line then shows an empty value.
            return null;
        }

        private static string _STSSettingsString(AppEnv env, STSOptions opt)
        {
            var host = env.UIHost();

            var stss = Com.JalreNix.Base.Services.ConfigHelper.GetSTSODataUri(opt, host);

            if (stss != null)
                return string.Format("{0}: {1}", stss.OriginalString, opt.AuthMsg(true));

            return null;
        }




        #region helper

        public static System.Version GetDALVIRENVersion()
        {
            var asm = Assembly.GetExecutingAssembly();

            var att = asm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true).FirstOrDefault() as AssemblyFileVersionAttribute;

            if (att != null)
                return new Version(att.Version);

            // Fallback used only when the assembly carries no file version attribute.
            return asm.GetName().Version;
        }

        #endregion
    }
}
