/*
 * Defines the client-side entity types for parameter value items: a ParamValueItem root built on
 * BaseEntity, a ParamValueItemImpl layer that adds nothing of its own, and four types derived from
 * that layer for query references, target references, plain string values and variable references.
 * Each type keeps its data in protected backing fields that the constructor sets to non-null
 * defaults. Its properties ignore an unchanged value and otherwise hand the new value to a
 * per-type SchemaDataProperty. Schemas are built lazily in two stages: the static constructor only
 * creates a partial EntitySchema, and the first read of Schema finishes it against the parent
 * type's Schema and registers the data properties. Because of that order, the SchemaProperties
 * handles used by the setters are assigned only after Schema has been read.
 */
namespace Com.JalreNix.UI.ClientModel
{
    using System.Diagnostics;
    using Com.JalreNix.Util.Entities.Framework;
    
    
    /// <summary>
    /// Parameter item with input-reference strings, an Editable flag, six RT_ flags, two cached-set
    /// strings and two link values. Its properties are registered under the name "paramqueryref"
    /// once Schema has been read.
    /// </summary>
    public class ParamQueryRef : ParamValueItemImpl
    {
        
        #region QueryRef

        /// <summary>
        /// Backing fields are hidden from debugger variable windows, so only the public properties
        /// show up there. Getters return these fields as they are.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LIST_InputRefs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool Editable_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ValInputNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_InputNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_QueryName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_Realtime_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_Interactive_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_AutoLoad_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_IsValidator_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_Dynamic_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_DynamicTarget_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_CachedKeySet_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_CachedDisplaySet_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MySelection_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string IDLIST_MyMMInputRefs_PROP;
        
        /// <summary>
        /// Gives every field a defined starting value: empty strings, false flags and a zero ID. A
        /// fresh instance therefore returns no null strings until one is assigned. These writes go
        /// straight to the fields and do not call SetData.
        /// </summary>
        public ParamQueryRef()
        {
            this.LIST_InputRefs_PROP = "";
            this.Editable_PROP = false;
            this.ValInputNames_PROP = "";
            this.RT_InputNames_PROP = "";
            this.RT_QueryName_PROP = "";
            this.RT_Realtime_PROP = false;
            this.RT_Interactive_PROP = false;
            this.RT_AutoLoad_PROP = false;
            this.RT_IsValidator_PROP = false;
            this.RT_Dynamic_PROP = false;
            this.RT_DynamicTarget_PROP = false;
            this.RT_CachedKeySet_PROP = "";
            this.RT_CachedDisplaySet_PROP = "";
            this.MySelection_ID_PROP = 0L;
            this.IDLIST_MyMMInputRefs_PROP = "";
        }
        
        /// <summary>
        /// Factory handed to the EntitySchema constructor in InitializeSchema, so the schema holds
        /// a way to create instances of this type.
        /// </summary>
        internal static ParamQueryRef CreateEntity()
        {
            return new ParamQueryRef();
        }
        
        public string LIST_InputRefs
        {
            get
            {
                return LIST_InputRefs_PROP;
            }
            set
            {
                // An equal value returns early, and string == compares by content, so reassigning
                // the same text skips SetData. Any other value, null included, goes on to the
                // schema property.
                if ((LIST_InputRefs_PROP == value))
                {
                    return;
                }
                // The field is not written here; SetData receives this entity and the value.
                // SchemaProperties.LIST_InputRefs is assigned only by InitializeSchema(false), so
                // Schema must have been read before this runs.
                ParamQueryRef.SchemaProperties.LIST_InputRefs.SetData(this, value);
            }
        }
        
        public bool Editable
        {
            get
            {
                return Editable_PROP;
            }
            set
            {
                // Same pattern for a bool: assigning the flag it already holds returns early, so
                // only a real change from false to true or back reaches the Editable schema
                // property.
                if ((Editable_PROP == value))
                {
                    return;
                }
                ParamQueryRef.SchemaProperties.Editable.SetData(this, value);
            }
        }
        
        public string ValInputNames
        {
            get
            {
                return ValInputNames_PROP;
            }
            set
            {
                if ((ValInputNames_PROP == value))
                {
                    return;
                }
                // ValInputNames and RT_InputNames are plain strings here. This class does not
                // parse or compare them with each other; each is handed to its own schema
                // property.
                ParamQueryRef.SchemaProperties.ValInputNames.SetData(this, value);
            }
        }
        
        public string RT_InputNames
        {
            get
            {
                return RT_InputNames_PROP;
            }
            set
            {
                if ((RT_InputNames_PROP == value))
                {
                    return;
                }
                ParamQueryRef.SchemaProperties.RT_InputNames.SetData(this, value);
            }
        }
        
        public string RT_QueryName
        {
            get
            {
                return RT_QueryName_PROP;
            }
            set
            {
                if ((RT_QueryName_PROP == value))
                {
                    return;
                }
                ParamQueryRef.SchemaProperties.RT_QueryName.SetData(this, value);
            }
        }
        
        /// <summary>
        /// RT_Realtime through RT_DynamicTarget are six independent flags, each defaulting to false
        /// and each routed to its own schema property. Nothing in this class ties one flag to
        /// another.
        /// </summary>
        public bool RT_Realtime
        {
            get
            {
                return RT_Realtime_PROP;
            }
            set
            {
                if ((RT_Realtime_PROP == value))
                {
                    return;
                }
                ParamQueryRef.SchemaProperties.RT_Realtime.SetData(this, value);
            }
        }
        
        public bool RT_Interactive
        {
            get
            {
                return RT_Interactive_PROP;
            }
            set
            {
                if ((RT_Interactive_PROP == value))
                {
                    return;
                }
                ParamQueryRef.SchemaProperties.RT_Interactive.SetData(this, value);
            }
        }
        
        public bool RT_AutoLoad
        {
            get
            {
                return RT_AutoLoad_PROP;
            }
            set
            {
                if ((RT_AutoLoad_PROP == value))
                {
                    return;
                }
                ParamQueryRef.SchemaProperties.RT_AutoLoad.SetData(this, value);
            }
        }
        
        public bool RT_IsValidator
        {
            get
            {
                return RT_IsValidator_PROP;
            }
            set
            {
                if ((RT_IsValidator_PROP == value))
                {
                    return;
                }
                ParamQueryRef.SchemaProperties.RT_IsValidator.SetData(this, value);
            }
        }
        
        public bool RT_Dynamic
        {
            get
            {
                return RT_Dynamic_PROP;
            }
            set
            {
                if ((RT_Dynamic_PROP == value))
                {
                    return;
                }
                ParamQueryRef.SchemaProperties.RT_Dynamic.SetData(this, value);
            }
        }
        
        public bool RT_DynamicTarget
        {
            get
            {
                return RT_DynamicTarget_PROP;
            }
            set
            {
                if ((RT_DynamicTarget_PROP == value))
                {
                    return;
                }
                ParamQueryRef.SchemaProperties.RT_DynamicTarget.SetData(this, value);
            }
        }
        
        /// <summary>
        /// RT_CachedKeySet and RT_CachedDisplaySet are kept as separate strings. No code here keeps
        /// them in step; each setter passes on only its own value.
        /// </summary>
        public string RT_CachedKeySet
        {
            get
            {
                return RT_CachedKeySet_PROP;
            }
            set
            {
                if ((RT_CachedKeySet_PROP == value))
                {
                    return;
                }
                ParamQueryRef.SchemaProperties.RT_CachedKeySet.SetData(this, value);
            }
        }
        
        public string RT_CachedDisplaySet
        {
            get
            {
                return RT_CachedDisplaySet_PROP;
            }
            set
            {
                if ((RT_CachedDisplaySet_PROP == value))
                {
                    return;
                }
                ParamQueryRef.SchemaProperties.RT_CachedDisplaySet.SetData(this, value);
            }
        }
        
        /// <summary>
        /// Virtual, so subclasses may override it. Unlike the properties above, its setter writes
        /// MySelection_ID_PROP directly instead of calling SetData, although InitializeSchema
        /// registers MySelection_ID as a long data property.
        /// </summary>
        public virtual long MySelection_ID
        {
            get
            {
                return MySelection_ID_PROP;
            }
            set
            {
                if ((MySelection_ID_PROP == value))
                {
                    return;
                }
                MySelection_ID_PROP = value;
            }
        }
        
        /// <summary>
        /// Also virtual and also written straight to its field without SetData. The value is held
        /// as a single string.
        /// </summary>
        public virtual string IDLIST_MyMMInputRefs
        {
            get
            {
                return IDLIST_MyMMInputRefs_PROP;
            }
            set
            {
                if ((IDLIST_MyMMInputRefs_PROP == value))
                {
                    return;
                }
                IDLIST_MyMMInputRefs_PROP = value;
            }
        }
        #endregion
        
        /// <summary>
        /// Runs in two modes. With partial true, from the static constructor, it only creates
        /// RawSchema when missing. With partial false, from the Schema getter, it also finishes the
        /// schema against ParamValueItemImpl.Schema and registers the fifteen data properties, but
        /// only while RawSchema reports Partial.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if ((RawSchema == null))
            {
                // The null check means the schema object is created once per type. The arguments
                // are the entity type, the factory, and a lowercase and a Pascal-case form of the
                // type name.
                RawSchema = new EntitySchema(typeof(ParamQueryRef), CreateEntity, "paramqueryref", "ParamQueryRef");
            }
            if (((partial == false) 
                        && RawSchema.Partial))
            {
                // Reading ParamValueItemImpl.Schema first runs that class's own finishing step,
                // which reads ParamValueItem.Schema, which finishes against BaseEntity.Schema, so
                // parents complete before this type's properties are added. The properties go into
                // the schema object that FinishSchema returns.
                EntitySchema parentSchema = RawSchema.FinishSchema(ParamValueItemImpl.Schema);
                // Each AddDataProperty result is stored in a static SchemaProperties field that
                // the matching setter above reads. The string names match the property names, and
                // each CLR type matches the property type.
                ParamQueryRef.SchemaProperties.LIST_InputRefs = parentSchema.AddDataProperty(typeof(string), "LIST_InputRefs");
                ParamQueryRef.SchemaProperties.Editable = parentSchema.AddDataProperty(typeof(bool), "Editable");
                ParamQueryRef.SchemaProperties.ValInputNames = parentSchema.AddDataProperty(typeof(string), "ValInputNames");
                ParamQueryRef.SchemaProperties.RT_InputNames = parentSchema.AddDataProperty(typeof(string), "RT_InputNames");
                ParamQueryRef.SchemaProperties.RT_QueryName = parentSchema.AddDataProperty(typeof(string), "RT_QueryName");
                ParamQueryRef.SchemaProperties.RT_Realtime = parentSchema.AddDataProperty(typeof(bool), "RT_Realtime");
                ParamQueryRef.SchemaProperties.RT_Interactive = parentSchema.AddDataProperty(typeof(bool), "RT_Interactive");
                ParamQueryRef.SchemaProperties.RT_AutoLoad = parentSchema.AddDataProperty(typeof(bool), "RT_AutoLoad");
                ParamQueryRef.SchemaProperties.RT_IsValidator = parentSchema.AddDataProperty(typeof(bool), "RT_IsValidator");
                ParamQueryRef.SchemaProperties.RT_Dynamic = parentSchema.AddDataProperty(typeof(bool), "RT_Dynamic");
                ParamQueryRef.SchemaProperties.RT_DynamicTarget = parentSchema.AddDataProperty(typeof(bool), "RT_DynamicTarget");
                ParamQueryRef.SchemaProperties.RT_CachedKeySet = parentSchema.AddDataProperty(typeof(string), "RT_CachedKeySet");
                ParamQueryRef.SchemaProperties.RT_CachedDisplaySet = parentSchema.AddDataProperty(typeof(string), "RT_CachedDisplaySet");
                ParamQueryRef.SchemaProperties.MySelection_ID = parentSchema.AddDataProperty(typeof(long), "MySelection_ID");
                ParamQueryRef.SchemaProperties.IDLIST_MyMMInputRefs = parentSchema.AddDataProperty(typeof(string), "IDLIST_MyMMInputRefs");
            }
        }

        /// <summary>
        /// Creates only the partial schema. Finishing and property registration wait for the first
        /// read of Schema.
        /// </summary>
        static ParamQueryRef()
        {
            InitializeSchema(true);
        }

        /// <summary>
        /// Hides the inherited RawSchema with new, so each class in the chain has its own schema
        /// object. The private setter limits assignment to this class's InitializeSchema.
        /// </summary>
        internal static new EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Every read calls InitializeSchema(false), which finishes and registers only while
        /// RawSchema.Partial is true, and then returns RawSchema.
        /// </summary>
        public static new EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Overrides the base VirtualSchema, so a ParamQueryRef referenced through a ParamValueItem
        /// variable still reports ParamQueryRef.Schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema => Schema;

        /// <summary>
        /// Not virtual, so the result depends on the compile-time type of the reference. Through a
        /// ParamValueItem variable holding a ParamQueryRef, StaticSchema gives
        /// ParamValueItem.Schema while VirtualSchema gives ParamQueryRef.Schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema => Schema;

        /// <summary>
        /// Hides the parent's nested SchemaProperties while inheriting from it.
        /// ParamQueryRef.SchemaProperties therefore also reaches the inherited handles, such as
        /// ParamType, alongside the fifteen declared here.
        /// </summary>
        new public class SchemaProperties : ParamValueItemImpl.SchemaProperties
        {
            /// <summary>
            /// Each handle is assigned only in InitializeSchema(false) and is null before Schema
            /// has been read.
            /// </summary>
            public static SchemaDataProperty LIST_InputRefs;
            
            public static SchemaDataProperty Editable;
            
            public static SchemaDataProperty ValInputNames;
            
            public static SchemaDataProperty RT_InputNames;
            
            public static SchemaDataProperty RT_QueryName;
            
            public static SchemaDataProperty RT_Realtime;
            
            public static SchemaDataProperty RT_Interactive;
            
            public static SchemaDataProperty RT_AutoLoad;
            
            public static SchemaDataProperty RT_IsValidator;
            
            public static SchemaDataProperty RT_Dynamic;
            
            public static SchemaDataProperty RT_DynamicTarget;
            
            public static SchemaDataProperty RT_CachedKeySet;
            
            public static SchemaDataProperty RT_CachedDisplaySet;
            
            public static SchemaDataProperty MySelection_ID;
            
            public static SchemaDataProperty IDLIST_MyMMInputRefs;
        }
    }
    
    /// <summary>
    /// Parameter item with a target-names string, a multi flag and two link values. It follows the
    /// same field, setter and two-stage schema pattern as ParamQueryRef, under the name
    /// "paramtargetref".
    /// </summary>
    public class ParamTargetRef : ParamValueItemImpl
    {
        #region TargetRef
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_LIST_TargetNames_PROP;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_IsMulti_PROP;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyTarget_ID_PROP;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string IDLIST_MyMMTargetConnections_PROP;
        
        /// <summary>
        /// Defaults are empty target names, the multi flag off, a zero MyTarget_ID and an empty
        /// connections string.
        /// </summary>
        public ParamTargetRef()
        {
            this.RT_LIST_TargetNames_PROP = "";
            this.RT_IsMulti_PROP = false;
            this.MyTarget_ID_PROP = 0L;
            this.IDLIST_MyMMTargetConnections_PROP = "";
        }
        
        internal static ParamTargetRef CreateEntity()
        {
            return new ParamTargetRef();
        }
        
        public string RT_LIST_TargetNames
        {
            get
            {
                return RT_LIST_TargetNames_PROP;
            }
            set
            {
                // An unchanged value returns early. Otherwise SetData depends on
                // SchemaProperties.RT_LIST_TargetNames, which is set only once
                // ParamTargetRef.Schema has been read.
                if ((RT_LIST_TargetNames_PROP == value))
                {
                    return;
                }
                ParamTargetRef.SchemaProperties.RT_LIST_TargetNames.SetData(this, value);
            }
        }
        
        public bool RT_IsMulti
        {
            get
            {
                return RT_IsMulti_PROP;
            }
            set
            {
                if ((RT_IsMulti_PROP == value))
                {
                    return;
                }
                ParamTargetRef.SchemaProperties.RT_IsMulti.SetData(this, value);
            }
        }
        
        /// <summary>
        /// Virtual and assigned straight to its field with no SetData call, although the schema
        /// registers MyTarget_ID as a long property.
        /// </summary>
        public virtual long MyTarget_ID
        {
            get
            {
                return MyTarget_ID_PROP;
            }
            set
            {
                if ((MyTarget_ID_PROP == value))
                {
                    return;
                }
                MyTarget_ID_PROP = value;
            }
        }
        
        /// <summary>
        /// Same direct-write pattern as MyTarget_ID, for a string value that starts empty.
        /// </summary>
        public virtual string IDLIST_MyMMTargetConnections
        {
            get
            {
                return IDLIST_MyMMTargetConnections_PROP;
            }
            set
            {
                if ((IDLIST_MyMMTargetConnections_PROP == value))
                {
                    return;
                }
                IDLIST_MyMMTargetConnections_PROP = value;
            }
        }
        #endregion
        
        /// <summary>
        /// Finishes against ParamValueItemImpl.Schema like the other item types and then registers
        /// four properties: string, bool, long, string.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if ((RawSchema == null))
            {
                RawSchema = new EntitySchema(typeof(ParamTargetRef), CreateEntity, "paramtargetref", "ParamTargetRef");
            }
            if (((partial == false) 
                        && RawSchema.Partial))
            {
                EntitySchema parentSchema = RawSchema.FinishSchema(ParamValueItemImpl.Schema);
                ParamTargetRef.SchemaProperties.RT_LIST_TargetNames = parentSchema.AddDataProperty(typeof(string), "RT_LIST_TargetNames");
                ParamTargetRef.SchemaProperties.RT_IsMulti = parentSchema.AddDataProperty(typeof(bool), "RT_IsMulti");
                ParamTargetRef.SchemaProperties.MyTarget_ID = parentSchema.AddDataProperty(typeof(long), "MyTarget_ID");
                ParamTargetRef.SchemaProperties.IDLIST_MyMMTargetConnections = parentSchema.AddDataProperty(typeof(string), "IDLIST_MyMMTargetConnections");
            }
        }

        static ParamTargetRef()
        {
            // Leaves the schema partial; the first read of Schema completes it.
            InitializeSchema(true);
        }

        internal static new EntitySchema RawSchema { get; private set; }

        public static new EntitySchema Schema
        {
            get
            {
                // Finishing runs only while RawSchema reports Partial; RawSchema is returned
                // either way.
                InitializeSchema(false);
                return RawSchema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema => Schema;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema => Schema;

        /// <summary>
        /// Nested handles for this type's four properties, inheriting the ParamValueItem handles
        /// through ParamValueItemImpl.SchemaProperties.
        /// </summary>
        new public class SchemaProperties : ParamValueItemImpl.SchemaProperties
        {
            public static SchemaDataProperty RT_LIST_TargetNames;
            
            public static SchemaDataProperty RT_IsMulti;
            
            public static SchemaDataProperty MyTarget_ID;
            
            public static SchemaDataProperty IDLIST_MyMMTargetConnections;
        }
    }
    
    /// <summary>
    /// The smallest item type: one StringVal string with the same change-checking setter and
    /// two-stage schema handling, under the name "paramvalue".
    /// </summary>
    public class ParamValue : ParamValueItemImpl
    {
        #region Value
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string StringVal_PROP;
        
        public ParamValue()
        {
            // StringVal starts as an empty string, not null.
            this.StringVal_PROP = "";
        }
        
        /// <summary>
        /// Passed to the EntitySchema constructor as this type's factory.
        /// </summary>
        internal static ParamValue CreateEntity()
        {
            return new ParamValue();
        }
        
        public string StringVal
        {
            get
            {
                return StringVal_PROP;
            }
            set
            {
                // An equal string returns early. Otherwise the value goes to
                // SchemaProperties.StringVal, which exists only after ParamValue.Schema has been
                // read.
                if ((StringVal_PROP == value))
                {
                    return;
                }
                ParamValue.SchemaProperties.StringVal.SetData(this, value);
            }
        }
        #endregion
        
        private static void InitializeSchema(bool partial = true)
        {
            if ((RawSchema == null))
            {
                // The null check means the schema object is created once for ParamValue.
                RawSchema = new EntitySchema(typeof(ParamValue), CreateEntity, "paramvalue", "ParamValue");
            }
            if (((partial == false) 
                        && RawSchema.Partial))
            {
                // Reading ParamValueItemImpl.Schema completes the parent chain before StringVal is
                // added to the returned schema.
                EntitySchema parentSchema = RawSchema.FinishSchema(ParamValueItemImpl.Schema);
                ParamValue.SchemaProperties.StringVal = parentSchema.AddDataProperty(typeof(string), "StringVal");
            }
        }

        static ParamValue()
        {
            InitializeSchema(true);
        }

        internal static new EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Reading this triggers the finishing step above while the schema is still partial.
        /// </summary>
        public static new EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema => Schema;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema => Schema;

        /// <summary>
        /// Adds only the StringVal handle to the inherited ones.
        /// </summary>
        new public class SchemaProperties : ParamValueItemImpl.SchemaProperties
        {
            public static SchemaDataProperty StringVal;
        }
    }
    
    /// <summary>
    /// Root of the item hierarchy on top of BaseEntity. It holds the fields every item shares: a
    /// ParamType, a hide flag, a string value and three long IDs. Its schema is created with a null
    /// factory, unlike the four item types that pass CreateEntity.
    /// </summary>
    public class ParamValueItem : Com.JalreNix.Util.Entities.Framework.BaseEntity
    {
        #region ParamValueItem
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ParamType ParamType_PROP;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool HideOnRun_PROP;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_StringVal_PROP;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyAction_ID_PROP;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyParamProxy_ID_PROP;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long RT_MyScriptParameter_ID_PROP;
        
        public ParamValueItem()
        {
            // ParamType starts at ptDefault, the string at empty and all three IDs at 0L.
            this.ParamType_PROP = Com.JalreNix.UI.ClientModel.ParamType.ptDefault;
            this.HideOnRun_PROP = false;
            this.RT_StringVal_PROP = "";
            this.MyAction_ID_PROP = 0L;
            this.MyParamProxy_ID_PROP = 0L;
            this.RT_MyScriptParameter_ID_PROP = 0L;
        }
        
        public ParamType ParamType
        {
            get
            {
                return ParamType_PROP;
            }
            set
            {
                // Enum values compare by value, so assigning the current ParamType skips SetData.
                if ((ParamType_PROP == value))
                {
                    return;
                }
                ParamValueItem.SchemaProperties.ParamType.SetData(this, value);
            }
        }
        
        public bool HideOnRun
        {
            get
            {
                return HideOnRun_PROP;
            }
            set
            {
                // HideOnRun follows the same early-return pattern as the other flags before
                // reaching SetData.
                if ((HideOnRun_PROP == value))
                {
                    return;
                }
                ParamValueItem.SchemaProperties.HideOnRun.SetData(this, value);
            }
        }
        
        public string RT_StringVal
        {
            get
            {
                return RT_StringVal_PROP;
            }
            set
            {
                // RT_StringVal lives on the root type, so every derived item carries it, including
                // ParamValue, which adds its own StringVal.
                if ((RT_StringVal_PROP == value))
                {
                    return;
                }
                ParamValueItem.SchemaProperties.RT_StringVal.SetData(this, value);
            }
        }
        
        /// <summary>
        /// Virtual and written directly to the field. The same holds for MyParamProxy_ID and
        /// RT_MyScriptParameter_ID below; none of the three calls SetData.
        /// </summary>
        public virtual long MyAction_ID
        {
            get
            {
                return MyAction_ID_PROP;
            }
            set
            {
                if ((MyAction_ID_PROP == value))
                {
                    return;
                }
                MyAction_ID_PROP = value;
            }
        }
        
        public virtual long MyParamProxy_ID
        {
            get
            {
                return MyParamProxy_ID_PROP;
            }
            set
            {
                if ((MyParamProxy_ID_PROP == value))
                {
                    return;
                }
                MyParamProxy_ID_PROP = value;
            }
        }
        
        public virtual long RT_MyScriptParameter_ID
        {
            get
            {
                return RT_MyScriptParameter_ID_PROP;
            }
            set
            {
                if ((RT_MyScriptParameter_ID_PROP == value))
                {
                    return;
                }
                RT_MyScriptParameter_ID_PROP = value;
            }
        }
        #endregion
        
        private static void InitializeSchema(bool partial = true)
        {
            if ((RawSchema == null))
            {
                // The null factory argument differs from the derived item types, which pass
                // CreateEntity.
                RawSchema = new EntitySchema(typeof(ParamValueItem), null, "paramvalueitem", "ParamValueItem");
            }
            if (((partial == false) 
                        && RawSchema.Partial))
            {
                // FinishSchema here takes BaseEntity.Schema, so this is the top of the chain that
                // every other type in the document finishes through.
                EntitySchema parentSchema = RawSchema.FinishSchema(Com.JalreNix.Util.Entities.Framework.BaseEntity.Schema);
                // ParamType is registered with typeof(int) while the property and its SetData call
                // use the ParamType enum value.
                ParamValueItem.SchemaProperties.ParamType = parentSchema.AddDataProperty(typeof(int), "ParamType");
                ParamValueItem.SchemaProperties.HideOnRun = parentSchema.AddDataProperty(typeof(bool), "HideOnRun");
                ParamValueItem.SchemaProperties.RT_StringVal = parentSchema.AddDataProperty(typeof(string), "RT_StringVal");
                ParamValueItem.SchemaProperties.MyAction_ID = parentSchema.AddDataProperty(typeof(long), "MyAction_ID");
                ParamValueItem.SchemaProperties.MyParamProxy_ID = parentSchema.AddDataProperty(typeof(long), "MyParamProxy_ID");
                ParamValueItem.SchemaProperties.RT_MyScriptParameter_ID = parentSchema.AddDataProperty(typeof(long), "RT_MyScriptParameter_ID");
            }
        }

        /// <summary>
        /// As in the derived types, loading this class only creates the partial schema.
        /// </summary>
        static ParamValueItem()
        {
            InitializeSchema(true);
        }

        internal static new EntitySchema RawSchema { get; private set; }

        public static new EntitySchema Schema
        {
            // Every derived type's finishing step reaches this getter through
            // ParamValueItemImpl.Schema.
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema => Schema;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema => Schema;

        /// <summary>
        /// Derives from BaseEntity.SchemaProperties, so the handles of the base entity remain
        /// reachable through this nested class and every derived one.
        /// </summary>
        new public class SchemaProperties : Com.JalreNix.Util.Entities.Framework.BaseEntity.SchemaProperties
        {
            public static SchemaDataProperty ParamType;
            
            public static SchemaDataProperty HideOnRun;
            
            public static SchemaDataProperty RT_StringVal;
            
            public static SchemaDataProperty MyAction_ID;
            
            public static SchemaDataProperty MyParamProxy_ID;
            
            public static SchemaDataProperty RT_MyScriptParameter_ID;
        }
    }
    
    /// <summary>
    /// Adds no fields or properties. It sits in the chain between ParamValueItem and the four item
    /// types and has its own schema, created with a null factory.
    /// </summary>
    public class ParamValueItemImpl : ParamValueItem
    {
        public ParamValueItemImpl()
        {
        }
        
        private static void InitializeSchema(bool partial = true)
        {
            if ((RawSchema == null))
            {
                // Registered under the name "paramvalueitemimpl", with no factory.
                RawSchema = new EntitySchema(typeof(ParamValueItemImpl), null, "paramvalueitemimpl", "ParamValueItemImpl");
            }
            if (((partial == false) 
                        && RawSchema.Partial))
            {
                // The return value of FinishSchema is dropped because there are no properties to
                // add. Reading ParamValueItem.Schema still completes the parent schema first.
                RawSchema.FinishSchema(ParamValueItem.Schema);
            }
        }

        /// <summary>
        /// Only creates the partial schema; derived types finish it when they read
        /// ParamValueItemImpl.Schema.
        /// </summary>
        static ParamValueItemImpl()
        {
            InitializeSchema(true);
        }

        internal static new EntitySchema RawSchema { get; private set; }

        public static new EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema => Schema;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema => Schema;

        /// <summary>
        /// Empty nested class, so ParamValueItemImpl.SchemaProperties gives access to the inherited
        /// ParamValueItem handles and serves as the base for the derived types' handle classes.
        /// </summary>
        new public class SchemaProperties : ParamValueItem.SchemaProperties
        {
        }
    }
    
    /// <summary>
    /// Item that names a variable and holds a long MyTargetVariable_ID. VarName goes through
    /// SetData, while MyTargetVariable_ID is written directly.
    /// </summary>
    public class ParamVariableRef : ParamValueItemImpl
    {
        #region VariableRef
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string VarName_PROP;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyTargetVariable_ID_PROP;
        
        public ParamVariableRef()
        {
            // VarName starts empty and MyTargetVariable_ID starts at zero.
            this.VarName_PROP = "";
            this.MyTargetVariable_ID_PROP = 0L;
        }
        
        /// <summary>
        /// Passed to the EntitySchema constructor as this type's factory.
        /// </summary>
        internal static ParamVariableRef CreateEntity()
        {
            return new ParamVariableRef();
        }
        
        public string VarName
        {
            get
            {
                return VarName_PROP;
            }
            set
            {
                // An equal name returns early. Otherwise SetData uses SchemaProperties.VarName,
                // which is assigned only after ParamVariableRef.Schema has been read.
                if ((VarName_PROP == value))
                {
                    return;
                }
                ParamVariableRef.SchemaProperties.VarName.SetData(this, value);
            }
        }
        
        /// <summary>
        /// Virtual and assigned straight to its field, although the schema registers
        /// MyTargetVariable_ID as a long property.
        /// </summary>
        public virtual long MyTargetVariable_ID
        {
            get
            {
                return MyTargetVariable_ID_PROP;
            }
            set
            {
                if ((MyTargetVariable_ID_PROP == value))
                {
                    return;
                }
                MyTargetVariable_ID_PROP = value;
            }
        }
        #endregion
        
        /// <summary>
        /// Same two-mode initialisation as the other item types, registering two properties under
        /// the name "paramvariableref".
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if ((RawSchema == null))
            {
                RawSchema = new EntitySchema(typeof(ParamVariableRef), CreateEntity, "paramvariableref", "ParamVariableRef");
            }
            if (((partial == false) 
                        && RawSchema.Partial))
            {
                // Reading ParamValueItemImpl.Schema finishes the parent chain up to BaseEntity
                // before VarName and MyTargetVariable_ID are added.
                EntitySchema parentSchema = RawSchema.FinishSchema(ParamValueItemImpl.Schema);
                ParamVariableRef.SchemaProperties.VarName = parentSchema.AddDataProperty(typeof(string), "VarName");
                ParamVariableRef.SchemaProperties.MyTargetVariable_ID = parentSchema.AddDataProperty(typeof(long), "MyTargetVariable_ID");
            }
        }

        static ParamVariableRef()
        {
            InitializeSchema(true);
        }

        internal static new EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Each read checks Partial through InitializeSchema(false) before returning RawSchema.
        /// </summary>
        public static new EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema => Schema;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema => Schema;

        /// <summary>
        /// Holds this type's two handles; both stay null until Schema has been read.
        /// </summary>
        new public class SchemaProperties : ParamValueItemImpl.SchemaProperties
        {
            public static SchemaDataProperty VarName;
            
            public static SchemaDataProperty MyTargetVariable_ID;
        }
    }
}
