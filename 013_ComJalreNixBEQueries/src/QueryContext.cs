/*
 * Query execution options kept as typed values in a string-keyed dictionary. Each setter returns
 * the same instance, so calls can be chained, for example new
 * QueryContext().SetTest(true).SetInteractive(false). Each getter returns a default when its key
 * is absent: false, null or 0.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;

using System.Collections.Generic;

namespace Com.JalreNix.BE.Queries
{
    class QueryContext : Dictionary<string, object>
    {
        public QueryContext()
        { }

        public QueryContext(string key, object value)
        {
            this[key] = value;
        }

        /// <summary>
        /// A value stored under the key with a different type makes the cast throw, for example a
        /// long written directly under "test".
        /// </summary>
        private T _Get<T>(string key, T defval)
        {
            object val = null;

            if (TryGetValue(key, out val))
                return (T)val;

            return defval;
        }

        public QueryContext SetTest(bool test)
        {
            this["test"] = test;
            return this;
        }

        public bool GetTest()
        {
            return _Get("test", false);
        }

        public QueryContext SetInteractive(bool interactive)
        {
            this["interactive"] = interactive;
            return this;
        }

        public bool GetInteractive()
        {
            return _Get("interactive", false);
        }

        public QueryContext SetVerbose(bool verbose)
        {
            this["verbose"] = verbose;
            return this;
        }

        public bool GetVerbose()
        {
            return _Get("verbose", false);
        }

        public QueryContext SetRequestInfo(RequestInfo reqInfo)
        {
            this["requestinfo"] = reqInfo;
            return this;
        }

        public RequestInfo GetRequestInfo()
        {
            RequestInfo reqInfo = null;
            // The typed null local only fixes T for _Get, so a missing entry returns null.
            return _Get("requestinfo", reqInfo);
        }

        public QueryContext SetOriginatingAction(ActionContextItem action)
        {
            this["originatingaction"] = action;
            return this;
        }

        public ActionContextItem GetOriginatingAction()
        {
            ActionContextItem action = null;
            return _Get("originatingaction", action);
        }

        public QueryContext SetTargetOverride(long tid)
        {
            this["targetoverride"] = tid;
            return this;
        }

        /// <summary>
        /// Returns 0 when no override was set.
        /// </summary>
        public long GetTargetOverride()
        {
            long tid = 0;
            return _Get("targetoverride", tid);
        }
    }
}
