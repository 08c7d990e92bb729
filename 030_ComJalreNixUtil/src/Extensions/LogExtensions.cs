using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Extensions
{
    /// <summary>
    /// Logging shortcuts on ILog: method-call tracing and errors that carry the caller's stack.
    /// </summary>
    public static class LogExtensions
    {
        /// <summary>
        /// Logs (debug) a call of method on the caller type, with T naming the context the call runs in and the
        /// arguments taken from the properties of args, e.g. new { sel, filter }: "ADExecutor.GetQueryDataAsync
        /// [QueryContext] (sel=..., filter=...)". Nothing is formatted when debug logging is off.
        /// </summary>
        public static void MethodCall<T>(this ILog log, Type caller, [CallerMemberName] string method = "", object args = null)
        {
            if (log == null || !log.IsDebugEnabled)
                return;
            string argstr = args == null ? "" : string.Join(", ", args.GetType().GetProperties().Select(p => p.Name + "=" + (p.GetValue(args) ?? "null")));
            log.DebugFormat("{0}.{1} [{2}] ({3})", caller?.Name ?? "?", method, typeof(T).Name, argstr);
        }

        /// <summary>
        /// Logs an error together with an exception that holds the message and the stack of the caller, so the
        /// log shows where the error was found; a given inner exception is kept in it.
        /// </summary>
        public static void ErrorException(this ILog log, string message, Exception inner = null, [CallerMemberName] string method = "")
        {
            if (log == null)
                return;
            Exception ex;
            try { throw new Exception(message, inner); }
            catch (Exception thrown) { ex = thrown; }
            log.Error(ex, method + ": " + message + Environment.NewLine + Environment.StackTrace);
        }
    }
}
