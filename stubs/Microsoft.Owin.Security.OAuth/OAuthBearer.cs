// Stand-in for Microsoft.Owin.Security.OAuth.dll (Katana): bearer authentication that hands the
// "Authorization: Bearer" token to AccessTokenFormat and challenges 401 responses with "Bearer".
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions() : base("Bearer") { }
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
        public string Realm { get; set; }
    }

    public class OAuthBearerAuthenticationMiddleware : AuthenticationMiddleware<OAuthBearerAuthenticationOptions>
    {
        public OAuthBearerAuthenticationMiddleware(OwinMiddleware next, OAuthBearerAuthenticationOptions options) : base(next, options) { }
        protected override AuthenticationHandler<OAuthBearerAuthenticationOptions> CreateHandler() => new Handler();

        private sealed class Handler : AuthenticationHandler<OAuthBearerAuthenticationOptions>
        {
            protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
            {
                string auth = Request.Headers.Get("Authorization");
                // A null AccessTokenFormat authenticates nobody here, whereas Katana's middleware
                // fills in a data-protection ticket format when none is given.
                if (auth == null || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || Options.AccessTokenFormat == null)
                    return Task.FromResult<AuthenticationTicket>(null);
                AuthenticationTicket ticket = Options.AccessTokenFormat.Unprotect(auth.Substring(7).Trim());
                // Katana also rejects a ticket whose ExpiresUtc has passed; this checks only that
                // the identity is authenticated.
                return Task.FromResult(ticket?.Identity?.IsAuthenticated == true ? ticket : null);
            }

            protected override Task ApplyResponseChallengeAsync()
            {
                if (Response.StatusCode == 401 && Helper.LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode) != null)
                    Response.Headers.AppendValues("WWW-Authenticate", string.IsNullOrEmpty(Options.Realm) ? "Bearer" : "Bearer realm=\"" + Options.Realm + "\"");
                return Task.CompletedTask;
            }
        }
    }
}

namespace Owin
{
    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
            => app.Use(typeof(OAuthBearerAuthenticationMiddleware), options);
    }
}
