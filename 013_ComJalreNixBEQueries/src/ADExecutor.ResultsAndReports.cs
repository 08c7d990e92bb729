using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.DirectoryServices;
using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Com.JalreNix.BE.Queries
{
    internal partial class ADExecutor
    {
        /// <summary>
        /// Turns the objects found into the query result: keys and display texts as the query's options say,
        /// sorted by name and cut at maxcount (the text filter is already part of the directory search).
        /// </summary>
        private QueryResult _ProduceQueryResult(QueryDir query, Dictionary<string, ADObject> results, int maxcount, ADDomain domain, QueryContext qc, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            var adFilter = new ADFilter(query);
            var sorted = results.Values.Where(o => o != null).OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            QueryResult qr = adFilter.FilterT(sorted, maxcount, "", query.FilterWithCase, query.FilterWithKeys);
            Log.DALVIREN.InfoFormat("[{0}] {1} of {2} directory objects from '{3}' ({4}).", query, qr.Count, sorted.Count, domain?.Name, IQueryExecutor.MakeQueryReason(qc));
            return qr;
        }

        /// <summary>
        /// Walks the reporting tree below user (directReports), one level per page: every page holds the
        /// reports of the level above that the filter keeps, without the start user and without objects
        /// already seen; the walk goes on through all reports. depth ends as the number of levels walked,
        /// at most maxdepth.
        /// </summary>
        private void _getUserTreePage(ADObject user, ADDomain domain, Func<Dictionary<string, ADObject>, string, Dictionary<string, ADObject>> filterScope,
                                     ADSearchFilter filter, CancellationToken cancelToken, ConcurrentQueue<Dictionary<string, ADObject>> pages, ref int depth, int maxdepth)
        {
            if (user == null)
            {
                return;
            }
            var seen = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase) { user.AdsPath };
            var level = new List<ADObject> { user };
            while (level.Count > 0 && depth < maxdepth)
            {
                cancelToken.ThrowIfCancellationRequested();
                var next = new Dictionary<string, ADObject>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var manager in level)
                {
                    var value = manager.ReadAttribute("directReports");
                    var dns = value is object[] many ? many.Select(v => v?.ToString()) : new[] { value?.ToString() };
                    foreach (var dn in dns.Where(d => !string.IsNullOrEmpty(d)))
                    {
                        var report = domain.GetDomainElement(dn);
                        if (report != null && seen.Add(report.AdsPath))
                        {
                            next[report.AdsPath] = report;
                        }
                    }
                }
                next = filterScope(next, user.GetDN());
                if (next.Count == 0)
                {
                    break;
                }
                depth++;
                pages.Enqueue(next.Where(p => filter == null || filter.IsMatch(p.Value)).ToDictionary(p => p.Key, p => p.Value, StringComparer.InvariantCultureIgnoreCase));
                level = next.Values.ToList();
            }
        }
    }
}
