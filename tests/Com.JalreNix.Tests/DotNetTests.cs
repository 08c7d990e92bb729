/*
 * Tests DSA signing of licence text, secure-string conversion and 16-byte padding, and ping on
 * loopback and on an unknown host.
 */
using System;
using System.Security.Cryptography;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Xunit;

namespace Com.JalreNix.Tests
{
    public class DotNetTests
    {
        [Fact]
        public void DsaSignatureVerifiesAndAChangedByteFails()
        {
            string priv, pub;
            // A fresh 1024-bit key pair, passed to the helpers as base64 CSP blobs, with and
            // without the private part.
            using (var dsa = new DSACryptoServiceProvider(1024))
            {
                priv = Convert.ToBase64String(dsa.ExportCspBlob(true));
                pub = Convert.ToBase64String(dsa.ExportCspBlob(false));
            }
            var sig = CryptoDSA.CreateSignature("[License]\nUsers=5\n", priv);
            Assert.True(CryptoDSA.CheckSignature("[License]\nUsers=5\n", sig, pub));
            // A signature only matches the exact text it was made for.
            Assert.False(CryptoDSA.CheckSignature("[License]\nUsers=6\n", sig, pub));
            var bytes = Convert.FromBase64String(sig);
            // Flips one bit in the signature, which must then fail.
            bytes[3] ^= 1;
            Assert.False(CryptoDSA.CheckSignature("[License]\nUsers=5\n", Convert.ToBase64String(bytes), pub));
            // Signing with a blob that has only the public key gives an empty string.
            Assert.Equal("", CryptoDSA.CreateSignature("x", pub));
        }

        [Fact]
        public void SecureStringsRoundTripAndPaddingIsRemoved()
        {
            var ss = "pässword".StringToSecureString();
            Assert.Equal("pässword", ss.SecureStringToString());
            Assert.Equal("pässword", DPUtils.BytesToSecureString(ss.SecureStringToBytes(), true).SecureStringToString());
            // Padding brings the length to a multiple of 16.
            var padded = DPUtils.AddPad16(new byte[] { 9, 8, 7 });
            Assert.Equal(0, padded.Length % 16);
            // RemovePad16 gives the index where the original bytes start, so they sit at the end;
            // with a 16-byte result that index is 13.
            Assert.Equal(new byte[] { 9, 8, 7 }, padded[DPUtils.RemovePad16(padded)..]);
            using (var item = new CItemSimple("t", "u", "p".StringToSecureString()))
                Assert.False(item.IsEmpty());
        }

        [Fact]
        public void PingAnswersOnLoopbackAndFailsForAnUnknownHost()
        {
            // The timeout is given in milliseconds.
            var ok = NetworkInfo.DoPing("127.0.0.1", 1000);
            Assert.Equal(NetworkInfo.ErrorStatus.Ok, ok.Status);
            var bad = NetworkInfo.DoPing("no-such-host.invalid", 500);
            Assert.NotEqual(NetworkInfo.ErrorStatus.Ok, bad.Status);
            // The failure message names the host that could not be reached.
            Assert.Contains("no-such-host.invalid", bad.Message);
        }
    }
}
