using System;

namespace Com.JalreNix.Util.DirectoryServices
{
	/// <summary>
	/// AD categories
	/// </summary>
	public enum ADCategory
	{
		/// <summary>
		/// These values are returned from DirectoryEntry
		/// </summary>
		Unknown,
		/// <summary>
		/// The order matters only if values are stored as numbers; Unknown is zero and is the
		/// default for an unset category.
		/// </summary>
		Person,
		Group,
		OrganizationalUnit,
		Computer,
		Printer,
		Container,
		Domain,
		ForeignSecurityPrincipal,
		BuiltinDomain,
		// not from AD
		Dummy,
		/// <summary>
		/// A distribution group: a group without the Security flag in its groupType.
		/// </summary>
		DL,
		// names used by the selection queries
		Any = Unknown,
		SecurityGroup = Group,
		OU = OrganizationalUnit,
	}

	/// <summary>
	/// http://msdn.microsoft.com/en-us/library/cc223142.aspx
	/// </summary>
	[Flags]
	public enum ADS_GroupType : uint
	{
		/// <summary>
		/// Group for Windows NT/Windows 2000 built-in system groups. Use the flag only for the groups that are built into Windows.
		/// </summary>
		System = 0x00000001,

		/// <summary>
		/// Security-enabled global group.
		/// </summary>
		Global = 0x00000002,

		/// <summary>
		///  Security-enabled local group.
		/// </summary>
		Domain = 0x00000004,

		/// <summary>
		/// Security-enabled universal group.
		/// </summary>
		Universal = 0x00000008,

		/// <summary>
		/// Basic application group.
		/// </summary>
		APP_Basic = 0x00000010,

		/// <summary>
		///  LDAP query group.
		/// </summary>
		APP_Query = 0x00000020,

		/// <summary>
		/// Security-enabled group. Set this flag for security groups. If this flag is not set, then the group is a distribution group.
		/// </summary>
		Security = 0x80000000,
	}

	/// <summary>
	/// http://support.microsoft.com/kb/305144/en-us
	/// </summary>
	[Flags]
	public enum ADS_UserAccountControl : uint
	{
		/// <summary>
		/// Values are bit flags that are combined in userAccountControl; test with a bitwise AND,
		/// for example 0x202 is NORMAL_ACCOUNT together with ACCOUNTDISABLE.
		/// </summary>
		SCRIPT = 0x00000001,              // The logon script is run. Do not use.
		ACCOUNTDISABLE = 0x00000002,      // The user account is disabled.
		HOMEDIR_REQUIRED = 0x00000008,    // The home directory is required.
		LOCKOUT = 0x00000010,             // The user account is locked.
		PASSWD_NOTREQD = 0x00000020,      // No password is required.
		PASSWD_CANT_CHANGE = 0x00000040,  // The user cannot change the password.
		ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0x00000080, // The user can send an encrypted password.
		TEMP_DUPLICATE_ACCOUNT = 0x00000100,  // This is an account for users whose primary account is in another domain. This account provides user access to this domain, but not to any domain that trusts this domain. Also known as a local user account.
		NORMAL_ACCOUNT = 0x00000200,      // This is a default account type that represents a typical user.
		INTERDOMAIN_TRUST_ACCOUNT = 0x00000800,   // This is a permit to trust an account for a domain that trusts other domains.
		WORKSTATION_TRUST_ACCOUNT = 0x00001000,   // This is a computer account for a computer that is a member of this domain.
		SERVER_TRUST_ACCOUNT = 0x00002000,        // This is a computer account for a system backup domain controller that is a member of this domain.
		DONT_EXPIRE_PASSWD = 0x00010000,  // Represents the password, which should never expire on the account.
		MNS_LOGON_ACCOUNT = 0x00020000,   // This is an MNS logon account.
		SMARTCARD_REQUIRED = 0x00040000,  // When this flag is set, it forces the user to log on by using a smart card.
		TRUSTED_FOR_DELEGATION = 0x00080000,  // When this flag is set, the service account (the user or computer account) under which a service runs is trusted for Kerberos delegation. Any such service can impersonate a client requesting the service.
		NOT_DELEGATED = 0x00100000,   // When this flag is set, the security context of the user is not delegated to a service even if the service account is set as trusted for Kerberos delegation.
		USE_DES_KEY_ONLY = 0x00200000,    // Restrict this principal to use only Data Encryption Standard (DES) encryption types for keys.
		DONT_REQUIRE_PREAUTH = 0x00400000,    // This account does not require Kerberos pre-authentication for logging on.
		PASSWORD_EXPIRED = 0x00800000,    // The user's password has expired.
		TRUSTED_TO_AUTHENTICATE_FOR_DELEGATION = 0x01000000   // The account is enabled for delegation. This is a security-sensitive setting; accounts with this option enabled should be strictly controlled. This setting enables a service running under the account to assume a client identity and authenticate as that user to other remote servers on the network.
	}


	/// <summary>
	/// AD search scope
	/// </summary>
	public enum ADSearchScope
	{
		/// <summary>
		/// Identifies the base object as the only possible successful match.
		/// </summary>
		Base,
		/// <summary>
		/// Identifies all child objects one level under the base object, but not the base object itself.
		/// </summary>
		OneLevel,
		/// <summary>
		/// Identifies the base object and all descendants. This means the base object and all its child objects, and their child objects, and so on.
		/// </summary>
		SubTree,
	}
}
