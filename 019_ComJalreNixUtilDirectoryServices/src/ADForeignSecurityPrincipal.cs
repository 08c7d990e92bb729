/*
 * Wraps a directory entry of category ForeignSecurityPrincipal as an ADObject and exposes its SID
 * as a string. The base constructor takes the entry's path, name, GUID and properties. The body
 * then converts the first SID attribute value and sets HasChildren when at least one child exists.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;

using Com.JalreNix.Util.DotNet;

namespace Com.JalreNix.Util.DirectoryServices
{
    public class ADForeignSecurityPrincipal : ADObject, ISid
    {
        public string SID { get; internal set; }

        public ADForeignSecurityPrincipal(DirectoryEntry theEntry, IEnumerable<string> propertiesToLoad, CItem item = null) : base(theEntry.Path, theEntry.Name, ADCategory.ForeignSecurityPrincipal, theEntry.Guid, theEntry.Properties, propertiesToLoad, item)
        {
            if (theEntry.Properties[AD_PROP_OBJECT_SID] != null)
            {
                var enumerator = theEntry.Properties[AD_PROP_OBJECT_SID].GetEnumerator();
                if (enumerator != null && enumerator.MoveNext())
                {
                    // Reads the SID bytes from offset 0 and stores their S-1-... string form.
                    var sid = new SecurityIdentifier(enumerator.Current as byte[], 0);
                    if (sid != null)
                    {
                        SID = sid.Value;
                    }
                }
            }
            if (theEntry.Children != null)
            {
                var enumerator = theEntry.Children.GetEnumerator();
                if (enumerator != null && enumerator.MoveNext())
                {
                    HasChildren = true;
                }
            }
        }
    }
}
