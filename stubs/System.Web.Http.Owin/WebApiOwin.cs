// Stand-in for System.Web.Http.Owin.dll (Microsoft.AspNet.WebApi.Owin): UseWebApi turns the OWIN
// request into an HttpRequestMessage, runs it through Web API's HttpServer and writes the
// HttpResponseMessage back; GetOwinContext gives controllers and filters the OWIN context.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Owin;
using System.Web.Http.Routing;
using Microsoft.Owin;

namespace System.Web.Http.Owin
{
    public class HttpMessageHandlerAdapter : OwinMiddleware
    {
        private readonly HttpMessageInvoker _invoker;

        public HttpMessageHandlerAdapter(OwinMiddleware next, HttpMessageHandler messageHandler) : base(next)
        {
            _invoker = new HttpMessageInvoker(messageHandler ?? throw new ArgumentNullException(nameof(messageHandler)), false);
        }

        public override async Task Invoke(IOwinContext context)
        {
            IOwinRequest o = context.Request;
            using (var request = new HttpRequestMessage(new HttpMethod(o.Method), o.Uri))
            {
                if (o.Body != null)
                    request.Content = new StreamContent(o.Body);
                foreach (var h in o.Headers)
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        request.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                request.Properties["MS_OwinContext"] = context;
                request.Properties["MS_OwinEnvironment"] = context.Environment;
                request.SetRequestContext(new OwinHttpRequestContext(context, request));
                if (o.User != null)
                    Thread.CurrentPrincipal = o.User;

                using (HttpResponseMessage response = await _invoker.SendAsync(request, o.CallCancelled))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound && request.Properties.TryGetValue("MS_NoRouteMatched", out object nrm) && nrm is bool b && b)
                    {
                        await Next.Invoke(context);
                        return;
                    }
                    IOwinResponse r = context.Response;
                    r.StatusCode = (int)response.StatusCode;
                    r.ReasonPhrase = response.ReasonPhrase;
                    foreach (var h in response.Headers)
                        r.Headers.AppendValues(h.Key, h.Value.ToArray());
                    if (response.Content != null)
                    {
                        // Every response body is buffered in full before it is copied, including
                        // StreamContent, whereas Web API's OWIN adapter streams StreamContent and
                        // PushStreamContent by default.
                        await response.Content.LoadIntoBufferAsync();
                        long? length = response.Content.Headers.ContentLength; // computed from the buffer
                        foreach (var h in response.Content.Headers)
                            r.Headers.AppendValues(h.Key, h.Value.ToArray());
                        await response.Content.CopyToAsync(r.Body);
                    }
                }
            }
        }
    }

    /// <summary>Web API request context over the OWIN environment (user, locality, path base).</summary>
    public class OwinHttpRequestContext : HttpRequestContext
    {
        private readonly IOwinContext _context;
        private bool? _includeErrorDetail;

        /// <summary>
        /// ClientCertificate is not taken from the OWIN environment here, so it stays null, unlike
        /// Web API's OWIN request context, which reads the certificate the host puts in the
        /// environment.
        /// </summary>
        public OwinHttpRequestContext(IOwinContext context, HttpRequestMessage request)
        {
            _context = context;
            string pathBase = context.Request.PathBase.Value;
            VirtualPathRoot = string.IsNullOrEmpty(pathBase) ? "/" : pathBase;
            Url = new UrlHelper(request);
        }

        public IOwinContext Context => _context;

        public override IPrincipal Principal
        {
            get => _context.Request.User;
            set { _context.Request.User = value; Thread.CurrentPrincipal = value; }
        }

        public override bool IsLocal
        {
            get => _context.Get<bool>("server.IsLocal");
            set => _context.Set("server.IsLocal", value);
        }

        public override bool IncludeErrorDetail
        {
            get
            {
                if (_includeErrorDetail.HasValue) return _includeErrorDetail.Value;
                IncludeErrorDetailPolicy policy = Configuration?.IncludeErrorDetailPolicy ?? IncludeErrorDetailPolicy.Default;
                return policy == IncludeErrorDetailPolicy.Always || (policy != IncludeErrorDetailPolicy.Never && IsLocal);
            }
            set => _includeErrorDetail = value;
        }
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            if (request.Properties.TryGetValue("MS_OwinContext", out object c) && c is IOwinContext ctx)
                return ctx;
            IDictionary<string, object> env = request.GetOwinEnvironment();
            return env == null ? null : new OwinContext(env);
        }

        public static IDictionary<string, object> GetOwinEnvironment(this HttpRequestMessage request)
            => request.Properties.TryGetValue("MS_OwinEnvironment", out object e) ? e as IDictionary<string, object> : null;
    }
}

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
            => builder.Use(typeof(HttpMessageHandlerAdapter), new HttpServer(configuration));
    }
}
