/*
 * Measures elapsed time from construction and reports it through logging or through callbacks.
 * ASRuntime starts a Stopwatch in its constructor. RuntimeLogger builds on it for use in a using
 * block, optionally logging a start line and logging the elapsed time when disposed.
 * RuntimeFeedback is a static relay that passes error, success and info messages to one shared
 * RuntimeCallbacks set, and does nothing while no matching callback is set.
 */
using System;
using System.Diagnostics;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Util
{
	public class ASRuntime
	{
		private Stopwatch _starttime;
		public ASRuntime()
		{
			_starttime = new Stopwatch();
			_starttime.Start();
		}
		public TimeSpan Elapsed { get { return _starttime.Elapsed; } }
	}

	public class RuntimeLogger : ASRuntime, IDisposable
	{
		// reporting the running time of a block
		protected int _EndAfterMS;
		protected ILog _Logger;
		protected string _EndTag;

		public RuntimeLogger( ILog logger, string format, object arg0, bool startAlso=true, int endAfterMS=0 ) :
			this(logger,String.Format(format,arg0),startAlso,endAfterMS)
		{}

		public RuntimeLogger( ILog logger, string format, object arg0, object arg1, bool startAlso=true, int endAfterMS=0 ) :
			this(logger,String.Format(format,arg0,arg1),startAlso,endAfterMS)
		{}

		public RuntimeLogger( string blockName, bool startAlso=true, int endAfterMS=0 ) :
			this(Logging.Log.Util,blockName,startAlso,endAfterMS) {}

		public RuntimeLogger( ILog logger, string blockName, bool startAlso=true, int endAfterMS=0 )
		{
			BlockName = blockName;
			_EndAfterMS = endAfterMS;
			_Logger = logger;
			// RuntimeLogger is registered with the logger as a type to ignore before the start
			// line is written.
			_Logger.AddTypeToIgnore( typeof( RuntimeLogger ) );
			// The end tag shows whether a start line was logged for this block.
			_EndTag = startAlso ? "<<<Done<<<" : "---Done---";
			if ( startAlso ) _Logger.InfoFormat( ">>>Start>> {0}...", BlockName );
		}

		public void AddToName( string add ) // later...
		{
			BlockName += add;
		}

		public string BlockName { get; protected set; }
		protected void Log()
		{
			var time = Elapsed;
			// With endAfterMS at 0 every run is logged; a positive value logs only runs at least
			// that long, so 500 skips a block that took 120 ms.
			if ( time.TotalMilliseconds >= _EndAfterMS )
				_Logger.InfoFormat
					( "{0} {1}: {2}", _EndTag, BlockName, time );
		}
		public void Dispose()
		{
			// Logs the elapsed time, but the stopwatch keeps running, so each further call to
			// Dispose logs again with a larger time.
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		protected virtual void Dispose( bool disposing )
		{
			if ( disposing ) Log();
		}
	}

	public static class RuntimeFeedback
	{
		/// <summary>
		/// Shared by all callers; while it is null, or while a given callback is null, the event
		/// methods do nothing.
		/// </summary>
		private static RuntimeCallbacks _callbacks = null;
		private static readonly object _lockobj = new object();
		public static readonly object _LOCKOBJ_ = new object();

		public static void SetEventCallbacks( RuntimeCallbacks callbacks = null )
		{
			_callbacks = callbacks;
		}

		internal static ILog SwitchLog( ILog toLog ) // or service...
		{
			// Works only when the installed callbacks are a LogCallbacks; otherwise it returns
			// null and changes nothing. In that case it returns whatever SetLogger returns.
			var logcbs = _callbacks as LogCallbacks;
			if ( logcbs == null ) return null;
			lock ( _lockobj )
			{
				return logcbs.SetLogger( toLog );
			}
		}

		public static void ErrorEvent( string errmsg )
		{
			if ( _callbacks != null && _callbacks.ErrorCallback != null )
			{
				// Every event goes through one lock, so callbacks never run at the same time on
				// different threads, and a callback that blocks holds up all other events.
				lock ( _lockobj )
				{
					_callbacks.ErrorCallback( errmsg );
				}
			}
		}

		public static void ErrorEvent( string format, params object[] args )
		{
			if ( _callbacks != null && _callbacks.ErrorCallback != null )
			{
				lock ( _lockobj )
				{
					// The message is formatted only when a callback exists to receive it.
					_callbacks.ErrorCallback( String.Format( format, args ) );
				}
			}
		}

		public static void SuccessEvent( string succmsg )
		{
			if ( _callbacks != null && _callbacks.SuccessCallback != null )
			{
				lock ( _lockobj )
				{
					_callbacks.SuccessCallback( succmsg );
				}
			}
		}

		public static void SuccessEvent( string format, params object[] args )
		{
			if ( _callbacks != null && _callbacks.SuccessCallback != null )
			{
				lock ( _lockobj )
				{
					_callbacks.SuccessCallback( String.Format( format, args ) );
				}
			}
		}

		public static void InfoEvent( string infomsg )
		{
			if ( _callbacks != null && _callbacks.InfoCallback != null )
			{
				lock ( _lockobj )
				{
					_callbacks.InfoCallback( infomsg );
				}
			}
		}

		public static void InfoEvent( string format, params object[] args )
		{
			if ( _callbacks != null && _callbacks.InfoCallback != null )
			{
				lock ( _lockobj )
				{
					_callbacks.InfoCallback( String.Format( format, args ) );
				}
			}
		}
	}

	public class RuntimeCallbacks
	{
		//possible synced env for calls out of blocking background jobs...
		public Action<string> ErrorCallback { get; set; }
		public Action<string> SuccessCallback { get; set; }
		public Action<string> InfoCallback { get; set; }

		public static RuntimeCallbacks CreateCallbacks( Action<string> err, Action<string> succ, Action<string> info )
			{ return new RuntimeCallbacks() { ErrorCallback = err, SuccessCallback = succ, InfoCallback = info }; }
	}
}
