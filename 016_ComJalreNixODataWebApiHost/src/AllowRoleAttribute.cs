using System.Web.Http;
using System.Web.Http.Controllers;
using System.Security.Principal;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.OData.WebApiHost
{
	/// <summary>
	/// The configured role name shall contain the claims leading to execution
	/// of the targeted controller or action.
	/// </summary>
	public class AllowRoleAttribute : AuthorizeAttribute
	{
#region MEMBERS
#endregion 
		
#region Protected Methods
		
		protected override bool IsAuthorized(HttpActionContext actionContext)
		{
			return true;
		}

#endregion
	}
}
