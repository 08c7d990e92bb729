/*
 * Runs directory queries for a query definition and turns the matching directory objects into
 * query results. GetQueryDataAsync casts the selection to QueryDir and resolves the domain, using
 * credentials from the input container when they are configured. It builds one ADSearchFilter from
 * the search option, the element type and the caller's filter, then branches on the search option.
 * Group-membership options collect group members, the user-tree option walks a tree up to a fixed
 * depth, and every other option searches the domain directly. The nested ADFilter turns each
 * ADObject into the key and display strings chosen by the query's options.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.DirectoryServices;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Extensions;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Com.JalreNix.BE.Queries {

    /// <summary>
    /// AD/LDAP query executor
    /// </summary>
    internal partial class ADExecutor : IQueryExecutor
    {
        public ADExecutor()
        {
            // Each new executor passes true to ADObject's static EnableErrorExceptions before any
            // query runs.
            ADObject.EnableErrorExceptions(true);
        }

        #region Overrides of IQueryExecutor

        /// <inheritdoc/>
        public async override Task<QueryResult> GetQueryDataAsync(ISelection sel, int maxcount, string filter, ParamStringValues inputdata, QueryContext qc, CancellationToken cancelToken)
        {
            // The input container is passed to _GetADDomain to look up credentials, and it is
            // disposed when the query finishes.
            using (var container = await CurrentAppCall.GetInputContainerAsync().ConfigureAwait(false))
            {
                Log.DALVIREN.MethodCall<QueryContext>(GetType(), args: new { sel, filter, qc});
                // The cast throws InvalidCastException if the selection is not a QueryDir.
                var query = (QueryDir)sel;
                var domain = _GetADDomain(query, container);

                var opt = (DirSearchOptions)query.OptDirSearchOption;
                // The lambda is deferred and each branch calls it exactly once. The search option
                // is mapped twice: once as the category and once through the element-type
                // overload.
                Func<ADSearchFilter> computeADFilter = () => ADSearchFilter.CreateFilter(domain, _ToADCategory(opt), _ToADCategory(query.OptDirFltElemTypes), filter);

                switch (opt)
                {
                    case DirSearchOptions.GroupMembership:
                    case DirSearchOptions.GroupMembershipNested:
                    {
                        var flt = computeADFilter();
                        // Members are gathered into a dictionary keyed by AdsPath. ToDictionary
                        // throws if two members share a path.
                        var prin = domain.GetGroupPrincipal(query.InputData);
                        var results = _FilterScopeOU(prin.GetMembers(_hasSAMInput(opt), (x)=>x.Name, flt, cancelToken).ToDictionary(x=>x.AdsPath), query.OptDirOUDNFilter);
                        // _hasSAMInput holds for both options that reach this branch. Because of
                        // that, the SAM account names of non-security members are always merged
                        // in. Each name is its own key and value is a simple ADObject created from
                        // it.
                        if (_hasSAMInput(opt))
                        {
                            results = results.Union(_FilterScopeOU(prin.GetNonSecurityMemberSAMAccountnames().ToDictionary(x => x, x => ADObject.CreateSimpleByName(x)), query.OptDirOUDNFilter))
                                             .ToDictionary(x=>x.Key, x=>x.Value);
                        }
                        // The merged set is passed with the filter to ADHelper.SearchRemote, and
                        // its result replaces the set before results are produced.
                        results = ADHelper.SearchRemote(results, domain, flt, cancelToken);
                        return _ProduceQueryResult(query, results, maxcount, domain, qc, cancelToken);
                    }
                    case DirSearchOptions.Userree:
                    {
                        var flt = computeADFilter();
                        var prin = domain.GetUser(query.InputData);
                        // _getUserTreePage adds pages of results to this queue. The depth counter
                        // is passed by ref, so after the walk it shows how deep the recursion got.
                        var cache = new ConcurrentQueue<Dictionary<string, ADObject>>();
                        var maxdepth = 50;
                        int depth = 0;
                        _getUserTreePage(prin, domain, _FilterScopeOU, flt, cancelToken, cache, ref depth, maxdepth);
                        // Reaching the limit of 50 does not stop the query. It only logs an error
                        // and goes on with the pages collected so far.
                        if (depth >= maxdepth)
                        {
                            Log.DALVIREN.ErrorException($"[{query}] Maximum recursion depth of {maxdepth} reached. Query will be incomplete !");
                        }
                        // Pages are flattened into one case-insensitive dictionary. Keys that
                        // differ only in case collide and make ToDictionary throw.
                        var results = cache.SelectMany(x => x).ToDictionary(x => x.Key, x => x.Value, StringComparer.InvariantCultureIgnoreCase);
                        results = ADHelper.SearchRemote(results, domain, flt, cancelToken);
                        return _ProduceQueryResult(query, results, maxcount, domain, qc, cancelToken);
                    }
                    default:
                    {
                        var flt = computeADFilter();

                        // Every option without its own case searches the domain directly with the
                        // built filter.
                        var results = domain.GetObjects(true, filter: flt, cancelToken: cancelToken);
                        return _ProduceQueryResult(query, results, maxcount, domain, qc, cancelToken);
                    }
                }
            }
        }
        #endregion Overrides of IQueryExecutor

        /// <summary>
        /// Resolves the ADDomain named by the query. A credential container is looked up only when
        /// both the domain name and the credential name are non-empty. Otherwise GetDomain receives
        /// a null container.
        /// </summary>
        private ADDomain _GetADDomain(QueryDir query, ICItem cache)
        {
            var name = query.OptDirDomain;
            var credname = query.GetQueryCredName();
            var hascred = !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(credname);
            ADDomain ret;
            // A using block on null is allowed. The container is disposed as soon as GetDomain
            // returns.
            using (var container = hascred ? cache.GetContainer(credname) : null)
            {
                if (hascred)
                {
                    if (container != null)
                    {
                        Log.DALVIREN.InfoFormat("[{0}] AD domain '{1}' for user '{2}'...", query, name, container.UserName);
                    }
                    else
                    {
                        // A missing container is only logged as a warning. The domain is still
                        // resolved with a null container.
                        Log.DALVIREN.WarnFormat("[{0}] AD domain '{1}' has {2}, but NO password!", query, name, credname);
                    }
                }
                ret = ADDomain.GetDomain(name, container);
            }
            return ret;
        }

        /// <summary>
        /// internal helper class for decoded objects
        /// </summary>
        private class ADDecodedObject
        {
            /// <summary>
            /// Returns null when the payload does not deserialize to a dictionary. The "adspath"
            /// entry is read with the indexer, and a present null value becomes an empty DN.
            /// </summary>
            public static ADDecodedObject DecodeFromJson(string base64, string dbgName)
            {
                var dict = JsonBase64Helper.DeserializeDict(dbgName, base64);
                if (dict == null)
                {
                    return null;
                }
                var dn = dict["adspath"];
                return new ADDecodedObject(dn != null ? dn.ToString() : "", dict);
            }

            private ADDecodedObject(string dn, Dictionary<string, object> properties = null)
            {
                DN = dn;
                // A null property map is replaced with an empty one, so Properties is never null.
                Properties = properties ?? new Dictionary<string, object>();
            }

            public string DN { get; }

            public Dictionary<string, object> Properties { get; }
        }

        protected static bool _hasSAMInput(DirSearchOptions opt)
        {
            return opt == DirSearchOptions.GroupMembership || opt == DirSearchOptions.GroupMembershipNested;
        }

        /// <summary>
        /// Removes, in place, each entry whose AdsPath ends with "/" plus the scope, compared
        /// case-insensitively, and returns the same dictionary. For example, scope "OU=Srv,DC=corp"
        /// removes a path ending in "/OU=Srv,DC=corp". An empty or null scope leaves the set
        /// unchanged. ToList copies the matches first, so removing entries does not break the
        /// enumeration.
        /// </summary>
        private Dictionary<string, ADObject> _FilterScopeOU(Dictionary<string, ADObject> results, string scope)
        {
            if (!string.IsNullOrEmpty(scope))
            {
                var flt = "/" + scope;
                foreach (var result in results.Where(r => r.Value.AdsPath.EndsWith(flt, StringComparison.InvariantCultureIgnoreCase)).ToList())
                {
                    results.Remove(result.Key);
                }
            }
            return results;
        }

        /// <summary>
        /// Maps a search option to the object category for the filter. Options without their own
        /// case map to ADCategory.Any, which means no restriction.
        /// </summary>
        private ADCategory _ToADCategory(DirSearchOptions opt)
        {
            switch (opt)
            {
                case DirSearchOptions.Computers:
                    return ADCategory.Computer;
                case DirSearchOptions.Groups:
                    return ADCategory.SecurityGroup;
                case DirSearchOptions.ADSubtreeCompUsers:
                    return ADCategory.Person;
                case DirSearchOptions.Userree:
                    return ADCategory.OU;
                case DirSearchOptions.UserreeAll:
                    return ADCategory.DL;
                default:
                    return ADCategory.Any;
            }
        }

        /// <summary>
        /// Maps the element-type restriction to a category. Unlisted types map to ADCategory.Any.
        /// </summary>
        private ADCategory _ToADCategory(DirFltElemTypes types)
        {
            switch (types)
            {
                case DirFltElemTypes.Computer:
                    return ADCategory.Computer;
                case DirFltElemTypes.Group:
                    return ADCategory.SecurityGroup;
                case DirFltElemTypes.UserOnly:
                    return ADCategory.Person;
                default:
                    return ADCategory.Any;
            }
        }

        /// <summary>
        /// Derives key and display strings for each matched ADObject from the query's key and
        /// display options.
        /// </summary>
        private class ADFilter : FilterHelper<ADObject>
        {
            private QueryDir _Query;
            #region Constructor
            public ADFilter(QueryDir query)
            {
                _Query = query;
                // Combiners are parsed only for the custom options and stay null otherwise. The
                // paths that use them run only under the same options.
                if (query.OptDirKey == DirKeyOptions.CustomDistinguishedNameFormat)
                {
                    KeyCombiner = CustomFormatCombiner.ParseFormatString(query.OptDirCustomKey.Trim());
                }

                if (query.OptDirDisplay == DirDisplayOptions.CustomDisplayFormat)
                {
                    DisplayCombiner = CustomFormatCombiner.ParseFormatString(query.OptDirCustomDisplay.Trim());
                }
                // Starts empty and is passed to SerializeDict when building custom object keys.
                RemovedProps = new List<string>();
            }
            #endregion Constructor

            #region Properties
            /// <summary>
            /// Custom format combiner for CustomDistinguishedNameFormat / DirKeyOptions.CustomDistinguishedNameFormat
            /// </summary>
            public CustomFormatCombiner KeyCombiner { get; private set; }

            public CustomFormatCombiner DisplayCombiner { get; private set; }


            public List<string> RemovedProps { get; private set; }

            #endregion

            #region Private Helper and Display
            /// <summary>
            /// Uses SAMAccountName when the object implements ISAMAccount and falls back to Name
            /// otherwise.
            /// </summary>
            private string _getSamAccount(ADObject match)
            {
                if (!(match is ISAMAccount))
                {
                    return match.Name;
                }
                else
                {
                    return (match as ISAMAccount).SAMAccountName;
                }
            }

            private string _getDisplay(ADObject match, DirDisplayOptions dis)
            {
                switch (dis)
                {
                    case DirDisplayOptions.DN:
                        // For example, name "svc01" with DN "CN=svc01,OU=Srv,DC=corp" gives "svc01
                        // (CN=svc01,OU=Srv,DC=corp)".
                        return string.Format("{0} ({1})", match.Name, match.GetDN());
                    case DirDisplayOptions.SAMaccountAndDN:
                        return string.Format("{0} ({1})", _getSamAccount(match), match.GetDN());
                    case DirDisplayOptions.samAndNameWithmail:
                        // An attribute that is missing reads as null, which string.Format writes
                        // as an empty string. The result is then something like "svc01: svc01 ()".
                        return string.Format("{0}: {1} ({2})", _getSamAccount(match), match.Name, _tryRead(match, "mail"));
                    case DirDisplayOptions.mailandNameWithUPN:
                        return string.Format("{0}: {1} ({2})", _tryRead(match, "mail"), match.Name, _tryRead(match, "userPrincipalName"));
                    case DirDisplayOptions.mailsnGN:
                        return string.Format("{0}, {1}: {2}", _tryRead(match, "sn"), _tryRead(match, "givenName"), _tryRead(match, "mail"));
                    case DirDisplayOptions.SAMsnGN:
                        return string.Format("{0}, {1}: {2}", _tryRead(match, "sn"), _tryRead(match, "givenName"), _getSamAccount(match));
                    case DirDisplayOptions.CustomDisplayFormat:
                        return _Combine(match, DisplayCombiner);
                    case DirDisplayOptions.Name:
                    default:
                        return match.Name;
                }
            }
            #endregion
            
            #region Private Helper
            /// <summary>
            /// Tries the object's already-loaded property string first. Only when that is null does
            /// it read the attribute from the object and convert it, so the result may still be
            /// null.
            /// </summary>
            private string _tryRead(ADObject match, string attr)
            {
                var ret = match.GetPropertyString(attr);
                if (ret == null)
                {
                    var o = match.ReadAttribute(attr);
                    ret = ADObject.GetAttributeString(o, attr);
                }
                return ret;
            }
            #endregion
            #region Overrides of FilterHelper<ADObject>

            /// <summary>
            /// Lists the attributes each display option reads, so they can be requested along with
            /// the objects. Any option not listed here gets an empty set.
            /// </summary>
            public override IEnumerable<string> getDisplayAttributes()
            {
                string[] ret;
                switch (_Query.OptDirDisplay)
                {
                    case DirDisplayOptions.CustomDisplayFormat:
                        ret = DisplayCombiner.Tags;
                        break;
                    case DirDisplayOptions.mailsnGN:
                        ret = new string[] { "sn", "givenName", "mail" };
                        break;
                    case DirDisplayOptions.SAMsnGN:
                        ret = new string[] { "sn", "givenName", "sAMAccountName" };
                        break;
                    case DirDisplayOptions.mailandNameWithUPN:
                        ret = new string[] { "cn", "name", "mail", "userPrincipalName" };
                        break;
                    case DirDisplayOptions.Name:
                        ret = new string[] { "cn", "name" };
                        break;
                    case DirDisplayOptions.DN:
                        ret = new string[] { "cn", "name", "distinguishedName" };
                        break;
                    case DirDisplayOptions.SAMaccountAndDN:
                        ret = new string[] { "sAMAccountName", "distinguishedName" };
                        break;
                    case DirDisplayOptions.samAndNameWithmail:
                        ret = new string[] { "cn", "name", "sAMAccountName", "mail" };
                        break;
                    default:
                        ret = new string[0];
                        break;
                }
                return ret;
            }

            public override string getDisplayString(ADObject match)
            {
                var display = _getDisplay(match, _Query.OptDirDisplay);
                // An empty or null display falls back to the object's KeyString, so every element
                // gets some text.
                if (string.IsNullOrEmpty(display))
                {
                    display = match.KeyString;
                }
                return display;
            }

            public override string getKey(ADObject match)
            {
                string key = null;
                var opt = _Query.OptDirKey;

                switch (opt)
                {
                    case DirKeyOptions.CustomObjectFormat:
                        {
                            // Serializes all of the object's properties, plus any extra configured
                            // attributes, into a JSON/Base64 key. This is the form that
                            // ADDecodedObject.DecodeFromJson reads back.
                            var dict = ADObject.PropsAsDict(match);
                            _AddCustomProps(dict, match, _Query);
                            key = JsonBase64Helper.SerializeDict(dict, RemovedProps);
                            break;
                        }
                    case DirKeyOptions.CustomDistinguishedNameFormat:
                        key = _Combine(match, KeyCombiner);
                        break;
                    case DirKeyOptions.DN:
                        key = match.GetDN();
                        break;
                    case DirKeyOptions.KeyString:
                        key = match.KeyString;
                        break;
                    case DirKeyOptions.userPrincipalName:
                        key = _tryRead(match, "userPrincipalName");
                        break;
                    case DirKeyOptions.GUID:
                        // An empty GUID leaves the key null, so the element is logged and skipped
                        // below.
                        if (!match.ItemID.Equals(Guid.Empty))
                        {
                            key = match.ItemID.ToString();
                        }
                        break;
                    case DirKeyOptions.ADSKey:
                    default:
                        key = match.AdsPath;
                        break;
                }

                // An empty key is returned as "" rather than null after a warning. This covers a
                // missing UPN, an empty GUID, or a combiner that produced nothing.
                if (string.IsNullOrEmpty(key))
                {
                    Log.DALVIREN.WarnFormat("ADFilter: ignoring element '{0}': key string empty. ({1})", match.KeyString, _Query);
                    return "";
                }
                return key;
            }

            private void _AddCustomProps(Dictionary<string, object> dict, ADObject match, QueryDir query)
            {
                // Reads the comma-separated attribute list from the query. Blank names and names
                // already in the dictionary are skipped, so existing properties are never
                // overwritten. Attributes that read as null are not added.
                foreach (var tag in query.GetStrCollPropTrimmed(QueryDir.SchemaProperties.OptDirKeyJsonProps, ",", false))
                {
                    if (!string.IsNullOrEmpty(tag) && !dict.ContainsKey(tag))
                    {
                        var str = _tryRead(match, tag);
                        if (str != null)
                        {
                            dict[tag] = str;
                        }
                    }
                }
            }

            /// <summary>
            /// Reads one value per combiner tag, in tag order. Null values are kept, so each value
            /// stays in the same position as its tag when Combine formats them.
            /// </summary>
            private string _Combine(ADObject match, CustomFormatCombiner Combiner)
            {
                var tags = Combiner.Tags;
                List<string> cols = new List<string>();
                foreach (var tag in tags)
                {
                    string col = _tryRead(match, tag);
                    cols.Add(col);
                }
                return Combiner.Combine(cols);
            }
            #endregion
        }

    }
}
