/*
 * Defines two schema-backed entity types that extend framework connection base types: VCConnect
 * adds a script library folder and an import-module list, and WebSvcConnect adds a source IP and
 * two boolean modes. Each type's static constructor creates a bare, partial EntitySchema. The
 * first read of Schema finishes that schema against the base type's schema and fills the nested
 * SchemaProperties descriptors. Property setters skip unchanged values and hand every other write
 * to those descriptors, so Schema must have been read before a setter receives a new value.
 */
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData
{
    #region VCConnect

    /// <summary>
    /// Entity holding script-library settings on top of the IConnectSettings base schema.
    /// </summary>
    public class VCConnect
        : IConnectSettings
    {
        #region Custom Properties

        public virtual string ScriptLibraryFolder
        {
            get
            {
                return this.ScriptLibraryFolder_PROP;
            }

            set
            {
                // Strings compare by value, so assigning an equal folder makes no SetData call,
                // while null differs from the initial "" and does go through.
                if ( this.ScriptLibraryFolder_PROP == value )
                    return;

                // The backing field is not assigned here; the write is handed to the descriptor,
                // which is null until Schema has been read.
                VCConnect.SchemaProperties.ScriptLibraryFolder.SetData( this, value );
            }
        }

        public virtual string LIST_ImportModules
        {
            get
            {
                return this.LIST_ImportModules_PROP;
            }

            set
            {
                if ( this.LIST_ImportModules_PROP == value )
                    return;

                VCConnect.SchemaProperties.LIST_ImportModules.SetData( this, value );
            }
        }

        /// <summary>
        /// Backing fields are hidden from the debugger so that only the public properties show.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        protected string ScriptLibraryFolder_PROP;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        protected string LIST_ImportModules_PROP;

        #endregion
        #region Construction

        /// <summary>
        /// Starts both strings as "" so the getters return empty text rather than null on a fresh
        /// entity.
        /// </summary>
        public VCConnect()
        {
            this.ScriptLibraryFolder_PROP = "";
            this.LIST_ImportModules_PROP = "";
        }

        /// <summary>
        /// Factory passed to EntitySchema so the schema can build new instances without reflection
        /// on the constructor.
        /// </summary>
        internal static VCConnect CreateEntity()
        {
            return new VCConnect();
        }

        #endregion
        #region Schema

        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// With partial true, only creates RawSchema if it is missing. With false, it also finishes
        /// the schema and registers the properties, unless RawSchema no longer reports Partial.
        /// </summary>
        static void InitializeSchema( bool partial = true )
        {
            if ( VCConnect.RawSchema == null )
                VCConnect.RawSchema = new EntitySchema( typeof( VCConnect ), VCConnect.CreateEntity, "vcconnect", "VCConnect" );

            if ( partial || !VCConnect.RawSchema.Partial )
                return;

            // The base type's Schema is read here, which in turn finishes the base schema first,
            // so base properties are in place before this type adds its own.
            var schema = VCConnect.RawSchema.FinishSchema( IConnectSettings.Schema );

            VCConnect.SchemaProperties.ScriptLibraryFolder = schema.AddDataProperty( typeof( string ), "ScriptLibraryFolder" );
            VCConnect.SchemaProperties.LIST_ImportModules = schema.AddDataProperty( typeof( string ), "LIST_ImportModules" );
        }

        /// <summary>
        /// Calls the partial path only, leaving the base schema untouched while static constructors
        /// may still be running.
        /// </summary>
        static VCConnect()
        {
            InitializeSchema();
        }

        /// <summary>
        /// Every read calls InitializeSchema(false); after the first completed finish, the Partial
        /// check makes later calls return early.
        /// </summary>
        public static EntitySchema Schema
        {
            get
            {
                // is initialized here to avoid worries about static constructor class initialize order (since Schema is inherited)
                InitializeSchema( false );
                return VCConnect.RawSchema;
            }
        }

        /// <summary>
        /// Lets code holding a base-typed reference reach this type's finished schema.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        public override EntitySchema VirtualSchema
        {
            get
            {
                return VCConnect.Schema;
            }
        }

        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        public EntitySchema StaticSchema
        {
            get
            {
                return VCConnect.Schema;
            }
        }

        #endregion

        #region Runtime-specific code

        /// <summary>
        /// Reads through the virtual property, so an override of ScriptLibraryFolder also changes
        /// the display value.
        /// </summary>
        public override string RT_DisplayValue
        {
            get
            {
                return ScriptLibraryFolder;
            }
        }

        #endregion

        #region Nested class SchemaProperties

        /// <summary>
        /// Hides the base nested class while inheriting its static descriptors, so one class
        /// exposes both the base and the own descriptors.
        /// </summary>
        public new class SchemaProperties
            : IConnectSettings.SchemaProperties
        {
            public static SchemaDataProperty ScriptLibraryFolder;
            public static SchemaDataProperty LIST_ImportModules;
        }

        #endregion
    }

    #endregion

    #region WebSvcConnect

    /// <summary>
    /// Entity for a web-service connection instance, adding a source IP and two mode flags to the
    /// IConnectInstance base schema.
    /// </summary>
    public class WebSvcConnect
        : IConnectInstance
    {
        #region Custom Properties

        public virtual string SourceIP
        {
            get
            {
                return this.SourceIP_PROP;
            }

            set
            {
                // An unchanged IP skips the descriptor call entirely.
                if ( this.SourceIP_PROP == value )
                    return;

                WebSvcConnect.SchemaProperties.SourceIP.SetData( this, value );
            }
        }

        public virtual bool WildcardMode
        {
            get
            {
                return this.WildcardMode_PROP;
            }

            set
            {
                // Setting false on a fresh entity is a no-op, because the constructor already
                // stored false.
                if ( this.WildcardMode_PROP == value )
                    return;

                WebSvcConnect.SchemaProperties.WildcardMode.SetData( this, value );
            }
        }

        public virtual bool UnlimitedMode
        {
            get
            {
                return this.UnlimitedMode_PROP;
            }

            set
            {
                if ( this.UnlimitedMode_PROP == value )
                    return;

                WebSvcConnect.SchemaProperties.UnlimitedMode.SetData( this, value );
            }
        }

        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        protected string SourceIP_PROP;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        protected bool WildcardMode_PROP;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        protected bool UnlimitedMode_PROP;

        #endregion
        #region Construction

        /// <summary>
        /// Defaults are an empty IP and both modes off.
        /// </summary>
        public WebSvcConnect()
        {
            this.SourceIP_PROP = "";
            this.WildcardMode_PROP = false;
            this.UnlimitedMode_PROP = false;
        }

        internal static WebSvcConnect CreateEntity()
        {
            return new WebSvcConnect();
        }

        #endregion
        #region Schema

        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Same two-stage scheme as VCConnect: the partial call only creates RawSchema, and the
        /// full call finishes it once and registers three descriptors.
        /// </summary>
        static void InitializeSchema( bool partial = true )
        {
            if ( WebSvcConnect.RawSchema == null )
                WebSvcConnect.RawSchema = new EntitySchema( typeof( WebSvcConnect ), WebSvcConnect.CreateEntity, "websvcconnect", "WebSvcConnect" );

            if ( partial || !WebSvcConnect.RawSchema.Partial )
                return;

            // Finishing against IConnectInstance.Schema places the base properties ahead of
            // SourceIP, WildcardMode and UnlimitedMode.
            var schema = WebSvcConnect.RawSchema.FinishSchema( IConnectInstance.Schema );

            WebSvcConnect.SchemaProperties.SourceIP = schema.AddDataProperty( typeof( string ), "SourceIP" );
            WebSvcConnect.SchemaProperties.WildcardMode = schema.AddDataProperty( typeof( bool ), "WildcardMode" );
            WebSvcConnect.SchemaProperties.UnlimitedMode = schema.AddDataProperty( typeof( bool ), "UnlimitedMode" );
        }

        static WebSvcConnect()
        {
            InitializeSchema();
        }

        public static EntitySchema Schema
        {
            get
            {
                // is initialized here to avoid worries about static constructor class initialize order (since Schema is inherited)
                InitializeSchema( false );
                return WebSvcConnect.RawSchema;
            }
        }

        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        public override EntitySchema VirtualSchema
        {
            get
            {
                return WebSvcConnect.Schema;
            }
        }

        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        public EntitySchema StaticSchema
        {
            get
            {
                return WebSvcConnect.Schema;
            }
        }

        #endregion

        #region Runtime-specific code

        /// <summary>
        /// The source reported for this connection is the SourceIP value, read through the virtual
        /// property.
        /// </summary>
        public override string RT_Source
        {
            get
            {
                return SourceIP;
            }
        }

        #endregion

        #region Nested class SchemaProperties

        /// <summary>
        /// Descriptors stay null until WebSvcConnect.Schema is first read.
        /// </summary>
        public new class SchemaProperties
            : IConnectInstance.SchemaProperties
        {
            public static SchemaDataProperty SourceIP;
            public static SchemaDataProperty WildcardMode;
            public static SchemaDataProperty UnlimitedMode;
        }

        #endregion
    }

    #endregion
}
