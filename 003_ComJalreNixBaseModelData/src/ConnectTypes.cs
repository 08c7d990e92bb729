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
    [ContainedEntity(typeof(IConnectInstance)), Description("Master data for WCF/WebService or Telnet Inbound")]
    public partial class IConnectInstance : IConnect
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.Int64 MyRoleRestriction_ID_PROP;

        [RuntimeOnly, ComputedValue, VirtualValue]
        public override System.String RT_DisplayValue { get { return this.RT_Source + " (" + ((Object)MyRoleRestriction != null ? MyRoleRestriction.DisplayName : WellKnownStrings.Unrestricted) + ")"; }}
        [RuntimeOnly, NotPersistent, ComputedValue, VirtualValue]
        public virtual System.String RT_Source { get { return ""; }
            set { Log.DALVIREN.DbgAssertFormat("Don't set IConnectInstance.RT_Source of {0} - read-only COMPUTED property!", this.ToStringD()); }
        }
        public IConnectInstance()
        {
            this.MyRoleRestriction_ID_PROP = 0;
        }
        
        internal new static IConnectInstance CreateEntity()
        {
            return new IConnectInstance();
        }
        
        [NotData, DisplayText("Role/Restriction"), AlsoAssociatedWith(typeof(RoleAssignment), Schema.PropRoleAssignment.IConnectRestriction)]
        public virtual RoleAssignment MyRoleRestriction
        {
            get { return this.GetMyRoleRestriction(); }
            set { this.SetMyRoleRestriction(value); }
        }
        public virtual RoleAssignment GetMyRoleRestriction() { RoleAssignment result = Navigate1<RoleAssignment>(RoleAssignment.Schema, IConnectInstance.SchemaProperties.MyRoleRestriction); return FilterGetMyRoleRestriction(result); }
        protected virtual RoleAssignment FilterGetMyRoleRestriction(RoleAssignment result) { return result; }
        public virtual void SetMyRoleRestriction(RoleAssignment value) { this.MyRoleRestriction_ID = (object) value == null ? 0 : value.ID; }
    
        [HiddenInEditor, ExcludeFrom(Persistence.ALL), NotData]
        public virtual System.Int64 MyRoleRestriction_ID
        {
            get { return this.MyRoleRestriction_ID_PROP; }
            
            set
            {
                if (this.MyRoleRestriction_ID_PROP == value) { return; }
                SchemaProperties.MyRoleRestriction.SetData(this, value);
            }
        }
        
        #region Schema
        
        private static void InitializeSchema(Boolean partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(IConnectInstance),
#if MOBILE
                                null
#else
                                CreateEntity
#endif
                ,
                                "iconnectinstance", "IConnectInstance"
                ){
                    RawXmlSchema = @"<xs:complexType xmlns:xs=""http://www.w3.org/2001/XMLSchema"" id=""IConnectInstance"" name=""IConnectInstance"" Display=""IConnectInstance"" SClass=""False"">
    <xs:annotation>
      <xs:documentation>Master data for WCF/WebService or Telnet Inbound</xs:documentation>
    </xs:annotation>
    <xs:complexContent xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
      <xs:extension base=""iconnect"">
        <xs:sequence>
          <xs:element name=""MyRoleRestriction"" Display=""Role/Restriction"" Temp=""True"">
            <xs:annotation xmlns:ns=""http://www.vendor.example/xmlns/DALVIRENModelAnnotations"">
              <xs:appinfo>
                <ns:SchemaLinks>
                  <ns:SchemaLink>
                    <Display>Item appears in</Display>
                    <Property>IConnectRestriction</Property>
                    <Model remove=""true"">ANY</Model>
                  </ns:SchemaLink>
                </ns:SchemaLinks>
              </xs:appinfo>
            </xs:annotation>
            <xs:complexType>
              <xs:simpleContent>
                <xs:extension base=""xs:long"">
                  <xs:attribute ref=""LClass"" fixed=""RoleAssignment""/>
                </xs:extension>
              </xs:simpleContent>
            </xs:complexType>
            <xs:keyref name=""RoleAssignment_MyRoleRestriction"" refer=""RoleAssignment_ID"">
              <xs:selector xpath="".""></xs:selector>
              <xs:field xpath=""@xsi:nil"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""/>
            </xs:keyref>
          </xs:element>
        </xs:sequence>
      </xs:extension>
    </xs:complexContent>
  </xs:complexType>"
                };
            }
            if (partial || !RawSchema.Partial)
                return;

            EntitySchema schema = RawSchema.FinishSchema(IConnect.Schema);
            
            SchemaProperties.RT_Source = schema.AddDataProperty(typeof(System.String), "RT_Source");
            SchemaProperties.RT_Source.SetTag(DYNTAGS.VIRTUAL, true);
            SchemaProperties.RT_Source.SetTag(DYNTAGS.RUNTIME, true);
            SchemaProperties.RT_Source.SetTag(DYNTAGS.COMPUTED, true);
            SchemaProperties.MyRoleRestriction = schema.AddNavLProperty("MyRoleRestriction", RoleAssignment.RawSchema, "MyRoleRestriction_ID_PROP");
        }
        
        static IConnectInstance()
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
        
        public partial class SchemaProperties : IConnect.SchemaProperties
        {
            public static SchemaDataProperty RT_Source;
            public static SchemaNavLProperty MyRoleRestriction;
        }
        
        #endregion
    }

    [ContainedEntity(typeof(WebSvcConnect)), Description("Master data for WCF/WebService Inbound")]
    public partial class WebSvcConnect : IConnectInstance
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.String SourceIP_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.Boolean WildcardMode_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.Boolean UnlimitedMode_PROP;

        [RuntimeOnly, NotPersistent, ComputedValue, VirtualValue]
        public override System.String RT_Source { get { return this.SourceIP; }}
        public WebSvcConnect()
        {
            this.SourceIP_PROP = "";
            this.WildcardMode_PROP = false;
            this.UnlimitedMode_PROP = false;
        }
        
        internal new static WebSvcConnect CreateEntity()
        {
            return new WebSvcConnect();
        }
        
        [DisplayText("Source IP"), Description("Source IP of calling web service; for web service client object(s)")]
        public virtual System.String SourceIP
        {
            get { return this.SourceIP_PROP; }
            
            set
            {
                if (this.SourceIP_PROP == value) { return; }
                SchemaProperties.SourceIP.SetData(this, value);
            }
        }
        [DisplayText("Wildcard mode"), Description("client's role assignments are matched by wildcard (*) mask in this record's role and restriction attributes")]
        public virtual System.Boolean WildcardMode
        {
            get { return this.WildcardMode_PROP; }
            
            set
            {
                if (this.WildcardMode_PROP == value) { return; }
                SchemaProperties.WildcardMode.SetData(this, value);
            }
        }
        [DisplayText("Unlimited mode"), Description("when selected, client's role assignments are *not* checked (``unlimited execution'')")]
        public virtual System.Boolean UnlimitedMode
        {
            get { return this.UnlimitedMode_PROP; }
            
            set
            {
                if (this.UnlimitedMode_PROP == value) { return; }
                SchemaProperties.UnlimitedMode.SetData(this, value);
            }
        }
        
        #region Schema
        
        private static void InitializeSchema(Boolean partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(WebSvcConnect),
#if MOBILE
                                null
#else
                                CreateEntity
#endif
                ,
                                "websvcconnect", "WebSvcConnect"
                ){
                    RawXmlSchema = @"<xs:complexType xmlns:xs=""http://www.w3.org/2001/XMLSchema"" id=""WebSvcConnect"" name=""WebSvcConnect"" Display=""WebSvcConnect"" SClass=""False"">
    <xs:annotation>
      <xs:documentation>Master data for WCF/WebService Inbound</xs:documentation>
    </xs:annotation>
    <xs:complexContent xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
      <xs:extension base=""iconnectinstance"">
        <xs:sequence>
          <xs:element name=""SourceIP"" Display=""Source IP"" Null=""False"" SpecialType=""IP"">
            <xs:annotation>
              <xs:documentation>Source IP of calling web service; for web service client object(s)</xs:documentation>
            </xs:annotation>
            <xs:simpleType>
              <xs:restriction base=""xs:string"">
                <xs:maxLength value=""20""/>
              </xs:restriction>
            </xs:simpleType>
          </xs:element>
          <xs:element name=""WildcardMode"" Display=""Wildcard mode"" Null=""False"">
            <xs:annotation>
              <xs:documentation>client's role assignments are matched by wildcard (*) mask in this record's role and restriction attributes</xs:documentation>
            </xs:annotation>
          </xs:element>
          <xs:element name=""UnlimitedMode"" Display=""Unlimited mode"" Null=""False"">
            <xs:annotation>
              <xs:documentation>when selected, client's role assignments are *not* checked (``unlimited execution'')</xs:documentation>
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

            EntitySchema schema = RawSchema.FinishSchema(IConnectInstance.Schema);
            
            SchemaProperties.SourceIP = schema.AddDataProperty(typeof(System.String), "SourceIP");
            SchemaProperties.WildcardMode = schema.AddDataProperty(typeof(System.Boolean), "WildcardMode");
            SchemaProperties.UnlimitedMode = schema.AddDataProperty(typeof(System.Boolean), "UnlimitedMode");
        }
        
        static WebSvcConnect()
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
        
        public new partial class SchemaProperties : IConnectInstance.SchemaProperties
        {
            public static SchemaDataProperty SourceIP;
            public static SchemaDataProperty WildcardMode;
            public static SchemaDataProperty UnlimitedMode;
        }
        
        #endregion
    }

    [ContainedEntity(typeof(EmailInInstance)), Description("Master data for Email Inbound")]
    public partial class EmailInInstance : IConnectInstance
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.String SourceEmail_PROP;

        [RuntimeOnly, NotPersistent, ComputedValue, VirtualValue]
        public override System.String RT_Source { get { return this.SourceEmail; }}
        public EmailInInstance()
        {
            this.SourceEmail_PROP = "";
        }
        
        internal new static EmailInInstance CreateEntity()
        {
            return new EmailInInstance();
        }
        
        [DisplayText("Source e-mail"), Description("E-mail address from which to accept inbound e-mail message; @domain only is also ok. Also accepted is a semicolon-separated list of accounts/domains.")]
        public virtual System.String SourceEmail
        {
            get { return this.SourceEmail_PROP; }
            
            set
            {
                if (this.SourceEmail_PROP == value) { return; }
                SchemaProperties.SourceEmail.SetData(this, value);
            }
        }
        
        #region Schema
        
        private static void InitializeSchema(Boolean partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(EmailInInstance),
#if MOBILE
                                null
#else
                                CreateEntity
#endif
                ,
                                "emailininstance", "EmailInInstance"
                ){
                    RawXmlSchema = @"<xs:complexType xmlns:xs=""http://www.w3.org/2001/XMLSchema"" id=""EmailInInstance"" name=""EmailInInstance"" Display=""EmailInInstance"" SClass=""False"">
    <xs:annotation>
      <xs:documentation>Master data for Email Inbound</xs:documentation>
    </xs:annotation>
    <xs:complexContent xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
      <xs:extension base=""iconnectinstance"">
        <xs:sequence>
          <xs:element name=""SourceEmail"" Display=""Source e-mail"" Null=""False"">
            <xs:annotation>
              <xs:documentation>E-mail address from which to accept inbound e-mail message; @domain only is also ok. Also accepted is a semicolon-separated list of accounts/domains.</xs:documentation>
            </xs:annotation>
            <xs:simpleType>
              <xs:restriction base=""xs:string"">
                <xs:maxLength value=""80""/>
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

            EntitySchema schema = RawSchema.FinishSchema(IConnectInstance.Schema);
            
            SchemaProperties.SourceEmail = schema.AddDataProperty(typeof(System.String), "SourceEmail");
        }
        
        static EmailInInstance()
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
        
        public new partial class SchemaProperties : IConnectInstance.SchemaProperties
        {
            public static SchemaDataProperty SourceEmail;
        }
        
        #endregion
    }

    [StartupEntity, Description("Master data for VirtualCenter Connections")]
    public partial class VCConnect : IConnectSettings
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.String ScriptLibraryFolder_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.String LIST_ImportModules_PROP;

        [RuntimeOnly, ComputedValue, VirtualValue]
        public override System.String RT_DisplayValue { get { return this.ScriptLibraryFolder; }}
        public VCConnect()
        {
            this.ScriptLibraryFolder_PROP = "";
            this.LIST_ImportModules_PROP = "";
        }
        
        internal new static VCConnect CreateEntity()
        {
            return new VCConnect();
        }
        
        [DisplayText("Script directory"), Description("Where this VirtualCenter's Powershell Library Scripts are located")]
        public virtual System.String ScriptLibraryFolder
        {
            get { return this.ScriptLibraryFolder_PROP; }
            
            set
            {
                if (this.ScriptLibraryFolder_PROP == value) { return; }
                SchemaProperties.ScriptLibraryFolder.SetData(this, value);
            }
        }
        [DisplayText("Customer Modules"), Description("Customer Script to import before any other Script")]
        public virtual System.String LIST_ImportModules
        {
            get { return this.LIST_ImportModules_PROP; }
            
            set
            {
                if (this.LIST_ImportModules_PROP == value) { return; }
                SchemaProperties.LIST_ImportModules.SetData(this, value);
            }
        }
        
        #region Schema
        
        private static void InitializeSchema(Boolean partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(VCConnect),
#if MOBILE
                                null
#else
                                CreateEntity
#endif
                ,
                                "vcconnect", "VCConnect"
                ){
                    RawXmlSchema = @"<xs:complexType xmlns:xs=""http://www.w3.org/2001/XMLSchema"" id=""VCConnect"" name=""VCConnect"" Display=""VCConnect"" SClass=""False"">
    <xs:annotation>
      <xs:documentation>Master data for VirtualCenter Connections</xs:documentation>
    </xs:annotation>
    <xs:complexContent xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
      <xs:extension base=""iconnectsettings"">
        <xs:sequence>
          <xs:element name=""ScriptLibraryFolder"" Display=""Script directory"" Null=""False"">
            <xs:annotation>
              <xs:documentation>Where this VirtualCenter's Powershell Library Scripts are located</xs:documentation>
            </xs:annotation>
            <xs:simpleType>
              <xs:restriction base=""xs:string"">
                <xs:maxLength value=""255""/>
              </xs:restriction>
            </xs:simpleType>
          </xs:element>
          <xs:element name=""LIST_ImportModules"" Display=""Customer Modules"">
            <xs:annotation>
              <xs:documentation>Customer Script to import before any other Script</xs:documentation>
            </xs:annotation>
            <xs:simpleType>
              <xs:restriction base=""xs:string"">
                <xs:maxLength value=""254""/>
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
            
            SchemaProperties.ScriptLibraryFolder = schema.AddDataProperty(typeof(System.String), "ScriptLibraryFolder");
            SchemaProperties.LIST_ImportModules = schema.AddDataProperty(typeof(System.String), "LIST_ImportModules");
        }
        
        static VCConnect()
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
            public static SchemaDataProperty ScriptLibraryFolder;
            public static SchemaDataProperty LIST_ImportModules;
        }
        
        #endregion
    }

    [ContainedEntity(typeof(SQLConnect)), Description("Master connection data for SQLConnection")]
    public partial class SQLConnect : IConnectCred
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.String ConnectionString_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.Int64 MyUserCredential_ID_PROP;

        [RuntimeOnly, ComputedValue, VirtualValue]
        public override System.String RT_DisplayValue { get { return (Object)MyUserCredential == null ? this.CredUser : MyUserCredential.DisplayName; }}
        public SQLConnect()
        {
            this.ConnectionString_PROP = "";
            this.MyUserCredential_ID_PROP = 0;
        }
        
        internal new static SQLConnect CreateEntity()
        {
            return new SQLConnect();
        }
        
        [DisplayText("Connection String"), Description("Connection string to use for authentication, for Impersonation purpose")]
        public virtual System.String ConnectionString
        {
            get { return this.ConnectionString_PROP; }
            
            set
            {
                if (this.ConnectionString_PROP == value) { return; }
                SchemaProperties.ConnectionString.SetData(this, value);
            }
        }
        [NotData, DisplayText("User Credential"), AlsoAssociatedWith(typeof(UserCredentials), Schema.PropUserCredentialsSQL.SQLConnect)]
        public virtual UserCredentials MyUserCredential
        {
            get { return this.GetMyUserCredential(); }
            set { this.SetMyUserCredential(value); }
        }
        public virtual UserCredentials GetMyUserCredential() { UserCredentials result = Navigate1<UserCredentials>(UserCredentials.Schema, SQLConnect.SchemaProperties.MyUserCredential); return FilterGetMyUserCredential(result); }
        protected virtual UserCredentials FilterGetMyUserCredential(UserCredentials result) { return result; }
        public virtual void SetMyUserCredential(UserCredentials value) { this.MyUserCredential_ID = (object) value == null ? 0 : value.ID; }
    
        [HiddenInEditor, ExcludeFrom(Persistence.ALL), NotData]
        public virtual System.Int64 MyUserCredential_ID
        {
            get { return this.MyUserCredential_ID_PROP; }
            
            set
            {
                if (this.MyUserCredential_ID_PROP == value) { return; }
                SchemaProperties.MyUserCredential.SetData(this, value);
            }
        }
        
        #region Schema
        
        private static void InitializeSchema(Boolean partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(SQLConnect),
#if MOBILE
                                null
#else
                                CreateEntity
#endif
                ,
                                "sqlconnect", "SQLConnect"
                ){
                    RawXmlSchema = @"<xs:complexType xmlns:xs=""http://www.w3.org/2001/XMLSchema"" id=""SQLConnect"" name=""SQLConnect"" Display=""SQLConnect"" SClass=""False"">
    <xs:annotation>
      <xs:documentation>Master connection data for SQLConnection</xs:documentation>
    </xs:annotation>
    <xs:complexContent xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
      <xs:extension base=""iconnectcred"">
        <xs:sequence>
          <xs:element name=""ConnectionString"" Display=""Connection String"">
            <xs:annotation>
              <xs:documentation>Connection string to use for authentication, for Impersonation purpose</xs:documentation>
            </xs:annotation>
            <xs:simpleType>
              <xs:restriction base=""xs:string"">
                <xs:maxLength value=""1000""/>
              </xs:restriction>
            </xs:simpleType>
          </xs:element>
          <xs:element name=""MyUserCredential"" Display=""User Credential"" Temp=""True"">
            <xs:annotation xmlns:ns=""http://www.vendor.example/xmlns/DALVIRENModelAnnotations"">
              <xs:appinfo>
                <ns:SchemaLinks>
                  <ns:SchemaLink>
                    <Display>Item appears in</Display>
                    <Property>SQLConnect</Property>
                    <Model remove=""true"">ANY</Model>
                  </ns:SchemaLink>
                </ns:SchemaLinks>
              </xs:appinfo>
            </xs:annotation>
            <xs:complexType>
              <xs:simpleContent>
                <xs:extension base=""xs:long"">
                  <xs:attribute ref=""LClass"" fixed=""UserCredentials""/>
                </xs:extension>
              </xs:simpleContent>
            </xs:complexType>
            <xs:keyref name=""UserCredentials_MyUserCredential"" refer=""UserCredentials_ID"">
              <xs:selector xpath="".""></xs:selector>
              <xs:field xpath=""@xsi:nil"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""/>
            </xs:keyref>
          </xs:element>
        </xs:sequence>
      </xs:extension>
    </xs:complexContent>
  </xs:complexType>"
                };
            }
            if (partial || !RawSchema.Partial)
                return;

            EntitySchema schema = RawSchema.FinishSchema(IConnectCred.Schema);
            
            SchemaProperties.ConnectionString = schema.AddDataProperty(typeof(System.String), "ConnectionString");
            SchemaProperties.MyUserCredential = schema.AddNavLProperty("MyUserCredential", UserCredentials.RawSchema, "MyUserCredential_ID_PROP");
        }
        
        static SQLConnect()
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
        
        public new partial class SchemaProperties : IConnectCred.SchemaProperties
        {
            public static SchemaDataProperty ConnectionString;
            public static SchemaNavLProperty MyUserCredential;
        }
        
        #endregion
    }

    [ContainedEntity(typeof(AzureHomeConnect)), Description("Master connection data for AzureHomeConnection")]
    public partial class AzureHomeConnect : IConnectCred
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.String CertThumbprint_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.String ApplicationID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.String TenantID_PROP;

        [RuntimeOnly, ComputedValue, VirtualValue]
        public override System.String RT_DisplayValue { get { return "Application ID: " + this.ApplicationID; }}
        public AzureHomeConnect()
        {
            this.CertThumbprint_PROP = "";
            this.ApplicationID_PROP = "";
            this.TenantID_PROP = "";
        }
        
        internal new static AzureHomeConnect CreateEntity()
        {
            return new AzureHomeConnect();
        }
        
        [DisplayText("Certificate Thumbprint"), Description("Default certificate thumbprint in certificate store of client machine")]
        public virtual System.String CertThumbprint
        {
            get { return this.CertThumbprint_PROP; }
            
            set
            {
                if (this.CertThumbprint_PROP == value) { return; }
                SchemaProperties.CertThumbprint.SetData(this, value);
            }
        }
        [DisplayText("Application ID"), Description("ID of Azure Application - (Required) to connect to Azure instance via PowerShell")]
        public virtual System.String ApplicationID
        {
            get { return this.ApplicationID_PROP; }
            
            set
            {
                if (this.ApplicationID_PROP == value) { return; }
                SchemaProperties.ApplicationID.SetData(this, value);
            }
        }
        [DisplayText("Tenant ID"), Description("ID of Tenant instance - (Required) to connect to Azure instance via PowerShell")]
        public virtual System.String TenantID
        {
            get { return this.TenantID_PROP; }
            
            set
            {
                if (this.TenantID_PROP == value) { return; }
                SchemaProperties.TenantID.SetData(this, value);
            }
        }
        
        #region Schema
        
        private static void InitializeSchema(Boolean partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(AzureHomeConnect),
#if MOBILE
                                null
#else
                                CreateEntity
#endif
                ,
                                "azurehomeconnect", "AzureHomeConnect"
                ){
                    RawXmlSchema = @"<xs:complexType xmlns:xs=""http://www.w3.org/2001/XMLSchema"" id=""AzureHomeConnect"" name=""AzureHomeConnect"" Display=""AzureHomeConnect"" SClass=""False"">
    <xs:annotation>
      <xs:documentation>Master connection data for AzureHomeConnection</xs:documentation>
    </xs:annotation>
    <xs:complexContent xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
      <xs:extension base=""iconnectcred"">
        <xs:sequence>
          <xs:element name=""CertThumbprint"" Display=""Certificate Thumbprint"" Null=""False"">
            <xs:annotation>
              <xs:documentation>Default certificate thumbprint in certificate store of client machine</xs:documentation>
            </xs:annotation>
            <xs:simpleType>
              <xs:restriction base=""xs:string"">
                <xs:maxLength value=""40""/>
              </xs:restriction>
            </xs:simpleType>
          </xs:element>
          <xs:element name=""ApplicationID"" Display=""Application ID"" Null=""False"">
            <xs:annotation>
              <xs:documentation>ID of Azure Application - (Required) to connect to Azure instance via PowerShell</xs:documentation>
            </xs:annotation>
            <xs:simpleType>
              <xs:restriction base=""xs:string"">
                <xs:maxLength value=""40""/>
              </xs:restriction>
            </xs:simpleType>
          </xs:element>
          <xs:element name=""TenantID"" Display=""Tenant ID"" Null=""False"">
            <xs:annotation>
              <xs:documentation>ID of Tenant instance - (Required) to connect to Azure instance via PowerShell</xs:documentation>
            </xs:annotation>
            <xs:simpleType>
              <xs:restriction base=""xs:string"">
                <xs:maxLength value=""40""/>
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

            EntitySchema schema = RawSchema.FinishSchema(IConnectCred.Schema);
            
            SchemaProperties.CertThumbprint = schema.AddDataProperty(typeof(System.String), "CertThumbprint");
            SchemaProperties.ApplicationID = schema.AddDataProperty(typeof(System.String), "ApplicationID");
            SchemaProperties.TenantID = schema.AddDataProperty(typeof(System.String), "TenantID");
        }
        
        static AzureHomeConnect()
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
        
        public new partial class SchemaProperties : IConnectCred.SchemaProperties
        {
            public static SchemaDataProperty CertThumbprint;
            public static SchemaDataProperty ApplicationID;
            public static SchemaDataProperty TenantID;
        }
        
        #endregion
    }
}
