/*
 * Declares seven entity types that build their schemas in the same two stages: a static
 * constructor creates a partial EntitySchema, and the first read of Schema, directly or through
 * VirtualSchema and StaticSchema, finishes it against the base type's schema. Four of them are
 * link entities built on MNEntity with two type arguments. Before finishing, each of these passes
 * the raw schemas of its two ends to InitMNSchemata. ParamCredentialRef and ParameterInfo register
 * their own data properties after finishing, while ParamProxy registers none. Setters skip
 * unchanged values and otherwise hand the value to the matching SchemaDataProperty, except two
 * ParamCredentialRef identifiers that assign their fields directly.
 */
namespace Com.JalreNix.UI.ClientModel
{
    using System;
    using System.Diagnostics;
    using Com.JalreNix.Util.Entities.Framework;


    //Entity MNActionTarget

    public class MNActionTarget : MNEntity<ActionContext, TargetItem>
    {
        /// <summary>
        /// Declares no fields, so an instance carries only what MNEntity&lt;ActionContext,
        /// TargetItem&gt; provides.
        /// </summary>
        public MNActionTarget()
        {
        }


        /// <summary>
        /// Passed to EntitySchema as the creation delegate; new hides the inherited CreateEntity.
        /// </summary>
        internal static new MNActionTarget CreateEntity()
        {
	        return new MNActionTarget();
        }


        static MNActionTarget()
        {
            // Uses the default partial=true, so only the raw schema is created during type
            // initialization.
            MNActionTarget.InitializeSchema();
        }
        internal new static EntitySchema RawSchema { get; private set; }

        public new static EntitySchema Schema
        {
            get
            {
                // Reading Schema is the step that links and finishes the schema; until then
                // RawSchema stays partial.
                InitializeSchema(false);
                return RawSchema;
            }
        }


        private static void InitializeSchema(bool partial=true)
        {
            // The null check keeps one schema instance per type no matter which caller arrives
            // first.
            if (RawSchema is null)
            {
                RawSchema = new EntitySchema(
                    typeof(MNActionTarget),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "mnactiontarget",
                    "MNActionTarget");
            }
            if (!partial)
            {
            #pragma warning disable 0162
                if (RawSchema.Partial)
                {
                    // Reading ActionContext.RawSchema and TargetItem.RawSchema runs those types'
                    // static constructors first, so both raw schemas exist, possibly still
                    // partial, when they are passed in the same order as the generic arguments.
                    MNActionTarget.InitMNSchemata(
                        ActionContext.RawSchema,
                        TargetItem.RawSchema);
                    // Runs after InitMNSchemata; the returned schema is not kept because this
                    // class registers no data properties.
                    RawSchema.FinishSchema(MNEntity<ActionContext, TargetItem>.Schema);
                }
            #pragma warning restore 0162
            }
        }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return MNActionTarget.Schema; } }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return MNActionTarget.Schema; } }
    } // End Class


    //Entity MNContainerTarget

    public class MNContainerTarget : MNEntity<TargetContainer, TargetItem>
    {
        public MNContainerTarget()
        {
        }


        internal static new MNContainerTarget CreateEntity()
        {
	        return new MNContainerTarget();
        }


        static MNContainerTarget()
        {
            // Only creates the raw schema; the link to TargetContainer and TargetItem is made
            // later by the Schema getter.
            MNContainerTarget.InitializeSchema();
        }
        internal new static EntitySchema RawSchema { get; private set; }

        public new static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }


        private static void InitializeSchema(bool partial=true)
        {
            if (RawSchema is null)
            {
                RawSchema = new EntitySchema(
                    typeof(MNContainerTarget),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "mncontainertarget",
                    "MNContainerTarget");
            }
            if (!partial)
            {
            #pragma warning disable 0162
                if (RawSchema.Partial)
                {
                    // The container end is passed first and the item end second, matching
                    // MNEntity<TargetContainer, TargetItem>.
                    MNContainerTarget.InitMNSchemata(
                        TargetContainer.RawSchema,
                        TargetItem.RawSchema);
                    // Finishing against the generic base schema comes after linking the two ends,
                    // as in the other link entities of this file.
                    RawSchema.FinishSchema(MNEntity<TargetContainer, TargetItem>.Schema);
                }
            #pragma warning restore 0162
            }
        }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return MNContainerTarget.Schema; } }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return MNContainerTarget.Schema; } }
    } // End Class


    //Entity MNRoleActionRestriction

    public class MNRoleActionRestriction : MNEntity<ActionContextItem, RoleAssignment>
    {
        public MNRoleActionRestriction()
        {
        }


        internal static new MNRoleActionRestriction CreateEntity()
        {
	        return new MNRoleActionRestriction();
        }


        static MNRoleActionRestriction()
        {
            // Leaves the schema partial until Schema is first read.
            MNRoleActionRestriction.InitializeSchema();
        }
        internal new static EntitySchema RawSchema { get; private set; }

        public new static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }


        private static void InitializeSchema(bool partial=true)
        {
            if (RawSchema is null)
            {
                RawSchema = new EntitySchema(
                    typeof(MNRoleActionRestriction),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "mnroleactionrestriction",
                    "MNRoleActionRestriction");
            }
            if (!partial)
            {
            #pragma warning disable 0162
                if (RawSchema.Partial)
                {
                    // ActionContextItem is passed first and RoleAssignment second, mirroring the
                    // generic argument order of the base class.
                    MNRoleActionRestriction.InitMNSchemata(
                        ActionContextItem.RawSchema,
                        RoleAssignment.RawSchema);
                    // The finished schema is not captured because no extra data properties follow.
                    RawSchema.FinishSchema(MNEntity<ActionContextItem, RoleAssignment>.Schema);
                }
            #pragma warning restore 0162
            }
        }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return MNRoleActionRestriction.Schema; } }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return MNRoleActionRestriction.Schema; } }
    } // End Class


    //Entity MNScriptSequence

    public class MNScriptSequence : MNEntity<ScriptProxy, ScriptSequence>
    {
        public MNScriptSequence()
        {
        }


        internal static new MNScriptSequence CreateEntity()
        {
	        return new MNScriptSequence();
        }


        static MNScriptSequence()
        {
            // Creates only the partial schema; the links to ScriptProxy and ScriptSequence are
            // added when Schema is first read.
            MNScriptSequence.InitializeSchema();
        }
        internal new static EntitySchema RawSchema { get; private set; }

        public new static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }


        private static void InitializeSchema(bool partial=true)
        {
            if (RawSchema is null)
            {
                RawSchema = new EntitySchema(
                    typeof(MNScriptSequence),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "mnscriptsequence",
                    "MNScriptSequence");
            }
            if (!partial)
            {
            #pragma warning disable 0162
                if (RawSchema.Partial)
                {
                    // Accessing the two RawSchema properties forces ScriptProxy and ScriptSequence
                    // to initialize before their raw schemas are linked here.
                    MNScriptSequence.InitMNSchemata(
                        ScriptProxy.RawSchema,
                        ScriptSequence.RawSchema);
                    // Finishes against MNEntity<ScriptProxy, ScriptSequence>.Schema, which is read
                    // and thus finished before this call runs.
                    RawSchema.FinishSchema(MNEntity<ScriptProxy, ScriptSequence>.Schema);
                }
            #pragma warning restore 0162
            }
        }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return MNScriptSequence.Schema; } }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return MNScriptSequence.Schema; } }
    } // End Class


    //Entity ParamCredentialRef

    public class ParamCredentialRef : ParamValueItemImpl
    {
        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        protected String CredName_PROP;

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        protected Boolean RT_IsMulti_PROP;

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        protected String RT_LIST_CredNames_PROP;

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        protected Int64 MyUserCredential_ID_PROP;

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        protected string IDLIST_MyMMUserCredentials_PROP;

        /// <summary>
        /// Defaults are empty strings, false and an ID of 0, so no field starts null.
        /// </summary>
        public ParamCredentialRef()
        {
            this.CredName_PROP = "";
			this.RT_IsMulti_PROP = false;
			this.RT_LIST_CredNames_PROP = "";
			this.MyUserCredential_ID_PROP = 0;
			this.IDLIST_MyMMUserCredentials_PROP = "";
        }


        internal static new ParamCredentialRef CreateEntity()
        {
	        return new ParamCredentialRef();
        }


        public String CredName
        {
            get { return CredName_PROP; }
		    set
		    {
                // Equal values return before SetData, so repeated writes of the same name cause no
                // schema call.
                if (CredName_PROP == value)
                    return;

                ParamCredentialRef.SchemaProperties.CredName.SetData(this, value);
		    }
        }

        public Boolean RT_IsMulti
        {
            get { return RT_IsMulti_PROP; }
		    set
		    {
                // For a Boolean, only a flip from false to true or back reaches SetData.
                if (RT_IsMulti_PROP == value)
                    return;

                ParamCredentialRef.SchemaProperties.RT_IsMulti.SetData(this, value);
		    }
        }

        public String RT_LIST_CredNames
        {
            get { return RT_LIST_CredNames_PROP; }
		    set
		    {
                if (RT_LIST_CredNames_PROP == value)
                    return;

                ParamCredentialRef.SchemaProperties.RT_LIST_CredNames.SetData(this, value);
		    }
        }

        public virtual Int64 MyUserCredential_ID 
        {
            // Returns the stored ID, 0 on a new instance.
            get { return this.MyUserCredential_ID_PROP; }
            // Unlike CredName, RT_IsMulti and RT_LIST_CredNames, this setter assigns the field
            // directly without calling SetData; the data property registered under the same name
            // is not used here.
            set
            {
                if (this.MyUserCredential_ID_PROP == value)
                    return;

                this.MyUserCredential_ID_PROP = value;
            }
        }

        public virtual string IDLIST_MyMMUserCredentials 
        {
            get { return this.IDLIST_MyMMUserCredentials_PROP; }
            // Assigns its field directly, as MyUserCredential_ID does, bypassing the
            // SchemaDataProperty registered with typeof(String).
            set
            {
                if (this.IDLIST_MyMMUserCredentials_PROP == value)
                    return;

                this.IDLIST_MyMMUserCredentials_PROP = value;
            }
        }


        static ParamCredentialRef()
        {
            // Only creates the raw schema; the five data properties are registered on the first
            // Schema read.
            ParamCredentialRef.InitializeSchema();
        }
        internal new static EntitySchema RawSchema { get; private set; }

        public new static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Derives from ParamValueItemImpl.SchemaProperties so the inherited static property
        /// handles stay reachable through this nested class.
        /// </summary>
        public class SchemaProperties : ParamValueItemImpl.SchemaProperties
        {
            public static SchemaDataProperty CredName;
            public static SchemaDataProperty RT_IsMulti;
            public static SchemaDataProperty RT_LIST_CredNames;
            public static SchemaDataProperty MyUserCredential_ID;
            public static SchemaDataProperty IDLIST_MyMMUserCredentials;
        }

        private static void InitializeSchema(bool partial=true)
        {
            if (RawSchema is null)
            {
                RawSchema = new EntitySchema(
                    typeof(ParamCredentialRef),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "paramcredentialref",
                    "ParamCredentialRef");
            }
            if (!partial)
            {
            #pragma warning disable 0162
                if (RawSchema.Partial)
                {
                    // Reading ParamValueItemImpl.Schema finishes the base first; the returned
                    // schema then gets five properties whose registered types, String, Boolean,
                    // String, Int64 and String, match the backing fields.
                    EntitySchema rawSchema = RawSchema.FinishSchema(ParamValueItemImpl.Schema);

                    ParamCredentialRef.SchemaProperties.CredName = rawSchema.AddDataProperty(typeof(String), "CredName");
                    ParamCredentialRef.SchemaProperties.RT_IsMulti = rawSchema.AddDataProperty(typeof(Boolean), "RT_IsMulti");
                    ParamCredentialRef.SchemaProperties.RT_LIST_CredNames = rawSchema.AddDataProperty(typeof(String), "RT_LIST_CredNames");
                    ParamCredentialRef.SchemaProperties.MyUserCredential_ID = rawSchema.AddDataProperty(typeof(Int64), "MyUserCredential_ID");
                    ParamCredentialRef.SchemaProperties.IDLIST_MyMMUserCredentials = rawSchema.AddDataProperty(typeof(String), "IDLIST_MyMMUserCredentials");
                }
            #pragma warning restore 0162
            }
        }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return ParamCredentialRef.Schema; } }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return ParamCredentialRef.Schema; } }
    } // End Class


    //Entity ParameterInfo

    public class ParameterInfo : ScriptParameter
    {
        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        protected String ParameterSetSelection_PROP;

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        protected Boolean DelegateRequireReason_PROP;

        /// <summary>
        /// Starts with an empty selection and DelegateRequireReason false.
        /// </summary>
        public ParameterInfo()
        {
            this.ParameterSetSelection_PROP = "";
			this.DelegateRequireReason_PROP = false;
        }


        internal static new ParameterInfo CreateEntity()
        {
	        return new ParameterInfo();
        }


        public String ParameterSetSelection
        {
            get { return ParameterSetSelection_PROP; }
		    set
		    {
                // Unchanged values return early; a changed value goes through the
                // SchemaDataProperty rather than straight into the field.
                if (ParameterSetSelection_PROP == value)
                    return;

                ParameterInfo.SchemaProperties.ParameterSetSelection.SetData(this, value);
		    }
        }

        public Boolean DelegateRequireReason
        {
            get { return DelegateRequireReason_PROP; }
		    set
		    {
                if (DelegateRequireReason_PROP == value)
                    return;

                // Depends on SchemaProperties.DelegateRequireReason, which exists only after
                // Schema has been read once.
                ParameterInfo.SchemaProperties.DelegateRequireReason.SetData(this, value);
		    }
        }


        static ParameterInfo()
        {
            ParameterInfo.InitializeSchema();
        }
        internal new static EntitySchema RawSchema { get; private set; }

        public new static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        public class SchemaProperties : ScriptParameter.SchemaProperties
        {
            public static SchemaDataProperty ParameterSetSelection;
            public static SchemaDataProperty DelegateRequireReason;
        }

        private static void InitializeSchema(bool partial=true)
        {
            if (RawSchema is null)
            {
                RawSchema = new EntitySchema(
                    typeof(ParameterInfo),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "parameterinfo",
                    "ParameterInfo");
            }
            if (!partial)
            {
            #pragma warning disable 0162
                if (RawSchema.Partial)
                {
                    // Finishes on top of ScriptParameter.Schema and then adds the two properties
                    // declared by this class, one String and one Boolean.
                    EntitySchema rawSchema = RawSchema.FinishSchema(ScriptParameter.Schema);

                    ParameterInfo.SchemaProperties.ParameterSetSelection = rawSchema.AddDataProperty(typeof(String), "ParameterSetSelection");
                    ParameterInfo.SchemaProperties.DelegateRequireReason = rawSchema.AddDataProperty(typeof(Boolean), "DelegateRequireReason");
                }
            #pragma warning restore 0162
            }
        }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return ParameterInfo.Schema; } }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return ParameterInfo.Schema; } }
    } // End Class


    //Entity ParamProxy

    public class ParamProxy : Proxy
    {
        /// <summary>
        /// Declares no fields or properties; its schema adds nothing beyond Proxy.
        /// </summary>
        public ParamProxy()
        {
        }


        internal static new ParamProxy CreateEntity()
        {
	        return new ParamProxy();
        }


        static ParamProxy()
        {
            // Creates only the partial schema; finishing waits for the first Schema read.
            ParamProxy.InitializeSchema();
        }
        internal new static EntitySchema RawSchema { get; private set; }

        public new static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Empty, but it lets ParamProxy.SchemaProperties expose the inherited Proxy entries under
        /// this type's name.
        /// </summary>
        public class SchemaProperties : Proxy.SchemaProperties
        {
        }

        private static void InitializeSchema(bool partial=true)
        {
            if (RawSchema is null)
            {
                RawSchema = new EntitySchema(
                    typeof(ParamProxy),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "paramproxy",
                    "ParamProxy");
            }
            if (!partial)
            {
            #pragma warning disable 0162
                if (RawSchema.Partial)
                {
                    // With no data properties to add, finishing against Proxy.Schema is the only
                    // work, so its return value is not used.
                    EntitySchema rawSchema = RawSchema;
                    rawSchema.FinishSchema(Proxy.Schema);
                }
            #pragma warning restore 0162
            }
        }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return ParamProxy.Schema; } }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return ParamProxy.Schema; } }
    } // End Class
}
