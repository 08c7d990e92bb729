/*
 * Static helpers that read query values, headers and cookies from an HttpRequestMessage, returning
 * null when nothing is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Com.JalreNix.OData.WebApiHost
{
    public static class HttpRequestMessageExtensions
    {
        public static Dictionary<string, string> GetQueryStrings(HttpRequestMessage request)
        {
            // Keys compare case-insensitively, so a query such as ?a=1&A=2 makes ToDictionary
            // throw on the duplicate key.
            return request.GetQueryNameValuePairs()
                            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        }

        public static string  GetQueryString(HttpRequestMessage request, string key)
        {
            var queryStrings = request.GetQueryNameValuePairs();
            if (queryStrings == null)
                return null;

            var match = queryStrings.FirstOrDefault(kv => string.Compare(kv.Key, key, true) == 0);
            // A missing key yields a default pair whose Value is null, so this check treats absent
            // and empty values alike.
            if (string.IsNullOrEmpty(match.Value))
                return null;

            return match.Value;
        }

        public static string GetHeader(HttpRequestMessage request, string key)
        {
            IEnumerable<string> items = null;
            if (!request.Headers.TryGetValues(key, out items))
                return null;
            // A repeated header returns only its first value.
            return items.First();
        }

        public static string GetCookie(HttpRequestMessage request, string cookieName)
        {
            var item = request.Headers.GetCookies(cookieName).FirstOrDefault();
            if (item != null)
                return item[cookieName].Value;
            return null;
        }
    }
}
