// Stand-in for Microsoft.Graph 4.x / Graph.Core 2.x (client): GraphServiceClient and the request builders the
// project calls, over HttpClient. The service root is the setting JALRENIX_GRAPH_URL (default: the local
// Graph stand-in, stubs/GraphServer, at http://127.0.0.1:5380/v1.0). Sign-in: with JALRENIX_AAD_TOKEN set,
// DelegateAuthenticationProvider sends that local token instead of calling the application's sign-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        public const string LocalTokenSetting = "JALRENIX_AAD_TOKEN";

        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateRequestAsyncDelegate)
        {
            AuthenticateRequestAsyncDelegate = authenticateRequestAsyncDelegate;
        }

        public AuthenticateRequestAsyncDelegate AuthenticateRequestAsyncDelegate { get; set; }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            string token = Environment.GetEnvironmentVariable(LocalTokenSetting);
            // A non-empty JALRENIX_AAD_TOKEN replaces the delegate, which is then never called,
            // while the library's provider always invokes the delegate.
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                return Task.CompletedTask;
            }
            return AuthenticateRequestAsyncDelegate?.Invoke(request) ?? Task.CompletedTask;
        }
    }

    public interface IHttpProvider : IDisposable
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken);
    }

    public class HttpProvider : IHttpProvider
    {
        /// <summary>
        /// Requests go to one static HttpClient without the library's middleware for retries,
        /// redirects and compression, and the response is returned whatever its status, where the
        /// library's HttpProvider throws ServiceException on error statuses.
        /// </summary>
        private static readonly HttpClient _Http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
            => _Http.SendAsync(request, completionOption, cancellationToken);

        /// <summary>
        /// Disposing does nothing, because the HttpClient is shared by every provider, unlike the
        /// library's provider, which disposes the HttpClient it created.
        /// </summary>
        public void Dispose() { }
    }

    public class GraphServiceClient
    {
        public const string BaseUrlSetting = "JALRENIX_GRAPH_URL";
        public const string DefaultBaseUrl = "http://127.0.0.1:5380/v1.0";

        public GraphServiceClient(IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
            : this(null, authenticationProvider, httpProvider) { }

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
        {
            string url = string.IsNullOrEmpty(baseUrl) ? Environment.GetEnvironmentVariable(BaseUrlSetting) : baseUrl;
            BaseUrl = (string.IsNullOrEmpty(url) ? DefaultBaseUrl : url).TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
            HttpProvider = httpProvider ?? new HttpProvider();
        }

        public string BaseUrl { get; set; }
        public IAuthenticationProvider AuthenticationProvider { get; set; }
        public IHttpProvider HttpProvider { get; }

        public GraphServiceUsersCollectionRequestBuilder Users => new GraphServiceUsersCollectionRequestBuilder(this, BaseUrl + "/users");
        public GraphServiceGroupsCollectionRequestBuilder Groups => new GraphServiceGroupsCollectionRequestBuilder(this, BaseUrl + "/groups");
        public GraphServiceDirectoryObjectsCollectionRequestBuilder DirectoryObjects => new GraphServiceDirectoryObjectsCollectionRequestBuilder(this, BaseUrl + "/directoryObjects");
    }

    public abstract class BaseRequestBuilder
    {
        protected BaseRequestBuilder(GraphServiceClient client, string requestUrl) { Client = client; RequestUrl = requestUrl; }
        public GraphServiceClient Client { get; }
        public string RequestUrl { get; }
        protected string Append(string segment) => RequestUrl + "/" + Uri.EscapeDataString(segment);
    }

    /// <summary>Builds the collection request of one URL, e.g. /groups/{id}/members.</summary>
    public class CollectionRequestBuilder<TRequest> : BaseRequestBuilder
    {
        private readonly Func<GraphServiceClient, string, IEnumerable<Option>, TRequest> _Create;

        internal CollectionRequestBuilder(GraphServiceClient client, string requestUrl, Func<GraphServiceClient, string, IEnumerable<Option>, TRequest> create)
            : base(client, requestUrl) { _Create = create; }

        public TRequest Request(IEnumerable<Option> options = null) => _Create(Client, RequestUrl, options);
    }

    public class GraphServiceUsersCollectionRequestBuilder : CollectionRequestBuilder<IGraphServiceUsersCollectionRequest>
    {
        internal GraphServiceUsersCollectionRequestBuilder(GraphServiceClient client, string url) : base(client, url, (c, u, o) => new UsersCollectionRequest(c, u, o)) { }
        public UserRequestBuilder this[string id] => new UserRequestBuilder(Client, Append(id));
    }

    public class GraphServiceGroupsCollectionRequestBuilder : CollectionRequestBuilder<IGraphServiceGroupsCollectionRequest>
    {
        internal GraphServiceGroupsCollectionRequestBuilder(GraphServiceClient client, string url) : base(client, url, (c, u, o) => new GroupsCollectionRequest(c, u, o)) { }
        public GroupRequestBuilder this[string id] => new GroupRequestBuilder(Client, Append(id));
    }

    public class UserRequestBuilder : BaseRequestBuilder
    {
        internal UserRequestBuilder(GraphServiceClient client, string url) : base(client, url) { }
        public CollectionRequestBuilder<IUserMemberOfCollectionWithReferencesRequest> MemberOf
            => new CollectionRequestBuilder<IUserMemberOfCollectionWithReferencesRequest>(Client, RequestUrl + "/memberOf", (c, u, o) => new UserMemberOfRequest(c, u, o));
        public CollectionRequestBuilder<IUserTransitiveMemberOfCollectionWithReferencesRequest> TransitiveMemberOf
            => new CollectionRequestBuilder<IUserTransitiveMemberOfCollectionWithReferencesRequest>(Client, RequestUrl + "/transitiveMemberOf", (c, u, o) => new UserTransitiveMemberOfRequest(c, u, o));
    }

    public class GroupRequestBuilder : BaseRequestBuilder
    {
        internal GroupRequestBuilder(GraphServiceClient client, string url) : base(client, url) { }
        public CollectionRequestBuilder<IGroupMembersCollectionWithReferencesRequest> Members
            => new CollectionRequestBuilder<IGroupMembersCollectionWithReferencesRequest>(Client, RequestUrl + "/members", (c, u, o) => new GroupMembersRequest(c, u, o));
        public CollectionRequestBuilder<IGroupTransitiveMembersCollectionWithReferencesRequest> TransitiveMembers
            => new CollectionRequestBuilder<IGroupTransitiveMembersCollectionWithReferencesRequest>(Client, RequestUrl + "/transitiveMembers", (c, u, o) => new GroupTransitiveMembersRequest(c, u, o));
        public CollectionRequestBuilder<IGroupMemberOfCollectionWithReferencesRequest> MemberOf
            => new CollectionRequestBuilder<IGroupMemberOfCollectionWithReferencesRequest>(Client, RequestUrl + "/memberOf", (c, u, o) => new GroupMemberOfRequest(c, u, o));
        public CollectionRequestBuilder<IGroupTransitiveMemberOfCollectionWithReferencesRequest> TransitiveMemberOf
            => new CollectionRequestBuilder<IGroupTransitiveMemberOfCollectionWithReferencesRequest>(Client, RequestUrl + "/transitiveMemberOf", (c, u, o) => new GroupTransitiveMemberOfRequest(c, u, o));
    }

    public class GraphServiceDirectoryObjectsCollectionRequestBuilder : BaseRequestBuilder
    {
        internal GraphServiceDirectoryObjectsCollectionRequestBuilder(GraphServiceClient client, string url) : base(client, url) { }

        /// <summary>The getByIds action: the objects of the given ids, limited to the given types (e.g. "user", "group").</summary>
        public CollectionRequestBuilder<IDirectoryObjectGetByIdsRequest> GetByIds(IEnumerable<string> ids, IEnumerable<string> types = null)
        {
            var body = new JObject { ["ids"] = new JArray(ids.ToArray()) };
            if (types != null) body["types"] = new JArray(types.ToArray());
            return new CollectionRequestBuilder<IDirectoryObjectGetByIdsRequest>(Client, RequestUrl + "/getByIds",
                (c, u, o) => new DirectoryObjectGetByIdsRequest(c, u, o, body.ToString(Newtonsoft.Json.Formatting.None)));
        }
    }
}
