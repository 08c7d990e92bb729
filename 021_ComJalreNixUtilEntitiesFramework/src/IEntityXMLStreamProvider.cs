using System.IO;

namespace Com.JalreNix.Util.Entities.Framework
{
	/// <summary>
	/// Front end interface for IO of entities. To be provided by the parent application for opening respective input and output file streams.
	/// </summary>

	public interface IEntityXMLStreamProvider
	{
		/// <summary>
		/// Get a stream, respecting the specification to open it.
		/// </summary>
		/// <param name="spec"> String specifying the stream opening mode and attributes. Values must be interpreted by the implementing applications themselves. </param>
		TextReader GetEntityXMLStreamToRead(string spec);

		/// <summary>
		/// Get a stream, respecting the specification to open it.
		/// </summary>
		/// <param name="spec"> String specifying the stream opening mode and attributes. Values must be interpreted by the implementing applications themselves. </param>
		/// <returns> Valid writing stream.</returns>
		TextWriter GetEntityXMLStreamToWrite(string spec);
	}
}
