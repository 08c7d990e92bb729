namespace Com.JalreNix.UI.ClientModel
{
    using Com.JalreNix.Util.Entities.Framework;
    using System.Diagnostics;

    /// <summary>
    /// Class Target.
    /// Implements the <see cref="Com.JalreNix.UI.ClientModel.TargetConnection" />
    /// </summary>
    /// <seealso cref="Com.JalreNix.UI.ClientModel.TargetConnection" />
    public partial class Target : TargetConnection
    {
        /// <summary>
        /// The LogonBatch property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool LogonBatch_PROP;

        /// <summary>
        /// Initializes a new instance of the <see cref="Target"/> class.
        /// </summary>
        public Target()
        {
            // The backing field is set directly so a new record does not raise a change through
            // the schema.
            LogonBatch_PROP = false;
        }

        /// <summary>
        /// Creates the entity.
        /// </summary>
        /// <returns>Target.</returns>
        internal static Target CreateEntity()
        {
            return (new Target());
        }

        /// <summary>
        /// Gets or sets the logon batch.
        /// </summary>
        /// <value>The logon batch.</value>
        public bool LogonBatch
        {
            get
            {
                return LogonBatch_PROP;
            }

            set
            {
                // An unchanged value returns early, so setting the same value never reaches the
                // schema layer.
                if (LogonBatch_PROP == value)
                {
                    return;
                }

                // The change is handed to the schema property, not written to the field here; this
                // getter only reflects it once the schema layer stores the value.
                Target.SchemaProperties.LogonBatch.SetData(this, value);
            }
        }

        /// <summary>
        /// Initializes the schema.
        /// </summary>
        /// <param name="partial">if set to <c>true</c> [partial].</param>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(Target), CreateEntity, "target", "Target");
            }

            if ((!partial && RawSchema.Partial))
            {
                // The parent TargetConnection schema must finish first so the inherited properties
                // are in place before LogonBatch is added.
                SchemaProperties.LogonBatch = RawSchema.FinishSchema(TargetConnection.Schema).AddDataProperty(typeof(bool), "LogonBatch");
            }
        }

        /// <summary>
        /// Initializes static members of the <see cref="Target"/> class.
        /// </summary>
        static Target()
        {
            // Only the partial schema is built here; the LogonBatch property handle stays null
            // until Schema is read.
            InitializeSchema();
        }

        /// <summary>
        /// Gets the static schema.
        /// </summary>
        /// <value>The static schema.</value>
        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Gets the static version of the schema for this entity type.
        /// </summary>
        /// <value>The schema.</value>
        public static EntitySchema Schema
        {
            get
            {
                // Reading Schema is what fills in SchemaProperties.LogonBatch, so the setter
                // relies on it having been read before.
                InitializeSchema(partial: false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Gets the virtual version of the schema for this entity type.
        /// </summary>
        /// <value>The schema.</value>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get
            {
                return Schema;
            }
        }

        /// <summary>
        /// Gets the static version of the schema for this entity type.
        /// </summary>
        /// <value>The schema.</value>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema
        {
            get
            {
                return Schema;
            }
        }

        /// <summary>
        /// Class SchemaProperties.
        /// Implements the <see cref="Com.JalreNix.UI.ClientModel.TargetConnection.SchemaProperties" />
        /// </summary>
        /// <seealso cref="Com.JalreNix.UI.ClientModel.TargetConnection.SchemaProperties" />
        public new partial class SchemaProperties : TargetConnection.SchemaProperties
        {
            /// <summary>
            /// Gets the logon batch.
            /// </summary>
            /// <value>The logon batch.</value>
            public static SchemaDataProperty LogonBatch;

            /// <summary>
            /// Initializes a new instance of the <see cref="SchemaProperties"/> class.
            /// </summary>
            public SchemaProperties()
            {
            }
        }
    }
}
