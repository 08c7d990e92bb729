/*
 * Holds the record of one job run as an entity built on BaseOwnedEntity: its inputs, outputs, run
 * state and a set of numeric links to other records. Each public property reads a protected
 * backing field. Each setter ignores an unchanged value and otherwise passes the new one, with
 * this entity, to a matching static SchemaDataProperty's SetData instead of assigning the field.
 * The static constructor only creates the raw schema, and those SchemaDataProperty fields are
 * filled in later by InitializeSchema when Schema is first read. So Schema, VirtualSchema or
 * StaticSchema must be read before any setter is given a new value, because until then the fields
 * a setter calls SetData on are still null.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Text; using System.Threading.Tasks;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    /// <summary>
    /// Entity type whose EntitySchema is keyed "jobcontrol" and named "JobControl". Instances come
    /// from the public constructor or from CreateEntity, which the schema keeps as its creation
    /// delegate.
    /// </summary>
    public class JobControl : BaseOwnedEntity
    {
        /// <summary>
        /// Backing fields are protected and hidden from the debugger view, so a debugger shows the
        /// public properties instead. Each field holds the value its getter returns and gets its
        /// start value in the constructor.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutSerializedPSObjects_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int OutRuntime_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long OutNumErrors_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutErrorString_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutReportString_PROP;
        /// <summary>
        /// Starts as default(DateTime), which is DateTime.MinValue, until a StartUTC assignment
        /// reaches the schema layer.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DateTime StartUTC_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool Running_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SRInstance_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string InParams_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string InTarget_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string InUser_PROP;
        /// <summary>
        /// Plain flag with a false start value. It is kept separately from OutNumErrors and
        /// OutErrorString, and nothing in this class ties them together.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool IsError_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LIST_TagNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long RT_DBID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutMetaReport_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Owner_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SourceIP_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int RunFlags_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ExecutionSource ExecutionSource_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Reason_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutResultMessage_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutResultLink_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_OutResultHtml_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_OutResultList_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_OutResultList2_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool AsyncExec_PROP;
        /// <summary>
        /// The five fields ending in _ID are longs that start at zero. Nothing in this class checks
        /// or resolves them; each one only passes through its own schema property.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyContext_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyUsedTarget_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyUsedUserCredentials_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyScriptProxy_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyQuery_ID_PROP;

        /// <summary>
        /// Every string field starts as the empty string rather than null, and every number starts
        /// at zero. So a new job reads as blank, and setting a string property to null counts as a
        /// change that reaches SetData.
        /// </summary>
        public JobControl()
        {
            OutSerializedPSObjects_PROP = "";
            OutRuntime_PROP = 0;
            OutNumErrors_PROP = 0L;
            OutErrorString_PROP = "";
            OutReportString_PROP = "";
            StartUTC_PROP = default(DateTime);
            Running_PROP = false;
            SRInstance_PROP = "";
            InParams_PROP = "";
            InTarget_PROP = "";
            InUser_PROP = "";
            IsError_PROP = false;
            LIST_TagNames_PROP = "";
            RT_DBID_PROP = 0L;
            OutMetaReport_PROP = "";
            Owner_PROP = "";
            SourceIP_PROP = "";
            RunFlags_PROP = 0;
            // The namespace prefix names the enum type explicitly, because inside this class
            // ExecutionSource is also the name of a property.
            ExecutionSource_PROP = ClientModel.ExecutionSource.exsUnknown;
            Reason_PROP = "";
            OutResultMessage_PROP = "";
            OutResultLink_PROP = "";
            RT_OutResultHtml_PROP = "";
            RT_OutResultList_PROP = "";
            RT_OutResultList2_PROP = "";
            AsyncExec_PROP = false;
            MyContext_ID_PROP = 0L;
            MyUsedTarget_ID_PROP = 0L;
            MyUsedUserCredentials_ID_PROP = 0L;
            MyScriptProxy_ID_PROP = 0L;
            MyQuery_ID_PROP = 0L;
        }

        /// <summary>
        /// Parameterless factory passed to EntitySchema as its CreationDelegate in
        /// InitializeSchema, giving the schema a way to build JobControl instances.
        /// </summary>
        internal static JobControl CreateEntity()
        {
            return new JobControl();
        }

        /// <summary>
        /// Pattern shared by every property below. The getter returns the backing field. The setter
        /// returns early when the value equals the field, so an unchanged value makes no SetData
        /// call. Otherwise it hands the value and this entity to the matching SchemaProperties
        /// field rather than writing the field itself.
        /// </summary>
        public string OutSerializedPSObjects
        {
            get { return OutSerializedPSObjects_PROP; }
            set
            {
                // String == compares contents, so an equal but separate string instance still
                // counts as unchanged. For example, assigning "" to a new job does nothing, while
                // assigning null goes on to SetData.
                if (OutSerializedPSObjects_PROP == value) return;
                SchemaProperties.OutSerializedPSObjects.SetData(this, value);
            }
        }

        public int OutRuntime
        {
            get { return OutRuntime_PROP; }
            set
            {
                // Integer comparison: assigning 0 to a new job is a no-op, while assigning 5 calls
                // SetData with 5.
                if (OutRuntime_PROP == value) return;
                SchemaProperties.OutRuntime.SetData(this, value);
            }
        }

        public long OutNumErrors
        {
            get { return OutNumErrors_PROP; }
            set
            {
                if (OutNumErrors_PROP == value) return;
                SchemaProperties.OutNumErrors.SetData(this, value);
            }
        }

        public string OutErrorString
        {
            get { return OutErrorString_PROP; }
            set
            {
                if (OutErrorString_PROP == value) return;
                SchemaProperties.OutErrorString.SetData(this, value);
            }
        }

        public string OutReportString
        {
            get { return OutReportString_PROP; }
            set
            {
                if (OutReportString_PROP == value) return;
                SchemaProperties.OutReportString.SetData(this, value);
            }
        }

        public DateTime StartUTC
        {
            get { return StartUTC_PROP; }
            set
            {
                // DateTime == compares ticks only and ignores Kind. So a local value and a UTC
                // value with the same ticks count as equal here, and the second assignment never
                // reaches SetData.
                if (StartUTC_PROP == value) return;
                SchemaProperties.StartUTC.SetData(this, value);
            }
        }

        public bool Running
        {
            get { return Running_PROP; }
            set
            {
                // With only two values, assigning the current state does nothing. Only a change
                // from false to true, or from true to false, is forwarded.
                if (Running_PROP == value) return;
                SchemaProperties.Running.SetData(this, value);
            }
        }

        public string SRInstance
        {
            get { return SRInstance_PROP; }
            set
            {
                if (SRInstance_PROP == value) return;
                SchemaProperties.SRInstance.SetData(this, value);
            }
        }

        public string InParams
        {
            get { return InParams_PROP; }
            set
            {
                if (InParams_PROP == value) return;
                SchemaProperties.InParams.SetData(this, value);
            }
        }

        public string InTarget
        {
            get { return InTarget_PROP; }
            set
            {
                if (InTarget_PROP == value) return;
                SchemaProperties.InTarget.SetData(this, value);
            }
        }

        public string InUser
        {
            get { return InUser_PROP; }
            set
            {
                if (InUser_PROP == value) return;
                SchemaProperties.InUser.SetData(this, value);
            }
        }

        public bool IsError
        {
            get { return IsError_PROP; }
            set
            {
                if (IsError_PROP == value) return;
                SchemaProperties.IsError.SetData(this, value);
            }
        }

        public string LIST_TagNames
        {
            get { return LIST_TagNames_PROP; }
            set
            {
                // The value is compared and forwarded as one whole string; nothing here splits or
                // checks it as a list.
                if (LIST_TagNames_PROP == value) return;
                SchemaProperties.LIST_TagNames.SetData(this, value);
            }
        }

        public long RT_DBID
        {
            get { return RT_DBID_PROP; }
            set
            {
                if (RT_DBID_PROP == value) return;
                SchemaProperties.RT_DBID.SetData(this, value);
            }
        }

        public string OutMetaReport
        {
            get { return OutMetaReport_PROP; }
            set
            {
                if (OutMetaReport_PROP == value) return;
                SchemaProperties.OutMetaReport.SetData(this, value);
            }
        }

        public string Owner
        {
            get { return Owner_PROP; }
            set
            {
                if (Owner_PROP == value) return;
                SchemaProperties.Owner.SetData(this, value);
            }
        }

        public string SourceIP
        {
            get { return SourceIP_PROP; }
            set
            {
                if (SourceIP_PROP == value) return;
                SchemaProperties.SourceIP.SetData(this, value);
            }
        }

        public int RunFlags
        {
            get { return RunFlags_PROP; }
            set
            {
                if (RunFlags_PROP == value) return;
                SchemaProperties.RunFlags.SetData(this, value);
            }
        }

        public ExecutionSource ExecutionSource
        {
            get { return ExecutionSource_PROP; }
            set
            {
                // Enum values compare by their underlying number, so assigning exsUnknown to a new
                // job is skipped. The schema property this forwards to was registered with int as
                // its type.
                if (ExecutionSource_PROP == value) return;
                SchemaProperties.ExecutionSource.SetData(this, value);
            }
        }

        public string Reason
        {
            get { return Reason_PROP; }
            set
            {
                if (Reason_PROP == value) return;
                SchemaProperties.Reason.SetData(this, value);
            }
        }

        public string OutResultMessage
        {
            get { return OutResultMessage_PROP; }
            set
            {
                if (OutResultMessage_PROP == value) return;
                SchemaProperties.OutResultMessage.SetData(this, value);
            }
        }

        public string OutResultLink
        {
            get { return OutResultLink_PROP; }
            set
            {
                if (OutResultLink_PROP == value) return;
                SchemaProperties.OutResultLink.SetData(this, value);
            }
        }

        public string RT_OutResultHtml
        {
            get { return RT_OutResultHtml_PROP; }
            set
            {
                if (RT_OutResultHtml_PROP == value) return;
                SchemaProperties.RT_OutResultHtml.SetData(this, value);
            }
        }

        public string RT_OutResultList
        {
            get { return RT_OutResultList_PROP; }
            set
            {
                if (RT_OutResultList_PROP == value) return;
                SchemaProperties.RT_OutResultList.SetData(this, value);
            }
        }

        public string RT_OutResultList2
        {
            get { return RT_OutResultList2_PROP; }
            set
            {
                if (RT_OutResultList2_PROP == value) return;
                SchemaProperties.RT_OutResultList2.SetData(this, value);
            }
        }

        public bool AsyncExec
        {
            get { return AsyncExec_PROP; }
            set
            {
                // Only a real change of the flag is forwarded to SetData; this class does not read
                // the flag for anything itself.
                if (AsyncExec_PROP == value) return;
                SchemaProperties.AsyncExec.SetData(this, value);
            }
        }

        public long MyContext_ID
        {
            get { return MyContext_ID_PROP; }
            set
            {
                // A long compare, like the other _ID properties: assigning 0 to a new job is a
                // no-op, while any other value is forwarded.
                if (MyContext_ID_PROP == value) return;
                SchemaProperties.MyContext_ID.SetData(this, value);
            }
        }

        public long MyUsedTarget_ID
        {
            get { return MyUsedTarget_ID_PROP; }
            set
            {
                if (MyUsedTarget_ID_PROP == value) return;
                SchemaProperties.MyUsedTarget_ID.SetData(this, value);
            }
        }

        public long MyUsedUserCredentials_ID
        {
            get { return MyUsedUserCredentials_ID_PROP; }
            set
            {
                if (MyUsedUserCredentials_ID_PROP == value) return;
                SchemaProperties.MyUsedUserCredentials_ID.SetData(this, value);
            }
        }

        public long MyScriptProxy_ID
        {
            get { return MyScriptProxy_ID_PROP; }
            set
            {
                if (MyScriptProxy_ID_PROP == value) return;
                SchemaProperties.MyScriptProxy_ID.SetData(this, value);
            }
        }

        public long MyQuery_ID
        {
            get { return MyQuery_ID_PROP; }
            set
            {
                // Last of the forwarding setters. Like the others, it depends on
                // SchemaProperties.MyQuery_ID having been assigned by a finished schema.
                if (MyQuery_ID_PROP == value) return;
                SchemaProperties.MyQuery_ID.SetData(this, value);
            }
        }

        /// <summary>
        /// Works in two stages. The first call creates RawSchema from the type, the CreateEntity
        /// delegate, the key "jobcontrol" and the name "JobControl". A later call with partial set
        /// to false, made while RawSchema still reports Partial, finishes the schema against
        /// BaseOwnedEntity.Schema and registers every data property. The static constructor runs
        /// the first stage, and the Schema getter runs the second.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            // The null check means the raw schema is created only once, whichever caller reaches
            // this first.
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(JobControl), new EntitySchema.CreationDelegate(CreateEntity), "jobcontrol", "JobControl");
            }
            // Both conditions must hold. The static constructor passes true, so only a read of
            // Schema can reach the registration below.
            if (!partial && RawSchema.Partial)
            {
                // FinishSchema is given the base entity's schema, which reads
                // BaseOwnedEntity.Schema as it does so. It returns the schema that the data
                // properties are then added to.
                EntitySchema schema = RawSchema.FinishSchema(BaseOwnedEntity.Schema);
                // Each AddDataProperty result is kept in the SchemaProperties field of the same
                // name, and that field is what the property's setter calls SetData on. Each name
                // string matches its property, and each type matches the backing field's type,
                // except for ExecutionSource.
                SchemaProperties.OutSerializedPSObjects = schema.AddDataProperty(typeof(string), "OutSerializedPSObjects");
                SchemaProperties.OutRuntime = schema.AddDataProperty(typeof(int), "OutRuntime");
                SchemaProperties.OutNumErrors = schema.AddDataProperty(typeof(long), "OutNumErrors");
                SchemaProperties.OutErrorString = schema.AddDataProperty(typeof(string), "OutErrorString");
                SchemaProperties.OutReportString = schema.AddDataProperty(typeof(string), "OutReportString");
                SchemaProperties.StartUTC = schema.AddDataProperty(typeof(DateTime), "StartUTC");
                SchemaProperties.Running = schema.AddDataProperty(typeof(bool), "Running");
                SchemaProperties.SRInstance = schema.AddDataProperty(typeof(string), "SRInstance");
                SchemaProperties.InParams = schema.AddDataProperty(typeof(string), "InParams");
                SchemaProperties.InTarget = schema.AddDataProperty(typeof(string), "InTarget");
                SchemaProperties.InUser = schema.AddDataProperty(typeof(string), "InUser");
                SchemaProperties.IsError = schema.AddDataProperty(typeof(bool), "IsError");
                SchemaProperties.LIST_TagNames = schema.AddDataProperty(typeof(string), "LIST_TagNames");
                SchemaProperties.RT_DBID = schema.AddDataProperty(typeof(long), "RT_DBID");
                SchemaProperties.OutMetaReport = schema.AddDataProperty(typeof(string), "OutMetaReport");
                SchemaProperties.Owner = schema.AddDataProperty(typeof(string), "Owner");
                SchemaProperties.SourceIP = schema.AddDataProperty(typeof(string), "SourceIP");
                SchemaProperties.RunFlags = schema.AddDataProperty(typeof(int), "RunFlags");
                // Registered with int as its data type, while the C# property and its backing
                // field use the ExecutionSource enum.
                SchemaProperties.ExecutionSource = schema.AddDataProperty(typeof(int), "ExecutionSource");
                SchemaProperties.Reason = schema.AddDataProperty(typeof(string), "Reason");
                SchemaProperties.OutResultMessage = schema.AddDataProperty(typeof(string), "OutResultMessage");
                SchemaProperties.OutResultLink = schema.AddDataProperty(typeof(string), "OutResultLink");
                SchemaProperties.RT_OutResultHtml = schema.AddDataProperty(typeof(string), "RT_OutResultHtml");
                SchemaProperties.RT_OutResultList = schema.AddDataProperty(typeof(string), "RT_OutResultList");
                SchemaProperties.RT_OutResultList2 = schema.AddDataProperty(typeof(string), "RT_OutResultList2");
                SchemaProperties.AsyncExec = schema.AddDataProperty(typeof(bool), "AsyncExec");
                SchemaProperties.MyContext_ID = schema.AddDataProperty(typeof(long), "MyContext_ID");
                SchemaProperties.MyUsedTarget_ID = schema.AddDataProperty(typeof(long), "MyUsedTarget_ID");
                SchemaProperties.MyUsedUserCredentials_ID = schema.AddDataProperty(typeof(long), "MyUsedUserCredentials_ID");
                SchemaProperties.MyScriptProxy_ID = schema.AddDataProperty(typeof(long), "MyScriptProxy_ID");
                SchemaProperties.MyQuery_ID = schema.AddDataProperty(typeof(long), "MyQuery_ID");
            }
        }

        /// <summary>
        /// Runs before JobControl is first used and only creates the raw schema. Because it passes
        /// true, this constructor does not read BaseOwnedEntity.Schema or register any property.
        /// </summary>
        static JobControl()
        {
            InitializeSchema(true);
        }

        /// <summary>
        /// Assigned only inside InitializeSchema. Code that reads it directly, rather than through
        /// Schema, can get the schema before its properties are registered.
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Every read calls InitializeSchema(false), so the first read after the static constructor
        /// finishes the schema and fills SchemaProperties. Every read returns the same RawSchema
        /// instance.
        /// </summary>
        public static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Overrides the base entity's schema accessor by returning Schema. So code that holds only
        /// a base-typed reference still gets JobControl's finished schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get { return Schema; }
        }

        /// <summary>
        /// Instance accessor for the same static Schema; like VirtualSchema, it also finishes the
        /// schema on first use.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema
        {
            get { return Schema; }
        }

        /// <summary>
        /// Derives from the base entity's SchemaProperties, so the base's static property fields
        /// can also be reached through this type. The fields declared here stay null until
        /// InitializeSchema registers them.
        /// </summary>
        public class SchemaProperties : BaseOwnedEntity.SchemaProperties
        {
            public static SchemaDataProperty OutSerializedPSObjects;
            public static SchemaDataProperty OutRuntime;
            public static SchemaDataProperty OutNumErrors;
            public static SchemaDataProperty OutErrorString;
            public static SchemaDataProperty OutReportString;
            public static SchemaDataProperty StartUTC;
            public static SchemaDataProperty Running;
            public static SchemaDataProperty SRInstance;
            public static SchemaDataProperty InParams;
            public static SchemaDataProperty InTarget;
            public static SchemaDataProperty InUser;
            public static SchemaDataProperty IsError;
            public static SchemaDataProperty LIST_TagNames;
            public static SchemaDataProperty RT_DBID;
            public static SchemaDataProperty OutMetaReport;
            public static SchemaDataProperty Owner;
            public static SchemaDataProperty SourceIP;
            public static SchemaDataProperty RunFlags;
            public static SchemaDataProperty ExecutionSource;
            public static SchemaDataProperty Reason;
            public static SchemaDataProperty OutResultMessage;
            public static SchemaDataProperty OutResultLink;
            public static SchemaDataProperty RT_OutResultHtml;
            public static SchemaDataProperty RT_OutResultList;
            public static SchemaDataProperty RT_OutResultList2;
            public static SchemaDataProperty AsyncExec;
            public static SchemaDataProperty MyContext_ID;
            public static SchemaDataProperty MyUsedTarget_ID;
            public static SchemaDataProperty MyUsedUserCredentials_ID;
            public static SchemaDataProperty MyScriptProxy_ID;
            public static SchemaDataProperty MyQuery_ID;

            /// <summary>
            /// Its declared fields are all static, so an instance of this class carries no data.
            /// </summary>
            public SchemaProperties()
            {
            }
        }
    }
}
