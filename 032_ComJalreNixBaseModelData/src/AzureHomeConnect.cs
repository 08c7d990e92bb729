using Com.JalreNix.Util.Entities.Framework;
using System.Diagnostics;

namespace Com.JalreNix.Base.ModelData
{
    public class AzureHomeConnect: IConnectCred
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string CertThumbprint_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ApplicationID_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string TenantID_PROP;

        /// <summary>
        /// All three values start as "". A new instance therefore shows "Application ID: " with
        /// nothing after it.
        /// </summary>
        public AzureHomeConnect()
        {
            CertThumbprint_PROP = "";
            ApplicationID_PROP = "";
            TenantID_PROP = "";
        }

        // This method returns an instance of the object that the schema maps to
        internal static AzureHomeConnect CreateEntity()
        {
            return new AzureHomeConnect();
        }

        // Provide a strongly typed version of CertThumbprint, which uses the base class Get and SetProperty methods.
        // This allows the class to integrate with the automatic change tracking and validation machinery.
        public virtual string CertThumbprint
        {
            get { return CertThumbprint_PROP; }

            set
            {
                // Returns early when unchanged, so SetData runs only on a real change. The field
                // itself is written only through SetData, never in this setter.
                if (CertThumbprint_PROP == value)
                    return;

                // SchemaProperties.CertThumbprint is set only once Schema has been read, so
                // setting this property earlier finds the field still null.
                SchemaProperties.CertThumbprint.SetData(this, value);

            }
        }

        // Provide a strongly typed version of ApplicationID, which uses the base class Get and SetProperty methods.
        // This allows the class to integrate with the automatic change tracking and validation machinery.
        public virtual string ApplicationID
        {
            get { return ApplicationID_PROP; }

            set
            {
                if (ApplicationID_PROP == value)
                    return;

                SchemaProperties.ApplicationID.SetData(this, value);

            }
        }

        // Provide a strongly typed version of TenantID, which uses the base class Get and SetProperty methods.
        // This allows the class to integrate with the automatic change tracking and validation machinery.
        public virtual string TenantID
        {
            get { return TenantID_PROP; }

            set
            {
                if (TenantID_PROP == value)
                    return;

                SchemaProperties.TenantID.SetData(this, value);

            }
        }

        public class SchemaProperties : IConnectCred.SchemaProperties
        {

            public static SchemaDataProperty CertThumbprint;

            public static SchemaDataProperty ApplicationID;

            public static SchemaDataProperty TenantID;

        }

        /// <summary>
        /// Same two-pass scheme as other entities. The static constructor only creates RawSchema,
        /// and the first read of Schema adds the three credential properties.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            // If we haven't yet created the schema...
            if (RawSchema == null)
            {
                // ...then finish constructing it.
                RawSchema = new EntitySchema(typeof(AzureHomeConnect), CreateEntity,
                    "azurehomeconnect", "AzureHomeConnect");
            }

            // Finish creating properties if requested. Note that we also check to make
            // sure the schema hasn't already been finished, as this could lead to a
            // crash.
            if (!partial && RawSchema.Partial)
            {
                // FinishSchema is given IConnectCred.Schema, so the inherited credential
                // properties are in place before these three are added.
                EntitySchema schema = RawSchema.FinishSchema(IConnectCred.Schema);

                // The name strings must match the public property names, and all three are
                // registered as strings to match their backing fields.
                SchemaProperties.CertThumbprint = schema.AddDataProperty(typeof(string),
                            "CertThumbprint");

                SchemaProperties.ApplicationID = schema.AddDataProperty(typeof(string),
                            "ApplicationID");

                SchemaProperties.TenantID = schema.AddDataProperty(typeof(string),
                            "TenantID");
            }
        }

        // This method is the class constructor. There should be no user code in here.
        static AzureHomeConnect()
        {
            InitializeSchema(); // i.e., do our partial schema pass
        }


        // This property contains a static reference to our schema
        internal static EntitySchema RawSchema { get; private set; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return Schema; } }
        /// <summary>
        /// Each read finishes the schema if needed before returning it. VirtualSchema and
        /// StaticSchema both go through here.
        /// </summary>
        public static EntitySchema Schema
        {
            get
            {
                // If this instance isn't fully constructed...
                InitializeSchema(false); // ...finish it.
                return RawSchema;
            }
        }

        /// <summary>
        /// Only the application ID appears in the display text. The thumbprint and tenant never
        /// show up here. For example, ApplicationID "abc" displays as "Application ID: abc".
        /// </summary>
        public override string RT_DisplayValue
        {
            get
            {
                return "Application ID: " + ApplicationID;
            }
        }

    }
}
