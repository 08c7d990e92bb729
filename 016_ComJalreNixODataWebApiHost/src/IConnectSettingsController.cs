/*
 * Serves IConnectSettings over OData for the ConnectEditor role. Reads hide virtual settings
 * records, and key lookups map them back to their linked local instance. Both Get overloads run
 * DenyRolesExcept before deferring to the base controller. RegisterActions declares one
 * collection-bound action, EmailConnectorSend. The method of the same name handles it and sends
 * mail through the service context while holding a lock.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using System.Net.Mail;

using Microsoft.OData.Edm;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;

using Unity;
using Unity.WebApi;

namespace Com.JalreNix.OData.WebApiHost
{
    // Do not use AllowIConnectRead: IConnectInstance provides everything we need for reading 
    [AllowRole(Roles = "ConnectEditor")]
    public class IConnectSettingsController : AuthorizedController<IConnectSettings>
    {
        // GET: odata/IConnectSettings
        public override IQueryable<IConnectSettings> Get()
        {
            // The role check runs ahead of the base query, so a denied caller gets no query at
            // all.
            ODataHelper.DenyRolesExcept(SRRequestContext, "ConnectEditor", SRTypeSchema.ClassName);

            IQueryable<IConnectSettings> result = base.Get();

            // Hide virtual IConnectSettings
            result = SRJobContext.GetLinkedLocalInstances<IConnectSettings>(result).AsQueryable();
            return result;
        }

        // GET: odata/IConnectSettings(5)
        public override IHttpActionResult Get([FromODataUri] long key)
        {
            ODataHelper.DenyRolesExcept(SRRequestContext, "ConnectEditor", SRTypeSchema.ClassName);
            return base.Get(key);
        }

        protected override IConnectSettings GetEntityByKey(long key)
        {
            // A null result from the base lookup is returned unchanged; only entities that are
            // found get mapped.
            IConnectSettings entity = base.GetEntityByKey(key);
            if (entity != null)
            {
                // Map virtual IConnectSettings back to well-known instance, because a client might find it 
                // through a linked relation and try to update it
                entity = SRJobContext.GetLinkedLocalInstance<IConnectSettings>(entity);
            }
            return entity;
        }

        /// <summary>
        /// Static, so it can be called without a controller instance; for example, type 'X' and
        /// method 'Patch' give 'No X.Patch; use IConnectSettings.Patch instead'.
        /// </summary>
        public static void ThrowUseIConnectSettings(string type, string method)
        {
            CtrlHelper.ThrowWebAPIError(string.Format("No {0}.{1}; use IConnectSettings.{2} instead", 
                                                        type, method, method));
        }

        /// <summary>
        /// Binds EmailConnectorSend to the IConnectSettings collection with four string parameters,
        /// and returns the number of actions it added, which is one.
        /// </summary>
        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder)
        {
            int nActions = 0;
            {
                // https://www.asp.net/web-api/overview/odata-support-in-aspnet-web-api/odata-actions#binding
                // https://www.asp.net/web-api/overview/odata-support-in-aspnet-web-api/odata-actions
                ActionConfiguration act = modelBuilder.EntityType<IConnectSettings>().Collection.Action("EmailConnectorSend");
                act.Parameter<string>("To");
                act.Parameter<string>("Subject");
                act.Parameter<string>("BodyTEXT");
                act.Parameter<string>("BodyHTML");
                act.ReturnsCollectionFromEntitySet<IConnectSettings>("IConnectSettings");
                ++nActions;

            }

            return nActions;
        }

        [HttpPost]
        public IHttpActionResult EmailConnectorSend(ODataActionParameters parameters)
        {
            // ODataActionParameters is a dictionary, so indexing throws if a parameter is absent,
            // and a non-string value fails the cast.
            var to = (string)parameters["To"];
            var subject = (string)parameters["Subject"];
            var textBody = (string)parameters["BodyTEXT"];
            var htmlBody = (string)parameters["BodyHTML"];
            // Only the recipient is logged, not the subject or either body.
            Log.OData.DebugFormat("[{0}] EmailConnectorSend request: To='{1}'", SRIdentityName, to);

            EmailOutConnect instance = null;
            // The lock is keyed by the schema and this method's name, so concurrent send requests
            // for this type contend for it.
            using (var l = LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
            { 
                // A false return from the service becomes a generic Web API error.
                if(!SRServiceContext.EmailConnectorSend(SRRequestContext, to, subject, textBody, htmlBody))
                {
                    CtrlHelper.ThrowWebAPIError("Sending email is not possible.");
                }
            }
            return Ok(instance.AsQueryable());
        }

        protected override EntitySchema SRTypeSchema { get { return IConnectSettings.Schema; } }

        public IConnectSettingsController(IBLServices handler): base(handler)
        {
            Initialize_IConnectSettingsController();
        }
        private void Initialize_IConnectSettingsController()
        {
        }
    }

}
