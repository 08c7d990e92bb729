/*
 * Sets up logging from the application environment and an INI file, through a single shared
 * instance. Both public entry points feed one private routine, and the daily variant forces daily
 * files with a count of two. File logging builds a path from the log folder and base name; other
 * destinations get a factory built from the configured type. Errors during setup are swallowed.
 */
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Log4net;
using Com.JalreNix.Util.Logging;
using System;
using System.IO;

namespace Com.JalreNix.Base.Startup {
    public class LogMgr {
        public static readonly LogMgr Instance = new LogMgr();

        private LogMgr() { }

        public void InitializeLogging(AppEnv env, IINI ini) {
            _Initialize(env, ini);
        }

        public void InitializeDailyLogging(AppEnv env, IINI ini, string basename) {
            _Initialize(env, ini, basename, true, 2);
        }

        /// <summary>
        /// Zero and false act as "read from INI": the daily entry passes 2 and true, so the
        /// KeepLogs and DailyLogs keys are never read.
        /// </summary>
        private void _Initialize(AppEnv env, IINI ini, string basename="", bool isDaily = false, long maxcount=0) {
            try {
                // The early return still reaches the finally block, so log levels are set even
                // with logging disabled.
                if (!env.IsLogEnabled()) {
                    Log.DisableLogging();
                    return;
                }
                
                var dest = env.GetLogType();
                if (dest == (long)LoggerFactory.LoggerType.File) {
                    if (string.IsNullOrEmpty(basename))
                        basename = AppStrings.LogFileTpl;
                    var full = Path.Combine(env.GetLogFolder(), basename);

                    if (maxcount == 0)
                        maxcount = ini.GetLong(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.KeepLogs, AppStrings.LogFileCountDefault);

                    if (!isDaily)
                        isDaily = ini.GetBool(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.DailyLogs, false);

                    // Tailing is only possible without daily files; TailLog is checked in the
                    // logging section first, then in the general section.
                    var tail = !isDaily && (ini.GetBool(AppStrings.INI.Logging.Section, AppStrings.INI.Logging.TailLog) || ini.GetBool(AppStrings.INI.General.Section, AppStrings.INI.Logging.TailLog));

                    Log.InitializeLogging(new LoggerFactory(full, (int)maxcount, isDaily, tail));
                    Log.DALVIREN.InfoFormat("Logging to file: {0}", full);
                }
                else {
                    Log.InitializeLogging(new LoggerFactory((LoggerFactory.LoggerType)dest));
                    Log.DALVIREN.InfoFormat("Logging to {0}", (LoggerFactory.LoggerType)dest);
                }
            }
            catch (Exception) {
                // logging kaputt    
            }
            finally {
                // Runs after success, early return or a swallowed exception alike.
                env.SetLogLevels();
            }
        }
    }
}
