/*
 * Defines SelectionChoice, an ISelection subtype with a choice name, a content separator, a
 * built-in flag and source text, and registers those four values with the entity framework. The
 * constructor sets backing fields directly. Setters skip equal values and otherwise route the
 * write through the matching SchemaDataProperty. The schema is created bare in the static
 * constructor and finished on the first read of Schema, against ISelection.Schema.
 */
using System;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class SelectionChoice : ISelection
    {
        /// <summary>
        /// Starts the three strings at "" and RT_IsBuiltIn at false without going through setters,
        /// so a new choice holds no null strings.
        /// </summary>
        public SelectionChoice()
        {
            ChoiceName_PROP = "";
            ContentSeparator_PROP = "";
            RT_IsBuiltIn_PROP = false;
            RT_SourceInfo_PROP = "";
        }
        /// <summary>
        /// Factory handed to the EntitySchema constructor so the schema can build a SelectionChoice
        /// with these defaults.
        /// </summary>
        internal static SelectionChoice CreateEntity()
        {
            return new SelectionChoice();
        }

        #region Properties

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String ChoiceName_PROP;
        public System.String ChoiceName
        {
            get { return ChoiceName_PROP; }
            set
            {
                // Compares contents; a null value differs from the initial "" and so reaches
                // SetData. That call needs SchemaProperties.ChoiceName, which is assigned only
                // once Schema has been read.
                if (ChoiceName_PROP == value) return;
                SchemaProperties.ChoiceName.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String ContentSeparator_PROP;
        public System.String ContentSeparator
        {
            get { return ContentSeparator_PROP; }
            set
            {
                if (ContentSeparator_PROP == value) return;
                SchemaProperties.ContentSeparator.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.Boolean RT_IsBuiltIn_PROP;
        public System.Boolean RT_IsBuiltIn
        {
            get { return RT_IsBuiltIn_PROP; }
            set
            {
                if (RT_IsBuiltIn_PROP == value) return;
                SchemaProperties.RT_IsBuiltIn.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String RT_SourceInfo_PROP;
        public System.String RT_SourceInfo
        {
            get { return RT_SourceInfo_PROP; }
            set
            {
                if (RT_SourceInfo_PROP == value) return;
                SchemaProperties.RT_SourceInfo.SetData(this, value);
            }
        }

        #endregion // Properties


        #region Schema

        /// <summary>
        /// Inherits ISelection.SchemaProperties, so base descriptors are reachable through this
        /// class name as well as the four declared here.
        /// </summary>
        public class SchemaProperties : ISelection.SchemaProperties
        {
            public static SchemaDataProperty ChoiceName;
            public static SchemaDataProperty ContentSeparator;
            public static SchemaDataProperty RT_IsBuiltIn;
            public static SchemaDataProperty RT_SourceInfo;
        }

        /// <summary>
        /// Set by InitializeSchema; reading it directly skips the finishing step that Schema
        /// performs.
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
        /// Overrides the base member so a SelectionChoice held as an ISelection reports its own
        /// schema.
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
        /// Creates the bare schema once, and when called with false while still partial, links it
        /// to ISelection.Schema and registers the four descriptors.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(SelectionChoice), CreateEntity, "selectionchoice", "SelectionChoice");
            }
            if (!partial && RawSchema.Partial)
            {
                // Super Types
                EntitySchema superSchema;
                // Reading ISelection.Schema finishes the base schema before this one is linked to
                // it.
                superSchema = RawSchema.FinishSchema(Com.JalreNix.UI.ClientModel.ISelection.Schema);
                SchemaProperties.ChoiceName = superSchema.AddDataProperty(typeof(System.String), "ChoiceName");
                SchemaProperties.ContentSeparator = superSchema.AddDataProperty(typeof(System.String), "ContentSeparator");
                SchemaProperties.RT_IsBuiltIn = superSchema.AddDataProperty(typeof(System.Boolean), "RT_IsBuiltIn");
                SchemaProperties.RT_SourceInfo = superSchema.AddDataProperty(typeof(System.String), "RT_SourceInfo");
            }
        }

        /// <summary>
        /// Builds only the bare schema during type initialization; the descriptors wait for the
        /// first Schema read.
        /// </summary>
        static SelectionChoice()
        {
            InitializeSchema(true);
        }

        #endregion // Schema

    } // SelectionChoice

} // Com.JalreNix.UI.ClientModel
