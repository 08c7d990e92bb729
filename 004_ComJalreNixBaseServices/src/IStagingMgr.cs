/*
 * Declares getting the staged string for a PSScript within a request's context.
 */
using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.Base.Services
{
    public interface IStagingMgr
    {
        string GetStaged(PSScript script, RequestInfo ReqInfo);
    }
}
