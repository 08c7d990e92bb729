/*
 * Defines an entity that holds descriptive data about a script as text fields plus one flag and
 * one 64-bit id, and builds a schema that registers each field by name and type. Reads come
 * straight from protected backing fields. Writes skip unchanged values and otherwise hand the new
 * value to a schema property object's SetData. The schema is built in two steps: the static
 * constructor creates a partial schema, and the first read of Schema completes it against
 * ScriptSpec's schema and fills the SchemaProperties slots that the setters use. Schema must
 * therefore be read before any setter reaches SetData.
 */
using System;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class ScriptRef : ScriptSpec
    {
        /// <summary>
        /// Assigns backing fields directly rather than through the public setters, so construction
        /// never calls SetData and works even before the schema's property slots are filled.
        /// Strings start empty rather than null, the flag starts false and the id starts at zero.
        /// </summary>
        public ScriptRef()
        {
            GUID_PROP = "";
            FilePath_PROP = "";
            CallableName_PROP = "";
            Category_PROP = "";
            ScriptVersion_PROP = "";
            LIST_OutputTypes_PROP = "";
            LIST_ParameterSets_PROP = "";
            DefaultParamSet_PROP = "";
            HelpSynopsis_PROP = "";
            HelpDescription_PROP = "";
            HelpNotes_PROP = "";
            HelpComponent_PROP = "";
            RequiresPSCore_PROP = false;
            MyScriptProxy_ID_PROP = 0L;
        }

        #region Properties

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String GUID_PROP;
        /// <summary>
        /// Every property below follows this pattern: the getter returns the backing field, and the
        /// setter never writes that field itself.
        /// </summary>
        public System.String GUID
        {
            get { return GUID_PROP; }
            set
            {
                // String == compares by value, so assigning an equal string does nothing.
                // Assigning null while the field holds the empty default is not equal, so that
                // call does reach SetData.
                if (GUID_PROP == value) return;
                // Any change to GUID_PROP happens inside SetData. The slot used here is only
                // filled during the full schema build.
                SchemaProperties.GUID.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String FilePath_PROP;
        public System.String FilePath
        {
            get { return FilePath_PROP; }
            set
            {
                if (FilePath_PROP == value) return;
                SchemaProperties.FilePath.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String CallableName_PROP;
        public System.String CallableName
        {
            get { return CallableName_PROP; }
            set
            {
                if (CallableName_PROP == value) return;
                SchemaProperties.CallableName.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String Category_PROP;
        public System.String Category
        {
            get { return Category_PROP; }
            set
            {
                if (Category_PROP == value) return;
                SchemaProperties.Category.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String ScriptVersion_PROP;
        public System.String ScriptVersion
        {
            get { return ScriptVersion_PROP; }
            set
            {
                if (ScriptVersion_PROP == value) return;
                SchemaProperties.ScriptVersion.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String LIST_OutputTypes_PROP;
        /// <summary>
        /// Despite the LIST prefix this is a single string, registered in the schema as
        /// System.String like the other text fields.
        /// </summary>
        public System.String LIST_OutputTypes
        {
            get { return LIST_OutputTypes_PROP; }
            set
            {
                if (LIST_OutputTypes_PROP == value) return;
                SchemaProperties.LIST_OutputTypes.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String LIST_ParameterSets_PROP;
        public System.String LIST_ParameterSets
        {
            get { return LIST_ParameterSets_PROP; }
            set
            {
                if (LIST_ParameterSets_PROP == value) return;
                SchemaProperties.LIST_ParameterSets.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String DefaultParamSet_PROP;
        public System.String DefaultParamSet
        {
            get { return DefaultParamSet_PROP; }
            set
            {
                if (DefaultParamSet_PROP == value) return;
                SchemaProperties.DefaultParamSet.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String HelpSynopsis_PROP;
        public System.String HelpSynopsis
        {
            get { return HelpSynopsis_PROP; }
            set
            {
                if (HelpSynopsis_PROP == value) return;
                SchemaProperties.HelpSynopsis.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String HelpDescription_PROP;
        public System.String HelpDescription
        {
            get { return HelpDescription_PROP; }
            set
            {
                if (HelpDescription_PROP == value) return;
                SchemaProperties.HelpDescription.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String HelpNotes_PROP;
        public System.String HelpNotes
        {
            get { return HelpNotes_PROP; }
            set
            {
                if (HelpNotes_PROP == value) return;
                SchemaProperties.HelpNotes.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String HelpComponent_PROP;
        public System.String HelpComponent
        {
            get { return HelpComponent_PROP; }
            set
            {
                if (HelpComponent_PROP == value) return;
                SchemaProperties.HelpComponent.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.Boolean RequiresPSCore_PROP;
        /// <summary>
        /// The only Boolean field. Setting it to its current value, for example false on a fresh
        /// instance, skips SetData.
        /// </summary>
        public System.Boolean RequiresPSCore
        {
            get { return RequiresPSCore_PROP; }
            set
            {
                if (RequiresPSCore_PROP == value) return;
                SchemaProperties.RequiresPSCore.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.Int64 MyScriptProxy_ID_PROP;
        /// <summary>
        /// This is the one virtual property, and its setter goes through the schema like the
        /// others. The value is still registered as a schema
        /// field.
        /// </summary>
        public virtual System.Int64 MyScriptProxy_ID
        {
            get { return MyScriptProxy_ID_PROP; }
            set
            {
                // The check reads the backing field rather than the getter, so an override of this
                // virtual getter does not change what counts as unchanged here.
                if (MyScriptProxy_ID_PROP == value) return;
                // The change is routed through
                // SchemaProperties.MyScriptProxy_ID.
                SchemaProperties.MyScriptProxy_ID.SetData(this, value);
            }
        }

        #endregion // Properties

        /// <summary>
        /// Factory passed to the EntitySchema constructor, so the schema holds a way to make blank
        /// instances through the default constructor.
        /// </summary>
        internal static ScriptRef CreateEntity()
        {
            return new ScriptRef();
        }

        #region Schema

        /// <summary>
        /// Extends the base SchemaProperties so both the base type's slots and these slots are
        /// reachable through ScriptRef.SchemaProperties. Each static slot here stays null until
        /// InitializeSchema runs with partial set to false.
        /// </summary>
        public class SchemaProperties : ScriptSpec.SchemaProperties
        {
            public static SchemaDataProperty GUID;
            public static SchemaDataProperty FilePath;
            public static SchemaDataProperty CallableName;
            public static SchemaDataProperty Category;
            public static SchemaDataProperty ScriptVersion;
            public static SchemaDataProperty LIST_OutputTypes;
            public static SchemaDataProperty LIST_ParameterSets;
            public static SchemaDataProperty DefaultParamSet;
            public static SchemaDataProperty HelpSynopsis;
            public static SchemaDataProperty HelpDescription;
            public static SchemaDataProperty HelpNotes;
            public static SchemaDataProperty HelpComponent;
            public static SchemaDataProperty RequiresPSCore;
            public static SchemaDataProperty MyScriptProxy_ID;
        }

        /// <summary>
        /// Holds the schema in whatever state it is in, partial or finished. Unlike Schema, reading
        /// this property does not trigger completion.
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema
        {
            get
            {
                // Every read repeats this call. The work inside is guarded by the null check and
                // the Partial check, so a finished schema is returned without being rebuilt from
                // scratch.
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Overrides the base member so a caller holding the object as a ScriptSpec gets
        /// ScriptRef's schema, completed on demand.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get { return Schema; }
        }

        /// <summary>
        /// Instance shortcut to the same static schema, hidden from the debugger view like
        /// VirtualSchema.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema
        {
            get { return Schema; }
        }

        /// <summary>
        /// With partial true the method only ensures the schema object exists. With false it also
        /// completes the schema if it is still partial.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                // Created at most once, since later calls find RawSchema already set. It receives
                // the type, the factory and two name strings.
                RawSchema = new EntitySchema(typeof(ScriptRef), CreateEntity, "scriptref", "ScriptRef");
            }
            if (!partial && RawSchema.Partial)
            {
                // Super Types
                EntitySchema superSchema;
                // The base schema is fetched through ScriptSpec.Schema and passed in before any
                // property is added, so supertype data is in place first. The properties are then
                // added to the object that FinishSchema returns, not directly to RawSchema.
                superSchema = RawSchema.FinishSchema(Com.JalreNix.UI.ClientModel.ScriptSpec.Schema);
                // Each name must match the property it backs and each type must match its backing
                // field, because the setters reach their slot through these assignments.
                // RequiresPSCore registers as Boolean and MyScriptProxy_ID as Int64; all the
                // others register as String.
                SchemaProperties.GUID = superSchema.AddDataProperty(typeof(System.String), "GUID");
                SchemaProperties.FilePath = superSchema.AddDataProperty(typeof(System.String), "FilePath");
                SchemaProperties.CallableName = superSchema.AddDataProperty(typeof(System.String), "CallableName");
                SchemaProperties.Category = superSchema.AddDataProperty(typeof(System.String), "Category");
                SchemaProperties.ScriptVersion = superSchema.AddDataProperty(typeof(System.String), "ScriptVersion");
                SchemaProperties.LIST_OutputTypes = superSchema.AddDataProperty(typeof(System.String), "LIST_OutputTypes");
                SchemaProperties.LIST_ParameterSets = superSchema.AddDataProperty(typeof(System.String), "LIST_ParameterSets");
                SchemaProperties.DefaultParamSet = superSchema.AddDataProperty(typeof(System.String), "DefaultParamSet");
                SchemaProperties.HelpSynopsis = superSchema.AddDataProperty(typeof(System.String), "HelpSynopsis");
                SchemaProperties.HelpDescription = superSchema.AddDataProperty(typeof(System.String), "HelpDescription");
                SchemaProperties.HelpNotes = superSchema.AddDataProperty(typeof(System.String), "HelpNotes");
                SchemaProperties.HelpComponent = superSchema.AddDataProperty(typeof(System.String), "HelpComponent");
                SchemaProperties.RequiresPSCore = superSchema.AddDataProperty(typeof(System.Boolean), "RequiresPSCore");
                SchemaProperties.MyScriptProxy_ID = superSchema.AddDataProperty(typeof(System.Int64), "MyScriptProxy_ID");
            }
        }

        /// <summary>
        /// Runs before the type is first used and only builds the partial schema, so static
        /// initialization never touches ScriptSpec's schema. Completion waits for the first read of
        /// Schema.
        /// </summary>
        static ScriptRef()
        {
            InitializeSchema(true);
        }

        #endregion // Schema

    } // ScriptRef

} // Com.JalreNix.UI.ClientModel
