/*
 * Models a host connection on top of IConnectCred: host name, port, timeout, SSL flag and web
 * instance path, each a data property whose setter routes changes through its schema property. The
 * schema is created in partial form when the class loads and finished on the first read of Schema,
 * registering these five properties. HostPort, HostURI and HostInstanceURI build address strings
 * from the current values, each later one built from the one before.
 */
using Com.JalreNix.Util.Entities.Framework;
using System;
using System.Diagnostics;
namespace Com.JalreNix.Base.ModelData
{
    #region IHostConnect
    public class IHostConnect : IConnectCred
    {
        #region State

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String Host_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int Port_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int Timeout_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool UseSSL_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String WebInstance_PROP;
        #endregion State

        public IHostConnect()
        {
            // Defaults are an empty host and instance, port and timeout 0, and SSL off; a port of
            // 0 leaves the port out of HostPort.
            Host_PROP = "";
            Port_PROP = 0;
            Timeout_PROP = 0;
            UseSSL_PROP = false;
            WebInstance_PROP = "";
        }

        #region Constructor


        #endregion

        #region Navigation Properties

        #endregion Navigation Properties

        #region Foreign Key Properties

        #endregion Foreign Key Properties

        #region Schema

        // This static method is called when the class is loaded to initialize the schema and entitytype
        // partial since we call this from the constructor also
        private static void InitializeSchema(bool partial = true)
        {

            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(IHostConnect), /* entityInit: */ null, "ihostconnect", "IHostConnect");
            }
            if (partial == false && RawSchema.Partial == true)
            {
                // IConnectCred's schema is passed as the base before the five data properties are
                // added.
                EntitySchema schema = RawSchema.FinishSchema(IConnectCred.Schema);

                SchemaProperties.Host = schema.AddDataProperty(typeof(String), "Host");
                SchemaProperties.Port = schema.AddDataProperty(typeof(int), "Port");
                SchemaProperties.Timeout = schema.AddDataProperty(typeof(int), "Timeout");
                SchemaProperties.UseSSL = schema.AddDataProperty(typeof(bool), "UseSSL");
                SchemaProperties.WebInstance = schema.AddDataProperty(typeof(String), "WebInstance");
            }
        }

        static IHostConnect()
        {
            InitializeSchema(true);
        }    

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get
            {
                return Schema;    
            }
        }

        internal static EntitySchema RawSchema {get; private set;}
        public static new EntitySchema Schema
        {
            get
            {
                // Each read finishes the schema if it is still partial; until then every
                // SchemaProperties field of this class is null.
                InitializeSchema(false);
                return RawSchema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema
        {
            get { return Schema; }
        }
        
        public class SchemaProperties : IConnectCred.SchemaProperties
        {
            public static SchemaDataProperty Host;
            public static SchemaDataProperty Port;
            public static SchemaDataProperty Timeout;
            public static SchemaDataProperty UseSSL;
            public static SchemaDataProperty WebInstance;
        }
        #endregion Schema


    
        // DATA property:
    
        public virtual String Host
        {
            get
            {
                return Host_PROP;
            }
            set
            {
                // A same-value assignment returns early; otherwise the value goes to the Host
                // schema property rather than the field, and the other four setters follow the
                // same pattern.
                if (Host_PROP == value) return;
                SchemaProperties.Host.SetData(this, value);
            }
        }
        
        
    
        // DATA property:
    
        public virtual int Port
        {
            get
            {
                return Port_PROP;
            }
            set
            {
                if (Port_PROP == value) return;
                SchemaProperties.Port.SetData(this, value);
            }
        }
        
        
    
        // DATA property:
    
        public virtual int Timeout
        {
            get
            {
                return Timeout_PROP;
            }
            set
            {
                if (Timeout_PROP == value) return;
                SchemaProperties.Timeout.SetData(this, value);
            }
        }
        
        
    
        // DATA property:
    
        public virtual bool UseSSL
        {
            get
            {
                return UseSSL_PROP;
            }
            set
            {
                if (UseSSL_PROP == value) return;
                SchemaProperties.UseSSL.SetData(this, value);
            }
        }
        
        
    
        // DATA property:
    
        public virtual String WebInstance
        {
            get
            {
                return WebInstance_PROP;
            }
            set
            {
                if (WebInstance_PROP == value) return;
                SchemaProperties.WebInstance.SetData(this, value);
            }
        }

            public string HostURI
            {
                get
                {
                    return $"{(UseSSL ? "https" : "http")}://{HostPort}/";
                }
            }

            public string HostPort
            {
                get
                {
                    // A null host becomes empty and surrounding whitespace is removed; a port of 0
                    // or below is left off, so Host "srv01" with Port 0 yields "srv01".
                    string h = Host == null ? "" : Host.Trim();
                    if (Port > 0)
                    {
                        return $"{h}:{Port}";
                    }
                    return h;
                }
            }

            public string HostInstanceURI
            {
                get
                {
                    // Whitespace is trimmed first, then leading or trailing slashes and
                    // backslashes, so " /app/ " becomes "app".
                    string w = WebInstance == null ? "" : WebInstance.Trim().Trim('/', '\\');
                    if (string.IsNullOrEmpty(w) == false) w += "/";    
                    return HostURI + w;
                }
            }
            }
    #endregion IHostConnect
}
