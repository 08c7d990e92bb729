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
///  base class for param values/refs/commands/files
/// </summary>
public abstract class ParamValueItem : BaseEntity
  {
    // PROPERTY STORAGE
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
         protected ParamType ParamType_PROP;
    /// <summary>
    /// Backing field for HideOnRun. It starts false and is written only through
    /// SchemaProperties.HideOnRun.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
         protected bool HideOnRun_PROP;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
         protected long MyAction_ID_PROP;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
         protected long MyParamProxy_ID_PROP;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
         protected long RT_MyScriptParameter_ID_PROP;

    /// <summary>
    /// Initializes empty ParamValueItem
    /// </summary>
    public ParamValueItem() {
      // Defaults: ptDefault, visible on run, and ID 0 for every reference, which is also what the
      // setters write for null.
      ParamType_PROP = ParamType.ptDefault;
      HideOnRun_PROP = false;
      MyAction_ID_PROP = 0;
      MyParamProxy_ID_PROP = 0;
      RT_MyScriptParameter_ID_PROP = 0;
    }

#pragma warning disable 108, 109

    public virtual ParamType ParamType {
      get {
        return ParamType_PROP;
      }
      set {
        // An equal value returns early. The write goes through the schema property rather than
        // straight into the field.
        if (ParamType_PROP == value) { return; }
        SchemaProperties.ParamType.SetData(this, value);
   } }

    public virtual bool HideOnRun {
      get {
        return HideOnRun_PROP;
      }
      set {
        if (HideOnRun_PROP == value) { return; }
        SchemaProperties.HideOnRun.SetData(this, value);
   } }

    public virtual ActionContext MyAction 
          { get {
              return GetMyAction();
            } set {
              SetMyAction(value);
   } }

    public virtual ActionContext GetMyAction ()                 { 
      // Navigation through SchemaProperties.MyAction, which is only assigned once the full schema
      // has been built.
      ActionContext result = Navigate1<ActionContext>(ActionContext.Schema, SchemaProperties.MyAction);
      result = FilterGetMyAction(result);
      return result;
    }
    /// <summary>
    /// Override hook for subclasses; the default returns the navigated action unchanged.
    /// </summary>
    protected virtual ActionContext FilterGetMyAction(ActionContext result) { 
      return result;
    }



    public virtual void SetMyAction (ActionContext value)                  { 
        // A null action is stored as ID 0, and the ID setter skips unchanged values.
        MyAction_ID = (value == null) ? 0 : value.ID;
    }
  

    public virtual long MyAction_ID {
      get {
        return MyAction_ID_PROP;
      }
      set {
        // Same pattern: no schema write when the ID is unchanged.
        if (MyAction_ID_PROP == value) { return; }
        SchemaProperties.MyAction.SetData(this, value);
   } }

    public virtual ParamProxy MyParamProxy 
          { get {
              return GetMyParamProxy();
            } set {
              SetMyParamProxy(value);
   } }

    public virtual ParamProxy GetMyParamProxy ()                 { 
      // Resolves the proxy through the MyParamProxy ID. ParamValueItemImpl reads its script
      // parameter from this proxy.
      ParamProxy result = Navigate1<ParamProxy>(ParamProxy.Schema, SchemaProperties.MyParamProxy);
      result = FilterGetMyParamProxy(result);
      return result;
    }
    protected virtual ParamProxy FilterGetMyParamProxy(ParamProxy result) { 
      return result;
    }



    public virtual void SetMyParamProxy (ParamProxy value)                  { 
        // A null proxy becomes ID 0.
        MyParamProxy_ID = (value == null) ? 0 : value.ID;
    }
  

    public virtual long MyParamProxy_ID {
      get {
        return MyParamProxy_ID_PROP;
      }
      set {
        if (MyParamProxy_ID_PROP == value) { return; }
        SchemaProperties.MyParamProxy.SetData(this, value);
   } }

    public virtual ScriptParameter RT_MyScriptParameter 
          { get {
              return GetRT_MyScriptParameter();
            } set {
              SetRT_MyScriptParameter(value);
   } }

    public virtual ScriptParameter GetRT_MyScriptParameter ()                 { 
      // ParamValueItemImpl replaces this whole method to go through MyParamProxy, so this
      // navigation and its filter do not run there.
      ScriptParameter result = Navigate1<ScriptParameter>(ScriptParameter.Schema, SchemaProperties.RT_MyScriptParameter);
      result = FilterGetRT_MyScriptParameter(result);
      return result;
    }
    protected virtual ScriptParameter FilterGetRT_MyScriptParameter(ScriptParameter result) { 
      return result;
    }



    public virtual void SetRT_MyScriptParameter (ScriptParameter value)                  { 
        // A null parameter becomes ID 0. In ParamValueItemImpl the ID setter only logs, so the
        // value is dropped.
        RT_MyScriptParameter_ID = (value == null) ? 0 : value.ID;
    }
  

    public virtual long RT_MyScriptParameter_ID {
      get {
        return RT_MyScriptParameter_ID_PROP;
      }
      set {
        if (RT_MyScriptParameter_ID_PROP == value) { return; }
        SchemaProperties.RT_MyScriptParameter.SetData(this, value);
   } }

#pragma warning restore 108, 109

    #region SCHEMA

    /// <summary>
    /// Method InitializeSchema - called once per class from static constructor.
    /// </summary>
    /// <param name="partial">bool with initial value = true</param>/// <remarks>Attention: LISTS ARE HARD TO GET EARLY - this is not the full schema until late.
    /// but the inherited schema part of our EntitySchema is correct</remarks>
    static private void InitializeSchema(bool partial = true) {
      if (RawSchema == null) {
        // The factory is null because this class is abstract. Only concrete subclasses pass a
        // creation delegate.
        RawSchema = new EntitySchema(typeof(ParamValueItem), null, "paramvalueitem", "ParamValueItem");
      }
      if (!partial && RawSchema.Partial) {
          // Finishing against BaseEntity.Schema builds the inherited part before this class adds
          // its own properties.
          EntitySchema baseSchema = RawSchema.FinishSchema(BaseEntity.Schema);
          #region Custom Code (ParamValueItem RawSchema) #


          #endregion
          #region Schema

          // Registered with type int while the property is the ParamType enum.
          SchemaProperties.ParamType = baseSchema.AddDataProperty(typeof(int), "ParamType");
          SchemaProperties.HideOnRun = baseSchema.AddDataProperty(typeof(System.Boolean), "HideOnRun");
          // Declared once here for all subclasses and tagged computed. Each subclass supplies the
          // value through its own RT_StringVal override.
          SchemaProperties.RT_StringVal = baseSchema.AddDataProperty(typeof(System.String), "RT_StringVal");
          SchemaProperties.RT_StringVal.SetTag(DYNTAGS.VIRTUAL, true);
          SchemaProperties.RT_StringVal.SetTag(DYNTAGS.RUNTIME, true);
          SchemaProperties.RT_StringVal.SetTag(DYNTAGS.COMPUTED, true);
          SchemaProperties.MyAction = baseSchema.AddNavLProperty("MyAction", ActionContext.RawSchema, "MyAction_ID_PROP");
          SchemaProperties.MyParamProxy = baseSchema.AddNavLProperty("MyParamProxy", ParamProxy.RawSchema, "MyParamProxy_ID_PROP");
          // Registered as a navigation with a backing field, although ParamValueItemImpl computes
          // the ID from the proxy instead.
          SchemaProperties.RT_MyScriptParameter = baseSchema.AddNavLProperty("RT_MyScriptParameter", ScriptParameter.RawSchema, "RT_MyScriptParameter_ID_PROP");
          #region Custom Code (ParamValueItem RawSchema) ##


          #endregion
          #endregion
      }
    }


    /// <summary>
    ///  Static CTOR to force only InitializeSchema call
    /// </summary>
    static ParamValueItem() {
      // Builds only the partial schema during type initialisation. The full build waits for the
      // first Schema access.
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

			 /// <summary>
			 /// Each concrete subclass defines how the value maps to its storage: ParamValue uses
			 /// StringVal, and ParamTargetRef renders and resolves target references.
			 /// </summary>
			 public abstract string RT_StringVal
			 {
			   get; set;
			 }

    #endregion

    #region Custom Code (ParamValueItem general) #


/// <summary>
/// The default reads RT_StringVal. Subclasses may override this; ParamTargetRef overrides
/// SetStringValue to resolve references in an EntityContext.
/// </summary>
public virtual string GetStringValue() {
    return RT_StringVal;
}
public virtual void SetStringValue(string newValue) {
    RT_StringVal = newValue;
}

/// <summary>
/// Static wrapper that dispatches virtually. A null param throws NullReferenceException.
/// </summary>
static public string GetStringValue(ParamValueItem param) {
    return param.GetStringValue();
}
static public void SetStringValue(ParamValueItem param, string newValue) {
    param.SetStringValue(newValue);
}

    #endregion

    /// <summary>
    /// Schema properties of ParamValueItem
    /// </summary>
    public new class SchemaProperties : BaseEntity.SchemaProperties {
      /// <summary>
      /// Assigned in InitializeSchema(false); these fields are null until Schema has been accessed
      /// once.
      /// </summary>
      public static SchemaDataProperty ParamType;
      public static SchemaDataProperty HideOnRun;
      public static SchemaDataProperty RT_StringVal;
      public static SchemaNavLProperty MyAction;
      public static SchemaNavLProperty MyParamProxy;
      public static SchemaNavLProperty RT_MyScriptParameter;

      public SchemaProperties() {
      }
    }

}
}
