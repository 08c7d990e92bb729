using System.Collections.Generic;
using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// High level base service for target management, being one of the actual 
    /// task execution entities. 
    /// Targets are represented by ModelData Target class objects (all in own file, starting with Target)
    /// </summary>
    public interface ITargetMgr
    {
        /// <summary>
        /// Only this target type takes a computer name, unlike the container, O365 and coded
        /// targets below.
        /// </summary>
        Target CreateTarget(RequestInfo reqInfo, string DisplayName, long OwnerID, string ComputerName,
            string Comment, IEnumerable<string> TagNames);


        IEnumerable<EntityInfo> GetUsedBy(RequestInfo reqInfo, TargetItem entity);

        bool ValidatePort(TargetConnection target);
        
        TargetContainer CreateTargetContainer(RequestInfo reqInfo, string DisplayName, long OwnerID,
            string Comment, IEnumerable<string> TagNames);

        /// <summary>
        /// The member targets arrive as one ID list string, not as a collection of targets.
        /// </summary>
        bool ChangeContainerTargets(RequestInfo reqInfo, TargetContainer me, string IDLIST_Targets);

        TargetO365 CreateTargetO365(RequestInfo reqInfo, string DisplayName, long OwnerID, string Comment,
            IEnumerable<string> TagNames);

        TargetCoded CreateTargetCoded(RequestInfo reqInfo, string DisplayName, long OwnerID, string Comment,
            IEnumerable<string> TagNames);

        /// <summary>
        /// The test returns a JobControl, and the usePSCore flag selects which PowerShell runs the
        /// test.
        /// </summary>
        JobControl TestTarget(RequestInfo req, TargetItem target, bool usePSCore);
    }
}
