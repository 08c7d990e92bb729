/*
 * Changes host-wide service settings from PowerShell, or prints a help text when no setting is
 * given. BeginProcessing checks admin rights and loads the configuration into a ConfigMgr.
 * ProcessRecord finds the LocalSettings entity and applies each given parameter, either by editing
 * that entity or through setters on the application environment. EndProcessing saves the
 * configuration only when a setting was requested, and passes the same flag to the restart logic.
 * Parameters left out keep their stored values.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.BE.PsModule
{
    #region SetDalvirenSettings-impl

    /// <summary>
    /// When none of the Set parameters is given, PowerShell selects the Help set and the cmdlet
    /// only prints help. Restart belongs to every set, so -Restart on its own also lands in Help.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "DalvirenSettings", DefaultParameterSetName = "Help")]
    public class SetDALVIRENSettings : PSCmdlet
    {
        /// <summary>
        /// Created in BeginProcessing. ProcessRecord edits the LocalSettings entity reached through
        /// its Ctx, and EndProcessing saves it.
        /// </summary>
        private ConfigMgr _cfgMgr = null;
        /// <summary>
        /// True for any call in the Set parameter set, even if individual values fail, because it
        /// is raised before any value is applied.
        /// </summary>
        private bool _changed = false;

        [Parameter(ParameterSetName = "Set", HelpMessage = "Scripts folder for JalreNix.")]
        public String ScriptLibraryPath { get; set; }

        /// <summary>
        /// Nullable, so that a parameter that was not given (null) can be told apart from an
        /// explicit value such as 0. KeepLogs uses the same pattern.
        /// </summary>
        [Parameter(ParameterSetName = "Set", HelpMessage = "Number of PowerShell Host Engines for parallel execution.")]
        public int? PSEngines { get; set; }

        [Parameter(ParameterSetName = "Set", HelpMessage = "Custom unique name for this JalreNix host (default is FQDN).")]
        public String InstanceName { get; set; }

        [Parameter(ParameterSetName = "Set", HelpMessage = "PowerShell Core install path for execution on PowerShell Core.")]
        public String PwshInstallPath { get; set; }

        [Parameter(ParameterSetName = "Set", HelpMessage = "JalreNix relative path to the SRX PowerShell Host binaries for PowerShell Core.")]
        public String SRXCoreHost { get; set; }

        [Parameter(ParameterSetName = "Set", HelpMessage = "Number of hourly logfiles to keep (mind disk space!).")]
        public byte? KeepLogs { get; set; }

        [Parameter(ParameterSetName = "Set", HelpMessage = "Archive ISE checked-in script files in a ProgramData folder.")]
        [ValidateSet("yes", "no")]
        public String ArchiveISECheckIn { get; set; }


        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }


        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);

            WriteVerbose("Loading current settings...");
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());
        }

        protected override void ProcessRecord()
        {
            try
            {
                // Looked up before the help branch, so a missing LocalSettings entity fails even a
                // plain help request.
                LocalSettings settings = _cfgMgr.Ctx.GetEntities<LocalSettings>(false).FirstOrDefault();
                if (settings == null)
                {
                    throw new Exception("No LocalSettings settings.");
                }


                // Returns without touching _changed, so EndProcessing neither saves nor reports a
                // change.
                if (ParameterSetName.Equals("Help"))
                {
                    RuntimeFeedback.InfoEvent("Available settings: ");
                    RuntimeFeedback.InfoEvent("ScriptLibraryPath - Scripts folder for JalreNix.");
                    RuntimeFeedback.InfoEvent("   The JalreNix Script Library is a folder on the JalreNix Service ");
                    RuntimeFeedback.InfoEvent("   host where JalreNix expects and manages your script files.");
                    RuntimeFeedback.InfoEvent("   JalreNix will monitor this folder (and subfolders) to detect any ");
                    RuntimeFeedback.InfoEvent("   changes, and will continuously reload new and changed script files.");
                    RuntimeFeedback.InfoEvent("   If you use e.g. Subversion or GIT, you can regularily check-out the");
                    RuntimeFeedback.InfoEvent("   current versions of your scripts into this folder.");
                    RuntimeFeedback.InfoEvent("PSEngines - Number of PowerShell processes used for execution in parallel (default {0}). ", AppStrings.PSEnginesDefault);
                    RuntimeFeedback.InfoEvent("   Additional execution requests are queued until an engine gets available.");
                    RuntimeFeedback.InfoEvent("InstanceName - Optional unique instance name for this JalreNix host (default is FQDN). ");
                    RuntimeFeedback.InfoEvent("PwshInstallPath - PowerShell Core install path to use for local execution on PowerShell Core. ");
                    RuntimeFeedback.InfoEvent("SRXCoreHost - JalreNix relative path to the SRX PowerShell Core Host binary (default '{0}'). ", AppStrings.RalroTro);
                    RuntimeFeedback.InfoEvent("KeepLogs - Number of hourly logfiles to keep (default {0}; mind disk space!). ", AppStrings.LogFileCountDefault);
                    RuntimeFeedback.InfoEvent("ArchiveISECheckIn - Write every script file that gets checked-in from the ");
                    RuntimeFeedback.InfoEvent("   ISE JalreNix AddOn into an archive folder in ProgramData (default true).");


                    RuntimeFeedback.InfoEvent("NOTE: All changes require a restart of the JalreNix Service to take effect!");
                    return;
                }

                _changed = true;


                if (ScriptLibraryPath != null && !String.IsNullOrEmpty(ScriptLibraryPath))
                {
                    // A missing folder is reported as a non-terminating error: the remaining
                    // settings are still applied and saved.
                    if (Directory.Exists(ScriptLibraryPath))
                    {
                        // SetScriptMgrFolder reports success as a bool. A false result produces
                        // only a warning, not an error.
                        if (DALVIRENModule.GetAppEnv().SetScriptMgrFolder(ScriptLibraryPath))
                        {
                            WriteVerbose("ScriptLibrary path successfully set to: " + ScriptLibraryPath);
                        }
                        else
                        {
                            WriteWarning(String.Format("Could not set ScriptLibrary path to: " + ScriptLibraryPath));
                        }
                    }
                    else
                    {
                        ErrorRecord error = new ErrorRecord(new DirectoryNotFoundException(String.Format("Path '{0}' does not exist.", ScriptLibraryPath)), "0x01", ErrorCategory.ObjectNotFound, ScriptLibraryPath);
                        WriteError(error);
                    }
                }

                if (PSEngines != null)
                {
                    // PSEngines, KeepLogs and ArchiveISECheckIn are applied through the
                    // application environment's setters. The three values below are written onto
                    // the LocalSettings entity and persisted by SaveConfig.
                    DALVIRENModule.GetAppEnv().SetPSEngines(PSEngines.Value);
                }

                if (InstanceName != null)
                {
                    // The value is trimmed, so an empty or blank value is stored as an empty
                    // string rather than ignored.
                    settings.SRInstanceName = InstanceName.Trim();
                }

                if (PwshInstallPath != null)
                {
                    settings.PwshInstallPath = PwshInstallPath.Trim();
                }

                if (SRXCoreHost != null)
                {
                    settings.SRXCoreHost = SRXCoreHost.Trim();
                }

                if (KeepLogs != null)
                {
                    long oldvalue = DALVIRENModule.GetAppEnv().GetKeepLogs();
                    // Only an increase warns. For example, raising the count from 24 to 48 kept
                    // files warns, while lowering it is applied without a message.
                    if (KeepLogs.Value > oldvalue)
                    {
                        WriteWarning(String.Format("Mind increasing disk space requirements in the log folder: {0}", DALVIRENModule.GetAppEnv().GetLogFolder()));
                    }

                    DALVIRENModule.GetAppEnv().SetKeepLogs(KeepLogs.Value);
                }

                // ValidateSet limits the input to yes or no. The setter runs only when BoolOption
                // reports that a value is present.
                BoolOption archiveIse = BoolOption.Create(ArchiveISECheckIn);
                if (archiveIse.HasValue)
                {
                    DALVIRENModule.GetAppEnv().SetArchiveVersions(archiveIse.Value);
                }
            }
            catch (Exception e)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(e));
            }
        }

        protected override void EndProcessing()
        {
            if (_changed && _cfgMgr != null)
            {
                // Saves only after a call in the Set parameter set, so the entity edits made in
                // ProcessRecord reach storage here and not earlier.
                _cfgMgr.SaveConfig();
            }

            // Passes the same flag, so a help-only call never reports a change to the restart
            // logic.
            DALVIRENModule.EndProcessWithRestart(this, Restart, _changed, false);
        }
    }

    #endregion
}
