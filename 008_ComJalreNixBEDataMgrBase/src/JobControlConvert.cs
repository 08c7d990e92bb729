/*
 * Converts job control data between database rows and framework JobControl entities.
 * UpdateJobControl copies the small fields of a row onto an entity, replacing nulls with 0, false,
 * empty strings or DateTime.MinValue. ToJobControl builds a new entity with it, then either copies
 * the large output fields with FillJobControl or blanks them with CleanJobControl, and only then
 * publishes. CreateEmptyRunning makes placeholder entities tied to no row, and ToDbJobControl
 * builds a new row from an entity, truncating many text fields to the limits on
 * ActionReportEntities.
 */
using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.BE.DataMgr.Base
{
    using Com.JalreNix.Util.Entities.Framework;
    using Com.JalreNix.Util.Util;
    using System;
    using System.Collections.Generic;

    public static class JobControlConvert
    {
        /// <summary>
        /// Returns count placeholder entities marked Running, with RT_DBID -1 instead of a database
        /// Id; for example count 3 gives three such entries, and a count of 0 or less skips the
        /// loop and returns an empty list.
        /// </summary>
        public static List<JobControl> CreateEmptyRunning(EntityContext appContext, int count = 1)
        {
            var result = new List<JobControl>();
            for (var i = 1; i <= count; i++)
            {
                var runningJc = appContext.CreatePrivateEntity<JobControl>();
                runningJc.RT_DBID = -1;
                runningJc.Running = true;
                runningJc.Publish();
                result.Add(runningJc);
            }
            return result;
        }
        /// <summary>
        /// Overwrites jc from the row but leaves OutReportString, OutMetaReport,
        /// OutSerializedPSObjects and OutErrorString alone, since FillJobControl handles those. It
        /// does not call Publish, so a caller building a new entity publishes it afterwards, as
        /// ToJobControl does.
        /// </summary>
        public static void UpdateJobControl(JobControl jc, BaseEntities_JobControl jobControl, EntityContext appContext)
        {
            jc.RT_DBID = jobControl.Id;
            jc.DisplayName = jobControl.DisplayName;
            jc.Comment = jobControl.Comment;
            // SpecifyKind only labels the value as UTC and does not shift it. A null Created
            // becomes DateTime.MinValue, so a missing timestamp shows up as the earliest date
            // rather than null.
            BaseEntity.__SetFrmwkProp(jc, nameof(jc.Created), DateTime.SpecifyKind(jobControl.Created ?? DateTime.MinValue, DateTimeKind.Utc));
            BaseEntity.__SetFrmwkProp(jc, nameof(jc.LastChanged), DateTime.SpecifyKind(jobControl.LastChanged ?? DateTime.MinValue, DateTimeKind.Utc));
            jc.InParams = jobControl.InParams;
            jc.InTarget = jobControl.InTarget;
            jc.InUser = jobControl.InUser;
            jc.IsError = jobControl.IsError;
            jc.MyContext_ID = jobControl.MyContext_Id;
            jc.MyUsedTarget_ID = jobControl.MyUsedTarget_Id ?? 0;
            jc.MyUsedUserCredentials_ID = jobControl.MyUsedUserCredentials_Id ?? 0;
            jc.MyScriptProxy_ID = jobControl.MyScriptProxy_Id;
            jc.OutNumErrors = jobControl.OutNumErrors;
            jc.OutRuntime = jobControl.OutRuntime;
            jc.StartUTC = DateTime.SpecifyKind(jobControl.StartUTC, DateTimeKind.Utc);
            jc.LIST_TagNames = jobControl.TagNames;
            jc.Owner = jobControl.Owner;
            jc.AsyncExec = jobControl.AsyncExec ?? false;
            jc.OutResultMessage = jobControl.OutResultMessage ?? String.Empty;
            jc.Reason = jobControl.Reason ?? String.Empty;
            jc.RunFlags = jobControl.RunFlags ?? 0;
            jc.SRInstance = jobControl.SRInstance ?? String.Empty;
            jc.SourceIP = jobControl.SourceIP ?? String.Empty;
            jc.MyQuery_ID = jobControl.MyQuery_Id ?? 0;
            jc.MyOwner_ID = jobControl.MyOwner_Id ?? 0;
            // A null column gives enum value 0, and any other number is cast as it is, even if no
            // named member matches it.
            jc.ExecutionSource = (ExecutionSource)(jobControl.ExecutionSource ?? 0);
            jc.OutResultLink = jobControl.OutResultLink ?? String.Empty;

            // Set last: an entity filled from a row counts as finished, the opposite of the
            // placeholders from CreateEmptyRunning.
            jc.Running = false;
        }
        public static JobControl? ToJobControl(BaseEntities_JobControl? jobControl, EntityContext appContext, bool full = false)
        {
            if (jobControl == null)
                return null;

            JobControl jc = appContext.CreatePrivateEntity<JobControl>();
            UpdateJobControl(jc, jobControl, appContext);

            // full chooses between copying the large output texts from the row and setting them to
            // empty strings, so a light load carries none of them.
            if (full)
                FillJobControl(jobControl, jc);
            else
                CleanJobControl(jc);
            
            jc.Publish();
            return jc;
        }

        public static void FillJobControl(BaseEntities_JobControl? dbentry, JobControl jc)
        {
            if (jc == null)
                return;
            if (dbentry == null)
                return;

            jc.OutReportString = dbentry.OutReportString;
            jc.OutMetaReport = dbentry.OutMetaReport;
            jc.OutSerializedPSObjects = dbentry.OutSerializedPSObjects;
            // Only OutErrorString gets an empty-string default; the other three stay null when
            // their column is null.
            jc.OutErrorString = dbentry.OutErrorString ?? string.Empty;
        }

        public static void CleanJobControl(JobControl jc, bool keepErrors = false)
        {
            if (jc == null)
                return;
            jc.OutReportString = string.Empty;
            jc.OutMetaReport = string.Empty;
            jc.OutSerializedPSObjects = string.Empty;
            // With keepErrors the error text is kept but passed through StrHelper.Truncate with a
            // limit of 200; otherwise it is cleared like the other output fields.
            if (keepErrors)
                jc.OutErrorString = StrHelper.Truncate(jc.OutErrorString, 200);
            else
                jc.OutErrorString = String.Empty;
        }

        public static BaseEntities_JobControl? ToDbJobControl(JobControl? jobControl)
        {
            if (jobControl == null)
                return null;

            // Id is always 0 here, so the row carries no key from the entity. DisplayName,
            // Comment, SRInstance and SourceIP use the 256 limit and most other text fields use
            // the 4000 limit, while OutReportString, OutMetaReport, OutResultMessage, Reason and
            // OutResultLink are copied uncut. ExecutionSource is cast back to its int value, the
            // reverse of the cast in UpdateJobControl.
            return new BaseEntities_JobControl
            {
                Id = 0,
                DisplayName = StrHelper.Truncate(jobControl.DisplayName, ActionReportEntities.MAX_COLUMN_LENGTH_BYTE),
                Comment = StrHelper.Truncate(jobControl.Comment, ActionReportEntities.MAX_COLUMN_LENGTH_BYTE),
                Created = jobControl.Created,
                LastChanged = jobControl.LastChanged,
                InParams = StrHelper.Truncate(jobControl.InParams, ActionReportEntities.MAX_COLUMN_LENGTH_SHORT),
                InTarget = StrHelper.Truncate(jobControl.InTarget, ActionReportEntities.MAX_COLUMN_LENGTH_SHORT),
                InUser = StrHelper.Truncate(jobControl.InUser, ActionReportEntities.MAX_COLUMN_LENGTH_SHORT),
                IsError = jobControl.IsError,
                MyContext_Id = jobControl.MyContext_ID,
                MyUsedTarget_Id = jobControl.MyUsedTarget_ID,
                MyUsedUserCredentials_Id = jobControl.MyUsedUserCredentials_ID,
                MyScriptProxy_Id = jobControl.MyScriptProxy_ID,
                OutNumErrors = jobControl.OutNumErrors,
                OutReportString = jobControl.OutReportString,
                OutMetaReport = jobControl.OutMetaReport,
                OutRuntime = jobControl.OutRuntime,
                OutSerializedPSObjects = StrHelper.Truncate(jobControl.OutSerializedPSObjects, ActionReportEntities.MAX_COLUMN_LENGTH_SHORT),
                StartUTC = jobControl.StartUTC,
                TagNames = StrHelper.Truncate(jobControl.LIST_TagNames, ActionReportEntities.MAX_COLUMN_LENGTH_SHORT),
                Owner = StrHelper.Truncate(jobControl.Owner, ActionReportEntities.MAX_COLUMN_LENGTH_SHORT),
                AsyncExec = jobControl.AsyncExec,
                OutResultMessage = jobControl.OutResultMessage,
                Reason = jobControl.Reason,
                RunFlags = jobControl.RunFlags,
                OutErrorString = StrHelper.Truncate(jobControl.OutErrorString, ActionReportEntities.MAX_COLUMN_LENGTH_SHORT),
                SRInstance = StrHelper.Truncate(jobControl.SRInstance, ActionReportEntities.MAX_COLUMN_LENGTH_BYTE),
                SourceIP = StrHelper.Truncate(jobControl.SourceIP, ActionReportEntities.MAX_COLUMN_LENGTH_BYTE),
                MyQuery_Id = jobControl.MyQuery_ID,
                MyOwner_Id = jobControl.MyOwner_ID,
                ExecutionSource = (int)jobControl.ExecutionSource,
                OutResultLink = jobControl.OutResultLink
            } as BaseEntities_JobControl;
        }
    }
}
