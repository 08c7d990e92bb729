/*
 * Wraps an underlying credential store so that every item read passes through a context that turns
 * the stored form into the form callers get; the composite store also runs items through the
 * reverse conversion on write. PStore only reads. CStore reads, lists items slot by slot, writes
 * and deletes, and removes the entry under the old name when conversion renames an item.
 * SlotStrings holds the target-name prefixes and in-place XOR helpers. CredManStore puts a PStore
 * over CredMan with a nested context that decodes blobs using a key derived from the target name
 * and a copied secret.
 */
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Util.Windows.Crypto;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using Com.JalreNix.Util.DotNet.Crypto;

namespace Com.JalreNix.Shared.CredStore
{

    /// <summary>
    /// ugly basic store implementation
    /// </summary>
    class PStore : IPwdStore, IDisposable
    {
        /// <summary>
        /// The store that holds the entries; every read is forwarded to it.
        /// </summary>
        IPwdStore  _MyStore;
        /// <summary>
        /// Converts each raw item from _MyStore into the caller-facing form; this store disposes it
        /// in Dispose.
        /// </summary>
        IPwdContext _MyCContext;

        internal PStore(IPwdStore deleg, IPwdContext context)
        {
            this._MyStore = deleg;
            this._MyCContext = context;
        }


        /// <summary>
        /// Discards the error text; returns null in the same cases as the overload below.
        /// </summary>
        public CItem GetItem(string id, CItem access = null, string usage = "")
        {
            return GetItem(id, out var _, access, usage);
        }

        /// <summary>
        /// The access argument is not forwarded: the delegate always gets null. The raw item is
        /// disposed when the using block ends, so the context must return its own object (CContext
        /// copies it). error is first set by the delegate, then overwritten by ExtractImpl.
        /// </summary>
        public CItem GetItem(string id, out string error, CItem access = null, string usage = "")
        {
            using (CItem cred = _MyStore.GetItem(id, out error, null, usage))
            {
                // A missing entry returns null before the context is consulted.
                if (cred == null)
                    return null;
                CItemImpl item = CItemImpl.ExtractImpl(cred, out error);
                if (item == null)
                    return null;
                return _MyCContext.ConvertFromStore(item);
            }
        }

        #region IDisposable Support
        private bool disposedValue;

        /// <summary>
        /// The flag makes repeat calls no-ops. Only the context is disposed; the delegate store is
        /// dropped but not disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    (_MyCContext as IDisposable)?.Dispose();
                }

                _MyCContext = null;
                _MyStore = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // このコードは、破棄可能なパターンを正しく実装できるように追加されました。
            Dispose(true);
        }
        #endregion
    }

    /// <summary>
    /// ugly composited store implementation
    /// </summary>
    class CStore : ICredStore, IDisposable
    {
        ICredStore _MyStore;
        ICredContext _MyCContext;

        internal CStore(ICredStore deleg, ICredContext context)
        {
            this._MyStore = deleg;
            this._MyCContext = context;
        }


        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public CItem Prepare(CItem item)
        {
            throw new NotSupportedException();
        }


        public CItem GetItem(string id, CItem access = null, string usage = "")
        {
            return GetItem(id, out var _, access, usage);
        }

        public CItem GetItem(string id, out string error, CItem access = null, string usage = "")
        {
            // Unlike PStore, access is forwarded to the delegate and a null result is not tested
            // before ExtractImpl.
            using (CItem cred = _MyStore.GetItem(id, out error, access, usage))
            {
                CItemImpl item = CItemImpl.ExtractImpl(cred, out error);
                if (item == null)
                    return null;
                return _MyCContext.ConvertFromStore(item);
            }
        }


        /// <summary>
        /// Adds every delegate item matching the context's filter for one slot and returns the
        /// count. Items from any slot other than PRAEFIX_CREDSTORE_CURR are logged as leftovers;
        /// for example, 3 items under "ASRY" log "3 old 'ASRY' store entries left!".
        /// </summary>
        private int _AddFromSlot(List<CItem> creds, string slot)
        {
            string filter = _MyCContext.MakeSlotFilter(slot);
            var store = _MyStore.GetItems(null, filter).ToList();
            if (store.Count>0 && !slot.Equals(SlotStrings.PRAEFIX_CREDSTORE_CURR, StringComparison.OrdinalIgnoreCase))
            {
                Log.DALVIREN.WarnFormat("{0} old '{1}' store entries left!", store.Count, slot);
            }
            creds.AddRange(store);
            return store.Count;
        }

        /// <summary>
        /// The access and filter arguments are ignored. The result joins all slots in GetSlots
        /// order, and the items are returned as the delegate gives them, without ConvertFromStore.
        /// </summary>
        public IEnumerable<CItem> GetItems(CItem access = null, string filter = "")
        {
            var slots = _MyCContext.GetSlots();
            var creds = new List<CItem>();
            foreach (var slot in slots)
                _AddFromSlot(creds, slot);
            return creds;
        }

        /// <summary>
        /// If ExtractImpl fails, its error is returned and nothing is written. Otherwise the
        /// converted item is written under its own TargetName, which may differ from the caller's.
        /// </summary>
        public string SetItem(CItem item, CItem access = null, string usage = "")
        {
            string error;
            var item2 = CItemImpl.ExtractImpl(item, out error);
            if (item2==null)
                return error;
            // The converted item is disposed only after the write has finished.
            using (var store = _MyCContext.ConvertToStore(item2))
            {
                string oldid = item.TargetName;
                string newid = store.TargetName;
                string result = _MyStore.SetItem(store, access, usage);
                // On a rename the extracted item takes the new name. The old entry is deleted only
                // if the write returned null or empty, the old name is non-empty and the names
                // differ ignoring case. For example, "abc" becoming "DALVIREN0:abc" deletes "abc",
                // but "Abc" becoming "abc" does not. The delete result is ignored, so the write
                // result is what gets returned.
                if (!oldid.Equals(newid))
                {
                    item2.TargetName = newid;
                    if (string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(oldid) && !oldid.Equals(newid, StringComparison.OrdinalIgnoreCase))
                        this.DeleteItem(oldid, null, "JalreNix Rename");
                }
                return result;
            }
        }

        public string DeleteItem(string id, CItem access = null, string usage = "")
        {
            return _MyStore.DeleteItem(id, access, usage);
        }



        #region IDisposable Support
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    (_MyCContext as IDisposable)?.Dispose();
                }

                _MyCContext = null;
                _MyStore = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }

    /// <summary>
    /// Read-direction conversion from a raw store item; owning stores dispose implementations.
    /// </summary>
    internal interface IPwdContext : IDisposable
    {
        CItem ConvertFromStore(CItemImpl item);
    }

    /// <summary>
    /// ConvertToStore may change TargetName, which CStore treats as a rename; GetSlots and
    /// MakeSlotFilter drive CStore.GetItems.
    /// </summary>
    internal interface ICredContext : IPwdContext
    {
        CItemImpl ConvertToStore(CItem item);

        string GetSlot(CItem item);
        string GetSlot(string key);
        string[] GetSlots();
        string  MakeSlotFilter(string slot);
    }

    /// <summary>
    /// Target names carry a slot prefix before ':' that selects how an entry is handled.
    /// </summary>
    internal static class SlotStrings
    {
        public static readonly char PRAEFIX_CREDSTORE_SEPARATOR = ':';
        public static readonly string PRAEFIX_CREDSTORE_FILTER = "*";

        public static readonly string PRAEFIX_CREDSTORE = "DALVIREN";
        public static readonly string PRAEFIX_CREDSTORE0 = "DALVIREN0";
        public static readonly string PRAEFIX_CREDSTOREX = "ASRX";   // obsolete(V1)
        /// <summary>
        /// The slot CStore treats as current; entries found in other slots are logged as leftovers.
        /// </summary>
        public static readonly string PRAEFIX_CREDSTORE_CURR = PRAEFIX_CREDSTORE0;
        public static readonly string PRAEFIX_CREDSTOREY = "ASRY";
        public static readonly string PRAEFIX_CREDSTOREV = "ASRV";

        /// <summary>
        /// Compares, ignoring case, the prefix StrHelper.GetPrefix returns for ':' with the named
        /// constant.
        /// </summary>
        public static bool IsCREDSTOREY(string key) => StrHelper.GetPrefix(key, PRAEFIX_CREDSTORE_SEPARATOR).Equals(PRAEFIX_CREDSTOREY, StringComparison.OrdinalIgnoreCase);
        public static bool IsCREDSTOREV(string key) => StrHelper.GetPrefix(key, PRAEFIX_CREDSTORE_SEPARATOR).Equals(PRAEFIX_CREDSTOREV, StringComparison.OrdinalIgnoreCase);
        
        /// <summary>
        /// XORs one byte with entry idx modulo 16 of a 16-byte table, so the pattern repeats every
        /// 16 bytes.
        /// </summary>
        private static byte Merge(byte b, int idx)
        {
            // placeholder key
            byte[] mergeTo = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte f = mergeTo[idx % 16];
            return (byte)(b ^ f);
        }

        /// <summary>
        /// XORs a range in place. offset is clamped into [0, Length], and a len that is zero,
        /// negative or too large runs to the end. The table index restarts at 0 at offset: a
        /// 20-byte array with offset 4 uses indices 0–15 on bytes 4–19. Running it twice restores
        /// the data.
        /// </summary>
        internal static void Merge(byte[] stream, int offset = 0, int len = 0)
        {
            if (offset < 0) offset = 0; if (offset > stream.Length) offset = stream.Length;
            if (len <= 0 || len > stream.Length - offset) len = stream.Length - offset;
            for (int i = 0; i < len; i++)
            {
                stream[i + offset] = Merge(stream[i+offset], i);
            }
            return;
        }

        /// <summary>
        /// XORs stream1 in place with stream2 repeated. Unlike the overload above, stream2 is
        /// indexed by the absolute position i % m. A null or empty stream2 leaves stream1
        /// unchanged.
        /// </summary>
        internal static void Merge(byte[] stream1, byte[] stream2, int offset = 0, int len = 0)
        {
            if (stream2 == null || stream2.Length == 0) return;
            if (offset < 0) offset = 0; if (offset > stream1.Length) offset = stream1.Length;
            if (len <= 0 || len > stream1.Length - offset) len = stream1.Length - offset;
            int m = stream2.Length;
            for (int i = offset; i < len + offset; i++)
            {
                stream1[i] ^= stream2[i % m];
            }
            return;
        }
    }


    /// <summary>
    /// Read-only store: CredMan entries decoded by CContext.
    /// </summary>
    class CredManStore : PStore
    {
        internal CredManStore(SecureString ctx1, SecureString ctx2) : base(new CredMan(), new CContext(ctx1, ctx2))
        {
        }


        class CContext : IPwdContext, IDisposable
        {
            /// <summary>
            /// Copies of the caller's secrets, made with SecureString.Copy, so this context does
            /// not depend on the caller's instances.
            /// </summary>
            SecureString _Ctx1;
            SecureString _Ctx2;

            internal CContext(SecureString ctx1, SecureString ctx2)
            {
                _Ctx1 = ctx1?.Copy();
                _Ctx2 = ctx2?.Copy();
            }

            /// <summary>
            /// Returns a copy of item with Password set. An empty prefix or PRAEFIX_CREDSTORE takes
            /// the blob bytes directly. Any other prefix XORs item.Blob in place, which changes the
            /// raw item itself, and decodes it with bytes derived from the full target name and
            /// _Ctx1. A null blob leaves Password as copied.
            /// </summary>
            public CItem ConvertFromStore(CItemImpl item)
            {
                if (item == null) return null;
                CItemImpl item2 = item.CopyImpl();
                string slot = _GetSlot(item.TargetName);
                if (String.IsNullOrEmpty(slot) || slot.Equals(SlotStrings.PRAEFIX_CREDSTORE, StringComparison.OrdinalIgnoreCase))
                {
                    item2.Password = DPUtils.BytesToSecureString(item.Blob, false);
                    return item2;
                }

                if (item.Blob != null)
                {
                    byte[] appendix = _Add16Bytes(item.TargetName, _Ctx1);
                    SlotStrings.Merge(item.Blob);
                    item2.Password = ConvertDP.GetPDString(item.Blob, appendix, ConvertDP.DPScope.Default, true);
                }
                return item2;
            }

            private string _GetSlot(string key)
            {
                return StrHelper.GetPrefix(key, SlotStrings.PRAEFIX_CREDSTORE_SEPARATOR);
            }

            /// <summary>
            /// slot receives the full target name. Its UTF-8 bytes are padded to the next multiple
            /// of 16, always adding at least one byte, and the padding is taken in order from the
            /// fixed 16-byte sequence below. The secret's bytes are XORed with that buffer and
            /// hashed.
            /// </summary>
            private static byte[] _Add16Bytes(string slot, SecureString key)
            {
                byte[] source = Encoding.UTF8.GetBytes(slot);
                int len = source.Length;
                // For example, 11 bytes give len2 = 16 and 5 padding bytes; 16 bytes give len2 =
                // 32 and use all 16.
                int len2 = (len / 16) * 16 + 16;
                byte[] result = new byte[len2];
                Array.Copy(source, 0, result, 0, len);
                if (len<len2)
                    result[len++] = 0xC6;
                if (len < len2)
                    result[len++] = 0x98;
                if (len < len2)
                    result[len++] = 0xFB;
                if (len < len2)
                    result[len++] = 0x77;
                if (len < len2)
                    result[len++] = 0xD4;
                if (len < len2)
                    result[len++] = 0x3A;
                if (len < len2)
                    result[len++] = 0xF4;
                if (len < len2)
                    result[len++] = 0x9A;
                if (len < len2)
                    result[len++] = 0x16;
                if (len < len2)
                    result[len++] = 0xC7;
                if (len < len2)
                    result[len++] = 0x45;
                if (len < len2)
                    result[len++] = 0x21;
                if (len < len2)
                    result[len++] = 0x16;
                if (len < len2)
                    result[len++] = 0x52;
                if (len < len2)
                    result[len++] = 0xA1;
                if (len < len2)
                    result[len++] = 0x0A;
                byte[] source2 = DPUtils.SecureStringToBytes(key, true);
                Log.Util.DbgAssertFormat(source2.Length == 128, "Unexpected bytes: {0}", source2.Length);
                // With 128 secret bytes and a 16-byte buffer, each buffer byte is applied 8 times.
                SlotStrings.Merge(source2, result);
                return CryptoFactory.CreateSHA512(false).ComputeHash(source2);
            }

            #region IDisposable Support
            private bool disposedValue = false;

            /// <summary>
            /// Only drops the references to the copied secrets; it does not dispose them.
            /// </summary>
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
                // このコードは、破棄可能なパターンを正しく実装できるように追加されました。
                Dispose(true);
            }
            #endregion
        }

    }
}
