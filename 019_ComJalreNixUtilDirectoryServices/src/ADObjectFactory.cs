/*
 * Builds the typed wrapper object for a directory entry. It loads objectCategory, plus any
 * requested properties, into the entry's property cache. It then maps the first category value to
 * an ADCategory and constructs the matching subclass, or a plain ADObject for anything else.
 * Finally it marks whether the entry has at least one child. Failures are logged, then either
 * rethrown or swallowed according to ADObject.ErrorExceptions; when swallowed before construction,
 * the caller receives null.
 */
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Com.JalreNix.Util.DirectoryServices
{
    /// <summary>
    /// Factory to create instances of type ADObject
    /// </summary>
    public class ADObjectFactory
    {
        /// <summary>
        /// Create a instance of an AD Object
        /// </summary>
        /// <param name="entry">Directory entry of the new object</param>
        /// <param name="propertiesToLoad">Properties to load</param>
        /// <param name="item">Cache item, only set when object is retrieved from DB (optional)</param>
        /// <returns></returns>
        internal static ADObject CreateInstance(DirectoryEntry entry, IEnumerable<string> propertiesToLoad, CItem item = null)
        {
            ADObject theObject = null;
            ADCategory theCat = ADCategory.Unknown;

            try
            {
                Log.Util.DebugFormat("RefreshCache of '{0}'", entry.Path);
                // determine the category
                entry.RefreshCache(new[] { "objectCategory" });
                // A null or empty list skips the second refresh, so only objectCategory is
                // guaranteed to be cached.
                if (propertiesToLoad != null && propertiesToLoad.Count() > 0)
                {
                    entry.RefreshCache(propertiesToLoad.ToArray());
                }

                if (entry.Properties["objectCategory"] != null)
                {
                    var catEnum = entry.Properties["objectCategory"].GetEnumerator();
                    if (catEnum != null && catEnum.MoveNext())
                    {
                        // Only the first value of the multi-valued objectCategory is used; with no
                        // value the category stays Unknown.
                        theCat = ADObject.GetCategory(catEnum.Current.ToString());
                    }
                }

                switch (theCat)
                {
                    case ADCategory.OrganizationalUnit:
                        theObject = new ADOu(entry, propertiesToLoad, item);
                        break;

                    case ADCategory.Group:
                        theObject = new ADGroup(entry, propertiesToLoad, item);
                        break;

                    case ADCategory.Person:
                        theObject = new ADUser(entry, propertiesToLoad, item);
                        break;

                    case ADCategory.Computer:
                        theObject = new ADComputer(entry, propertiesToLoad, item);
                        break;

                    case ADCategory.ForeignSecurityPrincipal:
                        theObject = new ADForeignSecurityPrincipal(entry, propertiesToLoad, item);
                        break;

                    // BuiltinDomain, Unknown and every other unlisted category produce a generic
                    // ADObject that keeps the detected category.
                    case ADCategory.BuiltinDomain:
                    default:
                        theObject = new ADObject(entry.Path, entry.Name, theCat, entry.Guid, entry.Properties, propertiesToLoad, item);
                        break;
                }

                // determine if there are child elements
                if (entry.Children != null)
                {
                    // One successful MoveNext is enough to set the flag, so at most one child is
                    // fetched.
                    var childEnum = entry.Children.GetEnumerator();
                    if (childEnum != null && childEnum.MoveNext())
                    {
                        theObject.HasChildren = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Util.ErrorFormat(ex, "Failed to create a instance of '{0}' '{1}'.", entry.Name, entry.Path);
                // When errors are not rethrown, an object built before the failure is still
                // returned.
                if (ADObject.ErrorExceptions)
                {
                    throw;
                }
            }

            if (theObject != null)
            {
                Log.Util.DebugFormat("Created a instance of ({0}) '{1}'.", theObject.Category, theObject.AdsPath);
            }
            return theObject;
        }
    }
}
