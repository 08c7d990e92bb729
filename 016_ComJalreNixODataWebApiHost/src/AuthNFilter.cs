/*
 * Two Web API filters guard each request. AuthNFilter runs as an authentication filter: it rejects
 * a request without an authenticated identity, gives application tokens a name taken from their
 * appid or azp claim, and stops Basic connector logons on the STS port from reaching actions that
 * lack AllowBasicAuth or ExtendedBasicAuth. UserLicenseFilter runs later as an authorization
 * filter and reads the CurrentRoles stored in the request properties, so whatever registers those
 * roles must run before it; without them the request passes unchecked. Both log each rejection and
 * also hand it to the event logger when one is given.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;
using System.Web.Http.Results;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// Authentication filter of the WebAPI: rejects requests nobody is authenticated for (401, the
    /// authentication middleware adds its challenge), limits Basic authenticated requests on the STS
    /// host (web service connectors) to the actions marked AllowBasicAuth/ExtendedBasicAuth while the STS
    /// option BasicConnectorOnly is set, and
    /// injects a name claim into application tokens, which carry only the application id.
    /// </summary>
    public class AuthNFilter : Attribute, IAuthenticationFilter
    {
        readonly STSOptions _Options;
        readonly string _Route;
        readonly ServiceEventLogger _Evt;

        public AuthNFilter(STSOptions options, string route, ServiceEventLogger evt)
        {
            _Options = options;
            _Route = route;
            _Evt = evt;
        }

        /// <summary>
        /// Only one instance of this filter applies to an action, even when it is declared at
        /// several levels.
        /// </summary>
        public bool AllowMultiple { get { return false; } }

        public Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            var actionContext = context.ActionContext;
            // GetIdentity prefers the first authenticated identity of a ClaimsPrincipal and falls
            // back to its primary identity, so an unauthenticated request can still return a
            // non-null identity, which the IsAuthenticated test catches.
            var identity = OwinHelper.GetIdentity(actionContext);
            if (identity == null || !identity.IsAuthenticated)
                return _Reject(context, HttpStatusCode.Unauthorized, "not authenticated");

            // Application (client credential) tokens: the application id becomes the name.
            if (string.IsNullOrEmpty(identity.Name))
            {
                // The first claim of either type in claim order wins; because it is added under
                // NameClaimType, identity.Name returns it from here on, and so do the rejection
                // log and later name lookups.
                var appid = identity.Claims.FirstOrDefault(c => c.Type == "appid" || c.Type == "azp");
                if (appid != null)
                    identity.AddClaim(new Claim(identity.NameClaimType, appid.Value));
            }

            bool isBasic = identity.HasClaim(c => c.Type == AppStrings.WebSvcConnectorClaim);
            // LocalPort is nullable and a missing OWIN context gives null, which never equals the
            // configured port, so such a request counts as not on the STS host.
            bool isSTSHost = _Options != null && _Options.STSEnable && actionContext.Request.GetOwinContext()?.Request.LocalPort == _Options.LocalPort;
            // GetAttributes collects from both the action and its controller, so either attribute
            // on either level is enough to let a Basic connector through.
            if (isBasic && isSTSHost && _Options.BasicConnectorOnly
                && OwinHelper.GetAttributes<AllowBasicAuthAttribute>(actionContext).Count == 0
                && OwinHelper.GetAttributes<ExtendedBasicAuthAttribute>(actionContext).Count == 0)
                return _Reject(context, HttpStatusCode.Forbidden, "Basic authentication allowed for web service connector calls only");
            // Leaving ErrorResult unset lets the pipeline continue to the authorization filters
            // and the action.
            return Task.CompletedTask;
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            // Adds no challenge of its own; the 401 set by _Reject is left as it is.
            return Task.CompletedTask;
        }

        Task _Reject(HttpAuthenticationContext context, HttpStatusCode code, string reason)
        {
            var actionContext = context.ActionContext;
            string method = actionContext.Request.Method.Method;
            // The log line gets the URL shortened against the route, while the event log text
            // below keeps the full request URI.
            string url = StrHelper.TruncateUrl(actionContext.Request.RequestUri.ToString(), _Route);
            string src = OwinHelper.GetRequestSource(actionContext);
            string owner = OwinHelper.GetRequestOwnerDisplayString(actionContext);
            Log.OData.WarnFormat("{0} {1} DENIED for {2}({3}): {4}.", method, url, src, owner, reason);
            if (_Evt != null)
                _Evt.WWebAPIRejected(string.Format("{0} {1} DENIED for {2}({3}): {4}.", method, actionContext.Request.RequestUri, src, owner, reason), owner);
            // Setting ErrorResult ends the request with this response; Web API runs no further
            // filters and not the action.
            context.ErrorResult = new ResponseMessageResult(actionContext.Request.CreateErrorResponse(code, reason));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Licence validation of the WebAPI: a delegated requestor (any role but Admin, who manages the
    /// licence) needs a user licence, an end user (Self-Service) an end user licence; otherwise 403.
    /// </summary>
    public class UserLicenseFilter : Attribute, IAuthorizationFilter
    {
        readonly IBLServices _Services;
        readonly STSOptions _Options;
        readonly ServiceEventLogger _Evt;

        public UserLicenseFilter(IBLServices services, STSOptions options, ServiceEventLogger evt)
        {
            _Services = services;
            _Options = options;
            _Evt = evt;
        }

        public bool AllowMultiple { get { return false; } }

        public Task<HttpResponseMessage> ExecuteAuthorizationFilterAsync(System.Web.Http.Controllers.HttpActionContext actionContext,
            CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            var roles = OwinHelper.GetCurrentRoles(actionContext.Request);
            // Null or invalid roles and the Admin role skip the licence check entirely and go
            // straight to the continuation.
            if (roles != null && roles.IsValid() && !roles.IsAdminRole())
            {
                string error;
                // Only one pool is checked: end-user roles against the end-user licence, every
                // other role against the user licence, both keyed by LicenseId.
                bool ok = roles.IsEndUserRole() ? _Services.CheckEndUserLicense(roles.LicenseId, out error)
                                                : _Services.CheckUserLicense(roles.LicenseId, out error);
                if (!ok)
                {
                    string msg = string.Format("{0} {1} DENIED for {2}: no licence ({3}).", actionContext.Request.Method.Method,
                        actionContext.Request.RequestUri, roles.LicenseId, error);
                    Log.OData.Warn(msg);
                    if (_Evt != null)
                        _Evt.WWebAPIRejected(msg, roles.LicenseId);
                    // The check may report failure without an error text, so the generic
                    // not-licensed text becomes the response body.
                    return Task.FromResult(actionContext.Request.CreateErrorResponse(HttpStatusCode.Forbidden, error ?? AppStrings.NotLicensed));
                }
            }
            // Passes control to the next filter or the action.
            return continuation();
        }
    }
}
