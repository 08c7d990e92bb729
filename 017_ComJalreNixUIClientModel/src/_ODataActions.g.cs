using System;

namespace Com.JalreNix.UI.ClientModel
{
	public partial class _ODataActions
	{
		public class ActionContextItem
		{
			public static string CreateAction = "Default.CreateAction";

			public class CreateActionParams : IODataActionParams
			{
				public string Title { get; set; }
				public long OwnerID { get; set; }
				public string Comment { get; set; }
				public long ScriptID { get; set; }
				public string IDLIST_Tags { get; set; }
			}

			public static string GetActionUsedBy = "Default.GetActionUsedBy";

			public static string ChangeActionOwner = "Default.ChangeActionOwner";

			public class ChangeActionOwnerParams : IODataActionParams
			{
				public long NewOwner { get; set; }
			}

			public static string ChangeAction = "Default.ChangeAction";

			public class ChangeActionParams : IODataActionParams
			{
				public long[] ScriptParameters { get; set; }
				public string[] Values { get; set; }
				public bool[] Hides { get; set; }
				public string[] TypeHints { get; set; }
				public string[] InputRefs { get; set; }
			}

			public static string UpdateAssignments = "Default.UpdateAssignments";

			public class UpdateAssignmentsParams : IODataActionParams
			{
				public long[] Assignments { get; set; }
			}

			public static string GetOpenActionScript = "Default.GetOpenActionScript";

			public class GetOpenActionScriptParams : IODataActionParams
			{
			}

			public static string GetOpenActionParams = "Default.GetOpenActionParams";

			public class GetOpenActionParamsParams : IODataActionParams
			{
			}

			public static string GetOpenActionValues = "Default.GetOpenActionValues";

			public class GetOpenActionValuesParams : IODataActionParams
			{
			}

			public static string StartActionSimple = "Default.StartActionSimple";

			public class StartActionSimpleParams : IODataActionParams
			{
				public bool Verbose { get; set; }
				public long[] ScriptParameters { get; set; }
				public string[] Values { get; set; }
				public string[] Options { get; set; }
				public int[] RunFlags { get; set; }
			}

			public static string StartDALVIRENAction = "Default.StartDALVIRENAction";

			public class StartDALVIRENActionParams : IODataActionParams
			{
				public string[] TargetNames { get; set; }
				public string[] ParamNames { get; set; }
				public string[] ParamValues { get; set; }
				public string[] Options { get; set; }
				public int[] RunFlags { get; set; }
			}

			public static string StartDALVIRENNamedAction = "Default.StartDALVIRENNamedAction";

			public class StartDALVIRENNamedActionParams : IODataActionParams
			{
				public string ActionName { get; set; }
				public string[] TargetNames { get; set; }
				public string[] ParamNames { get; set; }
				public string[] ParamValues { get; set; }
				public string[] Options { get; set; }
				public int[] RunFlags { get; set; }
			}

			public static string StartAction = "Default.StartAction";

			public class StartActionParams : IODataActionParams
			{
				public string IDLIST_Targets { get; set; }
				public long CredID { get; set; }
				public bool PreferMyUserCredential { get; set; }
				public AuthMethod PSAuth { get; set; }
				public bool Verbose { get; set; }
				public bool ReportWidthLarge { get; set; }
				public bool ReportSizeLarge { get; set; }
				public int TimeoutSecs { get; set; }
				public long[] ScriptParameters { get; set; }
				public string[] Values { get; set; }
				public string[] Options { get; set; }
				public int[] RunFlags { get; set; }
			}
		}

		public class TargetItem
		{
			public static string CreateTarget = "Default.CreateTarget";

			public class CreateTargetParams : IODataActionParams
			{
				public string DisplayName { get; set; }
				public long OwnerID { get; set; }
				public string ComputerName { get; set; }
				public string Comment { get; set; }
				public string[] TagNames { get; set; }
			}

			public static string GetTargetUsedBy = "Default.GetTargetUsedBy";

			public static string ChangeTargetOwner = "Default.ChangeTargetOwner";

			public class ChangeTargetOwnerParams : IODataActionParams
			{
				public long NewOwner { get; set; }
			}
		}

		public class JobControl
		{
			public static string GetMyReports = "Default.GetMyReports";

			public class GetMyReportsParams : IODataActionParams
			{
				public long ActionID {get;set;}
			}
		}

		public class ScriptRef
		{
			public static string ReloadScriptLibrary = "Default.ReloadScriptLibrary";

			public static string GetScriptJobControls = "Default.GetScriptJobControls";

			public static string GetScriptUsedBy = "Default.GetScriptUsedBy";

			public static string ChangeScriptOwner = "Default.ChangeScriptOwner";

			public class ChangeScriptOwnerParams : IODataActionParams
			{
				public long NewOwner { get; set; }
			}
		}

		public class PSScript
		{
			public static string GetScriptContent = "Default.GetScriptContent";

			public class GetScriptContentParams : IODataActionParams
			{
				public bool Lock { get; set; }
			}

			public static string SetScriptContent = "Default.SetScriptContent";

			public class SetScriptContentParams : IODataActionParams
			{
				public string ContentBase64 { get; set; }
				public bool Unlock { get; set; }
				public string CIComment { get; set; }
			}

			public static string GetMyScripts = "Default.GetMyScripts";

			public static string CreateScript = "Default.CreateScript";

			public class CreateScriptParams : IODataActionParams
			{
				public string Name { get; set; }
				public long OwnerID { get; set; }
				public string RT_Tags { get; set; }
				public string ContentBase64 { get; set; }
			}

			public static string GetScriptHistory = "Default.GetScriptHistory";
		}

		public class UserCredentials
		{
			public static string CreateUserCredentials = "Default.CreateUserCredentials";

			public class CreateUserCredentialsParams : IODataActionParams
			{
				public string DisplayName { get; set; }
				public long OwnerID { get; set; }
				public string Username { get; set; }
				public string Domain { get; set; }
				public string CredManKey { get; set; }
				public string RT_Password { get; set; }
				public string RT_Tags { get; set; }
			}

			public static string GetCredUsedBy = "Default.GetCredUsedBy";

			public static string ChangeCredOwner = "Default.ChangeCredOwner";

			public class ChangeCredOwnerParams : IODataActionParams
			{
				public long NewOwner { get; set; }
			}
		}

		public class TagItem
		{
			public static string CreateTagItems = "Default.CreateTagItems";

			public class CreateTagItemsParams : IODataActionParams
			{
				public string[] DisplayNames { get; set; }
			}

			public static string GetActionTagItems = "Default.GetActionTagItems";

			public class GetActionTagItemsParams : IODataActionParams
			{
			}

			public static string GetCredentialTagItems = "Default.GetCredentialTagItems";

			public class GetCredentialTagItemsParams : IODataActionParams
			{
			}

			public static string GetScriptTagItems = "Default.GetScriptTagItems";

			public class GetScriptTagItemsParams : IODataActionParams
			{
			}

			public static string GetTargetTagItems = "Default.GetTargetTagItems";

			public class GetTargetTagItemsParams : IODataActionParams
			{
			}
		}

		public class LicInfo
		{
			public static string ValidateLicense = "Default.ValidateLicense";

			public class ValidateLicenseParams : IODataActionParams
			{
			}
		}

		public class RoleAssignment
		{
			public static string CreateAccount = "Default.CreateAccount";

			public class CreateAccountParams : IODataActionParams
			{
				public long RoleID { get; set; }
				public string DisplayName { get; set; }
				public ClaimScope Scope { get; set; }
				public string Domain { get; set; }
				public string ClaimName { get; set; }
				public string ClaimValue { get; set; }
				public string ClaimType { get; set; }
				public string ActionIDs { get; set; }
			}

			public static string UpdateAssignments = "Default.UpdateAssignments";

			public class UpdateAssignmentsParams : IODataActionParams
			{
				public long ActionID { get; set; }
				public long[] Assignments { get; set; }
			}

			public static string GetTemplate = "Default.GetTemplate";
		}

		public class RoleClaim
		{
			public static string RetrieveClaimData = "Default.RetrieveClaimData";

			public class RetrieveClaimDataParams : IODataActionParams
			{
				public ClaimScope Scope { get; set; }
				public string Search { get; set; }
				public string Domain { get; set; }
				public long TargetID { get; set; }

			}
			public static string CreateClaim = "Default.CreateClaim";

			public static string GetTemplate = "Default.GetTemplate";
		}

		public class ISelection
		{
			public static string CreateSelection = "Default.CreateSelection";

			public class CreateSelectionParams : IODataActionParams
			{
				public string Type { get; set; }
				public string DisplayName { get; set; }
				public long OwnerID { get; set; }
				public string Comment { get; set; }
				public string TagNames { get; set; }
			}

			public static string GetSelectionUsedBy = "Default.GetSelectionUsedBy";

			public static string ChangeSelectionOwner = "Default.ChangeSelectionOwner";

			public class ChangeSelectionOwnerParams : IODataActionParams
			{
				public long NewOwner { get; set; }
			}
		}
	}

	[Flags]
	public enum DALVIRENDisplayAttributes
	{
		None = 0,
		Password = 0x0001, Multiline = 0x0002, Readonly = 0x0004, Splatting = 0x0008, Date = 0x0010, 
		Alias = 0x0020
	}
	[Flags]
	public enum ActionAutoRunFlags
	{
		None = 0, RunOnce = 0x0001, RunInitially = 0x0002, RunStartup = 0x0004
	}

	public enum ActionSyncAction
	{
		asaCancel, asaCancelSuccess, asaQueue
	}

	public enum ActionSyncMode
	{
		asmOff, asmSameAction, asmSameScript
	}

	public enum AuthMethod
	{
		Basic, Credssp, Default, Digest, Kerberos, Negotiate, NegotiateWithImplicitCredential
	}

	public enum AzDisplayOptions
	{
		azDisplayName = 1, azUPN, azCustom, azDisplayNameMail, azMailDisplayNameUpn
	}

	public enum AzFilterMethod
	{
		azStartsWith = 1, azEndsWith, azSubstringOf
	}

	public enum AzKeyOptions
	{
		azID = 1, azURI, azCustom, azObjectJSON
	}

	public enum AzSearchOptions
	{
		azOptBaseUsers = 1, azOptBaseGroups, azOptMembers, azOptMemberOf = 6, azOptMSGraphQuery, 
		azOptKustoQuery, azOptKustoExplorer
	}

	public enum AzureADEnv
	{
		AzureCloud, AzureChinaCloud, AzureUSGovernment, AzureGermanyCloud
	}

	public enum ClaimScope
	{
		ClaimsBased, LocalGroups, ActiveDirectory, AzureAD, BasicAuth
	}

	public enum ConnectionTypes
	{
		NONE, LOCAL, WSMAN, SSH, CIM, VM, DOCKER
	}

	public enum DirDisplayOptions
	{
		disName = 1, disNameDn, disCustom, disLastFirstMail, disLastFirstSam, disSamDn, 
		disSamNameMail, disMailNameUpn,
		dirDispEqukey = disName
	}

	public enum DirFltElemTypes
	{
		fltElemAll, fltElemUser, fltElemGroup, fltElemComputer
	}

	public enum DirFltGroupProps
	{
		fltAll, fltSecurityGroup, fltDistributionGroup
	}

	public enum DirFltUserProps
	{
		fltAll, fltEnabled, fltOnlyDisabled, fltOnlyLocked
	}

	public enum DirKeyOptions
	{
		keyDn = 1, keySam, keyUpn = 5, keyAdsPath = 3, keyCustom, keyObjectGUID = 6, keyObjectJSON,
		dirKeyGUID = keyObjectGUID
	}

	public enum DirSearchOptions
	{
		dirOptBaseOUs, dirOptBaseUsers, dirOptBaseGroups, dirOptMembers, dirOptBaseComputers, 
		dirOptBasePrinters, dirOptMemberOf, dirOptCategory, dirOptLDAPFilter
	}

	public enum ExecutionSource
	{
		exsUnknown, exsAppAdmin, exsAppDelegate, exsAppSelf, exsConnectorWeb, exsConnectorEIn, 
		exsActionScheduled, exsQueryScheduled, exsQueryInteractive, exsQueryTest, exsTargetTest
	}

	public enum ImplicationType
	{
		Never, OnError, OnSuccess, Always
	}

	public enum LicenseFeature
	{
		LFSched, LFAuthz, LFRemote, LFWebSvcConnect, LFSQLConnect, LFEOutConnect, LFEInConnect, 
		LFEndUser, LFPwdServer, LFOEM
	}

	public enum LicenseTypes
	{
		Evaluation = 1, Freeware, Fullversion, FullversionOverdue, LicenseErroneous
	}

	public enum LocalExecutionTypes
	{
		LocalNone = 0, LocalRunAs = 1, LocalLoopback = 2, LocalImpersonate = 3
	}

	public enum ParamType
	{
		ptDefault, ptCredentials, ptString, ptBool, ptSwitch, ptNumber, ptDate, ptSecureString, 
		ptPSSession, ptCimSession, ptHashtable, ptPSCustomObject
	}

	public enum PayloadKind
	{
		pldPSScript, pldScriptRef, pldScriptBlock, pldScriptFunction
	}

	public enum PwdServer
	{
		None = 0, PleasantV4 = 1, ThycoticSecretServer = 2, CyberArkAIM = 3, ThycoticWinIntegrated =  4,
		PasswordstateWinIntegrated = 5
	}

	public enum PwdSource
	{
		CredMan = 0, None = 1, PwdServer = 2, SSHStoreFile = 3, SSHKeyFile = 4, CertStore = 5, 
		SecretsMgmt = 6,
	}

	public enum ScheduleFeedback
	{
		schOK = 0, schOFFLic, schOFFNone, schOFFEnd, schOFFOther
	}

	public enum ScheduleMode
	{
		modeDaily = 0, modeMinutes = 1, modeXMonth = 2
	}

	public enum ScriptType
	{
		Unknown, PowerShell, VBScript, JScript,
		PSScript = PowerShell
	}

	public enum TargetContainerMode
	{
		tcAllParallel = 0, tcAllSequential = 1, tcOneRoundRobin = 2, tcOneRetry = 3
	}

	public enum TileColors
	{
		colChewbacca = 0, colGolden = 1, colCobalt = 2, colObiWan = 3, colYoda = 4, colLeia = 5, 
		colLuke = 6, colR2D2 = 7, colLightgrey = 8, colToyo = 9,
		Gray = colLightgrey, Zinc = colLightgrey
	}

	public enum WSManTypes
	{
		WSMAN, LOCAL, CUSTOM, EXCHANGE
	}
}
