/*
 * Hosts the product's OData Web API on OWIN and wires each request through logging, performance
 * counters, CORS, authentication and a chain of global filters. Initialize must be called first:
 * it stores settings, services and STS options in static fields that every later step reads. Each
 * OpenHost call appends its port and bumps the instance counter; instance 0 is started directly
 * with WebApp.Start, later instances go through an STSWorkerTask. Configuration then builds the
 * pipeline for the instance current at that moment. For Basic authentication, ValidationFunction
 * checks credentials locally or against a domain and turns the result into claims through _Result.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Cors;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Http.Tracing;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.DirectoryServices;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using Microsoft.OData.Edm;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.Security.ActiveDirectory;
using Microsoft.Owin.Security.Jwt;
using Microsoft.Owin.Security.OAuth;
using Owin;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// Configure JalreNix OData Web Services using OWIN participation.
    /// Owin startup configuration.
    /// </summary>
    public class Startup
    {
        // ======== PRIVATE VARIABLES ==========
        private static List<int> _ports;
        private static string _route = string.Empty;
        private static bool _debugmode = false;
        /// <summary>
        /// Set by Initialize; when true, Configuration adds the SlaveModeFilter to the global
        /// filters.
        /// </summary>
        private static bool _isSlaveMode;
        private static IBLServices _eHandler = null;
        private static AppEnv _settings = null;
        private static STSOptions _options = null;
        private static ServiceEventLogger _logger = null;
        /// <summary>
        /// Starts at -1 so that the first OpenHost call yields instance 0; every further call
        /// yields 1, 2 and so on.
        /// </summary>
        private static int _instance = -1;
        private readonly Type valuesControllerType = typeof(PSScriptController);

        // ======== PRIVATE STATICS CLASS DEFS ==========
        private static AverageEMA _RspSizeAvg = new AverageEMA(0.3);
        /// <summary>
        /// Shared by all hosts and all requests, so the average and maximum counters reflect
        /// traffic over every open port together.
        /// </summary>
        private static AverageEMA _RspTimeAvg = new AverageEMA(0.3);
        private static MaxCounter _RspSizeMax = new MaxCounter();
        private static MaxCounter _RspTimeMax = new MaxCounter();

        // ======== BASIC AUTH / DOMAIN ADMIN ==========
        private static bool _UseMachine = false;
        /// <summary>
        /// These statics are written by _ConfigureWIN whenever a host uses Basic authentication and
        /// read later by ValidationFunction, so the last configured host's options apply to all
        /// Basic logons.
        /// </summary>
        private static bool _BasicNoAuth = false;
        private static STSOptions _STS = null;
        private const int BasicPrevious = 0;        // Local validation of the credentials
        private const int BasicFastCred = 1;        // Domain validation, user name kept as given
        private const int BasicDomainlessREM = 2;   // User current remote operation identity and open new domain connection - DEADLOCKY
        private const int BasicDomainlessCTX = 3;   // Switch to chosen username and Dispose and switch back to remote operation identity

        // ======== EDM MODEL =========
        private static IEdmModel _model = null;

        // ======== CORS SETTINGS =========
        private static long __PREFLIGHT_MAXAGE__ = 600; // seconds, = 10minutes = 600
        /// <summary>
        /// Always merged with the configured origins; the "null" entry is routed to a separate,
        /// credential-free policy in RegisterOwinCors.
        /// </summary>
        private static string __LOCAL_ORIGINS__ = "null, http://localhost, https://localhost";

        // ======== PRIVATE "METHODS" =========
        private static int _getInstance(int port)
        {
            // Maps a listening port back to its instance by its position in _ports, which OpenHost
            // fills in opening order; e.g. ports [55802, 55803] give 55803 the instance 1.
            for (int i = 0; i < _ports.Count; i++)
            {
                if (_ports[i] == port)
                    return i;
            }

            Log.WebAPI.DbgAssertFormat("???Port {0} is not a valid open OWIN pipeline port", port);
            return -1;
        }

        private static bool _isSTSStartup()
        {
            // Reads the instance counter at the moment of the call, so Configuration must run
            // inside the OpenHost call that bumped it.
            return _instance > 0; // instance 0 is the client, instance 1n are the slaves used for client logon
        }

        // ------------------------------------------------------------------------
        // Public API:
        //

        /// <summary>
        /// Initialize the OWIN host using OData WebAPI support.
        /// Call this void before opening the OWIN host.
        /// </summary>
        /// <param name="eHandler">The service instance.</param>
	    /// <param name="settings">The application settings instance</param>
        /// --------------------------------
        /// New in V5.8
        /// <param name="route">The Route is the URL.
        /// Example "http://localhost:55802/jalrenixapi".
        /// </param>
        /// <param name="opt">The STSOption instance passed by SRCH.</param>
        /// <param name="isSlave">Slave mode or not.</param>
        /// <param name="eventlogger"></param>
        /// <param name="debugmode"></param>
        public static void Initialize(AppEnv settings, IBLServices eHandler, string route, STSOptions opt, bool isSlave, ServiceEventLogger eventlogger = null, bool debugmode = false)
        {
            // The assertions only report; the values are stored even when null, and later steps
            // dereference them.
            Log.OData.DbgAssert(eHandler != null, "Invalid NULL IBLServices instance");
            Log.OData.DbgAssert(settings != null, "Invalid NULL AppEnv instance");

            _settings = settings;
            _eHandler = eHandler;
            _route = route;
            _options = opt;
            _logger = eventlogger;
            _debugmode = debugmode;
            // Creates a fresh port list, so calling Initialize again forgets the ports of hosts
            // already opened.
            _ports = new List<int>();
            _isSlaveMode = isSlave;
        }

        /// <summary>
        /// Open the owin host for the specified URL.
        /// </summary>
        /// <param name="workerFactory"></param>
        /// <param name="port"></param>
        /// <param name="url">The URL that must have a trailing /</param>
        /// <returns>The host handle which requires DIsposal later</returns>
        public static IDisposable OpenHost(WorkerFactory workerFactory, int port, string url)
        {
            Log.OData.DebugFormat("Start listening on {0}...", url);

            // The port is added and the instance counter bumped before the start, so Configuration
            // and the request middleware already see this instance.
            _ports.Add(port);
            _instance++;
            // The retry interval is only used by STS instances; e.g. 5 seconds become 5000 ms.
            int msInterval = 1000 * _options.RetryIntervalSeconds;
            try
            {
                var options = new StartOptions(url)
                {
                    Port = port
                };

                return _isSTSStartup() ? _OpenHost(workerFactory, msInterval, options, url)
                                       : _OpenHost(options, url);
            }
            catch (Exception e)
            {
                string text = _isSTSStartup() ? string.Format("Failed to start STS WebAPI - STS logon will not work! (on URL '{0}')", url)
                                              : string.Format("Failed to start WebAPI on URL '{0}'", url);

                Log.OData.Error(e, text + " Throwing...");
                // The original exception is kept as inner exception; the port and instance count
                // stay bumped even when the start fails.
                throw new Exception(text, e);
            }
        }

        public static bool Connected(IDisposable host)
        {
            // A worker task reports its own connection state; any other host counts as connected
            // when it is not null.
            return (host as STSWorkerTask)?.Connected ?? host != null;
        }

        private static IDisposable _OpenHost(StartOptions options, string url)
        {
            return WebApp.Start<Startup>(options);
        }

        private static IDisposable _OpenHost(WorkerFactory workerFactory, int msInterval, StartOptions options, string url)
        {
            STSWorkerTask worker = new STSWorkerTask(_options, options, url, _logger);
            // Returns the worker without waiting, so the STS host may still be connecting;
            // Connected tells whether it is up.
            worker.Start(workerFactory, msInterval);

            return worker;
        }

        internal static void PerfMon_Event(int statusCode, TimeSpan responseTime, int responseSizeKB)
        {
            // Feeds one finished request into the performance counters; called by the request
            // middleware after the rest of the pipeline has answered.
            var o = PerfMon.ValvaNex;

            o.RequestCount.Inc();
            o.RequestRate.Inc();

            bool denied = false, failed = false;
            // 401 and 403 count only as denied; every other status of 300 or above, including
            // redirects and 404, counts as failed, and e.g. 200 counts as neither.
            if (statusCode == 401 || statusCode == 403)
            {
                o.DeniedRequestCount.Inc();
                denied = true;
            }
            else if (statusCode >= 300)
            {
                o.FailedRequestCount.Inc();
                failed = true;
            }

            // Denied requests %
            o.DeniedRequestsPerc.Inc(denied);

            // Failed Requests %
            o.FailedRequestsPerc.Inc(failed);

            // Response Time
            int rspMS = (int)responseTime.TotalMilliseconds;
            o.ResponseTime.Set(rspMS);

            // Response Time Max
            int rspMaxMS = _RspTimeMax.AddValue(rspMS);
            // The max and average helpers keep their state in the static fields, so each call
            // folds this value into the running figures before publishing them.
            o.ResponseTimeMax.Set(rspMaxMS);

            // Response Time Avg
            int rspAvgMS = _RspTimeAvg.AddValue(rspMS);
            o.ResponseTimeAvg.Set(rspAvgMS);

            // Response Size
            o.ResponseSize.Set(responseSizeKB);

            // Response Size Max
            int rspMaxKB = _RspSizeMax.AddValue(responseSizeKB);
            o.ResponseSizeMax.Set(rspMaxKB);

            // Response Size Avg
            int rspAvgKB = _RspSizeAvg.AddValue(responseSizeKB);
            o.ResponseSizeAvg.Set(rspAvgKB);
        }

        /// <summary>
        /// OWIN App startup. Configuration callback from OWIN.
        /// </summary>
        /// <param name="appBuilder"></param>
        public void Configuration(IAppBuilder appBuilder)
        {
            HttpConfiguration config = new HttpConfiguration();
            bool isSTS = _isSTSStartup();

            Log.OData.DbgAssert(_eHandler != null, "Invalid NULL IBLServices instance during WebApp.Start");

            // Outermost middleware: logs the incoming request, runs the rest of the pipeline
            // inside the active-request counters, then logs the answer and records it in the
            // performance counters.
            appBuilder.Use(async (Context, next) =>
            {
                // INITIAL SETUP
                // Get Client rel. URL and instance id
                var url = Context.Request.Uri;
                String path = url.ToString().TruncateUrl(_route);
                var start = new ASRuntime();

                int instanceID = _getInstance(Context.Request.LocalPort ?? 0);
                // The instance number becomes a prefix of '#' signs in the log, e.g. instance 2
                // logs as "##" before the source, instance 0 has none.
                var strInstance = new string('#', instanceID);

                var source = strInstance + OwinHelper.GetRequestSource(Context.Request);
                // Every OPTIONS request is treated as a CORS preflight; its owner is taken from
                // the Origin header rather than from the authenticated user.
                bool isCORS = Context.Request.Method.Equals("OPTIONS",
                                          StringComparison.OrdinalIgnoreCase);

                var ownerDetails = "";
                string corsUri = "";
                if (isCORS)
                {
                    if (Context.Request.Headers != null && Context.Request.Headers.ContainsKey("Origin"))
                    {
                        corsUri = Context.Request.Headers["Origin"];
                        ownerDetails = "CORS preflight Origin: " + corsUri;
                    }
                }
                else
                {
                    ownerDetails = OwinHelper.GetRequestOwnerDisplayString(Context.Request);
                }

                String headerString = string.Empty;
                // AppStats calls log their User-Agent; POST calls log their content length and
                // type, with "0" when the header is missing.
                if (path.Trim().EndsWith("AppStats", StringComparison.OrdinalIgnoreCase))
                {
                    headerString = Context.Request.Headers.ContainsKey("User-Agent") ? Context.Request.Headers.GetValues("User-Agent").FirstOrDefault() : string.Empty;
                }
                else if ("POST".Equals(Context.Request.Method, StringComparison.OrdinalIgnoreCase))
                {
                    string len = Context.Request.Headers.ContainsKey("Content-Length") ? Context.Request.Headers.GetValues("Content-Length").FirstOrDefault() : "0";
                    headerString = string.Format("{0} Bytes {1}", len, Context.Request.ContentType);
                }
                
                // Request data in
                string reqDataIn = string.Format("{0} -> {1} {2} ({3}) {4}",
                                  source,
                                  Context.Request.Method,
                                  path,
                                  ownerDetails,
                                  headerString);

                Log.OData.Debug(reqDataIn);
                // Both this middleware and the slave filter switch the shared runtime feedback
                // target, so every use is under the same lock.
                lock (RuntimeFeedback._LOCKOBJ_)
                {
                    using (new RuntimeLogSwitcher(Log.OData))
                    {
                        // Create Success event in AppLog - access under lock for extra safety, but does not seem to be needed..?
                        RuntimeFeedback.SuccessEvent(reqDataIn); // -> Log.OData
                    }
                }

                // OWIN CALL
                // ----
                using (new PerfmonResourceHelper(
                            PerfMon.ValvaNex.ActiveRequests,
                            PerfMon.ValvaNex.ActiveRequestTimeAvg))
                {
                    // The using block keeps the active-request counters covering exactly the time
                    // the inner pipeline takes.
                    await next();
                }
                // ----

                // PER REQUEST PROCESSING
                int respKB = (int) ((Context.Response.ContentLength ?? 0).RoundToKByte());
                // A missing Content-Length counts as 0 KB; the elapsed time is measured from the
                // start of this middleware.
                PerfMon_Event(Context.Response.StatusCode, start.Elapsed, respKB);

                // Any status of 300 or above is logged as an error event, matching the failed and
                // denied counts in PerfMon_Event.
                bool isError = Context.Response.StatusCode >= 300;

                // Request data out
                var responsePhrase = "";
                if (Context.Response.ReasonPhrase != null)
                    responsePhrase = Context.Response.ReasonPhrase;

                // For preflights the reason phrase is replaced, so the log shows whether the
                // Origin passed the CORS policy.
                if (isCORS)
                {
                    if (isError)
                        responsePhrase = string.Format("CORS preflight: Origin rejected ({0} {1})", Context.Response.StatusCode, responsePhrase);
                    else
                        responsePhrase = "CORS preflight: Origin accepted";
                }

                string reqDataOut = string.Format("{0} <- {1} {2} ({3}KB, {4}ms)",
                                   source,
                                   Context.Response.StatusCode,
                                   responsePhrase,
                                   respKB, (int)start.Elapsed.TotalMilliseconds);

                // Log execution time
                Log.OData.Debug(reqDataOut);

                lock (RuntimeFeedback._LOCKOBJ_)
                {
                    using (new RuntimeLogSwitcher(Log.OData))
                    {

                        if (isError)
                        {
                            // Create Error event
                            RuntimeFeedback.ErrorEvent(reqDataOut); // -> Log.OData

                            // Audit log CORS rejections.
                            // This happens when the Origin header in an AJAX request is not in the list of accepted origins.
                            if (isCORS && _logger != null)
                                _logger.WWebAPIRejected(responsePhrase + " - Origin: " + corsUri, corsUri, null);
                        }
                        else
                        {
                            // Create Success event
                            RuntimeFeedback.SuccessEvent(reqDataOut); // -> Log.OData
                        }
                    }
                }
            });

            // Allow-Origin:
            RegisterOwinCors(appBuilder, _settings, _debugmode);

            // Only STS instances can use token authentication; the primary instance always gets
            // Windows or Basic authentication.
            ConfigureAuth(appBuilder, _options, isSTS);

            // ======== FILTER BOOTSTRAP ========
            if (!isSTS && _options.P1LocalOnly
                ||
                 isSTS && _options.LocalOnly)
            {
                // The primary instance checks P1LocalOnly and the STS instances check LocalOnly;
                // the && parts bind before the ||.
                config.Filters.Add(new LocalOnlyFilter(_options, _route, _logger)); // BLOCKS REQUESTS NOT FROM LOCALHOST IF CONFIG'ED LocalOnly == TRUE
            }

            if (_isSlaveMode)
            {
                // Registered before the authentication and role filters, so slave-mode rejections
                // do not depend on them.
                config.Filters.Add(new SlaveModeFilter(_options, _route, _logger));
            }

            // Authentication AND applicationToken claims injection
            config.Filters.Add(new AuthNFilter(_options, _route, _logger));

            // API Authorization for Roles
            config.Filters.Add(new DALVIRENAuthorizeAttribute(_eHandler, _options, _route));

            // License VALIDATION
            config.Filters.Add(new UserLicenseFilter(_eHandler, _options, _logger));

            // GLOBAL handling of certain uncaught exceptions
            config.Filters.Add(new ControllerExceptionFilter());

            // ModelState checking and error handling
            config.Filters.Add(new InvalidModelFilter());

            // CACHE-CONTROL
            config.MessageHandlers.Add(new NoCacheMessageHandler());

            // Must run before UseWebApi, which binds this configuration to the pipeline.
            WebApiConfigRegister(config, _eHandler, _route, _settings, _debugmode);

            // Binds JalreNix WebAPI controllers to owin framework
            appBuilder.UseWebApi(config);

            // Start the stopwatch, service process handler is ready to serve
            if (!isSTS)
            {
                // Only the primary instance starts the restart stopwatch, so opening STS hosts
                // does not reset it.
                PerfMon.ValvaNex.ServiceLastRestart.Start();
            }
        }

        /// <summary>
        /// Configure the authentication middleware: ADFS, Azure AD (ADAL or MSAL)
        /// bearer tokens for the STS instances, otherwise Windows authentication.
        /// </summary>
        /// <param name="app"></param>
        private static void ConfigureAuth(IAppBuilder app, STSOptions options, bool secondary)
        {
            // Checked in order ADFS, ADAL, MSAL; the first matching scheme is used, and a
            // secondary host matching none falls back to Windows or Basic.
            if (secondary && options.IsADFSAuth())
                _ConfigureADFS(app, options);
            else
                if (secondary && options.IsAzureADALAuth())
                _ConfigureADAL(app, options);
            else
                if (secondary && options.IsAzureMSALAuth())
                _ConfigureMSAL(app, options);
            else
                _ConfigureWIN(app, options, secondary);
        }

        /// <summary>
        /// Enable HTTP Windows integrated authentication.
        /// </summary>
        /// <param name="app"></param>
        private static void _ConfigureWIN(IAppBuilder app, STSOptions options, bool secondary)
        {
            // Primary - NO BasicAuth; where Windows integrated authentication is not available (off Windows) both hosts take Basic
            bool WINX = secondary ? options.IsWINBasicAuth() || !OperatingSystem.IsWindows() : !OperatingSystem.IsWindows();

            // When the host runs on HttpListener, the scheme is chosen per request.
            var listener = (HttpListener) app.Properties["System.Net.HttpListener"];
            if (listener != null)
            {
                listener.AuthenticationSchemeSelectorDelegate = request =>
                {
                    // Preflights carry no credentials, so OPTIONS is always anonymous; with Basic
                    // enabled the listener stays anonymous and the Basic middleware below does the
                    // checking.
                    if (string.Compare(request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase) == 0)
                        return AuthenticationSchemes.Anonymous;
                    else
                        return WINX ? AuthenticationSchemes.Anonymous 
                                    : AuthenticationSchemes.IntegratedWindowsAuthentication;
                };
            }
            if (WINX)
            {
                string Realm = AppStrings.ProductRaw;
                // These values are stored in statics because ValidationFunction is a static
                // callback with no access to the options.
                _UseMachine = options.BasicLocalAccounts;
                _BasicNoAuth = options.BasicNoAuth;

                _STS = options;

                // Active mode makes the middleware authenticate every request by itself;
                // ValidationFunction returns the claims or null.
                var basicAuthOptions = new IdentityModel.Owin.BasicAuthentication.BasicAuthenticationOptions(Realm, ValidationFunction);
                basicAuthOptions.AuthenticationMode = Microsoft.Owin.Security.AuthenticationMode.Active;
                app.Use<IdentityModel.Owin.BasicAuthentication.BasicAuthenticationMiddleware>(basicAuthOptions);
            }
        }

        internal static string BasicAuthLastError
        {
            get;
            private set;
        }

        private static string _Domain 
        {
            get { return _STS == null ? "" : _STS.BasicDomain; }
        }

        private static string _DomUsr
        {
            get { return _STS == null ? "" : _STS.BasicDomUsr; }
        }

        private static string _DomPwd
        {
            get { return _STS == null ? "" : _STS.BasicDomPwd; }
        }

        private static int _DomMode
        {
            // Without stored options the mode defaults to BasicFastCred, i.e. domain validation
            // with the user name kept as given.
            get { return _STS == null ? BasicFastCred : _STS.BasicDomainless; }
        }

        private static Task<IEnumerable<System.Security.Claims.Claim>>
                 ValidationFunction(string id, string secret)
        {
            // Validates Basic credentials: local or BasicPrevious mode uses Services.ValidateUser;
            // otherwise the user is checked in a domain, and the result becomes a claim list
            // through _Result.
            string winId = StrHelper.GetTrimmed(id, "");
            string username = winId;
            // An empty or blank user, or an empty password, fails at once without touching any
            // account store.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(winId) || string.IsNullOrEmpty(secret))
                return Task.FromResult(_Result(id, "Cannot validate empty BasicAuth user/pwd!"));

            int mode = _DomMode;
            var parts = StrHelper.GetWinUserDomain(id); // parts[0] = user, parts[1] = domain
            string udomain = parts[1];

            string error = "";
            IEnumerable<string> groups = null;

            // A local check is used for every user when BasicLocalAccounts is set, or when the
            // given domain equals this machine's name.
            bool local = _UseMachine || udomain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            // In this branch username stays the trimmed id and no group claims are gathered.
            if (local || mode == BasicPrevious)
            {
                if (!Services.ValidateUser(id, secret, local))
                    error = string.Format("Invalid {0} BasicAuth username '{1}' or password ({2})!",
                        local ? "local" : "domain", id, secret.Length);
            }
            else
            {
                // Validate user /domain setting
                string userid = winId;
                string domain = _Domain;

                if (userid.Contains("\\") && mode != BasicFastCred)
                {
                    userid = parts[0];
                    if (mode == BasicDomainlessCTX && !string.IsNullOrEmpty(udomain))
                        domain = udomain;
                }

                // With BasicNoAuth the error stays empty, so any non-empty user and password are
                // accepted.
                if (_BasicNoAuth)
                {
                    Log.WebAPI.Warn("Basic Auth validation disabled.");
                }
                else
                    if (string.IsNullOrEmpty(domain))
                {
                    // With no domain at all, the user is validated without a domain or service
                    // account.
                    error = Services.ValidateDomainUser(userid, secret, null, null, null);
                }
                else
                {
                    // A configured service account, when given, is used with its password to reach
                    // the domain; otherwise only the domain is passed.
                    string optusr = _DomUsr;
                    string optpwd = null;
                    if (!string.IsNullOrEmpty(optusr))
                    {
                        Log.WebAPI.InfoFormat("BasicAuth validation in domain '{0}' as user '{1}'...", domain, optusr);
                        optpwd = _DomPwd;
                    }
                    else
                        Log.WebAPI.InfoFormat("BasicAuth validation in domain '{0}'...", domain);

                    error = Services.ValidateDomainUser(userid, secret, domain, optusr, optpwd);
                }

                // off Windows Basic stands in for integrated authentication: the user's group SIDs as it would claim them
                if (string.IsNullOrEmpty(error) && !OperatingSystem.IsWindows())
                    groups = ADDomain.GetDomain(domain, null).GetUser(userid).GetGroups(null).Keys;

                // An empty user domain falls back to the configured one; otherwise the domain is
                // cut with GetPrefix at '.'.
                if (string.IsNullOrEmpty(udomain))
                    udomain = _Domain;
                else
                    udomain = StrHelper.GetPrefix(udomain, '.');

                // The logon name is built from the lower-cased user part and the upper-cased
                // domain, so the same account yields the same name however it was typed.
                username = StrHelper.GetWinLogonName(parts[0].ToLowerInvariant(), udomain.ToUpperInvariant());
            }

            // groups stays null unless domain validation succeeded off Windows.
            return Task.FromResult(_Result(id, error, username, groups));
        }

        static IEnumerable<System.Security.Claims.Claim> _Result(string id, string error, string name = "", IEnumerable<string> groups = null)
        {
            // An empty error means success; any text means failure.
            if (string.IsNullOrEmpty(error))
            {
                List<System.Security.Claims.Claim> claims = new List<System.Security.Claims.Claim>();

                // Needed to pass STSService HasClaim() filter!
                claims.Add(new System.Security.Claims.Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", 
                           !string.IsNullOrEmpty(name) ? name : id));
                
                // Pass also pure win id to STSService - where it is needed
                if (!string.IsNullOrEmpty(name))
                    claims.Add(new System.Security.Claims.Claim(AppStrings.WebSvcConnectorClaim, name));

                // The connector claim is added for the raw id as well, so a successful domain
                // logon carries it twice: once as the built name, once as given.
                claims.Add(new System.Security.Claims.Claim(AppStrings.WebSvcConnectorClaim, id));
                // Each group SID becomes its own claim; with null groups none is added.
                foreach (var sid in groups ?? Enumerable.Empty<string>())
                    claims.Add(new System.Security.Claims.Claim(AppStrings.RBAC.CLAIMTYPE_WINGROUP, sid));

                // ApplicationIdentification for WebSvcs is hardcoded as of now
                claims.Add(new System.Security.Claims.Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
                           "WebServiceConnector"));

                Log.WebAPI.InfoFormat("{0} claims created for BasicAuth user '{1}' ('{2}').", claims.Count, name, id);
                return claims;
            }
            else
            {
                Log.WebAPI.Warn(error);
                BasicAuthLastError = error;

                // Failure gives null instead of a claim list, with the error kept in
                // BasicAuthLastError for later reporting.
                return null;
            }
        }

        private static void _ConfigureADFS(IAppBuilder app, STSOptions options)
        {
            var opt = new ActiveDirectoryFederationServicesBearerAuthenticationOptions();

            opt.MetadataEndpoint = options.ADFSMetadata;

            // Validation parameters are created only when the options have none; audience and
            // issuer are set only when configured, leaving the defaults otherwise.
            var tv = opt.TokenValidationParameters;
            if (tv == null)
            {
                tv = new TokenValidationParameters();
            }
            if (!string.IsNullOrEmpty(options.ADFSAudience))
            {
                tv.ValidAudience = options.ADFSAudience;
            }
            if (!string.IsNullOrEmpty(options.ADFSIssuer))
            {
                tv.ValidIssuer = options.ADFSIssuer;
            }
            opt.TokenValidationParameters = tv;

            app.UseActiveDirectoryFederationServicesBearerAuthentication(opt);
        }

        private static void _ConfigureADAL(IAppBuilder app, STSOptions options)
        {
            var opt = new WindowsAzureActiveDirectoryBearerAuthenticationOptions();

            // The tenant is set unconditionally; only the audience is optional here.
            opt.Tenant = options.AADTenant;

            var tv = opt.TokenValidationParameters;
            if (tv == null)
            {
                tv = new TokenValidationParameters();
            }
            if (!string.IsNullOrEmpty(options.AADAudience))
            {
                tv.ValidAudience = options.AADAudience;
            }
            opt.TokenValidationParameters = tv;

            app.UseWindowsAzureActiveDirectoryBearerAuthentication(opt);
        }

        private static void _ConfigureMSAL(IAppBuilder app, STSOptions options)
        {
            // Blank settings are trimmed to empty strings, so a whitespace tenant counts as no
            // tenant.
            string aud = StrHelper.GetTrimmed(options.AADAudience, "");
            string tenant = StrHelper.GetTrimmed(options.AADTenant, "");
            bool tvalid = !string.IsNullOrEmpty(tenant);

            // Without a tenant the common metadata is used and the issuer check is switched off,
            // since the issuer depends on the tenant.
            string sMetaData = tvalid
                               ? string.Format("https://login.microsoftonline.com/{0}/v2.0/.well-known/openid-configuration", tenant)
                               : "https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration";

            // V2: https://login.microsoftonline.com/<tenant-id>/v2.0
            // V1: https://sts.windows.net/<tenant-id>
            string sIssuer = tvalid 
                            ? string.Format("https://sts.windows.net/{0}/", tenant)
                            : "";

            var tokenValidationParameters = new TokenValidationParameters
                                            {
                                                ValidAudience = aud,
                                                ValidateIssuer = tvalid,
                                                ValidIssuer = sIssuer
                                            };

            // Signing keys come from the OpenID metadata above and are passed to the JWT format
            // together with the validation rules.
            var issuerProvider = new OpenIdConnectCachingSecurityTokenProvider(sMetaData);
            var oauthBearerAuthenticationOptions = new OAuthBearerAuthenticationOptions
                                                   {
                                                       AccessTokenFormat = new JwtFormat(tokenValidationParameters, issuerProvider)
                                                   };

            app.UseOAuthBearerAuthentication(oauthBearerAuthenticationOptions);
        }

        private static IEdmModel _createModel(ISchemaRegistry modelSchemaRegistry, HttpConfiguration config)
        {
            // create new model
            ODataConventionModelBuilder modelBuilder;

            // The builder is created with or without the HTTP configuration; WebApiConfigRegister
            // calls it without one.
            if (config == null)
                modelBuilder = new ODataConventionModelBuilder();
            else
                modelBuilder = new ODataConventionModelBuilder(config);

            Supporter.RegisterModel(modelBuilder);
            ODataHelper.RegisterODataActions(modelBuilder, modelSchemaRegistry);

            // set the callback --> is called when the model is built
            modelBuilder.OnModelCreating = ModelBuilderCallback;

            // GetEdmModel runs the OnModelCreating callback, so internal properties are filtered
            // during this call.
            return modelBuilder.GetEdmModel();

        }

        private static IEdmModel _getEdmModel(ISchemaRegistry modelSchemaRegistry, HttpConfiguration config = null)
        {
            // The model is built once and cached statically; later hosts reuse it and their schema
            // registry and config are ignored.
            if (_model == null)
            {
                _model = _createModel(modelSchemaRegistry, config);
            }

            return _model;
        }

        /// <summary>
        /// Filters the internal properties out of the model while it is created.
        /// </summary>
        /// <param name="modelBuilder"></param>
        public static void ModelBuilderCallback(ODataConventionModelBuilder modelBuilder)
        {
            // Need to add the annotations filtering AFTER having registered the model, otherwise GetEdmModel kills it....
            int filtered = WebApiHelper.FilterInternalProperties(modelBuilder, _eHandler.CfgModel);
            // Reads _eHandler, so Initialize must have run before the model is built.
            Log.OData.InfoFormat("WebAPI startup: Filtering {0} [INTERNAL] properties.", filtered);
        }

        private static void WebApiConfigRegister(HttpConfiguration config, IBLServices eHandler, string route, AppEnv settings, bool debugmode)
        {
            // Error details are sent only to local callers.
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.LocalOnly;

            config.AddODataQueryFilter(); // Enable support for OData Query filters

            RegisterWebApiCors(config, settings, debugmode);

            string apiRoute = route + "/api2/{action}/{id}";

            // Prepare API2 routes + call handler
            config.Routes.MapHttpRoute("api2", apiRoute, 
                                new { Controller="api2", id = RouteParameter.Optional }, 
                                new { Action = nameof(api2Controller.StartAction) });
            // Same template as "api2", told apart by the action constraint, which Web API treats
            // as an anchored regular expression matching either webhook action; id has no default
            // here, so this route needs an id segment.
            config.Routes.MapHttpRoute("api2Webhook", apiRoute, 
                                new { Controller="api2" }, 
                                new { Action = $"{nameof(api2Controller.PostWebhook)}|{nameof(api2Controller.PostWebhookBin)}" });

            if (debugmode)
                config.Services.Replace(typeof(ITraceWriter), new TraceWriter());

            // create model
            IEdmModel model = _getEdmModel(eHandler.CfgModel);
            // The route value is used both as the route name and as the OData prefix.
            config.MapODataServiceRoute(route, route, model);

            Bootstrapper.Initialise(config, eHandler); // DALVIREN Initializer
            // Replaced before EnsureInitialized, so controller discovery uses this resolver.
            config.Services.Replace(typeof(IAssembliesResolver), new MyAssembliesResolver());
            // OData 7 allows calling bound action/functions directly by default (UnqualifiedODataUriResolver), e.g. ExecuteTask(N'JalreNixSystem\PingService')
            config.EnsureInitialized();
        }

        private static void RegisterOwinCors(IAppBuilder app, AppEnv settings, bool debugmode)
        {
            // Define the origins that are allowed to access
            var corsPolicy = new CorsPolicy
            {
                AllowAnyMethod = true,
                AllowAnyHeader = true,
                SupportsCredentials = true // supports Authorization: bearer
            };
            corsPolicy.PreflightMaxAge = __PREFLIGHT_MAXAGE__; // Javascript prefights (OPTIONS) are cached 10 minutes.

            // Origins come from the stored settings; an empty list falls to the any-origin branch.
            IEnumerable<String> corsOrigins = _settings.GetCorsOrigins();
            if (corsOrigins.Count() > 0)
            {
                // User defined origins:
                //=======================
                // Internal access of the web browser through e.g. AppStore
                // is causeing host='null', so we need to include this name;
                // as sandboxed frames and local files send it too, it gets no credentials.
                var nullOriginPolicy = new CorsPolicy { AllowAnyMethod = true, AllowAnyHeader = true, PreflightMaxAge = __PREFLIGHT_MAXAGE__ };
                // Requests with Origin "null" get a policy without credentials, even though "null"
                // also appears in the credentialed list.
                nullOriginPolicy.Origins.Add("null");

                // Local origins come first, followed by the configured ones; the combined list is
                // logged below.
                var localOrigins = __LOCAL_ORIGINS__.StringToColl(',').ToList();
                localOrigins.AddRange(corsOrigins);

                foreach (string origin in localOrigins)
                {
                    // for each trusted URLs
                    corsPolicy.Origins.Add(origin);
                }

                // now the CORS feature stands in between the client XHR request and the server processing
                var corsOptions = new CorsOptions
                {
                    PolicyProvider = new CorsPolicyProvider()
                    {
                        PolicyResolver = context => // user defined
                        {
                            // The policy is picked per request: exact Origin "null" gets the
                            // credential-free policy, every other origin the credentialed one.
                            return Task.FromResult("null".Equals(context.Headers.Get("Origin")) ? nullOriginPolicy : corsPolicy);
                        }
                    }
                };

                Log.WebAPI.WarnFormat("CORS enabled for: {0}", string.Join(", ", localOrigins));
                app.UseCors(corsOptions);
            }
            else
            {
                // Any origin may call, but browsers do not attach cookies or
                // Windows credentials to such cross-origin requests.
                var anyOriginPolicy = new CorsPolicy
                {
                    AllowAnyOrigin = true,
                    AllowAnyMethod = true,
                    AllowAnyHeader = true,
                    SupportsCredentials = false
                };

                // Allowing any origin is paired with SupportsCredentials false, as CORS forbids
                // credentials with a wildcard origin.
                var anyOriginOptions = new CorsOptions
                {
                    PolicyProvider = new CorsPolicyProvider()
                    {
                        PolicyResolver = context => Task.FromResult(anyOriginPolicy)
                    }
                };

                app.UseCors(anyOriginOptions);
                Log.WebAPI.Warn("CORS enabled for ALL origins!");
            }
        }

        private static void RegisterWebApiCors(HttpConfiguration config, AppEnv settings, bool debugmode)
        {
        }

        private class MyAssembliesResolver : DefaultAssembliesResolver
        {
            public override ICollection<Assembly> GetAssemblies()
            {
                // Use full path of the application base directory
                string basePath = AppDomain.CurrentDomain.BaseDirectory;

                // Controllers are looked up in exactly two assemblies: the executing one and the
                // OData library loaded from the application directory.
                List<Assembly> assemblies =
                        new List<Assembly>
                        {
                                Assembly.GetExecutingAssembly()
                        };


                string[] plugins =
                        {
                            "Microsoft.AspNet.OData.dll"
                        };

                foreach (string plugin in plugins)
                {
                    // LoadFrom throws when the file is missing, so the OData library must ship
                    // next to the host.
                    string pluginPath = Path.Combine(basePath, plugin);
                    assemblies.Add(
                            Assembly.LoadFrom(pluginPath));
                }

                return assemblies;

            }
        }
    }
}
