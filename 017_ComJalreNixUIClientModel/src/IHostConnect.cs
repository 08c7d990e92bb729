namespace Com.JalreNix.UI.ClientModel
{
  using System;
  using System.Xml.Serialization;
  using System.Diagnostics;
  using Com.JalreNix.Util.Entities.Framework;
  [System.CodeDom.Compiler.GeneratedCodeAttribute("Entity Compiler", "5.5.396.0")]
  public partial class IHostConnect : IConnectCred {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String Host_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Int32 Port_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Int32 Timeout_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean UseSSL_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String WebInstance_PROP;
    public IHostConnect() {
      this.Host_PROP = "";
      this.Port_PROP = 0;
      this.Timeout_PROP = 0;
      this.UseSSL_PROP = false;
      this.WebInstance_PROP = "";
    }
    public String Host {
      get {
        return this.Host_PROP;
      }
      set {
        if ((this.Host_PROP == value)) {
          return;
        }
        SchemaProperties.Host.SetData(this, value);
      }
    }
    public Int32 Port {
      get {
        return this.Port_PROP;
      }
      set {
        if ((this.Port_PROP == value)) {
          return;
        }
        SchemaProperties.Port.SetData(this, value);
      }
    }
    public Int32 Timeout {
      get {
        return this.Timeout_PROP;
      }
      set {
        if ((this.Timeout_PROP == value)) {
          return;
        }
        SchemaProperties.Timeout.SetData(this, value);
      }
    }
    public Boolean UseSSL {
      get {
        return this.UseSSL_PROP;
      }
      set {
        if ((this.UseSSL_PROP == value)) {
          return;
        }
        SchemaProperties.UseSSL.SetData(this, value);
      }
    }
    public String WebInstance {
      get {
        return this.WebInstance_PROP;
      }
      set {
        if ((this.WebInstance_PROP == value)) {
          return;
        }
        SchemaProperties.WebInstance.SetData(this, value);
      }
    }
    private static void InitializeSchema(bool partial = true) {
      if ((RawSchema == null)) {
        RawSchema = new EntitySchema(typeof(IHostConnect), null, "ihostconnect", "IHostConnect");
      }
      if (!((partial || !RawSchema.Partial))) {
        EntitySchema schema = RawSchema.FinishSchema(IConnectCred.Schema);
        SchemaProperties.Host = schema.AddDataProperty(typeof(String), "Host");
        SchemaProperties.Port = schema.AddDataProperty(typeof(Int32), "Port");
        SchemaProperties.Timeout = schema.AddDataProperty(typeof(Int32), "Timeout");
        SchemaProperties.UseSSL = schema.AddDataProperty(typeof(Boolean), "UseSSL");
        SchemaProperties.WebInstance = schema.AddDataProperty(typeof(String), "WebInstance");
      }
    }
    static IHostConnect() {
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
    public new partial class SchemaProperties : IConnectCred.SchemaProperties {
      public static SchemaDataProperty Host;
      public static SchemaDataProperty Port;
      public static SchemaDataProperty Timeout;
      public static SchemaDataProperty UseSSL;
      public static SchemaDataProperty WebInstance;
    }
  }
}
