using Com.JalreNix.Util.Entities.Framework;
using System.Diagnostics;

namespace Com.JalreNix.Base.ModelData
{
  /// <summary>
  /// Parameter set selection for script
  /// </summary>
  public class ParameterInfo : ScriptParameter
  {
    /// <summary>Semicolon separated parametersets string</summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected  System.String ParameterSetSelection_PROP;
    /// <summary>Passed to delegation</summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected  System.Boolean DelegateRequireReason_PROP;


    /// <summary>
    /// Initializes a new instance of the ParameterInfo class.
    /// </summary>
    public ParameterInfo()
    {
      // Empty by default; the value is a semicolon-separated list of parameter set names.
      ParameterSetSelection_PROP = ""; 
      DelegateRequireReason_PROP = false; 
    }
    

    internal static new ParameterInfo CreateEntity() { return new ParameterInfo(); }
    
    #region Properties


    #region Schema Properties

    /// <summary>Semicolon separated parametersets string</summary>
    public virtual System.String ParameterSetSelection
	{
      get { return ParameterSetSelection_PROP; }
      // Equal values return early; any other value is written through the schema property, not
      // directly to the field.
      set { if (ParameterSetSelection_PROP == value) {return;} SchemaProperties.ParameterSetSelection.SetData(this, value); }
    }
        
    /// <summary>Passed to delegation</summary>
    public virtual System.Boolean DelegateRequireReason
	{
      get { return DelegateRequireReason_PROP; }
      // Only a change to the flag goes through SetData; writing the same value does nothing.
      set { if (DelegateRequireReason_PROP == value) {return;} SchemaProperties.DelegateRequireReason.SetData(this, value); }
    }
        

    #endregion // Schema Properties
    

    #region Virtual Properties
    
    #endregion //Virtual Properties
 

    #endregion // Properties
    
    public new class SchemaProperties : ScriptParameter.SchemaProperties
    {
      /// <summary>Semicolon separated parametersets string</summary>
      public static SchemaDataProperty ParameterSetSelection;
      /// <summary>Passed to delegation</summary>
      public static SchemaDataProperty DelegateRequireReason;

    }


    #region Entity Schema

    /// <summary>
    /// Same two-phase setup as the other entities: the partial call registers the type, and a later
    /// call with partial false adds the properties once.
    /// </summary>
    private  static void InitializeSchema(System.Boolean partial = true)
    {
      if (null == RawSchema)
      {
        RawSchema = new EntitySchema(typeof(ParameterInfo), CreateEntity, "parameterinfo", "ParameterInfo");
      }
      if (partial || !RawSchema.Partial) return;
      // The base ScriptParameter schema is finished first, so the inherited properties exist
      // before this type adds its own.
      var schema = RawSchema.FinishSchema(ScriptParameter.Schema);
      
      // Schema properties
      SchemaProperties.ParameterSetSelection = schema.AddDataProperty(typeof(System.String), "ParameterSetSelection");
      SchemaProperties.DelegateRequireReason = schema.AddDataProperty(typeof(System.Boolean), "DelegateRequireReason");

    }

    static ParameterInfo()
    {      
      // Only the bare schema is built here; ParameterSetSelection and DelegateRequireReason exist
      // after the first access to Schema.
      InitializeSchema();
    }
    
    /// <summary>
    /// Static Schema ParameterInfo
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
    /// Schema of static instances of ParameterInfo
    /// This is the base schema of dynamic instances: RawSchema is identical with Schema.
    ///<para>This definition has been overridden in Base ParameterInfo.RawSchema only.</para>
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public EntitySchema StaticSchema { get {return Schema;} }

    
    #endregion // Entity Schema

    #endregion // Entity Schema Support Region

  }//ParameterInfo
}
