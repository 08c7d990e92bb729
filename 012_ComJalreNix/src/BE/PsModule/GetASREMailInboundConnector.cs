/*
*   .SYNOPSIS
*     Output command to query settings of the inbound EMail connector.
*   .DESCRIPTION
*     Output of specific configuration settings.
*/
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System;
using System.Management.Automation;

namespace Com.JalreNix.BE.PsModule
{
    /// <summary>
    /// Cmdlet that shows the inbound IMAP connector settings. BeginProcessing sets up output,
    /// checks admin privileges and loads the configuration. ProcessRecord writes each setting as a
    /// verbose line and then outputs either the connector entity (with PassThru) or a status
    /// message. Nothing is saved, and any failure becomes a terminating error.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "DalvirenEMailInboundConnector")]
    public class GetASREMailInboundConnector : Cmdlet
    {
        [Parameter(HelpMessage = "Return a value object, instead of print string output.")]
        public SwitchParameter PassThru { get; set; }

        /// <summary>
        /// Loaded once per invocation and only read here.
        /// </summary>
        private ConfigMgr _cfgMgr;

        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
            this.WriteVerbose("Loading current settings...");
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());
        }

        protected override void ProcessRecord()
        {
            try
            {
                // Looks the connector up directly in the context, through the well-known ID
                // helper.
                EmailInConnect cfg = WellKnownIDs.GetEmailInConnector(_cfgMgr.Ctx);
                this.WriteVerbose($"{cfg.DisplayName} settings:");
                this.WriteVerbose($"  IMAP host:      {cfg.Host}");
                this.WriteVerbose($"  IMAP IP port:   {cfg.Port}");
                this.WriteVerbose($"  SSL mode:       {(cfg.UseSSL ? "SSL" : "plain")}");
                this.WriteVerbose($"  Mailbox:        {cfg.CredUser}");
                // IDLE is shown as yes only when IdleMinutes is above 0; the Set cmdlet stores 0
                // for "no".
                this.WriteVerbose($"  IMAP IDLE:      {BoolOption.Create(cfg.IdleMinutes > 0).YesNoValue}");
                // An empty InFolder means the INBOX root; a folder "X" is shown as "INBOX/X".
                this.WriteVerbose($"  IN folder:      {(!string.IsNullOrEmpty(cfg.InFolder) ? "INBOX/" + cfg.InFolder : "INBOX")}");
                // An empty DoneFolder is shown as "delete", which matches the Set cmdlet storing
                // "" when the done folder is turned off.
                this.WriteVerbose($"  DONE folder:    {(!string.IsNullOrEmpty(cfg.DoneFolder) ? "INBOX/" + cfg.DoneFolder : "delete")}");
                this.WriteVerbose($"  Subject filter: {(cfg.ActionFromSubject ? "= action name" : BoolOption.Off)}");
                this.WriteVerbose($"  Subject prefix: {cfg.InMarker}");
                // PassThru gives the entity itself for scripting; without it only the status text
                // is written.
                if (PassThru.IsPresent && PassThru.ToBool())
                {
                    WriteObject(cfg);
                }
                else
                {
                    WriteObject(ConnectorHelper.StatusMessage(cfg, false));
                }
            }
            catch (Exception e)
            {
                // Any error is wrapped in a module error record and stops the pipeline.
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(e));
            }
        }
    }
}
