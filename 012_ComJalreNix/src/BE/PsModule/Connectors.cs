/*
 * Provides PowerShell cmdlets that read, change and test two connectors in the application
 * configuration: outgoing email notification and the password server, which also has
 * CyberArk-specific options. Each cmdlet creates a ConfigMgr in BeginProcessing and keeps it in a
 * field. In ProcessRecord it fetches the connector through ConnectorHelper and applies only the
 * parameters actually supplied. The Set cmdlets then refresh computed properties, write a status
 * message, and in EndProcessing save the ConfigMgr and pass the optional restart to
 * DALVIRENModule. The Test cmdlet saves nothing and instead sends a test email through one of two
 * SMTP factories.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Management.Automation;
using System.ServiceProcess;
using System.Security.Principal;
using System.ComponentModel;
using System.Security;
using System.Management.Automation.Runspaces;
using System.Data;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.BE.EMail;
using Com.JalreNix.Util.LicProtector.LicenseWrapper;

namespace Com.JalreNix.BE.PsModule
{
    /// <summary>
    /// CMDLET Set-DalvirenEMailNotificationConnector
    /// </summary>

    [Cmdlet(VerbsCommon.Set, "DalvirenEMailNotificationConnector", DefaultParameterSetName = "NoPassword")]
    public class SetASREMailNotificationConnector : Cmdlet
    {
        /// <summary>
        /// Created in BeginProcessing and reused by ProcessRecord and EndProcessing, so the
        /// connector edited in ProcessRecord and the configuration saved in EndProcessing come from
        /// the same ConfigMgr instance.
        /// </summary>
        private ConfigMgr _cfgMgr;

        /// <summary>
        /// On and Off are plain switches in no parameter set of their own, so both can be given;
        /// ProcessRecord applies Off second, so Off wins.
        /// </summary>
        [Parameter(HelpMessage = "Set active, so email notifications will be sent.")]
        public SwitchParameter On { get; set; }
        [Parameter(HelpMessage = "Set inactive, so email notifications will be skipped.")]
        public SwitchParameter Off { get; set; }

        [Parameter(Position = 0, HelpMessage = "SMTP Server (FQDN or IP address).")]
        public String Host { get; set; }
        /// <summary>
        /// Nullable so that an omitted port leaves the stored value untouched; only a non-null
        /// value is copied into the connector.
        /// </summary>
        [Parameter(Position = 1, HelpMessage = "SMTP Port (default 25, 587 with STARTTLS).")]
        public int? Port { get; set; }
        /// <summary>
        /// Takes the text yes or no rather than a switch, so omitting it can be told apart from
        /// turning it off; the value is applied only when the BoolOption built from it reports
        /// HasValue.
        /// </summary>
        [Parameter(HelpMessage = "Use STARTTLS encryption (RFC 3207, 'SMTP Service Extension for Secure SMTP over Transport Layer Security').")]
        [ValidateSet("yes", "no")]
        public String UseTLS { get; set; }

        /// <summary>
        /// Null means not supplied; an explicit empty string switches the connector to anonymous
        /// logon and clears the stored account name.
        /// </summary>
        [Parameter(HelpMessage = "Mailbox logon account name (normally the email address; UPN for Windows/Exchange). Empty for anonymous logon.")]
        public String MailboxAccount { get; set; }
        /// <summary>
        /// Password and ClearPassword sit in separate parameter sets, so binding accepts at most
        /// one of them; the default set NoPassword carries neither and leaves the stored password
        /// as it is.
        /// </summary>
        [Parameter(ParameterSetName = "SecureString", HelpMessage = "Password as SecureString.")]
        public SecureString Password { get; set; }
        [Parameter(ParameterSetName = "ClearString", HelpMessage = "Password as clear string.")]
        public String ClearPassword { get; set; }

        [Parameter(HelpMessage = "The mailbox logon account name (-MailboxAccount) is the email address to be used as email Sender also (no explicit Sender setting required).")]
        [ValidateSet("yes", "no")]
        public String UseMailboxAsSender { get; set; }
        /// <summary>
        /// An explicit non-empty Sender turns mailbox-as-sender off in ProcessRecord, even when
        /// -UseMailboxAsSender yes is given in the same call.
        /// </summary>
        [Parameter(HelpMessage = "Sender and FROM email address of the generated notification emails, receiving user replies and system error bounces.")]
        public String Sender { get; set; }

        [Parameter(HelpMessage = "CC the email sender for every notification sent.")]
        [ValidateSet("yes", "no")]
        public String CCSender { get; set; }

        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }

        /// <summary>
        /// BeginProcessing
        /// </summary>

        protected override void BeginProcessing()
        {
            // Output setup and the admin check run before the configuration is loaded, so a caller
            // without admin rights fails before anything is read.
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);

            WriteVerbose("Loading current settings...");
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());

            WriteVerbose("Checking consistency...");
            // The connector is fetched here only for the license check; ProcessRecord fetches it
            // again from the same ConfigMgr before editing it.
            EmailOutConnect cfgCon = ConnectorHelper.GetEmailOutConnector(_cfgMgr); //(may throw)
            ConnectorHelper.CheckLic(this, cfgCon);
        }

        /// <summary>
        /// ProcessRecord
        /// </summary>

        protected override void ProcessRecord()
        {
            try {

                // Fetched again rather than kept from BeginProcessing; all edits below are made on
                // this object.
                EmailOutConnect cfgCon = ConnectorHelper.GetEmailOutConnector(_cfgMgr); //(may throw)

                // Connector on/off
                //
                if (On.IsPresent && On.ToBool())
                {
                    // Off is evaluated after this block, so -On -Off together leaves the connector
                    // inactive.
                    cfgCon.Active = true;
                    WriteVerbose(String.Format("Setting {0} ON...", cfgCon.DisplayName));
                }
                if (Off.IsPresent && Off.ToBool())
                {
                    cfgCon.Active = false;
                    WriteVerbose(String.Format("Setting {0} OFF...", cfgCon.DisplayName));
                }

                // Host/port settings
                //
                if (Host != null) {
                    WriteVerbose(String.Format("Setting SMTP host:      {0}", Host));
                    cfgCon.Host = Host;
                }
                if (Port != null) {
                    // The cast is valid only because of the null check above.
                    cfgCon.Port = (int)Port;
                    WriteVerbose(String.Format("Setting SMTP IP port:   {0}", cfgCon.Port));
                }
                // opt is reused for the three yes/no parameters in this method; each Create call
                // replaces the previous result before it is tested.
                Util.Util.BoolOption opt = Util.Util.BoolOption.Create(UseTLS);
                if (opt.HasValue) {
                    cfgCon.UseTLS = opt.Value;
                    WriteVerbose(String.Format("Setting TLS mode:       {0}", cfgCon.UseTLS ? "TLS" : "plain"));
                }

                // Logon account settings
                //
                if (MailboxAccount != null)
                {
                    // Example: -MailboxAccount '' gives Anonymous true and CredUser '';
                    // -MailboxAccount someuser gives Anonymous false and CredUser someuser.
                    cfgCon.Anonymous = String.IsNullOrEmpty(MailboxAccount);
                    cfgCon.CredUser = MailboxAccount;
                    WriteVerbose(String.Format("Setting logon account:  {0}", 
                        cfgCon.Anonymous ? "(anonymous)" : MailboxAccount));
                }
                if (Password != null)
                {
                    WriteVerbose("Setting password...");
                    // The password is handed to ConnectorHelper directly rather than assigned to
                    // cfgCon.
                    ConnectorHelper.SetEOUTData(Password);
                }
                else if (ClearPassword != null)
                {
                    WriteVerbose("Setting password...");
                    // Clear text is first converted to a SecureString so that both password
                    // parameter sets reach the same ConnectorHelper call.
                    ConnectorHelper.SetEOUTData(DPUtils.StringToSecureString(ClearPassword));
                }

                // Email sender settings
                //
                opt = Util.Util.BoolOption.Create(UseMailboxAsSender);
                if (opt.HasValue) {
                    // With no, the verbose line shows the label followed by empty text.
                    cfgCon.UseCredAsSender = opt.Value;
                    WriteVerbose(String.Format("Setting email sender:   {0}",
                        cfgCon.UseCredAsSender ? "= mailbox" : ""));
                }
                if (Sender != null) {
                    WriteVerbose(String.Format("Setting email sender:   {0}", Sender));
                    // This tests the value possibly just set from -UseMailboxAsSender, so yes
                    // together with a non-empty Sender ends with UseCredAsSender false; an empty
                    // Sender clears the stored sender without this reset.
                    if (cfgCon.UseCredAsSender && !String.IsNullOrEmpty(Sender)) {
                        WriteWarning("Setting an explicit email sender resets the -UseMailboxAsSender option to 'no'.");
                        cfgCon.UseCredAsSender = false;
                    }
                    cfgCon.Sender = Sender;
                }

                opt = Util.Util.BoolOption.Create(CCSender);
                if (opt.HasValue) {
                    cfgCon.CCSender = opt.Value;
                    WriteVerbose(String.Format("Setting CCSender:       {0}", opt.YesNoValue));
                }

                // Computed properties are refreshed after every edit so the status message written
                // next reflects the new values.
                cfgCon.SetComputedProps();
                WriteObject(ConnectorHelper.StatusMessage(cfgCon, true));

                // The hints below are written only for an active connector and change no settings.
                if (cfgCon.Active)
                {
                    // A default sender is in play only when there is neither an explicit sender
                    // nor a logon account; the warning text differs by whether mailbox-as-sender
                    // is still on.
                    if (String.IsNullOrEmpty(cfgCon.Sender) && cfgCon.Anonymous)
                    {
                        if (cfgCon.UseCredAsSender) {
                            WriteWarning("Neither a MailboxAccount for SMPT access, nor an explicit Sender mailaddress is specified: " +
                                "A default email address will be used as the notification email sender.");
                        }
                        else {
                            WriteWarning("A default email address will be used as the notification email sender. " +
                                "Use -Sender to specify an appropriate email sender mailaddress.");
                        }
                    }
                    // With a logon account but an explicit or empty sender, the sender address may
                    // not match the mailbox, so this hint suggests -UseMailboxAsSender.
                    if (!cfgCon.Anonymous && !cfgCon.UseCredAsSender) {
                        WriteWarning("Hint: Non-anonymous SMTP may require the email sender mailaddresses to match the mailbox. " +
                            "If your mailbox logon account (-MailboxAccount) is the mailbox email address, consider -UseMailboxAsSender.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the block, including the connector lookup, stops the pipeline
                // with an error record built by the module.
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }

        /// <summary>
        /// EndProcessing to attempt commit even while CTRL+C
        /// </summary>

        protected override void EndProcessing()
        {
            // _cfgMgr is null only if BeginProcessing failed before it was assigned.
            if (_cfgMgr != null)
            {
                // Saves the ConfigMgr the connector was taken from; this cmdlet tracks no changes,
                // so it always passes changed: true below, and the restart follows only the
                // Restart switch.
                _cfgMgr.SaveConfig();
            }
            DALVIRENModule.EndProcessWithRestart(this, Restart, changed: true, terminateOnErrors: false);
        }
    }


    /// <summary>
    /// CMDLET Test-DalvirenEMailNotificationConnector
    /// </summary>

    [Cmdlet(VerbsDiagnostic.Test, "DalvirenEMailNotificationConnector", DefaultParameterSetName = "Anonymous")]
    public class TestASREMailNotificationConnector : Cmdlet
    {
        /// <summary>
        /// Created in BeginProcessing and read in ProcessRecord; this cmdlet has no EndProcessing,
        /// so nothing is saved.
        /// </summary>
        private ConfigMgr _cfgMgr;

        /// <summary>
        /// Password and ClearPassword are mandatory only within their own parameter sets, while the
        /// default Anonymous set carries neither; a call without -Anonymous and without a password
        /// binds to that set with the switch absent.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "SecureString", HelpMessage = "Password to access the mailbox, as SecureString.")]
        public SecureString Password { get; set; }
        [Parameter(Mandatory = true, ParameterSetName = "ClearString", HelpMessage = "Password to access the mailbox, as clear string.")]
        public String ClearPassword { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Specify a test email recipient.")]
        public String Recipient { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Anonymous mailbox access, without a password.", ParameterSetName = "Anonymous")]
        public SwitchParameter Anonymous { get; set; }

        /// <summary>
        /// The .NET client is used whenever UseMailKitSMTP is absent, and only the MailKit path is
        /// given the protocol log stream.
        /// </summary>
        [Parameter(Mandatory = false, HelpMessage = "Use the .NET built-in SMTP client.")]
        public SwitchParameter UseDotNetSMTP { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Use the MailKit SMTP client.")]
        public SwitchParameter UseMailKitSMTP { get; set; }

        /// <summary>
        /// BeginProcessing
        /// </summary>

        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);

            WriteVerbose("Loading current settings...");
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());

            WriteVerbose("Checking consistency...");
            EmailOutConnect cfgCon = ConnectorHelper.GetEmailOutConnector(_cfgMgr); //(may throw)
            ConnectorHelper.CheckLic(this, cfgCon);
        }

        /// <summary>
        /// ProcessRecord
        /// </summary>

        protected override void ProcessRecord()
        {
            // Created outside the try block so the catch block can still write whatever protocol
            // log was captured before a failure.
            MemoryStream logStream = new MemoryStream();
            try
            {
                EmailOutConnect cfgCon = ConnectorHelper.GetEmailOutConnector(_cfgMgr); //(may throw)
                // An inactive connector is still tested; only a warning notes that it is off.
                if (cfgCon.Active) {
                    WriteVerbose(String.Format("{0} is ON: {1}", cfgCon.DisplayName, cfgCon.RT_DisplayValue));
                }
                else {
                    WriteWarning(String.Format("{0} is OFF!", cfgCon.DisplayName));
                }

                // Anonymous when the stored config says so, when -Anonymous is given, or when no
                // account is stored. Example: stored CredUser someuser, not anonymous, no
                // -Anonymous and no password parameter falls through to the ArgumentException
                // below.
                Boolean zAnonymous = cfgCon.Anonymous || Anonymous.IsPresent || String.IsNullOrEmpty(cfgCon.CredUser);
                // The credential item is disposed when the using block ends, after the test send
                // and the log output.
                using (CItemImpl item = new CItemImpl("", cfgCon.CredUser)) {
                    if (zAnonymous) {
                        // Anonymous access still gets an item, holding an empty password.
                        item.Password = DPUtils.StringToSecureString(""); //anon
                    }
                    else if (Password != null) {
                        item.Password = Password; //secure string
                    }
                    else if (ClearPassword != null) {
                        item.Password = DPUtils.StringToSecureString(ClearPassword); //convert clear string first
                    }
                    else {
                        // Reached only with a stored account and neither -Anonymous nor a
                        // password; the thrown exception becomes a terminating error in the catch
                        // block.
                        throw new ArgumentException(String.Format("Non-anonymous SMTP with mailbox account '{0}' " +
                            "requires the account password! Use the Password or the ClearPassword parameter.", cfgCon.CredUser));
                    }

                    String testOn = String.Format("'{0}:{1}' ({2})", cfgCon.Host, cfgCon.Port, zAnonymous ? "anonymous" : cfgCon.CredUser);
                    WriteObject(String.Format("Testing {0}...", testOn));

                    // The bucket is null only for the -Anonymous switch; when anonymity comes from
                    // the stored config or an empty account, a bucket with the empty password is
                    // still passed to the factory.
                    CredBucket bucket = Anonymous.IsPresent ? null : new CredBucket(item);

                    // Try send test mail (may throw) ...
                    //
                    SmtpClientFactory zSmtpMK;
                    String zResult;
                    if (UseMailKitSMTP.IsPresent)
                    {
                        // Only this factory receives logStream, which is later decoded and written
                        // as verbose output.
                        zSmtpMK = new SmtpClientFactory(null); //logService: null    
                        zResult = zSmtpMK.Test(cfgCon, bucket, Recipient, logStream);
                    }
                    else
                    {
                        SmtpDotNetFactory zSmtpdN = new SmtpDotNetFactory(null); //logService: null
                        zResult = zSmtpdN.Test(cfgCon, bucket, Recipient);
                    }

                    if (UseMailKitSMTP.IsPresent)
                    {
                        // Written on success too, so the verbose stream shows the captured
                        // exchange either way.
                        _WriteProtocolLog(logStream.ToArray());
                    }
                    WriteObject("...done: " + zResult);
                }
            }
            catch (Exception ex)
            {
                // The captured log is written before the terminating error, so it stays visible
                // when the send fails.
                if (UseMailKitSMTP.IsPresent)
                {
                    _WriteProtocolLog(logStream.ToArray());
                }
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }

        private void _WriteProtocolLog(byte[] buf)
        {
            // The buffer is decoded as UTF-8; an empty buffer produces no verbose line.
            String log = Encoding.UTF8.GetString(buf);
            if (!String.IsNullOrEmpty(log)) {
                WriteVerbose(log);
            }
        }
    }
    
    /// <summary>
    /// CMDLET Get-DalvirenPasswordServerConnector 
    /// </summary>

    [Cmdlet(VerbsCommon.Get, "DalvirenPasswordServerConnector")]
    public class GetDalvirenPasswordServerConnector : Cmdlet
    {
        /// <summary>
        /// Only read; this cmdlet has no EndProcessing and saves nothing.
        /// </summary>
        private ConfigMgr _cfgMgr;

        [Parameter(HelpMessage = "Return a value object, instead of print string output.")]
        public SwitchParameter PassThru { get; set; }

        /// <summary>
        /// BeginProcessing
        /// </summary>
        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);

            WriteVerbose("Loading current settings...");
            // Unlike the two Set cmdlets with a license check, this cmdlet only needs admin rights
            // to read the settings.
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());
        }

        /// <summary>
        /// ProcessRecord
        /// </summary>
        protected override void ProcessRecord()
        {
            try {

                PwdConnect cfgCon = ConnectorHelper.GetPwdConnector(_cfgMgr); //(may throw)

                // With API NONE every detail line is skipped and only the warning in the else
                // branch is written.
                if (cfgCon.PwdAPI != PwdServer.NONE)
                {
                    String pwdSvr = ConnectorHelper.PwdServerName(cfgCon.PwdAPI);
                    WriteVerbose(String.Format("{0} settings:", cfgCon.DisplayName));
                    WriteVerbose(String.Format("  API:            {0}", pwdSvr));
                    WriteVerbose(String.Format("  Host:           {0}", cfgCon.Host));
                    WriteVerbose(String.Format("  IP port:        {0}", cfgCon.Port));
                    // Optional values such as the URI segment and the user are listed only when
                    // non-empty.
                    if (!String.IsNullOrEmpty(cfgCon.WebInstance)) {
                        WriteVerbose(String.Format("  URI segment:    {0}", cfgCon.WebInstance));
                    }
                    if (!String.IsNullOrEmpty(cfgCon.CredUser)) {
                        WriteVerbose(String.Format("  PwdServer User: {0}", cfgCon.CredUser));
                    }

                    if (cfgCon.Opt_Impersonate) {
                        WriteVerbose("  Impersonate:    yes");
                    }
                    // HTTPS is listed only when it is off; the same condition also raises a
                    // warning further down.
                    if (!cfgCon.UseSSL) {
                        WriteVerbose("  HTTPS (SSL):    no");
                    }

                    if (cfgCon.PwdAPI == PwdServer.CyberArk)
                    {
                        WriteVerbose("CyberArk options: (Set-DalvirenCyberArkConnector cmdlet)");

                        // Without an Application ID the safe path is not shown at all, only the
                        // warning.
                        if (String.IsNullOrEmpty(cfgCon.Opt_AIMAppID)) {
                            WriteWarning("A CyberArk Application ID will be required to access the Central Certificate Provider API (use Set-DalvirenCyberArkConnector -AppID).");
                        }
                        else
                        {
                            WriteVerbose(String.Format("  Application ID: {0}", cfgCon.Opt_AIMAppID));
                            if (!String.IsNullOrEmpty(cfgCon.AIMPath)) {
                                WriteVerbose(String.Format("  Default Safe:   {0}", cfgCon.AIMPath));
                            }
                        }
                    }
                    
                    if (!cfgCon.UseSSL) {
                        WriteWarning("Consider using HTTPS for SSL encrypted password transfer (-UseSSL parameter)!");
                    }
                }
                else {
                    WriteWarning("No Password Server API selected (-API parameter) - Password Server Connector is OFF.");
                }

                // PassThru writes the connector object even when the API is NONE; without it, a
                // status text is written only for a selected API.
                if (PassThru.IsPresent && PassThru.ToBool())
                {
                    WriteObject(cfgCon);
                }
                else if (cfgCon.PwdAPI != PwdServer.NONE)
                {
                    WriteObject(ConnectorHelper.StatusMessage(cfgCon, false));
                }
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }
    }


    /// <summary>
    /// CMDLET Set-DalvirenPasswordServerConnector 
    /// </summary>
    
    [Cmdlet(VerbsCommon.Set, "DalvirenPasswordServerConnector", DefaultParameterSetName = "NoPassword")]
    public class SetDalvirenPasswordServerConnector : Cmdlet
    {
        /// <summary>
        /// Created in BeginProcessing and saved in EndProcessing after ProcessRecord edited the
        /// connector taken from it.
        /// </summary>
        private ConfigMgr _cfgMgr;

        [Parameter(Position = 0, HelpMessage = "Password Server Host (FQDN or IP address).")]
        public String Host { get; set; }

        [Parameter(Position = 1, HelpMessage = "Add an explicit Password Server port to the URL.")]
        public int? Port { get; set; }

        [Parameter(HelpMessage = "Use SSL encryption (HTTPS) (recommended default).")]
        [ValidateSet("yes", "no")]
        public String UseSSL { get; set; }

        /// <summary>
        /// Null leaves the stored segment; blank input resets it to the default and a bare slash
        /// marks an explicitly empty segment, as handled in ProcessRecord.
        /// </summary>
        [Parameter(HelpMessage = "Option: Non-default IIS application URI segment of the Password Server root.")]
        public String WebInstance { get; set; }

        [Parameter(HelpMessage = "Password Server access user account name.")]
        public String User { get; set; }

        [Parameter(ParameterSetName = "SecureString", HelpMessage = "Password Server access password as SecureString.")]
        public SecureString Password { get; set; }
        [Parameter(ParameterSetName = "ClearString", HelpMessage = "Password Server access password as clear string.")]
        public String ClearPassword { get; set; }
    
        /// <summary>
        /// The allowed display names are mapped to a PwdServer value by
        /// ConnectorHelper.PwdServerKind; NONE also switches the connector off.
        /// </summary>
        [Parameter(Position = 2, HelpMessage = "Password Server API to connect to.")]
        [ValidateSet("Pleasant Password Server (APIv4)", "Thycotic Secret Server", "Thycotic (WINIntegrated)",
            "CyberArk AIM API", "Passwordstate (WINIntegrated)", "NONE")]
        public String API { get; set; }

        [Parameter(HelpMessage = "Optional: Try impersonation (consider for Windows Integrated access).")]
        [ValidateSet("yes", "no")]
        public String OptImpersonate { get; set; }

        [Parameter(HelpMessage = "Set active, so password retrieval will be enabled.")]
        public SwitchParameter On { get; set; }
        [Parameter(HelpMessage = "Set inactive, so password retrieval will be skipped.")]
        public SwitchParameter Off { get; set; }

        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }

        /// <summary>
        /// BeginProcessing
        /// </summary>
        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);

            WriteVerbose("Loading current settings...");
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());

            WriteVerbose("Checking consistency...");
            // The connector is fetched here only for the license check; ProcessRecord fetches it
            // again before editing.
            PwdConnect cfgCon = ConnectorHelper.GetPwdConnector(_cfgMgr); //(may throw)
            ConnectorHelper.CheckLic(this, cfgCon);
        }

        /// <summary>
        /// ProcessRecord
        /// </summary>
        protected override void ProcessRecord()
        {
            try {

                PwdConnect cfgCon = ConnectorHelper.GetPwdConnector(_cfgMgr); //(may throw)

                if (Host != null) {
                    WriteVerbose(String.Format("Setting host:           {0}", Host));
                    // Host and User are trimmed before storing, while the verbose lines show the
                    // raw input.
                    cfgCon.Host = Host.Trim();
                }
                if (Port != null) {
                    cfgCon.Port = (int)Port;
                    WriteVerbose(String.Format("Setting IP port:        {0}", cfgCon.Port));
                }
                Util.Util.BoolOption opt = Util.Util.BoolOption.Create(UseSSL);
                if (opt.HasValue) {
                    cfgCon.UseSSL = opt.Value;
                    WriteVerbose(String.Format("Setting SSL mode:       {0}", cfgCon.UseSSL ? "SSL" : "plain"));
                }

                // An explicit empty User is stored as an empty account name, unlike null, which
                // keeps the stored one.
                if (User != null) //may be explicit ""
                {
                    cfgCon.CredUser = User.Trim();
                    WriteVerbose(String.Format("Setting logon account:  '{0}'", User));
                }
                if (WebInstance != null) //may be explicit ""
                {
                    // Whitespace and leading or trailing slashes or backslashes are removed.
                    // Examples: ' /pws/ ' becomes 'pws'; '  ' becomes '' and counts as default;
                    // '/' also becomes '', but since the raw input was not blank it is stored as
                    // '/' to mark an explicitly empty segment.
                    cfgCon.WebInstance = WebInstance.Trim().Trim('/', '\\').Trim();
                    if (String.IsNullOrWhiteSpace(WebInstance)) { //not set
                        WriteVerbose(String.Format("Using IIS URI segment:  (default)")); //go with default
                    }
                    else if (String.IsNullOrEmpty(cfgCon.WebInstance)) {
                        cfgCon.WebInstance = "/"; //make sure not empty
                        WriteVerbose(String.Format("Using IIS URI segment:  (empty)"));
                    }
                    else {
                        WriteVerbose(String.Format("Using IIS URI segment:  '{0}'", cfgCon.WebInstance));
                    }
                }
                if (Password != null)
                {
                    WriteVerbose("Setting password...");
                    // As with the email connector, the password goes to ConnectorHelper directly
                    // and is not assigned to cfgCon.
                    ConnectorHelper.SetPwdData(Password);
                }
                else if (ClearPassword != null)
                {
                    WriteVerbose("Setting password...");
                    ConnectorHelper.SetPwdData(DPUtils.StringToSecureString(ClearPassword));
                }

                // Additional options

                if (!String.IsNullOrEmpty(this.API)) 
                {
                    // An empty API argument is skipped; a non-empty one is trimmed and mapped by
                    // PwdServerKind.
                    cfgCon.PwdAPI = ConnectorHelper.PwdServerKind(this.API.Trim()); //may throw
                    // NONE forces Active false before the On handling below; if -On is also given
                    // it then throws, because the API is NONE.
                    if (cfgCon.PwdAPI == PwdServer.NONE)
                    {
                        WriteWarning("Setting Connector OFF.");
                        cfgCon.Active = false;
                    }
                    else {
                        WriteVerbose(String.Format("Setting API:            {0}", ConnectorHelper.PwdServerName(cfgCon.PwdAPI)));
                    }
                }
                opt = Util.Util.BoolOption.Create(OptImpersonate);
                if (opt.HasValue) {
                    cfgCon.Opt_Impersonate = opt.Value;
                    WriteVerbose(String.Format("Setting Impersonate:    {0}", opt.OnOffValue));
                }
                
                // Connector on/off

                if (On.IsPresent && On.ToBool())
                {
                    // The checks use values already updated above, so -API and -Host given in the
                    // same call count; a missing value throws before Active is set.
                    WriteVerbose(String.Format("Setting {0} ON...", cfgCon.DisplayName));
                    if (cfgCon.PwdAPI == PwdServer.NONE) {
                        throw new Exception("Password Server API setting is required (-API parameter) before you can set Password Server Connector to ON.");
                    }
                    if (String.IsNullOrEmpty(cfgCon.Host)) {
                        throw new Exception("Host setting is required (-Host parameter) before you can set Password Server Connector to ON.");
                    }
                    cfgCon.Active = true;
                }
                if (Off.IsPresent && Off.ToBool())
                {
                    WriteVerbose(String.Format("Setting {0} OFF...", cfgCon.DisplayName));
                    // Evaluated after On, so -On -Off together ends inactive, provided the On
                    // checks did not throw first.
                    cfgCon.Active = false;
                }

                // RT_StatusInfo follows Active: cleared when off, otherwise set to the API display
                // name and HostInstanceURI.
                if (!cfgCon.Active) {
                    cfgCon.RT_StatusInfo = "";
                }
                else
                {
                    if (!cfgCon.UseSSL) {
                        WriteWarning("Consider using HTTPS for SSL encrypted password transfer (-UseSSL parameter)!");
                    }
                    cfgCon.RT_StatusInfo = String.Format("{0} on {1}", ConnectorHelper.PwdServerName(cfgCon.PwdAPI), cfgCon.HostInstanceURI);
                }

                // Computed properties are refreshed after RT_StatusInfo and all other edits so the
                // status message reflects them.
                cfgCon.SetComputedProps();
                WriteObject(ConnectorHelper.StatusMessage(cfgCon, true));
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }

        /// <summary>
        /// EndProcessing to attempt commit even while CTRL+C
        /// </summary>
        protected override void EndProcessing()
        {
            if (_cfgMgr != null) {
                _cfgMgr.SaveConfig();
            }
            // The changed flag is always true here, whether or not any parameter was supplied.
            DALVIRENModule.EndProcessWithRestart(this, Restart, changed: true, terminateOnErrors: false);
        }
    }


    /// <summary>
    /// CMDLET Set-DalvirenCyberArkConnector 
    /// </summary>

    [Cmdlet(VerbsCommon.Set, "DalvirenCyberArkConnector")]
    public class SetDalvirenCyberArkConnector : Cmdlet
    {
        private ConfigMgr _cfgMgr;
        /// <summary>
        /// Set only when a CyberArk parameter was applied; EndProcessing passes it on as the
        /// changed flag, while SaveConfig runs regardless.
        /// </summary>
        private Boolean _changed;

        [Parameter(HelpMessage = "Configured Application ID of the JalreNix application in CyberArk.")]
        public String AppID { get; set; }

        [Parameter(HelpMessage = "Default CyberArk safe to search for a password.")]
        public String DefaultSafe { get; set; }

        [Parameter(HelpMessage = "Default CyberArk folder to search for a password.")]
        public String DefaultFolder { get; set; }

        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }

        [Parameter(HelpMessage = "Return a value object, instead of print string output.")]
        public SwitchParameter PassThru { get; set; }

        /// <summary>
        /// BeginProcessing
        /// </summary>

        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);

            WriteVerbose("Loading current settings...");
            // No license check is made here; the API check in ProcessRecord is the only
            // precondition beyond admin rights.
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());
        }

        /// <summary>
        /// ProcessRecord
        /// </summary>

        protected override void ProcessRecord()
        {
            try {

                PwdConnect cfgCon = ConnectorHelper.GetPwdConnector(_cfgMgr); //(may throw)

                String sPwd = ConnectorHelper.PwdServerName(PwdServer.CyberArk);
                // CyberArk options can be edited only once the API is CyberArk; otherwise nothing
                // is changed and the call fails.
                if (cfgCon.PwdAPI != PwdServer.CyberArk) {
                    throw new Exception("The configured Password Server API must be '" + sPwd + "' to add CyberArk specific options. (Use Set-DalvirenPasswordServerConnector -API)");
                }

                if (AppID != null) {
                    WriteVerbose(String.Format("Setting Application ID: '{0}'", AppID));
                    // Trimmed before storing; an explicit empty value clears the Application ID,
                    // which triggers the warning below.
                    cfgCon.Opt_AIMAppID = AppID.Trim();
                    _changed = true;
                }
                if (DefaultSafe != null) {
                    // Slashes become backslashes, then outer backslashes and whitespace are
                    // removed. Example: ' /Safe1/Sub/ ' becomes 'Safe1\Sub'.
                    cfgCon.Opt_AIMDefaultSafe = DefaultSafe.Trim().Replace('/', '\\').Trim('\\').Trim();
                    WriteVerbose(String.Format("Setting default Safe:   '{0}'", cfgCon.Opt_AIMDefaultSafe));
                    _changed = true;
                }
                if (DefaultFolder != null) {
                    // Same normalisation as the safe, for example 'Folder/' becomes 'Folder'.
                    cfgCon.Opt_AIMDefaultFolder = DefaultFolder.Trim().Replace('/', '\\').Trim('\\').Trim();
                    WriteVerbose(String.Format("Setting default Folder: '{0}'", cfgCon.Opt_AIMDefaultFolder));
                    _changed = true;
                }
                cfgCon.SetComputedProps();
                if (String.IsNullOrEmpty(cfgCon.Opt_AIMAppID)) {
                    WriteWarning("A CyberArk Application ID will be required to access the Central Certificate Provider API (-AppID parameter).");
                }

                // PassThru writes the connector object whether or not an Application ID is set.
                if (PassThru.IsPresent && PassThru.ToBool()) 
                {
                    WriteObject(cfgCon);
                }
                else
                {
                    // Without PassThru, output is written only when an Application ID is set; the
                    // ID and, when non-empty, the AIMPath are appended in parentheses to the
                    // status text.
                    String sStatus = ConnectorHelper.StatusMessage(cfgCon, false);
                    if (!String.IsNullOrEmpty(cfgCon.Opt_AIMAppID)) {
                        sStatus += String.Format(" (CyberArk Application ID: '{0}'", cfgCon.Opt_AIMAppID);
                        if (!String.IsNullOrEmpty(cfgCon.AIMPath)) {
                            sStatus += " for '" + cfgCon.AIMPath + "'";
                        }
                        WriteObject(sStatus + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }

        /// <summary>
        /// EndProcessing to attempt commit even while CTRL+C
        /// </summary>

        protected override void EndProcessing()
        {
            if (_cfgMgr != null) {
                _cfgMgr.SaveConfig();
            }
            // Unlike the other Set cmdlets, the changed flag here reflects whether any parameter
            // was applied.
            DALVIRENModule.EndProcessWithRestart(this, Restart, changed: _changed, terminateOnErrors: false);
        }
    }
}
