/*
 * Builds schema-wide locks for entity types and wraps each one in a LockHolder, picking the locker
 * class from the schema's base schema. GetLocker checks BaseSchema against four known schemas and
 * falls back to OtherSchemaLocker for any other. Each locker gives ThreadLockerAsync its schema's
 * lock object, a "<ClassName> Schema Lock" label, the lock user and the two warning limits in
 * seconds. Each locker overrides the enter and leave hooks to update performance counters: a held
 * count goes up on entry and down on leave.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;
using System;

namespace Com.JalreNix.Base.Services
{
    public static class LockerFactory
    {
        /// <summary>
        /// Only BaseSchema is compared, so a derived schema whose base is TagItem.Schema gets the
        /// tag locker and the tag counters. The fallback is built on BaseSchema rather than on
        /// schema, so derived schemas of an unknown base take their base schema's lock.
        /// </summary>
        public static LockHolder GetLocker(EntitySchema schema, string lockuser, int warnLimitSecEnter = 1, int warnLimitSecLeave = 5)
        {
            if (schema.BaseSchema == ActionContextItem.Schema)
            {
                return GetActionLocker(lockuser, warnLimitSecEnter, warnLimitSecLeave);
            }
            else if (schema.BaseSchema == TagItem.Schema)
            {
                return GetTagItemLocker(lockuser, warnLimitSecEnter, warnLimitSecLeave);
            }
            else if (schema.BaseSchema == TargetItem.Schema)
            {
                return GetTargetLocker(lockuser, warnLimitSecEnter, warnLimitSecLeave);
            }
            else if (schema.BaseSchema == ISelection.Schema)
            {
                return GetSelectionLocker(lockuser, warnLimitSecEnter, warnLimitSecLeave);
            }
            else
            {
                return new LockHolder(new OtherSchemaLocker(schema.BaseSchema, lockuser, warnLimitSecEnter, warnLimitSecLeave));
            }
        }

        /// <summary>
        /// Unlike GetLocker, this takes the lock of the schema as passed, not of its BaseSchema,
        /// and always reports to the Entities counters.
        /// </summary>
        public static LockHolder GetMNLocker(EntitySchema schema, string lockuser, int warnLimitSecEnter = 1, int warnLimitSecLeave = 5)
        {
            return new LockHolder(new OtherSchemaLocker(schema, lockuser, warnLimitSecEnter, warnLimitSecLeave));
        }

        public static LockHolder GetActionLocker(string lockuser, int warnLimitSecEnter = 1, int warnLimitSecLeave = 5)
        {
            return new LockHolder(new ActionContextItemLocker(lockuser, warnLimitSecEnter, warnLimitSecLeave));
        }

        public static LockHolder GetTargetLocker(string lockuser, int warnLimitSecEnter = 1, int warnLimitSecLeave = 5)
        {
            return new LockHolder(new TargetItemLocker(lockuser, warnLimitSecEnter, warnLimitSecLeave));
        }

        public static LockHolder GetTagItemLocker(string lockuser, int warnLimitSecEnter = 1, int warnLimitSecLeave = 5)
        {
            return new LockHolder(new TagItemLocker(lockuser, warnLimitSecEnter, warnLimitSecLeave));
        }

        public static LockHolder GetSelectionLocker(string lockuser, int warnLimitSecEnter = 1, int warnLimitSecLeave = 5)
        {
            return new LockHolder(new ISelectionLocker(lockuser, warnLimitSecEnter, warnLimitSecLeave));
        }
    }

    /// <summary>
    /// Always locks ActionContextItem.Schema, whatever schema the caller started from.
    /// </summary>
    public sealed class ActionContextItemLocker : ThreadLockerAsync
    {
        public ActionContextItemLocker(string lockuser, int warnLimitSecEnter = 1, int warnLimitSecLeave = 5)
            : base(ActionContextItem.Schema.GetSchemaLock(), ActionContextItem.Schema.ClassName + " Schema Lock", lockuser, warnLimitSecEnter, warnLimitSecLeave)
        {

        }

        /// <summary>
        /// ActionsLocked counts locks held now, ActionsLockedRate counts entries, and the time
        /// spent waiting feeds ActionsLockedWaitAvg.
        /// </summary>
        protected override void LockEnteredNotify(TimeSpan waited)
        {
            PerfMon.SCRStatus.ActionsLocked.Inc();
            PerfMon.SCRStatus.ActionsLockedRate.Inc();
            PerfMon.SCRStatus.ActionsLockedWaitAvg.Inc(waited);
        }

        /// <summary>
        /// Only the held count goes down; the rate and wait average keep what was recorded at
        /// entry.
        /// </summary>
        protected override void LockLeftNotify(TimeSpan kept)
        {
            PerfMon.SCRStatus.ActionsLocked.Dec();
        }
    }

    /// <summary>
    /// Same pattern as ActionContextItemLocker, fixed to TagItem.Schema and the Tags counters.
    /// </summary>
    public sealed class TagItemLocker : ThreadLockerAsync 
    {
        public TagItemLocker(string lockuser, int warnLimitSecEnter = 1, int warnLimitSecLeave = 5)
        : base(TagItem.Schema.GetSchemaLock(), TagItem.Schema.ClassName + " Schema Lock", lockuser, warnLimitSecEnter, warnLimitSecLeave)
        {

        }

        /// <summary>
        /// The time waited before entry goes into TagsLockedWaitAvg; TagsLocked rises by one for
        /// each lock held.
        /// </summary>
        protected override void LockEnteredNotify(TimeSpan waited)
        {
            PerfMon.SCRStatus.TagsLocked.Inc();
            PerfMon.SCRStatus.TagsLockedRate.Inc();
            PerfMon.SCRStatus.TagsLockedWaitAvg.Inc(waited);
        }

        /// <summary>
        /// Balances the TagsLocked increment made on entry.
        /// </summary>
        protected override void LockLeftNotify(TimeSpan kept)
        {
            PerfMon.SCRStatus.TagsLocked.Dec();
        }
    }

    /// <summary>
    /// Fixed to TargetItem.Schema and reports to the Targets counters.
    /// </summary>
    public sealed class TargetItemLocker : ThreadLockerAsync
    {
        public TargetItemLocker(string lockuser, int warnLimitSecEnter = 1, int warnLimitSecLeave = 5)
            : base(TargetItem.Schema.GetSchemaLock(), TargetItem.Schema.ClassName + " Schema Lock", lockuser, warnLimitSecEnter, warnLimitSecLeave)
        {

        }

        /// <summary>
        /// The time waited before entry goes into TargetsLockedWaitAvg; TargetsLocked rises by one
        /// for each lock held.
        /// </summary>
        protected override void LockEnteredNotify(TimeSpan waited)
        {
            PerfMon.SCRStatus.TargetsLocked.Inc();
            PerfMon.SCRStatus.TargetsLockedRate.Inc();
            PerfMon.SCRStatus.TargetsLockedWaitAvg.Inc(waited);
        }

        /// <summary>
        /// Balances the TargetsLocked increment made on entry.
        /// </summary>
        protected override void LockLeftNotify(TimeSpan kept)
        {
            PerfMon.SCRStatus.TargetsLocked.Dec();
        }
    }

    /// <summary>
    /// Locks ISelection.Schema but reports to the shared Entities counters, so those counters also
    /// include OtherSchemaLocker activity.
    /// </summary>
    public sealed class ISelectionLocker : ThreadLockerAsync
    {
        public ISelectionLocker(string lockuser, int warnLimitSecEnter = 1, int warnLimitSecLeave = 5)
            : base(ISelection.Schema.GetSchemaLock(), ISelection.Schema.ClassName + " Schema Lock", lockuser, warnLimitSecEnter, warnLimitSecLeave)
        {

        }

        /// <summary>
        /// Same counters as OtherSchemaLocker.LockEnteredNotify; the two sources can't be told
        /// apart in the figures.
        /// </summary>
        protected override void LockEnteredNotify(TimeSpan waited)
        {
            PerfMon.SCRStatus.EntitiesLocked.Inc();
            PerfMon.SCRStatus.EntitiesLockedRate.Inc();
            PerfMon.SCRStatus.EntitiesLockedWaitAvg.Inc(waited);
        }

        /// <summary>
        /// Balances the EntitiesLocked increment made on entry.
        /// </summary>
        protected override void LockLeftNotify(TimeSpan kept)
        {
            PerfMon.SCRStatus.EntitiesLocked.Dec();
        }
    }

    /// <summary>
    /// Locks whatever schema it is given, so the caller decides whether a base or a derived schema
    /// is used.
    /// </summary>
    public sealed class OtherSchemaLocker : ThreadLockerAsync
    {
        public OtherSchemaLocker(EntitySchema schema, string lockuser, int warnLimitSecEnter = 1, int warnLimitSecLeave = 5)
            : base(schema.GetSchemaLock(), schema.ClassName + " Schema Lock", lockuser, warnLimitSecEnter, warnLimitSecLeave)
        {

        }

        /// <summary>
        /// Every schema without its own locker adds to EntitiesLocked, its rate and its wait
        /// average.
        /// </summary>
        protected override void LockEnteredNotify(TimeSpan waited)
        {
            PerfMon.SCRStatus.EntitiesLocked.Inc();
            PerfMon.SCRStatus.EntitiesLockedRate.Inc();
            PerfMon.SCRStatus.EntitiesLockedWaitAvg.Inc(waited);
        }

        /// <summary>
        /// Balances the EntitiesLocked increment made on entry.
        /// </summary>
        protected override void LockLeftNotify(TimeSpan kept)
        {
            PerfMon.SCRStatus.EntitiesLocked.Dec();
        }
    }
}
