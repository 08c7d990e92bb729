// Stand-in for Graph.Core 2.x / Microsoft.Graph 4.x (collection requests): query options ($filter, $orderby,
// $select, $top, $search) are set on the request itself, a request is sent with the client's sign-in and
// HTTP provider, and a page holds the items of "value" and, from "@odata.nextLink", the request of the next page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public class CollectionPage<TRequest, T>
    {
        public IList<T> CurrentPage { get; } = new List<T>();
        public TRequest NextPageRequest { get; internal set; }
        /// <summary>
        /// This stub never fills AdditionalData, whereas the SDK's page carries the response's
        /// extra properties in it.
        /// </summary>
        public IDictionary<string, object> AdditionalData { get; } = new Dictionary<string, object>();
    }

    public interface ICollectionRequest<TRequest, T>
    {
        IList<QueryOption> QueryOptions { get; }
        string RequestUrl { get; }
        TRequest Filter(string value);
        TRequest OrderBy(string value);
        TRequest Select(string value);
        TRequest Top(int value);
        Task<CollectionPage<TRequest, T>> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IGraphServiceUsersCollectionRequest : ICollectionRequest<IGraphServiceUsersCollectionRequest, User> { }
    public interface IGraphServiceGroupsCollectionRequest : ICollectionRequest<IGraphServiceGroupsCollectionRequest, Group> { }
    public interface IGroupMembersCollectionWithReferencesRequest : ICollectionRequest<IGroupMembersCollectionWithReferencesRequest, DirectoryObject> { }
    public interface IGroupTransitiveMembersCollectionWithReferencesRequest : ICollectionRequest<IGroupTransitiveMembersCollectionWithReferencesRequest, DirectoryObject> { }
    public interface IGroupMemberOfCollectionWithReferencesRequest : ICollectionRequest<IGroupMemberOfCollectionWithReferencesRequest, DirectoryObject> { }
    public interface IGroupTransitiveMemberOfCollectionWithReferencesRequest : ICollectionRequest<IGroupTransitiveMemberOfCollectionWithReferencesRequest, DirectoryObject> { }
    public interface IUserMemberOfCollectionWithReferencesRequest : ICollectionRequest<IUserMemberOfCollectionWithReferencesRequest, DirectoryObject> { }
    public interface IUserTransitiveMemberOfCollectionWithReferencesRequest : ICollectionRequest<IUserTransitiveMemberOfCollectionWithReferencesRequest, DirectoryObject> { }

    public interface IDirectoryObjectGetByIdsRequest
    {
        Task<CollectionPage<IDirectoryObjectGetByIdsRequest, DirectoryObject>> PostAsync(CancellationToken cancellationToken = default);
    }

    public abstract class CollectionRequest<TRequest, T> : ICollectionRequest<TRequest, T> where T : Entity
    {
        private readonly GraphServiceClient _Client;
        private string _Body;

        protected CollectionRequest(GraphServiceClient client, string requestUrl, IEnumerable<Option> options, string body = null)
        {
            _Client = client;
            RequestUrl = requestUrl;
            QueryOptions = (options ?? Enumerable.Empty<Option>()).OfType<QueryOption>().ToList();
            _Body = body;
        }

        public IList<QueryOption> QueryOptions { get; private set; }
        public string RequestUrl { get; private set; }

        public TRequest Filter(string value) => _Set("$filter", value);
        public TRequest OrderBy(string value) => _Set("$orderby", value);
        public TRequest Select(string value) => _Set("$select", value);
        public TRequest Top(int value) => _Set("$top", value.ToString());

        /// <summary>
        /// Setting an option here replaces any earlier one of the same name, so calling Filter
        /// twice keeps only the second filter. The SDK's request methods add a new QueryOption on
        /// each call and leave earlier ones in the list.
        /// </summary>
        private TRequest _Set(string name, string value)
        {
            QueryOptions = QueryOptions.Where(o => o.Name != name).Append(new QueryOption(name, value)).ToList();
            return (TRequest)(object)this;
        }

        public Task<CollectionPage<TRequest, T>> GetAsync(CancellationToken cancellationToken = default)
            => SendAsync(_Body == null ? HttpMethod.Get : HttpMethod.Post, cancellationToken);

        protected async Task<CollectionPage<TRequest, T>> SendAsync(HttpMethod method, CancellationToken cancellationToken)
        {
            string url = RequestUrl;
            if (QueryOptions.Count > 0)
                url += (url.Contains('?') ? "&" : "?") + string.Join("&", QueryOptions.Select(o => o.Name + "=" + Uri.EscapeDataString(o.Value ?? "")));
            using var request = new HttpRequestMessage(method, url);
            if (_Body != null) request.Content = new StringContent(_Body, Encoding.UTF8, "application/json");
            if (_Client.AuthenticationProvider != null) await _Client.AuthenticationProvider.AuthenticateRequestAsync(request);

            using var response = await _Client.HttpProvider.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
            string text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode) throw new ServiceException(response.StatusCode, text);

            var json = JObject.Parse(text);
            var page = new CollectionPage<TRequest, T>();
            foreach (var item in (json["value"] as JArray ?? new JArray()).OfType<JObject>())
                page.CurrentPage.Add(Entity.FromJson<T>(item));
            string next = (string)json["@odata.nextLink"];
            if (!string.IsNullOrEmpty(next))
            {
                var nextRequest = (CollectionRequest<TRequest, T>)MemberwiseClone();
                nextRequest.RequestUrl = next;
                nextRequest.QueryOptions = new List<QueryOption>();
                page.NextPageRequest = (TRequest)(object)nextRequest;
            }
            return page;
        }
    }

    internal sealed class UsersCollectionRequest(GraphServiceClient c, string u, IEnumerable<Option> o) : CollectionRequest<IGraphServiceUsersCollectionRequest, User>(c, u, o), IGraphServiceUsersCollectionRequest { }
    internal sealed class GroupsCollectionRequest(GraphServiceClient c, string u, IEnumerable<Option> o) : CollectionRequest<IGraphServiceGroupsCollectionRequest, Group>(c, u, o), IGraphServiceGroupsCollectionRequest { }
    internal sealed class GroupMembersRequest(GraphServiceClient c, string u, IEnumerable<Option> o) : CollectionRequest<IGroupMembersCollectionWithReferencesRequest, DirectoryObject>(c, u, o), IGroupMembersCollectionWithReferencesRequest { }
    internal sealed class GroupTransitiveMembersRequest(GraphServiceClient c, string u, IEnumerable<Option> o) : CollectionRequest<IGroupTransitiveMembersCollectionWithReferencesRequest, DirectoryObject>(c, u, o), IGroupTransitiveMembersCollectionWithReferencesRequest { }
    internal sealed class GroupMemberOfRequest(GraphServiceClient c, string u, IEnumerable<Option> o) : CollectionRequest<IGroupMemberOfCollectionWithReferencesRequest, DirectoryObject>(c, u, o), IGroupMemberOfCollectionWithReferencesRequest { }
    internal sealed class GroupTransitiveMemberOfRequest(GraphServiceClient c, string u, IEnumerable<Option> o) : CollectionRequest<IGroupTransitiveMemberOfCollectionWithReferencesRequest, DirectoryObject>(c, u, o), IGroupTransitiveMemberOfCollectionWithReferencesRequest { }
    internal sealed class UserMemberOfRequest(GraphServiceClient c, string u, IEnumerable<Option> o) : CollectionRequest<IUserMemberOfCollectionWithReferencesRequest, DirectoryObject>(c, u, o), IUserMemberOfCollectionWithReferencesRequest { }
    internal sealed class UserTransitiveMemberOfRequest(GraphServiceClient c, string u, IEnumerable<Option> o) : CollectionRequest<IUserTransitiveMemberOfCollectionWithReferencesRequest, DirectoryObject>(c, u, o), IUserTransitiveMemberOfCollectionWithReferencesRequest { }

    internal sealed class DirectoryObjectGetByIdsRequest(GraphServiceClient c, string u, IEnumerable<Option> o, string body)
        : CollectionRequest<IDirectoryObjectGetByIdsRequest, DirectoryObject>(c, u, o, body), IDirectoryObjectGetByIdsRequest
    {
        public Task<CollectionPage<IDirectoryObjectGetByIdsRequest, DirectoryObject>> PostAsync(CancellationToken cancellationToken = default)
            => SendAsync(HttpMethod.Post, cancellationToken);
    }
}
