using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Entities.Framework
{
    /// <summary>
    /// Link entity of an M:N relation between X (the M side) and Y (the N side). Each closed type
    /// has its own abstract "mnentity" schema; a model class derives from it, hands the two end
    /// schemata to InitMNSchemata and finishes its own schema against MNEntity&lt;X,Y&gt;.Schema.
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplay, nq}", Type = "MNEntity")]
    public class MNEntity<X, Y> : BaseEntity, IMN
        where X : BaseEntity, new()
        where Y : BaseEntity, new()
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal long ToM_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal long ToN_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal int SeqNumber_PROP;

        private static EntitySchema _MSchema;
        private static EntitySchema _NSchema;

        protected override string DebuggerDisplay { get { return string.Format("{0}:{1} {2}<->{3}", ClassKey, ID, ToM_ID_PROP, ToN_ID_PROP); } }

        public MNEntity() : base()
        {
            ToM_ID_PROP = 0;
            ToN_ID_PROP = 0;
            SeqNumber_PROP = 0;
        }

        public long ToM_ID
        {
            get { return ToM_ID_PROP; }
            set { if (ToM_ID_PROP != value) SchemaProperties.ToM.SetData(this, value); }
        }
        public long ToN_ID
        {
            get { return ToN_ID_PROP; }
            set { if (ToN_ID_PROP != value) SchemaProperties.ToN.SetData(this, value); }
        }
        public int SeqNumber
        {
            get { return SeqNumber_PROP; }
            set { if (SeqNumber_PROP != value) SchemaProperties.SeqNumber.SetData(this, value); }
        }

        public X GetToM() { return Navigate1<X>(SchemaProperties.ToM); }
        public Y GetToN() { return Navigate1<Y>(SchemaProperties.ToN); }

        #region IMN
        public BaseEntity GetToMBase() { return GetToM(); }
        public BaseEntity GetToNBase() { return GetToN(); }
        public long GetToM_ID() { return ToM_ID; }
        public long GetToN_ID() { return ToN_ID; }
        public int GetSeqNumber() { return SeqNumber; }
        public void SetSeqNumber(int value) { SeqNumber = value; }
        #endregion IMN

        #region Schema
        /// <summary>
        /// Must run before Schema is read the first time: the ToM/ToN pointers get these targets.
        /// Raw (still partial) schemata are fine, they are only referenced.
        /// </summary>
        protected static void InitMNSchemata(EntitySchema mSchema, EntitySchema nSchema)
        {
            _MSchema = mSchema;
            _NSchema = nSchema;
        }

        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
                RawSchema = new EntitySchema(typeof(MNEntity<X, Y>), null, EntitySchema.MNCLASSKEY, EntitySchema.MNCLASSNAME);
            if (!partial && RawSchema.Partial)
            {
                Log.FrmWrk.DbgAssertFormat(_MSchema != null && _NSchema != null, "MN schema {0}<{1},{2}> finished before InitMNSchemata!",
                    EntitySchema.MNCLASSNAME, typeof(X).Name, typeof(Y).Name);
                EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);
                SchemaProperties.ToM = schema.AddNavLProperty(SchemaNavMNProperty.MN_TO_M, _MSchema, "ToM_ID_PROP");
                SchemaProperties.ToN = schema.AddNavLProperty(SchemaNavMNProperty.MN_TO_N, _NSchema, "ToN_ID_PROP");
                SchemaProperties.SeqNumber = schema.AddDataProperty(typeof(int), "SeqNumber");
            }
        }
        static MNEntity() { InitializeSchema(true); }

        public new static EntitySchema RawSchema { get; private set; }

        public new static EntitySchema Schema { get { InitializeSchema(false); return RawSchema; } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } }

        public new class SchemaProperties : BaseEntity.SchemaProperties
        {
            public static SchemaNavLProperty ToM;
            public static SchemaNavLProperty ToN;
            public static SchemaDataProperty SeqNumber;
        }
        #endregion Schema
    }

    public static class MNSorter
    {
        /// <summary>Orders link entities in place by their sequence number; equal numbers keep their order.</summary>
        public static void MNSort(List<IMN> mnEntities)
        {
            var sorted = mnEntities.OrderBy(mn => mn.GetSeqNumber()).ToList();
            mnEntities.Clear();
            mnEntities.AddRange(sorted);
        }
    }
}
