/*********************************************************************
 * LOGIC CONTAINED HERE WILL BE PRESERVED BETWEEN RE-ENGINEERING
 ********************************************************************/

namespace Com.JalreNix.Base.ModelData
{
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security;

  using Com.JalreNix.Util.Entities.Framework;
  using Com.JalreNix.Util.Logging;
  using Com.JalreNix.Util.Util;
  using Com.JalreNix.Util.Entities;


/// <summary>
/// use for ID reference to paramter which is TargetReference (multi or not!)
/// </summary>
public class ParamTargetRef : ParamValueItemImpl, IMultiRef
  {
    // PROPERTY STORAGE
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
         protected long MyTarget_ID_PROP;
    /// <summary>
    /// Backing text for the many-target relation; the schema registers it as the ID-list storage of
    /// MyMMTargetConnections. The zombie branch of RT_IsMulti treats a comma in it as more than one
    /// entry.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
         protected string IDLIST_MyMMTargetConnections_PROP;

    /// <summary>
    /// Initializes empty ParamTargetRef
    /// </summary>
    public ParamTargetRef() {
      // Zero is what SetMyTarget writes for a null target, so a new instance starts with no single
      // target and an empty target list.
      MyTarget_ID_PROP = 0;
      IDLIST_MyMMTargetConnections_PROP = "";
    }

    #region Factory and Navigation

    /// <summary>
    /// Method CreateEntity.
    /// </summary>
    static internal ParamTargetRef CreateEntity() {
      // Handed to the EntitySchema constructor in InitializeSchema as the factory for this entity
      // type.
      return new ParamTargetRef();
    }

    #endregion

    #region PROPERTY ACCESSORS

#pragma warning disable 108, 109

    public virtual TargetConnection MyTarget 
          { get {
              return GetMyTarget();
            } set {
              SetMyTarget(value);
   } }

    public virtual TargetConnection GetMyTarget ()                 { 
      // Navigate1 resolves the target through SchemaProperties.MyTarget, which the schema binds to
      // MyTarget_ID_PROP. The property is only assigned once the full schema exists, so
      // TargetConnection.Schema and this class's Schema must have been built first.
      TargetConnection result = Navigate1<TargetConnection>(TargetConnection.Schema, SchemaProperties.MyTarget);
      // Override hook: subclasses may replace or drop the navigated result. The default returns it
      // unchanged.
      result = FilterGetMyTarget(result);
      return result;
    }
    protected virtual TargetConnection FilterGetMyTarget(TargetConnection result) { 
      return result;
    }



    public virtual void SetMyTarget (TargetConnection value)                  { 
        // A null target is stored as ID 0. Going through the MyTarget_ID setter means an unchanged
        // ID causes no schema write.
        MyTarget_ID = (value == null) ? 0 : value.ID;
    }
  

    public virtual long MyTarget_ID {
      get {
        return MyTarget_ID_PROP;
      }
      set {
        // An equal value returns early. Otherwise the field is not assigned here; the write is
        // left to SchemaProperties.MyTarget.SetData, which is bound to MyTarget_ID_PROP by name.
        if (MyTarget_ID_PROP == value) { return; }
        SchemaProperties.MyTarget.SetData(this, value);
   } }

    public virtual IEnumerable<TargetConnection> MyMMTargetConnections 
          { get {
              return GetMyMMTargetConnections();
   } }

    public virtual IEnumerable<TargetConnection> GetMyMMTargetConnections ()                 { 
 		  // Resolves the many-target relation that the schema binds to
 		  // IDLIST_MyMMTargetConnections_PROP, then passes it through the filter hook below.
 		  IEnumerable<TargetConnection> result = NavigateMM<TargetConnection>(SchemaProperties.MyMMTargetConnections, false);
      result = FilterGetMyMMTargetConnections(result);
      return result;
    }
    protected virtual IEnumerable<TargetConnection> FilterGetMyMMTargetConnections(IEnumerable<TargetConnection> result) { 
      return result;
    }



    public virtual void SetMyMMTargetConnections (IEnumerable<TargetConnection> value)                  { 
        // The entities go to the schema property, which owns writing the ID list. No ID string is
        // built here.
        SchemaProperties.MyMMTargetConnections.SetNavEntities(this, value);
    }
  

    public virtual string IDLIST_MyMMTargetConnections {
      get {
        return IDLIST_MyMMTargetConnections_PROP;
      }
      set {
        // Same early return as MyTarget_ID. The ID-list text is written only through the schema
        // property.
        if (IDLIST_MyMMTargetConnections_PROP == value) { return; }
        SchemaProperties.MyMMTargetConnections.SetData(this, value);
   } }

#pragma warning restore 108, 109

    #endregion

    #region SCHEMA

    /// <summary>
    /// Method InitializeSchema - called once per class from static constructor.
    /// </summary>
    /// <param name="partial">bool with initial value = true</param>/// <remarks>Attention: LISTS ARE HARD TO GET EARLY - this is not the full schema until late.
    /// but the inherited schema part of our EntitySchema is correct</remarks>
    static private void InitializeSchema(bool partial = true) {
      // The first call, from the static constructor, only creates the partial raw schema with
      // CreateEntity as its factory. No properties are added yet.
      if (RawSchema == null) {
        RawSchema = new EntitySchema(typeof(ParamTargetRef), CreateEntity, "paramtargetref", "ParamTargetRef");
      }
      // The full schema is built once: only when a full build is asked for and the raw schema is
      // still partial. Finishing against ParamValueItemImpl.Schema makes the base chain finish
      // itself first.
      if (!partial && RawSchema.Partial) {
          EntitySchema baseSchema = RawSchema.FinishSchema(Base.ModelData.ParamValueItemImpl.Schema);
          #region Custom Code (ParamTargetRef RawSchema) #


          #endregion
          #region Schema

          // Registered as virtual, runtime and computed, matching the RT_LIST_TargetNames getter
          // that derives its value from the references.
          SchemaProperties.RT_LIST_TargetNames = baseSchema.AddDataProperty(typeof(System.String), "RT_LIST_TargetNames");
          SchemaProperties.RT_LIST_TargetNames.SetTag(DYNTAGS.VIRTUAL, true);
          SchemaProperties.RT_LIST_TargetNames.SetTag(DYNTAGS.RUNTIME, true);
          SchemaProperties.RT_LIST_TargetNames.SetTag(DYNTAGS.COMPUTED, true);
          SchemaProperties.RT_IsMulti = baseSchema.AddDataProperty(typeof(System.Boolean), "RT_IsMulti");
          SchemaProperties.RT_IsMulti.SetTag(DYNTAGS.VIRTUAL, true);
          SchemaProperties.RT_IsMulti.SetTag(DYNTAGS.RUNTIME, true);
          SchemaProperties.RT_IsMulti.SetTag(DYNTAGS.COMPUTED, true);
          // The string names the backing field, so it has to stay in step with the field
          // declaration if either is renamed.
          SchemaProperties.MyTarget = baseSchema.AddNavLProperty("MyTarget", TargetConnection.RawSchema, "MyTarget_ID_PROP");
          SchemaProperties.MyMMTargetConnections = baseSchema.AddNavLMProperty("MyMMTargetConnections", TargetConnection.RawSchema, "IDLIST_MyMMTargetConnections_PROP");
          // Tags the list property as an ID list of TargetConnection entries.
          SchemaProperties.MyMMTargetConnections.SetTag(DYNTAGS.IDLIST, "TargetConnection");
          #region Custom Code (ParamTargetRef RawSchema) ##


          #endregion
          #endregion
      }
    }


    /// <summary>
    ///  Static CTOR to force only InitializeSchema call
    /// </summary>
    static ParamTargetRef() {
      // Runs with partial = true, so type initialisation builds only the raw schema. Properties
      // are added on the first Schema access.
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
        // Every access calls InitializeSchema(false). Work happens only while RawSchema.Partial is
        // still set.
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

    #region Custom Code (ParamTargetRef general) #

    public override string RT_StringVal {
       get {
         // For a zombie no navigation is attempted; the text is built from the ID alone. For
         // example, an ID of 42 gives "Target:42" and NullID gives an empty string.
         if (IsZombie()) {
           // here we navigate by ID and relation only!
           if (MyTarget_ID == WellKnownIDs.NullID) {
             return string.Empty;
           }
           return "Target:" + MyTarget_ID.ToString();
         }
         // Only the single target is shown. When just the target list is set, MyTarget resolves to
         // null and the result is an empty string.
         TargetItem tiMyTarget = MyTarget;
         if (tiMyTarget != null) {
           return tiMyTarget.RT_DisplayValue;
         }
         return string.Empty;
      }
       set {
        SetStringValue(value);
      }
    }

public override void SetStringValue(string newValue) {
   EntityContext ctx;
   // A zombie gets a debug assertion and nothing is changed. Otherwise the context found here is
   // used for the lookup.
   if (IsZombieOrGetContext(out ctx)) {
     Log.DALVIREN.DbgAssertFormat("!!!Can't update the target reference '{0}' for zombie instance: {1}", newValue, ToStringD());
     return;
   }
   SetStringValue(ctx, newValue);
}

public void SetStringValue(EntityContext ctx, string idValue) {
  // Null or empty input clears both the single target and the target list.
  if (string.IsNullOrEmpty(idValue)) {
    SetRefValue(null);
    return;
  }
  // The text is read as an ID list. When nothing resolves, the assertion fires but SetRefValues
  // still runs, and with zero entries it clears the single target and stores an empty list.
  var values = GetRefValues(ctx, idValue);
  Log.DALVIREN.DbgAssertFormat((values.Count() > 0), "Can't set {0} to value '{1}' - TargetConnections do not exist!", this, idValue);
  SetRefValues(values);
}
public void SetRefValue(TargetConnection target) {
    // Clearing the ID list keeps only one of the two representations populated when a single
    // target is set.
    MyTarget = target;
    IDLIST_MyMMTargetConnections = "";
}

static public TargetConnection GetRefValue(EntityContext ctx, string idValue) {
    // Text that does not parse falls back to 0, and that ID is passed on to GetEntity.
    var id = StrHelper.StringToLong(idValue, 0, "setting ParamTargetRef.MyTarget");
    return ctx.GetEntity<TargetConnection>(id);
}


// COMPUTED properties - via "RT_" Prefix

			 public virtual string RT_LIST_TargetNames {
			   get {
  // Passes false, so list entries come from the raw ID list rather than the filtered navigation. A
  // set single target yields just that one entry.
  var lst = GetRefValues(false).ToList();
  return IDList.DisplayList(ActionContextItem.SchemaProperties.RT_LIST_TargetNames.GetTag(DYNTAGS.STRCOLL, ""), lst);
			   }
			   set { 
			    // The assigned value is ignored; only a debug assertion is logged.
			    Log.DALVIREN.DbgAssertFormat("Don't set ParamTargetRef.RT_LIST_TargetNames of {0} - read-only COMPUTED property!", ToStringD());
			   }
			 }

public virtual string GetValidatedRef(EntityContext jobctx, string input) {
    // The input is read as one ID. An unresolved ID returns null, with a warning only when the
    // input was non-empty.
    TargetConnection th = GetRefValue(jobctx, input);
    if (th == null) {
      if (!string.IsNullOrEmpty(input)) {
        Log.DALVIREN.WarnFormat("Input value '{0}' is no valid ref for {1}!", input, ToStringD());
      }
      return null;
    }
    // Validity means membership in the stored ID list, not a match with MyTarget. For example,
    // with a list of "3,7", input "7" returns "7" and input "5" warns and returns null.
    var vlist = IDList.ToEntities<TargetConnection>(IDLIST_MyMMTargetConnections, jobctx);
    if (!vlist.Contains(th)) {
      Log.DALVIREN.WarnFormat("Input value '{0}' is invalid selection for {1}!", input, ToStringD());
      return null;
    }
    return th.ID.ToString();
}

			 public virtual bool RT_IsMulti {
			   get {
        // (Dpmmm) one single MM value or more MM values from single-connection (SM)
        if (MyTarget_ID != WellKnownIDs.NullID) {
          return false;
        }
        if (!IsZombie()) {
          // Multi only when more than one list entry resolves; one or zero entries give false.
          return (GetMyMMTargetConnections().Count() > 1);
        }
        Log.DALVIREN.DbgAssertFormat("Unexpected zombie instance in Param*Ref.RT_IsMulti: {0}", ToStringD());
        // Zombie fallback without navigation: "3,7" gives true and "3" gives false.
        return IDLIST_MyMMTargetConnections.Contains(',');
			   }
			   set { 
			    Log.DALVIREN.DbgAssertFormat("Don't set ParamTargetRef.RT_IsMulti of {0} - read-only COMPUTED property!", ToStringD());
			   }
			 }



static public IEnumerable<TargetConnection> GetRefValues(EntityContext ctx, string idlist) {
    return IDList.ToEntities<TargetConnection>(idlist, ctx);          // will use vals from ctx
}
public IEnumerable<TargetConnection> GetRefValues(bool validOnly = true) {
  EntityContext ctx;
  // A zombie yields a new empty list instead of null, so callers can enumerate the result safely.
  if (IsZombieOrGetContext(out ctx)) {
    Log.DALVIREN.DbgAssertFormat("Can't get references of zombie {0}", ToStringD());
    return new List<TargetConnection>();
  }
  // The single target takes precedence over the list.
  var th = MyTarget;
  if (th != null) {
    return th.AsList();
  }
  // With validOnly the navigated, filtered relation is returned. Otherwise the raw ID list is
  // resolved directly in the context.
  if (validOnly) {
    return MyMMTargetConnections;
  }
  return IDList.ToEntities<TargetConnection>(IDLIST_MyMMTargetConnections, ctx, false, false);
}

public void SetRefValues(IEnumerable<TargetConnection> targets) {
  // Null becomes an empty list. Exactly one entry is stored as the single target. Zero, or two or
  // more, clear the single target and store the list, so [A,B] gives MyTarget_ID 0 with a list of
  // A and B.
  var lst = (targets) != null ? targets.ToList() : new List<TargetConnection>();
  if (lst.Count == 1) {
    SetRefValue(lst.FirstOrDefault());
    return;
  }
  // Must run before the list is set, because SetRefValue(null) empties the ID list and would
  // otherwise wipe the new entries.
  SetRefValue(null);
  SetMyMMTargetConnections(lst);
}
    #endregion

    /// <summary>
    /// Schema properties of ParamTargetRef
    /// </summary>
    public new class SchemaProperties : ParamValueItemImpl.SchemaProperties {
      /// <summary>
      /// Assigned only while the full schema is built, so these fields stay null until Schema has
      /// been accessed.
      /// </summary>
      public static SchemaDataProperty RT_LIST_TargetNames;
      public static SchemaDataProperty RT_IsMulti;
      public static SchemaNavLProperty MyTarget;
      public static SchemaNavLMProperty MyMMTargetConnections;

      public SchemaProperties() {
      }
    }

}
}
