/*
 * Manages a pool of parameter value items for a script, handing each out once by parameter proxy
 * id and deleting any left unclaimed. Extract removes a matched item from the pool, and
 * DeleteArgsLeft deletes the remainder through the EntityContext and empties the pool.
 * CreatePrivateParamValueItem builds new private entities in the same context, choosing the entity
 * type from the parameter type and counting each creation. Every created item is linked to the
 * parameter's proxy and copies its type and display name.
 */
using System.Collections.Generic;
using System.Linq;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.OData.BLServices
{
    internal class ArgsManager
    {
        List<ParamValueItem> _args;
        EntityContext _ctx;
        /// <summary>
        /// Number of entities created by this instance, reported by GetCreatedCount.
        /// </summary>
        int _created;

        public ArgsManager(IList<ParamValueItem> args, EntityContext ctx)
        {
            // The list is copied so that removals during extraction do not change the caller's
            // list.
            _args = new List<ParamValueItem>(args);
            _ctx = ctx;
        }

        public int GetCreatedCount()
        {
            return _created;
        }

        /// <summary>
        /// Returns null when the parameter has no proxy id (0) or no item matches.
        /// </summary>
        public ParamValueItem Extract(ScriptParameter param, bool checkType = false, bool isQuery = false)
        {
            long ppid = param.MyParamProxy_ID;
            if (ppid == 0)
                return null;
            // Only the first match is taken, so a second item with the same proxy id stays in the
            // pool and is deleted by DeleteArgsLeft.
            ParamValueItem result = _args.FirstOrDefault(a => a.MyParamProxy_ID == ppid);
            if (checkType)
            {
                bool resultIsQuery = result is ParamQueryRef;
                // With checkType set, a found item of the wrong kind (query ref versus plain
                // value) is rejected: null is returned and the item stays in the pool.
                if (isQuery != resultIsQuery)
                    result = null;
            }
            if (result != null)
                _args.Remove(result);
            return result;
        }

        public int DeleteArgsLeft(ActionContextItem me)
        {
            int count = _args.Count;
            if (count > 0)
            {
                // The pool is replaced before deleting, so it is empty afterwards and a second
                // call returns 0 and deletes nothing.
                IList<ParamValueItem> argsToDelete = _args;
                _args = new List<ParamValueItem>();
                string displayList = argsToDelete.Select(val => val.DisplayName).TruncateListToShortString(200, ",", "...");
                Log.DALVIREN.InfoFormat("[{0}] Deleting {1} parameter values: {2}", me, count, displayList);
                _ctx.DeleteEntities(argsToDelete);
            }
            // Returns the number of items deleted, or 0 if every item was extracted.
            return count;
        }

        public ParamValueItem CreatePrivateParamValueItem(ScriptParameter param, string newValue, bool isQuery = false)
        {
            ParamValueItem result = null;
            // isQuery takes precedence over the parameter type, and newValue is then ignored.
            if (isQuery)
            {
                result = CreatePrivateParamQueryRef(param);
            }
            else if (param.ParamType == ParamType.CredentialName)
                result = CreatePrivateParamCredentialRef(param, newValue);
            else if (param.ParamType == ParamType.TargetName || param.ParamType == ParamType.TargetNamesCsv)
                result = CreatePrivateParamTargetRef(param, newValue);
            else if (param.ParamType == ParamType.CheckBox)
                result = CreatePrivateParamBool(param, newValue);
            else if (param.ParamType == ParamType.Switch)
                result = CreatePrivateParamBool(param, newValue);
            else if (param.ParamType == ParamType.Text
                || param.ParamType == ParamType.Standard
                || param.ParamType == ParamType.FreeText
                || param.ParamType == ParamType.Number
                || param.ParamType == ParamType.Time
                || param.ParamType == ParamType.Date
                || param.ParamType == ParamType.DateTime)
            {
                result = CreatePrivateParamValue(param, newValue);
            }
            else
            {
                // Unhandled parameter types fail a debug assertion but still get a plain string
                // value.
                Log.DALVIREN.DbgAssertFormat(false, "Unimplemented ParamValueItem creation for param type {0}", param.ParamType);
                result = CreatePrivateParamValue(param, newValue);
            }
            return result;
        }

        /// <remarks>Call only after successful query parameter validation!</remarks>
        private ParamValueItem CreatePrivateParamQueryRef(ScriptParameter param)
        {
            ParamQueryRef result = _ctx.CreatePrivateEntity<ParamQueryRef>();
            // Each create method increments the counter right after the entity is created.
            _created++;
            _SetParamProps(result, param);
            return result;
        }


        /// <remarks>Call only after successful entity retrieval!</remarks>
        private ParamCredentialRef CreatePrivateParamCredentialRef(ScriptParameter param, string newValue)
        {
            ParamCredentialRef result = _ctx.CreatePrivateEntity<ParamCredentialRef>();
            _created++;
            result.SetStringValue(_ctx, newValue);
            _SetParamProps(result, param);
            return result;
        }

        /// <remarks>Call only after successful entity retrieval!</remarks>
        private ParamTargetRef CreatePrivateParamTargetRef(ScriptParameter param, string newValue)
        {
            ParamTargetRef result = _ctx.CreatePrivateEntity<ParamTargetRef>();
            _created++;
            result.SetStringValue(_ctx, newValue);
            _SetParamProps(result, param);
            return result;
        }

        private ParamValue CreatePrivateParamBool(ScriptParameter param, string newValue)
        {
            ParamValue result = _ctx.CreatePrivateEntity<ParamValue>();
            _created++;
            // Only the casing of the PowerShell-style literals is normalized, for example "$TRUE"
            // becomes "$true". Any other string is stored unchanged, and newValue must not be null
            // because Equals is called on it.
            if (newValue.Equals("$true", System.StringComparison.OrdinalIgnoreCase))
                newValue = "$true";
            else if (newValue.Equals("$false", System.StringComparison.OrdinalIgnoreCase))
                newValue = "$false";
            result.StringVal = newValue;
            _SetParamProps(result, param);
            return result;
        }

        private ParamValue CreatePrivateParamValue(ScriptParameter param, string newValue)
        {
            ParamValue result = _ctx.CreatePrivateEntity<ParamValue>();
            _created++;
            result.StringVal = newValue;
            _SetParamProps(result, param);
            return result;
        }

        /// <summary>
        /// Shared final step of every create method: it links the new item to the parameter's proxy
        /// and copies the parameter's type and display name.
        /// </summary>
        static void _SetParamProps(ParamValueItem result, ScriptParameter param)
        {
            // ParamProxy references the extracted ParamValueItem and thus triggers SaveChanges() when setting param cached
            ParamProxy myParamProxy = param.GetMyParamProxy();
            // The proxy is expected to exist already. A null proxy only triggers the debug
            // assertion and is still passed to SetMyParamProxy.
            Log.DALVIREN.DbgAssertFormat(myParamProxy != null, "ParamProxy missing for {0} (on-demand creation?!)", param.GUID);
            result.SetMyParamProxy(myParamProxy);
            result.ParamType = param.ParamType;
            result.DisplayName = param.DisplayName;
        }
    }
}
