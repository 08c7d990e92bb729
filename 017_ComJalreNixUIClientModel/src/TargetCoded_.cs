namespace Com.JalreNix.UI.ClientModel
{
    using Com.JalreNix.Util.Entities.Framework;
    using System.Diagnostics;

    /// <summary>
    /// Class TargetCoded.
    /// Implements the <see cref="Com.JalreNix.UI.ClientModel.TargetServices" />
    /// </summary>
    /// <seealso cref="Com.JalreNix.UI.ClientModel.TargetServices" />
    public partial class TargetCoded : TargetServices
    {
        /// <summary>
        /// The open code property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OpenCode_PROP;
        /// <summary>
        /// The close code property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string CloseCode_PROP;
        /// <summary>
        /// The coded module property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string CodedModule_PROP;

        /// <summary>
        /// Initializes a new instance of the <see cref="TargetCoded"/> class.
        /// </summary>
        public TargetCoded()
        {
            // Text fields start as empty strings rather than null, so the equality check in the
            // setters compares against a real value.
            OpenCode_PROP = "";
            CloseCode_PROP = "";
            CodedModule_PROP = "";
        }

        /// <summary>
        /// Creates the entity.
        /// </summary>
        /// <returns>TargetCoded.</returns>
        internal static TargetCoded CreateEntity()
        {
            return (new TargetCoded());
        }

        /// <summary>
        /// Gets or sets the open code.
        /// </summary>
        /// <value>The open code.</value>
        public string OpenCode
        {
            get
            {
                return OpenCode_PROP;
            }

            set
            {
                // Equal strings return early; a null value differs from the empty default and goes
                // on to the schema layer.
                if (OpenCode_PROP == value)
                {
                    return;
                }

                // The write goes through the schema property, so any change tracking in that layer
                // sees it.
                TargetCoded.SchemaProperties.OpenCode.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the close code.
        /// </summary>
        /// <value>The close code.</value>
        public string CloseCode
        {
            get
            {
                return CloseCode_PROP;
            }

            set
            {
                if (CloseCode_PROP == value)
                {
                    return;
                }

                // Same path as OpenCode: the schema layer stores the new close code.
                TargetCoded.SchemaProperties.CloseCode.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the coded module.
        /// </summary>
        /// <value>The coded module.</value>
        public string CodedModule
        {
            get
            {
                return CodedModule_PROP;
            }

            set
            {
                if (CodedModule_PROP == value)
                {
                    return;
                }

                // Same path as OpenCode: the schema layer stores the new module value.
                TargetCoded.SchemaProperties.CodedModule.SetData(this, value);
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
                RawSchema = new EntitySchema(typeof(TargetCoded), CreateEntity, "targetcoded", "TargetCoded");
            }

            if ((!partial && RawSchema.Partial))
            {
                // The parent TargetServices schema is finished first, and the three properties
                // below are added to the result.
                EntitySchema e1 = RawSchema.FinishSchema(TargetServices.Schema);
                // Properties are added in a fixed order; keep it the same if anything relies on
                // property position.
                SchemaProperties.OpenCode = (e1).AddDataProperty(typeof(string), "OpenCode");
                SchemaProperties.CloseCode = (e1).AddDataProperty(typeof(string), "CloseCode");
                SchemaProperties.CodedModule = (e1).AddDataProperty(typeof(string), "CodedModule");
            }
        }

        /// <summary>
        /// Initializes static members of the <see cref="TargetCoded"/> class.
        /// </summary>
        static TargetCoded()
        {
            // Only the partial schema is built here; the three property handles stay null until
            // Schema is read.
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
        /// Implements the <see cref="Com.JalreNix.UI.ClientModel.TargetServices.SchemaProperties" />
        /// </summary>
        /// <seealso cref="Com.JalreNix.UI.ClientModel.TargetServices.SchemaProperties" />
        public new partial class SchemaProperties : TargetServices.SchemaProperties
        {
            /// <summary>
            /// Gets the open code.
            /// </summary>
            /// <value>The open code.</value>
            public static SchemaDataProperty OpenCode;
            /// <summary>
            /// Gets the close code.
            /// </summary>
            /// <value>The close code.</value>
            public static SchemaDataProperty CloseCode;
            /// <summary>
            /// Gets the coded module.
            /// </summary>
            /// <value>The coded module.</value>
            public static SchemaDataProperty CodedModule;

            /// <summary>
            /// Initializes a new instance of the <see cref="SchemaProperties"/> class.
            /// </summary>
            public SchemaProperties()
            {
            }
        }
    }
}
