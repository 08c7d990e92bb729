/*
 * Keeps a script library folder and its entities in step. CreateDevScript writes an uploaded
 * script into the library and publishes its entity. ReloadScriptLibrary first drops entities whose
 * files are gone, then walks the folders with DirWalker for new or changed scripts and reports the
 * counts it gets back in Stats. MatchScriptProxies and RemoveOldProxies handle script and
 * parameter proxies: they report the unmatched ones and delete aged ones in growing batches.
 * Export, import and connect copy script trees through XML or the job context. ScriptFolder
 * carries path, GUID and spec while folders are walked, and _liblock keeps publishing and file
 * writing apart from the library check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.PowerShell;
using Com.JalreNix.Util.Entities.Helper;

namespace Com.JalreNix.BE.Backend.ScriptLibrary
{
    /// <summary>
    /// Store some statistics after scanning the PS script folder
    /// </summary>
    public class Stats
    {
        /// <summary>
        /// Counters filled by a directory walk; NewModuleNum is not part of NewScriptNum,
        /// NewParamNum or IsNew.
        /// </summary>
        public int NewPSScriptNum { get; set; }
        public int NewSParamNum { get; set; }
        public int NewModuleNum { get; set; }
        public int NewCmdletNum { get; set; }
        public int NewCParamNum { get; set; }
        public int NewFunctionNum { get; set; }
        public int NewFParamNum { get; set; }
        public int NewProxyNum { get; set; }
        public int RemovedParamNum { get; set; }
        /// <summary>
        /// An empty or null Error means no error, which is what IsError tests.
        /// </summary>
        public string Error { get; set; }
        public bool IsError() { return !string.IsNullOrEmpty(Error);  }
        /// <summary>
        /// Sums the parameter counters of all three kinds, e.g. 2 script, 1 cmdlet and 0 function
        /// parameters give 3.
        /// </summary>
        public int NewParamNum { get { return NewSParamNum + NewCParamNum + NewFParamNum; } }
        public int NewScriptNum { get { return NewPSScriptNum + NewCmdletNum + NewFunctionNum; } }
        /// <summary>
        /// True as soon as any counter other than NewModuleNum is positive, so a scan that only
        /// removed one parameter still counts as new and ReloadScriptLibrary then raises its event.
        /// </summary>
        public bool IsNew() { return NewScriptNum + NewParamNum + NewProxyNum + RemovedParamNum > 0; }
        public Stats()
        {
            // Starts empty so a fresh Stats reports no error.
            Error = "";
            NewPSScriptNum = 0;
            NewSParamNum = 0;
            NewModuleNum = 0;
            NewCmdletNum = 0;
            NewCParamNum = 0;
            NewFunctionNum = 0;
            NewFParamNum = 0;
            NewProxyNum = 0;
            RemovedParamNum = 0;
        }
    }

    /// <summary>
    /// Manage the script library  below a specific root folder.
    /// </summary>
    public class ScriptMgr
    {
        // --------------------------------------------------------------------


        ILocalConfig _localConfig;
        /// <summary>
        /// Taken from localConfig.Eventlog; the event calls in this class check it for null before
        /// use.
        /// </summary>
        ServiceEventLogger _eventLogger;

        /// <summary>
        /// The initializer is always overwritten by the constructor, whose parameter defaults to
        /// false; the value is only passed on to DirWalker.
        /// </summary>
        bool _addScriptFunctions = true;

        public ScriptMgr(ILocalConfig localConfig, bool addScriptFunctions = false)
        {
            _addScriptFunctions = addScriptFunctions;
            _localConfig = localConfig;
            _eventLogger = localConfig.Eventlog;
            // Fixed at construction; every path check, walk and event below refers to this folder.
            ScriptLibrary = localConfig.LocalAppEnv.GetScriptMgrFolder();
        }

        public string ScriptLibrary { get; }
        public bool CheckScriptLibrary()
        {
            // Only tests that the folder exists, not its content or access rights.
            return Directory.Exists(ScriptLibrary);
        }

        // --------------------------------------------------------------------
        public PSScript CreateDevScript(EntityContext ctx, string name, byte[] content, string subfolder, long owner)
        {
            // Validates the target path, refuses existing files, builds and connects the entity,
            // then publishes it and writes the bytes under the library lock.
            var newScriptPath = System.IO.Path.Combine(ScriptLibrary, subfolder);
            // Both the folder and the final file are checked, so a subfolder or name that resolves
            // outside the root (for example through "..") throws before anything is created.
            if (!_IsInsideLibrary(newScriptPath) || !_IsInsideLibrary(System.IO.Path.Combine(newScriptPath, name))) {
                var msg = string.Format("Can't create new script '{0}' - path is outside of the script library: {1}", name, subfolder);
                Log.DALVIREN.ErrorFormat(msg);
                throw new Exception(msg);
            }
            // A missing subfolder is created on demand instead of failing.
            if (!Directory.Exists(newScriptPath)) {
                Log.DALVIREN.WarnFormat("Creating _UPLOAD_ scripts folder: {0}", newScriptPath);
                Directory.CreateDirectory(newScriptPath);
            }

            newScriptPath = System.IO.Path.Combine(newScriptPath, name);
            // An existing file is never overwritten; the call throws instead.
            if (File.Exists(newScriptPath)) {
                var msg = string.Format("Can't create new script '{0}' - file does already exist: {1}", name, newScriptPath);
                Log.DALVIREN.ErrorFormat(msg);
                throw new Exception(msg);
            }

            // Lower-cases subfolder and name and joins them with a dot, e.g. "Tools" and "Run.ps1"
            // give "tools.run.ps1".
            var fqscriptname = ScriptFolder.CombineToGUID(subfolder, name);

            var res = ScriptRefHelper.CreateNewPSScript(ctx, newScriptPath, name, fqscriptname);

            // Uses the backslash form, the same shape ScriptFolder.Spec builds during a walk.
            res.FQScriptName = subfolder + "\\" + res.DisplayName;
            var isConnected = ctx.ConnectProxy<ScriptProxy>(res, res.FQScriptName, res.GUID, ScriptRef.SchemaProperties.MyScriptProxy, true, false, owner);
            // When ConnectProxy reports no connection, the owner is set on the script itself
            // instead.
            if (!isConnected)
            {
                res.SetScriptOwner(owner, ctx);
            }

            // The same lock guards CheckScripts, so a library check cannot run while the entity is
            // published but its file is not yet written.
            lock (_liblock)
            {
                // we have to create all children (parameters) first so we publish the complete tree at once
                res.Publish();

                try
                {
                    using (var fs = File.Create(newScriptPath))
                    {
                        fs.Write(content, 0, content.Length);
                    }

                }
                catch (Exception e)
                {
                    Log.DALVIREN.ErrorFormat(e, "Error writing uploaded file stream to: {0}", newScriptPath);
                    // On a failed write the already published entity is deleted and the exception
                    // rethrown, so no entity is left without its file.
                    ctx.DeleteEntity(res);
                    throw;
                }
            }

            return res;
        }

        private bool _IsInsideLibrary(string path)
        {
            // Normalizes the root through GetFullPath on root plus "." and strips trailing
            // separators, so "C:\Lib\" and "C:\Lib" compare equal.
            var root = Path.GetFullPath(Path.Combine(ScriptLibrary ?? "", ".")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Case-insensitive; the root itself counts as inside, and requiring a separator after
            // the root keeps "C:\Lib2" from matching "C:\Lib".
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns number of FULLY new scripts (psscript, module, cmdlet, function), else returns 0
        /// </summary>
        public int ReloadScriptLibrary(IJobConfig currentCfg, bool activeSearch)
        {
            // Runs in two phases: removal of stale entities, then a scan for new or changed files.
            var ctx = currentCfg.MyJobCtx;
            var tagHelper = currentCfg.MyTags;

            // remove all objects from backend DB that do not have any corresponding file in the script library anymore
            using (var runtimeLogger = new RuntimeLogger(Log.DALVIREN, "ScriptLibrary: Checking existing scripts"))
            {
                var removed = 0;
                lock (_liblock)
                {
                    // Done under _liblock so it cannot overlap the publish-then-write step of
                    // CreateDevScript.
                    removed = ScriptRefHelper.CheckScripts(ctx);
                }
                if (removed > 0)
                {
                    Log.DALVIREN.InfoFormat("{0} scripts removed ({1}).", removed, runtimeLogger.Elapsed);
                }
            }

            // find new scripts (or script files that have changed) to add them to the backend DB
            using (var runtimeLogger = new RuntimeLogger(Log.DALVIREN, "ScriptLibrary: Scanning for changed scripts"))
            {
                var dirWalker = new DirWalker(ScriptLibrary, ctx, tagHelper, _eventLogger, _addScriptFunctions);
                // An activator is built only for an active search; with null,
                // ScriptFolder.GetOwner returns 0 for every folder.
                var stats = dirWalker.Walk(activeSearch ? _GetActivator(currentCfg) : null);

                // The reload event fires only when the walk found or removed something.
                if (_eventLogger != null && stats.IsNew())
                {
                    _eventLogger.IScriptReload(ScriptLibrary, stats.NewPSScriptNum, stats.NewFunctionNum, stats.NewParamNum, stats.RemovedParamNum, stats.NewProxyNum, runtimeLogger.Elapsed);
                }

                // Returns only new scripts, cmdlets and functions; new parameters, proxies and
                // removed parameters are not counted.
                return stats.NewScriptNum;
            }
        }

        private IScriptActivator _GetActivator(IJobConfig currentCfg)
        {
            // Maps each home folder to its role assignment ID, for role assignments that pass
            // WellKnownIDs.IsATEAMAccount and have a non-empty trimmed HomeFolder.
            var activator = new ScriptActivator();
            foreach (var ra in currentCfg.GetEntities<RoleAssignment>().ToList())
            {
                var homefolder = ra.HomeFolder.GetTrimmed("");
                if (WellKnownIDs.IsATEAMAccount(ra) && !String.IsNullOrEmpty(homefolder))
                {
                    activator.AddFolder(homefolder, ra.ID);
                }
            }
            return activator;
        }

        /// <summary>
        /// Returns number of unmatched scripts
        /// </summary>
        public int MatchScriptProxies(EntityContext ctx, bool isInitial)
        {
            var initialTxt = isInitial ? ("Initial ") : "";

            using (var runtimeLogger = new RuntimeLogger(Log.DALVIREN, initialTxt + "ScriptLibrary Proxy matching"))
            {
                // Each call returns the proxies of its type left unmatched after setting match
                // status.
                var unmatchedScriptProxies = ctx.SetProxiesMatchStatus<ScriptProxy>(ScriptProxy.SchemaProperties.MyScript, isInitial).ToList();
                var unmatchedParamProxies = ctx.SetProxiesMatchStatus<ParamProxy>(ParamProxy.SchemaProperties.MyScriptParameter, isInitial).ToList();

                // The extra pass for missing but still used proxies runs only after the initial
                // match.
                if (!isInitial)
                {
                    // after the normal match we'll try again to find missing but used (referenced) proxies
                    var t0 = runtimeLogger.Elapsed;
                    var unmatchedScripts = _CorrectUnmatchedCount<ScriptProxy>(ctx);
                    var unmatchedParams = _CorrectUnmatchedCount<ParamProxy>(ctx);
                    var dt = runtimeLogger.Elapsed - t0;
                    // A warning is logged only when that extra pass takes over two seconds; the
                    // list it prints holds the script ExtRefs found in that pass.
                    if (dt.TotalSeconds > 2)
                    {
                        var matchedList = unmatchedScripts.Select(p => p.ExtRef).TruncateListToShortString(2000);
                        Log.DALVIREN.WarnFormat("Took {0} to detect {1} additional missing proxy refs! Missing scripts: {2}", 
                            dt, 
                            unmatchedScripts.Count() + unmatchedParams.Count() , 
                            matchedList);
                    }

                    // Merges the extra hits into the lists that are logged, counted and reported
                    // below.
                    unmatchedScriptProxies.AddRange(unmatchedScripts);
                    unmatchedParamProxies.AddRange(unmatchedParams);
                }

                var unmatchScripts = unmatchedScriptProxies.Select(proxy => proxy.ExtRef).ToList();
                var unmatchParams = unmatchedParamProxies.Select(proxy => proxy.ExtRef).ToList();

                if (unmatchScripts.Count() > 0)
                {
                    Log.DALVIREN.WarnFormat("{0}Proxy Health Check ({1}): {2} unmatched but referenced ScriptProxy instances (scripts missing): {3}",
                        initialTxt,
                        runtimeLogger.Elapsed,
                        unmatchScripts.Count(),
                        string.Join(", ", unmatchScripts));
                }

                if (unmatchParams.Count() > 0)
                {
                    Log.DALVIREN.WarnFormat("{0}Proxy Health Check ({1}): {2} unmatched but referenced ParamProxy instances (script parameters missing): {3}",
                        initialTxt,
                        runtimeLogger.Elapsed,
                        unmatchParams.Count(),
                        string.Join(", ", unmatchParams));
                }

                var unmatchedCount = unmatchScripts.Count() + unmatchParams.Count();
                // The event fires only for a non-zero count that differs from the last one
                // reported, e.g. counts 5, 0, 5 report only the first 5, because 0 does not reset
                // the stored value.
                if ((unmatchedCount > 0) && (unmatchedCount != _lastUnmatchedCount))
                {
                    _lastUnmatchedCount = unmatchedCount;
                    if (_eventLogger != null)
                    {
                        _eventLogger.IScriptProxyStatus(isInitial, unmatchScripts, unmatchParams, runtimeLogger.Elapsed);
                    }
                }

                return unmatchedCount;
            } // using
        }

        /// <summary>
        /// Starts at 0 and only takes non-zero values, so it holds the last non-zero count
        /// reported.
        /// </summary>
        int _lastUnmatchedCount;

        /// <summary>
        /// Looks at proxies with a missing reference and UnmatchedCount above zero. Those still in
        /// use, through associated entities or the type-specific RM references, get UnmatchedCount
        /// reset to 0 and are returned. All others are only counted and kept.
        /// </summary>
        private static IEnumerable<ProxyType> _CorrectUnmatchedCount<ProxyType>(EntityContext ctx) where ProxyType : Proxy
        {
            var result = new List<ProxyType>();

            var unreffedCount = 0;
            string proxyTypeName = String.Empty;

            var problems = ctx.GetEntities<ProxyType>(false).Where(p => p.RT_RefMissing && p.UnmatchedCount > 0).ToList();
            foreach (var proxy in problems)
            {
                // Holds the class name of the last proxy seen and is used only in the log line.
                proxyTypeName = proxy.ClassName;
                if (proxy.HasAssociatedEntities())
                {
                    proxy.UnmatchedCount = 0;
                    result.Add(proxy);
                    continue;
                }

                if ((proxy is ScriptProxy) && 
                    (proxy.IsRMReferenced(ScriptProxy.SchemaProperties.MyRMProfileActions) || proxy.IsRMReferenced(ScriptProxy.SchemaProperties.MyRMQueryScripteds)))
                {
                    proxy.UnmatchedCount = 0;
                    result.Add(proxy);
                    continue;
                }

                if ((proxy is ParamProxy) && (proxy.IsRMReferenced(ParamProxy.SchemaProperties.MyRMParamQueryRefs)))
                {
                    proxy.UnmatchedCount = 0;
                    result.Add(proxy);
                    continue;
                }

                unreffedCount++;
            }

            if (unreffedCount > 0)
            {
                // Share of unused ones among all problem proxies, e.g. 3 of 12 gives 25; problems
                // is non-empty whenever unreffedCount is positive, so there is no division by
                // zero.
                var procUnmatched = (unreffedCount * 100) / problems.Count;
                Log.DALVIREN.InfoFormat("Temporarily keeping {0} ({1}%) unused unmatched '{2}' elements.", unreffedCount, procUnmatched, proxyTypeName);
            }

            return result;
        }

        public static IEnumerable<string> RemoveOldProxies<ProxyType>(EntityContext ctx, int olddays, int unmatched) where ProxyType : Proxy
        {

            // sort by unmatched time to get the aged ones first
            var oldProxies = ProxyHelper.GetOldProxies<ProxyType>(ctx, unmatched, olddays).ToList();
            // Nothing old enough means nothing is deleted and an empty list is returned.
            if (oldProxies.Count <= 0)
            {
                return new List<String>();
            }

            // Taken as the oldest on the assumption that ProxyHelper.GetOldProxies returns the
            // aged ones first.
            var oldest = oldProxies.FirstOrDefault();
            var toProcPercent = _GetOldPercent(oldProxies.Count, oldest, olddays, PROXY_BASEPERCENT);

            // Integer batch size, e.g. 40 proxies at 20% give 8; a single proxy at 50% gives 0,
            // which is raised to 1 below so each call deletes at least one.
            var toProcess = oldProxies.Count * toProcPercent / 100;
            if (toProcess <= 0)
            {
                toProcess = 1;
            }

            Log.DALVIREN.WarnFormat("Found {0} OLD Proxy elements (unmatched > {1}, days > {2}), removing {3}% = {4}...", oldProxies.Count, unmatched, olddays, toProcPercent, toProcess);

            var deletedExtrefs = new List<string>();

            // start removing then
            foreach (var proxyToKill in oldProxies)
            {
                Log.DALVIREN.WarnFormat(" *** Removing {0}: {1} ({2}), unmatched since {3}", proxyToKill, proxyToKill.ExtRef, proxyToKill.UnmatchedCount, proxyToKill.LastMatched);
                deletedExtrefs.Add(proxyToKill.ExtRef);
                ctx.DeleteEntity(proxyToKill);

                // Stops after the batch size; the remaining old proxies wait for a later call.
                if (deletedExtrefs.Count >= toProcess) { break; }
            }

            return deletedExtrefs;
        }

        /// <summary>
        /// Stepwise percentage clean up handling
        /// Default: after 3 days we'll delete 10% of old elements
        ///          then 20%, 30%, ... up to 50%
        /// </summary>
        private static int _GetOldPercent(int oldnum, Proxy oldest, int olddays = 3, int baseperc = PROXY_BASEPERCENT)
        {
            // With no oldest proxy or fewer old proxies than baseperc (10 by default), the maximum
            // of 50% is used.
            if ((oldest == null) || (oldnum < baseperc))
            {
                return (PROXY_MAXPERCENT);
            }

            // Holds the number of days, from ProxyHelper.GetAgeDays, by which the oldest proxy
            // exceeds olddays.
            var secondsOlder = ProxyHelper.GetAgeDays(oldest) - olddays;

            if (!Log.DALVIREN.DbgAssertFormat(secondsOlder >= 0,
                "Unexpected age of {0} to remove: {1}, should be more than {2} days old",
                oldest.ClassName, oldest.LastMatched, olddays))
            {
                // If the oldest is younger than olddays, the failed assert falls back to the base
                // percentage.
                return baseperc;
            }

            // increase percentage along age: 24h = +10%, 48h = +20%, ...
            var garbagePercent = baseperc * (1 + secondsOlder);
            return Math.Min(PROXY_MAXPERCENT, garbagePercent);
        }

        /// <summary>
        /// Base step per day beyond olddays and the cap on the share deleted per call.
        /// </summary>
        private const int PROXY_BASEPERCENT = 10;
        private const int PROXY_MAXPERCENT = 50;






        public int ExportScripts(IJobConfig config, string filepath)
        {
            // create a new context and fill it with cloned entities
            var target = new EntityContext(config.MyJobCtx);
            // Clones each PSScript tree into a new context built from the job context, writes that
            // context as XML and returns its size.
            var scripts = config.MyJobCtx.GetEntities<PSScript>().ToList();

            var msg = string.Format("Exporting {0} ScriptItem elements", scripts.Count());
            using (new RuntimeLogger(Log.DALVIREN, msg))
            {
                foreach (var script in scripts)
                {
                    ScriptRefHelper.CloneScriptTree(script, target, false);
                }
            }

            // Counts every cloned entity, parameters included, not just scripts.
            var total = target.Size;

            msg = string.Format("Writing {0} Script/Parameter elements to: {1}", total, filepath);
            using (new RuntimeLogger(Log.DALVIREN, msg))
            { 

                // write context to file
                var provider = new EntityXMLFileStreamProvider();
                EntityXMLHandler.SaveEntityXML(target, provider, filepath, false);
            }

            return total;
        }

        /// <summary>
        /// Loads the XML into a separate source context, then clones each script tree into the job
        /// context, passing connect and active through.
        /// </summary>
        public int ImportScripts(IJobConfig config, string filepath, bool connect = false, bool active = false)
        {
            var target = config.MyJobCtx;

            // read context from file
            EntityContext source;
            using (new RuntimeLogger("Reading Script/Parameter elements from: " + filepath))
            {
                var provider = new EntityXMLFileStreamProvider();
                source = EntityXMLHandler.LoadEntityXML(provider, filepath, config.MyJobCtx);
            }

            var scripts = source.GetEntities<PSScript>().ToList();

            var cloned = 0;
            var msg = string.Format("Importing {0} PSScript elements", scripts.Count());

            using (new RuntimeLogger(Log.DALVIREN, msg))
            {
                foreach (var script in scripts)
                {
                    cloned = cloned + ScriptRefHelper.CloneScriptTree(script, target, connect, active);
                }
            }

            // A mismatch between cloned and loaded entities is only logged; the cloned count is
            // returned either way.
            Log.DALVIREN.DbgAssertFormat(cloned == source.Size, "??? {0} entities in scriptlib XML, but {1} imported???", source.Size, cloned);

            return cloned;
        }

        /// <summary>
        /// Sums what ScriptRefHelper.ConnectProxies returns for each ScriptRef in the job context;
        /// the variable named cloned holds that sum.
        /// </summary>
        public int ConnectProxies(IJobConfig config, bool active = false)
        {
            var target = config.MyJobCtx;
            var scripts = target.GetEntities<ScriptRef>().ToList();

            var cloned = 0;
            var msg = string.Format("Connecting {0} ScriptRef elements", scripts.Count());

            using (new RuntimeLogger(Log.DALVIREN, msg))
            {
                foreach (var script in scripts)
                {
                    cloned = cloned + ScriptRefHelper.ConnectProxies(target, script, active);
                }
            }

            return cloned;
        }



        /// <summary>
        /// Shared by CreateDevScript and ReloadScriptLibrary to keep publish-and-write apart from
        /// the library check.
        /// </summary>
        private readonly object _liblock = new object();
    }

    /// <summary>
    /// Small helper class to maintain folder structure information for recursive handling in DirWalker.
    /// </summary>
    class ScriptFolder
    {
        /// <summary>
        /// The parent list is copied, so adding to a child's hierarchy never changes its parent; a
        /// root starts with empty GUID and Spec.
        /// </summary>
        private ScriptFolder(string folder, IScriptActivator activator = null, List<string> parentlist = null)
        {
            Folder = folder;
            GUID = string.Empty;
            Spec = string.Empty;
            if (parentlist == null) {
                _Hierarchy = new List<string>();
            } else {
                _Hierarchy = new List<string>(parentlist);
            }
            _Activator = activator;
        }

        public static ScriptFolder CreateRoot(string rootFolder = "", IScriptActivator activator = null)
        {
            return new ScriptFolder(rootFolder, activator);
        }

        public ScriptFolder CreateChild(string subfolder)
        {
            // Folder, GUID and spec all extend the parent's, e.g. root then "Tools" gives "tools"
            // and "Tools", and a further "Sub" gives "tools.sub", "Tools\Sub" and hierarchy
            // ["Tools", "Sub"].
            var child = new ScriptFolder(Path.Combine(Folder, subfolder), _Activator, _Hierarchy)
            { GUID = GetScriptGUID(subfolder), Spec = GetScriptSpec(subfolder)};
            child._Hierarchy.Add(subfolder);
            return child;
        }

        public string GetScriptSpec(string childname)
        {
            if (String.IsNullOrEmpty(Spec))
            {
                return childname;
            }
            return String.Join("\\", Spec, childname);
        }

        /// <summary>
        /// The name is lower-cased and appended to this folder's GUID with a dot; at the root it
        /// stands alone.
        /// </summary>
        public string GetScriptGUID(string scriptname)
        {
            var combined = _ToGUIDString(scriptname);
            if (String.IsNullOrEmpty(GUID))
            {
                return combined;
            }
            return _CombineGUIDs(GUID, combined);
        }

        private static string _ToGUIDString(string name)
        {
            return name.ToLowerInvariant();
        }

        private static string _CombineGUIDs(string parentGUID, string partGUID)
        {
            return string.Join(".", parentGUID, partGUID);
        }

        /// <summary>
        /// Parameter GUIDs append a lower-cased name after '#', e.g. "tools.run.ps1#path".
        /// </summary>
        public static string CombineParamGUID(string scriptGUID, string paraName)
        {
            return scriptGUID + "#" + _ToGUIDString(paraName);
        }

        /// <summary>
        /// Lower-cases subFolder as a whole, so separators inside it are kept as they are rather
        /// than turned into dots.
        /// </summary>
        public static string CombineToGUID(string subFolder, string part)
        {
            return _CombineGUIDs(_ToGUIDString(subFolder), _ToGUIDString(part));
        }

        public string GUID { get; private set; }
        public string Spec { get; private set; }
        public string Folder { get; private set; }

        public string[] Hierarchy
        {
            // Returns a copy, so callers cannot change the stored hierarchy.
            get { return _Hierarchy.ToArray(); }
        }

        public long GetOwner()
        {
            // Returns 0 when there is no activator or at the root, where the hierarchy is empty;
            // otherwise the owner comes from the top-level subfolder, so nested folders share it.
            if ((_Activator == null) || string.IsNullOrEmpty(RootSubfolder))
            {
                return 0;
            }
            return _Activator.GetOwner(RootSubfolder, 0);
        }

        public string RootSubfolder
        {
            // The first folder below the root, or null at the root itself.
            get { return _Hierarchy.FirstOrDefault(); }
        }

        private List<String> _Hierarchy;
        private IScriptActivator _Activator;

    }
}
