using System;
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
	/// <summary>
	/// To indicate that access shall be limited to local clients from upon
	/// targeted controllers or actions.
	/// </summary>
	[AttributeUsage (AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
	public sealed class AllowLocalAttribute : Attribute
	{
		public AllowLocalAttribute ()
		{
		}
	}
}
