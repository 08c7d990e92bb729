// Local stand-in for Microsoft Graph (v1.0 directory calls) and Azure Resource Graph, on HttpListener.
// Data: a directory file {"token": "...", "users": [...], "groups": [{..., "members": [ids]}], "resources": [...]}.
// Graph: GET {prefix}v1.0/users|groups[/{id}[/members|transitiveMembers|memberOf|transitiveMemberOf]],
//   POST {prefix}v1.0/directoryObjects/getByIds; $filter, $search, $orderby, $select, $top, $skiptoken paging.
// Resource Graph: POST {prefix}providers/Microsoft.ResourceGraph/resources (a Kusto subset, see Kql).
// Every request needs "Authorization: Bearer <token>" (the file's token, if it names one).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalreNix.Stubs.GraphServer
{
    public sealed class GraphStandIn : IDisposable
    {
        public const string DefaultPrefix = "http://127.0.0.1:5380/";
        private readonly HttpListener _Listener = new HttpListener();
        private readonly string _Token;
        private readonly List<JObject> _Users, _Groups, _Resources;

        public GraphStandIn(string directoryFile, string prefix = DefaultPrefix)
        {
            var data = JObject.Parse(File.ReadAllText(directoryFile));
            _Token = (string)data["token"];
            _Users = (data["users"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            _Groups = (data["groups"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            _Resources = (data["resources"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _Listener.Prefixes.Add(Prefix);
        }

        public string Prefix { get; }
        public TextWriter Log { get; set; }

        public void Start()
        {
            _Listener.Start();
            Task.Run(async () =>
            {
                while (_Listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _Listener.GetContextAsync(); } catch (Exception) { break; }
                    _ = Task.Run(() => _Serve(ctx));
                }
            });
        }

        public void Dispose() { try { _Listener.Stop(); _Listener.Close(); } catch (ObjectDisposedException) { } }

        private void _Serve(HttpListenerContext ctx)
        {
            int status = 200;
            JObject answer;
            try
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string auth = ctx.Request.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || (_Token != null && auth.Substring(7).Trim() != _Token))
                    throw new StandInError(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");
                string path = ctx.Request.Url.AbsolutePath.Substring(new Uri(Prefix).AbsolutePath.Length).Trim('/');
                string[] seg = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
                if (seg[0].Equals("v1.0", StringComparison.OrdinalIgnoreCase))
                    answer = _Graph(ctx.Request, seg.Skip(1).ToArray(), body);
                else if (path.Equals("providers/Microsoft.ResourceGraph/resources", StringComparison.OrdinalIgnoreCase) && ctx.Request.HttpMethod == "POST")
                    answer = _ResourceGraph(JObject.Parse(body));
                else
                    throw new StandInError(404, "Request_ResourceNotFound", "No such resource: " + path);
            }
            catch (Exception e)
            {
                var err = e as StandInError ?? new StandInError(400, "BadRequest", e.Message);
                status = err.Status;
                answer = new JObject { ["error"] = new JObject { ["code"] = err.Code, ["message"] = err.Message } };
            }
            Log?.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} -> {status}");
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        #region Graph
        private JObject _Graph(HttpListenerRequest req, string[] seg, string body)
        {
            string set = seg.Length > 0 ? seg[0].ToLowerInvariant() : "";
            if (set == "directoryobjects" && seg.Length == 2 && seg[1].Equals("getByIds", StringComparison.OrdinalIgnoreCase) && req.HttpMethod == "POST")
            {
                var q = JObject.Parse(body);
                var ids = (q["ids"] ?? new JArray()).Select(t => (string)t).ToList();
                var types = (q["types"] ?? new JArray()).Select(t => ((string)t).ToLowerInvariant()).ToList();
                var found = ids.Select(_Find).Where(o => o != null && (types.Count == 0 || types.Contains(_Kind(o))));
                return _Collection(req, "directoryObjects", found, true);
            }
            if (set != "users" && set != "groups")
                throw new StandInError(400, "BadRequest", "Resource not found for the segment '" + set + "'.");
            if (req.HttpMethod != "GET")
                throw new StandInError(405, "Request_BadRequest", "Method not allowed.");
            var all = set == "users" ? _Users : _Groups;
            if (seg.Length == 1)
                return _Collection(req, set, all, false);

            var obj = all.FirstOrDefault(o => _Is(o, "id", seg[1]) || _Is(o, "userPrincipalName", seg[1]))
                ?? throw new StandInError(404, "Request_ResourceNotFound", $"Resource '{seg[1]}' does not exist.");
            // Without $select, every stored property except members is returned, whereas Microsoft
            // Graph returns only a default subset of properties.
            if (seg.Length == 2)
                return _Shape(obj, false, req.QueryString["$select"]);

            string rel = seg[2].ToLowerInvariant();
            string id = (string)obj["id"];
            IEnumerable<JObject> result = rel switch
            {
                "members" when set == "groups" => _Members(id, false),
                "transitivemembers" when set == "groups" => _Members(id, true),
                "memberof" => _MemberOf(id, false),
                "transitivememberof" => _MemberOf(id, true),
                _ => throw new StandInError(400, "BadRequest", "Resource not found for the segment '" + seg[2] + "'.")
            };
            return _Collection(req, "directoryObjects", result, true);
        }

        private JObject _Find(string id) => _Users.Concat(_Groups).FirstOrDefault(o => _Is(o, "id", id));
        private string _Kind(JObject o) => _Groups.Contains(o) ? "group" : "user";
        private static bool _Is(JObject o, string prop, string value) => string.Equals((string)o[prop], value, StringComparison.OrdinalIgnoreCase);

        private IEnumerable<JObject> _Members(string groupId, bool transitive)
        {
            var seen = new List<JObject>();
            var todo = new Queue<string>(new[] { groupId });
            while (todo.Count > 0)
            {
                string id = todo.Dequeue();
                var group = _Groups.FirstOrDefault(g => _Is(g, "id", id));
                foreach (var member in (group?["members"] ?? new JArray()).Select(t => _Find((string)t)).Where(m => m != null && !seen.Contains(m)))
                {
                    seen.Add(member);
                    if (transitive && _Groups.Contains(member)) todo.Enqueue((string)member["id"]);
                }
            }
            return seen;
        }

        private IEnumerable<JObject> _MemberOf(string objectId, bool transitive)
        {
            var seen = new List<JObject>();
            var todo = new Queue<string>(new[] { objectId });
            while (todo.Count > 0)
            {
                string id = todo.Dequeue();
                foreach (var group in _Groups.Where(g => !seen.Contains(g) && (g["members"] ?? new JArray()).Any(m => string.Equals((string)m, id, StringComparison.OrdinalIgnoreCase))))
                {
                    seen.Add(group);
                    if (transitive) todo.Enqueue((string)group["id"]);
                }
            }
            return seen;
        }

        private JObject _Shape(JObject o, bool withType, string select)
        {
            var r = new JObject();
            if (withType) r["@odata.type"] = "#microsoft.graph." + _Kind(o);
            var names = string.IsNullOrEmpty(select) ? null : select.Split(',').Select(s => s.Trim()).ToList();
            foreach (var p in o.Properties().Where(p => p.Name != "members"))
                if (names == null || names.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                    r[p.Name] = p.Value.DeepClone();
            return r;
        }

        private JObject _Collection(HttpListenerRequest req, string context, IEnumerable<JObject> items, bool withType)
        {
            var q = req.QueryString;
            if (!string.IsNullOrEmpty(q["$filter"])) { var f = ODataFilter.Parse(q["$filter"]); items = items.Where(f); }
            // $search works here without the "ConsistencyLevel: eventual" header that Microsoft
            // Graph requires for $search on directory objects.
            if (!string.IsNullOrEmpty(q["$search"])) items = items.Where(ODataFilter.ParseSearch(q["$search"]));
            if (!string.IsNullOrEmpty(q["$orderby"])) items = ODataFilter.OrderBy(items, q["$orderby"]);
            var list = items.ToList();
            // $skiptoken is read as a plain row offset, for example 100 after a first page of 100
            // rows; in Microsoft Graph it is an opaque value carried by nextLink.
            int skip = int.TryParse(q["$skiptoken"], out int s) ? s : 0;
            int top = int.TryParse(q["$top"], out int t) ? Math.Clamp(t, 1, 999) : 100;
            var answer = new JObject
            {
                ["@odata.context"] = Prefix + "v1.0/$metadata#" + context,
                ["value"] = new JArray(list.Skip(skip).Take(top).Select(o => _Shape(o, withType, q["$select"])))
            };
            if (skip + top < list.Count)
            {
                var next = HttpUtility.ParseQueryString(req.Url.Query);
                next["$skiptoken"] = (skip + top).ToString();
                answer["@odata.nextLink"] = req.Url.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", next.AllKeys.Select(k => k + "=" + Uri.EscapeDataString(next[k])));
            }
            return answer;
        }
        #endregion

        #region Resource Graph
        private JObject _ResourceGraph(JObject request)
        {
            var subs = (request["subscriptions"] ?? new JArray()).Select(t => (string)t).ToList();
            var rows = _Resources.Where(r => subs.Count == 0 || subs.Contains((string)r["subscriptionId"], StringComparer.OrdinalIgnoreCase));
            var result = Kql.Run((string)request["query"] ?? "", rows, out List<string> columns);
            var options = request["options"] as JObject ?? new JObject();
            int skip = (int?)options["$skip"] ?? (int.TryParse((string)options["$skipToken"], out int st) ? st : 0);
            int top = Math.Clamp((int?)options["$top"] ?? 100, 1, 1000);
            var page = result.Skip(skip).Take(top).ToList();
            var answer = new JObject { ["totalRecords"] = result.Count, ["count"] = page.Count, ["resultTruncated"] = "false" };
            if (skip + top < result.Count) answer["$skipToken"] = (skip + top).ToString();
            if ((string)options["resultFormat"] == "objectArray")
                answer["data"] = new JArray(page.Select(r => new JObject(columns.Select(c => new JProperty(c, Kql.Get(r, c)?.DeepClone())))));
            else
                answer["data"] = new JObject
                {
                    ["columns"] = new JArray(columns.Select(c => new JObject { ["name"] = c, ["type"] = Kql.ColumnType(result, c) })),
                    ["rows"] = new JArray(page.Select(r => new JArray(columns.Select(c => Kql.Get(r, c)?.DeepClone() ?? JValue.CreateNull()))))
                };
            return answer;
        }
        #endregion
    }

    internal sealed class StandInError : Exception
    {
        public StandInError(int status, string code, string message) : base(message) { Status = status; Code = code; }
        public int Status { get; }
        public string Code { get; }
    }
}
