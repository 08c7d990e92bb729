/*
 * Keeps per-script working copies in a checkout folder, archives script versions and keeps a
 * plain-text version history. A copy counts as staged for a request only when the script is locked
 * by the same owner, compared without regard to case. The staged file is named by the script GUID,
 * so each script has one staged copy whatever the requester. Folders and the archive switch are
 * read once from the app environment at construction.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.BE.ResourceMgr
{
    public class StageMgr : IStagingMgr
    {
        #region constructor
        /// <summary>
        /// Guards only reads and appends of history files within this instance; staging file
        /// operations do not take it.
        /// </summary>
        private object _lock = new object();

        private string _ScriptsFolder;
        private string _CheckoutFolder;
        private string _ArchiveFolder;
        private bool _doArchive;

        public StageMgr(ILocalConfig localCfg)
        {
            AppEnv aenv = localCfg.LocalAppEnv;
            _ScriptsFolder = aenv.GetScriptMgrFolder();
            _CheckoutFolder = aenv.GetCheckoutFolder();
            _ArchiveFolder = aenv.GetVersionArchiveFolder();
            _doArchive = aenv.GetArchiveVersions();
        }
        #endregion

        #region staging operations
        /// <summary>
        /// Looks only at the lock state and owner; it does not check whether a staged file exists.
        /// </summary>
        public bool IsStaged(PSScript script, RequestInfo req)
        {
            if (!script.RT_Locked)
            {
                return false;
            }
            // An owner stored as "Admin" matches a request from "admin".
            if (!script.RT_LockOwner.Equals(req.Owner, StringComparison.InvariantCultureIgnoreCase))
            {
                Log.DALVIREN.InfoFormat("{0} {1}: Checked-out by '{2}', not staged for '{3}'.", script, script.GUID, script.RT_LockOwner, req.Owner);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the expected path without checking that the file exists, or null when not staged
        /// for this owner.
        /// </summary>
        public string GetStaged(PSScript script, RequestInfo req)
        {
            if (!this.IsStaged(script, req))
            {
                return null;
            }
            return Path.Combine(_CheckoutFolder, this._StageFilename(script, req));
        }
        
        /// <summary>
        /// Copies from the scripts folder without checking the lock, overwriting any staged copy
        /// already there.
        /// </summary>
        public string SetStaged(PSScript script, RequestInfo req)
        {
            string srcPath = Path.Combine(_ScriptsFolder, script.FilePath);
            string dstPath = Path.Combine(_CheckoutFolder, this._StageFilename(script, req));
            File.Copy(srcPath, dstPath,true);
            return dstPath;
        }
        
        /// <summary>
        /// Replaces the whole staged file, because File.Create truncates it. When the owner does
        /// not match, it only logs and writes nothing.
        /// </summary>
        public void ChangeStaged(PSScript script, RequestInfo req, byte[] content)
        {
            if (!this.IsStaged(script, req))
            {
                Log.DALVIREN.DbgAssertFormat("{0} {1} Wrong owner - can't change staged script: Checked-out by '{2}', not staged for '{3}'.", script, script.GUID, script.RT_LockOwner, req.Owner);
                return;
            }
            string filePath = Path.Combine(_CheckoutFolder, this._StageFilename(script, req));

            Log.DALVIREN.InfoFormat("{0} {1}: Staging {2} bytes content for '{3}' to: {4}...", script, script.GUID, content.Length, req.Owner, filePath);
            using (FileStream fs = File.Create(filePath))
            {
                fs.Write(content, 0, content.Length);
            }
        }

        /// <summary>
        /// A mismatched owner still deletes the file, with a warning; a missing file is only
        /// logged.
        /// </summary>
        public void RemoveStaged(PSScript script, RequestInfo req)
        {
            string filePath = Path.Combine(_CheckoutFolder, this._StageFilename(script, req));
            if (File.Exists(filePath))
            {
                if (!IsStaged(script, req))
                {
                    Log.DALVIREN.WarnFormat("{0} {1} Wrong owner - removing anyway: Checked-out by '{2}', removed for '{3}'.", script, script.GUID, script.RT_LockOwner, req.Owner);
                }

                File.Delete(filePath);
            }
            else
            {
                Log.DALVIREN.DbgAssertFormat("{0} {1}: File does not exist in staging area: {2}", script, script.GUID, filePath);
            }
        }

        /// <summary>
        /// Reads script.FilePath as given, not joined with the scripts folder as SetStaged does. A
        /// GUID "Report.ps1" with version string "v3" is archived as "Report_v3.ps1".
        /// </summary>
        public void ArchiveStaged(PSScript script, RequestInfo req)
        {
            if (! _doArchive)
            {
                return;
            }
            string srcPath = script.FilePath;
            string version = ModelHelper.GetScriptVersionFileString(script);
            string ext = Path.GetExtension(script.GUID);
            string name = Path.GetFileNameWithoutExtension(script.GUID);
            string dstPath = Path.Combine(_ArchiveFolder, name + "_" + version + ext);

            if (File.Exists(srcPath))
            {
                // note: no ownership here. Has been shared from repo, is not a checked-out copy.
                Log.DALVIREN.InfoFormat("{0} {1}: Archiving script as: {2}", script, script.GUID, dstPath);
                // Archiving the same version again overwrites the earlier archive copy.
                File.Copy(srcPath, dstPath, true);
                return;
            }
            Log.DALVIREN.DbgAssertFormat("{0} {1}: File does not exist in script repository: {2}", script, script.GUID, srcPath);
        }
        #endregion

        #region version history
        public void AddVersionHistory(PSScript script, RequestInfo req, string comment)
        {
            string scriptVersion = script.ScriptVersion;

            string filePath = _HistFilename(script, req);
            DateTime date = DateTime.Now;
            // The invariant culture keeps the date digits and separators the same on every locale.
            string dateStr = date.ToString("yyyy'-'MM'-'dd", DateTimeFormatInfo.InvariantInfo);
            // Each entry is one line: date, owner in brackets, script version, colon and comment.
            string histAppend = dateStr + " [" + req.Owner + "] " + scriptVersion + ": " + comment + Environment.NewLine;
            lock(_lock) 
            {
                // The lock serializes appends only within this instance.
                File.AppendAllText(filePath, histAppend, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Returns an empty string when no history file exists yet.
        /// </summary>
        public string GetVersionHistory(PSScript script, RequestInfo req)
        {
            string filePath = _HistFilename(script, req);
            string hist = "";
            if (File.Exists(filePath))
            {
                lock(_lock) 
                {
                    hist = File.ReadAllText(filePath, Encoding.UTF8);
                }
            }
            return hist;
        }
        #endregion

        #region private stuff
        /// <summary>
        /// The request is ignored, so every owner maps to the same staged file for a script.
        /// </summary>
        private string _StageFilename(PSScript script,RequestInfo req)
        {
            return script.GUID;
        }

        private string _HistFilename(PSScript script, RequestInfo req)
        {
            // The history file sits beside the script path with ".hist" appended.
            return script.FilePath + ".hist";
        }
 #endregion
    }
}
