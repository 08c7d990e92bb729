/*
 * Describes a scripted selection query entity derived from SelectionQuery, with eleven values.
 * Seven are prefixed RT_: a script ID and name, two flags, an error message, a last-found time and
 * an ID list string. The others are a UsePSCore flag, a proxy ID and two ID list strings. Eight
 * properties route changes through SchemaDataProperty descriptors. MyScriptProxy_ID and the two
 * IDLIST_My properties are virtual and assign their fields directly, although all eleven are
 * registered in the schema. The descriptors exist only after the static Schema getter has run
 * InitializeSchema(false); the static constructor only creates the raw schema.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.UI.ClientModel;
using Com.JalreNix.Util.Entities.Framework;


namespace Com.JalreNix.UI.ClientModel
{
    public class QueryScripted : SelectionQuery
    {
        #region Fields

        // Here we store the actual member values that represent the entity's state.
        // These are regular fields+properties.

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long RT_ScriptID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_ScriptName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_RefMissing_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_RequiresPSCore_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_RefErrorMsg_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DateTime RT_RefLastFound_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_ProfileIDs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool UsePSCore_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyScriptProxy_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string IDLIST_MyMMCredsInputs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string IDLIST_MyMMProfileScriptProxies_PROP;

        /// <summary>
        /// IDs start at 0, flags at false, strings empty rather than null, and RT_RefLastFound at
        /// default(DateTime), which is DateTime.MinValue. The fields are written directly, so
        /// construction calls no SetData.
        /// </summary>
        public QueryScripted() : base()
        {
            RT_ScriptID_PROP = (long) 0;
            RT_ScriptName_PROP = "";
            RT_RefMissing_PROP = (bool) false;
            RT_RequiresPSCore_PROP = (bool) false;
            RT_RefErrorMsg_PROP = "";
            RT_RefLastFound_PROP = default(DateTime);
            RT_IDLIST_ProfileIDs_PROP = "";
            UsePSCore_PROP = (bool) false;
            MyScriptProxy_ID_PROP = (long) 0;
            IDLIST_MyMMCredsInputs_PROP = "";
            IDLIST_MyMMProfileScriptProxies_PROP = "";
        } // .ctor

        #endregion

        #region Construction and initialization

        internal static QueryScripted CreateEntity()
        {
            return new QueryScripted();
        }

        #endregion

        #region Data properties

        /// <summary>
        /// Long IDs compare by value. Setting 0 on a new instance returns early, and any other
        /// number is passed to the RT_ScriptID descriptor rather than stored in the field here.
        /// </summary>
        public long RT_ScriptID 
        { 
            get { return RT_ScriptID_PROP; }
            set 
            {
                if (RT_ScriptID_PROP == value)
                    return;
                
                SchemaProperties.RT_ScriptID.SetData(this, value);
            }
        }


        public string RT_ScriptName 
        { 
            get { return RT_ScriptName_PROP; }
            set 
            {
                if (RT_ScriptName_PROP == value)
                    return;
                
                SchemaProperties.RT_ScriptName.SetData(this, value);
            }
        }


        public bool RT_RefMissing 
        { 
            get { return RT_RefMissing_PROP; }
            set 
            {
                if (RT_RefMissing_PROP == value)
                    return;
                
                SchemaProperties.RT_RefMissing.SetData(this, value);
            }
        }


        public bool RT_RequiresPSCore 
        { 
            get { return RT_RequiresPSCore_PROP; }
            set 
            {
                if (RT_RequiresPSCore_PROP == value)
                    return;
                
                SchemaProperties.RT_RequiresPSCore.SetData(this, value);
            }
        }


        public string RT_RefErrorMsg 
        { 
            get { return RT_RefErrorMsg_PROP; }
            set 
            {
                if (RT_RefErrorMsg_PROP == value)
                    return;
                
                SchemaProperties.RT_RefErrorMsg.SetData(this, value);
            }
        }


        /// <summary>
        /// DateTime == compares Ticks only and ignores Kind. A UTC value and a local value with the
        /// same ticks therefore count as equal, and the second assignment is skipped without
        /// calling SetData.
        /// </summary>
        public DateTime RT_RefLastFound 
        { 
            get { return RT_RefLastFound_PROP; }
            set 
            {
                if (RT_RefLastFound_PROP == value)
                    return;
                
                SchemaProperties.RT_RefLastFound.SetData(this, value);
            }
        }


        /// <summary>
        /// Null differs from the initial empty string, so assigning null reaches SetData, while an
        /// equal string returns early.
        /// </summary>
        public string RT_IDLIST_ProfileIDs 
        { 
            get { return RT_IDLIST_ProfileIDs_PROP; }
            set 
            {
                if (RT_IDLIST_ProfileIDs_PROP == value)
                    return;
                
                SchemaProperties.RT_IDLIST_ProfileIDs.SetData(this, value);
            }
        }


        public bool UsePSCore 
        { 
            get { return UsePSCore_PROP; }
            set 
            {
                if (UsePSCore_PROP == value)
                    return;
                
                SchemaProperties.UsePSCore.SetData(this, value);
            }
        }


        /// <summary>
        /// Unlike the properties above, this setter stores the value straight into the backing
        /// field after the equality check and makes no SetData call, even though InitializeSchema
        /// registers a MyScriptProxy_ID descriptor. Because the property is virtual, a subclass can
        /// replace both accessors.
        /// </summary>
        public virtual long MyScriptProxy_ID 
        { 
            get { return MyScriptProxy_ID_PROP; }
            set
            {
                if (MyScriptProxy_ID_PROP == value)
                    return;
                
                MyScriptProxy_ID_PROP = value;
            }
        }


        /// <summary>
        /// Same shape as MyScriptProxy_ID: a virtual property whose setter assigns the field
        /// directly once the value differs. Setting null on a new instance stores null, because
        /// null is not equal to the initial empty string.
        /// </summary>
        public virtual string IDLIST_MyMMCredsInputs 
        { 
            get { return IDLIST_MyMMCredsInputs_PROP; }
            set
            {
                if (IDLIST_MyMMCredsInputs_PROP == value)
                    return;
                
                IDLIST_MyMMCredsInputs_PROP = value;
            }
        }


        /// <summary>
        /// Also writes its field directly, so it goes through no descriptor, unlike the eight
        /// schema-routed properties.
        /// </summary>
        public virtual string IDLIST_MyMMProfileScriptProxies 
        { 
            get { return IDLIST_MyMMProfileScriptProxies_PROP; }
            set
            {
                if (IDLIST_MyMMProfileScriptProxies_PROP == value)
                    return;
                
                IDLIST_MyMMProfileScriptProxies_PROP = value;
            }
        }


        #endregion


        #region Schema

        /// <summary>
        /// Assigned only by InitializeSchema. It can be read while still partial, whereas Schema
        /// finishes it first.
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Each read calls InitializeSchema(false), so the first read while RawSchema reports
        /// Partial finishes the schema and assigns the descriptors that the eight routed setters
        /// need. The new modifier hides the parent's static Schema.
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
        /// Code holding a SelectionQuery or BaseEntity reference gets QueryScripted's schema
        /// through this override. StaticSchema returns the same object.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema  { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema  { get { return Schema; } }


        /// <summary>
        /// Derives from the parent's descriptor holder, so the parent's descriptors are also
        /// reachable through this class. All eleven fields stay null until the non-partial branch
        /// runs.
        /// </summary>
        public new class SchemaProperties : SelectionQuery.SchemaProperties
        {
            public static SchemaDataProperty RT_ScriptID;
            public static SchemaDataProperty RT_ScriptName;
            public static SchemaDataProperty RT_RefMissing;
            public static SchemaDataProperty RT_RequiresPSCore;
            public static SchemaDataProperty RT_RefErrorMsg;
            public static SchemaDataProperty RT_RefLastFound;
            public static SchemaDataProperty RT_IDLIST_ProfileIDs;
            public static SchemaDataProperty UsePSCore;
            public static SchemaDataProperty MyScriptProxy_ID;
            public static SchemaDataProperty IDLIST_MyMMCredsInputs;
            public static SchemaDataProperty IDLIST_MyMMProfileScriptProxies;
        } // class SchemaProperties


        /// <summary>
        /// The default partial call only creates RawSchema once, guarded by the null check. The
        /// non-partial call also finishes the schema against SelectionQuery.Schema and registers
        /// all eleven properties, including the three whose setters never use their descriptors,
        /// but only while RawSchema.Partial is true.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(
                    typeof(QueryScripted),
                    QueryScripted.CreateEntity,
                    "queryscripted",
                    "QueryScripted");
            }

            if ((!partial) && RawSchema.Partial)
            {
                // The parent's Schema getter runs as the argument is evaluated, before any
                // property of this type is added. The additions go to the schema that FinishSchema
                // returns.
                EntitySchema schema = RawSchema.FinishSchema(SelectionQuery.Schema);

                SchemaProperties.RT_ScriptID = schema.AddDataProperty(typeof(long), nameof(RT_ScriptID));
                SchemaProperties.RT_ScriptName = schema.AddDataProperty(typeof(string), nameof(RT_ScriptName));
                SchemaProperties.RT_RefMissing = schema.AddDataProperty(typeof(bool), nameof(RT_RefMissing));
                SchemaProperties.RT_RequiresPSCore = schema.AddDataProperty(typeof(bool), nameof(RT_RequiresPSCore));
                SchemaProperties.RT_RefErrorMsg = schema.AddDataProperty(typeof(string), nameof(RT_RefErrorMsg));
                // RT_RefLastFound is registered with typeof(DateTime), matching its property type.
                // The IDs are registered as long and the ID lists as string.
                SchemaProperties.RT_RefLastFound = schema.AddDataProperty(typeof(DateTime), nameof(RT_RefLastFound));
                SchemaProperties.RT_IDLIST_ProfileIDs = schema.AddDataProperty(typeof(string), nameof(RT_IDLIST_ProfileIDs));
                SchemaProperties.UsePSCore = schema.AddDataProperty(typeof(bool), nameof(UsePSCore));
                SchemaProperties.MyScriptProxy_ID = schema.AddDataProperty(typeof(long), nameof(MyScriptProxy_ID));
                SchemaProperties.IDLIST_MyMMCredsInputs = schema.AddDataProperty(typeof(string), nameof(IDLIST_MyMMCredsInputs));
                SchemaProperties.IDLIST_MyMMProfileScriptProxies = schema.AddDataProperty(typeof(string), nameof(IDLIST_MyMMProfileScriptProxies));
            } // if
        } // InitializeSchema()

        /// <summary>
        /// Runs before the type is first used and only creates the raw schema, because
        /// InitializeSchema defaults to partial. The descriptor fields stay null until Schema is
        /// read.
        /// </summary>
        static QueryScripted()
        {
            InitializeSchema();

        } // .cctor

        #endregion


    } // class QueryScripted
}
