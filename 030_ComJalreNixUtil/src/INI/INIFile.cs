using System;
using System.IO;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.INI;

namespace Com.JalreNix.Util.INI
{
    /// <inheritdoc/>
    /// <summary>
    /// Implementation of an INI-File.
    /// </summary>
    public class INIFile : IINI
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">name for the object.</param>
        /// <param name="comment">Charcater used as comment</param>
        public INIFile(string name = "", char comment = '#') : base(name, true, '\0')
        {
            // Set after the base call because the base constructor only gets '\0'; sections are
            // always case-insensitive here.
            _comment = comment;
        }

        /// <summary>
        /// Constructor from stream.
        /// </summary>
        /// <param name="stream">The stream where to read the data from.</param>
        /// <param name="name">name for the object.</param>
        /// <param name="comment">Charcater used as comment</param>
        public INIFile(Stream stream, string name = "", char comment = '#') : this(name, comment)
        {
            // The reader is disposed, which also closes the caller's stream.
            using (StreamReader reader = new StreamReader(stream))
            {
                _loadFromReader(reader);
            }
        }
        /// <inheritdoc/>
        public INIFile(TextReader reader, string name = "", char comment = '#') : this(name, comment)
        {
            _loadFromReader(reader);
        }

        public static INIFile CreateFromString(string inidata, string name = "", char comment = '#')
        {
            using (StringReader reader = new StringReader(inidata))
            {
                return new INIFile(reader, name, comment);
            }
        }

        private void _loadFromReader(TextReader reader)
        {
            // Unlike DeserializeFromString there is no initial section, so keys before the first
            // header are warned about and dropped.
            String section = string.Empty;
            String zeile;
            int count = 1;
            while ((zeile = reader.ReadLine()) != null)
            {
                section = LoadLine(zeile, count++, section);
            }
        }

    }
    //~Class INIFile
}
