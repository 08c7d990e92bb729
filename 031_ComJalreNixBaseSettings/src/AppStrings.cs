/*
 * Holds the program's fixed names, file and folder names, default numbers, user-facing messages
 * and settings-file key names as static members, plus one mutable piece: the active VarStrings
 * variant. ProductName reads through that variant, so the Set...Variant methods and SetOEMName
 * change what every later reader of ProductName sees, while the other members keep their values
 * for the life of the process. Each Set...Variant call replaces the whole variant object, so a
 * caller must pick the flavour first and apply an OEM name afterwards. Nested classes group role
 * names, claim types, web API keys and the key names for each INI section.
 */
using System;



namespace Com.JalreNix.Base.Settings
{
    /// <summary>
    /// Every member is static. Apart from Variant, each one is readonly or const and is set once by
    /// the static initializers, which run in textual order the first time the class is touched.
    /// </summary>
    public static class AppStrings
    {
        /// <summary>
        /// The active per-flavour strings. The field is public and writable, so any code may
        /// replace it or set it to null; ProductName and SetOEMName check for null and neither
        /// throws. Each Set...Variant method assigns a brand-new object, which discards any name
        /// set earlier through SetOEMName.
        /// </summary>
        public static VarStrings Variant = VarStrings.AsDefaults();

        public static readonly string Company = "JalreNix";
        /// <summary>
        /// Returned by ProductName only while Variant is null; otherwise the variant's own
        /// ProductName wins.
        /// </summary>
        public static readonly string ProductRaw = "JalreNix";
        /// <summary>
        /// For example, after SetServiceVariant this returns ProductName_SVC, after a later
        /// SetOEMName("X") it returns "X", and if Variant has been set to null it returns
        /// ProductRaw.
        /// </summary>
        public static string ProductName
        {
            get
            {
                if (Variant != null)
                    return Variant.ProductName;
                else
                    return ProductRaw;
            }
        }

        /// <summary>
        /// Writes into the current variant object only. The name is therefore lost on the next
        /// Set...Variant call, and it is ignored with no error while Variant is null. The internal
        /// setter of VarStrings.ProductName is reachable from here.
        /// </summary>
        public static void SetOEMName(string newname)
        {
            if (Variant != null)
                Variant.ProductName = newname;
        }

        /// <summary>
        /// Switches to the service flavour. Product, service, registry, event log and license
        /// values all come from the service constants declared further down.
        /// </summary>
        public static void SetServiceVariant()
        {
            Variant = VarStrings.AsServiceApp();
        }

        /// <summary>
        /// Shares the registry key, 32-bit flag, product folder and license folder with the service
        /// flavour, but takes its product, service and event log names from the NW_ constants.
        /// </summary>
        public static void SetNetworkServiceVariant()
        {
            Variant = VarStrings.AsNetworkServiceApp();
        }

        /// <summary>
        /// Both team-edition setters start from the defaults and override only the product name and
        /// product folder, so the service name, registry and event log source stay as AsDefaults
        /// leaves them.
        /// </summary>
        public static void SetAdminTeamEditionVariant()
        {
            Variant = VarStrings.AsAdminTeamEditionApp();
        }

        public static void SetOperatorTeamEditionVariant()
        {
            Variant = VarStrings.AsOperatorTeamEditionApp();
        }

        /// <summary>
        /// Public display names for the client apps. The internal per-flavour names that follow are
        /// the ones passed to VarStrings.
        /// </summary>
        public static readonly string ProductName_Team = "JalreNix Client App";
        public static readonly string ProductName_AdminApp = "Admin App";
        public static readonly string ProductName_DelegateApp = "Delegate App";
        public static readonly string ProductName_SelfApp = "Self-Service App";
        internal static readonly string ProductName_SUA = "JalreNix";
        internal static readonly string ProductName_Admin = "JalreNix Admin App";
        internal static readonly string ProductName_Operator = "JalreNix Delegate App";
        internal static readonly string ProductName_SVC = "JalreNix";
        /// <summary>
        /// Only the service flavour uses this as its service name; the network flavour uses
        /// NW_ServiceName instead.
        /// </summary>
        internal static readonly string ServiceName_SVC = "JalreNixService";
        /// <summary>
        /// The escaped backslashes leave single separators in the runtime text. Both service
        /// flavours copy this key path and the Registry_SVC32 flag into their variant.
        /// </summary>
        internal static readonly string Registry_SVC = "Software\\JalreNix\\Service";
        internal static readonly bool Registry_SVC32 = false;
        public static readonly string EventlogSource = "JalreNix";
        public static readonly string DevVersion = "0.0.111.0";
        /// <summary>
        /// LicFile and LicFixed are file names. INI.General.LicFixed is a different member: it
        /// holds the key text "LicFixed", not a file name.
        /// </summary>
        public static readonly string LicFile = "JalreNix.lic";
        public static readonly string LicFixed = "licfixed.lic";

        /// <summary>
        /// Name of a custom HTTP header; HttpHeaderAppOP and HttpHeaderAppEU are app identifier
        /// texts stored beside it.
        /// </summary>
        public static readonly string HttpHeaderName = "X-DALVIRENAppID";
        public static readonly string HttpHeaderAppOP = "JalreNix Delegate App";
        public static readonly string HttpHeaderAppEU = "JalreNix Self-Service App";

        /// <summary>
        /// These are static readonly rather than const, so other assemblies read the value at run
        /// time instead of having it copied in at compile time.
        /// </summary>
        public static readonly int DBVersion = 9;
        public static readonly int DBMinVersion = 5;

        public static readonly int SchemaVersionMaj = 1;
        public static readonly int SchemaVersionMin = 0;
        public static readonly int LicCheckIntervalHours = 6;
        public static readonly int CfgSlaveReloadMinutes = 10;
        /// <summary>
        /// The NW_ product, service and event log names feed AsNetworkServiceApp.
        /// </summary>
        public static readonly string NW_ProductName = "JalreNix Network Services";
        public static readonly string NW_ServiceName = "NetworkSvc";
        public static readonly string NW_EventlogSource = "JalreNix Network";
        /// <summary>
        /// Separate log file name for the network services, alongside LogFileTpl further down.
        /// </summary>
        public static readonly string NW_LogFileTpl = "scr_nwlog.log";
        public static readonly string ODataRoute = "JalreNix";

        /// <summary>
        /// Role and permission names are const, so they can appear in attribute arguments and
        /// switch cases. The compiler also copies them into any assembly that uses them, so
        /// changing one means rebuilding those callers. The auth-mode, display-name and claim
        /// members below are static readonly instead.
        /// </summary>
        public static class RBAC
        {
            public const string ActionOperator = "ActionOperator";
            public const string ActionEditor = "ActionEditor";
            public const string CredsEditor = "CredsEditor";
            public const string LicEditor = "LicEditor";
            public const string RoleEditor = "RoleEditor";
            public const string ScriptEditor = "ScriptEditor";
            public const string TagEditor = "TagEditor";
            public const string TargetEditor = "TargetEditor";
            public const string ConnectEditor = "ConnectEditor";
            public const string SelectionEditor = "SelectionEditor";

            public const string Everyone = "Everyone";

            /// <summary>
            /// Auth mode identifiers. Some stored texts differ from the member names, for example
            /// AuthModeMSAL is "AADv2" and AuthModeWINX is "WINBasic", so comparisons must use the
            /// field and not the member name.
            /// </summary>
            public static readonly string AuthModeOFF = "OFF";
            public static readonly string AuthModeWIN = "WIN";
            public static readonly string AuthModeAAD = "AAD";
            public static readonly string AuthModeMSAL = "AADv2";
            public static readonly string AuthModeADFS = "ADFS";
            public static readonly string AuthModeTOK = "TOKEN";
            public static readonly string AuthModeWINX = "WINBasic";

            /// <summary>
            /// Exact display texts: the operator role is the plural "Operators" and the team role
            /// is "AdminTeam", so any match must use these strings as written.
            /// </summary>
            public static readonly string ROLE_ADMIN_DISPLAYNAME = "Admin";
            public static readonly string ROLE_OPERATOR_DISPLAYNAME = "Operators";
            public static readonly string ROLE_TEAM_DISPLAYNAME = "AdminTeam";
            public static readonly string ROLE_ENDUSER_DISPLAYNAME = "EndUser";

            /// <summary>
            /// The group-SID, primary-SID and role types are the same URI strings as the matching
            /// System.Security.Claims.ClaimTypes members. Claim types are compared as whole
            /// strings, so changing even one character means they no longer match.
            /// </summary>
            public static readonly string CLAIMTYPE_WINGROUP = "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid";
            public static readonly string CLAIMTYPE_PRIMARYSID = "http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid";
            public static readonly string CLAIMTYPE_GROUP = "http://schemas.xmlsoap.org/claims/Group";
            public static readonly string CLAIMTYPE_WINROLE = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
            /// <summary>
            /// A short name rather than a URI, unlike the other claim types here.
            /// </summary>
            public static readonly string CLAIMTYPE_AZUREGROUP = "groups";
            public static readonly string CLAIMTYPE_AZUREUSEROID = "http://schemas.microsoft.com/identity/claims/objectidentifier";

            /// <summary>
            /// Windows security identifiers in the S-1-5-… text form that group-SID claims carry.
            /// </summary>
            public static readonly string CLAIMVALUE_WINADMINS = "S-1-5-32-544";
            public static readonly string CLAIMVALUE_WINREMOTEMGMT = "S-1-5-32-580";
            public static readonly string CLAIMVALUE_AUTHENTICATED = "S-1-5-11";
            public static readonly string CLAIMVALUE_USERS = "S-1-5-32-545";
            /// <summary>
            /// A distinguished-name string rather than a SID, so it can only equal a claim value
            /// that holds a group DN.
            /// </summary>
            public static readonly string CLAIMVALUE_ADMINISTRATORS = "CN=Administrators,CN=Builtin,DC=mydomain,DC=com";
        }

        /// <summary>
        /// Display names for the built-in tag, targets and initial admin claims.
        /// </summary>
        public static readonly string LOCAL_TAGNAME = "Local_Execution";
        public static readonly string LOCAL_TARGET_DISPLAYNAME = "Direct Local Execution";
        public static readonly string LOCALHOST_TARGET_DISPLAYNAME = "PS Loopback Remoting";
        public static readonly string AZUREHOME_TARGET_DISPLAYNAME = "Azure AD Home Tenant";
        public static readonly string WINROLECUSTOMCLAIM_DISPLAYNAME = "Windows Admin Access";
        public static readonly string WINROLECLAIM_DISPLAYNAME = "Windows Initial Admin Access";
        public static readonly string AZUREROLECLAIM_DISPLAYNAME = "Azure Initial Admin Access";
        /// <summary>
        /// A scope claim type paired with the default scope value on the next line.
        /// </summary>
        public static readonly string AZURESCOPE_CLAIMTYPE = "http://schemas.microsoft.com/identity/claims/scope";
        public static readonly string AZUREDEFAULTSCOPE = "access_as_user";
        public static readonly string SCHEDULER_OWNER = "JalreNix-Scheduler";
        /// <summary>
        /// Reserved tag display names, each wrapped in underscores.
        /// </summary>
        public static readonly string LIB_TAG_DISPLAYNAME = "_LIB_";
        public static readonly string DEV_TAG_DISPLAYNAME = "_DEV_";
        public static readonly string UPLOAD_TAG_DISPLAYNAME = "_UPLOAD_";
        public static readonly string QUERY_TAG_DISPLAYNAME = "_QUERY_";

        /// <summary>
        /// Reuses the upload tag text as a folder name. Static initializers run top to bottom, so
        /// UPLOAD_TAG_DISPLAYNAME must stay declared above this field or this field would be null.
        /// </summary>
        public static readonly string UPLOAD_FOLDERNAME = UPLOAD_TAG_DISPLAYNAME;
        /// <summary>
        /// Fixed message texts. ReportNotified, ResultNotified and ResultHtmlCreated end in a colon
        /// and a space, ready for a name to be appended.
        /// </summary>
        public static readonly string FolderNotExist = "Folder does not exist";
        public static readonly string CredNotExist = "Credential does not exist in Windows CredentialManager";
        public static readonly string InternalError = "Internal error";
        public static readonly string STSError = "STS port NOT operational (check network connectivity)";
        public static readonly string ScriptLibraryMissing = "Script library missing - unable to use any actions";
        public static readonly string ReportNotified = "Detailed email notification generated for: ";
        public static readonly string ResultNotified = "Result email notification generated for: ";
        public static readonly string ResultHtmlCreated = "Result HTML created: ";

        /// <summary>
        /// Short licensing and permission messages; FunctionDeprecated is the longer text shown to
        /// outdated apps.
        /// </summary>
        public static readonly string NotLicensed = "Not licensed.";
        public static readonly string PermissionDenied = "Permission denied.";
        public static readonly string UserNotLicensed = "User not licensed";
        public static readonly string TargetRequired = "Target required.";
        public static readonly string OutOfUserLicenses = "Out of user licenses.";
        public static readonly string LicenseExpired = "License expired.";
        public static readonly string FunctionDeprecated = "The version of your App is outdated. Use a newer version for full functionality.";

        public static readonly string NoPasswordServer = "No Password Server connection.";
        public static readonly string PasswordServerNotLicensed = "Password Server connection not licensed.";
        /// <summary>
        /// Reason texts for executions started without a user, such as tests, scheduled runs and
        /// cache refreshes.
        /// </summary>
        public static readonly string ReasonQueryTest = "Query test execution.";
        public static readonly string ReasonQuerySched = "Query execution for cache refresh.";
        public static readonly string ReasonActionSched = "Scheduled execution.";
        public static readonly string ReasonTargetTest = "Target test.";
        /// <summary>
        /// Subject prefixes that end in a space, so a subject can be appended directly.
        /// </summary>
        public static readonly string EmailSubjectSuccess = "JalreNix Success: ";
        public static readonly string EmailSubjectError = "JalreNix Error: ";

        /// <summary>
        /// A relative folder path; the escaped backslash becomes a single separator at run time.
        /// AsServiceApp and AsNetworkServiceApp both copy it into ProductDir.
        /// </summary>
        internal static readonly string ProductDir_SVC = "JalreNix\\Service";

        /// <summary>
        /// Folder paths for the two team-edition variants, used by AsAdminTeamEditionApp and
        /// AsOperatorTeamEditionApp.
        /// </summary>
        internal static readonly string ProductDir_Admin = "JalreNix\\JalreNixTeamApps\\AdminUI";
        internal static readonly string ProductDir_Operator = "JalreNix\\JalreNixTeamApps\\OperatorUI";
        internal static readonly string CodeDir = "Bin";
        /// <summary>
        /// Bare executable file names, without any folder.
        /// </summary>
        public static readonly string MelnoDor = "MelnoDor.exe";
        public static readonly string ASRPSHost = "ASRPSHost.exe";
        /// <summary>
        /// Built by Path.Combine during type initialization, so the separator follows the running
        /// platform. On Windows the result is ..\Pwsh\RalroTro.dll, a path relative to whatever
        /// base folder it is later combined with.
        /// </summary>
        public static readonly string RalroTro = System.IO.Path.Combine("..", "Pwsh", "RalroTro.dll");
        /// <summary>
        /// DefaultAppDir is "html" and DelegateAppDir is "htm"; these are two separate folder
        /// names.
        /// </summary>
        public static readonly string DefaultAppDir = "html";
        public static readonly string DelegateAppDir = "htm";
        public static readonly string AppFile = "index.htm";
        public static readonly string AppUriFile = "uri.js";
        /// <summary>
        /// Each backup name is the original file name with .bak appended.
        /// </summary>
        public static readonly string DefaultConfigFile = "scrEntities.xml";
        public static readonly string SecondaryConfigFile = "scrEntities.sec.xml";
        public static readonly string ConfigFileBackup = "scrEntities.xml.bak";
        public static readonly string ConfigFileAddon = "scrAddon.xml";
        public static readonly string ConfigFileAddonBackup = "scrAddon.xml.bak";
        public static readonly string ScriptLibExport = "scrScriptLib.xml";

        public static readonly string ReportDBBase = "ActionReportDB";
        public static readonly string SqlCeDBExt = ".sdf";
        /// <summary>
        /// Joined at initialization: "ActionReportDB" + ".sdf" gives "ActionReportDB.sdf". Both
        /// parts must stay declared above this line.
        /// </summary>
        public static readonly string ReportDBFile = ReportDBBase + SqlCeDBExt;
        /// <summary>
        /// The end-user and admin data files share the .dat extension and differ only by the _01
        /// suffix.
        /// </summary>
        public static readonly string EndUserDBFile = "JalreNix.dat";
        public static readonly string AdminUserDBFile = "JalreNix_01.dat";

        /// <summary>
        /// The machine's ProgramData folder, used as a default.
        /// </summary>
        internal static readonly string ProgramData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        internal static readonly string ProgramDataDir = "JalreNix";
        public static readonly string DefaultSMgrDir = "ScriptMgr";

        /// <summary>
        /// Folder names for service and local data, kept apart from the top-level folders listed
        /// below.
        /// </summary>
        internal static readonly string AppDataBaseDir = "Service";
        internal static readonly string AppDataSettingsDir = "Settings";
        internal static readonly string AppDataLocalDir = "Local";

        internal static readonly string DefaultReposDir = "Repos";
        internal static readonly string ModulesDir = "Modules";
        internal static readonly string LocalSettingsDir = "Settings";
        /// <summary>
        /// Log folder and log file name. LogFileCountDefault is the default number of log files to
        /// keep.
        /// </summary>
        public static readonly string DefaultLogDir = "Log";
        public static readonly string LogFileTpl = "scr_log.log";
        public static readonly int LogFileCountDefault = 24;
        public static readonly string DefaultEnginesDir = "Engines";
        public static readonly string DefaultLicenseDir = "License";
        public static readonly string DefaultParamsDir = "Params";
        public static readonly string DefaultChoicesDir = "Choices";
        /// <summary>
        /// Folder name and default size limit for the query cache.
        /// </summary>
        public static readonly string DefaultQueryCache = "QueryCache";
        public static readonly int QueryCacheMaxMBDefault = 128;
        /// <summary>
        /// 250 ms, that is a quarter of a second.
        /// </summary>
        public static readonly int PingTimeoutMSDefault = 250;
        /// <summary>
        /// Queue folder plus the ExtDB and Dead subqueue names.
        /// </summary>
        public static readonly string DefaultQueuesDir = "Queues";
        public static readonly string QueueExtDB = "ExtDB";
        public static readonly string QueueDeadDB = "Dead";
        /// <summary>
        /// The default of 10,000 is one hundredth of the MaxDBQueueMax cap of 1,000,000.
        /// </summary>
        public static readonly int DefaultDBQueueMax = 10000;
        public static readonly int MaxDBQueueMax = 1000000;
        /// <summary>
        /// Staging folder plus the checkout and archive subfolder names.
        /// </summary>
        public static readonly string DefaultStagingDir = "Staging";
        public static readonly string CheckoutDir = "checkout";
        public static readonly string ArchiveDir = "archive";
        public static readonly string DefaultStoreDir = "Store";

        /// <summary>
        /// The leading dot is part of the folder name.
        /// </summary>
        public static readonly string StoreSSHDir = ".SSH";

        /// <summary>
        /// Connector display names. The loopback web service connector pairs with
        /// WebSvcConnectorSelfIP, which is a host name and not a numeric IP.
        /// </summary>
        public static readonly string SQLConnector = "SQL Report/Audit Database Connector";
        public static readonly string VCConnector = "Script Library Connector";
        public static readonly string AHTConnector = "Azure AD Home Tenant";
        public static readonly string EOutConnector = "Email Notification Connector";
        public static readonly string EInConnector = "Email Inbound Connector";
        public static readonly string PasswordConnector = "Password Server Connector";
        public static readonly string WebSvcConnector = "Web Service Connector";
        public static readonly string WebSvcConnectorSelf = "Local Loopback Web Service Connector";
        public static readonly string WebSvcConnectorSelfIP = "localhost";
        public static readonly string WebSvcConnectorClaim = "JalreNix-WebServiceConnector-Claim";
        public static readonly string EOutDefaultSender = "notifications@mailer.example";
        /// <summary>
        /// Default IMAP marker texts and the IMAP idle setting.
        /// </summary>
        public static readonly string IMAPDoneStringDefault = "SRDone";
        public static readonly string IMAPInStringDefault = "SRIn";
        public static readonly int IMAPIdleDefault = 9;

        /// <summary>
        /// These hold key names only; none of them carries connection data or a password.
        /// </summary>
        public static readonly string BAG_LOCALINSTANCE = "BAG_LOCALINSTANCE";
        public static readonly string SQLConnect = "SQLConnect";
        public static readonly string SQLUser = "SQLUser";
        public static readonly string SQLPwd = "SQLPwd";

        public static readonly string RT_ResultsDir = "RES";
        /// <summary>
        /// DefaultServerHost is "+" while DefaultUIHost is "localhost", so the server and UI hosts
        /// default to different values.
        /// </summary>
        public static readonly int DefaultIPPort = 8091;
        public static readonly bool DefaultSSL = false;
        public static readonly string DefaultServerHost = "+";
        public static readonly string DefaultUIHost = "localhost";
        /// <summary>
        /// 0 stands for reload off, as distinct from the 5-minute default.
        /// </summary>
        public static readonly int ScriptReloadIntervalMins = 5;
        public static readonly int ScriptReloadIntervalOFF = 0;
        /// <summary>
        /// Default retention values for scripts, and default history and action counts.
        /// </summary>
        public static readonly int ScriptKeepUnusedDefault = 3;
        public static readonly int ScriptKeepUnmatchedDefault = 7;
        public static readonly int OpHistoryNumDefault = 75;
        public static readonly int EUActionNumDefault = 20;
        public static readonly int PSEnginesDefault = 10;
        /// <summary>
        /// The engine count defaults to 10 and is capped at 10,000.
        /// </summary>
        public static readonly int PSEnginesMax = 10000;
        public static readonly int PSEnginesGreenDefault = 80;
        /// <summary>
        /// Query result defaults: a single query defaults to 500 items, while the cache holds up to
        /// 100,000 items.
        /// </summary>
        public static readonly int QueryMaxCountDefault = 500;
        public static readonly int QueryCacheMaxCountDefault = 100000;
        public static readonly int QueryMaxSecsDefault = 60;
        public static readonly int TokenCacheLimitSecsDefault = 60;

        /// <summary>
        /// Key names for values attached to web API requests.
        /// </summary>
        public static class WebApiProperties
        {
            public static readonly string CurrentRolesKey = "DALVIREN_Roles";
            public static readonly string JobConfigKey = "DALVIREN_Config";
        }

        /// <summary>
        /// Names for an INI-style settings file. Each nested class holds its Section name plus the
        /// key names within that section. A few members are instead default values or enumerated
        /// values, typed long or int and placed beside the key they belong to.
        /// </summary>
        public static class INI
        {
            public static class General
            {
                public static readonly string Section = "General";

                public static readonly string Version = "Version";
                public static readonly string Product = "Product";
                public static readonly string AppData = "AppData";
                public static readonly string ScriptMgr = "ScriptMgr";
                /// <summary>
                /// Inside General, ProgramData is this key text. Unqualified, it hides the outer
                /// AppStrings.ProgramData folder-path field of the same name.
                /// </summary>
                public static readonly string ProgramData = "ProgramData";
                public static readonly string Data = "Data";
                public static readonly string LocalData = "LocalData";
                public static readonly string License = "License";
                public static readonly string Install = "Install";
                public static readonly string IPPort = "IPPort";
                public static readonly string UseSSL = "UseSSL";
                public static readonly string ServerHost = "ServerHost";
                public static readonly string UIHost = "UIHost";
                public static readonly string CorsOrigins = "CorsOrigins";
                /// <summary>
                /// The key text LocalOnly also appears in the STS section, so a lookup must name
                /// the section as well as the key.
                /// </summary>
                public static readonly string LocalOnly = "LocalOnly";
                public static readonly string Config = "Config";
                public static readonly string Repos = "Repos";
                public static readonly string Log = "Log";
                public static readonly string Engines = "Engines";
                public static readonly string Queues = "Queues";
                public static readonly string Store = "Store";
                public static readonly string Staging = "Staging";
                public static readonly string RoamingData = "RoamingData";
                public static readonly string ResultFiles = "ResultFiles";
                public static readonly string ResultAge = "ResultAge";
                /// <summary>
                /// A default value for the ResultAge key, not a key name.
                /// </summary>
                public static readonly long ResultAgeDefault = 30;
                public static readonly string ScriptReload = "ScriptReload";
                public static readonly string ScriptKeepUnused = "ScriptKeepUnused";
                public static readonly string ScriptKeepUnmatched = "ScriptKeepUnmatched";
                public static readonly string ScriptSyncStartup = "ScriptSyncStartup";
                public static readonly string ScriptFunctions = "ScriptFunctions";
                public static readonly string MonitorScriptLib = "MonitorScriptLib";
                public static readonly string ImportModules = "ImportModules";
                public static readonly string OpHistoryNum = "OpHistoryNum";
                public static readonly string EUActionNum = "EUActionNum";
                public static readonly string PSEngines = "PSEngines";
                public static readonly string PSEnginesGreen = "PSEnginesGreen";
                public static readonly string QueryMaxCount = "QueryMaxCount";
                public static readonly string QueryCacheMaxCount = "QueryCacheMaxCount";
                public static readonly string QueryMaxSecs = "QueryMaxSecs";
                public static readonly string QueryCacheMaxMB = "QueryCacheMaxMB";
                public static readonly string ChoiceFileMaxMB = "ChoiceFileMaxMB";
                public static readonly string PingTimeoutMS = "PingTimeoutMS";
                public static readonly string LicUserMode = "LicUserMode";
                public static readonly string InternetProxy = "InternetProxy";
                public static readonly string InternetProxyUpdated = "InternetProxyUpdated";
                public static readonly string HKLMProxy = "HKLMProxy";
                public static readonly string SRXImpersonate = "SRXImpersonate";
                public static readonly string SRXLogonType = "SRXLogonType";
                public static readonly string SRXLogonProvider = "SRXLogonProvider";
                public static readonly string SRXLogonProfile = "SRXLogonProfile";
                public static readonly string SRXLogonNetOnly = "SRXLogonNetOnly";
                public static readonly string SRXRunCmd = "SRXRunCmd";
                public static readonly string SRXUseCore = "SRXUseCore";
                public static readonly string SRXStdIN = "SRXStdIN";
                public static readonly string SRXLocalCredSSP = "SRXLocalCredSSP";
                /// <summary>
                /// A folder path used as a default value, not a key name.
                /// </summary>
                public static readonly string PwshInstallPathDefault = "C:\\Program Files\\PowerShell\\7";
                /// <summary>
                /// Key text, unlike AppStrings.LicFixed, which is a license file name.
                /// </summary>
                public static readonly string LicFixed = "LicFixed";
                public static readonly string ForceFIPS = "ForceFIPS";
                public static readonly string ArchiveVersions = "ArchiveVersions";
                public static readonly string RoleCacheSeconds = "RoleCacheSeconds";
                public static readonly string TokenCacheLimitSecs = "TokenCacheLimitSecs";
                public static readonly string IMAPIntervalMS = "IMAPIntervalMS";
                public static readonly string IMAPLimit = "IMAPLimit";
                public static readonly string IMAPErrorSkip = "IMAPErrorSkip";
                public static readonly string SMTPIntervalMS = "SMTPIntervalMS";
                public static readonly string SMTPErrorSkip = "SMTPErrorSkip";
                public static readonly string SMTPTestAlt = "SMTPTestAlt";
                public static readonly string ISEMode = "ISEMode";
                /// <summary>
                /// ISE mode values run from 0 to 3, and ISEMode_MAX equals the largest one. A new
                /// mode needs both a constant and a raised maximum.
                /// </summary>
                public static readonly long ISEOFF = 0;
                public static readonly long ISEDEVTagON = 1;
                public static readonly long ISEDEVTagCIO = 2;
                public static readonly long ISEDEVTagOFF = 3;
                public static readonly long ISEMode_MAX = 3;
                public static readonly string ISERequireComment = "ISERequireComment";
                public static readonly string DBSyncStartup = "DBSyncStartup";
                public static readonly string DbMaxSize = "DbMaxSize";
                public static readonly string DbReportLifetime = "DbReportLifetime";
                public static readonly string DbMaxReportItems = "DbMaxReportItems";
                public static readonly string DbCleanupCycle = "DbCleanupCycle";
                public static readonly string DbQueueLimit = "DbQueueLimit";
                public static readonly string DbRepoMode = "DbRepoMode";
                /// <summary>
                /// Repository mode values run from 0 to 3; this group has no _MAX member, unlike
                /// the ISE and DynTarget groups.
                /// </summary>
                public static readonly long DbRepoOFF = 0;
                public static readonly long DbRepoMem = 1;
                public static readonly long DbRepoFS = 2;
                public static readonly long DbRepoSafe = 3;
            }

            public static class StartDALVIREN
            {
                public static readonly string Section = "StartDALVIREN";
                public static readonly string Enabled = "Enabled";
                public static readonly string DynTargetForce = "DynTargetForce";
                public static readonly string DynTargetMode = "DynTargetMode";
                /// <summary>
                /// Dynamic target modes run from 0 to 3, and DynTargetMode_MAX equals the largest
                /// one.
                /// </summary>
                public static readonly long DynTargetOFF = 0;
                public static readonly long DynTargetRef = 1;
                public static readonly long DynTargetNew = 2;
                public static readonly long DynTargetCreate = 3;
                public static readonly long DynTargetMode_MAX = 3;
                public static readonly string RegisteredIP = "RegisteredIP";
            }

            public static class STS
            {
                public static readonly string Section = "STS";
                public static readonly string LocalPort = "LocalPort";
                public static readonly string AuthMode = "AuthMode";
                public static readonly string AADAudience = "AADAudience";
                public static readonly string AADTenant = "AADTenant";
                public static readonly string AADThumbprint = "AADThumbprint";
                public static readonly string ADFSAudience = "ADFSAudience";
                public static readonly string ADFSMetadata = "ADFSMetadata";
                public static readonly string ADFSIssuer = "ADFSIssuer";
                /// <summary>
                /// Same key text as General.LocalOnly, but it belongs to the STS section.
                /// </summary>
                public static readonly string LocalOnly = "LocalOnly";
                public static readonly string BasicLocalAccounts = "BasicLocalAccounts";
                public static readonly string BasicDomain = "BasicDomain";
                public static readonly string BasicDomUsr = "BasicDomUsr";
                public static readonly string BasicDomPwd = "BasicDomPwd";
                public static readonly string BasicDomainless = "BasicDomainless";
                public static readonly string BasicNoAuth = "BasicNoAuth";
                public static readonly string BasicConnectorOnly = "BasicConnectorOnly";
                public static readonly string ForceHttp = "ForceHttp";
                public static readonly string UseRoleClaims = "UseRoleClaims";
                public static readonly string RetryIntervalSeconds = "RetryIntervalSeconds";
                /// <summary>
                /// A default value typed int, unlike the long values in the other sections.
                /// </summary>
                public static readonly int RetryIntervalDefault = 30;
            }
            /// <summary>
            /// Enable, retention and tail switches for logging, plus one log level key per area.
            /// </summary>
            public static class Logging
            {
                public static readonly string Section = "Logging";
                public static readonly string Enabled = "Enabled";
                public static readonly string Logger = "Logger";
                public static readonly string KeepLogs = "KeepLogs";
                public static readonly string DailyLogs = "DailyLogs";
                public static readonly string TailLog = "TailLog";
                public static readonly string LogLevel = "LogLevel";
                public static readonly string UtilLogLevel = "UtilLogLevel";
                public static readonly string DALVIRENLogLevel = "DALVIRENLogLevel";
                public static readonly string JobOLogLevel = "JobOLogLevel";
                public static readonly string WebAPILogLevel = "WebAPILogLevel";
                public static readonly string ODataLogLevel = "ODataLogLevel";
                public static readonly string FrmWrkLogLevel = "FrmWrkLogLevel";
            }

            public static class Test
            {
                public static readonly string Section = "Test";
                public static readonly string DebugMode = "DebugMode";
                public static readonly string SlaveMode = "SlaveMode";
                public static readonly string VSDebug = "VSDebug";
                public static readonly string SQLDebug = "SQLDebug";
                public static readonly string LicTest = "LicTest";
                public static readonly string InitSplash = "InitSplash";
                /// <summary>
                /// A value, not a key, that sits beside the InitSplash key.
                /// </summary>
                public static readonly long InitSplashError = 999;
                public static readonly string ConfigMode = "ConfigMode";
            }


        }


    }
}
