/*
 * Options for Basic authentication: the base is given the authentication type "Basic", and the
 * constructor fixes the realm and the credential validation delegate, which only this class can
 * set.
 */
using Microsoft.Owin.Security;

namespace IdentityModel.Owin.BasicAuthentication
{
	public class BasicAuthenticationOptions : AuthenticationOptions
	{
		public BasicAuthenticationMiddleware.CredentialValidationFunction CredentialValidationFunction { get; private set; }

		public string Realm { get; private set; }

		public BasicAuthenticationOptions(string realm, BasicAuthenticationMiddleware.CredentialValidationFunction validationFunction)
			: base("Basic")
		{
			Realm = realm;
			CredentialValidationFunction = validationFunction;
		}
	}
}
