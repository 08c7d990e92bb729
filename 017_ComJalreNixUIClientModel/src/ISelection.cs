/*
 * Defines a data-bound entity of selection and cache settings, whose properties are backed by
 * hidden fields and whose changes are routed through a lazily built type schema. Each public
 * property reads its protected _PROP field, while a setter that changes the value hands it to the
 * matching static SchemaProperties entry via SetData. The static constructor creates only a
 * partial schema shell, and the first read of Schema finishes it against the BaseOwnedEntity
 * schema and fills every SchemaProperties field. Until that read happens those fields are null, so
 * a setter that changes a value depends on Schema having been read first.
 */
using System;
using System.Diagnostics;
using Com.JalreNix.Util.Entities.Framework;
namespace Com.JalreNix.UI.ClientModel {
/// <summary>
/// Inherits ownership and base schema entries from BaseOwnedEntity and adds twenty-four data
/// properties, each with one backing field, one public property and one static schema entry.
/// </summary>
public class ISelection : BaseOwnedEntity {
  #region Entity Fields
  /// <summary>
  /// Each backing field is hidden from the debugger, so a debugger shows only the public property
  /// of the same name and not the storage twice.
  /// </summary>
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected int CacheIntervalMins_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool MemCacheOnly_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool Interactive_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool Verbose_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool FilterWithCase_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool FilterWithKeys_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool Realtime_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool Dynamic_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool AutoLoad_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected int ResponseTimeSec_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string RT_InputNames_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string RT_DisplayValue_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool RT_Cached_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool RT_CacheDirty_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected DateTime RT_CacheRefreshed_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected int RT_CachedCount_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string RT_CachedKeySet_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string RT_CachedDisplaySet_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string RT_LastErrorMsg_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected DateTime RT_LastErrorTime_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected int RT_LastResponseTimeMS_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string RT_IDLIST_ActionIDs_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string IDLIST_Tags_PROP;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string RT_LIST_TagNames_PROP;
  #endregion
  #region Constructors
  /// <summary>
  /// Gives every backing field an explicit default after the base constructor runs: zero for ints,
  /// false for bools, empty string for strings and DateTime's default for dates.
  /// </summary>
  public ISelection() : base() {
    // These assignments write the fields directly and never go through SetData, so building an
    // entity never needs the schema entries to exist.
    this.CacheIntervalMins_PROP = 0;
    this.MemCacheOnly_PROP = false;
    this.Interactive_PROP = false;
    this.Verbose_PROP = false;
    this.FilterWithCase_PROP = false;
    this.FilterWithKeys_PROP = false;
    this.Realtime_PROP = false;
    this.Dynamic_PROP = false;
    this.AutoLoad_PROP = false;
    this.ResponseTimeSec_PROP = 0;
    this.RT_InputNames_PROP = "";
    this.RT_DisplayValue_PROP = "";
    this.RT_Cached_PROP = false;
    this.RT_CacheDirty_PROP = false;
    // default(DateTime) is DateTime.MinValue, which is how RT_CacheRefreshed reads before any
    // refresh value has been set.
    this.RT_CacheRefreshed_PROP = default(DateTime);
    this.RT_CachedCount_PROP = 0;
    this.RT_CachedKeySet_PROP = "";
    this.RT_CachedDisplaySet_PROP = "";
    this.RT_LastErrorMsg_PROP = "";
    this.RT_LastErrorTime_PROP = default(DateTime);
    this.RT_LastResponseTimeMS_PROP = 0;
    this.RT_IDLIST_ActionIDs_PROP = "";
    this.IDLIST_Tags_PROP = "";
    this.RT_LIST_TagNames_PROP = "";
  }

  #endregion
  #region Public Properties

  /// <summary>
  /// The getter returns the backing field directly; the setter never writes that field itself and
  /// leaves the change to the schema property's SetData.
  /// </summary>
  public int CacheIntervalMins {
    get {
      return this.CacheIntervalMins_PROP;
    }
    set {
      // An equal value returns early without calling SetData. For example, with the field at 0,
      // setting 0 does nothing, while setting 5 calls SetData(this, 5).
      if(CacheIntervalMins_PROP == value) return; // SKIP SIMPLE
      // SchemaProperties.CacheIntervalMins is assigned only inside InitializeSchema's full branch,
      // so it is null until Schema has been read at least once.
      SchemaProperties.CacheIntervalMins.SetData(this, value);
    }
  }
  public bool MemCacheOnly {
    get {
      return this.MemCacheOnly_PROP;
    }
    set {
      if(MemCacheOnly_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.MemCacheOnly.SetData(this, value);
    }
  }
  public bool Interactive {
    get {
      return this.Interactive_PROP;
    }
    set {
      if(Interactive_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.Interactive.SetData(this, value);
    }
  }
  public bool Verbose {
    get {
      return this.Verbose_PROP;
    }
    set {
      if(Verbose_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.Verbose.SetData(this, value);
    }
  }
  public bool FilterWithCase {
    get {
      return this.FilterWithCase_PROP;
    }
    set {
      if(FilterWithCase_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.FilterWithCase.SetData(this, value);
    }
  }
  public bool FilterWithKeys {
    get {
      return this.FilterWithKeys_PROP;
    }
    set {
      if(FilterWithKeys_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.FilterWithKeys.SetData(this, value);
    }
  }
  public bool Realtime {
    get {
      return this.Realtime_PROP;
    }
    set {
      if(Realtime_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.Realtime.SetData(this, value);
    }
  }
  public bool Dynamic {
    get {
      return this.Dynamic_PROP;
    }
    set {
      if(Dynamic_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.Dynamic.SetData(this, value);
    }
  }
  public bool AutoLoad {
    get {
      return this.AutoLoad_PROP;
    }
    set {
      if(AutoLoad_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.AutoLoad.SetData(this, value);
    }
  }
  public int ResponseTimeSec {
    get {
      return this.ResponseTimeSec_PROP;
    }
    set {
      if(ResponseTimeSec_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.ResponseTimeSec.SetData(this, value);
    }
  }
  /// <summary>
  /// Every string property works like the int and bool properties before it: read the field, and
  /// pass only changed values to SetData.
  /// </summary>
  public string RT_InputNames {
    get {
      return this.RT_InputNames_PROP;
    }
    set {
      // For strings, == compares contents and not references. Setting null when the field holds ""
      // is a change, so SetData receives null.
      if(RT_InputNames_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_InputNames.SetData(this, value);
    }
  }
  public string RT_DisplayValue {
    get {
      return this.RT_DisplayValue_PROP;
    }
    set {
      if(RT_DisplayValue_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_DisplayValue.SetData(this, value);
    }
  }
  public bool RT_Cached {
    get {
      return this.RT_Cached_PROP;
    }
    set {
      if(RT_Cached_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_Cached.SetData(this, value);
    }
  }
  public bool RT_CacheDirty {
    get {
      return this.RT_CacheDirty_PROP;
    }
    set {
      if(RT_CacheDirty_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_CacheDirty.SetData(this, value);
    }
  }
  /// <summary>
  /// DateTime == compares only Ticks, so two values with the same ticks but a different Kind count
  /// as equal and skip SetData.
  /// </summary>
  public DateTime RT_CacheRefreshed {
    get {
      return this.RT_CacheRefreshed_PROP;
    }
    set {
      if(RT_CacheRefreshed_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_CacheRefreshed.SetData(this, value);
    }
  }
  public int RT_CachedCount {
    get {
      return this.RT_CachedCount_PROP;
    }
    set {
      if(RT_CachedCount_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_CachedCount.SetData(this, value);
    }
  }
  public string RT_CachedKeySet {
    get {
      return this.RT_CachedKeySet_PROP;
    }
    set {
      if(RT_CachedKeySet_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_CachedKeySet.SetData(this, value);
    }
  }
  public string RT_CachedDisplaySet {
    get {
      return this.RT_CachedDisplaySet_PROP;
    }
    set {
      if(RT_CachedDisplaySet_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_CachedDisplaySet.SetData(this, value);
    }
  }
  public string RT_LastErrorMsg {
    get {
      return this.RT_LastErrorMsg_PROP;
    }
    set {
      if(RT_LastErrorMsg_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_LastErrorMsg.SetData(this, value);
    }
  }
  public DateTime RT_LastErrorTime {
    get {
      return this.RT_LastErrorTime_PROP;
    }
    set {
      if(RT_LastErrorTime_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_LastErrorTime.SetData(this, value);
    }
  }
  public int RT_LastResponseTimeMS {
    get {
      return this.RT_LastResponseTimeMS_PROP;
    }
    set {
      if(RT_LastResponseTimeMS_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_LastResponseTimeMS.SetData(this, value);
    }
  }
  public string RT_IDLIST_ActionIDs {
    get {
      return this.RT_IDLIST_ActionIDs_PROP;
    }
    set {
      if(RT_IDLIST_ActionIDs_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_IDLIST_ActionIDs.SetData(this, value);
    }
  }
  public string IDLIST_Tags {
    get {
      return this.IDLIST_Tags_PROP;
    }
    set {
      if(IDLIST_Tags_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.IDLIST_Tags.SetData(this, value);
    }
  }
  /// <summary>
  /// The last property follows the same read-field, set-through-schema pattern as all the ones
  /// above it.
  /// </summary>
  public string RT_LIST_TagNames {
    get {
      return this.RT_LIST_TagNames_PROP;
    }
    set {
      if(RT_LIST_TagNames_PROP == value) return; // SKIP SIMPLE
      SchemaProperties.RT_LIST_TagNames.SetData(this, value);
    }
  }

  #endregion
  #region Schema Definition
  /// <summary>
  /// Holds the single schema for this type. It is set once, when first null, and only this class
  /// can assign it.
  /// </summary>
  internal static EntitySchema RawSchema { get; private set; }
  /// <summary>
  /// With partial true, only the schema shell is created. With partial false, the shell is also
  /// finished and its data properties are registered, which happens only while RawSchema.Partial
  /// reports true.
  /// </summary>
  private static void InitializeSchema(bool partial = true) {
    // The null check makes creation happen once, whichever call reaches it first. The null
    // argument means no create function is registered, and the two strings are passed as they
    // stand.
    if(RawSchema == null) RawSchema = new EntitySchema(typeof(ISelection),null/*No Create Function*/, "iselection", "ISelection");
    // Requiring both !partial and RawSchema.Partial keeps the property registration from running
    // when a partial call is made or when the schema is no longer reported as partial.
    if(!partial && RawSchema.Partial) {
      // FinishSchema links this schema to BaseOwnedEntity.Schema, and reading that property may in
      // turn finish the base schema. The returned object is the one the data properties are added
      // to.
      var TempSchema = RawSchema.FinishSchema(BaseOwnedEntity.Schema);
      // Each AddDataProperty result is stored in the matching static field, which the public
      // setters then use as the target of SetData. The type passed here matches the backing
      // field's type.
      SchemaProperties.CacheIntervalMins = TempSchema.AddDataProperty(typeof(int), "CacheIntervalMins");
      SchemaProperties.MemCacheOnly = TempSchema.AddDataProperty(typeof(bool), "MemCacheOnly");
      SchemaProperties.Interactive = TempSchema.AddDataProperty(typeof(bool), "Interactive");
      SchemaProperties.Verbose = TempSchema.AddDataProperty(typeof(bool), "Verbose");
      SchemaProperties.FilterWithCase = TempSchema.AddDataProperty(typeof(bool), "FilterWithCase");
      SchemaProperties.FilterWithKeys = TempSchema.AddDataProperty(typeof(bool), "FilterWithKeys");
      SchemaProperties.Realtime = TempSchema.AddDataProperty(typeof(bool), "Realtime");
      SchemaProperties.Dynamic = TempSchema.AddDataProperty(typeof(bool), "Dynamic");
      SchemaProperties.AutoLoad = TempSchema.AddDataProperty(typeof(bool), "AutoLoad");
      SchemaProperties.ResponseTimeSec = TempSchema.AddDataProperty(typeof(int), "ResponseTimeSec");
      SchemaProperties.RT_InputNames = TempSchema.AddDataProperty(typeof(string), "RT_InputNames");
      SchemaProperties.RT_DisplayValue = TempSchema.AddDataProperty(typeof(string), "RT_DisplayValue");
      SchemaProperties.RT_Cached = TempSchema.AddDataProperty(typeof(bool), "RT_Cached");
      SchemaProperties.RT_CacheDirty = TempSchema.AddDataProperty(typeof(bool), "RT_CacheDirty");
      SchemaProperties.RT_CacheRefreshed = TempSchema.AddDataProperty(typeof(DateTime), "RT_CacheRefreshed");
      SchemaProperties.RT_CachedCount = TempSchema.AddDataProperty(typeof(int), "RT_CachedCount");
      SchemaProperties.RT_CachedKeySet = TempSchema.AddDataProperty(typeof(string), "RT_CachedKeySet");
      SchemaProperties.RT_CachedDisplaySet = TempSchema.AddDataProperty(typeof(string), "RT_CachedDisplaySet");
      SchemaProperties.RT_LastErrorMsg = TempSchema.AddDataProperty(typeof(string), "RT_LastErrorMsg");
      SchemaProperties.RT_LastErrorTime = TempSchema.AddDataProperty(typeof(DateTime), "RT_LastErrorTime");
      SchemaProperties.RT_LastResponseTimeMS = TempSchema.AddDataProperty(typeof(int), "RT_LastResponseTimeMS");
      SchemaProperties.RT_IDLIST_ActionIDs = TempSchema.AddDataProperty(typeof(string), "RT_IDLIST_ActionIDs");
      SchemaProperties.IDLIST_Tags = TempSchema.AddDataProperty(typeof(string), "IDLIST_Tags");
      // This is the last registration. Once it runs, every SchemaProperties field declared below
      // holds a non-null entry, as long as AddDataProperty returns one.
      SchemaProperties.RT_LIST_TagNames = TempSchema.AddDataProperty(typeof(string), "RT_LIST_TagNames");
    }
  }
  /// <summary>
  /// Runs the partial initialisation only, so loading the type creates the schema shell without
  /// finishing it or registering any data properties.
  /// </summary>
  static ISelection() {
    InitializeSchema();
  }

  /// <summary>
  /// Every read calls InitializeSchema(partial:false), so the first access does the full build and
  /// later reads return RawSchema after the guards let them through.
  /// </summary>
  public static EntitySchema Schema {
    get {
      // This call is what fills the SchemaProperties fields. Code that sets a changed property
      // value needs this getter, VirtualSchema or StaticSchema to have been read before.
      InitializeSchema(partial:false);
      return RawSchema;
    }
  }
  /// <summary>
  /// Overrides the base's virtual schema accessor, so a BaseOwnedEntity reference to this object
  /// still reaches ISelection's finished schema.
  /// </summary>
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  public override EntitySchema VirtualSchema {
    get {
      return Schema;
    }
  }
  /// <summary>
  /// Gives an instance-syntax route to the same static schema. It does not override anything, so it
  /// returns this class's Schema even when reached through this type.
  /// </summary>
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  public EntitySchema StaticSchema { // Syntax for Calling Dynamic Properties Statically
    get {
      return Schema; // ALWAYS RETURNS STATIC SCHEMA
    }
  }

  /// <summary>
  /// The new modifier hides the base's SchemaProperties class while inheriting its static entries,
  /// so ISelection.SchemaProperties exposes both the base's entries and the twenty-four declared
  /// here.
  /// </summary>
  public new class SchemaProperties : BaseOwnedEntity.SchemaProperties {
    public static SchemaDataProperty CacheIntervalMins;
    public static SchemaDataProperty MemCacheOnly;
    public static SchemaDataProperty Interactive;
    public static SchemaDataProperty Verbose;
    public static SchemaDataProperty FilterWithCase;
    public static SchemaDataProperty FilterWithKeys;
    public static SchemaDataProperty Realtime;
    public static SchemaDataProperty Dynamic;
    public static SchemaDataProperty AutoLoad;
    public static SchemaDataProperty ResponseTimeSec;
    public static SchemaDataProperty RT_InputNames;
    public static SchemaDataProperty RT_DisplayValue;
    public static SchemaDataProperty RT_Cached;
    public static SchemaDataProperty RT_CacheDirty;
    public static SchemaDataProperty RT_CacheRefreshed;
    public static SchemaDataProperty RT_CachedCount;
    public static SchemaDataProperty RT_CachedKeySet;
    public static SchemaDataProperty RT_CachedDisplaySet;
    public static SchemaDataProperty RT_LastErrorMsg;
    public static SchemaDataProperty RT_LastErrorTime;
    public static SchemaDataProperty RT_LastResponseTimeMS;
    public static SchemaDataProperty RT_IDLIST_ActionIDs;
    public static SchemaDataProperty IDLIST_Tags;
    public static SchemaDataProperty RT_LIST_TagNames;
    /// <summary>
    /// The empty constructor does no work, because all entries are static and are assigned by
    /// InitializeSchema rather than per instance.
    /// </summary>
    public SchemaProperties() : base() {
    }
  }
  #endregion
}
}
