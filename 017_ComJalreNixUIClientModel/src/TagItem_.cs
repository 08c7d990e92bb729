namespace Com.JalreNix.UI.ClientModel
{
    using Com.JalreNix.Util.Entities.Framework;
    using System.Diagnostics;

    /// <summary>
    /// Class TagItem.
    /// Implements the <see cref="Com.JalreNix.Util.Entities.Framework.BaseEntity" />
    /// </summary>
    /// <seealso cref="Com.JalreNix.Util.Entities.Framework.BaseEntity" />
    public partial class TagItem : BaseEntity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TagItem"/> class.
        /// </summary>
        public TagItem()
        {
        }

        /// <summary>
        /// Creates the entity.
        /// </summary>
        /// <returns>TagItem.</returns>
        internal static TagItem CreateEntity()
        {
            // Each call builds a fresh, empty instance; the schema keeps this method as its
            // factory for new TagItem records.
            return (new TagItem());
        }

        /// <summary>
        /// Initializes the schema.
        /// </summary>
        /// <param name="partial">if set to <c>true</c> [partial].</param>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                // The schema object is built once, on first call, and reused after; the lowercase
                // and display names are fixed here.
                RawSchema = new EntitySchema(typeof(TagItem), CreateEntity, "tagitem", "TagItem");
            }

            // Finishing runs only when a full schema is asked for and has not been finished yet,
            // so repeated calls do nothing.
            if ((!partial && RawSchema.Partial))
            {
                // Finishing links this schema to the base entity schema; TagItem adds no data
                // properties of its own.
                RawSchema.FinishSchema(BaseEntity.Schema);
            }
        }

        /// <summary>
        /// Initializes static members of the <see cref="TagItem"/> class.
        /// </summary>
        static TagItem()
        {
            // The type initializer only creates the partial schema, so no base schema is pulled in
            // while the class is still loading.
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
                // Asking for the full schema finishes it on first use, which in turn forces the
                // base schema to finish.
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
        /// Implements the <see cref="Com.JalreNix.Util.Entities.Framework.BaseEntity.SchemaProperties" />
        /// </summary>
        /// <seealso cref="Com.JalreNix.Util.Entities.Framework.BaseEntity.SchemaProperties" />
        public new partial class SchemaProperties : BaseEntity.SchemaProperties
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="SchemaProperties"/> class.
            /// </summary>
            public SchemaProperties()
            {
            }
        }
    }
}
