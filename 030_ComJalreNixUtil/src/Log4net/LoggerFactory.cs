/*
 * Builds a private log4net hierarchy for each factory, attaches appenders to its root, and hands
 * out ILog wrappers for each log category. One constructor writes to the console. The other writes
 * to a rolling file, and optionally to a tail file that holds only the current run. The repository
 * itself passes every level, so filtering is done by each wrapper's own threshold, which
 * SetLogLevel sets. All output follows one pattern: date, thread, padded level, category name and
 * message.
 */
using System;
using System.IO;
using Com.JalreNix.Util.Logging;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;

namespace Com.JalreNix.Util.Log4net
{
    /// <summary>
    /// Log manager over log4net: one repository per factory, written to a rolling file or the console.
    /// </summary>
    public class LoggerFactory : ILoggerFactory
    {
        public enum LoggerType { File = 1, ConsoleOut = 2 }

        /// <summary>
        /// %-5level pads the level to five characters so that messages line up; %logger prints the
        /// category name given to CreateLogger.
        /// </summary>
        private const string Pattern = "%date [%thread] %-5level %logger - %message%newline";
        private readonly log4net.Repository.Hierarchy.Hierarchy _Repository;

        public LoggerFactory(LoggerType type)
        {
            // This constructor attaches a single ConsoleAppender and creates no files.
            _Repository = _CreateRepository();
            var console = new ConsoleAppender { Layout = _Layout() };
            // log4net appenders and layouts apply their settings only after ActivateOptions is
            // called.
            console.ActivateOptions();
            _Repository.Root.AddAppender(console);
            // Set only after every appender is attached, marking the repository as configured.
            _Repository.Configured = true;
        }

        /// <param name="path">Log file; a daily log gets the date appended to its name.</param>
        /// <param name="keep">How many old files are kept.</param>
        /// <param name="daily">Roll the file each day instead of by size.</param>
        /// <param name="tail">Also write a short log of the current run next to it (&lt;name&gt;.tail&lt;ext&gt;).</param>
        /// <param name="append">Continue an existing file instead of starting a new one.</param>
        public LoggerFactory(string path, int keep, bool daily = false, bool tail = false, bool append = true)
        {
            _Repository = _CreateRepository();
            // Resolving the full path first lets a bare file name or a relative path work, with
            // the current directory as the base; an existing directory is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // In size mode the file rolls at 10MB and keep backups are kept. In daily mode it
            // rolls on each new date, and because StaticLogFileName is false the active file name
            // itself carries the .yyyyMMdd suffix. MinimalLock opens the file only for each write,
            // so other processes can read or move it between writes.
            var file = new RollingFileAppender
            {
                File = path,
                AppendToFile = append,
                MaxSizeRollBackups = keep,
                MaximumFileSize = "10MB",
                RollingStyle = daily ? RollingFileAppender.RollingMode.Date : RollingFileAppender.RollingMode.Size,
                DatePattern = ".yyyyMMdd",
                StaticLogFileName = !daily,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = _Layout()
            };
            file.ActivateOptions();
            _Repository.Root.AddAppender(file);
            if (tail)
            {
                // The tail file sits next to the log: logs/app.log gives logs/app.tail.log.
                // Because AppendToFile is false, it is overwritten each time a factory starts.
                var tailFile = new FileAppender
                {
                    File = Path.ChangeExtension(path, ".tail" + Path.GetExtension(path)),
                    AppendToFile = false,
                    LockingModel = new FileAppender.MinimalLock(),
                    Layout = _Layout()
                };
                tailFile.ActivateOptions();
                _Repository.Root.AddAppender(tailFile);
            }
            _Repository.Configured = true;
        }

        public override ILog CreateLogger(Log.Category category)
        {
            // GetLogger returns the same log4net logger for the same category name, but each call
            // makes a new wrapper whose threshold starts at All.
            return new Log4netLogger(_Repository.GetLogger(category.ToString()));
        }

        private static log4net.Repository.Hierarchy.Hierarchy _CreateRepository()
        {
            // Naming the repository with a new GUID keeps each factory's hierarchy apart from the
            // default one and from other factories.
            var repo = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.CreateRepository(Guid.NewGuid().ToString());
            // The root passes everything; the wrappers' _Level decides what is written.
            repo.Root.Level = Level.All;
            return repo;
        }

        private static PatternLayout _Layout()
        {
            // Each appender gets its own layout instance from this method.
            var layout = new PatternLayout(Pattern);
            layout.ActivateOptions();
            return layout;
        }

        private class Log4netLogger : ILog
        {
            private readonly ILogger _Logger;
            /// <summary>
            /// This threshold applies to this wrapper only; All lets every level through until
            /// SetLogLevel changes it.
            /// </summary>
            private Log.Level _Level = Log.Level.All;

            public Log4netLogger(ILogger logger) { _Logger = logger; }

            public override void SetLoggerBoundary(Type callStackBoundary) { }
            public override void AddTypeToIgnore(Type typeToIgnore) { }
            public override void SetLogLevel(Log.Level Threshold) { _Level = Threshold; }

            /// <summary>
            /// A level is enabled when the threshold compares at or above it in Log.Level's order,
            /// the same test that _Write uses.
            /// </summary>
            public override bool IsDebugEnabled { get { return _Level >= Log.Level.Debug; } }
            public override bool IsInfoEnabled { get { return _Level >= Log.Level.Info; } }
            public override bool IsWarnEnabled { get { return _Level >= Log.Level.Warn; } }
            public override bool IsErrorEnabled { get { return _Level >= Log.Level.Error; } }

            private void _Write(Log.Level level, Exception ex, object message)
            {
                // Entries below the threshold are dropped before they reach log4net.
                if (_Level < level)
                    return;
                // Error, Warn and Info map to the log4net levels of the same name; any other
                // level, Debug included, is written as Debug.
                var l4n = level == Log.Level.Error ? Level.Error : level == Log.Level.Warn ? Level.Warn : level == Log.Level.Info ? Level.Info : Level.Debug;
                // Passing the wrapper type as the stack boundary lets log4net's location info
                // point at the caller rather than at this class.
                _Logger.Log(typeof(Log4netLogger), l4n, message, ex);
            }

            private void _WriteFormat(Log.Level level, Exception ex, string format, params object[] args)
            {
                // Checking the threshold first skips string.Format for entries that would be
                // dropped.
                if (_Level >= level)
                    _Write(level, ex, string.Format(format, args));
            }

            public override void Debug(object message) { _Write(Log.Level.Debug, null, message); }
            public override void Debug(Exception exception, object message) { _Write(Log.Level.Debug, exception, message); }
            public override void DebugFormat(string format, object arg0) { _WriteFormat(Log.Level.Debug, null, format, arg0); }
            /// <summary>
            /// The single-argument overloads put arg0 into the params array, so a null arg0 becomes
            /// one null argument rather than a null array.
            /// </summary>
            public override void DebugFormat(string format, params object[] args) { _WriteFormat(Log.Level.Debug, null, format, args); }
            public override void DebugFormat(string format, object arg0, object arg1) { _WriteFormat(Log.Level.Debug, null, format, arg0, arg1); }
            public override void DebugFormat(string format, object arg0, object arg1, object arg2) { _WriteFormat(Log.Level.Debug, null, format, arg0, arg1, arg2); }

            public override void Info(object message) { _Write(Log.Level.Info, null, message); }
            public override void Info(Exception exception, object message) { _Write(Log.Level.Info, exception, message); }
            public override void InfoFormat(string format, object arg0) { _WriteFormat(Log.Level.Info, null, format, arg0); }
            public override void InfoFormat(string format, params object[] args) { _WriteFormat(Log.Level.Info, null, format, args); }
            public override void InfoFormat(string format, object arg0, object arg1) { _WriteFormat(Log.Level.Info, null, format, arg0, arg1); }
            public override void InfoFormat(string format, object arg0, object arg1, object arg2) { _WriteFormat(Log.Level.Info, null, format, arg0, arg1, arg2); }

            public override void Warn(object message) { _Write(Log.Level.Warn, null, message); }
            public override void Warn(Exception exception, object message) { _Write(Log.Level.Warn, exception, message); }
            public override void WarnFormat(string format, object arg0) { _WriteFormat(Log.Level.Warn, null, format, arg0); }
            public override void WarnFormat(string format, params object[] args) { _WriteFormat(Log.Level.Warn, null, format, args); }
            public override void WarnFormat(Exception exception, string format, params object[] args) { _WriteFormat(Log.Level.Warn, exception, format, args); }
            public override void WarnFormat(string format, object arg0, object arg1) { _WriteFormat(Log.Level.Warn, null, format, arg0, arg1); }
            public override void WarnFormat(string format, object arg0, object arg1, object arg2) { _WriteFormat(Log.Level.Warn, null, format, arg0, arg1, arg2); }

            public override void Error(object message) { _Write(Log.Level.Error, null, message); }
            public override void Error(Exception exception, object message) { _Write(Log.Level.Error, exception, message); }
            public override void ErrorFormat(string format, object arg0) { _WriteFormat(Log.Level.Error, null, format, arg0); }
            public override void ErrorFormat(Exception exception, string format, object arg0) { _WriteFormat(Log.Level.Error, exception, format, arg0); }
            public override void ErrorFormat(string format, params object[] args) { _WriteFormat(Log.Level.Error, null, format, args); }
            /// <summary>
            /// The exception is passed to log4net together with the formatted message.
            /// </summary>
            public override void ErrorFormat(Exception exception, string format, params object[] args) { _WriteFormat(Log.Level.Error, exception, format, args); }
            public override void ErrorFormat(string format, object arg0, object arg1) { _WriteFormat(Log.Level.Error, null, format, arg0, arg1); }
            public override void ErrorFormat(Exception exception, string format, object arg0, object arg1) { _WriteFormat(Log.Level.Error, exception, format, arg0, arg1); }
            public override void ErrorFormat(string format, object arg0, object arg1, object arg2) { _WriteFormat(Log.Level.Error, null, format, arg0, arg1, arg2); }
            public override void ErrorFormat(Exception exception, string format, object arg0, object arg1, object arg2) { _WriteFormat(Log.Level.Error, exception, format, arg0, arg1, arg2); }
        }
    }
}
