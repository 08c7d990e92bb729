/*
 * Converts between plain strings and SecureString, copying characters in one at a time and reading
 * them back through unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Com.JalreNix.Util.LicProtector.LicenseWrapper
{
    public class Helper
    {

        public static SecureString ConvertStringToSecureString(string StringValue)
        {
            SecureString ReturnValue = new SecureString();
            // Null, empty or whitespace-only input gives an empty SecureString, so "  " does not
            // keep its spaces.
            if (string.IsNullOrWhiteSpace(StringValue))
            {
                return ReturnValue;
            }
            foreach (char c in StringValue.ToCharArray())
            {
                ReturnValue.AppendChar(c);
            }
            return ReturnValue;
        }
        public static string SecureStringToString(SecureString value)
        {
            if (value == null)
            {
                // A null SecureString maps to an empty string.
                return "";
            }

            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                // Zeroes and frees the unmanaged copy once PtrToStringUni has built the managed
                // string.
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }
    }
}
