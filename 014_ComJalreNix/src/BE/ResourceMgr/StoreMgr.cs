/*
 * Keeps files in named store subfolders under one root folder taken from the local configuration.
 * _ResolveStoreFile maps a store and filename to a full path and rejects any combination that
 * leaves the root or the store subfolder. Writing and GetStoreFilename throw ArgumentException on
 * a rejected path. Reading, testing and removing report it as null or false. Writing creates the
 * store folder on demand and returns the full path. The owner argument appears only in log
 * messages.
 */
using System;
using System.IO;
using System.Text;

using Com.JalreNix.Base.Settings;
using ML = Com.JalreNix.Util.Logging;


namespace Com.JalreNix.BE.ResourceMgr
{
    public class StoreMgr : Base.Services.IStoreMgr
    {
        /// <summary>
        /// Root of all stores, fixed by the constructor.
        /// </summary>
        String                 _StoreFolder;
        

        public string WriteStoreFile( byte[] content, string store, string filename, string owner )
        {
            String    storeFolder    = Path.Combine( _StoreFolder, store );
            // Validated before the folder is created, so a rejected store name such as ".." never
            // causes a directory to be created.
            if( _ResolveStoreFile( store, filename ) == null )
            {
                throw new ArgumentException( "File name does not lie within the store folder", nameof( filename ) );
            }

            if( !Directory.Exists( storeFolder ) )
            {
                ML.Log.DALVIREN.WarnFormat( "Creating store folder '{0}': {1}...", store, storeFolder );
                Directory.CreateDirectory(storeFolder);
            }

            String    file           = Path.Combine( storeFolder, filename );
            try
            {
                ML.Log.DALVIREN.InfoFormat(      "Store '{0}': Storing {1} bytes content for '{2}' to: {3}...", store, content.Length, owner, filename );
                // File.Create replaces an existing file with the same name, so writing to an
                // existing name overwrites it.
                using( var stream = File.Create(file) )
                {
                    stream.Write(content, 0, content.Length);
                }
            }
            catch( Exception e )
            {
                ML.Log.DALVIREN.ErrorFormat(e, "Error writing uploaded file stream to: {0}", file );
                throw;
            }

            return file;
        }


        public string WriteStoreFile( string content, string store, string filename, string owner )
        {
            byte[]    buf       = Encoding.UTF8.GetBytes( content );
            return  WriteStoreFile( buf, store, filename, owner );
        }


        public bool HasStoreFile( string store, string filename )
        {
            String    file      = _ResolveStoreFile( store, filename );
            if( file != null && File.Exists( file ) )
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Resolves and validates the path without checking that the file exists.
        /// </summary>
        public string GetStoreFilename( string store, string filename )
        {
            String    file      = _ResolveStoreFile( store, filename );
            if( file == null )
            {
                throw new ArgumentException( "File name does not lie within the store folder", nameof( filename ) );
            }

            return file;
        }


        /// <summary>
        /// The store folder may equal the root (an empty store name); the file must lie strictly
        /// below the store folder. Example: store "a" with filename "../b/x" normalises to
        /// root/b/x, which is outside root/a, so the method returns null.
        /// </summary>
        private string _ResolveStoreFile( string store, string filename )
        {
            String    storeFolder    = Path.Combine( _StoreFolder, store );
            String    file           = Path.Combine( storeFolder, filename );

            if( !_IsInsideFolder( storeFolder, _StoreFolder, true ) || !_IsInsideFolder( file, storeFolder, false ) )
            {
                return null;
            }

            return file;
        }


        /// <summary>
        /// Both paths are normalised and stripped of trailing separators. With allowSame, equal
        /// paths pass; otherwise the candidate must continue past the folder with a separator, so
        /// "root2" does not count as inside "root".
        /// </summary>
        private static bool _IsInsideFolder( string path, string folder, bool allowSame )
        {
            string    root      = Path.GetFullPath( String.IsNullOrEmpty( folder ) ? "." : folder )
                                      .TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
            string    full      = Path.GetFullPath( String.IsNullOrEmpty( path ) ? "." : path )
                                      .TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );

            if( allowSame && String.Equals( full, root, StringComparison.OrdinalIgnoreCase ) )
            {
                return true;
            }

            return full.StartsWith( root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase );
        }


        /// <summary>
        /// Returns null for a rejected or absent file; read errors are logged and rethrown.
        /// </summary>
        public byte[]? ReadStoreFile( string store, string filename, string owner )
        {
            String    file      = _ResolveStoreFile( store, filename );
            if( file == null || !File.Exists( file ) )
            {
                return null;
            }

            ML.Log.DALVIREN.InfoFormat( "Store '{0}': Reading content from '{1}' for '{2}': {3}...", store, filename, owner, file );

            try
            {
                return File.ReadAllBytes(file);
            }
            catch( Exception e )
            {
                ML.Log.DALVIREN.ErrorFormat(e, "Error reading store file bytes from: {0}", file );
                throw;
            }
        }


        /// <summary>
        /// True only when an existing, validly resolved file was deleted; a delete failure is
        /// logged and rethrown.
        /// </summary>
        public bool RemoveStoreFile( string store, string filename, string owner )
        {
            String    file      = _ResolveStoreFile( store, filename );
            if( file == null || !File.Exists( file ) )
            {
                return false;
            }

            ML.Log.DALVIREN.InfoFormat( "Store '{0}': Removing file '{1}' for '{2}': {3}...", store, filename, owner, file );

            try
            {
                File.Delete(file);
                return true;
            }
            catch( Exception e )
            {
                ML.Log.DALVIREN.ErrorFormat(e, "Error removing store file: {0}", file );
                throw;
            }
        }


        public StoreMgr( Base.Services.ILocalConfig localCfg )
        {
            AppEnv    appEnv    = localCfg.LocalAppEnv;
            // The root is read once from the application environment with an empty argument and
            // then reused for every store.
            _StoreFolder        = appEnv.GetStoreFolder( "" );
        }
    }
}
