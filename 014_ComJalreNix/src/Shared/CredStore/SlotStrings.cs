/*
 * Holds the target-name prefixes that mark credential slots, and the XOR helpers applied to stored
 * blobs. PRAEFIX_CREDSTORE_CURR names the slot new entries are written to. Both Merge overloads
 * change the given array in place and clamp offset and length to the array, so out-of-range values
 * shrink the range instead of throwing.
 */
using System;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Shared.CredStore
{
	internal static class SlotStrings
	{
		public static readonly char PRAEFIX_CREDSTORE_SEPARATOR = ':';
		public static readonly string PRAEFIX_CREDSTORE_FILTER = "*";
		public static readonly string PRAEFIX_CREDSTORE = "DALVIREN";
		public static readonly string PRAEFIX_CREDSTORE0 = "DALVIREN0";
		public static readonly string PRAEFIX_CREDSTOREX = "ASRX"; // unused
		public static readonly string PRAEFIX_CREDSTORE_CURR = PRAEFIX_CREDSTORE0;
		public static readonly string PRAEFIX_CREDSTOREY = "ASRY";
		public static readonly string PRAEFIX_CREDSTOREV = "ASRV";

		public static bool IsCREDSTOREY(string key) => key.GetPrefix(PRAEFIX_CREDSTORE_SEPARATOR).Equals(PRAEFIX_CREDSTOREY, StringComparison.OrdinalIgnoreCase);

		public static bool IsCREDSTOREV(string key) => key.GetPrefix(PRAEFIX_CREDSTORE_SEPARATOR).Equals(PRAEFIX_CREDSTOREV, StringComparison.OrdinalIgnoreCase);

		private static byte Merge(byte b, int idx)
		{
			byte[] tab = { 0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00, };
			// Each byte is XORed with the table entry for its position modulo 16, so applying
			// Merge twice restores the original bytes.
			return (byte)(b ^ tab[idx % 16]);
		}

		internal static void Merge(byte[] stream, int offset = 0, int len = 0)
		{
			if (offset < 0) offset = 0;
			if (offset > stream.Length) offset = stream.Length;
			// A len of zero or less, or one reaching past the end, means up to the end: for a
			// 10-byte array with offset 4, a len of 0 or 9 both become 6.
			if (len <= 0 || len > stream.Length - offset) len = stream.Length - offset;
			for (int i = 0; i < len; i++)
			{
				// The table position counts from the offset, not from the start of the array.
				stream[i + offset] = Merge(stream[i + offset], i);
			}
		}

		internal static void Merge(byte[] stream1, byte[] stream2, int offset = 0, int len = 0)
		{
			// A null or empty second array leaves the first unchanged.
			if (stream2 == null || stream2.Length == 0) return;
			if (offset < 0) offset = 0;
			if (offset > stream1.Length) offset = stream1.Length;
			if (len <= 0 || len > stream1.Length - offset) len = stream1.Length - offset;

			int key2len = stream2.Length;
			for (int i = offset; i < len + offset; i++)
			{
				// The key position here is the absolute index i, unlike in the one-array overload,
				// so with offset 3 the first changed byte uses stream2[3].
				stream1[i] ^= stream2[i % key2len];
			}
		}
	}
}
