/*
*   .SYNOPSIS
*     Command to test the inbound EMail connector.
*   .DESCRIPTION
*     Connects to the configured mailbox with the given password.
*/

using Com.JalreNix.BE.EMail;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Util.Logging;
using System;
using System.Management.Automation;
using System.Security;

namespace Com.JalreNix.BE.PsModule
{
    /// <summary>
    /// Cmdlet that tests an IMAP login to the configured inbound mailbox with a password given on
    /// the command line. It loads the configuration and runs the license check in BeginProcessing.
    /// It warns when the connector is off but runs the test anyway. It builds a temporary
    /// credential from the configured user and the given password and asks the IMAP client factory
    /// to test it. An empty error string counts as success; any other result is thrown and becomes
    /// a terminating error. Nothing is saved.
    /// </summary>
    [Cmdlet(VerbsDiagnostic.Test, "DalvirenEMailInboundConnector")]
    public class TestASREMailInboundConnector : Cmdlet
    {
        /// <summary>
        /// Mandatory within its parameter set, so exactly one of the two password forms is always
        /// present.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "SecureString", HelpMessage = "Password to access the mailbox, as SecureString.")]
        public SecureString Password { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "ClearString", HelpMessage = "Password to access the mailbox, as clear string.")]
        public string ClearPassword { get; set; }

        private ConfigMgr _cfgMgr;

        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
            this.WriteVerbose("Loading current settings...");
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());
            this.WriteVerbose("Checking consistency...");
            var cfg = ConnectorHelper.GetEmailInConnector(_cfgMgr);
            ConnectorHelper.CheckLic(this, cfg);
        }

        protected override void ProcessRecord()
        {
            try
            {
                var cfg = ConnectorHelper.GetEmailInConnector(_cfgMgr);
                if (cfg.Active)
                {
                    WriteVerbose($"{cfg.DisplayName} is ON: {cfg.RT_DisplayValue}");
                }
                else
                {
                    // An inactive connector only causes a warning; the connection test still runs.
                    WriteWarning($"{cfg.DisplayName} is OFF!");
                }

                var target = $"{cfg.Host}:{cfg.Port} ({cfg.CredUser})";
                // The credential lives only for the test and is disposed by the using block; the
                // password comes from the parameters, not from stored data.
                using (var cred = new CItemImpl("", cfg.CredUser))
                {
                    WriteObject($"Testing: {target}...");
                    if (Password != null)
                    {
                        cred.Password = Password;
                    }
                    else if (ClearPassword != null)
                    {
                        cred.Password = DPUtils.StringToSecureString(ClearPassword);
                    }

                    var bucket = new CredBucket(cred);
                    // The factory is created with a null argument here, only to run the test.
                    ImapClientFactory imapCF = new ImapClientFactory(null);
                    // Test returns an error text; null or empty means success, and any other text
                    // is thrown so the shared catch turns it into a terminating error.
                    var error = imapCF.Test(cfg, bucket);
                    if (string.IsNullOrEmpty(error))
                    {
                        WriteObject($"{target} successful.");
                    }
                    else
                    {
                        throw new Exception(error);
                    }
                }
            }
            catch (Exception e)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(e));
            }

        }
    }
}
