using System;
using System.Collections.Generic;

namespace Com.JalreNix.Util.Logging
{
    /// <summary>
    /// Logging facade.
    /// </summary>
    /// <remarks>
    /// Loosely based on Common.Logging and IBM's Asset Management Services.<p/>
    /// Common.Logging wolud be ideal, but sadly it's not compatible with .Net Core.
    /// </remarks>
    public sealed class Log
    {
        #region --- --- Config - Partners --- ---

        /// <summary>
        /// Optional component that the static class uses to create logger instances.
        /// </summary>
        private static ILoggerFactory _LoggerManager = null;
        /// <summary>
        /// means of last resort if the logging helper is not configured.
        /// </summary>
        private static ILog _defaultDotNetLogger = new DefaultLogger();

        #endregion

        #region --- --- Config - Loggers --- ---

        /// <summary>
        /// Each module may have there own logger, with vendor specific logging category.
        /// </summary>
        /// <remarks>A logger manager has to derive from ILoggerFactory to be used by Log.</remarks>
        public enum Category
        {
            Util,
            JobO,
            SrcM,
            WAPI,
            DALVIREN_,
            ODta,
            FRMK,
            TBox
        }

        /// <summary>
        /// All Loggers (Logger with a custom logging category string) are storeid w/ there cat in this map
        /// </summary>
        private static IDictionary<Category, ILog> Loggers;
        #endregion


        #region --- Accessors - Propertries ---

        public static ILog Util
        {
            get { return _getLogger(Category.Util); }
        }
        public static ILog JobO
        {
            get { return _getLogger(Category.JobO); }
        }
        public static ILog SrcM
        {
            get { return _getLogger(Category.SrcM); }
        }
        public static ILog WebAPI
        {
            get { return _getLogger(Category.WAPI); }
        }

        public static ILog DALVIREN
        {
            get { return _getLogger(Category.DALVIREN_); }
        }
        /// <summary>
        /// Shares the DALVIREN_ category with DALVIREN, so both return the same logger.
        /// </summary>
        public static ILog VSR
        {
            get { return _getLogger(Category.DALVIREN_); }
        }

        public static ILog OData
        {
            get { return _getLogger(Category.ODta); }
        }

        /// <summary>
        /// Frameworks logger.
        /// </summary>
        public static ILog FrmWrk
        {
            get { return _getLogger(Category.FRMK); }
        }
        public static ILog TBX
        {
            get { return _getLogger(Category.TBox); }
        }
        #endregion

        #region --- Methods - System ---
        /// <summary>
        /// Allows to set up the log factory and the Logger map.
        /// </summary>
        /// <param name="logManager"></param>
        public static void InitializeLogging(ILoggerFactory logManager)
        {
            // The Assignent
            _LoggerManager = logManager;

            // A null factory clears the cache, so every accessor falls back to the default logger.
            if (_LoggerManager != null)
            {
                // All the setup fpr the Logger cache
                Dictionary<Category, ILog> logs = new Dictionary<Category, ILog>();

                // creating all the instances
                foreach (Category cat in Enum.GetValues(typeof(Category)))
                {
                    logs.Add(cat, _LoggerManager.CreateLogger(cat));
                }

                // The Assignent
                Loggers = logs;
            }
            else
            {
                Loggers = null;
            }

        }
        /// <summary>
        /// Adjust the log level for all log categories and therefore all loggers.
        /// </summary>
        /// <param name="Threshold">Lowest leg level that is logged.</param>
        public static void SetLogLevel(Log.Level Threshold)
        {
            // Applies to the default logger when no factory is set, because _getLogger falls back
            // to it for every category.
            foreach (Category cat in Enum.GetValues(typeof(Category)))
            {
                _getLogger(cat).SetLogLevel(Threshold);
            }
        }
        /// <summary>
        /// Higher values log more; Off = 0 logs nothing and All = 5 logs everything.
        /// </summary>
        public enum Level : long
        {
            Off = 0, Error = 1, Warn = 2, Info = 3, Debug = 4, All = 5, Data = 6
        }
        public static void DisableLogging()
        {
            SetLogLevel(Level.Off);
        }
        #endregion

        #region Assert writer and string helpers
        public static ILog.IAssertWriter DefaultAssertWriter { get; private set; }
        public static void SetDefaultAssertWriter(ILog.IAssertWriter writer)
        {
            DefaultAssertWriter = writer;
        }


        // ***
        // Static API, for string normalization
        // ***
        /// <summary>
        /// Helper to prepare a log message.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static String RemoveLinebreaks(String message)
        {
            // Each '\r' and '\n' becomes '#' separately, so "\r\n" becomes "##".
            return message.Replace("\r", "#").Replace("\n", "#");
        }

        /// <summary>
        /// split a string at all kind of linebreaks
        /// </summary>
        /// <param name="message">the string</param>
        /// <returns>The tokens. use string.Join to build a string again</returns>
        public static string[] SplitAtLinebreaks(String message)
        {
            char[] splits = new char[] { '\r', '\n' };
            // Empty entries are dropped, so blank lines vanish and "\r\n" does not yield an empty
            // token.
            return message.Split(splits, StringSplitOptions.RemoveEmptyEntries);
        }
        /// <summary>
        /// Helper to prepare a log message.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="maxlen"></param>
        /// <returns></returns>
        public static String LimitLength(String message, int maxlen)
        {
            if (maxlen <= 0)
            {
                return String.Empty;
            }
            if (message.Length <= maxlen)
            {
                return message;
            }
            // Too short for text plus "...": maxlen 2 gives "..".
            if (maxlen <= 3)
            {
                return new String('.', maxlen);
            }
            else
            {
                // Result length is exactly maxlen; e.g. "abcdefgh" with 6 gives "abc...".
                return message.Substring(0, (maxlen - 3)) + "...";
            }
        }
        public static String LimitLengthA(String message, int maxlen)
        {
            if (maxlen <= 0)
            {
                return String.Empty;
            }
            if (message.Length <= maxlen)
            {
                return message;
            }
            if (maxlen <= 1)
            {
                return new String('*', 1);
            }
            else
            {
                // Marks truncation with one '*'; e.g. "abcdef" with 4 gives "abc*".
                return message.Substring(0, (maxlen - 1)) + "*";
            }
        }

        #endregion

        #region --- Methods; Internal Helpers ---

        /// <summary>
        /// Helper method to get the logger for a categoy.
        /// </summary>
        /// <param name="LogCategory"></param>
        /// <returns></returns>
        private static ILog _getLogger(Category LogCategory)
        {
            ILog rv = null;
            // Any category missing from the map, or an uninitialized map, falls back to the
            // default logger, so accessors never return null.
            return (((Loggers != null) && Loggers.TryGetValue(LogCategory, out rv)) ? rv : _defaultDotNetLogger);
        }

        #endregion
    }
}
