/*********************************************************************
 * LOGIC CONTAINED HERE WILL BE PRESERVED BETWEEN RE-ENGINEERING
 ********************************************************************/

namespace Com.JalreNix.Base.ModelData
{
using System.Diagnostics;
using System.Linq;
using System.Security;

  using Com.JalreNix.Util.Entities.Framework;
  using Com.JalreNix.Util.Logging;
  using Com.JalreNix.Util.Util;
  using Com.JalreNix.Util.Entities;


/// <summary>
/// base implementation resolving the script parameter via the param proxy
/// </summary>
public abstract class ParamValueItemImpl : ParamValueItem
  {

    /// <summary>
    /// Initializes empty ParamValueItemImpl
    /// </summary>
    public ParamValueItemImpl() {
    }

    #region SCHEMA

    /// <summary>
    /// Method InitializeSchema - called once per class from static constructor.
    /// </summary>
    /// <param name="partial">bool with initial value = true</param>/// <remarks>Attention: LISTS ARE HARD TO GET EARLY - this is not the full schema until late.
    /// but the inherited schema part of our EntitySchema is correct</remarks>
    static private void InitializeSchema(bool partial = true) {
      if (RawSchema == null) {
        RawSchema = new EntitySchema(typeof(ParamValueItemImpl), null, "paramvalueitemimpl", "ParamValueItemImpl");
      }
      if (!partial && RawSchema.Partial) {
          // Only chains the inherited schema; this class adds no persisted properties.
          EntitySchema LocalBaseSchema = RawSchema.FinishSchema(ParamValueItem.Schema);
          #region Custom Code (ParamValueItemImpl RawSchema) #


          #endregion
          #region Schema

          #region Custom Code (ParamValueItemImpl RawSchema) ##


          #endregion
          #endregion
      }
    }


    /// <summary>
    ///  Static CTOR to force only InitializeSchema call
    /// </summary>
    static ParamValueItemImpl() {
      InitializeSchema();
    }


    /// <summary>
    /// RawSchema is the partial schema of the current class - properties of this class and read access to all referenced *Sets
    /// </summary>
    /// <remarks>At this time - called just after CreationDelegate</remarks>
    static internal EntitySchema RawSchema {get; private set;}

    /// <summary>
    /// Schema is the full schema including full propertyset of all inherited Properties
    /// </summary>
    static public EntitySchema Schema {
      get {
        InitializeSchema(false);
        return RawSchema;
      }
    }

    /// <summary>
    /// VirtualSchema returns the full schema including full propertyset of all inherited Properties
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override EntitySchema VirtualSchema  {
      get {
        return Schema;
      }
    }

    /// <summary>
    /// StaticSchema returns the full schema including full propertyset of all inherited Properties
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public EntitySchema StaticSchema {
      get {
        return Schema;
      }
    }


    #endregion

    #region Custom Code (ParamValueItemImpl general) #


  /// <summary>
  /// Returns 0 when there is no proxy, the proxy's reference is missing, or no script parameter is
  /// set.
  /// </summary>
  public override long RT_MyScriptParameter_ID {
       get {
         // MyParamProxy navigates again on each access, so this getter may resolve it up to three
         // times.
         if (MyParamProxy == null || MyParamProxy.RT_RefMissing || MyParamProxy.MyScriptParameter == null) {
           return 0;
         }
         return MyParamProxy.MyScriptParameter.ID;
       }
       set {
         // Derived from the proxy, so writes are ignored apart from the debug assertion.
         Log.DALVIREN.DbgAssertFormat("Don't set ParamValue.RT_MyScriptParameter shortcut of {0} - read-only RUNTIME property!", ToStringD());
       }
  }

  /// <summary>
  /// Unlike the ID getter, this does not check RT_RefMissing and returns whatever the proxy holds.
  /// </summary>
  public override ScriptParameter GetRT_MyScriptParameter() {
    if (MyParamProxy == null) {
      return null;
    }
    return MyParamProxy.MyScriptParameter;
  }

    #endregion

    /// <summary>
    /// Schema properties of ParamValueItemImpl
    /// </summary>
    public new class SchemaProperties : ParamValueItem.SchemaProperties {
      public SchemaProperties() {
      }
    }

}
}
