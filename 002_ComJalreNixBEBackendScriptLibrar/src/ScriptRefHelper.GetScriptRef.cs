using System;
using System.Linq;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Base.ModelData;


namespace Com.JalreNix.BE.Backend.ScriptLibrary
    {
    public static partial class ScriptRefHelper
        {
        /// <summary>
        /// Find the instance of the given ScriptRef type already mirroring GUID (compared without case)
        /// </summary>
        /// <param name="tgtCtx">entity context to search</param>
        /// <param name="GUID">GUID derived from folder and file (or function) name</param>
        /// <param name="name">qualified name, for the log</param>
        /// <returns>the first match or null</returns>
        private static T _GetScriptRef<T>(EntityContext tgtCtx, String GUID, String name) where T : ScriptRef
            {
            var existing = tgtCtx.GetEntities<T>().Where(s => s.GUID.Equals(GUID, StringComparison.OrdinalIgnoreCase)).ToList();
            Log.DALVIREN.DbgAssertFormat(existing.Count <= 1, "{0} {1} instances matching GUID {2} ({3})",
                existing.Count, typeof(T).Name, GUID, name);
            if (existing.Count == 0)
                {
                ScriptRef other = _GetScriptRef(tgtCtx, GUID);
                if (null != other)
                    Log.DALVIREN.WarnFormat("{0} ({1}): GUID already used by {2}, not a {3}.", name, GUID, other.ToStringD(), typeof(T).Name);
                }
            return existing.FirstOrDefault();
            }
        }
    }
