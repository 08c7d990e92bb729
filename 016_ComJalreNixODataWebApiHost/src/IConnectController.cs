/*
 * Exposes IConnect as an OData controller for the ConnectEditor role, denied in slave mode, but
 * turns both read paths into errors so that clients use IConnectInstance or IConnectSettings
 * instead. Each override builds its message from the schema's class name and the current method's
 * name. The constructor only forwards the services handler to the base controller.
 */
using System;
using System.Linq;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;

using Microsoft.OData.Edm;

using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.ModelData;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using System.Reflection;

namespace Com.JalreNix.OData.WebApiHost
{
    [SlaveModeDenied]
    // Do not use AllowIConnectRead: IConnectInstance provides everything we need for reading 
    [AllowRole(Roles = "ConnectEditor")]
    public class IConnectController : AuthorizedController<IConnect>
    {
        /// <summary>
        /// Disable IConnect.Get; use IConnectSettings instead to control access
        /// </summary>
        public override IQueryable<IConnect> Get()
        {
            // The message reads like 'No <class>.Get; use IConnectInstance.Get or
            // IConnectSettings.Get instead', with <class> taken from SRTypeSchema.
            CtrlHelper.ThrowWebAPIError(string.Format("No {0}.{1}; use IConnectInstance.{2} or IConnectSettings.{2} instead", 
                                                    SRTypeSchema.ClassName, MethodBase.GetCurrentMethod().Name, "Get"));
            return null;
        }

        /// <summary>
        /// Disable IConnect.GetEntityByKey; use IConnectSettings instead to control access
        /// </summary>
        protected override IConnect GetEntityByKey([FromODataUri] Int64 key)
        {
            CtrlHelper.ThrowWebAPIError(string.Format("No {0}.{1}; use IConnectInstance.{2} or IConnectSettings.{2} instead", 
                                                    SRTypeSchema.ClassName, MethodBase.GetCurrentMethod().Name, "GetEntityByKey"));
            return null;
        }

        /// <summary>
        /// Points the base controller at the IConnect schema; the error messages above also read
        /// the class name from it.
        /// </summary>
        protected override EntitySchema SRTypeSchema { get { return IConnect.Schema; } }

        public IConnectController(IBLServices handler): base(handler)
        {
            Initialize_IConnectController();
        }
        private void Initialize_IConnectController()
        {
        }
    }

}
