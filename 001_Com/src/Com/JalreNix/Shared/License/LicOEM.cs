/*
 * Parses a compact text that defines OEM editions. Its first character is the line separator, the
 * first line holds the entry separator and the schema version, and each further line is one
 * edition with an ID, three limits and a name. For example, ";_1;2_10_5_100_Pro" gives schema 1
 * and edition 2 with ActionLimit 10, UserLimit 5, EndUserLimit 100 and name "Pro". Serialize
 * writes the same layout using ';' and '_'. SelectEdition looks up a parsed edition by ID.
 */
using System;
using System.Collections.Generic;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Shared.License
{
    internal class LicOEM
    {
        internal static readonly int CurrentSchema = 1;
        internal static readonly char DefaultLineSeparator = ';';
        internal static readonly char DefaultEntrySeparator = '_';

        internal int schemaVersion { get; private set; }
        internal OEMEdition[] oemEditions { get; private set; }
        internal string oemError { get; private set; }

        /// <summary>
        /// The defaults are set before parsing, and the parse result is not kept, so callers must
        /// check oemError and oemEditions. A non-numeric schema number is not caught and reaches
        /// the caller as an exception.
        /// </summary>
        internal LicOEM(string data)
        {
            oemError = "";
            schemaVersion = 0;
            oemEditions = new OEMEdition[0];
            _Parse(data);
        }

        /// <summary>
        /// A linear search that returns the first edition with a matching ID, or null when there is
        /// none.
        /// </summary>
        internal OEMEdition SelectEdition(int edition)
        {
            foreach (var osku in oemEditions)
                if (osku.ID == edition)
                    return osku;
            return null;
        }

        internal class OEMEdition
        {
            public int ID { get; private set; }
            public int ActionLimit { get; private set; }
            public int UserLimit { get; private set; }
            public int EndUserLimit { get; private set; }
            public string OEMEditionName { get; private set; }

            private OEMEdition(int id, int actionlimit, int userlimit, int enduserlimit, string edname)
            {
                ID = id;
                ActionLimit = actionlimit;
                UserLimit = userlimit;
                EndUserLimit = enduserlimit;
                OEMEditionName = edname;
            }

            public string Serialize(string separator)
            {
                var list = new List<string>();
                list.Add(ID.ToString());
                list.Add(ActionLimit.ToString());
                list.Add(UserLimit.ToString());
                list.Add(EndUserLimit.ToString());
                list.Add(OEMEditionName);
                return string.Join(separator, list);
            }

            /// <summary>
            /// The first field is the ID, and an empty ID becomes 0. A line with fewer than five
            /// fields throws IndexOutOfRangeException, a non-numeric number throws FormatException,
            /// and any extra fields are ignored.
            /// </summary>
            public static OEMEdition GetOEMEdition(string serial, char separator)
            {
                var splits = serial.Split(new char[] { separator });
                return GetOEMEdition(string.IsNullOrEmpty(splits[0]) ? 0 : int.Parse(splits[0]), splits, 1);
            }

            /// <summary>
            /// Reads four consecutive entries from start; an empty number becomes 0 and an empty
            /// name becomes "".
            /// </summary>
            public static OEMEdition GetOEMEdition(int id, string[] entries, int start = 0)
            {
                return new OEMEdition(id,
                    string.IsNullOrEmpty(entries[start]) ? 0 : int.Parse(entries[start]),
                    string.IsNullOrEmpty(entries[start + 1]) ? 0 : int.Parse(entries[start + 1]),
                    string.IsNullOrEmpty(entries[start + 2]) ? 0 : int.Parse(entries[start + 2]),
                    string.IsNullOrEmpty(entries[start + 3]) ? "" : entries[start + 3]);
            }
        }

        /// <summary>
        /// Text shorter than two characters, or with fewer than two non-empty lines, returns false
        /// without setting oemError. Because empty entries are removed, doubled line separators are
        /// skipped.
        /// </summary>
        private bool _Parse(string data)
        {
            if (string.IsNullOrEmpty(data) || (data.Length < 2))
            {
                return false;
            }
            var lsep = data[0];
            var parts = data.Split(new char[] { lsep }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return false;
            }
            var esep = _SetInfo(parts[0]);
            var edli = new List<OEMEdition>();
            for (var idx = 1; idx < parts.Length; ++idx)
            {
                try
                {
                    var part = parts[idx];
                    var edit = OEMEdition.GetOEMEdition(part, esep);
                    // An ID that is zero or negative, including an empty ID, is rejected as a
                    // parse error.
                    if (edit.ID <= 0)
                    {
                        throw new Exception("Invalid Edition ID");
                    }
                    edli.Add(edit);
                }
                catch (Exception x)
                {
                    var msg = string.Format("Parsing error in line {0} ('{1}')", idx, parts[idx]);
                    oemError = ILog.GetInnerExceptionsString(x, msg, "", true, false);
                    return false;
                }
            }

            oemEditions = edli.ToArray();
            return true;
        }

        /// <summary>
        /// Produces the header from the two default separators followed by the schema, then one
        /// line per edition. For example, schema 1 with edition 2 gives ";_1;2_10_5_100_Pro", which
        /// _Parse reads back unchanged.
        /// </summary>
        internal static string Serialize(int schema, List<OEMEdition> editions)
        {
            var lsep = new string(DefaultLineSeparator, 1);
            var esep = new string(DefaultEntrySeparator, 1);

            string l1 = string.Format("{0}{1}{2}", lsep, esep, schema);

            var lines = new List<string>();
            lines.Add(l1);
            foreach (var i in editions)
            {
                lines.Add(i.Serialize(esep));
            }
            return string.Join(lsep, lines);
        }

        /// <summary>
        /// The first character of the header is the entry separator, so a header of "_1" splits
        /// into "" and "1", which gives schema 1. A header without a second field leaves the schema
        /// at 0.
        /// </summary>
        private char _SetInfo(string data)
        {
            char esep = data[0];
            var parts = data.Split(new char[] { esep }, StringSplitOptions.None);
            schemaVersion = 0;
            if (parts.Length >= 2 && !string.IsNullOrEmpty(parts[1]))
            {
                schemaVersion = int.Parse(parts[1]);
            }
            return esep;
        }
    }
}
