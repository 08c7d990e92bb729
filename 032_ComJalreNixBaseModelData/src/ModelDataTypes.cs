/*
 * Defines integer-backed enumerations for execution, connection, script, directory-query,
 * licensing, scheduling and credential settings, plus a ScriptValue type that builds name-keyed
 * parameter tables for a script run. Many enums give several alias names to one number, so text
 * from different layers parses to the same stored value; Enum.ToString on such a value may return
 * any of its names. GetParamDefaults builds a case-insensitive table from declared parameters and
 * their stored arguments, and GetParams builds one from parallel name/value arrays.
 * MergeRuntimeParams then overlays runtime name/value arrays onto such a table in place, refusing
 * input for reference-type or hidden parameters. IMultiRef lets a stored argument accept a runtime
 * reference after validating it against an entity context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Base.ModelData
{
    // corresponds to DBASE_4_11.IMPLICATIONTYPE
    public enum ImplicationType : int
    {
        Never = 0, // cmMoveOn
        OnError = 1, // cmMoveOnError
        OnSuccess = 2, // cmMoveOnSuccess
        Always = 3, // cmMoveAlways
        /// <summary>
        /// These upper-case names alias 0, 1 and 2, so parsing "ERROR" yields OnSuccess (2); Always
        /// (3) has no upper-case alias.
        /// </summary>
        NONE = Never,
        WARNING = OnError,
        ERROR = OnSuccess,
    };

    /// <summary>
    /// Members are single bits and combine, e.g. Password | Readonly is 0x5; Hide and LongDateValue
    /// add no bits but reuse Password and Date, so a test for Hide is a test for Password.
    /// </summary>
    [Flags]
    public enum DALVIRENDisplayAttributes : int
    {
        None = 0,
        Password = 0x00000001,
        Multiline = 0x00000002,
        Readonly = 0x00000004,
        Splatting = 0x00000008,
        Date = 0x00000010,
        Alias = 0x00000020,
        Hide = Password,
        LongDateValue = Date,
    };

    // corresponds to DALVIRENRows.XML.ParameterType
    public enum ParamType : int
    {
        /// <summary>
        /// The twelve base members take 0 to 11 in declaration order (ptDate is 6), so inserting
        /// one earlier would shift every stored number after it.
        /// </summary>
        ptDefault,
        ptCredentials,
        ptString,
        ptBool,
        ptSwitch,
        ptNumber,
        ptDate,
        ptSecureString,
        ptPSSession,
        ptCimSession,
        ptHashtable,
        ptPSCustomObject,
        /// <summary>
        /// Every alias below carries an explicit value; a new member added at the end without one
        /// would take the previous value plus one, e.g. 7 after DateTime (6), silently equal to
        /// ptSecureString.
        /// </summary>
        Cred = ptCredentials,
        ParamPSCredential = ptCredentials,
        SessionDest = ptPSSession,
        ParamPSSession = ptPSSession,
        SessionSource = ptCimSession,
        ParamPSSessionOpts = ptCimSession,
        Text = ptString,
        ParamString = ptString,
        ParamHashtable = ptHashtable,
        ParamPSCustomObject = ptPSCustomObject,
        ParamDateTime = ptDate,
        ParamPassword = ptSecureString,
        UNKNOWN = ptDefault,
        CRED = ptCredentials,
        STRING = ptString,
        BOOL = ptBool,
        SWITCH = ptSwitch,
        INT32 = ptNumber,
        DATETIME = ptDate,
        PWD = ptSecureString,
        SESSION = ptPSSession,
        CIMSESSION = ptCimSession,
        HASHTABLE = ptHashtable,
        CUSTOM = ptPSCustomObject,
        CodedList = ptDefault,
        Credential = ptCredentials,
        Boolean = ptBool,
        DateTimePicker = ptDate,
        PSSessionTarget = ptPSSession,
        PSSessionCoded = ptCimSession,
        Hashtable = ptHashtable,
        PSCustomObject = ptPSCustomObject,
        // names used by the OData business layer (015)
        CredentialName = ptCredentials,
        CredentialType = ptCredentials,
        credential = ptCredentials,
        TargetName = ptPSSession,
        TargetNamesCsv = ptCimSession,
        targetref = ptPSSession,
        OUType = ptPSSession,
        PropertyType = ptCimSession,
        token = ptSecureString,
        CheckBox = ptBool,
        BooleanType = ptBool,
        Switch = ptSwitch,
        Standard = ptDefault,
        FreeText = ptString,
        Number = ptNumber,
        Time = ptDate,
        Date = ptDate,
        DateTime = ptDate,
    };

    // corresponds to DBASE_4_15.CONNECTIONTYPE
    public enum ConnectionTypes : int
    {
        /// <summary>
        /// Base members run 0 to 8 in order, so EXO is 8 and VeeamSQL below takes the next free
        /// value, 9.
        /// </summary>
        NONE,
        LOCAL,
        WSMAN,
        SSH,
        CIM,
        VM,     // deprecated
        DOCKER,
        TCP,
        EXO,
        WSMan = WSMAN,
        PS = WSMAN,
        Ssh = SSH,
        Local = LOCAL,
        // names used by the OData business layer (015)
        SR_Daemon = TCP,
        Internal = LOCAL,
        None = NONE,
        VeeamSQL = 9,
    };

    // corresponds to DBASE_4_14.WSMANTYPES
    public enum WSManTypes : int
    {
        /// <summary>
        /// Numbering is independent of ConnectionTypes: WSMAN is 0 here but 2 there, so casting
        /// between the two types does not carry meaning.
        /// </summary>
        WSMAN,
        LOCAL,
        CUSTOM,
        EXCHANGE,
    };

    // corresponds to DoSession.DoLocalExecutionType
    public enum LocalExecutionTypes : int
    {
        LocalNone,
        LocalRunAs,
        LocalLoopback,
        LocalImpersonate,
    };

    // corresponds to DBASE_4_11.SCRIPTTYPE
    public enum ScriptType : int
    {
        /// <summary>
        /// Unknown is 0, so default(ScriptType) and the Undefined and SYS_UNKN aliases all read as
        /// Unknown.
        /// </summary>
        Unknown,
        PowerShell,
        VBScript,
        JScript,
        SYS_UNKN = Unknown,
        SYS_POSH = PowerShell,
        SYS_VBSC = VBScript,
        Undefined = Unknown,
        POWERSHELL = PowerShell,
        VBSCRIPT = VBScript,
    };

    public enum TargetContainerMode : int
    {
        /// <summary>
        /// ActionSequenceMaster is 4 and is the only base member without an alias.
        /// </summary>
        tcAllParallel,
        tcAllSequential,
        tcOneRoundRobin,
        tcOneRetry,
        ActionSequenceMaster,
        All = tcAllParallel,
        Fallback = tcAllSequential,
        RandomIdx = tcOneRoundRobin,
        RandomConn = tcOneRetry,
    };

    public enum ActionSyncMode : int
    {
        /// <summary>
        /// ContainerLock is 3 and has no alias; GlobalLock below is 1, the same value as ACTION.
        /// </summary>
        asmOff,
        asmSameAction,
        asmSameScript,
        ContainerLock,
        NONE = asmOff,
        ACTION = asmSameAction,
        SCRIPT = asmSameScript,
        GlobalLock = asmSameAction,
    };

    public enum ActionSyncAction : int
    {
        /// <summary>
        /// SkipMaster (3) has no alias; IGNORE maps to asaCancelSuccess (1), KEEP to asaQueue (2).
        /// </summary>
        asaCancel,
        asaCancelSuccess,
        asaQueue,
        SkipMaster,
        KEEP = asaQueue,
        CANCEL = asaCancel,
        IGNORE = asaCancelSuccess,
    };

    // corresponds to DBASE_4_18.ACTIONAUTORUNFLAGS
    [Flags]
    public enum ActionAutoRunFlags : int
    {
        /// <summary>
        /// Bits combine, e.g. RunOnce | RunStartup is 5; None (0) means no flag is set.
        /// </summary>
        None = 0,
        RunOnce = 0x00000001,
        RunInitially = 0x00000002,
        RunStartup = 0x00000004,
    }

    // corresponds to DBASE_4_17.EXECUTIONSOURCE
    public enum ExecutionSource : int
    {
        /// <summary>
        /// Base members run 0 to 10 in order; many aliases share one value, e.g. EmailIn, Command
        /// and Poll25Remote are all exsConnectorEIn (5).
        /// </summary>
        exsUnknown,
        exsAppAdmin,
        exsAppDelegate,
        exsAppSelf,
        exsConnectorWeb,
        exsConnectorEIn,
        exsActionScheduled,
        exsQueryScheduled,
        exsQueryInteractive,
        exsQueryTest,
        exsTargetTest,
        AppAdmin = exsAppAdmin,
        AppDelegate = exsAppDelegate,
        AppSelf = exsAppSelf,
        ConnectorWeb = exsConnectorWeb,
        ConnectorEIn = exsConnectorEIn,
        EmailIn = exsConnectorEIn,
        Scheduler = exsActionScheduled,
        QueryCache = exsQueryScheduled,
        QueryInteractive = exsQueryInteractive,
        QueryTest = exsQueryTest,
        TargetTest = exsTargetTest,
        Connector = exsConnectorWeb,
        Command = exsConnectorEIn,
        Test = exsQueryTest,
        Action = exsQueryInteractive,
        Cache = exsQueryScheduled,
        // names used by the OData business layer (015)
        WebSvcConnector = exsConnectorWeb,
        Job = exsActionScheduled,
        EndUser = exsAppSelf,
        Operator = exsAppDelegate,
        Internal = exsAppAdmin,
        Poll25Remote = exsConnectorEIn,
        // names used by the resource manager (014)
        Unknown = exsUnknown,
        Scheduled = exsActionScheduled,
    }

    // corresponds to DBASE_4_19.SCRIPTPAYLOADEENUM
    public enum PayloadKind : int
    {
        /// <summary>
        /// The four kinds take 0 to 3; each has two aliases and no other values exist.
        /// </summary>
        pldPSScript,
        pldScriptRef,
        pldScriptBlock,
        pldScriptFunction,
        PowerShellFile = pldPSScript,
        PowerShellCmdlet = pldScriptRef,
        PowerShellScriptBlock = pldScriptBlock,
        PowerShellFunction = pldScriptFunction,
        PSScript = pldPSScript,
        Command = pldScriptRef,
        SRXDummy = pldScriptBlock,
        PSFunction = pldScriptFunction,
    }

    // corresponds to DBASE_4_15.AUTHMETHODS
    public enum AuthMethod : int
    {
        /// <summary>
        /// Values 0 to 6 follow declaration order; CredSSP differs from Credssp only in case and is
        /// the same value, 1.
        /// </summary>
        Basic,
        Credssp,
        Default,
        Digest,
        Kerberos,
        Negotiate,
        NegotiateWithImplicitCredential,
        CredSSP = Credssp,
    }

    // corresponds to DBASE_4_15.CLAIMSCOPE
    public enum ClaimScope : int
    {
        /// <summary>
        /// ClaimsBased is 0, so default(ClaimScope) reads as ClaimsBased and also as None, Global
        /// and AnyMatching; BasicAuth (4) has no alias.
        /// </summary>
        ClaimsBased,
        LocalGroups,
        ActiveDirectory,
        AzureAD,
        BasicAuth,
        Local = LocalGroups,
        Domain = ActiveDirectory,
        Forest = ActiveDirectory,
        Global = ClaimsBased,
        // names used by the OData layers (015, 016)
        RbacLocalHost = LocalGroups,
        RbacAdSvc = ActiveDirectory,
        RbacAzureSvc = AzureAD,
        SpecificDomainUser = ActiveDirectory,
        SpecificO365 = AzureAD,
        Invalid = LocalGroups,
        None = ClaimsBased,
        AnyMatching = ClaimsBased,
        AnyMatchingisMember = ClaimsBased,
    }

    // corresponds to DBASE_4_15.DIRKEYOPTIONS
    public enum DirKeyOptions : int
    {
        /// <summary>
        /// Values are explicit and not in declaration order (keyUpn 5 comes before keyAdsPath 3);
        /// no member is 0, so default(DirKeyOptions) is an unnamed value for which Enum.IsDefined
        /// is false.
        /// </summary>
        keyDn = 1,
        keySam = 2,
        keyUpn = 5,
        keyAdsPath = 3,
        keyCustom = 4,
        keyObjectGUID = 6,
        keyObjectJSON = 7,
        // names used by the selection queries (013)
        DN = keyDn,
        KeyString = keySam,
        userPrincipalName = keyUpn,
        ADSKey = keyAdsPath,
        CustomDistinguishedNameFormat = keyCustom,
        GUID = keyObjectGUID,
        CustomObjectFormat = keyObjectJSON,
    }

    // corresponds to DBASE_4_15.DIRDISPLAYOPTIONS
    public enum DirDisplayOptions : int
    {
        /// <summary>
        /// Numbering starts at 1 with no 0 member, so an unset field holds an unnamed value.
        /// </summary>
        disName = 1,
        disNameDn = 2,
        disCustom = 3,
        disLastFirstMail = 4,
        disLastFirstSam = 5,
        disSamDn = 6,
        disSamNameMail = 7,
        disMailNameUpn = 8,
        // names used by the selection queries (013)
        Name = disName,
        DN = disNameDn,
        CustomDisplayFormat = disCustom,
        mailsnGN = disLastFirstMail,
        SAMsnGN = disLastFirstSam,
        SAMaccountAndDN = disSamDn,
        samAndNameWithmail = disSamNameMail,
        mailandNameWithUPN = disMailNameUpn,
    }
    // corresponds to DBASE_4_15.AZKEYOPTIONS
    public enum AzKeyOptions : int
    {
        /// <summary>
        /// Starts at 1 like the other key and display options; 0 is unnamed.
        /// </summary>
        azID = 1,
        azURI = 2,
        azCustom = 3,
        azObjectJSON = 4,
        // names used by the selection queries (013)
        ObjectId = azID,
        URI = azURI,
        Custom = azCustom,
        JSON = azObjectJSON,
    }

    // corresponds to DBASE_4_15.AZDISPLAYOPTIONS
    public enum AzDisplayOptions : int
    {
        /// <summary>
        /// Values 1 to 5 are explicit; each alias maps to one base member, with 0 left unnamed.
        /// </summary>
        azDisplayName = 1,
        azUPN = 2,
        azCustom = 3,
        azDisplayNameMail = 4,
        azMailDisplayNameUpn = 5,
        // names used by the selection queries (013)
        UserPrincipalName = azDisplayName,
        UPNColonDisplayName = azUPN,
        Custom = azCustom,
        DisplayUPN = azDisplayNameMail,
        DisplayColonUPN = azMailDisplayNameUpn,
    }

    public enum AzFilterMethod : int
    {
        /// <summary>
        /// Only 1 to 3 are named; 0, the default, matches no method.
        /// </summary>
        azStartsWith = 1,
        azEndsWith = 2,
        azSubstringOf = 3,
    }

    // corresponds to DBASE_4_15.DIRSEARCHOPTIONS
    public enum DirSearchOptions : int
    {
        /// <summary>
        /// Values 0 to 8 are explicit; dirOptBasePrinters (5) and dirOptLDAPFilter (8) have no
        /// alias.
        /// </summary>
        dirOptBaseOUs = 0,
        dirOptBaseUsers = 1,
        dirOptBaseGroups = 2,
        dirOptMembers = 3,
        dirOptBaseComputers = 4,
        dirOptBasePrinters = 5,
        dirOptMemberOf = 6,
        dirOptCategory = 7,
        dirOptLDAPFilter = 8,
        // names used by the selection queries (013)
        Userree = dirOptBaseOUs,
        ADSubtreeCompUsers = dirOptBaseUsers,
        Groups = dirOptBaseGroups,
        GroupMembership = dirOptMembers,
        Computers = dirOptBaseComputers,
        GroupMembershipNested = dirOptMemberOf,
        UserreeAll = dirOptCategory,
    }

    // corresponds to DBASE_4_15.AZSEARCHOPTIONS
    public enum AzSearchOptions : int
    {
        /// <summary>
        /// Values skip 4 and 5 and start at 1, so 0, 4 and 5 are unnamed; casting one of them gives
        /// a value no member names.
        /// </summary>
        azOptBaseUsers = 1,
        azOptBaseGroups = 2,
        azOptMembers = 3,
        azOptMemberOf = 6,
        azOptMSGraphQuery = 7,
        azOptKustoQuery = 8,
        azOptKustoExplorer = 9,
        // names used by the selection queries (013)
        AADUsers = azOptBaseUsers,
        AADGroups = azOptBaseGroups,
        AADMembers = azOptMembers,
        AADMemberOf = azOptMemberOf,
        MSGrphReq = azOptMSGraphQuery,
        KQL = azOptKustoQuery,
        ARG = azOptKustoExplorer,
    }

    // corresponds to DBASE_4_15.DIRFLTELEMTYPES
    public enum DirFltElemTypes : int
    {
        /// <summary>
        /// fltElemAll is 0 and has no alias, so it is also the default.
        /// </summary>
        fltElemAll,
        fltElemUser,
        fltElemGroup,
        fltElemComputer,
        // names used by the selection queries (013)
        UserOnly = fltElemUser,
        Group = fltElemGroup,
        Computer = fltElemComputer,
    }

    // corresponds to DBASE_4_15.DIRFLTUSERPROPS
    public enum DirFltUserProps : int
    {
        /// <summary>
        /// fltAll is 0 here and in DirFltGroupProps, but the two types are separate, so equal names
        /// share no identity.
        /// </summary>
        fltAll,
        fltEnabled,
        fltOnlyDisabled,
        fltOnlyLocked,
    }

    // corresponds to DBASE_4_15.DIRFLTGROUPPROPS
    public enum DirFltGroupProps : int
    {
        fltAll,
        fltSecurityGroup,
        fltDistributionGroup,
    }

    // corresponds to DBASE_4_24.LICENSEFEATURE
    public enum LicenseFeature : int
    {
        /// <summary>
        /// LF members take 0 to 9 in order, and the explicit 10 to 14 continue after them;
        /// LFSQLConnect (4) alone has three aliases.
        /// </summary>
        LFSched,
        LFAuthz,
        LFRemote,
        LFWebSvcConnect,
        LFSQLConnect,
        LFEOutConnect,
        LFEInConnect,
        LFEndUser,
        LFPwdServer,
        LFOEM,
        WOW = 10,
        ANY = 11,
        WEB = 12,
        Web = WEB,
        User = 13,
        WUS = 14,
        Webservice = LFWebSvcConnect,
        SQLDB = LFSQLConnect,
        WebSvcConnector = LFWebSvcConnect,
        SqlServerDbConnector = LFSQLConnect,
        SDBExport = LFSQLConnect,
        EMailConnectorIn = LFEInConnect,
        EmailIn = LFEInConnect,
        EmailOut = LFEOutConnect,
        PasswordSvrConnector = LFPwdServer,
        PwdStore = LFPwdServer,
    }

    // corresponds to DBASE_4_24.LICENSETYPES
    public enum LicenseTypes : int
    {
        /// <summary>
        /// Values start at 1; eDevTime is 9, and NoLicense resolves through NotLicensed to
        /// LicenseErroneous, 5.
        /// </summary>
        Evaluation = 1,
        Freeware = 2,
        Fullversion = 3,
        FullversionOverdue = 4,
        LicenseErroneous = 5,
        FullMnt = 6,
        FullDev = 7,
        DemoDev = 8,
        Full = Fullversion,
        LIC_FULL = Fullversion,
        Demo = Evaluation,
        LIC_DEMO = Evaluation,
        Expired = FullversionOverdue,
        ERROR = LicenseErroneous,
        eDevTime = 9,
        NotLicensed = LicenseErroneous,
        NoLicense = NotLicensed,
    }

    // corresponds to DBASE_4_24.TILECOLORS
    public enum TileColors : int
    {
        /// <summary>
        /// Colours take 0 to 9 in declaration order, so a stored number selects a colour by
        /// position.
        /// </summary>
        colChewbacca,
        colGolden,
        colCobalt,
        colObiWan,
        colYoda,
        colLeia,
        colLuke,
        colR2D2,
        colLightgrey,
        colToyo,
    }

    public enum ScheduleMode : int
    {
        /// <summary>
        /// Three modes, 0 to 2; the double-underscore aliases carry the same numbers.
        /// </summary>
        modeDaily,
        modeMinutes,
        modeXMonth,
        __DAY = modeDaily,
        __MIN = modeMinutes,
        __XMON = modeXMonth,
    }

    public enum ScheduleFeedback : int
    {
        /// <summary>
        /// schOK is 0, so a zero or default value reads as OK.
        /// </summary>
        schOK,
        schOFFLic,
        schOFFNone,
        schOFFEnd,
        schOFFOther,
    }

    // see https://github.com/microsoft/microsoft-authentication-library-for-dotnet/blob/master/src/Microsoft.Identity.Client/AzureCloudInstance.cs
    public enum AzureADEnv : int
    {
        /// <summary>
        /// Each value is fixed explicitly, so reordering members would not change stored numbers.
        /// </summary>
        AzureCloud = 0,
        AzureChinaCloud = 1,
        AzureUSGovernment = 2,
        AzureGermanyCloud = 3
    }

    // corresponds to DBASE_4_15.PwdServer
    public enum PwdServer : int
    {
        /// <summary>
        /// NONE and None differ only in case and are both 0; the aliases below resolve to 1 to 5.
        /// </summary>
        None = 0,
        PleasantV4 = 1,
        ThycoticSecretServer = 2,
        CyberArkAIM = 3,   // deprecated, use SecretsMgmt
        ThycoticWinIntegrated = 4,
        PasswordstateWinIntegrated = 5,
        Pleasant = PleasantV4,
        Thycotic = ThycoticSecretServer,
        ThycoticWin = ThycoticWinIntegrated,
        PwdstateWin = PasswordstateWinIntegrated,
        NONE = None,
        PleasantPassword4 = PleasantV4,
        SecretServer = ThycoticSecretServer,
        SecuredPwdServer = ThycoticWinIntegrated,
        CyberArk = CyberArkAIM,
        Passwordstate = PasswordstateWinIntegrated,
    }

    // corresponds to DBASE_4_29.PwdSource
    public enum PwdSource : int
    {
        /// <summary>
        /// CredMan is 0, not None, so default(PwdSource) reads as CredMan; None and UNDEF are 1.
        /// </summary>
        CredMan = 0,
        None = 1,
        PwdServer = 2,
        SSHStoreFile = 3,
        SSHKeyFile = 4,
        CertStore = 5,
        SecretsMgmt = 6,
        ASRV = PwdServer,
        MDLDB = CredMan,
        CredMgr = CredMan,
        CertificateThumbPrint = CertStore,
        // names used by the OData business layer (015)
        UNDEF = None,
        CREDMAN = CredMan,
        /// <summary>
        /// SECRETS is 2, the PwdServer value, not SecretsMgmt (6), which SECMGT names.
        /// </summary>
        SECRETS = PwdServer,
        SECMGT = SecretsMgmt,
        CERTST = CertStore,
        SSH = SSHStoreFile,
        SSH_FILE = SSHKeyFile,
    }

    /// <summary>
    /// Holds one parameter for a run: its name, its declaration (null for names given only at run
    /// time), its current string value and the stored argument object it came from.
    /// </summary>
    public class ScriptValue
    {
        public string Name = string.Empty;
        public ScriptParameter Param;
        public string Value = string.Empty;
        public ParamValueItem ValObj;

        public ScriptValue(string name, ScriptParameter param, string value, ParamValueItem valObj = null)
        {
            Name = name;
            Param = param;
            Value = value;
            ValObj = valObj;
        }

        /// <summary>
        /// Leaves Name and Value empty and Param and ValObj null.
        /// </summary>
        public ScriptValue()
        {
        }

        /// <summary>
        /// Comparison for sorting by declared order: entries lacking a Param sort after those with
        /// one, otherwise the difference of Order values decides, e.g. orders 3 and 5 give -2, so 3
        /// comes first.
        /// </summary>
        public static int ScriptValueCompare(ScriptValue x, ScriptValue y)
        {
            if (x == null || x.Param == null)
                return 1;
            if (y == null || y.Param == null)
                return -1;
            return x.Param.Order - y.Param.Order;
        }

        /// <summary>
        /// Builds a case-insensitive name-to-value table from declared parameters; a null Params
        /// gives an empty table, and a null Args leaves every parameter with value "" and no
        /// ValObj.
        /// </summary>
        public static Dictionary<string, ScriptValue> GetParamDefaults(string dbgDescription, IEnumerable<ScriptParameter> Params, IEnumerable<ParamValueItem> Args = null)
        {
            var result = new Dictionary<string, ScriptValue>(StringComparer.OrdinalIgnoreCase);
            if (Params == null)
                return result;
            if (Args == null)
                Args = new List<ParamValueItem>();

            foreach (var param in Params)
            {
                // Arguments are tied to parameters by MyParamProxy_ID, not by name.
                var paramArgs = Args.Where(v => v.MyParamProxy_ID == param.MyParamProxy_ID).ToList();
                // The result of this check is not used; when more than one argument matches, the
                // first is taken anyway.
                Log.DALVIREN.DbgAssertFormat(paramArgs.Count <= 1, "[{0}] {1} arguments for parameter {2}", dbgDescription, paramArgs.Count, param.ToStringD());
                var arg = paramArgs.FirstOrDefault();
                string value = "";
                // Without a matching argument the value stays "", never null.
                if (arg != null)
                    value = ParamValueItem.GetStringValue(arg);
                // Indexer assignment means two parameters whose names differ only in case collapse
                // into one entry, the later overwriting the earlier.
                result[param.Name] = new ScriptValue(param.Name, param, value, arg);
            }
            return result;
        }

        /// <summary>
        /// Builds a table of ad-hoc values with no Param; both arrays must be non-null and pair by
        /// index.
        /// </summary>
        public static Dictionary<string, ScriptValue> GetParams(string dbgDescription, string[] Names, string[] Values)
        {
            var result = new Dictionary<string, ScriptValue>(StringComparer.OrdinalIgnoreCase);
            Log.DALVIREN.DbgAssertFormat(Names.Length == Values.Length, "[{0}] Ignoring inconsistent parameter/value entries: {1} names but {2} values!", dbgDescription, Names.Length, Values.Length);
            // Extra entries in the longer array are dropped, e.g. 3 names and 2 values give at
            // most 2 entries.
            int count = Math.Min(Names.Length, Values.Length);
            for (int i = 0; i < count; i++)
            {
                string name = Names[i];
                string value = Values[i];
                // The entry is written only when this call returns true; its condition is that the
                // name, compared case-insensitively, is not yet in the table.
                if (Log.DALVIREN.DbgAssertFormat(!result.ContainsKey(name), "[{0}] Ignoring multiple parameter name occurence: '{1}'='{2}'", dbgDescription, name, value))
                    result[name] = new ScriptValue(name, null, value);
            }
            return result;
        }

        /// <summary>
        /// Applies runtime name/value pairs to ActionDefaults in place and returns how many pairs
        /// were examined, not how many were accepted; name matching follows the dictionary's own
        /// comparer.
        /// </summary>
        public static int MergeRuntimeParams(EntityContext jobctx, string dbgDescription, Dictionary<string, ScriptValue> ActionDefaults, string[] Names, string[] Values, bool RejectRef = true, bool RejectHidden = true)
        {
            // Remembers each entry's stored argument before the first accepted override clears
            // ValObj, so a name given twice is still checked against its original reference and
            // hidden settings.
            var origValObjs = new Dictionary<ScriptValue, ParamValueItem>();
            Log.DALVIREN.DbgAssertFormat(Names.Length == Values.Length, "[{0}] Ignoring inconsistent parameter/value entries: {1} names but {2} values!", dbgDescription, Names.Length, Values.Length);
            int count = Math.Min(Names.Length, Values.Length);
            for (int i = 0; i < count; i++)
            {
                string name = Names[i];
                string value = Values[i];
                // Names unknown to the table are added as plain values with no Param, skipping the
                // reference and hidden checks below.
                ScriptValue current = ActionDefaults.ContainsKey(name) ? ActionDefaults[name] : null;
                if (current == null)
                {
                    ActionDefaults[name] = new ScriptValue(name, null, value);
                    continue;
                }

                ParamValueItem valObj;
                // On a repeat of the same name, ValObj is already null, so the remembered argument
                // is used instead.
                if (!origValObjs.TryGetValue(current, out valObj))
                    valObj = current.ValObj;
                // Reference-type input is accepted only when the argument implements IMultiRef
                // with RT_IsMulti set; otherwise it is logged and skipped, leaving the default
                // untouched.
                if (RejectRef && (_IsRefType(current) || valObj is IMultiRef))
                {
                    var multiRef = valObj as IMultiRef;
                    if (multiRef == null || !multiRef.RT_IsMulti)
                    {
                        Log.DALVIREN.WarnFormat("[{0}] Ignoring input value '{1}' for ref-type parameter '{2}'!", dbgDescription, value, name);
                        continue;
                    }
                    // The runtime text is replaced by the validated reference; a null or empty
                    // result means the selection is rejected.
                    string validated = multiRef.GetValidatedRef(jobctx, value);
                    if (string.IsNullOrEmpty(validated))
                    {
                        Log.DALVIREN.WarnFormat("[{0}] Ignoring input value '{1}' for ref-type parameter '{2}' (invalid ref selection)!", dbgDescription, value, name);
                        continue;
                    }
                    value = validated;
                }

                // Hidden arguments keep their default value; the input is only logged.
                if (RejectHidden && valObj != null && valObj.HideOnRun)
                {
                    Log.DALVIREN.WarnFormat("[{0}] Ignoring input value '{1}' for hidden parameter '{2}'!", dbgDescription, value, name);
                }
                else
                {
                    // After an accepted override the entry carries just the string value, and
                    // origValObjs keeps its former argument for the rest of this loop.
                    current.Value = value;
                    if (!origValObjs.ContainsKey(current))
                        origValObjs[current] = valObj;
                    current.ValObj = null;
                }
            }
            return count;
        }

        /// <summary>
        /// Decides reference type either from the argument implementing IMultiRef or from the
        /// declared type being credentials, PSSession or CimSession; since aliases share values, a
        /// parameter declared CredentialName (1) also counts.
        /// </summary>
        private static bool _IsRefType(ScriptValue par)
        {
            if (par.ValObj is IMultiRef)
                return true;
            ScriptParameter param = par.Param;
            return param != null && (param.ParamType == ParamType.ptCredentials || param.ParamType == ParamType.ptPSSession || param.ParamType == ParamType.ptCimSession);
        }
    }

    /// <summary>
    /// Implemented by stored argument values; MergeRuntimeParams reads RT_IsMulti to decide whether
    /// runtime input may replace a reference, and GetValidatedRef to turn that input into the kept
    /// value, null or empty meaning rejection.
    /// </summary>
    public interface IMultiRef
    {
        // this prop is serialized and communicated to client
        bool RT_IsMulti { get; set; }

        // this method only exists in server model (Base)
        string GetValidatedRef(EntityContext jobctx, string input);
    }
}
