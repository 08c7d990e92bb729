// Stand-in for Microsoft.Owin.Security.ActiveDirectory.dll (Katana): Azure AD and ADFS bearer
// sign-in. The sign-in services are not reached: both run the bearer middleware with a JwtFormat
// that validates no token, so they authenticate nobody.
using System.IdentityModel.Tokens;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.ActiveDirectory;
using Microsoft.Owin.Security.Jwt;
using Microsoft.Owin.Security.OAuth;

namespace Microsoft.Owin.Security.ActiveDirectory
{
    public class WindowsAzureActiveDirectoryBearerAuthenticationOptions : AuthenticationOptions
    {
        public WindowsAzureActiveDirectoryBearerAuthenticationOptions() : base("Bearer") { }
        public string Tenant { get; set; }
        public TokenValidationParameters TokenValidationParameters { get; set; }
    }

    public class ActiveDirectoryFederationServicesBearerAuthenticationOptions : AuthenticationOptions
    {
        public ActiveDirectoryFederationServicesBearerAuthenticationOptions() : base("Bearer") { }
        public string MetadataEndpoint { get; set; }
        public TokenValidationParameters TokenValidationParameters { get; set; }
    }
}

namespace Owin
{
    public static class ActiveDirectoryBearerExtensions
    {
        /// <summary>
        /// Tenant is never read, nor MetadataEndpoint below, while Katana fetches signing keys from
        /// them; a null options throws NullReferenceException here rather than Katana's
        /// ArgumentNullException.
        /// </summary>
        public static IAppBuilder UseWindowsAzureActiveDirectoryBearerAuthentication(this IAppBuilder app, WindowsAzureActiveDirectoryBearerAuthenticationOptions options)
            => Bearer(app, options, options.TokenValidationParameters);

        public static IAppBuilder UseActiveDirectoryFederationServicesBearerAuthentication(this IAppBuilder app, ActiveDirectoryFederationServicesBearerAuthenticationOptions options)
            => Bearer(app, options, options.TokenValidationParameters);

        private static IAppBuilder Bearer(IAppBuilder app, AuthenticationOptions options, TokenValidationParameters tv)
            => app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions
            {
                AuthenticationType = options.AuthenticationType,
                AuthenticationMode = options.AuthenticationMode,
                AccessTokenFormat = new JwtFormat(tv ?? new TokenValidationParameters(), (IIssuerSecurityTokenProvider)null)
            });
    }
}
