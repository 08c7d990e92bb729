/*
 * Declares connector operations: creating web-service and inbound-email connector entities,
 * refreshing connector license status, and sending mail through the email connector.
 */
using Com.JalreNix.Base.ModelData;
using System.Collections.Generic;

namespace Com.JalreNix.Base.Services
{
    public interface IConnectorMgr
    {
        WebSvcConnect CreateWebSvc(RequestInfo reqInfo, string title, string comment, bool active);

        EmailInInstance CreateEmailInInstance(RequestInfo reqInfo, string title, string comment, bool active);

        IEnumerable<IConnectInstance> RefreshLicStatus(RequestInfo ReqInfo);

        bool EmailConnectorSend(RequestInfo reqInfo, string to, string subject, string bodyT, string bodyH);

    }
}
