namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Manages file storage "bulk" for the local application
    /// </summary>
    public interface IBulkMgr
    {
        /// <summary>
        /// In a debug or logging context we want a name that tells us debugging context
        /// </summary>
        string DbgName { get; }
        /// <summary>
        /// Bulk file names are relative to Folder.
        /// </summary>
        bool HasBulkFile(string filename);

        /// <summary>
        /// Writes a bulk file from raw data, presumably ASCII or UTF8 encoded 
        /// </summary>
        /// <param name="content"></param>
        /// <param name="ext"></param>
        /// <returns>filename of bulk file</returns>
        string WriteBulkFile(byte[] content, string ext, string basename = null);

        /// <summary>
        /// Writes a bulk file from a string - the produced file uses the encoding returned by IBulkReportMgr.BulkEncoding
        /// </summary>
        /// <param name="content"></param>
        /// <param name="ext"></param>
        /// <returns>filename of bulk file</returns>
        string WriteBulkFile(string content, string ext, string basename = null);

        /// <summary>
        /// Decodes the file as text; ReadBulkFileRaw returns the bytes unchanged.
        /// </summary>
        string ReadBulkFile(string filename);

        byte[] ReadBulkFileRaw(string filename);

        string Folder { get; }
    }
}
