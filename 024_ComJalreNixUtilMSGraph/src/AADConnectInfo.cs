/*
 * Holds the tenant, application id and credential settings for Azure AD sign-in. When the caller
 * leaves scopes, authority or redirect URI empty, it fills in defaults, and it cannot be changed
 * after construction.
 */
using System;

namespace Com.JalreNix.Util.MSGraph
{
    public class AADConnectInfo
    {
        public string[] ClientPermissionScopes { get; } = new string[] { "https://graph.microsoft.com/.default" };

        public string RedirectUri { get; } = "urn:ietf:wg:oauth:2.0:oob";

        public string AuthorityUrl { get; } = "https://login.microsoftonline.com/{0}/oauth2/v2.0/token";

        public AADConnectInfo(
            string tenantId,
            string appId,
            string clientSecret,
            string clientCertThumbprint,
            string clientCertFilePath,
            string clientCertPassword,
            string[] clientPermissionScopes = null,
            string authorityUrl = "",
            string redirectUri = "")
        {
            TenantId = tenantId;
            ApplicationId = appId;
            ClientSecret = clientSecret;
            ClientCertThumbprint = clientCertThumbprint;
            ClientCertFilePath = clientCertFilePath;
            ClientCertFilePassword = clientCertPassword;

            // A null or zero-length array keeps the single default .default scope.
            if (clientPermissionScopes != null && clientPermissionScopes.Length > 0)
            {
                ClientPermissionScopes = clientPermissionScopes;
            }

            if (string.IsNullOrEmpty(authorityUrl))
            {
                // The initializer has already run when the body starts, so the property still
                // holds the template. A null TenantId is formatted as an empty segment, which
                // leaves a double slash.
                AuthorityUrl = string.Format(AuthorityUrl, TenantId);
            }
            else
            {
                AuthorityUrl = authorityUrl;
            }

            if (!string.IsNullOrEmpty(redirectUri))
            {
                RedirectUri = redirectUri;
            }
        }

        public string TenantId { get; }
        public string ApplicationId { get; }
        public string ClientCertThumbprint { get; }
        public string ClientSecret { get; }
        public string ClientCertFilePath { get; }
        public string ClientCertFilePassword { get; }
    }
}
