/*
 * Wraps a directory entry of category Person. The base constructor runs first; this constructor
 * then refreshes the given name, surname and sAMAccountName into the entry's cache. It copies the
 * first value of each, and of objectSid, into the user's properties. Any attribute that is absent
 * leaves its property null. It also records whether the entry has any child.
 */
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;

namespace Com.JalreNix.Util.DirectoryServices
{
    /// <summary>
    /// AD User
    /// </summary>
    public class ADUser : ADObject, IUser
    {
        #region Properties
        /// <summary>
        /// SID of user
        /// </summary>
        public string SID { get; internal set; }

        /// <summary>
        /// SAM Account Name of user
        /// </summary>
        public string SAMAccountName { get; internal set; }

        /// <summary>
        /// Last name of user
        /// </summary>
        public string LastName { get; internal set; }

        /// <summary>
        /// First name of user
        /// </summary>
        public string FirstName { get; internal set; }
        #endregion
        #region Operators

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="theEntry">the directory entry</param>
        /// <param name="item">Database item if available</param>
        public ADUser(DirectoryEntry theEntry, IEnumerable<string> propertiesToLoad, CItem item) :
            base(theEntry.Path, theEntry.Name, ADCategory.Person, theEntry.Guid, theEntry.Properties, propertiesToLoad, item)
        {
            // objectSid is not in this refresh list, so the SID below is read only if the cache
            // already holds it, for example from an earlier refresh of the requested properties.
            string[] names = new string[] { ADObject.AD_PROP_GIVEN_NAME, ADObject.AD_PROP_SUR_NAME, ADObject.AD_PROP_SAM_ACCOUNT_NAME };

            Log.Util.DebugFormat("RefreshCache of '{0}'", theEntry.Path);
            theEntry.RefreshCache(names);

            // Each attribute is multi-valued in the cache; only its first value is taken.
            if (theEntry.Properties[ADObject.AD_PROP_GIVEN_NAME] != null)
            {
                IEnumerator nameEnum = theEntry.Properties[ADObject.AD_PROP_GIVEN_NAME].GetEnumerator();
                if (nameEnum != null && nameEnum.MoveNext())
                {
                    FirstName = nameEnum.Current.ToString();
                }
            }

            if (theEntry.Properties[ADObject.AD_PROP_SUR_NAME] != null)
            {
                IEnumerator nameEnum = theEntry.Properties[ADObject.AD_PROP_SUR_NAME].GetEnumerator();
                if (nameEnum != null && nameEnum.MoveNext())
                {
                    LastName = nameEnum.Current.ToString();
                }
            }

            if (theEntry.Properties[ADObject.AD_PROP_SAM_ACCOUNT_NAME] != null)
            {
                IEnumerator nameEnum = theEntry.Properties[ADObject.AD_PROP_SAM_ACCOUNT_NAME].GetEnumerator();
                if (nameEnum != null && nameEnum.MoveNext())
                {
                    SAMAccountName = nameEnum.Current.ToString();
                }
            }

            if (theEntry.Properties[ADObject.AD_PROP_OBJECT_SID] != null)
            {
                IEnumerator sidEnum = theEntry.Properties[ADObject.AD_PROP_OBJECT_SID].GetEnumerator();
                if (sidEnum != null && sidEnum.MoveNext())
                {
                    // objectSid holds the binary SID, which is read from offset 0 and stored in
                    // its string form through Value.
                    SecurityIdentifier sid = new SecurityIdentifier(sidEnum.Current as byte[], 0);
                    if (sid != null)
                    {
                        SID = sid.Value;
                    }
                }
            }

            // Presence of a single child is enough to set HasChildren; the enumeration is not
            // continued.
            if (theEntry.Children != null)
            {
                var childEnum = theEntry.Children.GetEnumerator();
                if (childEnum != null && childEnum.MoveNext())
                {
                    HasChildren = true;
                }
            }
        }
        #endregion
    }
}
