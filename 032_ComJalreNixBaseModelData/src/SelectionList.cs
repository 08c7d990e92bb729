/*
 * Models a selection entity that derives from ISelection and stores two strings, Keys and
 * Displays. Both are written through their schema properties' SetData once the schema is finished.
 * The schema is built in two stages, a bare RawSchema from the static constructor and the finished
 * form on first read of Schema. Its display value is a shortened, single-line form of Displays.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Entities.Framework;

//SelectionList (shadowing E.SelectionList with relationships in S.SelectionList)
namespace Com.JalreNix.Base.ModelData
{
    //---------------------------------------------------------------------------------
    // Schema
    //   Name: SelectionList
    //   Table: selectionlist
    // MyBase
    //   Type:ISelection
    //---------------------------------------------------------------------------------

    public class SelectionList : ISelection
    {
        #region Fields

        /// <summary>
        /// Backing fields read by the getters; changed values reach them only through SetData of
        /// the matching schema property.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Keys_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Displays_PROP;

        #endregion


        #region Constructors

        /// <summary>
        /// A fresh list starts with empty Keys and Displays rather than nulls.
        /// </summary>
        public SelectionList()
        {
            Keys_PROP = "";
            Displays_PROP = "";
        }

        #endregion


        #region Entity Creation [Entity]

        /// <summary>
        /// Factory registered with the EntitySchema; `new` hides an inherited CreateEntity.
        /// </summary>
        internal static new SelectionList CreateEntity()
        {
            return new SelectionList();
        }

        #endregion


        #region Properties

        #region Keys

        public virtual string Keys
        {
            get
            {
                return Keys_PROP;
            }
            set
            {
                // Equal values return early; a changed value needs Schema to have been read, since
                // SchemaProperties.Keys is null until then, and Displays follows the same rule.
                if (Keys_PROP == value) return;
                SchemaProperties.Keys.SetData(this, value);
            }
        }

        #endregion


        #region Displays

        public virtual string Displays
        {
            get
            {
                return Displays_PROP;
            }
            set
            {
                if (Displays_PROP == value) return;
                SchemaProperties.Displays.SetData(this, value);
            }
        }

        #endregion
        #endregion


        #region Schema [Schema]

        static SelectionList()
        {
            InitializeSchema(true);
        }

        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema
        {
            get
            {
                // Finishes the schema on first access and so assigns the Keys and Displays
                // handles.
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
        public new class SchemaProperties : ISelection.SchemaProperties
        {
            public static SchemaDataProperty Keys;
            public static SchemaDataProperty Displays;
        }
            #endregion
        
            #region InitializeSchema [SchemaInit]
        
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(SelectionList), CreateEntity, pTableName: "selectionlist", pShortName: "SelectionList");
            }

            // Returns when called from the static constructor, or once RawSchema.Partial is false,
            // so the two properties are added only while Partial is true.
            if (partial || !RawSchema.Partial)
                return;

            // Reading ISelection.Schema finishes the base schema before these properties are
            // added.
            EntitySchema s = RawSchema.FinishSchema(ISelection.Schema);

            SchemaProperties.Keys = s.AddDataProperty(typeof(string), "Keys");
            SchemaProperties.Displays = s.AddDataProperty(typeof(string), "Displays");
        }
            #endregion
        #endregion


        // Display with value (stored/runtime value) 
        public override string RT_DisplayValue
        {
            get
            {
                // StrHelper.Truncate is given a limit of 30, the marker "..." and 3. Line breaks
                // are then removed with ", " as the separator argument. Because truncation sees
                // the raw stored text, the limit applies to it and not to the single-line result.
                return StrHelper.RemoveLinebreaks(StrHelper.Truncate(Displays_PROP, 30, "...", 3), ", ");
            }
        }
    }
}
