using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// The whole business layer as the web host sees it: every service interface the BL implements,
    /// reached through one reference (see BLLayer).
    /// </summary>
    public interface IBLServices : ISystem, ISaveChanges, ISelectionMgr, ILicMgr, IActionMgr, IRoleMgr, ITargetMgr,
        IUserCredsMgr, IConnectorMgr, IEmailInServices, IRunnerStatus
    {
    }
}
