/*
 * Defines the LocalSettings entity, which holds three string settings in protected fields, and
 * builds its entity schema in two stages. The static constructor only creates a partial schema.
 * The first read of Schema finishes that schema on top of BaseEntity.Schema and registers one data
 * property per setting. Each property setter then passes any changed value to the matching
 * registered data property.
 */
namespace Com.JalreNix.UI.ClientModel
{
    using System;
    using System.Diagnostics;
    using Com.JalreNix.Util.Entities.Framework;

    // Entity LocalSettings 

    public class LocalSettings : BaseEntity
    {
        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        protected String SRInstanceName_PROP;


        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        protected String PwshInstallPath_PROP;


        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        protected String SRXCoreHost_PROP;


        /// <summary>
        /// All three settings start as empty strings rather than null.
        /// </summary>
        public LocalSettings()
        {
             SRInstanceName_PROP = string.Empty;
             PwshInstallPath_PROP = string.Empty;
             SRXCoreHost_PROP = string.Empty;
        }


        /// <summary>
        /// Handed to EntitySchema as its creation delegate so the schema can construct instances;
        /// new hides the base CreateEntity.
        /// </summary>
        internal static new LocalSettings CreateEntity()
        {
	        return new LocalSettings();
        }


        public String SRInstanceName
        {
            get { return SRInstanceName_PROP; }
		    set
		    {
                // An unchanged value returns early, so SetData runs only for a real change; this
                // setter never assigns SRInstanceName_PROP itself.
                if (SRInstanceName_PROP == value)
                    return;

                // SchemaProperties.SRInstanceName is assigned only in the finishing branch of
                // InitializeSchema, so Schema must have been read before a setter receives a
                // changed value.
                LocalSettings.SchemaProperties.SRInstanceName.SetData(this, value);
		    }
        }


        public String PwshInstallPath
        {
            get { return PwshInstallPath_PROP; }
		    set
		    {
                if (PwshInstallPath_PROP == value)
                    return;

                LocalSettings.SchemaProperties.PwshInstallPath.SetData(this, value);
		    }
        }


        public String SRXCoreHost
        {
            get { return SRXCoreHost_PROP; }
		    set
		    {
                if (SRXCoreHost_PROP == value)
                    return;

                LocalSettings.SchemaProperties.SRXCoreHost.SetData(this, value);
		    }
        }


        /// <summary>
        /// partial defaults to true here, so type initialization only creates the raw schema and
        /// leaves property registration to the first Schema read.
        /// </summary>
        static LocalSettings()
        {
            LocalSettings.InitializeSchema();
        }
        internal new static EntitySchema RawSchema { get; private set; }

        public new static EntitySchema Schema
        {
            get
            {
                // Passing false finishes the schema while RawSchema.Partial is true; later reads
                // skip that block whenever Partial is false.
                InitializeSchema(false);
                return RawSchema;
            }
        }


        //declare for IntelliSense support
        public new class SchemaProperties : BaseEntity.SchemaProperties
        {
            public static SchemaDataProperty SRInstanceName;
            public static SchemaDataProperty PwshInstallPath;
            public static SchemaDataProperty SRXCoreHost;
        }


        private static void InitializeSchema(bool partial=true)
        {
            // The null check keeps a single EntitySchema per type, whether the static constructor
            // or the Schema getter calls first.
            if (RawSchema is null)
            {
                RawSchema = new EntitySchema(
                    typeof(LocalSettings),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "localsettings",
                    "LocalSettings");
            }
            if (!partial)
            {
            #pragma warning disable 0162
                if (RawSchema.Partial)
                {
                    // Reading BaseEntity.Schema finishes the base schema first; the schema
                    // returned here then receives the three data properties, named exactly like
                    // the public properties.
                    EntitySchema rawSchema = RawSchema.FinishSchema(BaseEntity.Schema);

                    LocalSettings.SchemaProperties.SRInstanceName = rawSchema.AddDataProperty(typeof(String), "SRInstanceName");
                    LocalSettings.SchemaProperties.PwshInstallPath = rawSchema.AddDataProperty(typeof(String), "PwshInstallPath");
                    LocalSettings.SchemaProperties.SRXCoreHost = rawSchema.AddDataProperty(typeof(String), "SRXCoreHost");
                }
            #pragma warning restore 0162
            }
        }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return LocalSettings.Schema; } }

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return LocalSettings.Schema; } }
    } // End Class
}
