/*
 * Protects and unprotects strings and byte arrays with the Windows in-memory protection API
 * (ProtectedMemory) and with DPAPI (ProtectedData), behind one DPScope enum that two private
 * helpers translate into each API's own scope type. The PM path pads content through
 * DPUtils.AddPad16 before Protect, because ProtectedMemory accepts only buffers whose length is a
 * multiple of 16. After Unprotect it reads content from the offset returned by
 * DPUtils.RemovePad16. The PD path passes an optional context as DPAPI entropy, and most string
 * and SecureString overloads convert to bytes and funnel into PutPDData or the byte[] GetPDString.
 * Failures are logged and turned into empty results, and intermediate buffers go to
 * DPUtils.CleanBytes or CleanChars; a round trip needs the same scope, encoding flag and context
 * on both sides.
 */
using Com.JalreNix.Util.DotNet.Crypto;

using System;
using System.Security.Cryptography;
using System.Text;
using SRLog = Com.JalreNix.Util.Logging.Log;


/// <summary>
/// DPAPI utility functions
/// - use Microsoft Protected Memory API or
/// - use DPAPI
/// </summary>
namespace Com.JalreNix.Util.Windows.Crypto
{
    using Security = System.Security;

    public class ConvertDP
    {
        /// <summary>
        /// Default and CURRENT_LOCAL_USER have the same value as UserScope, so every switch below
        /// treats them exactly like UserScope.
        /// </summary>
        public enum DPScope { UserScope, MachineScope, ProcessScope, Default = UserScope, CURRENT_LOCAL_USER = UserScope };

        // --------------------------------------------
        // convert Scope to .NET Protected Memory API
        // 
        private static MemoryProtectionScope _ToPMScope(DPScope scope)
        {
            // UserScope maps to SameLogon (readable only in the same logon session) and
            // MachineScope to CrossProcess (any process on the machine). ProcessScope and any
            // value outside the enum fall to SameProcess, the narrowest scope.
            switch(scope)
            {
                case DPScope.UserScope: return MemoryProtectionScope.SameLogon;
                case DPScope.MachineScope: return MemoryProtectionScope.CrossProcess;
                case DPScope.ProcessScope:
                default: return MemoryProtectionScope.SameProcess;
            }
        }

        // --------------------------------------------
        // convert Scope to .NET DPAPI
        // 
        private static DataProtectionScope _ToPDScope(DPScope scope)
        {
            // DataProtectionScope has only CurrentUser and LocalMachine, so ProcessScope and
            // unknown values fall back to CurrentUser; with DPAPI, ProcessScope data is readable
            // by any process of the same user.
            switch (scope)
            {
                case DPScope.UserScope: return DataProtectionScope.CurrentUser;
                case DPScope.MachineScope: return DataProtectionScope.LocalMachine;
                case DPScope.ProcessScope:
                default: return DataProtectionScope.CurrentUser;
            }
        }


        //------------------------------------------------------------------
        // Protected Memory API
        //------------------------------------------------------------------

        // --------------------------------------------
        // Protected Memory API - Put
        // --------------------------------------------

        public static String PutPMString(String content, DPScope dpscope, bool useUTF8 = true)
        {
            MemoryProtectionScope scope = _ToPMScope(dpscope);
            // This flag must match the useUTF8 given to GetPMString or GetPMClearString, otherwise
            // the bytes decode to other text; "abc" is 3 bytes in UTF-8 and 6 in Unicode (UTF-16).
            Encoding content_enc = useUTF8 ? Encoding.UTF8 : Encoding.Unicode;

            try
            {
                // ProtectedMemory.Protect accepts only lengths that are multiples of 16, so the
                // content is padded first; a 16-byte buffer encodes to 24 Base64 characters, a
                // 32-byte one to 44.
                byte[] data = DPUtils.AddPad16(content_enc.GetBytes(content));

                // Protect encrypts the buffer in place, so the Base64 text below carries the
                // protected bytes, not the plain content.
                ProtectedMemory.Protect(data, scope);
                return Convert.ToBase64String(data);
            }
            catch (Exception e)
            {
                // Any failure, for example a null content making GetBytes throw, is logged and
                // yields an empty string instead of an exception.
                SRLog.Util.Error("Error putting string: " + e.Message);
                return "";
            }
        }

        public static String PutPMString(Security.SecureString content, DPScope dpscope, bool useUTF8 = true)
        {
            // !!! len must be multiple of 16
            byte[] rawContent = null;
            byte[] padded = null;

            try
            { 
                MemoryProtectionScope scope = _ToPMScope(dpscope);
 
                // The content becomes plain bytes here, then a padded buffer is built from them,
                // so two buffers hold the content and both are cleaned.
                rawContent = DPUtils.SecureStringToBytes(content, useUTF8);
                padded = DPUtils.AddPad16(rawContent);

                // Cleaned as soon as the padded copy exists; the finally block repeats this for
                // the case where AddPad16 throws before this line.
                DPUtils.CleanBytes(rawContent); // clean the raw content

                ProtectedMemory.Protect(padded, scope);
                return Convert.ToBase64String(padded);
            }
            catch (Exception e)
            {
                SRLog.Util.Error("Error putting string: " + e.Message);
                return "";
            }
            finally
            {
                DPUtils.CleanBytes(rawContent);
                // Runs after ToBase64String has produced the returned string, so cleaning padded
                // cannot alter the result.
                DPUtils.CleanBytes(padded);
            }
        }

        public static byte[] PutPMBytes(byte[] content, DPScope dpscope)
        {
            MemoryProtectionScope scope = _ToPMScope(dpscope);

            try
            {
                // Returns the padded, protected bytes themselves rather than Base64; they must
                // reach GetPMBytes unchanged, since it rejects lengths that are not multiples of
                // 16. On failure an empty array is returned.
                byte[] data = DPUtils.AddPad16(content);

                ProtectedMemory.Protect(data, scope);
                return data;
            }
            catch (Exception e)
            {
                SRLog.Util.Error("Error putting bytes: " + e.Message);
                return new byte[0];
            }
        }

        public static void PutPMRaw(byte[] data, DPScope dpscope)
        {
            MemoryProtectionScope scope = _ToPMScope(dpscope);

            // No padding and no exception handling: data must already be a multiple of 16 bytes
            // long or the exception reaches the caller, and it is encrypted in place; GetPMRaw
            // reverses it with the same scope.
            ProtectedMemory.Protect(data, scope);
        }


        // --------------------------------------------
        // Protected Memory API - Get
        // --------------------------------------------

        public static Security.SecureString GetPMString(Security.SecureString base64content, DPScope dpscope, bool useUTF8 = true)
        {
            // The Base64 text is copied out of the SecureString into an ordinary string, then
            // decoded like any string input.
            return GetPMString(DPUtils.SecureStringToString(base64content), dpscope, useUTF8);
        }

        public static Security.SecureString GetPMString(String base64content, DPScope dpscope, bool useUTF8 = true)
        {
            Char[] raw_char = null;
            byte[] encBytes = null;

            try
            {
                MemoryProtectionScope scope = _ToPMScope(dpscope);

                encBytes = Convert.FromBase64String(base64content);

                // Rejects input that cannot be a protected buffer before Unprotect runs: 24
                // decoded bytes give 24 % 16 = 8, and the exception is caught below, yielding an
                // empty SecureString.
                if(encBytes.Length % 16 != 0)
                {
                    throw new Exception(String.Format("Invalid padded input length: {0}", encBytes.Length));
                }
                ProtectedMemory.Unprotect(encBytes, scope);

                // scan through the data to find the starting point of the encoded content
                int startPos = DPUtils.RemovePad16(encBytes);

                Encoding content_enc = useUTF8 ? Encoding.UTF8 : Encoding.Unicode;
                // Only bytes from startPos to the end are decoded, so the padding never becomes
                // characters; with a 16-byte buffer and startPos 13, the last 3 bytes are decoded.
                raw_char = content_enc.GetChars(encBytes, startPos, encBytes.Length - startPos);
                
                // The temporary chars are copied into a SecureString; finally then cleans them
                // together with the decrypted bytes.
                var sstr = DPUtils.TempCharsToSecureString(raw_char);
                return sstr;
            }
            catch (Exception e)
            {
                SRLog.Util.Error("Error getting string: " + e.Message);
                // Invalid Base64, a bad length or an unprotect error all yield an empty
                // SecureString rather than an exception.
                return new Security.SecureString();
            }
            finally
            {
                DPUtils.CleanChars(raw_char);
                DPUtils.CleanBytes(encBytes);
            }
        }

        public static String GetPMClearString(String base64content, DPScope dpscope, bool useUTF8 = true)
        {
            byte[] encBytes = null;
            
            try
            {
                MemoryProtectionScope scope = _ToPMScope(dpscope);

                encBytes = Convert.FromBase64String(base64content);

                if (encBytes.Length % 16 != 0)
                {
                    throw new Exception(String.Format("Invalid padded input length: {0}", encBytes.Length));
                }
                ProtectedMemory.Unprotect(encBytes, scope);

                // scan through the data to find the starting point of the encoded content
                int startPos = DPUtils.RemovePad16(encBytes);

                Encoding content_enc = useUTF8 ? Encoding.UTF8 : Encoding.Unicode;
                // Same steps as GetPMString but returns an ordinary string; only the decrypted
                // byte buffer is cleaned, and the returned string stays in managed memory.
                return content_enc.GetString(encBytes, startPos, encBytes.Length - startPos);
            }
            catch (Exception e)
            {
                SRLog.Util.Error("Error getting string: " + e.Message);
                return "";
            }
            finally
            {
                DPUtils.CleanBytes(encBytes);
            }
        }

        public static byte[] GetPMBytes(byte[] content, DPScope dpscope)
        {
            // !!! len must be multiple of 16
            byte[] encBytes = null;
            byte[] paddedContent = null;
            
            try
            {
                MemoryProtectionScope scope = _ToPMScope(dpscope);
                
                // The caller's array is checked and then copied, so Unprotect works on the copy
                // and content stays protected; the copy is cleaned in finally after the content
                // has been copied out.
                if (content.Length % 16 != 0)
                {
                    throw new Exception(String.Format("Invalid padded input length: {0}", content.Length));
                }

                paddedContent = new byte[content.Length];
                Array.Copy(content, paddedContent, paddedContent.Length);

                ProtectedMemory.Unprotect(paddedContent, scope);

                // scan through the data to find the starting point of the encoded content
                int startPos = DPUtils.RemovePad16(paddedContent);

                // The result holds only the bytes after the padding: a 32-byte input with startPos
                // 20 gives a 12-byte array.
                encBytes = new byte[paddedContent.Length - startPos];

                Array.Copy(paddedContent, startPos, encBytes, 0, encBytes.Length);

                return encBytes;
            }
            catch (Exception e)
            {
                SRLog.Util.Error("Error getting bytes: " + e.Message);
                return new byte[0];
            }
            finally
            {
                DPUtils.CleanBytes(paddedContent);
            }
        }

        public static void GetPMRaw(byte[] data, DPScope dpscope)
        {
            MemoryProtectionScope scope = _ToPMScope(dpscope);

            // In-place counterpart of PutPMRaw: data is decrypted inside the caller's array and
            // any exception propagates.
            ProtectedMemory.Unprotect(data, scope);
        }


        //------------------------------------------------------------------
        // DPAPI
        //------------------------------------------------------------------

        // --------------------------------------------
        // DPAPI - Put
        // --------------------------------------------

        public static String PutPDString(Security.SecureString content, Security.SecureString context, DPScope dpscope, bool useUTF8 = true)
        {
            // The context is encoded with the same useUTF8 flag as the content, so unprotecting
            // needs both the same context text and the same flag to reproduce identical entropy
            // bytes.
            var c_array = DPUtils.SecureStringToBytes(context, useUTF8);
            return PutPDString(DPUtils.SecureStringToBytes(content, useUTF8), c_array, dpscope);
        }

        public static String PutPDString(Security.SecureString content, byte[] context, DPScope dpscope, bool useUTF8 = true)
        {
            return PutPDString(DPUtils.SecureStringToBytes(content, useUTF8), context, dpscope);
        }

        public static String PutPDString(String content, Security.SecureString context, DPScope dpscope, bool useUTF8 = true)
        {
            var c_array = DPUtils.SecureStringToBytes(context, useUTF8);
            // The plain string content is encoded directly here; only the SecureString context
            // goes through DPUtils.
            return PutPDString((useUTF8 ? Encoding.UTF8 : Encoding.Unicode).GetBytes(content), c_array, dpscope);
        }


        public static String PutPDString(byte[] content, byte[] context, DPScope dpscope)
        {
            // A failed protect returns an empty array from PutPDData, which Base64-encodes to an
            // empty string.
            return Convert.ToBase64String(PutPDData(content, context, dpscope));
        }

        public static byte[] PutPDData(Security.SecureString content, byte[] context, DPScope dpscope, bool useUTF8 = true)
        {
            return PutPDData(DPUtils.SecureStringToBytes(content, useUTF8), context, dpscope);
        }

        public static byte[] PutPDData(byte[] content, byte[] context, DPScope dpscope)
        {
            try
            {
                DataProtectionScope scope = _ToPDScope(dpscope);
                // context is DPAPI's optional entropy: Unprotect must be given the same bytes, or
                // null in both calls, and a matching scope.
                return ProtectedData.Protect(content, context, scope);
            }
            catch (Exception e)
            {
                SRLog.Util.Error("Error putting string: " + e.Message);
                return new byte[0];
            }
            finally
            {
                // Both arrays, including the ones the caller passed in, go to CleanBytes after
                // protection, so callers must not count on reusing content or context afterwards.
                DPUtils.CleanBytes(content);
                DPUtils.CleanBytes(context);
            }
        }


        // --------------------------------------------
        // DPAPI - Get
        // --------------------------------------------

        public static Security.SecureString GetPDString(Security.SecureString base64content, Security.SecureString context, DPScope dpscope, bool useUTF8 = true)
        {
            // As in GetPMString, the Base64 text leaves the SecureString as a plain string before
            // decoding.
            return GetPDString(DPUtils.SecureStringToString(base64content), context, dpscope, useUTF8);
        }

        public static Security.SecureString GetPDString(String base64content, Security.SecureString context, DPScope dpscope, bool useUTF8 = true)
        {
            var c_array = DPUtils.SecureStringToBytes(context, useUTF8);
            return GetPDString(base64content, c_array, dpscope, useUTF8);
        }

        public static Security.SecureString GetPDString(String base64content, byte[] context, DPScope dpscope, bool useUTF8 = true)
        {
            try
            {
                // Only Base64 decoding errors are caught here; unprotect and character decoding
                // errors are handled inside the byte[] overload.
                return GetPDString(Convert.FromBase64String(base64content), context, dpscope, useUTF8);
            }
            catch (Exception e)
            {
                SRLog.Util.Error("Error getting Base64 string: " + e.Message);
                return new Security.SecureString();
            }
        }

        public static Security.SecureString GetPDString(byte[] encBytes, byte[] context, DPScope dpscope, bool useUTF8 = true)
        {
            byte[] raw_data = null;
            Char[] raw_char = null;
            try
            {
                DataProtectionScope scope = _ToPDScope(dpscope);
                // Unprotect returns a new plaintext array; it is decoded to characters and copied
                // into a SecureString. Finally then cleans the plaintext bytes, the characters and
                // the caller's context, error or not.
                raw_data = ProtectedData.Unprotect(encBytes, context, scope);

                Encoding content_enc = useUTF8 ? Encoding.UTF8 : Encoding.Unicode;
                raw_char = content_enc.GetChars(raw_data);

                var sstr = DPUtils.TempCharsToSecureString(raw_char);
                return sstr;
            }
            catch (Exception e)
            {
                SRLog.Util.Error("Error getting string: " + e.Message);
                return new Security.SecureString();
            }
            finally
            {
                DPUtils.CleanBytes(context);
                DPUtils.CleanBytes(raw_data);
                DPUtils.CleanChars(raw_char);
            }
        }

        public static String GetPDClearString(String base64content, Security.SecureString context, DPScope dpscope, bool useUTF8 = true)
        {
            var c_array = DPUtils.SecureStringToBytes(context, useUTF8);
            return GetPDClearString(base64content, c_array, dpscope, useUTF8);
        }

        public static String GetPDClearString(String base64content, byte[] context, DPScope dpscope, bool useUTF8 = true)
        {
            byte[] raw_data = null;

            try
            {
                DataProtectionScope scope = _ToPDScope(dpscope);
                raw_data = ProtectedData.Unprotect(Convert.FromBase64String(base64content), context, scope);
                // Returns plain text; Base64 decoding and unprotect failures both land in the
                // catch below and give an empty string.
                return (useUTF8 ? Encoding.UTF8 : Encoding.Unicode).GetString(raw_data);
            }
            catch (Exception e)
            {
                SRLog.Util.Error("Error getting Base64 string: " + e.Message);
                return "";
            }
            finally
            {
                // As in GetPDString, the caller's context array is cleaned too, so it has to be
                // rebuilt for each call.
                DPUtils.CleanBytes(context);
                DPUtils.CleanBytes(raw_data);
            }
        }

     }
}
