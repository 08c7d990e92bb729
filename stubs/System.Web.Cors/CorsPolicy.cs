// Stand-in for System.Web.Cors.dll (Microsoft.AspNet.Cors): the CORS policy that the
// Microsoft.Owin.Cors stand-in evaluates.
using System.Collections.Generic;

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public bool AllowAnyHeader { get; set; }
        public bool AllowAnyMethod { get; set; }
        public bool AllowAnyOrigin { get; set; }
        public IList<string> Headers { get; } = new List<string>();
        public IList<string> Methods { get; } = new List<string>();
        public IList<string> Origins { get; } = new List<string>();
        /// <summary>Seconds a browser may cache the preflight answer (Access-Control-Max-Age).</summary>
        public long? PreflightMaxAge { get; set; }
        /// <summary>Allows credentials (cookies, Authorization) on cross-origin requests.</summary>
        public bool SupportsCredentials { get; set; }
    }
}
