/*
 * Initialise builds a Unity container holding only the given IBLServices handler and installs it
 * as the Web API dependency resolver, so controllers whose constructors ask for IBLServices
 * receive that same handler.
 */
using System.Net.Http;
using System.Web.Http.Dependencies;
using System.Web.Http.Filters;
using Com.JalreNix.Util;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Base.Services;
using Unity;
using Unity.WebApi;

using System.Web;
using System.Web.Http;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.OData.Edm;
using Microsoft.AspNet.OData.Routing;

namespace Com.JalreNix.OData.WebApiHost
{
    public static class Bootstrapper
    {
        public static void Initialise(HttpConfiguration config, IBLServices handler)
        {
            var container = BuildUnityContainer(handler);

            config.DependencyResolver = new UnityDependencyResolver(container);
        }
        
        private static IUnityContainer BuildUnityContainer(IBLServices handler)
        {
            var container = new UnityContainer();
            // RegisterInstance shares this one object across every resolution, so all controllers
            // work against the same service handle.
            container.RegisterInstance<IBLServices>(handler);

            return container;
        }
    } // class
} // ns
