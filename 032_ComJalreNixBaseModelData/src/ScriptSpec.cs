/*
 * Defines the abstract base for script specifications, holding tags, a fully qualified name, a
 * script type, runtime ID and tag lists, an error message, a parameter navigation and a computed
 * error flag. Each getter reads a protected _PROP field. A changed value is written through the
 * matching schema property's SetData instead. The schema is built in two stages: the static
 * constructor creates a bare RawSchema with no entity factory, and reading Schema finishes it
 * against ScriptItem.Schema and fills SchemaProperties. SetComputedProps refreshes owner and tag
 * names and resets the script and parameter ID lists, which subclasses such as ScriptSequence fill
 * after calling it.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Com.JalreNix.Util;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Entities.Framework;

//ScriptSpec (shadowing E.ScriptSpec with relationships in S.ScriptSpec)
namespace Com.JalreNix.Base.ModelData
{
    //---------------------------------------------------------------------------------
    // Schema
    //   Name: ScriptSpec
    //   Table: scriptspec
    // MyBase
    //   Type:ScriptItem
    // Descendants:
    //  ScriptSequence
    // Navigations
    //  MyScriptParameters
    // Flags
    // * RT+VIRTUAL+COMPUTED
    //---------------------------------------------------------------------------------

    public abstract class ScriptSpec : ScriptItem, IIDListTags
    {
        #region Fields

        /// <summary>
        /// Backing fields read by the getters; the setters in this class never assign them directly
        /// but hand the value to SetData of the matching schema property.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string IDLIST_Tags_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_ParamIDs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string FQScriptName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_LIST_TagNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ScriptType Type_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_ScriptIDs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_ErrorMsg_PROP;

        #endregion


        #region Constructors

        /// <summary>
        /// Starts every string at "" rather than null and Type at Unknown, so a fresh instance
        /// returns non-null strings.
        /// </summary>
        public ScriptSpec()
        {
            IDLIST_Tags_PROP = "";
            RT_IDLIST_ParamIDs_PROP = "";
            FQScriptName_PROP = "";
            RT_LIST_TagNames_PROP = "";
            Type_PROP = ScriptType.Unknown;
            RT_IDLIST_ScriptIDs_PROP = "";
            RT_ErrorMsg_PROP = "";
        }

        #endregion


        #region Properties

        #region IDLIST_Tags

        public virtual string IDLIST_Tags
        {
            get
            {
                return IDLIST_Tags_PROP;
            }
            set
            {
                // An unchanged value returns before SetData; a changed one needs Schema to have
                // been read, because SchemaProperties.IDLIST_Tags is null until the schema is
                // finished, and the other setters follow the same rule.
                if (IDLIST_Tags_PROP == value) return;
                SchemaProperties.IDLIST_Tags.SetData(this, value);
            }
        }

        #endregion


        #region RT_IDLIST_ParamIDs

        public virtual string RT_IDLIST_ParamIDs
        {
            get
            {
                return RT_IDLIST_ParamIDs_PROP;
            }
            set
            {
                if (RT_IDLIST_ParamIDs_PROP == value) return;
                SchemaProperties.RT_IDLIST_ParamIDs.SetData(this, value);
            }
        }

        #endregion


        #region FQScriptName

        public virtual string FQScriptName
        {
            get
            {
                return FQScriptName_PROP;
            }
            set
            {
                if (FQScriptName_PROP == value) return;
                SchemaProperties.FQScriptName.SetData(this, value);
            }
        }

        #endregion


        #region RT_LIST_TagNames

        public virtual string RT_LIST_TagNames
        {
            get
            {
                return RT_LIST_TagNames_PROP;
            }
            set
            {
                if (RT_LIST_TagNames_PROP == value) return;
                SchemaProperties.RT_LIST_TagNames.SetData(this, value);
            }
        }

        #endregion


        #region Type

        /// <summary>
        /// Exposed as the ScriptType enum, while InitializeSchema registers the Type data property
        /// as int.
        /// </summary>
        public virtual ScriptType Type
        {
            get
            {
                return Type_PROP;
            }
            set
            {
                if (Type_PROP == value) return;
                SchemaProperties.Type.SetData(this, value);
            }
        }

        #endregion


        #region RT_IDLIST_ScriptIDs

        public virtual string RT_IDLIST_ScriptIDs
        {
            get
            {
                return RT_IDLIST_ScriptIDs_PROP;
            }
            set
            {
                if (RT_IDLIST_ScriptIDs_PROP == value) return;
                SchemaProperties.RT_IDLIST_ScriptIDs.SetData(this, value);
            }
        }

        #endregion


        #region RT_ErrorMsg

        public virtual string RT_ErrorMsg
        {
            get
            {
                return RT_ErrorMsg_PROP;
            }
            set
            {
                if (RT_ErrorMsg_PROP == value) return;
                SchemaProperties.RT_ErrorMsg.SetData(this, value);
            }
        }

        #endregion
        #endregion
        #region Binary Relations

        #region MyScriptParameters

        /// <summary>
        /// Calls the virtual GetMyScriptParameters, so a subclass override such as ScriptSequence's
        /// changes what this property returns.
        /// </summary>
        public virtual IEnumerable<ScriptParameter> MyScriptParameters
        {
            get
            {
                return GetMyScriptParameters();
            }
        }

        public virtual IEnumerable<ScriptParameter> GetMyScriptParameters()
        {
            IEnumerable<ScriptParameter> result;
            
            // Follows the MyScriptParameters navigation, whose opposite end on ScriptParameter is
            // MyScriptSpec, then applies the overridable filter.
            result = NavigateN<ScriptParameter>(ScriptParameter.Schema, SchemaProperties.MyScriptParameters);
            result = FilterGetMyScriptParameters(result);
            return result;
        }

        protected virtual IEnumerable<ScriptParameter> FilterGetMyScriptParameters(IEnumerable<ScriptParameter> result)
        {
            return result;
        }

        /// <summary>
        /// Links toAdd through the opposite end of the relation, MyScriptSpec on ScriptParameter.
        /// </summary>
        public void More_MyScriptParameters(ScriptParameter toAdd)
        {
            AddToOpposite(toAdd, SchemaProperties.MyScriptParameters);
        }

        #endregion
        #endregion


        #region Schema [Schema]

        static ScriptSpec()
        {
            // Builds only the bare RawSchema; SchemaProperties stay null until Schema is first
            // read.
            InitializeSchema(true);
        }

        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        //for inheritance ~ virtual properties
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get
            {
                return Schema;
            }
        }

        //for readability
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get {  return Schema; } }

            #region SchemaProperties [SchemaPropsF]
        public new class SchemaProperties : ScriptItem.SchemaProperties
        {
            public static SchemaDataProperty IDLIST_Tags;
            public static SchemaDataProperty RT_IDLIST_ParamIDs;
            public static SchemaDataProperty FQScriptName;
            public static SchemaDataProperty RT_LIST_TagNames;
            public static SchemaDataProperty Type;
            public static SchemaDataProperty RT_IDLIST_ScriptIDs;
            public static SchemaDataProperty RT_ErrorMsg;
            public static SchemaDataProperty RT_HasError;
            public static SchemaNavRProperty MyScriptParameters;
        }
            #endregion
        
            #region InitializeSchema [SchemaInit]
        
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                // The factory argument is null because the class is abstract and cannot be
                // instantiated itself.
                RawSchema = new EntitySchema(typeof(ScriptSpec), null, pTableName: "scriptspec", pShortName: "ScriptSpec");
            }

            // Returns when called from the static constructor, or once RawSchema.Partial is false,
            // so the properties below are added only while Partial is true.
            if (partial || !RawSchema.Partial)
                return;

            // Reading ScriptItem.Schema finishes the base schema first, making inherited
            // properties available before these are added.
            EntitySchema s = RawSchema.FinishSchema(ScriptItem.Schema);

            SchemaProperties.IDLIST_Tags = s.AddDataProperty(typeof(string), "IDLIST_Tags");
            SchemaProperties.RT_IDLIST_ParamIDs = s.AddDataProperty(typeof(string), "RT_IDLIST_ParamIDs");
            SchemaProperties.FQScriptName = s.AddDataProperty(typeof(string), "FQScriptName");
            SchemaProperties.RT_LIST_TagNames = s.AddDataProperty(typeof(string), "RT_LIST_TagNames");
            SchemaProperties.Type = s.AddDataProperty(typeof(int), "Type");
            SchemaProperties.RT_IDLIST_ScriptIDs = s.AddDataProperty(typeof(string), "RT_IDLIST_ScriptIDs");

            SchemaProperties.RT_ErrorMsg = s.AddDataProperty(typeof(string), "RT_ErrorMsg");

            // RT_HasError gets a data property tagged VIRTUAL, RUNTIME and COMPUTED, but its value
            // comes from RT_ErrorMsg rather than from a backing field.
            SchemaProperties.RT_HasError = s.AddDataProperty(typeof(bool), "RT_HasError");
            SchemaProperties.RT_HasError.SetTag(DYNTAGS.VIRTUAL, true);
            SchemaProperties.RT_HasError.SetTag(DYNTAGS.RUNTIME, true);
            SchemaProperties.RT_HasError.SetTag(DYNTAGS.COMPUTED, true);

            // ScriptParameter.MyScriptSpec is the opposite end of this navigation.
            SchemaProperties.MyScriptParameters = s.AddNavRProperty("MyScriptParameters", ScriptParameter.RawSchema, "MyScriptSpec");
        }
            #endregion
        #endregion


        #region Computed properties [Computed]

        public override void SetComputedProps()
        {
            // Base computed values are refreshed before the zombie check, so they update even for
            // a zombie.
            base.SetComputedProps();

            // A zombie only raises a debug assertion and keeps its previous owner name, tag names
            // and ID lists.
            if (IsZombie())
            {
                Log.DALVIREN.DbgAssertFormat("Zombie {0} in SetComputedProps", this);
                return;
            }
            RT_OwnerName = ModelHelper.GetOwnerName(this, null);
            // Tag names are derived from this entity together with its context.
            RT_LIST_TagNames = ModelHelper.ToTagNames(this, GetContext());
            // Reset to empty here; ScriptSequence calls this method first and then overwrites both
            // lists.
            RT_IDLIST_ScriptIDs = string.Empty;
            RT_IDLIST_ParamIDs = string.Empty;
        }

        #endregion

        #region RT_HasError [Computed]

        public bool RT_HasError
        { 
            get 
            { 
                // Example: an RT_ErrorMsg of "" or null gives false, while "timeout" gives true.
                return !string.IsNullOrEmpty(RT_ErrorMsg);
            }
            set 
            {
                // An assignment changes nothing apart from the debug assertion; the flag follows
                // RT_ErrorMsg only.
                Log.DALVIREN.DbgAssertFormat("Don't set ScriptSpec.RT_HasError of {0} - read-only COMPUTED property!", this.ToStringD());
            }
        }
        #endregion
    }
}
