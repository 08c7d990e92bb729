using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Com.JalreNix.Util.DotNet.Crypto
{
    /// <summary>
    /// Helpers for secrets: SecureString conversions, wiping buffers and the 16-byte padding the
    /// protected memory API needs.
    /// </summary>
    public static class DPUtils
    {
        private static readonly string _RandomChars =
            "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789!#$%&()*+-./:;<=>?@[]_{}~";

        /// <summary>
        /// Pads to a multiple of 16 by putting n bytes of value n in front (n = 1..16), so there is
        /// always padding to find; e.g. 20 bytes get 12 bytes of 0x0C.
        /// </summary>
        public static byte[] AddPad16(byte[] data)
        {
            int len = data == null ? 0 : data.Length;
            int pad = 16 - len % 16;
            byte[] ret = new byte[len + pad];
            for (int i = 0; i < pad; i++) ret[i] = (byte)pad;
            if (len > 0) Array.Copy(data, 0, ret, pad, len);
            return ret;
        }

        /// <summary>
        /// Start of the content in data padded by AddPad16; 0 when no valid padding is found.
        /// </summary>
        public static int RemovePad16(byte[] data)
        {
            if (data == null || data.Length == 0) return 0;
            int pad = data[0];
            if (pad < 1 || pad > 16 || pad > data.Length) return 0;
            for (int i = 1; i < pad; i++)
            {
                if (data[i] != pad) return 0;
            }
            return pad;
        }

        public static void CleanBytes(byte[] data)
        {
            if (data != null) Array.Clear(data, 0, data.Length);
        }

        public static void CleanChars(char[] data)
        {
            if (data != null) Array.Clear(data, 0, data.Length);
        }

        /// <summary>
        /// Characters of the SecureString in UTF-8 or UTF-16 (Encoding.Unicode); null gives null.
        /// </summary>
        public static byte[] SecureStringToBytes(this SecureString content, bool useUTF8 = true)
        {
            if (content == null) return null;
            char[] chars = _ToChars(content);
            try
            {
                return (useUTF8 ? Encoding.UTF8 : Encoding.Unicode).GetBytes(chars);
            }
            finally
            {
                CleanChars(chars);
            }
        }

        /// <summary>
        /// Plain text of the SecureString; null gives "".
        /// </summary>
        public static string SecureStringToString(this SecureString content)
        {
            if (content == null || content.Length == 0) return string.Empty;
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(content);
            try
            {
                return Marshal.PtrToStringUni(ptr, content.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>
        /// Read-only SecureString of the text; null gives an empty one.
        /// </summary>
        public static SecureString StringToSecureString(this string content)
        {
            SecureString ret = new SecureString();
            if (content != null)
            {
                foreach (char c in content) ret.AppendChar(c);
            }
            ret.MakeReadOnly();
            return ret;
        }

        /// <summary>
        /// SecureString of bytes in UTF-8 or UTF-16 (Encoding.Unicode); null gives null. The bytes are
        /// left as they are.
        /// </summary>
        public static SecureString BytesToSecureString(byte[] content, bool useUTF8 = false)
        {
            if (content == null) return null;
            char[] chars = (useUTF8 ? Encoding.UTF8 : Encoding.Unicode).GetChars(content);
            try
            {
                return TempCharsToSecureString(chars);
            }
            finally
            {
                CleanChars(chars);
            }
        }

        /// <summary>
        /// Read-only SecureString of the chars; the caller wipes the chars afterwards.
        /// </summary>
        public static SecureString TempCharsToSecureString(char[] content)
        {
            SecureString ret = new SecureString();
            if (content != null)
            {
                foreach (char c in content) ret.AppendChar(c);
            }
            ret.MakeReadOnly();
            return ret;
        }

        /// <summary>
        /// Random secret of length characters (letters, digits, symbols) from the crypto RNG.
        /// </summary>
        public static SecureString GetRandomSecureString(int length)
        {
            SecureString ret = new SecureString();
            using (var rng = new RandomGenerator())
            {
                byte[] rnd = new byte[4];
                for (int i = 0; i < length; i++)
                {
                    rng.GetRandomBytes(rnd);
                    ret.AppendChar(_RandomChars[(int)(BitConverter.ToUInt32(rnd, 0) % (uint)_RandomChars.Length)]);
                }
                CleanBytes(rnd);
            }
            ret.MakeReadOnly();
            return ret;
        }

        private static char[] _ToChars(SecureString content)
        {
            char[] chars = new char[content.Length];
            if (chars.Length == 0) return chars;
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(content);
            try
            {
                Marshal.Copy(ptr, chars, 0, chars.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
            return chars;
        }
    }
}
