/*
 * Wraps Microsoft Graph objects, and rows from Graph or Azure Resource Graph responses, in one
 * shape: an Id, an OData type and a bag of named values. That bag is case-insensitive wherever
 * this class creates it. Graph SDK entities enter through the public constructor, which copies
 * their non-null public properties by reflection. Raw JSON responses go through the two
 * converters, which build dictionaries and hand them to the internal constructor to pull out the
 * Id and type. The bag is serialized as top-level JSON fields, and GetUri and GetObjectType read
 * the stored OData type to treat the object as a user or group.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using Com.JalreNix.Util.Logging;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Com.JalreNix.Util.MSGraph
{
    /// <summary>
    /// MSGraph implementation 
    /// </summary>
    public class MSGraphEntity
    {
        private const string GraphMetadataURI = "https://graph.microsoft.com/v1.0/$metadata";

        /// <summary>
        /// GetProperty turns these names into strings, so displayName shares DisplayName's value;
        /// in a case-insensitive bag, either spelling finds the same entry.
        /// </summary>
        public enum AADProperty
        {
            Id,
            DisplayName,
            Mail,
            UserPrincipalName,
            SecurityIdentifier,
            SurName,
            GivenName,
            displayName = DisplayName // name used by the OData business layer (015)
        }

        /// <summary>
        /// Aliases share values with Group and User, so AADGroup == Group and AADUser == User
        /// compare equal.
        /// </summary>
        [Flags]
        public enum ObjectType
        {
            User = 0,
            Group = 1,
            // names used by the Azure query executor (013)
            AADUser = User,
            AADGroup = Group,
            group = Group // name used by the OData business layer (015)
        }

        public class DisplayNameComparer : IComparer<MSGraphEntity>
        {
            /// <summary>
            /// A null x sorts first; otherwise the order is CompareTo's display-name order.
            /// </summary>
            public int Compare(MSGraphEntity x, MSGraphEntity y)
            {
                if (x == null)
                    return -1;
                return x.CompareTo(y);
            }
        }

        [JsonIgnore]
        public string Id { get; }

        /// <summary>
        /// Only valid when Id is GUID text; an empty Id, or a row-index Id such as "0" from the
        /// converters, makes Guid.Parse throw a FormatException.
        /// </summary>
        [JsonIgnore]
        public Guid Guid => Guid.Parse(Id);

        [JsonProperty(PropertyName = "@odata.type", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataType { get; }

        /// <summary>
        /// Orders by DisplayName text, and this entity precedes a null other. An entity with an
        /// empty name comes after one with a name: "Ann" vs "" gives -1, "" vs "Ann" gives 1, and
        /// two empty names give 0.
        /// </summary>
        public int CompareTo(MSGraphEntity other)
        {
            if (other == null)
                return -1;
            var otherValue = other.GetPropertyAsString(AADProperty.DisplayName);
            var thisValue = GetPropertyAsString(AADProperty.DisplayName);
            if (string.IsNullOrEmpty(otherValue))
                return string.IsNullOrEmpty(thisValue) ? 0 : -1;
            if (string.IsNullOrEmpty(thisValue))
                return 1;
            // string.CompareTo is culture-sensitive, so the order follows the current culture
            // rather than ordinal codes.
            return thisValue.CompareTo(otherValue);
        }

        [JsonIgnore]
        public IDictionary<string, object> AdditionalData { get; set; }

        [JsonExtensionData(ReadData = true, WriteData = true)]
        public IDictionary<string, object> Properties { get; set; }

        /// <summary>
        /// Returns the stored object itself, or null for a missing key; how keys match depends on
        /// the dictionary's comparer.
        /// </summary>
        public object GetProperty(string key)
        {
            if (Properties.ContainsKey(key))
            {
                return Properties[key];
            }

            return null;
        }

        public object GetProperty(AADProperty key) => GetProperty(key.ToString());

        public string GetPropertyAsString(AADProperty key) => GetPropertyAsString(key.ToString());

        /// <summary>
        /// A missing key and a null value both come back as an empty string, so callers cannot tell
        /// them apart.
        /// </summary>
        public string GetPropertyAsString(string key)
        {
            var value = GetProperty(key);
            if (value != null)
                return value.ToString();
            return string.Empty;
        }

        /// <summary>
        /// Copies the entity's public instance properties by reflection into a case-insensitive
        /// bag, so reading "displayName" finds the SDK's DisplayName. propertiesToLoad filters on
        /// exact C# property names: new[] { "DisplayName" } keeps only that one, and null loads all
        /// of them. Properties whose value is null are not stored.
        /// </summary>
        public MSGraphEntity(Entity item, string[] propertiesToLoad = null)
        {
            Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (item != null)
            {
                Id = item.Id;
                ODataType = item.ODataType;
                AdditionalData = item.AdditionalData;

                foreach (var p in item.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (propertiesToLoad == null || propertiesToLoad.Contains(p.Name))
                    {
                        if (p.GetValue(item) != null)
                        {
                            Properties[p.Name] = p.GetValue(item);
                        }
                    }
                }
            }
            else
            {
                // A null entity gives an empty Id, an empty type and an empty bag rather than
                // nulls.
                Id = "";
                ODataType = "";
                AdditionalData = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Reads Id from the "id" entry and the type from "odatatype", each falling back to its
        /// default when missing, non-string or empty. The dictionary is kept as given, so its own
        /// comparer decides how keys match.
        /// </summary>
        internal MSGraphEntity(IDictionary<string, object> properties, string defaultID = "", string defaultType = "")
        {
            Id = GetValue(properties, "id", defaultID);
            ODataType = GetValue(properties, "odatatype", defaultType);
            Properties = properties;
            AdditionalData = new Dictionary<string, object>();
        }

        /// <summary>
        /// Use for implict conversion from Microsoft.Graph.Entity (or any derived type) to a MSGraphEntity
        /// </summary>
        /// <param name="item"></param>
        public static implicit operator MSGraphEntity(Entity item) => new MSGraphEntity(item);

        public string ConvertToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Deserialization gathers the fields into Properties, then the internal constructor
        /// rebuilds the object so that Id and ODataType come from the "id" and "odatatype" entries.
        /// Any exception, such as one from malformed JSON, returns null.
        /// </summary>
        public static MSGraphEntity ConvertFromJson(string json)
        {
            try
            {
                var obj = JsonConvert.DeserializeObject<MSGraphEntity>(json);
                return new MSGraphEntity(obj.Properties);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Expects Data to hold a table: "columns" with a name and type per column, and "rows" as
        /// arrays of cells in column order. Each row becomes one entity whose values are strings or
        /// null.
        /// </summary>
        internal static List<MSGraphEntity> ConvertFromAzKustoResponse(Microsoft.Azure.Management.ResourceGraph.Models.QueryResponse response)
        {
            var rv = new List<MSGraphEntity>();


            // A null or zero-count response returns an empty list.
            if (response != null && response.Count > 0)
            {
                var o = JObject.Parse(response.Data.ToString());
                dynamic columns = o["columns"];
                dynamic rows = o["rows"];

                // Only the column names are used below, as keys for each row's cells by position.
                Dictionary<string, string> d = new Dictionary<string, string>();

                for (int i = 0; i < columns.Count; i++)
                {
                    string name = columns[i]["name"];
                    string type = columns[i]["type"];
                    d[name] = type;
                }

                var keys = d.Keys.ToArray();

                for (int idx = 0; idx < rows.Count; idx++)
                {
                    var row = rows[idx];
                    var data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < keys.Length; i++)
                    {
                        string value = null;
                        try
                        {
                            // A scalar becomes its value's text, and a JSON null stays null;
                            // arrays and objects become compact JSON, e.g. [1,2] rather than
                            // indented text.
                            if (row[i] is JValue)
                            {
                                var val = (row[i] as JValue);
                                value = val?.Value?.ToString();
                            }
                            else if (row[i] is JArray)
                            {
                                value = (row[i] as JArray).ToString(Formatting.None);
                            }
                            else if (row[i] is JObject)
                            {
                                value = (row[i] as JObject).ToString(Formatting.None);
                            }
                            else
                                value = row[i] as string;
                        }
                        catch (Exception e)
                        {
                            // A cell that cannot be read is logged with the whole response and
                            // stored as null, so the row is still kept.
                            Log.Util.Error(e, $"Could not parse property '{keys[i]}' in '{o.ToString(Formatting.None)}'.");
                        }
                        data[keys[i]] = value;
                    }
                  
                    // Without an "id" column, the row index becomes the Id, so the third row gets
                    // "2"; the type comes from a "type" column, else it is empty.
                    var typeValue = GetValue(data, "type", "");
                    var j = new MSGraphEntity(data, idx.ToString(), typeValue);
                    rv.Add(j);
                }
            }
            return rv;
        }

        internal static List<MSGraphEntity> ConvertFromGraphResponse(string json)
        {
            var rv = new List<MSGraphEntity>();

            if (!string.IsNullOrEmpty(json))
            {
                var o = JObject.Parse(json);

                var entityType = ((string)o["@odata.context"]).Split(new string[] { GraphMetadataURI }, StringSplitOptions.RemoveEmptyEntries)[0];

                dynamic records = o["value"];
                if (records != null && records is JArray && (records as JArray).HasValues)
                {
                    // The first element decides the shape: objects become one entity each, while
                    // bare values are gathered into a single entity.
                    var j = (records as JToken).First as JObject;
                    if (j != null)
                    {
                        for (int idx = 0; idx < (records as JArray).Count; idx++)
                        {
                            var data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (var property in (records[idx] as JObject).Properties())
                            {
                                // Each value is stored as the token's text, so nested objects and
                                // arrays become JSON strings and numbers become their digits.
                                data[property.Name] = property.Value.ToString();
                            }
                            // The type comes from a "type" field if present, else from the context
                            // fragment; the Id comes from "id", else from the record index.
                            var typeValue = GetValue(data, "type", entityType);
                            var k = new MSGraphEntity(data, idx.ToString(), typeValue);
                            rv.Add(k);
                        }
                    }

                    // A list of scalars such as ["a","b"] becomes one entity with keys "0" and
                    // "1". It keeps the raw values rather than strings and has an empty Id.
                    var v = (records as JToken).First as JValue;
                    if (v != null)
                    {
                        var data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int idx = 0; idx < (records as JArray).Count; idx++)
                        {
                            var jv = (records[idx] as JValue);
                            data.Add(idx.ToString(), jv?.Value);
                        }
                        var k = new MSGraphEntity(data, string.Empty, entityType);
                        rv.Add(k);
                    }
                }
            }
            return rv;
        }

        /// <summary>
        /// Only a non-empty string counts. A missing key, an empty string or a non-string value
        /// such as an int 5 returns defaultValue instead.
        /// </summary>
        private static string GetValue(IDictionary<string, object> properties, string key, string defaultValue = "")
        {
            string rv = string.Empty;
            object oValue = null;
            if (properties.ContainsKey(key) && properties.TryGetValue(key, out oValue))
                rv = oValue as string;
            if (string.IsNullOrEmpty(rv))
                rv = defaultValue;
            return rv;
        }

        #region 
        /// <summary>
        /// This method turns the passed object into a MSGraphEntity
        /// WARNING - do deal with the different entity types by pulling on proper property and not rely that the Properties is filled.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        /// <returns></returns>
        public static MSGraphEntity ConvertTo<T>(T item)
        {
            // Dispatches on the runtime type; anything that is not an Entity, User, Group or
            // DirectoryObject returns null.
            if (item is Entity)
                return new MSGraphEntity(item as Entity);
            if (item is User)
                return new MSGraphEntity(item as User);
            if (item is Group)
                return new MSGraphEntity(item as Group);
            if (item is DirectoryObject)
                return new MSGraphEntity(item as DirectoryObject);

            return null;
        }

        #endregion 

        /// <summary>
        /// The address of the object: an Azure resource id as it is, a user or group as its Graph resource URL
        /// (e.g. https://graph.microsoft.com/v1.0/users/{id}).
        /// </summary>
        public string GetUri()
        {
            if (string.IsNullOrEmpty(Id) || Id.StartsWith("/"))
                return Id;
            // Group is tested before User, and any other type falls back to "directoryObjects"; a
            // null ODataType is treated as empty text.
            string set = (ODataType ?? "").Contains(ObjectType.Group.ToODataType()) ? "groups" : (ODataType ?? "").Contains(ObjectType.User.ToODataType()) ? "users" : "directoryObjects";
            return GraphMetadataURI.Replace("$metadata", set + "/" + Id);
        }

        /// <summary>
        /// Tests group first, then user, in the same order as GetUri; any other type throws, so
        /// callers should only ask about users or groups.
        /// </summary>
        public ObjectType GetObjectType()
        {
            if (ODataType.Contains(ObjectType.Group.ToODataType()))
                return ObjectType.Group;
            else if (ODataType.Contains(ObjectType.User.ToODataType()))
                return ObjectType.User;
           
            throw new Exception();
        }
    }
}
