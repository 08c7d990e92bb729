namespace Com.JalreNix.UI.ClientModel
{
  using System;
  using System.Xml.Serialization;
  using System.Diagnostics;
  using Com.JalreNix.Util.Entities.Framework;
  [System.CodeDom.Compiler.GeneratedCodeAttribute("Entity Compiler", "5.5.396.0")]
  public partial class IConnect : BaseEntity {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String RT_DisplayValue_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean Active_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean RT_NoLicense_PROP;
    public IConnect() {
      this.RT_DisplayValue_PROP = "";
      this.Active_PROP = false;
      this.RT_NoLicense_PROP = false;
    }
    public String RT_DisplayValue {
      get {
        return this.RT_DisplayValue_PROP;
      }
      set {
        if ((this.RT_DisplayValue_PROP == value)) {
          return;
        }
        SchemaProperties.RT_DisplayValue.SetData(this, value);
      }
    }
    public Boolean Active {
      get {
        return this.Active_PROP;
      }
      set {
        if ((this.Active_PROP == value)) {
          return;
        }
        SchemaProperties.Active.SetData(this, value);
      }
    }
    public Boolean RT_NoLicense {
      get {
        return this.RT_NoLicense_PROP;
      }
      set {
        if ((this.RT_NoLicense_PROP == value)) {
          return;
        }
        SchemaProperties.RT_NoLicense.SetData(this, value);
      }
    }
    private static void InitializeSchema(bool partial = true) {
      if ((RawSchema == null)) {
        RawSchema = new EntitySchema(typeof(IConnect), null, "iconnect", "IConnect");
      }
      if (!((partial || !RawSchema.Partial))) {
        EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);
        SchemaProperties.RT_DisplayValue = schema.AddDataProperty(typeof(String), "RT_DisplayValue");
        SchemaProperties.Active = schema.AddDataProperty(typeof(Boolean), "Active");
        SchemaProperties.RT_NoLicense = schema.AddDataProperty(typeof(Boolean), "RT_NoLicense");
      }
    }
    static IConnect() {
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
      public static SchemaDataProperty RT_DisplayValue;
      public static SchemaDataProperty Active;
      public static SchemaDataProperty RT_NoLicense;
    }
  }
}
