using Com.JalreNix.Util.Util;
using System;

namespace Com.JalreNix.Shared.CredStore
{
    internal static class SlotStrings
    {
        public static readonly char PRAEFIX_CREDSTORE_SEPARATOR = ':';

        public static readonly string PRAEFIX_CREDSTORE_FILTER = "*";
        public static readonly string PRAEFIX_CREDSTORE = "DALVIREN";
        public static readonly string PRAEFIX_CREDSTORE0 = "DALVIREN0";
        public static readonly string PRAEFIX_CREDSTOREX = "ASRX";
        public static readonly string PRAEFIX_CREDSTORE_CURR = PRAEFIX_CREDSTORE0;
        public static readonly string PRAEFIX_CREDSTOREY = "ASRY";
        public static readonly string PRAEFIX_CREDSTOREV = "ASRV";

        /// <summary>
        /// Compares only the text before the separator, ignoring case.
        /// </summary>
        public static bool IsCREDSTOREY(string key)
        {
            return StrHelper.GetPrefix(key, PRAEFIX_CREDSTORE_SEPARATOR).Equals(PRAEFIX_CREDSTOREY, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCREDSTOREV(string key)
        {
            return StrHelper.GetPrefix(key, PRAEFIX_CREDSTORE_SEPARATOR).Equals(PRAEFIX_CREDSTOREV, StringComparison.OrdinalIgnoreCase);
        }

        static byte Merge(byte b, int idx)
        {
            var merger16 = new Byte[] {
                (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0 };

            // The table is reused cyclically every 16 bytes, e.g. index 17 uses entry 1.
            var i = idx % 16;
            var merger1 = merger16[i];
            return (byte)(b ^ merger1);
        }

        internal static void Merge(byte[] stream, int offset = 0, int len = 0)
        {
            // Out-of-range offset and len are clamped rather than rejected; a len of zero or less
            // means up to the end of the stream.
            if (offset < 0)
                offset = 0;
            if (offset > stream.Length)
                offset = stream.Length;
            if (len <= 0 || len > stream.Length - offset)
                len = stream.Length - offset;

            // xor source string and entropy (circularly reusing entropy if needed)
            for (var i = 0; i < len; ++i)
            {
                stream[i + offset] = Merge(stream[i + offset], i);
            }
        }

        internal static void Merge(byte[] stream1, byte[]stream2, int offset = 0, int len = 0)
        {
            // With no entropy, stream1 is left unchanged.
            if (stream2 == null || stream2.Length == 0)
                return;
            if (offset < 0)
                offset = 0;
            if (offset > stream1.Length)
                offset = stream1.Length;
            if (len <= 0 || len > stream1.Length - offset)
                len = stream1.Length - offset;

            var entropyLen = stream2.Length;

            // xor source string and entropy (circularly reusing entropy if needed)
            for (int i = offset; i < len + offset; ++i)
                stream1[i] = (byte)(stream1[i] ^ stream2[i % entropyLen]);
        }
    }
}
