/*
 * Holds a connection string and a user-credential id as an entity whose schema is completed
 * lazily. The static constructor creates only a partial schema. The first read of Schema,
 * VirtualSchema or StaticSchema finishes that schema on top of the IConnectCred schema and fills
 * in the SchemaProperties fields. ConnectionString writes go through its SchemaDataProperty, so
 * Schema must be read before that setter is used. MyUserCredential_ID writes its backing field
 * directly.
 */
using System.Diagnostics;

using Com.JalreNix.Util;
using Com.JalreNix.Util.Entities.Framework;

#pragma warning disable 108

namespace Com.JalreNix.UI.ClientModel
{
    public class SQLConnect : IConnectCred
    {
        /// <summary>
        /// Backing fields are hidden from debugger variable windows, so only the public properties
        /// show there.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ConnectionString_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyUserCredential_ID_PROP;

        public SQLConnect()
        {
            ConnectionString_PROP = "";
            MyUserCredential_ID_PROP = 0L;
        }

        internal static SQLConnect CreateEntity()
        {
            return new SQLConnect();
        }

        public string ConnectionString
        {
            get { return this.ConnectionString_PROP; }
            set
            {
                // An unchanged value returns early, so assigning "" on a fresh instance never
                // reaches SetData.
                if (this.ConnectionString_PROP == value)
                {
                    return;
                }
                // SchemaProperties.ConnectionString is assigned only in InitializeSchema(false),
                // so it is still null here until Schema has been read once.
                SQLConnect.SchemaProperties.ConnectionString.SetData(this, value);
            }
        }
        

        public virtual long MyUserCredential_ID
        {
            get { return this.MyUserCredential_ID_PROP; }
            set
            {
                if (MyUserCredential_ID_PROP == value)
                {
                    return;
                }
                this.MyUserCredential_ID_PROP = value;
            }
        }
        
        private static void InitializeSchema(bool partial = true)
        {
            if (SQLConnect.RawSchema == null)
            {
                SQLConnect.RawSchema = new EntitySchema(typeof(SQLConnect), SQLConnect.CreateEntity, "sqlconnect", "SQLConnect");
            }
            // Completion runs only when a full schema is requested and the raw schema still
            // reports Partial. The static constructor passes true, so it stops after creating the
            // raw schema.
            if (!partial && SQLConnect.RawSchema.Partial)
            {
                EntitySchema schema = SQLConnect.RawSchema.FinishSchema(IConnectCred.Schema);
                SQLConnect.SchemaProperties.ConnectionString = schema.AddDataProperty(typeof(string), "ConnectionString");
                SQLConnect.SchemaProperties.MyUserCredential_ID = schema.AddDataProperty(typeof(long), "MyUserCredential_ID");
            }
        }
        
        static SQLConnect()
        {
            SQLConnect.InitializeSchema(true);
        }
        
        new internal static EntitySchema RawSchema { get; private set; }

        new public static EntitySchema Schema
        {
            get
            {
                SQLConnect.InitializeSchema(false);
                return SQLConnect.RawSchema;
            }
        }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get { return SQLConnect.Schema; }
        }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema
        {
            get { return SQLConnect.Schema; }
        }
        
        new public class SchemaProperties : IConnectCred.SchemaProperties
        {
            
            public static SchemaDataProperty ConnectionString;
            
            public static SchemaDataProperty MyUserCredential_ID;
        }
    }
}
