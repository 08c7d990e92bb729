/*
 * Lists keys and optional displays from a SelectionList's stored text properties and filters them
 * by pattern and count. The selection is expected to be a SelectionList, and no input data or
 * context is used.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Util;
using System.Threading;
using System.Threading.Tasks;

namespace Com.JalreNix.BE.Queries
{
    class ListExecutor : IQueryExecutor
    {
        public override async Task<QueryResult> GetQueryDataAsync(ISelection sel, int maxcount, string filter, 
                                                        ParamStringValues inputdata, QueryContext qc, CancellationToken cancelToken)
        {
            var l = sel as SelectionList;
            // The separator configured for the Keys property, with newline as its default, is used
            // to split both keys and displays.
            string separator = ModelHelper.GetStrCollSeparator(SelectionList.SchemaProperties.Keys, "\n");

            return IQueryExecutor._FilterFromStringProps(l.Keys, l.Displays, separator,
                                                            maxcount, filter, l.FilterWithCase, l.FilterWithKeys);
        }
    }
}
