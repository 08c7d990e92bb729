using System;
using System.Security;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Shared.License;

namespace Com.JalreNix.Shared.CredStore
{
	/// <summary>
	/// Password store that reads secrets held in the licence data, not in the credential manager.
	/// </summary>
	internal class LicStore : IPwdStore
	{
		public static readonly char PRAEFIX_CREDSTORE_SEPARATOR = ':';

		public static readonly string CREDSTOREKEY_EOUT = "5E46FC0C-A220-4EB9-B647-C62000FE0922";
		public static readonly string CREDSTOREKEY_EIN = "8FF8900E-1D9C-4A6E-B040-81DFF3A02BF5";
		public static readonly string CREDSTOREKEY_SQL = "F5B5B68D-487C-4839-8AA2-E7DF4F0DA42D";
		public static readonly string CREDSTOREKEY_PWD = "8F35CFA4-8821-48D0-91A8-A4ACD5506FC6";
		public static readonly string CREDSTOREKEY_EUL = "B958A9AA-5635-482D-B13D-056D91AE9CCA";
		public static readonly string CREDSTOREKEY_AUL = "013ECF5E-F4DD-4EB8-908A-DAAAAF428005";
		public static readonly string PRAEFIX_CREDSTOREY = "ASRY";

		internal LicStore()
		{
		}

		public CItem GetItem(string id, CItem access = null, string usage = "")
		{
			string error = "";
			return GetItem(id, out error, access, usage);
		}

		public CItem GetItem(string id, out string error, CItem access = null, string usage = "")
		{
			error = "";
			string val = LicenseOperations.GetData(id);
			return _FromVal(id, val, usage);
		}

		/// <summary>
		/// A missing value gives an item with an empty password, not null.
		/// </summary>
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
					// The value is Base64 after an optional "prefix:" part, with padding that is
					// removed before decoding.
					string valuekey = value.RemovePrefix(PRAEFIX_CREDSTORE_SEPARATOR);
					byte[] padded = Convert.FromBase64String(valuekey);
					int realeffort = DPUtils.RemovePad16(padded);
                    item.Blob = padded.ArrayExcerpt(realeffort, padded.Length - realeffort);
                    SlotStrings.Merge(item.Blob); // Blob will still contain this plain secret
					// The returned item is a copy, because the item built here is disposed on
					// return.
					item.Password = DPUtils.BytesToSecureString(item.Blob, true); // clean blob (sets null def)						
				}
				return item.Copy();
			}
		}
	} // class LicStore : IPwdStore
}
