/*
 * Defines ScriptSpec, the ScriptItem subtype that ScriptRef and ScriptSequence build on, holding
 * tag, name and type values plus RT_-prefixed list and error values. Setters skip equal values and
 * otherwise pass the write to a SchemaDataProperty through SetData; the constructor fills the
 * backing fields directly, so no setter runs there. The schema is built in two steps. The static
 * constructor creates it without a factory, and the first read of Schema, which subclasses trigger
 * from their own finishing step, links it to ScriptItem.Schema and registers the eight
 * descriptors.
 */
using System;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class ScriptSpec : ScriptItem
    {
        /// <summary>
        /// Strings start as "" and Type as ScriptType.Unknown, so a new instance holds no null
        /// strings, and a setter given those same values returns without reaching SetData.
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
            RT_HasError_PROP = false;
        }

        #region Properties

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String IDLIST_Tags_PROP;
        public System.String IDLIST_Tags
        {
            get { return IDLIST_Tags_PROP; }
            set
            {
                // Compares by string contents. On a difference, the field is not assigned here;
                // the change goes through SchemaProperties.IDLIST_Tags, which is null until Schema
                // has been read once.
                if (IDLIST_Tags_PROP == value) return;
                SchemaProperties.IDLIST_Tags.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String RT_IDLIST_ParamIDs_PROP;
        public System.String RT_IDLIST_ParamIDs
        {
            get { return RT_IDLIST_ParamIDs_PROP; }
            set
            {
                if (RT_IDLIST_ParamIDs_PROP == value) return;
                SchemaProperties.RT_IDLIST_ParamIDs.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String FQScriptName_PROP;
        public System.String FQScriptName
        {
            get { return FQScriptName_PROP; }
            set
            {
                if (FQScriptName_PROP == value) return;
                SchemaProperties.FQScriptName.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String RT_LIST_TagNames_PROP;
        public System.String RT_LIST_TagNames
        {
            get { return RT_LIST_TagNames_PROP; }
            set
            {
                if (RT_LIST_TagNames_PROP == value) return;
                SchemaProperties.RT_LIST_TagNames.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected ScriptType Type_PROP;
        public ScriptType Type
        {
            get { return Type_PROP; }
            set
            {
                // Enum values compare by their underlying number, so setting Unknown on a new
                // instance returns at once.
                if (Type_PROP == value) return;
                SchemaProperties.Type.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String RT_IDLIST_ScriptIDs_PROP;
        public System.String RT_IDLIST_ScriptIDs
        {
            get { return RT_IDLIST_ScriptIDs_PROP; }
            set
            {
                if (RT_IDLIST_ScriptIDs_PROP == value) return;
                SchemaProperties.RT_IDLIST_ScriptIDs.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String RT_ErrorMsg_PROP;
        public System.String RT_ErrorMsg
        {
            get { return RT_ErrorMsg_PROP; }
            set
            {
                if (RT_ErrorMsg_PROP == value) return;
                SchemaProperties.RT_ErrorMsg.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.Boolean RT_HasError_PROP;
        public System.Boolean RT_HasError
        {
            get { return RT_HasError_PROP; }
            set
            {
                if (RT_HasError_PROP == value) return;
                // RT_HasError and RT_ErrorMsg are separate fields; setting one never changes the
                // other in this class.
                SchemaProperties.RT_HasError.SetData(this, value);
            }
        }

        #endregion // Properties


        #region Schema

        /// <summary>
        /// Inherits ScriptItem.SchemaProperties, so the subclasses' descriptor classes chain all
        /// the way up and expose every inherited descriptor by name.
        /// </summary>
        public class SchemaProperties : ScriptItem.SchemaProperties
        {
            public static SchemaDataProperty IDLIST_Tags;
            public static SchemaDataProperty RT_IDLIST_ParamIDs;
            public static SchemaDataProperty FQScriptName;
            public static SchemaDataProperty RT_LIST_TagNames;
            public static SchemaDataProperty Type;
            public static SchemaDataProperty RT_IDLIST_ScriptIDs;
            public static SchemaDataProperty RT_ErrorMsg;
            public static SchemaDataProperty RT_HasError;
        }

        /// <summary>
        /// Set by InitializeSchema; reading it directly does not finish the schema, unlike reading
        /// Schema.
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Overrides the base member so a ScriptSpec seen as a ScriptItem reports ScriptSpec's
        /// schema; ScriptRef and ScriptSequence override it again for their own.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get { return Schema; }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema
        {
            get { return Schema; }
        }

        /// <summary>
        /// With partial true only the bare schema is created. With partial false, the base link and
        /// the eight descriptors are added while RawSchema.Partial is true.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                // Passes null where ScriptRef and ScriptSequence pass their CreateEntity factory;
                // ScriptSpec defines no CreateEntity.
                RawSchema = new EntitySchema(typeof(ScriptSpec), null, "scriptspec", "ScriptSpec");
            }
            if (!partial && RawSchema.Partial)
            {
                // Super Types
                EntitySchema superSchema;
                // Reading ScriptItem.Schema finishes the base schema first, keeping the order base
                // then derived all the way up the chain.
                superSchema = RawSchema.FinishSchema(Com.JalreNix.UI.ClientModel.ScriptItem.Schema);
                SchemaProperties.IDLIST_Tags = superSchema.AddDataProperty(typeof(System.String), "IDLIST_Tags");
                SchemaProperties.RT_IDLIST_ParamIDs = superSchema.AddDataProperty(typeof(System.String), "RT_IDLIST_ParamIDs");
                SchemaProperties.FQScriptName = superSchema.AddDataProperty(typeof(System.String), "FQScriptName");
                SchemaProperties.RT_LIST_TagNames = superSchema.AddDataProperty(typeof(System.String), "RT_LIST_TagNames");
                // Lists Int32 as the data type for Type, although the property's own type is the
                // ScriptType enum.
                SchemaProperties.Type = superSchema.AddDataProperty(typeof(System.Int32), "Type");
                SchemaProperties.RT_IDLIST_ScriptIDs = superSchema.AddDataProperty(typeof(System.String), "RT_IDLIST_ScriptIDs");
                SchemaProperties.RT_ErrorMsg = superSchema.AddDataProperty(typeof(System.String), "RT_ErrorMsg");
                SchemaProperties.RT_HasError = superSchema.AddDataProperty(typeof(System.Boolean), "RT_HasError");
            }
        }

        /// <summary>
        /// Only creates the bare schema; the eight descriptors stay null until something reads
        /// Schema, directly or through a subclass finishing its own schema.
        /// </summary>
        static ScriptSpec()
        {
            InitializeSchema(true);
        }

        #endregion // Schema

    } // ScriptSpec

} // Com.JalreNix.UI.ClientModel
