// Stand-in for Microsoft.Azure.Management.ResourceGraph: ResourceGraphClient.Resources posts the Kusto query
// to the Resource Graph REST API ({BaseUri}/providers/Microsoft.ResourceGraph/resources), signed by the given
// ServiceClientCredentials (Microsoft.Rest). BaseUri comes from the setting JALRENIX_ARM_URL (default: the local
// stand-in, stubs/GraphServer, at http://127.0.0.1:5380/).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Management.ResourceGraph.Models;
using Microsoft.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Management.ResourceGraph
{
    public interface IResourceGraphClient : IDisposable
    {
        Uri BaseUri { get; set; }
        string ApiVersion { get; }
        ServiceClientCredentials Credentials { get; }
        Task<QueryResponse> ResourcesAsync(QueryRequest query, CancellationToken cancellationToken = default);
    }

    public class ResourceGraphClient : IResourceGraphClient
    {
        public const string BaseUriSetting = "JALRENIX_ARM_URL";
        public const string DefaultBaseUri = "http://127.0.0.1:5380/";
        private readonly HttpClient _Http;

        public ResourceGraphClient(ServiceClientCredentials credentials, params DelegatingHandler[] handlers)
        {
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            string url = Environment.GetEnvironmentVariable(BaseUriSetting);
            BaseUri = new Uri(string.IsNullOrEmpty(url) ? DefaultBaseUri : url);
            HttpMessageHandler handler = new HttpClientHandler();
            for (int i = handlers.Length - 1; i >= 0; i--) { handlers[i].InnerHandler = handler; handler = handlers[i]; }
            // The given handlers are chained in order over a plain HttpClientHandler, and no retry
            // handler is added, unlike Microsoft.Rest service clients, which retry transient
            // failures by default.
            _Http = new HttpClient(handler);
        }

        public Uri BaseUri { get; set; }
        public string ApiVersion { get; } = "2019-04-01";
        public ServiceClientCredentials Credentials { get; }

        public async Task<QueryResponse> ResourcesAsync(QueryRequest query, CancellationToken cancellationToken = default)
        {
            if (query == null) throw new ArgumentNullException(nameof(query));
            string url = BaseUri.AbsoluteUri.TrimEnd('/') + "/providers/Microsoft.ResourceGraph/resources?api-version=" + ApiVersion;
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(query, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json")
            };
            await Credentials.ProcessHttpRequestAsync(request, cancellationToken);
            using var response = await _Http.SendAsync(request, cancellationToken);
            string text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                string message = text;
                try { message = (string)JObject.Parse(text)["error"]?["message"] ?? text; } catch (JsonException) { }
                // Failures surface as HttpOperationException with the service's error message in
                // its text, where the library throws its own ErrorResponseException carrying the
                // parsed error body.
                throw new HttpOperationException($"Operation returned an invalid status code '{response.StatusCode}': {message}")
                {
                    Request = new HttpRequestMessageWrapper(request, null),
                    Response = new HttpResponseMessageWrapper(response, text)
                };
            }
            return JsonConvert.DeserializeObject<QueryResponse>(text);
        }

        public void Dispose() => _Http.Dispose();
    }

    public static class ResourceGraphClientExtensions
    {
        public static QueryResponse Resources(this IResourceGraphClient operations, QueryRequest query)
            => operations.ResourcesAsync(query).GetAwaiter().GetResult();

        public static Task<QueryResponse> ResourcesAsync(this IResourceGraphClient operations, QueryRequest query, CancellationToken cancellationToken)
            => operations.ResourcesAsync(query, cancellationToken);
    }
}

namespace Microsoft.Azure.Management.ResourceGraph.Models
{
    public class QueryRequestOptions
    {
        [JsonProperty("$skipToken")] public string SkipToken { get; set; }
        [JsonProperty("$top")] public int? Top { get; set; }
        [JsonProperty("$skip")] public int? Skip { get; set; }
        [JsonProperty("resultFormat")] public string ResultFormat { get; set; }
    }

    public class QueryRequest
    {
        public QueryRequest() { }
        public QueryRequest(IList<string> subscriptions, string query, QueryRequestOptions options = null)
        {
            Subscriptions = subscriptions; Query = query; Options = options;
        }

        [JsonProperty("subscriptions")] public IList<string> Subscriptions { get; set; }
        [JsonProperty("query")] public string Query { get; set; }
        [JsonProperty("options")] public QueryRequestOptions Options { get; set; } = new QueryRequestOptions { ResultFormat = "table" };
    }

    public class QueryResponse
    {
        [JsonProperty("totalRecords")] public long TotalRecords { get; set; }
        [JsonProperty("count")] public long Count { get; set; }
        [JsonProperty("resultTruncated")] public string ResultTruncated { get; set; }
        [JsonProperty("$skipToken")] public string SkipToken { get; set; }
        /// <summary>The rows: a table ({"columns": [...], "rows": [[...]]}) or an array of objects, as a JToken.</summary>
        [JsonProperty("data")] public object Data { get; set; }
    }
}
