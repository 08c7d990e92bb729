/*
 * Combines a set of child job controls into one parent job control. The constructor stamps the
 * parent with its start time, flags, input parameters, a target label and a user, and marks it
 * running. Each call to RecreateStatus rebuilds the parent's report, error text, result message
 * and error count from the children's current state. Once no child is running, it sets the runtime
 * and clears Running. _WriteToReport formats each child as a tagged entry.
 */
namespace Com.JalreNix.BE.Backend.Execution
{
    using Com.JalreNix.Base.ModelData;
    using Com.JalreNix.Base.Services;
    using Com.JalreNix.Util.Util;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    class BulkJob
    {
        readonly RunParams _runParams;
        readonly JobControl _Job;
        List<JobControl> _Bulklist;

        public BulkJob(JobControl bulkjob, IEnumerable<JobControl> jobs, RunParams runParams)
        {
            _Job = bulkjob;
            _runParams = runParams;

            // A container is used only when there is exactly one target and that target is a
            // TargetContainer. In every other case it is null, so overwriteChildSettings is false.
            var tContainer = _runParams.Targets.Count() == 1 ? _runParams.Targets.First() as TargetContainer : null;
            var overwriteChildSettings = tContainer?.OverwriteChildSettings ?? false;

            _Job.StartUTC = DateTime.UtcNow;
            _Job.RunFlags = RunFlagsHelper.getFlags(_runParams.RunFlags);
            _Job.InParams = ScriptJob.GetInParams(_runParams);

            // For example, three jobs under a container named "Web" give "Web (3 targets)".
            var targetName = $"({jobs.Count()} targets)";
            if (tContainer != null)
                targetName = $"{tContainer.DisplayName} {targetName}";

            _Job.InTarget = targetName;

            var creds = ScriptJob.GetEffectiveUser(_runParams, tContainer);
            ScriptJob.SetInUser(_Job, creds, !overwriteChildSettings);
            _Job.Running = true;

            _Bulklist = new List<JobControl>();
            // The child objects are shared, not copied, so later calls see their live Running and
            // IsError values.
            _Bulklist.AddRange(jobs);
        }

        // "Running" == true, while:
        // - no of _BulkList Entries with "Running" == false < BulkJobs.Length.
        public bool HasJobExited()
        {
            // Returns true once no child is running. An empty list also counts as exited.
            foreach (var jbc in _Bulklist)
            {
                if (jbc.Running)
                    return false;
            }
            return true;
        }

        public JobControl RecreateStatus()
        {
            // The three lists are disjoint and together cover every child.
            var sJobs = _Bulklist.Where(jc => !jc.Running && !jc.IsError).ToList(); // successfull Jobs
            var eJobs = _Bulklist.Where(jc => !jc.Running && jc.IsError).ToList(); // Jobs w/ errors
            var rJobs = _Bulklist.Where(jc => jc.Running).ToList(); // running Jobs

            // create result line
            var resultLine = $"{sJobs.Count} targets successful, {eJobs.Count} with errors.";
            int maxLines = 5;

            if (rJobs.Count > 0)
            {
                _Job.OutReportString = resultLine + "..";
            }
            else
            {
                var sb = new StringBuilder();
                // Failed children are listed before successful ones.
                foreach (var job in eJobs)
                    _Report(sb, job);

                foreach (var job in sJobs)
                    _Report(sb, job);

                _Job.OutReportString = sb.ToString();
            }

            if (rJobs.Count > 0)
            {
                _Job.OutErrorString = $"{eJobs.Count} targets with errors...";
            }
            else
            {
                var sb = new StringBuilder();
                var cntEjobs = 0;
                foreach (var job in eJobs)
                {
                    // Because of the pre-increment and maxLines of 5, only the first four failed
                    // jobs keep their error text. Later ones get an empty message, which
                    // _WriteToReport replaces with "error!".
                    var msg = ++cntEjobs < maxLines ? job.OutErrorString.Truncate(500) : "";
                    _WriteToReport(sb, job, msg);
                }

                _Job.OutErrorString = sb.ToString();
            }

            if (rJobs.Count > 0)
            {
                _Job.OutResultMessage = resultLine + "..";
            }
            else
            {
                // With more than 10 children, only the summary line is kept instead of one entry
                // per child.
                if (_Bulklist.Count > (maxLines*2))
                {
                    _Job.OutResultMessage = resultLine;
                } else
                {
                    var sb = new StringBuilder();
                    foreach (var job in _Bulklist)
                    {
                        var msg = job.OutResultMessage.Truncate(110);
                        _WriteToReport(sb, job, msg);
                    }

                    _Job.OutResultMessage = sb.ToString();
                }
            }
            _Job.OutNumErrors = eJobs.Count;
            _Job.IsError = eJobs.Count > 0;

            // While any child is still running, the parent stays Running so it can be polled
            // again.
            if (rJobs.Count == 0)
            {
                _Job.OutRuntime = ScriptJob.CalcBaseRuntime(_Job.StartUTC);
                _Job.Running = false;
            }
            return _Job;
        }

        void _Report(StringBuilder report, JobControl job)
        {
            var msg = job.OutResultMessage;
            msg = msg.Truncate(500);
            _WriteToReport(report, job, msg);
        }

        static void _WriteToReport(StringBuilder report, JobControl job, string message)
        {
            // "~" marks running, "-" failed and "+" successful.
            var tag = job.Running ? "~" : (job.IsError ? "-" : "+");
            var tgt = job.InTarget.Truncate(80);
            if (string.IsNullOrEmpty(message))
            {
                message = job.Running ? "..." : (job.IsError ? "error!" : "successful.");
            }

            // A message shorter than 15 characters stays on the target's line. A longer one goes
            // on its own indented line.
            if (message.Length < 15)
            {
                report.AppendLine($"{tag} {tgt}: {message}");
            }
            else
            {
                report.AppendLine($"{tag} {tgt}:");
                report.AppendLine($"   {message}");
            }
        }
    }
}
