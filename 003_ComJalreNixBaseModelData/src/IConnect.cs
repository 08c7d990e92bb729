#pragma warning disable CS1591, CS0109, CS0114, CS0169, CS0108, CA1822, CA1812, CA1001, CA1063, CS0693, CS0105, CS1572, CS1573, CS1574, CS1584

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Diagnostics;

using Com.JalreNix.Util;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Entities;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData
{
    [SystemClass, Description("Master connection data for I[nbound]Connection")]
    public partial class IConnect : Com.JalreNix.Util.Entities.Framework.BaseEntity
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.Boolean Active_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.Boolean RT_NoLicense_PROP;

        [RuntimeOnly, ComputedValue, VirtualValue]
        public virtual System.String RT_DisplayValue { get { return ""; }
            set { Log.DALVIREN.DbgAssertFormat("Don't set IConnect.RT_DisplayValue of {0} - read-only COMPUTED property!", this.ToStringD()); }
        }
        public IConnect()
        {
            this.Active_PROP = false;
            this.RT_NoLicense_PROP = false;
        }
        [DisplayText("Active")]
        public virtual System.Boolean Active
        {
            get { return this.Active_PROP; }
            
            set
            {
                if (this.Active_PROP == value) { return; }
                SchemaProperties.Active.SetData(this, value);
            }
        }
        [DisplayText("No license"), Description("License does not include this source (SER, CNCR)"), ExcludeFrom(Persistence.ALL)]
        public virtual System.Boolean RT_NoLicense
        {
            get { return this.RT_NoLicense_PROP; }
            
            set
            {
                if (this.RT_NoLicense_PROP == value) { return; }
                SchemaProperties.RT_NoLicense.SetData(this, value);
            }
        }
        
        #region Schema
        
        private static void InitializeSchema(Boolean partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(IConnect),
#if MOBILE
                                null
#else
                                null
#endif
                ,
                                "iconnect", "IConnect"
                ){
                    RawXmlSchema = @"<xs:complexType xmlns:xs=""http://www.w3.org/2001/XMLSchema"" id=""IConnect"" name=""IConnect"" Display=""IConnect"" SClass=""SystemClass"">
    <xs:annotation>
      <xs:documentation>Master connection data for I[nbound]Connection</xs:documentation>
    </xs:annotation>
    <xs:complexContent xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
      <xs:extension base=""bodentity"">
        <xs:sequence>
          <xs:element name=""Active"" Display=""Active""></xs:element>
          <xs:element name=""RT_NoLicense"" Display=""No license"" Exclude=""ALL"">
            <xs:annotation>
              <xs:documentation>License does not include this source (SER, CNCR)</xs:documentation>
            </xs:annotation>
          </xs:element>
        </xs:sequence>
      </xs:extension>
    </xs:complexContent>
  </xs:complexType>"
                };
            }
            if (partial || !RawSchema.Partial)
                return;

            EntitySchema schema = RawSchema.FinishSchema(Com.JalreNix.Util.Entities.Framework.BaseEntity.Schema);
            
            SchemaProperties.RT_DisplayValue = schema.AddDataProperty(typeof(System.String), "RT_DisplayValue");
            SchemaProperties.RT_DisplayValue.SetTag(DYNTAGS.VIRTUAL, true);
            SchemaProperties.RT_DisplayValue.SetTag(DYNTAGS.RUNTIME, true);
            SchemaProperties.RT_DisplayValue.SetTag(DYNTAGS.COMPUTED, true);
            SchemaProperties.Active = schema.AddDataProperty(typeof(System.Boolean), "Active");
            SchemaProperties.RT_NoLicense = schema.AddDataProperty(typeof(System.Boolean), "RT_NoLicense");
        }
        
        static IConnect()
        {
            InitializeSchema();
        }
        
        internal static EntitySchema RawSchema { get; private set; }
        
        public static new EntitySchema Schema
        {
            get { InitializeSchema(false); return RawSchema; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema { get { return Schema; }}
        
        public partial class SchemaProperties : Com.JalreNix.Util.Entities.Framework.BaseEntity.SchemaProperties
        {
            public static SchemaDataProperty RT_DisplayValue;
            public static SchemaDataProperty Active;
            public static SchemaDataProperty RT_NoLicense;
        }
        
        #endregion
    }

    [SystemClass, Description("Master connection data for IConnection with credentials")]
    public partial class IConnectCred : IConnectSettings
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.String CredUser_PROP;

        public IConnectCred()
        {
            this.CredUser_PROP = "";
        }
        [DisplayText("User"), Description("Force a user credential to access this connection (single role restriction mode only!)"), ExcludeFrom(Persistence.ALL)]
        public virtual System.String CredUser
        {
            get { return this.CredUser_PROP; }
            
            set
            {
                if (this.CredUser_PROP == value) { return; }
                SchemaProperties.CredUser.SetData(this, value);
            }
        }
        
        #region Schema
        
        private static void InitializeSchema(Boolean partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(IConnectCred),
#if MOBILE
                                null
#else
                                null
#endif
                ,
                                "iconnectcred", "IConnectCred"
                ){
                    RawXmlSchema = @"<xs:complexType xmlns:xs=""http://www.w3.org/2001/XMLSchema"" id=""IConnectCred"" name=""IConnectCred"" Display=""IConnectCred"" SClass=""SystemClass"">
    <xs:annotation>
      <xs:documentation>Master connection data for IConnection with credentials</xs:documentation>
    </xs:annotation>
    <xs:complexContent xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
      <xs:extension base=""iconnectsettings"">
        <xs:sequence>
          <xs:element name=""CredUser"" Display=""User"" Exclude=""ALL"">
            <xs:annotation>
              <xs:documentation>Force a user credential to access this connection (single role restriction mode only!)</xs:documentation>
            </xs:annotation>
            <xs:simpleType>
              <xs:restriction base=""xs:string"">
                <xs:maxLength value=""50""/>
              </xs:restriction>
            </xs:simpleType>
          </xs:element>
        </xs:sequence>
      </xs:extension>
    </xs:complexContent>
  </xs:complexType>"
                };
            }
            if (partial || !RawSchema.Partial)
                return;

            EntitySchema schema = RawSchema.FinishSchema(IConnectSettings.Schema);
            
            SchemaProperties.CredUser = schema.AddDataProperty(typeof(System.String), "CredUser");
        }
        
        static IConnectCred()
        {
            InitializeSchema();
        }
        
        internal new static EntitySchema RawSchema { get; private set; }
        
        public new static EntitySchema Schema
        {
            get { InitializeSchema(false); return RawSchema; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema { get { return Schema; }}
        
        public new partial class SchemaProperties : IConnectSettings.SchemaProperties
        {
            public static SchemaDataProperty CredUser;
        }
        
        #endregion
    }
}
