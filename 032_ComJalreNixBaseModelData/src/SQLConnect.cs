/*
 * Entity holding a connection string plus an optional link to a UserCredentials record. Each
 * setter ignores an unchanged value and otherwise calls SetData on the matching static schema
 * descriptor. The credential link is kept as an ID, which Navigate1 turns back into an object on
 * read. The static constructor creates only a bare RawSchema. The first read of Schema finishes it
 * on top of IConnectCred's schema and registers both properties, which is also when the
 * SchemaProperties descriptors used by the setters get their values.
 */
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData
{
    public class SQLConnect : IConnectCred
    {
        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected string ConnectionString_PROP;

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected long MyUserCredential_ID_PROP;

        public SQLConnect() : base()
        {
            this.ConnectionString_PROP = "";
            this.MyUserCredential_ID_PROP = 0L;
        }

        /// <summary>
        /// These static descriptors are assigned only in the completion branch of InitializeSchema,
        /// so they stay null until Schema has been read once.
        /// </summary>
        public class SchemaProperties : IConnectCred.SchemaProperties
        {
            public static SchemaDataProperty ConnectionString;
            public static SchemaNavLProperty MyUserCredential;
        }

        internal static SQLConnect CreateEntity()
        {
            return new SQLConnect();
        }

        #region Get-Set-Properties
        public virtual string ConnectionString
        {
            get
            {
                return this.ConnectionString_PROP;
            }
            set
            {
                // This early return means SetData runs only for a real change; string == compares
                // contents, not references.
                if (this.ConnectionString_PROP == value) return;
                SchemaProperties.ConnectionString.SetData(this, value);
            }
        }

        public virtual UserCredentials MyUserCredential
        {
            get
            {
                return (GetMyUserCredential());
            }

            set
            {
                SetMyUserCredential (value);
            }
        }

        public virtual UserCredentials GetMyUserCredential()
        {
            // Navigate1 follows the MyUserCredential navigation property from the stored ID to a
            // UserCredentials instance. The overridable filter hook then sees the result; the base
            // version returns it unchanged.
            UserCredentials result = Navigate1<UserCredentials>(UserCredentials.Schema, SchemaProperties.MyUserCredential);
            result = FilterGetMyUserCredential (result);
            return result;
        }

        protected virtual UserCredentials FilterGetMyUserCredential (UserCredentials result)
        {
            return result;
        }

        public virtual void SetMyUserCredential(UserCredentials value)
        {
            // Null maps to ID 0, the constructor's default, so 0 means no linked credential. A
            // credential with ID 42 sets MyUserCredential_ID to 42, and that setter skips SetData
            // if the ID is already 42.
            this.MyUserCredential_ID = value == null ? 0L : value.ID;
        }

        public virtual long MyUserCredential_ID
        {
            get
            {
                return this.MyUserCredential_ID_PROP;
            }

            set
            {
                if (this.MyUserCredential_ID_PROP == value) return;
                SchemaProperties.MyUserCredential.SetData(this, value);
            }
        }
        #endregion

        /// <summary>
        /// Initializes the entity schema.
        /// </summary>
        /// <param name="partial">If false, the schema initialization is completed (only when not yet invoked).</param>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
                RawSchema = new EntitySchema(typeof(SQLConnect), CreateEntity, "sqlconnect", "SQLConnect");
            // From the static constructor, partial is true and only the bare schema exists.
            // Completion runs on a Schema read, and only while RawSchema.Partial is still set.
            if (partial || !RawSchema.Partial) return;

            var entity = RawSchema.FinishSchema(Base.ModelData.IConnectCred.Schema);

            SchemaProperties.ConnectionString = entity.AddDataProperty(typeof (string), "ConnectionString");
            // The target is UserCredentials.RawSchema rather than Schema, so registering this link
            // does not force the other schema to complete. The link is bound to the
            // MyUserCredential_ID_PROP field by name.
            SchemaProperties.MyUserCredential = entity.AddNavLProperty("MyUserCredential", ModelData.UserCredentials.RawSchema, "MyUserCredential_ID_PROP");
        }

        /// <summary>
        /// Static constructor
        /// </summary>
        static SQLConnect()
        {
            InitializeSchema ();
        }

        /// <summary>
        /// The entity's schema (possibly only partially initialized).
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// The entity's schema (complete).
        /// </summary>
        public static EntitySchema Schema { get { InitializeSchema (false); return RawSchema;} }

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } }

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema { get { return Schema; } }

        #region Custom Code Section

        public override string RT_DisplayValue
        {
            // With a linked credential the getter navigates twice; without one it falls back to
            // the inherited CredUser value.
            get  { return (MyUserCredential != null) ? MyUserCredential.DisplayName : CredUser; }
        }
#endregion

    }
}
