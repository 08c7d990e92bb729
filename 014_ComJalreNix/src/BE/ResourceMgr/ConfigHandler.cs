/*
 * Holds the configuration snapshot that jobs run against and swaps in a newer one from the
 * provider when a new execution context is requested. A master handler always keeps its initial
 * snapshot. Other handlers ask the provider for its current config and switch to it under a lock.
 * GetRecentExecutionContext returns the current snapshot without asking the provider.
 */
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.BE.ResourceMgr
{

    public class ConfigHandler : IConfigHandler
    {

        internal CurrentConfig CurrentCfg
        {
            get;
            private set;
        }

        IConfigProvider _cfgReloader = null;

        readonly object _lock = new object();
        bool _isMaster = false;

        internal ConfigHandler(LocalConfig localCfg, CurrentConfig initialConfig, IConfigProvider cfgReloader, bool isMaster)
        {
            LocalConfig = localCfg;
            CurrentCfg = initialConfig;
            _cfgReloader = cfgReloader;
            _isMaster = isMaster;

        }

        internal void Close()
        {

        }

        public ILocalConfig LocalConfig
        {
            get;
        }



        public ISchemaRegistry Model
        {
            get
            {
                return CurrentCfg.Model;
            }
        }

        public IJobConfig GetRecentExecutionContext()
        {
            return CurrentCfg;
        }

        public IJobConfig GetNewExecutionContext()
        {
            // A master never asks the provider, so on a master `_cfgReloader` is not used here.
            if (_isMaster)
            {
                return CurrentCfg;
            }
            CurrentConfig newconfig = _cfgReloader.GetCurrentConfig();
            // A cheap check outside the lock, so that the common no-change case takes no lock.
            if (newconfig == CurrentCfg)
            {
                //no reload required
                return CurrentCfg;
            }
            lock (_lock)
            {
                // Checked again under the lock so that when several callers see the same new
                // snapshot, only the first logs the switch and assigns it.
                if (newconfig != CurrentCfg)
                {
                    Log.DALVIREN.InfoFormat("***** Start using config {0}->{1}...", CurrentCfg.CfgCount, newconfig.CfgCount);
                    CurrentCfg = newconfig;
                }
                return CurrentCfg;
            }


        }

    }
}
