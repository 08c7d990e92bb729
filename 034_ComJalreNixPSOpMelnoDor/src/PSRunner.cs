/*
 * Runs one PowerShell job in an in-process runspace and turns what it did into a ScriptResult
 * report, result strings and error lists. Execute checks the job, resolves credentials and may
 * impersonate, then _RunScript1 builds the session state and runspace, and _Operate opens it.
 * _Operate fills the pipeline through _FillPipeline1, which publishes a transfer Hashtable as $SRX
 * and loads the local bootstrap script from disk or from an embedded resource. It then invokes the
 * pipeline while host text and pipeline objects are merged into _Output, and reads results back
 * from $SRX.SRXEnv. The fields _SRX, _runspace, _isCancelled and _RunningFlag are shared with
 * ASYNC_GetStartTime and ASYNC_Cancel, which another thread may call while the pipeline runs.
 * Hashtables and custom objects cross the boundary as base64-encoded JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Resources;
using System.Net;
using System.Security;
using System.Reflection;
using System.Security.Principal;
using System.Globalization;
using System.Diagnostics;
using Newtonsoft.Json;
using Microsoft.PowerShell;
using Microsoft.PowerShell.Commands;
using Microsoft.Win32.SafeHandles;

using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Log4net;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.PSOp.MelnoDor
{
    /// <summary>Gateway for the PowerShell runtime.</summary>
    internal sealed class PSRunner : IDisposable
    {
        /// <summary>
        /// Default character cap for the short result strings (ResultMessage, ResultEmail,
        /// ReportEmail), used when the option Report/MaxReportMessage is absent.
        /// </summary>
        private static readonly int _MAXREPORTMESSAGE = 3500;
        /// <summary>
        /// Default character cap for the large results ResultHtml and ResultObjectJSON, used when
        /// Report/MaxResultFile is absent.
        /// </summary>
        private static readonly int _MAXRESULTFILE = 10_000_000;

        /// <summary>
        /// The local script is run in this runspace as the pipeline body; the remote script is not
        /// run here but handed to it as text in $SRX.SRXRemote.
        /// </summary>
        private static readonly string _SRXLOCALPS1 = "srxlocal1.ps1";
        private static readonly string _SRXREMOTEPS1 = "srxremote11.ps1";
        /// <summary>
        /// Embedded resource names are the namespace prefix plus the file name; a file of the same
        /// name in _baseDir takes precedence over the resource.
        /// </summary>
        private static readonly string _RESOURCE_SRXLOCALPS1 = @"Com.JalreNix.PSOp.MelnoDor." + _SRXLOCALPS1;
        private static readonly string _RESOURCE_SRXREMOTEPS1 = @"Com.JalreNix.PSOp.MelnoDor." + _SRXREMOTEPS1;

        private readonly Version _version;
        /// <summary>
        /// Directory searched for on-disk copies of the two bootstrap scripts before falling back
        /// to the embedded resources.
        /// </summary>
        private readonly string _baseDir;
        private readonly bool _debug;
        /// <summary>
        /// Host output width, passed to MyPSHostConfig, so formatted output in the report wraps at
        /// this column.
        /// </summary>
        private readonly int _reportWidth;
        private readonly int _maxmessage;
        private readonly int _maxresult;

        private readonly bool _outStreams = true; // HACK: Set this to false to disable direct stdout / stderr writing.

        /// <summary>
        /// Raised by a FlagGuard only for the duration of the pipeline invoke in _Operate; the
        /// ASYNC_ methods act only while it is set.
        /// </summary>
        private readonly GuardedFlag _RunningFlag = new GuardedFlag(false);
        /// <summary>
        /// Published only while _Operate runs, so ASYNC_Cancel can close the runspace from another
        /// thread; cleared again before the runspace is disposed.
        /// </summary>
        private Runspace _runspace = null;
        /// <summary>
        /// Once set by ASYNC_Cancel it is never reset in this class; _Operate checks it before
        /// filling, before invoking and when judging the outcome.
        /// </summary>
        private bool _isCancelled = false;

        /// <summary>
        /// Last start time reported by ASYNC_GetStartTime, kept so that a change is logged only
        /// once.
        /// </summary>
        private DateTime _LAST = _Latest;

        /// <summary>
        /// Threshold below which a SRXPayloadStarted value counts as unset; the placeholder from
        /// _Later lies far above it.
        /// </summary>
        private static readonly DateTime _Latest = new DateTime(2010, 01, 01);

        /// <summary>
        /// Created per run in _Operate and exposed to the script as $SRX; the script writes its
        /// results back into the nested SRXEnv table, which _ReportResults reads after the invoke.
        /// </summary>
        private Hashtable _SRX = null; // Transfer Struct

        /// <summary>
        /// Type name inserted at the front of every PSObject rebuilt from a [PSCustomObject]
        /// parameter.
        /// </summary>
        private const string STR_SRXSERIALIZED = "SRXSerialized";
        /// <summary>
        /// Key used in the JSON transfer format to carry a custom PowerShell type name alongside
        /// the note properties.
        /// </summary>
        private const string STR_PSTYPENAME = "PSTypeName";

        /// <summary>
        /// Output target of the pipeline invoke; its DataAdded handler drains it into _Output as
        /// objects arrive.
        /// </summary>
        private PSDataCollection<PSObject> _LiveOutput = new PSDataCollection<PSObject>();
        /// <summary>
        /// Merged, ordered record of host text lines and pipeline objects, later rendered into the
        /// report by _ReportOutput.
        /// </summary>
        private PSDataCollection<PSObject> _Output = new PSDataCollection<PSObject>();
        /// <summary>
        /// Guards _Output and _hostbuffer, which the host UI handler and the pipeline output
        /// handler both update.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Trailing partial line from host writes, held until a later write completes it or
        /// _FlushHostStream moves it into _Output.
        /// </summary>
        private String _hostbuffer = "";

        /// <summary>
        /// Reads the three report limits from the [Report] section; the long values are cast to
        /// int, so settings above int range wrap around.
        /// </summary>
        public PSRunner(Version version, string baseDir, IINI options, bool debug = false)
        {
            _version = version;
            _baseDir = baseDir;
            _debug = debug;

            _reportWidth = (int)options.GetLong("Report", "ReportWidth", MyPSHostConsts.MyPSHostWidth);
            _maxmessage = (int)options.GetLong("Report", "MaxReportMessage", _MAXREPORTMESSAGE);
            _maxresult = (int)options.GetLong("Report", "MaxResultFile", _MAXRESULTFILE);
        }

        /// <summary>
        /// Disposes the two output collections and nulls them, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_LiveOutput != null)
            {
                _LiveOutput.Dispose();
                _LiveOutput = null;
            }
            if (_Output != null)
            {
                _Output.Dispose();
                _Output = null;
            }
        }

        /// <summary>Execute PowerShell job task.</summary>
        /// <param name="job">Job object.</param>
        /// <param name="result">Result object.</param>
        /// <param name="fromStdIN">Called with direct stdin json data?</param>
        public void Execute(PSJob job, ScriptResult result, bool fromStdIN)
        {
            // Starts as failed so every early validation exit below reports failure without
            // further steps.
            result.Success = false;
            SRXRequest task = job.Task;
            // The title is taken before validation so the final log line also works when the task
            // is missing.
            string jobName = (task == null) ? "" : task.jobTitle;

            // The timer covers validation and execution; the credential-error returns further down
            // leave before its elapsed time is recorded.
            ASRuntime runtimer = new ASRuntime();

            // Validate job.
            if (task == null)
            {
                // The checks form a chain: the first failing one appends a single line and the job
                // is not run, leaving IsValid unset.
                result.Report.GetReport().AppendLine($"Can't run PowerShell - missing or invalid task!");
            }
            else if (job.MyFinalHop == null)
            {
                result.Report.GetReport().AppendLine($"Can't run PowerShell - no target setting.");
            }
            else if ((job.MyFinalHop is TargetConnection) == false && (job.MyFinalHop is TargetServices) == false)
            {
                // Only TargetConnection and TargetServices final hops are accepted; anything else
                // is reported with its ToString value.
                result.Report.GetReport().AppendLine($"Can't run PowerShell - unexpected target type ({job.MyFinalHop}).");
            }
            else if (string.IsNullOrWhiteSpace(task.pldSRXPayload))
            {
                result.Report.GetReport().AppendLine($"Can't run PowerShell - payload is empty.");
            }
            else if (task.pldSRXPayloadKind == PayloadKind.PowerShellFile && !task.pldSRXPayload.EndsWith(".ps1"))
            {
                // For file payloads the path must end in ".ps1", compared case-sensitively, and
                // the file must exist at check time.
                result.Report.GetReport().AppendLine($"Can't run script - invalid script file name extension, must be '.ps1': {task.pldSRXPayload}.");
            }
            else if (task.pldSRXPayloadKind == PayloadKind.PowerShellFile && !File.Exists(task.pldSRXPayload))
            {
                result.Report.GetReport().AppendLine($"Can't run script - specified script file does not exist: {task.pldSRXPayload}.");
            }
            else
            {
                Log.JobO.InfoFormat("Start working on action '{0} : {1}'...", task.jobID, task.jobTitle);

                string pid = "";

                // pid stays empty, so the start line ends right after the timestamp.
                result.Report.GetReport().AppendLine($"Starting action '{task.jobTitle}' at {ScriptResult._TIMESTAMP}{pid}...");

                try
                {
                    string error;
                    // Resolves the credential for the final hop; a null result with an error text
                    // means the lookup failed.
                    System.Management.Automation.PSCredential runas = job.GetFinalRunAs(out error);

                    // Stops only when a credential reference is configured, no credential came
                    // back and an error text was given; a null credential without an error text
                    // continues under the current identity.
                    if (!string.IsNullOrEmpty(job.MyFinalHop.SRXRemotingCred) && runas == null && !string.IsNullOrEmpty(error))
                    {
                        // Label for the error message: a service target shows its display value,
                        // an implicit hop shows PSRemoting, direct local execution shows RunAs,
                        // and every other case shows PSRemoting.
                        string credkind = job.IsFinalHopService ? job.MyFinalHop.RT_DisplayValue : (job.IsFinalHopImplicit ? "PSRemoting" : (job.IsDirectLocal ? "RunAs" : "PSRemoting"));
                        _ReportCredError(result, job.MyFinalHop.SRXRemotingCred, error, credkind);
                        return;
                    }

                    // The impersonation path is taken only when the job starts impersonated and
                    // that target names a credential; otherwise the script runs in the current
                    // identity at the else branch.
                    if (job.IsInitiallyImpersonate && !string.IsNullOrEmpty(job.InitiallyImpersonateTarget.SRXRemotingCred))
                    {
                        PSCredential runasImpersonate = job.GetRunAs(job.InitiallyImpersonateTarget, out error);

                        // Stricter than the final-hop check above: any missing credential or any
                        // error text aborts.
                        if (runasImpersonate == null || !string.IsNullOrEmpty(error))
                        {
                            _ReportCredError(result, job.InitiallyImpersonateTarget.SRXRemotingCred, error, "Impersonate");
                            return;
                        }

                        // Logon parameters come from the [Impersonate] section, defaulting to a
                        // batch logon with the default provider and neither delegation nor full
                        // access; logonFlags only feeds the log line.
                        Impersonator.LogonType logonType = (Impersonator.LogonType)job.Options.GetLong($"Impersonate", "LogonType", (long)Impersonator.LogonType.Batch);
                        Impersonator.LogonProvider logonProvider = (Impersonator.LogonProvider)job.Options.GetLong($"Impersonate", "LogonProvider", (long)Impersonator.LogonProvider.Default);
                        bool logonDelegate = job.Options.GetBool($"Impersonate", "Delegate", false);
                        bool logonFullAccess = job.Options.GetBool($"Impersonate", "FullAccess", false);
                        string logonFlags = (logonDelegate ? " Level=Delegate" : "") + (logonFullAccess ? " Access=Full" : "");

                        // Called with the report before impersonation starts; its returned table
                        // is not kept here.
                        job.GetSRXCredsAsPSCredentials(result.Report.GetReport());

                        // User and domain are split out of the credential's UserName by StrHelper
                        // for the logon call.
                        string user = StrHelper.GetWinUsername(runasImpersonate.UserName);
                        string domain = StrHelper.GetWinDomain(runasImpersonate.UserName);
                        Log.JobO.WarnFormat("Impersonating local execution as '{0}' in domain '{1}' ({2} {3}{4})...", user, domain, logonType, logonProvider, logonFlags);
                        result.Report.GetReport().AppendLine($"Impersonating as '{runasImpersonate.UserName}'...");

                        // Both the logger and the access token are disposed after Impersonate
                        // returns; the script runs inside the lambda, which also sets
                        // result.Success, so the whole runspace lifetime lies within the
                        // impersonated call.
                        using (RuntimeLogger impersonatedLogger = new RuntimeLogger(Log.JobO, "Impersonated"))
                        using (SafeAccessTokenHandle safeAccessTokenHandle = Impersonator.GetAccessHandle(user, domain, runasImpersonate.Password, logonType, logonDelegate, logonFullAccess, logonProvider))
                        {
                            // impersonated execution with safeAccessTokenHandle.DangerousGetHandle()
                            Impersonator.Impersonate(safeAccessTokenHandle, () => result.Success = _RunScript1(job, result));
                        }
                    }
                    else
                    {
                        // Non-impersonated path: the script runs on the current thread and
                        // identity.
                        result.Success = _RunScript1(job, result);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from credential lookup, impersonation and anything
                    // _RunScript1 rethrows, writing the exception to the report, the log and the
                    // error report.
                    result.Report.GetReport().AppendLine($"*** SRX: Exception in PowerShell host: ");
                    result.Report.GetReport().AppendLine(ex.ToString());

                    Log.JobO.ErrorFormat(ex, "Exception in PowerShell host");

                    result.Errors.GetReport().AppendLine(ILog.GetInnerExceptionsString(ex, "Exception in PowerShell host"));
                    result.Success = false;
                }

                // Set for every job that passed validation, whether or not it succeeded, to mark
                // that execution was attempted.
                result.IsValid = true;
            }

            result.ElapsedTime = runtimer.Elapsed;
            Log.JobO.InfoFormat("...done with job '{0}' ({1})", jobName, runtimer.Elapsed);

            Console.WriteLine($"...done at {DateTime.Now} ({runtimer.Elapsed}).");
            // A blank line separates the script output from the closing line in the report.
            result.Report.GetReport().AppendLine().AppendLine($"...done at {ScriptResult._TIMESTAMP} ({ScriptResult._TIMEELAPSED(runtimer)}).");
        }

        /// <summary>Log and report credential reference in SRX files.</summary>
        private static void _ReportCredError(ScriptResult result, string cred, string error, string credtarget)
        {
            // Same text goes to the log and the report, naming the credential kind, the reference
            // and the lookup error.
            Log.JobO.ErrorFormat("Invalid {0} credential reference '{1}': {2}", credtarget, cred, error);
            result.Report.GetReport().AppendLine($"Can't run PowerShell - can't retrieve {credtarget} credential: {error} ('{cred}')");
        }

        /// <summary>Get expected runspace session start time (later than now).</summary>
        private static DateTime _Later()
        {
            // One hour ahead in UTC: used as the SRXPayloadStarted placeholder and as the answer
            // while the real start is unknown, so a caller comparing times sees the start as not
            // yet reached.
            return DateTime.UtcNow + TimeSpan.FromHours(1);
        }

        /// <summary>Get (wrong) time for runspace start until known.</summary>
        internal DateTime ASYNC_GetStartTime()
        {
            // Returns the placeholder unless the pipeline is running and $SRX holds a start time;
            // the script can overwrite SRXPayloadStarted with the actual start, which is then
            // converted to UTC.
            DateTime time = _Later();
            if (_SRX != null && _RunningFlag.Flag)
            {
                object o = _SRX["SRXPayloadStarted"];
                // The script may store the value wrapped in a PSObject; unwrapping it is needed
                // before the DateTime cast, which throws for any other type.
                if (o is PSObject) o = ((PSObject)o).BaseObject;
                DateTime start = (DateTime)o;
                if (start > _Latest)
                {
                    time = start.ToUniversalTime();
                    // Logs only when the observed start time changes, so polling this method does
                    // not flood the log.
                    if (time != _LAST)
                    {
                        Log.JobO.InfoFormat($"***SRXPayloadStarted change {_LAST} -> {time} UTC");
                        _LAST = time;
                    }
                }
            }
            return time;
        }

        /// <summary>Cancel execution on warm shutdown of host process.</summary>
        internal void ASYNC_Cancel()
        {
            // Set even when nothing is running, so the checkpoints in _Operate skip filling,
            // invoking and result reading if cancel arrives early.
            _isCancelled = true;
            if (_RunningFlag.Flag == true)
            {
                // Local copy because _RunScript1 clears the field concurrently; closing the
                // runspace ends the invoke, and _Operate then reports the non-opened state through
                // _RunspaceNotOpenError.
                Runspace runspace = _runspace;
                if (runspace != null)
                {
                    Console.WriteLine($"*** SRX: Cancelling execution (PowerShell session state: {runspace.RunspaceStateInfo.State}, {DateTime.Now})");
                    PSRunspace.CloseAsync(runspace);
                }
            }
            else
            {
                Log.JobO.Warn($"Ignoring Cancel since the script is not running.");
            }
        }

        /// <summary>Check for remoting connection errors.</summary>
        private static bool _IsInvokeParseError(ErrorRecord e)
        {
            // PSComputerName may be set with PS 5.1 for locally generated errors.
            if (!string.IsNullOrEmpty(PSOutputCollector.GetPSComputerName(e))) return false;

            // Only errors with no PSComputerName, whose activity is Invoke-Command and whose
            // category is ParserError, count; every Invoke-Command error is logged as a warning
            // before the category check.
            ErrorCategoryInfo cat = e.CategoryInfo;
            if (cat == null || cat.Activity != "Invoke-Command") return false;

            Log.JobO.WarnFormat("Error on Invoke-Command: {0}", e);

            if (cat.Category == ErrorCategory.ParserError) return true;

            return false;
        }

        /// <summary>
        /// Builds a log prefix from a computer name, for example "srv1" gives "[srv1] ", while null
        /// or blank gives an empty prefix.
        /// </summary>
        private static string _GetComputerNamePraefix(string ComputerName)
        {
            if (string.IsNullOrWhiteSpace(ComputerName))
            {
                return "";
            }
            else
            {
                return $"[{ComputerName}] ";
            }
        }

        /// <summary>
        /// Name exposed as SRXEnv.SRXScriptName: the file name only for script files (a path ending
        /// in a.ps1 gives "a.ps1"), the payload text for cmdlets and functions, and an "-unknown…-"
        /// marker for other kinds.
        /// </summary>
        private static string _GetSRXScriptName(PSJob job)
        {
            string payloadName = "";

            switch (job.Task.pldSRXPayloadKind)
            {
                case PayloadKind.PowerShellFile:
                    payloadName = Path.GetFileName(job.Task.pldSRXPayload);
                    break;
                case PayloadKind.PowerShellCmdlet:
                    payloadName = job.Task.pldSRXPayload;
                    break;
                case PayloadKind.PowerShellScriptBlock:
                    payloadName = ""; // code block may be sensitive - no leaking in user space!
                    break;
                case PayloadKind.PowerShellFunction:
                    payloadName = job.Task.pldSRXPayload;
                    break;
                default:
                    payloadName = $"-unknown{job.Task.pldSRXPayloadKind}-";
                    break;
            }

            return payloadName;
        }

        private static string _GetPartName(ModuleSpecification a)
        {
            string n = a.Name;
            if (a.Version != null)
            {
                n = $"{n} " + a.Version.ToString(4);
            }
            return n;
        }

        /// <summary>
        /// Entry label prefixed by its module name when one is set, for example "Mod: Get-Thing",
        /// otherwise just the entry name.
        /// </summary>
        private static string _GetPartName(InitialSessionStateEntry a)
        {
            string m = "";
            if (a.Module != null && !string.IsNullOrEmpty(a.Module.Name))
            {
                m = $"{a.Module.Name}: ";
            }
            return $"{m}{a.Name}";
        }

        /// <summary>Log a list of InitialSessionStateEntryCollection elements.</summary>
        private static void _LogList<T>(InitialSessionStateEntryCollection<T> coll, string name, bool debug = false) where T : InitialSessionStateEntry
        {
            // The count always goes to the info log; each entry goes to debug or info depending on
            // the flag.
            Log.JobO.InfoFormat("{0}: ({1})", name, coll.Count);
            foreach (var e in coll)
            {
                if (debug)
                {
                    Log.JobO.DebugFormat("  {0}", _GetPartName(e));
                }
                else
                {
                    Log.JobO.InfoFormat("  {0}", _GetPartName(e));
                }
            }
        }

        /// <summary>Log a list of ModuleSpecification elements.</summary>
        private static void _LogList<T>(ReadOnlyCollection<T> coll, string name, bool debug = false) where T : ModuleSpecification
        {
            Log.JobO.InfoFormat("{0}: ({1})", name, coll.Count);
            foreach (var e in coll)
            {
                if (debug)
                {
                    Log.JobO.DebugFormat("  {0}", _GetPartName(e));
                }
                else
                {
                    Log.JobO.InfoFormat("  {0}", _GetPartName(e));
                }
            }
        }

        /// <summary>
        /// Logs the session state that will open the job runspace, so the log records which
        /// modules, providers, commands and policy were in effect.
        /// </summary>
        private static void _LogSessionState(InitialSessionState iss)
        {
            Log.JobO.InfoFormat($"Initial Session State  : {iss.GetType()}");


            Type asmgr = iss.AuthorizationManager.GetType();
            // Shows a fixed label when the manager is exactly the base AuthorizationManager type
            // installed in _RunScript1, and the actual type name when something else was set.
            Log.JobO.InfoFormat($"   AuthorizationManager: {(asmgr == typeof(AuthorizationManager) ? "JalreNix Authorization Manager" : asmgr.ToString())}");
            Log.JobO.InfoFormat($"   LanguageMode        : {iss.LanguageMode}");
            Log.JobO.InfoFormat($"   ThreadOptions       : {iss.ThreadOptions}");
            if (iss.ThrowOnRunspaceOpenError) Log.JobO.Info($"   ThrowOnRunspaceOpenError");

            // Assemblies and modules are logged at info level; the usually long provider, command,
            // format, type and variable lists go to debug only.
            _LogList(iss.Assemblies, "Assemblies");
            _LogList(iss.Modules, "Modules");
            _LogList(iss.Providers, "Providers", true);
            _LogList(iss.Commands, "Commands", true);
            _LogList(iss.Formats, "Formats", true);
            _LogList(iss.Types, "Types", true);
            _LogList(iss.Variables, "Variables", true);
        }

        private bool _RunScript1(PSJob job, ScriptResult result)
        {
            bool execsuccess = false;

            // The host carries the report width, so formatted output from the job wraps at the
            // configured column.
            MyPSHost myPSHost = new MyPSHost(new MyPSHostConfig(_version, _reportWidth, true));

            InitialSessionState iss = InitialSessionState.CreateDefault();
            {
                // A null default session state is treated as a broken runtime and stops the job
                // through Execute's catch.
                if (iss == null) throw new Exception("Runtime mismatch - InitialSessionState.CreateDefault() returning NULL!");

                // Bypass authorization.

                // Command line option -executionpolicy bypass is not propagated, using workaround...
                Log.JobO.Warn("Disabling ExecutionPolicy check (AuthorizationManager).");
                if (OperatingSystem.IsWindows()) iss.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass; // PowerShell has no execution policy off Windows (setting it throws)
                iss.AuthorizationManager = new AuthorizationManager("JalreNix.PSHost");


                // Referenced libraries may only be imported here.
                if (job.IsFinallyLocal)
                {
                    // Modules are imported into the session state only when the final execution is
                    // local; remote jobs get their module list through $SRX.SRXImports in
                    // _PrepareSRX instead. Snap-ins are only logged because they cannot load here.
                    string[] imports = job.ImportsArray;
                    string[] snapins = job.SnapInsArray;

                    if (imports.Length > 0)
                    {
                        Log.JobO.WarnFormat("Loading Modules: {0}", string.Join(",", imports));
                        iss.ImportPSModule(imports);
                    }
                    foreach (string snapin in snapins)
                    {
                        Log.JobO.WarnFormat("Can't load PSSnapIn '{0}' for PowerShell Core!", snapin);
                    }

                    if (job.IsInitiallyImpersonate)
                    {
                        // Impersonated jobs run the pipeline on the calling thread, which is the
                        // impersonated thread from Execute; the default thread options would run
                        // it on another thread.
                        iss.ThreadOptions = PSThreadOptions.UseCurrentThread;
                    }

                    if (job.IsFinalHopService)
                    {
                        // Service targets make Runspace.Open throw on module load errors, which
                        // _Operate's RuntimeException handler turns into a report entry.
                        iss.ThrowOnRunspaceOpenError = true;
                    }
                }

                _LogSessionState(iss);

                // _runspace is published only around _Operate; the finally block clears it before
                // disposing, so a late ASYNC_Cancel does not reach a disposed runspace through the
                // field.
                _runspace = null;
                PSRunspace runspace = new PSRunspace(myPSHost, iss);
                try
                {
                    _runspace = runspace.Runspace;
                    execsuccess = _Operate(runspace, myPSHost, job, result);
                    _runspace = null;
                }
                catch (Exception ex)
                {
                    Log.JobO.Error(ex, "Error from PSRunner._Operate");
                    // The exception is logged here and rethrown, so Execute's catch records it in
                    // the result.
                    throw;
                }
                finally
                {
                    _runspace = null;
                    if (runspace != null)
                    {
                        Console.WriteLine($"*** SRX: Disposing PowerShell Runspace...");
                        runspace.Dispose();
                    }
                }

                Console.WriteLine($"*** SRX: PowerShell Runspace closed.");
            }

            return execsuccess;
        }

        /// <summary>
        /// Drains host text left from before this run into the log, so it does not appear as job
        /// output.
        /// </summary>
        private static void _clearHost(MyHostUserInterface hostUI)
        {
            foreach (PSObject item in hostUI.LiveOutput.ReadAll())
            {
                string chunk = item.ToString();
                Log.JobO.Info("Pre-execute Host stream: " + chunk);
            }
        }

        /// <summary>
        /// Splits host text into lines: the first piece is joined to the buffered partial line,
        /// every piece but the last becomes an _Output entry, and the last piece is buffered.
        /// Example: buffer "ab", text "cd" + newline + "ef" gives the entry "abcd" and the buffer
        /// "ef"; an empty last piece leaves the buffer empty.
        /// </summary>
        private void _AddHostString(string output)
        {
            string[] lines = StrHelper.SplitAtLinebreaks(output);
            // An empty split leaves the buffer untouched, so a partial line survives writes that
            // carry no text.
            if (lines.Length > 0)
            {
                lock (_sync)
                {
                    string prevbuf = _hostbuffer;
                    _hostbuffer = "";

                    if (!string.IsNullOrEmpty(prevbuf))
                    {
                        lines[0] = prevbuf + lines[0];
                    }

                    int last = lines.Length - 1;
                    for (int i = 0; i < last; i++)
                        _Output.Add(new PSObject(lines[i]));

                    string newbuf = lines[last];
                    if (!string.IsNullOrEmpty(newbuf))
                    {
                        _hostbuffer = newbuf;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the buffered partial line into _Output as its own entry. Called before each
        /// pipeline object, so host text written earlier stays ahead of it, and once after the
        /// invoke.
        /// </summary>
        private void _FlushHostStream()
        {
            lock (_sync)
            {
                string prevbuf = _hostbuffer;
                _hostbuffer = "";

                if (!string.IsNullOrEmpty(prevbuf))
                {
                    _Output.Add(new PSObject(prevbuf));
                }
            }
        }

        private void _AddOutput(PSObject item)
        {
            lock (_sync)
            {
                _Output.Add(item);
            }
        }

        /// <summary>
        /// Subscribes handlers to both output streams; each call adds another pair, so _Operate
        /// calls it once per invoke, right before Invoke.
        /// </summary>
        private void _initLiveOutputCollector(MyPSHost myPSHost)
        {
            MyHostUserInterface hostUI = ((myPSHost.UI as MyHostUserInterface));

            // Clear pending host contents before execution
            _clearHost(hostUI);

            // add Host Output
            hostUI.LiveOutput.DataAdded += (sender, dataAddedEventArgs) =>
            {
                // ReadAll drains the collection, so each item is handled once even when several
                // DataAdded events fire before a handler runs.
                foreach (PSObject item in hostUI.LiveOutput.ReadAll())
                {
                    if (item != null)
                    {
                        string chunk = item.ToString();
                        _AddHostString(chunk);
                        // Host chunks carry their own line breaks and go out with Console.Write;
                        // pipeline objects below use WriteLine.
                        if (_outStreams)
                        {
                            Console.Write(chunk);
                        }
                    }
                }
            };

            // add pipeline Output
            _LiveOutput.DataAdded += (sender, dataAddedEventArgs) =>
            {
                foreach (PSObject item in _LiveOutput.ReadAll())
                {
                    if (item != null)
                    {
                        // Flushing the host buffer first keeps partial host text ahead of the
                        // object that follows it in _Output.
                        _FlushHostStream();
                        _AddOutput(item);
                        if (_outStreams)
                        {
                            Console.WriteLine(item.ToString());
                        }
                    }
                }
            };
        }

        private bool _Operate(PSRunspace runspace, MyPSHost myPSHost, PSJob job, ScriptResult result)
        {
            ASRuntime testo = new ASRuntime();
            bool execsuccess = false;
            // With the SRXSensitive option any entry in $Error fails an otherwise successful run,
            // and the entries are logged as errors rather than warnings.
            bool sensitive = job.HasOption(PSJob.SRXSensitive);

            // NOTE: Synchronous execution: https://docs.microsoft.com/en-us/dotnet/api/system.management.automation.powershell.invoke?view=powershellsdk-1.1.0
            using (PowerShell powershell = PowerShell.Create())
            {
                try
                {
                    using (RuntimeLogger debugRuntimeLogger = new RuntimeLogger(Log.JobO, "opening local PS Runspace"))
                    {
                        // Opening inside the try lets module load failures
                        // (ThrowOnRunspaceOpenError) reach the RuntimeException handler below.
                        runspace.Runspace.Open();
                        powershell.Runspace = runspace.Runspace;
                    }

                    // Keys are case-insensitive, so the script can read and write entries in any
                    // casing.
                    _SRX = new Hashtable(StringComparer.OrdinalIgnoreCase); //Hashtable of string

                    using (RuntimeLogger debugRuntimeLogger = new RuntimeLogger(Log.JobO, "filling pipeline for execution"))
                    {
                        // A cancel before this point leaves the pipeline empty; the next check
                        // also skips the invoke.
                        if (_isCancelled)
                        {
                            Log.JobO.Error("Can't fill pipeline - execution was cancelled.");
                        }
                        else
                        {
                            _FillPipeline1(powershell, _SRX, job, result.Report);
                        }
                    }

                    // Clears the job's input cache as soon as the values sit in runspace
                    // variables; it runs again after the using block to cover exception paths.
                    job.CleanupInputCache();

                    using (RuntimeLogger debugLoggerExec = new RuntimeLogger(Log.JobO, "executing PowerShell pipeline"))
                    using (FlagGuard running = new FlagGuard(_RunningFlag))
                    {

                        // Inside the FlagGuard scope, so ASYNC_GetStartTime and ASYNC_Cancel act
                        // only during the invoke.
                        if (_isCancelled)
                        {
                            Log.JobO.Error("Can't invoke PowerShell - execution was cancelled.");
                        }
                        else
                        {
                            _initLiveOutputCollector(myPSHost);

                            PSInvocationSettings settings = new PSInvocationSettings();
                            // Lets the pipeline thread carry the impersonated identity when the
                            // job runs impersonated.
                            settings.FlowImpersonationPolicy = job.IsInitiallyImpersonate;

                            // The pipeline gets no input objects; everything reaches the script
                            // through variables.
                            IEnumerable input = new List<string>();

                            // Output streams into _LiveOutput while it runs; because
                            // _FillPipeline1 merges the last command's errors into its output,
                            // non-terminating error records also arrive there in order.
                            powershell.Invoke<PSObject>(input, _LiveOutput, settings);

                            _FlushHostStream(); // Bring _hostbuffer into _Output.
                        }
                    }

                    Console.WriteLine($"SRX: ...back from PowerShell at {DateTime.Now} ({testo.Elapsed}).");

                    // Get result parameters.
                    using (RuntimeLogger debugReportLogger = new RuntimeLogger(Log.JobO, "creating output reports"))
                    {
                        // After a cancel no results are read from $SRX, so the run counts as
                        // failed.
                        if (_isCancelled)
                        {
                            execsuccess = false;
                        }
                        else
                        {
                            execsuccess = _ReportResults(result, job, _SRX);
                        }

                        // Collected output is rendered even for failed or cancelled runs, so
                        // partial output stays visible.
                        if (_Output != null && _Output.Count > 0)
                        {
                            _ReportOutput(myPSHost, _Output, result.Report);
                        }
                    }

                    using (RuntimeLogger debugLoggerReport = new RuntimeLogger(Log.JobO, "error checking"))
                    {
                        // Reports the pipeline error stream; its count is not used for the success
                        // decision.
                        _GetErrorStreamErrors(powershell, result.Report, result.Errors);

                        // A runspace that is no longer Opened was closed by cancel or broken
                        // during the run; either way the run fails.
                        if (_isCancelled || runspace.Runspace.RunspaceStateInfo.State != RunspaceState.Opened)
                        {
                            _RunspaceNotOpenError(runspace, result);
                            execsuccess = false;
                        }
                        else
                        {
                            if (sensitive)
                            {
                                Log.JobO.Warn("Sensitive error handling!");
                            }

                            // Reports $Error entries; with sensitive on, success is passed as
                            // false so they log as errors. Example: a successful sensitive run
                            // with two $Error entries becomes a failure.
                            int errors = _ReportErrors(runspace, execsuccess && !sensitive, result.Errors.GetReport());

                            Log.JobO.DebugFormat($"PS PowerShell error report created for {errors} errors ({testo.Elapsed}).");

                            if (execsuccess && sensitive && errors > 0)
                            {
                                execsuccess = false;
                            }
                        }
                    }

                    // Cleanup per job.
                    _SRX.Clear();
                    _SRX = null;
                }
                catch (RuntimeException rtex)
                {
                    // WORKAROUND: Terminating module load exceptions are hidden in the RuntimeException object of the pipeline invoke within local ps1 script module (throws from Parse exceptions inside the script module!).
                    ErrorRecord err = rtex.ErrorRecord;
                    string text;

                    // Remoting error? [computer] Connecting to remote server [computer] failed with the following error message : WinRM cannot complete the operation.
                    if (rtex is RunspaceOpenModuleLoadException)
                    {
                        // A module load failure wraps its own error records; the first one carries
                        // the specific cause, so it replaces the outer record.
                        RunspaceOpenModuleLoadException ropmle = (RunspaceOpenModuleLoadException)rtex;
                        if (ropmle.ErrorRecords != null && ropmle.ErrorRecords.Count > 0)
                        {
                            err = ropmle.ErrorRecords[0];
                        }
                    }

                    // Module loading exception from out Module's Process* scriptblock, or JalreNix error or ExecutionPolicy?
                    if (rtex is ActionPreferenceStopException)
                    {
                        // For stop-preference errors the text combines the message, the inner
                        // exception chain, the category message (or "at " without a category) and
                        // the fully qualified error id.
                        ErrorCategoryInfo i = err.CategoryInfo;

                        text = string.Format("{0} {1} ({2})\n{3}",
                            ((ActionPreferenceStopException)rtex).Message,
                            (((err).Exception != null) ? ILog.GetInnerExceptionsString(((err).Exception), "Error") : ""),
                            ((i != null) ? i.GetMessage() : "at "),
                            ((err.FullyQualifiedErrorId)));
                    }
                    // Exception of Modules function? SEE ALSO: InvokeSRXErrorActionPreference -ErrorAction Stop.
                    else if (err.InvocationInfo != null && err.Exception != null && !string.IsNullOrEmpty(err.Exception.Message))
                    {
                        // The invocation name and message are shown; the position is added only
                        // when the error did not come from the local bootstrap script.
                        text = string.Format("Runtime exception: {0}: '{1}'{2}",
                            err.InvocationInfo.InvocationName,
                            err.Exception.Message,
                            _IsFromSRXLocal(err.InvocationInfo) ? "" : ("\n" + err.InvocationInfo.PositionMessage));
                    }
                    else
                    {
                        text = ILog.GetInnerExceptionsString(rtex, "Runtime exception");
                    }

                    result.Report.GetReport().AppendLine("Terminating error from PowerShell execution: ");
                    result.Report.GetReport().AppendLine(text);

                    Log.JobO.ErrorFormat(rtex, "Terminating runtime exception from PowerShell execution");
                    if (err.Exception != null && err.Exception != rtex)
                    {
                        Log.JobO.ErrorFormat(err.Exception, "Error Record");
                    }

                    // The error report gets the same text in a single formatted line.
                    result.Errors.GetReport().AppendLine("Terminating error from PowerShell execution: {0}", text);

                    execsuccess = false;
                }
                catch (Exception ex)
                {
                    result.Report.GetReport().AppendLine($"Exception from PowerShell host: ");
                    result.Report.GetReport().AppendLine(ILog.GetInnerExceptionsString(ex));

                    Log.JobO.ErrorFormat(ex, "Exception from PowerShell host");

                    result.Errors.GetReport().AppendLine(ILog.GetInnerExceptionsString(ex, "Exception from PowerShell host"));
                    execsuccess = false;
                }


                // Non-null only after an exception, since the normal path nulls _SRX; the cleanup
                // removes remote sessions left open in the runspace.
                if (_SRX != null)
                {
                    _CleanupOnError(powershell, _SRX, result.Report.GetReport());
                }
            }

            job.CleanupInputCache();

            if (_SRX != null)
            {
                _SRX.Clear();
                _SRX = null;
            }

            Log.JobO.InfoFormat($"...done with PowerShell (success = {execsuccess}, {testo.Elapsed}).");
            Console.WriteLine($"...done with PowerShell (success = {execsuccess}, {testo.Elapsed}) [{DateTime.Now}].");

            return execsuccess;
        }

        /// <summary>Collect error records and write to report and stderr (PS 5.1+ only).</summary>
        private int _GetErrorStreamErrors(PowerShell powershell, PSReport report, PSReport errors)
        {
            // Reports error-stream records and returns their count; zero when the pipeline had no
            // errors.
            if (powershell.HadErrors == false) return 0;
            PSDataCollection<ErrorRecord> esc = powershell.Streams.Error;
            if (esc == null || esc.Count <= 0) return 0;

            Log.JobO.ErrorFormat($"{esc.Count} PowerShell pipeline errors:");

            // A single record that is not a remoting error record is reported as terminating, with
            // its category text and any remote position; otherwise every record is listed with its
            // stack trace.
            if (esc.Count == 1 && !(esc[0] is System.Management.Automation.Runspaces.RemotingErrorRecord))
            {
                Log.JobO.WarnFormat($"   Found terminating error, for single remote target!");

                _ReportTerminatingErrorRecord(report.GetReport(), errors.GetReport(), esc[0]);
            }
            else
            {
                foreach (ErrorRecord error in esc)
                {
                    Log.JobO.ErrorFormat("   ->O {0}", error);

                    _ReportErrorRecord(report.GetReport(), error, true);
                }
            }

            return esc.Count;
        }

        /// <summary>Log cancelled runspace state.</summary>
        private static void _RunspaceNotOpenError(PSRunspace runspace, ScriptResult result)
        {
            // Builds the message from the runspace state: with no reason recorded it reads as
            // cancelled, otherwise as stopped with the reason's exception chain.
            string reason = "";
            Exception rex = runspace.Runspace.RunspaceStateInfo.Reason;
            if (rex == null)
            {
                reason = $"*** SRX: Execution cancelled (PowerShell session state: {runspace.Runspace.RunspaceStateInfo.State})";
            }
            else
            {
                reason = ILog.GetInnerExceptionsString(rex, $"*** SRX: Execution stopped (PowerShell session state: {runspace.Runspace.RunspaceStateInfo.State})");
            }
            Log.JobO.Warn(reason);

            result.Report.GetReport().AppendLine(reason);
            result.Errors.GetReport().AppendLine(reason);
        }

        /// <summary>
        /// Runs only when the runspace is still Opened; commands and streams are cleared first so
        /// the cleanup neither reruns the job nor mixes in its output.
        /// </summary>
        private void _CleanupOnError(PowerShell powershell, Hashtable srx, IReport report)
        {
            if (srx == null) return;

            if (powershell.Runspace.RunspaceStateInfo.State != RunspaceState.Opened)
            {
                Log.JobO.Warn("Error cleanup: Runspace closed, error cleanup skipped.");
                return;
            }

            // See: http://stackoverflow.com/questions/9150991/powershell-drive-cleanup
            // See also: https://devblogs.microsoft.com/premier-developer/dont-use-remove-pssession-in-powershell-remoting-see/

            using (RuntimeLogger debugLoggerExec = new RuntimeLogger(Log.JobO, "cleaning up session"))
            { 
                    powershell.Commands.Clear();
                    powershell.Streams.ClearStreams();

                    // Pipes every session of this runspace into Remove-PSSession; _PostExecute
                    // runs it without stop, so failures become report warnings instead of
                    // exceptions.
                    powershell.AddStatement().AddCommand("Get-PSSession").AddCommand("Remove-PSSession");

                    string rmsgName = debugLoggerExec.BlockName;
                    Log.JobO.WarnFormat($"Error cleanup: Start {rmsgName}...");

                    _PostExecute(powershell, report, rmsgName);
            }
        }

        private bool _ReportResults(ScriptResult result, PSJob job, Hashtable srx)
        {
            // A missing SRXEnv yields an empty table, so every lookup below falls back to its
            // default; a non-Hashtable value throws on the cast.
            Hashtable srxEnv = srx.ContainsKey("SRXEnv") ? (Hashtable)srx["SRXEnv"] : new Hashtable(StringComparer.OrdinalIgnoreCase);

            // _PrepareSRX seeds SRXTermError as true, so the script must set it to false to mark
            // normal completion; otherwise the string results are still copied but the lists are
            // skipped and the run fails.
            bool termError = _GetResultBool(srxEnv, "SRXTermError", true); // true = terminating error set by user script error handling.

            // Message and HTML results are formatted (array items on separate lines); the two
            // email results join array items with commas.
            result.OutMessage = _GetResultString(srxEnv, "ResultMessage", _maxmessage, true);

            result.OutResultEmail = _GetResultString(srxEnv, "ResultEmail", _maxmessage);
            result.OutReportEmail = _GetResultString(srxEnv, "ReportEmail", _maxmessage);
            result.OutResultHtml = _GetResultString(srxEnv, "ResultHtml", _maxresult, true);

            if (termError)
            {
                return false;
            }

            // Both list keys may be missing, giving nulls that _ReportQueryResults treats as no
            // results.
            object o1 = srxEnv.ContainsKey("ResultList") ? srxEnv["ResultList"] : null;
            object o2 = srxEnv.ContainsKey("ResultList2") ? srxEnv["ResultList2"] : null;

            int resultCount;
            string queryError = _ReportQueryResults(result, o1, o2, out resultCount);
            // A non-empty error string means a list length mismatch; it fails the run and also
            // replaces the result message.
            if (!string.IsNullOrEmpty(queryError))
            {
                result.Report.GetReport().AppendLine("Error: " + queryError);
                result.Errors.GetReport().AppendLine("Error: " + queryError);
                Log.JobO.Warn("Failing execution: " + queryError);

                result.OutMessage = "Error: " + queryError;

                return false;
            }
            else
            {
                result.Outs = resultCount;
            }

            // The SRXOutObjects fallback applies only when ResultList produced nothing and the
            // OutStrings option is set; the value must be an object[], any other type is skipped.
            bool doout = job.HasOption(PSJob.OutStrings);
            if (result.Outs == 0 && doout)
            {
                object[] outarray = (srxEnv.ContainsKey("SRXOutObjects") ? srxEnv["SRXOutObjects"] : new object[] { }) as object[];
                if (outarray != null && outarray.GetLongLength(0) > 0)
                {
                    result.Outs = _ReportOutStrings(result, outarray, false);
                    Log.JobO.InfoFormat($"PS PowerShell output {outarray.GetLongLength(0)} objects ({result.Outs} used).");
                }
            }

            // The JSON result is read only on the success path, so failed runs leave OutObjectJSON
            // untouched.
            result.OutObjectJSON = _GetResultString(srxEnv, "ResultObjectJSON", _maxresult, true);

            return true;
        }

        /// <summary>Get boolean result and report problems as warnings.</summary>
        private static bool _GetResultBool(Hashtable srxEnv, string entryname, bool defaultvalue)
        {
            // A missing entry, or a value that is not a bool or a PSObject wrapping one, gives the
            // default. Example: the string "false" is logged and the default is used.
            object o = srxEnv.ContainsKey(entryname) ? srxEnv[entryname] : null;
            if (o != null)
            {
                bool? v = _GetBoolFromPS(o, "$SRXEnv." + entryname);
                if (v.HasValue) return v.Value;
            }
            return defaultvalue;
        }

        /// <summary>Get bool from powershell integration effects, log problems.</summary>
        private static bool? _GetBoolFromPS(Object psValue, string dbgname)
        {
            // Accepts a raw bool or a PSObject around a bool; any other shape is logged and gives
            // null.
            bool? v = null;

            if (psValue is bool)
            {
                v = (bool)psValue;
            }
            else if (psValue is PSObject)
            {
                Object basevalue = ((PSObject)psValue).BaseObject;
                if (basevalue == null)
                {
                    Log.JobO.DbgAssertFormat("'{0}': Unexpected PSObject.BaseObject is NULL???", dbgname);
                }
                else if (basevalue is bool)
                {
                    v = (bool)basevalue;
                }
                else
                {
                    Log.JobO.DbgAssertFormat("'{0}': Unexpected PSObject.BaseObject type??? '{1}' = '{2}'", dbgname, basevalue.GetType().FullName, basevalue.ToString());
                }
            }
            else
            {
                Log.JobO.DbgAssertFormat("'{0}': Unexpected type??? '{1}' = '{2}'", dbgname, psValue.GetType().FullName, psValue.ToString());
            }

            return v;
        }

        /// <summary>Get string result, truncate result too long result with ellipsis.</summary>
        private static string _GetResultString(Hashtable srxEnv, string entryname, int maxlength, bool formatted = false)
        {
            object o = srxEnv.ContainsKey(entryname) ? srxEnv[entryname] : null;
            if (o != null)
            {
                return _GetStringFromPS(o, maxlength, "$SRXEnv." + entryname, formatted);
            }
            return "";
        }

        /// <summary>Convert result object to string and truncate, log problems.</summary>
        private static string _GetStringFromPS(Object content, int maxlength, string dbgname, bool formatted = false)
        {
            // Converts recursively: strings as they are, object[] items converted one by one with
            // empty results dropped, PSObjects through their base object, anything else through
            // ToString. The result is trimmed and passed to StrHelper.Truncate with the cap and
            // "...".
            string s = "";

            if (content is string)
            {
                s = content as string;
            }
            else if (content is object[]) // Should also be handled by enumeration upstream.
            {
                // Formatted arrays collect items line by line in a Report with the same cap;
                // unformatted arrays join with commas, for example {"a", "", "b"} gives "a,b".
                IReport formated = new Report(maxlength);
                List<string> list = new List<string>();
                foreach (Object o in (content as object[]))
                {
                    string item = _GetStringFromPS(o, maxlength, dbgname, formatted);
                    if (!string.IsNullOrEmpty(item))
                    {
                        if (formatted)
                        {
                            formated.AppendLine(item);
                        }
                        else
                        {
                            list.Add(item);
                        }
                    }
                }
                if (formatted)
                {
                    s = formated.ToFormatted().Trim();
                }
                else
                {
                    s = string.Join(",", list);
                }
            }
            else if (content is PSObject)
            {
                Object basevalue = ((PSObject)content)?.BaseObject;
                if (basevalue != null)
                {
                    // Handling PSObject arrays.
                    s = _GetStringFromPS(basevalue, maxlength, dbgname, formatted);
                }
                else
                {
                    s = content.ToString();
                }
            }
            else
            {
                s = content.ToString();
                Log.JobO.DbgAssertFormat(content is PSObject, "{0}: Unexpected type '{1}'??? ({2})", dbgname, content.GetType().FullName, s);
            }

            return StrHelper.Truncate(s.Trim(), maxlength, "...", 3);
        }

        /// <summary>
        /// Converts ResultList, then ResultList2 only when ResultList yielded items. Equal counts
        /// are accepted; a non-zero mismatch clears OutStrings2 and returns an error text. Example:
        /// 3 and 2 fails, while 3 and 0 passes with no display values.
        /// </summary>
        private string _ReportQueryResults(ScriptResult result, object ql1, object ql2, out int count)
        {
            count = 0;

            // A value that cannot be made an array counts as no results, with no error.
            object[] arr1 = (ql1 == null) ? null : _AsArray(ql1);
            if (arr1 == null)
            {
                return "";
            }

            count = _ReportOutStrings(result, arr1, false);

            if (count > 0)
            {
                Log.JobO.InfoFormat($"PS query output {count} key values.");

                object[] arr2 = (ql2 == null) ? null : _AsArray(ql2);
                int count2 = (arr2 == null) ? 0 : _ReportOutStrings(result, arr2, true);

                if (count2 == count)
                {
                    Log.JobO.InfoFormat($"PS query output {count2} display values.");
                }
                else if (count2 > 0)
                {
                    result.OutStrings2.Clear();
                    return string.Format("Invalid query results: {0} ResultList2 values but {1} ResultList values!", count2, count);
                }
            }

            return "";
        }

        /// <summary>
        /// The checks run in order: ArrayList, object[], any other enumerable copied item by item,
        /// and a lone PSObject wrapped in a one-item array; anything else gives null.
        /// </summary>
        private static object[] _AsArray(object obj)
        {
            ArrayList al = obj as ArrayList;
            object[] a = obj as object[];
            PSObject pso = obj as PSObject;
            IEnumerable enumerable = obj as IEnumerable;

            if (al != null)
            {
                return al.ToArray();
            }
            else if (a != null)
            {
                return (object[])a;
            }
            else if (enumerable != null)
            {
                List<object> list = new List<object>();
                foreach (var i in enumerable)
                {
                    list.Add(i);
                }
                return list.ToArray();
            }
            else if (pso != null)
            {
                return new object[] { pso };
            }
            else
            {
                return null;
            }
        }

        /// <summary>Add command preparations to InvokeSRXLib.ps1.</summary>
        private void _FillPipeline1(PowerShell powershell, Hashtable SRX, PSJob job, PSReport report)
        {
            // Fills the pipeline in a fixed order: report the payload and target, build $SRX with
            // SRXEnv and arguments, set $PSSessionOption, attach the remote script text, and add
            // the local bootstrap script last.
            bool debug = job.HasOption(PSJob.debug);
            bool verbose = job.HasOption(PSJob.verbose);
            bool output = job.HasOption(PSJob.SRXOutput);
            bool staged = job.HasOption(PSJob.SRXStagedExecution);

            Log.JobO.InfoFormat($"Options: debug: {(debug ? "1" : "0")}, verbose: {(verbose ? "1" : "0")}," +
                $" SRXStagedExecution: {(staged ? "1" : "0")}, SRXOutput: {(output ? "1" : "0")}");

            // ReportPayload throws for a missing library script or unknown payload kind, which
            // _Operate's generic handler reports.
            ReportPayload(report.GetReport(), job);
            ReportPSRemoting(report.GetReport(), job);
            report.GetReport().AppendLine();

            using (RuntimeLogger debugLoggerInject = new RuntimeLogger(Log.JobO, "injecting script parameters"))
            {
                Hashtable SRXEnv = _PrepareSRX(report.GetReport(), SRX, job);

                // The option flags are written after _PrepareSRX has created SRXEnv, so the script
                // sees them next to the job data.
                SRXEnv["SRXStagedExecution"] = staged;
                SRXEnv["SRXVerbose"] = verbose;
                SRXEnv["SRXDebug"] = debug;
                if (output) SRXEnv["SRXOutput"] = true;
                if (ScriptResult._IS_REGTEST)
                {
                    SRXEnv["SRXRegTest"] = true;
                    SRXEnv["SRXRunOn"] = ""; // HACK: This would not be correct, but TESTS ONLY!
                }

                _InjectSRXArgs(powershell, report.GetReport(), job, SRX, SRXEnv);
                _SetScriptVariable(powershell, "SRX", SRX, "SRX Environment");

                // The options are built for the initial hop and stored as $PSSessionOption, the
                // preference variable PowerShell uses as default options for new remote sessions.
                PSSessionOption remoteOptions = _PrepareSessionOption(report.GetReport(), job, job.MyInitialHop);
                if (remoteOptions != null) _SetScriptVariable(powershell, "PSSessionOption", remoteOptions, "SRX Session Option");
            }

            // A file next to the base directory replaces the embedded remote script, and is logged
            // as a warning when used.
            string srxremoteps1path = DirHelper.AsAbsolutePath(_baseDir, _SRXREMOTEPS1);
            if (File.Exists(srxremoteps1path))
            {
                Log.JobO.WarnFormat("Using '{0}' from file '{1}'...", _SRXREMOTEPS1, srxremoteps1path);
                _SRX["SRXRemote"] = File.ReadAllText(srxremoteps1path);
            }
            else
            {
                _SRX["SRXRemote"] = _GetEmbeddedResourceString(_RESOURCE_SRXREMOTEPS1);
            }

            string srxlocalps1path = DirHelper.AsAbsolutePath(_baseDir, _SRXLOCALPS1);
            if (File.Exists(srxlocalps1path))
            {
                StringBuilder sb = new StringBuilder();
                // The local file is dot-sourced with single quotes doubled in its path, for
                // example a folder named a'b gives ". 'C:\a''b\srxlocal1.ps1'".
                sb.AppendFormat(". '{0}'", srxlocalps1path.Replace("'", "''"));

                if (debug)
                    sb.Append(" -debug");

                if (verbose)
                    sb.Append(" -verbose");

                string cmd = sb.ToString();
                Log.JobO.InfoFormat("Invoking: {0}", cmd);
                powershell.AddStatement().AddScript(cmd);
            }
            else
            {
                // The embedded script text is added as the script itself, so the debug and verbose
                // switches bind as its parameters.
                powershell.AddScript(_GetEmbeddedResourceString(_RESOURCE_SRXLOCALPS1));

                if (debug)
                    powershell.AddParameter("debug");

                if (verbose)
                    powershell.AddParameter("verbose");

                Log.JobO.Info("Invoking srxlocal.ps1");
            }

            // Merges the error stream of the last command, the bootstrap script, into its output,
            // so error records stream through _LiveOutput in order with the other output.
            int lastcommand = powershell.Commands.Commands.Count();
            powershell.Commands.Commands.ElementAt(lastcommand - 1).MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
        }

        /// <summary>
        /// Reads a UTF-8 resource from the entry assembly; a missing name is logged and thrown,
        /// stopping the job.
        /// </summary>
        private static string _GetEmbeddedResourceString(string resourceName)
        {
            // http://stackoverflow.com/questions/12243697/embed-python-script-in-c-sharp-executable
            Assembly _assembly = Assembly.GetEntryAssembly();

            string script;
            if (_assembly.GetManifestResourceNames().Contains(resourceName))
            {
                using (StreamReader sr = new StreamReader(_assembly.GetManifestResourceStream(resourceName), Encoding.UTF8))
                {
                    script = sr.ReadToEnd();
                }
            }
            else
            {
                Log.JobO.ErrorFormat("Can't execute - resource '{0}' not found.", resourceName);
                throw new Exception(string.Format("Resource '{0}' not found.", resourceName));
            }

            return script;
        }

        private static void _PostExecute(PowerShell powershell, IReport report, string message)
        {
            _PreExecute(powershell, report, message, false);
        }

        /// <summary>
        /// Invokes the queued commands, logs results, copies warnings to the report and logs every
        /// error. With stop set the first error is thrown as a RuntimeException, otherwise it
        /// becomes a report warning. Streams are cleared at the end; nothing runs when no commands
        /// are queued.
        /// </summary>
        private static void _PreExecute(PowerShell powershell, IReport report, string message, bool stop = false)
        {
            if (powershell.Commands.Commands.Count == 0)
            {
                Log.JobO.InfoFormat($"Nothing to execute ({message})");
                return;
            }

            Collection<PSObject> results = powershell.Invoke();
            // Commands are cleared right after the invoke so the same PowerShell object can queue
            // the next step.
            powershell.Commands.Clear();

            if (results.Count > 0)
            {
                Log.JobO.InfoFormat($"{results.Count} PreExecute results '{message}':");
                foreach (PSObject obj in results)
                {
                    Log.JobO.Info(obj.ToString());
                }
            }

            PSDataCollection<WarningRecord> wrc = powershell.Streams.Warning;
            if (wrc.Count > 0)
            {
                Log.JobO.InfoFormat($"{wrc.Count} PreExecute warnings '{message}':");
                foreach (WarningRecord element in wrc)
                {
                    string text = element.Message;
                    Log.JobO.WarnFormat("PreExecute Warning: {0}", text);
                    report.AppendLine("SRX Warning: " + text);
                }
            }

            PSDataCollection<ErrorRecord> esc = powershell.Streams.Error;
            if (esc.Count > 0)
            {
                foreach (ErrorRecord error in esc)
                {
                    if (error.Exception != null)
                    {
                        Log.JobO.Error(error.Exception, $"{message}");
                    }
                    else
                    {
                        Log.JobO.ErrorFormat("Error {0}: {1}", message, error);
                    }
                }

                ErrorRecord e = esc[0];
                Exception ex = e.Exception;
                string exsrc = (ex != null) ? ex.Source : "";
                string exmsg = (ex != null) ? ILog.GetInnerExceptionsString(ex, "", "", false, true) : e.ToString();

                if (stop)
                {
                    Log.JobO.Error("Throwing...");
                    throw new RuntimeException(exmsg, ex, e);
                }
                else
                {
                    report.AppendLine($"SRX Warning: Error {message} ({exsrc}):");
                    report.AppendLine(exmsg);
                }
            }

            powershell.Streams.ClearStreams();
        }

        /// <summary>
        /// Writes module, snap-in, library script and payload lines to the report. Any missing
        /// library script throws; script files get a version text derived from their last write
        /// time; script blocks are only logged, not shown in the report.
        /// </summary>
        private static void ReportPayload(IReport report, PSJob job)
        {
            string imp = job.Task.srxSRXImports;
            if (!string.IsNullOrEmpty(imp))
            {
                report.AppendLine($"Imported Modules: {imp}");
                Log.JobO.InfoFormat("Imported Modules: {0}", imp);
            }

            string ins = job.Task.srxSRXSnapIns;
            if (!string.IsNullOrEmpty(ins))
            {
                report.AppendLine($"Imported SnapIns: {ins}");
                Log.JobO.InfoFormat("Imported SnapIns: {0}", ins);
            }

            foreach (string profile in job.Profiles)
            {
                if (File.Exists(profile))
                {
                    report.AppendLine($"Library script: {profile}");
                    Log.JobO.InfoFormat("Library script: {0}", profile);
                }
                else
                {
                    throw new Exception($"Library script missing: {profile}");
                }
            }

            string file = job.Task.pldSRXPayload;
            string ver = "";
            switch (job.Task.pldSRXPayloadKind)
            {
                case PayloadKind.PowerShellFile:
                    if (File.Exists(file))
                    {
                        FileInfo fi = new FileInfo(file);
                        ver = StrHelper.Date2FileVersion(fi.LastWriteTimeUtc);
                        ver = $"({ver})";
                    }
                    report.AppendLine($"Script: {file} {ver}");
                    Log.JobO.InfoFormat("Script: {0} {1}", file, ver);
                    break;
                case PayloadKind.PowerShellCmdlet:
                    report.AppendLine($"Cmdlet: {file}");
                    Log.JobO.InfoFormat("Cmdlet: {0}", file);
                    break;
                case PayloadKind.PowerShellScriptBlock:
                    Log.JobO.InfoFormat("ScriptBlock: {0}", file);
                    break;
                case PayloadKind.PowerShellFunction:
                    report.AppendLine($"Function: {file}");
                    Log.JobO.InfoFormat("Function: {0}", file);
                    break;
                default:
                    Log.JobO.ErrorFormat("Unexpected payload kind '{0}'", job.Task.pldSRXPayloadKind);
                    throw new Exception(string.Format("Unexpected payload kind '{0}'", job.Task.pldSRXPayloadKind));
            }
        }

        /// <summary>
        /// Writes the target line. The user label is chosen in order: the job's PSCredential user,
        /// a client certificate, a secret-management user, the raw credential reference, and
        /// finally the current identity (marked when impersonated on a single hop).
        /// </summary>
        private static void ReportPSRemoting(IReport report, PSJob job)
        {
            // Hops are reported by _SetViaTargets.
            TargetConnection conn = job.MyFinalHop as TargetConnection;
            TargetO365 o365 = job.MyFinalHop as TargetO365;
            TargetCoded code = job.MyFinalHop as TargetCoded;

            string usr = WinHelper.GetCurrentIdentityName("Service User");
            if (!(job.IsMultiHop) && job.IsInitiallyImpersonate) usr += " (Impersonated)";

            if (job.PSCredential != null)
            {
                usr = job.PSCredential.UserName;
            }
            else if (job.MyFinalHop != null && job.IsRunAsClientCert(job.MyFinalHop.SRXRemotingCred))
            {
                usr = $"(Client Certificate: {job.GetTargetClientCert(job.MyFinalHop.SRXRemotingCred)})";
            }
            else if (job.MyFinalHop != null && job.IsRunAsSECM(job.MyFinalHop.SRXRemotingCred))
            {
                usr = job.MyFinalHop.SRXRemotingUser + " (Secret Management)";
            }
            else if (job.MyFinalHop != null && !string.IsNullOrEmpty(job.MyFinalHop.SRXRemotingCred))
            {
                usr = job.MyFinalHop.SRXRemotingCred;
            }

            // The final hop is counted with the via hops, for example two via hops give " (3
            // hops)".
            string viaInfo = job.IsMultiHop ? $" ({job.MyViaHops.Count + 1} hops)" : "";

            // Office 365 targets list only the services switched on; Azure gets a separate line
            // when enabled.
            if (o365 != null)
            {
                List<string> svcs = new List<string>();
                if (o365.ConnectAADOnline) svcs.Add("Azure AD");
                if (o365.ConnectMSOnline) svcs.Add("MSOnline");
                if (o365.ConnectXCOnline || o365.ConnectEXO2) svcs.Add("Exchange Online");
                if (o365.ConnectSPOnline) svcs.Add("SharePoint Online");
                if (o365.ConnectSBOnline) svcs.Add("Skype for Business Online");
                if (svcs.Count > 0)
                {
                    string svcinfo = StrHelper.AsLogList(svcs, ", ");

                    report.AppendLine($"Connecting to O365 ({svcinfo})");
                    report.AppendLine($"   as '{usr}'{viaInfo}:");

                    Log.JobO.InfoFormat("Connecting to O365 as '{0}' ({1}){2}:", usr, svcinfo, viaInfo);
                }
                if (o365.ConnectAzureRM)
                {
                    report.AppendLine($"Connecting to Azure");
                    report.AppendLine($"   as '{usr}'{viaInfo}:");

                    Log.JobO.InfoFormat("Connecting to Azure as '{0}'{1}:", usr, viaInfo);
                }
            }
            else if (code != null)
            {
                report.AppendLine($"Connecting with Code as '{usr}'{viaInfo}:");

                Log.JobO.InfoFormat("Connecting with Code as '{0}'{1}:", usr, viaInfo);
            }
            else if (job.IsDirectLocal)
            {
                // Elevated direct runs are marked with " ***" in the report and " (elevated)" in
                // the log.
                bool elevated = WinHelper.IsElevated();
                report.AppendLine($"Direct Execution as '{usr}'{(elevated ? " ***" : "")}:");

                Log.JobO.InfoFormat("Direct Execution as '{0}'{1}:", usr, elevated ? " (elevated)" : "");
            }
            else
            {
                string lcltgt = _GetTargetConfigString(conn);

                string txt = $"{(job.IsFinalHopImplicit ? "Implicit " : "")}PSRemoting as '{usr}'{viaInfo}:";
                report.AppendLine($"{txt}");
                report.AppendLine($"    -> '{conn.DisplayName}'{lcltgt}");

                Log.JobO.InfoFormat("{0} -> '{1}'{2}", txt, conn.DisplayName, lcltgt);
            }
        }

        /// <summary>
        /// Builds " (host, auth, config)" for a connection. Host is "[kind]" plus the URI for TCP,
        /// name:port for PS and WSMan, or the name for EXO and SSH. Auth is shown only for TCP and
        /// PS when not Default, and the configuration name only for TCP, EXO and SSH. Example: kind
        /// PS, srv, port 5985 gives host "[PS]srv:5985".
        /// </summary>
        private static string _GetTargetConfigString(TargetConnection tgt, bool withUri = true)
        {
            string authinfo = "";
            string configinfo = "";

            ConnectionTypes pr = tgt.TargetKind;
            string host = "[" + pr.ToString() + "]";

            if (pr == ConnectionTypes.TCP)
            {
                host += tgt.SRXRemotingURI;
            }
            else if (pr == ConnectionTypes.PS || pr == ConnectionTypes.WSMan)
            {
                host += tgt.ComputerName + ':' + tgt.Port;
            }
            else if (pr == ConnectionTypes.EXO || pr == ConnectionTypes.SSH)
            {
                host += tgt.ComputerName;
            }

            if (pr == ConnectionTypes.TCP || pr == ConnectionTypes.PS)
            {
                if (tgt.PSAuth != AuthMethod.Default)
                    authinfo = "PSAuth=" + tgt.PSAuth;
            }
            if (pr == ConnectionTypes.TCP || pr == ConnectionTypes.EXO || pr == ConnectionTypes.SSH)
            {
                if (!string.IsNullOrEmpty(tgt.PSConfigName))
                    configinfo = "PSConfig=" + tgt.PSConfigName;
            }

            string lcltgt = withUri
                ? StrHelper.AsLogList(", ", host, authinfo, configinfo)
                : StrHelper.AsLogList(", ", authinfo, configinfo);

            if (!string.IsNullOrEmpty(lcltgt))
                lcltgt = " (" + lcltgt + ")";

            return lcltgt;
        }

        /// <summary>
        /// Builds the session option table for a target: one-second cancel and sixty-second idle
        /// timeouts, then target settings, then general settings overriding them. A ProxyCredential
        /// reference from either is resolved to a credential; a failed lookup only adds a warning.
        /// The result has case-insensitive keys.
        /// </summary>
        private static Hashtable _GetSessionOptionHash(IReport report, PSJob job, TargetItem target)
        {
            Dictionary<string, object> hash = new Dictionary<string, object>();
            hash["CancelTimeout"] = TimeSpan.FromSeconds(1);
            hash["IdleTimeout"] = TimeSpan.FromSeconds(60);

            string proxyCred = "";

            // Parse all entries using IINI; target first.

            IINI targetOpts = job.GetPSSessionOptionINI(target);
            if (targetOpts.ExistSection("PSSessionOption"))
            {
                report.AppendLine("SRX: Loading {0} PSSessionOption target settings for '{1}'...", targetOpts.GetKeys("PSSessionOption").Length, target.DisplayName);
                Log.JobO.WarnFormat("Loading {0} PSSessionOption target settings for '{1}'...", targetOpts.GetKeys("PSSessionOption").Length, target.DisplayName);

                PSTypes.LoadOptionFromIni(hash, targetOpts);

                proxyCred = targetOpts.GetString("PSSessionOption", "ProxyCredential", proxyCred);
            }

            // General (overruling, might replace ProxyCredential-String from target as well).

            IINI optionsOpts = job.Options;
            if (optionsOpts.ExistSection("PSSessionOption"))
            {
                report.AppendLine("SRX: Loading {0} PSSessionOption general settings for '{1}'...", optionsOpts.GetKeys("PSSessionOption").Length, target.DisplayName);
                Log.JobO.WarnFormat("Loading {0} PSSessionOption general settings for '{1}'...", optionsOpts.GetKeys("PSSessionOption").Length, target.DisplayName);

                PSTypes.LoadOptionFromIni(hash, optionsOpts);

                proxyCred = optionsOpts.GetString("PSSessionOption", "ProxyCredential", proxyCred);
            }

            if (!string.IsNullOrEmpty(proxyCred))
            {
                string error;
                PSCredential credentials = job.RetrieveCredential(proxyCred, out error);

                if (credentials != null)
                {
                    hash["ProxyCredential"] = credentials;
                    report.AppendLine("   PSSessionOption.ProxyCredential = '{0}'", proxyCred);
                }
                else
                {
                    Log.JobO.WarnFormat("!!!Failed to retrieve item '{0}'! Can't set PSSessionOption.ProxyCredential. Error: {1}", proxyCred, error);
                    report.AppendLine("SRX Warning: Can't retrieve PSSessionOption.ProxyCredential: {0} ('{1}')", error, proxyCred);
                }
            }

            return new Hashtable(hash, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same layering as _GetSessionOptionHash, but fills a PSSessionOption object for
        /// $PSSessionOption instead of a table for session ingredients.
        /// </summary>
        private static PSSessionOption _PrepareSessionOption(IReport report, PSJob job, TargetItem target)
        {
            PSSessionOption options = new PSSessionOption();
            options.CancelTimeout = TimeSpan.FromSeconds(1);
            options.IdleTimeout = TimeSpan.FromSeconds(60);

            string proxyCred = "";

            // Parse all entries using IINI; target first.

            IINI targetOpts = job.GetPSSessionOptionINI(target);
            if (targetOpts.ExistSection("PSSessionOption"))
            {
                report.AppendLine("SRX: Loading {0} PSSessionOption target settings for '{1}'...", targetOpts.GetKeys("PSSessionOption").Length, target.DisplayName);
                Log.JobO.WarnFormat("Loading {0} PSSessionOption target settings for '{1}'...", targetOpts.GetKeys("PSSessionOption").Length, target.DisplayName);

                PSTypes.LoadOptionFromIni(options, targetOpts);

                proxyCred = targetOpts.GetString("PSSessionOption", "ProxyCredential", proxyCred);
            }

            // General (overruling, might replace ProxyCredential-String from target as well).

            IINI optionsOpts = job.Options;
            if (optionsOpts.ExistSection("PSSessionOption"))
            {
                report.AppendLine("SRX: Loading {0} PSSessionOption general settings for '{1}'...", optionsOpts.GetKeys("PSSessionOption").Length, target.DisplayName);
                Log.JobO.WarnFormat("Loading {0} PSSessionOption general settings for '{1}'...", optionsOpts.GetKeys("PSSessionOption").Length, target.DisplayName);

                PSTypes.LoadOptionFromIni(options, optionsOpts);

                proxyCred = optionsOpts.GetString("PSSessionOption", "ProxyCredential", proxyCred);
            }

            if (!string.IsNullOrEmpty(proxyCred))
            {
                string error;
                PSCredential credentials = job.RetrieveCredential(proxyCred, out error);

                if (credentials != null)
                {
                    options.ProxyCredential = credentials;
                    report.AppendLine("   PSSessionOption.ProxyCredential = '{0}'", proxyCred);
                }
                else
                {
                    Log.JobO.WarnFormat("!!!Failed to retrieve item '{0}'! Can't set PSSessionOption.ProxyCredential. Error: {1}", proxyCred, error);
                    report.AppendLine("SRX Warning: Can't retrieve PSSessionOption.ProxyCredential: {0} ('{1}')", error, proxyCred);
                }
            }

            return options;
        }

        /// <summary>Store additional parameter execution state into $SRXArgs variable.</summary>
        private static void _InjectSRXArgs(PowerShell powershell, IReport report, PSJob job, Hashtable SRX, Hashtable SRXEnv)
        {
            // Original values preserve different types.
            Hashtable SRXArgs = new Hashtable();
            // Counts trailing parameters without a value; it resets whenever a parameter yields a
            // value.
            int omissions = 0;

            List<SRXParam> sorted = job.Ctx.GetEntities<SRXParam>(false).ToList();

            foreach (SRXParam p in sorted)
            {
                Log.JobO.DbgAssertFormat(!string.IsNullOrWhiteSpace(p.prmName), "Invalid empty parameter name!");

                string paraval = p.prmValue.GetTrimmed("");

                // An empty value or the literal $null is treated as no value without further
                // processing, so no variable is set.
                object internalval = (string.IsNullOrEmpty(paraval) || paraval.Equals("$null", StringComparison.InvariantCultureIgnoreCase))
                    ? null : _ProcessTypedParam(powershell, report, job, p, paraval);

                // We need to transfer options unconditionally, but skip values except with own parameter definition.
                if (internalval != null)
                {
                    omissions = 0;
                    SRXArgs[p.prmName] = internalval;
                }
                else
                {
                    omissions++;
                }
            }

            // The copy gets case-insensitive keys; the original table stays case-sensitive for the
            // ContainsKey check below.
            SRX["SRXArgs"] = new Hashtable(SRXArgs, StringComparer.OrdinalIgnoreCase);

            {
                // SRXArgNames keeps definition order for names with values; SRXArglistNames cuts
                // only the trailing empty ones. Example: a(value), b(empty), c(value), d(empty),
                // e(empty) gives omissions 2, so SRXArglistNames is a, b, c while SRXArgNames is
                // a, c.
                List<string> srxargsnames = sorted.Select(p => p.prmName).ToList();
                SRX["SRXArgNames"] = srxargsnames.Where(name => SRXArgs.ContainsKey(name)).ToArray();
                SRXEnv["SRXArglistHidden"] = sorted.Where(p => p.prmHidden).Select(p => p.prmName).ToArray();

                int trimind = srxargsnames.Count - omissions;
                SRX["SRXArglistNames"] = new List<string>(srxargsnames.GetRange(0, trimind)).ToArray();
            }
        }

        private static object _ProcessTypedParam(PowerShell powershell, IReport report, PSJob job, SRXParam p, string value)
        {
            // The credential table is fetched again for each parameter; PSCredential and session
            // parameters look their credential up by parameter name.
            Hashtable runas = job.GetSRXCredsAsPSCredentials(report);

            if (p.prmType == ParamType.ParamPSCredential)
            {
                // Create Credentials from values.
                PSCredential creds = null;
                if (runas.ContainsKey(p.prmName))
                {
                    creds = runas[p.prmName] as PSCredential;
                    Log.JobO.DbgAssertFormat(creds != null, "Unexpected NULL value for PSCredential parameter: {0}", p.prmName);
                }
                if (creds != null)
                {
                    _SetScriptVariable(powershell, p, creds);
                    return creds;
                }
                else
                {
                    report.AppendLine("SRX Warning: PSCredential for parameter '${0}' missing! ('{1}')", p.prmName, value);
                    Log.JobO.ErrorFormat("SRX Warning: PSCredential for parameter '${0}' missing! ('{1}')", p.prmName, value);
                    return null;
                }
            }
            else if (p.prmType == ParamType.ParamPSSession
                || p.prmType == ParamType.ParamPSSessionOpts)
            {
                // Session parameters need a TargetConnection target; the credential is optional
                // and the result is a session-ingredients PSObject.
                TargetConnection target = p.prmTargetValue as TargetConnection;
                if (target != null)
                {
                    // Create Credentials from values.
                    PSCredential creds = null;
                    if (runas.ContainsKey(p.prmName))
                    {
                        creds = runas[p.prmName] as PSCredential;
                        Log.JobO.DbgAssertFormat(creds != null, "Unexpected NULL credential for session parameter: {0} ({1})", p.prmName, value);
                    }
                    Hashtable options = _GetSessionOptionHash(report, job, target);
                    PSObject session = _MakeSessionIngredients(target, creds, options);
                    _SetScriptVariable(powershell, p, session);
                    return session;
                }
                else
                {
                    report.AppendLine("SRX Warning: Target for session parameter '${0}' missing! ('{1}')", p.prmName, value);
                    Log.JobO.ErrorFormat("SRX Warning: Target for session parameter '${0}' missing! ('{1}')", p.prmName, value);
                    return null;
                }
            }
            else if (p.prmType == ParamType.ParamHashtable)
            {
                // Hashtable values arrive as base64 JSON. Decoding errors are reported and the raw
                // string is returned; a non-base64 value also returns the raw string, which is not
                // set as a variable.
                Hashtable ht = null;
                try
                {
                    ht = _SRXDeserializeHashtable(p.prmName, value);
                }
                catch (Exception ex)
                {
                    string message = string.Format("'[Hashtable]${0}' value decoding error", p.prmName);
                    report.AppendLine(ILog.GetInnerExceptionsString(ex, message, "SRX Warning: ", true));
                    Log.JobO.Error(ex, "SRX Warning: " + message + ": Keep as raw string!");
                }
                if (ht == null)
                {
                    return value;
                }
                else
                {
                    _SetScriptVariable(powershell, p, ht);
                    return ht;
                }
            }
            else if (p.prmType == ParamType.ParamPSCustomObject)
            {
                PSObject pso = null;
                try
                {
                    pso = _SRXDeserializePSCustomObject(p.prmName, value, STR_SRXSERIALIZED);
                }
                catch (Exception ex)
                {
                    string message = string.Format("'[PSCustomObject]${0}' value decoding error", p.prmName);
                    report.AppendLine(ILog.GetInnerExceptionsString(ex, message, "SRX Warning: ", true));
                    Log.JobO.Error(ex, "SRX Warning: " + message + ": Keep as raw string!");
                }
                if (pso == null)
                {
                    return value;
                }
                else
                {
                    _SetScriptVariable(powershell, p, pso);
                    return pso;
                }
            }
            else if (p.prmType == ParamType.ParamDateTime)
            {
                // Tries the universal sortable "u" pattern first, then a general invariant-culture
                // parse; failure logs and returns null, which counts as an omission.
                DateTimeStyles dtFlags = DateTimeStyles.AllowWhiteSpaces;

                DateTime dt;
                bool ok = (DateTime.TryParseExact(value, "u", DateTimeFormatInfo.InvariantInfo, dtFlags, out dt));
                if (!ok) ok = (DateTime.TryParse(value, DateTimeFormatInfo.InvariantInfo, dtFlags, out dt));

                if (ok)
                {
                    _SetScriptVariable(powershell, p, dt);
                    return dt;
                }
                else
                {
                    Log.JobO.ErrorFormat("Unable to parse to DateTime: {0}", value);
                    return null;
                }
            }
            else if (p.prmType == ParamType.ParamPassword)
            {
                // Passwords become SecureString values both in the variable and in SRXArgs.
                SecureString ss = DPUtils.StringToSecureString(value);
                _SetScriptVariable(powershell, p, ss);
                return ss;
            }
            else
            {
                // The raw value is always set as the variable; the return value decides what
                // SRXArgs holds. Unquoted non-array [string] values return "", as do values the
                // parser forbids.
                _SetScriptVariable(powershell, p, value);

                // NOTE: This top detection of unneccessarily quoted strings does works in the vast majority of cases, but
                // as with bad parsing combinations like "'x y' + 'A' and another 'z y'" part of it was still missed.
                // Thus we need to do symbolic processing on the complete expression, but this time we parse strings!!!
                bool isexplicitstring = isQuoted(p.prmValue.GetTrimmed(""));   // PowerShell high-level
                bool isstringtype = (p.prmType == ParamType.ParamString && !p.prmArray); // .NET lowlevl
                bool isstringvalue = false; // parser result
                string parserinfo = "";
                if (!isstringtype || isexplicitstring)
                {
                    ExpressionParser parser = new ExpressionParser(value);
                    if (parser.Forbidden)
                    {
                        report.AppendLine("SRX: Force plain string: ${0}", p.prmName);
                        Log.JobO.WarnFormat("SRX: Force plain string: ${0} ({1})", p.prmName, parser.Reason);
                        Log.JobO.Warn("at " + parser.Context);
                        return "";
                    }
                    isstringvalue = isSingleString(parser);
                    parserinfo = parser.Context;
                }
                // Example: [string] abc returns "", [string] 'abc' parsing to one string constant
                // returns the quoted text, and a non-string type returns the value unless the
                // parser forbids it.
                if (isstringtype)
                {
                    // Remove quotes, since we will try to transfer values unevaluated as 'raw' strings (value).
                    if (!isstringvalue || !isexplicitstring)
                    {
                        Log.JobO.InfoFormat("SRX: Keep plain string: [string]${0}{1}", p.prmName, ": " + parserinfo);

                        return "";
                    }
                    else
                    {
                        Log.JobO.InfoFormat("SRX: Remove quotes for [string]${0} ({1})", p.prmName, parserinfo);
                    }
                }
                else
                {
                    Log.JobO.InfoFormat("SRX: ${0} is {1}", p.prmName, parserinfo);
                }

                return value;
            }
        }

        /// <summary>
        /// True when the value starts and ends with the same quote kind, for example 'a b' or "a
        /// b"; a mixed pair such as 'a" is false.
        /// </summary>
        private static bool isQuoted(string value)
        {
            // NOTE: We don't allow nested quotes.
            if (value.StartsWith("'") && value.EndsWith("'"))
            {
                return true;
            }
            if (value.StartsWith("\"") && value.EndsWith("\""))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the parse succeeded, nothing is forbidden, and the single element is a
        /// string constant node.
        /// </summary>
        private static bool isSingleString(ExpressionParser parser)
        {
            if (parser.SyntaxError || parser.Forbidden) return false;

            return parser.Elements.Length == 1 && parser.Elements[0].StartsWith("StringConstantExpressionAst", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the PSObject the scripts use to open a session: type name first, then SRXName,
        /// SRXTargetTypes (class name plus base kind), the target, the credential and the option
        /// table. With a null target only SRXCred and SRXOpts are set.
        /// </summary>
        private static PSObject _MakeSessionIngredients(TargetItem target, PSCredential runas, Hashtable options)
        {
            PSObject session = new PSObject();
            session.TypeNames.Insert(0, "Com.JalreNix.SRX.SessionIngredients");

            if (target != null)
            {
                session.Properties.Add(new PSNoteProperty("SRXName", target.RT_DisplayValue));

                List<string> classes = new List<string>();
                classes.Add(target.ClassName);
                if (target is TargetConnection)
                {
                    classes.Add(nameof(TargetConnection));
                }
                else if (target is TargetServices)
                {
                    classes.Add(nameof(TargetServices));
                }
                session.Properties.Add(new PSNoteProperty("SRXTargetTypes", classes.ToArray()));

                session.Properties.Add(new PSNoteProperty("SRXTarget", target));
            }
            session.Properties.Add(new PSNoteProperty("SRXCred", runas));
            session.Properties.Add(new PSNoteProperty("SRXOpts", options));

            return session;
        }

        /// <summary>
        /// Adds one ingredients object per via hop, in chain order; a credential lookup error only
        /// warns, and the hop is added with whatever credential came back.
        /// </summary>
        private static void _SetViaTargets(PSJob job, IReport report, ArrayList targets)
        {
            List<Target> viaHosts = job.MyViaHops;

            Log.JobO.WarnFormat("Processing {0} element via host chain...", viaHosts.Count);

            foreach (Target viaHop in viaHosts)
            {
                Hashtable opts = _GetSessionOptionHash(report, job, viaHop);

                string error;
                PSCredential runas = job.GetRunAs(viaHop, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    Log.JobO.WarnFormat("!!!Failed to retrieve item '{0}'! Can't set remoting credential for via host '{1}'. Error: {2}", viaHop.SRXRemotingCred, viaHop.RT_DisplayValue, error);
                    report.AppendLine("SRX Warning: Can't retrieve remoting credential: {0} ('{1}' for via host '{2}')", error, viaHop.SRXRemotingCred, viaHop.RT_DisplayValue);
                }

                PSObject via = _MakeSessionIngredients(viaHop, runas, opts);
                targets.Add(via);
            }
        }

        /// <summary>Store additional parameter execution state into $SRX variable.</summary>
        private static Hashtable _PrepareSRX(IReport report, Hashtable SRX, PSJob job)
        {
            // Fills $SRX with payload data and creates SRXEnv with job metadata, result slots the
            // script fills, and the target chain.
            SRX["SRXPayload"] = job.Task.pldSRXPayload;
            SRX["SRXPayloadKind"] = (int)job.Task.pldSRXPayloadKind;
            SRX["SRXProfiles"] = job.Profiles;

            // The placeholder stays one hour ahead until the script overwrites it with its real
            // start, which ASYNC_GetStartTime then reports.
            SRX["SRXPayloadStarted"] = _Later(); // in UTC

            Hashtable SRXEnv = new Hashtable(StringComparer.OrdinalIgnoreCase);
            SRX["SRXEnv"] = SRXEnv;
            SRXEnv["SRXStarted"] = DateTime.Now;
            SRXEnv["SRXElapsed"] = 0;
            SRXEnv["SRXTermError"] = true;   // Terminating error that could not be handled by script user.

            SRXEnv["SRXScriptName"] = _GetSRXScriptName(job);
            SRXEnv["SRXDisplayName"] = job.Task.jobTitle ?? "";
            // An action id of zero is shown as empty.
            SRXEnv["SRXActionID"] = (job.Task.jobActionID != 0) ? job.Task.jobActionID.ToString() : "";
            SRXEnv["SRXStartedVia"] = job.Task.jobContext ?? "";
            SRXEnv["SRXStartedReason"] = job.Task.jobReason ?? "";
            SRXEnv["SRXStartedBy"] = job.Task.srxSRXStartedBy ?? "";
            SRXEnv["SRXStartedIP"] = job.Task.srxSRXStartedIP ?? "";
            SRXEnv["SRXFilterValue"] = job.Task.srxSRXFilterValue ?? "";

            SRXEnv["SRXCommandPath"] = job.Task.pldSRXPayload;

            SRXEnv["ResultMessage"] = "";
            SRXEnv["ResultObjectJSON"] = null;
            SRXEnv["ResultEmail"] = "";
            SRXEnv["ReportEmail"] = "";
            SRXEnv["ResultHtml"] = "";

            // The script appends to these ArrayLists; _AsArray later turns them into arrays for
            // _ReportQueryResults.
            ArrayList outlist = new ArrayList();
            SRXEnv["ResultList"] = outlist;
            ArrayList outlist2 = new ArrayList();
            SRXEnv["ResultList2"] = outlist2;


            // Init and fill targets list...
            ArrayList targets = new ArrayList();
            // For remote jobs the list holds the via hops first and the final hop last, the order
            // in which sessions are chained.
            SRX["SRXTargets"] = targets;

            if (!job.IsDirectLocal)
            {
                // Create entry for target...
                Hashtable hash = _GetSessionOptionHash(report, job, job.MyFinalHop);

                PSObject session = _MakeSessionIngredients(job.MyFinalHop, job.PSCredential, hash);

                if (job.IsMultiHop)
                {
                    // Add entries for via hop list...
                    _SetViaTargets(job, report, targets);
                }

                // Add target as last in list...
                targets.Add(session);

                SRXEnv["SRXRunOn"] = job.MyFinalHop.SRXRemotingURI;

                // For non-local final execution the module and snap-in lists are handed to the
                // scripts, since _RunScript1 imports modules only for local runs.
                if (!job.IsFinallyLocal)
                {
                    string[] imports = job.ImportsArray;
                    if (imports.Length > 0)
                    {
                        SRX["SRXImports"] = imports;
                    }

                    string[] snapins = job.SnapInsArray;
                    if (snapins.Length > 0)
                    {
                        SRX["SRXSnapIns"] = snapins;
                    }
                }
            }

            return SRXEnv;
        }

        /// <summary>Set variable in script environment (= session runtime).</summary>
        /// <returns>Zero for success, else negative result with command count +1 of command failing.</returns>
        private static int _SetScriptVariable(PowerShell powershell, SRXParam param, Object value, string description = "SRX Parameter Value")
        {
            return _SetScriptVariable(powershell, param.prmName, value, description);
        }

        /// <summary>Set variable in script environment (= session runtime).</summary>
        /// <returns>Zero for success, else negative result with command count +1 of command failing.</returns>
        private static int _SetScriptVariable(PowerShell powershell, string varname, Object value, string description = "")
        {
            // Sets the variable directly in session state before the invoke, so the runspace must
            // already be assigned; failures surface as exceptions, and a normal return always
            // yields zero.
            powershell.Runspace.SessionStateProxy.SetVariable(varname, value);
            return 0;
        }

        /// <summary>
        /// Runs Out-String over the objects; base objects are appended unchanged because Out-String
        /// text already carries line breaks, while wrappers without a base object get one added.
        /// </summary>
        private static string _OutString(PowerShell ps, PSObject[] objs)
        {
            StringBuilder sb = new StringBuilder();

            ps.Commands.Clear();
            ps.AddCommand("Out-String");

            foreach (var p in ps.Invoke(objs))
            {
                if (p.BaseObject != null)
                {
                    sb.Append(p.BaseObject.ToString());
                }
                else
                {
                    sb.AppendLine(p.ToString());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Error records from the local bootstrap script are replaced by their message text. The
        /// rest is rendered in a fresh runspace on the same host, so formatting uses the report
        /// width even after the job runspace has closed.
        /// </summary>
        private static void _ReportOutput(MyPSHost myPSHost, IEnumerable<PSObject> results, PSReport report)
        {
            List<PSObject> c = new List<PSObject>();
            foreach (var result in results)
            {
                ErrorRecord err = result.BaseObject as ErrorRecord;

                // HACK: Filter out remaining errors thrown from Logger functions (in thread/different runspace of locally invoked scripts).
                if (_IsFromSRXLocal(err))
                {
                    string text = _GetErrorRecordMessage(err);
                    c.Add(new PSObject(text));
                    continue;
                }

                c.Add(result);
            }

            using (Runspace runspace = RunspaceFactory.CreateRunspace(myPSHost))
            {
                runspace.Open();

                using (var pwsh = PowerShell.Create())
                {
                    pwsh.Runspace = runspace;
                    var text = _OutString(pwsh, c.ToArray());
                    report.GetReport().Append(text);
                }
            }
        }

        /// <summary>
        /// Reads $Error from a still-open runspace and reports every entry; the count is returned.
        /// With success the log treats the entries as non-terminating warnings, otherwise as
        /// errors.
        /// </summary>
        private static int _ReportErrors(PSRunspace runspace, bool success, IReport errors)
        {
            if (runspace.Runspace.RunspaceStateInfo.State != RunspaceState.Opened) return 0;

            // http://stackoverflow.com/questions/11167390/get-native-powershell-error-content-while-trying-to-stop-execution-during-genera
            // https://msdn.microsoft.com/en-us/library/system.management.automation.runspaces.sessionstateproxy.getvariable(v=vs.85).aspx
            Object rawerr = runspace.Runspace.SessionStateProxy.GetVariable("Error");

            ArrayList errarray = rawerr as ArrayList;
            IEnumerable enumerable = LanguagePrimitives.GetEnumerable(rawerr);
            if (errarray == null) errarray = enumerable as ArrayList;

            if (errarray != null && errarray.Count > 0)
            {
                if (success)
                {
                    Log.JobO.WarnFormat($"{errarray.Count} Non-terminating PowerShell execution errors ($Error).");
                }
                else
                {
                    Log.JobO.ErrorFormat($"{errarray.Count} PowerShell execution errors ($Error):");
                }

                for (int pos = 0; pos < errarray.Count; pos++)
                {
                    Object err = errarray[pos];

                    _ReportError(errors, err);
                }
            }

            return (errarray == null) ? 0 : errarray.Count;
        }

        /// <summary>
        /// Appends to OutStrings or OutStrings2 and returns how many were added; null items are
        /// skipped. For the second list all items are plain strings, while for the first,
        /// Hashtables and PSObjects wrapping tables or custom objects become base64 JSON.
        /// </summary>
        private static int _ReportOutStrings(ScriptResult result, Object[] outarray, bool scnd)
        {
            int count = 0;
            List<string> outstrs = scnd ? result.OutStrings2 : result.OutStrings;
            List<string> deleprops = new List<string>();

            foreach (Object outo in outarray)
            {
                if (outo != null)
                {
                    string s = outo.ToString();

                    PSObject psobj = outo as PSObject;

                    // NOTE: Don't depend on executed as string transformation, but recognize own SRX PSObject wrapper.
                    if (scnd || outo is string)
                    {
                        outstrs.Add(s);
                        count++;
                    }
                    else if (outo is Hashtable)
                    {
                        s = _SRXSerializeHashtable(outo as Hashtable, deleprops);
                        count++;
                        outstrs.Add(s);
                    }
                    else if (psobj != null && psobj.BaseObject != null)
                    {
                        s = _SRXSerializePSObject(psobj, deleprops);
                        count++;
                        outstrs.Add(s);
                    }
                    else
                    {
                        count++;
                        outstrs.Add(s);
                    }
                }
            }

            if (deleprops.Any()) result.Report.GetReport().AppendLine($"SRX Warning: JSON serializer ignored {deleprops.Count} properties: {StrHelper.AsLogList(",", deleprops.ToArray())}");

            return count;
        }

        /// <summary>
        /// Matches the type name, or its "Deserialized." form that PowerShell remoting gives
        /// rehydrated objects, ignoring case; deserialized reports which one matched.
        /// </summary>
        private static bool _ContainsTypename(Collection<string> typenames, string contains, out bool deserialized)
        {
            deserialized = false;
            string content = contains;
            if(typenames.Contains(content, StringComparer.OrdinalIgnoreCase)) return true;

            content = "Deserialized." + contains;
            if (typenames.Contains(content, StringComparer.OrdinalIgnoreCase))
            {
                deserialized = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hashtables and custom objects are serialized so their content survives transfer;
        /// anything else, such as strings and numbers, goes as its ToString text.
        /// </summary>
        private static string _SRXSerializePSObject(PSObject o, List<string> removed)
        {
            // Unwrap any contents in order to maintain collection result in destructive cross-platform serialization!
            if (o.BaseObject is Hashtable)
            {
                return _SRXSerializeHashtable(o.BaseObject as Hashtable, removed);
            }

            bool deserialized;
            if (o.BaseObject is PSCustomObject && _ContainsTypename(o.TypeNames, "System.Management.Automation.PSCustomObject", out deserialized))
            {
                return _SRXSerializePSCustomObject(o, removed);
            }

            // Strings, Numbers: Transfer as is.
            return o.ToString();
        }

        private static string _SRXSerializeDict(Dictionary<string, object> dict, List<string> removed)
        {
            // Serializes to indented JSON, encodes as UTF-8 and returns base64.
            string json = JsonConvert.SerializeObject(dict, Newtonsoft.Json.Formatting.Indented);
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// Empty input gives an empty dictionary; non-base64 input is logged and gives null so the
        /// caller keeps the raw string. Invalid JSON throws to the caller, and nested values come
        /// back as Newtonsoft types rather than PowerShell ones.
        /// </summary>
        private static Dictionary<string, object> _SRXDeserializeDict(string dbgName, string base64)
        {
            if (string.IsNullOrEmpty(base64)) return new Dictionary<string, object>();

            byte[] data;
            try
            {
                data = Convert.FromBase64String(base64);
            }
            catch(System.FormatException fex)
            {
                Log.JobO.WarnFormat(fex, "'${0}' value seems no base64, keeping as raw: '{1}'", dbgName, base64);

                return null;
            }
            string json = System.Text.Encoding.UTF8.GetString(data);

            Dictionary<string, object> dict = new Dictionary<string, object>();

            Dictionary<string, object> dwr = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            foreach (string k in dwr.Keys.ToArray())
            {
                Object v = dwr[k];
                dict[k] = v;
            }

            return dict;
        }


        /// <summary>Transfer structure via custom serialization (JSON in base64).</summary>
        /// <param name="value">We have limited supported nested types here.</param>
        private static string _SRXSerializeHashtable(Hashtable value, List<string> removed)
        {
            // Keys are converted to strings, so two keys with the same text, such as 1 and "1",
            // collapse into one and the later one wins.
            Dictionary<string, object> dict = new Dictionary<string, object>();
            foreach (object key in value.Keys)
            {
                string k = key.ToString();
                dict[k] = value[key];
            }

            return _SRXSerializeDict(dict, removed);
        }

        private static string _SRXSerializePSCustomObject(PSObject value, List<string> removed)
        {
            // Only note properties are transferred; script and code properties are dropped.
            Dictionary<string, object> dict = new Dictionary<string, object>();

            foreach (PSPropertyInfo p in value.Properties)
            {
                if (p.MemberType == PSMemberTypes.NoteProperty)
                {
                    string k = p.Name;
                    Object v = p.Value; // Transfer values *unwrapped*, so their original type is reconstructed in destructive deserialization!
                    dict[k] = v;
                }
            }

            // Detect custom PSON objects - NOTE: In this case, we don't add the property (to save transferred size).
            if (!dict.ContainsKey(STR_PSTYPENAME))
            {
                // Adds the first type name as PSTypeName unless the object already has that
                // property or the name contains "pscustomobject". Example: an object typed
                // "My.Item" carries PSTypeName "My.Item".
                string typename = value.TypeNames.ElementAtOrDefault(0);
                if (!string.IsNullOrEmpty(typename) && !typename.ToLowerInvariant().Contains("pscustomobject"))
                {
                    dict[STR_PSTYPENAME] = typename;
                }
            }

            return _SRXSerializeDict(dict, removed);
        }

        /// <summary>Transfer structure via custom serialization (JSON in base64).</summary>
        private static Hashtable _SRXDeserializeHashtable(string dbgName, string base64value)
        {
            // The rebuilt table has case-insensitive keys, matching the other tables handed to
            // scripts.
            Dictionary<string, object> dict = _SRXDeserializeDict(dbgName, base64value);
            if (dict == null) return null;
            Hashtable ht = new Hashtable(StringComparer.OrdinalIgnoreCase);
            foreach (var k in dict.Keys)
            {
                ht[k] = dict[k];
            }
            return ht;
        }

        /// <summary>Transfer structure via custom serialization (JSON in base64).</summary>
        private static PSObject _SRXDeserializePSCustomObject(string dbgName, string base64value, string typename = "")
        {
            // The given type name is inserted first, then a string PSTypeName entry goes in front
            // of it; PSTypeName also stays as a note property.
            Dictionary<string, object> dict = _SRXDeserializeDict(dbgName, base64value);
            if (dict == null) return null;
            PSObject pso = new PSObject();
            if (!string.IsNullOrEmpty(typename))
                pso.TypeNames.Insert(0, typename);

            string psontype = "";
            foreach (var k in dict.Keys)
            {
                if(k.Equals(STR_PSTYPENAME, StringComparison.OrdinalIgnoreCase) && dict[k] is string) psontype = dict[k] as string;

                pso.Properties.Add(new PSNoteProperty(k, dict[k]));
            }
            if (!string.IsNullOrEmpty(psontype))
                pso.TypeNames.Insert(0, psontype);

            return pso;
        }

        /// <summary>Use $Error contents to report errors.</summary>
        private static void _ReportError(IReport errors, Object a, string prefix = "")
        {
            // PSObject entries are checked before raw ErrorRecords, and anything else is reported
            // through ToString.
            PSObject b = a as PSObject;
            ErrorRecord e = a as ErrorRecord;

            if (b != null)
            {
                _ReportErrorPSObject(errors, b, prefix);
            }
            else if (e != null)
            {
                _ReportErrorRecord(errors, e, false, prefix);
            }
            else _ReportErrorObject(errors, a, prefix);
        }

        private static void _ReportErrorPSObject(IReport errors, PSObject b, string prefix = "")
        {
            object BaseObject = b.BaseObject;
            string SourceCN = PSOutputCollector.GetPSComputerName(b);

            // The error report line shows the wrapper and its base object; the log line adds the
            // computer-name prefix.
            errors.AppendLine("{0} ({1})", b, BaseObject);
            Log.JobO.ErrorFormat("{0}{1}{2} ({3})", _GetComputerNamePraefix(SourceCN), prefix, b, BaseObject);
        }

        private static void _ReportErrorObject(IReport errors, Object a, string prefix = "")
        {
            errors.AppendLine("   {0} ", a.ToString());
            Log.JobO.ErrorFormat("{0}{1}", prefix, a.ToString());
        }

        private static void _ReportErrorRecord(IReport errors, ErrorRecord e, bool withStack = true, string prefix = "")
        {
            // The stack goes into the error report only when requested, but is always logged when
            // present; the log line carries the computer-name prefix.
            string stack = e.ScriptStackTrace;
            string nPrae = _GetComputerNamePraefix(PSOutputCollector.GetPSComputerName(e));
            string msg = _GetErrorRecordMessage(e);
            string stk = (withStack && stack != null) ? $"{Environment.NewLine}{stack}" : "";
            errors.AppendLine("{0}{1}", msg, stk);
            Log.JobO.ErrorFormat("{0}{1}{2}", nPrae, prefix, msg);
            if (stack != null)
            {
                Log.JobO.ErrorFormat("{0}", stack);
            }
        }

        /// <summary>
        /// Builds the message from the record text, prefixed by the error id when _WantFQEI allows,
        /// and wrapped with the activity and category. Example: id "E1,Mod", activity "Do-It" gives
        /// "Do-It: E1,Mod - text (category)".
        /// </summary>
        private static string _GetErrorRecordMessage(ErrorRecord e)
        {
            ErrorCategoryInfo cat = e.CategoryInfo;

            // http://stackoverflow.com/questions/14630877/powershell-how-to-retrieve-exception-from-errorrecord
            string msg = e.ToString();

            if (_WantFQEI(e))
            {
                msg = string.Format("{0} - {1}", e.FullyQualifiedErrorId, msg);
            }

            if (cat != null && !string.IsNullOrEmpty(cat.Activity))
                msg = string.Format("{0}: {1} ({2})", cat.Activity, msg, cat.ToString());

            return msg;
        }

        /// <summary>
        /// The id is skipped when empty, from PowerShell command classes, containing a backslash,
        /// lacking an activity, coming from Write-Error, or containing "invoke-srx".
        /// </summary>
        private static bool _WantFQEI(ErrorRecord e)
        {
            string fqei = e.FullyQualifiedErrorId;
            if (string.IsNullOrEmpty(fqei)
                || fqei.StartsWith("Microsoft.PowerShell.Commands.")
                || fqei.Contains("\\")
                || e.CategoryInfo == null
                || string.IsNullOrEmpty(e.CategoryInfo.Activity)
                || e.CategoryInfo.Activity.Equals("Write-Error")
                || fqei.ToLowerInvariant().Contains("invoke-srx")
            )
                return false;

            return true;
        }

        /// <summary>
        /// Recognizes the local bootstrap script by the script name's ending, or else by its file
        /// name appearing in the position message.
        /// </summary>
        private static bool _IsFromSRXLocal(InvocationInfo inv)
        {
            return (inv == null) ? false
                : (inv.ScriptName != null) ? inv.ScriptName.EndsWith(_SRXLOCALPS1)
                : (inv.PositionMessage != null) ? inv.PositionMessage.Contains(_SRXLOCALPS1)
                : false;
        }

        private static bool _IsFromSRXLocal(ErrorRecord err)
        {
            return err != null && _IsFromSRXLocal(err.InvocationInfo);
        }

        /// <summary>
        /// The error report gets the full record text, while the report and log get the category
        /// text when present; for remote exceptions the remote position message is appended.
        /// </summary>
        private static void _ReportTerminatingErrorRecord(IReport report, IReport errors, ErrorRecord e)
        {
            string msg = e.ToString();
            errors.AppendLine(msg);

            ErrorCategoryInfo cat = e.CategoryInfo;
            if (cat != null)
            {
                msg = cat.ToString();
            }
            report.AppendLine(msg);
            Log.JobO.Error(msg);

            RemoteException remoteException = e.Exception as RemoteException;
            if (remoteException == null) return;

            PSObject invocationInfo = remoteException.SerializedRemoteInvocationInfo;
            if (invocationInfo == null || invocationInfo.Properties == null) return;

            string pos = "";
            foreach (var prop in invocationInfo.Properties)
            {
                if (((prop.Name) != null) && ((prop.Value) != null)
                    && prop.Name.Equals("PositionMessage", StringComparison.OrdinalIgnoreCase))
                {
                    pos = prop.Value.ToString();
                    if (!string.IsNullOrEmpty(pos))
                    {
                        report.AppendLine(pos);
                        Log.JobO.Error(pos);
                    }
                }
            }
        }
    }
}
