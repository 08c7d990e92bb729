using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Manages asynchronous processing of email connector requests
    /// </summary>
    public interface IEmailInServices : IRunnerStatus
    {
        IJobConfig GetJobExecutionContext();

        /// <summary>
        /// Only a quick name check, so true does not promise that the action exists or may run.
        /// </summary>
        bool MaybeValidActionName(IJobConfig jobCtx, string actionname);

        JobControl RunJob(RequestInfo requestContext, string actionname, ActionParams para, string reason);
    }
}
