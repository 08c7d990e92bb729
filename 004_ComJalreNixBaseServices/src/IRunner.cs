/*
 * Declares the job runner: immediate, scheduled, query-combined and target-test jobs, plus
 * cancellation and expansion to detail. Because it extends IRunnerStatus, callers can check
 * CanEnqueueJob before starting work.
 */
using Com.JalreNix.Base.ModelData;
using System.Collections.Generic;

namespace Com.JalreNix.Base.Services
{
    public interface IRunner : IRunnerStatus
    {
        /// <summary>
        /// The job is passed by ref, so an implementation may replace the caller's JobControl
        /// instance; the returned sequence is separate from it.
        /// </summary>
        IEnumerable<JobControl> RunJob(ref JobControl job, RequestInfo requestContext, 
            ActionContext me, ActionParams para, string[] options, int[] runflags, bool useStaged);

        JobControl RunScheduledJob(IJobConfig jobCtx, ActionContext action);

        // the main frontdoor for immediate query combined with action jobs to compose statistics 
        JobControl RunQueryJob(RequestInfo requestContext, ActionParams para, string[] options, int[] runflags, 
            ActionContextItem accountingAction, SelectionQuery query ,string queryfilter);

        JobControl RunTargetTestJob(RequestInfo requestContext, TargetItem target, bool usePSCore);

        bool CancelJob(RequestInfo requestContext, JobControl job, string reason);

        JobControl ToDetailed(JobControl job);

    }
}
