using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.DirectoryServices
{
    /// <summary>
    /// Helpers for directory selections.
    /// </summary>
    public static class ADHelper
    {
        /// <summary>
        /// Resolves the members from other domains: a foreign security principal is looked up by its
        /// SID in the trusted domains and replaced by the object found there (kept when none has it).
        /// Then only the objects the filter matches (element kind and text on the name) are kept.
        /// </summary>
        /// <param name="results">The objects found, by key; the keys stay.</param>
        /// <param name="domain">The domain the objects were found in.</param>
        /// <param name="filter">The filter of the selection; null keeps all.</param>
        /// <param name="cancelToken">Cancels between objects.</param>
        public static Dictionary<string, ADObject> SearchRemote(Dictionary<string, ADObject> results, ADDomain domain, ADSearchFilter filter, CancellationToken cancelToken)
        {
            var ret = new Dictionary<string, ADObject>(results.Comparer);
            foreach (var pair in results)
            {
                cancelToken.ThrowIfCancellationRequested();
                var obj = pair.Value;
                var fsp = obj as ADForeignSecurityPrincipal;
                if (fsp != null && !string.IsNullOrEmpty(fsp.SID))
                {
                    var remote = domain.TrustDomains.Values.Select(d => d.GetObjectBySid(fsp.SID)).FirstOrDefault(o => o != null);
                    if (remote != null)
                    {
                        Log.Util.DebugFormat("Resolved '{0}' to '{1}'.", fsp.SID, remote.AdsPath);
                        obj = remote;
                    }
                }
                if (filter == null || filter.IsMatch(obj))
                {
                    ret[pair.Key] = obj;
                }
            }
            return ret;
        }
    }
}
