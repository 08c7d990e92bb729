/*
 * Opens entity XML files by path as UTF-8 text: a reader for loading, and a writer that creates or
 * overwrites the file, because append is false.
 */
using System.Text;
using System.IO;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Util.Entities.Helper
{
    public class EntityXMLFileStreamProvider : IEntityXMLStreamProvider
    {
        public EntityXMLFileStreamProvider()
        {
        }

        public TextReader GetEntityXMLStreamToRead(string spec)
        {
            return new StreamReader(spec, Encoding.UTF8);
        }

        public TextWriter GetEntityXMLStreamToWrite(string spec)
        {
            return new StreamWriter(spec, false, Encoding.UTF8);
        }
    }
}
