/*
 * Holds the values of one SRXRequest entity: seventeen scalar values plus the ID of one linked
 * TargetItem. Each getter reads a protected backing field. Each setter returns early when the
 * value is unchanged, and otherwise passes the value to its SchemaDataProperty's SetData instead
 * of assigning the field here. The SchemaProperties descriptors are created lazily. The static
 * constructor only builds a partial RawSchema. The first read of Schema, directly or through
 * VirtualSchema or StaticSchema, finishes that schema against BaseEntity.Schema and registers each
 * property. The linked target is read by navigation and written by storing only its ID.
 */
using System.Diagnostics;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData
{
    public partial class SRXRequest : BaseEntity
    {
        /// <summary>
        /// String backing fields start as "" rather than null and long fields start at 0, so a new
        /// instance never returns null from its string getters until something stores null through
        /// SetData.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long jobID_PROP = 0;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string jobTitle_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long jobActionID_PROP = 0;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string jobContext_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string jobReason_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string pldSRXPayload_PROP = "";
        /// <summary>
        /// Defaults to PayloadKind.pldPSScript. The schema registers this property as int, while
        /// the C# property exposes the enum type.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected PayloadKind pldSRXPayloadKind_PROP = PayloadKind.pldPSScript;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string pldSRXProfile_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxSRXImports_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxSRXSnapIns_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxSRXStartedBy_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxSRXStartedIP_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxSRXFilterValue_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long srxSRXTimeoutSec_PROP = 0;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxToken_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxPwshPath_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string optOptions_PROP = "";
        /// <summary>
        /// Holds only the ID of the linked TargetItem, never the object itself. A value of 0 is
        /// what SetMyEffectiveTarget stores for a null target.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyEffectiveTarget_ID_PROP = 0;
        public SRXRequest() : base()
        {
        }
        /// <summary>
        /// Handed to EntitySchema as its CreationDelegate in InitializeSchema, so the schema can
        /// construct instances without reflection on the constructor.
        /// </summary>
        internal static SRXRequest CreateEntity()
        {
            return new SRXRequest();
        }
        /// <summary>
        /// The same pattern repeats for every scalar property below. The getter reads the backing
        /// field directly. The setter compares against that field and only calls SetData on a real
        /// change, so no descriptor work happens when the value is unchanged.
        /// </summary>
        public virtual long jobID
        {
            get
            {
                return jobID_PROP;
            }
            set
            {
                // For example, if jobID already holds 42 and 42 is assigned, the method returns
                // here and SetData is never reached.
                if ((this.jobID_PROP == value))
                {
                    return;
                }
                else
                {
                    // SchemaProperties.jobID is only assigned once Schema has been read. Until
                    // then this descriptor is null.
                    SchemaProperties.jobID.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string jobTitle
        {
            get
            {
                return jobTitle_PROP;
            }
            set
            {
                // String == in C# compares contents, not references. Assigning an equal string is
                // ignored, but assigning null while the field holds "" counts as a change and
                // reaches SetData.
                if ((this.jobTitle_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.jobTitle.SetData(this, value);
                    return;
                }
            }
        }
        public virtual long jobActionID
        {
            get
            {
                return jobActionID_PROP;
            }
            set
            {
                if ((this.jobActionID_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.jobActionID.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string jobContext
        {
            get
            {
                return jobContext_PROP;
            }
            set
            {
                if ((this.jobContext_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.jobContext.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string jobReason
        {
            get
            {
                return jobReason_PROP;
            }
            set
            {
                if ((this.jobReason_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.jobReason.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string pldSRXPayload
        {
            get
            {
                return pldSRXPayload_PROP;
            }
            set
            {
                if ((this.pldSRXPayload_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.pldSRXPayload.SetData(this, value);
                    return;
                }
            }
        }
        /// <summary>
        /// The comparison uses the enum values, while SetData receives the enum even though the
        /// schema registered an int type for this property.
        /// </summary>
        public virtual PayloadKind pldSRXPayloadKind
        {
            get
            {
                return pldSRXPayloadKind_PROP;
            }
            set
            {
                if ((this.pldSRXPayloadKind_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.pldSRXPayloadKind.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string pldSRXProfile
        {
            get
            {
                return pldSRXProfile_PROP;
            }
            set
            {
                if ((this.pldSRXProfile_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.pldSRXProfile.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string srxSRXImports
        {
            get
            {
                return srxSRXImports_PROP;
            }
            set
            {
                if ((this.srxSRXImports_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.srxSRXImports.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string srxSRXSnapIns
        {
            get
            {
                return srxSRXSnapIns_PROP;
            }
            set
            {
                if ((this.srxSRXSnapIns_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.srxSRXSnapIns.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string srxSRXStartedBy
        {
            get
            {
                return srxSRXStartedBy_PROP;
            }
            set
            {
                if ((this.srxSRXStartedBy_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.srxSRXStartedBy.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string srxSRXStartedIP
        {
            get
            {
                return srxSRXStartedIP_PROP;
            }
            set
            {
                if ((this.srxSRXStartedIP_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.srxSRXStartedIP.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string srxSRXFilterValue
        {
            get
            {
                return srxSRXFilterValue_PROP;
            }
            set
            {
                if ((this.srxSRXFilterValue_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.srxSRXFilterValue.SetData(this, value);
                    return;
                }
            }
        }
        /// <summary>
        /// Stored as a long with a default of 0. This class applies no range check, so any value,
        /// including negative ones, is passed on to SetData.
        /// </summary>
        public virtual long srxSRXTimeoutSec
        {
            get
            {
                return srxSRXTimeoutSec_PROP;
            }
            set
            {
                if ((this.srxSRXTimeoutSec_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.srxSRXTimeoutSec.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string srxToken
        {
            get
            {
                return srxToken_PROP;
            }
            set
            {
                if ((this.srxToken_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.srxToken.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string srxPwshPath
        {
            get
            {
                return srxPwshPath_PROP;
            }
            set
            {
                if ((this.srxPwshPath_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.srxPwshPath.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string optOptions
        {
            get
            {
                return optOptions_PROP;
            }
            set
            {
                if ((this.optOptions_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.optOptions.SetData(this, value);
                    return;
                }
            }
        }
        /// <summary>
        /// Both accessors delegate to the virtual Get/Set methods below, so overriding those
        /// methods changes property access as well.
        /// </summary>
        public virtual TargetItem MyEffectiveTarget
        {
            get
            {
                return GetMyEffectiveTarget();
            }
            set
            {
                SetMyEffectiveTarget(value);
            }
        }
        /// <summary>
        /// The result comes from the framework's single-valued navigation over the
        /// MyEffectiveTarget descriptor, targeting TargetItem.Schema, and is then run through the
        /// filter hook before being returned.
        /// </summary>
        public virtual TargetItem GetMyEffectiveTarget()
        {
            TargetItem T_RETURN = this.Navigate1<TargetItem>(TargetItem.Schema, SchemaProperties.MyEffectiveTarget);
            T_RETURN = FilterGetMyEffectiveTarget(T_RETURN);
            return T_RETURN;
        }
        /// <summary>
        /// This is an override point: the base version returns the navigated result unchanged, so
        /// any filtering happens only in a subclass.
        /// </summary>
        protected virtual TargetItem FilterGetMyEffectiveTarget(TargetItem result)
        {
            return result;
        }
        /// <summary>
        /// Setting the link only updates the stored ID. It routes through the MyEffectiveTarget_ID
        /// setter, so assigning the same target twice is a no-op.
        /// </summary>
        public virtual void SetMyEffectiveTarget(TargetItem value)
        {
            // Casting to object forces a reference null check that ignores any == operator
            // overload on TargetItem. Null becomes 0L, and otherwise the target's ID is copied,
            // e.g. a target with ID 17 stores 17.
            MyEffectiveTarget_ID = ((object)value == null) ? 0L : value.ID;
        }
        /// <summary>
        /// The ID setter goes through the navigation descriptor SchemaProperties.MyEffectiveTarget
        /// rather than a data descriptor, because the nav property was registered against the field
        /// name MyEffectiveTarget_ID_PROP.
        /// </summary>
        public virtual long MyEffectiveTarget_ID
        {
            get
            {
                return MyEffectiveTarget_ID_PROP;
            }
            set
            {
                if ((this.MyEffectiveTarget_ID_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.MyEffectiveTarget.SetData(this, value);
                    return;
                }
            }
        }
        /// <summary>
        /// Runs InitializeSchema with its default partial = true, which only creates the bare
        /// RawSchema. Property descriptors are not registered yet.
        /// </summary>
        static SRXRequest()
        {
            InitializeSchema();
        }
        /// <summary>
        /// Declared new to hide BaseEntity.SchemaProperties. Each static descriptor here stays null
        /// until InitializeSchema runs with partial set to false.
        /// </summary>
        public new class SchemaProperties : BaseEntity.SchemaProperties
        {
            static public SchemaDataProperty jobID;
            static public SchemaDataProperty jobTitle;
            static public SchemaDataProperty jobActionID;
            static public SchemaDataProperty jobContext;
            static public SchemaDataProperty jobReason;
            static public SchemaDataProperty pldSRXPayload;
            static public SchemaDataProperty pldSRXPayloadKind;
            static public SchemaDataProperty pldSRXProfile;
            static public SchemaDataProperty srxSRXImports;
            static public SchemaDataProperty srxSRXSnapIns;
            static public SchemaDataProperty srxSRXStartedBy;
            static public SchemaDataProperty srxSRXStartedIP;
            static public SchemaDataProperty srxSRXFilterValue;
            static public SchemaDataProperty srxSRXTimeoutSec;
            static public SchemaDataProperty srxToken;
            static public SchemaDataProperty srxPwshPath;
            static public SchemaDataProperty optOptions;
            static public SchemaNavLProperty MyEffectiveTarget;
        }
        /// <summary>
        /// Holds the schema object from the first InitializeSchema call onward. Schema returns this
        /// same instance after ensuring it has been finished.
        /// </summary>
        internal new static EntitySchema RawSchema { get; private set; }
        static private void InitializeSchema(bool partial = true)
        {
            // The null check keeps repeated calls from replacing the schema instance that earlier
            // callers may already hold.
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(
                    typeof(SRXRequest),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "srxrequest",
                    "SRXRequest"
                );
            }
            // Registration happens only when a complete schema is requested and RawSchema still
            // reports itself as partial. This gate is what keeps the descriptors from being
            // registered again on later Schema reads.
            if (partial == false && RawSchema.Partial == true)
            {
                // The finished schema is built on top of BaseEntity.Schema, so reading this
                // property first causes the base schema to be requested as well.
                var schema = RawSchema.FinishSchema(BaseEntity.Schema);
                SchemaProperties.jobID = schema.AddDataProperty(typeof(long), "jobID");
                SchemaProperties.jobTitle = schema.AddDataProperty(typeof(string), "jobTitle");
                SchemaProperties.jobActionID = schema.AddDataProperty(typeof(long), "jobActionID");
                SchemaProperties.jobContext = schema.AddDataProperty(typeof(string), "jobContext");
                SchemaProperties.jobReason = schema.AddDataProperty(typeof(string), "jobReason");
                SchemaProperties.pldSRXPayload = schema.AddDataProperty(typeof(string), "pldSRXPayload");
                // Registered as int although the C# property and field use PayloadKind.
                SchemaProperties.pldSRXPayloadKind = schema.AddDataProperty(typeof(int), "pldSRXPayloadKind");
                SchemaProperties.pldSRXProfile = schema.AddDataProperty(typeof(string), "pldSRXProfile");
                SchemaProperties.srxSRXImports = schema.AddDataProperty(typeof(string), "srxSRXImports");
                SchemaProperties.srxSRXSnapIns = schema.AddDataProperty(typeof(string), "srxSRXSnapIns");
                SchemaProperties.srxSRXStartedBy = schema.AddDataProperty(typeof(string), "srxSRXStartedBy");
                SchemaProperties.srxSRXStartedIP = schema.AddDataProperty(typeof(string), "srxSRXStartedIP");
                SchemaProperties.srxSRXFilterValue = schema.AddDataProperty(typeof(string), "srxSRXFilterValue");
                SchemaProperties.srxSRXTimeoutSec = schema.AddDataProperty(typeof(long), "srxSRXTimeoutSec");
                SchemaProperties.srxToken = schema.AddDataProperty(typeof(string), "srxToken");
                SchemaProperties.srxPwshPath = schema.AddDataProperty(typeof(string), "srxPwshPath");
                SchemaProperties.optOptions = schema.AddDataProperty(typeof(string), "optOptions");
                // Links to TargetItem.RawSchema and names the backing field
                // MyEffectiveTarget_ID_PROP as the storage for the linked ID.
                SchemaProperties.MyEffectiveTarget = schema.AddNavLProperty("MyEffectiveTarget", TargetItem.RawSchema, "MyEffectiveTarget_ID_PROP");
            }
        }
        /// <summary>
        /// Every read calls InitializeSchema(false), so the first access finishes the schema. Later
        /// reads only repeat the Partial check before returning RawSchema.
        /// </summary>
        static public new EntitySchema Schema
        {
            get
            {
                InitializeSchema(partial: false);
                return RawSchema;
            }
        }
        /// <summary>
        /// Overriding VirtualSchema means code holding a BaseEntity reference still reaches
        /// SRXRequest's finished schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema => Schema;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema => Schema;
    }
}
