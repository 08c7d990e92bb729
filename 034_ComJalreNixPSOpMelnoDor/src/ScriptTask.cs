/*
 * Loads the job's input entities into a new EntityContext, either from standard input or from an
 * XML request file named by the first command-line value. ReadInput picks the source.
 * _AsyncReadInput runs the stdin read on a worker task bounded by a 60-second wait, and
 * _LoadRequestXML reads the file and deletes it unless asked to keep it. Any failure reaches the
 * caller as one exception naming stream or file, with the cause as its inner exception.
 */
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Com.JalreNix.PSOp.MelnoDor
{
    class ScriptTask
    {
        private static readonly int _WAITTIME_ = 60;

        /// <summary>
        /// 'STD', in any case, reads stdin only when input is redirected. Otherwise the value,
        /// 'STD' included, must end in .xml and must exist once DirHelper.AsCurrentAbsolutePath has
        /// resolved it. fromStdIN is set before reading, so the wrapped message says 'stream' for
        /// stdin failures and 'file' for every other failure, including a missing first value.
        /// </summary>
        public static EntityContext ReadInput(CommandLine cmdline, bool keepFile, out bool fromStdIN)
        {
            EntityContext ctx = new EntityContext(Com.JalreNix.Base.ModelData.Generated.Register(true));
            fromStdIN = false;

            try
            {
                int numInput = 0;
                string itemTarget = cmdline.Values().Length > 0 ? cmdline.Values()[0] : string.Empty;
                if (string.IsNullOrEmpty(itemTarget)) 
                    throw new Exception("No input!");

                if (Console.IsInputRedirected 
                    && itemTarget.Equals("STD", StringComparison.OrdinalIgnoreCase))
                {
                    fromStdIN = true;
                    using (new RuntimeLogger("Reading from STDIN"))
                        numInput = _AsyncReadInput(ctx, "StdIN", _WAITTIME_);
                }
                else
                {
                    if (!itemTarget.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Invalid path: " + itemTarget);
                    string itemfile = DirHelper.AsCurrentAbsolutePath(itemTarget);
                    if (!File.Exists(itemfile))
                        throw new Exception("File not found, invalid path: " + itemfile);
                    using (new RuntimeLogger("Reading from file"))
                        numInput = _LoadRequestXML(ctx, itemfile, keepFile);
                }
                Log.JobO.InfoFormat("JALTEVIA*Host input: {0} instances read from {1}.", numInput, itemTarget);
            }
            catch (Exception e)
            {
                throw new Exception("Error parsing XML input " + (fromStdIN ? "stream" : "file"), e);
            }

            return ctx;
        }


        /// <summary>
        /// async(!) read
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="spec"></param>
        private static int _AsyncReadInput(EntityContext ctx, string spec, int timeoutSecs)
        {
            // Waits at most timeoutSecs seconds; the 60 from ReadInput becomes 60000 ms. If the
            // read finished, Result returns the count or rethrows its failure wrapped in
            // AggregateException. If it did not finish, this throws and the task is left running,
            // because nothing cancels it.
            Task<int> asyncRead = Task.Run(() =>
            {
                return _ReadInput(ctx, spec);
            });

            // Wait for the task to complete.
            asyncRead.Wait(timeoutSecs * 1000);

            if (asyncRead.IsCompleted) 
                return asyncRead.Result;
            else
                throw new Exception($"Input missing ({timeoutSecs} secs)");
        }


        private static int _ReadInput(EntityContext ctx, string spec)
        {
            int numInput = 0;
            Encoding encInfo = Console.InputEncoding;

            string xmlcontext;
            // Input is decoded as UTF-8 whatever Console.InputEncoding says, and that encoding is
            // only logged. throwOnInvalidBytes makes malformed bytes throw instead of turning into
            // replacement characters. The whole stream is read before parsing starts, so the read
            // ends only when stdin is closed.
            var utf8_noBOM = new UTF8Encoding(false /* encoderShouldEmitUTF8Identifier */, throwOnInvalidBytes: true);
            using (StreamReader stdinReader = new StreamReader(Console.OpenStandardInput(), utf8_noBOM))
            {
                xmlcontext = stdinReader.ReadToEnd();
                Log.JobO.InfoFormat("Reading {0} characters XML as {1} from STDIN ({2} {3})...",
                    xmlcontext.Length, stdinReader.CurrentEncoding.EncodingName, encInfo.EncodingName, encInfo.CodePage);
            }

            SerializerXML convXML = new SerializerXML(spec);

            using (TextReader reader = new StringReader(xmlcontext))
            {
                convXML.Open();
                numInput = convXML.LoadEntities(ctx, reader);
                convXML.Close();
            }
            return numInput;
        }

        private static int _LoadRequestXML(EntityContext ctx, string spec, bool keepFile)
        {
            EntityXMLFileStreamProvider provider = new EntityXMLFileStreamProvider();

            int numInput = 0;
            SerializerXML convXML = new SerializerXML(spec);
            // The provider supplies the reader for the path, and every entity goes into ctx before
            // the file is touched.
            using (TextReader reader2 = provider.GetEntityXMLStreamToRead(spec))
            {
                convXML.Open();
                numInput = convXML.LoadEntities(ctx, reader2);
                convXML.Close();
            }

            // at this point, everything is loaded into ctx
            if (!keepFile && File.Exists(spec))
            {
                try
                {
                    File.Delete(spec);
                }
                catch (Exception e)
                {
                    Log.JobO.WarnFormat(e, "Can't delete request XML '{0}'", spec);
                }
            }
            return numInput;
        }
    }
}
