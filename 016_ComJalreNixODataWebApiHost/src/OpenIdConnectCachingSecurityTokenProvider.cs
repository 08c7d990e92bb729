/*
 * Supplies the issuer and signing certificates for JWT bearer validation from an OpenID Connect
 * metadata document. Both properties call _Refresh under one lock, which fetches the metadata,
 * then the key set at its jwks_uri, and keeps only keys that carry an x5c certificate. A
 * successful load is reused for a day; a failed one keeps the earlier values, and because the load
 * time is left unchanged, every later access tries again until a load succeeds.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Owin.Security.Jwt;
using Newtonsoft.Json.Linq;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// Issuer and signing keys of an OpenID Connect provider (Azure AD v2) for JWT bearer validation,
    /// read from its metadata document (issuer, jwks_uri) on first use and cached for a day.
    /// </summary>
    public class OpenIdConnectCachingSecurityTokenProvider : IIssuerSecurityTokenProvider
    {
        static readonly TimeSpan RefreshInterval = TimeSpan.FromDays(1);
        /// <summary>
        /// One shared client for all instances, with a 30 second limit on each fetch.
        /// </summary>
        static readonly HttpClient _Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        readonly string _metadataEndpoint;
        readonly object _lock = new object();
        string _issuer;
        List<SecurityToken> _tokens;
        /// <summary>
        /// MinValue makes the first access load, since no earlier load time exists.
        /// </summary>
        DateTime _loaded = DateTime.MinValue;

        public OpenIdConnectCachingSecurityTokenProvider(string metadataEndpoint)
        {
            _metadataEndpoint = metadataEndpoint;
        }

        public string Issuer { get { _Refresh(); return _issuer; } }

        public IEnumerable<SecurityToken> SecurityTokens { get { _Refresh(); return _tokens; } }

        void _Refresh()
        {
            lock (_lock)
            {
                // Returns the cached values only if a list exists and is younger than a day; an
                // empty list left by a failed first load still has MinValue as load time, so it
                // never counts as fresh.
                if (_tokens != null && DateTime.UtcNow - _loaded < RefreshInterval)
                    return;
                try
                {
                    var metadata = JObject.Parse(_Http.GetStringAsync(_metadataEndpoint).GetAwaiter().GetResult());
                    var jwks = JObject.Parse(_Http.GetStringAsync((string)metadata["jwks_uri"]).GetAwaiter().GetResult());
                    // Each key contributes its first x5c entry, a base64 DER certificate; keys
                    // without one are skipped, so the list can be empty even on success.
                    _tokens = jwks["keys"].Children()
                        .Select(k => (string)k["x5c"]?.FirstOrDefault())
                        .Where(c => !string.IsNullOrEmpty(c))
                        .Select(c => (SecurityToken)new X509SecurityToken(new X509Certificate2(Convert.FromBase64String(c))))
                        .ToList();
                    // Issuer and load time are set only after both documents have been read and
                    // parsed, so a failure partway leaves the earlier issuer, keys and time in
                    // place.
                    _issuer = (string)metadata["issuer"];
                    _loaded = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    // Keep what was loaded before; without it no token validates.
                    Log.WebAPI.Error(ex, "Failed to read OpenID Connect metadata from " + _metadataEndpoint);
                    // On a failed first load this empty list makes SecurityTokens return an empty
                    // sequence rather than null.
                    if (_tokens == null)
                        _tokens = new List<SecurityToken>();
                }
            }
        }
    }
}
