/*********************************************************************
 * LOGIC CONTAINED HERE WILL BE PRESERVED BETWEEN RE-ENGINEERING
 ********************************************************************/

namespace Com.JalreNix.Base.ModelData
{
using System;
using System.Diagnostics;
using System.Linq;
using System.Security;

  using Com.JalreNix.Util.Entities.Framework;
  using Com.JalreNix.Util.Logging;
  using Com.JalreNix.Util.Util;
  using Com.JalreNix.Util.Entities;


/// <summary>
/// Generated from Persistify Entity 'ParamValue'.
/// </summary>
public class ParamValue : ParamValueItemImpl
  {
    // PROPERTY STORAGE
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
         protected string StringVal_PROP;

    /// <summary>
    /// Initializes empty ParamValue
    /// </summary>
    public ParamValue() {
      // Starts as an empty string rather than null, so RT_StringVal reads "" for a new value.
      StringVal_PROP = "";
    }

    #region Factory and Navigation

    /// <summary>
    /// Method CreateEntity.
    /// </summary>
    static internal ParamValue CreateEntity() {
      return new ParamValue();
    }

    #endregion

    #region PROPERTY ACCESSORS

#pragma warning disable 108, 109

    public virtual string StringVal {
      get {
        return StringVal_PROP;
      }
      set {
        // Equal text returns early, so assigning the same string again does not go through the
        // schema property.
        if (StringVal_PROP == value) { return; }
        SchemaProperties.StringVal.SetData(this, value);
   } }

    /// <summary>
    /// A read-only reverse navigation: the link is held by TargetVariable through its MyValue
    /// property.
    /// </summary>
    public virtual TargetVariable MyTargetVariable 
          { get {
              return GetMyTargetVariable();
   } }

    public virtual TargetVariable GetMyTargetVariable ()                 { 
      TargetVariable result = Navigate1<TargetVariable>(TargetVariable.Schema, SchemaProperties.MyTargetVariable);
      result = FilterGetMyTargetVariable(result);
      return result;
    }
    protected virtual TargetVariable FilterGetMyTargetVariable(TargetVariable result) { 
      return result;
    }
    /// <summary>
    /// Links are added from the TargetVariable side, because this entity stores no ID for it.
    /// </summary>
    public void More_MyTargetVariable(TargetVariable toAdd) {
      AddToOpposite(toAdd, SchemaProperties.MyTargetVariable);
    }

#pragma warning restore 108, 109

    #endregion

    #region SCHEMA

    /// <summary>
    /// Method InitializeSchema - called once per class from static constructor.
    /// </summary>
    /// <param name="partial">bool with initial value = true</param>/// <remarks>Attention: LISTS ARE HARD TO GET EARLY - this is not the full schema until late.
    /// but the inherited schema part of our EntitySchema is correct</remarks>
    static private void InitializeSchema(bool partial = true) {
      if (RawSchema == null) {
        RawSchema = new EntitySchema(typeof(ParamValue), CreateEntity, "paramvalue", "ParamValue");
      }
      // The full schema is built once, on the first Schema access after the static constructor, so
      // that TargetVariable.RawSchema exists.
      if (!partial && RawSchema.Partial) {
          EntitySchema baseSchema = RawSchema.FinishSchema(Base.ModelData.ParamValueItemImpl.Schema);
          #region Custom Code (ParamValue RawSchema) #


          #endregion
          #region Schema

          SchemaProperties.StringVal = baseSchema.AddDataProperty(typeof(System.String), "StringVal");
          // A reverse navigation matched by TargetVariable's MyValue field, so it needs no storage
          // field here.
          SchemaProperties.MyTargetVariable = baseSchema.AddNavRProperty("MyTargetVariable", TargetVariable.RawSchema, "MyValue");
          #region Custom Code (ParamValue RawSchema) ##


          #endregion
          #endregion
      }
    }


    /// <summary>
    ///  Static CTOR to force only InitializeSchema call
    /// </summary>
    static ParamValue() {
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

    #region Custom Code (ParamValue general) #

  /// <summary>
  /// For a plain value, the computed text is exactly the stored StringVal, with no conversion.
  /// </summary>
  public override string RT_StringVal {
    get {
      return StringVal;
    }
    set {
      StringVal = value;
    }
  }

    #endregion

    /// <summary>
    /// Schema properties of ParamValue
    /// </summary>
    public new class SchemaProperties : ParamValueItemImpl.SchemaProperties {
      public static SchemaDataProperty StringVal;
      public static SchemaNavRProperty MyTargetVariable;

      public SchemaProperties() {
      }
    }

}
}
