using System.Diagnostics;

using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;

namespace Com.JalreNix.BE.Backend.Execution
{
  /// <summary>
  /// A job whose script is of no type an engine can run: it never starts and is reported as an error.
  /// </summary>
  internal class ScriptJobUnknown : ScriptJob
  {
    public ScriptJobUnknown(ILocalConfig localConfig, RequestInfo requestContext, CItem access, CItem token, IStagingMgr stamgr,
        JobControl job, RunParams runParams, TargetItem target)
      : base(localConfig, requestContext, access, token, stamgr, job, runParams, target)
    {
    }

    protected override Process DoStart(string workdir, ITokenMgr tokmgr, CItem access, CItem token, ScriptItem script, string stagefile)
    {
      var type = (script as ScriptRef)?.Type.ToString() ?? "none";
      return CancelStart(string.Format("Failed to start: Unknown script type '{0}' ({1})", type, stagefile));
    }

    protected override void DoCancelAsync(string workdir, string reason)
    {
      AddErrorMessage(_Job, reason);
    }

    protected override JobControl DoGetResults(string workdir, ServiceEventLogger eventlog)
    {
      return _Job;
    }
  }
}
