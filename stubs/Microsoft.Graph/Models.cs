// Stand-in for Microsoft.Graph 4.x (models): the directory objects the project reads (users, groups),
// read from Graph's JSON; a directory object becomes a User or Group by its "@odata.type".
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public class Entity
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("@odata.type")] public string ODataType { get; set; }
        [JsonExtensionData] public IDictionary<string, object> AdditionalData { get; set; }

        internal static T FromJson<T>(JObject item) where T : Entity
        {
            Type type = typeof(T);
            if (type == typeof(DirectoryObject) || type == typeof(Entity))
            {
                string odataType = (string)item["@odata.type"] ?? "";
                if (odataType.EndsWith("graph.user", StringComparison.OrdinalIgnoreCase)) type = typeof(User);
                else if (odataType.EndsWith("graph.group", StringComparison.OrdinalIgnoreCase)) type = typeof(Group);
            }
            return (T)item.ToObject(type);
        }
    }

    public class DirectoryObject : Entity
    {
        public DateTimeOffset? DeletedDateTime { get; set; }
    }

    public class User : DirectoryObject
    {
        public User() { ODataType = "microsoft.graph.user"; }
        public bool? AccountEnabled { get; set; }
        public IEnumerable<string> BusinessPhones { get; set; }
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string JobTitle { get; set; }
        public string Mail { get; set; }
        public string MobilePhone { get; set; }
        public string OfficeLocation { get; set; }
        public string SecurityIdentifier { get; set; }
        public string Surname { get; set; }
        public string UserPrincipalName { get; set; }
    }

    public class Group : DirectoryObject
    {
        public Group() { ODataType = "microsoft.graph.group"; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string Mail { get; set; }
        public bool? MailEnabled { get; set; }
        public string MailNickname { get; set; }
        public bool? SecurityEnabled { get; set; }
        public string SecurityIdentifier { get; set; }
        public string Visibility { get; set; }
    }

    public abstract class Option
    {
        protected Option(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
    }

    public class QueryOption : Option
    {
        public QueryOption(string name, string value) : base(name, value) { }
    }

    /// <summary>An error answer of the Graph service (status, its error code and message).</summary>
    public class ServiceException : Exception
    {
        /// <summary>
        /// The Graph SDK's ServiceException also holds the parsed error in an Error property. This
        /// stub keeps only the status and raw body, so the code and message show up only in
        /// Message.
        /// </summary>
        public ServiceException(HttpStatusCode statusCode, string responseBody)
            : base(_Message(statusCode, responseBody))
        {
            StatusCode = statusCode;
            RawResponseBody = responseBody;
        }

        public HttpStatusCode StatusCode { get; }
        public string RawResponseBody { get; }

        private static string _Message(HttpStatusCode status, string body)
        {
            try
            {
                var error = JObject.Parse(body)["error"];
                return $"Code: {error?["code"]}\nMessage: {error?["message"]}";
            }
            catch (JsonException) { return $"Code: {status}\nMessage: {body}"; }
        }
    }
}
