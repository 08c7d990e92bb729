// Stand-in for Microsoft.Owin.Cors.dll (Katana): UseCors answers CORS preflights and adds the
// Access-Control-* headers to cross-origin requests by the policy its provider gives.
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.Owin;
using Microsoft.Owin.Cors;

namespace Microsoft.Owin.Cors
{
    public interface ICorsPolicyProvider
    {
        Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request);
    }

    public class CorsPolicyProvider : ICorsPolicyProvider
    {
        public CorsPolicyProvider() { PolicyResolver = request => Task.FromResult<CorsPolicy>(null); }
        public Func<IOwinRequest, Task<CorsPolicy>> PolicyResolver { get; set; }
        public virtual Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request) => PolicyResolver(request);
    }

    public class CorsOptions
    {
        public ICorsPolicyProvider PolicyProvider { get; set; }
    }

    public class CorsMiddleware : OwinMiddleware
    {
        private readonly CorsOptions _options;
        public CorsMiddleware(OwinMiddleware next, CorsOptions options) : base(next)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public override async Task Invoke(IOwinContext context)
        {
            IOwinRequest request = context.Request;
            string origin = request.Headers.Get("Origin");
            CorsPolicy policy = origin == null || _options.PolicyProvider == null ? null : await _options.PolicyProvider.GetCorsPolicyAsync(request);
            if (policy == null)
            {
                await Next.Invoke(context);
                return;
            }
            string reqMethod = request.Headers.Get("Access-Control-Request-Method");
            bool preflight = string.Equals(request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase) && reqMethod != null;
            bool originOk = policy.AllowAnyOrigin || policy.Origins.Contains(origin, StringComparer.OrdinalIgnoreCase);
            IHeaderDictionary h = context.Response.Headers;
            if (!preflight)
            {
                // Actual requests get only the origin, Vary and credentials headers here, and
                // policy.ExposedHeaders is never written. Katana's middleware, through CorsEngine,
                // also sends Access-Control-Expose-Headers.
                if (originOk) AddOriginHeaders(h, policy, origin);
                await Next.Invoke(context);
                return;
            }
            string[] reqHeaders = (request.Headers.Get("Access-Control-Request-Headers") ?? "")
                                  .Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            string error = !originOk ? "The origin '" + origin + "' is not allowed."
                         : !policy.AllowAnyMethod && !policy.Methods.Contains(reqMethod, StringComparer.OrdinalIgnoreCase) ? "The method '" + reqMethod + "' is not allowed."
                         : !policy.AllowAnyHeader && reqHeaders.Any(x => !policy.Headers.Contains(x, StringComparer.OrdinalIgnoreCase)) ? "The request headers are not allowed."
                         : null;
            if (error != null)
            {
                context.Response.StatusCode = 400;
                context.Response.ReasonPhrase = error;
                return;
            }
            context.Response.StatusCode = 200;
            AddOriginHeaders(h, policy, origin);
            h.Set("Access-Control-Allow-Methods", policy.AllowAnyMethod ? reqMethod : string.Join(",", policy.Methods));
            if (reqHeaders.Length > 0)
                h.Set("Access-Control-Allow-Headers", string.Join(",", reqHeaders));
            if (policy.PreflightMaxAge.HasValue)
                h.Set("Access-Control-Max-Age", policy.PreflightMaxAge.Value.ToString());
        }

        private static void AddOriginHeaders(IHeaderDictionary h, CorsPolicy policy, string origin)
        {
            bool any = policy.AllowAnyOrigin && !policy.SupportsCredentials;
            h.Set("Access-Control-Allow-Origin", any ? "*" : origin);
            if (!any) h.Append("Vary", "Origin");
            if (policy.SupportsCredentials)
                h.Set("Access-Control-Allow-Credentials", "true");
        }
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options) => app.Use(typeof(CorsMiddleware), options);
    }
}
