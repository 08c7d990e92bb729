/*
 * Reads an Active Directory group's SID, SAM account name and whether it has children, and
 * collects its members into dictionaries keyed by object name, with or without nested groups. Both
 * public readers page the group's member attribute through GetGroupMembers, resolving each DN from
 * the per-domain search helper cache or by opening its entry. For paths containing USERS_BUILTIN
 * they then top up the result with an AccountManagement query, limited to whatever count remains.
 * A thread-static set of group paths being read stops recursion loops, and errors are either
 * rethrown or recorded with AddError, depending on ErrorExceptions.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;

using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Util.DirectoryServices
{    
    public class ADGroup : ADObject, IGroup
    {
        /// <summary>
        /// Holds the string form of objectSid; the internal constructor sets it to the SID string
        /// it is given.
        /// </summary>
        public string SID { get; internal set; }

        // Paths of the groups whose members are being read on this thread.
        [ThreadStatic]
        private static HashSet<string> sVisiting;

        /// <summary>
        /// Holds the first sAMAccountName value; the internal constructor sets it to the SID string
        /// instead.
        /// </summary>
        public string SAMAccountName { get; internal set; }        

        /// <summary>
        /// Only the first value of each multi-valued property is read, so a property that is
        /// missing or empty leaves SID or SAMAccountName null.
        /// </summary>
        public ADGroup(DirectoryEntry theEntry, IEnumerable<string> propertiesToLoad, CItem item = null) : base(theEntry.Path, theEntry.Name, ADCategory.Group, theEntry.Guid, theEntry.Properties, propertiesToLoad, item)
        {
            if (theEntry.Properties[AD_PROP_OBJECT_SID] != null)
            {
                var enumerator = theEntry.Properties[AD_PROP_OBJECT_SID].GetEnumerator();
                if (enumerator != null && enumerator.MoveNext())
                {
                    // SecurityIdentifier parses the binary objectSid from offset 0, and its Value
                    // gives the S-1-... text form.
                    var sid = new SecurityIdentifier(enumerator.Current as byte[], 0);
                    if (sid != null)
                    {
                        SID = sid.Value;
                    }
                }
            }
            if (theEntry.Properties[AD_PROP_SAM_ACCOUNT_NAME] != null)
            {
                var enumerator = theEntry.Properties[AD_PROP_SAM_ACCOUNT_NAME].GetEnumerator();
                if (enumerator != null && enumerator.MoveNext())
                {
                    SAMAccountName = enumerator.Current.ToString();
                }
            }
            if (theEntry.Children != null)
            {
                var enumerator = theEntry.Children.GetEnumerator();
                // Only the first child is requested, so HasChildren is set without enumerating
                // every child.
                if (enumerator != null && enumerator.MoveNext())
                {
                    HasChildren = true;
                }
            }
        }

        /// <summary>
        /// Builds a group known only by its SID: the SID string serves as path, name and SAM name,
        /// no extra properties are loaded, and HasChildren is false.
        /// </summary>
        internal ADGroup(String theSID, ADCategory theCategory, Guid ID, PropertyCollection props, CItem item = null)
          : base(theSID, theSID, theCategory, ID, props, null, item)
        {            
            SID = theSID;
            SAMAccountName = theSID;
            HasChildren = false;
        }

        /// <summary>
        /// Direct members only; limit caps how many entries are added across both lookups.
        /// </summary>
        public Dictionary<String, ADObject> GetMembers(ADCategory theCategory, IEnumerable<string> propertiesToLoad, int limit = 1000)
        {
            Log.Util.DebugFormat("* Limit {0} '{1}' '{2}'.", limit, SID, AdsPath);

            Dictionary<String, ADObject> items = new Dictionary<String, ADObject>();

            GetGroupMembers(false, theCategory, items, propertiesToLoad, limit);            
            // Lowers the budget for the fallback query by what the paged read found, e.g. limit
            // 1000 with 950 found leaves 50.
            limit = limit - items.Count;
            // Only groups whose path contains USERS_BUILTIN are also queried through
            // PrincipalContext.
            if (AdsPath.Contains(USERS_BUILTIN, StringComparison.OrdinalIgnoreCase))
            {
                var mItems = GetMembers(false, theCategory, propertiesToLoad, limit);
                if (mItems != null && mItems.Count > 0)
                {
                    // Names already in items are left out of mItems, so each key is added once.
                    items = items.Union(mItems.Where(m => !items.ContainsKey(m.Key))).ToDictionary(k => k.Key, v => v.Value);
                }
            }

            return items;
        }

        /// <summary>
        /// Same as GetMembers, but follows member groups recursively in the paged read and asks the
        /// principal query for nested members.
        /// </summary>
        public Dictionary<String, ADObject> GetNestedMembers(ADCategory theCategory, IEnumerable<string> propertiesToLoad, int limit = 1000)
        {
            Log.Util.DebugFormat("** Limit {0} '{1}' '{2}'.", limit, SID, AdsPath);

            Dictionary<String, ADObject> items = new Dictionary<String, ADObject>();

            GetGroupMembers(true, theCategory, items, propertiesToLoad, limit);
            limit = limit - items.Count;
            if (AdsPath.Contains(USERS_BUILTIN, StringComparison.OrdinalIgnoreCase))
            {
                var mItems = GetMembers(true, theCategory, propertiesToLoad, limit);
                if (mItems != null && mItems.Count > 0)
                {
                    // ToDictionary builds a new dictionary, so the returned object is not the one
                    // GetGroupMembers filled.
                    items = items.Union(mItems.Where(m => !items.ContainsKey(m.Key))).ToDictionary(k => k.Key, v => v.Value);
                }
            }

            return items;
        }        

        /// <summary>
        /// Fills the caller's items and returns that same dictionary; if this group's path is
        /// already being read on this thread, it returns without adding anything.
        /// </summary>
        private Dictionary<String, ADObject> GetGroupMembers(bool nested, ADCategory theCategory, Dictionary<String, ADObject> items, IEnumerable<string> propertiesToLoad, int limit = 1000)
        {   
            Log.Util.DebugFormat("**** Limit {0} '{1}' '{2}'.", limit, SID, AdsPath);
            // Created lazily because a ThreadStatic field is null on every thread but the first;
            // path comparison ignores case.
            if (sVisiting == null) sVisiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Add fails when the path is already present, which ends a loop such as A containing B
            // containing A.
            if (!sVisiting.Add(AdsPath)) return items;

            try
            {
                using (RuntimeLogger rLogger = new RuntimeLogger(Log.Util, "GetGroupMembers " + AdsPath))
                {
                  using (DirectoryEntry entry = GetDirectoryEntry(AdsPath, CrItem))
                  {                    
                    // Loading only the member attribute fetches its first page of values; later
                    // pages come from ranged refreshes.
                    entry.RefreshCache(new string[] { AD_PROP_MEMBER });
                    // chunk starts at 1 so the loop runs at least once; range counts the values
                    // read so far.
                    int chunk = 1;
                    int range = 0;
                    while (chunk > 0)
                    {
                        PropertyValueCollection mems = entry.Properties[AD_PROP_MEMBER];
                        if (mems != null)
                        {
                            // A page with no values sets chunk to 0, which ends paging after this
                            // pass.
                            chunk = mems.Count;                            
                            Log.Util.DebugFormat("Limit: {0} BaseDirectoryEntry: '{1}' ...", limit, entry.Path);
                            
                            var enumerator = mems.GetEnumerator();
                            while (enumerator != null && enumerator.MoveNext() && limit > 0)
                            {                       
                                string dn = enumerator.Current as string;
                                // Tries the domain's DN cache first and opens the entry only on a
                                // miss.
                                ADObject itmObject = mSearchHelpers[Domain].GetObjectByDN(dn);
                                if (itmObject == null)
                                {
                                    string ldapPath = NormalizeToAdsPath(dn);
                                    using (DirectoryEntry itmEntry = GetDirectoryEntry(ldapPath, CrItem))
                                    {
                                      try
                                      {
                                        itmObject = CreateObject(itmEntry, propertiesToLoad, CrItem);
                                      }
                                      catch 
                                      {
                                        // The failure is only logged: itmObject stays null and
                                        // this member is skipped.
                                        Log.Util.ErrorFormat("Failed to resolve '{0}' LDAPPath: '{1}' Parent: '{2}' User: '{3}'", dn, ldapPath, entry.Path, (CrItem != null) ? CrItem.UserName : "");                                    
                                      }
                                    }

                                    // Only objects of the requested category are cached, so other
                                    // resolved objects are opened again on a later read.
                                    if (itmObject != null && ((theCategory == ADCategory.Unknown) || (theCategory == itmObject.Category)))
                                    {
                                        mSearchHelpers[Domain].AddObjectByDN(dn, itmObject);
                                    }
                                }

                                if (itmObject != null)
                                {
                                    // Keyed by Name: an object whose name is already present is
                                    // neither added again nor descended into.
                                    if (!items.ContainsKey(itmObject.Name))
                                    {
                                        if ((theCategory == ADCategory.Unknown) || (theCategory == itmObject.Category))
                                        {
                                            items.Add(itmObject.Name, itmObject);
                                            limit--;

                                            Log.Util.DebugFormat("Found member - Limit: {0} Child: '{1}' Path: '{2}' Category: '{3}'", limit, itmObject.Name, itmObject.Path, itmObject.Category);
                                        }
                                        // Members added by a subgroup lower this caller's count.
                                        // The items check and the groups being read on this
                                        // thread stop cycles between groups.
                                        if (nested && itmObject is ADGroup)
                                        {
                                            Log.Util.DebugFormat("Search nested - Limit: {0} in '{1}'", limit, itmObject.Name);
                                            int before = items.Count;
                                            ((ADGroup)itmObject).GetGroupMembers(nested, theCategory, items, propertiesToLoad, limit);
                                            // Charges subgroup additions to this level's budget,
                                            // e.g. limit 10 and a subgroup adding 4 leaves 6.
                                            limit -= items.Count - before;
                                        }
                                    }
                                }
                            }
                            // Exhausting the limit sets chunk to 0 so no further pages are
                            // requested.
                            if (limit <= 0)
                            {
                                Log.Util.InfoFormat("ADGroup '{0}' limit reached!", entry.Name);
                                chunk = 0;
                            }
                            else if (chunk > 0)
                            {
                                try
                                {
                                    // The next page starts after the values read so far, e.g. a
                                    // first page of 1500 values requests member;range=1500-*.
                                    range = range + chunk;
                                    entry.RefreshCache(new string[] { AD_PROP_MEMBER + ";range=" + range + "-*" });
                                }
                                catch (DirectoryServicesCOMException ex)
                                {
                                    // This error code is treated as the end of the values and
                                    // stops paging; any other directory error is rethrown to the
                                    // outer catch.
                                    if (ex.ErrorCode.Equals(unchecked((int)0x80072020)))
                                    {
                                        chunk = 0;
                                        Log.Util.InfoFormat("ADGroup '{0}' members {1} - no more results.", entry.Name, range);
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }                        
                            }              
                        } 
                    } 
                  }   
                }
            }             
            catch (Exception ex)
            {
              // Rethrows when ErrorExceptions is set; otherwise records the message flattened to
              // one line and returns the members collected so far.
              Log.Util.ErrorFormat(ex, "ADGroup '{0}'.", SAMAccountName);
              if (ErrorExceptions) throw;
              AddError(ex.Message.Replace(Environment.NewLine, " "));
            }
            finally
            {
              // Releases the path so later reads on this thread can visit the group again; without
              // this it would be skipped for the rest of the thread's life.
              sVisiting.Remove(AdsPath);
            }
            return items;
        }

        /// <summary>
        /// Finds the group by SAMAccountName in Domain through AccountManagement;
        /// GetMembers(nested) also returns members of nested groups when nested is true.
        /// </summary>
        private Dictionary<String, ADObject> GetMembers(bool nested, ADCategory theCategory, IEnumerable<string> propertiesToLoad, int limit = 1000)
        {
            Log.Util.DebugFormat("*** Limit {0} '{1}' '{2}'.", limit, SID, AdsPath);

            Dictionary<String, ADObject> items = new Dictionary<String, ADObject>();
            try
            {
              var context = new PrincipalContext(ContextType.Domain, Domain);
              GroupPrincipal gp
                      = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, SAMAccountName);

              var members = gp.GetMembers(nested);
              foreach (Principal p in members)
              {
                // Checked before each principal, so at most limit members are added.
                if (limit <= 0)
                    break;

                // Each member's underlying entry is disposed after it is converted.
                using (System.DirectoryServices.DirectoryEntry gEntry = p.GetUnderlyingObject() as System.DirectoryServices.DirectoryEntry)
                {
                  // A member with this group's own path is skipped and flagged by a debug assert
                  // instead of being added.
                  if (!AdsPath.Equals(gEntry.Path))
                  {
                      var itmObject = CreateObject(gEntry, propertiesToLoad, CrItem);
                      if (itmObject != null && ((theCategory == ADCategory.Unknown) || (theCategory == itmObject.Category)))
                      {
                          // limit is lowered for each member added; a repeated name is skipped.
                          if (!items.ContainsKey(itmObject.Name))
                          {
                              items.Add(itmObject.Name, itmObject);
                              limit--;
                              Log.Util.DebugFormat("Limit: {0} Child: '{1}' Path: '{2}' Category: '{3}'", limit, itmObject.Name, itmObject.Path, itmObject.Category);
                          }
                      }
                  }
                  else
                  {
                      Log.Util.DbgAssert(false, "Cyclic group membership!");
                  }
                }
              }

            }
            catch (Exception ex)
            {
              Log.Util.ErrorFormat(ex, "ADGroup '{0}'", SAMAccountName);
              if (ErrorExceptions) throw;
              AddError(ex.Message.Replace(Environment.NewLine, " "));
            }
            // Reaching the limit is only logged; the partial items are still returned.
            if (limit <= 0)
            {
              Log.Util.InfoFormat("ADGroup '{0}' limit reached!", SAMAccountName);
            }
            return items;
        }
    }
}
