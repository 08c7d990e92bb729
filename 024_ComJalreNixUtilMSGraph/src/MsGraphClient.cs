using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

using Microsoft.Graph;
using Microsoft.Identity.Client;

using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Windows;

namespace Com.JalreNix.Util.MSGraph
{
    /// <summary>
    /// Wraps Microsoft Graph directory calls for an application identity. The MSAL application is
    /// built once here, while a GraphServiceClient is created for each request.
    /// </summary>
    public class MSGraphClient
    {
        // Microsoft Graph Header keys
        private static readonly string Header_ClientRequestId = "client-request-id"; // makes it a correlationId
        private static readonly string Header_RequestId = "request-id"; // same as the ClientRequestId
        private static readonly string Header_Timestamp = "date"; // time of the response at the server
        private static readonly string Header_MsDiagnostic = "x-ms-ags-diagnostic"; // used for debugging
        /// <summary>
        /// The value "eventual" is sent on raw requests, which some advanced directory queries such
        /// as $search need.
        /// </summary>
        private static readonly string Header_ConsistencyLevel = "ConsistencyLevel"; // used for group requests

        private readonly AADConnectInfo _ConnectInfo;
        private readonly IConfidentialClientApplication _ClientApp;

        public enum RequestType
        {
            GroupMembers,
            GroupTransitiveMembers,
            GroupMemberOf,
            GroupTransitiveMemberOf,
            UserMemberOf,
            UserTransitiveMemberOf,
            // names used by the Azure query executor (013)
            MembersGroupDirect = GroupMembers,
            MembersGroupAll = GroupTransitiveMembers,
            MemberOfGroupDirect = GroupMemberOf,
            MemberOfGroupAll = GroupTransitiveMemberOf,
            MemberOfUserDirect = UserMemberOf,
            MemberOfUserAll = UserTransitiveMemberOf
        }

        public MSGraphClient(string tenantId,
                             string clientId,
                             string clientSecret,
                             string clientCertThumbprint,
                             string clientCertFilePath,
                             string clientCertFilePassword,
                             string[] clientPermissionScopes = null,
                             string authorityUrl = "",
                             string redirectUri = "")
            : this(new AADConnectInfo(tenantId, clientId, clientSecret, clientCertThumbprint, clientCertFilePath, clientCertFilePassword, clientPermissionScopes, authorityUrl, redirectUri))
        {

        }

        public MSGraphClient(AADConnectInfo connectInfo)
        {
            _ConnectInfo = connectInfo;
            // The credential is chosen at construction, so the certificate or secret is read only
            // once for this instance.
            _ClientApp = GetClientApp();
        }

        private IConfidentialClientApplication GetClientApp()
        {
            var clientApp = ConfidentialClientApplicationBuilder.Create(_ConnectInfo.ApplicationId);

            // A secret takes precedence over any certificate. With no secret, a thumbprint takes
            // precedence over a PFX file. When a certificate is not found, the builder gets no
            // credential and the failure only shows up later.
            if (string.IsNullOrEmpty(_ConnectInfo.ClientSecret))
            {
                // Cert-based authentication
                if (!string.IsNullOrEmpty(_ConnectInfo.ClientCertThumbprint))
                {
                    var cert = WinCert.GetAppOnlyCertificate(_ConnectInfo.ClientCertThumbprint);
                    if (cert != null)
                    {
                        clientApp = clientApp.WithCertificate(cert);
                    }
                }
                else if (!string.IsNullOrEmpty(_ConnectInfo.ClientCertFilePath))
                {
                    var cert = WinCert.GetCertFromPfx(_ConnectInfo.ClientCertFilePath, _ConnectInfo.ClientCertFilePassword);
                    if (cert != null)
                    {
                        clientApp = clientApp.WithCertificate(cert);
                    }
                }
            }
            else
            {
                clientApp = clientApp.WithClientSecret(_ConnectInfo.ClientSecret);
            }

            // The constructor always fills RedirectUri with either the default or the supplied
            // value, so this branch always applies.
            if(!string.IsNullOrEmpty(_ConnectInfo.RedirectUri))
            {
                clientApp = clientApp.WithRedirectUri(_ConnectInfo.RedirectUri);
            }

            return clientApp.Build();
        }

        /// <summary>
        /// The cancellation token is captured into the auth callback, so cancelling also aborts
        /// token acquisition for requests made through this client.
        /// </summary>
        private GraphServiceClient GetGraphClient(CancellationToken cancellationToken)
        {
            // we want a new token (from cache) for every request and automatically refresh it when it is about to expire
            async Task authenticationProvider(HttpRequestMessage requestMessage)
            {
                // AcquireTokenForClient serves cached tokens until they near expiry, so calling it
                // on every request does not mean a network round trip each time. Passing false to
                // WithAuthority skips authority validation, which lets a custom authority URL be
                // used.
                var result = await _ClientApp.AcquireTokenForClient(_ConnectInfo.ClientPermissionScopes)
                                             .WithAuthority(_ConnectInfo.AuthorityUrl, false)
                                             .ExecuteAsync(cancellationToken);

                requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", result.AccessToken);
            }

            var delegateAuthProvider = new DelegateAuthenticationProvider(authenticationProvider);
            var client = new GraphServiceClient(delegateAuthProvider);

            return client;
        }

        /// <summary>
        /// top and displayNameSearch go to DisplayNameFilter and are applied while collecting
        /// results. They are not sent to the server, since the builder receives an empty search and
        /// no page size.
        /// </summary>
        public async Task<List<MSGraphEntity>> GetGroups(CancellationToken token, string filter = "", string orderBy = "", string displayNameSearch = "", int top = 0, string[] propertiesToLoad = null)
        {
            DisplayNameFilter displayNameFilter = new DisplayNameFilter(top, displayNameSearch);
            return await BuildGroupsRequest(token, filter, orderBy, "", propertiesToLoad).GetAllAsync(displayNameFilter);
        }

        public async Task<List<MSGraphEntity>> GetUsers(CancellationToken token, string filter = "", string orderBy = "", string displayNameSearch = "", int top = 0, string[] propertiesToLoad = null)
        {
            DisplayNameFilter displayNameFilter = new DisplayNameFilter(top, displayNameSearch);
            return await BuildUsersRequest(token, filter, orderBy, "", propertiesToLoad).GetAllAsync(displayNameFilter);
        }

        /// <summary>
        /// Gets the ObjectType of a GUID, or its type when entity is deserialized from JSON string and has the property "objectType"
        /// </summary>
        public async Task<MSGraphEntity.ObjectType> GetObjectType(CancellationToken cancelToken, string objectId)
        {
            // A value starting with "{" is taken as serialized entity JSON. Anything else is
            // treated as an object id and resolved by the server.
            objectId = objectId.Trim();
            if (objectId.StartsWith("{"))
            {
                // user or group object
                return MSGraphEntity.ConvertFromJson(objectId).GetObjectType();
            }
            else
            {
                // probably a guid
                return (await BuildObjectByIdsRequest(cancelToken, new[] {objectId}, MSGraphEntity.ObjectType.Group).GetAllAsync(new DisplayNameFilter(0, null))).FirstOrDefault()?.GetObjectType()
                    ?? throw new ArgumentException(String.Format("No directory object found with id '{0}'.", objectId), nameof(objectId));
            }
        }

        /// <summary>
        /// A non-empty body turns the request into a POST with a JSON body; otherwise it is a GET.
        /// The response headers are logged before the status is checked, so the ids are still
        /// recorded when a call fails.
        /// </summary>
        public async Task<List<MSGraphEntity>> Request(CancellationToken cancelToken, string requestURL, string requestBody)
        {
            var msg = new HttpRequestMessage(HttpMethod.Get, new Uri(requestURL));
            if(!String.IsNullOrEmpty(requestBody))
            {
                msg = new HttpRequestMessage(HttpMethod.Post, new Uri(requestURL));
                msg.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            }

            string clientRequestId = Guid.NewGuid().ToString();
            msg.Headers.Add(Header_ClientRequestId, clientRequestId);
            msg.Headers.Add(Header_ConsistencyLevel, "eventual");

            var client = GetGraphClient(cancelToken);
            // The authorization header is added by hand, because the request is sent through the
            // HttpProvider rather than through a request builder.
            await client.AuthenticationProvider.AuthenticateRequestAsync(msg);

            Log.Util.Info("Sending request with " + Header_ClientRequestId + ": '" + clientRequestId + "' ...");
            var response = await client.HttpProvider.SendAsync(msg, HttpCompletionOption.ResponseContentRead, cancelToken);
            Log.Util.Info(string.Format("Response ({0}) with headers...", response.StatusCode));
            if (response.Headers.TryGetValues(Header_RequestId, out var reqId)) { Log.Util.Info(Header_RequestId + ": '" + string.Join(",", reqId) + "'"); }
            if (response.Headers.TryGetValues(Header_Timestamp, out var date)) { Log.Util.Info(Header_Timestamp + ": '" + string.Join(",", date) + "'"); }
            if (response.Headers.TryGetValues(Header_MsDiagnostic, out var diagnosticMsg)) { Log.Util.Info(Header_MsDiagnostic + ": '" + string.Join(",", diagnosticMsg) + "'"); }

            // Only a success status is parsed. Anything else becomes a generic exception carrying
            // the status code and reason phrase.
            if (response.IsSuccessStatusCode)
            {
                return MSGraphEntity.ConvertFromGraphResponse(await response.Content.ReadAsStringAsync());
            }
            else
            {
                throw new Exception(String.Format("{0} - {1}", response.StatusCode, response.ReasonPhrase));
            }
        }

        /// <summary>
        /// objectGuid is a Guid, so the id segment is always a well-formed GUID string. User
        /// request types expect a user id and group request types a group id.
        /// </summary>
        public async Task<List<MSGraphEntity>> GetMembers(RequestType requestType, CancellationToken cancelToken, Guid objectGuid, string oDataFilter = "", string orderBy = "", string displayNameSearch = "", int top = 0, string[] propertiesToLoad = null)
        {
            var objectId = objectGuid.ToString();
            DisplayNameFilter displayNameFilter = new DisplayNameFilter(top, displayNameSearch);
            switch (requestType)
            {
                case RequestType.GroupMembers:
                    return await BuildGroupMembersRequest(cancelToken, objectId, oDataFilter, orderBy, "", propertiesToLoad).GetAllAsync(displayNameFilter);
                case RequestType.GroupTransitiveMembers:
                    return await BuildGroupTransitiveMembersRequest(cancelToken, objectId, oDataFilter, orderBy, "", propertiesToLoad).GetAllAsync(displayNameFilter);
                case RequestType.GroupMemberOf:
                    return await BuildGroupMemberOfRequest(cancelToken, objectId, oDataFilter, orderBy, "", propertiesToLoad).GetAllAsync(displayNameFilter);
                case RequestType.GroupTransitiveMemberOf:
                    return await BuildGroupTransitiveMemberOfRequest(cancelToken, objectId, oDataFilter, orderBy, "", propertiesToLoad).GetAllAsync(displayNameFilter);
                case RequestType.UserMemberOf:
                    return await BuildUserMemberOfRequest(cancelToken, objectId, oDataFilter, orderBy, "", propertiesToLoad).GetAllAsync(displayNameFilter);
                case RequestType.UserTransitiveMemberOf:
                    return await BuildUserTransitiveMemberOfRequest(cancelToken, objectId, oDataFilter, orderBy, "", propertiesToLoad).GetAllAsync(displayNameFilter);
                default:
                    throw new Exception(String.Format("Unknown request {0}.", requestType));
            }

        }

        private IGraphServiceGroupsCollectionRequest BuildGroupsRequest(CancellationToken cancelToken, string oDataFilter, string orderBy, string displayNameSearch, string[] propertiesToLoad, int pageSize = 0)
        {
            var request = GetGraphClient(cancelToken).Groups.Request(BuildSearchQueryOption(displayNameSearch));

            if (!string.IsNullOrEmpty(oDataFilter))
            {
                request = request.Filter(oDataFilter);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                request = request.OrderBy(orderBy);
            }

            // Select's result is not reassigned here, unlike Filter, OrderBy and Top, so the
            // selection takes effect only if Select changes the request in place.
            if (propertiesToLoad != null && propertiesToLoad.Length > 0)
            {
                request.Select(String.Join(",", propertiesToLoad));
            }

            if (pageSize > 0)
            {
                // number of items to return in a result set. (client can change it, server decides how many to return. Default size is 100)
                request = request.Top(pageSize);
            }

            return request;
        }

        private IGraphServiceUsersCollectionRequest BuildUsersRequest(CancellationToken cancelToken, string filter, string orderBy, string displayNameSearch, string[] propertiesToLoad, int pageSize = 0)
        {
            var request = GetGraphClient(cancelToken).Users.Request(BuildSearchQueryOption(displayNameSearch));

            if (!string.IsNullOrEmpty(filter))
            {
                // possible to get a 'Badrequest' if not supported, e.g. 'deletedDateTime ne null' (Request_UnsupportedQuery)
                request = request.Filter(filter);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                request = request.OrderBy(orderBy);
            }

            if (propertiesToLoad != null && propertiesToLoad.Length > 0)
            {
                request.Select(String.Join(",", propertiesToLoad));
            }

            if (pageSize > 0)
            {
                // number of items to return in a result set. (client can change it, server decides how many to return. Default size is 100)
                request = request.Top(pageSize);
            }

            return request;
        }

        private IGroupTransitiveMemberOfCollectionWithReferencesRequest BuildGroupTransitiveMemberOfRequest(CancellationToken cancelToken, string groupId, string filter, string orderBy, string displayNameSearch, string[] propertiesToLoad, int pageSize = 0)
        {
            var request = GetGraphClient(cancelToken).Groups[groupId].TransitiveMemberOf.Request(BuildSearchQueryOption(displayNameSearch));

            if (!string.IsNullOrEmpty(filter))
            {
                request = request.Filter(filter);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                request = request.OrderBy(orderBy);
            }

            if (propertiesToLoad != null && propertiesToLoad.Length > 0)
            {
                request.Select(String.Join(",", propertiesToLoad));
            }

            if (pageSize > 0)
            {
                // number of items to return in a result set. (client can change it, server decides how many to return. Default size is 100)
                request = request.Top(pageSize);
            }

            return request;
        }

        private IGroupMemberOfCollectionWithReferencesRequest BuildGroupMemberOfRequest(CancellationToken cancelToken, string groupId, string filter, string orderBy, string displayNameSearch, string[] propertiesToLoad, int pageSize = 0)
        {
            var request = GetGraphClient(cancelToken).Groups[groupId].MemberOf.Request(BuildSearchQueryOption(displayNameSearch));

            if (!string.IsNullOrEmpty(filter))
            {
                request = request.Filter(filter);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                request = request.OrderBy(orderBy);
            }

            if (propertiesToLoad != null && propertiesToLoad.Length > 0)
            {
                request.Select(String.Join(",", propertiesToLoad));
            }

            if (pageSize > 0)
            {
                // number of items to return in a result set. (client can change it, server decides how many to return. Default size is 100)
                request = request.Top(pageSize);
            }

            return request;
        }

        private IGroupTransitiveMembersCollectionWithReferencesRequest BuildGroupTransitiveMembersRequest(CancellationToken cancelToken, string groupId, string filter, string orderBy, string displayNameSearch, string[] propertiesToLoad, int pageSize = 0)
        {
            var request = GetGraphClient(cancelToken).Groups[groupId].TransitiveMembers.Request(BuildSearchQueryOption(displayNameSearch));

            if (!string.IsNullOrEmpty(filter))
            {
                request = request.Filter(filter);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                request = request.OrderBy(orderBy);
            }

            if (propertiesToLoad != null && propertiesToLoad.Length > 0)
            {
                request.Select(String.Join(",", propertiesToLoad));
            }

            if (pageSize > 0)
            {
                // number of items to return in a result set. (client can change it, server decides how many to return. Default size is 100)
                request = request.Top(pageSize);
            }

            return request;
        }

        private IGroupMembersCollectionWithReferencesRequest BuildGroupMembersRequest(CancellationToken cancelToken, string groupId, string filter, string orderBy, string displayNameSearch, string[] propertiesToLoad, int pageSize = 0)
        {
            var request = GetGraphClient(cancelToken).Groups[groupId].Members.Request(BuildSearchQueryOption(displayNameSearch));

            if (!string.IsNullOrEmpty(filter))
            {
                request = request.Filter(filter);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                request = request.OrderBy(orderBy);
            }

            if (propertiesToLoad != null && propertiesToLoad.Length > 0)
            {
                request.Select(String.Join(",", propertiesToLoad));
            }

            if (pageSize > 0)
            {
                // number of items to return in a result set. (client can change it, server decides how many to return. Default size is 100)
                request = request.Top(pageSize);
            }

            return request;
        }

        private IUserTransitiveMemberOfCollectionWithReferencesRequest BuildUserTransitiveMemberOfRequest(CancellationToken cancelToken, string userId, string filter, string orderBy, string displayNameSearch, string[] propertiesToLoad, int pageSize = 0)
        {
            var request = GetGraphClient(cancelToken).Users[userId].TransitiveMemberOf.Request(BuildSearchQueryOption(displayNameSearch));

            if (!string.IsNullOrEmpty(filter))
            {
                request = request.Filter(filter);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                request = request.OrderBy(orderBy);
            }

            if (propertiesToLoad != null && propertiesToLoad.Length > 0)
            {
                request.Select(String.Join(",", propertiesToLoad));
            }

            if (pageSize > 0)
            {
                // number of items to return in a result set. (client can change it, server decides how many to return. Default size is 100)
                request = request.Top(pageSize);
            }

            return request;
        }

        private IUserMemberOfCollectionWithReferencesRequest BuildUserMemberOfRequest(CancellationToken cancelToken, string userId, string filter, string orderBy, string displayNameSearch, string[] propertiesToLoad, int pageSize = 0)
        {
            var request = GetGraphClient(cancelToken).Users[userId].MemberOf.Request(BuildSearchQueryOption(displayNameSearch));

            if (!string.IsNullOrEmpty(filter))
            {
                request = request.Filter(filter);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                request = request.OrderBy(orderBy);
            }

            if (propertiesToLoad != null && propertiesToLoad.Length > 0)
            {
                request.Select(String.Join(",", propertiesToLoad));
            }

            if (pageSize > 0)
            {
                // number of items to return in a result set. (client can change it, server decides how many to return. Default size is 100)
                request = request.Top(pageSize);
            }

            return request;
        }

        /// <summary>
        /// The flags are checked one by one. The Group bit adds "Group", and the User entry is
        /// added only when the User bit is clear. The final check falls back to Group when the list
        /// would otherwise be empty.
        /// </summary>
        private IDirectoryObjectGetByIdsRequest BuildObjectByIdsRequest(CancellationToken cancelToken, IEnumerable<string> ids, MSGraphEntity.ObjectType objTypes = MSGraphEntity.ObjectType.Group)
        {
            List<string> objTypesList = new List<string>();

            if ((objTypes & MSGraphEntity.ObjectType.Group) == MSGraphEntity.ObjectType.Group)
            {
                objTypesList.Add(MSGraphEntity.ObjectType.Group.ToString());
            }

            if ((objTypes & MSGraphEntity.ObjectType.User) == 0)
            {
                objTypesList.Add(MSGraphEntity.ObjectType.User.ToString());
            }

            if (objTypesList.Count == 0)
            {
                objTypesList.Add(MSGraphEntity.ObjectType.Group.ToString());
            }

            return GetGraphClient(cancelToken).DirectoryObjects.GetByIds(ids, objTypesList).Request();
        }

        /// <summary>
        /// Helper function to build searchstring if not empty
        /// </summary>
        /// <param name="searchString">must be of type xxx:xxx or xxx:"xxx xxx", e.g. displayName:Admin</param>
        /// <returns>Empty list of QueryOptions or list with a single option of type "$search=xxx:xxx"</returns>
        private List<QueryOption> BuildSearchQueryOption(string searchString)
        {
            if (String.IsNullOrEmpty(searchString))
            {
                return new List<QueryOption>();
            }
            else
            {
                // The whole search string, for example displayName:Admin, becomes a single $search
                // option. Empty input yields no options, which leaves the query unchanged.
                return new List<QueryOption>() { new QueryOption("$search", searchString.Trim() ?? "") };
            }
        }

        /// <summary>
        /// Each dictionary entry becomes one query option, with key and value passed through
        /// unchanged and in enumeration order.
        /// </summary>
        private List<QueryOption> BuildQueryOptions(Dictionary<string, string> opts)
        {
            List<QueryOption> queryOptions = new List<QueryOption>();

            foreach (var opt in opts)
            {
                queryOptions.Add(new QueryOption(opt.Key, opt.Value));
            }

            return queryOptions;
        }
    }
}
