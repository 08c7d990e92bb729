namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Lets callers check capacity before queueing a job.
    /// </summary>
    public interface IRunnerStatus
    {
        /// <summary>
        /// Returns -1 if it's not possible to queue a job - otherwise the number of jobs
        ///  which can be started by the service currently
        /// </summary>
        /// <returns>-1 or number of jobs which may be queued</returns>
        int CanEnqueueJob()
        ;
        /// <summary>
        /// True when the job engine is healthy.
        /// </summary>
        bool IsEngineGreen();


    }
}
