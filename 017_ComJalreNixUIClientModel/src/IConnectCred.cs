namespace Com.JalreNix.UI.ClientModel
{
  using System;
  using System.Xml.Serialization;
  using System.Diagnostics;
  using Com.JalreNix.Util.Entities.Framework;
  [System.CodeDom.Compiler.GeneratedCodeAttribute("Entity Compiler", "5.5.396.0")]
  public partial class IConnectCred : IConnectSettings {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String CredUser_PROP;
    public IConnectCred() {
      this.CredUser_PROP = "";
    }
    public String CredUser {
      get {
        return this.CredUser_PROP;
      }
      set {
        if ((this.CredUser_PROP == value)) {
          return;
        }
        SchemaProperties.CredUser.SetData(this, value);
      }
    }
    private static void InitializeSchema(bool partial = true) {
      if ((RawSchema == null)) {
        RawSchema = new EntitySchema(typeof(IConnectCred), null, "iconnectcred", "IConnectCred");
      }
      if (!((partial || !RawSchema.Partial))) {
        EntitySchema schema = RawSchema.FinishSchema(IConnectSettings.Schema);
        SchemaProperties.CredUser = schema.AddDataProperty(typeof(String), "CredUser");
      }
    }
    static IConnectCred() {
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
    public new partial class SchemaProperties : IConnectSettings.SchemaProperties {
      public static SchemaDataProperty CredUser;
    }
  }
}
