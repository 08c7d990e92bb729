using Com.JalreNix.Util.Util;
using System;
using System.Collections.Generic;

namespace Com.JalreNix.Util.Logging
{
    /// <summary>
    /// A simple log interface.
    /// </summary>
    /// <remarks>
    /// Based on Common.Logging and IBM's Asset Management Services;<p/>
    /// Common.Logging wolud be ideal, but sadly it's not compatible with .Net Core.<p/>
    /// <p/>
    /// It defines an enormous amount of methods per level. Implementations shouldn't have to worry to much about these, choose one of DebugFormat or Debug.<p/>
    /// <p/>
    /// Strings are using the {string}.Format semantics.<p/>
    /// <p/>
    /// </remarks>
    public abstract class ILog
    {
        /// <summary>
        /// Allows you to set the fully qualified assembly boundaries. Use this to correct the call stack.
        /// </summary>
        /// <remarks>
        /// For application targets in .NET 4.0, the callStackBoundary is ignored,
        /// and rendered as N/A (because it always returns the correct calling method and should actually be dropped).
        /// For Silverlight and Compact Framework implementations, this isn't possible at all.
        /// </remarks>
        public abstract void SetLoggerBoundary(Type callStackBoundary);
        /// <summary>
        /// Allows you to add a type to the ignore stack of the logging manager.
        /// All of these wont show up as long as they are added prior to the first call from the type itself (because it caches).
        /// </summary>
        /// <param name="typeToIgnore"></param>
        public abstract void AddTypeToIgnore(Type typeToIgnore);

        /// <summary>
        /// Sets the minimal required log level.
        /// </summary>
        /// <param name="Threshold">Level of the new threshold</param>
        public abstract void SetLogLevel(Log.Level Threshold);

        public abstract Boolean IsDebugEnabled { get; }
        public abstract Boolean IsInfoEnabled { get; }
        public abstract Boolean IsWarnEnabled { get; }
        public abstract Boolean IsErrorEnabled { get; }

        // Classic implementation approach, copied from Common.Logging.

        public abstract void Debug(Object message);
        public abstract void Debug(Exception exception, Object message);
        public abstract void DebugFormat(String format, Object arg0);
        public abstract void DebugFormat(String format, params Object[] args);
        public abstract void DebugFormat(String format, Object arg0, Object arg1);
        public abstract void DebugFormat(String format, Object arg0, Object arg1, Object arg2);

        public abstract void Info(Object message);
        public abstract void Info(Exception exception, Object message);
        public abstract void InfoFormat(String format, Object arg0);
        public abstract void InfoFormat(String format, params Object[] args);
        public abstract void InfoFormat(String format, Object arg0, Object arg1);
        public abstract void InfoFormat(String format, Object arg0, Object arg1, Object arg2);

        public abstract void Warn(Object message);
        public abstract void Warn(Exception exception, Object message);
        public abstract void WarnFormat(String format, Object arg0);
        public abstract void WarnFormat(String format, params Object[] args);
        public abstract void WarnFormat(Exception exception, String format, params Object[] args);
        public abstract void WarnFormat(String format, Object arg0, Object arg1);
        public abstract void WarnFormat(String format, Object arg0, Object arg1, Object arg2);

        public abstract void Error(Object message);
        public abstract void Error(Exception exception, Object message);
        public abstract void ErrorFormat(String format, Object arg0);
        public abstract void ErrorFormat(Exception exception, String format, Object arg0);
        public abstract void ErrorFormat(String format, params Object[] args);
        public abstract void ErrorFormat(Exception exception, String format, params Object[] args);
        public abstract void ErrorFormat(String format, Object arg0, Object arg1);
        public abstract void ErrorFormat(Exception exception, String format, Object arg0, Object arg1);
        public abstract void ErrorFormat(String format, Object arg0, Object arg1, Object arg2);
        public abstract void ErrorFormat(Exception exception, String format, Object arg0, Object arg1, Object arg2);

        /// <summary>
        /// An optional component that want to perform an Assert and wants the (default) reaction to be confiureable, for example to release its own resources.
        /// </summary>
        public interface IAssertWriter
        {
            void WriteAssertError(string message);
        }

        public void SetAssertWriter(IAssertWriter writer)
        {
            _AssertWriter = writer;
        }
        private IAssertWriter _AssertWriter;

        /// <summary>
        /// Custom API - allows to log a call Stack should the transmitted condition evaluate to falls.
        /// </summary>
        /// <param name="cond">Condition to evaluate</param>
        /// <param name="message">Message that is to be logged in case of a false conditon</param>
        /// <returns>The condition</returns>
        public virtual Boolean DbgAssert(bool cond, String message)
        {
            // A false condition is logged at Error first; then the instance writer, if set, takes
            // precedence over Log.DefaultAssertWriter, and at most one writer is called.
            if (!cond)
            {
                // logging
                Error("!!!ASSERT: " + message);

                if (_AssertWriter != null)
                {
                    _AssertWriter.WriteAssertError(message);
                }
                else if (Log.DefaultAssertWriter != null)
                {
                    Log.DefaultAssertWriter.WriteAssertError(message);
                }
            }
            // The condition is returned unchanged, so a call can sit inside an if and guard the
            // code that follows.
            return cond;
        }
        public virtual Boolean DbgAssertFormat(bool cond, String message, params Object[] args)
        {
            if (cond)
            {
                return true;
            }
            else
            {
                return DbgAssert(false, String.Format(message, args));
            }
        }
        /// <summary>
        /// Asserts unconditionally: the message is always formatted, logged at Error and handed to
        /// an assert writer.
        /// </summary>
        public virtual Boolean DbgAssertFormat(string message, params Object[] args)
        {
            return DbgAssert(false, String.Format(message, args));
        }

        /// <summary>
        /// Helper method to extract an exception message, so that all logging seems more coherent.
        /// </summary>
        /// <param name="ex">The exception to create a message for</param>
        /// <param name="withType">A switch to optionally add the exception type name to the output</param>
        /// <param name="keepLines">A switch to optionally keep linebreaks in message</param>
        /// <returns>A string representing the passed exception</returns>
        public static string GetExceptionMessage(Exception ex, bool withType = false, bool keepLines = false)
        {
            // Type name first, then message; e.g. withType on an InvalidOperationException "bad"
            // gives "InvalidOperationException: bad".
            string msg = string.Empty;
            if (withType)
            {
                msg += ex.GetType().Name + ": ";
            }
            if (ex.Message != null)
            {
                msg += ex.Message;
            }

            // Only Environment.NewLine sequences become spaces; a lone '\r' or '\n' that differs
            // from the platform newline stays in the text.
            if (!keepLines)
            {
                return msg.Replace(Environment.NewLine, " ");
            }
            else
            {
                return msg;
            }
        }
        public static string[] GetExceptionMessages(Exception ex, bool withType = false, bool keepLines = false)
        {
            List<string> msgs = new List<string>();

            // Walks the InnerException chain from ex outward-in, one entry per level; a null ex
            // gives an empty array.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                msgs.Add(GetExceptionMessage(e, withType, keepLines));
            }
            return msgs.ToArray();
        }
        public static string FirstExMessage(string prefix, Exception ex, object message, bool withType = false, bool keepLines = false)
        {
            // message is dereferenced with ToString(), so a null message throws here; callers in
            // this class pass "" by default.
            string msg0 = message.ToString();
            string msg1 = GetExceptionMessage(ex, withType, keepLines);

            // With no prefix and no message the result is the bare exception text without a
            // leading ": ".
            if (string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(msg0))
            {
                return msg1;
            }
            else
            {
                return String.Format("{0}{1}: {2}", prefix, msg0, msg1);
            }
        }
        protected static string NextExMessage(string message)
        {
            return String.Format("... {0}", message);
        }
        public static string GetInnerExceptionsString(Exception ex, string msg = "", string prefix = "", bool withType = false, bool keepLines = false)
        {
            // Aggregates are expanded per inner exception instead of following only
            // InnerException, which for an AggregateException is just its first inner one.
            if (ex is AggregateException)
            {
                return GetAggregateExceptionString(ex as AggregateException, msg, prefix, withType, keepLines);
            }

            string rt = FirstExMessage(prefix, ex, msg, withType, keepLines);
            // Starts at ex.InnerException because ex itself is already rendered by FirstExMessage;
            // a null inner gives no tail.
            string[] imsgs = GetExceptionMessages(ex.InnerException, withType, keepLines);
            if (imsgs.Length > 0)
            {
                // E.g. outer "A" with inners "B" and "C" gives "A - B... C".
                string smsgs = string.Join("... ", imsgs);
                rt += " - " + smsgs;
            }
            return rt;
        }
        public static string GetAggregateExceptionString(AggregateException ex, string msg = "", string prefix = "", bool withType = false, bool keepLines = false)
        {
            List<string> imsgs = new List<string>();
            foreach (Exception iex in ex.InnerExceptions)
            {
                // Recurses through GetInnerExceptionsString, so nested aggregates are flattened
                // the same way; each inner gets no prefix or message.
                string imsg = GetInnerExceptionsString(iex, "", "", withType, keepLines);
                imsgs.Add(imsg);
            }

            // Inner results are joined with "; ", e.g. "X; Y - Z".
            string smsgs = string.Join("; ", imsgs);
            if (string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(msg))
            {
                return smsgs;
            }
            else
            {
                return String.Format("{0}{1}: {2}", prefix, msg, smsgs);
            }
        }
    }
}
