/*
 * Watches a script library directory and its subdirectories, and hands each change, creation,
 * deletion or rename to the AppSystem's RequestReloadAsync, counting each event in a performance
 * counter. The constructor builds the watcher and attaches its handlers but leaves events off
 * until Start is called. Close turns events off and then disposes. Dispose clears both fields, so
 * handlers that fire late skip the reload.
 */
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Base.WinPerfMon;
using System;
using System.IO;
using System.Security.Permissions;

namespace Com.JalreNix.BE.ResourceMgr
{
    /// <summary> Implementation of the FileSystemWatcher used in ResourceMgr <br/>
    /// implements IDisposable to guarantee resource release. </summary>
    [PermissionSetAttribute(SecurityAction.Demand, Name = "FullTrust")]  // for locally defined events
    class ScriptLibMonitor : IDisposable
    {
        /// <summary>
        /// Target for reload requests. It is set to null on dispose, and the change and rename
        /// handlers then ignore events.
        /// </summary>
        private AppSystem _SYS = null;
        /// <summary>
        /// Null after Dispose. Start and Close both check for that before using it.
        /// </summary>
        private FileSystemWatcher _Watcher = null;

       #region Ctor and starter method
        public ScriptLibMonitor(AppSystem sys, string scriptLibrary)
        {
            _SYS = sys;
            initializeWatcher(scriptLibrary);
        }

        /// <summary> start the file system watcher, must be done after calling Ctor </summary>
        public ScriptLibMonitor Start()
        {
            Log.DALVIREN.DbgAssert(_Watcher != null, "No FileSystemWatcher!");
            if (_Watcher != null)
            {
                Log.DALVIREN.WarnFormat("Starting FileSystemWatcher on {0}...", _Watcher.Path);
                // Events begin only here, so no reload can be requested between construction and
                // Start.
                _Watcher.EnableRaisingEvents = true;
            }
            return this;
        }

        #endregion

        #region Ctor / Dtor message handlers

        public void Close()
        {
            if (_Watcher != null)
            {
                Log.DALVIREN.WarnFormat("Shutting down FileSystemWatcher on {0}...", _Watcher.Path);
                _Watcher.EnableRaisingEvents = false;
            }
            // Dispose also turns events off, so the line above only adds the shutdown log message.
            Dispose();
        }

        /// <summary> releases the watcher </summary>
        public void Dispose()
        {
            Dispose(true);
#pragma warning disable S3971 // GC.SuppressFinalize should not be called
            System.GC.SuppressFinalize(this);
#pragma warning restore S3971 // GC.SuppressFinalize should not be called
        }

        /// <summary> dispose helper </summary>
        protected virtual void Dispose(bool disposing)
        {
            // When disposing is false, nothing is released.
            if (disposing)
            {
                if (_Watcher != null)
                {
                    _Watcher.EnableRaisingEvents = false;
                    // The field is cleared before the watcher is disposed, so a later Start, Close
                    // or Dispose finds null and does nothing.
                    FileSystemWatcher tmp = _Watcher;
                    _Watcher = null;
                    tmp.Dispose();
                }
                _SYS = null;
            }
        }
        #endregion

        #region System.IO.FileSystemWatcher helper methods

        private void initializeWatcher(string scriptLibrary)
        {
            // FileSystemWatcher throws when Path is not an existing directory, so the constructor
            // fails for a missing library.
            _Watcher = new FileSystemWatcher
            {
                Path = scriptLibrary,
                IncludeSubdirectories = true
            };
            _Watcher.Changed += new FileSystemEventHandler(onChanged);
            // Created and Deleted share onChanged, which reports no old path or name.
            _Watcher.Created += new FileSystemEventHandler(onChanged);
            _Watcher.Deleted += new FileSystemEventHandler(onChanged);
            _Watcher.Renamed += new RenamedEventHandler(onRenamed);
            _Watcher.Error += new ErrorEventHandler(onError);
        }

        #region OnChanged / OnRenamed / OnError

        /// <summary> reloads a script triggered via FileSystemWatcher event </summary>
        private void onChanged(object source, FileSystemEventArgs e)
        {
            Log.DALVIREN.DbgAssert(_SYS != null, "No AppSystem! Ignore ScriptLib event.");
            if (_SYS != null)
            {
                PerfMon.SCRScripting.ScriptLibChangeEvt.Inc();
                // The empty old path and old name mark a plain change, as opposed to a rename.
                _SYS.RequestReloadAsync(e.FullPath, e.Name, String.Empty, String.Empty);
            }
        }

        /// <summary> reloads a script triggered via FileSystemWatcher event </summary>
        private void onRenamed(object source, RenamedEventArgs e)
        {
            Log.DALVIREN.DbgAssert(_SYS != null, "No AppSystem! Ignore ScriptLib event.");
            if (_SYS != null)
            {
                PerfMon.SCRScripting.ScriptLibChangeEvt.Inc();
                // A rename passes both the new and the old path and name, so the old script entry
                // can be handled as well.
                _SYS.RequestReloadAsync(e.FullPath, e.Name, e.OldFullPath, e.OldName);
            }
        }

        private void onError(object source, ErrorEventArgs e)
        {
            // Watcher errors are only counted. No reload is requested and the watcher is not
            // restarted.
            PerfMon.SCRScripting.ScriptLibErrorEvt.Inc();
        }

        #endregion
        #endregion

    }
}
