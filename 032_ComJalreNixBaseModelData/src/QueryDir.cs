/*
 * Holds the settings of a selection query over an Active Directory domain as an entity. The
 * settings are the search mode, the element-type, group and user filters, the attribute/value and
 * LDAP filter texts, the key and display options with their custom texts, the domain and the
 * scope. Each setting has a backing field that its getter returns, and a setter that skips
 * unchanged values and otherwise passes the value to the matching SchemaDataProperty's SetData.
 * The schema is built in two steps: the static constructor makes a bare EntitySchema with
 * CreateEntity as its factory, and the first read of Schema finishes it from SelectionQuery.Schema
 * and registers the fifteen data properties. Read-only aliases expose the search mode, the element
 * types and the scope under other names.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData {
    /// <summary>
    /// Selection query against an Active Directory domain: search mode, filters, LDAP filter and how keys and display texts are built.
    /// </summary>
    public class QueryDir : SelectionQuery {
        #region Class Entity
        /// <summary>
        /// Backing fields for the public properties, hidden from debugger views so that only the
        /// properties show there; the getters read them directly and the constructor gives each one
        /// a starting value.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected DirSearchOptions OptDirSearch_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool OptDirFltNested_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected DirFltGroupProps OptDirFltGroupProp_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected DirFltUserProps OptDirFltUserProp_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected DirFltElemTypes OptDirFltElemType_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptDirFltAttribute_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptDirFltValue_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptDirFltLdap_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected DirKeyOptions OptDirKey_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptDirCustomKey_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptDirKeyJsonProps_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected DirDisplayOptions OptDirDisplay_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptDirCustomDisplay_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptDirDomain_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string ValDirScope_PROP; 

        /// <summary>
        /// Defaults are a search by base OUs, no nested filtering, the all-values group, user and
        /// element filters, objectGUID as key and name as display text. Every string starts as ""
        /// rather than null, so a new instance has no null texts.
        /// </summary>
        public QueryDir() : base(){
            this.OptDirSearch_PROP = DirSearchOptions.dirOptBaseOUs; 
            this.OptDirFltNested_PROP = false; 
            this.OptDirFltGroupProp_PROP = DirFltGroupProps.fltAll; 
            this.OptDirFltUserProp_PROP = DirFltUserProps.fltAll; 
            this.OptDirFltElemType_PROP = DirFltElemTypes.fltElemAll; 
            this.OptDirFltAttribute_PROP = ""; 
            this.OptDirFltValue_PROP = ""; 
            this.OptDirFltLdap_PROP = ""; 
            this.OptDirKey_PROP = DirKeyOptions.keyObjectGUID; 
            this.OptDirCustomKey_PROP = ""; 
            this.OptDirKeyJsonProps_PROP = ""; 
            this.OptDirDisplay_PROP = DirDisplayOptions.disName; 
            this.OptDirCustomDisplay_PROP = ""; 
            this.OptDirDomain_PROP = ""; 
            this.ValDirScope_PROP = ""; 
        }
        /// <summary>
        /// Factory handed to the EntitySchema constructor in InitializeSchema, alongside the type
        /// and its two names.
        /// </summary>
        internal static QueryDir CreateEntity(){ return new QueryDir(); }

        /// <summary>
        /// Each setter compares with its backing field first, so assigning the current value calls
        /// nothing. A different value goes to SetData on the SchemaDataProperty of the same name,
        /// which is assigned only when Schema (directly or through VirtualSchema or StaticSchema)
        /// is first read.
        /// </summary>
        public virtual DirSearchOptions OptDirSearch { get { return OptDirSearch_PROP; } set { if(OptDirSearch_PROP == value){ return; } SchemaProperties.OptDirSearch.SetData(this, value); }}
        public virtual bool OptDirFltNested { get { return OptDirFltNested_PROP; } set { if(OptDirFltNested_PROP == value){ return; } SchemaProperties.OptDirFltNested.SetData(this, value); }}
        public virtual DirFltGroupProps OptDirFltGroupProp { get { return OptDirFltGroupProp_PROP; } set { if(OptDirFltGroupProp_PROP == value){ return; } SchemaProperties.OptDirFltGroupProp.SetData(this, value); }}
        public virtual DirFltUserProps OptDirFltUserProp { get { return OptDirFltUserProp_PROP; } set { if(OptDirFltUserProp_PROP == value){ return; } SchemaProperties.OptDirFltUserProp.SetData(this, value); }}
        public virtual DirFltElemTypes OptDirFltElemType { get { return OptDirFltElemType_PROP; } set { if(OptDirFltElemType_PROP == value){ return; } SchemaProperties.OptDirFltElemType.SetData(this, value); }}
        public virtual string OptDirFltAttribute { get { return OptDirFltAttribute_PROP; } set { if(OptDirFltAttribute_PROP == value){ return; } SchemaProperties.OptDirFltAttribute.SetData(this, value); }}
        public virtual string OptDirFltValue { get { return OptDirFltValue_PROP; } set { if(OptDirFltValue_PROP == value){ return; } SchemaProperties.OptDirFltValue.SetData(this, value); }}
        public virtual string OptDirFltLdap { get { return OptDirFltLdap_PROP; } set { if(OptDirFltLdap_PROP == value){ return; } SchemaProperties.OptDirFltLdap.SetData(this, value); }}
        public virtual DirKeyOptions OptDirKey { get { return OptDirKey_PROP; } set { if(OptDirKey_PROP == value){ return; } SchemaProperties.OptDirKey.SetData(this, value); }}
        public virtual string OptDirCustomKey { get { return OptDirCustomKey_PROP; } set { if(OptDirCustomKey_PROP == value){ return; } SchemaProperties.OptDirCustomKey.SetData(this, value); }}
        public virtual string OptDirKeyJsonProps { get { return OptDirKeyJsonProps_PROP; } set { if(OptDirKeyJsonProps_PROP == value){ return; } SchemaProperties.OptDirKeyJsonProps.SetData(this, value); }}
        public virtual DirDisplayOptions OptDirDisplay { get { return OptDirDisplay_PROP; } set { if(OptDirDisplay_PROP == value){ return; } SchemaProperties.OptDirDisplay.SetData(this, value); }}
        public virtual string OptDirCustomDisplay { get { return OptDirCustomDisplay_PROP; } set { if(OptDirCustomDisplay_PROP == value){ return; } SchemaProperties.OptDirCustomDisplay.SetData(this, value); }}
        public virtual string OptDirDomain { get { return OptDirDomain_PROP; } set { if(OptDirDomain_PROP == value){ return; } SchemaProperties.OptDirDomain.SetData(this, value); }}
        public virtual string ValDirScope { get { return ValDirScope_PROP; } set { if(ValDirScope_PROP == value){ return; } SchemaProperties.ValDirScope.SetData(this, value); }}
        #endregion

        #region Names used by the directory query executor (013)
        /// <summary>The search mode (OptDirSearch).</summary>
        public DirSearchOptions OptDirSearchOption { get { return OptDirSearch; } }
        /// <summary>The element types the search is limited to (OptDirFltElemType).</summary>
        public DirFltElemTypes OptDirFltElemTypes { get { return OptDirFltElemType; } }
        /// <summary>The scope DN (ValDirScope); the scope object itself is left out of the results.</summary>
        public string OptDirOUDNFilter { get { return ValDirScope; } }
        /// <summary>The object a search starts from (ValDirScope): the group of a membership search, the start of a tree search.</summary>
        public string InputData { get { return ValDirScope; } }
        #endregion

        #region Class EntitySchema Definition
        /// <summary>
        /// The static constructor calls this with partial = true and every read of Schema calls it
        /// with false; the finishing block runs only while RawSchema.Partial is true.
        /// </summary>
        static void InitializeSchema(bool partial = true) {
            // Creates the bare schema on the first call only; later calls reuse the same
            // RawSchema.
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(QueryDir), CreateEntity, "querydir", "QueryDir"); }
            if(!partial && RawSchema.Partial) {
                // Finishes this schema on top of the base class's schema, which is obtained here
                // through SelectionQuery.Schema, and returns the definition that the data
                // properties below are added to.
                EntitySchema myBaseSchemaDef = RawSchema.FinishSchema(SelectionQuery.Schema);
                // Enum-typed options (search mode, group and user filters, element type, key,
                // display) are registered as Int32, and the bool and string options by their own
                // types; each result goes into the SchemaProperties field that the matching setter
                // uses.
                SchemaProperties.OptDirSearch = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptDirSearch");
                SchemaProperties.OptDirFltNested = myBaseSchemaDef.AddDataProperty(typeof(bool), "OptDirFltNested");
                SchemaProperties.OptDirFltGroupProp = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptDirFltGroupProp");
                SchemaProperties.OptDirFltUserProp = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptDirFltUserProp");
                SchemaProperties.OptDirFltElemType = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptDirFltElemType");
                SchemaProperties.OptDirFltAttribute = myBaseSchemaDef.AddDataProperty(typeof(string), "OptDirFltAttribute");
                SchemaProperties.OptDirFltValue = myBaseSchemaDef.AddDataProperty(typeof(string), "OptDirFltValue");
                SchemaProperties.OptDirFltLdap = myBaseSchemaDef.AddDataProperty(typeof(string), "OptDirFltLdap");
                SchemaProperties.OptDirKey = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptDirKey");
                SchemaProperties.OptDirCustomKey = myBaseSchemaDef.AddDataProperty(typeof(string), "OptDirCustomKey");
                SchemaProperties.OptDirKeyJsonProps = myBaseSchemaDef.AddDataProperty(typeof(string), "OptDirKeyJsonProps");
                SchemaProperties.OptDirDisplay = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptDirDisplay");
                SchemaProperties.OptDirCustomDisplay = myBaseSchemaDef.AddDataProperty(typeof(string), "OptDirCustomDisplay");
                SchemaProperties.OptDirDomain = myBaseSchemaDef.AddDataProperty(typeof(string), "OptDirDomain");
                SchemaProperties.ValDirScope = myBaseSchemaDef.AddDataProperty(typeof(string), "ValDirScope");
            }
        }

        /// <summary>
        /// Derives from the base's SchemaProperties, so QueryDir.SchemaProperties also reaches the
        /// static fields inherited from SelectionQuery.SchemaProperties.
        /// </summary>
        public class SchemaProperties : SelectionQuery.SchemaProperties { 
            /// <summary>
            /// Null until InitializeSchema(false) has run; the setter of the same name calls
            /// SetData on this field.
            /// </summary>
            public static SchemaDataProperty OptDirSearch;
            public static SchemaDataProperty OptDirFltNested;
            public static SchemaDataProperty OptDirFltGroupProp;
            public static SchemaDataProperty OptDirFltUserProp;
            public static SchemaDataProperty OptDirFltElemType;
            public static SchemaDataProperty OptDirFltAttribute;
            public static SchemaDataProperty OptDirFltValue;
            public static SchemaDataProperty OptDirFltLdap;
            public static SchemaDataProperty OptDirKey;
            public static SchemaDataProperty OptDirCustomKey;
            public static SchemaDataProperty OptDirKeyJsonProps;
            public static SchemaDataProperty OptDirDisplay;
            public static SchemaDataProperty OptDirCustomDisplay;
            public static SchemaDataProperty OptDirDomain;
            public static SchemaDataProperty ValDirScope;
        }

        /// <summary>
        /// Only the bare schema is made during type initialization; finishing, and with it the read
        /// of SelectionQuery.Schema, waits for the first read of Schema.
        /// </summary>
        static QueryDir(){ QueryDir.InitializeSchema(); }
        /// <summary>
        /// Gives the schema in whatever state it is in, possibly still partial; Schema is the
        /// accessor that finishes it.
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; } // Must happen before initialization of inheriting classes!!

        /// <summary>
        /// Each read calls InitializeSchema(false), so the finishing step runs before the schema is
        /// returned; later reads pass straight through its guards.
        /// </summary>
        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        /// <summary>
        /// Both instance accessors go through Schema, so reading either one also finishes the
        /// schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }

        #endregion
    }
}
