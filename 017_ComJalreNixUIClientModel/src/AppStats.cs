/*
 * Holds a flat set of runtime statistics and current-user values as a schema-described entity:
 * counts, a database size, startup text, a version string, user and role identifiers and end-user
 * limits. Each value sits in a protected backing field that its public property reads directly,
 * while writes go through a matching SchemaDataProperty held in the nested SchemaProperties class.
 * Registration happens in two stages: the static constructor only creates the raw schema, and
 * reading Schema finishes it and fills the SchemaProperties fields. Setters use those fields, so
 * Schema (or VirtualSchema or StaticSchema) must be read once before any setter changes a value.
 */
using Com.JalreNix.Util.Entities.Framework;
using System.Diagnostics;

namespace Com.JalreNix.UI.ClientModel
{
  #region Entity Class

  ///<summary>
  /// 'AppStats'
  ///</summary>
  public class AppStats : BaseEntity
  {
    // Default constructor
    public AppStats()
    {
      // Defaults are written straight into the backing fields, bypassing SetData, so constructing
      // an instance needs no finished schema; string values start as empty rather than null.
      RT_NumActions_PROP = 0;
      RT_NumTargets_PROP = 0;
      RT_NumCreds_PROP = 0;
      RT_NumScripts_PROP = 0;
      RT_DBFileSizeMB_PROP = 0;
      RT_StartupDetails_PROP = "";
      RT_StartupError_PROP = "";
      RT_ProductVersion_PROP = "";
      RT_DynCurrentUser_PROP = "";
      RT_DynCurrentUserAccounts_PROP = "";
      // The role identifier is the one long-typed value, hence the 0L literal, which matches its
      // typeof(long) registration in InitializeSchema.
      RT_DynCurrentUserRoleID_PROP = 0L;
      RT_IDLIST_DynCurrentUserOwnerIDs_PROP = "";
      RT_EndUserUsageRatio_PROP = 0;
      RT_EndUserLimit_PROP = 0;
    }

    /// <summary>
    /// Factory handed to the EntitySchema constructor in InitializeSchema, letting the schema
    /// produce new AppStats instances through a delegate.
    /// </summary>
    internal static AppStats CreateEntity()
    {
      return new AppStats();
    }
    #region Schema properties
    /// <summary>
    /// Backing fields are hidden from debugger views so the public accessors show instead; being
    /// protected, they can be read by subclasses without going through SetData.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected int RT_NumActions_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected int RT_NumTargets_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected int RT_NumCreds_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected int RT_NumScripts_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected int RT_DBFileSizeMB_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected string RT_StartupDetails_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected string RT_StartupError_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected string RT_ProductVersion_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected string RT_DynCurrentUser_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected string RT_DynCurrentUserAccounts_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected long RT_DynCurrentUserRoleID_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected string RT_IDLIST_DynCurrentUserOwnerIDs_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected int RT_EndUserUsageRatio_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected int RT_EndUserLimit_PROP;
    #endregion

    #region Schema accessors

    public int RT_NumActions
    {
      get
      {
        return this.RT_NumActions_PROP;
      }

      set
      {
        // Assigning an equal value returns early without touching the schema; strings compare by
        // content, so setting "" over "" does nothing, while null over "" counts as a change.
        // Otherwise the write is handed to the schema property instead of being stored here, and
        // that SchemaProperties field stays null until Schema has been read.
        if (this.RT_NumActions_PROP == value)
          return;
        SchemaProperties.RT_NumActions.SetData(this, value);
      }
    }

    public int RT_NumTargets
    {
      get
      {
        return this.RT_NumTargets_PROP;
      }

      set
      {
        if (this.RT_NumTargets_PROP == value)
          return;
        SchemaProperties.RT_NumTargets.SetData(this, value);
      }
    }

    public int RT_NumCreds
    {
      get
      {
        return this.RT_NumCreds_PROP;
      }

      set
      {
        if (this.RT_NumCreds_PROP == value)
          return;
        SchemaProperties.RT_NumCreds.SetData(this, value);
      }
    }

    public int RT_NumScripts
    {
      get
      {
        return this.RT_NumScripts_PROP;
      }

      set
      {
        if (this.RT_NumScripts_PROP == value)
          return;
        SchemaProperties.RT_NumScripts.SetData(this, value);
      }
    }

    public int RT_DBFileSizeMB
    {
      get
      {
        return this.RT_DBFileSizeMB_PROP;
      }

      set
      {
        if (this.RT_DBFileSizeMB_PROP == value)
          return;
        SchemaProperties.RT_DBFileSizeMB.SetData(this, value);
      }
    }

    public string RT_StartupDetails
    {
      get
      {
        return this.RT_StartupDetails_PROP;
      }

      set
      {
        if (this.RT_StartupDetails_PROP == value)
          return;
        SchemaProperties.RT_StartupDetails.SetData(this, value);
      }
    }

    public string RT_StartupError
    {
      get
      {
        return this.RT_StartupError_PROP;
      }

      set
      {
        if (this.RT_StartupError_PROP == value)
          return;
        SchemaProperties.RT_StartupError.SetData(this, value);
      }
    }

    public string RT_ProductVersion
    {
      get
      {
        return this.RT_ProductVersion_PROP;
      }

      set
      {
        if (this.RT_ProductVersion_PROP == value)
          return;
        SchemaProperties.RT_ProductVersion.SetData(this, value);
      }
    }

    public string RT_DynCurrentUser
    {
      get
      {
        return this.RT_DynCurrentUser_PROP;
      }

      set
      {
        if (this.RT_DynCurrentUser_PROP == value)
          return;
        SchemaProperties.RT_DynCurrentUser.SetData(this, value);
      }
    }

    public string RT_DynCurrentUserAccounts
    {
      get
      {
        return this.RT_DynCurrentUserAccounts_PROP;
      }

      set
      {
        if (this.RT_DynCurrentUserAccounts_PROP == value)
          return;
        SchemaProperties.RT_DynCurrentUserAccounts.SetData(this, value);
      }
    }

    public long RT_DynCurrentUserRoleID
    {
      get
      {
        return this.RT_DynCurrentUserRoleID_PROP;
      }

      set
      {
        if (this.RT_DynCurrentUserRoleID_PROP == value)
          return;
        SchemaProperties.RT_DynCurrentUserRoleID.SetData(this, value);
      }
    }

    /// <summary>
    /// The ID list is kept as one string; nothing in this class parses or splits it.
    /// </summary>
    public string RT_IDLIST_DynCurrentUserOwnerIDs
    {
      get
      {
        return this.RT_IDLIST_DynCurrentUserOwnerIDs_PROP;
      }

      set
      {
        if (this.RT_IDLIST_DynCurrentUserOwnerIDs_PROP == value)
          return;
        SchemaProperties.RT_IDLIST_DynCurrentUserOwnerIDs.SetData(this, value);
      }
    }

    public int RT_EndUserUsageRatio
    {
      get
      {
        return this.RT_EndUserUsageRatio_PROP;
      }

      set
      {
        if (this.RT_EndUserUsageRatio_PROP == value)
          return;
        SchemaProperties.RT_EndUserUsageRatio.SetData(this, value);
      }
    }

    public int RT_EndUserLimit
    {
      get
      {
        return this.RT_EndUserLimit_PROP;
      }

      set
      {
        if (this.RT_EndUserLimit_PROP == value)
          return;
        SchemaProperties.RT_EndUserLimit.SetData(this, value);
      }
    }
    #endregion

    #region Schema registration

    /// <summary>
    /// The type initializer only creates the partial RawSchema; property registration waits for the
    /// first read of Schema, so the SchemaProperties fields are null until then.
    /// </summary>
    static AppStats()
    {
      InitializeSchema();
    }

    /// <summary>
    /// Schema as first created and possibly still partial; reading it gives no guarantee that the
    /// properties have been registered.
    /// </summary>
    internal static EntitySchema RawSchema { get; private set; }

    public static EntitySchema Schema
    {
      get
      {
        // Passing false asks for completion on access; whether later reads repeat the registration
        // depends on RawSchema.Partial, which gates that block.
        InitializeSchema(false);
        return RawSchema;
      }
    }

    /// <summary>
    /// One static descriptor per data property, nested to extend the base descriptor class so
    /// inherited and own descriptors are both reachable through AppStats.SchemaProperties.
    /// </summary>
    public class SchemaProperties : BaseEntity.SchemaProperties
    {
      #region Custom Properties

      public static SchemaDataProperty RT_NumActions;

      public static SchemaDataProperty RT_NumTargets;

      public static SchemaDataProperty RT_NumCreds;

      public static SchemaDataProperty RT_NumScripts;

      public static SchemaDataProperty RT_DBFileSizeMB;

      public static SchemaDataProperty RT_StartupDetails;

      public static SchemaDataProperty RT_StartupError;

      public static SchemaDataProperty RT_ProductVersion;

      public static SchemaDataProperty RT_DynCurrentUser;

      public static SchemaDataProperty RT_DynCurrentUserAccounts;

      public static SchemaDataProperty RT_DynCurrentUserRoleID;

      public static SchemaDataProperty RT_IDLIST_DynCurrentUserOwnerIDs;

      public static SchemaDataProperty RT_EndUserUsageRatio;

      public static SchemaDataProperty RT_EndUserLimit;

      #endregion
    }

    /// <summary>
    /// Builds the schema in two steps chosen by partial: the null check creates RawSchema at most
    /// once, with the factory and two name strings, and only a non-partial call on a still-partial
    /// schema goes on to finish it.
    /// </summary>
    private static void InitializeSchema(bool partial = true)
    {
      if (RawSchema == null)
        RawSchema = new EntitySchema(typeof(AppStats), CreateEntity, "appstats", "AppStats");

      if (!partial && RawSchema.Partial)
      {
        // Finishing links the parent's schema; the properties are then added to the returned
        // schema, and each registered type must match its backing field (int, string or long),
        // since setters pass those values to SetData.
        EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);

        // Registration follows the field order above, and each name string equals its public
        // property name.
        SchemaProperties.RT_NumActions = schema.AddDataProperty(typeof(int), "RT_NumActions");
        SchemaProperties.RT_NumTargets = schema.AddDataProperty(typeof(int), "RT_NumTargets");
        SchemaProperties.RT_NumCreds = schema.AddDataProperty(typeof(int), "RT_NumCreds");
        SchemaProperties.RT_NumScripts = schema.AddDataProperty(typeof(int), "RT_NumScripts");
        SchemaProperties.RT_DBFileSizeMB = schema.AddDataProperty(typeof(int), "RT_DBFileSizeMB");
        SchemaProperties.RT_StartupDetails = schema.AddDataProperty(typeof(string), "RT_StartupDetails");
        SchemaProperties.RT_StartupError = schema.AddDataProperty(typeof(string), "RT_StartupError");
        SchemaProperties.RT_ProductVersion = schema.AddDataProperty(typeof(string), "RT_ProductVersion");
        SchemaProperties.RT_DynCurrentUser = schema.AddDataProperty(typeof(string), "RT_DynCurrentUser");
        SchemaProperties.RT_DynCurrentUserAccounts = schema.AddDataProperty(typeof(string), "RT_DynCurrentUserAccounts");
        SchemaProperties.RT_DynCurrentUserRoleID = schema.AddDataProperty(typeof(long), "RT_DynCurrentUserRoleID");
        SchemaProperties.RT_IDLIST_DynCurrentUserOwnerIDs = schema.AddDataProperty(typeof(string), "RT_IDLIST_DynCurrentUserOwnerIDs");
        SchemaProperties.RT_EndUserUsageRatio = schema.AddDataProperty(typeof(int), "RT_EndUserUsageRatio");
        SchemaProperties.RT_EndUserLimit = schema.AddDataProperty(typeof(int), "RT_EndUserLimit");
      }
    }
    #endregion

    #region Polymorphic schema access

    /// <summary>
    /// Overrides the base hook, so code holding a BaseEntity reference gets the AppStats schema,
    /// finishing it if needed.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override EntitySchema VirtualSchema
    {
      get
      {
        return AppStats.Schema;
      }
    }

    /// <summary>
    /// Non-virtual twin of VirtualSchema that returns the same schema.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public EntitySchema StaticSchema
    {
      get
      {
        return AppStats.Schema;
      }
    }
    #endregion
  }
  #endregion
}
