/*
 * Configures the SQL database connector from PowerShell and provides shared helpers for the
 * connector cmdlets. Set-DalvirenSqlConnector loads the configuration through ConfigMgr and checks
 * the SQL license in BeginProcessing. In ProcessRecord it edits the connector entity's active flag
 * and user name, stores the password in a credential store and stores the connection string
 * through LicenseOperations. EndProcessing saves the configuration and hands off to the restart
 * logic. Get-DalvirenSqlConnector reads the same entity and prints a status line or returns the
 * entity. ConnectorHelper contains connector lookups that throw instead of returning null, a
 * license check per connector type, a mapping between password server kinds and display names, and
 * the calls that store secrets.
 */
using System;
using System.Management.Automation;
using System.Security;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Shared.CredStore;
using Com.JalreNix.Shared.License;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.BE.PsModule
{
    #region SetDalvirenSqlConnector-impl

    /// <summary>
    /// NoPassword is the default set, so a call without Password or ClearPassword binds normally
    /// and leaves the stored password alone. The two password parameters belong to different sets
    /// and cannot be combined.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "DalvirenSqlConnector", DefaultParameterSetName = "NoPassword")]
    [OutputType(typeof(string[]))]
    public class SetDalvirenSqlConnector : PSCmdlet
    {
        /// <summary>
        /// Created in BeginProcessing and shared with ProcessRecord and EndProcessing. Entity edits
        /// made through its Ctx are written out only by SaveConfig in EndProcessing.
        /// </summary>
        private ConfigMgr _cfgMgr = null;

        [Parameter(HelpMessage = "Set active, so JalreNix will write every report to your SQL database.")]
        public SwitchParameter On { get; set; }
        [Parameter(HelpMessage = "Set inactive, so JalreNix will stop writing reports to your SQL database.")]
        public SwitchParameter Off { get; set; }

        [Parameter(Mandatory = false, Position = 0, HelpMessage = "Connection string for the custom SQL Server database.")]
        public String ConnectionString { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "User name for database access.")]
        public String UserName { get; set; }
        [Parameter(ParameterSetName = "SecureString", HelpMessage = "Password for database access, as SecureString.")]
        public SecureString Password { get; set; }
        [Parameter(ParameterSetName = "ClearString", HelpMessage = "Password for database access, as clear string.")]
        public String ClearPassword { get; set; }

        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }


        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);

            WriteVerbose("Loading current settings...");
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());

            WriteVerbose("Checking consistency...");
            SQLConnect sql = ConnectorHelper.GetSQLConnector(_cfgMgr);
            // CheckLic ends the pipeline when the license lacks the SQL feature, before
            // ProcessRecord can change anything.
            ConnectorHelper.CheckLic(this, sql);
        }

        protected override void ProcessRecord()
        {
            try
            {
                // Fetched again for each record from the shared ConfigMgr; GetSQLConnector throws
                // if the settings contain no SQL connector.
                SQLConnect sql = ConnectorHelper.GetSQLConnector(_cfgMgr);

                // Passing -On:$false makes IsPresent true but ToBool false, so it changes nothing.
                // If both -On and -Off are given, Off is applied second and wins.
                if (On.IsPresent && On.ToBool())
                {
                    WriteVerbose(String.Format("Setting {0} ON...", sql.DisplayName));
                    ((IConnect)sql).Active = true;
                }

                if (Off.IsPresent && Off.ToBool())
                {
                    WriteVerbose(String.Format("Setting {0} OFF...", sql.DisplayName));
                    ((IConnect)sql).Active = false;
                }

                // The active flag and the user name live on the config entity, reached through
                // these interface casts, and are persisted only by SaveConfig.
                if (UserName != null)
                {
                    WriteVerbose(String.Format("Setting DB user:        {0}", UserName));
                    ((IConnectCred)sql).CredUser = UserName;
                }

                // The password goes straight to the credential store, not into the config, so it
                // is already stored when the later connection-string check runs.
                if (Password != null)
                {
                    WriteVerbose("Setting password...");
                    ConnectorHelper.SetSQLData(Password);
                }
                else if (ClearPassword != null)
                {
                    WriteVerbose("Setting password...");
                    // A clear-text password is first converted to a SecureString, so both
                    // parameter sets end in the same store call.
                    ConnectorHelper.SetSQLData(DPUtils.StringToSecureString(ClearPassword));
                }
                
                // connString ends up holding either the newly given value or the stored one, and
                // it is what the check and output below use.
                String connString = ConnectionString;
                if (ConnectionString != null)
                {
                    WriteVerbose(String.Format("Setting DB connection:  {0}", ConnectionString));
                    ConnectorHelper.SetSQLConnData(ConnectionString);
                }
                else
                {
                    connString = ConnectorHelper.GetSQLConnData();
                }

                // An active connector needs a connection string. For example, -On with no
                // -ConnectionString and nothing stored throws here. The password and
                // connection-string writes above have already happened, but the Active change is
                // not saved, because EndProcessing is skipped after the terminating error.
                if (((IConnect)sql).Active && String.IsNullOrEmpty(connString))
                {
                    throw new Exception("Missing database connection string!");
                }

                // goingtobe is true because the changed entity is saved only later, in
                // EndProcessing.
                WriteObject(ConnectorHelper.StatusMessage(sql, true));
                if (((IConnect)sql).Active)
                {
                    WriteObject("   Connection string: " + connString);
                }
            }
            catch (Exception e)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(e));
            }
        }

        protected override void EndProcessing()
        {
            // _cfgMgr stays null only if BeginProcessing failed before creating it.
            if (_cfgMgr != null)
            {
                _cfgMgr.SaveConfig();
            }

            // Always reports a change, because this cmdlet does not track which parameters were
            // given.
            DALVIRENModule.EndProcessWithRestart(this, Restart, true, false);
        }
    }

    #endregion


    #region GetDalvirenSqlConnector-impl

    /// <summary>
    /// Reads the same connector entity. It checks admin rights but, unlike Set, does no license
    /// check.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "DalvirenSqlConnector")]
    [OutputType(typeof(string))]
    public class GetDalvirenSqlConnector : Cmdlet
    {
        private ConfigMgr _cfgMgr = null;

        [Parameter(HelpMessage = "Return a value object, instead of print string output.")]
        public SwitchParameter PassThru { get; set; }

        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);

            WriteVerbose("Loading current settings...");
            _cfgMgr = new ConfigMgr(DALVIRENModule.GetAppEnv());
        }

        protected override void ProcessRecord()
        {
            SQLConnect sql = ConnectorHelper.GetSQLConnector(_cfgMgr);
            // -PassThru emits the connector entity itself for scripts; without it a one-line
            // status string is written.
            if (PassThru.IsPresent && PassThru.ToBool())
            {
                WriteObject(sql);
            }
            else
            {
                WriteObject(ConnectorHelper.StatusMessage(sql));
            }
        }
    }

    #endregion


    /// <summary>
    /// Shared by the connector cmdlets. Each lookup turns a missing connector into an exception,
    /// and the license and secret helpers pair each connector type with its license feature and
    /// store key.
    /// </summary>
    internal static class ConnectorHelper
    {
        internal static string StatusMessage(IConnect conn, bool goingtobe = false)
        {
            // Produces, for example, '<name> is going to be ON: <RT_DisplayValue>' or '<name> is
            // OFF.'. conn must also be a BaseEntity, or the cast throws.
            return String.Format("{0} is {1}{2}", ((BaseEntity)conn).DisplayName, (goingtobe ? "going to be " : ""), (conn.Active ? "ON: " + conn.RT_DisplayValue : "OFF."));
        }

        internal static PwdConnect GetPwdConnector(ConfigMgr cfgMgr)
        {
            PwdConnect pwd = WellKnownIDs.GetPwdConnector(cfgMgr.Ctx);
            if (pwd == null)
            {
                throw new Exception("No Password Server Connector settings.");
            }

            return pwd;
        }

        internal static SQLConnect GetSQLConnector(ConfigMgr cfgMgr)
        {
            SQLConnect sql = WellKnownIDs.GetSQLConnector(cfgMgr.Ctx);
            if (sql == null)
            {
                throw new Exception("No SQL-DB Connector settings.");
            }

            return sql;
        }

        internal static EmailInConnect GetEmailInConnector(ConfigMgr cfgMgr)
        {
            EmailInConnect ein = WellKnownIDs.GetEmailInConnector(cfgMgr.Ctx);
            if (ein == null)
            {
                throw new Exception("No Email Inbound Connector settings.");
            }

            return ein;
        }

        internal static EmailOutConnect GetEmailOutConnector(ConfigMgr cfgMgr)
        {
            EmailOutConnect eout = WellKnownIDs.GetEmailOutConnector(cfgMgr.Ctx);
            if (eout == null)
            {
                throw new Exception("No Email Outbound Connector settings.");
            }

            return eout;
        }

        /// <summary>
        /// Returns a display name for each listed server kind and an empty string for None or any
        /// other value. PwdServerKind maps these names back to kinds.
        /// </summary>
        internal static string PwdServerName(PwdServer kind)
        {
            switch (kind)
            {
                case PwdServer.SecretServer: return "Thycotic Secret Server";
                case PwdServer.SecuredPwdServer: return "Thycotic Secret Server (Windows Integrated Access)";
                case PwdServer.PleasantPassword4: return "Pleasant Password Server (API v4)";
                case PwdServer.CyberArkAIM: return "CyberArk AIM (Central Certificate Provider API)";
                case PwdServer.Passwordstate: return "Passwordstate (Windows Integrated Access)";
                default: return "";
            }
        }

        internal static PwdServer PwdServerKind(String api)
        {
            // Prefixes are tested in order and without regard to case, so any text starting with a
            // known prefix matches, not only the exact display names.
            if (api.StartsWith("Pleasant", StringComparison.OrdinalIgnoreCase))
            {
                return PwdServer.PleasantPassword4;
            }

            if (api.StartsWith("CyberArk", StringComparison.OrdinalIgnoreCase))
            {
                return PwdServer.CyberArkAIM;
            }

            if (api.StartsWith("Thycotic", StringComparison.OrdinalIgnoreCase))
            {
                // Of the two kinds that share this prefix, only the Windows-integrated display
                // name ends in ')'. That is how its name maps back to SecuredPwdServer rather than
                // SecretServer.
                if (api.EndsWith(")", StringComparison.OrdinalIgnoreCase))
                {
                    return PwdServer.SecuredPwdServer;
                }

                return PwdServer.SecretServer;
            }

            if (api.StartsWith("Passwordstate", StringComparison.OrdinalIgnoreCase))
            {
                return PwdServer.Passwordstate;
            }

            // Text that matches none of the prefixes, including an empty string, maps to None.
            return PwdServer.None;
        }

        #region License

        /// <summary>
        /// Connector types not listed in the condition pass without any check.
        /// ThrowTerminatingError does not return, so the method either returns true or ends the
        /// pipeline.
        /// </summary>
        internal static bool CheckLic(Cmdlet cmd, IConnect conn)
        {
            LicInfo lic = DALVIRENModule.LoadLicense(cmd);
            if ((conn is PwdConnect && !_IsPwdLicensed(lic)) ||
                (conn is SQLConnect && !_IsSQLLicensed(lic)) ||
                (conn is EmailInConnect && !_IsEINLicensed(lic)) ||
                (conn is EmailOutConnect && !_IsEOUTLicensed(lic)))
            {
                cmd.ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(new Exception(((BaseEntity)conn).DisplayName + " is not licensed.")));
            }

            return true;
        }

        /// <summary>
        /// Each of these four checks builds LicFeatures from the license's Features and tests the
        /// one feature that belongs to its connector type.
        /// </summary>
        static bool _IsPwdLicensed(LicInfo lic)
        {
            return LicFeatures.Create(lic.Features).HasFeature(LicenseFeature.PwdStore);
        }

        static bool _IsSQLLicensed(LicInfo lic)
        {
            return LicFeatures.Create(lic.Features).HasFeature(LicenseFeature.SDBExport);
        }

        static bool _IsEINLicensed(LicInfo lic)
        {
            return LicFeatures.Create(lic.Features).HasFeature(LicenseFeature.EmailIn);
        }

        static bool _IsEOUTLicensed(LicInfo lic)
        {
            return LicFeatures.Create(lic.Features).HasFeature(LicenseFeature.EmailOut);
        }

        #endregion


        #region database

        /// <summary>
        /// Each connector's secret has its own LicStore key, so setting one never overwrites
        /// another.
        /// </summary>
        internal static void SetEINData(SecureString pwd)
        {
            _SetItem(LicStore.CREDSTOREKEY_EIN, pwd);
        }

        internal static void SetEOUTData(SecureString pwd)
        {
            _SetItem(LicStore.CREDSTOREKEY_EOUT, pwd);
        }

        internal static void SetSQLData(SecureString pwd)
        {
            _SetItem(LicStore.CREDSTOREKEY_SQL, pwd);
        }

        internal static void SetPwdData(SecureString pwd)
        {
            _SetItem(LicStore.CREDSTOREKEY_PWD, pwd);
        }

        /// <summary>
        /// Stores the secret under the given key with an empty second value in the
        /// 'JalreNixSettings' store. The using block disposes the item once SetItem returns.
        /// </summary>
        static void _SetItem(string key, SecureString pwd)
        {
            using (CItemImpl item = new CItemImpl(key, "", pwd))
            {
                LicStore store = new LicStore();
                store.SetItem(item, null, "JalreNixSettings");
            }
        }

        /// <summary>
        /// The connection string is kept through LicenseOperations under AppStrings.SQLConnect,
        /// separate from both the config and the credential store.
        /// </summary>
        internal static string GetSQLConnData()
        {
            return LicenseOperations.GetData(AppStrings.SQLConnect);
        }

        internal static void SetSQLConnData(string conn)
        {
            LicenseOperations.SetData(AppStrings.SQLConnect, conn, false);
        }

        #endregion
    }
}
