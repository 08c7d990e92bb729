using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Filters;
using System.Web.Http.ModelBinding;
using System.Web.Http.Tracing;
using Microsoft.AspNet.OData;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Util.Entities.WebApiSupport;

/// <summary>
/// Message handler to disable caching
/// </summary>
public class NoCacheMessageHandler : DelegatingHandler
{
    /// <summary>
    /// Runs the rest of the pipeline first, so the no-cache header is added to every response,
    /// including error responses produced further down.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Cache-Control is replaced, not merged, so any caching directive set by a controller is
        // overwritten here.
        var Response = await base.SendAsync(request, cancellationToken);

        // Set Cache-Control to no cache (NoStore = true)
        Response.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache       = true,
            NoStore       = true,
            MustRevalidate = true
        };
        return Response;
    }
}

/// <summary>
/// ControllerExceptionFilter
/// </summary>
public class ControllerExceptionFilter : System.Web.Http.Filters.ExceptionFilterAttribute
{
    public override void OnException(HttpActionExecutedContext context)
    {
        if (context.Exception != null)
        {
            // Any unhandled controller exception becomes a 500 built by MakeMessage, so clients
            // never see a bare framework error page.
            context.Response = WebApiHelper.MakeMessage(HttpStatusCode.InternalServerError, context.Request, context.Exception);
        }

    }
}

/// <summary>
/// InvalidModelFilter
/// </summary>
public class InvalidModelFilter : ActionFilterAttribute
{
    public override void OnActionExecuting(System.Web.Http.Controllers.HttpActionContext actionContext) 
    {
        if (!actionContext.ModelState.IsValid) {
            // Setting Response here short-circuits the action: it never runs when binding or
            // validation failed, and the client gets a 400 carrying the model state.
            actionContext.Response = WebApiHelper.MakeMessage(HttpStatusCode.BadRequest, actionContext.Request, actionContext.ModelState);
        }    
    }
}

/// <summary>
/// TraceWriter
/// </summary>
public class TraceWriter : ITraceWriter
{
    /// <summary>
    /// Pairs Begin and End trace records on one stack shared by all requests to measure how long
    /// each step took.
    /// </summary>
    private class PerformanceTracer
    {
        public int AddEnter(TraceRecord enter)
        {
            // ConcurrentStack keeps push and pop thread-safe, but concurrent requests interleave
            // on the same stack, so pairing is only strictly LIFO within serial traffic.
            _OpenEnters.Push(enter);
            var depth = _OpenEnters.Count;
            // The max depth is tracked but never read in the shown code.
            if (depth > _maxDepth)
            {
                _maxDepth = depth;
            }

            return depth;
        }

        public double AddLeave(TraceRecord leave)
        {
            var enter = _Match(leave);
            if (enter == null)
            {
                // An End with no matching Begin gets runtime 0, which WriteTrace then omits from
                // the message.
                return 0;
            }

            var run = (leave.Timestamp - enter.Timestamp);
            return run.TotalMilliseconds;
        }

        private TraceRecord? _Match(TraceRecord leave)
        {
            if (_OpenEnters.IsEmpty)
            {
                return null;
            }

            // Remembers the depth before popping so the log can report how many entries a failed
            // match discarded.
            var depth = _OpenEnters.Count;
            while (!_OpenEnters.IsEmpty)
            {
                TraceRecord? enter = null;
                if (_OpenEnters.TryPop(out enter))
                {
                    // A record matches only on the same request, operation and operator; every
                    // non-matching entry popped before it is lost, so its own End later reports 0
                    // ms.
                    if (enter.RequestId == leave.RequestId && enter.Operation == leave.Operation && enter.Operator == leave.Operator)
                    {
                        return enter;
                    }
                    else
                    {
                        Log.WebAPI.DebugFormat("###Non-LIFO LEAVE trace message: {0}.{1}, not matching {2}.{3}", leave.Operator, leave.Operation, enter.Operator, enter.Operation);
                    }
                }
            }
            
            // Reaching here means the whole stack was emptied without a match; every open Begin is
            // dropped.
            Log.WebAPI.DebugFormat("###Non-LIFO LEAVE trace message: {0}.{1}, {2} stack entries consumed!", leave.Operator, leave.Operation, depth);
            return null;
        }

        private ConcurrentStack<TraceRecord> _OpenEnters = new();

        private int _maxDepth = 0;
    }

    private PerformanceTracer _Tracer = new();

    /// <summary>
    /// ctor
    /// </summary>
    public TraceWriter()
    {
        // Marks the trace extension type as a logger boundary for the WebAPI log.
        Log.WebAPI.SetLoggerBoundary(typeof(ITraceWriterExtensions));
    }

    public void Trace(HttpRequestMessage request, string category, TraceLevel level, Action<TraceRecord> traceAction)
    {
        var record = new TraceRecord(request, category, level);
        // The record is empty until the callback fills in Kind, Operator, Operation and Message,
        // so the inspection below must come after this call.
        traceAction(record);

        if (record.Kind == TraceKind.Begin)
        {
            // The depth is computed only for its side effect on the stack; the value itself goes
            // unused.
            var depth = _Tracer.AddEnter(record);
            WriteTrace(record, "ENTER");
        }
        else
        {
            if (record.Kind == TraceKind.End)
            {
                var runtime = _Tracer.AddLeave(record);
                WriteTrace(record, "LEAVE", runtime);
            }
            else
            {
                WriteTrace(record, "-");
            }
        }
    }

    protected void WriteTrace(TraceRecord rec, string kind, double runtime = 0)
    {
        var msg = $"{kind} {rec.Operator}.{rec.Operation}(";
        // A zero runtime covers both ENTER/other lines and an unmatched LEAVE, so neither prints a
        // duration; e.g. 12.6 prints as "13ms ".
        if (runtime > 0)
        {
            msg += runtime.ToString("N0") + "ms ";
        }
        if (!string.IsNullOrWhiteSpace( rec.Message ))
        {
            // Line breaks are removed so each trace stays on one log line.
            msg += Log.RemoveLinebreaks( rec.Message );
        }
        msg += ")";

        // Levels not listed here, such as Off, write nothing. Fatal is logged at Error level.
        switch (rec.Level )
        {
            case TraceLevel.Debug:
                {
                    Log.WebAPI.Debug(rec.Category + ": " + msg);
                    break;
                }
            case TraceLevel.Error:
                {
                    Log.WebAPI.Error(rec.Category + ": " + msg);
                    break;
                }
            case TraceLevel.Fatal:
                {
                    Log.WebAPI.Error(rec.Category + ": " + msg);
                    break;
                }
            case TraceLevel.Info:
                {
                    Log.WebAPI.Info(rec.Category + ": " + msg);
                    break;
                }
            case TraceLevel.Warn:
                {
                    Log.WebAPI.Warn(rec.Category + ": " + msg);
                    break;
                }
        } // switch
    }
}

/// <summary>
/// CtrlHelper
/// </summary>
public static class CtrlHelper
{
    #region Framework
    /// <summary>
    /// OptimizeODataLogging
    /// </summary>
    public static void OptimizeODataLogging()
    {
    }
    #endregion // Framework

    #region MessageHelpers
    /// <summary>
    /// Throw http error from message
    /// </summary>
    /// <param name="msg">Error response</param>
    public static void ThrowHttpError(string msg, HttpStatusCode err, string log = "")
    {
        // Builds a response from the text and status, then logs and throws it through the overload
        // below.
        ThrowHttpError(WebApiHelper.MakeMessage(err, msg), log);
    }

    /// <summary>
    /// Throw http error from message
    /// </summary>
    /// <param name="msg">Error response</param>
    public static void ThrowHttpError(HttpResponseMessage msg, string log = "")
    {
        // Logs before throwing, because the HttpResponseException ends the action and Web API
        // sends msg as the response.
        Log.OData.ErrorFormat("[{0}]{1}", log, msg.ToString());
        throw new HttpResponseException(msg);
    }
    
    /// <summary>
    /// Throw http error from model state
    /// </summary>
    public static void ThrowHttpError(HttpRequestMessage Request, ModelStateDictionary ModelState, HttpStatusCode code = HttpStatusCode.BadRequest)
    {
        ThrowHttpError(WebApiHelper.MakeMessage(code, Request, ModelState), "");
    }

    /// <summary>
    /// ThrowForbiddenError
    /// </summary>
    public static void ThrowForbiddenError(string log, string? msg = null)
    {
        // When no client message is given, the log tag also serves as the response text.
        msg ??= log;
        ThrowHttpError(msg, HttpStatusCode.Forbidden, log);
    }

    /// <summary>
    /// ThrowNotFoundError
    /// </summary>
    public static void ThrowNotFoundError(string msg)
    {
        ThrowHttpError(msg, HttpStatusCode.NotFound);
    }

    /// <summary>
    /// ThrowWebAPIError
    /// </summary>
    public static void ThrowWebAPIError(HttpStatusCode code, string msg)
    {
        ThrowHttpError(msg, code);
    }

    /// <summary>
    /// ThrowWebAPIError
    /// </summary>
    public static void ThrowWebAPIError(string msg)
    {
        ThrowHttpError(msg, HttpStatusCode.BadRequest);
    }
    #endregion // MessageHelpers
    #region Parameters
    /// <summary>
    /// GetParamOptional
    /// </summary>
    public static T? GetParamOptional<T>(System.Collections.Hashtable? parameters, string Name, T Default)
    {
        if ((parameters != null) && parameters.ContainsKey(Name))
        {
            // A direct cast: a value of another type throws InvalidCastException, and a stored
            // null gives default(T).
            return (T)parameters[Name];
        }
        else
        {
            return Default;
        }
    }

    /// <summary>
    /// GetParamRequired
    /// </summary>
    public static T GetParamRequired<T>(System.Collections.Hashtable? parameters, string Name, T typeval)
    {
        if (parameters != null)
        {
            try
            {
                var val = parameters[Name];
                if (val == null)
                {
                    // Thrown inside the try, so the catch rewraps it as "Parameter 'Name':
                    // missing".
                    throw new Exception("missing");
                }
                else
                {
                    if (val is T )
                    {
                        return (T)val;
                    }
                }
            }
            catch(Exception e)
            {
                // All failures inside the try are rewrapped with the parameter name, so callers
                // see a plain Exception, not an HTTP error.
                throw new Exception($"Parameter '{Name}': {e.Message}");
            }
            
        }
        else
        {
            throw new Exception($"Missing parameter '{Name}'");
        }

        // Reached when the value exists but is not a T; typeval is used only for its runtime type
        // name, so passing null here throws.
        throw new Exception($"Unexpected type '{typeval.GetType().Name}' of parameter '{Name}'");
    }
    
    /// <summary>
    /// GetParamOptional
    /// </summary>
    public static T? GetParamOptional<T>(ODataActionParameters? parameters, string Name, T Default)
    {
        if ((parameters != null) && parameters.TryGetValue(Name, out var current))
        {
            // Key present with a null value returns default(T), not Default.
            return (T)current;
        }
        else
        {
            return Default;
        }
    }

    /// <summary>
    /// GetDateParam
    /// </summary>
    public static DateTime GetDateParam(ODataActionParameters? parameters, string Name)
    {
        if ((parameters != null) && parameters.TryGetValue(Name, out var current))
        {
            if (current == null)
            {
                // Null, missing and unsupported types all yield DateTime.MinValue, so callers
                // cannot tell them apart.
                return default(DateTime);
            }
            if (current is DateTime dt)
            {
                return dt;
            }
            if (current is DateTimeOffset dto)
            {
                // A DateTimeOffset is normalised to UTC; e.g. 10:00+02:00 becomes 08:00 UTC.
                return dto.UtcDateTime;
            }
        }
        
        return default(DateTime);
    }

    /// <summary>
    /// HasParamValue
    /// </summary>
    public static bool HasParamValue(ODataActionParameters? parameters, string Name)
    {
        if (parameters == null)
        {
            return false;
        }
        // True even when the stored value is null.
        return parameters.ContainsKey(Name);
    }
    
    /// <summary>
    /// GetParamRequired
    /// </summary>
    public static T GetParamRequired<T>(ODataActionParameters? parameters, string Name, T typeval)
    {
        if (parameters != null)
        {
            try
            {
                // The dictionary indexer throws KeyNotFoundException for a missing name, which the
                // catch reports as a parameter error.
                var current = parameters[Name];
                if (current is T)
                {
                    return (T)current;
                }
            }
            catch(Exception e)
            {
                throw new Exception($"Parameter '{Name}': {e.Message}");
            }
            
        }
        else
        {
            throw new Exception($"Missing parameter '{Name}'");
        }

        throw new Exception($"Unexpected type '{typeval!.GetType().Name}' of parameter '{Name}'");
    }

    /// <summary>
    /// GetParamRequired
    /// </summary>
    public static object GetParamRequired(ODataActionParameters? parameters, string Name)
    {
        if (parameters != null)
        {
            // Missing names throw KeyNotFoundException unwrapped; null values are returned as is.
            return parameters[Name];
        }
        else
        {
            throw new Exception($"Missing parameter '{Name}'");
        }
    }

    /// <summary>
    /// GetListParamRequired
    /// </summary>
    public static T[] GetListParamRequired<T>(ODataActionParameters? parameters, string Name)
    {
        IEnumerable<T>? list = null;
        if (parameters != null)
        {
            // A value present but not an IEnumerable<T> is treated as missing.
            list = parameters[Name] as IEnumerable<T>;
        }

        if (list != null)
        {
            // Copies into an array so the caller does not hold the original binding collection.
            return list.ToArray();
        }
        else
        {
            throw new Exception($"Missing parameter '{Name}'");
        }
    }

    /// <summary>
    /// GetListParamOptional
    /// </summary>
    public static T[] GetListParamOptional<T>(ODataActionParameters? parameters, string Name, T[] Default)
    {
        // A missing key returns Default, and so does a value that is null or not an
        // IEnumerable<T>.
        if (HasParamValue(parameters, Name) == false)
        {
            return Default;
        }

        IEnumerable<T>? list = null;
        if (parameters != null)
        {
            list = parameters[Name] as IEnumerable<T>;
        }

        if (list != null)
        {
            return list.ToArray();
        }

        return Default;
    }

    /// <summary>
    /// GetListParamOptional
    /// </summary>
    public static T[] GetListParamOptional<T>(ODataActionParameters? parameters, string Name)
    {
        // Default is a fresh empty array per call, so callers may keep it without sharing state.
        return GetListParamOptional(parameters, Name, new T[0]);
    }
    #endregion // Parameters
}
