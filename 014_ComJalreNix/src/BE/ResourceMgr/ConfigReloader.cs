using System;
using System.Linq;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.BE.ResourceMgr
{
    /// <summary>
    /// Slave mode: the job configuration is re-read from its file once the current one is older
    /// than the reload interval; the completer carries runtime data over to the new one.
    /// </summary>
    internal class ConfigReloader : IConfigProvider
    {
        private readonly Func<IEntitiesHandler> _load;
        private readonly IConfigCompleter _completer;
        private readonly TimeSpan _interval;
        private readonly object _lock = new object();
        private CurrentConfig _current;

        internal ConfigReloader(CurrentConfig initial, Func<IEntitiesHandler> load, IConfigCompleter completer, int reloadMinutes)
        {
            _current = initial;
            _load = load;
            _completer = completer;
            _interval = TimeSpan.FromMinutes(reloadMinutes);
        }

        /// <summary>
        /// A failed reload keeps the previous configuration; the next call tries again.
        /// </summary>
        public CurrentConfig GetCurrentConfig()
        {
            lock (_lock)
            {
                if (_current.Age < _interval)
                    return _current;
                try
                {
                    IEntitiesHandler handler = _load();
                    var next = new CurrentConfig(_current.LocalConfig, handler, new TagHelper(handler.GetCtx()));
                    _completer?.CompleteSlaveConfig(next, _current);
                    _current = next;
                }
                catch (Exception ex)
                {
                    Log.DALVIREN.Error(ex, "Slave config reload failed - keeping current config.");
                }
                return _current;
            }
        }

        /// <summary>
        /// Replaces every licence entity in ctx by one copy of license. A licence that could not be
        /// read (null) is stored as a demo licence of type NoLicense, expired, so nothing runs on it.
        /// </summary>
        internal static LicInfo CreateSingleton(LicInfo license, EntityContext ctx)
        {
            lock (ctx)
            {
                foreach (LicInfo old in ctx.GetEntities<LicInfo>(false).ToList())
                    ctx.RemoveRaw(old);
                LicInfo res = license != null ? (LicInfo)ctx.CreatePrivateEntity(license.VirtualSchema) : ctx.CreatePrivateEntity<LicDemo>();
                if (license != null)
                    BaseEntity.CopyData(res, license);
                else
                {
                    res.DisplayName = "no license";
                    res.LicenseType = LicenseTypes.NoLicense;
                    res.Expired = true;
                }
                res.Publish();
                return res;
            }
        }
    }
}
