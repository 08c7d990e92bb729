/*
 * Runs a query against Azure or Microsoft Graph and returns the matching entries, each with a key
 * and a display string. GetQueryDataAsync picks the Office 365 target: from the originating action
 * when the target is dynamic, otherwise the query's own. It merges default and supplied inputs and
 * builds connection data through GetConnectInfo, using the secret cached in the job for the
 * target's credential. It then branches on the search option: Kusto or Resource Graph queries, a
 * raw Graph request, or user, group, member-of and members searches narrowed by a compiled OData
 * filter. Every path ends in a list of MSGraphEntity that AADEntityFilter turns into keys and
 * display strings, and any exception is counted and rethrown wrapped with the query's name and ID.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.DirectoryServices;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.MSGraph;
using Com.JalreNix.Util.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Com.JalreNix.BE.Queries
{
    /// <summary>
    /// Executes Query of type Azure (AAD)
    /// </summary>
    class AzureExecutor : IQueryExecutor
    {
        /// <summary>
        /// Kinds of OData string test that CreateODataFilter can emit; this class only ever asks it
        /// for startswith.
        /// </summary>
        public enum ODataFilter { startswith, endswith, indexof }

        public AzureExecutor() {}

        /// <summary>
        /// retrieve query data from Azure (AAD)
        /// </summary>
        public override async Task<QueryResult> GetQueryDataAsync(ISelection sel, int maxcount, string filter, ParamStringValues inputdata, QueryContext qc, System.Threading.CancellationToken cancelToken)
        {
            // The selection is read as an Azure query; all option fields below come from it.
            QueryAz query = sel as QueryAz;
            try
            {
                TargetO365 target = null;

                // A dynamic target is resolved from the action that started the request. A static
                // one is used only if the query's target item is an Office 365 target.
                if (query.DynamicTarget) {
                    target = _GetActionTarget(query, qc);
                }
                else if (query.MyTargetItem is TargetO365) {
                    target = query.MyTargetItem as TargetO365;
                }
            
                // Both branches can leave the target null, for example when _GetActionTarget finds
                // no suitable target, and the query then fails here.
                if (target == null) {
                    throw new ArgumentNullException("Target is missing.");
                }

                // input defaults
                ParamStringValues input = GetQueryInputDefaults(query);
                // overwrite default input with supplied values
                if (inputdata != null) { input.FillFromOther(inputdata); }

                // SearchBase is an object id or a Base64 JSON entity, used only by the member-of
                // and members searches; it defaults to an empty string.
                string objectId = input.ExtractByName("SearchBase", "").Trim();

                // clear input as it's no longer needed and shall not be used by input replacement
                input.Remove("SearchBase");

                Log.DALVIREN.DebugFormat("{0}", query.ID.ToString(), query.FilterWithCase.ToString(), query.FilterWithKeys.ToString(), query.OptAzCustomDisplay, query.OptAzCustomKey, query.OptAzDisplay.ToString(), query.OptAzKey.ToString(), query.OptAzFltElemType.ToString(), query.OptAzFltUserProp.ToString(), query.OptAzFltGroupProp.ToString(), query.OptAzFltKusto, query.OptAzFltOData, query.OptAzFltNested.ToString(), query.OptAzFltProperty, query.OptAzFltValue, query.OptAzSearch.ToString(), query.ValInputNames, query.ValParamInputs, query.Verbose.ToString(), query.OptAzFltKustoCluster, query.OptAzSubscriptionID, query.OptAzMSGraphRequestBody, filter);

                // Counts every Azure query and feeds the interactive share from the query context
                // before any remote call is made.
                JalreNix.Base.WinPerfMon.PerfMon.SCRScripting.AzureQueries.Inc();
                JalreNix.Base.WinPerfMon.PerfMon.SCRScripting.AzureQueryInteractivePerc.Inc(qc.GetInteractive());

                // The running-queries counter is tied to this using block, so it spans every
                // remote call and the final filtering.
                using (new JalreNix.Util.Windows.PerfmonResourceHelper(JalreNix.Base.WinPerfMon.PerfMon.SCRScripting.AzureQueryRunning)) 
                {

                    // filter object
                    AADEntityFilter aadFilter = new AADEntityFilter(query);

                    // collect entities according to search criteria
                    List<MSGraphEntity> entities;

                    // Kusto and Resource Graph share one client type; only Resource Graph takes a
                    // cluster URI, and Kusto gets an empty one.
                    if (query.OptAzSearch == AzSearchOptions.KQL || query.OptAzSearch == AzSearchOptions.ARG) {

                        string strAzClusterUri = query.OptAzSearch == AzSearchOptions.ARG ? (query.OptAzFltKustoCluster ?? "") : "";
                        // Input variables are replaced in the cluster URI and the Kusto text
                        // before use, so both can depend on the caller's inputs.
                        strAzClusterUri = IQueryExecutor.ReplaceVarsTrim(strAzClusterUri, input, query, "OptAzFltKustoCluster");
                        string strKql = IQueryExecutor.ReplaceVarsTrim(query.OptAzFltKusto, input, query, "OptAzFltKusto");

                        Log.DALVIREN.InfoFormat("[{0}] Azure Resource Graph Cluster Uri '{1}' Kusto query '{2}'...", sel, strAzClusterUri, strKql);

                        var azClient = new AzResourceGraphClient(GetConnectInfo(query, target, qc), strAzClusterUri);
                        // Subscription IDs come as one comma-separated setting. For example, " a ,
                        // ,b" becomes ["a","b"], because empty entries are dropped and each one is
                        // trimmed.
                        string[] subscriptions = query.OptAzSubscriptionID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
                        entities = await azClient.Query(strKql, subscriptions);
                    }
                    else if (query.OptAzSearch == AzSearchOptions.MSGrphReq) {

                        // A raw Graph request sends the user's URI and body after variable
                        // replacement. No OData filter or property list is built for it.
                        var azClient = new MSGraphClient(GetConnectInfo(query, target, qc));

                        string strAzRequestUri = IQueryExecutor.ReplaceVarsTrim(query.OptAzMSGraphRequestUri, input, query, "OptAzMSGraphRequestUri");
                        string strAzRequestBody = IQueryExecutor.ReplaceVarsTrim(query.OptAzMSGraphRequestBody, input, query, "OptAzMSGraphRequestBody");
                        
                        Log.DALVIREN.InfoFormat("[{0}] MsGraph request URL '{1}' request body '{2}'...", sel, strAzRequestUri, strAzRequestBody);
                        
                        entities = await azClient.Request(cancelToken, strAzRequestUri, strAzRequestBody);
                    }
                    else {

                        // AAD client
                        MSGraphClient client = new MSGraphClient(GetConnectInfo(query, target, qc));

                        // compile filter statement
                        string oDataFilter = CompileODataFilter(query, input);

                        Log.DALVIREN.InfoFormat("[{0}] Azure ODataFilter '{1}' search base '{2}'...", sel, oDataFilter, objectId);

                        // Null here means the client's default property set. The member-of and
                        // members branches reset it to null later.
                        string[] propertiesToLoad = null; // null = use default

                        // merge custom display & key properties with required search result props.
                        if (query.OptAzKey != AzKeyOptions.JSON) {
                            // Without a JSON key, only the properties named by the display and key
                            // format tags are fetched. Because both combiners always have at least
                            // a default tag, this list is never empty.
                            propertiesToLoad = 
                                aadFilter.DisplayCombiner.Tags
                                    .Union(aadFilter.KeyCombiner.Tags)
                                    .Select(x => x.ToLower()) // properties must be lower-case or graph will fail
                                    .ToArray();
                        }
                        else {
                            // With a JSON key, the key has no format tags, so the configured JSON
                            // key properties are fetched alongside the display tags instead.
                            propertiesToLoad =
                                aadFilter.DisplayCombiner.Tags
                                    .Union(
                                        ModelHelper.GetStrCollPropTrimmed(query, QueryAz.SchemaProperties.OptAzKeyJsonProps)
                                    )
                                    .Select(x => x.ToLower()) // properties must be lower-case or graph will fail
                                    .ToArray();
                        }

                        // search users
                        if (query.OptAzSearch == AzSearchOptions.AADUsers) {

                            // In JSON key mode the encoded entity should also carry a fixed base
                            // set of user fields, which _MergeProps adds to the requested ones.
                            if (query.OptAzKey == AzKeyOptions.JSON) {
                                propertiesToLoad = _MergeProps(query,
                                    new string[] {
                                        "businessPhones","displayName","givenName","id","jobTitle","mail","mobilePhone","officeLocation","surname","userPrincipalName" },
                                    propertiesToLoad);
                            }

                            // Asks for one entity more than maxcount. The user-supplied filter
                            // text is passed separately from the compiled OData filter.
                            entities = await client.GetUsers(cancelToken, oDataFilter, "", filter, maxcount + 1, propertiesToLoad);
                        }
                        // search groups
                        else if (query.OptAzSearch == AzSearchOptions.AADGroups) {

                            // Same idea as for users, with a fixed base set of group fields.
                            if (query.OptAzKey == AzKeyOptions.JSON) {
                                propertiesToLoad = _MergeProps(query,
                                    new string[] {
                                        "description","displayName","id","mail","mailEnabled","securityEnabled","securityIdentifier","visibility" },
                                propertiesToLoad);
                            }

                            entities = await client.GetGroups(cancelToken, oDataFilter, "", filter, maxcount + 1, propertiesToLoad);
                        }
                        // search for memberOf for specific user or group
                        else if (query.OptAzSearch == AzSearchOptions.AADMemberOf) {

                            // The nested option chooses between transitive and direct membership
                            // requests.
                            bool isTransitive = query.OptAzFltNested;

                            // decode objectId from input to GUID
                            Guid objectGuid;
                            MSGraphEntity.ObjectType type;
                            // A plain GUID needs a Graph lookup to learn whether it is a user or a
                            // group. A JSON SearchBase, as produced by a JSON key in getKey,
                            // already carries its type and GUID, so no lookup is needed.
                            if (!Guid.TryParse(objectId, out objectGuid)) {
                                var entity = DecodeJson(objectId, "azOptMemberOf");
                                if (entity == null) {
                                    throw new Exception("Invalid SearchBase input (objectId or JSON expected): '" + objectId + "'");
                                }
                                type = entity.GetObjectType();
                                objectGuid = entity.Guid;
                            }
                            else {
                                type = await client.GetObjectType(cancelToken, objectId);
                            }

                            MSGraphClient.RequestType reqType;

                            // Only users and groups are accepted; any other object type stops the
                            // query with an exception naming the id.
                            if (type == MSGraphEntity.ObjectType.AADUser) {
                                reqType = isTransitive ? MSGraphClient.RequestType.MemberOfUserAll : MSGraphClient.RequestType.MemberOfUserDirect;
                            }
                            else if (type == MSGraphEntity.ObjectType.AADGroup) {
                                reqType = isTransitive ? MSGraphClient.RequestType.MemberOfGroupAll : MSGraphClient.RequestType.MemberOfGroupDirect;
                            }
                            else {
                                throw new Exception("Unexpected type of object with ID '" + objectId + "'.");
                            }

                            // Membership requests use the client's default properties, whatever
                            // list was built above.
                            propertiesToLoad = null;
                            entities = await client.GetMembers(reqType, cancelToken, objectGuid, oDataFilter, "", filter, maxcount + 1, propertiesToLoad);
                        }
                        // search for members of specific group
                        else if (query.OptAzSearch == AzSearchOptions.AADMembers) {

                            // decode group objectId from input to GUID
                            Guid groupGuid;
                            // Members are listed without checking the object type. A SearchBase
                            // that is neither a GUID nor a decodable JSON entity throws.
                            if (!Guid.TryParse(objectId, out groupGuid)) {

                                var entity = DecodeJson(objectId, "azOptMembers");
                                if (entity == null) {
                                    throw new Exception("Invalid SearchBase input (objectId or JSON expected): '" + objectId + "'");
                                }
                                groupGuid = entity.Guid;
                            }

                            MSGraphClient.RequestType reqType = MSGraphClient.RequestType.MembersGroupDirect;
                            if (query.OptAzFltNested) {
                                reqType = MSGraphClient.RequestType.MembersGroupAll;
                            }

                            propertiesToLoad = null;
                            entities = await client.GetMembers(reqType, cancelToken, groupGuid, oDataFilter, "", filter, maxcount + 1, propertiesToLoad);
                        }
                        else {
                            // Any search option not handled above ends here.
                            throw new NotImplementedException(string.Format("The query option '{0}' is not implemented.", query.OptAzSearch));
                        }
                    }

                    // return filtered result
                    return aadFilter.FilterT(entities, maxcount, "", false, false);
                }
            }
            catch (Exception e) {
                // Failures are counted and wrapped with the query's display name and ID, and the
                // original exception stays as the inner exception.
                JalreNix.Base.WinPerfMon.PerfMon.SCRScripting.AzureQueryErrors.Inc();
                throw new Exception(string.Format("Azure Query '{0}' ({1}) Error", query.DisplayName, query.ID), e);
            }
        }

        /// <summary>
        /// Merges fixed default property names with the requested ones, comparing names without
        /// regard to case. Null means the caller should send no list and let the client use its
        /// defaults.
        /// </summary>
        private string[] _MergeProps(QueryAz query, string[] defaults, string[] propertiesToLoad) {

            if (propertiesToLoad == null) {
                // as defaults are set in any case, we can return null,
                //   because properties will be null only as a result from input for MSGraphQuery JSON props,
                //   which in this case were empty, therefore default was selected by passing null
                return null;
            }

            // get container for properties that must be selected from graph
            List<string> partition = new List<string>(defaults);

            // assign all other properties
            foreach (string prop in propertiesToLoad) {
                // Requested names are lower-case and the defaults are camel-case, so the
                // case-insensitive test stops duplicates. For example, "displayname" is skipped
                // because "displayName" is already present.
                if (!partition.Contains(prop, StringComparer.OrdinalIgnoreCase)) { partition.Add(prop); }
            }

            // if no additional properties were added to defaults, we don't have to explicitely send them,
            //    as the defaults are sent anyway
            if (defaults.Length == partition.Count) {
                // Example: with the 10 user defaults and a request of {"id","mail"}, nothing is
                // added, the count stays at 10, and null is returned. Adding {"department"} gives
                // 11 names, returned as an array.
                return null; // forcefully use defaults
            }

            return partition.ToArray();
        }

        /// <summary>
        /// decode from base64
        /// </summary>
        static private MSGraphEntity DecodeJson(string base64, string dbgName) {
            
            // An empty input gives null, which the callers report as invalid SearchBase input.
            if (string.IsNullOrEmpty(base64)) {
                return null;
            }
                        
            var json = JsonBase64Helper.DeserializeBase64(dbgName, base64);
            // If Base64 decoding yields nothing, the input is treated as raw JSON text.
            if (json == null) { json = base64; }
            return MSGraphEntity.ConvertFromJson(json);
        }

        /// <summary>
        /// compile filter statement - and used odata filter input via @...
        /// </summary>
        private string CompileODataFilter(QueryAz query, ParamStringValues input)
        {
            string parsedFilter;
            string filterProps = IQueryExecutor.ReplaceVarsTrim(query.OptAzFltProperty, input, query, "OptAzFltProperty");
            string filterValue = IQueryExecutor.ReplaceVarsTrim(query.OptAzFltValue, input, query, "OptAzFltValue");

            // The prefix search needs both a property list and a value; with either one missing,
            // only the raw OData part can remain.
            if (string.IsNullOrEmpty(filterProps) || string.IsNullOrEmpty(filterValue)) {
                parsedFilter = string.Empty;
            }
            else {
                // Property names are comma-separated and trimmed inside CreateODataFilter.
                parsedFilter = CreateODataFilter(filterProps.Split(','), filterValue, ODataFilter.startswith);
            }

            string odataFilter = IQueryExecutor.ReplaceVarsTrim(query.OptAzFltOData, input, query, "OptAzFltOData");
            parsedFilter = CombineODataFilter(parsedFilter, odataFilter);

            return parsedFilter;
        }

        /// <summary>
        /// Emits one test per property, joined by "or". Example: properties ["displayName"," mail"]
        /// with value O'Neil and startswith give "startswith(displayName,'O''Neil') or
        /// startswith(mail,'O''Neil')".
        /// </summary>
        private string CreateODataFilter(string[] properties, string filter, ODataFilter filterType) {
            string ret = String.Empty;
            if (!String.IsNullOrEmpty(filter)) {
                string strOdF = "{0} or ";
                if (filterType == ODataFilter.startswith) { strOdF = "startswith({0},'{1}') or "; }
                else if (filterType == ODataFilter.endswith) { strOdF = "endswith({0},'{1}') or "; }
                else if (filterType == ODataFilter.indexof) { strOdF = "(indexof({0},'{1}') gt 0) or "; }

                foreach (string prop in properties) {
                    // Single quotes in the value are doubled, the OData way of escaping them
                    // inside a quoted string literal.
                    string filterSub = string.Format(strOdF, prop.Trim(), filter.Trim().Replace("'", "''"));
                    ret += filterSub;
                }
                // Strips the final " or ", which is exactly 4 characters. String.Split always
                // returns at least one element, so at least one term exists.
                ret = ret.Remove(ret.Length - 4);
            }
            return ret;
        }

        /// <summary>
        /// Joins the two filters with "or", so the property search and the raw expression are
        /// alternatives. If one is empty, the other is returned unchanged.
        /// </summary>
        private string CombineODataFilter(string a, string b) {

            if (String.IsNullOrEmpty(a) && String.IsNullOrEmpty(b)) { return String.Empty; }
            if (String.IsNullOrEmpty(a)) { return b; }
            if (String.IsNullOrEmpty(b)) { return a; }

            return a.Trim() + " or " + b.Trim();
        }

        /// <summary>
        /// Collects tenant, application and secret settings that the target fills in, and converts
        /// them to the Graph connection data.
        /// </summary>
        private class AzureConnectInfo : IAzureConnectInfo
        {
            public string TenantId { get; set; }
            public string ApplicationId { get; set; }
            public string ClientCertThumbprint { get; set; }
            /// <summary>
            /// The secret is held as a SecureString. Only internal code can read it, as a plain
            /// string through ClientSecretPlain.
            /// </summary>
            public SecureString ClientSecret { internal get; set; }
            public string ClientSecretPlain
            {
                internal get { return DPUtils.SecureStringToString(ClientSecret); }
                // The value is trimmed, and a value that is null, empty or only spaces leaves the
                // current secret unchanged instead of clearing it.
                set { if (!String.IsNullOrEmpty(value)) value = value.Trim();  if (!String.IsNullOrEmpty(value)) { ClientSecret = DPUtils.StringToSecureString(value); } }
            }
            public string[] ClientPermissionScopes { get; set; }
            public string RedirectUri { get; set; }
            public string AuthorityUrl { get; set; }

            /// <summary>
            /// Chooses between two layouts of the connection data depending on what
            /// ClientCertThumbprint holds.
            /// </summary>
            public AADConnectInfo ToAAD(QueryAz query) {

                // ClientCertThumbprint may also hold a certificate file
                if (System.IO.File.Exists(ClientCertThumbprint)) {
                    // When the field names an existing file, it is passed in the certificate-file
                    // position together with the plain secret. The secret and thumbprint positions
                    // are left empty.
                    return new AADConnectInfo(
                        TenantId,
                        ApplicationId,
                        String.Empty,
                        String.Empty,
                        ClientCertThumbprint,
                        ClientSecretPlain,
                        ClientPermissionScopes,
                        AuthorityUrl,
                        RedirectUri
                    );
                }

                // Otherwise the secret and the thumbprint go into their own positions, and the
                // file positions are left empty.
                return new AADConnectInfo(
                    TenantId,
                    ApplicationId,
                    ClientSecretPlain,
                    ClientCertThumbprint,
                    String.Empty,
                    String.Empty,
                    ClientPermissionScopes,
                    AuthorityUrl,
                    RedirectUri
                );
            }
        }

        /// <summary>
        /// build AAD connection info from target and credentials
        /// </summary>
        private AADConnectInfo GetConnectInfo(QueryAz query, TargetO365 target, QueryContext qc) {

            UserCredentials credential = target.MyDefaultUserCredential;
            // Without a default credential on the target no secret is looked up, and the target
            // fills in the connection data with a null secret.
            SecureString secret = credential != null ? GetClientSecret(credential, qc) : null;

            AzureConnectInfo info = new AzureConnectInfo();
            target.FillAzureConnectInfo(info, secret);

            return info.ToAAD(query);
        }

        /// <summary>
        /// retrieve client secret of credential from the job's cached items
        /// </summary>
        private SecureString GetClientSecret(UserCredentials cred, QueryContext qc) {

            string credName = ModelHelper.GetCredNameString(cred);
            // The job context is expected to implement ICacheProvider; the container is disposed
            // once its password has been read.
            using (CItem item = (qc.GetRequestInfo().JobContext as ICacheProvider).CachedItems.GetContainer(credName)) {
                return item != null ? item.Password : null;
            }
        }

        /// <summary>
        /// Supplies keys and display strings for Graph entities according to the query's key and
        /// display options. Its format combiners also decide which properties are fetched.
        /// </summary>
        private class AADEntityFilter : FilterHelper<MSGraphEntity>
        {
            protected readonly QueryAz _Query;
            public CustomFormatCombiner KeyCombiner { get; private set; }
            public CustomFormatCombiner DisplayCombiner { get; private set; }

            public AADEntityFilter(QueryAz query) 
            {
                _Query = query;
                // Custom key and display formats are parsed with tags in square brackets, for
                // example "[givenName] [surname]".
                if (query.OptAzKey == AzKeyOptions.Custom) {
                    KeyCombiner = CustomFormatCombiner.ParseFormatString(query.OptAzCustomKey.Trim(), '[', ']');
                }
                if (query.OptAzDisplay == AzDisplayOptions.Custom) {
                    DisplayCombiner = CustomFormatCombiner.ParseFormatString(query.OptAzCustomDisplay.Trim(), '[', ']');
                }

                // Non-custom options still get combiners, [DisplayName] and [Id], so their Tags
                // can always be used to build the fetched property list.
                if (DisplayCombiner == null) {
                    DisplayCombiner = CustomFormatCombiner.ParseFormatString(string.Format("[{0}]", MSGraphEntity.AADProperty.DisplayName), '[', ']');
                }
                if (KeyCombiner == null) {
                    KeyCombiner = CustomFormatCombiner.ParseFormatString(string.Format("[{0}]", MSGraphEntity.AADProperty.Id), '[', ']');
                }
            }

            /// <summary>
            /// Lists the property names each display option reads, for callers that need the
            /// display attributes.
            /// </summary>
            public override IEnumerable<string> getDisplayAttributes()
            {
                switch (_Query.OptAzDisplay) {
                    case AzDisplayOptions.Custom: return DisplayCombiner.Tags;
                    case AzDisplayOptions.UserPrincipalName: return new string[] { MSGraphEntity.AADProperty.DisplayName.ToString() };
                    case AzDisplayOptions.UPNColonDisplayName: return new string[] { MSGraphEntity.AADProperty.DisplayName.ToString(), MSGraphEntity.AADProperty.UserPrincipalName.ToString() };
                    case AzDisplayOptions.DisplayColonUPN: return new string[] { MSGraphEntity.AADProperty.UserPrincipalName.ToString(), MSGraphEntity.AADProperty.DisplayName.ToString(), MSGraphEntity.AADProperty.Mail.ToString() };
                    case AzDisplayOptions.DisplayUPN: return new string[] { MSGraphEntity.AADProperty.Mail.ToString(), MSGraphEntity.AADProperty.DisplayName.ToString() };
                    default: return new string[] { MSGraphEntity.AADProperty.DisplayName.ToString() };
                }
            }

            /// <summary>
            /// Builds the display text from the entity's properties. Custom formats go through the
            /// display combiner; the other options join fixed properties with ": " or parentheses.
            /// </summary>
            public override string getDisplayString(MSGraphEntity elem)
            {
                switch (_Query.OptAzDisplay) {
                    case AzDisplayOptions.Custom: return Combine(elem, DisplayCombiner);
                    case AzDisplayOptions.UserPrincipalName: return elem.GetPropertyAsString(MSGraphEntity.AADProperty.DisplayName);
                    case AzDisplayOptions.UPNColonDisplayName: return elem.GetPropertyAsString(MSGraphEntity.AADProperty.DisplayName) + ": " + elem.GetPropertyAsString(MSGraphEntity.AADProperty.UserPrincipalName);
                    case AzDisplayOptions.DisplayColonUPN: return elem.GetPropertyAsString(MSGraphEntity.AADProperty.UserPrincipalName) + ": " + elem.GetPropertyAsString(MSGraphEntity.AADProperty.DisplayName) + " (" + elem.GetPropertyAsString(MSGraphEntity.AADProperty.Mail) + ")";
                    case AzDisplayOptions.DisplayUPN: return elem.GetPropertyAsString(MSGraphEntity.AADProperty.Mail) + " (" + elem.GetPropertyAsString(MSGraphEntity.AADProperty.DisplayName) + ")";
                    default: return elem.GetPropertyAsString(MSGraphEntity.AADProperty.DisplayName);
                }
            }

            /// <summary>
            /// Builds the entity's key. A JSON key is the whole entity as Base64 JSON, which
            /// DecodeJson can later read back from SearchBase.
            /// </summary>
            public override string getKey(MSGraphEntity elem)
            {
                string ret = null;

                switch (_Query.OptAzKey) {
                    case AzKeyOptions.JSON: {
                            string json = elem?.ConvertToJson();
                            if (!string.IsNullOrEmpty(json)) {
                                ret = JsonBase64Helper.SerializeBase64(json);
                            }
                        }
                        break;
                    case AzKeyOptions.ObjectId: ret = elem.Id; break;
                    case AzKeyOptions.Custom: ret = Combine(elem, KeyCombiner); break;
                    case AzKeyOptions.URI: ret = elem?.GetUri(); break;
                    default: ret = elem.Id; break;
                }

                // An empty key of any kind is logged as a warning and returned as an empty string
                // instead of null.
                if (!string.IsNullOrEmpty(ret)) {
                    return ret;
                }

                Log.DALVIREN.Warn($"AADFilter: ignoring element '{elem.Id}': key string empty. ({_Query})");
                return string.Empty;
            }

            /// <summary>
            /// Joins the non-empty values of the given properties with single spaces, and missing
            /// values leave no extra spaces.
            /// </summary>
            protected string getDisplay(MSGraphEntity elem, string[] keys)
            {
                string ret = string.Empty;

                foreach (string key in keys) {
                    var part = elem.GetPropertyAsString(key);
                    if (!string.IsNullOrEmpty(part)) {
                        ret += " " + part;
                    }
                }
                return ret.Trim();
            }

            /// <summary>
            /// Reads each tag's property value in tag order and passes the list to the combiner,
            /// which fills its format with them.
            /// </summary>
            protected string Combine(MSGraphEntity elem, CustomFormatCombiner Combiner)
            {
                string[] tags = Combiner.Tags;
                List<string> parts = new List<string>();
                foreach(var tag in tags) {
                    string value = elem.GetPropertyAsString(tag);
                    parts.Add(value);
                }
                return Combiner.Combine(parts);
            }
        }

        /// <summary>
        /// retrieve target from action (target of current requesting action)
        /// select target (user choice from freestyle action) or default action target
        /// </summary>
        static private TargetO365 _GetActionTarget(QueryAz query, QueryContext qc) {

            var action = qc.GetOriginatingAction() as ActionContext;
            // Without an originating action there is no target to resolve; the null result makes
            // the caller stop with "Target is missing."
            if (action == null) {
                Log.DALVIREN.WarnFormat("[{0}] Dynamic target: Action missing, using local target.", query);
                return null;
            }

            TargetItem target;

            if (action.SelectTarget) {

                // The target override from the query context is serialized to IDs and checked
                // against the action; an invalid selection gives null.
                target = ActionContext.ValidateSelectedTarget(action, IDList.ToSerializedIDs(qc.GetTargetOverride(), true));

                if (target == null) {
                    Log.DALVIREN.WarnFormat("[{0}] Dynamic target: Invalid selection '{1}', using local target.", query, qc.GetTargetOverride());
                }
            }
            else {

                target = action.MyTargets.FirstOrDefault();
                if (target == null) {
                    Log.DALVIREN.WarnFormat("[{0}] Dynamic target: Action target missing, using local target.", query);
                }
            }

            // A target that exists but is not an Office 365 target also yields null.
            if (target is TargetO365) {
                return target as TargetO365;
            }

            return null;
        }
    }
}
