/*
 * Scrambles and unscrambles strings with AES, using a key and IV derived once, in the static
 * constructor, from the executing assembly's full name. SetSpell encrypts the UTF-16 bytes of the
 * text and returns Base64, and GetSpell reverses that. Both first run the public-key comparison in
 * SignatureOK. They return null if that comparison fails or if any step throws. The Stream
 * overloads read the whole stream as text and pass it to the string versions, and every call
 * shares the one static cipher object.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Com.JalreNix.Util;
using Com.JalreNix;

namespace Com.JalreNix.Util.SpellCheck {
    /// <summary>
    /// スクリプトランナーで使用する文字列をコードから隠ぺいします。
    /// （リソースに文字列を保持しているわけではないので開発者が隠ぺい用の文字列を読取ることはできます。）
    /// </summary>
    public class Spelling {
        private static Rijndael aes;

        /// <summary>
        /// Key (32 bytes, AES-256) and IV (16 bytes) come from the same password, salt and
        /// iteration count, so a change in the assembly's full name changes both, and text
        /// scrambled before no longer decodes.
        /// </summary>
        static Spelling() {
            aes = new RijndaelManaged();
            aes.Key = DeriveEK(32, 1000);
            aes.IV = DeriveEK(16, 1000);
        }

        /// <summary>
        /// GetBytes emits no byte-order mark, so "A" becomes the two bytes 0x41 0x00.
        /// </summary>
        private static byte[] GetSalt(string input) {
            UnicodeEncoding encoder = new UnicodeEncoding();
            return encoder.GetBytes(input);
        }

        private static byte[] DeriveEK(int byteCount, int iter) {
            string s = Assembly.GetExecutingAssembly().FullName;
            Rfc2898DeriveBytes rdb = new Rfc2898DeriveBytes(s, GetSalt(s), iter);
            return rdb.GetBytes(byteCount);
        }

        /// <summary>
        /// Fails when either public key is empty, i.e. unsigned, or when the keys differ; comparing
        /// the Base64 forms amounts to a byte-by-byte comparison.
        /// </summary>
        private static bool SignatureOK() {
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            byte[] c = callingAssembly.GetName().GetPublicKey();
            byte[] e = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
            if (c.Length == 0) return false;
            if (e.Length == 0) return false;
            if (c.Length != e.Length) return false;
            if (Convert.ToBase64String(c) != Convert.ToBase64String(e)) return false;
            return true;
        }

        /// <summary>
        /// 平文をスクランブルします
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal static string SetSpell(string input) {
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            if (!SignatureOK()) return null;
            try {
                // Null is scrambled as the empty string, which under the default PKCS7 padding
                // still yields one 16-byte block, i.e. 24 Base64 characters.
                if (input == null) input = string.Empty;
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(aes.Key, aes.IV), CryptoStreamMode.Write);
                UnicodeEncoding uE = new UnicodeEncoding();
                Byte[] e = uE.GetBytes(input);
                cs.Write(e, 0, e.Length);
                // The padded final block is written only here, so ToArray must come after this
                // call.
                cs.FlushFinalBlock();
                Byte[] b = ms.ToArray();
                cs.Close();
                ms.Close();
                return Convert.ToBase64String(b);
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// 文字列をデスクランブルします
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal static string GetSpell(string input) {
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            if (!SignatureOK()) return null;
            try {
                if (string.IsNullOrWhiteSpace(input)) return null;
                MemoryStream ms = new MemoryStream(Convert.FromBase64String(input));
                aes.Padding = PaddingMode.PKCS7;
                CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(aes.Key, aes.IV), CryptoStreamMode.Read);
                // Base64 text is always longer than the plaintext bytes it hides, so this buffer
                // is large enough, and its unused tail stays zero.
                Byte[] b = new Byte[input.Length];
                cs.Read(b, 0, b.Length);
                cs.Close();
                ms.Close();
                // Trailing zero bytes from the oversized buffer decode to U+0000 and are removed
                // here, which also drops any U+0000 that was in the original text.
                return Encoding.Unicode.GetString(b).Replace("\0", string.Empty);
            }
            catch (Exception) {
                return null;
            }
        }

        internal static string SetSpell(Stream stream) {
            StreamReader sr = new StreamReader(stream);
            return SetSpell(sr.ReadToEnd());
        }

        internal static string GetSpell(Stream stream) {
            StreamReader sr = new StreamReader(stream);
            return GetSpell(sr.ReadToEnd());
        }
    }
}
