/*
 * Holds fifteen settings for a directory selection query: six enum values, one bool and eight
 * strings, on an entity derived from SelectionQuery. Each public property returns its protected
 * backing field. Each setter skips a value equal to the current one and otherwise passes it to the
 * matching SchemaDataProperty in the nested SchemaProperties class. Those descriptors are assigned
 * only in InitializeSchema's non-partial branch, which the static Schema getter reaches; the
 * static constructor only creates the raw EntitySchema. Setters therefore depend on Schema having
 * been read before a changed value is assigned.
 */
using System.Diagnostics;

using Com.JalreNix.UI.ClientModel;
using Com.JalreNix.Util.Entities.Framework;


namespace Com.JalreNix.UI.ClientModel
{
    public class QueryDir : SelectionQuery
    {
        #region Fields

        // Here we store the actual member values that represent the entity's state.
        // These are regular fields+properties.

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DirSearchOptions OptDirSearch_PROP;
        /// <summary>
        /// Each backing field is hidden from debugger variable windows by DebuggerBrowsable(Never),
        /// so a debugger shows the public property of the same name instead. The properties read
        /// these fields directly.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool OptDirFltNested_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DirFltGroupProps OptDirFltGroupProp_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DirFltUserProps OptDirFltUserProp_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DirFltElemTypes OptDirFltElemType_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptDirFltAttribute_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptDirFltValue_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptDirFltLdap_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DirKeyOptions OptDirKey_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptDirCustomKey_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptDirKeyJsonProps_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DirDisplayOptions OptDirDisplay_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptDirCustomDisplay_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OptDirDomain_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ValDirScope_PROP;

        /// <summary>
        /// Starts every setting at its default: search dirOptBaseOUs, the three filter enums at
        /// fltAll or fltElemAll, nested off, key dirKeyGUID and display dirDispEqukey. Every string
        /// starts empty rather than null. The fields are written directly, so construction makes no
        /// SetData call and does not need the schema descriptors to be assigned yet.
        /// </summary>
        public QueryDir() : base()
        {
            OptDirSearch_PROP = DirSearchOptions.dirOptBaseOUs;
            OptDirFltNested_PROP = (bool) false;
            OptDirFltGroupProp_PROP = DirFltGroupProps.fltAll;
            OptDirFltUserProp_PROP = DirFltUserProps.fltAll;
            OptDirFltElemType_PROP = DirFltElemTypes.fltElemAll;
            OptDirFltAttribute_PROP = "";
            OptDirFltValue_PROP = "";
            OptDirFltLdap_PROP = "";
            OptDirKey_PROP = DirKeyOptions.dirKeyGUID;
            OptDirCustomKey_PROP = "";
            OptDirKeyJsonProps_PROP = "";
            OptDirDisplay_PROP = DirDisplayOptions.dirDispEqukey;
            OptDirCustomDisplay_PROP = "";
            OptDirDomain_PROP = "";
            ValDirScope_PROP = "";
        } // .ctor

        #endregion

        #region Construction and initialization

        /// <summary>
        /// Parameterless creator that InitializeSchema passes to the EntitySchema constructor. The
        /// new modifier declares it as hiding an inherited static member of the same name.
        /// </summary>
        internal static new QueryDir CreateEntity()
        {
            return new QueryDir();
        }

        #endregion

        #region Data properties

        /// <summary>
        /// The getter returns the backing field. The setter compares first, so assigning
        /// dirOptBaseOUs to a fresh instance returns without calling SetData. Only a different
        /// value is handed to the OptDirSearch descriptor together with this instance. The setter
        /// never writes OptDirSearch_PROP itself, and every other property in this region follows
        /// the same shape.
        /// </summary>
        public DirSearchOptions OptDirSearch 
        { 
            get { return OptDirSearch_PROP; }
            set 
            {
                if (OptDirSearch_PROP == value)
                    return;
                
                SchemaProperties.OptDirSearch.SetData(this, value);
            }
        }


        public bool OptDirFltNested 
        { 
            get { return OptDirFltNested_PROP; }
            set 
            {
                if (OptDirFltNested_PROP == value)
                    return;
                
                SchemaProperties.OptDirFltNested.SetData(this, value);
            }
        }


        public DirFltGroupProps OptDirFltGroupProp 
        { 
            get { return OptDirFltGroupProp_PROP; }
            set 
            {
                if (OptDirFltGroupProp_PROP == value)
                    return;
                
                SchemaProperties.OptDirFltGroupProp.SetData(this, value);
            }
        }


        public DirFltUserProps OptDirFltUserProp 
        { 
            get { return OptDirFltUserProp_PROP; }
            set 
            {
                if (OptDirFltUserProp_PROP == value)
                    return;
                
                SchemaProperties.OptDirFltUserProp.SetData(this, value);
            }
        }


        public DirFltElemTypes OptDirFltElemType 
        { 
            get { return OptDirFltElemType_PROP; }
            set 
            {
                if (OptDirFltElemType_PROP == value)
                    return;
                
                SchemaProperties.OptDirFltElemType.SetData(this, value);
            }
        }


        /// <summary>
        /// String == compares contents ordinally, so assigning an equal string does nothing. Null
        /// is not equal to the initial empty string, so assigning null does reach SetData.
        /// </summary>
        public string OptDirFltAttribute 
        { 
            get { return OptDirFltAttribute_PROP; }
            set 
            {
                if (OptDirFltAttribute_PROP == value)
                    return;
                
                SchemaProperties.OptDirFltAttribute.SetData(this, value);
            }
        }


        public string OptDirFltValue 
        { 
            get { return OptDirFltValue_PROP; }
            set 
            {
                if (OptDirFltValue_PROP == value)
                    return;
                
                SchemaProperties.OptDirFltValue.SetData(this, value);
            }
        }


        public string OptDirFltLdap 
        { 
            get { return OptDirFltLdap_PROP; }
            set 
            {
                if (OptDirFltLdap_PROP == value)
                    return;
                
                SchemaProperties.OptDirFltLdap.SetData(this, value);
            }
        }


        public DirKeyOptions OptDirKey 
        { 
            get { return OptDirKey_PROP; }
            set 
            {
                if (OptDirKey_PROP == value)
                    return;
                
                SchemaProperties.OptDirKey.SetData(this, value);
            }
        }


        public string OptDirCustomKey 
        { 
            get { return OptDirCustomKey_PROP; }
            set 
            {
                if (OptDirCustomKey_PROP == value)
                    return;
                
                SchemaProperties.OptDirCustomKey.SetData(this, value);
            }
        }


        public string OptDirKeyJsonProps 
        { 
            get { return OptDirKeyJsonProps_PROP; }
            set 
            {
                if (OptDirKeyJsonProps_PROP == value)
                    return;
                
                SchemaProperties.OptDirKeyJsonProps.SetData(this, value);
            }
        }


        public DirDisplayOptions OptDirDisplay 
        { 
            get { return OptDirDisplay_PROP; }
            set 
            {
                if (OptDirDisplay_PROP == value)
                    return;
                
                SchemaProperties.OptDirDisplay.SetData(this, value);
            }
        }


        public string OptDirCustomDisplay 
        { 
            get { return OptDirCustomDisplay_PROP; }
            set 
            {
                if (OptDirCustomDisplay_PROP == value)
                    return;
                
                SchemaProperties.OptDirCustomDisplay.SetData(this, value);
            }
        }


        public string OptDirDomain 
        { 
            get { return OptDirDomain_PROP; }
            set 
            {
                if (OptDirDomain_PROP == value)
                    return;
                
                SchemaProperties.OptDirDomain.SetData(this, value);
            }
        }


        public string ValDirScope 
        { 
            get { return ValDirScope_PROP; }
            set 
            {
                if (ValDirScope_PROP == value)
                    return;
                
                SchemaProperties.ValDirScope.SetData(this, value);
            }
        }


        #endregion


        #region Schema

        /// <summary>
        /// Holds the schema whether or not it has been finished, and only InitializeSchema assigns
        /// it. Code in this assembly can read it directly, while Schema finishes it before
        /// returning it.
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Every read calls InitializeSchema(false), so the first read while RawSchema reports
        /// Partial finishes the schema and assigns the descriptors; later reads repeat only the
        /// null and Partial checks. The new modifier hides the parent's static Schema, which still
        /// returns the parent's own schema.
        /// </summary>
        public static new EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Code holding a base-typed reference gets QueryDir's finished schema through this
        /// override, whereas the static Schema binds to the type named at compile time.
        /// StaticSchema returns the same object.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema  { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema  { get { return Schema; } }


        /// <summary>
        /// Because this class derives from the parent's SchemaProperties, the parent's descriptors
        /// can also be reached through QueryDir.SchemaProperties. Each field declared here stays
        /// null until InitializeSchema's non-partial branch assigns it.
        /// </summary>
        public new class SchemaProperties : SelectionQuery.SchemaProperties
        {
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
        } // class SchemaProperties


        /// <summary>
        /// Works in two stages. The default partial call, from the static constructor, only creates
        /// RawSchema, and the null check keeps it from being replaced. A call with partial false,
        /// from Schema, also finishes the schema against the parent's schema and registers the
        /// fifteen data properties, but only while RawSchema.Partial is true.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(
                    typeof(QueryDir),
                    QueryDir.CreateEntity,
                    "querydir",
                    "QueryDir");
            }

            if ((!partial) && RawSchema.Partial)
            {
                // SelectionQuery.Schema is evaluated as the argument, so the parent's Schema
                // getter runs before any property of this type is added. The additions go to the
                // schema that FinishSchema returns.
                EntitySchema schema = RawSchema.FinishSchema(SelectionQuery.Schema);

                // The six enum-typed settings are registered with typeof(int) rather than their
                // enum types, while the bool and string settings use their own types. The
                // registration order matches the order in which the properties are declared.
                SchemaProperties.OptDirSearch = schema.AddDataProperty(typeof(int), nameof(OptDirSearch));
                SchemaProperties.OptDirFltNested = schema.AddDataProperty(typeof(bool), nameof(OptDirFltNested));
                SchemaProperties.OptDirFltGroupProp = schema.AddDataProperty(typeof(int), nameof(OptDirFltGroupProp));
                SchemaProperties.OptDirFltUserProp = schema.AddDataProperty(typeof(int), nameof(OptDirFltUserProp));
                SchemaProperties.OptDirFltElemType = schema.AddDataProperty(typeof(int), nameof(OptDirFltElemType));
                SchemaProperties.OptDirFltAttribute = schema.AddDataProperty(typeof(string), nameof(OptDirFltAttribute));
                SchemaProperties.OptDirFltValue = schema.AddDataProperty(typeof(string), nameof(OptDirFltValue));
                SchemaProperties.OptDirFltLdap = schema.AddDataProperty(typeof(string), nameof(OptDirFltLdap));
                SchemaProperties.OptDirKey = schema.AddDataProperty(typeof(int), nameof(OptDirKey));
                SchemaProperties.OptDirCustomKey = schema.AddDataProperty(typeof(string), nameof(OptDirCustomKey));
                SchemaProperties.OptDirKeyJsonProps = schema.AddDataProperty(typeof(string), nameof(OptDirKeyJsonProps));
                SchemaProperties.OptDirDisplay = schema.AddDataProperty(typeof(int), nameof(OptDirDisplay));
                SchemaProperties.OptDirCustomDisplay = schema.AddDataProperty(typeof(string), nameof(OptDirCustomDisplay));
                SchemaProperties.OptDirDomain = schema.AddDataProperty(typeof(string), nameof(OptDirDomain));
                SchemaProperties.ValDirScope = schema.AddDataProperty(typeof(string), nameof(ValDirScope));
            } // if
        } // InitializeSchema()

        /// <summary>
        /// Runs before the type is first used and only creates the raw schema, because
        /// InitializeSchema defaults to partial; SchemaProperties stays unassigned.
        /// </summary>
        static QueryDir()
        {
            InitializeSchema();

        } // .cctor

        #endregion


    } // class QueryDir
}
