/*
 * Adds three string values, a certificate thumbprint, an application ID and a tenant ID, to the
 * IConnectCred entity, using the same backing-field-plus-schema-property pattern. Its static
 * members hide the parent's with new, so AzureHomeConnect.Schema registers only these three
 * properties on top of IConnectCred.Schema. Schema must be read before a setter runs, because the
 * SchemaProperties fields start out null.
 */
using Com.JalreNix.Util.Entities.Framework;
using System.Diagnostics;

namespace Com.JalreNix.UI.ClientModel
{
  #region Entity Class

  ///<summary>
  /// 'AzureHomeConnect'
  ///</summary>
  public class AzureHomeConnect : IConnectCred
  {
    // Default constructor
    public AzureHomeConnect()
    {
      // Only this class's fields are set here; the IConnectCred constructor runs first for the
      // inherited values.
      CertThumbprint_PROP = "";
      ApplicationID_PROP = "";
      TenantID_PROP = "";
    }

    /// <summary>
    /// Hides the parent's factory so that this type's schema gets a delegate that creates
    /// AzureHomeConnect instances.
    /// </summary>
    internal static new AzureHomeConnect CreateEntity()
    {
      return new AzureHomeConnect();
    }
    #region Schema properties
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected string CertThumbprint_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected string ApplicationID_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected string TenantID_PROP;
    #endregion

    #region Schema accessors

    public string CertThumbprint
    {
      get
      {
        return this.CertThumbprint_PROP;
      }

      set
      {
        // Equal strings return early; any different value, including null against "", is passed to
        // SetData.
        if (this.CertThumbprint_PROP == value)
          return;
        SchemaProperties.CertThumbprint.SetData(this, value);
      }
    }

    public string ApplicationID
    {
      get
      {
        return this.ApplicationID_PROP;
      }

      set
      {
        if (this.ApplicationID_PROP == value)
          return;
        SchemaProperties.ApplicationID.SetData(this, value);
      }
    }

    public string TenantID
    {
      get
      {
        return this.TenantID_PROP;
      }

      set
      {
        if (this.TenantID_PROP == value)
          return;
        SchemaProperties.TenantID.SetData(this, value);
      }
    }
    #endregion

    #region Schema registration

    static AzureHomeConnect()
    {
      InitializeSchema();
    }

    /// <summary>
    /// Hidden per type, so this class and IConnectCred keep separate schema references.
    /// </summary>
    internal new static EntitySchema RawSchema { get; private set; }

    public new static EntitySchema Schema
    {
      get
      {
        InitializeSchema(false);
        return RawSchema;
      }
    }

    /// <summary>
    /// Deriving from the parent's descriptor class keeps the inherited descriptors reachable
    /// alongside these three.
    /// </summary>
    public new class SchemaProperties : IConnectCred.SchemaProperties
    {
      #region Custom Properties

      public static SchemaDataProperty CertThumbprint;

      public static SchemaDataProperty ApplicationID;

      public static SchemaDataProperty TenantID;

      #endregion
    }

    private new static void InitializeSchema(bool partial = true)
    {
      if (RawSchema == null)
        RawSchema = new EntitySchema(typeof(AzureHomeConnect), CreateEntity, "azurehomeconnect", "AzureHomeConnect");

      if (!partial && RawSchema.Partial)
      {
        // The parent's schema is linked in before the three properties below are added.
        EntitySchema schema = RawSchema.FinishSchema(IConnectCred.Schema);

        SchemaProperties.CertThumbprint = schema.AddDataProperty(typeof(string), "CertThumbprint");
        SchemaProperties.ApplicationID = schema.AddDataProperty(typeof(string), "ApplicationID");
        SchemaProperties.TenantID = schema.AddDataProperty(typeof(string), "TenantID");
      }
    }
    #endregion

    #region Polymorphic schema access

    /// <summary>
    /// Returns this type's schema even when it is reached through an IConnectCred reference.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override EntitySchema VirtualSchema
    {
      get
      {
        return AzureHomeConnect.Schema;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public new EntitySchema StaticSchema
    {
      get
      {
        return AzureHomeConnect.Schema;
      }
    }
    #endregion
  }
  #endregion
}
