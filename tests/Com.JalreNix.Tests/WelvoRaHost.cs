/*
 * Starts the WelvoRa service as a separate dotnet process against a fresh temp directory and gives
 * tests HTTP helpers to talk to it. The constructor's order matters: it picks a free port, writes
 * the JSON registry hive carrying that port and the data path, creates the script folder, saves
 * the entity configuration, and only then starts the process. Start polls until the service
 * answers any HTTP request. Meanwhile stdout and stderr are collected into one buffer under a
 * lock. Stop sends SIGTERM and caches the exit code, and Dispose stops the process and then
 * releases the HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;

namespace Com.JalreNix.Tests
{
    /// <summary>
    /// The backend service WelvoRa (033) run as a child process (its Startup is static: one host per process), with a
    /// settings folder made like an installation: its own stand-in home (registry hive HKLM\Software\JalreNix\Service,
    /// out of reach of the other tests' registry values),
    /// ProgramData with the script library and a configuration whose Administrators are alice, Operators bob.
    /// </summary>
    public sealed class WelvoRaHost : IDisposable
    {
        /// <summary>
        /// Each host gets its own temp directory, and Home, Data and ScriptMgr are all derived from
        /// it, so two hosts never share a registry file or data folder.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("jnwelvora").FullName;
        public string Home => Path.Combine(Dir, "stubs");
        public string Data => Path.Combine(Dir, "pd");
        public string ScriptMgr => Path.Combine(Data, "ScriptMgr");
        public readonly int Port;
        public const string Origin = "https://app.example.org";
        public string Url => "http://127.0.0.1:" + Port + "/JalreNix/";
        public Process Proc { get; private set; }
        public int? ExitCode;
        readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        readonly StringBuilder _out = new StringBuilder();

        public WelvoRaHost()
        {
            // Binding to port 0 makes the OS choose a free loopback port; the listener is stopped
            // at once so the service can bind that port itself.
            using (var l = new TcpListener(IPAddress.Loopback, 0)) { l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            // UseSSL is 0 because Url builds a plain http address, and ServerHost matches the
            // loopback address that Start and Url use.
            WriteRegistry(new Dictionary<string, object> { ["IPPort"] = Port, ["UseSSL"] = 0, ["ServerHost"] = "127.0.0.1", ["ProgramData"] = Data, ["CorsOrigins"] = Origin });
            Directory.CreateDirectory(ScriptMgr);
            WriteConfig(Path.Combine(Data, "Service", "Settings", "Repos", "scrEntities.xml"));
            Start();
        }

        /// <summary>The registry stand-in's hive file: {"k": subkeys, "v": {name: {"t": kind, "d": data}}}.</summary>
        void WriteRegistry(Dictionary<string, object> general)
        {
            // A key is an object with "k" for subkeys and "v" for values; either part defaults to
            // an empty object when omitted.
            JsonObject Node(JsonObject k = null, JsonObject v = null) => new JsonObject { ["k"] = k ?? new JsonObject(), ["v"] = v ?? new JsonObject() };
            var gv = new JsonObject();
            // Only int and string values are handled: an int becomes kind 4, and anything else is
            // cast to string as kind 1, so another type would throw InvalidCastException. For
            // example, IPPort 5000 becomes {"t":4,"d":5000}.
            foreach (var e in general) gv[e.Key] = e.Value is int i ? new JsonObject { ["t"] = 4, ["d"] = i } : new JsonObject { ["t"] = 1, ["d"] = (string)e.Value };
            var svc = new JsonObject { ["General"] = Node(v: gv) };
            // These sibling subkeys are created with no subkeys and no values.
            foreach (var s in new[] { "Logging", "STS", "Test", "StartDALVIREN" }) svc[s] = Node();
            // The nesting yields Software, then JalreNix, then Service, then General, under the
            // root of the hive.
            var root = Node(new JsonObject { ["Software"] = Node(new JsonObject { ["JalreNix"] = Node(new JsonObject { ["Service"] = Node(svc) }) }) });
            Directory.CreateDirectory(Path.Combine(Home, "registry"));
            File.WriteAllText(Path.Combine(Home, "registry", "HKEY_LOCAL_MACHINE.json"), root.ToJsonString());
        }

        /// <summary>The configuration an installation leaves (as DrataNex ADMINS does it) plus the built-in _DEV_ tag and the GlobalSettings singleton.</summary>
        static void WriteConfig(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var ctx = new EntityContext(Generated.Register());
            ConfigHelper.GrantDefaultAppConfigs(ctx, AppStrings.Company, AppStrings.ProductRaw, "JalreNixService", AppStrings.SchemaVersionMaj, AppStrings.SchemaVersionMin);
            ConfigHelper.GrantDefaultRoles(ctx);
            // The Administrators assignment is granted under a fixed well-known ID, while the
            // operators' assignment gets a freshly created entity.
            var admins = ctx.__GrantEntity<RoleAssignment>((long)WellKnownIDs.ID_ROLEASSIGN_ADMIN, out _);
            admins.DisplayName = "Administrators";
            admins.SetRole(WellKnownIDs.GetADMINRole(ctx));
            var ops = ctx.CreatePublishedEntity<RoleAssignment>();
            ops.DisplayName = "Ops";
            ops.SetRole(WellKnownIDs.GetOPERATORRole(ctx));
            // Each user gets a claim of type Name whose value is the user name, linked to a role
            // assignment: alice to the admin assignment, bob to the operator one.
            foreach (var (user, account) in new[] { ("alice", admins), ("bob", ops) })
            {
                var claim = ctx.CreatePublishedEntity<RoleClaim>();
                claim.DisplayName = user;
                claim.ClaimType = ClaimTypes.Name;
                claim.ClaimValue = user;
                claim.MyRoleAssignment = account;
            }
            ctx.__GrantEntity<TagItem>((long)WellKnownIDs.ID_TAG_DEV, out _).DisplayName = AppStrings.DEV_TAG_DISPLAYNAME;
            ctx.CreatePublishedEntity<GlobalSettings>().DisplayName = "GlobalSettings";
            EntityXMLHandler.SaveEntityXML(ctx, new EntityXMLFileStreamProvider(), path);
        }

        void Start()
        {
            // The assembly is run through dotnet with Dir as the working directory; both streams
            // are redirected so the handlers below can capture them.
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WelvoRa.dll"));
            psi.Environment["JALRENIX_STUBS_HOME"] = Home;
            // The directory stand-in (.ci/run sets these for the loopback slapd).
            foreach (var (k, v) in new[] { ("JALRENIX_LDAP_SERVER", "127.0.0.1:3890"), ("JALRENIX_LDAP_USER", "admin"), ("JALRENIX_LDAP_PASSWORD", "Admin#Pass1") })
                psi.Environment[k] = Environment.GetEnvironmentVariable(k) ?? v;
            Proc = Process.Start(psi);
            // The handlers run on pool threads, so they append under the same lock that Output
            // reads with; the null Data that marks end of stream appends an empty line.
            Proc.OutputDataReceived += (s, e) => { lock (_out) _out.AppendLine(e.Data); };
            Proc.ErrorDataReceived += (s, e) => { lock (_out) _out.AppendLine(e.Data); };
            Proc.BeginOutputReadLine();
            Proc.BeginErrorReadLine();
            // Any response, even an error status, counts as started; only connection failures
            // surface as AggregateException from .Result, and each one causes a 300 ms retry.
            var until = DateTime.UtcNow.AddSeconds(120);
            while (DateTime.UtcNow < until && !Proc.HasExited)
            {
                try { _http.GetAsync("http://127.0.0.1:" + Port + "/").Result.Dispose(); return; }
                catch (AggregateException) { Thread.Sleep(300); }
            }
            // The loop ends without returning if 120 seconds pass or the process exits; in that
            // case the whole process tree is killed and the captured output goes into the
            // exception.
            if (!Proc.HasExited) Proc.Kill(true);
            throw new Exception("WelvoRa did not start: " + Output);
        }

        public string Output { get { lock (_out) return _out.ToString(); } }
        public string Log => File.ReadAllText(Path.Combine(Data, "Service", "Local", "Log", "scr_log.log"));

        [DllImport("libc", SetLastError = true)] static extern int kill(int pid, int sig);

        /// <summary>SIGTERM: the Service Control Manager stand-in stops the service; returns its exit code.</summary>
        public int Stop()
        {
            if (ExitCode == null && Proc != null)
            {
                // Signal 15 is SIGTERM, which lets the service shut down itself rather than being
                // killed.
                kill(Proc.Id, 15);
                if (!Proc.WaitForExit(60000)) { Proc.Kill(true); throw new Exception("WelvoRa did not stop: " + Output); }
                // The parameterless WaitForExit also waits for the redirected output to be fully
                // read, so Output is complete after it.
                Proc.WaitForExit();
                ExitCode = Proc.ExitCode;
            }
            // Later calls return the cached code without signalling again; -1 means no process was
            // ever started.
            return ExitCode ?? -1;
        }

        public void Dispose()
        {
            Stop();
            _http.Dispose();
        }

        /// <summary>One request as a client makes it: Basic credentials (user:password or null), JSON body; status and body.</summary>
        public (HttpStatusCode Code, string Body) Send(HttpMethod method, string path, string user, object body = null)
        {
            using var req = new HttpRequestMessage(method, Url + path);
            // The user string is encoded exactly as given, so callers pass "user:password";
            // passing null sends no Authorization header at all.
            if (user != null) req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
            // A string body is sent verbatim as text/plain, while any other object is serialized
            // to JSON.
            if (body != null) req.Content = body is string s ? new StringContent(s, Encoding.UTF8, "text/plain") : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var rsp = _http.SendAsync(req).Result;
            return (rsp.StatusCode, rsp.Content.ReadAsStringAsync().Result);
        }

        /// <summary>A browser's CORS preflight (OPTIONS) from the origin.</summary>
        public HttpResponseMessage Preflight(string path, string origin)
        {
            // The response is returned undisposed, so the caller owns it.
            var req = new HttpRequestMessage(HttpMethod.Options, Url + path);
            req.Headers.Add("Origin", origin);
            req.Headers.Add("Access-Control-Request-Method", "GET");
            req.Headers.Add("Access-Control-Request-Headers", "authorization");
            return _http.SendAsync(req).Result;
        }

        /// <summary>The first entity of an OData reply (a "value" collection or a single entity).</summary>
        public static JsonNode First(string body)
        {
            var n = JsonNode.Parse(body);
            // {"value":[]} gives null, {"value":[x, ...]} gives x, and an object without "value"
            // is returned whole.
            return n["value"] is JsonArray a ? (a.Count > 0 ? a[0] : null) : n;
        }
    }
}
