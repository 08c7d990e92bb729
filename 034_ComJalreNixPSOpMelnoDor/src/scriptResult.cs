/*
 * Collects the outcome of one script run: timing, success flags, captured output in several
 * formats, and two size-limited PSReports, one for errors and one for general report lines.
 * AddReport and GetReport format a report and note how many entries the limit dropped. The static
 * helpers return fixed values when _IS_REGTEST is set, so regression-test output does not change
 * between runs.
 */
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System;
using System.Collections.Generic;
using System.Text;

namespace Com.JalreNix.PSOp.MelnoDor
{
    class ScriptResult
    {
        public TimeSpan ElapsedTime { get; set; }
        public bool IsValid { get; set; }
        public bool Success { get; set; }
        public int Outs { get; set; }
        public List<string> OutStrings { get; private set; }
        public List<string> OutStrings2 { get; private set; }
        public string OutMessage { get; set; }
        public string OutObjectJSON { get; set; }
        public string OutResultEmail { get; set; }
        public string OutReportEmail { get; set; }
        public string OutResultHtml { get; set; }
        public PSReport Errors { get; private set; }
        public PSReport Report { get; private set; }
        public Exception RunnerException { get; set; }


        /// <summary>
        /// Both reports get the same limit and width. Every string starts empty rather than null,
        /// and both lists start empty.
        /// </summary>
        public ScriptResult(int reportLimit, int reportWidth)
        {
            ElapsedTime = TimeSpan.Zero;
            IsValid = false;
            Success = false;
            Errors = new PSReport(reportLimit, reportWidth, false);
            Report = new PSReport(reportLimit, reportWidth, true);
            Outs = 0;
            OutStrings = new List<string>();
            OutStrings2 = new List<string>();
            OutMessage = "";
            OutObjectJSON = "";
            OutResultEmail = "";
            OutReportEmail = "";
            OutResultHtml = "";
        }

        /// <summary>
        /// Returns the full ToString of the exception, with type, message and stack trace, or an
        /// empty string when none was recorded.
        /// </summary>
        public string GetExceptionMessage()
        {
            if (RunnerException == null)
                return string.Empty;

            return RunnerException.ToString();
        }


        public string GetReport(IReport rep, bool errors = false)
        {
            StringBuilder builder = new StringBuilder();
            AddReport(builder, rep, errors);
            return builder.ToString();
        }


        /// <summary>
        /// When the report is an ILimitedReport with skipped entries, a blank line and a count
        /// follow. For example, 5 skipped entries give '(...5 more errors skipped)' when errors is
        /// set and '(...5 more lines skipped)' otherwise.
        /// </summary>
        public void AddReport(StringBuilder b, IReport rep, bool errors = false)
        {
            rep.AddToFormatted(b);

            ILimitedReport limit = rep as ILimitedReport;
            if (limit != null && limit.GetSkipped() > 0)
            {
                int notfit = limit.GetSkipped();
                b.AppendLine();
                string postfix = errors ? "errors" : "lines";
                b.AppendLine(string.Format("(...{0} more {1} skipped)", notfit, postfix));
            }
        }



        internal static bool _IS_REGTEST { get; set; }
        internal static Version _IS_PRODVER { get; set; }


        internal static Version _PRODVER
        {
            get
            {
                return _IS_REGTEST ? new Version(0, 0, 0, 0) : _IS_PRODVER;
            }
        }

        /// <summary>
        /// Outside regression tests, DateTime.Now.ToString formats the time in the current culture.
        /// </summary>
        internal static string _TIMESTAMP
        {
            get
            {
                return _IS_REGTEST ? "RegTest" : DateTime.Now.ToString();
            }
        }

        /// <summary>
        /// In regression tests the end is always the start plus 33 seconds, so 12:00:00 gives
        /// 12:00:33, and both elapsed helpers below return the same 33 seconds.
        /// </summary>
        internal static DateTime _TIMEENDED(DateTime started)
        {
            return _IS_REGTEST ? started.AddSeconds(33) : DateTime.Now;
        }

        internal static TimeSpan _TIMEELAPSED(DateTime started)
        {
            return _IS_REGTEST ? TimeSpan.FromSeconds(33) : DateTime.Now - started;
        }

        internal static TimeSpan _TIMEELAPSED(ASRuntime started)
        {
            return _IS_REGTEST ? TimeSpan.FromSeconds(33) : started.Elapsed;
        }
    }

}
