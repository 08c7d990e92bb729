/*
 * Stores the settings of one request as an entity: seventeen string, long and PayloadKind values
 * plus an effective-target id. The static constructor creates only a partial schema, with
 * CreateEntity as its factory. The first read of Schema, VirtualSchema or StaticSchema finishes
 * that schema on top of BaseEntity's schema and fills all eighteen SchemaProperties fields.
 * Seventeen setters pass changed values to those fields' SetData, so Schema has to be read before
 * they are used. MyEffectiveTarget_ID stores into its backing field directly.
 */
using System.Diagnostics;

using Com.JalreNix.Util;
using Com.JalreNix.Util.Entities.Framework;

#pragma warning disable 108

namespace Com.JalreNix.UI.ClientModel
{
    /// <summary>
    /// Each public property reads straight from its protected backing field. Only the write path
    /// differs between properties.
    /// </summary>
    public class SRXRequest : BaseEntity
    {
        /// <summary>
        /// All eighteen backing fields are hidden from debugger windows, leaving the public
        /// properties visible during inspection.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long jobID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string jobTitle_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long jobActionID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string jobContext_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string jobReason_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string pldSRXPayload_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected PayloadKind pldSRXPayloadKind_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string pldSRXProfile_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxSRXImports_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxSRXSnapIns_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxSRXStartedBy_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxSRXStartedIP_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxSRXFilterValue_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long srxSRXTimeoutSec_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxToken_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string srxPwshPath_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string optOptions_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyEffectiveTarget_ID_PROP;

        /// <summary>
        /// Every string starts as empty rather than null. On a new instance each text property
        /// returns "", and assigning "" is a no-op.
        /// </summary>
        public SRXRequest()
        {
            jobID_PROP = 0L;
            jobTitle_PROP = "";
            jobActionID_PROP = 0L;
            jobContext_PROP = "";
            jobReason_PROP = "";
            pldSRXPayload_PROP = "";
            // The payload kind is given an explicit starting value here instead of relying on the
            // enum's default.
            pldSRXPayloadKind_PROP = PayloadKind.pldPSScript;
            pldSRXProfile_PROP = "";
            srxSRXImports_PROP = "";
            srxSRXSnapIns_PROP = "";
            srxSRXStartedBy_PROP = "";
            srxSRXStartedIP_PROP = "";
            srxSRXFilterValue_PROP = "";
            srxSRXTimeoutSec_PROP = 0L;
            srxToken_PROP = "";
            srxPwshPath_PROP = "";
            optOptions_PROP = "";
            MyEffectiveTarget_ID_PROP = 0L;
        }

        /// <summary>
        /// Passed to the EntitySchema constructor as the factory for new instances, which then
        /// carry the defaults set above.
        /// </summary>
        internal static SRXRequest CreateEntity()
        {
            return new SRXRequest();
        }

        public long jobID
        {
            get { return this.jobID_PROP; }
            set
            {
                // Compares longs, so setting 0 on a fresh instance returns here and SetData is not
                // called.
                if (this.jobID_PROP == value)
                {
                    return;
                }
                // Depends on SchemaProperties.jobID, which stays null until
                // InitializeSchema(false) has run through a Schema read.
                SRXRequest.SchemaProperties.jobID.SetData(this, value);
            }
        }
        

        public string jobTitle
        {
            get { return this.jobTitle_PROP; }
            set
            {
                // String equality compares content. Assigning null when the field holds "" counts
                // as a change and goes on to SetData.
                if (this.jobTitle_PROP == value)
                {
                    return;
                }
                SRXRequest.SchemaProperties.jobTitle.SetData(this, value);
            }
        }
        

        public long jobActionID
        {
            get { return this.jobActionID_PROP; }
            set
            {
                if (this.jobActionID_PROP == value)
                {
                    return;
                }
                SRXRequest.SchemaProperties.jobActionID.SetData(this, value);
            }
        }
        

        public string jobContext
        {
            get { return this.jobContext_PROP; }
            set
            {
                if (this.jobContext_PROP == value)
                {
                    return;
                }
                SRXRequest.SchemaProperties.jobContext.SetData(this, value);
            }
        }
        

        public string jobReason
        {
            get { return this.jobReason_PROP; }
            set
            {
                if (this.jobReason_PROP == value)
                {
                    return;
                }
                SRXRequest.SchemaProperties.jobReason.SetData(this, value);
            }
        }
        

        public string pldSRXPayload
        {
            get { return this.pldSRXPayload_PROP; }
            set
            {
                if (this.pldSRXPayload_PROP == value)
                {
                    return;
                }
                // The payload text goes to SetData as given, with no checks in this setter on its
                // length, content or null.
                SRXRequest.SchemaProperties.pldSRXPayload.SetData(this, value);
            }
        }
        

        public PayloadKind pldSRXPayloadKind
        {
            get { return this.pldSRXPayloadKind_PROP; }
            set
            {
                // Compares enum values directly. The schema side registers this property as int,
                // not as PayloadKind.
                if (this.pldSRXPayloadKind_PROP == value)
                {
                    return;
                }
                // SetData receives a PayloadKind value, while InitializeSchema declares the data
                // property with typeof(int).
                SRXRequest.SchemaProperties.pldSRXPayloadKind.SetData(this, value);
            }
        }
        

        public string pldSRXProfile
        {
            get { return this.pldSRXProfile_PROP; }
            set
            {
                if (this.pldSRXProfile_PROP == value)
                {
                    return;
                }
                SRXRequest.SchemaProperties.pldSRXProfile.SetData(this, value);
            }
        }
        

        public string srxSRXImports
        {
            get { return this.srxSRXImports_PROP; }
            set
            {
                if (this.srxSRXImports_PROP == value)
                {
                    return;
                }
                SRXRequest.SchemaProperties.srxSRXImports.SetData(this, value);
            }
        }
        

        public string srxSRXSnapIns
        {
            get { return this.srxSRXSnapIns_PROP; }
            set
            {
                if (this.srxSRXSnapIns_PROP == value)
                {
                    return;
                }
                SRXRequest.SchemaProperties.srxSRXSnapIns.SetData(this, value);
            }
        }
        

        public string srxSRXStartedBy
        {
            get { return this.srxSRXStartedBy_PROP; }
            set
            {
                if (this.srxSRXStartedBy_PROP == value)
                {
                    return;
                }
                SRXRequest.SchemaProperties.srxSRXStartedBy.SetData(this, value);
            }
        }
        

        public string srxSRXStartedIP
        {
            get { return this.srxSRXStartedIP_PROP; }
            set
            {
                if (this.srxSRXStartedIP_PROP == value)
                {
                    return;
                }
                // Stored as an ordinary string with no format check in this setter. Any text,
                // including "", is passed to SetData when it differs.
                SRXRequest.SchemaProperties.srxSRXStartedIP.SetData(this, value);
            }
        }
        

        public string srxSRXFilterValue
        {
            get { return this.srxSRXFilterValue_PROP; }
            set
            {
                if (this.srxSRXFilterValue_PROP == value)
                {
                    return;
                }
                SRXRequest.SchemaProperties.srxSRXFilterValue.SetData(this, value);
            }
        }
        

        public long srxSRXTimeoutSec
        {
            get { return this.srxSRXTimeoutSec_PROP; }
            set
            {
                // Any long is passed on, including zero and negative values. This setter does no
                // range check.
                if (this.srxSRXTimeoutSec_PROP == value)
                {
                    return;
                }
                SRXRequest.SchemaProperties.srxSRXTimeoutSec.SetData(this, value);
            }
        }
        

        public string srxToken
        {
            get { return this.srxToken_PROP; }
            set
            {
                if (this.srxToken_PROP == value)
                {
                    return;
                }
                // Handled exactly like the other text properties: the equality check, then SetData
                // through the schema property.
                SRXRequest.SchemaProperties.srxToken.SetData(this, value);
            }
        }
        

        public string srxPwshPath
        {
            get { return this.srxPwshPath_PROP; }
            set
            {
                if (this.srxPwshPath_PROP == value)
                {
                    return;
                }
                SRXRequest.SchemaProperties.srxPwshPath.SetData(this, value);
            }
        }
        

        public string optOptions
        {
            get { return this.optOptions_PROP; }
            set
            {
                if (this.optOptions_PROP == value)
                {
                    return;
                }
                // Last of the seventeen setters routed through SchemaProperties. Each one has the
                // same early return on an unchanged value.
                SRXRequest.SchemaProperties.optOptions.SetData(this, value);
            }
        }
        

        public virtual long MyEffectiveTarget_ID
        {
            get { return this.MyEffectiveTarget_ID_PROP; }
            set
            {
                if (MyEffectiveTarget_ID_PROP == value)
                {
                    return;
                }
                // Bypasses SetData entirely and writes only the backing field, unlike the
                // seventeen setters above.
                this.MyEffectiveTarget_ID_PROP = value;
            }
        }

        private static void InitializeSchema(bool partial = true)
        {
            if (SRXRequest.RawSchema == null)
            {
                // Registers the type, its CreateEntity factory and two names. None of the data
                // properties exist yet.
                SRXRequest.RawSchema = new EntitySchema(typeof(SRXRequest), SRXRequest.CreateEntity, "srxrequest", "SRXRequest");
            }
            // Runs only when a full schema is requested and the raw one still reports Partial. The
            // static constructor's call with true never enters.
            if (!partial && SRXRequest.RawSchema.Partial)
            {
                // BaseEntity.Schema is evaluated before FinishSchema runs, and the eighteen data
                // properties are then added to the returned schema.
                EntitySchema schema = SRXRequest.RawSchema.FinishSchema(BaseEntity.Schema);
                SRXRequest.SchemaProperties.jobID = schema.AddDataProperty(typeof(long), "jobID");
                SRXRequest.SchemaProperties.jobTitle = schema.AddDataProperty(typeof(string), "jobTitle");
                SRXRequest.SchemaProperties.jobActionID = schema.AddDataProperty(typeof(long), "jobActionID");
                SRXRequest.SchemaProperties.jobContext = schema.AddDataProperty(typeof(string), "jobContext");
                SRXRequest.SchemaProperties.jobReason = schema.AddDataProperty(typeof(string), "jobReason");
                SRXRequest.SchemaProperties.pldSRXPayload = schema.AddDataProperty(typeof(string), "pldSRXPayload");
                // Registered as int although the property exposes PayloadKind.
                SRXRequest.SchemaProperties.pldSRXPayloadKind = schema.AddDataProperty(typeof(int), "pldSRXPayloadKind");
                SRXRequest.SchemaProperties.pldSRXProfile = schema.AddDataProperty(typeof(string), "pldSRXProfile");
                SRXRequest.SchemaProperties.srxSRXImports = schema.AddDataProperty(typeof(string), "srxSRXImports");
                SRXRequest.SchemaProperties.srxSRXSnapIns = schema.AddDataProperty(typeof(string), "srxSRXSnapIns");
                SRXRequest.SchemaProperties.srxSRXStartedBy = schema.AddDataProperty(typeof(string), "srxSRXStartedBy");
                SRXRequest.SchemaProperties.srxSRXStartedIP = schema.AddDataProperty(typeof(string), "srxSRXStartedIP");
                SRXRequest.SchemaProperties.srxSRXFilterValue = schema.AddDataProperty(typeof(string), "srxSRXFilterValue");
                SRXRequest.SchemaProperties.srxSRXTimeoutSec = schema.AddDataProperty(typeof(long), "srxSRXTimeoutSec");
                SRXRequest.SchemaProperties.srxToken = schema.AddDataProperty(typeof(string), "srxToken");
                SRXRequest.SchemaProperties.srxPwshPath = schema.AddDataProperty(typeof(string), "srxPwshPath");
                SRXRequest.SchemaProperties.optOptions = schema.AddDataProperty(typeof(string), "optOptions");
                // Registered like the others, even though the MyEffectiveTarget_ID setter writes
                // its field without using this schema property.
                SRXRequest.SchemaProperties.MyEffectiveTarget_ID = schema.AddDataProperty(typeof(long), "MyEffectiveTarget_ID");
            }
        }
        
        static SRXRequest()
        {
            // Runs once for the type and only creates the raw schema. The SchemaProperties fields
            // are still null afterwards.
            SRXRequest.InitializeSchema(true);
        }
        
        new internal static EntitySchema RawSchema { get; private set; }

        new public static EntitySchema Schema
        {
            get
            {
                // Every read calls InitializeSchema(false). Completion happens on the first read
                // that finds the raw schema partial.
                SRXRequest.InitializeSchema(false);
                return SRXRequest.RawSchema;
            }
        }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            // Overrides the base member, so a base-typed reference still yields this class's
            // completed schema.
            get { return SRXRequest.Schema; }
        }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema
        {
            // Declared with new, so which StaticSchema runs depends on the static type of the
            // reference, unlike VirtualSchema.
            get { return SRXRequest.Schema; }
        }
        
        /// <summary>
        /// Inherits the base SchemaProperties, so the base's static fields are also reachable
        /// through SRXRequest.SchemaProperties.
        /// </summary>
        new public class SchemaProperties : BaseEntity.SchemaProperties
        {
            
            public static SchemaDataProperty jobID;
            
            public static SchemaDataProperty jobTitle;
            
            public static SchemaDataProperty jobActionID;
            
            public static SchemaDataProperty jobContext;
            
            public static SchemaDataProperty jobReason;
            
            public static SchemaDataProperty pldSRXPayload;
            
            public static SchemaDataProperty pldSRXPayloadKind;
            
            public static SchemaDataProperty pldSRXProfile;
            
            public static SchemaDataProperty srxSRXImports;
            
            public static SchemaDataProperty srxSRXSnapIns;
            
            public static SchemaDataProperty srxSRXStartedBy;
            
            public static SchemaDataProperty srxSRXStartedIP;
            
            public static SchemaDataProperty srxSRXFilterValue;
            
            public static SchemaDataProperty srxSRXTimeoutSec;
            
            public static SchemaDataProperty srxToken;
            
            public static SchemaDataProperty srxPwshPath;
            
            public static SchemaDataProperty optOptions;
            
            /// <summary>
            /// Assigned last in InitializeSchema. Every field in this class is null before the
            /// first Schema read.
            /// </summary>
            public static SchemaDataProperty MyEffectiveTarget_ID;
        }
    }
}
