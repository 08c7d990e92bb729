/*
 * Serves a fixed set of licence-data keys as read-only credential items. Each value is read from
 * the licence data by key, stripped of its prefix, Base64-decoded, cut past its padding, passed
 * through SlotStrings.Merge and turned into a secure-string password. A missing or empty value
 * yields an empty password.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Shared.License;

namespace Com.JalreNix.Shared.CredStore
{
	internal partial class LicStore : IPwdStore
	{
		/// <summary>
		/// The licence data holds only the fixed keys; those starting with filter (before a '*') are read.
		/// </summary>
		public IEnumerable<CItem> GetItems(CItem access = null, string filter = "")
		{
			// A trailing '*' is dropped, so 'X*' and 'X' both select keys starting with X,
			// ignoring case; a null or empty filter selects all six keys.
			string pre = (filter ?? "").TrimEnd('*');
			foreach (string key in new[] { CREDSTOREKEY_EOUT, CREDSTOREKEY_EIN, CREDSTOREKEY_SQL, CREDSTOREKEY_PWD, CREDSTOREKEY_EUL, CREDSTOREKEY_AUL })
				if (key.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
					yield return GetItem(key, access);
		}

		public CItem Prepare(CItem item)
		{
			throw new NotSupportedException();
		}

		public CItem GetItem(string id, out string error, CItem access = null, string usage = "")
		{
			// The error text is always empty; a malformed Base64 value raises FormatException
			// instead.
			error = "";
			string val = LicenseOperations.GetData(id);
			// The usage string becomes the item's target and the key becomes its name.
			return _FromVal(id, val, usage);
		}

		private static CItem _FromVal(string name, string value, string target)
		{
			using (CItemImpl item = new CItemImpl(target, name))
			{
				if (string.IsNullOrEmpty(value))
				{
					item.Password = new SecureString();
				}
				else
				{
					string valuekey = value.RemovePrefix(PRAEFIX_CREDSTORE_SEPARATOR);
					byte[] padded = Convert.FromBase64String(valuekey);
					// RemovePad16 gives the position where the real data begins; the excerpt keeps
					// the bytes from there to the end.
					int realeffort = DPUtils.RemovePad16(padded);
                    item.Blob = padded.ArrayExcerpt(realeffort, padded.Length - realeffort);
                    SlotStrings.Merge(item.Blob); // Blob will still contain this plain secret
					item.Password = DPUtils.BytesToSecureString(item.Blob, true); // clean blob (sets null def)						
				}
				// A copy is returned because the item built here is disposed when the block ends.
				return item.Copy();
			}
		}
	} // class LicStore : IPwdStore
}
