/*
 * Entity describing one parameter: a name, a text value, a ParamType, hidden and array flags, and
 * an optional link to a TargetItem record. Each setter returns early on an unchanged value and
 * otherwise calls SetData on the matching static schema descriptor. The TargetItem link is stored
 * as an ID, which Navigate1 and an overridable filter hook turn back into an object.
 * InitializeSchema builds the bare schema from the static constructor. On the first Schema read it
 * finishes that schema on top of BaseEntity's and registers the six properties, which is when the
 * descriptors get their values.
 */
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData
{
    public class SRXParam : Com.JalreNix.Util.Entities.Framework.BaseEntity
    {
        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected string prmName_PROP;

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected string prmValue_PROP;

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected ParamType prmType_PROP;

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected bool prmHidden_PROP;

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected bool prmArray_PROP;

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected long prmTargetValue_ID_PROP;

        /// <summary>
        /// The defaults are empty strings, ParamType.ptDefault, both flags false and a target ID of
        /// 0, so a new instance has no linked TargetItem.
        /// </summary>
        public SRXParam() : base()
        {
            this.prmName_PROP = "";
            this.prmValue_PROP = "";
            this.prmType_PROP = ParamType.ptDefault;
            this.prmHidden_PROP = false;
            this.prmArray_PROP = false;
            this.prmTargetValue_ID_PROP = 0L;
        }

        /// <summary>
        /// Each field here is null until the completion branch of InitializeSchema runs, and every
        /// setter below dereferences one of them.
        /// </summary>
        public class SchemaProperties : Com.JalreNix.Util.Entities.Framework.BaseEntity.SchemaProperties
        {
            public static SchemaDataProperty prmName;
            public static SchemaDataProperty prmValue;
            public static SchemaDataProperty prmType;
            public static SchemaDataProperty prmHidden;
            public static SchemaDataProperty prmArray;
            public static SchemaNavLProperty prmTargetValue;
        }

        /// <summary>
        /// This is handed to the EntitySchema constructor below as the entity's factory.
        /// </summary>
        internal static SRXParam CreateEntity()
        {
            return new SRXParam();
        }

        #region Get-Set-Properties
        public virtual string prmName
        {
            get
            {
                return this.prmName_PROP;
            }
            set
            {
                // Equal strings return before SetData, so assigning the current value has no
                // effect.
                if (this.prmName_PROP == value) return;
                SchemaProperties.prmName.SetData(this, value);
            }
        }

        public virtual string prmValue
        {
            get
            {
                return this.prmValue_PROP;
            }
            set
            {
                if (this.prmValue_PROP == value) return;
                SchemaProperties.prmValue.SetData(this, value);
            }
        }

        public virtual ParamType prmType
        {
            get
            {
                return this.prmType_PROP;
            }
            set
            {
                // The comparison is on the enum value itself, while the schema declares this
                // property with typeof(int).
                if (this.prmType_PROP == value) return;
                SchemaProperties.prmType.SetData(this, value);
            }
        }

        public virtual bool prmHidden
        {
            get
            {
                return this.prmHidden_PROP;
            }
            set
            {
                if (this.prmHidden_PROP == value) return;
                SchemaProperties.prmHidden.SetData(this, value);
            }
        }

        public virtual bool prmArray
        {
            get
            {
                return this.prmArray_PROP;
            }
            set
            {
                if (this.prmArray_PROP == value) return;
                SchemaProperties.prmArray.SetData(this, value);
            }
        }

        public virtual TargetItem prmTargetValue
        {
            get
            {
                return (GetprmTargetValue());
            }

            set
            {
                SetprmTargetValue (value);
            }
        }

        public virtual TargetItem GetprmTargetValue()
        {
            // Navigate1 resolves prmTargetValue_ID through the prmTargetValue navigation property.
            // FilterGetprmTargetValue is the override point for adjusting the result; the base
            // version passes it through.
            TargetItem result = Navigate1<TargetItem>(TargetItem.Schema, SchemaProperties.prmTargetValue);
            result = FilterGetprmTargetValue (result);
            return result;
        }

        protected virtual TargetItem FilterGetprmTargetValue (TargetItem result)
        {
            return result;
        }

        public virtual void SetprmTargetValue(TargetItem value)
        {
            // Null stores 0, matching the constructor default. A TargetItem with ID 7 stores 7
            // through the prmTargetValue_ID setter, which skips SetData if the ID is already 7.
            this.prmTargetValue_ID = value == null ? 0L : value.ID;
        }

        public virtual long prmTargetValue_ID
        {
            get
            {
                return this.prmTargetValue_ID_PROP;
            }

            set
            {
                if (this.prmTargetValue_ID_PROP == value) return;
                SchemaProperties.prmTargetValue.SetData(this, value);
            }
        }
        #endregion

        /// <summary>
        /// Initializes the entity schema.
        /// </summary>
        /// <param name="partial">If false, the schema initialization is completed (only when not yet invoked).</param>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
                RawSchema = new EntitySchema(typeof(SRXParam), CreateEntity, "srxparam", "SRXParam");
            // The static constructor passes true, so it stops here after creating RawSchema. A
            // Schema read passes false and completes the schema only while RawSchema.Partial is
            // still set.
            if (partial || !RawSchema.Partial) return;

            var entity = RawSchema.FinishSchema(Com.JalreNix.Util.Entities.Framework.BaseEntity.Schema);

            SchemaProperties.prmName = entity.AddDataProperty(typeof (string), "prmName");
            SchemaProperties.prmValue = entity.AddDataProperty(typeof (string), "prmValue");
            // The ParamType property is described to the schema as an int-typed data property.
            SchemaProperties.prmType = entity.AddDataProperty(typeof (int), "prmType");
            SchemaProperties.prmHidden = entity.AddDataProperty(typeof (bool), "prmHidden");
            SchemaProperties.prmArray = entity.AddDataProperty(typeof (bool), "prmArray");
            // Using TargetItem.RawSchema rather than TargetItem.Schema lets this link be
            // registered without completing TargetItem's schema. The last argument names the
            // backing ID field.
            SchemaProperties.prmTargetValue = entity.AddNavLProperty("prmTargetValue", ModelData.TargetItem.RawSchema, "prmTargetValue_ID_PROP");
        }

        /// <summary>
        /// Static constructor
        /// </summary>
        static SRXParam()
        {
            InitializeSchema ();
        }

        /// <summary>
        /// The entity's schema (possibly only partially initialized).
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// The entity's schema (complete).
        /// </summary>
        public static EntitySchema Schema { get { InitializeSchema (false); return RawSchema;} }

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } }

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema { get { return Schema; } }



    }
}
