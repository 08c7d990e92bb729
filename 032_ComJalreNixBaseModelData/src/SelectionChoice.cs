/*
 * Models a selection entity that derives from ISelection and adds a choice name, a content
 * separator, a built-in flag and source information. It also navigates to the ActionContext
 * entities whose MySelectionChoice end refers to it. The static constructor creates only a bare
 * RawSchema with CreateEntity as factory. The first read of Schema finishes it against
 * ISelection.Schema and assigns the SchemaProperties handles that every setter and navigation
 * depends on. Its display value is the stored choice name.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Entities.Framework;

//SelectionChoice (shadowing E.SelectionChoice with relationships in S.SelectionChoice + MNSelectionChoice)
namespace Com.JalreNix.Base.ModelData
{
    //---------------------------------------------------------------------------------
    // Schema
    //   Name: SelectionChoice
    //   Table: selectionchoice
    // MyBase
    //   Type:ISelection
    // Navigations
    //  MyActionContexts
    //---------------------------------------------------------------------------------

    public class SelectionChoice : ISelection
    {
        #region Fields

        /// <summary>
        /// Backing fields read by the getters; the setters pass changed values to SetData of the
        /// matching schema property instead of assigning these fields.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ChoiceName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ContentSeparator_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_IsBuiltIn_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_SourceInfo_PROP;

        #endregion


        #region Constructors

        /// <summary>
        /// A fresh choice has empty strings rather than nulls and is not built in.
        /// </summary>
        public SelectionChoice()
        {
            ChoiceName_PROP = "";
            ContentSeparator_PROP = "";
            RT_IsBuiltIn_PROP = false;
            RT_SourceInfo_PROP = "";
        }

        #endregion


        #region Entity Creation [Entity]

        /// <summary>
        /// Factory registered with the EntitySchema; `new` hides an inherited CreateEntity.
        /// </summary>
        internal static new SelectionChoice CreateEntity()
        {
            return new SelectionChoice();
        }

        #endregion


        #region Properties

        #region ChoiceName

        public virtual string ChoiceName
        {
            get
            {
                return ChoiceName_PROP;
            }
            set
            {
                // Equal values return early; otherwise SchemaProperties.ChoiceName must already be
                // assigned, which happens only once Schema has been read, and the other setters
                // follow the same rule.
                if (ChoiceName_PROP == value) return;
                SchemaProperties.ChoiceName.SetData(this, value);
            }
        }

        #endregion


        #region ContentSeparator

        public virtual string ContentSeparator
        {
            get
            {
                return ContentSeparator_PROP;
            }
            set
            {
                if (ContentSeparator_PROP == value) return;
                SchemaProperties.ContentSeparator.SetData(this, value);
            }
        }

        #endregion


        #region RT_IsBuiltIn

        public virtual bool RT_IsBuiltIn
        {
            get
            {
                return RT_IsBuiltIn_PROP;
            }
            set
            {
                if (RT_IsBuiltIn_PROP == value) return;
                SchemaProperties.RT_IsBuiltIn.SetData(this, value);
            }
        }

        #endregion


        #region RT_SourceInfo

        public virtual string RT_SourceInfo
        {
            get
            {
                return RT_SourceInfo_PROP;
            }
            set
            {
                if (RT_SourceInfo_PROP == value) return;
                SchemaProperties.RT_SourceInfo.SetData(this, value);
            }
        }

        #endregion
        #endregion
        #region Binary Relations

        #region MyActionContexts

        public virtual IEnumerable<ActionContext> MyActionContexts
        {
            get
            {
                return GetMyActionContexts();
            }
        }

        public virtual IEnumerable<ActionContext> GetMyActionContexts()
        {
            IEnumerable<ActionContext> result;
            
            // Follows the navigation whose opposite end on ActionContext is MySelectionChoice,
            // then applies the overridable filter hook.
            result = NavigateN<ActionContext>(ActionContext.Schema, SchemaProperties.MyActionContexts);
            result = FilterGetMyActionContexts(result);
            return result;
        }

        protected virtual IEnumerable<ActionContext> FilterGetMyActionContexts(IEnumerable<ActionContext> result)
        {
            return result;
        }

        /// <summary>
        /// Links toAdd from its side of the relation, MySelectionChoice on ActionContext.
        /// </summary>
        public void More_MyActionContexts(ActionContext toAdd)
        {
            AddToOpposite(toAdd, SchemaProperties.MyActionContexts);
        }

        #endregion
        #endregion


        #region Schema [Schema]

        static SelectionChoice()
        {
            // Creates only the bare RawSchema so that other types can refer to it before it is
            // finished.
            InitializeSchema(true);
        }

        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema
        {
            get
            {
                // Finishes the schema on first access; until then every SchemaProperties handle
                // below is null.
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
        /// <summary>
        /// Static handles filled only by the finishing branch of InitializeSchema; `new` hides the
        /// inherited SchemaProperties class while deriving from it.
        /// </summary>
        public new class SchemaProperties : ISelection.SchemaProperties
        {
            public static SchemaDataProperty ChoiceName;
            public static SchemaDataProperty ContentSeparator;
            public static SchemaDataProperty RT_IsBuiltIn;
            public static SchemaDataProperty RT_SourceInfo;
            public static SchemaNavRProperty MyActionContexts;
        }
            #endregion
        
            #region InitializeSchema [SchemaInit]
        
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(SelectionChoice), CreateEntity, pTableName: "selectionchoice", pShortName: "SelectionChoice");
            }

            // Returns when called from the static constructor, or once RawSchema.Partial is false,
            // so properties are added only while Partial is true.
            if (partial || !RawSchema.Partial)
                return;

            // Reading ISelection.Schema finishes the base schema before the properties of this
            // type are added.
            EntitySchema s = RawSchema.FinishSchema(ISelection.Schema);

            SchemaProperties.ChoiceName = s.AddDataProperty(typeof(string), "ChoiceName");
            SchemaProperties.ContentSeparator = s.AddDataProperty(typeof(string), "ContentSeparator");
            SchemaProperties.RT_IsBuiltIn = s.AddDataProperty(typeof(bool), "RT_IsBuiltIn");
            SchemaProperties.RT_SourceInfo = s.AddDataProperty(typeof(string), "RT_SourceInfo");

            // ActionContext.RawSchema is used so the target schema need not be finished yet.
            SchemaProperties.MyActionContexts = s.AddNavRProperty("MyActionContexts", ActionContext.RawSchema, "MySelectionChoice");
        }
            #endregion
        #endregion


        #region Overrides [Overrides]

        // Display with value (stored/runtime value) 
        public override string RT_DisplayValue
        {
            get
            {
                // Reads the backing field directly, so an override of the virtual ChoiceName
                // getter does not change the displayed value.
                return ChoiceName_PROP;
            }
        }
    }
    #endregion
}
