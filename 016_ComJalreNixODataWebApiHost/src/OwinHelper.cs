using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Web.Http.Controllers;
using Microsoft.Owin;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// Request helpers for filters and controllers: who sent a request (identity, claims, source address),
    /// which app sent it (X-DALVIRENAppID header), and the roles and job configuration that
    /// DALVIRENAuthorizeAttribute registers on the request for the controllers.
    /// </summary>
    public static class OwinHelper
    {
        const string CurrentRolesKey = "JalreNix.CurrentRoles";
        const string JobConfigKey = "JalreNix.JobConfig";
        const string Anonymous = "<anonymous>";

        /// <summary>Attributes of type T on the action and on its controller.</summary>
        public static Collection<T> GetAttributes<T>(HttpActionContext actionContext) where T : class
        {
            var result = new Collection<T>();
            foreach (T a in actionContext.ActionDescriptor.GetCustomAttributes<T>(true))
                result.Add(a);
            foreach (T a in actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<T>(true))
                result.Add(a);
            return result;
        }

        public static string GetRequestControllerName(HttpActionContext actionContext)
        {
            return actionContext.ControllerContext.ControllerDescriptor?.ControllerName ?? "";
        }

        /// <summary>Remote "address:port" of the request.</summary>
        public static string GetRequestSource(IOwinRequest request)
        {
            if (request == null)
                return "unknown";
            return string.Format("{0}:{1}", request.RemoteIpAddress, request.RemotePort);
        }

        public static string GetRequestSource(HttpActionContext actionContext)
        {
            return GetRequestSource(actionContext.Request.GetOwinContext()?.Request);
        }

        /// <summary>Remote address of the request, without the port.</summary>
        public static string GetRequestSourceIP(HttpActionContext actionContext)
        {
            return actionContext.Request.GetOwinContext()?.Request.RemoteIpAddress ?? "";
        }

        public static string GetRequestOwnerDisplayString(IOwinRequest request)
        {
            return _DisplayString(request?.User);
        }

        public static string GetRequestOwnerDisplayString(HttpActionContext actionContext)
        {
            return _DisplayString(actionContext.RequestContext.Principal);
        }

        static string _DisplayString(IPrincipal principal)
        {
            IIdentity identity = principal?.Identity;
            if (identity == null || !identity.IsAuthenticated)
                return Anonymous;
            return string.IsNullOrEmpty(identity.Name) ? Anonymous : identity.Name;
        }

        /// <summary>The first authenticated identity of the request, or null.</summary>
        public static ClaimsIdentity GetIdentity(HttpActionContext actionContext)
        {
            var principal = actionContext.RequestContext.Principal;
            if (principal is ClaimsPrincipal cp)
                return cp.Identities.FirstOrDefault(i => i.IsAuthenticated) ?? cp.Identity as ClaimsIdentity;
            return principal?.Identity == null ? null : new ClaimsIdentity(principal.Identity);
        }

        /// <summary>
        /// The requestor's logon name: the identity name (DOMAIN\user for Windows and Basic logons), else
        /// the UPN or preferred name of a token. Empty when nobody is authenticated.
        /// </summary>
        public static string GetRequestOwnerName(ClaimsIdentity identity, STSOptions sts)
        {
            if (identity == null || !identity.IsAuthenticated)
                return "";
            if (!string.IsNullOrEmpty(identity.Name))
                return identity.Name;
            return _FirstValue(identity.Claims, ClaimTypes.Upn, "upn", "preferred_username", ClaimTypes.Email) ?? "";
        }

        /// <summary>
        /// The name the user licence pool knows the requestor by (DOMAIN\user, or the UPN of a token);
        /// null when nobody is authenticated.
        /// </summary>
        public static string GetRequestOwnerLicID(ClaimsIdentity identity, STSOptions sts)
        {
            string name = GetRequestOwnerName(identity, sts);
            return string.IsNullOrEmpty(name) ? null : name;
        }

        public static IEnumerable<Claim> GetClaims(HttpActionContext actionContext)
        {
            var principal = actionContext.RequestContext.Principal;
            if (principal is ClaimsPrincipal cp)
                return cp.Identities.Where(i => i.IsAuthenticated).SelectMany(i => i.Claims).ToList();
            return new List<Claim>();
        }

        /// <summary>"type=value; ..." of the claims, led by the identity when a request is given.</summary>
        public static string GetClaimsString(HttpActionContext actionContext, IEnumerable<Claim> claims)
        {
            string list = string.Join("; ", (claims ?? Enumerable.Empty<Claim>()).Select(c => c.Type + "=" + c.Value));
            if (actionContext == null)
                return list;
            var identity = GetIdentity(actionContext);
            return string.Format("[{0}, {1}] {2}", _DisplayString(actionContext.RequestContext.Principal), identity?.AuthenticationType ?? "NOAUTH", list);
        }

        public static string GetClaimTypes(IEnumerable<Claim> claims)
        {
            return string.Join(", ", (claims ?? Enumerable.Empty<Claim>()).Select(c => c.Type).Distinct());
        }

        /// <summary>At most max lines "type = value" for the event log.</summary>
        public static string[] GetClaimsDetails(IEnumerable<Claim> claims, int max)
        {
            var all = (claims ?? Enumerable.Empty<Claim>()).ToList();
            var lines = all.Take(max).Select(c => string.Format("{0} = {1}", c.Type, c.Value)).ToList();
            if (all.Count > max)
                lines.Add(string.Format("... {0} more claims", all.Count - max));
            return lines.ToArray();
        }

        /// <summary>Requests of the Self-Service app (end users).</summary>
        public static bool IsEndUserAppRequest(HttpActionContext actionContext)
        {
            return AppStrings.HttpHeaderAppEU.Equals(_AppID(actionContext), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Requests of the Delegate app (operators).</summary>
        public static bool IsDelegateAppRequest(HttpActionContext actionContext)
        {
            return AppStrings.HttpHeaderAppOP.Equals(_AppID(actionContext), StringComparison.OrdinalIgnoreCase);
        }

        static string _AppID(HttpActionContext actionContext)
        {
            return HttpRequestMessageExtensions.GetHeader(actionContext.Request, AppStrings.HttpHeaderName);
        }

        public static void RegisterCurrentRoles(HttpRequestMessage request, CurrentRoles roles, IJobConfig jobCtx)
        {
            request.Properties[CurrentRolesKey] = roles;
            request.Properties[JobConfigKey] = jobCtx;
        }

        public static CurrentRoles GetCurrentRoles(HttpRequestMessage request)
        {
            return request.Properties.TryGetValue(CurrentRolesKey, out object r) ? r as CurrentRoles : null;
        }

        public static IJobConfig GetJobConfig(HttpRequestMessage request)
        {
            return request.Properties.TryGetValue(JobConfigKey, out object c) ? c as IJobConfig : null;
        }

        static string _FirstValue(IEnumerable<Claim> claims, params string[] types)
        {
            foreach (string t in types)
            {
                var c = claims.FirstOrDefault(x => x.Type.Equals(t, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(x.Value));
                if (c != null)
                    return c.Value;
            }
            return null;
        }
    }
}
