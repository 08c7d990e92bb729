using Microsoft.Azure.Management.ResourceGraph;
using Microsoft.Azure.Management.ResourceGraph.Models;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Rest;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Com.JalreNix.Util.Windows;


namespace Com.JalreNix.Util.MSGraph
{
    /// <summary>
    /// Runs Resource Graph queries as the application, getting a fresh management token for every
    /// query. The token is fetched through ADAL, not through the MSAL client used by MSGraphClient.
    /// </summary>
    public class AzResourceGraphClient
    {
        private static readonly string AuthorityBaseURL = "https://login.microsoftonline.com/";
        private readonly AADConnectInfo _ConnectInfo;
        private string _authorityURL;
        public string ManagementEndpointURL {get;} = "https://management.core.windows.net/";

        /// <summary>
        /// An empty or null managementEndpointURL keeps the default management resource, so only a
        /// non-empty value overrides it.
        /// </summary>
        public AzResourceGraphClient(AADConnectInfo connectInfo, string managementEndpointURL = "")
        {
            _ConnectInfo = connectInfo;
            if(!String.IsNullOrEmpty(managementEndpointURL))
            {
                ManagementEndpointURL = managementEndpointURL;
            }
        }

        /// <summary>
        /// While no override is set, the authority is derived per call from the tenant, e.g. tenant
        /// "abc" gives the base URL followed by "abc". Setting null or empty returns to that
        /// derived value.
        /// </summary>
        public string AuthorityURL
        {
            get
            {
                if(String.IsNullOrEmpty(_authorityURL))
                {
                    return AuthorityBaseURL + _ConnectInfo.TenantId;
                }
                else
                {
                    return _authorityURL;
                }
            }
            set
            {
                _authorityURL = value;
            }
        }

        /// <summary>
        /// Each call authenticates anew and disposes the client afterwards. subscriptionsIDs must
        /// not be null, because the list constructor throws on null.
        /// </summary>
        public async Task<List<MSGraphEntity>> Query(string query, string[] subscriptionsIDs)
        {
            using (var client = await GetResourceGraphClient())
            {
                QueryRequest queryRequest = new QueryRequest();
                queryRequest.Subscriptions = new List<string>(subscriptionsIDs);

                queryRequest.Query = query;

                // The call is synchronous inside an async method, so the calling thread blocks
                // until the query returns.
                QueryResponse response = client.Resources(queryRequest);
                return MSGraphEntity.ConvertFromAzKustoResponse(response);
            }
        }

        async private Task<ResourceGraphClient> GetResourceGraphClient()
        {
            return new ResourceGraphClient(new TokenCredentials(await AcquireTokenAsync()));
        }

        async private Task<string> AcquireTokenAsync()
        {
            // Stand-in sign-in for runs and tests: the local token named by the setting, no login server is asked.
            string localToken = Environment.GetEnvironmentVariable("JALRENIX_AAD_TOKEN");
            if (!string.IsNullOrEmpty(localToken))
                return localToken;

            AuthenticationContext context = new AuthenticationContext(this.AuthorityURL);
            AuthenticationResult result;

            // A secret, when present, takes precedence over the certificate. Without a secret, the
            // certificate is looked up by thumbprint; the file path and password are not used
            // here.
            if (string.IsNullOrEmpty(_ConnectInfo.ClientSecret))
            {
                var clientCert = WinCert.GetAppOnlyCertificate(_ConnectInfo.ClientCertThumbprint);
                result = await context.AcquireTokenAsync(ManagementEndpointURL, new ClientAssertionCertificate(_ConnectInfo.ApplicationId, clientCert));
            }
            else
            {
                result = await context.AcquireTokenAsync(this.ManagementEndpointURL, new ClientCredential(_ConnectInfo.ApplicationId, _ConnectInfo.ClientSecret));
            }
            return result.AccessToken;
        }
    }
}
