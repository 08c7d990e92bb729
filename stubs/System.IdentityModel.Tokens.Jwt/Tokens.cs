// Stand-in for System.IdentityModel.Tokens.Jwt.dll 4.x (namespace System.IdentityModel.Tokens, as
// Katana 3's JWT bearer options use it): token validation parameters. Sign-in services are not
// reached here; nothing validates tokens with these.

namespace System.IdentityModel.Tokens
{
    public class TokenValidationParameters
    {
        public string ValidAudience { get; set; }
        public string ValidIssuer { get; set; }
        public bool ValidateIssuer { get; set; } = true;
    }
}
