// Stand-in for Microsoft.Owin.Security.Jwt.dll (Katana). JWT sign-in services (Azure AD, ADFS) are
// not reached on this machine: JwtFormat validates no token, so bearer tokens authenticate nobody.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;

namespace Microsoft.Owin.Security.Jwt
{
    public interface IIssuerSecurityTokenProvider
    {
        string Issuer { get; }
        IEnumerable<SecurityToken> SecurityTokens { get; }
    }

    public class JwtFormat : ISecureDataFormat<AuthenticationTicket>
    {
        public JwtFormat(TokenValidationParameters validationParameters, IIssuerSecurityTokenProvider issuerCredentialProvider)
        {
            ValidationParameters = validationParameters ?? throw new ArgumentNullException(nameof(validationParameters));
            IssuerCredentialProvider = issuerCredentialProvider;
        }

        public TokenValidationParameters ValidationParameters { get; }
        public IIssuerSecurityTokenProvider IssuerCredentialProvider { get; }

        public string Protect(AuthenticationTicket data) => throw new NotSupportedException("JwtFormat does not issue tokens.");

        /// <summary>No token validation here: every token is rejected (null ticket).</summary>
        public AuthenticationTicket Unprotect(string protectedText) => null;
    }
}
