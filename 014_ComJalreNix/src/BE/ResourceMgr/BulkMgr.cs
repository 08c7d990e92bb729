/*
 * Stores byte or text payloads as files in one folder, reads and deletes them again, and purges
 * old files month by month. Every public call resolves a name through _GetBulkFile, which requires
 * the folder to exist and the combined path to stay strictly inside it. Names produced by
 * WriteBulkFile carry a two-digit month prefix, and Cleanup relies on that prefix to choose files.
 * Cleanup first moves matching files into a "tmp" subfolder, then deletes whatever tmp holds, then
 * removes tmp itself. Failed lookups return "", null or false, while I/O errors in the single-file
 * calls are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using ML = Com.JalreNix.Util.Logging;
using Util = Com.JalreNix.Util;


namespace Com.JalreNix.BE.ResourceMgr
{
    /// <summary>
    /// Folder and DbgName are set once by the constructor; the folder is looked up again on every
    /// call rather than cached.
    /// </summary>
    public class BulkMgr : Base.Services.IBulkMgr
    {
        /// <summary>
        /// Returns the generated name relative to Folder, not the full path; that name is what
        /// HasBulkFile, ReadBulkFile and RemoveBulkFile expect.
        /// </summary>
        public string WriteBulkFile( byte[] content, string ext = null, string basename = null )
        {
            // With ext ".json" in March and no basename, the name is "03_" plus a new GUID plus
            // ".json".
            String    filename    = _GetBulkFilename( ext, basename );
            String    file        = _GetBulkFile( filename );

            if( String.IsNullOrEmpty( file ) )
            {
                // An empty string, not null, signals that the folder is missing or the name would
                // leave it.
                return "";
            }
                
            ML.Log.DALVIREN.DbgAssertFormat( !File.Exists( file ), "[{0}] Bulk file '{1}' to write does already exist: {2}", DbgName, filename, file );

            try
            {
                ML.Log.DALVIREN.InfoFormat(      "[{0}] Storing {1} bytes content to: {2}...", DbgName, content.Length, filename );
                // File.Create truncates a file that already exists, so a reused basename in the
                // same month replaces the earlier content.
                using( var fileStream = File.Create( file ) )
                {
                    fileStream.Write( content, 0, content.Length );
                }
            }
            catch( Exception e )
            {
                ML.Log.DALVIREN.ErrorFormat( e, "[{0}] Error writing bulk file stream to: {1}", DbgName, file );
                throw;
            }

            return filename;
        }


        public string WriteBulkFile( string content, string ext = null, string basename = null )
        {
            // The text is stored as UTF-8 and can be read back with ReadBulkFile.
            byte[]    buf       = Encoding.UTF8.GetBytes( content );
            return WriteBulkFile( buf, ext, basename );
        }


        /// <summary>
        /// False covers a missing folder, a name that escapes the folder and a file that is not
        /// there.
        /// </summary>
        public bool HasBulkFile( string filename )
        {
            String    file      = _GetBulkFile( filename );

            if( String.IsNullOrEmpty( file ) )
            {
                return false;
            }

            return File.Exists( file );
        }


        /// <summary>
        /// Null means the file could not be resolved or does not exist; read errors are rethrown
        /// after logging.
        /// </summary>
        public byte[]? ReadBulkFileRaw( string filename )
        {
            String    file      = _GetBulkFile( filename );
                        
            if( String.IsNullOrEmpty( file ) )
            {
                return null;
            }

            if( !File.Exists( file ) )
            {
                return null;
            }

            ML.Log.DALVIREN.InfoFormat( "[{0}] Reading content from: {1}...", DbgName, filename );

            try
            {
                return File.ReadAllBytes( file );
            }
            catch( Exception e )
            {
                ML.Log.DALVIREN.ErrorFormat(e, "[{0}] Error reading bulk file bytes from: {1}", DbgName, file );
                throw;
            }
        }


        /// <summary>
        /// File.ReadAllText detects a byte order mark and otherwise decodes as UTF-8, matching what
        /// the string overload writes.
        /// </summary>
        public string? ReadBulkFile( string filename )
        {
            String    file      = _GetBulkFile( filename );

            if( String.IsNullOrEmpty( file ) )
            {
                return null;
            }

            if( !File.Exists( file ) )
            {
                return null;
            }

            ML.Log.DALVIREN.InfoFormat( "[{0}] Reading content from: {1}...", DbgName, filename );

            try
            {
                return File.ReadAllText( file );
            }
            catch( Exception e )
            {
                ML.Log.DALVIREN.ErrorFormat(e, "[{0}] Error reading bulk file text from: {1}", DbgName, file );
                throw;
            }
        }

        
        /// <summary>
        /// Returns false without logging when there is nothing to delete; true only after
        /// File.Delete succeeds.
        /// </summary>
        public bool RemoveBulkFile( string filename )
        {
            String    file      = _GetBulkFile( filename );

            if( String.IsNullOrEmpty( file ) )
            {
                return false;
            }

            if( !File.Exists( file ) )
            {
                return false;
            }
            
            ML.Log.DALVIREN.InfoFormat( "[{0}] Removing bulk file: {1}...", DbgName, filename );

            try
            {
                File.Delete(file);
                return true;
            }
            catch( Exception e )
            {
                ML.Log.DALVIREN.ErrorFormat(e, "[{0}] Error removing bulk file: {1}", DbgName, file );
                throw;
            }
        }


        public BulkMgr( String bulkfolder, string dbgname )
        {
            Folder     = bulkfolder;
            DbgName    = dbgname;
        }


        public string DbgName { get; private set; }
        public string Folder { get; private set; }

        /// <summary>
        /// Returns null when Folder does not exist (including a null Folder) or when the combined
        /// path falls outside it.
        /// </summary>
        protected string _GetBulkFile( string filename )
        {
            String     folder     = Folder;

            if( !Directory.Exists( folder ) )
            {
                return null;
            }

            // Path.Combine returns filename alone when it is rooted, so the containment check
            // below is what rejects absolute names as well as "..".
            String    file      = Path.Combine(folder, filename );
            if( !_IsInsideFolder( file, folder ) )
            {
                return null;
            }

            return file;
        }


        /// <summary>
        /// Compares normalized full paths, ignoring case, against the folder root with one
        /// separator appended.
        /// </summary>
        private static bool _IsInsideFolder( string path, string folder )
        {
            string    root      = Path.GetFullPath( String.IsNullOrEmpty( folder ) ? "." : folder )
                                      .TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
            string    full      = Path.GetFullPath( String.IsNullOrEmpty( path ) ? "." : path );
            // The appended separator means the folder itself fails, so an empty name yields null,
            // and a sibling such as "/data/bulk2" does not match root "/data/bulk".
            return full.StartsWith( root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase );
        }


        /// <summary>
        /// ext is appended as given, so it must carry its own dot.
        /// </summary>
        protected string _GetBulkFilename( string? ext, string? filename = null )
        {
            if( String.IsNullOrEmpty( filename ) )
            {
                filename = Guid.NewGuid().ToString();
            }

            return _CurrentMonthPrefix + filename + ext;
        }


        protected string _CurrentMonthPrefix =>  _GetMonthPrefix( DateTime.Now.Month );
        /// <summary>
        /// Month 3 gives "03_", month 12 gives "12_".
        /// </summary>
        protected string _GetMonthPrefix( int month) => month.ToString( "d2" ) + "_";


        // Major maintenance method removing bulk files safely (movings to a temp folder first).
        // Need to be called on startup of the program to make sure no other concurrent
        // thread/process is accessing the files at the same time.
        // Parameters:
        //   days: deleting only files older then this number of days
        //   max: deleting only this number of files in total over all month
        // Return:
        //   total number of bulk files deleted
        public int Cleanup( int days = 10, int max = 0 )
        {
            if( !Directory.Exists( Folder ) )
            {
                return 0;
            }

            // Zero or a negative value removes the limit.
            if( max <= 0 )
            {
                max = int.MaxValue;
            }

            int count = 0;
            // rt supplies the elapsed time for the log lines and is disposed when Cleanup returns.
            using var  rt = new Util.Util.RuntimeLogger( ML.Log.DALVIREN, "[{0}] Bulk cleanup...", DbgName );

            // Check / create tmp subfolder
            string    tmp      = Path.Combine( Folder, _TmpFolder );
            // Without tmp nothing is moved or deleted.
            if( !_CreateTmp( tmp ) )
            {
                return 0;
            }

            // Move files from each 'older' month prefix folder to tmp until file count reach the limit!
            int         monthCur     = DateTime.Now.Month;
            // A file qualifies once its UTC creation time is at or before this instant; with days
            // = 10 that means created at least ten days ago.
            DateTime    until        = DateTime.UtcNow.AddDays( -days );

            // monthBgn % 12 + 1 maps to the month after monthBgn, so in March (3) the months
            // visited are 4 through 12, then 1 and 2: eleven months, oldest first, never the
            // current month.
            for( int monthBgn = monthCur;  monthBgn < monthCur + 11;  monthBgn++ )
            {
                if( count >= max )
                {
                    break;
                }
                // The remaining budget is passed down so the total moved never exceeds max.
                count += _CleanupMonth( monthBgn % 12 + 1, tmp, until, max - count );
            }

            // Delete files from tmp - and remove tmp folder
            ML.Log.DALVIREN.InfoFormat( "[{0}] Cleanup: {1} bulk files moved ({2}). Deleting...", DbgName, count, rt.Elapsed );
            // The result counts every file deleted from tmp, including any left there by an
            // earlier run, not only those moved just now.
            count = _DeleteFiles( tmp );
            // The delete is non-recursive, so tmp stays in place if any file could not be removed,
            // and the error is only logged.
            _DeleteTmp( tmp );

            ML.Log.DALVIREN.InfoFormat( "[{0}] Cleanup: {1} bulk files deleted ({2}).", DbgName, count, rt.Elapsed );
            return count;
        }


        private const string    _TmpFolder = "tmp";

        /// <summary>
        /// Returns false instead of throwing so that Cleanup can stop quietly.
        /// </summary>
        protected bool _CreateTmp( string tmp )
        {
            try
            {
                if( !Directory.Exists( tmp ) )
                {
                    ML.Log.DALVIREN.InfoFormat( "[{0}] Cleanup: Creating delete-through-tmp subdir '{1}'...", DbgName, _TmpFolder );
                    Directory.CreateDirectory( tmp );
                }

                return true;
            }
            catch( Exception e )
            {
                ML.Log.DALVIREN.ErrorFormat( e, "[{0}] Cleanup: Error creating delete-through-tmp subdir: {1}", DbgName, tmp );
                return false;
            }
        }


        protected bool _DeleteTmp( string tmp )
        {
            try
            {
                if( Directory.Exists( tmp ) )
                {
                    ML.Log.DALVIREN.InfoFormat( "[{0}] Cleanup: Removing delete-through-tmp subdir '{1}'...", DbgName, _TmpFolder );
                    Directory.Delete( tmp, false );
                }

                return true;
            }
            catch( Exception e )
            {
                ML.Log.DALVIREN.ErrorFormat( e, "[{0}] Cleanup: Error removing delete-through-tmp subdir: {1}", DbgName, tmp );
                return false;
            }
        }


        /// <summary>
        /// Returns null after logging when the directory cannot be listed; callers treat null as
        /// zero files.
        /// </summary>
        protected IEnumerable<FileInfo>? _GetFiles( string dirpath, string pattern )
        {
            var         dirInfo     = new DirectoryInfo( dirpath );
            IEnumerable<FileInfo>?
                        files       = null;
            
            try
            {
                files = dirInfo.GetFiles( pattern, SearchOption.TopDirectoryOnly );
            }
            catch( UnauthorizedAccessException e )
            {
                ML.Log.DALVIREN.ErrorFormat( e, "[{0}] Cleanup: Restricted access to '{1}'", DbgName, dirpath );
            }
            catch( DirectoryNotFoundException e )
            {
                ML.Log.DALVIREN.ErrorFormat( e, "[{0}] Cleanup: '{1}' not found", DbgName, dirpath );
            }
            catch( Exception e )
            {
                ML.Log.DALVIREN.ErrorFormat( e, "[{0}] Cleanup: Error accessing '{1}'", DbgName, dirpath );
            }

            return files;
        }


        /// <summary>
        /// Moves files from Folder whose names start with the month prefix into tmp, stopping once
        /// max files have been moved.
        /// </summary>
        protected int _CleanupMonth( int month, string tmp, DateTime until, int max )
        {
            string      monthDirPre     = _GetMonthPrefix( month );

            IEnumerable<FileInfo>?
                        files           = _GetFiles( Folder, monthDirPre + "*" );

            if( files == null )
            {
                return 0;
            }

            int         count           = 0;
            foreach( var fi in files )
            {
                if( count >= max )
                {
                    return count;
                }

                string  fileName        = "???";
                try
                {
                    // Pick files only
                    if( fi.CreationTimeUtc > until )
                    {
                        // Files created after until are too recent and stay in place.
                        continue;
                    }

                    if( (fi.Attributes & FileAttributes.Directory) == FileAttributes.Directory )
                    {
                        continue;
                    }

                    // Do move
                    fileName            = fi.Name;
                    string  tmpFile     = Path.Combine(tmp, fileName);
                    ML.Log.DALVIREN.InfoFormat( "[{0}] Cleanup: Moving '{1}'...", DbgName, fileName );
                    // A failed move is logged and the loop continues with the next file; the
                    // failed file is not counted.
                    fi.MoveTo(tmpFile);

                    count++;
                }
                catch( Exception e )
                {
                    ML.Log.DALVIREN.ErrorFormat( e, "[{0}] Cleanup: Error moving bulk file {1}", DbgName, fileName );
                }
            }

            return count;
        }


        /// <summary>
        /// Deletes every top-level file in tmp, logging and skipping each failure, and returns how
        /// many were deleted.
        /// </summary>
        protected int _DeleteFiles( string tmp )
        {
            int     count       = 0;
            IEnumerable<FileInfo>?
                    files       = _GetFiles( tmp, "*" );
            if( files == null )
            {
                return 0;
            }

            foreach( var fi in files )
            {
                string  fileName = "???";
                try
                {
                    fileName        = fi.Name;
                    ML.Log.DALVIREN.InfoFormat( "[{0}] Cleanup: Deleting '{1}'...", DbgName, fileName );
                    fi.Delete();

                    count++;
                }
                catch( Exception e )
                {
                    ML.Log.DALVIREN.ErrorFormat( e, "[{0}] Cleanup: Error deleting bulk file {1}", DbgName, fileName );
                }
            }

            return count;
        }
    }
}
