/*
 * Converts string-keyed dictionaries and hashtables to indented JSON wrapped in UTF-8 Base64 text
 * and back, and reads or writes JSON lists of string pairs, all with Newtonsoft Json.NET. The
 * Base64 paths go through the Dictionary overloads of ConvertToJson and ConvertFromJson, and the
 * Hashtable methods first copy into or out of a Dictionary. Read failures are logged and reported
 * as a null result or a -1 count instead of being thrown, unless onErrorThrow is set.
 */
using System;
using System.Collections.Generic;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using Newtonsoft.Json;
using System.Collections;
using System.Linq;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.MSGraph
{
    public static class NewtonsoftJsonHelper
    {
        public static string SerializeDict(Dictionary<string, object> dict)
        {
            var json = ConvertToJson(dict);

            var result = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
            return result;
        }

        public static Dictionary<string, object> DeserializeDict(string dbgName, string base64)
        {
            // Null or empty input gives an empty dictionary rather than null, so only unreadable
            // input yields null.
            if (String.IsNullOrEmpty(base64))
                return new Dictionary<string, object>();

            string rawstr;
            try
            {
                var bytes = Convert.FromBase64String(base64);
                rawstr = System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch (FormatException flex)
            {
                Log.Util.WarnFormat(flex, "'${0}' value seems no base64, keeping as raw: '{1}'", dbgName, base64);
                // Invalid Base64 is logged together with dbgName and yields null instead of
                // throwing.
                return null;
            }

            Dictionary<string, object> dict;
            // The parse count is ignored here. If the JSON cannot be read, ConvertFromJson leaves
            // dict null, and that null is returned.
            ConvertFromJson(rawstr, out dict);

            return dict;
        }

        public static string SerializeHashtable(Hashtable value)
        {
            var dict = new Dictionary<string, object>();

            foreach (var key in value.Keys)
            {
                // Keys are flattened to their ToString text, so two keys with the same text
                // collapse into one entry.
                string keystr = key.ToString();
                dict[keystr] = value[key];
            }

            return SerializeDict(dict);
        }

        public static Hashtable DeserializeHashtable(string dbgName, string base64value, bool ignoreCase = true)
        {
            var dict = DeserializeDict(dbgName, base64value);
            if (dict == null)
                return null;

            // With ignoreCase, keys that differ only in letter case, such as "Name" and "name",
            // end up as a single entry holding whichever value was copied last.
            var hash = (ignoreCase) ? new Hashtable(StringComparer.OrdinalIgnoreCase) : new Hashtable();

            foreach (var key in dict.Keys)
                hash[key] = dict[key];

            return hash;
        }

        #region KeyValuePairs
        public static string ConvertToJson(IEnumerable<KeyValuePair<string, string>> list)
        {
            var json = JsonConvert.SerializeObject(list);

            return json;
        }

        public static int ConvertFromJson(string json, out IEnumerable<KeyValuePair<String, String>> values, bool onErrorThrow = false)
        {
            try
            {
                var list = JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(json);
                values = list;

                // Returns the number of pairs read. The JSON text "null" deserializes to null, so
                // list.Count throws and the catch path reports -1.
                return list.Count;
            }
            catch (Exception ex)
            {
                Log.Util.ErrorFormat(ex, "Error parsing JSON '{0}'", json.Truncate(20));

                if (onErrorThrow)
                    throw;
            }

            // Reached only when parsing failed and onErrorThrow is false. The assertion condition
            // is false exactly when the failed text starts with '{'.
            Log.Util.DbgAssert(!json.Trim().StartsWith("{"), "Can`t parse JSON '" + json + "'.");
            values = null;

            return -1;
        }
        #endregion

        #region Dictionary

        // Deserializing JSON objects into Dictionary<string, object> responses in JArray and JObject values requiring further deserialization to Dictionary<string, object> and List<object> respectively.

        public static string ConvertToJson(Dictionary<string, object> dict)
        {
            return JsonConvert.SerializeObject(dict, Formatting.Indented);
        }

        public static int ConvertFromJson(string json, out Dictionary<string, object> values, bool onErrorThrow = false)
        {
            try
            {
                var intermediate = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                var Dict = new Dictionary<string, object>();
                var keys = intermediate.Keys.ToArray();
                // The keys are snapshotted into an array and copied one by one into a new
                // dictionary.
                foreach (var key in keys)
                {
                    var value = intermediate[key];
                    Dict[key] = value;
                }
                values = Dict;

                // The count covers top-level keys only.
                return Dict.Count;
            }
            catch (Exception ex)
            {
                Log.Util.ErrorFormat(ex, "Error parsing JSON '{0}'", json.Truncate(20));

                if (onErrorThrow)
                    throw;
            }

            Log.Util.DbgAssert(!json.Trim().StartsWith("{"), "Can`t parse JSON '" + json + "'.");
            values = null;

            return -1;
        }
        #endregion
    }
}
