namespace Com.JalreNix.UI.ClientModel
{
  using System;
  using System.Xml.Serialization;
  using System.Diagnostics;
  using Com.JalreNix.Util.Entities.Framework;
  [System.CodeDom.Compiler.GeneratedCodeAttribute("Entity Compiler", "5.5.396.0")]
  public partial class IConnectInstance : IConnect {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String RT_Source_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Int64 MyRoleRestriction_ID_PROP;
    public IConnectInstance() {
      this.RT_Source_PROP = "";
      this.MyRoleRestriction_ID_PROP = 0;
    }
    internal static IConnectInstance CreateEntity() {
      return new IConnectInstance();
    }
    public String RT_Source {
      get {
        return this.RT_Source_PROP;
      }
      set {
        if ((this.RT_Source_PROP == value)) {
          return;
        }
        SchemaProperties.RT_Source.SetData(this, value);
      }
    }
    public virtual Int64 MyRoleRestriction_ID {
      get {
        return this.MyRoleRestriction_ID_PROP;
      }
      set {
        if ((this.MyRoleRestriction_ID_PROP == value)) {
          return;
        }
        this.MyRoleRestriction_ID_PROP = value;
      }
    }
    private static void InitializeSchema(bool partial = true) {
      if ((RawSchema == null)) {
        RawSchema = new EntitySchema(typeof(IConnectInstance), new EntitySchema.CreationDelegate(CreateEntity), "iconnectinstance", "IConnectInstance");
      }
      if (!((partial || !RawSchema.Partial))) {
        EntitySchema schema = RawSchema.FinishSchema(IConnect.Schema);
        SchemaProperties.RT_Source = schema.AddDataProperty(typeof(String), "RT_Source");
        SchemaProperties.MyRoleRestriction_ID = schema.AddDataProperty(typeof(Int64), "MyRoleRestriction_ID");
      }
    }
    static IConnectInstance() {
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
    public new partial class SchemaProperties : IConnect.SchemaProperties {
      public static SchemaDataProperty RT_Source;
      public static SchemaDataProperty MyRoleRestriction_ID;
    }
  }
}
