/*
 * Walks a directory tree of .ps1 and .vbs files and brings the script entities in an EntityContext
 * in line with them. Walk creates a root ScriptFolder and recurses depth-first through
 * _WalkDirectoryTree, which lists the scripts and subfolders of each folder, skips hidden or
 * system entries and logs listing errors. Each file goes to _ParseScript, which grants the script
 * entity, tags new scripts, reads PowerShell metadata through two parsers whose results are
 * merged, optionally syncs the functions a script defines, and deletes parameters no longer
 * declared. One Stats object is passed through the whole walk, and the active flag is true only
 * when an activator is given.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.PowerShell;
using Com.JalreNix.Util.Util;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

namespace Com.JalreNix.BE.Backend.ScriptLibrary
{
    /// <summary>
    /// The script library builder that builds the script library automatically from
    /// the ScriptLibrary directory.
    /// </summary>
    /// <remarks>
    /// The script library might contain:
    /// <ul>
    /// <li>Powershell skripte (*.ps1)</li>
    /// <li>Powershell Core skripte (*.ps1)</li>
    /// <li>Windows Vbs scripts (*.vbs)</li>
    /// </ul>
    /// </remarks>
    internal class DirWalker
    {
        /// <summary>
        /// Root of the walk; the constructor does not check that it exists, so a missing root shows
        /// up as a caught DirectoryNotFoundException when the walk first lists it.
        /// </summary>
        private readonly System.IO.DirectoryInfo _DataRoot;
        private readonly EntityContext _Ctx;
        private readonly TagHelper _TagHlp;
        private readonly ServiceEventLogger _EventLogger;
        /// <summary>
        /// When true, a script that the parser reports as a function script gets the LIB tag, and
        /// its functions are kept as separate ScriptFunction entities.
        /// </summary>
        private readonly bool _addScriptFunctions;

        public DirWalker(string rootdir, EntityContext ctx, TagHelper taghlp, ServiceEventLogger eventLogger, bool addScriptFunctions = false)
        {
            _DataRoot = new System.IO.DirectoryInfo(rootdir);
            _Ctx = ctx;
            _TagHlp = taghlp;
            _EventLogger = eventLogger;
            _addScriptFunctions = addScriptFunctions;
        }

        /// <summary>
        /// The core functionality of the builder. It imports the content of the Data-Directory.
        /// </summary>
        public Stats Walk(IScriptActivator activator = null)
        {
            // The active flag is derived from the activator: Walk() with no argument passes false,
            // and the grant helpers may then return null for scripts, which _ParseScript skips.
            ScriptFolder rf = ScriptFolder.CreateRoot(_DataRoot.FullName, activator);
            Stats stats = new Stats();
            // The same Stats instance is shared by every recursive call, so the returned totals
            // cover the whole tree.
            _WalkDirectoryTree(stats, rf, activator != null);
            return stats;
        }

        private void _WalkDirectoryTree(Stats stats, ScriptFolder folder, bool active)
        {
            string f = folder.Folder;
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(f);

            //
            // Process the Powershell scripts and VB scripts
            //
            IEnumerable<System.IO.FileInfo> scripts = null;
            // Both GetFiles calls return arrays eagerly, so listing errors surface here; on error,
            // scripts stays null and no file in this folder is parsed, but its subfolders are
            // still tried below.
            try
            {
                scripts = di.GetFiles("*.ps1").Concat(di.GetFiles("*.vbs"));
            }
            catch (UnauthorizedAccessException uae)
            {
                Log.DALVIREN.WarnFormat(uae, "Restricted access to '{0}'", f);
                _EventLogger?.WScriptParsing(f, ILog.GetInnerExceptionsString(uae));
            }
            catch (System.IO.DirectoryNotFoundException dnfe)
            {
                Log.DALVIREN.WarnFormat(dnfe, "'{0}' not found", f);
                _EventLogger?.WScriptParsing(f, ILog.GetInnerExceptionsString(dnfe));
            }

            if (scripts != null)
            {
                foreach (System.IO.FileInfo script in scripts)
                {
                    // Each file has its own try, so one failing script is logged and reported
                    // while the rest of the folder is still processed.
                    try
                    {
                        System.IO.FileAttributes attr = script.Attributes;
                        // Entries with the Directory, Hidden or System attribute are skipped with
                        // a warning and never reach _ParseScript.
                        if ((attr & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory ||
                            (attr & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden ||
                            (attr & System.IO.FileAttributes.System) == System.IO.FileAttributes.System)
                        {
                            Log.DALVIREN.WarnFormat("Ignoring hidden/system script file in ScriptLibrary: {0} ({1})",
                                         script.FullName, attr.ToString());
                            continue;
                        }
                        _ParseScript(stats, folder, script, active);
                    }
                    catch (Exception e)
                    {
                        string err = $"Error occured on parsing script file '{script.FullName}'.";
                        Log.DALVIREN.ErrorFormat(e, err);
                        _EventLogger?.EError(e, err);
                    }
                }
            }

            //
            // Process the subfolder
            //
            System.IO.DirectoryInfo[] subdirs = new System.IO.DirectoryInfo[0];
            // subdirs starts as an empty array, so a failed listing means no recursion rather than
            // a null reference in the loop.
            try
            {
                subdirs = di.GetDirectories();
            }
            catch (UnauthorizedAccessException uae)
            {
                Log.DALVIREN.WarnFormat(uae, "Restricted access to '{0}'", f);
                _EventLogger?.WScriptParsing(f, ILog.GetInnerExceptionsString(uae));
            }
            catch (System.IO.DirectoryNotFoundException dnfe)
            {
                Log.DALVIREN.WarnFormat(dnfe, "'{0}' not found", f);
                _EventLogger?.WScriptParsing(f, ILog.GetInnerExceptionsString(dnfe));
            }
            foreach (System.IO.DirectoryInfo subdir in subdirs)
            {
                System.IO.FileAttributes attrs = subdir.Attributes;
                // A zero Directory bit means the entry is not a directory; entries that are
                // Hidden, Offline, System or Temporary are skipped too, together with their whole
                // subtree. Exceptions raised in this loop are not caught in this method.
                if ((attrs & System.IO.FileAttributes.Directory) == 0 ||
                    (attrs & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden ||
                    (attrs & System.IO.FileAttributes.Offline) == System.IO.FileAttributes.Offline ||
                    (attrs & System.IO.FileAttributes.System) == System.IO.FileAttributes.System ||
                    (attrs & System.IO.FileAttributes.Temporary) == System.IO.FileAttributes.Temporary
                    )
                {
                    Log.DALVIREN.WarnFormat("Ignoring hidden/system folder in ScriptLibrary: {0} ({1})",
                                     subdir.FullName, attrs.ToString());
                    continue;
                }

                // The child folder is named after the subdirectory and inherits the parent's
                // hierarchy; the same stats and active flag carry down.
                var subfolder = folder.CreateChild(subdir.Name);
                _WalkDirectoryTree(stats, subfolder, active);
            }
        }


        private PSScript _ParseScript(Stats stats, ScriptFolder folder, System.IO.FileInfo fi, bool active)
        {
            bool isNew = false;

            // GrantScript finds or creates the entity for this file and reports through isNew
            // whether it was created.
            PSScript script = ScriptRefHelper.GrantScript(_Ctx, fi, folder, stats, active, out isNew);
            // Only an inactive walk may get a null script back; in an active walk the code below
            // uses the result without a null check.
            if (!active && script == null)
                return null;

            // Tags are assigned only when the script is first created: from its proxy if
            // SetTagsFromProxy succeeds, otherwise from the folder hierarchy's tag items and the
            // file name. Existing scripts keep their tags.
            if (isNew)
            {
                if (!ScriptRefHelper.SetTagsFromProxy(script))
                {
                    var tags = _TagHlp.GrantTagItems(folder.Hierarchy);
                    ScriptRefHelper.SetTagsFromName(script, fi.Name, tags);
                }
            }
            // The file's UTC write time is stored on every walk, for new and existing scripts
            // alike.
            script.RT_LastEdited = fi.LastWriteTimeUtc;

            // Parameters not matched by a GrantParam call below remain in GetWhatsLeft and are
            // deleted at the end of this method.
            ParamHandler parhdlr = new ParamHandler(script);
            if (script.Type == ScriptType.POWERSHELL)
            {
                //
                // Extract tags/types from script file via builtin ScriptParser
                //
                PSScriptParser ppPar = new PSScriptParser();
                // The ScriptParser is set up with the marker strings and line limit from
                // ScriptRefHelper; its result is merged into the PSScriptParser result, which is
                // what the fields below are read from.
                ScriptParser dalvirenPar = new ScriptParser(ScriptRefHelper.STR_TAG, ScriptRefHelper.STR_PARAM, ScriptRefHelper.STR_TYPE,
                                              ScriptRefHelper.STR_DESC, ScriptRefHelper.MAX_LINES);
                try
                {
                    ScriptParser.ParseResult dalvirenParas = dalvirenPar.AnalyzeScriptFile(fi.FullName);
                    ScriptParser.ParseResult parsed = ppPar.AnalyzeScriptFile(fi.FullName);
                    if (dalvirenParas != null)
                    {
                        // (-stype choice -stypeargs $CHOICELIST [-style toggle [-stypeargs 1:0]) equivalence
                        _ProcessTypeParams(dalvirenParas, fi.FullName);
                        parsed.Merge(dalvirenParas); // set Type, TypeParam, Info,...
                    }
                    ScriptParser.ParseResult param = parsed;

                    // Set Script fields
                    ScriptRefHelper.SetDescriptionFields(script, param);
                    // A required version of 7.2 gives true, while 5.1 or no required version gives
                    // false.
                    script.RequiresPSCore = param.RequiredPSVersion != null && param.RequiredPSVersion.Major >= 6;
                    ModelHelper.SetStrCollProp(script, ScriptRef.SchemaProperties.LIST_OutputTypes, param.OutputTypes, ",");
                    ModelHelper.CompileToParameterSetString(script, ScriptRef.SchemaProperties.LIST_ParameterSets, param.ParameterSets, "\n");
                    // A null or empty default parameter set is stored as an empty string.
                    script.DefaultParamSet = string.IsNullOrEmpty(param.DefaultParameterSet) ? string.Empty : param.DefaultParameterSet;

                    // Clears any message left by an earlier failed parse; the catch below sets it
                    // again if this parse fails.
                    script.RT_ErrorMsg = "";

                    if (_addScriptFunctions && param.IsFunctionScript)
                    {
                        // LIB is removed and then added again so it appears once; the list without
                        // LIB is handed on as the base tags for new functions.
                        var tagsNoLIB = ModelHelper.RemoveTag(script.IDLIST_Tags, WellKnownIDs.ID_TAG_LIB, _Ctx);

                        var newtags = ModelHelper.AddTag(tagsNoLIB, WellKnownIDs.ID_TAG_LIB, _Ctx);
                        script.IDLIST_Tags = IDList.ToSerializedIDs(newtags, true);

                        _ParseScriptFunctions(stats, script, ppPar, tagsNoLIB, active);
                    }
                    else if (script.GetScriptFunctions().Count() > 0)
                    {
                        // When function import is off or the script is no longer a function
                        // script, every stored function of it is deleted.
                        _RemoveAllScriptFunctions(script);
                    }


                    // Check parameters
                    foreach (ScriptParser.AnalyzedParameter ap in param.Parameters.Values)
                    {
                        // Each granted parameter is taken off the handler's leftover list.
                        ScriptRefHelper.GrantParam(_Ctx, script, ap, parhdlr, stats, active);
                    }
                }
                catch (Exception e)
                {
                    // The error is kept on the script. Parameters not granted before the exception
                    // stay in the leftover list and are deleted below, so an early failure removes
                    // all of the script's stored parameters.
                    script.RT_ErrorMsg = ILog.GetInnerExceptionsString(e);
                    _EventLogger?.WScriptParsing(script.FQScriptName, script.RT_ErrorMsg);
                    Log.DALVIREN.ErrorFormat(e, "Error parsing script '{0}'", script.GUID);
                }
            }
            else if (script.Type == ScriptType.VBSCRIPT)
            {
                // VBS scripts: add a single parameter 
                ScriptParser.AnalyzedParameter param = new ScriptParser.AnalyzedParameter("", "", -1, "")
                {
                    Description = "VBScript argument list",
                    Order = 0,
                    ParameterName = "Arguments"
                };
                // A VBScript always has exactly one parameter, "Arguments" at order 0, so any
                // other stored parameter ends up in the leftovers. For a type that is neither
                // PowerShell nor VBScript nothing is granted, and every stored parameter is
                // deleted.
                ScriptRefHelper.GrantParam(_Ctx, script, param, parhdlr, stats, active);
            }

            // delete unused script parameters
            var unused = parhdlr.GetWhatsLeft();
            if (unused.Count > 0)
            {
                _DeleteUnusedParameters(stats, unused, script.FQScriptName);
            }

            return script;
        }

        private void _DeleteUnusedParameters(Stats stats, List<ScriptParameter> unused, string scriptname)
        {
            // The removed count is added to the stats before the entities are deleted.
            stats.RemovedParamNum += unused.Count;
            var unusedtags = unused.Select(p => p.ToStringD());    // don't create localized text here
            Log.DALVIREN.WarnFormat("Script '{0}': Unlinking and deleting {1} unused parameters {2}", scriptname, unused.Count, String.Join(",", unusedtags));

            // first remove internal usage
            ScriptRefHelper.UnlinkScriptParameters(unused);
            // delete private entities
            _Ctx.DeleteEntities(unused);
        }

        /// <summary>
        /// Parse script functions from the main powershell script and 
        /// updates the parent script functions (GUList)
        /// </summary>
        private void _ParseScriptFunctions(Stats stats, PSScript parent, PSScriptParser parser, IEnumerable<TagItem> parentTagsNoLib, bool active)
        {
            /* In order to remove a previous element we have to compare
            stored functions with functions from file to find differences
            */
            var unusedFuncs = parent.GetScriptFunctions().ToList();

            // Each ParseResult is one function found in the parent's file, read with the same
            // parser instance used for the parent.
            foreach (ScriptParser.ParseResult presult in parser.AnalyzeFunctionScript(parent.FilePath))
            {
                ScriptFunction func = ScriptRefHelper.GrantScriptFunction(_Ctx, presult, parent, stats, active, out bool isNew);
                // As with scripts, only an inactive walk can skip a function that was not granted.
                if (!active && func == null)
                    continue;
                if (isNew)
                {
                    if (!ScriptRefHelper.SetTagsFromProxy(func))
                    {
                        ScriptRefHelper.SetTagsFromName(func, presult.Name, parentTagsNoLib);
                    }
                }
                else
                {
                    // A newly created function was never in the stored list, so only existing ones
                    // need removing here.
                    unusedFuncs.Remove(func);
                }

                // Set Script fields
                func.RequiresPSCore = presult.RequiredPSVersion != null && presult.RequiredPSVersion.Major >= 6;

                // Check parameters
                ParamHandler parhdlr = new ParamHandler(func);
                foreach (var ap in presult.Parameters.Values)
                {
                    // Every function has its own ParamHandler, so its leftovers are judged apart
                    // from the parent script's parameters.
                    ScriptRefHelper.GrantParam(_Ctx, func, ap, parhdlr, stats, active);
                }
                // delete unused script parameters
                var unused = parhdlr.GetWhatsLeft();
                if (unused.Count > 0)
                {
                    _DeleteUnusedParameters(stats, unused, func.FQScriptName);
                }
            }

            // finally delete unused functions
            foreach (ScriptFunction unused in unusedFuncs)
            {
                // Clearing ParentScript detaches the function from its parent before the entity is
                // deleted.
                unused.ParentScript = null; // remove from parent
                _DeleteUnusedScriptFunction(unused);
            }
        }

        /// <summary>
        /// Script functions might be deleted from the main script later
        /// </summary>
        private void _RemoveAllScriptFunctions(ScriptRef parent)
        {
            // ToList takes a copy, because clearing ParentScript changes the parent's function
            // collection while the loop runs.
            foreach (ScriptFunction unused in parent.GetScriptFunctions().ToList())
            {
                unused.ParentScript = null; // remove from parent
                _DeleteUnusedScriptFunction(unused);
            }

        }

        /// <summary>
        /// Script functions might be deleted from the main script.
        /// This function removes all blank functions from context with all parameters
        /// </summary>
        private bool _DeleteUnusedScriptFunction(ScriptFunction func)
        {
            // A function without a proxy is not deleted and the method returns false; the callers
            // ignore this result, and the function stays in the context after being detached.
            ScriptProxy px = func.MyScriptProxy;
            if (px == null)
            {
                return false;
            }

            Log.DALVIREN.WarnFormat("{0} missing: {1} ({2})", func, func.FQScriptName, func.FilePath);

            ScriptRefHelper.UnlinkScript(func, px);
            int nn = _Ctx.DeleteEntity(func);
            // DeleteEntity's count includes the function itself, so a result of 4 is logged as 3
            // parameters.
            Log.DALVIREN.WarnFormat("{0} with {1} parameters deleted.", func, nn - 1);
            return true;
        }

        /// <summary>
        /// Rewrites choice and validateset parameters to string in place and returns how many
        /// choice parameters were rewritten; validateset rewrites are not counted.
        /// </summary>
        private int _ProcessTypeParams(ScriptParser.ParseResult dalvirenParas, string scriptfile)
        {
            int typeCommandsFound = 0;

            foreach (string parName in dalvirenParas.Parameters.Keys)
            {
                ScriptParser.AnalyzedParameter ap = dalvirenParas.Parameters[parName];
                // For example, Type "choice" with TypeParam "$CM_SITE_LIST" becomes Type string
                // with choice name "$CM_SITE_LIST"; an empty TypeParam leaves the type as choice.
                if (ap.Type.Equals(ScriptRefHelper.STR_CHOICE, StringComparison.OrdinalIgnoreCase))
                {
                    // -Stype choice -StypeArgs $CM_SITE_LIST -Stype name
                    //      name is $CM_SITE_LIST in the above example
                    // combine Type and TypeParam
                    string archoicename = ap.TypeParam;
                    if (!string.IsNullOrEmpty(archoicename))
                    {
                        ap.Type = ScriptRefHelper.STR_STRING;
                        ap.DALVIRENChoiceName = archoicename;
                        typeCommandsFound++;
                    }
                }
                else if (ap.Type.Equals(ScriptRefHelper.STR_VALIDATESET, StringComparison.OrdinalIgnoreCase))
                {
                    // -stype validateset -stypeargs "i,j,e"
                    string vallist = ap.TypeParam;
                    // For a TypeParam of "i,j,e" the list is split on commas into the values i, j
                    // and e before the type becomes string.
                    ap.SetValidateSet(StrHelper.StringToColl(vallist, ',', true, null));
                    ap.Type = ScriptRefHelper.STR_STRING;
                }
            }
            return typeCommandsFound;
        }

    }
}
