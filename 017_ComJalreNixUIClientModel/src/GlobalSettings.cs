namespace Com.JalreNix.UI.ClientModel
{
  using System;
  using System.Xml.Serialization;
  using System.Diagnostics;
  using Com.JalreNix.Util.Entities.Framework;
  [System.CodeDom.Compiler.GeneratedCodeAttribute("Entity Compiler", "5.5.396.0")]
  public partial class GlobalSettings : BaseEntity {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String REGScriptMgr_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String UILanguage_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String SupportWebAddress_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String SupportMailAddress_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String SupportPhoneNumber_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean UseExtDB_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String REGImportModules_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String REGInternetProxy_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean REGArchiveISECheckIn_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected PwdServer PasswordServer_PROP;
    public GlobalSettings() {
      this.REGScriptMgr_PROP = "";
      this.UILanguage_PROP = "";
      this.SupportWebAddress_PROP = "";
      this.SupportMailAddress_PROP = "";
      this.SupportPhoneNumber_PROP = "";
      this.UseExtDB_PROP = false;
      this.REGImportModules_PROP = "";
      this.REGInternetProxy_PROP = "";
      this.REGArchiveISECheckIn_PROP = false;
      this.PasswordServer_PROP = PwdServer.None;
    }
    internal static GlobalSettings CreateEntity() {
      return new GlobalSettings();
    }
    public String REGScriptMgr {
      get {
        return this.REGScriptMgr_PROP;
      }
      set {
        if ((this.REGScriptMgr_PROP == value)) {
          return;
        }
        SchemaProperties.REGScriptMgr.SetData(this, value);
      }
    }
    public String UILanguage {
      get {
        return this.UILanguage_PROP;
      }
      set {
        if ((this.UILanguage_PROP == value)) {
          return;
        }
        SchemaProperties.UILanguage.SetData(this, value);
      }
    }
    public String SupportWebAddress {
      get {
        return this.SupportWebAddress_PROP;
      }
      set {
        if ((this.SupportWebAddress_PROP == value)) {
          return;
        }
        SchemaProperties.SupportWebAddress.SetData(this, value);
      }
    }
    public String SupportMailAddress {
      get {
        return this.SupportMailAddress_PROP;
      }
      set {
        if ((this.SupportMailAddress_PROP == value)) {
          return;
        }
        SchemaProperties.SupportMailAddress.SetData(this, value);
      }
    }
    public String SupportPhoneNumber {
      get {
        return this.SupportPhoneNumber_PROP;
      }
      set {
        if ((this.SupportPhoneNumber_PROP == value)) {
          return;
        }
        SchemaProperties.SupportPhoneNumber.SetData(this, value);
      }
    }
    public Boolean UseExtDB {
      get {
        return this.UseExtDB_PROP;
      }
      set {
        if ((this.UseExtDB_PROP == value)) {
          return;
        }
        SchemaProperties.UseExtDB.SetData(this, value);
      }
    }
    public String REGImportModules {
      get {
        return this.REGImportModules_PROP;
      }
      set {
        if ((this.REGImportModules_PROP == value)) {
          return;
        }
        SchemaProperties.REGImportModules.SetData(this, value);
      }
    }
    public String REGInternetProxy {
      get {
        return this.REGInternetProxy_PROP;
      }
      set {
        if ((this.REGInternetProxy_PROP == value)) {
          return;
        }
        SchemaProperties.REGInternetProxy.SetData(this, value);
      }
    }
    public Boolean REGArchiveISECheckIn {
      get {
        return this.REGArchiveISECheckIn_PROP;
      }
      set {
        if ((this.REGArchiveISECheckIn_PROP == value)) {
          return;
        }
        SchemaProperties.REGArchiveISECheckIn.SetData(this, value);
      }
    }
    public PwdServer PasswordServer {
      get {
        return this.PasswordServer_PROP;
      }
      set {
        if ((this.PasswordServer_PROP == value)) {
          return;
        }
        SchemaProperties.PasswordServer.SetData(this, value);
      }
    }
    private static void InitializeSchema(bool partial = true) {
      if ((RawSchema == null)) {
        RawSchema = new EntitySchema(typeof(GlobalSettings), new EntitySchema.CreationDelegate(CreateEntity), "globalsettings", "GlobalSettings");
      }
      if (!((partial || !RawSchema.Partial))) {
        EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);
        SchemaProperties.REGScriptMgr = schema.AddDataProperty(typeof(String), "REGScriptMgr");
        SchemaProperties.UILanguage = schema.AddDataProperty(typeof(String), "UILanguage");
        SchemaProperties.SupportWebAddress = schema.AddDataProperty(typeof(String), "SupportWebAddress");
        SchemaProperties.SupportMailAddress = schema.AddDataProperty(typeof(String), "SupportMailAddress");
        SchemaProperties.SupportPhoneNumber = schema.AddDataProperty(typeof(String), "SupportPhoneNumber");
        SchemaProperties.UseExtDB = schema.AddDataProperty(typeof(Boolean), "UseExtDB");
        SchemaProperties.REGImportModules = schema.AddDataProperty(typeof(String), "REGImportModules");
        SchemaProperties.REGInternetProxy = schema.AddDataProperty(typeof(String), "REGInternetProxy");
        SchemaProperties.REGArchiveISECheckIn = schema.AddDataProperty(typeof(Boolean), "REGArchiveISECheckIn");
        SchemaProperties.PasswordServer = schema.AddDataProperty(typeof(Int32), "PasswordServer");
      }
    }
    static GlobalSettings() {
      InitializeSchema(true);
    }
    internal static EntitySchema RawSchema {
      get;
      private set;
    }
    public static EntitySchema Schema {
      get {
        InitializeSchema(false);
        return RawSchema;
      }
    }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override EntitySchema VirtualSchema {
      get {
        return Schema;
      }
    }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public EntitySchema StaticSchema {
      get {
        return Schema;
      }
    }
    public partial class SchemaProperties : BaseEntity.SchemaProperties {
      public static SchemaDataProperty REGScriptMgr;
      public static SchemaDataProperty UILanguage;
      public static SchemaDataProperty SupportWebAddress;
      public static SchemaDataProperty SupportMailAddress;
      public static SchemaDataProperty SupportPhoneNumber;
      public static SchemaDataProperty UseExtDB;
      public static SchemaDataProperty REGImportModules;
      public static SchemaDataProperty REGInternetProxy;
      public static SchemaDataProperty REGArchiveISECheckIn;
      public static SchemaDataProperty PasswordServer;
    }
  }
}
