/*
 * Wraps a directory entry of category Computer as an ADObject and copies the first value of its
 * host name, account name and SID attributes, when present, into properties that only this
 * assembly can set. The base constructor runs first with the entry's path, name, GUID and property
 * cache. The body then checks for children and reads the single-valued attributes.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;

using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.DirectoryServices
{
    public class ADComputer : ADObject, IComputer
    {
        public string DNSHostName { get; internal set; }

        public string SID { get; internal set; }
        public string SAMAccountName { get; internal set; }

        public ADComputer(DirectoryEntry theEntry, IEnumerable<string> propertiesToLoad, CItem item = null) : base(theEntry.Path, theEntry.Name, ADCategory.Computer, theEntry.Guid, theEntry.Properties, propertiesToLoad, item) { 

            // Only one MoveNext is tried, so HasChildren becomes true on the first child without
            // enumerating the rest.
            if (theEntry.Children != null)
            {
                var enumerator = theEntry.Children.GetEnumerator();
                if (enumerator != null && enumerator.MoveNext())
                {
                    HasChildren = true;
                }
            }

            // Reloads just these two attributes into the entry's cache before they are read. The
            // account name is not in this list, so it is read from whatever the cache already
            // holds.
            var propertiesToLoadHostname = new[] { AD_PROP_DNS_HOST_NAME, AD_PROP_OBJECT_SID };
            Log.Util.DebugFormat("RefreshCache of {0}", AdsPath);
            theEntry.RefreshCache(propertiesToLoadHostname);

            if (theEntry.Properties[AD_PROP_DNS_HOST_NAME] != null)
            {
                var enumerator = theEntry.Properties[AD_PROP_DNS_HOST_NAME].GetEnumerator();
                if (enumerator != null && enumerator.MoveNext())
                {
                    DNSHostName = enumerator.Current.ToString();                    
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

            if (theEntry.Properties[AD_PROP_OBJECT_SID] != null)
            {
                var enumerator = theEntry.Properties[AD_PROP_OBJECT_SID].GetEnumerator();
                if (enumerator != null && enumerator.MoveNext())
                {
                    // The first value is taken as the SID's bytes from offset 0, and Value turns
                    // it into the S-1-... string form.
                    var sid = new SecurityIdentifier(enumerator.Current as byte[], 0);
                    if (sid != null)
                    {
                        SID = sid.Value;
                    }
                }
            }
        }
    }
}
