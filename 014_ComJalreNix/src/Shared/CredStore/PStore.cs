/*
 * A read-only counterpart of CStore: it fetches an item from an inner password store and returns
 * the context's conversion of it.
 */
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.CredStore;
using System;

namespace Com.JalreNix.Shared.CredStore
{
	internal class PStore : IPwdStore, IDisposable
	{
		private IPwdStore _MyStore;
		private IPwdContext _MyCContext;

		internal PStore(IPwdStore deleg, IPwdContext context)
		{
			_MyStore = deleg;
			_MyCContext = context;
		}

		public CItem GetItem(string id, CItem access = null, string usage = "")
		{
			string dummy;
			return GetItem(id, out dummy, access, usage);
		}

		public CItem GetItem(string id, out string error, CItem access = null, string usage = "")
		{
			// The caller's access item is not forwarded; the inner store is always asked with
			// null.
			using (CItem item = _MyStore.GetItem(id, out error, null, usage))
			{
				// A missing item returns null, with whatever error text the inner store set.
				if (item == null) return null;
				CItemImpl ret = CItemImpl.ExtractImpl(item, out error);
				if (ret == null) return null;

				return _MyCContext.ConvertFromStore(ret);
			}

		}
		#region IDisposable Support
		private bool disposedValue = false; // So ermitteln Sie überflüssige Aufrufe

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// Only the context is disposed; the inner store is just dereferenced.
					_MyCContext?.Dispose();
				}
				_MyCContext = null;
				_MyStore = null;
				disposedValue = true;
			}
		}

		public void Dispose()
		{
			// Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in Dispose(bool disposing) weiter oben ein.
			Dispose(true);
		}

		#endregion

	}
}
