/*
 * Runs a VBScript as a cscript child process and collects its standard output and error lines
 * asynchronously into two buffers. DoStart launches the process and starts both readers.
 * DoCancelAsync records the reason and stops the process. DoGetResults waits for exit and turns
 * the buffers and exit code into the job's report and error state, so it relies on DoStart having
 * set _Proc.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;

namespace Com.JalreNix.BE.Backend.Execution
{
  /// <summary>
  /// Execution of a VBScript (single target) through the Windows Script Host: cscript runs the
  /// script file with the value of its only parameter "Arguments"; the console output is the report
  /// and a non-zero exit code counts as one error.
  /// </summary>
  internal class ScriptJobVB : ScriptJob
  {
    private static readonly string SCRIPTHOST = "cscript";
    private static readonly string ARGUMENTS = "Arguments";

    private Process _Proc;
    private readonly StringBuilder _Output = new StringBuilder();
    private readonly StringBuilder _Errors = new StringBuilder();

    public ScriptJobVB(ILocalConfig localConfig, RequestInfo requestContext, CItem access, CItem token, IStagingMgr stamgr,
        JobControl job, RunParams runParams, TargetItem target)
      : base(localConfig, requestContext, access, token, stamgr, job, runParams, target)
    {
    }

    protected override Process DoStart(string workdir, ITokenMgr tokmgr, CItem access, CItem token, ScriptItem script, string stagefile)
    {
      ScriptValue args;
      // Without an "Arguments" parameter the argument list is empty, and TrimEnd drops the
      // trailing space. The list is inserted unquoted, so "a b" reaches the script as two
      // arguments.
      string arglist = _MyRunParams.RawParams.TryGetValue(ARGUMENTS, out args) ? args.Value : "";
      // Redirecting output requires UseShellExecute to be false.
      var start = new ProcessStartInfo(SCRIPTHOST, $"//NoLogo \"{stagefile}\" {arglist}".TrimEnd())
      {
        WorkingDirectory = workdir,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      try
      {
        _Proc = Process.Start(start);
      }
      catch (Win32Exception ex)
      {
        // The job is cancelled with a message rather than the exception being thrown.
        return CancelStart(string.Format("Failed to start: VBScript needs the Windows Script Host ({0}), which is not available on this machine ({1})", SCRIPTHOST, ex.Message));
      }
      // A null Data marks the end of the stream, so it is skipped instead of adding an empty line.
      _Proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_Output) _Output.AppendLine(e.Data); };
      _Proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_Output) _Errors.AppendLine(e.Data); };
      _Proc.BeginOutputReadLine();
      _Proc.BeginErrorReadLine();
      return _Proc;
    }

    protected override void DoCancelAsync(string workdir, string reason)
    {
      AddErrorMessage(_Job, reason);
      try
      {
        // Kill(true) stops the whole process tree; any failure is logged, not thrown.
        if (_Proc != null && !_Proc.HasExited) _Proc.Kill(true);
      }
      catch (Exception ex)
      {
        Util.Logging.Log.DALVIREN.ErrorFormat(ex, "Failed to stop VBScript job {0}", DbgName);
      }
    }

    protected override JobControl DoGetResults(string workdir, ServiceEventLogger eventlog)
    {
      CalcBaseRuntime();
      _Proc.WaitForExit();  // flushes the redirected output
      int exitcode = _Proc.ExitCode;
      lock (_Output)
      {
        _Job.OutReportString = _Output.ToString();
        if (_Errors.Length > 0) AddErrorMessage(_Job, _Errors.ToString().Trim());
      }
      // Exit code 0 with text on stderr still counts as an error, and OutNumErrors is never more
      // than 1.
      _Job.IsError = exitcode != 0 || _Errors.Length > 0;
      _Job.OutNumErrors = _Job.IsError ? 1 : 0;
      _Job.OutResultMessage = string.Format("{0} exited with code {1}.", SCRIPTHOST, exitcode);
      return _Job;
    }
  }
}
