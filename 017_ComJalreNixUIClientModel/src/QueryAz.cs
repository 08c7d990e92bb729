/*
 * Holds eighteen query options for an entity derived from SelectionQuery: six enum-typed choices,
 * one flag and eleven strings. Each option has a protected backing field that its property getter
 * returns, while its setter forwards only a changed value to the matching static
 * SchemaDataProperty through SetData. The static constructor creates a partial EntitySchema. The
 * first read of Schema finishes it against SelectionQuery.Schema and registers all eighteen
 * properties, storing the six enum-typed ones as int. Until that read, this class has not assigned
 * the SchemaProperties fields that the setters depend on.
 */
using Com.JalreNix.Util.Entities.Framework;
using System.Diagnostics;

namespace Com.JalreNix.UI.ClientModel {
    public class QueryAz : SelectionQuery {

        /// <summary>
        /// All eighteen backing fields are hidden from debugger variable windows, so a debugger
        /// lists the properties instead.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected AzSearchOptions OptAzSearch_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool OptAzFltNested_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DirFltGroupProps OptAzFltGroupProp_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DirFltUserProps OptAzFltUserProp_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DirFltElemTypes OptAzFltElemType_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptAzFltProperty_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptAzFltValue_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptAzFltOData_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptAzFltKusto_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptAzFltKustoCluster_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptAzSubscriptionID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptAzMSGraphRequestBody_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptAzMSGraphRequestUri_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected AzKeyOptions OptAzKey_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptAzCustomKey_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptAzKeyJsonProps_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected AzDisplayOptions OptAzDisplay_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptAzCustomDisplay_PROP;
        /// <summary>
        /// Search, key and display options start from a cast of 0, which is a legal enum value in
        /// C# whether or not a named member has it. The three filter enums start at fltAll and
        /// fltElemAll.
        /// </summary>
        public QueryAz() {
            this.OptAzSearch_PROP = ((AzSearchOptions)(0));
            this.OptAzFltNested_PROP = false;
            this.OptAzFltGroupProp_PROP = DirFltGroupProps.fltAll;
            this.OptAzFltUserProp_PROP = DirFltUserProps.fltAll;
            this.OptAzFltElemType_PROP = DirFltElemTypes.fltElemAll;
            // All eleven strings start empty, not null, so a fresh query returns empty strings
            // from these getters.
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
        /// Factory passed to EntitySchema as its CreationDelegate, which lets the schema create new
        /// QueryAz instances.
        /// </summary>
        internal static QueryAz CreateEntity() {
            return new QueryAz();
        }

        /// <summary>
        /// Like every option below, the getter only returns the field and the setter compares
        /// first. On a fresh query, assigning (AzSearchOptions)0 matches the default and makes no
        /// SetData call, while any other value is forwarded.
        /// </summary>
        public AzSearchOptions OptAzSearch {
            get {
                return this.OptAzSearch_PROP;
            }
            set {
                if ((this.OptAzSearch_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzSearch.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// Setting true on a fresh query differs from the false default and goes to SetData; this
        /// setter never writes OptAzFltNested_PROP itself.
        /// </summary>
        public bool OptAzFltNested {
            get {
                return this.OptAzFltNested_PROP;
            }
            set {
                if ((this.OptAzFltNested_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzFltNested.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// Enum values compare by their underlying value, so assigning DirFltGroupProps.fltAll to a
        /// fresh query is skipped.
        /// </summary>
        public DirFltGroupProps OptAzFltGroupProp {
            get {
                return this.OptAzFltGroupProp_PROP;
            }
            set {
                if ((this.OptAzFltGroupProp_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzFltGroupProp.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// The same rule applies to the user filter: fltAll on a fresh query makes no call, and any
        /// other value is forwarded.
        /// </summary>
        public DirFltUserProps OptAzFltUserProp {
            get {
                return this.OptAzFltUserProp_PROP;
            }
            set {
                if ((this.OptAzFltUserProp_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzFltUserProp.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// A value equal to fltElemAll on a fresh query is skipped. A changed value reaches SetData
        /// through a property registered with int as its type.
        /// </summary>
        public DirFltElemTypes OptAzFltElemType {
            get {
                return this.OptAzFltElemType_PROP;
            }
            set {
                if ((this.OptAzFltElemType_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzFltElemType.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// The string setters compare by content, so an equal string built elsewhere is skipped.
        /// Null is forwarded because it differs from the empty default.
        /// </summary>
        public string OptAzFltProperty {
            get {
                return this.OptAzFltProperty_PROP;
            }
            set {
                if ((this.OptAzFltProperty_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzFltProperty.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// Property and value are separate options with separate checks; setting one neither
        /// requires nor changes the other.
        /// </summary>
        public string OptAzFltValue {
            get {
                return this.OptAzFltValue_PROP;
            }
            set {
                if ((this.OptAzFltValue_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzFltValue.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// An empty string here matches the default and is skipped, the same as for every other
        /// string option.
        /// </summary>
        public string OptAzFltOData {
            get {
                return this.OptAzFltOData_PROP;
            }
            set {
                if ((this.OptAzFltOData_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzFltOData.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// OptAzFltKusto and OptAzFltKustoCluster are stored and set independently; nothing here
        /// requires one when the other is set.
        /// </summary>
        public string OptAzFltKusto {
            get {
                return this.OptAzFltKusto_PROP;
            }
            set {
                if ((this.OptAzFltKusto_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzFltKusto.SetData(this, value);
                }
            }
        }

        public string OptAzFltKustoCluster {
            get {
                return this.OptAzFltKustoCluster_PROP;
            }
            set {
                if ((this.OptAzFltKustoCluster_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzFltKustoCluster.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// Kept as a plain string; the setter does no format check before handing a changed value
        /// to SetData.
        /// </summary>
        public string OptAzSubscriptionID {
            get {
                return this.OptAzSubscriptionID_PROP;
            }
            set {
                if ((this.OptAzSubscriptionID_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzSubscriptionID.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// Request body and URI are separate options with separate change checks, so setting one
        /// never touches the other.
        /// </summary>
        public string OptAzMSGraphRequestBody {
            get {
                return this.OptAzMSGraphRequestBody_PROP;
            }
            set {
                if ((this.OptAzMSGraphRequestBody_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzMSGraphRequestBody.SetData(this, value);
                }
            }
        }

        public string OptAzMSGraphRequestUri {
            get {
                return this.OptAzMSGraphRequestUri_PROP;
            }
            set {
                if ((this.OptAzMSGraphRequestUri_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzMSGraphRequestUri.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// OptAzKey, OptAzCustomKey and OptAzKeyJsonProps are independent here: choosing a key
        /// option neither clears nor checks the two strings.
        /// </summary>
        public AzKeyOptions OptAzKey {
            get {
                return this.OptAzKey_PROP;
            }
            set {
                if ((this.OptAzKey_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzKey.SetData(this, value);
                }
            }
        }

        public string OptAzCustomKey {
            get {
                return this.OptAzCustomKey_PROP;
            }
            set {
                if ((this.OptAzCustomKey_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzCustomKey.SetData(this, value);
                }
            }
        }

        public string OptAzKeyJsonProps {
            get {
                return this.OptAzKeyJsonProps_PROP;
            }
            set {
                if ((this.OptAzKeyJsonProps_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzKeyJsonProps.SetData(this, value);
                }
            }
        }

        /// <summary>
        /// As with the key options, the display choice and OptAzCustomDisplay are set separately,
        /// with no check linking them.
        /// </summary>
        public AzDisplayOptions OptAzDisplay {
            get {
                return this.OptAzDisplay_PROP;
            }
            set {
                if ((this.OptAzDisplay_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzDisplay.SetData(this, value);
                }
            }
        }

        public string OptAzCustomDisplay {
            get {
                return this.OptAzCustomDisplay_PROP;
            }
            set {
                if ((this.OptAzCustomDisplay_PROP != value)) {
                    QueryAz.SchemaProperties.OptAzCustomDisplay.SetData(this, value);
                }
            }
        }

        #region Entity Schema

        /// <summary>
        /// RawSchema is created on the first call of either kind. The registration block runs only
        /// for a full request while RawSchema.Partial is true, and it reads SelectionQuery.Schema
        /// first, so the parent's Schema getter runs before any option here is added.
        /// </summary>
        private static void InitializeSchema(bool @partial = true) {
            if ((RawSchema == null)) {
                RawSchema = new EntitySchema(typeof(QueryAz), new EntitySchema.CreationDelegate(CreateEntity), "queryaz", "QueryAz");
            }
            if (!@partial && RawSchema.Partial) {
                var parentSchema = RawSchema.FinishSchema(SelectionQuery.Schema);
                // Enum-typed options are added with int as their data type, and the flag and
                // strings with their own types. Each returned SchemaDataProperty is stored in the
                // static field that the matching setter calls.
                SchemaProperties.OptAzSearch = parentSchema.AddDataProperty(typeof(int), "OptAzSearch");
                SchemaProperties.OptAzFltNested = parentSchema.AddDataProperty(typeof(bool), "OptAzFltNested");
                SchemaProperties.OptAzFltGroupProp = parentSchema.AddDataProperty(typeof(int), "OptAzFltGroupProp");
                SchemaProperties.OptAzFltUserProp = parentSchema.AddDataProperty(typeof(int), "OptAzFltUserProp");
                SchemaProperties.OptAzFltElemType = parentSchema.AddDataProperty(typeof(int), "OptAzFltElemType");
                SchemaProperties.OptAzFltProperty = parentSchema.AddDataProperty(typeof(string), "OptAzFltProperty");
                SchemaProperties.OptAzFltValue = parentSchema.AddDataProperty(typeof(string), "OptAzFltValue");
                SchemaProperties.OptAzFltOData = parentSchema.AddDataProperty(typeof(string), "OptAzFltOData");
                SchemaProperties.OptAzFltKusto = parentSchema.AddDataProperty(typeof(string), "OptAzFltKusto");
                SchemaProperties.OptAzFltKustoCluster = parentSchema.AddDataProperty(typeof(string), "OptAzFltKustoCluster");
                SchemaProperties.OptAzSubscriptionID = parentSchema.AddDataProperty(typeof(string), "OptAzSubscriptionID");
                SchemaProperties.OptAzMSGraphRequestBody = parentSchema.AddDataProperty(typeof(string), "OptAzMSGraphRequestBody");
                SchemaProperties.OptAzMSGraphRequestUri = parentSchema.AddDataProperty(typeof(string), "OptAzMSGraphRequestUri");
                SchemaProperties.OptAzKey = parentSchema.AddDataProperty(typeof(int), "OptAzKey");
                SchemaProperties.OptAzCustomKey = parentSchema.AddDataProperty(typeof(string), "OptAzCustomKey");
                SchemaProperties.OptAzKeyJsonProps = parentSchema.AddDataProperty(typeof(string), "OptAzKeyJsonProps");
                SchemaProperties.OptAzDisplay = parentSchema.AddDataProperty(typeof(int), "OptAzDisplay");
                // This is the last registration; once the block completes, this class has assigned
                // all eighteen SchemaProperties fields.
                SchemaProperties.OptAzCustomDisplay = parentSchema.AddDataProperty(typeof(string), "OptAzCustomDisplay");
            }
        }

        /// <summary>
        /// Runs before the type is first used and builds only the partial schema, so
        /// SelectionQuery.Schema is not read here.
        /// </summary>
        static QueryAz() {
            InitializeSchema(true);
        }

        internal static EntitySchema RawSchema {
            get;
            private set;
        }

        /// <summary>
        /// Hides the base nested class while deriving from it, so QueryAz.SchemaProperties reaches
        /// these eighteen fields as well as the base class's static members.
        /// </summary>
        public new class SchemaProperties : SelectionQuery.SchemaProperties {
            public SchemaProperties() {
            }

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
        /// Every read calls InitializeSchema(false) before returning RawSchema, so reading Schema
        /// is what triggers registration.
        /// </summary>
        public new static EntitySchema Schema {
            get {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Overriding makes a call through a SelectionQuery reference still return this type's full
        /// schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema {
            get {
                return Schema;
            }
        }

        /// <summary>
        /// Hides rather than overrides, so the schema returned depends on the compile-time type of
        /// the reference.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema {
            get {
                return Schema;
            }
        }

        #endregion
    }

}
