/*
 * Models one folder in a tree of script folders: CreateRoot makes the root, and CreateChild adds
 * one level at a time. Each child takes its path, backslash-joined spec, dot-joined lowercase GUID
 * and list of subfolder names from its parent, and shares the parent's activator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Com.JalreNix.BE.Backend.ScriptLibrary {
    internal class ScriptFolder {

        private readonly List<string> _Hierarchy;
        private readonly IScriptActivator _Activator;
        /// <summary>
        /// Copies parentlist instead of keeping it, so adding a child's name never changes the
        /// parent's hierarchy.
        /// </summary>
        private ScriptFolder(string folder,IScriptActivator activator=null,List<string> parentlist=null) {
            Folder = folder;
            GUID = string.Empty;
            Spec = string.Empty;
            if (parentlist==null) {
                _Hierarchy = new List<string>();
            } else {
                _Hierarchy = new List<string>(parentlist);
            }
            _Activator = activator;
        }
        public static ScriptFolder CreateRoot(string rootFolder="", IScriptActivator activator=null) {
            return new ScriptFolder(rootFolder, activator,null);
        }

        public ScriptFolder CreateChild(string subfolder) {
            // The initializer calls GetScriptGUID and GetScriptSpec on this parent, then appends
            // subfolder to the copied list; e.g. under child "Tools", CreateChild("Net") gives
            // GUID "tools.net", Spec "Tools\Net", hierarchy Tools, Net.
            return new ScriptFolder(Path.Combine(Folder, subfolder), _Activator, _Hierarchy) {
                GUID = GetScriptGUID(subfolder),
                Spec = GetScriptSpec(subfolder),
                _Hierarchy = {subfolder}
            };
        }
        

        public string GetScriptSpec(string childname) {
            // The root's Spec is empty, so its children get the bare name with no leading
            // backslash.
            if (string.IsNullOrEmpty(Spec)) return childname;
            return string.Join("\\", Spec, childname);
        }

        public string GetScriptGUID(string scriptname) {
            string sn = _ToGUIDString(scriptname);
            if (string.IsNullOrEmpty(GUID)) return sn;
            return _CombineGUIDs(GUID, sn);
        }

        private static string _ToGUIDString(string name) {
            return name.ToLowerInvariant();
        }

        private static string _CombineGUIDs(string parentGUID,string partGUID) {
            return string.Join(".", parentGUID, partGUID);
        }

        public static string CombineParamGUID(string scriptGUID,string paraName) {
            // For example, "tools.net" and "Name" give "tools.net#name"; scriptGUID itself is not
            // lowercased.
            return scriptGUID+"#" + _ToGUIDString(paraName);
        }

        public static string CombineToGUID(string subFolder,string part) {
            return _CombineGUIDs(_ToGUIDString(subFolder), _ToGUIDString(part));
        }

        public string GUID { get; private set; }
        public string Spec { get; private set; }
        public string Folder { get; private set; }

        public string[] Hierarchy {
            get {
                return _Hierarchy.ToArray();
            }
        }

        public long GetOwner() {
            // Returns 0 without an activator or at the root, whose hierarchy is empty and
            // RootSubfolder null.
            if (_Activator == null) return 0;
            if (String.IsNullOrEmpty(RootSubfolder)) return 0;
            return _Activator.GetOwner(RootSubfolder, 0);
        }

        public string RootSubfolder {
            get {
                return _Hierarchy.FirstOrDefault();
            }
        }
    }
}
