namespace Com.JalreNix.UI.ClientModel
{
  using System;
  using System.Xml.Serialization;
  using System.Diagnostics;
  using Com.JalreNix.Util.Entities.Framework;
  [System.CodeDom.Compiler.GeneratedCodeAttribute("Entity Compiler", "5.5.396.0")]
  public partial class EntityInfo : BaseOwnedEntity {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String SourceType_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Int64 SourceID_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String SourceHint_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String IDLIST_Tags_PROP;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String RT_LIST_TagNames_PROP;
    public EntityInfo() {
      this.SourceType_PROP = "";
      this.SourceID_PROP = 0;
      this.SourceHint_PROP = "";
      this.IDLIST_Tags_PROP = "";
      this.RT_LIST_TagNames_PROP = "";
    }
    internal static EntityInfo CreateEntity() {
      return new EntityInfo();
    }
    public String SourceType {
      get {
        return this.SourceType_PROP;
      }
      set {
        if ((this.SourceType_PROP == value)) {
          return;
        }
        SchemaProperties.SourceType.SetData(this, value);
      }
    }
    public Int64 SourceID {
      get {
        return this.SourceID_PROP;
      }
      set {
        if ((this.SourceID_PROP == value)) {
          return;
        }
        SchemaProperties.SourceID.SetData(this, value);
      }
    }
    public String SourceHint {
      get {
        return this.SourceHint_PROP;
      }
      set {
        if ((this.SourceHint_PROP == value)) {
          return;
        }
        SchemaProperties.SourceHint.SetData(this, value);
      }
    }
    public String IDLIST_Tags {
      get {
        return this.IDLIST_Tags_PROP;
      }
      set {
        if ((this.IDLIST_Tags_PROP == value)) {
          return;
        }
        SchemaProperties.IDLIST_Tags.SetData(this, value);
      }
    }
    public String RT_LIST_TagNames {
      get {
        return this.RT_LIST_TagNames_PROP;
      }
      set {
        if ((this.RT_LIST_TagNames_PROP == value)) {
          return;
        }
        SchemaProperties.RT_LIST_TagNames.SetData(this, value);
      }
    }
    private static void InitializeSchema(bool partial = true) {
      if ((RawSchema == null)) {
        RawSchema = new EntitySchema(typeof(EntityInfo), new EntitySchema.CreationDelegate(CreateEntity), "entityinfo", "EntityInfo");
      }
      if (!((partial || !RawSchema.Partial))) {
        EntitySchema schema = RawSchema.FinishSchema(BaseOwnedEntity.Schema);
        SchemaProperties.SourceType = schema.AddDataProperty(typeof(String), "SourceType");
        SchemaProperties.SourceID = schema.AddDataProperty(typeof(Int64), "SourceID");
        SchemaProperties.SourceHint = schema.AddDataProperty(typeof(String), "SourceHint");
        SchemaProperties.IDLIST_Tags = schema.AddDataProperty(typeof(String), "IDLIST_Tags");
        SchemaProperties.RT_LIST_TagNames = schema.AddDataProperty(typeof(String), "RT_LIST_TagNames");
      }
    }
    static EntityInfo() {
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
    public partial class SchemaProperties : BaseOwnedEntity.SchemaProperties {
      public static SchemaDataProperty SourceType;
      public static SchemaDataProperty SourceID;
      public static SchemaDataProperty SourceHint;
      public static SchemaDataProperty IDLIST_Tags;
      public static SchemaDataProperty RT_LIST_TagNames;
    }
  }
}
