/*
 * Turns a stored credential and an optional key into a two-line text and back. SerializeItem runs
 * each secret's bytes through SlotStrings.Merge and writes them as one Base64 line, joining the
 * two lines with CRLF. DeserializeItem clears the given token, fills its Password from the first
 * line and returns the second line as the key.
 */
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Util;
using System;
using System.Security;
using Com.JalreNix.Util.DotNet.Crypto;

namespace Com.JalreNix.Shared.CredStore
{
    static class TokenStore
    {
        /// <summary>
        /// A null item or a null key gives an empty line in its place. For example, an item with a
        /// null key gives "&lt;base64&gt;\r\n".
        /// </summary>
        internal static string SerializeItem(CItem item, SecureString key)
        {
            string value = "";
            string keyb = "";

            if (item != null)
            {
                using (CItemImpl token = new CItemImpl(null))
                {
                    token.Blob = DPUtils.SecureStringToBytes(item.Password, true);
                    SlotStrings.Merge(token.Blob);
                    value = StrHelper.EncodeToBase64(token.Blob);
                }
            }

            if (key != null)
            {
                using (CItemImpl keyi = new CItemImpl(null))
                {
                    keyi.Blob = DPUtils.SecureStringToBytes(key, true);
                    SlotStrings.Merge(keyi.Blob);
                    keyb = StrHelper.EncodeToBase64(keyi.Blob);
                }
            }
            // The password line always comes first and the key line second; DeserializeItem reads
            // them by that position.
            return String.Join("\r\n", new string[] { value, keyb });
        }

        internal static SecureString DeserializeItem(string data, CItemImpl token)
        {
            // The token is cleared even when data is empty, so an earlier password never survives
            // a call.
            token.Clear();

            if (String.IsNullOrEmpty(data))
                return new SecureString();

            string value = "";
            string keyb = "";
            // The text is split on '\n' only; Trim then removes the '\r' that the CRLF separator
            // leaves. For example, "abc=\r\n" gives the lines "abc=\r" and "", so the value is
            // "abc=" and the key is empty.
            string[] lines = data.Split('\n');

            if (lines.Length > 0)
                value = lines[0].Trim();
            if (lines.Length > 1)
                keyb = lines[1].Trim();

            if (!String.IsNullOrEmpty(value))
            {
                using (CItemImpl impl = new CItemImpl(null))
                {
                    impl.Blob = StrHelper.DecodeFromBase64(value);
                    SlotStrings.Merge(impl.Blob);
                    token.Password = DPUtils.BytesToSecureString(impl.Blob, true);
                }
            }

            SecureString key;
            if (!String.IsNullOrEmpty(keyb))
            {
                using (CItemImpl impl = new CItemImpl(null))
                {
                    impl.Blob = StrHelper.DecodeFromBase64(keyb);
                    SlotStrings.Merge(impl.Blob);
                    key = DPUtils.BytesToSecureString(impl.Blob, true);
                }
            }
            else return new SecureString();

            return key;
        }
    }
}
