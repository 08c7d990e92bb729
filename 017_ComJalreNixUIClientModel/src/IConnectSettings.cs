namespace Com.JalreNix.UI.ClientModel
{
  using System;
  using System.Xml.Serialization;
  using System.Diagnostics;
  using Com.JalreNix.Util.Entities.Framework;
  [System.CodeDom.Compiler.GeneratedCodeAttribute("Entity Compiler", "5.5.396.0")]
  public partial class IConnectSettings : IConnect {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String RT_StatusInfo_PROP;
    public IConnectSettings() {
      this.RT_StatusInfo_PROP = "";
    }
    public String RT_StatusInfo {
      get {
        return this.RT_StatusInfo_PROP;
      }
      set {
        if ((this.RT_StatusInfo_PROP == value)) {
          return;
        }
        SchemaProperties.RT_StatusInfo.SetData(this, value);
      }
    }
    private static void InitializeSchema(bool partial = true) {
      if ((RawSchema == null)) {
        RawSchema = new EntitySchema(typeof(IConnectSettings), null, "iconnectsettings", "IConnectSettings");
      }
      if (!((partial || !RawSchema.Partial))) {
        EntitySchema schema = RawSchema.FinishSchema(IConnect.Schema);
        SchemaProperties.RT_StatusInfo = schema.AddDataProperty(typeof(String), "RT_StatusInfo");
      }
    }
    static IConnectSettings() {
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
      public static SchemaDataProperty RT_StatusInfo;
    }
  }
}
