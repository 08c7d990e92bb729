using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Shared.CredStore
{
	/// <summary>
	/// Wraps a credential store so that items are converted by the slot context on the way in and
	/// out.
	/// </summary>
	internal class CStore : ICredStore, IDisposable
	{
		private ICredStore _MyStore;
		private ICredContext _MyCContext;

		internal CStore(ICredStore deleg, ICredContext context)
		{
			_MyStore = deleg;
			_MyCContext = context;
		}

		public CItem Prepare(CItem item)
		{
			throw new NotSupportedException();
		}

		public CItem GetItem(string id, CItem access = null, string usage = "")
		{
			string error;
			return GetItem(id, out error, access, usage);
		}

		public CItem GetItem(string id, out string error, CItem access = null, string usage = "")
		{
			using (CItem item = _MyStore.GetItem(id, out error, access, usage))
			{
				// A null item from the store, or one that is not a CItemImpl, gives null with the
				// error text set.
				CItemImpl ret = CItemImpl.ExtractImpl(item, out error);
				if (ret == null) return null;

				return _MyCContext.ConvertFromStore(ret);
			}

		}

		/// <summary>
		/// Entries found in any slot other than the current one are logged as leftovers but still
		/// returned.
		/// </summary>
		private int _AddFromSlot(List<CItem> creds, string slot)
		{
			string filter = _MyCContext.MakeSlotFilter(slot);
			List<CItem> listSlot = _MyStore.GetItems(null, filter).ToList();
			if (listSlot.Count > 0)
			{
				if (!slot.Equals(SlotStrings.PRAEFIX_CREDSTORE_CURR, StringComparison.OrdinalIgnoreCase))
					Log.DALVIREN.WarnFormat("{0} old '{1}' store entries left!", listSlot.Count, slot);
			}
			creds.AddRange(listSlot);
			return listSlot.Count;
		}

		/// <summary>
		/// The filter argument is ignored; every slot the context lists is searched.
		/// </summary>
		public IEnumerable<CItem> GetItems(CItem access = null, string filter = "")
		{
			string[] slots = _MyCContext.GetSlots();
			List<CItem> ret = new List<CItem>();
			foreach (string slot in slots)
			{
				_AddFromSlot(ret, slot);
			}
			return ret;
		}

		public string SetItem(CItem item, CItem access = null, string usage = "")
		{
			string error;
			CItemImpl itemimp = CItemImpl.ExtractImpl(item, out error);
			if (itemimp == null) return error;

			using (CItemImpl newitem = _MyCContext.ConvertToStore(itemimp))
			{
				// logically there should not be an old cred (if there is it could only deleted by SAME user)

				// bei Rename und außer-slot0-Ziel muss alter Wert vorher gelöscht werden!
				string tgt = item.TargetName;
				string ntgt = newitem.TargetName;
				// If conversion renamed the target, the entry under the old name is deleted once the
				// new one is stored, so no copy remains under the old slot.
				string result = _MyStore.SetItem(newitem, access, usage);
				if (!string.Equals(tgt, ntgt))
				{
					itemimp.TargetName = ntgt;
					if (string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(tgt) && !string.Equals(tgt, ntgt, StringComparison.OrdinalIgnoreCase))
					{
						DeleteItem(tgt, null, "JalreNix Rename");
					}
				}
				return result;
			}
		}

		public string DeleteItem(string id, CItem access = null, string usage = "")
		{
			return _MyStore.DeleteItem(id, access, usage);
		}

		#region IDisposable Support
		private bool disposedValue = false; // So ermitteln Sie überflüssige Aufrufe

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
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
