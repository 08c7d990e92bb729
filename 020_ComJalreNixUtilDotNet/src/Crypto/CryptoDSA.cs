using System;
using System.Security.Cryptography;
using System.Text;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.DotNet.Crypto
{
    /// <summary>
    /// DSA signatures of texts (e.g. a licence INI). The key text is a Base64 CSP key blob (line
    /// breaks allowed): a private blob signs, a public or private blob verifies. The signature is
    /// Base64 of the DSA (SHA-1) signature of the UTF-8 bytes of the text.
    /// </summary>
    public static class CryptoDSA
    {
        /// <summary>
        /// Signature of data, or "" when the key cannot sign (e.g. a public key).
        /// </summary>
        public static string CreateSignature(string data, string keyText)
        {
            using (var dsa = _ImportKey(keyText))
            {
                if (dsa.PublicOnly)
                {
                    Log.Util.Error("DSA signing needs a private key.");
                    return string.Empty;
                }
                try
                {
                    return Convert.ToBase64String(dsa.SignData(Encoding.UTF8.GetBytes(data ?? "")));
                }
                catch (CryptographicException e)
                {
                    Log.Util.Error("DSA signing failed: " + e.Message);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// True only when signature is a valid signature of data under the key; a missing or
        /// malformed signature is false.
        /// </summary>
        public static bool CheckSignature(string data, string signature, string keyText)
        {
            if (string.IsNullOrWhiteSpace(signature)) return false;
            byte[] sig;
            try
            {
                sig = Convert.FromBase64String(signature.Trim());
            }
            catch (FormatException)
            {
                return false;
            }
            using (var dsa = _ImportKey(keyText))
            {
                try
                {
                    return dsa.VerifyData(Encoding.UTF8.GetBytes(data ?? ""), sig);
                }
                catch (CryptographicException e)
                {
                    Log.Util.Error("DSA verification failed: " + e.Message);
                    return false;
                }
            }
        }

        private static DSACryptoServiceProvider _ImportKey(string keyText)
        {
            var dsa = new DSACryptoServiceProvider();
            try
            {
                dsa.ImportCspBlob(Convert.FromBase64String(keyText.Trim()));
                return dsa;
            }
            catch
            {
                dsa.Dispose();
                throw;
            }
        }
    }
}
