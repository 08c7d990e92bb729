using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Com.JalreNix.Util.Util;
using static Com.JalreNix.Util.Util.StrHelper;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.INI
{
    /// <summary>
    /// A Simple Implementation of an INT-File data model<br/>
    /// <br/>
    /// inheriting inteface<br/>
    /// Similar to .Net Platform's ConfigurationFile and Profile's GetPrivateProfileString/ProfileSectionNames<br/>
    /// <br/>
    /// In the attempt of finding a least common denominator for OS.Microsoft's Not that different concepts,
    /// this could be the better entry point:<br/>
    /// 1) All these Concepts Handle concepts of Sections, Config(Keys)-Strings and their Values<br/>
    ///  a) There are approaches that consider Sections to be objects with a hierarchic name<br/>
    ///  b) While others offer values with a core Type and a custom type<br/>
    ///   i.e. "float 1.2345"<br/>
    /// 2) The differences appear to be in IO and error handling<br/>
    /// </summary>
    public class IINI
    {
        /// <summary>
        /// Section name to key/value map; section comparison follows ignoreCase, while key maps are
        /// always case-insensitive (see _grantSection).
        /// </summary>
        protected IDictionary<string, IDictionary<string, string>> _data;

        public IINI(string name = "", bool ignoreCase = true, char comment = '\0')
        {
            Name = name;
            _comment = comment;
            _ignoreCase = ignoreCase;
            if (ignoreCase)
            {
                _data = new Dictionary<string, IDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                _data = new Dictionary<string, IDictionary<string, string>>(StringComparer.Ordinal);
            }
        }

        protected char _comment { get; set; }
        protected bool _ignoreCase { get; set; }

        /// <summary>
        /// Identity here; subclasses can override to canonicalize section and key names before
        /// every lookup and insert.
        /// </summary>
        protected virtual string _normalizeKey(string key)
        {
            return key;
        }
        protected string _internalSection(string section)
        {
            string normalKey = _normalizeKey(section);
            if (_data.ContainsKey(normalKey))
            {
                return normalKey;
            }
            // An empty string means "not found", so an actual empty section name cannot be told
            // apart from a missing one.
            return String.Empty;
        }
        protected bool _existSection(string section)
        {
            string normalKey = this._normalizeKey(section);

            return _data.ContainsKey(normalKey);
        }
        protected IDictionary<string, string> _grantSection(string section)
        {
            string normalKey = this._normalizeKey(section);

            if (_data.ContainsKey(normalKey))
            {
                return _data[normalKey];
            }
            else
            {
                // Keys are compared case-insensitively regardless of the ignoreCase constructor
                // flag.
                IDictionary<string, string> newSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _data[normalKey] = newSection;
                return newSection;
            }
        }
        protected void _addEntry(string section, string key, string value)
        {
            // Creates the section on demand and overwrites an existing value for the same key.
            _grantSection(section)[_normalizeKey(key)] = value;
            return;
        }
        protected string _internalKey(IDictionary<string, string> section, string key)
        {
            string normalKey = this._normalizeKey(key);
            if (section.ContainsKey(normalKey))
            {
                return normalKey;
            }
            else
            {
                // An empty result is the "not found" signal, so an empty-string key is reported as
                // absent by _existKey.
                return string.Empty;
            }
        }
        protected bool _existKey(IDictionary<string, string> section, string key)
        {
            return !string.IsNullOrEmpty(_internalKey(section, key));
        }
        protected string _getKeyValue(IDictionary<string, string> section, string key)
        {
            string normalKey = this._internalKey(section, key);

            if (!string.IsNullOrEmpty(normalKey))
            {
                return section[normalKey];
            }
            return string.Empty;
        }
        protected bool _removeKey(IDictionary<string, string> section, string key)
        {
            string normalKey = this._internalKey(section, key);

            if (string.IsNullOrEmpty(normalKey))
            {
                return false;
            }
            return section.Remove(normalKey);
        }

        #region IIni
        // A "raw"-String, where unknown (sub)Sections and Keys send an empty string.
        public String GetString(String Section, String Key, String Default)
        {
            string Result;
            if (this.TryGetString(Section, Key, out Result))
            {
                return Result;
            }
            return Default;
        }
        public virtual bool TryGetString(String Section, String Key, out String Value)
        {
            Value = null;
            // Checked first because _grantSection would otherwise create the section as a side
            // effect of a read.
            if (!_existSection(Section))
            {
                return false;
            }

            IDictionary<string, string> sec = _grantSection(Section);
            if (!_existKey(sec, Key))
            {
                return false;
            }

            // A present key may hold an empty string; the method then returns true with an empty
            // Value.
            Value = _getKeyValue(sec, Key);
            return true;
        }
        public virtual bool SetString(String Section, String Key, String Value)
        {
            _addEntry(Section, Key, Value);
            return true;
        }

        // An OBject, calls boxnig and unboxing, which can - on override - interpret the value
        public object GetRaw(String Section, String Key, String Default)
        {
            Object result;
            if (this.TryGetRaw(Section, Key, out result))
            {
                return result;
            }
            return Default;
        }
        public virtual bool TryGetRaw(String Section, String Key, out object Value)
        {
            Value = null;
            string Result;
            if (!this.TryGetString(Section, Key, out Result))
            {
                return false;
            }
            Value = Result;
            return true;
        }

        // Syntax defaults
        public Int64 GetLong(String Section, String Key, Int64 Default)
        {
            Int64 Result;
            if (this.TryGetLong(Section, Key, out Result))
            {
                return Result;
            }
            return Default;
        }
        public virtual bool TryGetLong(String Section, String Key, out Int64 Value)
        {
            Value = 0;
            string Result;
            if (!this.TryGetString(Section, Key, out Result))
            {
                return false;
            }
            // A present but unparsable value still returns true; the fallback 0 comes from
            // StringToLong, with "[Section]Key" passed for context.
            Value = Com.JalreNix.Util.Util.StrHelper.StringToLong(Result, 0, "[" + Section + "]" + Key);
            return true;
        }
        public virtual bool SetLong(String Section, String Key, Int64 Value)
        {
            return this.SetString(Section, Key, LongToString(Value));
        }

        public Boolean GetBool(String Section, String Key, Boolean Default = false)
        {
            Boolean result;
            if (this.TryGetBool(Section, Key, out result))
            {
                return result;
            }
            return Default;
        }
        public virtual bool TryGetBool(String Section, String Key, out Boolean Value)
        {
            Value = false;
            string Result;
            if (!this.TryGetString(Section, Key, out Result))
            {
                return false;
            }
            // As with longs, a present key returns true even when conversion falls back to false.
            Value = Com.JalreNix.Util.Util.StrHelper.StringToBool(Result, false, "[" + Section + "]" + Key);
            return true;
        }
        public virtual bool SetBool(String Section, String Key, Boolean Value)
        {
            return this.SetString(Section, Key, BoolToString(Value));
        }

        // DateTime type
        public DateTime GetDateTime(String Section, String Key, DateTime Default)
        {
            DateTime result;
            if (this.TryGetDateTime(Section, Key, out result))
            {
                return result;
            }
            return Default;
        }
        public virtual bool TryGetDateTime(String Section, String Key, out DateTime Value)
        {
            Value = new DateTime(0);
            string Result;
            if (!this.TryGetString(Section, Key, out Result))
            {
                return false;
            }

            // The fallback is the zero DateTime assigned above.
            Value = Com.JalreNix.Util.Util.StrHelper.StringToDateTime(Result, Value, "[" + Section + "]" + Key);
            return true;
        }
        public virtual bool SetDateTime(String Section, String Key, DateTime Value)
        {
            return this.SetString(Section, Key, DateTimeToString(Value));
        }

        // TimeSpan type
        public TimeSpan GetTimeSpan(String Section, String Key, TimeSpan Default)
        {
            TimeSpan Result;
            if (this.TryGetTimeSpan(Section, Key, out Result))
            {
                return Result;
            }
            return Default;
        }
        public virtual bool TryGetTimeSpan(String Section, String Key, out TimeSpan Value)
        {
            Value = new TimeSpan(0);
            string Result;
            if (!this.TryGetString(Section, Key, out Result))
            {
                return false;
            }

            Value = Com.JalreNix.Util.Util.StrHelper.StringToTimeSpan(Result, Value, "[" + Section + "]" + Key);
            return true;
        }
        public virtual bool SetTimeSpan(String Section, String Key, TimeSpan Value)
        {
            return this.SetString(Section, Key, TimeSpanToString(Value));
        }

        // Collections use space-encapsulated comma-separated Syntax
        /// <summary>retrieve colection from string.</summary>
        /// <param name="Section">Section name to read from. Not case sensitive.</param>
        /// <param name="Key">Key name to be read. 
        ///  If empty the full inital section is fetched.
        ///  Specify " " to get a list of all keys in suchj a group.
        /// </param>
        /// <returns></returns>
        /// <remarks>
        ///  *The string representing a list starts with the delimiter.
        ///  
        /// </remarks>
        public String[] GetStringCollection(String Section, String Key, bool trim = true)
        {
            string[] Result;
            // The return value is ignored; a missing key yields an empty array, not null.
            this.TryGetStringCollection(Section, Key, out Result, trim);
            return Result;
        }
        public virtual bool TryGetStringCollection(String Section, String Key, out String[] Value, bool trim = true)
        {
            Value = new string[] { };
            string Result;
            if (!this.TryGetString(Section, Key, out Result))
            {
                return false;
            }

            // Splits on ',' with optional trimming of each item.
            Value = Com.JalreNix.Util.Util.StrHelper.StringToColl(Result, ',', trim, null).ToArray();
            return true;
        }
        public virtual bool SetStringCollection(String Section, String Key, String[] values)
        {
            // Written with ',' as separator; the trailing char arguments are passed to
            // CollToString as given.
            string result = CollToString(values, ",", true, ',', '.');
            return this.SetString(Section, Key, result);
        }
        #endregion

        #region INI API
        // Methods for discovery of Sections/Keys (Number/List/Tests)
        /// <summary>
        /// Number of items in total or per section.
        /// </summary>
        /// <param name="Section">Section name to read from. Not case sensitive.
        ///  If empty the full inital section is fetched.
        ///  Specify " " to get a list of all keys in suchj a group.
        /// </param>
        /// <returns></returns>
        public virtual Int32 Size(string Section = "")
        {
            // A non-empty name counts one section; empty counts keys across all sections.
            if (!String.IsNullOrEmpty(Section))
            {
                return GetKeys(Section).Length;
            }
            Int32 res = 0;
            foreach (string sec in GetSections())
            {
                res += GetKeys(sec).Length;
            }
            return res;
        }

        /// <summary>
        /// Checks Wether the named Group exists.
        /// </summary>
        /// <param name="Section">Section name to read from. Not case sensitive.
        ///  If empty the full inital section is fetched.
        ///  Specify " " to get a list of all keys in suchj a group.
        /// </param>
        /// <returns></returns>
        public virtual Boolean ExistSection(String Section)
        {
            return _existSection(Section);
        }
        /// <summary>
        /// Checks Wether the named Value exists.
        /// </summary>
        /// <param name="Section">Section name to read from. Not case sensitive.
        ///  If empty the full inital section is fetched.
        ///  Specify " " to get a list of all keys in suchj a group.
        /// </param>
        /// <param name="Key">Key name to be read. 
        ///  If empty the full inital section is fetched.
        ///  Specify " " to get a list of all keys in suchj a group.
        /// </param>
        /// <returns></returns>
        public virtual Boolean ExistKey(String Section, String Key)
        {
            if (_existSection(Section))
            {
                IDictionary<string, string> sec = _grantSection(Section);
                return _existKey(sec, Key);
            }
            return false;
        }
        public virtual String[] GetSections()
        {
            // A snapshot copy, so callers may modify the INI while iterating the result.
            return _data.Keys.ToArray();
        }
        public virtual String[] GetKeys(String Section)
        {
            if (_existSection(Section))
            {
                IDictionary<string, string> sec = _grantSection(Section);
                return sec.Keys.ToArray();
            }
            return new string[] { };
        }

        /// <summary>
        /// Removes an Item
        /// </summary>
        /// <param name="Section">Section name to read from. Not case sensitive.
        ///  If empty the full inital section is fetched.
        ///  Specify " " to get a list of all keys in suchj a group.
        /// </param>
        /// <param name="Key">Key name to be read. 
        ///  If empty the full inital section is fetched.
        ///  Specify " " to get a list of all keys in suchj a group.
        /// </param>
        /// <returns>true if the key was found and removed.</returns>
        public virtual bool RemoveValue(String Section, String Key)
        {
            if (_existSection(Section))
            {
                IDictionary<string, string> sec = _grantSection(Section);
                if (_existKey(sec, Key))
                {
                    return _removeKey(sec, Key);
                }
            }
            return false;
        }

        #endregion INI API

        /// <summary>
        /// Serialize content of an INI-File
        /// </summary>
        /// <param name="sort">if true sections and keys are sortet alphabetically</param>
        /// <param name="trim">if true each line is trimmed before</param>
        /// <returns></returns>
        public String SerializeContents(bool sort = true, bool trim = true, string excludeSection = "")
        {
            // serialize the data set and its properties
            StringBuilder builder = new StringBuilder();

            string[] sections = GetSections();
            // 1) optionally sort by section name
            if (sort)
            {
                // Comparison follows the same case rule as the section dictionary, keeping
                // ordering consistent with lookups.
                Array.Sort(sections, delegate (string a, string b)
                {
                    return String.Compare(a, b, _ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
                });
            }

            foreach (string section in sections)
            {
                // Matched with the section case rule; the default "" excludes nothing unless a
                // section has an empty name.
                if (section.Equals(excludeSection, _ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                {
                    continue;
                }
                builder.AppendLine("[" + section + "]");

                string[] keys = GetKeys(section);

                // 2) optionally sort dependend items
                if (sort)
                {
                    Array.Sort(keys, delegate (string a, string b)
                    {
                        return String.Compare(a, b, _ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
                    });
                }

                foreach (string key in keys)
                {
                    // Empty default, so a key that vanished between GetKeys and here still writes
                    // "key=".
                    object value = GetRaw(section, key, "").ToString();

                    String svalue = SerializeObject(value);
                    if (trim)
                    {
                        // Trim removes the value's leading and trailing whitespace, which a reload
                        // would trim anyway.
                        svalue = svalue.Trim();
                    }
                    builder.AppendLine(key + "=" + svalue);
                }
            }

            return builder.ToString();
        }

        protected string SerializeObject(Object value)
        {
            return value.ToString();
        }

        /// <summary>
        /// load data set from text
        /// </summary>
        /// <param name="strData"></param>
        public void DeserializeFromString(string strData, string initialSectionDefault = "")
        {
            // Lets text with key lines before any [section] header put them into a named section.
            string section = initialSectionDefault;
            int count = 1;
            foreach (string line in Com.JalreNix.Util.Util.StrHelper.SplitAtLinebreaks(strData, false, null))
            {
                // The returned section carries state across lines, so lines must be fed in order.
                section = LoadLine(line, count++, section);
            }
        }

        /// <summary>
        /// load data from strinng (one line)
        /// </summary>
        /// <param name="line"></param>
        protected string LoadLine(String line, int lineno, string section)
        {
            // do not eat Keys!
            if (string.IsNullOrWhiteSpace(line))
            {
                // Blank lines keep the current section; only headers change it.
                return section;
            }

            // an empty line? or comment, ignore it.
            if (string.IsNullOrWhiteSpace(_removeComment(line)))
            {
                return section;
            }

            String zeile = line.TrimStart();
            //
            // a new group starts
            //
            if (zeile.StartsWith("["))
            {
                // Text after ']' is dropped; "[ a ]" gives section "a".
                string grp = _parseSection(zeile).Trim();
                if (string.IsNullOrEmpty(grp))
                {
                    // section could not be extracted
                    Logging.Log.Util.WarnFormat("Ignoring malformed section in INIFile '{0}' line {1}: {2}", Name, lineno, zeile);
                    // A malformed header keeps the previous section, so the following keys land
                    // there.
                    return section;
                }
                else
                {
                    return grp;
                }
            }

            // without valid [section] the line is ignored.
            if (string.IsNullOrEmpty(section))
            {
                // no such section! we should moan ...
                Logging.Log.Util.WarnFormat("Missing section, ignoring line in INIFile '{0}' line {1}: {2}", Name, lineno, zeile);
                return section;
            }
            //
            // a name/value-pair
            //
            string key = _parseKey(zeile).Trim();
            string value = _parseValue(zeile).Trim();
            // A key ending in ':' keeps the value raw, including comment characters; otherwise a
            // trailing comment is cut from the value.
            if (key.EndsWith(":"))
            {
                key = key.Substring(0, key.Length - 1).Trim();
            } else
            {
                value = _removeComment(value).Trim();
            }

            // invalid key ... better report an error.
            if (string.IsNullOrEmpty(key))
            {
                // Also reached for lines without '=', since _parseKey then returns empty.
                Logging.Log.Util.WarnFormat("Missing key, ignoring line in INIFile '{0}' line {1}: {2}", Name, lineno, zeile);
                return section;
            }
            _addEntry(section, key, value);
            return section;
        }

        private string _removeComment(String line)
        {
            // With the base default '\0' as comment char only an embedded NUL starts a comment.
            int pos = line.IndexOf(this._comment);
            if (pos >= 0)
            {
                return line.Substring(0, pos);
            }
            else
            {
                return line;
            }
        }

        private string _parseSection(String line)
        {
            string section = line;

            int offset = section.IndexOf('[');
            if (offset < 0)
            {
                return string.Empty;
            }
            section = section.Substring(offset + 1);

            offset = section.IndexOf(']');
            if (offset < 0)
            {
                return string.Empty; // no section end char!
            }

            section = section.Substring(0, offset);
            return section;
        }

        private string _parseKey(String line)
        {
            // Splits at the first '=', so values may contain further '=' characters.
            int offset = line.IndexOf('=');
            if (offset < 0)
            {
                return string.Empty;
            }
            return line.Substring(0, offset);
        }
        private string _parseValue(String line)
        {
            int offset = line.IndexOf('=');
            if (offset < 0)
            {
                return string.Empty;
            }
            return line.Substring(offset + 1);
        }

        public string Name { get; set; }

    }
    //~Class IINI
}
