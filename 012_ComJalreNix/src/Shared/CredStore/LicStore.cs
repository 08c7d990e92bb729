/*
 * Writes credential items into license data through LicenseOperations.SetData, keyed by each
 * item's target name. Each stored value is the password's bytes, passed through SlotStrings.Merge,
 * padded to 16 bytes, Base64-encoded and prefixed with a slot string. InitUserData creates an item
 * with a random 40-character password under one of two fixed keys, stores it, then resets the
 * matching group of user items. GetItem delegates to an overload with an out message in another
 * part of the partial class.
 */
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Util.Util;
using System;
using System.Security;
using Com.JalreNix.Shared.License;

namespace Com.JalreNix.Shared.CredStore
{
    internal partial class LicStore : ICredStore, IPwdStore
    {
        internal LicStore() { }

        #region ICredStore methods -------------------------------------------------------------------------------------------------

        #region Exported constants --------------------------------------------------------------------------------------------------

        public static readonly char PRAEFIX_CREDSTORE_SEPARATOR = ':';

        /// <summary>
        /// Fixed GUID strings that serve as credential store keys; InitUserData uses EUL and AUL to
        /// choose which user items to reset.
        /// </summary>
        public static readonly string CREDSTOREKEY_EOUT = "5E46FC0C-A220-4EB9-B647-C62000FE0922";
        public static readonly string CREDSTOREKEY_EIN = "8FF8900E-1D9C-4A6E-B040-81DFF3A02BF5";
        public static readonly string CREDSTOREKEY_SQL = "F5B5B68D-487C-4839-8AA2-E7DF4F0DA42D";
        public static readonly string CREDSTOREKEY_PWD = "8F35CFA4-8821-48D0-91A8-A4ACD5506FC6";

        public static readonly string CREDSTOREKEY_EUL = "B958A9AA-5635-482D-B13D-056D91AE9CCA";
        public static readonly string CREDSTOREKEY_AUL = "013ECF5E-F4DD-4EB8-908A-DAAAAF428005";
            



        public static readonly string PRAEFIX_CREDSTOREY = "ASRY";
        #endregion

        /// <summary>
        /// Discards the message produced by the out-parameter overload and returns only the item.
        /// </summary>
        public CItem GetItem(string id, CItem access = null, string usage = "")
        {
            var msg = "";
            return GetItem(id, out msg, access, usage);
        }

        private static readonly int MAX_DB_PWD_LENGTH = 40;

        internal static bool InitEndUserData() {
            return InitUserData(CREDSTOREKEY_EUL);
        }

        internal static bool InitAdminUserData()
        {
            return InitUserData(CREDSTOREKEY_AUL);
        }

        /// <summary>
        /// Returns true only when the write succeeds and the key is EUL or AUL; then the result of
        /// the matching reset call is returned. Any other key returns false even after its data has
        /// been written.
        /// </summary>
        static bool InitUserData(string credStoreKey)
        {
            using (var item = new CItemImpl(credStoreKey, null, DPUtils.GetRandomSecureString(MAX_DB_PWD_LENGTH)))
            {
                if (LicenseOperations.SetData(item.TargetName, _ToVal(PRAEFIX_CREDSTOREY, item)))
                {
                    if (String.Equals(CREDSTOREKEY_EUL, credStoreKey))
                    {
                        return LicenseOperations.ResetEndUserItems();
                    }else if( String.Equals(CREDSTOREKEY_AUL, credStoreKey))
                    {
                        return LicenseOperations.ResetAdminUserItems();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string for any CItemImpl, because the SetData result is ignored. Other
        /// item types get the text from DbgComplainType instead.
        /// </summary>
        public string SetItem(CItem item, CItem access = null, string usage = "")
        {
            if (item is CItemImpl itemImpl)
            {
                var s = LicenseOperations.SetData(item.TargetName, _ToVal(PRAEFIX_CREDSTOREY, itemImpl));
                return string.Empty;
            }

            return CItemImpl.DbgComplainType(item);
        }

        /// <summary>
        /// Deletion stores an empty value under the id, which is the same value _ToVal produces for
        /// an empty password. The SetData result is ignored.
        /// </summary>
        public string DeleteItem(string id, CItem access = null, string usage = "")
        {
            var s = LicenseOperations.SetData(id, "");
            return string.Empty;

        }

        #endregion

        /// <summary>
        /// A null or empty password returns an empty string, so nothing is encoded. Otherwise this
        /// writes into item.Blob, which changes the caller's item. It uses SlotStrings' separator,
        /// not this class's PRAEFIX_CREDSTORE_SEPARATOR.
        /// </summary>
        static string _ToVal(string slot, CItemImpl item)
        {
            if( item.Password == null  || item.Password.Length == 0)
            {
                return string.Empty;
            }

            item.Blob = DPUtils.SecureStringToBytes(item.Password);

            SlotStrings.Merge(item.Blob);

            // otherwise, merging doesn't have a proper full group_size of 16-byte
            // fixes the last partial block with bogus bytes, won't interfere with upcoming regular merging
            item.Blob = DPUtils.AddPad16(item.Blob);

            return StrHelper.SetPrefix(Convert.ToBase64String(item.Blob), slot, SlotStrings.PRAEFIX_CREDSTORE_SEPARATOR);
        }
    }
}
