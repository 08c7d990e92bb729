using System;
using System.Collections.Generic;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.DirectoryServices
{
    /// <summary>
    /// Structure to contain a group and its members
    /// </summary>
    public struct ObjectMembers
    {
        /// <summary>
        /// Group
        /// </summary>
        public ADObject Object;
        /// <summary>
        /// All direct and nested members of the group
        /// </summary>
        public Dictionary<string, ADObject> Members;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="theGroup">The group</param>
        /// <param name="theMembers">A list of all members</param>
        public ObjectMembers(ADObject theGroup, Dictionary<string, ADObject> theMembers)
        {
            // Members may be null; null means the nested members have not been loaded yet, while
            // an empty dictionary means they were loaded and none were found.
            Object = theGroup;
            Members = theMembers;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="theGroup">The group</param>
        public ObjectMembers(ADObject theGroup)
        {
            Object = theGroup;
            Members = null;
        }
    }

    /// <summary>
    /// To prevent loops it is necessary to mark parent groups as visited.
    /// This class remembers found objects.
    /// </summary>
    public class ADSearchHelper
    {
        #region Variables

        /// <summary>
        /// The objects, found so far: DN, object
        /// </summary>
        private Dictionary<string, ADObject> _DNObjects;

        /// <summary>
        /// The groups, found so far: SID, object + members
        /// </summary>
        private Dictionary<string, ObjectMembers> _SidObjects;

        /// <summary>
        /// The object on which the operation called.
        /// All objects must be subordinated to this object
        /// </summary>
        private ADObject _BaseObject;
        #endregion
        #region Operators

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="theObject">The base object</param>
        /// <exception cref="ArgumentNullException">If theObject is null</exception>
        public ADSearchHelper(ADObject theObject)
        {
            // Every lookup resolves SIDs relative to the base object, so it is required and
            // checked before the caches are created.
            if (theObject != null)
            {
                _BaseObject = theObject;
                _SidObjects = new Dictionary<string, ObjectMembers>();
                _DNObjects = new Dictionary<string, ADObject>();
            }
            else
            {
                // The exception carries no parameter name.
                throw new ArgumentNullException();
            }
        }

        #endregion
        #region Functions

        /// <summary>
        /// Get the group by SID
        /// </summary>
        /// <param name="theSID">SID of group</param>
        /// <returns>Object or null</returns>
        public ADGroup GetGroup(string theSID, IEnumerable<string> propertiesToLoad, CItem cItem)
        {
            ADGroup group = null;

            // A cached SID that belongs to a non-group object gives null here and is not looked up
            // again.
            if (_SidObjects.ContainsKey(theSID))
            {
                ADObject obj = _SidObjects[theSID].Object;
                if (obj is ADGroup)
                {
                    group = obj as ADGroup;
                }
            }
            else
            {
                // A group is cached without members here; GetGroupMembers loads them later on
                // first use.
                group = AddGroup(theSID, propertiesToLoad, cItem);
            }

            return group;
        }

        /// <summary>
        /// Get the object by SID
        /// </summary>
        /// <param name="theSID">SID of object</param>
        /// <returns>Object or null</returns>
        public ADObject GetObject(string theSID, CItem cItem, IEnumerable<string> propertiesToLoad, ADCategory memberCategory = ADCategory.Unknown, int limit = 1000)
        {
            ADObject obj = null;

            if (_SidObjects.ContainsKey(theSID))
            {
                obj = _SidObjects[theSID].Object;
            }
            else
            {
                obj = AddObject(theSID, cItem, memberCategory, propertiesToLoad, limit);
            }

            return obj;
        }

        /// <summary>
        /// Get all members of the group
        /// </summary>
        /// <param name="theSID">SID of group</param>
        /// <param name="theCategory">AD object category</param>
        /// <returns>Object or null</returns>
        public Dictionary<string, ADObject> GetGroupMembers(string theSID, CItem cItem, ADCategory theCategory, string parentSID,
            IEnumerable<string> propertiesToLoad, int limit = 1000)
        {
            Log.Util.DebugFormat("SID_Count: {0} '{1}'.", _SidObjects.Count, theSID);

            if (_SidObjects.ContainsKey(theSID))
            {
                // Members stay null only for entries added by AddGroup or for non-group objects;
                // for a group they are filled in on demand and the entry is written back, because
                // ObjectMembers is a struct and changing a copy would be lost.
                if (_SidObjects[theSID].Members == null && _SidObjects[theSID].Object is ADGroup)
                {
                    // member cache missing, but object exists!
                    ADGroup adGroup = _SidObjects[theSID].Object as ADGroup;
                    Log.Util.DebugFormat("Add members of '{0}' '{1}'.", theSID, adGroup.AdsPath);
                    ObjectMembers others = new ObjectMembers(adGroup, adGroup.GetNestedMembers(theCategory, propertiesToLoad, limit));
                    _SidObjects[theSID] = others;
                    Log.Util.DebugFormat("Found {0} members.", others.Members.Count);
                }
                else
                {
                    // This branch is also reached by a cached non-group object whose Members is
                    // null, which is logged as zero members.
                    Log.Util.DebugFormat("Cached {0} members of '{1}'.", _SidObjects[theSID].Members == null ? 0 : _SidObjects[theSID].Members.Count, theSID);
                }
            }
            else
            {
                // For an unseen SID, AddObject stores the object and, for a group, its members; a
                // lookup that returns null gives null here.
                if (AddObject(theSID, cItem, theCategory, propertiesToLoad, limit) == null)
                {
                    return null;
                }
            }
            // If AddObject found an object without a SID, nothing was stored under theSID and this
            // indexer lookup throws.
            return _SidObjects[theSID].Members;
        }

        /// <summary>
        /// If the object identified by theSID was already requested
        /// </summary>
        /// <param name="theSID">SID of AD Object</param>
        /// <returns>True if it was already requested.</returns>
        public bool HasVisited(string theSID)
        {
            Log.Util.DebugFormat("{0} '{1}'", _SidObjects.ContainsKey(theSID), theSID);
            // The SID is registered before its members are expanded, so a nested group that points
            // back to one of its parents is seen as visited, which stops the loop.
            return _SidObjects.ContainsKey(theSID);
        }

        /// <summary>
        /// Add an object with SID to the list of found objects
        /// </summary>
        /// <param name="theSID">SID of object to add</param>
        private ADGroup AddGroup(string theSID, IEnumerable<string> propertiesToLoad, CItem cItem)
        {
            Log.Util.DebugFormat("SID_Count: {0} '{1}'.", _SidObjects.Count, theSID);

            ADGroup adGroup = null;
            ADObject tmpGroup = _BaseObject.GetObjectBySid(theSID, propertiesToLoad, cItem);

            if (tmpGroup is ADGroup)
            {
                adGroup = tmpGroup as ADGroup;
                ObjectMembers pair = new ObjectMembers(adGroup);
                // The entry is stored under the SID the group reports, which can differ in form
                // from theSID passed in.
                _SidObjects.Add(adGroup.SID, pair);
            }

            return adGroup;
        }

        /// <summary>
        /// Add a group with its members to the list of found objects
        /// </summary>
        /// <param name="theSID">SID of group to add</param>
        /// <param name="theCategory">AD object category</param>
        private ADObject AddObject(string theSID, CItem cItem, ADCategory theCategory, IEnumerable<string> propertiesToLoad, int limit = 1000)
        {
            Log.Util.DebugFormat("SID_Count: {0} '{1}'.", _SidObjects.Count, theSID);

            ADObject obj = _BaseObject.GetObjectBySid(theSID, propertiesToLoad, cItem);

            if (obj is ADGroup)
            {
                ADGroup adGroup = obj as ADGroup;
                if (_SidObjects.ContainsKey(adGroup.SID))
                {
                    Log.Util.WarnFormat("Group is already listed: '{0}' - '{1}'.", adGroup.SID, adGroup.AdsPath);
                }
                else
                {
                    Log.Util.DebugFormat("Add group '{0}' '{1}'.", adGroup.SID, adGroup.AdsPath);
                    ObjectMembers pair = new ObjectMembers(adGroup);
                    // The group is added with null members before GetNestedMembers runs, so
                    // recursive calls for the same SID see it as visited and do not expand it
                    // again.
                    _SidObjects.Add(adGroup.SID, pair);

                    pair.Members = adGroup.GetNestedMembers(theCategory, propertiesToLoad, limit);
                    // The struct is written back after the members are set; the copy added above
                    // still has Members null.
                    _SidObjects[adGroup.SID] = pair;

                    Log.Util.DebugFormat("Found {0} members.", pair.Members.Count);
                }
            }
            else if (obj is ISid)
            {
                // Objects without a group type are cached only when they implement ISid; others
                // are returned without being cached.
                if (_SidObjects.ContainsKey((obj as ISid).SID))
                {
                    Log.Util.WarnFormat("ADObject is already listed: '{0}'.", (obj as ISid).SID);
                }
                else
                {
                    ObjectMembers pair = new ObjectMembers(obj);
                    Log.Util.DebugFormat("Add object '{0}'.", (obj as ISid).SID);
                    _SidObjects.Add((obj as ISid).SID, pair);
                }
            }

            return obj;
        }

        /// <summary>
        /// Get a found object (class ADObject) by DN
        /// </summary>
        /// <param name="theDN">DN of object</param>
        /// <returns>The ADObject or null if not found</returns>
        public ADObject GetObjectByDN(string theDN)
        {
            ADObject obj = null;
            if (_DNObjects.ContainsKey(theDN))
            {
                obj = _DNObjects[theDN];
            }
            return obj;
        }

        /// <summary>
        /// Add a (found) object to list, so it is possible to get it via DN
        /// </summary>
        /// <param name="theDN">The DN of object which is to add</param>
        /// <param name="theObj">The object which should be put into the list</param>
        public void AddObjectByDN(string theDN, ADObject theObj)
        {
            if (theObj != null && !string.IsNullOrEmpty(theDN))
            {
                // Dictionary.Add throws on a DN that is already present; a null object or an empty
                // DN is ignored.
                _DNObjects.Add(theDN, theObj);
            }
        }
        #endregion
    }
}
