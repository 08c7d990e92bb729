namespace Com.JalreNix.BE.Backend.Execution
{
    using Com.JalreNix.Base.ModelData;
    using Com.JalreNix.Base.Services;

    using System.Collections.Concurrent;
    using System.Collections.Generic;

    using Log = Com.JalreNix.Util.Logging.Log;

    // Enables easier status reporting for Bulk jobs in course.
    //
    // This will be added in 2 circumstances:
    //  - Each request to start a Bulk job
    //  - Each resp. of a Bulk job while still running

    class BulkReporter
    {
        /// <summary>
        /// Holds every batch not yet handed back; finished batches leave it, running ones are put
        /// back.
        /// </summary>
        readonly ConcurrentQueue<BulkJob> _bulks;

        public BulkReporter()
        {
            _bulks = new ConcurrentQueue<BulkJob>();
        }

        public BulkJob AddBulkJob(JobControl bulkjob, RunParams runParams, IEnumerable<JobControl> jobs)
        {
            var blk = new BulkJob(bulkjob, jobs, runParams);
            _bulks.Enqueue(blk);
            return blk;
        }

        // GetFinishedBulkJobs() .. deque the BulkJobs and recreate the status
        public IEnumerable<JobControl> GetFinishedBulkJobs()
        {
            var finishedJobs = new List<JobControl>();

            // The count is read once so batches re-queued in this pass are not visited twice,
            // which would loop forever while they keep running.
            var cnt = _bulks.Count;
            for (int n = 0; n < cnt; n++)
            {
                // Get 'em from the queue ..
                BulkJob blk = null;
                var Ok = _bulks.TryDequeue(out blk);
                Ok = Ok && blk != null;
                // Another caller dequeuing at the same time can leave the queue shorter than the
                // count; that case is asserted and skipped.
                Log.DALVIREN.DbgAssert(Ok, "Unexpected empty BulkJobs ConcurrentQueue");

                // Recreate status ..
                if (Ok)
                {
                    var running = blk.RecreateStatus();
                    if (running.Running)
                    {
                        // Re-enqueued at the back, so the order of batches in the queue changes
                        // between calls.
                        _bulks.Enqueue(blk);
                    }
                    else
                    {
                        finishedJobs.Add(running);
                    }
                }
            }
            return finishedJobs;
        }
    }
}
