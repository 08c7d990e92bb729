// Stand-in for Unity.WebApi.dll: Web API's dependency resolver over a Unity 5 container. Services
// the container cannot give return null (none), so Web API falls back to its defaults.
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;
using Unity;
using Unity.Exceptions;

namespace Unity.WebApi
{
    public class UnityDependencyResolver : IDependencyResolver
    {
        protected IUnityContainer Container { get; }

        public UnityDependencyResolver(IUnityContainer container)
        {
            Container = container ?? throw new ArgumentNullException(nameof(container));
        }

        public object GetService(Type serviceType)
        {
            if ((serviceType.IsInterface || serviceType.IsAbstract) && !Container.IsRegistered(serviceType))
                return null;
            try { return Container.Resolve(serviceType); }
            catch (ResolutionFailedException) { return null; }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            try { return Container.ResolveAll(serviceType); }
            catch (ResolutionFailedException) { return new object[0]; }
        }

        /// <summary>Per-request scope: a child container, disposed with the request.</summary>
        public IDependencyScope BeginScope() => new UnityDependencyResolver(Container.CreateChildContainer());

        public void Dispose() => Container.Dispose();
    }
}
