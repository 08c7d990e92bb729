/*
 * Serves query results from a cache and keeps that cache on ISelection objects. The cache lives in
 * the RT_Cached* properties in memory or, when UseFileCache is set, in a file handled by
 * CacheFileHandler. GetQueryDataAsync hands off to Cache_Read. Cache_Store writes the full result
 * to the file and a possibly shortened copy to memory. Every change to the in-memory cache
 * properties made here is done under one per-instance lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

using Com.JalreNix.Util.Logging;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.BE.Queries
{
	/// <summary>
	/// Special executor for cached queries: Readu from and store to file
	/// </summary>
	internal class CacheExecutor : IQueryExecutor
	{
		private CacheFileHandler _CacheHandler = null;
		public CacheExecutor(CacheFileHandler cachehandler)
		{
			this._CacheHandler = cachehandler;
		}

		//
		//	Executor
		//

		private readonly object _lock = new object();

		public override async Task<QueryResult> GetQueryDataAsync(ISelection sel, int maxcount, string filter, ParamStringValues inputdata, QueryContext qc, CancellationToken cancelToken)
		{
			Log.DALVIREN.DbgAssertFormat(sel.RT_Cached, "CacheExecutor: {0} is not cached?!", sel.ToStringD());
			return this.Cache_Read(sel, maxcount, filter);
		}

		/// <summary>
		/// An error result is returned only when the last run failed and nothing is counted as
		/// cached; with a non-zero RT_CachedCount the older cached values are still served.
		/// </summary>
		public QueryResult Cache_Read(ISelection sel, int maxcount, string filter)
		{
			// if query execution was not successful we return error result immediately
			if (!string.IsNullOrEmpty(sel.RT_LastErrorMsg) && sel.RT_CachedCount == 0)
			{
				return QueryResult.CreateWithError(sel.RT_LastErrorMsg);
			}

			// File-cached selections are filtered from the file contents, so the memory copy,
			// which may have been shortened, is not used on this path.
			if (sel.UseFileCache())
			{
				IEnumerable<string> values;
				IEnumerable<string> displays;
				this._CacheHandler.GetCacheContent(sel, out values, out displays);
				return IQueryExecutor._FilterValues(values, displays, maxcount, filter, sel.FilterWithCase, sel.FilterWithKeys);
			}

			// This has to be called OUTSIDE the _lock otherwise we will have a locking deadlock (grmlllll!)
			// This is why computing sep need be placed here...
			string sep = (string)ISelection.SchemaProperties.RT_CachedKeySet.GetStrCollSeparator();

			string values1 = null;
			string displays1 = null;
			lock (this._lock)
			{
				values1 = sel.RT_CachedKeySet;
				displays1 = sel.RT_CachedDisplaySet;
			}
			return IQueryExecutor._FilterFromStringProps(values1, displays1, sep, maxcount, filter, sel.FilterWithCase, sel.FilterWithKeys);
		}



		// SetCacheContent
		// if the cache is limited each elemt is control and the number of list elemts reduced
		public void Cache_Store(ISelection sel, QueryResult outdata, int memsize)
		{
			// store in file cache 
			int filecount = 0;
			if (sel.UseFileCache())
			{
				this._CacheHandler.SetCacheContent(sel, outdata.KeySet, outdata.DisplaySet);
				filecount = outdata.Count;
			}

			// The file keeps the full result; only the memory copy is passed through ReduceResult
			// with memsize as its maximum.
			outdata = ReduceResult(outdata, memsize);

			// RT_CachedCount reports the full size: with 5000 rows written to file and memsize
			// 1000, count is 5000 even though memory holds the reduced set; without file cache it
			// is the reduced count.
			int count = (filecount != 0) ? filecount : outdata.Count;
			this.Cache_SetMemCache(sel, outdata.KeySet, count, outdata.DisplaySet);

			if (sel.MemCacheOnly)
			{
				// it is MemCacheOnly then clear this cache file
				this._CacheHandler.ClearCacheFile(sel);
			}
		}

		// Reduce:
		private static QueryResult ReduceResult(IEnumerable<string> keys, IEnumerable<string> vals, int maxcount)
		{
			// Truncates both sequences to maxcount when either is longer and flags the result;
			// maxcount <= 0 keeps everything. With maxcount 3, 5 keys and 2 values give 3 keys, 2
			// values and truncated true.
			bool truncated = false;
			if (maxcount > 0)
			{
				if ((keys.Count() > maxcount) || (vals.Count() > maxcount))
				{
					keys = keys.Take(maxcount).ToList();
					vals = vals.Take(maxcount).ToList();
					truncated = true;
				}
			}
			return QueryResult.Create(keys, vals, truncated);
		}

		/// <summary>
		/// Nothing is reduced when there is no filter and max is unset or not below the count, or
		/// when orig holds an error; then a new QueryResult built from orig is returned rather than
		/// orig itself.
		/// </summary>
		private static QueryResult ReduceResult(QueryResult orig, int max = 0, string filter = "", bool withCase = false, bool withKeys = false)
		{
			// skip if not necessary:
			if ((string.IsNullOrEmpty(filter) && ((max <= 0) || !(max < orig.Count))) || orig.HasError)
			{
				return QueryResult.Create(orig);    // hae, don't return orig, create new one...
			}

			// performance:separatore
			string sep = (string)QueryResult.SchemaProperties.KeySet.GetStrCollSeparator();
			return IQueryExecutor._FilterFromStringProps(orig.KeySet, orig.DisplaySet, sep, max, filter, withCase, withKeys);
		}

		public void Cache_SetMemCache(ISelection sel, QueryResult outdata, int memsize)
		{
			// The count is taken before reduction so RT_CachedCount keeps the size of the complete
			// result.
			int origCount = outdata.Count;
			outdata = ReduceResult(outdata, memsize);
			this.Cache_SetMemCache(sel, outdata.KeySet, origCount, outdata.DisplaySet);
		}

		private void Cache_SetMemCache(ISelection sel, string keyset = "", int count = 0, string displayset = "")
		{
			lock (this._lock)
			{
				sel.RT_CacheRefreshed = DateTime.UtcNow;
				sel.RT_CacheDirty = false;

				sel.RT_CachedKeySet = "";
				sel.RT_CachedDisplaySet = "";

				sel.RT_CachedDisplaySet = displayset;
				sel.RT_CachedKeySet = keyset;
				sel.RT_CachedCount = count;
				sel.RT_Cached = true;
			}
		}



		// ClearCache
		public void Cache_Clear(ISelection sel)
		{
			lock (this._lock)
			{
				sel.RT_Cached = false;
				sel.RT_CachedCount = 0;

				// The cache file is deleted while the lock is held; ClearCacheFile does nothing
				// for choice selections.
				this._CacheHandler.ClearCacheFile(sel);
				sel.RT_CachedKeySet = "";
				sel.RT_CachedDisplaySet = "";
				sel.RT_CacheDirty = false;
				sel.RT_CacheRefreshed = DateTime.UtcNow;
			}
		}



		/// <summary>
		/// Marks the selection as cached and fresh without touching the stored keys, displays or
		/// count, so Cache_Read keeps serving earlier data, or returns the error when the count is
		/// zero.
		/// </summary>
		public void Cache_StoreUnsuccessful(ISelection sel)
		{
			lock (this._lock)
			{
				sel.RT_Cached = true;
				sel.RT_CacheDirty = false;
				sel.RT_CacheRefreshed = DateTime.UtcNow;
			}
		}


		public void Cache_Copy(ISelection dst, ISelection src)
		{
			lock (this._lock)
			{
				dst.PropagateCacheStatus(src);
			}
		}
	}
}
