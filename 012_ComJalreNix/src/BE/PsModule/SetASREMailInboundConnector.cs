/*
*   .SYNOPSIS
*     Command to modify settings of the inbound EMail connector.
*   .DESCRIPTION
*     Modification of specific configuration settings.
*/
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System;
using System.Management.Automation;
using System.Security;
using System.ServiceProcess;

namespace Com.JalreNix.BE.PsModule
{
    /// <summary>
    /// Cmdlet that changes the inbound IMAP connector. Only the parameters given are applied to the
    /// loaded entity, and EndProcessing saves once and may restart the service. The default
    /// parameter set, NoPassword, lets it run without any password. Password and ClearPassword are
    /// in separate parameter sets, so both cannot be given together.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "DalvirenEMailInboundConnector", DefaultParameterSetName = "NoPassword")]
    public class SetASREMailInboundConnector : Cmdlet
    {
        /// <summary>
        /// If both On and Off are given, Off is applied after On and wins.
        /// </summary>
        [Parameter(HelpMessage = "Set active, so emails will be received and processed.")]
        public SwitchParameter On { get; set; }

        [Parameter(HelpMessage = "Set inactive, so no emails will be received.")]
        public SwitchParameter Off { get; set; }

        [Parameter(Position = 0, HelpMessage = "IMAP Server (FQDN or IP address).")]
        public string Host { get; set; }

        /// <summary>
        /// Nullable, so an omitted port leaves the stored value alone and can be told apart from an
        /// explicit number.
        /// </summary>
        [Parameter(Position = 1, HelpMessage = "IMAP Port (default 143; 993 for IMAPS).")]
        public int? Port { get; set; }

        /// <summary>
        /// The yes/no strings are turned into BoolOption values; an omitted parameter is null and
        /// changes nothing.
        /// </summary>
        [Parameter(HelpMessage = "Use SSL encryption.")]
        [ValidateSet("yes", "no")]
        public string UseSSL { get; set; }

        [Parameter(HelpMessage = "Mailbox account name.")]
        public string MailboxAccount { get; set; }

        /// <summary>
        /// Stored through ConnectorHelper, not on the connector entity.
        /// </summary>
        [Parameter(ParameterSetName = "SecureString", HelpMessage = "Password as SecureString.")]
        public SecureString Password { get; set; }

        [Parameter(ParameterSetName = "ClearString", HelpMessage = "Password as clear string.")]
        public string ClearPassword { get; set; }

        [Parameter(HelpMessage = "Keep idle connection without polling (IDLE).")]
        [ValidateSet("yes", "no")]
        public string UseIdle { get; set; }

        [Parameter(HelpMessage = "Restrict receiving to the INBOX subfolder 'SRIn'.")]
        [ValidateSet("yes", "no")]
        public string UseInFolder { get; set; }

        [Parameter(HelpMessage = "Move received emails to the SRDone subfolder (otherwise: delete all received emails).")]
        [ValidateSet("yes", "no")]
        public string UseDoneFolder { get; set; }

        [Parameter(HelpMessage = "Process emails only if the email subject specifies the name of an action (i.e., the action to start).")]
        [ValidateSet("yes", "no")]
        public string ActionFromSubject { get; set; }

        [Parameter(HelpMessage = "Process emails only if the email subject has a certain prefix.")]
        public string SubjectPrefix { get; set; }

        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }

        /// <summary>
        /// Loaded in BeginProcessing and written in EndProcessing, so changes from every
        /// ProcessRecord call are saved together.
        /// </summary>
        private ConfigMgr _cfgMgr;

        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
            this.WriteVerbose("Loading current settings...");
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());
            this.WriteVerbose("Checking consistency...");
            var cfg = ConnectorHelper.GetEmailInConnector(_cfgMgr);
            // The license check runs before ProcessRecord changes anything.
            ConnectorHelper.CheckLic(this, cfg);
        }

        protected override void ProcessRecord()
        {
            try
            {

                EmailInConnect cfg = ConnectorHelper.GetEmailInConnector(_cfgMgr);
                // Each setting below is applied only when its parameter was given; all others keep
                // their loaded values.
                if (On.IsPresent && On.ToBool())
                {
                    cfg.Active = true;
                    this.WriteVerbose($"Setting {cfg.DisplayName} ON...");
                }
                if (Off.IsPresent && Off.ToBool())
                {
                    cfg.Active = false;
                    this.WriteVerbose($"Setting {cfg.DisplayName} OFF...");
                }
                if (Host != null)
                {
                    cfg.Host = Host;
                    this.WriteVerbose($"Setting IMAP host:      {cfg.Host}");
                }
                if (Port.HasValue)
                {
                    cfg.Port = Port.Value;
                    this.WriteVerbose($"Setting IMAP IP port:   {cfg.Port}");
                }
                // Only a BoolOption with HasValue changes the setting, so an omitted UseSSL leaves
                // the SSL mode alone.
                BoolOption sslOption = BoolOption.Create(UseSSL);
                if (sslOption.HasValue)
                {
                    cfg.UseSSL = sslOption.Value;
                    this.WriteVerbose($"Setting SSL mode:       {(cfg.UseSSL ? "SSL" : "plain")}");
                }
                if (MailboxAccount != null)
                {
                    cfg.CredUser = MailboxAccount;
                    this.WriteVerbose($"Setting mailbox:        {cfg.CredUser}");
                }
                if (Password != null)
                {
                    this.WriteVerbose("Setting password...");
                    // A SecureString is used as is; otherwise a clear password is converted to a
                    // SecureString before the same call, and the SecureString wins if both were
                    // somehow set.
                    ConnectorHelper.SetEINData(Password);
                }
                else if (ClearPassword != null)
                {
                    this.WriteVerbose("Setting password...");
                    ConnectorHelper.SetEINData(DPUtils.StringToSecureString(ClearPassword));
                }
                BoolOption useIdleOption = BoolOption.Create(UseIdle);
                if (useIdleOption.HasValue)
                {
                    // "yes" stores the IDLE default minutes from AppStrings and "no" stores 0,
                    // which the Get cmdlet shows as IDLE off.
                    cfg.IdleMinutes = useIdleOption.Value ? AppStrings.IMAPIdleDefault : 0;
                    this.WriteVerbose($"Setting IMAP IDLE:      {useIdleOption.YesNoValue}");
                }
                BoolOption useInFolder = BoolOption.Create(UseInFolder);
                if (useInFolder.HasValue)
                {
                    // "no" stores an empty folder name, meaning the INBOX root itself.
                    cfg.InFolder = useInFolder.Value ? AppStrings.IMAPInStringDefault : "";
                    this.WriteVerbose($"Setting IN folder:      {(useInFolder.Value ? cfg.InFolder : "INBOX")}");
                }
                BoolOption useDoneFolder = BoolOption.Create(UseDoneFolder);
                if (useDoneFolder.HasValue)
                {
                    // "no" stores an empty name, which the Get cmdlet shows as deleting received
                    // emails.
                    cfg.DoneFolder = useDoneFolder.Value ? AppStrings.IMAPDoneStringDefault : "";
                    this.WriteVerbose($"Setting DONE folder:    {(useDoneFolder.Value ? cfg.DoneFolder : "delete")}");
                }

                BoolOption actionOption = BoolOption.Create(ActionFromSubject);
                if (actionOption.HasValue)
                {
                    cfg.ActionFromSubject = actionOption.Value;
                    this.WriteVerbose($"Setting subject filter: {(actionOption.Value ? "= action name" : actionOption.OnOffValue)}");
                }
                if (SubjectPrefix != null)
                {
                    cfg.InMarker = SubjectPrefix;
                    this.WriteVerbose($"Setting subject prefix: {cfg.InMarker}");
                }

                // Derived properties are recomputed after all changes, so the status message below
                // reflects the new values.
                cfg.SetComputedProps();
                // The true flag is passed on every write; the Get cmdlets pass false.
                WriteObject(ConnectorHelper.StatusMessage(cfg, true));
            }
            catch (Exception e)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(e));
            }
        }

        /// <summary>
        /// PowerShell does not call EndProcessing after a terminating error, so a failed
        /// ProcessRecord leaves the file unchanged.
        /// </summary>
        protected override void EndProcessing()
        {
            if (_cfgMgr != null) { _cfgMgr.SaveConfig(); }
            // The Restart switch decides whether the service is restarted; the warning flag is
            // passed as true.
            DALVIRENModule.EndProcessWithRestart(this, Restart, /*bWriteWarning*/true, false);
        }
    }
}
