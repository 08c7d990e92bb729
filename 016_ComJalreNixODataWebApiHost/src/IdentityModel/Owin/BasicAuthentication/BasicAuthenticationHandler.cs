/*
 * Handles Basic authentication for OWIN. The credential pair is split at its first colon and
 * handed to the configured validation function; a missing, malformed or rejected header yields no
 * ticket rather than an error.
 */
using System;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;

namespace IdentityModel.Owin.BasicAuthentication
{
	/// <summary>
	/// Reads "Authorization: Basic base64(id:secret)", has the options' validation function check the
	/// credentials and turns the claims it returns into the request's identity; answers 401 responses
	/// with the Basic challenge of the realm.
	/// </summary>
	public class BasicAuthenticationHandler : AuthenticationHandler<BasicAuthenticationOptions>
	{
		private readonly string _challenge;

		public BasicAuthenticationHandler(BasicAuthenticationOptions options)
		{
			_challenge = "Basic realm=\"" + options.Realm + "\"";
		}

		protected override async Task<AuthenticationTicket> AuthenticateCoreAsync()
		{
			string header = Request.Headers.Get("Authorization");
			// The scheme is matched case-insensitively, and Substring(6) removes exactly the six
			// characters of "Basic ".
			if (string.IsNullOrEmpty(header) || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				return null;
			string pair;
			try
			{
				pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
			}
			catch (FormatException)
			{
				// Invalid base64 is treated as no credentials, so the request stays anonymous.
				return null;
			}
			// Only the first colon separates, so "svc:a:b" gives id "svc" and secret "a:b".
			int colon = pair.IndexOf(':');
			if (colon < 0)
				return null;
			var claims = await Options.CredentialValidationFunction(pair.Substring(0, colon), pair.Substring(colon + 1));
			if (claims == null)
				return null;
			return new AuthenticationTicket(new ClaimsIdentity(claims, Options.AuthenticationType), new AuthenticationProperties());
		}

		protected override Task ApplyResponseChallengeAsync()
		{
			// The header is added only to 401 responses and only when the challenge lookup selects
			// this authentication type and mode.
			if (Response.StatusCode == 401 && Helper.LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode) != null)
				Response.Headers.AppendValues("WWW-Authenticate", _challenge);
			return Task.CompletedTask;
		}
	}
}
