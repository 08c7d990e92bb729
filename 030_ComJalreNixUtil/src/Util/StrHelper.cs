/*
 * Collects static string, list and byte-array helpers, most of them extension methods: case-aware
 * replacement with three interchangeable algorithms, line-break normalization and splitting,
 * separated-list conversion with optional trimming, invariant-culture round-trips between strings
 * and long, bool, DateTime and TimeSpan that log and fall back to a caller default, hex and Base64
 * encoding, and length-bounded truncation for logs and file names. Helpers feed one another:
 * SplitAtLinebreaks normalizes and then calls StringToColl, which uses _TrimFilter when trimming
 * is asked for, and the list and dictionary truncators join first and then call Truncate.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Util {
    public class StringPair {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// an extension to System.StringHelper
    /// 2009-10-08: extended beyond paths
    /// </summary>
    public static class StrHelper {
        /// <summary>
        /// Same character as the default separator of the prefix helpers below.
        /// </summary>
        public const char SEPARATOR_CHAR = ':';

        /// <summary>
        /// A null or empty input yields ifnull; a whitespace-only input trims to an empty string,
        /// not to ifnull.
        /// </summary>
        public static string GetTrimmed(this string maybenull, string ifnull = "") {
            return string.IsNullOrEmpty(maybenull) ? ifnull : maybenull.Trim();
        }

        /// <summary>
        /// The length check keeps Substring from throwing when start is longer than the rest;
        /// example: "abcdef", offset 2, start "cd" returns true.
        /// </summary>
        public static bool StartsWith(string s, int s_offset, string start) {
            if (start.Length > s.Length - s_offset) {
                return false;
            }
            return s.Substring(s_offset).StartsWith(start);
        }

        /// <summary>
        /// Checks if a string s contains a substring substr, using the given comparison
        /// </summary>
        /// <param name="s">given string, may be empty or null</param>
        /// <param name="substr">An empty string ("") is always contained in the string s, even if it is empty or null</param>
        /// <returns>true if s contains substr</returns>
        public static bool Contains(string s, string substr, StringComparison comp = StringComparison.Ordinal) {
            if (string.IsNullOrEmpty(substr)) {
                return true;
            }
            if (string.IsNullOrEmpty(s)) {
                return false;
            }
            // Uses the given comparison, unlike the instance string.Contains used elsewhere in
            // this class, which is always ordinal.
            return (s.IndexOf(substr, comp) >= 0);
        }

        /// <summary>
        /// Returns a new string in which all occurrences of a specified string in the current instance are replaced  
        /// with another specified string according the type of search to use for the specified string.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        /// <param name="comparisonType"></param>
        /// <returns></returns>
        public static string ReplaceEx(this string input, string oldValue, string newValue, StringComparison comparisonType) {
            if (input == null) { return null; }
            if (string.IsNullOrEmpty(oldValue)) { return input; }
            // Ordinal matching is exactly what String.Replace does, so the custom loop is skipped.
            if (comparisonType == StringComparison.Ordinal) {
                return input.Replace(oldValue, newValue);
            }

            // Returning early when there is no match avoids building a new string.
            if (input.IndexOf(oldValue, comparisonType) < 0) {
                return input;
            }

            return ReplaceEx0(input, oldValue, newValue, comparisonType);
        }

        /// <summary>
        /// Applies the same guards as ReplaceEx and then picks an algorithm by impl: 0 for
        /// ReplaceEx0, 1 for ReplaceWithStringComparison, and any other value for ReplaceEx2.
        /// </summary>
        public static string Replace4UnitTest(int impl, string input, string oldValue, string newValue, StringComparison comparisonType) {
            if (input == null) { return null; }
            if (string.IsNullOrEmpty(oldValue)) { return input; }
            if (comparisonType == StringComparison.Ordinal) {
                return input.Replace(oldValue, newValue);
            }

            if (input.IndexOf(oldValue, comparisonType) < 0) {
                return input;
            }

            if (impl == 0) {
                return ReplaceEx0(input, oldValue, newValue, comparisonType);
            } else if (impl == 1) {
                return ReplaceWithStringComparison(input, oldValue, newValue, comparisonType);
            } else { // impl == 2
                return ReplaceEx2(input, oldValue, newValue);
            }
        }

        /// <summary>
        /// Copies the text between matches and the replacement into a StringBuilder, resuming each
        /// search after the previous match. Example: "aXbx" with "x" to "-" under OrdinalIgnoreCase
        /// finds index 1 and then 3, giving "a-b-".
        /// </summary>
        private static string ReplaceEx0(string s, string oldValue, string newValue, StringComparison comparisonType) {
            // performance optimized code

            var sb = new StringBuilder(Math.Min(4096, s.Length));
            int previousIndex = 0;
            while (true) {
                int index = s.IndexOf(oldValue, previousIndex, comparisonType);
                if (index < 0) {
                    break;
                }

                sb.Append(s, previousIndex, index - previousIndex);
                sb.Append(newValue);
                // Resuming after the whole match means a replacement is never matched again and
                // overlapping matches are not counted.
                index += oldValue.Length;

                previousIndex = index;
            }

            // Appends the tail after the last match, or the whole string when nothing matched.
            sb.Append(s, previousIndex, s.Length - previousIndex);

            return sb.ToString();
        }

        private static string ReplaceWithStringComparison(string input, string search, string replace, StringComparison comparison) {
            StringBuilder result = new StringBuilder();
            int pos = 0;
            // The body advances index past the match before the loop step searches again, so
            // scanning continues right after each replacement.
            for (int index = input.IndexOf(search, comparison); index != -1; index = input.IndexOf(search, index, comparison)) {
                result.Append(input.Substring(pos, index - pos));
                result.Append(replace);
                index += search.Length;
                pos = index;
            }
            result.Append(input.Substring(pos));
            return result.ToString();
        }

        /// <summary>
        /// Ignores any StringComparison and matches upper-cased copies of the input and pattern,
        /// while copying characters from the original so its casing is kept outside the matches.
        /// </summary>
        private static string ReplaceEx2(string original, string pattern, string replacement) {
            int bg = 0;

            int count, bg2;

            int lp = pattern.Length;
            int ld;
            //for speed we use a new buffer
            //we assume that we need grow max by ld
            //instead we search pattern as input and override it all the way
            string str = original.ToUpper();
            string pat = pattern.ToUpper();
            // Upper bound for growth: the most matches that fit times the growth per match, and
            // never below zero. Example: length 10, pattern 2, replacement 5 gives 5 * 3 = 15
            // spare chars.
            ld = original.Length / pattern.Length * (replacement.Length - pattern.Length);

            char[] chars = new char[original.Length + Math.Max(0, ld)];

            // From here ld is reused as the write position in chars, starting at zero.
            for (count = bg, bg2 = bg, ld = bg; ((count = str.IndexOf(pat, bg2)) != -1); bg2 = count + lp) {
                for (int a = bg2; a < count; ++a) { chars[ld++] = original[a]; }
                for (int a = 0; a < replacement.Length; ++a) { chars[ld++] = replacement[a]; }
            }
            // bg2 stays zero only if no match was found, so the original is returned as it stands.
            if (bg2 == 0) { return original; }
            for (int a = bg2; a < original.Length; ++a) { chars[ld++] = original[a]; }
            return new string(chars, 0, ld);

        }

        public static string RemoveLineBreaks(string s) {
            return RemoveLinebreaks(s, " ");
        }

        /// <summary>
        /// "\r\n" is replaced first so that a Windows line break becomes one replacement and not
        /// two.
        /// </summary>
        public static string RemoveLinebreaks(string s, string replacement = "#") {
            return s.Replace("\r\n", replacement).Replace("\n", replacement).Replace("\r", replacement);
        }

        /// <summary>
        /// Converts "\r\n" before lone "\r", so "a\r\nb\rc" becomes "a\nb\nc".
        /// </summary>
        public static string NormalizeLinebreaks(string s) {
            return s.Replace("\r\n", "\n").Replace("\r", "\n");
        }

        /// <summary>
        /// Normalizing first lets one '\n' split handle all three line-break styles.
        /// </summary>
        public static string[] SplitAtLinebreaks(this string s, bool trim = false, string empty = null) {
            s = NormalizeLinebreaks(s);
            return StringToColl(s, '\n', trim, empty).ToArray();
        }

        /// <summary>
        /// Linear scan; comparison is ordinal and ignores case by default, so "ABC" is not added
        /// when "abc" is already there.
        /// </summary>
        public static bool AddIfNew(this List<string> list, string entry, bool caseSensitive = false) {
            StringComparison comp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (string i in list) {
                if (i.Equals(entry, comp)) {
                    return false;
                }
            }
            list.Add(entry);
            return true;
        }

        /// <summary>
        /// Matches are collected first because removing from a list while enumerating it throws.
        /// Each collected item removes one equal entry, so the returned count matches the number of
        /// entries removed.
        /// </summary>
        public static int RemoveAllContained(this List<string> list, string entry, bool caseSensitive = false) {
            StringComparison comp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            List<string> kill = new List<string>();
            foreach (string i in list) {
                if (i.Equals(entry, comp)) {
                    kill.Add(i);
                }
            }
            foreach (string k in kill) {
                list.Remove(k);
            }
            return kill.Count;
        }

        /// <summary>
        /// Returns the stored spelling of the match, or an empty string, never null, when nothing
        /// matches.
        /// </summary>
        public static string FindContained(IEnumerable<string> list, string entry, bool caseSensitive = false) {
            StringComparison comp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (string i in list) {
                if (i.Equals(entry, comp)) {
                    return i;
                }
            }
            return "";
        }

        /// <summary>
        /// Null entries are always skipped and empty entries are wrapped unless noEmpty is set;
        /// returns how many entries were changed.
        /// </summary>
        public static int AddPrefix(this List<string> list, string praefix, string postfix, bool noEmpty = false) {
            int c = 0;
            for (int i = 0; i < list.Count; i++) {
                string s = list[i];
                if (s != null) {
                    if (!noEmpty || !string.IsNullOrEmpty(s)) {
                        list[i] = praefix + s + postfix;
                        c++;
                    }
                }
            }
            return c;
        }

        /// <summary>
        /// Null becomes an empty string; with the defaults, "1,5" becomes "1.5".
        /// </summary>
        public static string FixString(string s, char wrong = ',', char fix = '.') {
            if (s == null) {
                return string.Empty;
            }
            return s.Replace(wrong, fix);
        }

        /// <summary>
        /// Enumerates coll twice: once to size the list and once to convert it.
        /// </summary>
        public static IEnumerable<string> FixStringColl(IEnumerable<string> coll, char wrong = ',', char fix = '.') {
            List<string> list = new List<string>(coll.Count());
            foreach (string s in coll) {
                string f = FixString(s, wrong, fix);
                list.Add(f);
            }
            return list;
        }

        /// <summary>
        /// With fixit, every item has its 'wrong' character replaced before joining. Example with
        /// the char overload's defaults: items "a,b" and "c" give "a.b,c", so the separator stays
        /// unambiguous.
        /// </summary>
        public static string CollToString(IEnumerable<string> coll, string separator, bool fixit = false, char wrong = ',', char fix = '.') {
            if (fixit) {
                coll = FixStringColl(coll, wrong, fix);
            }
            string joined = String.Join(separator, coll);
            return joined;
        }

        public static string CollToString(IEnumerable<string> coll, char separator = ',', bool fixit = false, char wrong = ',', char fix = '.') {
            if (fixit) {
                coll = FixStringColl(coll, wrong, fix);
            }
            string joined = String.Join("" + separator, coll);
            return joined;
        }

        /// <summary>
        /// With a non-null empty, items are trimmed and blank ones become that placeholder, keeping
        /// positions; with null, blank items are dropped. Either way the result is a materialized
        /// list.
        /// </summary>
        static IEnumerable<string> _TrimFilter(IEnumerable<string> coll, string empty = null) {
            if (empty != null) {
                return coll.Select(s => s.Trim()).Select(t => string.IsNullOrEmpty(t) ? empty : t).ToList();
            }
            return coll.Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        /// <summary>
        /// ordered true keeps every position, with "" marking blanks; false drops blanks.
        /// </summary>
        public static IEnumerable<string> TrimFilter(this IEnumerable<string> coll, bool ordered) {
            return ordered ? _TrimFilter(coll, "") : _TrimFilter(coll, null);
        }

        /// <summary>
        /// Convert a separated string to a string list
        /// </summary>
        /// <param name="str">the separated string to split</param>
        /// <param name="trim">flag to toggle removal of leading and trailing spaces from the list's items</param>
        /// <param name="empty">a string representing empty entries (for positional care)</param>
        /// <returns>a list containing all separated items</returns>
        public static IEnumerable<string> StringToColl(this string str, string separator, bool trim = false, string empty = null) {
            // Empty entries are kept by the split and are filtered only when trim is requested.
            // Example: "a, ,b" with trim gives ["a","b"], or ["a","","b"] when empty is "".
            string[] tmp = str.Split(new string[] { separator }, StringSplitOptions.None);
            if (trim) {
                return _TrimFilter(tmp, empty);
            }
            return tmp;
        }

        /// <summary>
        /// Convert a comma separated string to a string list
        /// </summary>
        /// <param name="str">the comma separated string to split</param>
        /// <param name="trim">flag to toggle removal of leading and trailing spaces from the list's items</param>
        /// <param name="empty">a string representing empty entries (for positional care)</param>
        /// <returns>a list containing all comma separated items</returns>
        public static IEnumerable<string> StringToColl(this string str, char separator = ',', bool trim = false, string empty = null) {
            // Same splitting rules as the string-separator overload, on a single character.
            string[] tmp = str.Split(separator);
            if (trim) {
                return _TrimFilter(tmp, empty);
            }
            return tmp;
        }

        /// <summary>
        /// A null or empty value returns Default without logging; other input is trimmed before
        /// conversion. Example: " 42 " gives 42, while "4x" is logged with its context and returns
        /// Default.
        /// </summary>
        public static long StringToLong(string Value, long Default, string dbgContext) {
            if (!string.IsNullOrEmpty(Value)) {
                string value = Value.Trim();
                try {
                    return System.Convert.ToInt64(value);
                } catch (Exception e) {
                    string ctxt = string.IsNullOrEmpty(dbgContext) ? "" : string.Format("at '{0}' ", dbgContext);
                    Log.Util.ErrorFormat(e, "Failed to interpret value '{0}' {1}to Int64 - returning default: {2}", value, ctxt, Default);
                }
            }
            return Default;
        }

        public static string LongToString(long Value) {
            return System.Convert.ToString(Value);
        }

        public static bool StringToBool(string Value, bool Default, string dbgContext) {
            // Which strings count as valid is decided by BoolOption; any value it cannot interpret
            // is logged as a warning and gives Default.
            BoolOption conv = BoolOption.Create(Value);
            if (conv.HasValue) {
                return conv.Value;
            }
            string ctxt = string.IsNullOrEmpty(dbgContext) ? "" : string.Format("at '{0}' ", dbgContext);
            Log.Util.WarnFormat("Failed to interpret value '{0}' {1}to bool - returning default {2}", Value, ctxt, Default);
            return Default;
        }

        /// <summary>
        /// Writes "1" or "0" rather than "True" or "False".
        /// </summary>
        public static string BoolToString(bool Value) {
            return Value ? "1" : "0";
        }

        public static DateTime StringToDateTime(string Value, DateTime Default, string dbgContext) {
            DateTime dt;
            // AssumeUniversal treats input without a zone as UTC and AdjustToUniversal returns a
            // value of Kind Utc; the white-space flags allow padding around and inside the text.
            DateTimeStyles cfg = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AssumeUniversal;
            // Tries the exact "u" pattern first and falls back to a general invariant-culture
            // parse only if that fails.
            bool pok = DateTime.TryParseExact(Value, "u", DateTimeFormatInfo.InvariantInfo, cfg, out dt);
            if (!pok) {
                // backwards compatibility for "yyyy-MM-dd HH:mm:ssZ"
                pok = DateTime.TryParse(Value, DateTimeFormatInfo.InvariantInfo, cfg, out dt);
            }
            if (pok) {
                return dt;
            }
            string ctxt = string.IsNullOrEmpty(dbgContext) ? "" : string.Format("at '{0}' ", dbgContext);
            Log.Util.ErrorFormat("Failed to interpret value '{0}' {1}to DateTime - returning default: {2}", Value, ctxt, Default);
            return Default;
        }

        /// <summary>
        /// The "u" format appends Z without converting the value, so a local time is written as if
        /// it were UTC.
        /// </summary>
        public static string DateTimeToString(DateTime Value) {
            return Value.ToString("u", DateTimeFormatInfo.InvariantInfo);
        }

        public static TimeSpan StringToTimeSpan(string Value, TimeSpan Default, string dbgContext) {
            TimeSpan ts;
            // "c" is the invariant constant format, so "1.02:03:04" parses to 1 day, 2 hours, 3
            // minutes and 4 seconds.
            bool pok = TimeSpan.TryParseExact(Value, "c", DateTimeFormatInfo.InvariantInfo, out ts);
            if (pok) {
                return ts;
            }
            string ctxt = string.IsNullOrEmpty(dbgContext) ? "" : string.Format("at '{0}' ", dbgContext);
            Log.Util.ErrorFormat("Failed to interpret value '{0}' {1}to TimeSpan - returning default: {2}", Value, ctxt, Default);
            return Default;
        }

        /// <summary>
        /// Uses the same "c" format that StringToTimeSpan parses, so values round-trip.
        /// </summary>
        public static string TimeSpanToString(TimeSpan Value) {
            return Value.ToString("c", DateTimeFormatInfo.InvariantInfo);
        }

        public static string Date2FileVersion(this DateTime date) {
            string ds = date.ToString("yyyyMMdd'T'HHmmss", DateTimeFormatInfo.InvariantInfo);
            // Only a value of Kind Utc gets the "Z" suffix; Local and Unspecified values are
            // written without a zone marker.
            if (date.Kind == DateTimeKind.Utc) {
                return ds + "Z";
            }
            return ds;
        }

        /// <summary>
        /// Every separated part of pattern must appear somewhere in value, in any order. Example:
        /// "Hello World" with "wor hel", not case-sensitive, matches; an empty pattern matches
        /// everything, including a null value.
        /// </summary>
        public static bool MatchesMultiPattern(this string value, string pattern, bool casesensitive = true, char separator = ' ') {
            if (string.IsNullOrEmpty(pattern)) {
                return true;
            }
            if (string.IsNullOrEmpty(value)) {
                return false;
            }
            string value_c = casesensitive ? value : value.ToLowerInvariant();
            // Splitting with trim set drops blank parts, so repeated separators add no empty
            // pattern.
            IEnumerable<string> patterns = StringToColl(casesensitive ? pattern : pattern.ToLowerInvariant(), separator, true);
            foreach (string p in patterns) {
                if (!value_c.Contains(p)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A single substring test; an empty pattern matches everything, while an empty value
        /// matches only an empty pattern.
        /// </summary>
        public static bool MatchesPattern(string value, string pattern, bool casesensitive = true) {
            if (string.IsNullOrEmpty(pattern)) {
                return true;
            }
            if (string.IsNullOrEmpty(value)) {
                return false;
            }
            string value_c = casesensitive ? value : value.ToLowerInvariant();
            string pattern_c = casesensitive ? pattern : pattern.ToLowerInvariant();
            return value_c.Contains(pattern_c);
        }


        public static bool ArraysEqual(byte[] bytes1, byte[] bytes2) {
            // Two null arrays count as not equal.
            if (bytes1 == null || bytes2 == null) {
                return false;
            }
            // The same reference is equal without comparing any bytes.
            if (bytes1 == bytes2) {
                return true;
            }
            if (bytes1.Length != bytes2.Length) {
                return false;
            }
            for (long f = 0; f < bytes1.Length; f++) {
                if (bytes1[f] != bytes2[f]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies src into dest starting at offset, cutting it to the room left, and returns the
        /// number of bytes copied. Example: dest of 5 bytes, offset 3, src of 4 bytes copies 2
        /// bytes.
        /// </summary>
        public static int ArrayReplace(byte[] src, byte[] dest, int offset = 0) {
            if (dest.Length < offset) {
                return 0;
            }
            int len = Math.Min(src.Length, dest.Length - offset);
            for (int f = 0; f < len; f++) {
                dest[offset + f] = src[f];
            }
            return len;
        }

        public static byte[] ArrayExcerpt(this byte[] src, int offset, int len) {
            // An over-long request triggers a debug assertion and is then cut back to the bytes
            // that remain after offset.
            if (offset + len > src.Length) {
                Log.Util.DbgAssert(false, "Invalid source length in StrHelper.ArrayExcerpt");
                len = src.Length - offset;
            }
            byte[] dest = new byte[len];
            for (int f = 0; f < len; f++) {
                dest[f] = src[offset + f];
            }
            return dest;
        }

        // see also http://stackoverflow.com/questions/11872306/hex-string-to-byte-array-in-c-sharp
        // see http://stackoverflow.com/questions/325932/how-to-properly-convert-an-array-of-bytes-into-its-hex-string-representation-i
        public static string EncodeToHex(byte[] bytes, char separator = '\0', bool uppercase = false) {
            // -1 makes the other overload encode the whole array.
            return EncodeToHex(bytes, -1, separator, uppercase);
        }

        /// <summary>
        /// A negative or too-large maxlen encodes every byte; a separator of '\0' means no
        /// separator.
        /// </summary>
        public static string EncodeToHex(byte[] bytes, int maxlen, char separator = '\0', bool uppercase = false) {
            if (maxlen < 0 || maxlen > bytes.Length) {
                maxlen = bytes.Length;
            }
            // Chosen so that nibble 10 maps to 'a' or 'A' when added.
            int alpha = uppercase ? 'A' - 10 : 'a' - 10;
            bool sep = separator != '\0';
            int shift = sep ? 3 : 2;
            // Two chars per byte plus one separator between neighbors. Example: {0x1F, 0xA0} with
            // '-' needs 5 chars and gives "1f-a0".
            char[] result = new char[2 * maxlen + (sep && maxlen > 0 ? maxlen - 1 : 0)];
            for (int i = 0; i < maxlen; i++) {
                if (sep && i > 0) {
                    // With a separator each byte occupies 3 slots, so the separator goes just
                    // before the byte's first digit.
                    result[i * shift - 1] = separator;
                }
                {
                    int nibble = bytes[i] >> 4;
                    result[i * shift + 0] = (char)(nibble > 9 ? nibble + alpha : nibble + '0');
                }
                {
                    int nibble = bytes[i] & 0x0f;
                    result[i * shift + 1] = (char)(nibble > 9 ? nibble + alpha : nibble + '0');
                }
            }
            return new String(result);
        }

        /// <summary>
        /// Separators are removed first, then the text is read two hex digits per byte.
        /// </summary>
        public static byte[] DecodeFromHex(string data, char separator = '\0') {
            if (separator != '\0') {
                data = data.Replace(new string(separator, 1), string.Empty);
            }
            int step = 2;
            // An odd trailing digit is ignored, because the length is rounded down to whole pairs.
            int length = data.Length / step;
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++) {
                bytes[i] = Convert.ToByte(data.Substring(i * step, 2), 16);
            }
            return bytes;
        }

        public static string EncodeToBase64(byte[] data) {
            return Convert.ToBase64String(data);
        }

        public static byte[] DecodeFromBase64(string data) {
            return Convert.FromBase64String(data);
        }

        /// <summary>
        /// Removes invalid file-name characters, dots and spaces, then hard-cuts the result to
        /// maxlen. Example: "my file.txt" becomes "myfiletxt".
        /// </summary>
        public static string AsBeautifiedFilename(string text, int maxlen = 40) {
            char[] toDelete = Path.GetInvalidFileNameChars();
            char[] t0 = { '.', ' ' };
            toDelete = toDelete.Union(t0).ToArray();
            StringBuilder builder = new StringBuilder(text.Length);
            bool deleted = false;
            for (int i = 0; i < text.Length; ++i) {
                char c = text[i];
                if (toDelete.Contains(c)) {
                    deleted = true;
                } else {
                    builder.Append(c);
                }
            }
            // The builder result is used only when a character was removed; otherwise the original
            // text is kept.
            if (deleted) {
                text = builder.ToString();
            }
            // An empty marker makes Truncate cut without any ellipsis.
            return Truncate(text, maxlen, "", 3);
        }

        /// <summary>
        /// Text that fits is returned unchanged; longer text is cut and trailing whitespace
        /// trimmed, so the result can be shorter than maxlen.
        /// </summary>
        public static string Truncate(this string text, int maxlen, string substr = "...", int minSub = 3) {
            if (text.Length <= maxlen) {
                return text;
            }
            int omit = substr.Length;
            // The marker is used only when maxlen leaves more than minSub characters beside it.
            // Example: "Hello World!" with maxlen 8 gives "Hello..."; with maxlen 5 (not above 3 +
            // 3) it gives "Hello".
            if (omit > 0 && maxlen > minSub + omit) {
                return text.Substring(0, maxlen - omit).TrimEnd() + substr;
            }
            return text.Substring(0, maxlen).TrimEnd();
        }

        /// <summary>
        /// Mirrors Truncate but keeps the end of the text. Example: "Hello World!" with maxlen 8
        /// skips 4 chars, then 3 more for the marker, giving "...orld!".
        /// </summary>
        public static string TruncateFront(string text, int maxlen, string substr = "...", int minSub = 3) {
            if (text.Length <= maxlen) {
                return text;
            }
            int omit = substr.Length;
            int skip = text.Length - maxlen; // = Offset
            if (omit > 0 && maxlen > minSub + omit) {
                return substr + text.Substring(skip + omit).TrimStart();
            }
            return text.Substring(skip).TrimStart();
        }

        /// <summary>
        /// Pads or shortens text to exactly len characters. Example: "abc" with len 6 becomes "abc
        /// "; longer text is first truncated with "...", then padded back if trimming shortened it.
        /// </summary>
        public static string LevelLength(string text, int len, char filler = ' ') {
            string level = Truncate(text, len);
            if (level.Length < len) {
                level = level + new string(filler, len - level.Length);
            }
            return level;
        }

        public static string AsLogList(string separator, params object[] args) {
            return _AsLogListImpl(separator, args);
        }

        public static string AsLogList(this IEnumerable<object> list, string separator = ", ") {
            return _AsLogListImpl(separator, list);
        }

        /// <summary>
        /// Null items and items whose trimmed ToString is empty are left out, so the output never
        /// has doubled separators.
        /// </summary>
        private static string _AsLogListImpl(string separator, IEnumerable<object> list) {
            List<string> ns = new List<string>();
            foreach (object o in list) {
                if (o != null) {
                    string s = o.ToString().Trim();
                    if (!string.IsNullOrEmpty(s)) {
                        ns.Add(s);
                    }
                }
            }
            string values = string.Join(separator, ns);
            return values;
        }

        public static string TruncateListToString(IEnumerable<string> list, int maxnum, string separator = ",", string substr = "...") {
            string txl;
            // Counts the sequence and then copies it to an array, so the sequence is enumerated
            // more than once. Example: ["a","b","c"] with maxnum 2 gives "a,b,...".
            if (list.Count() > maxnum) {
                txl = string.Join(separator, list.ToArray(), 0, maxnum);
                txl = txl + separator + substr;
            } else {
                txl = string.Join(separator, list);
            }
            return txl;
        }

        /// <summary>
        /// Joins the whole list and then cuts by characters, not by item count.
        /// </summary>
        public static string TruncateListToShortString(this IEnumerable<string> list, int maxlen, string separator = ",", string substr = "...", int minSub = 3) {
            return Truncate(string.Join(separator, list), maxlen, substr);
        }

        /// <summary>
        /// Pairs appear in the dictionary's enumeration order before the joined text is truncated.
        /// </summary>
        public static string TruncateDictToShortString(IDictionary dict, int maxlen, string separator = ",", string substr = "...", int minSub = 3) {
            List<string> list = new List<string>();
            foreach (object key in dict.Keys) {
                string pair = string.Format("{0}={1}", key, dict[key]); // no " " to emphasize missing separator
                list.Add(pair);
            }
            return TruncateListToShortString(list, maxlen, separator, substr, minSub);
        }

        public static string TruncateDictToShortString<T, Q>(Dictionary<T, Q> dict, int maxlen, string separator = ",", string substr = "...", int minSub = 3) {
            List<string> list = new List<string>();
            foreach (T key in dict.Keys) {
                string pair = string.Format("{0}={1}", key, dict[key]); // no " " to emphasize missing separator
                list.Add(pair);
            }
            return TruncateListToShortString(list, maxlen, separator, substr, minSub);
        }

        public static string TruncateUrl(this string url, string route) {
            string scheme = "://";
            int idx = url.IndexOf(scheme);
            int rdx = url.IndexOf(route);
            // If either the scheme or the route is missing, or sits at index 0, the url is
            // returned unchanged.
            if (idx > 0 && rdx > 0) {
                url = url.Substring(0, idx + scheme.Length) + "..." + url.Substring(rdx + route.Length);
            }
            return url;
        }

        /// <summary>
        /// A null key gives an empty string and a null prefix leaves the key as it is, but an empty
        /// prefix still adds the separator: "" and "k" give ":k".
        /// </summary>
        public static string SetPrefix(this string key, string prefix, char separator = ':') {
            if (key == null) {
                return "";
            }
            if (prefix == null) {
                return key;
            }
            return prefix + separator + key;
        }

        /// <summary>
        /// Also returns the key as it is when the separator is null or empty.
        /// </summary>
        public static string SetPrefix(this string key, string prefix, string separator) {
            if (key == null) {
                return "";
            }
            if ((prefix == null) || string.IsNullOrEmpty(separator)) {
                return key;
            }
            return prefix + separator + key;
        }

        /// <summary>
        /// With no separator in the key, the whole key is returned as its prefix.
        /// </summary>
        public static string GetPrefix(this string key, char separator = ':') {
            return CheckPrefix(key, separator)[0];
        }

        /// <summary>
        /// Keeps everything after the first separator, so "a:b:c" becomes "b:c"; a key without a
        /// separator is returned unchanged.
        /// </summary>
        public static string RemovePrefix(this string key, char separator = ':') {
            string[] tmp = CheckPrefix(key, separator);
            if (tmp.Length < 2) {
                return key;
            }
            return tmp[1];
        }

        /// <summary>
        /// Splits at the first separator only, giving one or two parts.
        /// </summary>
        public static string[] CheckPrefix(this string key, char separator = ':') {
            char[] sep = { separator };
            return key.Split(sep, 2);
        }

        /// <summary>
        /// A null key is treated as empty and gives [""]; both parts are trimmed, so " a : b "
        /// gives ["a","b"].
        /// </summary>
        public static string[] CheckPrefixTrimmed(string key, char separator = ':') {
            char[] sep = { separator };
            key = GetTrimmed(key);
            string[] tmp = key.Split(sep, 2);
            if (tmp.Length > 1) {
                return new string[] { GetTrimmed(tmp[0]), GetTrimmed(tmp[1]) };
            }
            return new string[] { GetTrimmed(tmp[0]) };
        }

        /// <summary>
        /// Returns [user, domain] in both styles. '@' is checked before '\', so a string containing
        /// both is read as user@domain.
        /// </summary>
        public static string[] GetWinUserDomain(this string domainuser) {
            if (string.IsNullOrEmpty(domainuser)) {
                return new string[] { "", "" };
            }

            if (domainuser.Contains("@")) {
                // UPN style
                string[] upn = domainuser.Split(new char[] { '@' }, 2);
                if (upn.Length == 2) {
                    return upn;
                }
                return new string[] { upn[0], "" };
            }

            if (domainuser.Contains("\\")) {
                // Logon style
                string[] dlu = domainuser.Split(new char[] { '\\' }, 2);
                if (dlu.Length == 2) {
                    // Logon style puts the domain first, so the parts are swapped into [user,
                    // domain].
                    return new string[] { dlu[1], dlu[0] };
                }
                return new string[] { "", dlu[0] };
            }
            // A plain name has no domain.
            return new string[] { domainuser, "" };
        }

        public static string GetWinUsername(this string domainuser) {
            return GetWinUserDomain(domainuser)[0];
        }

        public static string GetWinDomain(this string domainuser) {
            return GetWinUserDomain(domainuser)[1];
        }

        public static string GetWinLogonName(string user, string domain) {
            if (string.IsNullOrEmpty(domain)) {
                return user;
            }
            return domain + "\\" + user;
        }

        public static string GetWinUPN(string user, string domain) {
            if (string.IsNullOrEmpty(domain)) {
                return user;
            }
            return user + "@" + domain;
        }

        public static string GetWinUPN(string domainuser) {
            if (string.IsNullOrEmpty(domainuser) || !domainuser.Contains("\\")) {
                return domainuser;
            }
            string[] du = GetWinUserDomain(domainuser);
            return GetWinUPN(du[0], du[1]);
        }
    }
}
