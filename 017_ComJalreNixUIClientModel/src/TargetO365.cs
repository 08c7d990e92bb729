/*
 * Holds the connection settings of one Office 365 target as a schema-backed entity: a flag per
 * online service saying whether to connect, plus module paths, tenant IDs, app IDs and certificate
 * details for each service. Each public property reads a protected backing field and, when the new
 * value differs, passes it to its SchemaDataProperty descriptor through SetData instead of
 * assigning the field. The descriptors are nested static fields that InitializeSchema fills only
 * when Schema is first read; the static constructor only creates a partial EntitySchema. The
 * instance constructor writes every backing field directly, so the defaults never go through
 * SetData.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Com.JalreNix.Util.Entities;
using Com.JalreNix.Util.Entities.Framework;
namespace Com.JalreNix.UI.ClientModel
{
/// <summary>
/// Environment Office 365 (O365) mit Modulen PowerShell (PS), AzureRM, AzureAD (AAD), AzureAD Preview (AADP), MSOnline (MSO) und SharePoint Online (SPO), Skype for Business Online (SBO), Exchange Online (EXO), Citrix Cloud (XCO), Microsoft Teams (MST)
/// </summary>
public class TargetO365 : TargetServices
{

  #region ========== Construction & Initializing ==========

  /// <summary>
  /// Assigns the backing fields rather than the public properties, so construction makes no SetData
  /// calls and does not depend on whether the SchemaProperties descriptors have been filled yet.
  /// </summary>
  public TargetO365()
  {
    // Every flag starts out false, so a fresh entity asks for no service connection.
    RT_CanAzureBE_PROP = false;
    ConnectAzureRM_PROP = false;
    AzureModeAz_PROP = false;
    // AADCloud is the only enum-typed default; the schema registers this property with int as its
    // data type.
    AADCloud_PROP = AzureADEnv.AzureCloud;
    ServicePrincipal_PROP = false;
    // String settings start as empty strings, not null, so a fresh entity's setters compare
    // against "": assigning "" to TenantID right after construction makes no SetData call, while
    // assigning null does, because null != "".
    TenantID_PROP = "";
    ARMUseCert_PROP = false;
    ARMAppID_PROP = "";
    ARMThumbprint_PROP = "";
    ARMModule_PROP = "";
    ConnectAADOnline_PROP = false;
    AADModule_PROP = "";
    AADUseCert_PROP = false;
    AADCert_PROP = "";
    AADAppID_PROP = "";
    AADTenantID_PROP = "";
    ConnectMSOnline_PROP = false;
    MSModule_PROP = "";
    ConnectSPOnline_PROP = false;
    SPDomain_PROP = "";
    SPModule_PROP = "";
    ConnectSBOnline_PROP = false;
    SBModule_PROP = "";
    ConnectXCOnline_PROP = false;
    ConnectEXO2_PROP = false;
    EXO2Module_PROP = "";
    // The page size starts at 0, and nothing in this class bounds it, so any int given to the
    // setter reaches SetData.
    EXO2PageSize_PROP = 0;
    EXO2UseCert_PROP = false;
    EXO2Cert_PROP = "";
    EXO2CertIsPath_PROP = false;
    EXO2PfxPwdFromCred_PROP = false;
    EXO2AppID_PROP = "";
    EXO2TenantID_PROP = "";
    ConnectMSTeams_PROP = false;
    MSTServicePrincipal_PROP = false;
    MSTTenantID_PROP = "";
    MSTUseCert_PROP = false;
    MSTAppID_PROP = "";
    MSTThumbprint_PROP = "";
    MSTModule_PROP = "";
  }

  /// <summary>
  /// Hides the base CreateEntity with new, so the call is resolved by static type:
  /// TargetO365.CreateEntity() yields this subclass, while a call written against TargetServices
  /// reaches the base member. It does the same as the public constructor.
  /// </summary>
  internal static new TargetO365 CreateEntity()
  {
    return new TargetO365();
  }
  #endregion



  #region ========== Properties  ==========

  /// <summary>
  /// RT nutzt Azure-BE - 
  /// </summary>
  public bool RT_CanAzureBE
  {
    // Returns the backing field without consulting the schema, so it shows whatever the field
    // holds at that moment.
    get
    {
      return RT_CanAzureBE_PROP;
    }
    set
    {
      // Every property below uses this setter pattern. When the value differs, the descriptor's
      // SetData receives this entity and the new value. The setter never writes RT_CanAzureBE_PROP
      // itself, so any change to the field has to come from SetData. Assigning the current value
      // does nothing and makes no SetData call.
      if (RT_CanAzureBE_PROP != value)
        SchemaProperties.RT_CanAzureBE.SetData(this, value);
    }
  }
  /// <summary>
  /// Hidden from the debugger's variable windows, so only the public property appears there; being
  /// protected, derived entities can read it without the property.
  /// </summary>
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool RT_CanAzureBE_PROP;

  /// <summary>
  /// Verbindung zu AzureRM beim Start des Tools (SR) als BE-Zugriff - 
  /// </summary>
  public bool ConnectAzureRM
  {
    get
    {
      return ConnectAzureRM_PROP;
    }
    set
    {
      if (ConnectAzureRM_PROP != value)
        SchemaProperties.ConnectAzureRM.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool ConnectAzureRM_PROP;

  /// <summary>
  /// Verwende Module Az für AzureRM oder AzureAD wenn vorhanden (SR)
  /// </summary>
  public bool AzureModeAz
  {
    get
    {
      return AzureModeAz_PROP;
    }
    set
    {
      if (AzureModeAz_PROP != value)
        SchemaProperties.AzureModeAz.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool AzureModeAz_PROP;

  /// <summary>
  /// Verwendete Cloud für Verbindung zur Azure AD (AADEnvironment für Connect-AzureRmAccount)
  /// </summary>
  public AzureADEnv AADCloud
  {
    get
    {
      return AADCloud_PROP;
    }
    set
    {
      // Enum values are compared by value here, while the matching descriptor was registered with
      // typeof(int), so the data type the schema records differs from the property's own type.
      if (AADCloud_PROP != value)
        SchemaProperties.AADCloud.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected AzureADEnv AADCloud_PROP;

  /// <summary>
  /// Nutze Service Principal für AzureRm
  /// </summary>
  public bool ServicePrincipal
  {
    get
    {
      return ServicePrincipal_PROP;
    }
    set
    {
      if (ServicePrincipal_PROP != value)
        SchemaProperties.ServicePrincipal.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool ServicePrincipal_PROP;

  /// <summary>
  /// TenantID/Domain/ AzureADTenant - AzureRM Core
  /// </summary>
  public string TenantID
  {
    get
    {
      return TenantID_PROP;
    }
    set
    {
      // For strings, != compares contents, so assigning an equal string built elsewhere makes no
      // SetData call.
      if (TenantID_PROP != value)
        SchemaProperties.TenantID.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string TenantID_PROP;

  /// <summary>
  /// UseCert
  /// </summary>
  public bool ARMUseCert
  {
    get
    {
      return ARMUseCert_PROP;
    }
    set
    {
      if (ARMUseCert_PROP != value)
        SchemaProperties.ARMUseCert.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool ARMUseCert_PROP;

  /// <summary>
  /// AppID - AzureRM Modul
  /// </summary>
  public string ARMAppID
  {
    get
    {
      return ARMAppID_PROP;
    }
    set
    {
      if (ARMAppID_PROP != value)
        SchemaProperties.ARMAppID.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string ARMAppID_PROP;

  /// <summary>
  /// Thumbprint - AzureRM Modul
  /// </summary>
  public string ARMThumbprint
  {
    get
    {
      return ARMThumbprint_PROP;
    }
    set
    {
      if (ARMThumbprint_PROP != value)
        SchemaProperties.ARMThumbprint.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string ARMThumbprint_PROP;

  /// <summary>
  /// AzureRM Modulpfad - belibiges Modul ist möglich (aktiv auch wenn 'UseLegacy')
  /// </summary>
  public string ARMModule
  {
    get
    {
      return ARMModule_PROP;
    }
    set
    {
      // Only a changed path reaches SetData; no check of the path's form or existence happens in
      // this setter.
      if (ARMModule_PROP != value)
        SchemaProperties.ARMModule.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string ARMModule_PROP;

  /// <summary>
  /// Verbindung zu AzureAD beim Start des Tools (SR) als BE-Zugriff - 
  /// </summary>
  public bool ConnectAADOnline
  {
    get
    {
      return ConnectAADOnline_PROP;
    }
    set
    {
      if (ConnectAADOnline_PROP != value)
        SchemaProperties.ConnectAADOnline.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool ConnectAADOnline_PROP;

  /// <summary>
  /// AzureAD Modulpfad -  belibiges 
  /// </summary>
  public string AADModule
  {
    get
    {
      return AADModule_PROP;
    }
    set
    {
      if (AADModule_PROP != value)
        SchemaProperties.AADModule.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string AADModule_PROP;

  /// <summary>
  /// UseCert
  /// </summary>
  public bool AADUseCert
  {
    get
    {
      return AADUseCert_PROP;
    }
    set
    {
      if (AADUseCert_PROP != value)
        SchemaProperties.AADUseCert.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool AADUseCert_PROP;

  /// <summary>
  /// Cert - AzureAD Modul
  /// </summary>
  public string AADCert
  {
    get
    {
      return AADCert_PROP;
    }
    set
    {
      if (AADCert_PROP != value)
        SchemaProperties.AADCert.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string AADCert_PROP;

  /// <summary>
  /// AppID - AzureAD Modul
  /// </summary>
  public string AADAppID
  {
    get
    {
      return AADAppID_PROP;
    }
    set
    {
      if (AADAppID_PROP != value)
        SchemaProperties.AADAppID.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string AADAppID_PROP;

  /// <summary>
  /// Tenant - AzureAD Modul
  /// </summary>
  public string AADTenantID
  {
    get
    {
      return AADTenantID_PROP;
    }
    set
    {
      if (AADTenantID_PROP != value)
        SchemaProperties.AADTenantID.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string AADTenantID_PROP;

  /// <summary>
  /// Verbindung zu MsOnline beim Start des Tools (SR) als BE-Zugriff - 
  /// </summary>
  public bool ConnectMSOnline
  {
    get
    {
      return ConnectMSOnline_PROP;
    }
    set
    {
      if (ConnectMSOnline_PROP != value)
        SchemaProperties.ConnectMSOnline.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool ConnectMSOnline_PROP;

  /// <summary>
  /// MSO Modulpfad -  belibiges Modul 
  /// </summary>
  public string MSModule
  {
    get
    {
      return MSModule_PROP;
    }
    set
    {
      if (MSModule_PROP != value)
        SchemaProperties.MSModule.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string MSModule_PROP;

  /// <summary>
  /// Verbindung zu Sharepoint beim Start des Tools (SR) als BE-Zugriff - 
  /// </summary>
  public bool ConnectSPOnline
  {
    get
    {
      return ConnectSPOnline_PROP;
    }
    set
    {
      if (ConnectSPOnline_PROP != value)
        SchemaProperties.ConnectSPOnline.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool ConnectSPOnline_PROP;

  /// <summary>
  /// Domain für Microsoft.Online.SharePoint.TenantAdministration - z.B. https://domain-admin.sharepoint.com (PS 5.1)
  /// </summary>
  public string SPDomain
  {
    get
    {
      return SPDomain_PROP;
    }
    set
    {
      if (SPDomain_PROP != value)
        SchemaProperties.SPDomain.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string SPDomain_PROP;

  /// <summary>
  /// SPO Modulpfad -  belibiges Modul 
  /// </summary>
  public string SPModule
  {
    get
    {
      return SPModule_PROP;
    }
    set
    {
      if (SPModule_PROP != value)
        SchemaProperties.SPModule.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string SPModule_PROP;

  /// <summary>
  /// Verbindung zu Skype for Business beim Start des Tools (SR) als BE-Zugriff - 
  /// </summary>
  public bool ConnectSBOnline
  {
    get
    {
      return ConnectSBOnline_PROP;
    }
    set
    {
      if (ConnectSBOnline_PROP != value)
        SchemaProperties.ConnectSBOnline.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool ConnectSBOnline_PROP;

  /// <summary>
  /// SBO Modulpfad -  belibiges Modul 
  /// </summary>
  public string SBModule
  {
    get
    {
      return SBModule_PROP;
    }
    set
    {
      if (SBModule_PROP != value)
        SchemaProperties.SBModule.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string SBModule_PROP;

  /// <summary>
  /// Has no summary of its own but follows the same pattern as the other Connect flags: a bool
  /// field read directly and changed only through its descriptor.
  /// </summary>
  public bool ConnectXCOnline
  {
    get
    {
      return ConnectXCOnline_PROP;
    }
    set
    {
      if (ConnectXCOnline_PROP != value)
        SchemaProperties.ConnectXCOnline.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool ConnectXCOnline_PROP;

  /// <summary>
  /// Verbindung zu Exchange Online Modul 2.0 aufbauen
  /// </summary>
  public bool ConnectEXO2
  {
    get
    {
      return ConnectEXO2_PROP;
    }
    set
    {
      if (ConnectEXO2_PROP != value)
        SchemaProperties.ConnectEXO2.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool ConnectEXO2_PROP;

  /// <summary>
  /// EXO2 Modulpfad -  Tool-Standard 
  /// </summary>
  public string EXO2Module
  {
    get
    {
      return EXO2Module_PROP;
    }
    set
    {
      if (EXO2Module_PROP != value)
        SchemaProperties.EXO2Module.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string EXO2Module_PROP;

  /// <summary>
  /// EXO PageSize
  /// </summary>
  public int EXO2PageSize
  {
    get
    {
      return EXO2PageSize_PROP;
    }
    set
    {
      // Comparing int values means setting 0 on a fresh entity is a no-op, since the constructor
      // already left the field at 0.
      if (EXO2PageSize_PROP != value)
        SchemaProperties.EXO2PageSize.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected int EXO2PageSize_PROP;

  /// <summary>
  /// UseCert
  /// </summary>
  public bool EXO2UseCert
  {
    get
    {
      return EXO2UseCert_PROP;
    }
    set
    {
      if (EXO2UseCert_PROP != value)
        SchemaProperties.EXO2UseCert.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool EXO2UseCert_PROP;

  /// <summary>
  /// Zertifikat - EXO2 Modul
  /// </summary>
  public string EXO2Cert
  {
    get
    {
      return EXO2Cert_PROP;
    }
    set
    {
      // Whether this string is a certificate path or something else is told apart only by the
      // separate EXO2CertIsPath flag; the setter treats both alike.
      if (EXO2Cert_PROP != value)
        SchemaProperties.EXO2Cert.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string EXO2Cert_PROP;

  /// <summary>
  /// Zertifikat ist als Dateipfad angegeben
  /// </summary>
  public bool EXO2CertIsPath
  {
    get
    {
      return EXO2CertIsPath_PROP;
    }
    set
    {
      if (EXO2CertIsPath_PROP != value)
        SchemaProperties.EXO2CertIsPath.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool EXO2CertIsPath_PROP;

  /// <summary>
  /// PFX-Kennwort aus Credential verwenden
  /// </summary>
  public bool EXO2PfxPwdFromCred
  {
    get
    {
      return EXO2PfxPwdFromCred_PROP;
    }
    set
    {
      if (EXO2PfxPwdFromCred_PROP != value)
        SchemaProperties.EXO2PfxPwdFromCred.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool EXO2PfxPwdFromCred_PROP;

  /// <summary>
  /// AppID - EXO2 Modul
  /// </summary>
  public string EXO2AppID
  {
    get
    {
      return EXO2AppID_PROP;
    }
    set
    {
      if (EXO2AppID_PROP != value)
        SchemaProperties.EXO2AppID.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string EXO2AppID_PROP;

  /// <summary>
  /// Organisation - EXO2 Modul
  /// </summary>
  public string EXO2TenantID
  {
    get
    {
      return EXO2TenantID_PROP;
    }
    set
    {
      if (EXO2TenantID_PROP != value)
        SchemaProperties.EXO2TenantID.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string EXO2TenantID_PROP;

  /// <summary>
  /// Verbindung zu Teams nutzen
  /// </summary>
  public bool ConnectMSTeams
  {
    get
    {
      return ConnectMSTeams_PROP;
    }
    set
    {
      if (ConnectMSTeams_PROP != value)
        SchemaProperties.ConnectMSTeams.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool ConnectMSTeams_PROP;

  /// <summary>
  /// Service Principal für MST nutzen 
  /// </summary>
  public bool MSTServicePrincipal
  {
    get
    {
      return MSTServicePrincipal_PROP;
    }
    set
    {
      if (MSTServicePrincipal_PROP != value)
        SchemaProperties.MSTServicePrincipal.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool MSTServicePrincipal_PROP;

  /// <summary>
  /// TenantID - MST Modul
  /// </summary>
  public string MSTTenantID
  {
    get
    {
      return MSTTenantID_PROP;
    }
    set
    {
      if (MSTTenantID_PROP != value)
        SchemaProperties.MSTTenantID.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string MSTTenantID_PROP;

  /// <summary>
  /// UseCert - MST Modul
  /// </summary>
  public bool MSTUseCert
  {
    get
    {
      return MSTUseCert_PROP;
    }
    set
    {
      if (MSTUseCert_PROP != value)
        SchemaProperties.MSTUseCert.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected bool MSTUseCert_PROP;

  /// <summary>
  /// ApplicationID - MST Modul
  /// </summary>
  public string MSTAppID
  {
    get
    {
      return MSTAppID_PROP;
    }
    set
    {
      if (MSTAppID_PROP != value)
        SchemaProperties.MSTAppID.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string MSTAppID_PROP;

  /// <summary>
  /// Thumbprint - MST Modul
  /// </summary>
  public string MSTThumbprint
  {
    get
    {
      return MSTThumbprint_PROP;
    }
    set
    {
      if (MSTThumbprint_PROP != value)
        SchemaProperties.MSTThumbprint.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string MSTThumbprint_PROP;

  /// <summary>
  /// MST Modulpfad - belibiges Modul ist möglich (aktiv auch wenn 'UseLegacy')
  /// </summary>
  public string MSTModule
  {
    get
    {
      return MSTModule_PROP;
    }
    set
    {
      if (MSTModule_PROP != value)
        SchemaProperties.MSTModule.SetData(this, value);
    }
  }
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  protected string MSTModule_PROP;
  #endregion



  #region ========== Schema  ==========

  /// <summary>
  /// Builds the schema in two stages. With partial true it only makes sure RawSchema exists. With
  /// partial false it also finishes the schema and registers one descriptor per property, but only
  /// while RawSchema still reports Partial. Schema calls it with false on every read, so the
  /// Partial check is what decides whether registration runs on a given call.
  /// </summary>
  private static void InitializeSchema(bool partial = true)
  {
    // The first call creates RawSchema with a factory lambda and two names; any later call finds
    // it non-null and keeps the existing instance.
    if (RawSchema == null)
      RawSchema = new EntitySchema(typeof(TargetO365), () => new TargetO365(), "targeto365", "TargetO365");
    // The static constructor passes true, so registration is skipped there and happens on the
    // first read of Schema instead.
    if (!partial && RawSchema.Partial)
    {
      // FinishSchema receives the Schema of TargetServices before any property of this class is
      // added, and the returned sch is the object that gets every AddDataProperty call below.
      var sch = RawSchema.FinishSchema(TargetServices.Schema);
      // Each name string matches the C# property name; nothing in this code checks that they stay
      // in step, so renaming a property does not change what is registered here.
      SchemaProperties.RT_CanAzureBE = sch.AddDataProperty(typeof(bool), "RT_CanAzureBE");
      SchemaProperties.ConnectAzureRM = sch.AddDataProperty(typeof(bool), "ConnectAzureRM");
      SchemaProperties.AzureModeAz = sch.AddDataProperty(typeof(bool), "AzureModeAz");
      // AADCloud is registered with int, although the property and its field are of the enum type
      // AzureADEnv.
      SchemaProperties.AADCloud = sch.AddDataProperty(typeof(int), "AADCloud");
      SchemaProperties.ServicePrincipal = sch.AddDataProperty(typeof(bool), "ServicePrincipal");
      SchemaProperties.TenantID = sch.AddDataProperty(typeof(string), "TenantID");
      SchemaProperties.ARMUseCert = sch.AddDataProperty(typeof(bool), "ARMUseCert");
      SchemaProperties.ARMAppID = sch.AddDataProperty(typeof(string), "ARMAppID");
      SchemaProperties.ARMThumbprint = sch.AddDataProperty(typeof(string), "ARMThumbprint");
      SchemaProperties.ARMModule = sch.AddDataProperty(typeof(string), "ARMModule");
      SchemaProperties.ConnectAADOnline = sch.AddDataProperty(typeof(bool), "ConnectAADOnline");
      SchemaProperties.AADModule = sch.AddDataProperty(typeof(string), "AADModule");
      SchemaProperties.AADUseCert = sch.AddDataProperty(typeof(bool), "AADUseCert");
      SchemaProperties.AADCert = sch.AddDataProperty(typeof(string), "AADCert");
      SchemaProperties.AADAppID = sch.AddDataProperty(typeof(string), "AADAppID");
      SchemaProperties.AADTenantID = sch.AddDataProperty(typeof(string), "AADTenantID");
      SchemaProperties.ConnectMSOnline = sch.AddDataProperty(typeof(bool), "ConnectMSOnline");
      SchemaProperties.MSModule = sch.AddDataProperty(typeof(string), "MSModule");
      SchemaProperties.ConnectSPOnline = sch.AddDataProperty(typeof(bool), "ConnectSPOnline");
      SchemaProperties.SPDomain = sch.AddDataProperty(typeof(string), "SPDomain");
      SchemaProperties.SPModule = sch.AddDataProperty(typeof(string), "SPModule");
      SchemaProperties.ConnectSBOnline = sch.AddDataProperty(typeof(bool), "ConnectSBOnline");
      SchemaProperties.SBModule = sch.AddDataProperty(typeof(string), "SBModule");
      SchemaProperties.ConnectXCOnline = sch.AddDataProperty(typeof(bool), "ConnectXCOnline");
      SchemaProperties.ConnectEXO2 = sch.AddDataProperty(typeof(bool), "ConnectEXO2");
      SchemaProperties.EXO2Module = sch.AddDataProperty(typeof(string), "EXO2Module");
      // EXO2PageSize is the only setting registered as int apart from AADCloud.
      SchemaProperties.EXO2PageSize = sch.AddDataProperty(typeof(int), "EXO2PageSize");
      SchemaProperties.EXO2UseCert = sch.AddDataProperty(typeof(bool), "EXO2UseCert");
      SchemaProperties.EXO2Cert = sch.AddDataProperty(typeof(string), "EXO2Cert");
      SchemaProperties.EXO2CertIsPath = sch.AddDataProperty(typeof(bool), "EXO2CertIsPath");
      SchemaProperties.EXO2PfxPwdFromCred = sch.AddDataProperty(typeof(bool), "EXO2PfxPwdFromCred");
      SchemaProperties.EXO2AppID = sch.AddDataProperty(typeof(string), "EXO2AppID");
      SchemaProperties.EXO2TenantID = sch.AddDataProperty(typeof(string), "EXO2TenantID");
      SchemaProperties.ConnectMSTeams = sch.AddDataProperty(typeof(bool), "ConnectMSTeams");
      SchemaProperties.MSTServicePrincipal = sch.AddDataProperty(typeof(bool), "MSTServicePrincipal");
      SchemaProperties.MSTTenantID = sch.AddDataProperty(typeof(string), "MSTTenantID");
      SchemaProperties.MSTUseCert = sch.AddDataProperty(typeof(bool), "MSTUseCert");
      SchemaProperties.MSTAppID = sch.AddDataProperty(typeof(string), "MSTAppID");
      SchemaProperties.MSTThumbprint = sch.AddDataProperty(typeof(string), "MSTThumbprint");
      // This is the last of 40 registrations, one for each of the 40 descriptor fields and the 40
      // backing fields set in the constructor; a new setting needs all three.
      SchemaProperties.MSTModule = sch.AddDataProperty(typeof(string), "MSTModule");
    }
  }
  /// <summary>
  /// Runs once, before the type is first used, and only creates the partial schema; full
  /// registration waits for the first read of Schema.
  /// </summary>
  static TargetO365()
  {
    InitializeSchema(true);
  }

  /// <summary>
  /// Holds the schema in whatever state it has reached; reading RawSchema, unlike reading Schema,
  /// never triggers completion or property registration.
  /// </summary>
  internal static new EntitySchema RawSchema { get; private set; }
  /// <summary>
  /// Every read calls InitializeSchema(false) before returning, so callers of Schema get RawSchema
  /// after the registration step has had a chance to run.
  /// </summary>
  public static new EntitySchema Schema
  {
    get
    {
      InitializeSchema(false);
      return RawSchema;
    }
  }

  /// <summary>
  /// Overrides the base member, so code holding a TargetServices reference to this entity still
  /// gets this class's schema, and because it goes through Schema it also triggers completion.
  /// </summary>
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  public override EntitySchema VirtualSchema { get { return Schema; } }

  /// <summary>
  /// Hides the base StaticSchema with new, so the result depends on the static type of the
  /// reference: through a TargetO365 it returns this schema, through the base type it reaches the
  /// base member.
  /// </summary>
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  public new EntitySchema StaticSchema { get { return Schema; } }


  /// <summary>
  /// Derives from the base SchemaProperties, so through TargetO365.SchemaProperties the inherited
  /// static descriptors of TargetServices are reachable as well as the ones declared here.
  /// </summary>
  [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
  public new class SchemaProperties : TargetServices.SchemaProperties
  {
    /// <summary>
    /// Each descriptor stays null until InitializeSchema(false) runs its registration; the fields
    /// are public, static and writable, and they are assigned only in that method.
    /// </summary>
    public static SchemaDataProperty RT_CanAzureBE;
    public static SchemaDataProperty ConnectAzureRM;
    public static SchemaDataProperty AzureModeAz;
    public static SchemaDataProperty AADCloud;
    public static SchemaDataProperty ServicePrincipal;
    public static SchemaDataProperty TenantID;
    public static SchemaDataProperty ARMUseCert;
    public static SchemaDataProperty ARMAppID;
    public static SchemaDataProperty ARMThumbprint;
    public static SchemaDataProperty ARMModule;
    public static SchemaDataProperty ConnectAADOnline;
    public static SchemaDataProperty AADModule;
    public static SchemaDataProperty AADUseCert;
    public static SchemaDataProperty AADCert;
    public static SchemaDataProperty AADAppID;
    public static SchemaDataProperty AADTenantID;
    public static SchemaDataProperty ConnectMSOnline;
    public static SchemaDataProperty MSModule;
    public static SchemaDataProperty ConnectSPOnline;
    public static SchemaDataProperty SPDomain;
    public static SchemaDataProperty SPModule;
    public static SchemaDataProperty ConnectSBOnline;
    public static SchemaDataProperty SBModule;
    public static SchemaDataProperty ConnectXCOnline;
    public static SchemaDataProperty ConnectEXO2;
    public static SchemaDataProperty EXO2Module;
    public static SchemaDataProperty EXO2PageSize;
    public static SchemaDataProperty EXO2UseCert;
    public static SchemaDataProperty EXO2Cert;
    public static SchemaDataProperty EXO2CertIsPath;
    public static SchemaDataProperty EXO2PfxPwdFromCred;
    public static SchemaDataProperty EXO2AppID;
    public static SchemaDataProperty EXO2TenantID;
    public static SchemaDataProperty ConnectMSTeams;
    public static SchemaDataProperty MSTServicePrincipal;
    public static SchemaDataProperty MSTTenantID;
    public static SchemaDataProperty MSTUseCert;
    public static SchemaDataProperty MSTAppID;
    public static SchemaDataProperty MSTThumbprint;
    /// <summary>
    /// Matches the last registration in InitializeSchema; the setters above use these fields
    /// whenever a value changes.
    /// </summary>
    public static SchemaDataProperty MSTModule;
  }
  #endregion




}
}
