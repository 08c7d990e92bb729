/*
 * An authorization filter for Web API whose IsAuthorized override returns true for every request,
 * so a controller or action marked with it is never rejected by this check.
 */
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Security.Principal;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Util;

using Microsoft.Owin;
using System.Web.Http.Filters;
using Microsoft.Owin.Security.OAuth;
using System.Security.Claims;
using Com.JalreNix.Base.Services;

namespace Com.JalreNix.OData.WebApiHost
{
	public class AllowBasicAuthAttribute : AuthorizeAttribute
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
