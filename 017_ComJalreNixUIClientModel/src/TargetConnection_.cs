namespace Com.JalreNix.UI.ClientModel
{
    using Com.JalreNix.Util.Entities.Framework;
    using System.Diagnostics;

    /// <summary>
    /// Class TargetConnection.
    /// Implements the <see cref="Com.JalreNix.UI.ClientModel.TargetItem" />
    /// </summary>
    /// <seealso cref="Com.JalreNix.UI.ClientModel.TargetItem" />
    public partial class TargetConnection : TargetItem
    {
        /// <summary>
        /// The computer name property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ComputerName_PROP;
        /// <summary>
        /// The port property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int Port_PROP;
        /// <summary>
        /// The target kind property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ConnectionTypes TargetKind_PROP;
        /// <summary>
        /// The ws man kind property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected WSManTypes WSManKind_PROP;
        /// <summary>
        /// The local kind property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected LocalExecutionTypes LocalKind_PROP;
        /// <summary>
        /// The ps authentication property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected AuthMethod PSAuth_PROP;
        /// <summary>
        /// The use SSL property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool UseSSL_PROP;
        /// <summary>
        /// The implicit remoting property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool ImplicitRemoting_PROP;
        /// <summary>
        /// The implicit no import property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool ImplicitNoImport_PROP;
        /// <summary>
        /// The implicit imports property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ImplicitImports_PROP;
        /// <summary>
        /// The URI application name property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string UriApplicationName_PROP;
        /// <summary>
        /// The ps configuration name property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string PSConfigName_PROP;
        /// <summary>
        /// The vm use vm identifier property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool VMUseVMId_PROP;
        /// <summary>
        /// The docker run as administrator property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool DOCKERRunAsAdministrator_PROP;
        /// <summary>
        /// The cim skip test connection property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool CimSkipTestConnection_PROP;
        /// <summary>
        /// The cim operation timeout in seconds property
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int CimOperationTimeoutSec_PROP;

        /// <summary>
        /// Initializes a new instance of the <see cref="TargetConnection"/> class.
        /// </summary>
        public TargetConnection()
        {
            // Every field gets a default here so a new connection starts from a known state
            // without going through the schema.
            ComputerName_PROP = "";
            Port_PROP = 0;
            // The target kind starts as NONE, meaning no connection type has been chosen yet.
            TargetKind_PROP = ConnectionTypes.NONE;
            WSManKind_PROP = WSManTypes.WSMAN;
            LocalKind_PROP = LocalExecutionTypes.LocalNone;
            // Basic is the default authentication method for a new target.
            PSAuth_PROP = AuthMethod.Basic;
            UseSSL_PROP = false;
            ImplicitRemoting_PROP = false;
            ImplicitNoImport_PROP = false;
            ImplicitImports_PROP = "";
            UriApplicationName_PROP = "";
            PSConfigName_PROP = "";
            VMUseVMId_PROP = false;
            DOCKERRunAsAdministrator_PROP = false;
            CimSkipTestConnection_PROP = false;
            // A timeout of 0 is the default; this class gives it no special meaning.
            CimOperationTimeoutSec_PROP = 0;
        }

        /// <summary>
        /// Gets or sets the name of the computer.
        /// </summary>
        /// <value>The name of the computer.</value>
        public string ComputerName
        {
            get
            {
                return ComputerName_PROP;
            }

            set
            {
                // An unchanged value returns early, so setting the same value causes no schema
                // write.
                if (ComputerName_PROP == value)
                {
                    return;
                }

                // The setter never writes the field itself; the schema property stores the value.
                TargetConnection.SchemaProperties.ComputerName.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port
        {
            get
            {
                return Port_PROP;
            }

            set
            {
                if (Port_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.Port.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the kind of the target.
        /// </summary>
        /// <value>The kind of the target.</value>
        public ConnectionTypes TargetKind
        {
            get
            {
                return TargetKind_PROP;
            }

            set
            {
                if (TargetKind_PROP == value)
                {
                    return;
                }

                // The enum value is passed as is, while the schema declares this property as int.
                TargetConnection.SchemaProperties.TargetKind.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the kind of the ws man.
        /// </summary>
        /// <value>The kind of the ws man.</value>
        public WSManTypes WSManKind
        {
            get
            {
                return WSManKind_PROP;
            }

            set
            {
                if (WSManKind_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.WSManKind.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the kind of the local.
        /// </summary>
        /// <value>The kind of the local.</value>
        public LocalExecutionTypes LocalKind
        {
            get
            {
                return LocalKind_PROP;
            }

            set
            {
                if (LocalKind_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.LocalKind.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the ps authentication.
        /// </summary>
        /// <value>The ps authentication.</value>
        public AuthMethod PSAuth
        {
            get
            {
                return PSAuth_PROP;
            }

            set
            {
                if (PSAuth_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.PSAuth.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the use SSL.
        /// </summary>
        /// <value>The use SSL.</value>
        public bool UseSSL
        {
            get
            {
                return UseSSL_PROP;
            }

            set
            {
                if (UseSSL_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.UseSSL.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the implicit remoting.
        /// </summary>
        /// <value>The implicit remoting.</value>
        public bool ImplicitRemoting
        {
            get
            {
                return ImplicitRemoting_PROP;
            }

            set
            {
                if (ImplicitRemoting_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.ImplicitRemoting.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the implicit no import.
        /// </summary>
        /// <value>The implicit no import.</value>
        public bool ImplicitNoImport
        {
            get
            {
                return ImplicitNoImport_PROP;
            }

            set
            {
                if (ImplicitNoImport_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.ImplicitNoImport.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the implicit imports.
        /// </summary>
        /// <value>The implicit imports.</value>
        public string ImplicitImports
        {
            get
            {
                return ImplicitImports_PROP;
            }

            set
            {
                if (ImplicitImports_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.ImplicitImports.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the name of the URI application.
        /// </summary>
        /// <value>The name of the URI application.</value>
        public string UriApplicationName
        {
            get
            {
                return UriApplicationName_PROP;
            }

            set
            {
                if (UriApplicationName_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.UriApplicationName.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the name of the ps configuration.
        /// </summary>
        /// <value>The name of the ps configuration.</value>
        public string PSConfigName
        {
            get
            {
                return PSConfigName_PROP;
            }

            set
            {
                if (PSConfigName_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.PSConfigName.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the vm use vm identifier.
        /// </summary>
        /// <value>The vm use vm identifier.</value>
        public bool VMUseVMId
        {
            get
            {
                return VMUseVMId_PROP;
            }

            set
            {
                if (VMUseVMId_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.VMUseVMId.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the docker run as administrator.
        /// </summary>
        /// <value>The docker run as administrator.</value>
        public bool DOCKERRunAsAdministrator
        {
            get
            {
                return DOCKERRunAsAdministrator_PROP;
            }

            set
            {
                if (DOCKERRunAsAdministrator_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.DOCKERRunAsAdministrator.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the cim skip test connection.
        /// </summary>
        /// <value>The cim skip test connection.</value>
        public bool CimSkipTestConnection
        {
            get
            {
                return CimSkipTestConnection_PROP;
            }

            set
            {
                if (CimSkipTestConnection_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.CimSkipTestConnection.SetData(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the cim operation timeout in seconds.
        /// </summary>
        /// <value>The cim operation timeout in seconds.</value>
        public int CimOperationTimeoutSec
        {
            get
            {
                return CimOperationTimeoutSec_PROP;
            }

            set
            {
                if (CimOperationTimeoutSec_PROP == value)
                {
                    return;
                }

                TargetConnection.SchemaProperties.CimOperationTimeoutSec.SetData(this, value);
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
                // No factory is passed, so the schema cannot create TargetConnection itself; only
                // subclasses such as Target and TargetContainer pass one.
                RawSchema = new EntitySchema(typeof(TargetConnection), null, "targetconnection", "TargetConnection");
            }

            // Runs once, when Schema is first read, and finishes the TargetItem schema before
            // adding the fields below.
            if ((!partial && RawSchema.Partial))
            {
                EntitySchema e1 = RawSchema.FinishSchema(TargetItem.Schema);
                SchemaProperties.ComputerName = (e1).AddDataProperty(typeof(string), "ComputerName");
                SchemaProperties.Port = (e1).AddDataProperty(typeof(int), "Port");
                // The four enum-typed properties (TargetKind, WSManKind, LocalKind, PSAuth) are
                // stored as int.
                SchemaProperties.TargetKind = (e1).AddDataProperty(typeof(int), "TargetKind");
                SchemaProperties.WSManKind = (e1).AddDataProperty(typeof(int), "WSManKind");
                SchemaProperties.LocalKind = (e1).AddDataProperty(typeof(int), "LocalKind");
                SchemaProperties.PSAuth = (e1).AddDataProperty(typeof(int), "PSAuth");
                SchemaProperties.UseSSL = (e1).AddDataProperty(typeof(bool), "UseSSL");
                SchemaProperties.ImplicitRemoting = (e1).AddDataProperty(typeof(bool), "ImplicitRemoting");
                SchemaProperties.ImplicitNoImport = (e1).AddDataProperty(typeof(bool), "ImplicitNoImport");
                SchemaProperties.ImplicitImports = (e1).AddDataProperty(typeof(string), "ImplicitImports");
                SchemaProperties.UriApplicationName = (e1).AddDataProperty(typeof(string), "UriApplicationName");
                SchemaProperties.PSConfigName = (e1).AddDataProperty(typeof(string), "PSConfigName");
                SchemaProperties.VMUseVMId = (e1).AddDataProperty(typeof(bool), "VMUseVMId");
                SchemaProperties.DOCKERRunAsAdministrator = (e1).AddDataProperty(typeof(bool), "DOCKERRunAsAdministrator");
                SchemaProperties.CimSkipTestConnection = (e1).AddDataProperty(typeof(bool), "CimSkipTestConnection");
                // Every SchemaProperties handle stays null until this block runs, so a setter
                // called before Schema is read would fail.
                SchemaProperties.CimOperationTimeoutSec = (e1).AddDataProperty(typeof(int), "CimOperationTimeoutSec");
            }
        }

        /// <summary>
        /// Initializes static members of the <see cref="TargetConnection"/> class.
        /// </summary>
        static TargetConnection()
        {
            // Only the partial schema is built here, so loading the class does not force
            // TargetItem to load.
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
                // The first read finishes the schema and sets every property handle; later reads
                // return the same object.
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
        /// Implements the <see cref="Com.JalreNix.UI.ClientModel.TargetItem.SchemaProperties" />
        /// </summary>
        /// <seealso cref="Com.JalreNix.UI.ClientModel.TargetItem.SchemaProperties" />
        public new partial class SchemaProperties : TargetItem.SchemaProperties
        {
            /// <summary>
            /// Gets the name of the computer.
            /// </summary>
            /// <value>The name of the computer.</value>
            public static SchemaDataProperty ComputerName;
            /// <summary>
            /// Gets the port.
            /// </summary>
            /// <value>The port.</value>
            public static SchemaDataProperty Port;
            /// <summary>
            /// Gets the kind of the target.
            /// </summary>
            /// <value>The kind of the target.</value>
            public static SchemaDataProperty TargetKind;
            /// <summary>
            /// Gets the kind of the ws man.
            /// </summary>
            /// <value>The kind of the ws man.</value>
            public static SchemaDataProperty WSManKind;
            /// <summary>
            /// Gets the kind of the local.
            /// </summary>
            /// <value>The kind of the local.</value>
            public static SchemaDataProperty LocalKind;
            /// <summary>
            /// Gets the ps authentication.
            /// </summary>
            /// <value>The ps authentication.</value>
            public static SchemaDataProperty PSAuth;
            /// <summary>
            /// Gets the use SSL.
            /// </summary>
            /// <value>The use SSL.</value>
            public static SchemaDataProperty UseSSL;
            /// <summary>
            /// Gets the implicit remoting.
            /// </summary>
            /// <value>The implicit remoting.</value>
            public static SchemaDataProperty ImplicitRemoting;
            /// <summary>
            /// Gets the implicit no import.
            /// </summary>
            /// <value>The implicit no import.</value>
            public static SchemaDataProperty ImplicitNoImport;
            /// <summary>
            /// Gets the implicit imports.
            /// </summary>
            /// <value>The implicit imports.</value>
            public static SchemaDataProperty ImplicitImports;
            /// <summary>
            /// Gets the name of the URI application.
            /// </summary>
            /// <value>The name of the URI application.</value>
            public static SchemaDataProperty UriApplicationName;
            /// <summary>
            /// Gets the name of the ps configuration.
            /// </summary>
            /// <value>The name of the ps configuration.</value>
            public static SchemaDataProperty PSConfigName;
            /// <summary>
            /// Gets the vm use vm identifier.
            /// </summary>
            /// <value>The vm use vm identifier.</value>
            public static SchemaDataProperty VMUseVMId;
            /// <summary>
            /// Gets the docker run as administrator.
            /// </summary>
            /// <value>The docker run as administrator.</value>
            public static SchemaDataProperty DOCKERRunAsAdministrator;
            /// <summary>
            /// Gets the cim skip test connection.
            /// </summary>
            /// <value>The cim skip test connection.</value>
            public static SchemaDataProperty CimSkipTestConnection;
            /// <summary>
            /// Gets the cim operation timeout in seconds.
            /// </summary>
            /// <value>The cim operation timeout in seconds.</value>
            public static SchemaDataProperty CimOperationTimeoutSec;

            /// <summary>
            /// Initializes a new instance of the <see cref="SchemaProperties"/> class.
            /// </summary>
            public SchemaProperties()
            {
            }
        }
    }
}
