using System;
using System.Text;
using System.Security;
using System.Diagnostics;

using Com.JalreNix.Util;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData
{
  /// <entity target="O365">
  /// Sets the connection targets and connection session options for Office 365 resources.
  /// 
  /// This class stores settings for the Office 365 PowerShell modules: Azure Resource Manager, Azure Active Directory,
  /// MS Online, SharePoint Online, Skype for Business Online, Security and Compliance Center, Exchange Online (EXO v2)
  /// and Microsoft Teams.
  /// </entity>
  public class TargetO365 : TargetServices
  {
    /// <value>
    /// Connect to Azure exclusively for an O365 application. This typically means using any but
    /// the MSOnline or SkypeForBusiness Online modules, as both always connect to MSOnline.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean ConnectAzureRM_PROP;

    /// <value>
    /// Use modern Az* Azure cmdlets where possible - implies Connect-AzAccount instead of (Connect-)Az.
    /// The module must be present and imported (Azure Resource Manager target settings).
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean AzureModeAz_PROP;

    /// <value>
    /// Identify Azure environment to sign in to.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected AzureADEnv AADCloud_PROP;

    /// <value>
    /// Connect with Azure Resource Mamager & Azure AD cmdlets with a service principal (App ID and
    /// certificate or secret) instead of a standard user account with 2FA
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean ServicePrincipal_PROP;

    /// <value>
    /// Tenant GUID for service principal connection - required if ServicePrincipal = true or
    /// EXO2UseCert = true while EXO2CertIsPath = false.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String TenantID_PROP;

    /// <value>
    /// For service principal connection via certificate->Thumbprint field as in e.g.
    /// Connect-MsolService(thumbprint). Without this setting, you will have
    /// to specify ServicePrincipalCredentialPassword.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean ARMUseCert_PROP;

    /// <value>
    /// Service Principal: App ID GUID for service principal connection
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String ARMAppID_PROP;

    /// <value>
    /// Service Principal Certificate: Certificate Thumbprint string (40 hexchars)
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String ARMThumbprint_PROP;

    /// <value>
    /// Azure Resource Manager PowerShell module name. Empty: Use session default.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String ARMModule_PROP;

    /// <value>
    /// Connect to Azure Active Directory with the AzureAD or (Az.)Resources API.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean ConnectAADOnline_PROP;

    /// <value>
    /// Azure Active Directory PowerShell module name or path. 
    /// Defaults to AzureAD if empty. 
    /// JalreNix 6: Also takes absolute paths to local module file, same behavior as PowerShell
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String AADModule_PROP;

    /// <value>
    /// For service principal connection via certificate->Thumbprint field as in e.g.
    /// Connect-MsolService(thumbprint).
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean AADUseCert_PROP;

    /// <value>
    /// Service Principal Certificate object or thumbprint of certificate in current user's Cert store - 
    /// required if ServicePrincipal = true and ServicePrincipalCredentialThumbprint is not set.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String AADCert_PROP;

    /// <value>
    /// ServicePrincipal only: App ID GUID for service principal connection
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String AADAppID_PROP;

    /// <value>
    /// ServicePrincipal only: Tenant ID GUID.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String AADTenantID_PROP;

    /// <value>
    /// Connect to MS Online PowerShell module to perform management of Azure Active Directory directly from Windows PowerShell. 
    /// This module provides advanced identity management capabilities for cloud-based organizations.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean ConnectMSOnline_PROP;

    /// <value>
    /// MS Online PowerShell module name or path. 
    /// Defaults to MSOnline if empty. 
    /// JalreNix 6: Also takes absolute paths to local module file, same behavior as PowerShell
    /// 
    /// The MS Online module must be imported once to support most of the required *MsolUser*, *MsolGroup* and *MsolContact* cmdlets.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String MSModule_PROP;

    /// <value>
    /// Connect to the Remote PowerShell module for SharePoint Online: see https://www.microsoft.com/en-us/download/details.aspx?id=28630 
    /// This module provides management capabilities for Microsoft SharePoint Online. 
    /// Use both the SharePoint Online Management Shell and Connect-SPOService cmdlet in your Windows PowerShell session to manage your SharePoint Online environment.
    /// 
    /// On the SharePoint Online Management Shell website, you may also find useful steps like Configuring the SharePoint Online Management Shell for modern authentication.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean ConnectSPOnline_PROP;

    /// <value>
    /// The domain suffix for your Microsoft SharePoint tenant. For example, if your SharePoint site is fabrikam.sharepoint.com, the value of the Url parameter is fabrikam-admin.sharepoint.com. 
    /// Omitting the domain name is not enough, because the path includes the tenant name that's only available together with the suffix.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String SPDomain_PROP;

    /// <value>
    /// SharePoint Online module name or path. 
    /// Defaults to Microsoft.Online.SharePoint.PowerShell if empty. 
    /// JalreNix 6: Also takes absolute paths to local module file, same behavior as PowerShell
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String SPModule_PROP;

    /// <value>
    /// Connect to the Skype for Business Online module (not for Microsoft Teams, separate connection) to remotely manage 
    /// Skype for Business Online tenant and user administration tasks by creating a PowerShell session to manage your Skype for Business Online service.
    /// 
    /// Session limit: 3
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean ConnectSBOnline_PROP;

    /// <value>
    /// Skype for Business Online module name or path. 
    /// Defaults to SkypeOnlineConnector if empty. 
    /// JalreNix 6: Also takes absolute paths to local module file, same behavior as PowerShell
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String SBModule_PROP;

    /// <value>
    /// Connect to the Remote PowerShell module for Security and Compliance Center (https://docs.microsoft.com/en-us/powershell/exchange/office-365-scc/connect-to-scc-powershell/mfa-connect-to-scc-powershell?view=exchange-ps#connect-to-scc-powershell-in-a-get-cmdlet-call-example-2) to 
    /// manage Microsoft 365 security and compliance capabilities remotely by creating a PowerShell session.
    /// 
    /// Session limit: 3
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean ConnectXCOnline_PROP;

    /// <value>
    /// Connect to EXO v2 module, used for both Exchange Online and Exchange Online Protection (see
    /// https://docs.microsoft.com/en-gb/powershell/exchange/exchange-online/connect-to-exchange-online-powershell/mfa-connect-to-exchange-online-powershell).
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean ConnectEXO2_PROP;

    /// <value>
    /// Exchange Online V2 module name or path. 
    /// Defaults to ExchangeOnlineManagement if empty. 
    /// JalreNix 6: Also takes absolute paths to local module file, same behavior as PowerShell
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String EXO2Module_PROP;

    /// <value>
    /// Specifies the maximum result set that can be returned by a call to Get-EXOMailbox or Get-EXORecipient. 
    /// For modern authentication (EXO V2) connections, this parameter doesn't affect the total number of items that are returned. 
    /// Instead, this parameter specifies the page size used to fetch each page of results. 
    /// When the page size is reached, a new connection to the service is made to fetch the next page of results.
    /// Valid input for this parameter is an integer value that is less than or equal to 9999. Null values are ignored. 
    /// The default value is 1000.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Int32 EXO2PageSize_PROP;

    /// <value>
    /// Use certificate to identify EXO app.
    /// Requires EXO2Cert to set Certificate Object or path and EXO2CertIsPath to mark the latter.
    /// Finally, requires EXO2TenantID GUID of home tenant for successful connection.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean EXO2UseCert_PROP;

    /// <value>
    /// Certificate Object (thumbprint), if EXO2CertIsPath == false.
    /// Otherwise path to the certificate file.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String EXO2Cert_PROP;

    /// <value>
    /// Identify whether EXO2Cert is a string path (Certificate Object if false)
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean EXO2CertIsPath_PROP;

    /// <value>
    /// Retrieve password / passphrase for PFX file from the credential store.
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean EXO2PfxPwdFromCred_PROP;

    /// <value>
    /// App ID GUID for EXO V2 connection
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String EXO2AppID_PROP;

    /// <value>
    /// Tenant ID GUID for EXO V2 connection
    /// </value>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String EXO2TenantID_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean ConnectMSTeams_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean MSTServicePrincipal_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String MSTTenantID_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Boolean MSTUseCert_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String MSTAppID_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String MSTThumbprint_PROP;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected String MSTModule_PROP;

    /// <summary>
    /// Serves both as the display text in RT_DisplayValue and as the INI section name in
    /// _FillFromSessionOptions. Changing it changes both.
    /// </summary>
    private static readonly string AzureOptions = "Azure";


    /// <summary> Default constructor, make this class reachable. </summary>
    public TargetO365() : base()
    {
      // Sets every field to a neutral default first. Initialize_TargetO365 then overwrites the
      // module names, so the effective defaults are the ones set there.
      ConnectAzureRM_PROP = false;
      AzureModeAz_PROP = false;
      AADCloud_PROP = AzureADEnv.AzureCloud;
      ServicePrincipal_PROP = false;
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
      // A page size of 0 means no page size was set in this object.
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

      // Must run after the field defaults above, or its module names would be reset to empty.
      Initialize_TargetO365();
    }

    /// <summary>
    /// Only registers a partial schema at type load. The full property list is built on first
    /// access to Schema, which lets the base schema finish first.
    /// </summary>
    static TargetO365()
    {
      InitializeSchema(true);
    }


    public class SchemaProperties : TargetServices.SchemaProperties
    {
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
      public static SchemaDataProperty MSTModule;
    }


    private void Initialize_TargetO365()
    {
      // add client-initialization stuff here if required
      AADCloud_PROP = AzureADEnv.AzureCloud;
      // Stays empty because an empty ARM module name means the session default is used.
      ARMModule_PROP = "";
      AADModule_PROP = "AzureAD";
      // Default module names. An empty value in the AAD, MS Online, SharePoint and Skype settings
      // is documented to fall back to these same names. EXO2Module and MSTModule get no default
      // here.
      MSModule_PROP = "MsOnline";
      SPModule_PROP = "Microsoft.Online.SharePoint.PowerShell";
      SBModule_PROP = "SkypeOnlineConnector";
    } // Initialize_TargetO365

    internal static TargetO365 CreateEntity()
    {
      return new TargetO365();
    } // CreateEntity


    /// <summary>
    /// Two-stage setup. With partial = true it only creates RawSchema, once. With partial = false
    /// it completes the schema a single time, guarded by RawSchema.Partial, so repeated calls add
    /// no duplicate properties.
    /// </summary>
    private static void InitializeSchema(Boolean @partial = true)
    {
      // Creates the schema only once. CreateEntity is handed over so the schema can build new
      // instances itself.
      if (RawSchema == null)
        RawSchema = new EntitySchema(typeof(TargetO365), CreateEntity, "targeto365", "TargetO365");

      if (!@partial && RawSchema.Partial)
      {
        // The base TargetServices schema is completed first, so its properties come before the
        // ones added below.
        EntitySchema sourceSchema = RawSchema.FinishSchema(TargetServices.Schema);

        // transient vars
        SchemaProperties.RT_CanAzureBE = sourceSchema.AddDataProperty(typeof(Boolean), "RT_CanAzureBE");
        // Marks RT_CanAzureBE as a computed runtime value rather than stored data. Its setter
        // never stores anything.
        SchemaProperties.RT_CanAzureBE.SetTag(DYNTAGS.VIRTUAL, true);
        SchemaProperties.RT_CanAzureBE.SetTag(DYNTAGS.RUNTIME, true);
        SchemaProperties.RT_CanAzureBE.SetTag(DYNTAGS.COMPUTED, true);

        // regular data
        SchemaProperties.ConnectAzureRM = sourceSchema.AddDataProperty(typeof(Boolean), "ConnectAzureRM");
        SchemaProperties.AzureModeAz = sourceSchema.AddDataProperty(typeof(Boolean), "AzureModeAz");
        // AADCloud is registered as Int32, while the property exposes the AzureADEnv enum.
        SchemaProperties.AADCloud = sourceSchema.AddDataProperty(typeof(Int32), "AADCloud");
        SchemaProperties.ServicePrincipal = sourceSchema.AddDataProperty(typeof(Boolean), "ServicePrincipal");
        SchemaProperties.TenantID = sourceSchema.AddDataProperty(typeof(String), "TenantID");
        SchemaProperties.ARMUseCert = sourceSchema.AddDataProperty(typeof(Boolean), "ARMUseCert");
        SchemaProperties.ARMAppID = sourceSchema.AddDataProperty(typeof(String), "ARMAppID");
        SchemaProperties.ARMThumbprint = sourceSchema.AddDataProperty(typeof(String), "ARMThumbprint");
        SchemaProperties.ARMModule = sourceSchema.AddDataProperty(typeof(String), "ARMModule");
        SchemaProperties.ConnectAADOnline = sourceSchema.AddDataProperty(typeof(Boolean), "ConnectAADOnline");
        SchemaProperties.AADModule = sourceSchema.AddDataProperty(typeof(String), "AADModule");
        SchemaProperties.AADUseCert = sourceSchema.AddDataProperty(typeof(Boolean), "AADUseCert");
        SchemaProperties.AADCert = sourceSchema.AddDataProperty(typeof(String), "AADCert");
        SchemaProperties.AADAppID = sourceSchema.AddDataProperty(typeof(String), "AADAppID");
        SchemaProperties.AADTenantID = sourceSchema.AddDataProperty(typeof(String), "AADTenantID");
        SchemaProperties.ConnectMSOnline = sourceSchema.AddDataProperty(typeof(Boolean), "ConnectMSOnline");
        SchemaProperties.MSModule = sourceSchema.AddDataProperty(typeof(String), "MSModule");
        SchemaProperties.ConnectSPOnline = sourceSchema.AddDataProperty(typeof(Boolean), "ConnectSPOnline");
        SchemaProperties.SPDomain = sourceSchema.AddDataProperty(typeof(String), "SPDomain");
        SchemaProperties.SPModule = sourceSchema.AddDataProperty(typeof(String), "SPModule");
        SchemaProperties.ConnectSBOnline = sourceSchema.AddDataProperty(typeof(Boolean), "ConnectSBOnline");
        SchemaProperties.SBModule = sourceSchema.AddDataProperty(typeof(String), "SBModule");
        SchemaProperties.ConnectXCOnline = sourceSchema.AddDataProperty(typeof(Boolean), "ConnectXCOnline");
        SchemaProperties.ConnectEXO2 = sourceSchema.AddDataProperty(typeof(Boolean), "ConnectEXO2");
        SchemaProperties.EXO2Module = sourceSchema.AddDataProperty(typeof(String), "EXO2Module");
        // Registered as Int32, matching the field. No range check on the documented limit of 9999
        // happens in this class.
        SchemaProperties.EXO2PageSize = sourceSchema.AddDataProperty(typeof(Int32), "EXO2PageSize");
        SchemaProperties.EXO2UseCert = sourceSchema.AddDataProperty(typeof(Boolean), "EXO2UseCert");
        SchemaProperties.EXO2Cert = sourceSchema.AddDataProperty(typeof(String), "EXO2Cert");
        SchemaProperties.EXO2CertIsPath = sourceSchema.AddDataProperty(typeof(Boolean), "EXO2CertIsPath");
        SchemaProperties.EXO2PfxPwdFromCred = sourceSchema.AddDataProperty(typeof(Boolean), "EXO2PfxPwdFromCred");
        SchemaProperties.EXO2AppID = sourceSchema.AddDataProperty(typeof(String), "EXO2AppID");
        SchemaProperties.EXO2TenantID = sourceSchema.AddDataProperty(typeof(String), "EXO2TenantID");
        SchemaProperties.ConnectMSTeams = sourceSchema.AddDataProperty(typeof(Boolean), "ConnectMSTeams");
        SchemaProperties.MSTServicePrincipal = sourceSchema.AddDataProperty(typeof(Boolean), "MSTServicePrincipal");
        SchemaProperties.MSTTenantID = sourceSchema.AddDataProperty(typeof(String), "MSTTenantID");
        SchemaProperties.MSTUseCert = sourceSchema.AddDataProperty(typeof(Boolean), "MSTUseCert");
        SchemaProperties.MSTAppID = sourceSchema.AddDataProperty(typeof(String), "MSTAppID");
        SchemaProperties.MSTThumbprint = sourceSchema.AddDataProperty(typeof(String), "MSTThumbprint");
        SchemaProperties.MSTModule = sourceSchema.AddDataProperty(typeof(String), "MSTModule");
      }
    } // InitializeSchema

    /// <summary>
    /// May still be partial. Code that needs every property should go through Schema.
    /// </summary>
    internal static EntitySchema RawSchema { get; private set; }

    public static EntitySchema Schema
    {
      get
      {
        // Every read finishes the schema if needed. After the first completion it only returns
        // RawSchema.
        InitializeSchema(false);
        return RawSchema;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override EntitySchema VirtualSchema
    {
      // Instance access goes through the same static schema, so every TargetO365 shares one
      // schema.
      get { return Schema; }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public EntitySchema StaticSchema
    {
      get { return Schema; }
    }


    /// <exclude />
    /// <value>
    /// Return friendly text for the target type: "Azure" if ConnectAzureRM is set, "Office 365" otherwise.
    /// </value>
    public override String RT_DisplayValue
    {
      get
      {
        // Decides the text by ConnectAzureRM alone. Other connect flags do not change it.
        return ConnectAzureRM ? AzureOptions : "Office 365";
      }
    }


    /// <exclude />
    /// <value>
    /// "RS COMPUTED virtual" valued data property RT_CanAzureBE.
    /// 
    /// Returns true if the TargetO365 settings as specified can be used
    /// to retrieve application credential data for an Azure connection.
    /// </value>
    public virtual Boolean RT_CanAzureBE
    {
      get
      {
        TargetO365 tar = this;
        // True only for Azure RM with a tenant and either a certificate or a service principal. A
        // MS Teams or EXO v2 setup always gives false here, even though FillAzureConnectInfo
        // accepts those.
        return tar.ConnectAzureRM 
          && !string.IsNullOrEmpty(tar.TenantID)
          && (tar.ARMUseCert || tar.ServicePrincipal);
      }

      set
      {
        // Writes are rejected by a debug assertion and nothing is stored, because the value is
        // always derived from the settings.
        Log.DALVIREN.DbgAssertFormat("Don't set TargetO365.RT_CanAzureBE of {0} - read-only COMPUTED property!", ToStringD());
      }
    } // RT_CanAzureBE

    /// <summary>
    /// Fills the sign-in data from the first enabled target, in a fixed order: ConnectAzureRM, then
    /// ConnectMSTeams, then ConnectEXO2. When several are set, only the first one is used. When
    /// none is set, info is left as the caller passed it, and only SessionOptionsINI can supply the
    /// values.
    /// </summary>
    public void FillAzureConnectInfo(IAzureConnectInfo info, SecureString clientSecret = null)
    {
      TargetO365 tar = this;
      // Read before the branches, but only used by the Azure RM secret path. There the
      // credential's user name serves as the application ID.
      UserCredentials ARMCred = tar.MyDefaultUserCredential;
      // Stays empty when no connect flag is set, so the error messages below then name no method.
      string sMethod = "";
      if (tar.ConnectAzureRM)
      {
        sMethod = "Azure RM/AZ";
        // The shared TenantID is used here, not AADTenantID or EXO2TenantID.
        info.TenantId = tar.TenantID;
        if (tar.ARMUseCert)
        {
          info.ApplicationId = tar.ARMAppID;
          info.ClientCertThumbprint = tar.ARMThumbprint;
        }
        else
        {
          // Without a certificate, the application ID comes from the default user credential's
          // user name. If there is no such credential it becomes empty, and the check below
          // rejects it unless the INI sets ClientId.
          info.ApplicationId = ARMCred != null ? ARMCred.Username : "";
          // A null clientSecret is passed through as is. The final check then fails when no
          // thumbprint is set either.
          info.ClientSecret = clientSecret;
        }
      }
      else if (tar.ConnectMSTeams)
      {
        sMethod = "MS Teams";
        info.TenantId = tar.MSTTenantID;
        info.ApplicationId = tar.MSTAppID;
        // The certificate wins over the secret when both MSTUseCert and MSTServicePrincipal are
        // set. If neither is set, no credential is filled from these settings.
        if (tar.MSTUseCert)
          info.ClientCertThumbprint = tar.MSTThumbprint;
        else if (tar.MSTServicePrincipal)
          info.ClientSecret = clientSecret;
      }
      else if (tar.ConnectEXO2)
      {
        sMethod = "EXO v2";
        info.TenantId = tar.EXO2TenantID;
        info.ApplicationId = tar.EXO2AppID;
        // EXO v2 only works here with a store thumbprint: EXO2UseCert must be set and
        // EXO2CertIsPath clear. Any other combination throws at once, before SessionOptionsINI
        // gets a chance to supply a thumbprint.
        if (tar.EXO2UseCert && !tar.EXO2CertIsPath)
          info.ClientCertThumbprint = tar.EXO2Cert;
        else
          throw new Exception($"Can't connect to Azure with {sMethod} settings: Certificate thumbprint required ({ToStringD()}).");
      }

      // Runs after the branch values are set, so INI keys override them. Keys that are absent keep
      // the branch values.
      bool iniSecret = !string.IsNullOrEmpty(tar.SessionOptionsINI) && _FillFromSessionOptions(info, tar.SessionOptionsINI);

      // The checks run after the INI overrides, so the INI can fill a tenant, client ID or
      // thumbprint that the properties left empty.
      if (string.IsNullOrEmpty(info.TenantId))
        throw new Exception($"Can't connect to Azure with {sMethod} settings: Tenant ID missing ({ToStringD()}).");
      if (string.IsNullOrEmpty(info.ApplicationId))
        throw new Exception($"Can't connect to Azure with {sMethod} settings: Application (client) ID missing ({ToStringD()}).");
      // A thumbprint, the clientSecret argument or a ClientSecret given in the INI (written to
      // info.ClientSecretPlain) passes this check.
      if (string.IsNullOrEmpty(info.ClientCertThumbprint) && clientSecret == null && !iniSecret)
        throw new Exception($"Can't connect to Azure with {sMethod} settings: Certificate thumbprint missing ({ToStringD()}).");
    } // FillAzureConnectInfo

    /// <exclude/>
    /// <summary> Update info fields of connector interface based on IIN contents. </summary>
    /// <param name="info"> Credential data provider </param>
    /// <param name="sessionOptions"> IIN formatted key-value data </param>
    /// <returns> true when the data holds a ClientSecret </returns>
    private static bool _FillFromSessionOptions(IAzureConnectInfo info, string sessionOptions)
    {
      // Parses into a fresh object on each call, so nothing carries over between calls.
      IINI options = new IINI("", true, '\0');
      try
      {
        // Only the section named by AzureOptions ("Azure") is read. Keys outside it have no
        // effect.
        options.DeserializeFromString(sessionOptions, AzureOptions);
      }
      catch (Exception ex)
      {
        // Logs only the length of the text, not its content. Returning here leaves info exactly as
        // the caller filled it.
        Log.Util.ErrorFormat(ex, "Ignoring invalid SessionOptionsINI entries ({0} chars).", sessionOptions.Length);
        return false;
      }

      // Each read falls back to the current value, so a missing key never clears a field.
      info.TenantId = options.GetString(AzureOptions, "TenantId", info.TenantId);
      info.ApplicationId = options.GetString(AzureOptions, "ClientId", info.ApplicationId);
      info.ClientCertThumbprint = options.GetString(AzureOptions, "Thumbprint", info.ClientCertThumbprint);
      // Unlike the other keys, this one defaults to "" rather than the current value. A parsed INI
      // without ClientSecret therefore always resets ClientSecretPlain to empty.
      string secret = options.GetString(AzureOptions, "ClientSecret", "");
      info.ClientSecretPlain = secret;
      string[] scopeOverride = options.GetStringCollection(AzureOptions, "Scopes", true);
      // An empty or missing Scopes list keeps the scopes info already had.
      if (scopeOverride.Length > 0)
        info.ClientPermissionScopes = scopeOverride; // behaves like "reference" assignment!
      info.AuthorityUrl = options.GetString(AzureOptions, "Authority", info.AuthorityUrl);
      info.RedirectUri = options.GetString(AzureOptions, "RedirectUri", info.RedirectUri);
      return !string.IsNullOrWhiteSpace(secret);
    } // _FillFromSessionOptions



    #region /*** data properties ***/
    // === ConnectAzureRM ========================================================================

    /// <exclude />
    /// <value>RS attribute data property ConnectAzureRM.
    /// Connect to Azure exclusively for an O365 application. This typically means using any but
    /// the MSOnline or SkypeForBusiness Online modules, as both always connect to MSOnline.
    /// </value>
    public virtual Boolean ConnectAzureRM
    {
      // Every data property below follows the same pattern: the getter reads the backing _PROP
      // field, and the setter goes through the schema.
      get { return ConnectAzureRM_PROP; }
      set
      {
        // An unchanged value returns early, so SetData is not called and no change is recorded.
        if (ConnectAzureRM_PROP == value)
          return;

        // The value is written through SetData on the schema property rather than directly to the
        // field, so the schema handles every change.
        SchemaProperties.ConnectAzureRM.SetData(this, value);
      }
    } // ConnectAzureRM

    // === AzureModeAz ========================================================================

    /// <exclude />
    /// <value>RS attribute data property AzureModeAz.
    /// Use modern Az* Azure cmdlets where possible - implies Connect-AzAccount instead of (Connect-)Az.
    /// The module must be present and imported (Azure Resource Manager target settings).
    /// </value>
    public virtual Boolean AzureModeAz
    {
      get { return AzureModeAz_PROP; }
      set
      {
        if (AzureModeAz_PROP == value)
          return;

        SchemaProperties.AzureModeAz.SetData(this, value);
      }
    } // AzureModeAz

    // === AADCloud ==============================================================================

    /// <exclude />
    /// <value>RS attribute data property AADCloud.
    /// Identify Azure environment to sign in to.
    /// </value>
    public virtual AzureADEnv AADCloud
    {
      get { return AADCloud_PROP; }
      set
      {
        if (AADCloud_PROP == value)
          return;

        // The enum is handed to SetData, while the schema property is registered as Int32.
        SchemaProperties.AADCloud.SetData(this, value);
      }
    } // AADCloud

    // === ServicePrincipal ==============================================================================

    /// <exclude />
    /// <value>RS attribute data property ServicePrincipal.
    /// Connect with Azure Resource Mamager & Azure AD cmdlets with a service principal (App ID and
    /// certificate or secret) instead of a standard user account with 2FA.
    /// </value>
    public virtual Boolean ServicePrincipal
    {
      get
      {
        return ServicePrincipal_PROP;
      }
      set
      {
        if (ServicePrincipal_PROP == value)
          return;

        SchemaProperties.ServicePrincipal.SetData(this, value);
      }
    } // ServicePrincipal

    // === TenantID ==============================================================================
    /// <exclude />
    /// <value>RS attribute data property TenantID.
    /// Tenant GUID for service principal connection - required if ServicePrincipal = true or
    /// EXO2UseCert = true while EXO2CertIsPath = false.
    /// </value>
    public virtual String TenantID
    {
      get { return TenantID_PROP; }
      set
      {
        if (TenantID_PROP == value)
          return;

        SchemaProperties.TenantID.SetData(this, value);
      }
    } // TenantID

    // === ARMUseCert ==============================================================================
    /// <exclude />
    /// <value>RS attribute data property ARMUseCert.
    /// For service principal connection via certificate->Thumbprint field as in e.g.
    /// Connect-MsolService(thumbprint). Without this setting, you will have
    /// to specify ServicePrincipalCredentialPassword.
    /// </value>
    public virtual Boolean ARMUseCert
    {
      get { return ARMUseCert_PROP; }
      set
      {
        if (ARMUseCert_PROP == value)
          return;

        SchemaProperties.ARMUseCert.SetData(this, value);
      }
    } // ARMUseCert

    // === ARMAppID ==============================================================================
    /// <exclude />
    /// <value>RS attribute data property ARMAppID.
    /// Service Principal: App ID GUID for service principal connection.
    /// </value>
    public virtual String ARMAppID
    {
      get { return ARMAppID_PROP; }
      set
      {
        if (ARMAppID_PROP == value)
          return;

        SchemaProperties.ARMAppID.SetData(this, value);
      }
    } // ARMAppID

    // === ARMThumbprint =========================================================================
    /// <exclude />
    /// <value>RS attribute data property ARMThumbprint.
    /// Service Principal Certificate: Certificate Thumbprint string (40 hexchars).
    /// </value>
    public virtual String ARMThumbprint
    {
      get { return ARMThumbprint_PROP; }
      set
      {
        if (ARMThumbprint_PROP == value)
          return;

        SchemaProperties.ARMThumbprint.SetData(this, value);
      }
    } // ARMThumbprint
    
    // === ARMModule =========================================================================
    /// <exclude />
    /// <value>RS attribute data property ARMModule.
    /// Azure Resource Manager PowerShell module name. Empty: Use session default.
    /// </value>
    public virtual String ARMModule
    {
      get { return ARMModule_PROP; }
      set
      {
        if (ARMModule_PROP == value)
          return;

        SchemaProperties.ARMModule.SetData(this, value);
      }
    } // ARMModule

    // === ConnectAADOnline ======================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property ConnectAADOnline.
    /// 
    /// Connect to Azure Active Directory with the AzureAD or (Az.)Resources API.
    /// </value>
    public virtual Boolean ConnectAADOnline
    {
      get { return ConnectAADOnline_PROP; }
      set
      {
        if (ConnectAADOnline_PROP == value)
          return;

        SchemaProperties.ConnectAADOnline.SetData(this, value);
      }
    } // ConnectAADOnline


    // === AADModule =====================================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property AADModule.
    /// Azure Active Directory PowerShell module name or path. 
    /// Defaults to AzureAD if empty. 
    /// JalreNix 6: Also takes absolute paths to local module file, same behavior as PowerShell
    /// </value>
    public virtual String AADModule
    {
      get { return AADModule_PROP; }
      set
      {
        if (AADModule_PROP == value)
          return;

        SchemaProperties.AADModule.SetData(this, value);
      }
    } // AADModule


    // === AADUseCert ==================================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property AADUseCert.
    /// 
    /// For service principal connection via certificate->Thumbprint field as in e.g.
    /// Connect-MsolService(thumbprint).
    /// </value>
    public virtual Boolean AADUseCert
    {
      get { return AADUseCert_PROP; }
      set
      {
        if (AADUseCert_PROP == value)
          return;

        SchemaProperties.AADUseCert.SetData(this, value);
      }
    } // AADUseCert


    // === AADCert  =====================================================================================
    /// <exclude />
    /// <value>RS attribute data property AADCert.
    /// 
    /// Service Principal Certificate object or thumbprint of certificate in current user's Cert store - 
    /// required if ServicePrincipal = true and ServicePrincipalCredentialThumbprint is not set.
    /// </value>
    public virtual String AADCert
    {
      get { return AADCert_PROP; }
      set
      {
        if (AADCert_PROP == value)
          return;

        SchemaProperties.AADCert.SetData(this, value);
      }
    } // AADCert


    // === AADAppID =====================================================================================
    /// <exclude />
    /// <value>RS attribute data property AADAppID.
    /// ServicePrincipal only: App ID GUID for service principal connection
    /// </value>
    public virtual String AADAppID
    {
      get { return AADAppID_PROP; }
      set
      {
        if (AADAppID_PROP == value)
          return;

        SchemaProperties.AADAppID.SetData(this, value);
      }
    } // AADAppID


    // === AADTenantID ================================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property AADTenantID.
    /// 
    /// ServicePrincipal only: Tenant ID GUID.
    /// </value>
    public virtual String AADTenantID
    {
      get { return AADTenantID_PROP; }
      set
      {
        if (AADTenantID_PROP == value)
          return;

        SchemaProperties.AADTenantID.SetData(this, value);
      }
    } // AADTenantID
    

    // === ConnectMSOnline =============================================================================
    /// <exclude />
    /// <value>RS attribute data property ConnectMSOnline.
    /// Preconditions:
    /// - Must be imported once (Import-Module MSOnline)
    /// 
    /// Connect to MS Online PowerShell module to perform management of Azure Active Directory directly from Windows PowerShell. 
    /// This module provides advanced identity management capabilities for cloud-based organizations.
    /// </value>
    public virtual Boolean ConnectMSOnline // ConnectMSOnline
    {
      get { return ConnectMSOnline_PROP; }
      set
      {
        if (ConnectMSOnline_PROP == value)
          return;

        SchemaProperties.ConnectMSOnline.SetData(this, value);
      }
    } // ConnectMSOnline


    // === MSModule  ===================================================================================
    /// <exclude />
    /// <value>RS attribute data property MSModule.
    /// MS Online PowerShell module name or path. 
    /// Defaults to MSOnline if empty. 
    /// JalreNix 6: Also takes absolute paths to local module file, same behavior as PowerShell
    /// 
    /// The MS Online module must be imported once to support most of the required *MsolUser*, *MsolGroup* and *MsolContact* cmdlets.
    /// </value>
    public virtual String MSModule
    {
      get { return MSModule_PROP; }
      set
      {
        if (MSModule_PROP == value)
          return;

        SchemaProperties.MSModule.SetData(this, value);
      }
    } // MSModule


    // === ConnectSPOnline =============================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property ConnectSPOnline. 
    /// Preconditions:
    /// - Must be imported once (Import-Module Microsoft.Online.SharePoint.PowerShell)
    /// 
    /// Connect to the Remote PowerShell module for SharePoint Online: see https://www.microsoft.com/en-us/download/details.aspx?id=28630 
    /// This module provides management capabilities for Microsoft SharePoint Online. 
    /// Use both the SharePoint Online Management Shell and Connect-SPOService cmdlet in your Windows PowerShell session to manage your SharePoint Online environment.
    /// 
    /// On the SharePoint Online Management Shell website, you may also find useful steps like Configuring the SharePoint Online Management Shell for modern authentication.
    /// </value>
    public virtual Boolean ConnectSPOnline // ConnectSPOnline
    {
      get { return ConnectSPOnline_PROP; }
      set
      {
        if (ConnectSPOnline_PROP == value)
          return;

        SchemaProperties.ConnectSPOnline.SetData(this, value);
      }
    } // ConnectSPOnline


    // === SPDomain =====================================================================================
    /// <exclude />
    /// <value>RS attribute data property SPDomain.
    ///
    /// The domain suffix for your Microsoft SharePoint tenant. For example, if your SharePoint site is fabrikam.sharepoint.com, the value of the Url parameter is fabrikam-admin.sharepoint.com. 
    /// Omitting the domain name is not enough, because the path includes the tenant name that's only available together with the suffix.
    /// </value>
    public virtual String SPDomain
    {
      get { return SPDomain_PROP; }
      set
      {
        if (SPDomain_PROP == value)
          return;

        SchemaProperties.SPDomain.SetData(this, value);
      }
    } // SPDomain


    // === SPModule =====================================================================================
    /// <exclude />
    /// <value>RS attribute data property SPModule.
    /// SharePoint Online module name or path. 
    /// Defaults to Microsoft.Online.SharePoint.PowerShell if empty. 
    /// JalreNix 6: Also takes absolute paths to local module file, same behavior as PowerShell
    /// </value>
    public virtual String SPModule
    {
      get { return SPModule_PROP; }
      set
      {
        if (SPModule_PROP == value)
          return;

        SchemaProperties.SPModule.SetData(this, value);
      }
    } // SPModule


    // === ConnectSBOnline ==============================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property ConnectSBOnline.
    /// Connect to the Skype for Business Online module (not for Microsoft Teams, separate connection) to remotely manage 
    /// Skype for Business Online tenant and user administration tasks by creating a PowerShell session to manage your Skype for Business Online service.
    /// 
    /// Session limit: 3
    /// </value>
    public virtual Boolean ConnectSBOnline // ConnectSBOnline
    {
      get { return ConnectSBOnline_PROP; }
      set
      {
        if (ConnectSBOnline_PROP == value)
          return;

        SchemaProperties.ConnectSBOnline.SetData(this, value);
      }
    } // ConnectSBOnline


    // === SBModule =====================================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property SBModule.
    /// Skype for Business Online module name or path. 
    /// Defaults to SkypeOnlineConnector if empty. 
    /// JalreNix 6: Also takes absolute paths to local module file, same behavior as PowerShell
    /// </value>
    public virtual String SBModule
    {
      get { return SBModule_PROP; }
      set
      {
        if (SBModule_PROP == value)
          return;

        SchemaProperties.SBModule.SetData(this, value);
      }
    } // SBModule


    // === ConnectXCOnline ==============================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property ConnectXCOnline.
    /// 
    /// Connect to the Remote PowerShell module for Security and Compliance Center (https://docs.microsoft.com/en-us/powershell/exchange/office-365-scc/connect-to-scc-powershell/mfa-connect-to-scc-powershell?view=exchange-ps#connect-to-scc-powershell-in-a-get-cmdlet-call-example-2) to 
    /// manage Microsoft 365 security and compliance capabilities remotely by creating a PowerShell session.
    /// 
    /// Session limit: 3
    /// </value>
    public virtual Boolean ConnectXCOnline // ConnectXCOnline
    {
      get { return ConnectXCOnline_PROP; }
      set
      {
        if (ConnectXCOnline_PROP == value)
          return;

        SchemaProperties.ConnectXCOnline.SetData(this, value);
      }
    } // ConnectXCOnline


    // === ConnectEXO2 =================================================================================
    /// <exclude />
    /// <value>RS attribute data property ConnectEXO2.
    ///
    /// Connect to EXO v2 module, used for both Exchange and Compliance Online (see
    /// https://docs.microsoft.com/en-gb/powershell/exchange/exchange-online/connect-to-exchange-online-powershell/mfa-connect-to-exchange-online-powershell).
    /// </value>
    public virtual Boolean ConnectEXO2 // ConnectEXO2
    {
      get { return ConnectEXO2_PROP; }
      set
      {
        if (ConnectEXO2_PROP == value)
          return;

        SchemaProperties.ConnectEXO2.SetData(this, value);
      }
    } // ConnectEXO2


    // === EXO2Module ================================================================================
    /// <exclude />
    /// <value>RS attribute data property EXO2Module.
    /// Exchange Online V2 module name or path. 
    /// Defaults to ExchangeOnlineManagement if empty. 
    /// JalreNix 6: Also takes absolute paths to local module file, same behavior as PowerShell
    /// </value>
    public virtual String EXO2Module
    {
      get { return EXO2Module_PROP; }
      set
      {
        if (EXO2Module_PROP == value)
          return;

        SchemaProperties.EXO2Module.SetData(this, value);
      }
    } // EXO2Module


    // === EXO2PageSize ============================================================================
    /// <exclude />
    /// <value>RS attribute data property EXO2PageSize.
    /// Specifies the maximum result set that can be returned by a call to Get-EXOMailbox or Get-EXORecipient. 
    /// For modern authentication (EXO V2) connections, this parameter doesn't affect the total number of items that are returned. 
    /// Instead, this parameter specifies the page size used to fetch each page of results. 
    /// When the page size is reached, a new connection to the service is made to fetch the next page of results. 
    /// Valid input for this parameter is an integer value that is less than or equal to 9999. Null values are ignored. 
    /// The default value is 1000.
    /// </value>
    public virtual Int32 EXO2PageSize
    {
      // Returns 0 unless it was set, because the constructor does not apply the documented default
      // of 1000.
      get { return EXO2PageSize_PROP; }
      set
      {
        if (EXO2PageSize_PROP == value)
          return;

        SchemaProperties.EXO2PageSize.SetData(this, value);
      }
    } // EXO2PageSize


    // === EXO2UseCert ==================================================================================
    /// <exclude />
    /// <value>RS attribute data property EXO2UseCert.
    ///
    /// Use certificate to identify EXO app.
    /// Requires EXO2Cert to set Certificate Object or path and EXO2CertIsPath to mark the latter.
    /// Finally, requires EXO2TenantID GUID of home tenant for successful connection.
    /// </value>
    public virtual Boolean EXO2UseCert
    {
      get { return EXO2UseCert_PROP; }
      set
      {
        if (EXO2UseCert_PROP == value)
          return;

        SchemaProperties.EXO2UseCert.SetData(this, value);
      }
    } // EXO2UseCert

    // === EXO2Cert ==============================================================================
    /// <exclude />
    /// <value>RS attribute data property EXO2Cert.
    /// Certificate Object (thumbprint), if EXO2CertIsPath == false.
    /// Otherwise path to the certificate file.
    /// </value>
    public virtual String EXO2Cert
    {
      // Read by FillAzureConnectInfo as a certificate thumbprint only while EXO2CertIsPath is
      // false.
      get { return EXO2Cert_PROP; }
      set
      {
        if (EXO2Cert_PROP == value)
          return;

        SchemaProperties.EXO2Cert.SetData(this, value);
      }
    } // EXO2Cert


    // === EXO2CertIsPath ==========================================================================
    /// <exclude />
    /// <value>RS attribute data property EXO2CertIsPath.
    /// Identify whether EXO2Cert is a string path (Certificate Object if false)
    /// </value>
    public virtual Boolean EXO2CertIsPath
    {
      get { return EXO2CertIsPath_PROP; }
      set
      {
        if (EXO2CertIsPath_PROP == value)
          return;

        SchemaProperties.EXO2CertIsPath.SetData(this, value);
      }
    } // EXO2CertIsPath


    // === EXO2PfxPwdFromCred ======================================================================
    /// <exclude />
    /// <value>RS attribute data property EXO2PfxPwdFromCred.
    /// Retrieve password / passphrase for PFX file from the credential store.
    /// </value>
    public virtual Boolean EXO2PfxPwdFromCred
    {
      get { return EXO2PfxPwdFromCred_PROP; }
      set
      {
        if (EXO2PfxPwdFromCred_PROP == value)
          return;

        SchemaProperties.EXO2PfxPwdFromCred.SetData(this, value);
      }
    } // EXO2PfxPwdFromCred


    // === EXO2AppID ================================================================================
    /// <exclude />
    /// <value>RS attribute data property EXO2AppID.
    /// App ID GUID for EXO V2 connection
    /// </value>
    public virtual String EXO2AppID
    {
      get { return EXO2AppID_PROP; }
      set
      {
        if (EXO2AppID_PROP == value)
          return;

        SchemaProperties.EXO2AppID.SetData(this, value);
      }
    } // EXO2AppID


    // === EXO2TenantID =============================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property EXO2TenantID.
    /// 
    /// Tenant ID GUID for EXO V2 connection
    /// </value>
    public virtual String EXO2TenantID
    {
      get { return EXO2TenantID_PROP; }
      set
      {
        if (EXO2TenantID_PROP == value)
          return;

        SchemaProperties.EXO2TenantID.SetData(this, value);
      }
    } // EXO2TenantID


    // === ConnectMSTeams ============================================================================
    /// <exclude />
    /// <value>RS attribute data property ConnectMSTeams.
    /// Connect to MS Teams with the MicrosoftTeams API.
    /// </value>
    public virtual Boolean ConnectMSTeams
    {
      get { return ConnectMSTeams_PROP; }
      set
      {
        if (ConnectMSTeams_PROP == value)
          return;

        SchemaProperties.ConnectMSTeams.SetData(this, value);
      }
    } // ConnectMSTeams


    // === MSTServicePrincipal =======================================================================
    /// <exclude />
    /// <value>RS attribute data property MSTServicePrincipal.
    /// Connect with MS Teams module as service principal using a client secret when MSTUseCert is not set.
    /// </value>
    public virtual Boolean MSTServicePrincipal
    {
      get { return MSTServicePrincipal_PROP; }
      set
      {
        if (MSTServicePrincipal_PROP == value)
          return;

        SchemaProperties.MSTServicePrincipal.SetData(this, value);
      }
    } // MSTServicePrincipal


    // === MSTTenantID =============================================================================
    /// <exclude />
    /// <value>RS attribute data property MSTTenantID.
    /// Target tenant for O365 MicrosoftTeams connector target connection.
    /// </value>
    public virtual String MSTTenantID
    {
      get { return MSTTenantID_PROP; }
      set
      {
        if (MSTTenantID_PROP == value)
          return;

        SchemaProperties.MSTTenantID.SetData(this, value);
      }
    } // MSTTenantID


    // === MSTUseCert ==================================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property MSTUseCert.
    /// 
    /// For service principal connection via certificate->Thumbprint field (MSTThumbprint).
    /// </value>
    public virtual Boolean MSTUseCert
    {
      get { return MSTUseCert_PROP; }
      set
      {
        if (MSTUseCert_PROP == value)
          return;

        SchemaProperties.MSTUseCert.SetData(this, value);
      }
    } // MSTUseCert


    // === MSTAppID  =====================================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property MSTAppID.
    /// 
    /// App ID GUID for MS Teams service principal connection.
    /// </value>
    public virtual String MSTAppID
    {
      get { return MSTAppID_PROP; }
      set
      {
        if (MSTAppID_PROP == value)
          return;

        SchemaProperties.MSTAppID.SetData(this, value);
      }
    } // MSTAppID


    // === MSTThumbprint  =====================================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property MSTThumbprint.
    /// 
    /// Certificate thumbprint for MS Teams service principal connection.
    /// Ignored unless MSTUseCert = true.
    /// </value>
    public virtual String MSTThumbprint
    {
      // Read by FillAzureConnectInfo only when ConnectMSTeams is the first enabled target and
      // MSTUseCert is set.
      get { return MSTThumbprint_PROP; }
      set
      {
        if (MSTThumbprint_PROP == value)
          return;

        SchemaProperties.MSTThumbprint.SetData(this, value);
      }
    } // MSTThumbprint


    // === MSTModule =================================================================================
    /// <exclude />
    /// <value>
    /// RS attribute data property MSTModule.
    /// 
    /// MSTeams PowerShell module name or path.
    /// JalreNix 6: Also takes absolute paths to local module file, same behavior as PowerShell.
    /// </value>
    public virtual String MSTModule
    {
      get { return MSTModule_PROP; }
      set
      {
        if (MSTModule_PROP == value)
          return;

        SchemaProperties.MSTModule.SetData(this, value);
      }
    } // MSTModule

    #endregion 



  } // TargetO365

} // namespace Com.JalreNix.Base.ModelData
