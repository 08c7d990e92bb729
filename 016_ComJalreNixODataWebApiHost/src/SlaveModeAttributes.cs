/*
 * Gates every Web API request while the host runs in Slave Mode: SlaveModeFilter is registered
 * globally and looks for two marker attributes on the called action or controller. A request is
 * rejected when it carries any SlaveModeDeniedAttribute, or when it carries no
 * AllowSlaveAttribute. Each rejection is written to the runtime feedback, the OData log and, when
 * present, the service event logger. The markers authorize everything themselves, so they never
 * block a call; they only steer the global filter.
 */
using System.Web.Http;
using System.Web.Http.Controllers;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.OData.WebApiHost
{
    // Helper class for authorization callbacks
    class SlaveModeFilter : AuthorizeAttribute
    {
        readonly STSOptions _Options;
        readonly string _Route;
        readonly ServiceEventLogger _Evt;
        public SlaveModeFilter(STSOptions options, string route, ServiceEventLogger evt)  {
            _Options = options;
            _Route = route;
            _Evt = evt;
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            int nAllow = 0;
            // Deny markers win: the allow markers are counted only when no deny marker is present,
            // so an action carrying both is rejected as "Explicitly denied".
            int nDeny = OwinHelper.GetAttributes<SlaveModeDeniedAttribute>(actionContext).Count;
            if (nDeny == 0) {
                nAllow = OwinHelper.GetAttributes<AllowSlaveAttribute>(actionContext).Count;
            }
            if (nDeny > 0 || nAllow == 0) {
                string explanation = nDeny > 0 ? "Explicitly denied" : "Not allowed";
                string method = actionContext.Request.Method.Method;
                // The log line gets the URL shortened against the configured route, while the
                // event logger message below gets the full request URI.
                string url = StrHelper.TruncateUrl(actionContext.Request.RequestUri.ToString(), _Route);
                string src = OwinHelper.GetRequestSource(actionContext);
                string ownerDisplay = OwinHelper.GetRequestOwnerDisplayString(actionContext);
                // The runtime feedback writer is shared with the request logging middleware, so it
                // is switched to the OData log only under the common lock.
                lock (RuntimeFeedback._LOCKOBJ_) {
                    using (new RuntimeLogSwitcher(Log.OData)) {
                        RuntimeFeedback.ErrorEvent("SlaveModeFilter: {0}.", explanation);
                    }
                }
                Log.OData.WarnFormat("{0} {1} {2} for Slave Mode ({3}, {4}).", method, url, explanation, src, ownerDisplay);
                if (_Evt != null) {
                    string message = string.Format("{0} {1} {2} for Slave Mode ({3}, {4}).", method, actionContext.Request.RequestUri.ToString(), explanation, src, ownerDisplay);
                    _Evt.WWebAPIRejected(message, ownerDisplay, null);
                }
                // Disallow
                return false;
            }
            // Allow
            return true;
        }
    }

    // Helper class for authorization callbacks
    class AllowSlaveAttribute : AuthorizeAttribute
    {
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            return true;
        }
    }

    // Helper class for authorization callbacks
    class SlaveModeDeniedAttribute : AuthorizeAttribute
    {
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            return true;
        }
    }
}
