/*
 * Maps folder paths to owner ids, matching paths case-insensitively. GetOwner falls back to the
 * given default for any folder that is not mapped.
 */
using System;
using System.Collections.Generic;

namespace Com.JalreNix.BE.Backend.ScriptLibrary
{
    public class ScriptActivator : IScriptActivator
    {
        private readonly Dictionary<string, long> _OwnerFolders;

        public ScriptActivator()
        {
            _OwnerFolders = new Dictionary<string, long>(StringComparer.InvariantCultureIgnoreCase);
        }

        public long GetOwner(string folder, long defaultOwner)
        {
            if (!_OwnerFolders.TryGetValue(folder, out long owner))
                return defaultOwner;
            return owner;
        }

        public ScriptActivator AddFolder(string folder, long owner)
        {
            // Null or empty folders are ignored, and a repeated folder overwrites its owner.
            // Returning this lets calls be chained.
            if (!string.IsNullOrEmpty(folder))
                _OwnerFolders[folder] = owner;
            return this;
        }

        public ICollection<string> GetFolders()
        {
            // Returns the dictionary's own key collection, which reflects later additions.
            return _OwnerFolders.Keys;
        }

        public bool HasFolder(string folder)
        {
            return _OwnerFolders.ContainsKey(folder);
        }

    }
}
