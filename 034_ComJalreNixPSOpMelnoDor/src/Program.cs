/*
 * Runs one PowerShell job from the command line and writes its outcome as an INI-style XML report.
 * Main reads options from the first options.ini it finds and sets up logging. It then builds a
 * PSJob from the input, sizes the ScriptResult report from the options, and runs the job under
 * PSRunner while a ShutdownTrigger and a ProcessKiller are active. GenerateResultReports turns the
 * ScriptResult into a "ResultsXML" document. An exception escaping the run is turned into
 * SetMainError's "ErrorXML" document instead. Either document goes to report.log, and the process
 * exits with the error count.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using Newtonsoft.Json;

namespace Com.JalreNix.PSOp.MelnoDor
{
    internal class RalroTro
    {
        /// <summary>
        /// Default report line width, used when options give no "Report/ReportWidth"; the Large
        /// variant applies only when the job carries PSJob.ReportWidthLarge.
        /// </summary>
        private const int REPORT_WIDTH = 120;

        private const int REPORT_WIDTH_LARGE = 1000;

        /// <summary>
        /// Default report size, paired with REPORT_SIZE_LARGE the same way the widths are chosen.
        /// </summary>
        private const int REPORT_SIZE = 50000;

        private const int REPORT_SIZE_LARGE = 1000000;

        /// <summary>
        /// Relative to the current directory; Main writes it after both the successful and the
        /// failed path.
        /// </summary>
        private static readonly string Reportfile = "report.log";

        private static readonly string SRXHost = "RalroTro";

        private static readonly string SRXCore = "Core ";

        /// <summary>
        /// Filled in by Main from the working directory's name, so KillerNotify prints an empty
        /// engine name if it runs before that.
        /// </summary>
        private static String SRXEngine = "";

        /// <summary>
        /// Last place searched by _GetOptions: the parent of the current directory.
        /// </summary>
        private static string optionsfile0 = Path.Combine("..", "options.ini");

        /// <summary>
        /// Searched first beside the entry assembly, then in the current directory.
        /// </summary>
        private static string optionsfile1 = @"options.ini";

        private const string XML_JOBSECTION = "job";
        private const string XML_RESULTSECTION = "result";
        private const string XML_LOCALSECTION = "local";
        private const string XML_INVOKESECTION = "invoke";
        private const string XML_OUTSECTION = "out";

        private const string XML_TARGET = "target";
        private const string XML_ELAPSED = "elapsed";

        //  job props
        private const string XML_REPORT = "report";
        private const string XML_ERRORS = "errors";
        private const string XML_ERRORREPS = "errorreport";

        private const string XML_ID = "id";
        private const string XML_TITLE = "title";
        private const string XML_LOCAL = "local";
        private const string XML_INVOKE = "invoke";
        private const string XML_RESULTS = "results";
        private const string XML_MESSAGE = "message";
        private const string XML_RESULTEMAIL = "resultemail";
        private const string XML_REPORTEMAIL = "reportemail";
        private const string XML_RESULTHTML = "resulthtml";
        private const string XML_OUTS = "outs";
        private const string XML_OUTJSON = "outjson";

        //  out props
        private const string XML_COUNT = "count";
        private const string XML_OUTENTRY = "outentry";
        private const string XML_OUTENTRY2 = "outentry2";

        /// <summary>
        /// Callback handed to ProcessKiller; it only writes to the console and the log, and does
        /// not end the process itself.
        /// </summary>
        internal static void KillerNotify()
        {
            Console.WriteLine("*** SRX Forced shutdown: Killing {0} process (Engine {1}) ...", SRXHost, SRXEngine);
            Log.JobO.Warn("[Killer] *************************************");
            Log.JobO.Warn("[Killer] *************************************");
            Log.JobO.Warn("[Killer] *************************************");
        }

        private static void Main(string[] args)
        {
            // Only the catch block below raises this, so past the argument check the exit code is
            // 0 or 1.
            int nErrors = 0;

            try
            {
                // A failure here is reported but not fatal; the run continues with the console's
                // existing encoding.
                Console.OutputEncoding = Encoding.UTF8;
            }
            catch (Exception xe)
            {
                Console.WriteLine("Can't set Console.OutputEncoding to UTF-8: ");
                Console.WriteLine(ILog.GetInnerExceptionsString(xe, "", "", true, true));
            }
            var cmdline = new CommandLine();

            cmdline.DefineBoolParameter("-debug", "Optional: debug mode", false);

            // With no arguments, usage is shown and the process exits with -1 before any options,
            // logging or report file are touched. The -debug description is printed because it was
            // defined just above.
            if (args.Length == 0)
            {
                // displays usage help
                DisplayUsage();

                Console.WriteLine(cmdline.GetParameterDescription());
                Environment.Exit(-1);
            }

            cmdline.Load(args);

            var debug = cmdline.GetBoolParameter("-debug");

            var wdir    = new DirectoryInfo(Environment.CurrentDirectory);
            SRXEngine   = wdir.Name;

            // Empty fallback so the option lookups below return their defaults if _GetOptions
            // throws. In that case optionsFile carries the exception text, and that text is logged
            // as the options file.
            IINI      mainOptions = new IINI("");
            var optionsFile = "";
            try
            {
                mainOptions = _GetOptions(out optionsFile);
            }
            catch (Exception xe)
            {
                optionsFile = ILog.GetInnerExceptionsString(xe, "", "", true, true);
            }

            // The log lives in the working directory; KeepLogs defaults to 5 when no option is
            // set.
            var logfile = Path.Combine(wdir.FullName, "scr_psrunner.log");
            var logkeep = (int)mainOptions.GetLong("Logging", "KeepLogs", 5);
            var regtest = mainOptions.GetBool("Test", "RegTest", false);

            //  Initialize logging: 
            Log.InitializeLogging(new Com.JalreNix.Util.Log4net.LoggerFactory(logfile, logkeep, false, false));
            if (debug)
            {
                Log.SetLogLevel(Log.Level.Debug);
            }
            else
            {
                Log.SetLogLevel(Log.Level.Info);
            }

            Log.JobO.Info("------------------------------------------");
            Log.JobO.InfoFormat("{0} {1}", SRXHost, String.Join(" ", args));

            // Placeholder only; both the success path and the catch block replace it before it is
            // written.
            var result       = new INIXml(SRXHost);

            Version _prodVer = null;
            try
            {
                // communicate required variant to MyPSHostConsts
                MyPSHostConsts.Variant = SRXCore;

                _prodVer = WinHelper.GetVersion(true);
                var userForThis = WinHelper.GetCurrentIdentityNameDbg();
                Log.JobO.InfoFormat("JalreNix {0} v{1} (Engine {2} as '{3}', {4})", SRXHost, _prodVer, SRXEngine, userForThis, WinHelper.GetProcessBitness());
                if (!String.IsNullOrEmpty(optionsFile))
                {
                    Log.JobO.InfoFormat("   Running with Options file: {0}", optionsFile);
                }
                if (debug)
                {
                    Log.JobO.InfoFormat("   DEBUG on.");
                }
                Console.WriteLine("JalreNix {0} PowerShell Host v{1} (Engine {2} as '{3}')", SRXHost, _prodVer, SRXEngine, userForThis);

                // Set before the job is read or run, so the crypto factory runs with FIPS140 set
                // for all later work.
                if (mainOptions.GetBool("General", "FIPS140", false))
                {
                    Log.DALVIREN.Warn("Enforcing FIPS140 compliant crypto algorithms...");
                    Com.JalreNix.Util.DotNet.Crypto.CryptoFactory.FIPS140 = true;
                }

                bool fromStdIN;

                // ReadInput reports through fromStdIN whether the job came from standard input,
                // and Execute later receives that flag.
                var job = new PSJob(ScriptTask.ReadInput(cmdline, debug, out fromStdIN), mainOptions);

                var rwidth_8 = (int)mainOptions.GetLong("Report", "ReportWidth", REPORT_WIDTH);
                var rwidth_L = (int)mainOptions.GetLong("Report", "ReportWidthLarge", REPORT_WIDTH_LARGE);
                // Example with no Report options: rwidth is 120, or 1000 if the job has
                // ReportWidthLarge. The chosen value is written back because mainOptions is later
                // handed to PSRunner.
                var rwidth   = job.HasOption(PSJob.ReportWidthLarge) ? rwidth_L : rwidth_8;
                //  overwrite with actual use ;)
                mainOptions.SetLong("Report", "ReportWidth", rwidth);

                var rsize_8 = (int)mainOptions.GetLong("Report", "ReportSize", REPORT_SIZE);
                var rsize_L = (int)mainOptions.GetLong("Report", "ReportSizeLarge", REPORT_SIZE_LARGE);
                // Same choice for size: 50000 normally, or 1000000 with ReportSizeLarge, also
                // written back into mainOptions.
                var rsize   = job.HasOption(PSJob.ReportSizeLarge) ? rsize_L : rsize_8;
                mainOptions.SetLong("Report", "ReportSize", rsize);

                var scriptResult = new ScriptResult(rsize, rwidth);

                // Static fields, so every ScriptResult in the process shares these values;
                // _PRODVER is read right after they are set.
                ScriptResult._IS_REGTEST  = regtest;
                ScriptResult._IS_PRODVER  = _prodVer;
                var report = scriptResult.Report;
                report.GetReport().AppendLine("JalreNix Extended PowerShell {0}Host v{1} (Engine {2}).", SRXCore, ScriptResult._PRODVER, SRXEngine);

                // An empty or missing srxPwshPath falls back to the application's base directory.
                // The PowerShell load context is set up from it before PSRunner is created.
                var psHome = job.Task?.srxPwshPath ?? "";
                if (String.IsNullOrEmpty(psHome))
                {
                    psHome = AppContext.BaseDirectory;
                }
                Log.DALVIREN.WarnFormat("Using PowerShell Core in '{0}'...", psHome);
                PowerShellAssemblyLoadContextInitializer.SetPowerShellAssemblyLoadContext(psHome);

                // Stopped only after Execute returns normally; if Execute throws, the catch is
                // reached without calling Stop.
                var id = new ProcessKiller(KillerNotify, 30);
                // The worker factory hosts the shutdown trigger's work and is disposed when the
                // run ends.
                using (var ef = new WorkerFactory(5000, TaskCreationOptions.LongRunning, 100))
                {
                    var userdir = DirHelper.AsLocalAbsolutePath("");

                    var psm   = new PSRunner(_prodVer, userdir, mainOptions, debug);
                    // 0 when the job has no Task or no timeout value.
                    var timeoutSec = job.Task?.srxSRXTimeoutSec ?? 0;
                    var triggerFile = "cancel.xml";
                    var shutdownTrigger = new ShutdownTrigger(psm, SRXHost, triggerFile, timeoutSec);

                    //   trigger event
                    shutdownTrigger.Start(ef, 1, id);

                    psm.Execute(job, scriptResult, fromStdIN);

                    id.Stop();
                }
                // The failure text counts entries in the Errors collection, not lines of the error
                // report.
                var status = scriptResult.Success ? "Successful." : $"Failed with {scriptResult.Errors.GetCount()} errors.";

                Log.JobO.InfoFormat("JalreNix PowerShell {0}Host in Engine {1} leaving with report: {2}", SRXCore, SRXEngine, status);
                Console.WriteLine($"JalreNix PowerShell {SRXCore}Host in Engine {SRXEngine} leaving with report: {status}");

                // Reached only after a run without exceptions; if report generation itself throws,
                // the catch produces the error document instead.
                result = GenerateResultReports(scriptResult, job);
            }
            catch (Exception xe)
            {
                Log.JobO.ErrorFormat(xe, "Uncaught {0} exception in {1}", SRXHost, xe.Source);
                // Inner exception text plus the outer stack trace; the same text is printed and
                // embedded in the error report.
                var ise = ILog.GetInnerExceptionsString(xe, "", "", true, false) + Environment.NewLine;
                ise += xe.StackTrace;
                Console.WriteLine("*** SRX Emergency shutdown in Engine {0} with uncaught exception:", SRXEngine);
                Console.WriteLine(ise);
                result = SetMainError
                                   (
                                    $"JalreNix PowerShell {SRXCore}Host in Engine {SRXEngine} failed to execute!"
                                    + Environment.NewLine + Environment.NewLine
                                    +
                                    "Reason:" + Environment.NewLine
                                    + ise +
                                    Environment.NewLine
                                   );
                nErrors = nErrors + 1;
            }

            // Runs for both outcomes, so report.log is written whenever the argument check has
            // passed.
            result.WriteToFile(Reportfile);
            ShutdownTrigger.WriteProcessStatus(SRXHost);
            Log.JobO.Info("------------------------------------------");

            Console.WriteLine("SRX: Exit({0}) at {1}", nErrors, System.DateTime.Now);
            Environment.Exit(nErrors);
        }

        /// <summary>
        /// Searches beside the entry assembly, then the current directory, then its parent, and
        /// stops at the first file that exists. If none exists, it returns an empty IINI and sets
        /// optionsfile to an empty string, so Main logs no options line.
        /// </summary>
        private static IINI _GetOptions(out string optionsfile)
        {
            IINI  ini;
            var   aini = _GetAssemblyOptions();
            if (File.Exists(aini))
            {
                ini         = WinHelper.CreateINIFromFile(aini, '#');
                optionsfile = aini;
            }
            else if (File.Exists(optionsfile1))
            {
                ini         = WinHelper.CreateINIFromFile(optionsfile1, '#');
                optionsfile = optionsfile1;
            }
            else if (File.Exists(optionsfile0))
            {
                ini = WinHelper.CreateINIFromFile(optionsfile0, '#');
                optionsfile = optionsfile0;
            } else
            {
                ini = new IINI("");
                optionsfile = string.Empty;
            }
            return ini;
        }

        private static string _GetAssemblyOptions()
        {
            // Location of the entry assembly, so the lookup does not depend on the current
            // directory.
            String codeBase = Assembly.GetEntryAssembly().Location;
            String path     = Path.GetDirectoryName(codeBase);
            return Path.Combine(path, optionsfile1);
        }

        /// <summary>
        /// Builds the failure document: "total/mainerror" is set to 1 and "total/mainreport" holds
        /// the full error text.
        /// </summary>
        public static INIXml SetMainError(string error)
        {
            var           result           = new INIXml("ErrorXML");
            ((IINI)result).SetLong("total", "mainerror", 1);
            ((IINI)result).SetString("total", "mainreport", error);
            return        result;
        }

        /// <summary>
        /// Builds the success document from a finished ScriptResult. Sections are only added when
        /// they have content, except the job section, which is always written for a valid result.
        /// </summary>
        public static INIXml GenerateResultReports(ScriptResult res, PSJob job)
        {
            var report = res.Report;
            var errors = res.Errors;
            // An invalid result skips all the sections below; the whole report text goes into the
            // main error document instead.
            if (!res.IsValid)
            {
                return    SetMainError(res.GetReport(report.GetReport(), false));
            }

            var result           = new INIXml("ResultsXML");

            // Each output is trimmed, so text made only of whitespace counts as empty and its key
            // is not written.
            var outmsg = res.OutMessage.Trim();
            var outmai = res.OutResultEmail.Trim();
            var outrep = res.OutReportEmail.Trim();
            var outhtm = res.OutResultHtml.Trim();
            var outjso = res.OutObjectJSON.Trim();

            ((IINI)result).SetString(XML_JOBSECTION, XML_ID, job.Task.jobID.ToString());
            ((IINI)result).SetString(XML_JOBSECTION, XML_TITLE, job.Task.jobTitle);
            ((IINI)result).SetTimeSpan(XML_JOBSECTION, XML_ELAPSED, res.ElapsedTime);

            ((IINI)result).SetLong(XML_JOBSECTION, XML_RESULTS, 0);
            ((IINI)result).SetLong(XML_JOBSECTION, XML_ERRORS,  res.Success ? 0 : errors.GetCount());
            ((IINI)result).SetLong(XML_JOBSECTION, XML_INVOKE,  0);
            ((IINI)result).SetLong(XML_JOBSECTION, XML_LOCAL, 0);
            if (!String.IsNullOrEmpty(outmsg))
            {
                ((IINI)result).SetString(XML_JOBSECTION, XML_MESSAGE, outmsg);
            }
            if (!String.IsNullOrEmpty(outmai))
            {
                ((IINI)result).SetString(XML_JOBSECTION, XML_RESULTEMAIL, outmai);
            }
            if (!String.IsNullOrEmpty(outrep))
            {
                ((IINI)result).SetString(XML_JOBSECTION, XML_REPORTEMAIL, outrep);
            }
            if (!String.IsNullOrEmpty(outhtm))
            {
                ((IINI)result).SetString(XML_JOBSECTION, XML_RESULTHTML, outhtm);
            }
            if (!String.IsNullOrEmpty(outjso))
            {
                ((IINI)result).SetString(XML_JOBSECTION, XML_OUTJSON, outjso);
            }

            // The local section appears only if the report or the error report has lines. For
            // example, an empty report plus two error lines still produces it.
            if ((report.GetReport().GetCount() > 0) || (errors.GetReport().GetCount() > 0))
            {
                ((IINI)result).SetLong(XML_JOBSECTION, XML_LOCAL, 1);
                ((IINI)result).SetTimeSpan(XML_LOCALSECTION, XML_ELAPSED, res.ElapsedTime);
                var lbuf = new StringBuilder();
                // Copies the report lines into lbuf through ScriptResult's own formatting, with
                // false passed as its last argument.
                res.AddReport(lbuf, report.GetReport(), false);
                ((IINI)result).SetString(XML_LOCALSECTION, XML_REPORT, lbuf.ToString());
                ((IINI)result).SetLong(XML_LOCALSECTION, XML_ERRORS, res.Success ? 0 : errors.GetReport().GetCount());
                ((IINI)result).SetString(XML_LOCALSECTION, XML_ERRORREPS, res.GetReport(errors.GetReport(), true));
            }

            // Output strings are published only for a successful run; a failed run has no "outs"
            // key at all.
            if (res.Success)
            {
                var nOuts = res.OutStrings.Count;
                ((IINI)result).SetLong(XML_JOBSECTION, XML_OUTS, nOuts);
                if (nOuts > 0)
                {
                    ((IINI)result).SetLong(XML_OUTSECTION, XML_COUNT, nOuts);
                    // Joins the collected outputs with newline separators before storing them
                    // under one key.
                    var ents = StrHelper.CollToString(res.OutStrings, '\n', true, '\n', ' ');
                    ((IINI)result).SetString(XML_OUTSECTION, XML_OUTENTRY, ents);
                    // Nested inside the nOuts check, so outentry2 is never written without
                    // outentry, even when OutStrings2 has entries.
                    if (res.OutStrings2.Count > 0)
                    {
                        ents = StrHelper.CollToString(res.OutStrings2, '\n', true, '\n', ' ');
                        ((IINI)result).SetString(XML_OUTSECTION, XML_OUTENTRY2, ents);
                    }
                }
            }
            return result;
        }

        private static void DisplayUsage()
        {
            // Shows the only option Main defines (-debug) after the job argument.
            Console.WriteLine("USAGE: {0}.exe <job> [-debug]", SRXHost);
            Console.WriteLine("       Run JalreNix PowerShell {0}Host.", SRXCore);
        }
    }
}
