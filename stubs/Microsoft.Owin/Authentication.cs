// Stand-in for Microsoft.Owin.dll (Katana): the authentication manager of a request and the
// challenge record that authentication handlers read on 401 responses.
using System.Collections.Generic;
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
        AuthenticationResponseChallenge AuthenticationResponseChallenge { get; set; }
        void Challenge(params string[] authenticationTypes);
    }

    public class AuthenticationProperties
    {
        public AuthenticationProperties() : this(null) { }
        public AuthenticationProperties(IDictionary<string, string> dictionary) { Dictionary = dictionary ?? new Dictionary<string, string>(); }
        public IDictionary<string, string> Dictionary { get; }
    }

    public class AuthenticationResponseChallenge
    {
        public AuthenticationResponseChallenge(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes ?? new string[0];
            Properties = properties ?? new AuthenticationProperties();
        }
        public string[] AuthenticationTypes { get; }
        public AuthenticationProperties Properties { get; }
    }

    internal sealed class AuthenticationManager : IAuthenticationManager
    {
        private readonly IOwinContext _context;
        public AuthenticationManager(IOwinContext context) { _context = context; }
        public ClaimsPrincipal User
        {
            get => _context.Request.User as ClaimsPrincipal ?? (_context.Request.User == null ? null : new ClaimsPrincipal(_context.Request.User));
            set => _context.Request.User = value;
        }
        public AuthenticationResponseChallenge AuthenticationResponseChallenge
        {
            get => _context.Get<AuthenticationResponseChallenge>("security.Challenge");
            set => _context.Set("security.Challenge", value);
        }
        public void Challenge(params string[] authenticationTypes)
        {
            _context.Response.StatusCode = 401;
            // This replaces any earlier challenge, while Katana merges the new authentication
            // types and properties into a challenge already set for the request.
            AuthenticationResponseChallenge = new AuthenticationResponseChallenge(authenticationTypes, new AuthenticationProperties());
        }
    }
}
