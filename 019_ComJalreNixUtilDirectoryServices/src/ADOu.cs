using Com.JalreNix.Util.DotNet;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Com.JalreNix.Util.DirectoryServices
{
    /// <summary>
    /// AD OU
    /// </summary>
    public class ADOu : ADObject, IOU
    {
        /// <summary>
        /// Constructor for ADOu
        /// </summary>
        /// <param name="theEntry">Directory entry</param>
        /// <param name="propertiesToLoad">Properties of object, which should be preloaded</param>
        public ADOu(DirectoryEntry theEntry, IEnumerable<string> propertiesToLoad, CItem item = null) :
            base(theEntry.Path, theEntry.Name, ADCategory.OrganizationalUnit, theEntry.Guid, theEntry.Properties, propertiesToLoad, item)
        {
            // This repeats the child check made by the factory, so an ADOu built directly through
            // this constructor also sets HasChildren.
            if (theEntry.Children != null)
            {
                var childEnum = theEntry.Children.GetEnumerator();
                if (childEnum != null && childEnum.MoveNext())
                {
                    HasChildren = true;
                }
            }
        }

        #region IOU

        /// <summary>
        /// Find all subordinate ous of this object
        /// </summary>
        /// <param name="theScope">Search scope</param>
        /// <returns></returns>
        public Dictionary<string, IOU> FindOUs(ADSearchScope theScope)
        {
            // An empty search string is passed on to the base search unchanged; what it matches is
            // decided there, not here.
            return FindOUs(string.Empty, theScope);
        }

        /// <summary>
        /// Find all subordinate ous of this object
        /// </summary>
        /// <param name="theSearch">Name of OU or . for all</param>
        /// <param name="theScope">Search scope</param>
        /// <returns></returns>
        public Dictionary<string, IOU> FindOUs(string theSearch, ADSearchScope theScope, int limit = 0)
        {
            // All finders in this class are thin wrappers that expose the protected ADObject
            // searches through IOU; the limit is passed through as given, and zero is the default.
            return base.FindOUs(theSearch, theScope, limit);
        }

        /// <summary>
        /// Find all subordinate ous of this object
        /// </summary>
        /// <param name="theSearch">Name of OU or . for all</param>
        /// <param name="theCategory">AD category</param>
        /// <param name="theScope">Search scope</param>
        /// <returns></returns>
        public Dictionary<string, IOU> FindOUs(string theSearch, ADCategory theCategory, ADSearchScope theScope, int limit = 0)
        {
            // This overload narrows the search to the given category before it is passed to the
            // base class.
            return base.FindOUs(theSearch, theCategory, theScope, limit);
        }

        /// <summary>
        /// Find a subordinate ou of this object
        /// </summary>
        /// <param name="theSearch">Name of OU or . for all</param>
        /// <param name="theScope">Search scope</param>
        public IOU FindOU(string theSearch, ADSearchScope theScope)
        {
            return base.FindOU(theSearch, theScope);
        }
        #endregion
        #region IGroup

        /// <summary>
        /// Find all subordinate groups of this object
        /// </summary>
        /// <param name="theScope">Search scope</param>
        public Dictionary<string, IGroup> FindGroups(ADSearchScope theScope, int limit = 0)
        {
            // Like FindOUs, the scope-only overload passes an empty search string so the base
            // decides what to return.
            return FindGroups(string.Empty, theScope, limit);
        }

        /// <summary>
        /// Find subordinate groups of this object
        /// </summary>
        /// <param name="theSearch">Name of user or . for all</param>
        /// <param name="theScope">Search scope</param>
        public Dictionary<string, IGroup> FindGroups(string theSearch, ADSearchScope theScope, int limit = 0)
        {
            // Results are keyed by string; which key (name, DN or SID) is chosen by the base
            // search.
            return base.FindGroups(theSearch, theScope, limit);
        }

        /// <summary>
        /// Find subordinate groups of this object
        /// </summary>
        /// <param name="theSearch">Name of user or . for all</param>
        /// <param name="theCategory">AD category, to search in</param>
        /// <param name="theScope">Search scope</param>
        public Dictionary<string, IGroup> FindGroups(string theSearch, ADCategory theCategory, ADSearchScope theScope, int limit = 0)
        {
            return base.FindGroups(theSearch, theCategory, theScope, limit);
        }

        /// <summary>
        /// Find subordinate groups of this object
        /// </summary>
        /// <param name="theSearch">Name of group</param>
        /// <param name="theScope">Search scope</param>
        public IGroup FindGroup(string theSearch, ADSearchScope theScope)
        {
            // Returns a single match or whatever the base returns when nothing is found.
            return base.FindGroup(theSearch, theScope);
        }
        #endregion

        #region IUser

        /// <summary>
        /// Find a subordinate users of this object
        /// </summary>
        /// <param name="theSearch">Name of user or . for all</param>
        /// <param name="theScope">Search scope</param>
        public Dictionary<string, IUser> FindUsers(string theSearch, ADSearchScope theScope, int limit = 0)
        {
            // Users, computers and printers follow the same pattern: a list overload with a limit
            // and a single-object overload without one.
            return base.FindUsers(theSearch, theScope, limit);
        }

        /// <summary>
        /// Find a subordinate user of this object
        /// </summary>
        /// <param name="theSearch">Name of user</param>
        /// <param name="theScope">Search scope</param>
        public IUser FindUser(string theSearch, ADSearchScope theScope)
        {
            return base.FindUser(theSearch, theScope);
        }
        #endregion

        #region IComputer

        /// <summary>
        /// Find subordinate computers of this object
        /// </summary>
        /// <param name="theSearch">Name of computer or . for all</param>
        /// <param name="theScope">Search scope</param>
        public Dictionary<string, IComputer> FindComputers(string theSearch, ADSearchScope theScope, int limit = 0)
        {
            return base.FindComputers(theSearch, theScope, limit);
        }

        /// <summary>
        /// Find a subordinate computer of this object
        /// </summary>
        /// <param name="theSearch">Name of computer</param>
        /// <param name="theScope">Search scope</param>
        public IComputer FindComputer(string theSearch, ADSearchScope theScope)
        {
            return base.FindComputer(theSearch, theScope);
        }
        #endregion

        #region IPrintQueue

        /// <summary>
        /// Find subordinate printers of this object
        /// </summary>
        /// <param name="theSearch">Name of printer or . for all</param>
        /// <param name="theScope">Search scope</param>
        public Dictionary<string, IPrintQueue> FindPrinters(string theSearch, ADSearchScope theScope, int limit = 0)
        {
            return base.FindPrinters(theSearch, theScope, limit);
        }

        /// <summary>
        /// Find a subordinate printer of this object
        /// </summary>
        /// <param name="theSearch">Name of printer</param>
        /// <param name="theScope">Search scope</param>
        public IPrintQueue FindPrinter(string theSearch, ADSearchScope theScope)
        {
            return base.FindPrinter(theSearch, theScope);
        }
        #endregion
    }
}
