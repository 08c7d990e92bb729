namespace Com.JalreNix.Util.DirectoryServices
{
    using Com.JalreNix.Util.DotNet;
    using Com.JalreNix.Util.DotNet.Crypto;
    using Com.JalreNix.Util.Logging;
    using Com.JalreNix.Util.Util;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.DirectoryServices.ActiveDirectory;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;

    /// <summary>
    /// Represents an Active Directory object. This class is the base for all AD objects like user, group, computer.
    ///
    /// The properties CN and DistinguishedName are preloaded and you can use GetProperty("CN") or GetPropertyString("CN").
    /// Additionally you can pass other AD properties that you want to preload in the constructors.
    /// The properties are accessible via GetProperty or GetPropertyString afterwards.
    /// </summary>
    public class ADObject : IDisposable
    {
        /// <summary>
        /// The LDAP provider URL prefix.
        /// </summary>
        internal const string LDAP_PREFIX = "LDAP://";

        /// <summary>
        /// The eq LDA p_ rootdse.
        /// </summary>
        protected const string LDAP_ROOTDSE = LDAP_PREFIX + "rootDSE";

        /// <summary>
        /// The eq CN.
        /// </summary>
        protected const string PREFIX_CN = "CN=";

        /// <summary>
        /// The eq d c_.
        /// </summary>
        protected const string PREFIX_DC = "DC=";

        /// <summary>
        /// The eq o u_.
        /// </summary>
        protected const string PREFIX_OU = "OU=";

        /// <summary>
        /// The users builtin.
        /// </summary>
        protected const string USERS_BUILTIN = ",CN=Users,DC=";

        /// <summary>
        /// The ad prop canonical name.
        /// </summary>
        internal const string AD_PROP_CANONICAL_NAME = "CN";

        /// <summary>
        /// The ad prop default nc.
        /// </summary>
        internal const string AD_PROP_DEFAULT_NAMING_CONTEXT = "defaultNamingContext";

        /// <summary>
        /// The ad prop distinguished name.
        /// </summary>
        internal const string AD_PROP_DISTINGUISHED_NAME = "distinguishedName";

        /// <summary>
        /// The ad prop dns host name.
        /// </summary>
        internal const string AD_PROP_DNS_HOST_NAME = "dNSHostName";

        /// <summary>
        /// The ad prop given name.
        /// </summary>
        internal const string AD_PROP_GIVEN_NAME = "givenName";

        /// <summary>
        /// The ad prop member.
        /// </summary>
        internal const string AD_PROP_MEMBER = "member";

        /// <summary>
        /// The ad prop member of.
        /// </summary>
        internal const string AD_PROP_MEMBER_OF = "memberOf";

        /// <summary>
        /// The ad prop name.
        /// </summary>
        internal const string AD_PROP_NAME = "name";

        /// <summary>
        /// The ad prop object category.
        /// </summary>
        internal const string AD_PROP_OBJECT_CATEGORY = "objectCategory";

        /// <summary>
        /// The ad prop object sid.
        /// </summary>
        internal const string AD_PROP_OBJECT_SID = "objectSid";

        /// <summary>
        /// The ad prop adspath.
        /// </summary>
        internal const string AD_PROP_PATH = "adspath";

        /// <summary>
        /// The ad prop printer name.
        /// </summary>
        internal const string AD_PROP_PRINTER_NAME = "printerName";

        /// <summary>
        /// The ad prop sam account name.
        /// </summary>
        internal const string AD_PROP_SAM_ACCOUNT_NAME = "sAMAccountName";

        /// <summary>
        /// The ad prop security descriptor.
        /// </summary>
        internal const string AD_PROP_SECURITY_DESCRIPTOR = "ntSecurityDescriptor";

        /// <summary>
        /// The ad prop server name.
        /// </summary>
        internal const string AD_PROP_SERVER_NAME = "serverName";

        /// <summary>
        /// The ad prop short server name.
        /// </summary>
        internal const string AD_PROP_SHORT_SERVER_NAME = "shortServerName";

        /// <summary>
        /// The ad prop surname.
        /// </summary>
        internal const string AD_PROP_SUR_NAME = "sn";

        /// <summary>
        /// The ad prop token groups.
        /// </summary>
        internal const string AD_PROP_TOKEN_GROUPS = "tokenGroups";

        /// <summary>
        /// The ad prop user account control.
        /// </summary>
        internal const string AD_PROP_USER_ACCOUNT_CONTROL = "userAccountControl";

        /// <summary>
        /// The ad prop group type.
        /// </summary>
        internal const string AD_PROP_GROUP_TYPE = "groupType";

        /// <summary>
        /// The ad prop unc name.
        /// </summary>
        internal const string AD_PROP_UNC_NAME = "uNCName";

        /// <summary>
        /// The ad prop print share name.
        /// </summary>
        internal const string AD_PROP_PRINT_SHARE_NAME = "printShareName";

        /// <summary>
        /// The ad prop print network address.
        /// </summary>
        internal const string AD_PROP_PRINT_NETWORK_ADDRESS = "printNetworkAddress";

        /// <summary>
        /// The ad prop print MAC address.
        /// </summary>
        internal const string AD_PROP_PRINT_MAC_ADDRESS = "printMACAddress";

        /// <summary>
        /// The ad prop location.
        /// </summary>
        internal const string AD_PROP_LOCATION = "location";

        /// <summary>
        /// The LDA p_ matchin g_ rul e_ bi t_ and.
        /// </summary>
        protected const string LDAP_MATCHING_RULE_BIT_AND = "1.2.840.113556.1.4.803";

        /// <summary>
        /// The LDA p_ matchin g_ rul e_ bi t_ or.
        /// </summary>
        protected const string LDAP_MATCHING_RULE_BIT_OR = "1.2.840.113556.1.4.804";

        /// <summary>
        /// The sid unknown.
        /// </summary>
        internal const string SID_UNKNOWN = "S-1-0-0";

        /// <summary>
        /// The sid everyone.
        /// </summary>
        internal const string SID_EVERYONE = "S-1-1-0";

        /// <summary>
        /// The sidcreator owner.
        /// </summary>
        internal const string SID_CREATOR_OWNER = "S-1-3-0";

        /// <summary>
        /// The sid principa l_ self.
        /// </summary>
        internal const string SID_PRINCIPAL_SELF = "S-1-5-10";

        /// <summary>
        /// The sid authenticate d_ users.
        /// </summary>
        internal const string SID_AUTHENTICATED_USERS = "S-1-5-11";

        /// <summary>
        /// The sid loca l_ system.
        /// </summary>
        internal const string SID_LOCAL_SYSTEM = "S-1-5-18";

        /// <summary>
        /// The sid prin t_ operators.
        /// </summary>
        internal const string SID_PRINT_OPERATORS = "S-1-5-32-550";

        /// <summary>
        /// The sid unknow n_ name.
        /// </summary>
        internal const string SID_UNKNOWN_NAME = "Unknown";

        /// <summary>
        /// The sid everyon e_ name.
        /// </summary>
        internal const string SID_EVERYONE_NAME = "Everyone";

        /// <summary>
        /// The sidcreato r_ owne r_ name.
        /// </summary>
        internal const string SID_CREATOR_OWNER_NAME = "Creator Owner";

        /// <summary>
        /// The sid principa l_ sel f_ name.
        /// </summary>
        internal const string SID_PRINCIPAL_SELF_NAME = "Principal Self";

        /// <summary>
        /// The sid authenticate d_ user s_ name.
        /// </summary>
        internal const string SID_AUTHENTICATED_USERS_NAME = "Authenticated Users";

        /// <summary>
        /// The sid loca l_ syste m_ name.
        /// </summary>
        internal const string SID_LOCAL_SYSTEM_NAME = "Local System";

        /// <summary>
        /// The sid prin t_ operator s_ name.
        /// </summary>
        internal const string SID_PRINT_OPERATORS_NAME = "Print Operators";

        /// <summary>
        /// The limit of results when making LDAP queries using paging.
        /// </summary>
        private const int LDAP_SEARCHRESULT_SIZELIMIT = 1000;

        /// <summary>
        /// The user properties to filter.
        /// </summary>
        public static readonly string[] USER_PROPERTIES_TO_FILTER = new[] { "CN", "name", "sAMAccountName", "objectSid", "userPrincipalName", "sn", "givenName", "mail" };

        /// <summary>
        /// The group properties to filter.
        /// </summary>
        public static readonly string[] GROUP_PROPERTIES_TO_FILTER = new[] { "CN", "name", "sAMAccountName", "objectSid" };

        /// <summary>
        /// The computer properties to filter.
        /// </summary>
        public static readonly string[] COMPUTER_PROPERTIES_TO_FILTER = new[] { "CN", "name", "sAMAccountName", "objectSid", "dNSHostname" };

        /// <summary>
        /// The printer properties to filter.
        /// </summary>
        public static readonly string[] PRINTER_PROPERTIES_TO_FILTER = new[] { "CN", "name", "printerName", "uNCName" };

        /// <summary>
        /// The OU properties to filter.
        /// </summary>
        public static readonly string[] OU_PROPERTIES_TO_FILTER = new[] { "OU", "name" };

        /// <summary>
        /// The default properties to filter.
        /// </summary>
        public static readonly string[] DEFAULT_PROPERTIES_TO_FILTER = new[] { "CN", "OU", "name" };

        /// <summary>
        /// The m categories.
        /// </summary>
        private static string[] mCategories = new[] {
            "CN=Unknown", "CN=Person", "CN=Group", "CN=Organizational-Unit", "CN=Computer", "CN=Print-Queue",
            "CN=Container", "CN=Domain", "CN=Foreign-Security-Principal", "CN=Builtin-Domain"
        };

        /// <summary>
        /// The errors.
        /// </summary>
        protected static List<string> errors = new List<string>();

        /// <summary>
        /// The m search helpers.
        /// </summary>
        protected static Dictionary<string, ADSearchHelper> mSearchHelpers = null;

        /// <summary>
        /// The error exceptions.
        /// </summary>
        internal static bool ErrorExceptions = false;

        /// <summary>
        /// The ads path.
        /// </summary>
        protected string mAdsPath;

        /// <summary>
        /// The name.
        /// </summary>
        protected string mName;

        /// <summary>
        /// The has children flag.
        /// </summary>
        protected bool mHasChildren;

        /// <summary>
        /// The category.
        /// </summary>
        protected ADCategory mCategory;

        /// <summary>
        /// The preloaded properties as strings.
        /// </summary>
        private Dictionary<string, string> _Properties;

        /// <summary>
        /// Gets or sets the cr item.
        /// </summary>
        protected CItem CrItem { get; set; }

        /// <summary>
        /// Gets the properties.
        /// </summary>
        public PropertyCollection Properties { get; private set; }

        /// <summary>
        /// Gets or sets the item id.
        /// </summary>
        public Guid ItemID
        {
            get { return _ItemID; }
            internal set { _ItemID = value; }
        }

        /// <summary>
        /// Gets or sets the ads path to the AD object.
        /// </summary>
        public string AdsPath
        {
            get { return mAdsPath; }
            protected set
            {
                // Blank values are ignored, so a failed bind leaves the earlier path and Path in
                // place.
                if (!string.IsNullOrWhiteSpace(value)) 
                {
                    mAdsPath = value;
                    Path = BuildPathName(mAdsPath);
                }
            }
        }

        /// <summary>
        /// Gets the path.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Gets or sets the Name.
        /// </summary>
        public string Name 
        {
            get { return mName; }
            internal set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (value.IndexOf(PREFIX_CN) == 0 || value.IndexOf(PREFIX_OU) == 0 || value.IndexOf(PREFIX_DC) == 0)
                    {
                        // All three prefixes are three characters long, so cutting
                        // PREFIX_CN.Length also strips "OU=" or "DC=". For example, "OU=Sales"
                        // becomes "Sales". The check is case-sensitive, so "cn=Sales" is kept
                        // whole.
                        this.mName = value.Substring(PREFIX_CN.Length);
                    }
                    else
                    {
                        this.mName = value;
                    }
                }
            }       
        }

        /// <summary>
        /// Gets or sets the category of the object.
        /// </summary>
        public ADCategory Category
        {
            get { return mCategory; }
            internal set { mCategory = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this object has children.
        /// </summary>
        public bool HasChildren
        {
            get { return mHasChildren; }
            internal set { mHasChildren = value; }
        }

        /// <summary>
        /// Gets or sets the parent of this ADObject instance.
        /// </summary>
        public ADObject Parent { get; internal set; }

        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        public string Domain { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether [RO is ad object].
        /// </summary>
        public bool IsADObject
        {
            get { return _IsADObject; }
            protected set { _IsADObject = value; }
        }

        /// <summary>
        /// Gets the key string.
        /// </summary>
        public string KeyString
        {
            get
            {
                string tKeyString = null;

                if (this is ISAMAccount)
                {
                    tKeyString = (this as ISAMAccount).SAMAccountName;
                }

                if (string.IsNullOrEmpty(tKeyString))
                {
                    // Objects without a SAM account name, such as units and printers, are keyed by
                    // their ADS path.
                    tKeyString = this.AdsPath;
                }

                return tKeyString;
            }
        }

        #region Static Methods

        /// <summary>
        /// The props as dict.
        /// </summary>
        /// <param name="adobj">
        /// The adobj.
        /// </param>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        public static Dictionary<string, object> PropsAsDict(ADObject adobj)
        {
            Dictionary<string, object> propsAsDict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (adobj == null)
            {
                return propsAsDict;
            }

            foreach (string propName in adobj._Properties.Keys)
            {
                propsAsDict.Add(propName, adobj._Properties[propName]);
            }

            return propsAsDict;
        }

        /// <summary>
        /// The get directory entry.
        /// </summary>
        /// <param name="theADsPath">
        /// The the ADs path.
        /// </param>
        /// <param name="item">
        /// The credentials.
        /// </param>
        /// <returns>
        /// The <see cref="DirectoryEntry"/>.
        /// </returns>
        protected static DirectoryEntry GetDirectoryEntry(string theADsPath, CItem item = null)
        {
            // Without credentials the path must already exist, otherwise this throws. With
            // credentials no existence check is made and binding happens on first use.
            if (item == null)
                if (DirectoryEntry.Exists(theADsPath))
                    return new DirectoryEntry(theADsPath);
                else
                    throw new Exception(string.Format(@"The path '{0}' does not exist.", theADsPath));

            // The secure password is turned into a plain string for the DirectoryEntry
            // constructor.
            return new DirectoryEntry(theADsPath, item.UserName, DPUtils.SecureStringToString(item.Password));
        }

        /// <summary>
        /// The normalize to ads path.
        /// </summary>
        /// <param name="DNOrAds">
        /// The DN or ads.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string NormalizeToAdsPath(string DNOrAds)
        {
            DNOrAds = DNOrAds.Trim();

            // If any escaped '=' or ',' is present, the spaces are left as they are for the whole
            // string, so escaped values are not altered.
            if (!DNOrAds.Contains(@"\="))
            {
                // Replace works on non-overlapping matches, so "a  =b" only becomes "a =b" after
                // one pass. The loop repeats until no space is left next to '='.
                while (DNOrAds.Contains(@" ="))
                {
                    DNOrAds = DNOrAds.Replace(@" =", @"=");
                }

                while (DNOrAds.Contains(@"= "))
                {
                    DNOrAds = DNOrAds.Replace(@"= ", @"=");
                }
            }

            if (!DNOrAds.Contains(@"\,"))
            {
                while (DNOrAds.Contains(@", "))
                {
                    DNOrAds = DNOrAds.Replace(@", ", @",");
                }

                while (DNOrAds.Contains(@" ,"))
                {
                    DNOrAds = DNOrAds.Replace(@" ,", @",");
                }
            }

            if (DNOrAds.StartsWith(LDAP_PREFIX))
            {
                return DNOrAds;
            }

            if (DNOrAds.Contains('=') && !DNOrAds.Contains(@"/CN") &&
                !DNOrAds.Contains(@"/OU") && !DNOrAds.Contains(@"/DC"))
            {
                DNOrAds = this.Domain + @"/" + DNOrAds;
            }
            return LDAP_PREFIX + DNOrAds;
        }

        /// <summary>
        /// Escate LDAP characters.
        /// </summary>
        /// <param name="ldapString">
        /// The original LDAP string.
        /// </param>
        /// <returns>
        /// The escaped LDAP string.
        /// </returns>
        public static string EscapeLdapString(string ldapString)
        {
            // A lone "*" is passed through unescaped so it still works as a presence or match-all
            // value. A null string gets past the compare and throws on .Length.
            if (string.Compare("*", ldapString, StringComparison.InvariantCultureIgnoreCase) == 0)
                return ldapString;

            StringBuilder escapedLdap = new StringBuilder();

            for (int i = 0; i < ldapString.Length; ++i)
            {
                switch (ldapString[i])
                {
                    case '\\':
                        escapedLdap.Append(@"\5C");
                        break;

                    case '*':
                        escapedLdap.Append(@"\2A");
                        break;

                    case '(':
                        escapedLdap.Append(@"\28");
                        break;

                    case ')':
                        escapedLdap.Append(@"\29");
                        break;

                    case '\0':
                        escapedLdap.Append(@"\00");
                        break;

                    // '/' is escaped as well as the filter metacharacters, for example "a/b(c)"
                    // becomes "a\2Fb\28c\29".
                    case '/':
                        escapedLdap.Append(@"\2F");
                        break;

                    default:
                        escapedLdap.Append(ldapString[i]);
                        break;
                }
            }

            return escapedLdap.ToString( );
        }

        /// <summary>
        /// The get attribute string.
        /// </summary>
        /// <param name="o">
        /// The o.
        /// </param>
        /// <param name="attr">
        /// The attr.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static string GetAttributeString(object o, string attr)
        {
            if (o == null)
            {
                return string.Empty;
            }

            if (o is object[])
            {
                string val = null;
                foreach (object obj in o as object[])
                {
                    // Values are joined with ';'. An empty first result is replaced by the next
                    // value, so ["", "b"] gives "b". An empty array returns null.
                    if (string.IsNullOrEmpty(val))
                    {
                        val = GetAttributeString(obj, attr);
                    }
                    else
                    {
                        val += ";" + GetAttributeString(obj, attr);
                    }
                }

                return val;
            }
            else if (o is byte[])
            {
                // The SID, GUID and security descriptor blobs get readable forms. Any other byte
                // array is decoded as UTF-8 text.
                if (attr.Equals(@"objectSID", StringComparison.InvariantCultureIgnoreCase))
                {
                    SecurityIdentifier sid;

                    sid = new SecurityIdentifier(o as byte[], 0);

                    if (sid == null)
                    {
                        return string.Empty;
                    }

                    return sid.Value;
                }
                else if (attr.Equals(@"objectGUID", StringComparison.InvariantCultureIgnoreCase))
                {
                    return new Guid(o as byte[]).ToString();
                }
                else if (attr.Equals(@"nTSecurityDescriptor", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        return new CommonSecurityDescriptor(false, false, o as byte[], 0).GetSddlForm(AccessControlSections.All);
                    }
                    catch
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    return Encoding.UTF8.GetString(o as byte[]);
                }
            }
            else if (o is long)
            {
                if (attr.Equals(@"badPasswordTime", StringComparison.InvariantCultureIgnoreCase) ||
                    attr.Equals(@"lastLogon", StringComparison.InvariantCultureIgnoreCase) ||
                    attr.Equals(@"lastLogonTimestamp", StringComparison.InvariantCultureIgnoreCase) ||
                    attr.Equals(@"pwdLastSet", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        // These FILETIME values are printed as UTC in "u" format. Values outside
                        // the DateTime range throw, and fall through to the plain number text.
                        return DateTime.FromFileTimeUtc((long)o).ToString(@"u");
                    }
                    catch
                    {
                    }
                }
            }

            if (o is DateTime)
            {
                return ((DateTime)o).ToString(@"u");
            }
            return o.ToString();
        }

        /// <summary>
        /// Creates an object known by its name only, e.g. a member that is no security principal:
        /// there is no directory object behind it, so IsADObject is false and name, path and key
        /// are the given name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The <see cref="ADObject"/>.</returns>
        public static ADObject CreateSimpleByName(string name)
        {
            ADObject simple = new ADObject(null, ADCategory.Dummy);
            simple.IsADObject = false;
            simple.mName = name;
            simple.mAdsPath = name;
            simple.Path = name;
            simple._Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { AD_PROP_NAME, name } };
            return simple;
        }

        #endregion

        /// <summary>
        /// The get default ldap root.
        /// </summary>
        /// <param name="domain">
        /// The domain.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private string GetDefaultLdapRoot(string domain = null)
        {
            string ldapRoot = null;

            try
            {
                if (string.IsNullOrEmpty(domain))
                {
                    using (DirectoryEntry rootDSE = GetDirectoryEntry(LDAP_ROOTDSE))
                    {
                        // The default naming context read from rootDSE is bound without
                        // credentials, even when this object holds some.
                        ldapRoot = LDAP_PREFIX + rootDSE.Properties[AD_PROP_DEFAULT_NAMING_CONTEXT].Value.ToString();
                    }
                }
                else
                {
                    ldapRoot = NormalizeToAdsPath(domain);
                }
            }
            catch (Exception ex)
            {
                // This is the shared failure pattern: log, rethrow when ErrorExceptions is on,
                // otherwise record the message on one line and return the default. Here that
                // default is null.
                Log.Util.ErrorFormat(ex, "ADObject('{0}').GetDefaultLdapRoot({1})", this.AdsPath, string.IsNullOrEmpty(domain) ? "" : domain);
                if (ErrorExceptions) throw;
                AddError(ex.Message.Replace(System.Environment.NewLine, @" "));
            }

            return ldapRoot;
        }

        /// <summary>
        /// The build path name.
        /// </summary>
        /// <param name="theAdsPath">
        /// The the ads path.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private static string BuildPathName(string theAdsPath)
        {
            string path = null;

            if (!string.IsNullOrWhiteSpace(theAdsPath))
            {
                int index;
                string[] elements;
                List<string> domainElements;

                path = theAdsPath.Substring(LDAP_PREFIX.Length);

                index = path.LastIndexOf('/');

                if (index >= 0)
                {
                    path = path.Substring(index + 1);
                }

                elements = path.Split(new char[] { ',' });

                // A single element, such as a bare host or "DC=corp", is returned as it is,
                // without the DC-to-dot conversion.
                if (elements.Length == 1)
                {
                    path = elements[0];
                }
                else
                {
                    domainElements = new List<string>();

                    // This walks back from the end while elements hold "DC=". In the example it
                    // collects "local" and "corp" and stops with index 1 on "OU=Sales".
                    for (index = elements.Length - 1; index >= 0 && elements[index].Contains(PREFIX_DC, StringComparison.OrdinalIgnoreCase); --index)
                    {
                        string DC = elements[index];

                        int DCIndex;

                        DCIndex = DC.IndexOf(PREFIX_DC, StringComparison.OrdinalIgnoreCase) + PREFIX_DC.Length;

                        domainElements.Add(DC.Substring(DCIndex));

                    }

                    domainElements.Reverse();

                    path = String.Join(@".", domainElements);

                    // The loop stops before element 0, so the first RDN is not appended. The
                    // example yields "corp.local/OU=Sales". Further ancestors are appended in
                    // reverse order, nearest the domain first.
                    for (int i = index; i > 0; --i)
                    {
                        path += @"/" + elements[i];
                    }
                }
            }

            return path;
        }

        /// <summary>
        /// Gets the category.
        /// </summary>
        /// <param name="theObjectCategory">
        /// The the object category.
        /// </param>
        /// <returns>
        /// The <see cref="ADCategory"/>.
        /// </returns>
        internal static ADCategory GetCategory(string theObjectCategory)
        {
            if (!string.IsNullOrWhiteSpace(theObjectCategory))
            {
                int i = 0;
                bool found = false;
                int maxIdx = mCategories.Length - 1;

                // The loop increments before testing, so index 0 ("CN=Unknown") is never matched
                // and i ends on the matching entry. maxIdx keeps ++i inside the array. The match
                // is a substring test, so the first entry contained in the category DN wins.
                while (i < maxIdx && !found)
                {
                    found = theObjectCategory.Contains(mCategories[++i]);
                }

                if (found)
                {
                    // The array index is cast straight to ADCategory, so the order of mCategories
                    // must follow that enum's numbering.
                    return (ADCategory)i;
                }
            }

            return ADCategory.Unknown;
        }

        /// <summary>
        /// Gets the category name.
        /// </summary>
        /// <param name="theCategory">
        /// The the category.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        internal static string GetCategoryName(ADCategory theCategory)
        {
            // Drops "CN=" and the hyphens to get the schema class name used by SchemaFilter. For
            // example, "CN=Print-Queue" becomes "PrintQueue" and "CN=Organizational-Unit" becomes
            // "OrganizationalUnit".
            return mCategories[(int)theCategory].Substring(3).Replace(@"-", string.Empty);
        }

        /// <summary>
        /// Enables the throwing of exceptions that are collected by ADObject.
        /// </summary>
        /// <param name="enable">The falg to enable or disable exception throwing.</param>
        /// <returns>The last value of the enable flag.</returns>
        public static bool EnableErrorExceptions(bool enable = true)
        {
            // The previous state is returned so that a caller can restore it afterwards.
            bool lastState = ErrorExceptions;
            ErrorExceptions = enable;
            return lastState;
        }

        /// <summary>
        /// Adds an error to the error list.
        /// </summary>
        /// <param name="errorMessage">The error message that should be added.</param>
        internal static void AddError(string errorMessage)
        {
            // errors is static, so messages from every instance and thread end up in one List,
            // which has no locking.
            errors.Add(errorMessage);
        }

        /// <summary>
        /// Gets the last error from the error list. The error will be removed from the list.
        /// </summary>
        /// <returns>Returns a error message. If the error list is empty then an empty string will be returned.</returns>
        public static string GetLastError()
        {
            // Errors are returned newest first, and each call removes the one it returns.
            if (errors.Count > 0)
            {
                string errorMessage = errors.Last();
                errors.RemoveAt(errors.Count - 1);
                return errorMessage;
            }
            return string.Empty;
        }

        /// <summary>
        /// Clears the internal error list.
        /// </summary>
        public static void ClearErrors()
        {
            errors.Clear();
        }

        /// <summary>
        /// Determines whether this instance has error.
        /// </summary>
        /// <returns>Returns true, if there an error messages and false if there is non.</returns>
        public static bool HasErrors()
        {
            if (errors.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get detailed information about a DirectoryServices exception.
        /// </summary>
        /// <param name="ex">The exception.</param>
        /// <returns></returns>
        public static string GetDirectoryExceptionDetails(Exception ex)
        {
            int hResult = ex.HResult;
            int useErrorCode = 0;  // for this variable we are searching a value that doesn't match hResult
            string details = String.Format("{0}: HResult=0x{1}", ex.GetType().Name, hResult.ToString("x"));
            var ce = ex as COMException;
            if (ce != null)
            {
                useErrorCode = ce.ErrorCode;
                // A code equal to HResult is not repeated. Output looks like "COMException:
                // HResult=0x... ErrorCode=0x...".
                if (useErrorCode != 0 && useErrorCode != hResult)
                    details += String.Format(" ErrorCode=0x{0}", useErrorCode.ToString("x"));
            }
            var ade = ex as ActiveDirectoryOperationException;
            if (ade != null)
            {
                useErrorCode = ade.ErrorCode;
                if (useErrorCode != 0 && useErrorCode != hResult)
                    details += String.Format(" ErrorCode=0x{0}", useErrorCode.ToString("x"));
            }

            var dce = ex.InnerException as DirectoryServicesCOMException;

            if (dce != null)
            {
                hResult = dce.HResult;
                int errorCode = dce.ErrorCode;
                int extendedError = dce.ExtendedError;
                string errorMessage = dce.ExtendedErrorMessage;

                if (hResult != 0 || errorCode != 0 || extendedError != 0 || !String.IsNullOrEmpty(errorMessage))
                {
                    if (!String.IsNullOrEmpty(details))
                    {
                        details += ", ";
                    }
                    details += "Inner DirectoryServicesCOMException: ";

                }

                // Codes already printed for the outer exception are left out of the inner part.
                if (hResult != 0 && hResult != ex.HResult && hResult != useErrorCode)
                    details += String.Format(" HResult=0x{0}", hResult.ToString("x"));
                if (errorCode != 0 && errorCode != ex.HResult && errorCode != useErrorCode)
                    details += String.Format(" ErrorCode=0x{0}", errorCode.ToString("x"));
                if (extendedError != 0 && extendedError != ex.HResult && extendedError != useErrorCode)
                    details += String.Format(" ExtendedError=0x{0}", extendedError.ToString("x"));
                if (!String.IsNullOrEmpty(errorMessage))
                    details += ": " + errorMessage;
            }

            return details;
        }

        #region ADSEarchHelper management

        /// <summary>
        /// The manage search helpers.
        /// </summary>
        private void ManageSearchHelpers()
        {
            if (null == mSearchHelpers)
            {
                mSearchHelpers = new Dictionary<string, ADSearchHelper>();
            }

            // There is one helper per domain, stored statically and shared by all instances. The
            // first object seen for a domain is the one the helper is created with. No helper is
            // made while Domain is empty.
            if (!string.IsNullOrEmpty(Domain) && !mSearchHelpers.ContainsKey(Domain))
            {
                ADSearchHelper sh = new ADSearchHelper(this);

                mSearchHelpers.Add(Domain, sh);
            }
        }

        #endregion

        /// <summary>
        /// The evaluate category.
        /// </summary>
        /// <param name="theDirEntry">
        /// The the dir entry.
        /// </param>
        private void EvaluateCategory(DirectoryEntry theDirEntry)
        {
            if (theDirEntry.Properties[AD_PROP_OBJECT_CATEGORY] != null)
            {
                IEnumerator objCatIE = theDirEntry.Properties[AD_PROP_OBJECT_CATEGORY].GetEnumerator();

                if (objCatIE != null && objCatIE.MoveNext())
                {
                    string id = objCatIE.Current.ToString();

                    int i = 0;
                    bool found = false;
                    int maxIdx = mCategories.Length - 1;

                    while (i < maxIdx && !found)
                    {
                        // This uses the same scan as GetCategory: entry 0 is skipped, the first
                        // substring hit wins, and with no hit Category keeps its previous value.
                        found = id.Contains(mCategories[++i]);
                    }

                    if (found)
                    {
                        Category = (ADCategory)i;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the domain from path.
        /// </summary>
        /// <param name="adsPath">
        /// The ads path.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        internal string GetDomainFromPath(string adsPath)
        {
            string n = null;

            // A path with a server part returns that host. Paths no longer than the prefix plus
            // two characters, or DN-only paths without "DC=", return null.
            if (!string.IsNullOrWhiteSpace(adsPath) && adsPath.Length > LDAP_PREFIX.Length + 2)
            {
                int index = LDAP_PREFIX.Length;
                int end = adsPath.IndexOf(@"/", index);

                if (end == -1)
                {
                    string[] delimiter = new string[] { @"DC=" };

                    index = adsPath.IndexOf(delimiter[0], index);

                    string[] tok = adsPath.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);

                    for (int i = 1; i < tok.Length; ++i)
                    {
                        tok[i] = tok[i].Replace(',', '.');
                        n += tok[i];
                    }

                }
                else
                {
                    n = adsPath.Substring(index, end - index);
                }
            }
            return n;
        }

        /// <summary>
        /// The create object.
        /// </summary>
        /// <param name="theEntry">
        /// The the entry.
        /// </param>
        /// <returns>
        /// The <see cref="ADObject"/>.
        /// </returns>
        protected ADObject CreateObject(DirectoryEntry theEntry, IEnumerable<string> propertiesToLoad, CItem cItem)
        {
            ADObject adObject = ADObjectFactory.CreateInstance(theEntry, propertiesToLoad, cItem);

            if (adObject != null)
            {
                // Parent is set to the searching object. Disposing a found object leaves the
                // object that found it usable.
                adObject.Parent = this;
            }

            return adObject;
        }

        /// <summary>
        /// The get filter.
        /// </summary>
        /// <param name="theCategory">
        /// The the category.
        /// </param>
        /// <param name="theSearchString">
        /// The the search string.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        protected string GetFilter(ADCategory theCategory, string theSearchString, IEnumerable<string> attributeNames)
        {
            string filter = null;
            string extraFilters = string.Empty;

            // The extra attribute terms are added only for a real search string. "*" already
            // matches via CN and name.
            if (!String.Equals(theSearchString, @"*", StringComparison.OrdinalIgnoreCase))
            {
                // Defaults are chosen only for a non-null, empty list. A null list with a non-"*"
                // search would throw in the foreach below, which is why FindAll passes an empty
                // array instead of null.
                if (attributeNames != null && attributeNames.Count() == 0)
                {
                    switch (theCategory)
                    {
                        case ADCategory.Person:
                            attributeNames = USER_PROPERTIES_TO_FILTER;
                            break;

                        case ADCategory.Group:
                            attributeNames = GROUP_PROPERTIES_TO_FILTER;
                            break;

                        case ADCategory.Computer:
                            attributeNames = COMPUTER_PROPERTIES_TO_FILTER;
                            break;

                        case ADCategory.Printer:
                            attributeNames = PRINTER_PROPERTIES_TO_FILTER;
                            break;

                        case ADCategory.OrganizationalUnit:
                            attributeNames = OU_PROPERTIES_TO_FILTER;
                            break;
                    }
                }

                foreach (string name in attributeNames)
                {
                    // CN, OU and name are skipped because each template below already tests them
                    // against the same value.
                    if (!DEFAULT_PROPERTIES_TO_FILTER.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        extraFilters = String.Format("{0}({1}={2})", extraFilters, name, theSearchString);
                    }
                } 
            }


            switch (theCategory)
            {
                case ADCategory.Person:
                    // The template requires a person with objectClass user and excludes any
                    // sAMAccountName containing '$', the marker computer accounts carry in that
                    // attribute.
                    filter = String.Format(@"(&(objectCategory=person)(objectClass=user)(|(CN={0})(name={0}){1})(!(sAMAccountName=*$*)))", theSearchString, extraFilters);
                    break;

                case ADCategory.Group:
                    filter = String.Format(@"(&(objectCategory=group)(|(CN={0})(name={0}){1}))", theSearchString, extraFilters);
                    break;

                case ADCategory.Computer:
                    filter = String.Format(@"(&(objectCategory=computer)(|(CN={0})(name={0}){1}))", theSearchString, extraFilters);
                    break;

                case ADCategory.Printer:
                    filter = String.Format(@"(&(objectCategory=printQueue)(|(CN={0})(name={0}){1}))", theSearchString, extraFilters);
                    break;

                case ADCategory.OrganizationalUnit:
                    filter = String.Format(@"(&(objectCategory=organizationalUnit)(|(OU={0})(name={0}){1}))", theSearchString, extraFilters);
                    break;

                case ADCategory.BuiltinDomain: // only to support ADObjectFactory 
                    filter = String.Format(@"(|(&(objectCategory=organizationalUnit)(|(OU={0})(name={0}){1}))(objectCategory=builtinDomain))", theSearchString, extraFilters);
                    break;

                default:
                    // For categories without their own template only CN and name are tested. No
                    // default list is chosen for them, so extraFilters is empty unless the caller
                    // passed attribute names.
                    filter = String.Format(@"(|(CN={0})(name={0}){1})", theSearchString, extraFilters);
                    break;
            }

            return filter;
        }

        /// <summary>
        /// The get filter.
        /// </summary>
        /// <param name="theCategory">
        /// The the category.
        /// </param>
        /// <param name="theSearchString">
        /// The the search string.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        protected string GetFilter(ADCategory theCategory, string theSearchString)
        {
            string filter = null;

            switch (theCategory)
            {
                case ADCategory.Person:
                    // FindOne uses this fixed attribute list instead of the per-category arrays.
                    // The search string is substituted unescaped beyond what NormalizeSearchString
                    // already did.
                    filter = String.Format(@"(&(objectCategory=person)(objectClass=user)(|(sAMAccountName={0})(CN={0})(objectSid={0})(userPrincipalName={0})(name={0})(sn={0})(givenName={0})(mail={0}))(!(sAMAccountName=*$*)))", theSearchString);
                    break;

                case ADCategory.Group:
                    filter = String.Format(@"(&(objectCategory=group)(|(CN={0})(objectSid={0})(sAMAccountName={0})(name={0})))", theSearchString);
                    break;

                case ADCategory.Computer:
                    filter = String.Format(@"(&(objectCategory=computer)(|(dNSHostname={0})(CN={0})(sAMAccountName={0})(name={0})(objectSid={0})))", theSearchString);
                    break;

                case ADCategory.Printer:
                    filter = String.Format(@"(&(objectCategory=printQueue)(|(CN={0})(name={0})(printerName={0})(uNCName={0})))", theSearchString);
                    break;

                case ADCategory.OrganizationalUnit:
                    filter = String.Format(@"(&(objectCategory=organizationalUnit)(|(OU={0})(name={0})))", theSearchString);
                    break;

                case ADCategory.BuiltinDomain: // only to support ADObjectFactory 
                    filter = String.Format(@"(|(&(objectCategory=organizationalUnit)(|(OU={0})(name={0})))(objectCategory=builtinDomain))", theSearchString);
                    break;

                default:
                    filter = String.Format(@"(CN={0})", theSearchString);
                    break;
            }

            return filter;
        }

        /// <summary>
        /// The add filter conjunction.
        /// </summary>
        /// <param name="baseFilter">
        /// The base filter.
        /// </param>
        /// <param name="filterFlags">
        /// The filter flags.
        /// </param>
        /// <param name="hasFlag">
        /// The has flag.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        protected static string AddFilterConjunction(string baseFilter, object filterFlags, bool hasFlag)
        {
            string filterProp = null;
            // The unboxing cast runs before the type checks below. A boxed value whose type is
            // neither uint nor a uint-based enum throws InvalidCastException here instead of
            // falling through to return baseFilter unchanged.
            uint flags = (uint)filterFlags;
            string pattern = hasFlag ? "(&{0}({1}:{2}:={3}))" : "(&{0}(!({1}:{2}:={3})))";

            if (filterFlags is ADS_GroupType)
            {
                filterProp = AD_PROP_GROUP_TYPE;
            }
            if (filterFlags is ADS_UserAccountControl)
            {
                filterProp = AD_PROP_USER_ACCOUNT_CONTROL;
            }

            if (string.IsNullOrEmpty(filterProp))
            {
                return baseFilter;
            }

            // The bitwise AND matching rule matches only entries where every bit in flags is set.
            // With hasFlag false the pattern negates that test, so FindUsers keeps only accounts
            // without the ACCOUNTDISABLE bit.
            return string.Format(pattern, new object[] { baseFilter, filterProp, LDAP_MATCHING_RULE_BIT_AND, flags });
        }

        /// <summary>
        /// The normalize search string.
        /// </summary>
        /// <param name="searchString">
        /// The search string.
        /// </param>
        /// <param name="raw">
        /// The raw.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private static string NormalizeSearchString(string searchString, bool raw = false)
        {
            string s;
            if (string.IsNullOrEmpty(searchString))
            {
                // A null or empty search string means "match everything". GetFilter then skips the
                // extra attribute terms for "*".
                s = "*";
            }
            else
            {
                searchString = searchString.Trim();

                if (searchString.Contains('*'))
                {
                    // Wildcards are kept and each piece between them is escaped. For example,
                    // "Jo*n(" becomes "Jo*n\28". No leading or trailing * is added in this branch.
                    s = string.Join(@"*", searchString.Split('*').Select(part => EscapeLdapString(part)));
                }
                else if (searchString.Equals(@"true", StringComparison.OrdinalIgnoreCase) ||
                         searchString.Equals(@"false", StringComparison.OrdinalIgnoreCase))
                {
                    // LDAP boolean attributes only match the upper-case values TRUE and FALSE.
                    s = searchString.ToUpperInvariant();
                }
                else if (searchString.Equals(@"<NUL>", StringComparison.OrdinalIgnoreCase) ||
                         searchString.Equals(@"<NULL>", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty result is the signal AddFilterConjunction turns into "(!(attr=*))",
                    // which matches entries that lack the attribute.
                    s = string.Empty;
                }
                else
                {
                    searchString = EscapeLdapString(searchString);
                    if (!raw)
                    {
                        // Without raw the term becomes a substring match, so "smith" is turned
                        // into "*smith*". raw is set for objectCategory and objectClass, which are
                        // matched against the exact value.
                        searchString = string.Format(@"{0}{1}{0}", @"*", searchString);
                    }

                    s = string.Copy(searchString);
                }
            }

            return s;
        }

        /// <summary>
        /// The add filter conjunction.
        /// </summary>
        /// <param name="baseFilter">
        /// The base filter.
        /// </param>
        /// <param name="attribute">
        /// The attribute.
        /// </param>
        /// <param name="theSearchString">
        /// The the search string.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private static string AddFilterConjunction(string baseFilter, string attribute, string theSearchString)
        {
            attribute = attribute.Trim();

            // Category and class values are matched without added wildcards.
            bool raw = attribute.Equals(AD_PROP_OBJECT_CATEGORY, StringComparison.OrdinalIgnoreCase) || attribute.Equals(@"objectClass", StringComparison.OrdinalIgnoreCase);

            theSearchString = NormalizeSearchString(theSearchString, raw);

            if (string.IsNullOrEmpty(theSearchString))
            {
                // This fragment is appended without surrounding "&". AddAttributeFilter wraps the
                // whole sequence afterwards.
                baseFilter = string.Format(@"{0}(!({1}=*))", baseFilter.Trim(), attribute);
            }
            else
            {
                baseFilter = string.Format(@"{0}({1}={2})", baseFilter.Trim(), attribute, theSearchString);
            }

            return baseFilter;
        }

        /// <summary>
        /// The add attribute filter.
        /// </summary>
        /// <param name="baseFilter">
        /// The base filter.
        /// </param>
        /// <param name="attributeFilters">
        /// The attribute filters.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        protected string AddAttributeFilter(string baseFilter, Dictionary<string, String> attributeFilters)
        {
            foreach (KeyValuePair<string, string> kvp in attributeFilters)
            {
                baseFilter = AddFilterConjunction(baseFilter, kvp.Key, kvp.Value);
            }

            // Wrapping in "(&...)" ANDs the base filter with every attribute term. For example,
            // "(&(objectCategory=group)...)(mail=*x*)" becomes "(&(&...)(mail=*x*))".
            baseFilter = string.Format(@"(&{0})", baseFilter);

            return baseFilter;
        }

        #region Find methods

        public Dictionary<string, ADObject> FindAll(string theSearchString, ADCategory theCategory, ADSearchScope theScope, int limit = 0,
                                                    IEnumerable<string> propertiesToLoad = null, object filterFlag = null, bool? hasFlag = null)
        {
            return FindAll(theSearchString, AdsPath, new string[] { }, propertiesToLoad, theCategory, theScope, limit, filterFlag, hasFlag, null);
        }

        /// <summary>
        /// Finds all ADObjects that matches the search string.
        /// </summary>
        /// <param name="theSearchString">
        /// The search string.
        /// </param>
        /// <param name="theCategory">
        /// The search category.
        /// </param>
        /// <param name="theScope">
        /// The search scope.
        /// </param>
        /// <returns>
        /// Returns a dictionary with all found objects.
        /// </returns>
        public Dictionary<string, ADObject> FindAll(string theSearchString, string theSearchRoot, IEnumerable<string> propertiesToFilter,
                                                    IEnumerable<string> propertiesToLoad, ADCategory theCategory, ADSearchScope theScope, int limit = 0,
                                                    object filterFlag = null, bool? hasFlag = null, Dictionary<string, string> attributeFilters = null)
        {
            theSearchString = NormalizeSearchString(theSearchString);

            string ldapRawFilter = GetFilter(theCategory, theSearchString, ((null == propertiesToFilter) ? new string[] { } : propertiesToFilter));

            if (filterFlag != null)
            {
                ldapRawFilter = AddFilterConjunction(ldapRawFilter, filterFlag, (hasFlag.HasValue ? hasFlag.Value : true));
            }

            List<string> loadProps = new List<string>();

            if (attributeFilters != null && attributeFilters.Count > 0)
            {
                ldapRawFilter = this.AddAttributeFilter(ldapRawFilter, attributeFilters);

                foreach (string key in attributeFilters.Keys)
                {
                    loadProps.Add(key);
                }
            }

            if (propertiesToFilter != null)
            {
                // Union drops duplicates case-insensitively, so a property named in several lists
                // is loaded once.
                loadProps = loadProps.Union(propertiesToFilter, StringComparer.OrdinalIgnoreCase).ToList();
            }

            if(propertiesToLoad != null)
            {
                loadProps = loadProps.Union(propertiesToLoad, StringComparer.OrdinalIgnoreCase).ToList();
            }

            return this.FindAll(ldapRawFilter, theSearchRoot, limit, loadProps.ToArray(), theScope);    
        }

        /// <summary>
        /// Finds all ADObjects that match the raw LDAP filter.
        /// </summary>
        /// <param name="ldapRawFilter">
        /// The raw LDAP filter.
        /// </param>
        /// <param name="theScope">
        /// The search scope.
        /// </param>
        /// <returns>
        /// Returns a dictionary with all found objects.
        /// </returns>
        public Dictionary<string, ADObject> FindAll(string ldapRawFilter, string theSearchRoot, IEnumerable<string> propertiesToFilter,
            IEnumerable<string> propertiesToLoad, ADSearchScope theScope = ADSearchScope.SubTree, int limit = 0, string propertyFilter = "")
        {
            if (propertiesToLoad == null)
            {
                propertiesToLoad = new string[] { };
            }

            if (propertiesToFilter == null)
            {
                propertiesToFilter = new string[] { };
            }

            ldapRawFilter = ldapRawFilter.Trim();
            string propertyFilterString = string.Empty;
            // The default empty propertyFilter normalizes to "*", so each listed property becomes
            // a presence test "(prop=*)". Several of them are ORed, then ANDed with the raw
            // filter.
            propertyFilter = NormalizeSearchString(propertyFilter);

            foreach (string property in propertiesToFilter)
            {
                propertyFilterString = string.Format("{0}({1}={2})", propertyFilterString, property, propertyFilter);
            }

            if (!string.IsNullOrEmpty(propertyFilterString))
            {
                if (propertiesToFilter.Count() > 1)
                {
                    // union the filter by default.
                    propertyFilterString = string.Format("(|{0})", propertyFilterString);
                }

                if (string.IsNullOrEmpty(ldapRawFilter))
                {
                    ldapRawFilter = propertyFilterString;
                }
                else
                {
                    // A bare filter such as "cn=x" gets parentheses so that it can be nested
                    // inside "(&...)".
                    if (!ldapRawFilter.StartsWith("(", StringComparison.OrdinalIgnoreCase))
                    {
                        ldapRawFilter = "(" + ldapRawFilter + ")";
                    }

                    ldapRawFilter = string.Format("(&{0}{1})", ldapRawFilter, propertyFilterString);
                }
            }

            // Properties used in the filter are always loaded too, with names compared
            // case-insensitively.
            propertiesToLoad = propertiesToLoad.Union(propertiesToFilter, StringComparer.OrdinalIgnoreCase).ToArray();

            return this.FindAll(ldapRawFilter, theSearchRoot, limit, propertiesToLoad, theScope);
        }

        /// <summary>
        /// Finds all ADObjects that match the raw LDAP filter.
        /// </summary>
        /// <param name="ldapRawFilter">
        /// The raw LDAP filter.
        /// </param>
        /// <param name="theScope">
        /// The search scope.
        /// </param>
        /// <returns>
        /// Returns a dictionary with all found objects.
        /// </returns>
        private Dictionary<string, ADObject> FindAll(string ldapRawFilter, string theSearchRoot, int limit, IEnumerable<string> propertiesToLoad, ADSearchScope theScope = ADSearchScope.SubTree)
        {
            if (string.IsNullOrEmpty(theSearchRoot))
            {
                theSearchRoot = GetDefaultLdapRoot(Domain);
            }

            theSearchRoot = NormalizeToAdsPath(theSearchRoot);

            Dictionary<string, ADObject> results = null;

            using (RuntimeLogger rl = new RuntimeLogger(Log.Util, @"FindAll '" + ldapRawFilter + @"' in '" + theSearchRoot + @"'.", true))
            {
                SearchResultCollection src = null;

                try
                {
                    using (DirectoryEntry searchRoot = GetDirectoryEntry(theSearchRoot, this.CrItem))
                    {
                        using (DirectorySearcher ds = new DirectorySearcher(searchRoot))
                        {
                            ds.Filter = ldapRawFilter;

                            if (propertiesToLoad != null)
                            {
                                ds.PropertiesToLoad.AddRange(propertiesToLoad.ToArray());
                            }

                            if (!ds.PropertiesToLoad.Contains(AD_PROP_NAME))
                            {
                                ds.PropertiesToLoad.Add(AD_PROP_NAME);
                            }

                            ds.SearchScope = (System.DirectoryServices.SearchScope)theScope;

                            // Up to 1000 the limit becomes the server-side SizeLimit, where 0
                            // means no explicit limit. Above 1000 the search is paged in pages of
                            // 1000 with no size limit, so every match is returned rather than
                            // `limit` entries. A negative limit makes the SizeLimit setter throw.
                            if (limit <= LDAP_SEARCHRESULT_SIZELIMIT)
                            {
                                ds.SizeLimit = limit;
                            }
                            else
                            {
                                ds.SizeLimit = 0;
                                ds.PageSize = LDAP_SEARCHRESULT_SIZELIMIT;
                            }

                            Log.Util.DebugFormat(@"Execute AD Search at '{0}' with filter '{1}'.", ds.SearchRoot != null ? ds.SearchRoot.Path : null, ds.Filter);

                            src = ds.FindAll();
                        } 
                    }
                }
                catch (Exception ex)
                {
                    Log.Util.ErrorFormat(ex, @"ADObject('{0}').FindAll({1})", theSearchRoot, ldapRawFilter);
                    if (ErrorExceptions) throw;
                    AddError(ex.Message.Replace(System.Environment.NewLine, @" "));
                }


                // src stays null when the search failed and ErrorExceptions is off. The method
                // then returns null, while a search that succeeded with no hits returns an empty
                // dictionary.
                if (src != null)
                {
                    try
                    {
                        results = new Dictionary<string, ADObject>();

                        Log.Util.DebugFormat(@"ADSPath: '{0}' Filter: '{1}' ResultCount: {2}", AdsPath, ldapRawFilter, src.Count);

                        foreach (SearchResult sr in src)
                        {
                            ADObject o = this.CreateObject(sr.GetDirectoryEntry(), propertiesToLoad, this.CrItem);

                            if (o != null)
                            {
                                string key = o.KeyString;
                                // KeyString is the SAM account name, or the ADS path when there is
                                // none. Two results with the same key make Add throw. This loop is
                                // outside the search's try/catch, so that exception always
                                // propagates, whatever ErrorExceptions is set to.
                                results.Add(key, o);
                            }
                        }
                    }
                    finally
                    {
                        src.Dispose();
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// The find one.
        /// </summary>
        /// <param name="theSearchString">
        /// The the search string.
        /// </param>
        /// <param name="theCategory">
        /// The the category.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="ADObject"/>.
        /// </returns>
        public ADObject FindOne(string theSearchString, ADCategory theCategory, ADSearchScope theScope)
        {
            return FindOne(AdsPath, theSearchString, theCategory, theScope);
        }

        public ADObject FindOne(string theSearchRoot, string theSearchString, ADCategory theCategory, ADSearchScope theScope,
                                IEnumerable<string> propertiesToLoad = null, object filterFlag = null, bool? hasFlag = null,
                                Dictionary<string, string> attributeFilters = null)
        {
            ADObject foundObject = null;
            SearchResult sr = null;

            theSearchString = NormalizeSearchString(theSearchString);

            string ldapRawFilter = GetFilter(theCategory, theSearchString);

            if (filterFlag != null)
            {
                ldapRawFilter = AddFilterConjunction(ldapRawFilter, filterFlag, (hasFlag.HasValue ? hasFlag.Value : true));
            }

            List<string> loadProps = new List<string>();

            if (attributeFilters != null && attributeFilters.Count > 0)
            {
                ldapRawFilter = this.AddAttributeFilter(ldapRawFilter, attributeFilters);

                foreach (string key in attributeFilters.Keys)
                {
                    loadProps.Add(key);
                }
            }

            if (propertiesToLoad != null)
            {
                loadProps.AddRange(propertiesToLoad);
            }

            if (string.IsNullOrEmpty(theSearchRoot))
            {
                theSearchRoot = GetDefaultLdapRoot(Domain);
            }

            theSearchRoot = NormalizeToAdsPath(theSearchRoot);

            try
            {
                using (DirectoryEntry searchRoot = GetDirectoryEntry(theSearchRoot, this.CrItem))
                {
                    using (DirectorySearcher ds = new DirectorySearcher(searchRoot))
                    {
                        ds.Filter = ldapRawFilter;
                        ds.PropertiesToLoad.Add(AD_PROP_NAME);
                        ds.PropertiesToLoad.AddRange(loadProps.ToArray());
                        ds.SearchScope = (System.DirectoryServices.SearchScope)theScope;

                        Log.Util.InfoFormat(@"Execute AD Search at '{0}' with filter '{1}'.", ds.SearchRoot != null ? ds.SearchRoot.Path : null, ds.Filter);

                        sr = ds.FindOne();
                    }
                }
            }
            catch (Exception ex)
            {
 				Log.Util.ErrorFormat(ex, @"ADSPath: '{0}'", this.AdsPath);
                if (ErrorExceptions) throw;
                AddError(ex.Message.Replace(System.Environment.NewLine, @" "));
           }

            if (sr != null)
            {
                foundObject = this.CreateObject(sr.GetDirectoryEntry(), propertiesToLoad, this.CrItem);
            }

            return foundObject;
        }

        /// <summary>
        /// The find organizational units.
        /// </summary>
        /// <param name="theSearch">
        /// The the OU search.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        protected Dictionary<string, IOU> FindOUs(string theSearch, ADSearchScope theScope, int limit = 0)
        {
            Dictionary<string, ADObject> adOus = FindAll(theSearch, ADCategory.OrganizationalUnit, theScope, limit);

            if (adOus != null)
            {
                Dictionary<string, IOU> ous = new Dictionary<string, IOU>();

                foreach (KeyValuePair<string, ADObject> ouPair in adOus)
                {
                    ous.Add(ouPair.Key, ouPair.Value as IOU);
                }

                return ous;
            }

            return null;
        }

        /// <summary>
        /// The find organizational units.
        /// </summary>
        /// <param name="theSearch">
        /// The the OU search.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        protected Dictionary<string, IOU> FindOUs(string theSearch, ADCategory theCategory, ADSearchScope theScope, int limit = 0)
        {
            Dictionary<string, ADObject> adOus = FindAll(theSearch, ADCategory.OrganizationalUnit, theScope, limit);

            if (adOus != null)
            {
                Dictionary<string, IOU> ous = new Dictionary<string, IOU>();

                foreach (KeyValuePair<string, ADObject> ouPair in adOus)
                {
                    if (ouPair.Value.HasChild(theCategory))
                    {
                        ous.Add(ouPair.Key, ouPair.Value as IOU);
                    }
                }

                return ous;
            }

            return null;
        }

        /// <summary>
        /// The find organizational unit.
        /// </summary>
        /// <param name="theSearch">
        /// The the OU search.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="ADOU"/>.
        /// </returns>
        protected IOU FindOU(string theSearch, ADSearchScope theScope)
        {
            return FindOne(theSearch, ADCategory.OrganizationalUnit, theScope) as IOU;
        }

        /// <summary>
        /// The find groups.
        /// </summary>
        /// <param name="theSearch">
        /// The the group search.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        protected Dictionary<string, IGroup> FindGroups(string theSearch, ADSearchScope theScope, int limit = 0)
        {
            Dictionary<string, ADObject> adGroups = FindAll(theSearch, ADCategory.Group, theScope, limit);

            if (adGroups != null)
            {
                Dictionary<string, IGroup> groups = new Dictionary<string, IGroup>();

                foreach (KeyValuePair<string, ADObject> groupPair in adGroups)
                {
                    groups.Add(groupPair.Key, groupPair.Value as IGroup);
                }

                return groups;
            }

            return null;
        }

        protected Dictionary<string, IGroup> FindGroups(string theSearch, ADCategory theCategory, ADSearchScope theScope, int limit = 0)
        {
            return FindGroups(AdsPath, theSearch, theCategory, theScope, limit);
        }

        protected Dictionary<string, IGroup> FindGroups(string theSearchRoot, string theSearch, ADCategory theCategory, ADSearchScope theScope, int limit = 0)
        {
            Dictionary<string, ADObject> adObjects = this.FindAll(theSearch, theSearchRoot, null, null, ADCategory.Group, theScope, limit);

            if (adObjects != null)
            {
                Dictionary<string, IGroup> groups = new Dictionary<string, IGroup>();

                foreach (KeyValuePair<string, ADObject> obj in adObjects)
                {
                    // Each group costs a separate bind and child enumeration to test for a child
                    // of the given category.
                    if (obj.Value.HasChild(theCategory))
                    {
                        groups.Add(obj.Key, obj.Value as IGroup);
                    }
                }

                return groups;
            }

            return null;
        }

        /// <summary>
        /// The find group.
        /// </summary>
        /// <param name="theSearch">
        /// The the group search.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="ADGroup"/>.
        /// </returns>
        protected IGroup FindGroup(string theSearch, ADSearchScope theScope)
        {
            return FindOne(theSearch, ADCategory.Group, theScope) as IGroup;
        }

        protected IGroup FindGroup(string theSearchRoot, string theSearch, ADSearchScope theScope)
        {
            return FindOne(theSearchRoot, theSearch, ADCategory.Group, theScope) as IGroup;
        }

        /// <summary>
        /// The find users.
        /// </summary>
        /// <param name="theSearch">
        /// The the user search.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        protected Dictionary<string, IUser> FindUsers(string theSearch, ADSearchScope theScope, int limit = 0)
        {
            // Users whose userAccountControl has the disabled bit set are excluded.
            Dictionary<string, ADObject> adUsers = FindAll(theSearch, ADCategory.Person, theScope, limit, null, ADS_UserAccountControl.ACCOUNTDISABLE, false);

            if (adUsers != null)
            {
                Dictionary<string, IUser> users = new Dictionary<string, IUser>();

                foreach (KeyValuePair<string, ADObject> userPair in adUsers)
                {
                    users.Add(userPair.Key, userPair.Value as IUser);
                }

                return users;
            }

            return null;
        }

        /// <summary>
        /// The find user.
        /// </summary>
        /// <param name="theSearch">
        /// The the user search.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="ADUser"/>.
        /// </returns>
        protected IUser FindUser(string theSearch, ADSearchScope theScope)
        {
            return FindOne(theSearch, ADCategory.Person, theScope) as IUser;
        }

        /// <summary>
        /// The find computers.
        /// </summary>
        /// <param name="theSearch">
        /// The the computer search.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        protected Dictionary<string, IComputer> FindComputers(string theSearch, ADSearchScope theScope, int limit = 0)
        {
            Dictionary<string, ADObject> adComputers = FindAll(theSearch, ADCategory.Computer, theScope, limit);

            if (adComputers != null)
            {
                Dictionary<string, IComputer> computers = new Dictionary<string, IComputer>();

                foreach (KeyValuePair<string, ADObject> computerPair in adComputers)
                {
                    computers.Add(computerPair.Key, computerPair.Value as IComputer);
                }

                return computers;
            }

            return null;
        }

        /// <summary>
        /// The find computer.
        /// </summary>
        /// <param name="theSearch">
        /// The the computer search.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="ADComputer"/>.
        /// </returns>
        protected IComputer FindComputer(string theSearch, ADSearchScope theScope)
        {
            return FindOne(theSearch, ADCategory.Computer, theScope) as IComputer;
        }

        /// <summary>
        /// The find printers.
        /// </summary>
        /// <param name="theSearch">
        /// The the printer search.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        protected Dictionary<string, IPrintQueue> FindPrinters(string theSearch, ADSearchScope theScope, int limit = 0)
        {
            Dictionary<string, ADObject> adPrinters = FindAll(theSearch, ADCategory.Printer, theScope, limit);

            if (adPrinters != null)
            {
                Dictionary<string, IPrintQueue> printers = new Dictionary<string, IPrintQueue>();

                foreach (KeyValuePair<string, ADObject> printerPair in adPrinters)
                {
                    printers.Add(printerPair.Key, printerPair.Value as IPrintQueue);
                }

                return printers;
            }

            return null;
        }

        /// <summary>
        /// The find printer.
        /// </summary>
        /// <param name="theSearch">
        /// The the printer search.
        /// </param>
        /// <param name="theScope">
        /// The the scope.
        /// </param>
        /// <returns>
        /// The <see cref="ADPrintQueue"/>.
        /// </returns>
        protected IPrintQueue FindPrinter(string theSearch, ADSearchScope theScope)
        {
            return FindOne(theSearch, ADCategory.Printer, theScope) as IPrintQueue;
        }


        protected string GetAdsPathBySid(string theSID)
        {
            // The search root is the domain itself, searched in subtree scope.
            return GetAdsPathBySid(theSID, LDAP_PREFIX + Domain);
        }

        protected string GetAdsPathBySid(string theSID, string theSearchRoot)
        {
            string foundPath = null;
            SearchResult sr = null;

            if (string.IsNullOrEmpty(theSearchRoot))
            {
                theSearchRoot = GetDefaultLdapRoot(Domain);
            }

            theSearchRoot = NormalizeToAdsPath(theSearchRoot);

            try
            {
                using (DirectoryEntry searchRoot = GetDirectoryEntry(theSearchRoot, this.CrItem))
                {
                    using (DirectorySearcher ds = new DirectorySearcher(searchRoot))
                    {
                        ds.Filter = string.Format(@"(ObjectSid={0})", EscapeLdapString(theSID));
                        ds.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                        ds.PropertiesToLoad.Add(ADObject.AD_PROP_PATH);

                        Log.Util.InfoFormat(@"Execute AD Search at '{0}' with filter '{1}'.", ds.SearchRoot != null ? ds.SearchRoot.Path : null, ds.Filter);

                        sr = ds.FindOne();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Util.ErrorFormat(ex, @"SID: '{0}' SearchRoot: '{1}'", string.IsNullOrEmpty(theSID) ? "" : theSID, string.IsNullOrEmpty(theSearchRoot) ? "" : theSearchRoot);
                if (ErrorExceptions) throw;
                AddError(ex.Message.Replace(System.Environment.NewLine, @" "));
            }

            if (sr != null)
            {
                foundPath = sr.Path.ToString();

                Log.Util.DebugFormat(@"Found ADSPath: '{0}'", foundPath);
            }

            return foundPath;
        }

        /// <summary>
        /// Gets the object with the given SID from the domain of this object.
        /// </summary>
        /// <param name="theSID">The SID.</param>
        /// <param name="propertiesToLoad">The properties to load.</param>
        /// <param name="cItem">Optional credentials. If omitted, the credentials of this instance are used.</param>
        /// <returns>The found object or null.</returns>
        public ADObject GetObjectBySid(string theSID, IEnumerable<string> propertiesToLoad = null, CItem cItem = null)
        {
            ADObject foundObject = null;
            SearchResult sr = null;

            try
            {
                using (DirectoryEntry searchRoot = GetDirectoryEntry(LDAP_PREFIX + Domain, cItem ?? this.CrItem))
                {
                    using (DirectorySearcher ds = new DirectorySearcher(searchRoot))
                    {
                        ds.Filter = string.Format(@"(ObjectSid={0})", EscapeLdapString(theSID));
                        ds.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                        ds.PropertiesToLoad.Add(ADObject.AD_PROP_PATH);

                        if (propertiesToLoad != null)
                        {
                            ds.PropertiesToLoad.AddRange(propertiesToLoad.ToArray());
                        }

                        if (cItem == null && this.CrItem == null)
                        {
                            Log.Util.DebugFormat(@"Bind to '{0}' without creds.", ds.SearchRoot != null ? ds.SearchRoot.Path : null);
                        }
                        else
                        {
                            Log.Util.DebugFormat(@"Bind to '{0}' with account '{1}'.", ds.SearchRoot != null ? ds.SearchRoot.Path : null, (cItem ?? this.CrItem).UserName);
                        }

                        Log.Util.InfoFormat(@"Execute AD Search at '{0}' with filter '{1}'.", ds.SearchRoot != null ? ds.SearchRoot.Path : null, ds.Filter);

                        sr = ds.FindOne();
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the other lookups this never rethrows or records the error. It only logs
                // and returns null.
                Log.Util.ErrorFormat(ex, @"SID: '{0}'", theSID);
            }

            if (sr != null)
            {
                using (DirectoryEntry de = sr.GetDirectoryEntry())
                {
                    // Explicit credentials take precedence over this object's own, for the bind
                    // and for the created object.
                    foundObject = this.CreateObject(de, propertiesToLoad, cItem ?? this.CrItem);

                    Log.Util.DebugFormat(@"Found ADSPath: '{0}'", foundObject.AdsPath);
                }
            }

            return foundObject;
        }

        #endregion

        /// <summary>
        /// The is ad object.
        /// </summary>
        protected bool _IsADObject = true;

        #region Constructor
        /// <summary>
        /// Constructor used for internal purpose to create a new instance of ADObject.
        /// </summary>
        /// <param name="item">Optional credentials.
        /// The credentials are used for all queries and updates of this instance.</param>
        public ADObject(CItem item = null)
        {
            // The caller's credentials are duplicated, so disposing this object disposes only its
            // own copy.
            this.CrItem = CItemSimple.Duplicate(item);

            // The root comes from rootDSE. When it cannot be read, the object stays empty: no
            // path, no domain and no search helper.
            string rootDSE = GetDefaultLdapRoot();

            if (rootDSE != null)
            {
                try
                {
                    using (DirectoryEntry deRoot = GetDirectoryEntry(rootDSE, this.CrItem))
                    {
                        AdsPath = deRoot.Path;
                        Name = deRoot.Name;
                        Domain = GetDomain();

                        Log.Util.DebugFormat(@"ADSPath: '{0}', Name: '{1}', Domain: '{2}', RootDSE: '{3}'", AdsPath, Name, Domain, rootDSE);
                        
                        EvaluateCategory(deRoot);

                        if (deRoot.Children != null)
                        {
                            IEnumerator children = deRoot.Children.GetEnumerator();

                            // HasChildren is set from the first enumerated child, so it only
                            // reflects the state at construction. GetChildren and the category
                            // overload return null when it is false.
                            if (children != null && children.MoveNext())
                            {
                                HasChildren = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Util.ErrorFormat(@"RootDSE: '{0}'", rootDSE);
                    if (ErrorExceptions) throw;
                    AddError(ex.Message.Replace(System.Environment.NewLine, @" "));
                }

                this.ManageSearchHelpers();
            }
        }

        /// <summary>
        /// Contructor used for internal purpose to create a new instance of ADObject by AD-path.
        /// </summary>
        /// <param name="theAdsPath">
        /// The ads path to the AD object.
        /// </param>
        /// <param name="item">Optional credentials.
        /// The credentials are used for all queries and updates of this instance.</param>
        public ADObject(string theAdsPath, CItem item = null)
        {
            this.CrItem = CItemSimple.Duplicate(item);

            if (!string.IsNullOrEmpty(theAdsPath))
            {
                try
                {
                    // A failure here leaves AdsPath and Domain unset. The search helper is still
                    // managed below, but with an empty Domain none is created.
                    using (DirectoryEntry de = GetDirectoryEntry(theAdsPath, this.CrItem))
                    {
                        AdsPath = de.Path;
                        Name = de.Name;
                        Domain = GetDomain();

                        EvaluateCategory(de);

                        if (de.Children != null)
                        {
                            IEnumerator children = de.Children.GetEnumerator();

                            if (children != null && children.MoveNext())
                            {
                                HasChildren = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Util.ErrorFormat(ex, @"ADSPath: '{0}'", theAdsPath);
                    if (ErrorExceptions) throw;
                    AddError(ex.Message.Replace(System.Environment.NewLine, @" "));
               }
            }
            this.ManageSearchHelpers();
        }

        internal ADObject(string theAdsPath, string theName, ADCategory theCategory, Guid ItemGuid, PropertyCollection props, IEnumerable<string> propertiesToLoad, CItem item = null)
        {
            // Dummy objects stand for well-known SIDs. AdsPath carries the SID, but only Name is
            // set from it, and only for the SIDs listed. They get no credentials, properties or
            // domain, and IsADObject is false, so ReadAttribute and WriteAttribute return at once.
            if (theCategory == ADCategory.Dummy)
            {
                this.IsADObject = false;

                switch (theAdsPath)
                {
                    case SID_UNKNOWN:
                        Name = SID_UNKNOWN_NAME;
                        break;
                    case SID_EVERYONE:
                        Name = SID_EVERYONE_NAME;
                        break;
                    case SID_CREATOR_OWNER:
                        Name = SID_CREATOR_OWNER_NAME;
                        break;
                    case SID_PRINCIPAL_SELF:
                        Name = SID_PRINCIPAL_SELF_NAME;
                        break;
                    case SID_AUTHENTICATED_USERS:
                        Name = SID_AUTHENTICATED_USERS_NAME;
                        break;
                    case SID_LOCAL_SYSTEM:
                        Name = SID_LOCAL_SYSTEM_NAME;
                        break;
                    case SID_PRINT_OPERATORS:
                        Name = SID_PRINT_OPERATORS_NAME;
                        break;
                }

            }
            else
            {
                this.CrItem = CItemSimple.Duplicate(item);
                this.AdsPath = theAdsPath;
                this.Name = theName;
                this.Domain = GetDomain();
                this.Category = theCategory;
                this.ManageSearchHelpers();
                this.ItemID = ItemGuid;
                this.Properties = props;

                // Only this constructor fills _Properties. PropsAsDict dereferences it without a
                // check and throws for objects built any other way.
                this._Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    // CN and DN are preloaded. A missing value is logged and the object is still
                    // created without it.
                    this._Properties[AD_PROP_CANONICAL_NAME] = ADObject.GetAttributeString(this.Properties[AD_PROP_CANONICAL_NAME].Value, AD_PROP_CANONICAL_NAME);
                    this._Properties[AD_PROP_DISTINGUISHED_NAME] = ADObject.GetAttributeString(this.Properties[AD_PROP_DISTINGUISHED_NAME].Value, AD_PROP_DISTINGUISHED_NAME);
                }
                catch(Exception ex)
                {
                    Log.Util.Error(ex, @"Failed to set a property of " + this.AdsPath + @".");
                }

                if (propertiesToLoad != null)
                {
                    foreach (string propName in propertiesToLoad)
                    {
                        try
                        {
                            // A property that was requested but is missing is only logged, so
                            // GetPropertyString later returns null for it.
                            this._Properties[propName] = ADObject.GetAttributeString(this.Properties[propName].Value, propName);
                        }
                        catch(Exception ex)
                        {
                            Log.Util.Error(ex, @"Failed to set " + propName + @" property of " + this.AdsPath + @".");
                        }
                    }
                }
            }
        }

        protected Guid _ItemID = Guid.Empty;

        /// <summary>
        /// Represents a dummy object that will be used for internal purpose.
        /// </summary>
        /// <param name="item"></param>
        internal ADObject(string theDomain, ADCategory theCategory, CItem item = null)
        {
            this.CrItem = CItemSimple.Duplicate(item);
            this.Domain = theDomain;
            this.Category = theCategory;
            ManageSearchHelpers();
        }

        #endregion

        public override int GetHashCode()
        {
            // The hash uses only Name, with case-sensitive string hashing.
            if (Name != null)
                return this.Name.GetHashCode();
            else
                return 0;
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            ADObject objAsADObject = obj as ADObject;

            if (objAsADObject == null)
            {
                return false;
            }
            else
            {
                // Equality is case-insensitive on Path and Name only, and ignores Domain, Category
                // and credentials.
                if (string.Compare(this.Path, objAsADObject.Path, true) == 0 &&
                    string.Compare(this.Name, objAsADObject.Name, true) == 0)
                {
                    return true;
                }
                return false;
            }
        }

        public bool Equals(ADObject item)
        {
            if (item == null)
            {
                return false;
            }

            if (string.Compare(this.Path, item.Path, true) == 0 &&
                string.Compare(this.Name, item.Name, true) == 0)
            {
                return true;
            }

            return false;
        }

        #region HandleMethods
        /// <summary>
        /// The get domain.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        protected string GetDomain()
        {
            string n = null;
            int index = LDAP_PREFIX.Length;
            int end = AdsPath.IndexOf(@"/", index);

            if (-1 == end)
            {
                if (-1 == AdsPath.IndexOf(PREFIX_DC))
                {
                    n = AdsPath.Substring(index);
                }
                else
                {
                    string[] delimiter = new string[] { PREFIX_DC };
                    index = AdsPath.IndexOf(delimiter[0], index);
                    string[] tok = AdsPath.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);

                    for (int i = 1; i < tok.Length; ++i)
                    {
                        tok[i] = tok[i].Replace(',', '.');
                        n += tok[i];
                    }
                }
            }
            else
            {
                n = AdsPath.Substring(index, end - index);
            }
            return n;
        }

        /// <summary>
        /// Gets the distinguished name of the object.
        /// </summary>
        /// <returns>Returns the distinguished name of the AD object.</returns>
        public string GetDN()
        {
            if (AdsPath != null)
            {
                int index = AdsPath.IndexOf('/', LDAP_PREFIX.Length) + 1;

                if (index > 0 && AdsPath.IndexOf('.', LDAP_PREFIX.Length) < index)
                {
                    return AdsPath.Substring(index);
                }
                else
                {
                    return AdsPath.Substring(LDAP_PREFIX.Length);
                }
            }

            return null;
        }

        /// <summary>
        /// The get children.
        /// </summary>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        public Dictionary<string, ADObject> GetChildren(IEnumerable<string> propertiesToLoad)
        {
            Dictionary<string, ADObject> children = null;

            if (this.HasChildren)
            {
                try
                {
                    using (DirectoryEntry de = GetDirectoryEntry(AdsPath, this.CrItem))
                    {
                        if (de.Children != null)
                        {
                            children = new Dictionary<string, ADObject>();

                            foreach (DirectoryEntry e in de.Children)
                            {
                                ADObject o = this.CreateObject(e, propertiesToLoad, this.CrItem);

                                if (o != null)
                                {
                                    string key = o.KeyString;

                                    children.Add(key, o);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Util.ErrorFormat(ex, @"ADSPath: '{0}'", AdsPath);
                    if (ErrorExceptions) throw;
                    AddError(ex.Message.Replace(System.Environment.NewLine, @" "));
                }
            }

            return children;
        }

        /// <summary>
        /// Gets the children of this object by indicated category .
        /// </summary>
        /// <param name="theCategory">The category.</param>
        /// <returns>Returns a Dictionary with ADObjects instances that match the search criteria.</returns>
        public Dictionary<string, ADObject> GetChildren(ADCategory theCategory, IEnumerable<string> propertiesToLoad)
        {
            return GetChildren(new List<ADCategory> { theCategory }, propertiesToLoad);
        }

        /// <summary>
        /// Gets the children of this object by indicated categories.
        /// </summary>
        /// <param name="Categories">The categories.</param>
        /// <returns>Returns a Dictionary with ADObjects instances that match the search criteria.</returns>
        public Dictionary<string, ADObject> GetChildren(List<ADCategory> Categories, IEnumerable<string> propertiesToLoad)
        {
            Dictionary<string, ADObject> children = null;

            if (this.HasChildren)
            {
                try
                {
                    using (DirectoryEntry de = GetDirectoryEntry(AdsPath, this.CrItem))
                    {
                        foreach (ADCategory category in Categories)
                        {
                            Log.Util.Debug(@"CategoryFilter: " + GetCategoryName(category));
                            // SchemaFilter takes the class names produced by GetCategoryName.
                            // Results are checked against Category again below.
                            de.Children.SchemaFilter.Add(GetCategoryName(category));
                        }

                        children = new Dictionary<string, ADObject>();

                        foreach (DirectoryEntry e in de.Children)
                        {
                            ADObject o = this.CreateObject(e, propertiesToLoad, this.CrItem);

                            // Children whose category is not in the list are dropped even if the
                            // schema filter let them through.
                            if (o != null && Categories.Contains(o.Category))
                            {
                                string key = o.KeyString;

                                children.Add(key, o);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Util.ErrorFormat(ex, @"ADSPath: '{0}'", AdsPath);
                    if (ErrorExceptions) throw;
                    AddError(ex.Message.Replace(System.Environment.NewLine, " "));
                }
            }

            return children;
        }

        /// <summary>
        /// The get parent.
        /// </summary>
        /// <returns>
        /// The <see cref="ADObject"/>.
        /// </returns>
        public ADObject GetParent(IEnumerable<string> propertiesToLoad)
        {
            ADObject parentObject = null;

            try
            {
                using (DirectoryEntry de = GetDirectoryEntry(AdsPath, this.CrItem))
                {
                    if (de.Parent != null)
                    {
                        parentObject = this.CreateObject(de.Parent, propertiesToLoad, this.CrItem);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Util.ErrorFormat(ex, @"ADSPath: '{0}'", AdsPath);
                if (ErrorExceptions) throw;
                AddError(ex.Message.Replace(System.Environment.NewLine, " "));
            }

            return parentObject;
        }

        /// <summary>
        /// The has child.
        /// </summary>
        /// <param name="theCategory">
        /// The the category.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool HasChild(ADCategory theCategory)
        {
            bool hasChild = false;

            try
            {
                using (DirectoryEntry ae = GetDirectoryEntry(AdsPath, this.CrItem))
                {
                    if (ae.Children != null)
                    {
                        // The schema filter narrows the children on the server side. Each child's
                        // category is still read, and the scan stops at the first match.
                        ae.Children.SchemaFilter.Add(GetCategoryName(theCategory));

                        DirectoryEntry child = null;
                        IEnumerator childrenIE = ae.Children.GetEnumerator();
                        IEnumerator objCatIE = null;
                        ADCategory category = ADCategory.Unknown;

                        while (childrenIE.MoveNext() && !hasChild)
                        {
                            child = childrenIE.Current as DirectoryEntry;

                            if (child.Properties[AD_PROP_OBJECT_CATEGORY] != null)
                            {
                                objCatIE = child.Properties[AD_PROP_OBJECT_CATEGORY].GetEnumerator();

                                if (objCatIE != null && objCatIE.MoveNext())
                                {
                                    category = GetCategory(objCatIE.Current.ToString());
                                }
                            }

                            if (theCategory == category)
                            {
                                hasChild = true;
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Util.ErrorFormat(ex, @"ADSPath: '{0}'", AdsPath);
                if (ErrorExceptions) throw;
                AddError(ex.Message.Replace(System.Environment.NewLine, " "));
            }

            return hasChild;
        }

        public object GetProperty(string propertyName)
        {
            try
            {
                return this.Properties[propertyName].Value;
            }
            catch (Exception ex)
            {
                Log.Util.Error(ex, @"Failed to get property '" + propertyName + @"' of " + AdsPath + @".");
            }

            return null;
        }

        public string GetPropertyString(string propertyName)
        {
            try
            {
                // The lookup is case-insensitive. A missing key throws inside the try, which is
                // logged and yields null.
                return this._Properties[propertyName];
            }
            catch (Exception ex)
            {
                Log.Util.Error(ex, @"Failed to get property '" + propertyName + @"' of " + AdsPath + @".");
            }

            return null;
        }

        /// <summary>
        /// Reads the value of an attribute of the ADObject instance.
        /// </summary>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns>Returns the value of the attribute, if the ADObject has the specified attribute. Otherwise it returns null.</returns>
        public object ReadAttribute(string attributeName)
        {
            if (!this.IsADObject)
            {
                return null;
            }

            SearchResult sr;

            // The bind is outside the try, so a missing path throws whatever ErrorExceptions is
            // set to.
            using (DirectoryEntry searchRoot = GetDirectoryEntry(AdsPath, this.CrItem))
            {
                if (searchRoot != null)
                {
                    try
                    {
                        using (DirectorySearcher ds = new DirectorySearcher(searchRoot))
                        {
                            // Base scope reads only this object.
                            ds.SearchScope = System.DirectoryServices.SearchScope.Base;
                            ds.PropertiesToLoad.Add(attributeName);

                            Log.Util.DebugFormat(@"Execute AD Search at '{0}' with filter '{1}'.", ds.SearchRoot != null ? ds.SearchRoot.Path : null, ds.Filter);

                            sr = ds.FindOne();
                            
                            if (sr != null && sr.Properties != null && sr.Properties.Contains(attributeName))
                            {
                                // The result shape depends on the value count: none gives null,
                                // one gives the value itself, several give an object[].
                                if (sr.Properties[attributeName].Count == 0)
                                {
                                    return null;
                                }
                                else if (sr.Properties[attributeName].Count == 1)
                                {
                                    return sr.Properties[attributeName][0];
                                }
                                else
                                {
                                    object[] values = new object[sr.Properties[attributeName].Count];
                                    sr.Properties[attributeName].CopyTo(values, 0);
                                    return values;
                                }
                            }
                        } 
                    }
                    catch (Exception ex)
                    {
                        Log.Util.ErrorFormat(ex, @"ADSPath: '{0}' Attribute: '{1}'", AdsPath, attributeName);
                        if (ErrorExceptions) throw;
                        AddError(ex.Message.Replace(System.Environment.NewLine, " "));
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes a given value to the specified attribute of the ADObject instance.
        /// </summary>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="value">The value.</param>
        /// <param name="forceOverwrite">if set to <c>true</c> the existing value of the attribute will be overwritten.</param>
        /// <returns>Returns a boolean value indicating the success of the operation.</returns>
        public bool WriteAttribute(string attributeName, object value, bool forceOverwrite)
        {
            if (!this.IsADObject)
            {
                return false;
            }

            // A null value is never written. An existing value is replaced only with
            // forceOverwrite, which costs an extra read first.
            if (value != null && (this.ReadAttribute(attributeName) == null || forceOverwrite))
            {
                try
                {
                    using (DirectoryEntry searchRoot = GetDirectoryEntry(AdsPath, this.CrItem))
                    {
                        if (searchRoot != null)
                        {
                            searchRoot.Properties[attributeName].Value = value;
                        }

                        // CommitChanges sends the change to the directory. Without it the
                        // assignment stays local.
                        searchRoot.CommitChanges();

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Util.ErrorFormat(ex, @"ADSPath: '{0}' Attribute: '{1}'", AdsPath, attributeName);
                    if (ErrorExceptions) throw;
                    AddError(ex.Message.Replace(System.Environment.NewLine, @" "));
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the groups that this object is a member of the group.
        /// </summary>
        /// <returns>
        /// Returns a Dictionary that contains the groups that this object is a member of.
        /// </returns>
        public Dictionary<string, ADObject> GetGroups(IEnumerable<string> propertiesToLoad)
        {
            Dictionary<string, ADObject> groupDict = new Dictionary<string, ADObject>();

            // We need to add this to keep the group membership SID in the returned dictionary. Otherwise, we would have to search in all domains to find it.
            var everyone = new ADGroup(SID_EVERYONE, ADCategory.Dummy, Guid.Empty, null, null);
            // Everyone is always reported, and the SID is used as key. Its dummy group's Name is
            // "Everyone", so IsMemberOf("Everyone") is always true.
            groupDict.Add(SID_EVERYONE, everyone);

            try
            {
                using (DirectoryEntry de = GetDirectoryEntry(AdsPath, this.CrItem))
                {
                    Log.Util.DebugFormat(@"RefreshCache of {0}", AdsPath);
                    // tokenGroups is a constructed attribute and only has a value after an
                    // explicit RefreshCache for it. The result includes nested group SIDs.
                    de.RefreshCache(new string[] { AD_PROP_TOKEN_GROUPS });

                    using (DirectoryEntry dre = GetDirectoryEntry(LDAP_PREFIX + GetDomainFromPath(AdsPath), this.CrItem))
                    {
                        foreach (byte[] sidBytes in de.Properties[AD_PROP_TOKEN_GROUPS])
                        {
                            SecurityIdentifier s = new SecurityIdentifier(sidBytes, 0);

                            // The helper is looked up by Domain. When no helper exists for it, the
                            // indexer throws and the error is handled by the catch below.
                            ADGroup foundGroup = mSearchHelpers[Domain].GetGroup(s.Value, propertiesToLoad, this.CrItem);

                            if (foundGroup != null)
                            {
                                // Groups are keyed by SID, so a second entry with the same SID
                                // makes Add throw.
                                groupDict.Add(foundGroup.SID, foundGroup);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Util.ErrorFormat(ex, @"ADSPath: '{0}'", AdsPath);
                if (ErrorExceptions) throw;
                AddError(ex.Message.Replace(System.Environment.NewLine, " "));
           }

            return groupDict;
        }

        /// <summary>
        /// The is member of.
        /// </summary>
        /// <param name="theGroup">
        /// The the group.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool IsMemberOf(IGroup theGroup)
        {
            if (null == theGroup)
            {
                return false;
            }

            return IsMemberOf(theGroup.Name);
        }

        public bool IsMemberOfBySID(string groupSID)
        {
            if (!string.IsNullOrEmpty(groupSID))
            {
                // Every call fetches the full token group list again. Group lookups can be slow
                // for large memberships.
                Dictionary<string, ADObject> groups = GetGroups(null);

                if (groups.ContainsKey(groupSID))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The is member of.
        /// </summary>
        /// <param name="groupName">
        /// The group name.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool IsMemberOf(string groupName)
        {
            if (!string.IsNullOrEmpty(groupName))
            {
                Dictionary<string, ADObject> groups = GetGroups(null);

                foreach (ADGroup adg in groups.Values)
                {
                    // Only Name is compared, case-insensitively, so groups with the same name in
                    // different domains all match.
                    if (string.Compare(adg.Name, groupName, true) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion

        /// <summary>To detect redundant calls</summary>
        private bool disposedValue = false;

        /// <summary>IDisposable Support </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only this object's own credentials are disposed. The Parent is left to its
                    // owner and only the reference to it is dropped.
                    if (Parent != null)
                        Parent = null;

                    if (CrItem != null)
                        CrItem.Dispose();
                }

                disposedValue = true;
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
