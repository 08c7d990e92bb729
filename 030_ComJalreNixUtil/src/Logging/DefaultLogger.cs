/*
 * Writes log messages through System.Diagnostics.Debug.WriteLine with a fixed prefix, and filters
 * each call against one threshold held in _level. Every level has a plain entry point, an
 * exception entry point and several Format entry points. Each checks the matching Is...Enabled
 * property and then goes to _WriteMessageObj, either directly or through one of the two
 * _WriteMessage helpers. An exception becomes one line for the outer exception plus one line per
 * inner message. DEBUG is defined here because Debug.WriteLine is marked Conditional("DEBUG"), so
 * builds without that symbol would drop the calls.
 */
#define DEBUG
using System;
using System.Diagnostics;

namespace Com.JalreNix.Util.Logging
{
	internal class DefaultLogger : ILog
	{
		/// <summary>
		/// Replaces the threshold used by every Is...Enabled check, and it applies from the next
		/// logging call on; there is no other state to reset.
		/// </summary>
		public override void SetLogLevel(Log.Level Threshold)
		{
			_level = Threshold;
		}

		public override void SetLoggerBoundary(Type callStackBoundary)
		{
			// ignore
		}

		public override void AddTypeToIgnore(Type typeToIgnore)
		{
			// ignore
		}

		public override bool IsDebugEnabled
		{
			get
			{
				// A level is enabled when the threshold compares greater than or equal to that
				// level in the Log.Level enum order, and the other three properties follow the
				// same rule.
				return _level >= Log.Level.Debug;
			}
		}

		public override bool IsInfoEnabled
		{
			get
			{
				return _level >= Log.Level.Info;
			}
		}

		public override bool IsWarnEnabled
		{
			get
			{
				return _level >= Log.Level.Warn;
			}
		}

		public override bool IsErrorEnabled
		{
			get
			{
				return _level >= Log.Level.Error;
			}
		}



		private static void _WriteMessageObj(object message)
		{
			// Every line written by this logger passes through here, so all output carries the
			// same prefix and is built from the object's ToString.
			System.Diagnostics.Debug.WriteLine("[DALVIREN]: " + message.ToString());
		}

		static void _WriteMessage(string format, params object[] args)
		{
			// Formatting happens only here, after the caller's level check, so disabled levels
			// never pay for string.Format.
			_WriteMessageObj(string.Format(format, args));
		}

		static void _WriteMessage(string prefix, Exception exception, object message)
		{
			// The first line combines prefix, exception and message, including the exception type.
			// The loop then adds one line for each entry GetExceptionMessages yields for the inner
			// exception.
			_WriteMessageObj(FirstExMessage(prefix, exception, message , withType: true, keepLines: false));
			foreach (var exmsg in GetExceptionMessages(exception.InnerException))
			{
				_WriteMessageObj(ILog.NextExMessage(exmsg));
			}
		}


		public override void Debug(object message)
		{
			if (IsDebugEnabled)
			{
				_WriteMessageObj(message);
			}
		}

		public override void Debug(Exception exception, object message)
		{
			if (IsDebugEnabled)
			{
				// A null exception falls back to the plain message, so callers can pass whatever
				// they caught without checking it. The Info, Warn and Error overloads do the same.
				if (exception == null)
				{
					_WriteMessageObj(message);
					return;
				}
				_WriteMessage("", exception, message);
			}
		}

		public override void DebugFormat(string format, object arg0)
		{
			if (IsDebugEnabled)
			{
				_WriteMessage(format, arg0);
			}
		}

		public override void DebugFormat(string format, params object[] args)
		{
			if (IsDebugEnabled)
			{
				_WriteMessage(format, args);
			}
		}

		public override void DebugFormat(string format, object arg0, object arg1)
		{
			if (IsDebugEnabled)
			{
				_WriteMessage(format, arg0, arg1);
			}
		}

		public override void DebugFormat(string format, object arg0, object arg1, object arg2)
		{
			if (IsDebugEnabled)
			{
				_WriteMessage(format, arg0, arg1, arg2);
			}
		}

		public override void Error(object message)
		{
			if (IsErrorEnabled)
			{
				_WriteMessageObj(message);
			}
		}

		public override void Error(Exception exception, object message)
		{
			if (IsErrorEnabled)
			{
				if (exception == null)
				{
					_WriteMessageObj(message);
					return;
				}
				// Error and Warn mark exception lines with a prefix, while Debug and Info pass an
				// empty one.
				_WriteMessage("!!!Exception: ", exception, message);
			}
		}

		public override void ErrorFormat(string format, object arg0)
		{
			if (IsErrorEnabled)
			{
				_WriteMessage(format, arg0);
			}
		}

		public override void ErrorFormat(Exception exception, string format, object arg0)
		{
			// Unlike the plain Format overloads, the exception variants format before any level
			// check and leave the filtering to Error(exception, message).
			Error(exception, string.Format(format, arg0));
		}

		public override void ErrorFormat(string format, params object[] args)
		{
			if (IsErrorEnabled)
			{
				_WriteMessage(format, args);
			}
		}

		public override void ErrorFormat(Exception exception, string format, params object[] args)
		{
			Error(exception, string.Format(format, args));
		}

		public override void ErrorFormat(string format, object arg0, object arg1)
		{
			if (IsErrorEnabled)
			{
				_WriteMessage(format, arg0, arg1);
			}
		}

		public override void ErrorFormat(Exception exception, string format, object arg0, object arg1)
		{
			Error(exception, string.Format(format, arg0, arg1));
		}

		public override void ErrorFormat(string format, object arg0, object arg1, object arg2)
		{
			if (IsErrorEnabled)
			{
				_WriteMessage(format, arg0, arg1, arg2);
			}
		}

		public override void ErrorFormat(Exception exception, string format, object arg0, object arg1, object arg2)
		{
			Error(exception, string.Format(format, arg0, arg1, arg2));
		}

		public override void Info(object message)
		{
			if (IsInfoEnabled)
			{
				_WriteMessageObj(message);
			}
		}

		public override void Info(Exception exception, object message)
		{
			if (IsInfoEnabled)
			{
				if (exception == null)
				{
					_WriteMessageObj(message);
					return;
				}
				_WriteMessage("", exception, message);
			}
		}

		public override void InfoFormat(string format, object arg0)
		{
			if (IsInfoEnabled)
			{
				_WriteMessage(format, arg0);
			}
		}

		public override void InfoFormat(string format, params object[] args)
		{
			if (IsInfoEnabled)
			{
				_WriteMessage(format, args);
			}
		}

		public override void InfoFormat(string format, object arg0, object arg1)
		{
			if (IsInfoEnabled)
			{
				_WriteMessage(format, arg0, arg1);
			}
		}

		public override void InfoFormat(string format, object arg0, object arg1, object arg2)
		{
			if (IsInfoEnabled)
			{
				_WriteMessage(format, arg0, arg1, arg2);
			}
		}

		public override void Warn(object message)
		{
			if (IsWarnEnabled)
			{
				_WriteMessageObj(message);
			}
		}

		public override void Warn(Exception exception, object message)
		{
			if (IsWarnEnabled)
			{
				if (exception == null)
				{
					_WriteMessageObj(message);
					return;
				}
				_WriteMessage("!!!Warning: ", exception, message);
			}
		}

		public override void WarnFormat(string format, object arg0)
		{
			if (IsWarnEnabled)
			{
				_WriteMessage(format, arg0);
			}
		}

		public override void WarnFormat(Exception exception, string format, params object[] args)
		{
			Warn(exception, string.Format(format, args));
		}

		public override void WarnFormat(string format, params object[] args)
		{
			if (IsWarnEnabled)
			{
				_WriteMessage(format, args);
			}
		}

		public override void WarnFormat(string format, object arg0, object arg1)
		{
			if (IsWarnEnabled)
			{
				_WriteMessage(format, arg0, arg1);
			}
		}

		public override void WarnFormat(string format, object arg0, object arg1, object arg2)
		{
			if (IsWarnEnabled)
			{
				_WriteMessage(format, arg0, arg1, arg2);
			}
		}

		/// <summary>
		/// Stays at Log.Level.All until SetLogLevel is called.
		/// </summary>
		private Log.Level _level = Log.Level.All;
	}
}
