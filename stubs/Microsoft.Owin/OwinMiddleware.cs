// Stand-in for Microsoft.Owin.dll (Katana): middleware base, the app builder that chains it,
// and the Use extensions of IAppBuilder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Builder;

namespace Microsoft.Owin
{
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next) { Next = next; }
        protected OwinMiddleware Next { get; set; }
        public abstract Task Invoke(IOwinContext context);
    }

    internal sealed class LambdaMiddleware : OwinMiddleware
    {
        private readonly Func<IOwinContext, Func<Task>, Task> _handler;
        public LambdaMiddleware(OwinMiddleware next, Func<IOwinContext, Func<Task>, Task> handler) : base(next) { _handler = handler; }
        public override Task Invoke(IOwinContext context) => _handler(context, () => Next.Invoke(context));
    }

    internal sealed class NotFoundMiddleware : OwinMiddleware
    {
        public NotFoundMiddleware() : base(null) { }
        public override Task Invoke(IOwinContext context) { context.Response.StatusCode = 404; return Task.CompletedTask; }
    }
}

namespace Microsoft.Owin.Builder
{
    /// <summary>Collects middleware in order; Build chains it, ending in a 404.</summary>
    public class AppBuilder : global::Owin.IAppBuilder
    {
        private readonly List<Func<OwinMiddleware, OwinMiddleware>> _items = new List<Func<OwinMiddleware, OwinMiddleware>>();
        public AppBuilder() : this(new Dictionary<string, object>(StringComparer.Ordinal)) { }
        private AppBuilder(IDictionary<string, object> properties) { Properties = properties; }
        public IDictionary<string, object> Properties { get; }

        public global::Owin.IAppBuilder Use(object middleware, params object[] args)
        {
            // Only these two forms are accepted; Katana's AppBuilder also takes OWIN app
            // delegates, middleware instances and types with a suitable constructor and Invoke
            // method, which throw NotSupportedException here.
            if (middleware is Func<OwinMiddleware, OwinMiddleware> f)
                _items.Add(f);
            else if (middleware is Type t && typeof(OwinMiddleware).IsAssignableFrom(t))
                _items.Add(next => (OwinMiddleware)Activator.CreateInstance(t, new object[] { next }.Concat(args ?? new object[0]).ToArray()));
            else
                throw new NotSupportedException("Unsupported middleware: " + middleware);
            return this;
        }

        public global::Owin.IAppBuilder New() => new AppBuilder(Properties);

        public object Build(Type returnType)
        {
            OwinMiddleware app = new NotFoundMiddleware();
            for (int i = _items.Count - 1; i >= 0; i--)
                app = _items[i](app);
            if (returnType == null || returnType.IsInstanceOfType(app))
                return app;
            // Katana converts the pipeline to other delegate types through its registered
            // signature conversions; here only this OWIN app delegate is produced.
            if (returnType == typeof(Func<IDictionary<string, object>, Task>))
                return new Func<IDictionary<string, object>, Task>(env => app.Invoke(new OwinContext(env)));
            throw new NotSupportedException("Cannot build " + returnType);
        }
    }
}

namespace Owin
{
    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args) => app.Use(typeof(T), args);

        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
            => app.Use(new Func<OwinMiddleware, OwinMiddleware>(next => new LambdaMiddleware(next, handler)));
    }
}
