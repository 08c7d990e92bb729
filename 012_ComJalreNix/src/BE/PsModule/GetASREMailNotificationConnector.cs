/*
*   .SYNOPSIS
*     Output command to query settings of the outbound EMail connector.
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
    /// Cmdlet that shows the outbound SMTP notification connector settings. It loads the
    /// configuration in BeginProcessing after the output and admin checks. It writes the settings
    /// as verbose lines and outputs the entity or a status message depending on PassThru. Nothing
    /// is saved, and failures become terminating errors.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "DalvirenEMailNotificationConnector")]
    public class GetASREMailNotificationConnector : Cmdlet
    {
        [Parameter(HelpMessage = "Return a value object, instead of print string output.")]
        public SwitchParameter PassThru { get; set; }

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
                // Unlike the inbound Get cmdlet, the lookup goes through ConnectorHelper with the
                // whole ConfigMgr.
                EmailOutConnect cfg = ConnectorHelper.GetEmailOutConnector(_cfgMgr);
                this.WriteVerbose($"{cfg.DisplayName} settings:");
                this.WriteVerbose($"  SMTP host:      {cfg.Host}");
                this.WriteVerbose($"  SMTP IP port:   {cfg.Port}");
                this.WriteVerbose($"  TLS mode:       {(cfg.UseTLS ? "TLS" : "plain")}");
                // For an anonymous connection the account name is hidden and "(anonymous)" is
                // shown instead.
                this.WriteVerbose($"  MailboxAccount: {(cfg.Anonymous ? "(anonymous)" : cfg.CredUser)}");
                // When the mailbox credential is used as sender, the separate Sender value is not
                // shown.
                this.WriteVerbose($"  Email sender:   {(cfg.UseCredAsSender ? "= mailbox" : cfg.Sender)}");
                this.WriteVerbose($"  CCSender:       {BoolOption.Create(cfg.CCSender).YesNoValue}");
                // PassThru outputs the entity; otherwise the status text from ConnectorHelper is
                // written.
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
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(e));
            }
        }
    }
}
