// Stand-in for Microsoft.Owin.Hosting.dll and Microsoft.Owin.Host.HttpListener.dll (Katana):
// WebApp.Start<TStartup> serves the OWIN pipeline built by TStartup.Configuration(IAppBuilder) on
// System.Net.HttpListener; the listener is in the builder's Properties["System.Net.HttpListener"].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Builder;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public StartOptions() { Urls = new List<string>(); }
        public StartOptions(string url) : this() { Urls.Add(url); }
        public IList<string> Urls { get; }
        /// <summary>Used when no URL is given: listens on http://+:Port/.</summary>
        public int? Port { get; set; }
    }

    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url) => Start<TStartup>(new StartOptions(url));

        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var urls = options.Urls.Count > 0 ? options.Urls.ToList() : new List<string> { "http://+:" + (options.Port ?? 5000) + "/" };
            var host = new HttpListenerHost(urls);
            try
            {
                MethodInfo config = typeof(TStartup).GetMethod("Configuration", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(IAppBuilder) }, null)
                                    ?? throw new MissingMethodException(typeof(TStartup).FullName, "Configuration(IAppBuilder)");
                config.Invoke(config.IsStatic ? null : Activator.CreateInstance(typeof(TStartup)), new object[] { host.Builder });
                host.Start();
                return host;
            }
            catch
            {
                host.Dispose();
                throw;
            }
        }
    }

    internal sealed class HttpListenerHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly List<string> _basePaths = new List<string>();
        private OwinMiddleware _app;

        public HttpListenerHost(IEnumerable<string> urls)
        {
            foreach (string url in urls)
            {
                string prefix = url.EndsWith("/") ? url : url + "/";
                _listener.Prefixes.Add(prefix);
                int start = prefix.IndexOf("://") + 3;
                _basePaths.Add(prefix.Substring(prefix.IndexOf('/', start)).TrimEnd('/'));
            }
            Builder = new AppBuilder();
            Builder.Properties["System.Net.HttpListener"] = _listener;
            Builder.Properties["host.OnAppDisposing"] = _cts.Token;
        }

        public AppBuilder Builder { get; }

        public void Start()
        {
            _app = (OwinMiddleware)Builder.Build(typeof(OwinMiddleware));
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        private async Task AcceptLoop()
        {
            while (!_cts.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) when (_cts.IsCancellationRequested || !_listener.IsListening) { break; }
                catch (HttpListenerException) { continue; }
                _ = Task.Run(() => ProcessAsync(ctx));
            }
        }

        private async Task ProcessAsync(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;
            try
            {
                string raw = req.RawUrl ?? "/";
                if (!raw.StartsWith("/")) raw = req.Url.PathAndQuery;
                int q = raw.IndexOf('?');
                string path = q < 0 ? raw : raw.Substring(0, q);
                string pathBase = _basePaths.Where(b => path.StartsWith(b + "/", StringComparison.OrdinalIgnoreCase) || path.Equals(b, StringComparison.OrdinalIgnoreCase))
                                            .OrderByDescending(b => b.Length).FirstOrDefault() ?? "";
                var headers = new HeaderDictionary();
                foreach (string key in req.Headers.AllKeys)
                    headers[key] = req.Headers.GetValues(key);
                // The whole response is buffered in this MemoryStream and goes out only after the
                // pipeline returns, with its length taken from the buffer. Katana's HttpListener
                // server writes straight to the listener's output stream, so there a response can
                // go out in parts.
                var body = new MemoryStream();
                // owin.CallCancelled is the host's shutdown token, so a request is cancelled only
                // when the host is disposed. Katana gives each request its own token, which is
                // also cancelled when that client disconnects.
                var env = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["owin.Version"] = "1.0",
                    ["owin.RequestMethod"] = req.HttpMethod,
                    ["owin.RequestScheme"] = req.Url.Scheme,
                    ["owin.RequestProtocol"] = "HTTP/" + req.ProtocolVersion,
                    ["owin.RequestPathBase"] = pathBase,
                    ["owin.RequestPath"] = path.Substring(pathBase.Length),
                    ["owin.RequestQueryString"] = q < 0 ? "" : raw.Substring(q + 1),
                    ["owin.RequestHeaders"] = headers,
                    ["owin.RequestBody"] = req.InputStream,
                    ["owin.ResponseHeaders"] = new HeaderDictionary(),
                    ["owin.ResponseBody"] = body,
                    ["owin.CallCancelled"] = _cts.Token,
                    ["server.RemoteIpAddress"] = req.RemoteEndPoint?.Address.ToString(),
                    ["server.RemotePort"] = req.RemoteEndPoint?.Port.ToString(),
                    ["server.LocalIpAddress"] = req.LocalEndPoint?.Address.ToString(),
                    ["server.LocalPort"] = req.LocalEndPoint?.Port.ToString(),
                    ["server.IsLocal"] = req.IsLocal,
                    ["System.Net.HttpListenerContext"] = ctx,
                };
                if (ctx.User != null)
                    env["server.User"] = ctx.User;
                var owin = new OwinContext(env);
                try
                {
                    await _app.Invoke(owin);
                }
                catch (Exception)
                {
                    owin.Response.StatusCode = 500;
                    owin.Response.Headers.Clear();
                    body.SetLength(0);
                }
                await WriteResponse(owin.Response, resp, owin.Response.Body ?? body, req.HttpMethod == "HEAD");
            }
            catch (Exception)
            {
                try { resp.Abort(); } catch (Exception) { }
            }
        }

        private static async Task WriteResponse(IOwinResponse o, HttpListenerResponse resp, Stream body, bool head)
        {
            resp.StatusCode = o.StatusCode;
            if (!string.IsNullOrEmpty(o.ReasonPhrase))
                resp.StatusDescription = o.ReasonPhrase;
            foreach (var h in o.Headers)
            {
                switch (h.Key.ToLowerInvariant())
                {
                    // Content-Length and Transfer-Encoding set by the application are dropped,
                    // because the length comes from the buffered body below. Katana's listener
                    // server applies an application's Content-Length to the response.
                    case "content-length": case "transfer-encoding": case "keep-alive": break;
                    case "content-type": resp.ContentType = string.Join(",", h.Value); break;
                    case "connection": if (h.Value.Any(v => v.Equals("close", StringComparison.OrdinalIgnoreCase))) resp.KeepAlive = false; break;
                    default: foreach (string v in h.Value) resp.AppendHeader(h.Key, v); break;
                }
            }
            if (head)
            {
                if (o.ContentLength.HasValue) resp.ContentLength64 = o.ContentLength.Value;
            }
            else if (o.StatusCode != 204 && o.StatusCode != 304)
            {
                body.Position = 0;
                resp.ContentLength64 = body.Length;
                await body.CopyToAsync(resp.OutputStream);
            }
            resp.Close();
        }

        public void Dispose()
        {
            _cts.Cancel();
            try { if (_listener.IsListening) _listener.Stop(); } catch (ObjectDisposedException) { }
            _listener.Close();
        }
    }
}
