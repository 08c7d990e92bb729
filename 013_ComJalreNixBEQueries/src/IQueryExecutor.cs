/*
 * Base class for query executors plus shared helpers. The helpers filter key/display lists by a
 * pattern and a maximum count, substitute input variables into query text, describe why a query
 * ran, and build default inputs from a query's stored properties. Subclasses implement
 * GetQueryDataAsync and usually end in _FilterValues, either directly or through
 * _FilterFromStringProps or FilterHelper. JsonBase64Helper stores dictionaries and hashtables as
 * base64-encoded UTF-8 JSON.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace Com.JalreNix.BE.Queries
{
    internal abstract class IQueryExecutor
    {
        public abstract Task<QueryResult> GetQueryDataAsync(ISelection query, int maxcount, string filter, 
                                            ParamStringValues inputdata, QueryContext qc, CancellationToken cancelToken);

        protected static QueryResult _FilterFromStringProps(string values, string displays, string separator, 
                                                    int maxcount, string filter, bool withCase, bool withKeys = false)
        {
            // Empty values produce no keys. Displays are parsed only when there is at least one
            // key, so displays without keys are ignored.
            string[] ss = string.IsNullOrEmpty(values) ?
                new string[] { } : StrHelper.StringToColl(values, separator).ToArray();
            string[] dd = new string[] { };

            if (ss.Length > 0 && !string.IsNullOrEmpty(displays))
                dd = StrHelper.StringToColl(displays, separator).ToArray();

            return _FilterValues(ss, dd, maxcount, filter, withCase, withKeys);
        }

        /// <summary>
        /// keys and vals are parallel lists. When a filter is given, each key is kept or dropped
        /// together with its display. Without a filter, both lists are only trimmed to maxcount. A
        /// maxcount of zero or less means no limit, and the returned cut flag tells callers the
        /// list was shortened.
        /// </summary>
        protected static QueryResult _FilterValues(IEnumerable<string> keys, IEnumerable<string> vals, 
                                                    int maxcount, string filter, bool withCase, bool withKeys = false)
        {
            bool cut = false;

            if (!string.IsNullOrEmpty(filter)) // Filter, falls angegeben
            {
                string[] skeys = keys.ToArray();
                string[] svals = vals.ToArray();
                // If the display count differs from the key count, matching falls back to the keys
                // alone, and the filtered result carries no displays.
                bool hasvals = skeys.Length == svals.Length;
                var rkeys = new List<string>();
                var rvals = new List<string>();

                for (int i = 0; i < skeys.Length; i++)
                {
                    bool ok = true;
                    string dn = "";

                    if (hasvals)
                    {
                        dn = svals[i];
                        ok = dn.MatchesMultiPattern(filter, casesensitive: withCase);
                    }

                    // With withKeys set and displays present, an entry is kept only if both its
                    // display and its key match the filter.
                    if(!hasvals || withKeys)
                        ok &= skeys[i].MatchesMultiPattern(filter, casesensitive: withCase);

                    if (ok)
                    {
                        rkeys.Add(skeys[i]);
                        if (hasvals) rvals.Add(dn);
                    }

                    if (maxcount > 0 && rkeys.Count > maxcount)
                    { // check zusätzlich auf maxcount
                        cut = true;
                        break;
                    }
                }

                keys = rkeys;
                vals = rvals;
            }
            else if (maxcount > 0)
            {
                // keine Wildcard ausgewertet, prüfen wir lediglich max
                if (keys.Count() > maxcount || vals.Count() > maxcount)
                {
                    keys = keys.Take(maxcount).ToList();
                    vals = vals.Take(maxcount).ToList();
                    cut = true;
                }
            }

            return QueryResult.Create(keys, vals, cut);
        }

        protected static string ReplaceVarsTrim(string raw, ParamStringValues vars, ISelection query, string dbg)
        {
            raw = raw.GetTrimmed();
            return ReplaceVars(raw, vars, query, dbg);
        }

        /// <summary>
        /// Null text becomes empty, and the debug label is prefixed with the query's string form
        /// for the log line.
        /// </summary>
        protected static string ReplaceVars(string raw, ParamStringValues vars, ISelection query, string dbg)
        {
            raw = raw ?? "";
            dbg = query.ToString() + "." + dbg;
            return ReplaceVars(raw, vars, dbg);
        }

        protected static string ReplaceVars(string raw, ParamStringValues vars, string dbg)
        {
            return ReplaceVars1(raw, vars, dbg);
        }

        /// <summary>
        /// Each variable name is replaced literally wherever it occurs, ignoring case by default,
        /// in the order of vars.Keys. For example, raw "id=%X%" with %X% = 5 gives "id=5". A
        /// substituted value that contains another variable's name can be replaced again by a later
        /// key. Every call logs the variable names at Info level.
        /// </summary>
        protected static string ReplaceVars1(string raw, ParamStringValues vars, string dbg, 
                                                    StringComparison comp = StringComparison.OrdinalIgnoreCase)
        {
            string ret = raw;

            foreach (string vn in vars.Keys)
            {
                string v = vars.ExtractByName(vn);
                ret = ret.ReplaceEx(vn, v, comp);
            }

            Log.DALVIREN.InfoFormat("[{0}] Replacing {1} vars: {2}...", dbg, vars.Keys.Count, string.Join(",", vars.Keys));
            return ret;
        }

        /// <summary>
        /// A test flag takes precedence over interactive. A context that has neither is described
        /// as scheduled.
        /// </summary>
        protected static string MakeQueryReason(QueryContext qc)
        {
            if (qc.GetTest())
            {
                return AppStrings.ReasonQueryTest;
            }
            if (qc.GetInteractive())
            {
                var originatingAction = qc.GetOriginatingAction();
                // Interactive contexts must carry request info, because it is dereferenced here
                // without a null check.
                string reqCtx = qc.GetRequestInfo().ReqContext;

                //Entity name
                string reason = "Action";
                // Builds text such as "Action 'Export' Parameter 'row 3'", and leaves out each
                // part whose source is missing.
                if (null != originatingAction)
                    reason += " '" + originatingAction.DisplayName + "'";
                if (!string.IsNullOrEmpty(reqCtx))
                    reason += " Parameter '" + reqCtx + "'";

                return reason;
            }
            else
                return AppStrings.ReasonQuerySched;
        }

        protected static ParamStringValues GetQueryInputDefaults(SelectionQuery query, out IEnumerable<string> inputnames)
        {
            // Input names come from ValInputNames when it is set, otherwise from the runtime
            // RT_InputNames. They are split on commas and paired by position with the
            // newline-separated default values.
            inputnames = string.IsNullOrEmpty(query.ValInputNames) ?
                    query.GetStrCollProp(ISelection.SchemaProperties.RT_InputNames, ",") :
                    query.GetStrCollProp(SelectionQuery.SchemaProperties.ValInputNames, ",");

            string[] vals = query.GetStrCollProp(SelectionQuery.SchemaProperties.ValParamInputs, "\n").ToArray();

            ParamStringValues ret = ParamStringValues.FromLists(inputnames, vals);
            return ret;
        }

        protected static ParamStringValues GetQueryInputDefaults(SelectionQuery query)
        {
            IEnumerable<string> _;
            return GetQueryInputDefaults(query, out _);
        }

        /// <summary>
        /// Credential inputs are paired with the same input names as the string defaults, so the
        /// two lists line up by position. With no credential list, an empty ParamIDValues is
        /// returned.
        /// </summary>
        protected static ParamStringValues GetQueryInputDefaults(QueryScripted query, out ParamIDValues creds)
        {
            IEnumerable<string> inputnames;
            ParamStringValues ret = GetQueryInputDefaults(query, out inputnames);

            creds = string.IsNullOrEmpty(query.IDLIST_MyMMCredsInputs) ? new ParamIDValues() :
                ParamIDValues.FromLists(inputnames, IDList.ToIDs(query.IDLIST_MyMMCredsInputs));

            return ret;
        }

        /// <summary>
        /// Subclasses provide the key and display text for each element, and FilterT turns the
        /// elements into parallel lists for _FilterValues.
        /// </summary>
        internal abstract class FilterHelper<T>
        {
            public abstract IEnumerable<string> getDisplayAttributes();

            public abstract string getDisplayString(T elem);

            public abstract string getKey(T elem);

            public QueryResult FilterT(IEnumerable<T> elems, int maxcount, string filter = "", bool withCase = false, bool withKeys = false)
            {
                var keys = new List<string>();
                var displ = new List<string>();

                foreach (var elem in elems)
                {
                    // Keys are trimmed and displays are not. Elements whose key is null or
                    // whitespace are dropped together with their display.
                    var key = getKey(elem)?.Trim();

                    if (!string.IsNullOrEmpty(key))
                    {
                        keys.Add(key);
                        displ.Add(getDisplayString(elem));
                    }
                }

                return _FilterValues(keys, displ, maxcount, filter, withCase, withKeys);
            }
        }

        public static class JsonBase64Helper
        {
            public static string SerializeBase64(string json)
            {
                var plainData = Encoding.UTF8.GetBytes(json);
                string serialized = System.Convert.ToBase64String(plainData);
                return serialized;
            }

            /// <summary>
            /// Returns null, not the raw input, when the text is not valid base64, so callers must
            /// handle null.
            /// </summary>
            public static string DeserializeBase64(string dbgName, string base64)
            {
                try
                {
                    var encodedData = System.Convert.FromBase64String(base64);
                    return Encoding.UTF8.GetString(encodedData);
                }
                catch (System.FormatException ex)
                {
                    Log.DALVIREN.WarnFormat(ex, "'{0}' value seems no base64, keeping as raw: '{1}'", dbgName, base64);
                    return null;
                }
            }


            // Dictionary Json
            public static string SerializeDict(Dictionary<string, object> dict, List<string> removedProps)
            {
                return SerializeBase64(Com.JalreNix.Util.MSGraph.NewtonsoftJsonHelper.ConvertToJson(dict));
            }

            public static Dictionary<string, object> DeserializeDict(string dbgName, string base64)
            {
                // Empty input means an empty dictionary, invalid base64 means null, and otherwise
                // the JSON is parsed into a dictionary.
                if (string.IsNullOrEmpty(base64))
                    return new Dictionary<string, object>();

                string json = DeserializeBase64(dbgName, base64);

                if (null == json)
                    return null;

                Dictionary<string, object> doConfigs = null;
                Util.MSGraph.NewtonsoftJsonHelper.ConvertFromJson(json, out doConfigs);
                return doConfigs;
            }


            // HashTable (Dictionary 1:1 ) Json
            public static string SerializeHashtable(System.Collections.Hashtable value, List<string> removedProps)
            {
                var keys = new Dictionary<string, object>();

                foreach (var key in value.Keys)
                {
                    // Keys are stringified, so two keys with the same ToString result collapse
                    // into one entry and the later value wins.
                    string skey = key.ToString();
                    keys[skey] = value[key];
                }

                return SerializeDict(keys, removedProps);
            }

            public static System.Collections.Hashtable DeserializeHashtable(string dbgName,
                                                                            string base64value, bool ignoreCase = true)
            {
                var ret = DeserializeDict(dbgName, base64value);

                if (null == ret)
                    return null;

                // The default comparer ignores case, so stored keys that differ only by case
                // collapse and the later one wins.
                System.Collections.Hashtable hasht =
                    ignoreCase ?
                    new System.Collections.Hashtable(System.StringComparer.OrdinalIgnoreCase) :
                    new System.Collections.Hashtable();

                foreach (var pair in ret)
                    hasht[pair.Key] = pair.Value;

                return hasht;
            }
        }
    }
}
