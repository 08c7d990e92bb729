using Com.JalreNix.Util.Entities.Framework;
using System.Collections.Generic;
using System.Diagnostics;

namespace Com.JalreNix.Base.ModelData
{
  /// <summary>
  /// Parameter proxy with additional association parameter values like level x or custom data
  /// </summary>
  public class ParamProxy : Proxy
  {
    /// <summary>
    /// Initializes a new instance of the ParamProxy class.
    /// </summary>
    public ParamProxy()
    {
    }
    

    internal static new ParamProxy CreateEntity() { return new ParamProxy(); }
    
    #region Properties


    #region Schema Navigations
    
    /// <summary>
    /// One instance of ParamValueItem 
    /// </summary>
    public virtual IEnumerable<ParamValueItem> MyParamValueItems
    {
      // A reverse navigation: these are the ParamValueItem entities whose MyParamProxy link points
      // to this proxy.
      get { return GetMyParamValueItems(); }
    }
    
    /// <summary>
    /// One instance of ParamValueItem 
    /// </summary>
    public virtual IEnumerable<ParamValueItem> GetMyParamValueItems()
    {
      IEnumerable<ParamValueItem> result = NavigateN<ParamValueItem>(ParamValueItem.Schema, SchemaProperties.MyParamValueItems);
      result = FilterGetMyParamValueItems(result);
      return result;
    }

    /// <summary>
    /// Filter for navigation property
    /// <remarks>Property: One instance of ParamValueItem</remarks>
    /// </summary>
    protected virtual IEnumerable<ParamValueItem> FilterGetMyParamValueItems(IEnumerable<ParamValueItem> result)
    {
      return result;
    }
    
    /// <summary>
    /// Set [One instance of ParamValueItem] relation without inverse navigation
    /// </summary>
    public void More_MyParamValueItems(ParamValueItem toAdd)
    {
      // Links the item from its own side by setting its reference to this proxy; this proxy stores
      // no field for it.
      AddToOpposite(toAdd, SchemaProperties.MyParamValueItems);
    }
    
    /// <summary>
    /// One instance of ScriptParameter 
    /// </summary>
    public virtual ScriptParameter MyScriptParameter
    {
      get { return GetMyScriptParameter(); }
    }
    
    /// <summary>
    /// One instance of ScriptParameter 
    /// </summary>
    public virtual ScriptParameter GetMyScriptParameter()
    {
      ScriptParameter result = Navigate1<ScriptParameter>(ScriptParameter.Schema, SchemaProperties.MyScriptParameter);
      result = FilterGetMyScriptParameter(result);
      return result;
    }

    /// <summary>
    /// Filter for navigation property
    /// <remarks>Property: One instance of ScriptParameter</remarks>
    /// </summary>
    protected virtual ScriptParameter FilterGetMyScriptParameter(ScriptParameter result)
    {
      return result;
    }
    
    /// <summary>
    /// Set [One instance of ScriptParameter] relation without inverse navigation
    /// </summary>
    public void More_MyScriptParameter(ScriptParameter toAdd)
    {
      // Also set on the opposite side: the ScriptParameter's MyParamProxy reference is pointed at
      // this proxy.
      AddToOpposite(toAdd, SchemaProperties.MyScriptParameter);
    }
    

    #endregion // Schema Navigations


    #region Virtual Properties
    
    #endregion //Virtual Properties
 

    #endregion // Properties
    
    /// <summary>
    /// Every navigation here is a reverse view of a link held by another entity; ParamProxy keeps
    /// none of these fields itself.
    /// </summary>
    public new class SchemaProperties : Proxy.SchemaProperties
    {
      /// <summary>One instance of ParamValueItem</summary>
      public static SchemaNavRProperty MyParamValueItems;
      /// <summary>One instance of ScriptParameter</summary>
      public static SchemaNavRProperty MyScriptParameter;
      /// <summary>Many instance of ParamQueryRef</summary>
      public static SchemaNavRMProperty MyRMParamQueryRefs;

    }


    #region Entity Schema

    private  static void InitializeSchema(System.Boolean partial = true)
    {
      if (null == RawSchema)
      {
        RawSchema = new EntitySchema(typeof(ParamProxy), CreateEntity, "paramproxy", "ParamProxy");
      }
      if (partial || !RawSchema.Partial) return;
      // Proxy.Schema is finished first so the base properties are registered before the reverse
      // navigations are added.
      var schema = RawSchema.FinishSchema(Proxy.Schema);
      
      // Schema navigation properties
      SchemaProperties.MyParamValueItems = schema.AddNavRProperty("MyParamValueItems", ParamValueItem.RawSchema, "MyParamProxy");
      SchemaProperties.MyScriptParameter = schema.AddNavRProperty("MyScriptParameter", ScriptParameter.RawSchema, "MyParamProxy");
      // MyRMParamQueryRefs has no getter on this class; it is reachable only through the schema
      // property.
      SchemaProperties.MyRMParamQueryRefs = schema.AddNavRMProperty("MyRMParamQueryRefs", ParamQueryRef.RawSchema, "MyMMInputRefs");

    }

    static ParamProxy()
    {      
      InitializeSchema();
    }
    
    /// <summary>
    /// Static Schema ParamProxy
    /// </summary>
    internal static EntitySchema RawSchema { get; private set; }

    #region Entity Schema Support Region

    /// <summary>
    /// Schema of virtual instances
    /// </summary>
    public static EntitySchema Schema { get { InitializeSchema(false);return RawSchema; } }
    
    /// <summary>
    /// Schema of virtual instances
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override EntitySchema VirtualSchema
    {get {return Schema;}}

    /// <summary>
    /// Schema of static instances of ParamProxy
    /// This is the base schema of dynamic instances: RawSchema is identical with Schema.
    ///<para>This definition has been overridden in Base ParamProxy.RawSchema only.</para>
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public EntitySchema StaticSchema { get {return Schema;} }

    
    #endregion // Entity Schema

    #endregion // Entity Schema Support Region

     #region Methods

     /// <inheritdoc />
     public override bool DoSerializeOnShrink()
     {
       // A proxy is serialized on shrink only while some entity still refers to it.
       return HasAssociatedEntities();
     }


    #endregion // Methods
  }//ParamProxy
}
