/*
 * Holds the security token service settings read from the STS and General sections of an IINI
 * store and reports which authentication mode is configured. AppEnv.GetSTSOptions creates it and
 * calls InitSTS; until InitSTS runs, AuthMode is OFF, the port is 0 and STSEnable is false. Most
 * values are snapshots taken by InitSTS, while the Basic domain properties read the store on every
 * access. AuthMsg turns the loaded state into a short description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Com.JalreNix.Util.INI;

namespace Com.JalreNix.Base.Settings
{
    public class STSOptions
    {
        /// <summary>
        /// Holds the raw mode text. Every check compares it case-insensitively against the
        /// AppStrings.RBAC constants.
        /// </summary>
        internal string AuthMode;
        internal int _localPort;

        public const int BasicDomainlessDefault = 1;

        /// <summary>
        /// Starts in the OFF state with port 0, so an instance that has not been initialized
        /// reports STS as disabled.
        /// </summary>
        internal STSOptions(IINI ini) 
        { 
            _INI = ini; 
            AuthMode = AppStrings.RBAC.AuthModeOFF;
            _localPort = 0;
        }

        public IINI _INI { get;  }

        public bool P1LocalOnly { get; set; }

        /// <summary>
        /// The comparison is case-insensitive, so stored mode text in any casing matches.
        /// </summary>
        public bool IsAzureADALAuth() { return AuthMode.Equals(AppStrings.RBAC.AuthModeAAD, StringComparison.OrdinalIgnoreCase); }
        public bool IsAzureMSALAuth() { return AuthMode.Equals(AppStrings.RBAC.AuthModeMSAL, StringComparison.OrdinalIgnoreCase); }
        public bool IsADFSAuth() { return AuthMode.Equals(AppStrings.RBAC.AuthModeADFS, StringComparison.OrdinalIgnoreCase); }

        public bool IsWINBasicAuth() { return AuthMode.Equals(AppStrings.RBAC.AuthModeWINX, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Without secondary, describes only the primary WIN login and reads P1LocalOnly from the
        /// General section. With secondary, describes the STS pipeline and reads LocalOnly from the
        /// STS section; token modes take precedence over WIN Basic, which takes precedence over
        /// plain STS WIN.
        /// </summary>
        public string AuthMsg(bool secondary = false)
        {
            if (secondary)
            {
                if (!STSEnable)
                    return "STS pipeline disabled.";

                string local = (LocalOnly) ? " (local)" : "";

                var ModeList = new List<string>();
                if (IsAzureADALAuth()) ModeList.Add("AzureAD " + AADTenant);
                if (IsAzureMSALAuth()) ModeList.Add("AzureADv2 " + AADTenant);
                if (IsADFSAuth()) ModeList.Add("AD FS " + ADFSAudience);

                if (ModeList.Count > 0)
                    return string.Format("Token Authentication ({0}){1}", string.Join(", ", ModeList), local);

                if (IsWINBasicAuth())
                    return "STS WIN Basic Authentication" + local;

                return "STS WIN Authentication" + local;
            }

            if (P1LocalOnly)
                return "WIN Authentication (local)";
            else
                return "WIN Authentication";
        }

        /// <summary>
        /// Requires both a positive port and a mode other than OFF. InitSTS defaults a missing
        /// AuthMode to WIN, so after loading, a positive LocalPort alone turns STS on.
        /// </summary>
        public bool STSEnable { get { return _localPort > 0 && !AuthMode.Equals(AppStrings.RBAC.AuthModeOFF, StringComparison.OrdinalIgnoreCase); } }

        public int LocalPort { get { return _localPort; } }

        public bool UseRoleClaims { get; private set; }
        public bool LocalOnly { get; private set; }

        public string AADAudience { get; private set; }
        public string AADTenant { get; private set; }

        public string ADFSAudience { get; private set; }
        public string ADFSIssuer { get; private set; }
        public string ADFSMetadata { get; private set; }

        public bool BasicLocalAccounts { get; private set; }
        public bool BasicNoAuth { get; private set; }
        public bool BasicConnectorOnly { get; private set; }
        public bool ForceHttp { get; private set; }
        public int RetryIntervalSeconds { get; private set; }

        /// <summary>
        /// Read from the store on each access rather than in InitSTS, so changes show up without
        /// reloading.
        /// </summary>
        public string BasicDomain { get { return _INI.GetString(AppStrings.INI.STS.Section, AppStrings.INI.STS.BasicDomain, string.Empty); } }
        public string BasicDomUsr { get { return _INI.GetString(AppStrings.INI.STS.Section, AppStrings.INI.STS.BasicDomUsr, string.Empty); } }
        public string BasicDomPwd { get { return _INI.GetString(AppStrings.INI.STS.Section, AppStrings.INI.STS.BasicDomPwd, string.Empty); } }
        public int BasicDomainless { get { return (int)_INI.GetLong(AppStrings.INI.STS.Section, AppStrings.INI.STS.BasicDomainless, BasicDomainlessDefault); } }

        public void InitSTS()
        {
            P1LocalOnly = _INI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.LocalOnly, false);

            _localPort = (int)_INI.GetLong(AppStrings.INI.STS.Section, AppStrings.INI.STS.LocalPort, 0);
            // A missing AuthMode defaults to WIN, not OFF.
            AuthMode = _INI.GetString(AppStrings.INI.STS.Section, AppStrings.INI.STS.AuthMode, AppStrings.RBAC.AuthModeWIN);
            LocalOnly = _INI.GetBool(AppStrings.INI.STS.Section, AppStrings.INI.STS.LocalOnly, false);
            AADAudience = _INI.GetString(AppStrings.INI.STS.Section, AppStrings.INI.STS.AADAudience, string.Empty);
            AADTenant = _INI.GetString(AppStrings.INI.STS.Section, AppStrings.INI.STS.AADTenant, string.Empty);
            ADFSAudience = _INI.GetString(AppStrings.INI.STS.Section, AppStrings.INI.STS.ADFSAudience, string.Empty);
            ADFSMetadata = _INI.GetString(AppStrings.INI.STS.Section, AppStrings.INI.STS.ADFSMetadata, string.Empty);
            ADFSIssuer = _INI.GetString(AppStrings.INI.STS.Section, AppStrings.INI.STS.ADFSIssuer, string.Empty);

            BasicLocalAccounts = _INI.GetBool(AppStrings.INI.STS.Section, AppStrings.INI.STS.BasicLocalAccounts, false);
            BasicNoAuth = _INI.GetBool(AppStrings.INI.STS.Section, AppStrings.INI.STS.BasicNoAuth, false);
            // BasicConnectorOnly defaults to true, unlike the other Basic flags, which default to
            // false.
            BasicConnectorOnly = _INI.GetBool(AppStrings.INI.STS.Section, AppStrings.INI.STS.BasicConnectorOnly, true);
            ForceHttp = _INI.GetBool(AppStrings.INI.STS.Section, AppStrings.INI.STS.ForceHttp, false);
            RetryIntervalSeconds = (int)_INI.GetLong(AppStrings.INI.STS.Section, AppStrings.INI.STS.RetryIntervalSeconds, AppStrings.INI.STS.RetryIntervalDefault);

            UseRoleClaims = _INI.GetBool(AppStrings.INI.STS.Section, AppStrings.INI.STS.UseRoleClaims, false);
        }
    }
}
