using System;
using System.Security;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData
{
    /// <summary>
    /// IDLIST_Tags holds the tag ID list, and RT_LIST_TagNames holds the matching names filled at
    /// run time.
    /// </summary>
    public interface IIDListTags
    {
        string IDLIST_Tags { get; set; }
        string RT_LIST_TagNames { get; set; }
    }

    public interface IAzureConnectInfo
    {
        string TenantId { get; set; } // AAD Tenant
        string ApplicationId { get; set; } // AAD Application for Client
        string ClientCertThumbprint { get; set; } // Client Authentication
        /// <summary>
        /// Write-only so the secret cannot be read back through this interface.
        /// </summary>
        SecureString ClientSecret { set; } // Dynamic Authentication
        string ClientSecretPlain { set; } // Dynamic Authentication, don't use plain pwd from DBASE props
        string[] ClientPermissionScopes { get; set; } // Dynamic Authentication
        string RedirectUri { get; set; } // required for obtaining auth code
        string AuthorityUrl { get; set; } // AAD login endpoint
    }

    public interface IOwner
    {
        // user name or group name who exclusively owns the DALVIREN object as client workspace item
        string Owner { get; set; }
    }
}
