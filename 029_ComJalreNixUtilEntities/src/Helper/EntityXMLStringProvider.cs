using System.IO;
using System.Text;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Util.Entities.Helper
{
    /// <summary>
    /// A simple provider that delivers/takes away XML entity strings
    /// </summary>
    public class EntityXMLStringProvider : IEntityXMLStreamProvider
    {
        #region private members
        /// <summary>
        /// Shared by both directions: a read returns what was last written or last passed to Reset,
        /// so no separate input buffer is kept.
        /// </summary>
        private StringBuilder _outdata;
        #endregion

        #region constructor
        /// <summary>
        /// Provide the string data to be used at subsequent GetEntityXMLStreamToRead() calls.
        /// </summary>
        /// <param name="data">XML string data</param>
        public EntityXMLStringProvider(string data = "")
        {
            // An empty default means a read before any write yields an empty string rather than a
            // null reference.
            Reset(data);
        }
        #endregion

        #region IEntityXMLStreamProvider support
        /// <summary>
        /// Gets the next entity in the context for the output data
        /// </summary>
        /// <param name="spec">Provider specifics, ignored</param>
        /// <returns>the next piece of data in its own textreader</returns>
        public TextReader GetEntityXMLStreamToRead(string spec)
        {
            // deliver the final output
            return new StringReader(GetOutput());
        }
        /// <summary>
        /// Opens an output stream for the next task result data to be written in.
        /// </summary>
        /// <param name="spec">Provider specifics, ignored</param>
        /// <returns>a freshly prepared output to write</returns>
        public TextWriter GetEntityXMLStreamToWrite(string spec)
        {
            // reset the last run output
            _outdata = new StringBuilder();
            // serialize the results into it
            return new StringWriter(_outdata);
        }
        #endregion

        #region object methods
        /// <summary>
        /// Refill the converter with provided data string
        /// </summary>
        /// <param name="data">The new data to provide</param>
        public void Reset(string data = "")
        {
            // A new builder is made instead of clearing the old one, so a StringWriter handed out
            // earlier keeps writing into the old buffer and no longer affects the output.
            _outdata = new StringBuilder(data);
        }
        /// <summary>
        /// Delivers the last write result as string
        /// </summary>
        /// <returns>last write result, empty string if nothing written yet</returns>
        public string GetOutput()
        {
            // Returns a snapshot; writes made after this call are not reflected in the returned
            // string.
            return _outdata.ToString();
        }
        #endregion
    }
}
