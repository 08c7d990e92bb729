// Stand-in for Microsoft.Owin.dll (Katana): the OWIN context, request and response over the
// OWIN environment dictionary, as filled by the Microsoft.Owin.Hosting stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
        IDictionary<string, object> Environment { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public interface IOwinRequest
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        string Method { get; set; }
        string Scheme { get; set; }
        bool IsSecure { get; }
        HostString Host { get; }
        PathString PathBase { get; set; }
        PathString Path { get; set; }
        QueryString QueryString { get; set; }
        Uri Uri { get; }
        IHeaderDictionary Headers { get; }
        string ContentType { get; }
        Stream Body { get; set; }
        CancellationToken CallCancelled { get; }
        string RemoteIpAddress { get; }
        int? RemotePort { get; }
        string LocalIpAddress { get; }
        int? LocalPort { get; }
        IPrincipal User { get; set; }
        T Get<T>(string key);
        IOwinRequest Set<T>(string key, T value);
    }

    public interface IOwinResponse
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        IHeaderDictionary Headers { get; }
        long? ContentLength { get; set; }
        string ContentType { get; set; }
        Stream Body { get; set; }
        void Write(string text);
        Task WriteAsync(string text);
        Task WriteAsync(byte[] data);
        T Get<T>(string key);
        IOwinResponse Set<T>(string key, T value);
    }

    public class OwinContext : IOwinContext
    {
        /// <summary>
        /// Katana's parameterless OwinContext seeds the request and response bodies with
        /// Stream.Null; this leaves both bodies unset, so Response.Write on such a context throws
        /// NullReferenceException.
        /// </summary>
        public OwinContext() : this(new Dictionary<string, object>(StringComparer.Ordinal)) { }
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
            Authentication = new AuthenticationManager(this);
        }
        public IDictionary<string, object> Environment { get; }
        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }
        public IAuthenticationManager Authentication { get; }
        public T Get<T>(string key) => Env.Get<T>(Environment, key);
        public IOwinContext Set<T>(string key, T value) { Environment[key] = value; return this; }
    }

    internal static class Env
    {
        /// <summary>
        /// A value of another type gives default(T) here, where Katana's Get casts it and throws
        /// InvalidCastException.
        /// </summary>
        internal static T Get<T>(IDictionary<string, object> env, string key) => env.TryGetValue(key, out object v) && v is T t ? t : default(T);
        internal static IHeaderDictionary Headers(IDictionary<string, object> env, string key)
        {
            object v;
            if (env.TryGetValue(key, out v) && v is IHeaderDictionary h) return h;
            var hd = new HeaderDictionary();
            // Katana wraps the header dictionary already in the environment; this copies it into a
            // new case-insensitive HeaderDictionary and stores that in its place, so a host still
            // holding the original dictionary misses later header changes.
            if (v is IDictionary<string, string[]> d) foreach (var kv in d) hd[kv.Key] = kv.Value;
            env[key] = hd;
            return hd;
        }
        internal static int? Int(IDictionary<string, object> env, string key) => int.TryParse(Get<string>(env, key), out int i) ? i : (int?)null;
    }

    public class OwinRequest : IOwinRequest
    {
        public OwinRequest(IDictionary<string, object> environment) { Environment = environment; }
        public IDictionary<string, object> Environment { get; }
        public IOwinContext Context => new OwinContext(Environment);
        public T Get<T>(string key) => Env.Get<T>(Environment, key);
        public IOwinRequest Set<T>(string key, T value) { Environment[key] = value; return this; }
        public string Method { get => Get<string>("owin.RequestMethod"); set => Set("owin.RequestMethod", value); }
        public string Scheme { get => Get<string>("owin.RequestScheme"); set => Set("owin.RequestScheme", value); }
        public bool IsSecure => string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase);
        public HostString Host => new HostString(Headers.Get("Host") ?? (LocalIpAddress + ":" + LocalPort));
        public PathString PathBase { get => new PathString(Get<string>("owin.RequestPathBase")); set => Set("owin.RequestPathBase", value.Value ?? ""); }
        public PathString Path { get => new PathString(Get<string>("owin.RequestPath")); set => Set("owin.RequestPath", value.Value ?? ""); }
        public QueryString QueryString { get => new QueryString(Get<string>("owin.RequestQueryString")); set => Set("owin.RequestQueryString", value.Value ?? ""); }
        public Uri Uri => new Uri(Scheme + "://" + Host + PathBase + Path + QueryString);
        public IHeaderDictionary Headers => Env.Headers(Environment, "owin.RequestHeaders");
        public string ContentType => Headers.Get("Content-Type");
        public Stream Body { get => Get<Stream>("owin.RequestBody"); set => Set("owin.RequestBody", value); }
        public CancellationToken CallCancelled => Get<CancellationToken>("owin.CallCancelled");
        public string RemoteIpAddress => Get<string>("server.RemoteIpAddress");
        public int? RemotePort => Env.Int(Environment, "server.RemotePort");
        public string LocalIpAddress => Get<string>("server.LocalIpAddress");
        public int? LocalPort => Env.Int(Environment, "server.LocalPort");
        public IPrincipal User { get => Get<IPrincipal>("server.User"); set => Set("server.User", value); }
    }

    public class OwinResponse : IOwinResponse
    {
        public OwinResponse(IDictionary<string, object> environment) { Environment = environment; }
        public IDictionary<string, object> Environment { get; }
        public IOwinContext Context => new OwinContext(Environment);
        public T Get<T>(string key) => Env.Get<T>(Environment, key);
        public IOwinResponse Set<T>(string key, T value) { Environment[key] = value; return this; }
        public int StatusCode { get => Environment.ContainsKey("owin.ResponseStatusCode") ? Get<int>("owin.ResponseStatusCode") : 200; set => Set("owin.ResponseStatusCode", value); }
        public string ReasonPhrase { get => Get<string>("owin.ResponseReasonPhrase"); set => Set("owin.ResponseReasonPhrase", value); }
        public IHeaderDictionary Headers => Env.Headers(Environment, "owin.ResponseHeaders");
        public long? ContentLength
        {
            get => long.TryParse(Headers.Get("Content-Length"), out long l) ? l : (long?)null;
            set { if (value.HasValue) Headers.Set("Content-Length", value.Value.ToString()); else Headers.Remove("Content-Length"); }
        }
        public string ContentType { get => Headers.Get("Content-Type"); set => Headers.Set("Content-Type", value); }
        public Stream Body { get => Get<Stream>("owin.ResponseBody"); set => Set("owin.ResponseBody", value); }
        public void Write(string text) { byte[] b = Encoding.UTF8.GetBytes(text); Body.Write(b, 0, b.Length); }
        public Task WriteAsync(string text) => WriteAsync(Encoding.UTF8.GetBytes(text));
        public Task WriteAsync(byte[] data) => Body.WriteAsync(data, 0, data.Length);
    }
}
