/*
 * Represents an Active Directory domain as an ADObject and offers domain lookups, trust discovery
 * and searches. GetCurrentDomain and the credentialed GetDomain resolve the domain through
 * System.DirectoryServices.ActiveDirectory, then bind it in CreateInstance with optional CItem
 * credentials. GetDomains gathers this domain, the current domain and the targets of non-outbound
 * domain and forest trusts into one name-keyed dictionary, which TrustDomains caches without this
 * domain's own entry. The Find methods forward to ADObject's searches, and the principal methods
 * open an AccountManagement context on the same domain.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using DSA = System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Threading;
using Com.JalreNix.Util.DirectoryServices.AD;

using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.DirectoryServices
{
    public class ADDomain : ADObject
    {
        /// <summary>
        /// Null until TrustDomains is first read. The getter fills it once from GetTrustedDomains,
        /// and later reads reuse that dictionary even if trusts change.
        /// </summary>
        private Dictionary<String, ADDomain> mTrustDomains = null;
        public Dictionary<String, ADDomain> TrustDomains
        {
            get
            {
                if (mTrustDomains == null)
                {
                    mTrustDomains = GetTrustedDomains();
                }
                return mTrustDomains;
            }
            private set
            {
                mTrustDomains = value;                
            }
        }

        /// <summary>
        /// Name is set from the base Domain property, and GetDomains later stores this object under
        /// that key.
        /// </summary>
        public ADDomain(CItem item = null) : base(item)
        {
            Name = Domain;
        }

        /// <summary>
        /// Matches by prefix, ignoring case: only the first theDomainName.Length characters of each
        /// key are compared, so "sales" matches "sales.local", and the first matching key in
        /// dictionary order wins. A one-argument call binds to this overload rather than the one
        /// with the optional item, because C# prefers the candidate with no defaulted parameters.
        /// </summary>
        public static ADDomain GetDomain(String theDomainName)
        {
            try
            {
                if (!string.IsNullOrEmpty(theDomainName))
                {                   
                    // A credential-less ADDomain is created only to enumerate domains, and it is
                    // itself one of the candidates, stored under its own Name.
                    ADDomain myDomain = new ADDomain();
                    var domains = myDomain.GetDomains();

                    if (domains != null && domains.Count > 0)
                    {                        
                        foreach (string domain in domains.Keys)
                        {
                            if (String.Compare(domain, 0, theDomainName, 0, theDomainName.Length, true) == 0)
                            {
                                return domains[domain];                            
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {             
                Log.Util.ErrorFormat(ex, "Domain: '{0}'", theDomainName);
                // With ErrorExceptions set the exception propagates. Otherwise its message is
                // recorded on one line through AddError and null is returned. The other catch
                // blocks in this class follow the same pattern.
                if (ErrorExceptions) throw;
                AddError(ex.Message.Replace(Environment.NewLine, " "));
            }
            return null;
        }

        public static ADDomain GetCurrentDomain()
        {           
            try
            {                
                DSA.Domain domain = DSA.Domain.GetCurrentDomain();
                if (domain != null)
                {                    
                    // The AdsPath is LDAP_PREFIX followed by the name GetCurrentDomain returned,
                    // and no credentials are used.
                    return CreateInstance(domain.Name, LDAP_PREFIX + domain.Name);
                }
            }
            catch (Exception ex)
            {
                Log.Util.Error(ex, "Failed to get current Domain.");
                if (ErrorExceptions) throw;
                AddError(ex.Message.Replace(Environment.NewLine, " "));                
            }            
            return null;
        }

        /// <summary>
        /// A null or empty name falls back to the current domain. Unlike the one-argument overload,
        /// exceptions from resolving or binding the domain are not caught here and reach the
        /// caller.
        /// </summary>
        public static ADDomain GetDomain(string domainName, CItem item = null)
        {
            if (string.IsNullOrEmpty(domainName))
            {
                return GetCurrentDomain();
            }

            DSA.DirectoryContext mContext = null;
            if (item != null)
            {          
              mContext = new DSA.DirectoryContext(DSA.DirectoryContextType.Domain, domainName, item.UserName, DPUtils.SecureStringToString(item.Password));
            }
            else
            {
              mContext = new DSA.DirectoryContext(DSA.DirectoryContextType.Domain, domainName);
            }
            // The Name comes from the domain resolved through the context, while the AdsPath keeps
            // domainName exactly as passed.
            return CreateInstance(DSA.Domain.GetDomain(mContext).Name, LDAP_PREFIX + domainName, item);
        }

        /// <summary>
        /// Binds the DirectoryEntry with the CItem's user and plain-text password when one is
        /// given, otherwise with the process's own credentials. It then hands the entry's path and
        /// property cache to the domain constructor.
        /// </summary>
        internal static ADDomain CreateInstance(String theName, String theAdsPath, CItem item = null)
        {
            DirectoryEntry mEntry;
            if (item != null)
            {
              mEntry = new DirectoryEntry(theAdsPath, item.UserName, DPUtils.SecureStringToString(item.Password));
            }
            else
            {
              mEntry = new DirectoryEntry(theAdsPath);
            }

            return new ADDomain(theName, mEntry.Path, mEntry.Properties, item);
        }
        
        /// <summary>
        /// Domains get an empty GUID and no extra properties to load, and are always marked as
        /// having children.
        /// </summary>
        internal ADDomain(String theName, String theAdsPath, PropertyCollection props, CItem item = null)
          : base(theAdsPath, theName, ADCategory.Domain, Guid.Empty, props, null, item)
        {
            HasChildren = true;            
        }

        /// <summary>
        /// Builds a fresh dictionary on every call: this object under its Name first, then the
        /// current domain if its name differs, then trust targets of the current domain and of the
        /// current forest. If a step fails and ErrorExceptions is off, the entries gathered before
        /// the failure are still returned.
        /// </summary>
        public Dictionary<String, ADDomain> GetDomains()
        {            
            Dictionary<String, ADDomain> items = new Dictionary<String, ADDomain>();
            try
            {
                DSA.Domain domain = DSA.Domain.GetCurrentDomain();
                if (domain != null)
                {                    
                    // This entry is added before the duplicate checks, so this object keeps the
                    // key when its Name equals the current domain's name.
                    items.Add(Name, this);

                    if (!items.Keys.Contains(domain.Name))
                    {                        
                        items.Add(domain.Name, CreateInstance(domain.Name, LDAP_PREFIX + domain.Name));
                    }
                    
                    AddTrustedDomains(items, domain.GetAllTrustRelationships());
                }

                DSA.Forest forest = DSA.Forest.GetCurrentForest();       
                AddTrustedDomains(items, forest?.GetAllTrustRelationships());
            }
            catch (Exception ex)
            {
                Log.Util.Error(ex, "Failed to get Domains.");
                if (ErrorExceptions) throw;
                AddError(ex.Message.Replace(Environment.NewLine, " "));
            }
            return items;
        }

        private void AddTrustedDomains(Dictionary<String, ADDomain> items, DSA.TrustRelationshipInformationCollection trusts)
        {            
            foreach (DSA.TrustRelationshipInformation trust in trusts)
            {
                Log.Util.Debug("Source: " + trust.SourceName + " Target: " + trust.TargetName + " Direction: " + trust.TrustDirection.ToString());
                // Outbound-only trusts are skipped, so only Inbound and Bidirectional targets are
                // added. A target that is already present keeps its earlier entry.
                if (DSA.TrustDirection.Outbound != trust.TrustDirection && !items.Keys.Contains(trust.TargetName))
                {
                    // Trust targets are bound without credentials, whatever credentials this
                    // domain has.
                    ADDomain d = CreateInstance(trust.TargetName, LDAP_PREFIX + trust.TargetName);
                    items.Add(d.Name, d);
                }
            }
        }

        public ADObject GetDomainElement(String adsPath, IEnumerable<string> propertiesToLoad = null)
        {
            if (!string.IsNullOrEmpty(adsPath))
            {
                // The path is normalised by NormalizeToAdsPath and bound with this domain's
                // credentials, and CreateObject chooses the object type.
                adsPath = NormalizeToAdsPath(adsPath);
                Log.Util.DebugFormat("ADSPath: '{0}'", adsPath);
                DirectoryEntry entry = GetDirectoryEntry(adsPath, CrItem);
                return CreateObject(entry, propertiesToLoad, CrItem);
            }

            return null;
        }

        public static ADObject GetADObject(String distinguishedName, IEnumerable<string> propertiesToLoad)
        {
            if (!string.IsNullOrEmpty(distinguishedName))
            {
                // Adds LDAP_PREFIX to the trimmed DN when it lacks it. Binding uses no
                // credentials, and ADObjectFactory chooses the object type.
                if (!distinguishedName.Trim().StartsWith(LDAP_PREFIX))
                    distinguishedName = LDAP_PREFIX + distinguishedName.Trim();

                return ADObjectFactory.CreateInstance(GetDirectoryEntry(distinguishedName), propertiesToLoad);
            }
            return null;
        }

        public Dictionary<string, ADObject> GetDomainUsers()
        {
            // The path is LDAP_PREFIX, the domain name, "/CN=Users," and the domain's DN. Only
            // that container is searched, one level deep, with filter "*" and no category
            // restriction.
            String ldapPath = LDAP_PREFIX + GetDomain() + "/CN=Users," + GetDN();
            return FindAll("*", ldapPath, null, null, ADCategory.Unknown, ADSearchScope.OneLevel);
        }

        /// <summary>
        /// These overloads pass their arguments unchanged to the matching ADObject search methods.
        /// The shorter ones supply String.Empty as the search text.
        /// </summary>
        public Dictionary<String, IOU> FindOUs(ADSearchScope theScope)
        {
            return FindOUs(String.Empty, theScope);
        }

        public Dictionary<String, IOU> FindOUs(String theSearch, ADSearchScope theScope, int limit = 0)
        {
            return base.FindOUs(theSearch, theScope, limit);
        }

        public Dictionary<String, IOU> FindOUs(String theSearch, ADCategory theCategory, ADSearchScope theScope, int limit = 0)
        {
            return base.FindOUs(theSearch, theCategory, theScope, limit);
        }

        public IOU FindOU(String theSearch, ADSearchScope theScope)
        {
            return base.FindOU(theSearch, theScope);
        }

        public Dictionary<String, IGroup> FindGroups(ADSearchScope theScope, int limit = 0)
        {
            return FindGroups(String.Empty, theScope, limit);
        }

        public Dictionary<String, IGroup> FindGroups(String theSearch, ADSearchScope theScope, int limit = 0)
        {
            return base.FindGroups(theSearch, theScope, limit);
        }

        public Dictionary<String, IGroup> FindGroups(String theSearch, ADCategory theCategory, ADSearchScope theScope, int limit = 0)
        {
            return base.FindGroups(theSearch, theCategory, theScope, limit);
        }

        public Dictionary<String, IGroup> FindGroups(String theSearchRoot, String theSearch, ADCategory theCategory, ADSearchScope theScope, int limit = 0)
        {
            return base.FindGroups(theSearchRoot, theSearch, theCategory, theScope, limit);
        }

        public IGroup FindGroup(String theSearch, ADSearchScope theScope)
        {
           return base.FindGroup(theSearch, theScope);
        }

        public IGroup FindGroup(String theSearchRoot, String theSearch, ADSearchScope theScope)
        {
            return base.FindGroup(theSearchRoot, theSearch, theScope);
        }

        public Dictionary<String, IUser> FindUsers(String theSearch, ADSearchScope theScope, int limit = 0)
        {
            return base.FindUsers(theSearch, theScope, limit);
        }

        public IUser FindUser(String theSearch, ADSearchScope theScope)
        {
            return base.FindUser(theSearch, theScope);
        }

        public Dictionary<String, IComputer> FindComputers(String theSearch, ADSearchScope theScope, int limit = 0)
        {
            return base.FindComputers(theSearch, theScope, limit);
        }

        public IComputer FindComputer(String theSearch, ADSearchScope theScope)
        {
            return base.FindComputer(theSearch, theScope);
        }

        public Dictionary<String, IPrintQueue> FindPrinters(String theSearch, ADSearchScope theScope, int limit = 0)
        {
            return base.FindPrinters(theSearch, theScope, limit);
        }

        public IPrintQueue FindPrinter(String theSearch, ADSearchScope theScope)
        {
            return base.FindPrinter(theSearch, theScope);
        }
 
        /// <summary>
        /// The objects of the domain that fit the filter (its LdapFilter), below the domain's root
        /// (subTree) or directly in it, keyed like FindAll. Cancelling stops before and after the search.
        /// </summary>
        public Dictionary<string, ADObject> GetObjects(bool subTree, IEnumerable<string> propertiesToLoad = null, ADSearchFilter filter = null,
                                                       int limit = 0, CancellationToken cancelToken = default(CancellationToken))
        {
            cancelToken.ThrowIfCancellationRequested();
            // A null filter falls back to ADSearchFilter.LDAP_ALL, and the search starts at this
            // domain's own AdsPath with no category restriction.
            var found = FindAll(filter != null ? filter.LdapFilter : ADSearchFilter.LDAP_ALL, AdsPath, null, propertiesToLoad,
                                subTree ? ADSearchScope.SubTree : ADSearchScope.OneLevel, limit);
            cancelToken.ThrowIfCancellationRequested();
            // A null result becomes an empty dictionary, so callers can iterate without a null
            // check.
            return found ?? new Dictionary<string, ADObject>();
        }

        /// <summary>
        /// The group with this identity (sAMAccountName, name, DN, UPN or SID), to list its members.
        /// </summary>
        public ADGroupPrincipal GetGroupPrincipal(string identity)
        {
            // The context is disposed here only when no group is found. On success it stays open,
            // since the returned GroupPrincipal was found through it.
            var context = GetPrincipalContext();
            var group = GroupPrincipal.FindByIdentity(context, identity);
            if (group == null)
            {
                context.Dispose();
                throw new ArgumentException(string.Format("No group '{0}' in domain '{1}'.", identity, Name));
            }
            return new ADGroupPrincipal(this, group);
        }

        /// <summary>
        /// The user with this identity (sAMAccountName, name, DN, UPN or SID).
        /// </summary>
        public ADUser GetUser(string identity)
        {
            using (var context = GetPrincipalContext())
            {
                var user = UserPrincipal.FindByIdentity(context, identity);
                if (user == null)
                {
                    throw new ArgumentException(string.Format("No user '{0}' in domain '{1}'.", identity, Name));
                }
                // The principal only supplies the DN. The result is re-read through
                // GetDomainElement with this domain's credentials, and it is null if CreateObject
                // yields anything other than an ADUser.
                return GetDomainElement(user.DistinguishedName) as ADUser;
            }
        }

        /// <summary>
        /// An AccountManagement context of this domain, with this domain's credentials if it has any.
        /// </summary>
        internal PrincipalContext GetPrincipalContext()
        {
            // Without credentials the context binds as the process identity. With them, the
            // CItem's password is converted to a plain string for the PrincipalContext
            // constructor.
            if (CrItem == null)
            {
                return new PrincipalContext(ContextType.Domain, Domain);
            }
            return new PrincipalContext(ContextType.Domain, Domain, CrItem.UserName, DPUtils.SecureStringToString(CrItem.Password));
        }

        /// <summary>
        /// Reuses GetDomains and drops this domain's own key, which leaves the current domain (if
        /// different) and the trust targets.
        /// </summary>
        private Dictionary<String, ADDomain> GetTrustedDomains()
        {        
            Dictionary<String, ADDomain> items = GetDomains();
            items.Remove(Name);
            return items;
        }
    }
}
