/*
 * OWIN authentication middleware for Basic authentication: it keeps the options and creates a
 * BasicAuthenticationHandler from them. The delegate type defines the credential check, taking an
 * id and a secret and asynchronously returning claims.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security.Infrastructure;

namespace IdentityModel.Owin.BasicAuthentication
{
	public class BasicAuthenticationMiddleware : AuthenticationMiddleware<BasicAuthenticationOptions>
	{
		public delegate Task<IEnumerable<Claim>> CredentialValidationFunction(string id, string secret);

		public BasicAuthenticationMiddleware(OwinMiddleware next, BasicAuthenticationOptions options)
			: base(next, options)
		{
		}

		protected override AuthenticationHandler<BasicAuthenticationOptions> CreateHandler()
		{
			return new BasicAuthenticationHandler(Options);
		}
	}
}
