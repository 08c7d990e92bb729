/*
 * Defines SelectionList, an ISelection subtype carrying two string values, Keys and Displays, and
 * registers them with the entity framework through the same lazily finished EntitySchema steps as
 * SelectionChoice. The fields start as "" in the constructor, setters pass only changed values to
 * SetData, and the first Schema read links to ISelection.Schema before assigning the two
 * descriptors.
 */
using System;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class SelectionList : ISelection
    {
        public SelectionList()
        {
            // Keys and Displays are independent strings here; nothing in this class checks that
            // they correspond to each other.
            Keys_PROP = "";
            Displays_PROP = "";
        }
        internal static SelectionList CreateEntity()
        {
            return new SelectionList();
        }

        #region Properties

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String Keys_PROP;
        public System.String Keys
        {
            get { return Keys_PROP; }
            set
            {
                // A repeated value returns early. Otherwise the write goes through
                // SchemaProperties.Keys, which is null until Schema has been read.
                if (Keys_PROP == value) return;
                SchemaProperties.Keys.SetData(this, value);
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        protected System.String Displays_PROP;
        public System.String Displays
        {
            get { return Displays_PROP; }
            set
            {
                if (Displays_PROP == value) return;
                SchemaProperties.Displays.SetData(this, value);
            }
        }

        #endregion // Properties


        #region Schema

        public class SchemaProperties : ISelection.SchemaProperties
        {
            public static SchemaDataProperty Keys;
            public static SchemaDataProperty Displays;
        }

        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema
        {
            get
            {
                // The first read finishes the schema if RawSchema.Partial is true; later reads
                // return it unchanged.
                InitializeSchema(false);
                return RawSchema;
            }
        }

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

        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(SelectionList), CreateEntity, "selectionlist", "SelectionList");
            }
            if (!partial && RawSchema.Partial)
            {
                // Super Types
                EntitySchema superSchema;
                // ISelection.Schema is finished first, then only Keys and Displays are registered,
                // both as strings.
                superSchema = RawSchema.FinishSchema(Com.JalreNix.UI.ClientModel.ISelection.Schema);
                SchemaProperties.Keys = superSchema.AddDataProperty(typeof(System.String), "Keys");
                SchemaProperties.Displays = superSchema.AddDataProperty(typeof(System.String), "Displays");
            }
        }

        static SelectionList()
        {
            InitializeSchema(true);
        }

        #endregion // Schema

    } // SelectionList

} // Com.JalreNix.UI.ClientModel
