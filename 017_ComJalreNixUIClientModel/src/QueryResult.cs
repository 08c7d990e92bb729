/*
 * Carries the outcome of a query as a BaseEntity: a count, key and display set strings, flags for
 * more results and for an error, an error message and a report string. Properties read protected
 * backing fields. Setters skip equal values and otherwise pass the value to a SchemaDataProperty
 * descriptor. Those descriptors are assigned only when the static Schema getter finishes the
 * schema against BaseEntity's schema.
 */
using System.Diagnostics;

using Com.JalreNix.UI.ClientModel;
using Com.JalreNix.Util.Entities.Framework;


namespace Com.JalreNix.UI.ClientModel
{
    public class QueryResult : BaseEntity
    {
        #region Fields

        // Here we store the actual member values that represent the entity's state.
        // These are regular fields+properties.

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int Count_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string KeySet_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string DisplaySet_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool HasMore_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool HasError_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ErrorMsg_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string InteractiveReport_PROP;

        /// <summary>
        /// A fresh result reads as empty and without error: Count 0, both flags false and every
        /// string empty rather than null. The fields are written directly, so construction touches
        /// no descriptor.
        /// </summary>
        public QueryResult() : base()
        {
            Count_PROP = (int) 0;
            KeySet_PROP = "";
            DisplaySet_PROP = "";
            HasMore_PROP = (bool) false;
            HasError_PROP = (bool) false;
            ErrorMsg_PROP = "";
            InteractiveReport_PROP = "";
        } // .ctor

        #endregion

        #region Construction and initialization

        internal static QueryResult CreateEntity()
        {
            return new QueryResult();
        }

        #endregion

        #region Data properties

        /// <summary>
        /// On a new instance, Count = 0 returns at the equality check, while Count = 5 goes to
        /// SetData. The setter does not write Count_PROP itself, so the getter reports 5 only once
        /// SetData has written the field. The other six properties behave the same way.
        /// </summary>
        public int Count 
        { 
            get { return Count_PROP; }
            set 
            {
                if (Count_PROP == value)
                    return;
                
                SchemaProperties.Count.SetData(this, value);
            }
        }


        public string KeySet 
        { 
            get { return KeySet_PROP; }
            set 
            {
                if (KeySet_PROP == value)
                    return;
                
                SchemaProperties.KeySet.SetData(this, value);
            }
        }


        public string DisplaySet 
        { 
            get { return DisplaySet_PROP; }
            set 
            {
                if (DisplaySet_PROP == value)
                    return;
                
                SchemaProperties.DisplaySet.SetData(this, value);
            }
        }


        public bool HasMore 
        { 
            get { return HasMore_PROP; }
            set 
            {
                if (HasMore_PROP == value)
                    return;
                
                SchemaProperties.HasMore.SetData(this, value);
            }
        }


        public bool HasError 
        { 
            get { return HasError_PROP; }
            set 
            {
                if (HasError_PROP == value)
                    return;
                
                SchemaProperties.HasError.SetData(this, value);
            }
        }


        /// <summary>
        /// An equal string returns early, but null differs from the initial empty string and is
        /// passed on to SetData.
        /// </summary>
        public string ErrorMsg 
        { 
            get { return ErrorMsg_PROP; }
            set 
            {
                if (ErrorMsg_PROP == value)
                    return;
                
                SchemaProperties.ErrorMsg.SetData(this, value);
            }
        }


        public string InteractiveReport 
        { 
            get { return InteractiveReport_PROP; }
            set 
            {
                if (InteractiveReport_PROP == value)
                    return;
                
                SchemaProperties.InteractiveReport.SetData(this, value);
            }
        }


        #endregion


        #region Schema

        /// <summary>
        /// Assigned only by InitializeSchema. It can be read before the schema is finished, whereas
        /// Schema completes it first.
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Every read runs InitializeSchema(false), so callers get the finished schema and the
        /// descriptors are assigned. The new modifier hides BaseEntity.Schema.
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
        /// Code holding a BaseEntity reference reaches QueryResult's schema through this override.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema  { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema  { get { return Schema; } }


        /// <summary>
        /// Inherits the base descriptor holder, so base descriptors are reachable through this name
        /// too. The seven fields here stay null until the schema is finished.
        /// </summary>
        public new class SchemaProperties : BaseEntity.SchemaProperties
        {
            public static SchemaDataProperty Count;
            public static SchemaDataProperty KeySet;
            public static SchemaDataProperty DisplaySet;
            public static SchemaDataProperty HasMore;
            public static SchemaDataProperty HasError;
            public static SchemaDataProperty ErrorMsg;
            public static SchemaDataProperty InteractiveReport;
        } // class SchemaProperties


        /// <summary>
        /// The static constructor's partial call only creates RawSchema, and the null check keeps
        /// it from being replaced. The Schema getter's call with partial false finishes it against
        /// BaseEntity.Schema and registers the seven properties, but only while RawSchema.Partial
        /// is true.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(
                    typeof(QueryResult),
                    QueryResult.CreateEntity,
                    "queryresult",
                    "QueryResult");
            }

            if ((!partial) && RawSchema.Partial)
            {
                EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);

                // Each property is registered with the same CLR type it has in this class. The
                // results are stored in the descriptor fields that the setters use.
                SchemaProperties.Count = schema.AddDataProperty(typeof(int), nameof(Count));
                SchemaProperties.KeySet = schema.AddDataProperty(typeof(string), nameof(KeySet));
                SchemaProperties.DisplaySet = schema.AddDataProperty(typeof(string), nameof(DisplaySet));
                SchemaProperties.HasMore = schema.AddDataProperty(typeof(bool), nameof(HasMore));
                SchemaProperties.HasError = schema.AddDataProperty(typeof(bool), nameof(HasError));
                SchemaProperties.ErrorMsg = schema.AddDataProperty(typeof(string), nameof(ErrorMsg));
                SchemaProperties.InteractiveReport = schema.AddDataProperty(typeof(string), nameof(InteractiveReport));
            } // if
        } // InitializeSchema()

        /// <summary>
        /// Creates only the raw schema, because InitializeSchema defaults to partial.
        /// </summary>
        static QueryResult()
        {
            InitializeSchema();

        } // .cctor

        #endregion


    } // class QueryResult
}
