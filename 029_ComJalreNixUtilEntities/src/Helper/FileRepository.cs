using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Com.JalreNix.Util.Entities.Helper
{
    /// <summary>
    /// Repository storage abstraction for entity instances
    /// </summary>
    /// <typeparam name="T">Entity type to store</typeparam>
    public interface IInstanceRepository<T, K> where T : BaseEntity
    {
        /// <summary>
        /// Name of the repository
        /// </summary>
        string Name { get;  }
        /// <summary>
        /// Current number of entries in the repository
        /// </summary>
        int Count { get; }
        /// <summary>
        /// Maximum number of entries in the repository
        /// </summary>
        int Limit { get; }
        /// <summary>
        /// Loads the repository and returns the entry names existing in the repository.
        /// </summary>
        /// <returns>IEnumerable of names in the repository</returns>
        IEnumerable<K> Load();
        /// <summary>
        /// Add a new entry with a given name to the repository
        /// </summary>
        /// <param name="instance">Instance to store</param>
        /// <param name="name">Name to store the instance with</param>
        void Add(T instance, K name);
        /// <summary>
        /// Reads an instance with a given name from the repository
        /// </summary>
        /// <param name="name">Name of the instance to access</param>
        /// <returns>Instance, or default(T) if it not exists</returns>
        T Read(K name);
        /// <summary>
        /// Removes the instance with the given name from the repository
        /// </summary>
        /// <param name="name">Name of the entry to remove</param>
        void Remove(K name);
        /// <summary>
        /// Designated an instance in the repository as faulty and keeps artifacts, if any, for investigation
        /// </summary>
        /// <param name="name">Name of the faulty entry</param>
        void Faulty(K name);
        /// <summary>
        /// Informs about specific additional information, like repository folder or file name
        /// </summary>
        /// <param name="name">Specific about what is requested</param>
        /// <returns>Repository specific info (path or file name, if exists), else null </returns>
        string RepoSpecificInfo(K name);
    }

    /// <summary>
    /// A repository implementation that stores instances as XML files 
    /// </summary>
    /// <typeparam name="T">Entity type to store</typeparam>
    public class FileRepository<T> : IInstanceRepository<T, string> where T : BaseEntity
    {
        #region private members
        private string _path;
        private string _ext;
        private string _dbgName;
        private ISchemaRegistry _schema;
        /// <summary>
        /// Name of the repository
        /// </summary>
        public string Name { get; private set;  }
        /// <summary>
        /// The limit of the repository
        /// </summary>
        public int Limit { get; private set; }
        /// <summary>
        /// Current number of entries in the repository
        /// </summary>
        public int Count { get; private set; }
        #endregion

        #region constructor
        /// <summary>
        /// Create an instance of a filesystem backed repository for XML entity instances. Also initializes the filesystem if not yet done.
        /// </summary>
        /// <param name="schema">Schema registry to use for serialization</param>
        /// <param name="dbgName">Name of the repository</param>
        /// <param name="path">Path name of the repository</param>
        /// <param name="limit">Limit of the repository</param>
        /// <param name="extension">extension of the entries (defaults to ".xml")</param>
        public FileRepository(ISchemaRegistry schema, string dbgName, string path, int limit, string extension = ".xml")
        {
            _schema = schema;
            _dbgName = dbgName + "Repo";
            _path = path;
            Limit = limit;
            _ext = extension;
            Name = path;
            Count = 0;
            if (!Directory.Exists(_path)) 
            {
                Log.DALVIREN.InfoFormat("[{0}] Creating folder: {1}", _dbgName, _path);
                Directory.CreateDirectory(_path); 
            }
        }
        #endregion

        #region public IInstanceRepository support
        /// <summary>
        /// Return the respository specific information for a requested info.
        /// </summary>
        /// <param name="name">Name of the instance to check</param>
        public string RepoSpecificInfo(string name)
        {
            string file = Path.Combine(_path, name + _ext);
            return file;
        }
        /// <summary>
        /// Add an instance to the repository under a specific name (as Name.XML, where Name is the name parameter)
        /// </summary>
        /// <param name="instance">Instance to add</param>
        /// <param name="name">Name of the file in the repository (without extension)</param>
        public void Add(T instance, string name)
        {
            string file = this.RepoSpecificInfo(name);
            // An existing file is kept and the call returns without an error. A duplicate name is
            // therefore neither overwritten nor counted.
            if (!File.Exists(file)) 
            {
                // The limit applies to the in-memory Count, not to the number of files, so entries
                // written by other processes are only seen after Load.
                if (Count < Limit)
                {
                    _Serialize(instance, file);
                    Count += 1;
                }
                else 
                {
                    string msg = string.Format("{0} filesystem repository exceeds limit: {1} entries in {2}", _dbgName, this.Count, this._path);
                    Log.Util.WarnFormat("[{0}] {1}! Throwing exception.", _dbgName, msg);
                    // Only the limit case throws; errors from serialization or file access
                    // propagate from _Serialize unchanged, and Count is then not incremented.
                    throw new Exception(msg);
                }
            }
            else { Log.Util.WarnFormat("[{0}] Entry {1} already exists, ignored: {2}", _dbgName, name, file); }
        }
        /// <summary>
        /// Reads an instance by its name from the repository
        /// </summary>
        /// <param name="name">Name of the requested instance</param>
        /// <returns>Valid instance if found, otherwise default(T)</returns>
        public T Read(string name)
        {
            string file = this.RepoSpecificInfo(name);
            T instance = default(T);
            // A missing file gives default(T), which is null for an entity class. A file that
            // exists but holds no T also yields null through FirstOrDefault.
            if (File.Exists(file)) { instance = _Deserialize(file); }
            else { Log.Util.WarnFormat("[{0}] Entry {1} does not exist: {2}", _dbgName, name, file); }
            return instance;
        }
        /// <summary>
        /// Remove an existing instance from the repository
        /// </summary>
        /// <param name="name">Name of the instance to remove</param>
        public void Remove(string name)
        {
            string file = this.RepoSpecificInfo(name);
            try 
            {
                // Deleting a missing name does nothing and leaves Count unchanged. Delete failures
                // are logged and swallowed, so callers get no signal.
                if(File.Exists(file))
                {
                    File.Delete(file);
                    // Decremented only after a successful delete, so a failed delete keeps Count
                    // as it was.
                    Count -= 1;
                }
            }
            catch(Exception ex)
            {
                Log.Util.WarnFormat(ex, "[{0}] Entry {1} failed to delete", _dbgName, name);
            }
        }
        /// <summary>
        /// Return all instance names in the repository
        /// </summary>
        /// <returns>Enumerable over all instance names</returns>
        public IEnumerable<string> Load()
        {
            // The enumeration is lazy, so the folder is scanned again by Count() and again when
            // the caller iterates the names. Files added or removed in between can make Count
            // differ from the names returned.
            var files = Directory.EnumerateFiles(_path, "*" + _ext);
            // Count is only resynchronised with the folder here. The constructor starts it at
            // zero, so Add checks the limit against zero until Load has run.
            Count = files.Count();
            // The name is taken from the file name part of each returned path with the extension
            // cut off, so it does not depend on whether _path ends with a separator.
            return files.Select(s => Path.GetFileName(s)).Select(n => n.Substring(0, n.Length - _ext.Length));
        }
        /// <summary>
        /// Rename an entry into a faulty state including it in the file extension
        /// </summary>
        /// <param name="name">Name of the file to rename</param>
        public void Faulty(string name)
        {
            string oldFile = RepoSpecificInfo(name);
            string newFile = "";
            try 
            {
                if (File.Exists(oldFile))
                {
                    // The faulty name keeps the original extension and appends ".err", so the file
                    // no longer matches the "*" + _ext pattern used by Load.
                    newFile = _GetFaultyName(oldFile);
                    File.Move(oldFile, newFile);
                    // The moved file leaves the repository's visible set, so it is counted like a
                    // removal.
                    Count -= 1;
                }
            }
            catch(Exception ex)
            {
                Log.Util.WarnFormat(ex,"[{0}] Entry {1} failed to rename from '{2}' to '{3}'", _dbgName, name, oldFile, newFile);
            }
        }
        #endregion

        #region helper methods
        /// <summary>
        /// Return a possible faulty name for a file
        /// </summary>
        /// <param name="file">the regular file</param>
        /// <returns>extended name for faulty file entry</returns>
        static string _GetFaultyName(string file)
        {
            string num = "";
            // Tries "x.err", then "x.0.err" up to "x.998.err". The num update runs before i++, so
            // the suffix trails i by one. If all of these names exist, the last candidate is
            // returned even though it exists, and the File.Move in Faulty then throws and is
            // logged.
            for(int i=0;i<1000 && File.Exists(file + num + ".err");num= "." + i, i++);
            return file + num + ".err";
        }
        /// <summary>
        /// Serializes a given object instance to XML and stores it in the filesystem
        /// </summary>
        /// <param name="instance">Instance to serialize</param>
        /// <param name="file">File name to serialize to</param>
        private void _Serialize(T instance, string file)
        {
            var ser = new SerializerXML(_dbgName);
            ser.Open();
            // false overwrites any existing file. Add has already checked that the file does not
            // exist, so this only matters on a race.
            using (TextWriter tw = new StreamWriter(file, false, Encoding.UTF8))
            {
                ser.SaveEntity(instance, tw);
            }
            ser.Close();
        }
        /// <summary>
        /// Deserializes an XML file from the repository into the type
        /// </summary>
        /// <param name="file">File name to read and serialize from</param>
        /// <returns>Instance of the type</returns>
        private T _Deserialize(string file)
        {
            // Each read uses a fresh context, so entities from earlier reads do not show up in
            // this result.
            var ctx = new EntityContext(_schema);
            var ser = new SerializerXML(_dbgName);
            ser.Open();
            using (StreamReader sr = new StreamReader(file, Encoding.UTF8))
            {
                ser.LoadEntity(ctx, sr);
            }
            ser.Close();
            // Only the first T found in the file is returned; any further entities in the same
            // file are dropped.
            return ctx.GetEntities<T>(false).FirstOrDefault();
        }
        #endregion
    }
}
