/*
 * Defines three persistent entity classes whose setters pass changes through schema property
 * objects instead of writing the backing fields, and whose links to other entities are stored as
 * IDs. Each class builds its EntitySchema in two phases: the static constructor creates only a
 * partial schema, and the first read of Schema finishes it by chaining to the base class schema
 * and registering the data and navigation properties. The SchemaProperties fields are assigned
 * only when that finishing step runs, so setters depend on Schema having been read first.
 * Navigation reads go through Navigate1 or NavigateN and then a virtual filter hook that returns
 * the result unchanged unless overridden.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData {
  public class RoleClaim : BaseEntity {

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String ClaimType_PROP;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String ClaimValue_PROP;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String ClaimName_PROP;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String Domain_PROP;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected ClaimScope Scope_PROP;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean Disabled_PROP;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Int64 MyRoleAssignment_ID_PROP;
    /// <summary>
    /// Starts with empty strings, ClaimsBased scope, enabled, and a role assignment ID of 0, which
    /// is the same value SetMyRoleAssignment stores for null.
    /// </summary>
    public RoleClaim()
     : base() {
      this.ClaimType_PROP = "";
      this.ClaimValue_PROP = "";
      this.ClaimName_PROP = "";
      this.Domain_PROP = "";
      this.Scope_PROP = ModelData.ClaimScope.ClaimsBased;
      this.Disabled_PROP = false;
      this.MyRoleAssignment_ID_PROP = 0;
    }
    internal static RoleClaim CreateEntity() {
      return new RoleClaim();
    }
    public virtual String ClaimType {
      get {
        return this.ClaimType_PROP;
      }
      set {
        // Returning early on an equal value skips SetData when nothing changes; for strings ==
        // compares contents, so "a" replacing "a" is a no-op.
        if (ClaimType_PROP==value) return;
        SchemaProperties.ClaimType.SetData(this, value);
      }
    }
    public virtual String ClaimValue {
      get {
        return this.ClaimValue_PROP;
      }
      set {
        if (ClaimValue_PROP==value) return;
        SchemaProperties.ClaimValue.SetData(this, value);
      }
    }
    public virtual String ClaimName {
      get {
        return this.ClaimName_PROP;
      }
      set {
        if (ClaimName_PROP==value) return;
        SchemaProperties.ClaimName.SetData(this, value);
      }
    }
    public virtual String Domain {
      get {
        return this.Domain_PROP;
      }
      set {
        if (Domain_PROP==value) return;
        SchemaProperties.Domain.SetData(this, value);
      }
    }
    public virtual ClaimScope Scope {
      get {
        return this.Scope_PROP;
      }
      set {
        if (Scope_PROP==value) return;
        SchemaProperties.Scope.SetData(this, value);
      }
    }
    public virtual Boolean Disabled {
      get {
        return this.Disabled_PROP;
      }
      set {
        if (Disabled_PROP==value) return;
        SchemaProperties.Disabled.SetData(this, value);
      }
    }
    public virtual RoleAssignment MyRoleAssignment {
      get {
        return GetMyRoleAssignment();
      }
      set {
        SetMyRoleAssignment(value);
      }
    }
    public virtual RoleAssignment GetMyRoleAssignment() {
      // Resolves the stored MyRoleAssignment_ID through the navigation property registered when
      // the schema is finished.
      RoleAssignment @return = Navigate1<RoleAssignment>(RoleAssignment.Schema, SchemaProperties.MyRoleAssignment);
      @return = FilterGetMyRoleAssignment(@return);
      return @return;
    }
    /// <summary>
    /// Extension point for subclasses to replace or hide the navigated result.
    /// </summary>
    protected virtual RoleAssignment FilterGetMyRoleAssignment(RoleAssignment result) {
      return result;
    }
    public virtual void SetMyRoleAssignment(RoleAssignment value) {
      // Only the ID is kept, not the object: passing an assignment with ID 42 stores 42, and
      // passing null stores 0.
      MyRoleAssignment_ID = (value == null) ? 0 : value.ID;
    }
    public virtual Int64 MyRoleAssignment_ID {
      get {
        return this.MyRoleAssignment_ID_PROP;
      }
      set {
        // Like the data setters, this goes through SetData on the navigation property, so it needs
        // the finished schema.
        if (MyRoleAssignment_ID_PROP==value) return;
        SchemaProperties.MyRoleAssignment.SetData(this, value);
      }
    }
    /// <summary>
    /// With partial true only the bare schema is created once; with partial false the remaining
    /// properties are added once, because Partial guards the finishing block.
    /// </summary>
    private static void InitializeSchema(bool partial = true) {
      if (RawSchema==null) 
        RawSchema = new EntitySchema(typeof( RoleClaim), 
                                     new EntitySchema.CreationDelegate(CreateEntity), 
                                     "roleclaim", "RoleClaim");
      if (!partial && RawSchema.Partial) {
        EntitySchema result = RawSchema.FinishSchema(BaseEntity.Schema);
        SchemaProperties.ClaimType = result.AddDataProperty(typeof(String), "ClaimType");
        SchemaProperties.ClaimValue = result.AddDataProperty(typeof(String), "ClaimValue");
        SchemaProperties.ClaimName = result.AddDataProperty(typeof(String), "ClaimName");
        SchemaProperties.Domain = result.AddDataProperty(typeof(String), "Domain");
        // Scope is registered as Int32 although the property type is the ClaimScope enum.
        SchemaProperties.Scope = result.AddDataProperty(typeof(Int32), "Scope");
        SchemaProperties.Disabled = result.AddDataProperty(typeof(Boolean), "Disabled");
        // The backing field is named by string, so renaming MyRoleAssignment_ID_PROP requires
        // changing this argument too; RoleAssignment.RawSchema is used, so finishing this schema
        // does not force RoleAssignment's schema to finish.
        SchemaProperties.MyRoleAssignment = result.AddNavLProperty("MyRoleAssignment", RoleAssignment.RawSchema, "MyRoleAssignment_ID_PROP");
      }
    }
    /// <summary>
    /// Type load creates only the partial schema; the full property set is added on the first
    /// Schema access.
    /// </summary>
    static RoleClaim() { InitializeSchema(true); }
    internal static EntitySchema RawSchema { get; private set; }
    /// <summary>
    /// Every access calls InitializeSchema(false), but after the first finish the Partial check
    /// makes it return without changes.
    /// </summary>
    public static new EntitySchema Schema { get { InitializeSchema(false); return RawSchema; } }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override EntitySchema VirtualSchema {
      get { return RoleClaim.Schema; }
    }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public new EntitySchema StaticSchema {
      get { return RoleClaim.Schema; }
    }
    /// <summary>
    /// Hides the base SchemaProperties so members inherited from it and these added ones are
    /// reached through one nested type.
    /// </summary>
    public new class SchemaProperties : BaseEntity.SchemaProperties {
      public static new SchemaDataProperty ClaimType;
      public static new SchemaDataProperty ClaimValue;
      public static new SchemaDataProperty ClaimName;
      public static new SchemaDataProperty Domain;
      public static new SchemaDataProperty Scope;
      public static new SchemaDataProperty Disabled;
      public static new SchemaNavLProperty MyRoleAssignment;
    }
  }

  /// <summary>
  /// A ScriptRef with a link to a parent script and a computed RT_ParentFQ name taken from that
  /// parent.
  /// </summary>
  public class ScriptFunction : ModelData.ScriptRef {

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected System.Int64 ParentScript_ID_PROP;
    public ScriptFunction()
     : base() {
      this.ParentScript_ID_PROP = 0;
    }
    /// <summary>
    /// Hides the base CreateEntity so this schema's creation delegate builds a ScriptFunction.
    /// </summary>
    internal static new ScriptFunction CreateEntity() {
      return new ScriptFunction();
    }
    public virtual ScriptRef ParentScript {
      get {
        return GetParentScript();
      }
      set {
        SetParentScript(value);
      }
    }
    public virtual ScriptRef GetParentScript() {
      ScriptRef @return = Navigate1<ScriptRef>(ScriptRef.Schema, SchemaProperties.ParentScript);
      @return = FilterGetParentScript(@return);
      return @return;
    }
    protected virtual ScriptRef FilterGetParentScript(ScriptRef result) {
      return result;
    }
    public virtual void SetParentScript(ScriptRef value) {
      // Null clears the link by storing 0; otherwise the parent's ID is stored.
      ParentScript_ID = (value == null) ? 0 : value.ID;
    }
    public virtual System.Int64 ParentScript_ID {
      get {
        return this.ParentScript_ID_PROP;
      }
      set {
        if (ParentScript_ID_PROP==value) return;
        SchemaProperties.ParentScript.SetData(this, value);
      }
    }
    private static new void InitializeSchema(bool partial = true) {
      if (RawSchema==null) 
        RawSchema = new EntitySchema(typeof( ScriptFunction), 
                                     new EntitySchema.CreationDelegate(CreateEntity), 
                                     "scriptfunction", "ScriptFunction");
      if (!partial && RawSchema.Partial) {
        // Finishing against ScriptRef.Schema forces the base schema to finish first.
        EntitySchema result = RawSchema.FinishSchema(ModelData.ScriptRef.Schema);
        // Registered as a data property so the schema knows it, but the tags mark it virtual,
        // runtime and computed; its value comes from the getter below, not from a stored field.
        SchemaProperties.RT_ParentFQ = result.AddDataProperty(typeof( string), "RT_ParentFQ");
        SchemaProperties.RT_ParentFQ.SetTag(DYNTAGS.VIRTUAL, true);
        SchemaProperties.RT_ParentFQ.SetTag(DYNTAGS.RUNTIME, true);
        SchemaProperties.RT_ParentFQ.SetTag(DYNTAGS.COMPUTED, true);
        SchemaProperties.ParentScript = result.AddNavLProperty("ParentScript", ScriptRef.RawSchema, "ParentScript_ID_PROP");
      }
    }
    /// <summary>
    /// Calls this class's InitializeSchema explicitly, since the base class declares a method with
    /// the same name that this one hides.
    /// </summary>
    static ScriptFunction() { ScriptFunction.InitializeSchema(true); }
    internal static new EntitySchema RawSchema { get; private set; }
    public static new EntitySchema Schema { get { InitializeSchema(false); return RawSchema; } }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override EntitySchema VirtualSchema {
      get { return ScriptFunction.Schema; }
    }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public new EntitySchema StaticSchema {
      get { return ScriptFunction.Schema; }
    }
    public new class SchemaProperties : ModelData.ScriptRef.SchemaProperties {
      public static new SchemaDataProperty RT_ParentFQ;
      public static new SchemaNavLProperty ParentScript;
    }
    /// <summary>
    /// Computed on each read: the parent's FQScriptName, or an empty string when ParentScript
    /// navigates to null.
    /// </summary>
    public string RT_ParentFQ {
      get {
        ScriptRef svScriptParent = this.ParentScript;
        if (svScriptParent!=null)
          return svScriptParent.FQScriptName;
        return "";
      }
      set {
        // Assignment has no effect on the value; it only raises a debug assertion naming this
        // entity.
        Log.DALVIREN.DbgAssertFormat("Don't set ScriptFunction.RT_ParentFQ of {0} - read-only COMPUTED property!", ToStringD());
      }
    }
  }
  /// <summary>
  /// Base for owned script entities that exposes the actions pointing back at them.
  /// </summary>
  public class ScriptItem : BaseOwnedEntity {
    public ScriptItem()
     : base() {
    }
    public virtual IEnumerable<ActionContextItem> RT_MyActions {
      get {
        return GetRT_MyActions();
      }
    }
    public virtual IEnumerable<ActionContextItem> GetRT_MyActions() {
      // Collects every ActionContextItem whose RT_MyScript side refers to this item, then passes
      // them through the filter hook.
      IEnumerable<ActionContextItem> @return = NavigateN<ActionContextItem>(ActionContextItem.Schema, SchemaProperties.RT_MyActions);
      @return = FilterGetRT_MyActions(@return);
      return @return;
    }
    protected virtual IEnumerable<ActionContextItem> FilterGetRT_MyActions(IEnumerable<ActionContextItem> result) {
      return result;
    }
    public void More_RT_MyActions(ActionContextItem toAdd) {
      // Adds through the opposite side of the relation, the RT_MyScript property on the given
      // action, since this side keeps no ID of its own.
      AddToOpposite(toAdd, SchemaProperties.RT_MyActions);
    }
    private static void InitializeSchema(bool partial = true) {
      if (RawSchema==null) 
        RawSchema = new EntitySchema(typeof( ScriptItem), 
                                     null, 
                                     "scriptitem", "ScriptItem");
      if (!partial && RawSchema.Partial) {
        EntitySchema result = RawSchema.FinishSchema(BaseOwnedEntity.Schema);
        // A reverse navigation keyed by the RT_MyScript name on ActionContextItem, so the
        // collection is found from the other entity's link.
        SchemaProperties.RT_MyActions = result.AddNavRProperty("RT_MyActions", ActionContextItem.RawSchema, "RT_MyScript");
      }
    }
    static ScriptItem() { InitializeSchema(true); }
    internal static EntitySchema RawSchema { get; private set; }
    public static new EntitySchema Schema { get { InitializeSchema(false); return RawSchema; } }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override EntitySchema VirtualSchema {
      get { return ScriptItem.Schema; }
    }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public new EntitySchema StaticSchema {
      get { return ScriptItem.Schema; }
    }
    public new class SchemaProperties : BaseOwnedEntity.SchemaProperties {
      public static new SchemaNavRProperty RT_MyActions;
    }
  }
}
