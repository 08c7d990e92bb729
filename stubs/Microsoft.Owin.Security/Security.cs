// Stand-in for Microsoft.Owin.Security.dll (Katana): authentication options and tickets, and the
// AuthenticationMiddleware/AuthenticationHandler bases that authentication middleware runs on.
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security
{
    public enum AuthenticationMode { Active = 0, Passive = 1 }

    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
            AuthenticationType = authenticationType;
            AuthenticationMode = AuthenticationMode.Active;
        }
        public string AuthenticationType { get; set; }
        /// <summary>Active: the handler authenticates every request and answers 401s with its challenge.</summary>
        public AuthenticationMode AuthenticationMode { get; set; }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }
        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    public abstract class AuthenticationMiddleware<TOptions> : OwinMiddleware where TOptions : AuthenticationOptions
    {
        protected AuthenticationMiddleware(OwinMiddleware next, TOptions options) : base(next)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public TOptions Options { get; set; }

        protected abstract AuthenticationHandler<TOptions> CreateHandler();

        public override async Task Invoke(IOwinContext context)
        {
            AuthenticationHandler<TOptions> handler = CreateHandler();
            await handler.InitializeAsync(Options, context);
            if (!await handler.InvokeAsync())
                await Next.Invoke(context);
            await handler.TeardownAsync();
        }
    }

    public abstract class AuthenticationHandler<TOptions> where TOptions : AuthenticationOptions
    {
        private Task<AuthenticationTicket> _authenticate;

        protected IOwinContext Context { get; private set; }
        protected IOwinRequest Request => Context.Request;
        protected IOwinResponse Response => Context.Response;
        protected TOptions Options { get; private set; }
        protected SecurityHelper Helper { get; private set; }

        internal async Task InitializeAsync(TOptions options, IOwinContext context)
        {
            Options = options;
            Context = context;
            // Katana also hooks the grant and challenge to run when response headers are sent;
            // here they run only from TeardownAsync, after the rest of the pipeline has returned.
            Helper = new SecurityHelper(context);
            if (Options.AuthenticationMode == AuthenticationMode.Active)
            {
                AuthenticationTicket ticket = await AuthenticateAsync();
                if (ticket?.Identity != null)
                    Helper.AddUserIdentity(ticket.Identity);
            }
        }

        internal async Task TeardownAsync()
        {
            await ApplyResponseGrantAsync();
            await ApplyResponseChallengeAsync();
        }

        /// <summary>Authenticates once per request; the ticket is null when nobody is authenticated.</summary>
        public Task<AuthenticationTicket> AuthenticateAsync() => _authenticate ?? (_authenticate = AuthenticateCoreAsync());

        protected abstract Task<AuthenticationTicket> AuthenticateCoreAsync();

        /// <summary>True when the handler answered the request itself.</summary>
        public virtual Task<bool> InvokeAsync() => Task.FromResult(false);

        protected virtual Task ApplyResponseGrantAsync() => Task.CompletedTask;

        protected virtual Task ApplyResponseChallengeAsync() => Task.CompletedTask;
    }

    public class SecurityHelper
    {
        private readonly IOwinContext _context;
        public SecurityHelper(IOwinContext context) { _context = context; }

        /// <summary>Makes the identity the request's user, keeping identities already authenticated.</summary>
        public void AddUserIdentity(IIdentity identity)
        {
            var principal = new ClaimsPrincipal(identity as ClaimsIdentity ?? new ClaimsIdentity(identity));
            if (_context.Request.User is ClaimsPrincipal old)
                principal.AddIdentities(old.Identities.Where(i => i.IsAuthenticated));
            else if (_context.Request.User?.Identity?.IsAuthenticated == true)
                principal.AddIdentity(new ClaimsIdentity(_context.Request.User.Identity));
            _context.Request.User = principal;
        }

        /// <summary>The challenge that applies to this authentication type, or null.</summary>
        public AuthenticationResponseChallenge LookupChallenge(string authenticationType, AuthenticationMode authenticationMode)
        {
            AuthenticationResponseChallenge challenge = _context.Authentication.AuthenticationResponseChallenge;
            bool active = authenticationMode == AuthenticationMode.Active;
            if (challenge == null)
                return active ? new AuthenticationResponseChallenge(new string[0], new AuthenticationProperties()) : null;
            if (challenge.AuthenticationTypes.Length == 0)
                return active ? challenge : null;
            return challenge.AuthenticationTypes.Contains(authenticationType, StringComparer.Ordinal) ? challenge : null;
        }
    }
}
