using System;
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

namespace Com.JalreNix.Tests
{
    /// <summary>
    /// The backend service WelvoRa (033) run as a child process (its Startup is static: one host per process), with a
    /// settings folder made like an installation: its own stand-in home (registry hive HKLM\Software\JalreNix\Service,
    /// out of reach of the other tests' registry values),
    /// ProgramData with the script library; installed as README says, alice Administrator, bob Operator.
    /// </summary>
    public sealed class WelvoRaHost : IDisposable
    {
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
            using (var l = new TcpListener(IPAddress.Loopback, 0)) { l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            Install(Home, Port, Data);
            Run(Home, "reg", "add", @"HKLM\Software\JalreNix\Service\General", "/v", "CorsOrigins", "/d", Origin, "/f");
            Directory.CreateDirectory(ScriptMgr);
            // The first start creates the configuration; the directory's Domain Admins (alice) become its Administrators.
            Start();
            Stop();
            Run(Home, "DrataNex", "ADMINS", "-XML", Path.Combine(Data, "Service", "Settings", "Repos", "scrEntities.xml"),
                "-SID", "S-1-5-21-1004336348-1177238915-682003330-512", "-Group", "Domain Admins", "-Scope", "Domain");
            Start();
            // bob: an Operators account, made through the API
            var ops = First(Send(HttpMethod.Post, "RoleAssignment/CreateAccount", "alice:Alice#Pass1", new { RoleID = WellKnownIDs.ID_ROLE_OPERATOR, DisplayName = "Ops", Scope = "ClaimsBased", Domain = "", ClaimName = "", ClaimValue = "", ClaimType = "", ActionIDs = "" }).Body);
            var claim = First(Send(HttpMethod.Post, "RoleClaim/CreateClaim", "alice:Alice#Pass1", new { DisplayName = "bob", RoleAssignmentID = (long)ops["ID"] }).Body);
            Send(HttpMethod.Patch, $"RoleClaim({(long)claim["ID"]})", "alice:Alice#Pass1", new { ClaimType = ClaimTypes.Name, ClaimValue = "bob" });
        }

        /// <summary>README's Install steps: the service's registry sections and General values (reg), its registration (installutil).</summary>
        internal static void Install(string home, int port, string data)
        {
            const string key = @"HKLM\Software\JalreNix\Service\";
            foreach (var s in new[] { "General", "Logging", "STS", "Test", "StartDALVIREN" }) Run(home, "reg", "add", key + s, "/f");
            foreach (var (name, type, value) in new[] { ("IPPort", "REG_DWORD", port.ToString()), ("ServerHost", "REG_SZ", "127.0.0.1"), ("UseSSL", "REG_DWORD", "0"), ("ProgramData", "REG_SZ", data), ("SRXUseCore", "REG_DWORD", "1") })
                Run(home, "reg", "add", key + "General", "/v", name, "/t", type, "/d", value, "/f");
            Run(home, "installutil", Path.Combine(AppContext.BaseDirectory, "WelvoRa.dll"));
        }

        /// <summary>Runs a program built beside the tests with the stand-ins' home; it must succeed.</summary>
        static void Run(string home, string program, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["JALRENIX_STUBS_HOME"] = home;
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd() + err.Result;
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception(program + " " + string.Join(" ", args) + ": " + output);
        }

        void Start()
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WelvoRa.dll"));
            psi.Environment["JALRENIX_STUBS_HOME"] = Home;
            // The directory stand-in (.ci/run sets these for the loopback slapd).
            foreach (var (k, v) in new[] { ("JALRENIX_LDAP_SERVER", "127.0.0.1:3890"), ("JALRENIX_LDAP_USER", "admin"), ("JALRENIX_LDAP_PASSWORD", "Admin#Pass1") })
                psi.Environment[k] = Environment.GetEnvironmentVariable(k) ?? v;
            ExitCode = null;
            Proc = Process.Start(psi);
            Proc.OutputDataReceived += (s, e) => { lock (_out) _out.AppendLine(e.Data); };
            Proc.ErrorDataReceived += (s, e) => { lock (_out) _out.AppendLine(e.Data); };
            Proc.BeginOutputReadLine();
            Proc.BeginErrorReadLine();
            var until = DateTime.UtcNow.AddSeconds(120);
            while (DateTime.UtcNow < until && !Proc.HasExited)
            {
                try { _http.GetAsync("http://127.0.0.1:" + Port + "/").Result.Dispose(); return; }
                catch (AggregateException) { Thread.Sleep(300); }
            }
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
                kill(Proc.Id, 15);
                if (!Proc.WaitForExit(60000)) { Proc.Kill(true); throw new Exception("WelvoRa did not stop: " + Output); }
                Proc.WaitForExit();
                ExitCode = Proc.ExitCode;
            }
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
            if (user != null) req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
            if (body != null) req.Content = body is string s ? new StringContent(s, Encoding.UTF8, "text/plain") : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var rsp = _http.SendAsync(req).Result;
            return (rsp.StatusCode, rsp.Content.ReadAsStringAsync().Result);
        }

        /// <summary>A browser's CORS preflight (OPTIONS) from the origin.</summary>
        public HttpResponseMessage Preflight(string path, string origin)
        {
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
            return n["value"] is JsonArray a ? (a.Count > 0 ? a[0] : null) : n;
        }
    }
}
