/*
 * Defines two persisted entity types: a job record and a license type that adds a trial-day count.
 * Both are built on a schema-driven property scheme. Each public property reads a protected
 * backing field, and its setter ignores unchanged values and otherwise passes the new value to a
 * matching static SchemaDataProperty's SetData rather than assigning the field. The static
 * constructor only creates a partial EntitySchema; the first read of Schema finishes it against
 * the base type's schema and registers the data properties, which fills the SchemaProperties
 * handles the setters use. The job type can also be built from an action context item, and it
 * links to related entities by storing their IDs and resolving them again through Navigate1.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.Base.ModelData 
{
    /// <summary>
    /// Job record holding input fields (In*), output fields (Out*, RT_*), run state, an owner
    /// string and five ID links to other entities. It derives from BaseOwnedEntity and declares
    /// IOwner.
    /// </summary>
    public class JobControl
        : BaseOwnedEntity
        , IOwner
    {
        /// <summary>
        /// Backing field for OutSerializedPSObjects. Every property in this class follows the same
        /// shape: a protected field hidden from the debugger view, so only the public property
        /// shows when inspecting an instance.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutSerializedPSObjects_PROP = "";
        public virtual string OutSerializedPSObjects
        {
            get { return OutSerializedPSObjects_PROP; }
            // Equal values return early, so SetData runs only on a real change. For strings ==
            // compares contents, so assigning an equal copy does nothing, while assigning null to
            // a field that holds "" still counts as a change. The field is not assigned here; the
            // value goes through SetData.
            set {
                if (OutSerializedPSObjects_PROP == value)
                    return;
                SchemaProperties.OutSerializedPSObjects.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int OutRuntime_PROP = 0;
        public virtual int OutRuntime
        {
            get { return OutRuntime_PROP; }
            set {
                if (OutRuntime_PROP == value)
                    return;
                SchemaProperties.OutRuntime.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long OutNumErrors_PROP = 0;
        public virtual long OutNumErrors
        {
            get { return OutNumErrors_PROP; }
            set {
                if (OutNumErrors_PROP == value)
                    return;
                SchemaProperties.OutNumErrors.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutErrorString_PROP = "";
        public virtual string OutErrorString
        {
            get { return OutErrorString_PROP; }
            set {
                if (OutErrorString_PROP == value)
                    return;
                SchemaProperties.OutErrorString.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutReportString_PROP = "";
        public virtual string OutReportString
        {
            get { return OutReportString_PROP; }
            set {
                if (OutReportString_PROP == value)
                    return;
                SchemaProperties.OutReportString.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DateTime StartUTC_PROP = new DateTime();
        public virtual DateTime StartUTC
        {
            get { return StartUTC_PROP; }
            set {
                if (StartUTC_PROP == value)
                    return;
                SchemaProperties.StartUTC.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool Running_PROP = false;
        public virtual bool Running
        {
            get { return Running_PROP; }
            set {
                if (Running_PROP == value)
                    return;
                SchemaProperties.Running.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SRInstance_PROP = "";
        public virtual string SRInstance
        {
            get { return SRInstance_PROP; }
            set {
                if (SRInstance_PROP == value)
                    return;
                SchemaProperties.SRInstance.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string InParams_PROP = "";
        public virtual string InParams
        {
            get { return InParams_PROP; }
            set {
                if (InParams_PROP == value)
                    return;
                SchemaProperties.InParams.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string InTarget_PROP = "";
        public virtual string InTarget
        {
            get { return InTarget_PROP; }
            set {
                if (InTarget_PROP == value)
                    return;
                SchemaProperties.InTarget.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string InUser_PROP = "";
        public virtual string InUser
        {
            get { return InUser_PROP; }
            set {
                if (InUser_PROP == value)
                    return;
                SchemaProperties.InUser.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool IsError_PROP = false;
        public virtual bool IsError
        {
            get { return IsError_PROP; }
            set {
                if (IsError_PROP == value)
                    return;
                SchemaProperties.IsError.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LIST_TagNames_PROP = "";
        public virtual string LIST_TagNames
        {
            get { return LIST_TagNames_PROP; }
            set {
                if (LIST_TagNames_PROP == value)
                    return;
                SchemaProperties.LIST_TagNames.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long RT_DBID_PROP = 0;
        public virtual long RT_DBID
        {
            get { return RT_DBID_PROP; }
            set {
                if (RT_DBID_PROP == value)
                    return;
                SchemaProperties.RT_DBID.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutMetaReport_PROP = "";
        public virtual string OutMetaReport
        {
            get { return OutMetaReport_PROP; }
            set {
                if (OutMetaReport_PROP == value)
                    return;
                SchemaProperties.OutMetaReport.SetData(this, value);  
            }
        }
    /// <summary>
    /// Owner has the same read, compare and SetData shape as the other properties. Its "" default
    /// means IsOwnerStringMatching has a non-null string to call Equals on unless null is assigned
    /// later.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected string Owner_PROP = "";
    public virtual string Owner
    {
      get { return Owner_PROP; }
      set {
        if (Owner_PROP == value)
          return;
        SchemaProperties.Owner.SetData(this, value);  
      }
    }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SourceIP_PROP = "";
        public virtual string SourceIP
        {
            get { return SourceIP_PROP; }
            set {
                if (SourceIP_PROP == value)
                    return;
                SchemaProperties.SourceIP.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int RunFlags_PROP = 0;
        public virtual int RunFlags
        {
            get { return RunFlags_PROP; }
            set {
                if (RunFlags_PROP == value)
                    return;
                SchemaProperties.RunFlags.SetData(this, value);  
            }
        }

        /// <summary>
        /// Starts as exsUnknown until a caller assigns another source.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ExecutionSource ExecutionSource_PROP = ExecutionSource.exsUnknown;
        public virtual ExecutionSource ExecutionSource
        {
            get { return ExecutionSource_PROP; }
            set {
                if (ExecutionSource_PROP == value)
                    return;
                SchemaProperties.ExecutionSource.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Reason_PROP = "";
        public virtual string Reason
        {
            get { return Reason_PROP; }
            set {
                if (Reason_PROP == value)
                    return;
                SchemaProperties.Reason.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutResultMessage_PROP = "";
        public virtual string OutResultMessage
        {
            get { return OutResultMessage_PROP; }
            set {
                if (OutResultMessage_PROP == value)
                    return;
                SchemaProperties.OutResultMessage.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OutResultLink_PROP = "";
        public virtual string OutResultLink
        {
            get { return OutResultLink_PROP; }
            set {
                if (OutResultLink_PROP == value)
                    return;
                SchemaProperties.OutResultLink.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_OutResultHtml_PROP = "";
        public virtual string RT_OutResultHtml
        {
            get { return RT_OutResultHtml_PROP; }
            set {
                if (RT_OutResultHtml_PROP == value)
                    return;
                SchemaProperties.RT_OutResultHtml.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_OutResultList_PROP = "";
        public virtual string RT_OutResultList
        {
            get { return RT_OutResultList_PROP; }
            set {
                if (RT_OutResultList_PROP == value)
                    return;
                SchemaProperties.RT_OutResultList.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_OutResultList2_PROP = "";
        public virtual string RT_OutResultList2
        {
            get { return RT_OutResultList2_PROP; }
            set {
                if (RT_OutResultList2_PROP == value)
                    return;
                SchemaProperties.RT_OutResultList2.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool AsyncExec_PROP = false;
        public virtual bool AsyncExec
        {
            get { return AsyncExec_PROP; }
            set {
                if (AsyncExec_PROP == value)
                    return;
                SchemaProperties.AsyncExec.SetData(this, value);  
            }
        }

        /// <summary>
        /// The five *_ID fields hold the ID of a linked entity, where 0 means no link; the Set*
        /// methods in the Navigation region write 0 when given null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyContext_ID_PROP = 0;
        public virtual long MyContext_ID
        {
            get { return MyContext_ID_PROP; }
            set {
                if (MyContext_ID_PROP == value)
                    return;
                SchemaProperties.MyContext_ID.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyUsedTarget_ID_PROP = 0;
        public virtual long MyUsedTarget_ID
        {
            get { return MyUsedTarget_ID_PROP; }
            set {
                if (MyUsedTarget_ID_PROP == value)
                    return;
                SchemaProperties.MyUsedTarget_ID.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyUsedUserCredentials_ID_PROP = 0;
        public virtual long MyUsedUserCredentials_ID
        {
            get { return MyUsedUserCredentials_ID_PROP; }
            set {
                if (MyUsedUserCredentials_ID_PROP == value)
                    return;
                SchemaProperties.MyUsedUserCredentials_ID.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyScriptProxy_ID_PROP = 0;
        public virtual long MyScriptProxy_ID
        {
            get { return MyScriptProxy_ID_PROP; }
            set {
                if (MyScriptProxy_ID_PROP == value)
                    return;
                SchemaProperties.MyScriptProxy_ID.SetData(this, value);  
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyQuery_ID_PROP = 0;
        public virtual long MyQuery_ID
        {
            get { return MyQuery_ID_PROP; }
            set {
                if (MyQuery_ID_PROP == value)
                    return;
                SchemaProperties.MyQuery_ID.SetData(this, value);  
            }
        }

        #region Entity initialization 

        /// <summary>
        /// Factory passed to the EntitySchema constructor below, giving the schema a way to create
        /// blank JobControl instances.
        /// </summary>
        internal static JobControl CreateEntity()
        {
            return new JobControl();
        }

        /// <summary>
        /// Two-stage setup. With partial true it only makes sure RawSchema exists. With partial
        /// false it also finishes the schema and registers every own data property, but only while
        /// RawSchema.Partial is still true.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            // The null check means the EntitySchema object is created only once for this type,
            // with the type, the factory and the two name strings.
            if(RawSchema == null)
                RawSchema = new EntitySchema(typeof(JobControl), CreateEntity,
                    "jobcontrol", "JobControl"
                );

            // Trace: the static constructor calls with partial true and stops here; the first
            // Schema read calls with false and continues only if RawSchema.Partial is true,
            // otherwise it returns without registering anything again.
            if(partial || !RawSchema.Partial)
                return;

            // FinishSchema is given BaseOwnedEntity.Schema, and the schema object it returns
            // receives every AddDataProperty call below.
            var schema = RawSchema.FinishSchema(BaseOwnedEntity.Schema);
            // Each returned handle is stored in the matching SchemaProperties field. Those fields
            // stay null until this runs, and property setters call SetData on them, so Schema has
            // to have been read before any setter gets past its equality check.
            SchemaProperties.OutSerializedPSObjects = schema.AddDataProperty(typeof(String), "OutSerializedPSObjects");
            SchemaProperties.OutRuntime = schema.AddDataProperty(typeof(Int32), "OutRuntime");
            SchemaProperties.OutNumErrors = schema.AddDataProperty(typeof(Int64), "OutNumErrors");
            SchemaProperties.OutErrorString = schema.AddDataProperty(typeof(String), "OutErrorString");
            SchemaProperties.OutReportString = schema.AddDataProperty(typeof(String), "OutReportString");
            SchemaProperties.StartUTC = schema.AddDataProperty(typeof(DateTime), "StartUTC");
            SchemaProperties.Running = schema.AddDataProperty(typeof(Boolean), "Running");
            SchemaProperties.SRInstance = schema.AddDataProperty(typeof(String), "SRInstance");
            SchemaProperties.InParams = schema.AddDataProperty(typeof(String), "InParams");
            SchemaProperties.InTarget = schema.AddDataProperty(typeof(String), "InTarget");
            SchemaProperties.InUser = schema.AddDataProperty(typeof(String), "InUser");
            SchemaProperties.IsError = schema.AddDataProperty(typeof(Boolean), "IsError");
            SchemaProperties.LIST_TagNames = schema.AddDataProperty(typeof(String), "LIST_TagNames");
            SchemaProperties.RT_DBID = schema.AddDataProperty(typeof(Int64), "RT_DBID");
            SchemaProperties.OutMetaReport = schema.AddDataProperty(typeof(String), "OutMetaReport");
            SchemaProperties.Owner = schema.AddDataProperty(typeof(string), "Owner");
            SchemaProperties.SourceIP = schema.AddDataProperty(typeof(String), "SourceIP");
            SchemaProperties.RunFlags = schema.AddDataProperty(typeof(Int32), "RunFlags");
            // ExecutionSource is registered with typeof(int), while the public property exposes
            // the ExecutionSource enum type.
            SchemaProperties.ExecutionSource = schema.AddDataProperty(typeof(int), "ExecutionSource");
            SchemaProperties.Reason = schema.AddDataProperty(typeof(String), "Reason");
            SchemaProperties.OutResultMessage = schema.AddDataProperty(typeof(String), "OutResultMessage");
            SchemaProperties.OutResultLink = schema.AddDataProperty(typeof(String), "OutResultLink");
            SchemaProperties.RT_OutResultHtml = schema.AddDataProperty(typeof(String), "RT_OutResultHtml");
            SchemaProperties.RT_OutResultList = schema.AddDataProperty(typeof(String), "RT_OutResultList");
            SchemaProperties.RT_OutResultList2 = schema.AddDataProperty(typeof(String), "RT_OutResultList2");
            SchemaProperties.AsyncExec = schema.AddDataProperty(typeof(Boolean), "AsyncExec");
            SchemaProperties.MyContext_ID = schema.AddDataProperty(typeof(Int64), "MyContext_ID");
            SchemaProperties.MyUsedTarget_ID = schema.AddDataProperty(typeof(Int64), "MyUsedTarget_ID");
            SchemaProperties.MyUsedUserCredentials_ID = schema.AddDataProperty(typeof(Int64), "MyUsedUserCredentials_ID");
            SchemaProperties.MyScriptProxy_ID = schema.AddDataProperty(typeof(Int64), "MyScriptProxy_ID");
            SchemaProperties.MyQuery_ID = schema.AddDataProperty(typeof(Int64), "MyQuery_ID");
        }

        /// <summary>
        /// Runs once for the type before its first use and only creates the partial schema; no data
        /// properties are registered here.
        /// </summary>
        static JobControl()
        {
            InitializeSchema();
        }

        /// <summary>
        /// new hides the base type's RawSchema, so JobControl keeps its own schema object, and only
        /// this class can assign it.
        /// </summary>
        internal new static EntitySchema RawSchema { get; private set; }
        /// <summary>
        /// Every read calls InitializeSchema(false), so the first read finishes the schema and
        /// later reads return it unchanged.
        /// </summary>
        public new static EntitySchema Schema { get { InitializeSchema(false); return RawSchema; } }

        /// <summary>
        /// Gives instance-level access to this type's schema, so code holding a base-typed
        /// reference to a JobControl still gets JobControl's finished schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never ) ]
        public override EntitySchema VirtualSchema { get {return Schema; } }

        /// <summary>
        /// Hides the base StaticSchema so that a JobControl-typed reference gets this type's
        /// Schema, the same object VirtualSchema returns.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never ) ]
        public new EntitySchema StaticSchema { get { return Schema; } }

        
        /// <summary>
        /// Handles for this type's own data properties, filled in by InitializeSchema(false).
        /// Because the nested class derives from the base SchemaProperties, inherited handles are
        /// still reachable through this nested type's name.
        /// </summary>
        public new class SchemaProperties : BaseOwnedEntity.SchemaProperties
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
        }

        #endregion
        /// <summary>
        /// Builds a job record for an action. The record is created in ReportCtx, while ActionCtx
        /// is used only to derive tag names and to transfer ownership. All fields are set, and
        /// TransferOwner runs, before Publish, so the record is fully populated when it is
        /// published.
        /// </summary>
        public static JobControl CreateFromStartingAction(EntityContext ReportCtx, ActionContextItem action, EntityContext ActionCtx, string owner)
        {
            // The record is created as a private entity of ReportCtx and stays so until Publish at
            // the end.
            JobControl result = ReportCtx.CreatePrivateEntity<JobControl>();
            result.DisplayName = action.DisplayName;
            // Links the record to the action by storing action.ID in MyContext_ID.
            result.SetMyContext(action);
            // new DateTime(0) is zero ticks, the same value as the field's initial new DateTime().
            // So if the record still holds that default, the setter returns early and SetData is
            // not called.
            result.StartUTC = new DateTime(0);
            result.LIST_TagNames = ModelHelper.ToTagNames(action, ActionCtx);
            // Owner is assigned before TransferOwner runs, so that helper sees the given owner
            // already on the record.
            result.Owner = owner;

            ModelHelper.TransferOwner(action, result, ActionCtx);

            result.Publish();
            return result;
        }
		
		/// <summary>
		/// Compares Owner with match by ordinal character codes, ignoring case. "Admin" matches
		/// "ADMIN", a null match returns false, and a null Owner would throw because Equals is
		/// called on it.
		/// </summary>
		public bool IsOwnerStringMatching(string match)
        {
            return Owner.Equals(match, StringComparison.OrdinalIgnoreCase);
        }

        #region Navigation 
        /// <summary>
        /// Resolves the linked action item by handing the MyContext_ID schema property and the
        /// given context to Navigate1; the lookup runs only in the context passed in.
        /// </summary>
        public virtual ActionContextItem GetMyContext(EntityContext actionctx)
        {
            return Navigate1<ActionContextItem>(actionctx,  SchemaProperties.MyContext_ID); 
        }
        /// <summary>
        /// Stores only the ID. A null value clears the link by writing 0, and an unchanged ID is
        /// skipped by the MyContext_ID setter's equality check.
        /// </summary>
        public virtual void SetMyContext(ActionContextItem value)
        {
            MyContext_ID = value == null ? 0 : value.ID;  
        }

        /// <summary>
        /// Resolves the used target through Navigate1 with the MyUsedTarget_ID schema property in
        /// the given context.
        /// </summary>
        public virtual TargetItem GetMyUsedTarget(EntityContext targetctx)
        {
            return Navigate1<TargetItem>(targetctx,  SchemaProperties.MyUsedTarget_ID); 
        }
        /// <summary>
        /// Writes value.ID, or 0 for null, into MyUsedTarget_ID.
        /// </summary>
        public virtual void SetMyUsedTarget(TargetItem value)
        {
            MyUsedTarget_ID = value == null ? 0 : value.ID;  
        }

        /// <summary>
        /// Resolves the used credentials through Navigate1 with the MyUsedUserCredentials_ID schema
        /// property in the given context.
        /// </summary>
        public virtual UserCredentials GetMyUsedUserCredentials(EntityContext credctx)
        {
            return Navigate1<UserCredentials>(credctx,  SchemaProperties.MyUsedUserCredentials_ID); 
        }
        /// <summary>
        /// Writes value.ID, or 0 for null, into MyUsedUserCredentials_ID.
        /// </summary>
        public virtual void SetMyUsedUserCredentials(UserCredentials value)
        {
            MyUsedUserCredentials_ID = value == null ? 0 : value.ID;  
        }

        /// <summary>
        /// Resolves the script proxy through Navigate1 with the MyScriptProxy_ID schema property in
        /// the given context.
        /// </summary>
        public virtual ScriptProxy GetMyScriptProxy(EntityContext proxyctx)
        {
            return Navigate1<ScriptProxy>(proxyctx,  SchemaProperties.MyScriptProxy_ID); 
        }
        /// <summary>
        /// Writes value.ID, or 0 for null, into MyScriptProxy_ID.
        /// </summary>
        public virtual void SetMyScriptProxy(ScriptProxy value)
        {
            MyScriptProxy_ID = value == null ? 0 : value.ID;  
        }

        /// <summary>
        /// Resolves the selection query through Navigate1 with the MyQuery_ID schema property in
        /// the given context.
        /// </summary>
        public virtual SelectionQuery GetMyQuery(EntityContext queryctx)
        {
            return Navigate1<SelectionQuery>(queryctx,  SchemaProperties.MyQuery_ID); 
        }
        /// <summary>
        /// Writes value.ID, or 0 for null, into MyQuery_ID.
        /// </summary>
        public virtual void SetMyQuery(SelectionQuery value)
        {
            MyQuery_ID = value == null ? 0 : value.ID;  
        }

        #endregion 

    }

    
    /// <summary>
    /// License type that adds a trial-day count to LicInfo, using the same two-stage schema setup
    /// as JobControl.
    /// </summary>
    public class LicDemo
        : LicInfo
    
    {
        /// <summary>
        /// Defaults to 0. The setter skips equal values and otherwise passes the value to
        /// SchemaProperties.TrialDays, which is null until Schema has been read.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int TrialDays_PROP = 0;
        public virtual int TrialDays
        {
            get { return TrialDays_PROP; }
            set {
                if (TrialDays_PROP == value)
                    return;
                SchemaProperties.TrialDays.SetData(this, value);  
            }
        }

        #region Entity initialization 

        /// <summary>
        /// Factory passed to the EntitySchema constructor so the schema can create blank LicDemo
        /// instances.
        /// </summary>
        internal static LicDemo CreateEntity()
        {
            return new LicDemo();
        }

        /// <summary>
        /// Same two stages as JobControl: partial true only creates RawSchema, and partial false
        /// finishes it once while RawSchema.Partial is true.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if(RawSchema == null)
                RawSchema = new EntitySchema(typeof(LicDemo), CreateEntity,
                    "licdemo", "LicDemo"
                );

            if(partial || !RawSchema.Partial)
                return;

            // FinishSchema is given LicInfo.Schema, and the returned schema receives the single
            // TrialDays registration.
            var schema = RawSchema.FinishSchema(LicInfo.Schema);
            SchemaProperties.TrialDays = schema.AddDataProperty(typeof(Int32), "TrialDays");
        }

        /// <summary>
        /// Creates only the partial schema; TrialDays is registered on the first Schema read.
        /// </summary>
        static LicDemo()
        {
            InitializeSchema();
        }

        /// <summary>
        /// Hides LicInfo's RawSchema so LicDemo keeps a schema object of its own.
        /// </summary>
        internal new static EntitySchema RawSchema { get; private set; }
        /// <summary>
        /// Each read calls InitializeSchema(false), so the first read finishes the schema and later
        /// reads return it unchanged.
        /// </summary>
        public new static EntitySchema Schema { get { InitializeSchema(false); return RawSchema; } }

        /// <summary>
        /// Instance-level access to LicDemo's schema, even through a LicInfo-typed reference.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never ) ]
        public override EntitySchema VirtualSchema { get {return Schema; } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never ) ]
        public new EntitySchema StaticSchema { get { return Schema; } }

        
        /// <summary>
        /// Holds the TrialDays handle, and inherits LicInfo's handles through its base nested
        /// class.
        /// </summary>
        public new class SchemaProperties : LicInfo.SchemaProperties
        {
            public static SchemaDataProperty TrialDays;
        }
        #endregion
    }

}
