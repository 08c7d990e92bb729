namespace Com.JalreNix.UI.ClientModel
{
    using Com.JalreNix.Util.Entities.Framework;
    using System.Diagnostics;

    /// <summary>
    /// Class TargetContainer.
    /// Implements the <see cref="Com.JalreNix.UI.ClientModel.TargetConnection" />
    /// </summary>
    /// <seealso cref="Com.JalreNix.UI.ClientModel.TargetConnection" />
    public partial class TargetContainer : TargetConnection
    {
        /// <summary>
        /// The rt idlist targets property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_Targets_PROP;
        /// <summary>
        /// The overwrite child settings property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool OverwriteChildSettings_PROP;
        /// <summary>
        /// The container mode last index property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int ContainerModeLastIdx_PROP;
        /// <summary>
        /// The container mode property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected TargetContainerMode ContainerMode_PROP;

        /// <summary>
        /// Initializes a new instance of the <see cref="TargetContainer"/> class.
        /// </summary>
        public TargetContainer()
        {
            // The target id list starts empty, meaning the group has no members.
            RT_IDLIST_Targets_PROP = "";
            OverwriteChildSettings_PROP = false;
            // The last index starts at 0 and is stored along with the group.
            ContainerModeLastIdx_PROP = 0;
            // A new group runs all members in parallel by default.
            ContainerMode_PROP = TargetContainerMode.tcAllParallel;
        }

        /// <summary>
        /// Creates the entity.
        /// </summary>
        /// <returns>TargetContainer.</returns>
        internal static TargetContainer CreateEntity()
        {
            return (new TargetContainer());
        }

        /// <summary>
        /// Gets or sets the rt idlist targets.
        /// </summary>
        /// <value>The rt idlist targets.</value>
        public string RT_IDLIST_Targets
        {
            get
            {
                return RT_IDLIST_Targets_PROP;
            }

            set
            {
                // Equal strings return early; only a real change reaches the schema layer.
                if (RT_IDLIST_Targets_PROP == value)
                {
                    return;
                }

                // The id list is stored as one string through the schema property.
                TargetContainer.SchemaProperties.RT_IDLIST_Targets.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [overwrite child settings].
        /// </summary>
        /// <value><c>true</c> if [overwrite child settings]; otherwise, <c>false</c>.</value>
        public bool OverwriteChildSettings
        {
            get
            {
                return OverwriteChildSettings_PROP;
            }

            set
            {
                if (OverwriteChildSettings_PROP == value)
                {
                    return;
                }

                TargetContainer.SchemaProperties.OverwriteChildSettings.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the container mode last index.
        /// </summary>
        /// <value>The container mode last index.</value>
        public int ContainerModeLastIdx
        {
            get
            {
                return ContainerModeLastIdx_PROP;
            }

            set
            {
                if (ContainerModeLastIdx_PROP == value)
                {
                    return;
                }

                // The last index goes to the schema layer as is; the setter does not check its
                // range.
                TargetContainer.SchemaProperties.ContainerModeLastIdx.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the container mode.
        /// </summary>
        /// <value>The container mode.</value>
        public TargetContainerMode ContainerMode
        {
            get
            {
                return ContainerMode_PROP;
            }

            set
            {
                if (ContainerMode_PROP == value)
                {
                    return;
                }

                TargetContainer.SchemaProperties.ContainerMode.SetData(this, value);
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
                RawSchema = new EntitySchema(typeof(TargetContainer), CreateEntity, "targetcontainer", "TargetContainer");
            }

            if ((!partial && RawSchema.Partial))
            {
                // The group schema builds on the finished TargetConnection schema, so a group
                // carries all connection fields as well.
                EntitySchema e1 = RawSchema.FinishSchema(TargetConnection.Schema);
                SchemaProperties.RT_IDLIST_Targets = (e1).AddDataProperty(typeof(string), "RT_IDLIST_Targets");
                SchemaProperties.OverwriteChildSettings = (e1).AddDataProperty(typeof(bool), "OverwriteChildSettings");
                SchemaProperties.ContainerModeLastIdx = (e1).AddDataProperty(typeof(int), "ContainerModeLastIdx");
                // The ContainerMode enum is stored as int, like the enums in TargetConnection.
                SchemaProperties.ContainerMode = (e1).AddDataProperty(typeof(int), "ContainerMode");
            }
        }

        /// <summary>
        /// Initializes static members of the <see cref="TargetContainer"/> class.
        /// </summary>
        static TargetContainer()
        {
            // Only the partial schema is built here; the four property handles stay null until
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
        /// Implements the <see cref="Com.JalreNix.UI.ClientModel.TargetConnection.SchemaProperties" />
        /// </summary>
        /// <seealso cref="Com.JalreNix.UI.ClientModel.TargetConnection.SchemaProperties" />
        public new partial class SchemaProperties : TargetConnection.SchemaProperties
        {
            /// <summary>
            /// Gets the rt idlist targets.
            /// </summary>
            /// <value>The rt idlist targets.</value>
            public static SchemaDataProperty RT_IDLIST_Targets;
            /// <summary>
            /// Gets the overwrite child settings.
            /// </summary>
            /// <value>The overwrite child settings.</value>
            public static SchemaDataProperty OverwriteChildSettings;
            /// <summary>
            /// Gets the container mode last index.
            /// </summary>
            /// <value>The container mode last index.</value>
            public static SchemaDataProperty ContainerModeLastIdx;
            /// <summary>
            /// Gets the container mode.
            /// </summary>
            /// <value>The container mode.</value>
            public static SchemaDataProperty ContainerMode;

            /// <summary>
            /// Initializes a new instance of the <see cref="SchemaProperties"/> class.
            /// </summary>
            public SchemaProperties()
            {
            }
        }
    }
}
