/*
 * Converts credentials between the caller's form and the form kept in the Windows credential
 * manager, with the CStore base handling store calls and this nested context doing the conversion.
 * On save, ConvertToStore moves the target into the current slot if needed, then either keeps the
 * password as plain bytes (legacy or unprefixed slot) or protects it with ConvertDP for the
 * current local user. On read, ConvertFromStore picks the same branch from the target's prefix.
 * The protected branch adds bytes derived from the target name and the first context key, so both
 * must match between saving and reading.
 */
using System;
using System.Security;
using System.Text;
using System.Linq;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Windows.Crypto;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.DotNet.CredStore;

namespace Com.JalreNix.Shared.CredStore
{
	internal class CredManStore : CStore
	{
		/// <summary>
		/// The base class receives a fresh CredMan delegate and a context holding copies of both
		/// keys.
		/// </summary>
		internal CredManStore(SecureString ctx1, SecureString ctx2)
			: base(new CredMan(), new CContext(ctx1, ctx2)) { }
		/// <summary>The job host holds only the store key (no second context).</summary>
		internal CredManStore(SecureString ctx1) : this(ctx1, null) { }

		private class CContext : ICredContext
		{
			private SecureString _Ctx1;
			private SecureString _Ctx2;

			internal CContext(SecureString ctx1, SecureString ctx2)
			{
				// Copies are held so the caller may dispose its own SecureStrings without
				// affecting this context.
				_Ctx1 = ctx1?.Copy();
				_Ctx2 = ctx2?.Copy();
			}
			/// <summary>
			/// Slot "DALVIREN" or no prefix means a legacy entry holding a plain password blob; every
			/// other slot holds an encrypted blob.
			/// </summary>
			public CItem ConvertFromStore(CItemImpl item)
			{
				if (item == null) return null;

				CItemImpl ret = item.CopyImpl();
				string slot = _GetSlot(item.TargetName);
				if (string.IsNullOrEmpty(slot) || slot.Equals(SlotStrings.PRAEFIX_CREDSTORE, StringComparison.OrdinalIgnoreCase))
				{
					ret.Password = DPUtils.BytesToSecureString(item.Blob);
					return ret;
				}
				// overlay the pwd(blob) with 16 bytes from target (for encryption)
				if (item.Blob != null)
				{
					byte[] add16 = _Add16Bytes(item.TargetName, _Ctx1);
					// ConvertToStore applies Merge after PutPDData, so here Merge runs before
					// GetPDString, mirroring the save path in reverse.
					SlotStrings.Merge(item.Blob);
					ret.Password = ConvertDP.GetPDString(item.Blob, add16, ConvertDP.DPScope.CURRENT_LOCAL_USER, true);
				}
				return ret;
			}
			public string GetSlot(CItem item) => _GetSlot(item.TargetName);

			public string GetSlot(string key)
			{
				return _GetSlot(key);
			}

			public string[] GetSlots()
			{
				// GetItems searches only these two slots, in this order, so legacy entries come
				// before slot-0 entries.
				return new string[] {SlotStrings.PRAEFIX_CREDSTORE, SlotStrings.PRAEFIX_CREDSTORE0};
			}

			public string MakeSlotFilter(string slot) 
				=> SlotStrings.PRAEFIX_CREDSTORE_FILTER.SetPrefix(slot, SlotStrings.PRAEFIX_CREDSTORE_SEPARATOR);

			public CItemImpl ConvertToStore(CItem item)
			{
				if (item == null) return null;

				CItemImpl ret = new CItemImpl(item);
				// A null target is passed on as an empty string, which _RenewSlot turns into a
				// GUID-named target.
				string renamed = _RenewSlot(item.TargetName ?? "");
				if (!string.IsNullOrEmpty(renamed))
				{
					Log.DALVIREN.WarnFormat("Storing {0} ({1}) as {2}...", item.TargetName, item.UserName,	 renamed);
					ret.TargetName = renamed;
				}
				
				// The slot is read after any rename, so the save branch follows the name the entry
				// will actually be stored under.
				string slot = _GetSlot(ret.TargetName);
				// leaving slot 0 old scheme plain cred password blob
				using (SecureString pwd = item.Password)
				{
					if (string.IsNullOrEmpty(slot) 
						|| slot.Equals(SlotStrings.PRAEFIX_CREDSTORE, StringComparison.OrdinalIgnoreCase))
					{
						ret.Blob = pwd.SecureStringToBytes(false);
						return ret;
					}

					// An empty password skips protection and leaves the blob as the CItemImpl
					// constructor set it.
					if (pwd.Length > 0)
					{
						byte[] add16 = _Add16Bytes(ret.TargetName, _Ctx1);
						ret.Blob = ConvertDP.PutPDData(pwd, add16, ConvertDP.DPScope.CURRENT_LOCAL_USER, true);
						SlotStrings.Merge(ret.Blob);
					}

					return ret;
				}
			}

			/// <summary>
			/// Returns an empty string when the key needs no rename: an ASRY key, or an DALVIREN0 key
			/// with text after "DALVIREN0:".
			/// </summary>
			private string _RenewSlot(string key)
			{
				// return renewed key with slot0 or empty string, if key already in slot 0
				string slot = _GetSlot(key);
				if (slot.Equals(SlotStrings.PRAEFIX_CREDSTOREY)) return "";
				// The +1 counts one separator character: a key made up only of the prefix and
				// separator is renamed, while one with a name after it is kept.
				if (slot.Equals(SlotStrings.PRAEFIX_CREDSTORE_CURR) && key.Trim().Length > slot.Length + 1) return "";

				string newtgt = key.RemovePrefix(SlotStrings.PRAEFIX_CREDSTORE_SEPARATOR).Trim();
				// A key with nothing left after removing its prefix is given a new GUID so the
				// stored target is never bare.
				if (string.IsNullOrEmpty(newtgt)) newtgt = Guid.NewGuid().ToString();
				return newtgt.SetPrefix(SlotStrings.PRAEFIX_CREDSTORE_CURR, SlotStrings.PRAEFIX_CREDSTORE_SEPARATOR);
			}

			private string _GetSlot(string key) => key.GetPrefix(SlotStrings.PRAEFIX_CREDSTORE_SEPARATOR);

			private static byte[] _Add16Bytes(string slot, SecureString key)
			{
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(slot);
				int bytesleft = bytes.Length;
				// Rounds up to the next multiple of 16 strictly above the length: 5 bytes give 16,
				// 16 bytes give 32, so 1 to 16 fill bytes always follow.
				int strmlen = bytesleft / 16 * 16 + 16;
				byte[] stream16 = new byte[strmlen];
				Array.Copy(bytes, 0, stream16, 0, bytesleft);
				// Fills the remaining positions in order from the fixed sequence; with 5 name
				// bytes, the first 11 values are written.
				if (bytesleft < strmlen) stream16[bytesleft++] = 0xC6;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0x98;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0xFB;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0x77;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0xD4;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0x3A;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0xF4;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0x9A;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0x16;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0xC7;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0x45;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0x21;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0x16;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0x52;
				if (bytesleft < strmlen) stream16[bytesleft++] = 0xA1;
				if (bytesleft < strmlen) stream16[bytesleft] = 0x0A;

				byte[] stream128 = key.SecureStringToBytes(true);
				Log.Util.DbgAssertFormat(stream128.Length == 128, "Unexpected bytes: {0}", stream128.Length);

				SlotStrings.Merge(stream128, stream16);
				// The key bytes, merged with the padded name, are hashed with SHA-512, so the
				// result is 64 bytes regardless of name length.
				return CryptoFactory.CreateSHA512(false).ComputeHash(stream128);
			}

			#region IDisposable Support
			private bool disposedValue = false;

			protected virtual void Dispose(bool disposing)
			{
				if (!disposedValue)
				{
					if (disposing)
					{
						_Ctx1 = null;
						_Ctx2 = null;
					}

					disposedValue = true;
				}
			}

			public void Dispose()
			{
				Dispose(true);
			}
			#endregion
		} // private class CContext : ICredContext
	} // class CredManStore
}
