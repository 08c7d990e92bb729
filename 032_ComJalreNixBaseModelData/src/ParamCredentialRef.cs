/*
 * Holds a parameter value that points at user credentials, either as one credential (an ID plus
 * its key text in CredName) or as a multi selection kept as an ID list string. Text input goes
 * through SetStringValue, then GetRefValues and GetRefValue to resolve entities, then
 * SetRefValues, which collapses a single exportable result into the one-credential reference and
 * otherwise clears it and stores the list. The static constructor registers only a partial schema;
 * reading Schema finishes it and fills the SchemaProperties handles. Instances without a context
 * ("zombies") fall back to the stored strings instead of navigating.
 */
using System;
using System.Linq;
using Com.JalreNix.Util;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Entities.Framework;
using System.Diagnostics;
using System.Collections.Generic;
using Logging = Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData
{
  /// <summary>
  /// Parameter class holding user credentials
  /// </summary>
  public class ParamCredentialRef : ParamValueItemImpl, IMultiRef
  {
    /// <summary>String representation of selected credentials</summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected  System.String CredName_PROP;
    /// <summary>One selected credential</summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected  System.Int64 MyUserCredential_ID_PROP;
    /// <summary>Multiple selected credentials</summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected  System.String IDLIST_MyMMUserCredentials_PROP;


    /// <summary>
    /// Initializes a new instance of the ParamCredentialRef class.
    /// </summary>
    public ParamCredentialRef()
    {
      // Empty strings and ID 0 mean nothing is selected; IsMulti and RT_StringVal treat empty text
      // as no value.
      CredName_PROP = ""; 
      MyUserCredential_ID_PROP = 0L; 
      IDLIST_MyMMUserCredentials_PROP = ""; 
    }
    

    /// <summary>
    /// Factory handed to the EntitySchema constructor; it hides the base class factory so the
    /// schema creates this type.
    /// </summary>
    internal static new ParamCredentialRef CreateEntity() { return new ParamCredentialRef(); }
    
    #region Properties


    #region Schema Properties

    /// <summary>String representation of selected credentials</summary>
    public virtual System.String CredName
	{
      get { return CredName_PROP; }
      // Writes go through the schema property handle rather than the field, and an unchanged value
      // skips that call; the handle stays null until Schema has been read.
      set { if (CredName_PROP == value) {return;} SchemaProperties.CredName.SetData(this, value); }
    }
        

    #endregion // Schema Properties
    
    #region Schema Navigations
    
/// <summary>
    /// Get one selected credential  
    /// </summary>
    public virtual UserCredentials MyUserCredential
    {
      get { return GetMyUserCredential(); }
      set { SetMyUserCredential(value); }
    }
    
    /// <summary>
    /// Get one selected credential  
    /// </summary>
    public virtual UserCredentials GetMyUserCredential()
    {
      // Resolves the entity from MyUserCredential_ID_PROP through the navigation registered in
      // InitializeSchema; the result then passes through the overridable filter.
      UserCredentials result = Navigate1<UserCredentials>(UserCredentials.Schema, SchemaProperties.MyUserCredential);
      result = FilterGetMyUserCredential(result);
      return result;
    }

    /// <summary>
    /// Filter for navigation property
    /// <remarks>Property: One selected credential</remarks>
    /// </summary>
    protected virtual UserCredentials FilterGetMyUserCredential(UserCredentials result)
    {
      return result;
    }
    
    /// <summary>
    /// Set [One selected credential] relation without inverse navigation
    /// </summary>
    public virtual void SetMyUserCredential(UserCredentials value)
    {
      // A null credential stores ID 0, which RT_IsMulti compares against WellKnownIDs.NullID.
      MyUserCredential_ID = value == null ? 0 : value.ID;
    }
    
    /// <summary>
    /// Get one selected credential  
    /// </summary>
    public virtual System.Int64 MyUserCredential_ID
    {
      get { return MyUserCredential_ID_PROP; }
      set { if (MyUserCredential_ID_PROP == value) {return;} SchemaProperties.MyUserCredential.SetData(this, value); }
    }
    
    /// <summary>
    /// Get multiple selected credentials  
    /// </summary>
    public virtual System.Collections.Generic.IEnumerable<UserCredentials> MyMMUserCredentials
    {
      get { return GetMyMMUserCredentials(); }
    }
    
    /// <summary>
    /// Get multiple selected credentials  
    /// </summary>
    public virtual System.Collections.Generic.IEnumerable<UserCredentials> GetMyMMUserCredentials()
    {
      // The entities come from the ID list string in IDLIST_MyMMUserCredentials_PROP, as
      // registered in InitializeSchema.
      System.Collections.Generic.IEnumerable<UserCredentials> result = NavigateMM<UserCredentials>(SchemaProperties.MyMMUserCredentials, false);
      result = FilterGetMyMMUserCredentials(result);
      return result;
    }

    /// <summary>
    /// Filter for navigation property
    /// <remarks>Property: Multiple selected credentials</remarks>
    /// </summary>
    protected virtual System.Collections.Generic.IEnumerable<UserCredentials> FilterGetMyMMUserCredentials(System.Collections.Generic.IEnumerable<UserCredentials> result)
    {
      return result;
    }
    
    /// <summary>
    /// Set [Multiple selected credentials] relation without inverse navigation
    /// </summary>
    public virtual void SetMyMMUserCredentials(System.Collections.Generic.IEnumerable<UserCredentials> value)
    {
      // Stores the given entities as the multi selection; SetRefValues calls this only after
      // SetRefValue(null), because SetRefValue empties this list.
      SchemaProperties.MyMMUserCredentials.SetNavEntities(this, value);
    }
    
    /// <summary>
    /// Get multiple selected credentials  
    /// </summary>
    public virtual System.String IDLIST_MyMMUserCredentials
    {
      get { return IDLIST_MyMMUserCredentials_PROP; }
      set { if (IDLIST_MyMMUserCredentials_PROP == value) {return;} SchemaProperties.MyMMUserCredentials.SetData(this, value); }
    }
    

    #endregion // Schema Navigations


    #region Virtual Properties
    
    #endregion //Virtual Properties
 

    #endregion // Properties
    
    /// <summary>
    /// Static handles stay null until InitializeSchema(false) runs, which happens on the first read
    /// of Schema.
    /// </summary>
    public new class SchemaProperties : ParamValueItemImpl.SchemaProperties
    {
      /// <summary>String representation of selected credentials</summary>
      public static SchemaDataProperty CredName;
      /// <summary>COMPUTED: True if more than one credential setting</summary>
      public static SchemaDataProperty RT_IsMulti;
      /// <summary>COMPUTED: Comma separated list of selected credential cred keys</summary>
      public static SchemaDataProperty RT_LIST_CredNames;
      /// <summary>One selected credential</summary>
      public static SchemaNavLProperty MyUserCredential;
      /// <summary>Multiple selected credentials</summary>
      public static SchemaNavLMProperty MyMMUserCredentials;

    }


    #region Entity Schema

    /// <summary>
    /// With partial true only the bare schema object is created; the full property set is added
    /// only when partial is false.
    /// </summary>
    private  static void InitializeSchema(System.Boolean partial = true)
    {
      if (null == RawSchema)
      {
        RawSchema = new EntitySchema(typeof(ParamCredentialRef), CreateEntity, "paramcredentialref", "ParamCredentialRef");
      }
      // Returns for partial calls, and for later full calls once RawSchema is no longer partial.
      if (partial || !RawSchema.Partial) return;
      // Reading ParamValueItemImpl.Schema completes the base schema first, so inherited properties
      // exist before these are added.
      var schema = RawSchema.FinishSchema(ParamValueItemImpl.Schema);
      
      // Schema properties
      SchemaProperties.CredName = schema.AddDataProperty(typeof(System.String), "CredName");

      // Schema computed properties
      SchemaProperties.RT_IsMulti = schema.AddDataProperty(typeof(System.Boolean), "RT_IsMulti");
      // RT_IsMulti and RT_LIST_CredNames are tagged virtual, runtime and computed; their values
      // come from the getters below, and their setters only assert.
      SchemaProperties.RT_IsMulti.SetTag(DYNTAGS.VIRTUAL, true);
      SchemaProperties.RT_IsMulti.SetTag(DYNTAGS.RUNTIME, true);
      SchemaProperties.RT_IsMulti.SetTag(DYNTAGS.COMPUTED, true);
      SchemaProperties.RT_LIST_CredNames = schema.AddDataProperty(typeof(System.String), "RT_LIST_CredNames");
      SchemaProperties.RT_LIST_CredNames.SetTag(DYNTAGS.VIRTUAL, true);
      SchemaProperties.RT_LIST_CredNames.SetTag(DYNTAGS.RUNTIME, true);
      SchemaProperties.RT_LIST_CredNames.SetTag(DYNTAGS.COMPUTED, true);

      // Schema navigation properties
      SchemaProperties.MyUserCredential = schema.AddNavLProperty("MyUserCredential", UserCredentials.RawSchema, "MyUserCredential_ID_PROP");
      // The multi selection is stored in IDLIST_MyMMUserCredentials_PROP, and the tag names the
      // target entity type of that ID list.
      SchemaProperties.MyMMUserCredentials = schema.AddNavLMProperty("MyMMUserCredentials", UserCredentials.RawSchema, "IDLIST_MyMMUserCredentials_PROP");
      SchemaProperties.MyMMUserCredentials.SetTag(DYNTAGS.IDLIST, "UserCredentials");

    }

    /// <summary>
    /// Registers only the partial schema, so creating the type does not force the base and
    /// UserCredentials schemas to finish.
    /// </summary>
    static ParamCredentialRef()
    {      
      InitializeSchema();
    }
    
    /// <summary>
    /// Static Schema ParamCredentialRef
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
    /// Schema of static instances of ParamCredentialRef
    /// This is the base schema of dynamic instances: RawSchema is identical with Schema.
    ///<para>This definition has been overridden in Base ParamCredentialRef.RawSchema only.</para>
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public EntitySchema StaticSchema { get {return Schema;} }

    
    #endregion // Entity Schema

    #endregion // Entity Schema Support Region

    #region Methods

    /// <summary>
    /// Refreshes CredName from the referenced credential's key, so a later zombie call to
    /// RT_StringVal can answer from the stored text; with no single credential, CredName is left
    /// unchanged.
    /// </summary>
    public override void SetComputedProps()
    {
      base.SetComputedProps();
      if (!IsZombie())
      {
        var cred = this.MyUserCredential;
        if (cred != null)
        {
          CredName = cred.CredManKey;
        }
      }
    }
    
    /// <summary>
    /// Get a generic string representation of the value
    /// </summary>
    public override string RT_StringVal
    {
      // A zombie returns the stored CredName; otherwise the live key is returned, or an empty
      // string when no single credential resolves, even if a multi selection exists.
      get
      {
        if (IsZombie()) return CredName;
        var cred = this.MyUserCredential;
        return (cred != null) ? cred.CredManKey : string.Empty;
      }
      set { SetStringValue(value); }
    }

    public override void SetStringValue(string newValue)
    {
      EntityContext ctx;
      // Without a context nothing can be resolved, so the update is dropped after a debug
      // assertion.
      if (IsZombieOrGetContext(out ctx))
      {
        Logging.Log.DALVIREN.DbgAssertFormat("!!!Can't update the credential reference '{0}' for zombie instance: {1}",
                                        newValue, ToStringD());
        return;
      }
      SetStringValue(ctx, newValue);
    }
    public void SetStringValue(EntityContext ctx, string credref)
    {
      // Null or empty input clears the single reference, CredName and the ID list in one step.
      if (string.IsNullOrEmpty(credref)) 
      {
        SetRefValue(null); return;
      }
      // Input holding a comma and no colon is read as an ID list; anything else is a single key or
      // ID. For example, "12,15" resolves two entities, while "12" resolves one by ID.
      var cred = GetRefValues(ctx, credref);
      // Only asserts; with zero matches SetRefValues still runs and clears the single reference
      // and the multi selection.
      Logging.Log.DALVIREN.DbgAssertFormat(cred.Count() > 0,
                                      "Can't set {0} to value '{1}' - UserCredentials do not exist!", this, credref);
      SetRefValues(cred);
    }

    public void SetRefValue(UserCredentials creds)
    {
      // A credential flagged NoExport is refused with a warning and treated as null.
      if (creds != null && creds.NoExport)
      {
        Logging.Log.DALVIREN.WarnFormat("Can't set {0} to value '{1}' - UserCredential does not allow parameter export!", this, creds.CredManKey);
        creds = null;
      }
      SetMyUserCredential(creds);
      CredName = creds == null ? "" : creds.CredManKey;
      // Clearing the list keeps a single reference and a multi selection from both being filled
      // after this call.
      IDLIST_MyMMUserCredentials = "";
    }
    public static UserCredentials GetRefValue(EntityContext ctx, string credmankeyOrId)
    {
      if (string.IsNullOrEmpty(credmankeyOrId)) return null;
      IEnumerable<UserCredentials> svals;
      UserCredentials result;
      // A colon marks a CredManKey, matched case-insensitively with the invariant culture; any
      // other text is parsed as a numeric ID and looked up directly.
      if (credmankeyOrId.Contains(':'))
      {
        svals = ctx.GetEntities<UserCredentials>(false)
          .Where(c => credmankeyOrId.Equals(c.CredManKey, StringComparison.InvariantCultureIgnoreCase));
      }
      else // reference by ID
      {
        var id = StrHelper.StringToLong(credmankeyOrId, 0, "setting ParamCredentialRef.MyUserCredential");
        svals = ctx.GetEntity<UserCredentials>(id).AsList();
      }
      // The first match is returned even when several match. Duplicates only warn for PwdServer
      // store mode; in other modes they raise a debug assertion.
      result = svals.FirstOrDefault();
      if (result != null)
      {
        if (result.StoreMode != PwdSource.PwdServer)
        {
          Logging.Log.DALVIREN.DbgAssertFormat(svals.Count() <= 1, "Unexpected {0} UserCredentials instances for key '{1}'!", svals.Count(), credmankeyOrId);
        }
        else if (svals.Count() > 1)
        {
          Logging.Log.DALVIREN.WarnFormat("Unexpected {0} UserCredentials instances for key '{1}'!", svals.Count(), credmankeyOrId);
        }
      }
      return result;
    }

    /// <summary>
    /// Comma separated list of selected credential cred keys
    /// </summary>
    public virtual System.String RT_LIST_CredNames
    {
      // Uses GetRefValues(false), so entries in the ID list are listed without the validation used
      // by MyMMUserCredentials; the format comes from a STRCOLL tag that defaults to an empty
      // string.
      get { return IDList.DisplayList(ActionContextItem.SchemaProperties.RT_LIST_CredNames.GetTag(DYNTAGS.STRCOLL, ""), GetRefValues(false).ToList(), string.Empty); }
      set { Logging.Log.DALVIREN.DbgAssertFormat(
        "Don't set ParamCredentialRef.RT_LIST_CredNames of {0} - read-only COMPUTED property!", 
        ToStringD()); }
    }

    /// <summary>
    /// Returns the key of the credential named by input only if it is part of the stored multi
    /// selection; otherwise it returns null, warning only when input was not empty.
    /// </summary>
    public virtual string GetValidatedRef(EntityContext jobctx, string input)
    {
      var cred = GetRefValue(jobctx, input);
      if (null == cred)
      {
        if (!string.IsNullOrEmpty(input))
        {
          Logging.Log.DALVIREN.WarnFormat("Input value '{0}' is no valid ref for {1}!", input, ToStringD());
        }
        return null;
      }
      if (!IDList.ToEntities<UserCredentials>(IDLIST_MyMMUserCredentials, jobctx, true, true).Contains(cred))
      {
        Logging.Log.DALVIREN.WarnFormat("Input value '{0}' is invalid selection for {1}!", input, ToStringD());
        return null;
      }
      return cred.CredManKey;
    }
    /// <summary>
    /// True if more than one credential setting
    /// </summary>
    public virtual System.Boolean RT_IsMulti
    {
      get
      {
        // A single reference is never multi; only an empty single reference leads to the list
        // checks.
        if (MyUserCredential_ID != WellKnownIDs.NullID) return false;
        if (IsZombie())
        {
          // no access: try from string value
          Logging.Log.DALVIREN.DbgAssertFormat("Unexpected zombie instance in Param*Ref.RT_IsMulti: {0}",
                                          ToStringD());
          // Zombies cannot navigate, so the answer is guessed from the ID list text with IsMulti.
          return IsMulti(IDLIST_MyMMUserCredentials);
        }
        // Counts the resolved entities, so list IDs that do not resolve are not counted.
        return GetMyMMUserCredentials().Count() > 1;
      }
      set { Logging.Log.DALVIREN.DbgAssertFormat(
        "Don't set ParamCredentialRef.RT_IsMulti of {0} - read-only COMPUTED property!",
        ToStringD()); }
    }    

    /// <summary>
    /// Purely textual test: "a:b" gives false and "3,7" gives true. Because the colon is tested
    /// first, "a:b,c:d" also gives false.
    /// </summary>
    private static bool IsMulti(string stringval)
    {
      if (string.IsNullOrEmpty(stringval)) return false;
      if (stringval.Contains(':')) return false; // single key
      if (stringval.Contains(',')) return true; // multi keys
      return false; // single ID
    }
    public static IEnumerable<UserCredentials> GetRefValues(EntityContext ctx, string idlist)
    {
      if (IsMulti(idlist))
      {
        return IDList.ToEntities<UserCredentials>(idlist, ctx, true, true);
      }
      // Wraps the single lookup, which returns null for empty input, in a list.
      return GetRefValue(ctx, idlist).AsList();
    }
    /// <summary>
    /// A zombie yields an empty list; otherwise a set single credential takes precedence over the
    /// multi selection.
    /// </summary>
    public IEnumerable<UserCredentials> GetRefValues(bool validOnly = true)
    {
      EntityContext ctx;
      if (IsZombieOrGetContext(out ctx))
      {
        Logging.Log.DALVIREN.DbgAssertFormat("Can't get references of zombie {0}", ToStringD());
        return new List<UserCredentials>();
      }
      var cred = this.MyUserCredential;
      if (cred != null) return cred.AsList();
      if (validOnly) return this.MyMMUserCredentials;
      // Reads the ID list directly with different flags from the validated navigation path used
      // when validOnly is true.
      return IDList.ToEntities<UserCredentials>(IDLIST_MyMMUserCredentials, ctx, false, false);
    }

    public void SetRefValues(IEnumerable<UserCredentials> creds)
    {
      if (creds == null) creds = new List<UserCredentials>();
      
      // NoExport credentials are dropped before counting, so the count decides between single and
      // multi. For example, three inputs with one NoExport leave two, which are stored as a list.
      var multiCreds = creds.Where(c => !c.NoExport).ToList(); 
      // Exactly one survivor becomes the single reference; the list is cleared.
      if (multiCreds.Count == 1)
      {
        SetRefValue(multiCreds.FirstOrDefault());
        return;
      }
      // Zero or several survivors clear the single reference first, then store the list; reversing
      // the two calls would erase the list.
      SetRefValue(null);
      SetMyMMUserCredentials(multiCreds);
    }

    #endregion //Methods

  }//ParamCredentialRef
}
