using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.BE.Queries
{
	/// <summary>
	/// For every call of GetQueryData: 
	/// Read input from <choicename>.txt file. Notice: CACHING IS NOT YET IMPLEMENTED, IT IS ALWAYS READ from FILE!!
	/// </summary>
	internal class ChoiceExecutor : IQueryExecutor
	{
		private CacheFileHandler _choices;
		public ChoiceExecutor(CacheFileHandler handler)
		{
			this._choices = handler;
		}

		//
		//	Executor
		public override async Task<QueryResult> GetQueryDataAsync(Com.JalreNix.Base.ModelData.ISelection sel, int maxcount, string filter, Com.JalreNix.Util.Util.ParamStringValues inputdata, QueryContext qc, CancellationToken cancelToken)
		{
			// A selection that is not a SelectionChoice turns choice into null, and the
			// FilterWithCase access below then throws.
			SelectionChoice choice = sel as SelectionChoice;
			IEnumerable<string> values = null;
			IEnumerable<string> displays = null;
			this._choices.GetCacheContent(choice, out values, out displays);
			// Key filtering is always off for choice lists; only the case flag comes from the
			// choice.
			return IQueryExecutor._FilterValues(values, displays, maxcount, filter, choice.FilterWithCase, false);
		}
	}
}
