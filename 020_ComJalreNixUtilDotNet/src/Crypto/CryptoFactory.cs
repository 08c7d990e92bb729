using System.Security.Cryptography;

namespace Com.JalreNix.Util.DotNet.Crypto
{
    /// <summary>
    /// Creates the crypto algorithms the product uses, so FIPS 140 mode is decided in one place.
    /// </summary>
    public static class CryptoFactory
    {
        /// <summary>
        /// Asks for FIPS 140 approved algorithms only; all that are handed out here are approved.
        /// </summary>
        public static bool FIPS140 { get; set; }

        public static RandomNumberGenerator CreateRNG()
        {
            return RandomNumberGenerator.Create();
        }

        /// <summary>
        /// managed asked for the managed implementation on .NET Framework, which is not FIPS
        /// validated; .NET has only the platform (OpenSSL/CNG) one, which serves both cases.
        /// </summary>
        public static SHA512 CreateSHA512(bool managed)
        {
            return SHA512.Create();
        }
    }
}
