namespace Com.JalreNix.Util.Entities.Framework
{
	/// <summary>
	/// Interface to be provided by framework/runtime applications in favor for parsing and other log output during diagnistics processing.
	/// </summary>

	public interface IDiagWriter
	{
		/// <summary>
		/// Write verbose message to an output file.
		/// </summary>
		void DiagWriteVerbose (string msg);

		/// <summary>
		/// Write warning message to an output file.
		/// </summary>
		void DiagWriteWarning (string msg);
	}
}
