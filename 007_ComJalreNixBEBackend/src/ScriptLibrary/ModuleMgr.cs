/*
 * Copies every ScriptRef of a source context into the target context as functions of a module
 * folder named after the module, adding tags and parameters. The counts are kept in a Stats
 * object. The new-script count is returned, or -1 if an exception occurs.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.PowerShell;
using Com.JalreNix.Util.Util;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Com.JalreNix.BE.Backend.ScriptLibrary
{
    /// <summary>
    /// Class for importing PSModules
    /// </summary>
    public class ModuleMgr
    {
        private readonly EntityContext _TargetCtx;
        private readonly TagHelper _Taghlp;
        private readonly ServiceEventLogger _eventLogger;

        public ModuleMgr(EntityContext ctx, TagHelper taghelper, ServiceEventLogger eventLogger)
        {
            _TargetCtx = ctx;
            _Taghlp = taghelper;
            _eventLogger = eventLogger;
        }

        /// <summary>
        /// Imports the functions of the module from the source context.
        /// </summary>
        public int LoadModuleFunctionsRaw(string modulename, EntityContext srcCtx, bool activeSearch)
        {
            // The module folder is a child of an unnamed root without an activator, so its
            // hierarchy provides the tags.
            ScriptFolder moduleFolder = ScriptFolder.CreateRoot("", null).CreateChild(modulename);
            Stats stats = new Stats();
            stats.NewModuleNum++;

            // The runtime logger times the import; its Elapsed value goes into the load event.
            using (RuntimeLogger rl = new RuntimeLogger(Com.JalreNix.Util.Logging.Log.DALVIREN, "Loading module: " + modulename, true))
            {
                try
                {
                    List<ScriptRef> psfun = srcCtx.GetEntities<ScriptRef>(false).ToList();
                    foreach (ScriptRef psFun in psfun)
                    {
                        _ImportFunction(moduleFolder, psFun, stats, activeSearch);
                    }
                    // An event is raised only if something new was created; for example, 0 new
                    // scripts but 2 new parameters still raise one.
                    if (stats.NewScriptNum + stats.NewParamNum + stats.NewProxyNum > 0 && _eventLogger != null)
                        _eventLogger.IModuleLoad(modulename, stats.NewScriptNum, stats.NewParamNum, stats.NewProxyNum, rl.Elapsed);
                }
                catch (Exception e)
                {
                    Log.DALVIREN.ErrorFormat(e, "Error importing module - ignored: {0}", modulename);
                    _eventLogger?.WModuleParsing(modulename, "Exception", e);
                    // -1 tells the caller the import failed; anything already granted stays in the
                    // context.
                    return -1;
                }
            }
            return stats.NewScriptNum;
        }


        private void _ImportFunction(ScriptFolder module, ScriptRef func, Stats stats, bool activeSearch)
        {
            ScriptRef script = ScriptRefHelper.FromRawModuleFunction(_TargetCtx, func, module.Spec, stats, activeSearch);
            // In passive mode a function with no entity is skipped.
            if (!activeSearch && script == null)
                return;

            // tags only set from proxy or module folder
            if (!ScriptRefHelper.SetTagsFromProxy(script))
            {
                var tags = _Taghlp.GrantTagItems(module.Hierarchy).ToList();
                ScriptRefHelper.SetTagsFromName(script, func.DisplayName, tags);
            }

            // Clears any earlier error text on the imported function.
            script.RT_ErrorMsg = "";

            // Each source parameter is carried over through FromRawParam.
            foreach (ScriptParameter param in func.MyScriptParameters)
            {
                ScriptRefHelper.FromRawParam(_TargetCtx, script, param, stats, activeSearch);
            }
        }
    }
}
