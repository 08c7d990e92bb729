/*
 * Routes error, success and info messages to an ILog and then on to an optional chained
 * RuntimeCallbacks, and offers a scope guard that swaps RuntimeFeedback's log. LogCallbacks wires
 * its three private handlers into the inherited callback slots in its constructor, so each message
 * is logged first and forwarded second. RuntimeLogSwitcher passes a log to
 * RuntimeFeedback.SwitchLog when constructed and hands the value SwitchLog returned back to it on
 * Dispose.
 */
using System;

using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Util {
    public class LogCallbacks : RuntimeCallbacks {

        private ILog _logger;
        private RuntimeCallbacks _delegate;

        public static RuntimeCallbacks CreateLogCallbacks(ILog logger, RuntimeCallbacks delegateTo = null) {
            return new LogCallbacks(logger, delegateTo);
        }

        public LogCallbacks(ILog logger, RuntimeCallbacks delegateTo = null) {
            SetLogger(logger);
            _delegate = delegateTo;

            // Success messages are logged at Info level, the same as info messages; only the
            // forwarding target differs.
            ErrorCallback = _errLog;
            SuccessCallback = _succLog;
            InfoCallback = _infoLog;
        }

        /// <summary>
        /// Returns the logger being replaced so a caller can restore it; a null argument changes
        /// nothing and returns null instead of the current logger.
        /// </summary>
        internal ILog SetLogger(ILog toLog) {
            if (toLog == null) {
                return null;
            }

            toLog.AddTypeToIgnore(typeof(LogCallbacks));
            toLog.AddTypeToIgnore(typeof(RuntimeFeedback));

            ILog fromLog = _logger;
            _logger = toLog;
            return fromLog;
        }

        private void _errLog(string x) {
            _logger.Error(x);
            // Forwarding happens only after logging, and a chained object with an empty matching
            // slot is skipped.
            if (_delegate != null && _delegate.ErrorCallback != null) {
                _delegate.ErrorCallback(x);
            }
        }

        private void _succLog(string x) {
            _logger.Info(x);
            if (_delegate != null && _delegate.SuccessCallback != null) {
                _delegate.SuccessCallback(x);
            }
        }

        private void _infoLog(string x) {
            _logger.Info(x);
            if (_delegate != null && _delegate.InfoCallback != null) {
                _delegate.InfoCallback(x);
            }
        }
    }

    public class RuntimeLogSwitcher : SectionGuard {
        private ILog _fromLog;

        public RuntimeLogSwitcher(ILog toLog) {
            _fromLog = RuntimeFeedback.SwitchLog(toLog);
        }

        protected override void LeaveNotify(TimeSpan duration) {
            // When SwitchLog returned null on entry, nothing is switched back on leave.
            if (_fromLog != null) {
                RuntimeFeedback.SwitchLog(_fromLog);
            }
        }
    }
}
