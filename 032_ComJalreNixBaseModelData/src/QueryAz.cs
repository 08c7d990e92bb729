/*
 * Stores the options of a SelectionQuery subtype as a schema-backed entity: six enum options, one
 * bool, and eleven strings. Each option has a protected backing field and a getter that reads it.
 * Its setter returns when the value is unchanged and otherwise passes the value to its
 * SchemaDataProperty. The static constructor only creates the raw schema. The first read of Schema
 * finishes it on SelectionQuery.Schema and registers all eighteen data properties, with every enum
 * option registered as Int32, so that read must come before any setter is given a new value.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData {
    /// <summary>
    /// Selection query against Azure AD / MS Graph / Kusto: search mode, filters, subscription, Graph request and how keys and display texts are built.
    /// </summary>
    public class QueryAz : SelectionQuery {
        #region Class Entity
        /// <summary>
        /// The enum-typed fields keep their enum types here, although the schema registers each of
        /// them as Int32.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected AzSearchOptions OptAzSearch_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool OptAzFltNested_PROP; 
        /// <summary>
        /// The three directory filter fields default to named members rather than to the zero value
        /// used by the other three enums.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected DirFltGroupProps OptAzFltGroupProp_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected DirFltUserProps OptAzFltUserProp_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected DirFltElemTypes OptAzFltElemType_PROP; 
        /// <summary>
        /// The string fields that follow start as "", so their getters return an empty string, not
        /// null, until a value is set.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptAzFltProperty_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptAzFltValue_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptAzFltOData_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptAzFltKusto_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptAzFltKustoCluster_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptAzSubscriptionID_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptAzMSGraphRequestBody_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptAzMSGraphRequestUri_PROP; 
        /// <summary>
        /// AzKeyOptions, together with the two key strings after it, is held as plain state here;
        /// none of the shown code reads them together.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected AzKeyOptions OptAzKey_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptAzCustomKey_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptAzKeyJsonProps_PROP; 
        /// <summary>
        /// AzDisplayOptions and the display string after it are stored independently, like the key
        /// options above.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected AzDisplayOptions OptAzDisplay_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OptAzCustomDisplay_PROP; 

        /// <summary>
        /// Runs the SelectionQuery constructor first and then assigns every field, so each of the
        /// eighteen options has a defined starting value.
        /// </summary>
        public QueryAz() : base(){
            // A cast from 0 gives the enum's zero value whether or not the enum declares a member
            // with that value; AzKeyOptions and AzDisplayOptions use the same cast below.
            this.OptAzSearch_PROP = ((AzSearchOptions)(0)); 
            this.OptAzFltNested_PROP = false; 
            // fltAll and fltElemAll give the directory filters their starting values.
            this.OptAzFltGroupProp_PROP = DirFltGroupProps.fltAll; 
            this.OptAzFltUserProp_PROP = DirFltUserProps.fltAll; 
            this.OptAzFltElemType_PROP = DirFltElemTypes.fltElemAll; 
            this.OptAzFltProperty_PROP = ""; 
            this.OptAzFltValue_PROP = ""; 
            this.OptAzFltOData_PROP = ""; 
            this.OptAzFltKusto_PROP = ""; 
            this.OptAzFltKustoCluster_PROP = ""; 
            this.OptAzSubscriptionID_PROP = ""; 
            this.OptAzMSGraphRequestBody_PROP = ""; 
            this.OptAzMSGraphRequestUri_PROP = ""; 
            this.OptAzKey_PROP = ((AzKeyOptions)(0)); 
            this.OptAzCustomKey_PROP = ""; 
            this.OptAzKeyJsonProps_PROP = ""; 
            this.OptAzDisplay_PROP = ((AzDisplayOptions)(0)); 
            this.OptAzCustomDisplay_PROP = ""; 
        }
        /// <summary>
        /// Passed to the EntitySchema constructor as the factory for new instances.
        /// </summary>
        internal static QueryAz CreateEntity(){ return new QueryAz(); }

        /// <summary>
        /// Every setter here follows the same pattern: an equal value returns before SetData, and a
        /// different value is passed to SetData. Setting OptAzSearch to its current value therefore
        /// triggers nothing.
        /// </summary>
        public virtual AzSearchOptions OptAzSearch { get { return OptAzSearch_PROP; } set { if(OptAzSearch_PROP == value){ return; } SchemaProperties.OptAzSearch.SetData(this, value); }}
        /// <summary>
        /// On a fresh instance, setting false returns at once because the field already starts
        /// false.
        /// </summary>
        public virtual bool OptAzFltNested { get { return OptAzFltNested_PROP; } set { if(OptAzFltNested_PROP == value){ return; } SchemaProperties.OptAzFltNested.SetData(this, value); }}
        public virtual DirFltGroupProps OptAzFltGroupProp { get { return OptAzFltGroupProp_PROP; } set { if(OptAzFltGroupProp_PROP == value){ return; } SchemaProperties.OptAzFltGroupProp.SetData(this, value); }}
        public virtual DirFltUserProps OptAzFltUserProp { get { return OptAzFltUserProp_PROP; } set { if(OptAzFltUserProp_PROP == value){ return; } SchemaProperties.OptAzFltUserProp.SetData(this, value); }}
        public virtual DirFltElemTypes OptAzFltElemType { get { return OptAzFltElemType_PROP; } set { if(OptAzFltElemType_PROP == value){ return; } SchemaProperties.OptAzFltElemType.SetData(this, value); }}
        /// <summary>
        /// For strings, == compares values, so "" to "" is skipped but "" to null counts as a
        /// change and reaches SetData.
        /// </summary>
        public virtual string OptAzFltProperty { get { return OptAzFltProperty_PROP; } set { if(OptAzFltProperty_PROP == value){ return; } SchemaProperties.OptAzFltProperty.SetData(this, value); }}
        public virtual string OptAzFltValue { get { return OptAzFltValue_PROP; } set { if(OptAzFltValue_PROP == value){ return; } SchemaProperties.OptAzFltValue.SetData(this, value); }}
        public virtual string OptAzFltOData { get { return OptAzFltOData_PROP; } set { if(OptAzFltOData_PROP == value){ return; } SchemaProperties.OptAzFltOData.SetData(this, value); }}
        public virtual string OptAzFltKusto { get { return OptAzFltKusto_PROP; } set { if(OptAzFltKusto_PROP == value){ return; } SchemaProperties.OptAzFltKusto.SetData(this, value); }}
        public virtual string OptAzFltKustoCluster { get { return OptAzFltKustoCluster_PROP; } set { if(OptAzFltKustoCluster_PROP == value){ return; } SchemaProperties.OptAzFltKustoCluster.SetData(this, value); }}
        public virtual string OptAzSubscriptionID { get { return OptAzSubscriptionID_PROP; } set { if(OptAzSubscriptionID_PROP == value){ return; } SchemaProperties.OptAzSubscriptionID.SetData(this, value); }}
        public virtual string OptAzMSGraphRequestBody { get { return OptAzMSGraphRequestBody_PROP; } set { if(OptAzMSGraphRequestBody_PROP == value){ return; } SchemaProperties.OptAzMSGraphRequestBody.SetData(this, value); }}
        public virtual string OptAzMSGraphRequestUri { get { return OptAzMSGraphRequestUri_PROP; } set { if(OptAzMSGraphRequestUri_PROP == value){ return; } SchemaProperties.OptAzMSGraphRequestUri.SetData(this, value); }}
        /// <summary>
        /// The enum comparison uses the numeric values, so two names sharing one value count as
        /// equal and the set is skipped.
        /// </summary>
        public virtual AzKeyOptions OptAzKey { get { return OptAzKey_PROP; } set { if(OptAzKey_PROP == value){ return; } SchemaProperties.OptAzKey.SetData(this, value); }}
        public virtual string OptAzCustomKey { get { return OptAzCustomKey_PROP; } set { if(OptAzCustomKey_PROP == value){ return; } SchemaProperties.OptAzCustomKey.SetData(this, value); }}
        public virtual string OptAzKeyJsonProps { get { return OptAzKeyJsonProps_PROP; } set { if(OptAzKeyJsonProps_PROP == value){ return; } SchemaProperties.OptAzKeyJsonProps.SetData(this, value); }}
        public virtual AzDisplayOptions OptAzDisplay { get { return OptAzDisplay_PROP; } set { if(OptAzDisplay_PROP == value){ return; } SchemaProperties.OptAzDisplay.SetData(this, value); }}
        public virtual string OptAzCustomDisplay { get { return OptAzCustomDisplay_PROP; } set { if(OptAzCustomDisplay_PROP == value){ return; } SchemaProperties.OptAzCustomDisplay.SetData(this, value); }}
        #endregion

        #region Class EntitySchema Definition
        /// <summary>
        /// Called from the static constructor with partial true and from Schema with false. The
        /// Partial check keeps the finishing block from running once the schema no longer reports
        /// Partial.
        /// </summary>
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(QueryAz), CreateEntity, "queryaz", "QueryAz"); }
            if(!partial && RawSchema.Partial) {
                // The properties below are added to the definition returned by FinishSchema, which
                // is given SelectionQuery.Schema as the base.
                EntitySchema myBaseSchemaDef = RawSchema.FinishSchema(SelectionQuery.Schema);
                // Enum options are registered with Int32 as their data type, not with their enum
                // types; OptAzFltGroupProp, OptAzFltUserProp, OptAzFltElemType, OptAzKey and
                // OptAzDisplay follow this too.
                SchemaProperties.OptAzSearch = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptAzSearch");
                // The bool option is registered with its own type.
                SchemaProperties.OptAzFltNested = myBaseSchemaDef.AddDataProperty(typeof(bool), "OptAzFltNested");
                SchemaProperties.OptAzFltGroupProp = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptAzFltGroupProp");
                SchemaProperties.OptAzFltUserProp = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptAzFltUserProp");
                SchemaProperties.OptAzFltElemType = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptAzFltElemType");
                // String options are registered as typeof(string), matching their fields.
                SchemaProperties.OptAzFltProperty = myBaseSchemaDef.AddDataProperty(typeof(string), "OptAzFltProperty");
                SchemaProperties.OptAzFltValue = myBaseSchemaDef.AddDataProperty(typeof(string), "OptAzFltValue");
                SchemaProperties.OptAzFltOData = myBaseSchemaDef.AddDataProperty(typeof(string), "OptAzFltOData");
                SchemaProperties.OptAzFltKusto = myBaseSchemaDef.AddDataProperty(typeof(string), "OptAzFltKusto");
                SchemaProperties.OptAzFltKustoCluster = myBaseSchemaDef.AddDataProperty(typeof(string), "OptAzFltKustoCluster");
                SchemaProperties.OptAzSubscriptionID = myBaseSchemaDef.AddDataProperty(typeof(string), "OptAzSubscriptionID");
                SchemaProperties.OptAzMSGraphRequestBody = myBaseSchemaDef.AddDataProperty(typeof(string), "OptAzMSGraphRequestBody");
                SchemaProperties.OptAzMSGraphRequestUri = myBaseSchemaDef.AddDataProperty(typeof(string), "OptAzMSGraphRequestUri");
                // Registered as Int32 like the other enum options.
                SchemaProperties.OptAzKey = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptAzKey");
                SchemaProperties.OptAzCustomKey = myBaseSchemaDef.AddDataProperty(typeof(string), "OptAzCustomKey");
                SchemaProperties.OptAzKeyJsonProps = myBaseSchemaDef.AddDataProperty(typeof(string), "OptAzKeyJsonProps");
                SchemaProperties.OptAzDisplay = myBaseSchemaDef.AddDataProperty(typeof(Int32), "OptAzDisplay");
                // Adds the last of the eighteen properties; each SchemaProperties field is now
                // assigned.
                SchemaProperties.OptAzCustomDisplay = myBaseSchemaDef.AddDataProperty(typeof(string), "OptAzCustomDisplay");
            }
        }

        /// <summary>
        /// Derives from SelectionQuery.SchemaProperties, so the base descriptors are reachable
        /// through this nested class as well. Each field declared here stays null until the
        /// finishing block above assigns it.
        /// </summary>
        public class SchemaProperties : SelectionQuery.SchemaProperties { 
            public static SchemaDataProperty OptAzSearch;
            public static SchemaDataProperty OptAzFltNested;
            public static SchemaDataProperty OptAzFltGroupProp;
            public static SchemaDataProperty OptAzFltUserProp;
            public static SchemaDataProperty OptAzFltElemType;
            public static SchemaDataProperty OptAzFltProperty;
            public static SchemaDataProperty OptAzFltValue;
            public static SchemaDataProperty OptAzFltOData;
            public static SchemaDataProperty OptAzFltKusto;
            public static SchemaDataProperty OptAzFltKustoCluster;
            public static SchemaDataProperty OptAzSubscriptionID;
            public static SchemaDataProperty OptAzMSGraphRequestBody;
            public static SchemaDataProperty OptAzMSGraphRequestUri;
            public static SchemaDataProperty OptAzKey;
            public static SchemaDataProperty OptAzCustomKey;
            public static SchemaDataProperty OptAzKeyJsonProps;
            public static SchemaDataProperty OptAzDisplay;
            public static SchemaDataProperty OptAzCustomDisplay;
        }

        /// <summary>
        /// Uses the default partial true, so loading the type creates the raw schema without
        /// finishing it.
        /// </summary>
        static QueryAz(){ QueryAz.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; } // Must happen before initialization of inheriting classes!!

        /// <summary>
        /// Every read calls InitializeSchema(false); once finishing has run, that call only checks
        /// RawSchema and Partial before RawSchema is returned.
        /// </summary>
        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        /// <summary>
        /// Overrides the base member so that a SelectionQuery-typed reference to this object
        /// reaches QueryAz's schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        /// <summary>
        /// Non-virtual access to the same schema as Schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }

        #endregion
    }
}
