/*
 * Describes one script module given by a spec string. The constructor derives the module name from
 * the spec through ScriptRefHelper and builds the cache file path from the modules folder and that
 * name.
 */
using Com.JalreNix.BE.Backend.ScriptLibrary;

namespace Com.JalreNix.BE.ResourceMgr
{
    internal class PSModule
    {
        public PSModule(string modulesfolder, string modulespec)
        {
            Spec = modulespec;

            // Name must be set before CacheFile, because the cache file path is built from it.
            Name = ScriptRefHelper.GetModuleName(modulespec);
            
            CacheFile = ScriptRefHelper.GetModuleCacheName(modulesfolder, Name);
        }


        public string Spec
        { get; private set;
        }

        public string Name
        {
            get; private set;
        }

        public string CacheFile
        {
            get; private set;
        }
    }
}
