/*
 * Samples the service process's memory and the size of the job results it holds, on a periodic
 * worker. It publishes the values to performance counters and writes a log line when something
 * changed. The constructor starts the worker with the job configuration as its state. Each
 * ProcStats tick sets the memory counters, then the job configuration counts through
 * SetJobConfigPerfmon, then sums report and query-list text lengths from the report context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Windows;

namespace Com.JalreNix.BE.ResourceMgr
{
	/// <summary>
	/// Show Memory of Process and measures
	/// </summary>
	internal class ProcessWatcher
	{
		private readonly string version;
		private readonly WorkerTask<EntityContext> MyProcessWatcher;
		private readonly EntityContext _reportCtx;

		/// <summary>
		/// These hold the values from the last logged line, not the last tick, because they change
		/// only when a line is written.
		/// </summary>
		private int _last_priv, _last_virt, _last_wset;
		private int _last_repcount;
		private int _last_repsize;
		private int _last_qrycount;
		private int _last_qrysize;
		private DateTime _last = DateTime.Now;

		public ProcessWatcher(string version, PMWorkerFactory WorkerTaskFactory, int periodic, EntityContext reportCtx, EntityContext jobConfig = null)
		{
			this.version = version;
			MyProcessWatcher = WorkerTaskFactory.StartNewPeriodic<EntityContext>(
				ProcStats, jobConfig, "ProcessWatcher", periodic);
			_reportCtx = reportCtx;
		}

		/// <summary>
		/// Callback from worker.
		/// </summary>
		private void ProcStats(WorkerTaskBase task, object state)
		{
			Process p = Process.GetCurrentProcess();
			// Memory counters are set before the cancellation check, so they still update on a
			// tick that then stops.
			int priv = AvgHelper.RoundToMByte(p.PrivateMemorySize64);
            int virt = AvgHelper.RoundToMByte(p.VirtualMemorySize64);
            int wset = AvgHelper.RoundToMByte(p.WorkingSet64);

			PerfMon.SCRStatus.ServicePrivateMemory.Set(priv);
			PerfMon.SCRStatus.ServiceVirtualMemory.Set(virt);
			PerfMon.SCRStatus.ServiceWorkingSet.Set(wset);

			if (task.CancelToken.IsCancellationRequested)
				return;

			var jobConfig = state as EntityContext;
			if (null != jobConfig)
				SetJobConfigPerfmon(jobConfig);

            // A null report context yields zero reports and zero sizes.
            IEnumerable<JobControl> reports = null == _reportCtx ? new List<JobControl>() : _reportCtx.GetEntities<JobControl>(false);
			int repcount = reports.Count();
			// Sizes are sums of string lengths in characters, passed to RoundToMByte, the same
			// helper used for the process byte counts.
			int repsize = AvgHelper.RoundToMByte(reports.Sum(
				jc => jc.OutReportString.Length + jc.OutResultMessage.Length + jc.OutErrorString.Length));

            // Only reports with a non-empty first result list count as query lists, and both of
            // their lists add to the size.
            var inspect = reports.Where(jc => !string.IsNullOrEmpty(jc.RT_OutResultList)).ToList();
			int qrycount = inspect.Count;
			int qrysize = AvgHelper.RoundToMByte(inspect.Sum(
				jc => jc.RT_OutResultList.Length + jc.RT_OutResultList2.Length));

			bool dochange = (priv != _last_priv || virt != _last_virt || wset != _last_wset
				|| repcount != _last_repcount || repsize != _last_repsize
				|| qrycount != _last_qrycount || qrysize != _last_qrysize);

			var now = DateTime.Now;
			// A line is written when report or query text is held, when any value differs from the
			// last line, or when more than a minute has passed. With nothing held and nothing
			// changed, a tick 30 seconds after the last line logs nothing, while one after 61
			// seconds logs.
			if ((repsize != 0 || qrysize != 0) | dochange || now - _last > TimeSpan.FromMinutes(1))
			{
				Log.DALVIREN.InfoFormat("{0}: Priv={1}MB Work={2}MB Virt={3}MB; {4} reports={5}MB, {6} querylists={7}MB.",
					version, priv, wset, virt, repcount, repsize, qrycount, qrysize);
				_last = now;
				_last_priv = priv;
				_last_virt = virt;
				_last_wset = wset;
				_last_qrycount = qrycount;
				_last_qrysize = qrysize;
				_last_repcount = repcount;
				_last_repsize = repsize;
			}
		}

		/// <summary>
		/// Set data in config.
		/// </summary>
		public static void SetJobConfigPerfmon(EntityContext jobConfig)
		{
			// Public and static, so the counts can be set without a running watcher. Each counter
			// gets GetSize for one schema in the given context.
			PerfMon.SCRStatus.ActionsCount.Set(jobConfig.GetSize(ActionContextItem.Schema));
			PerfMon.SCRStatus.CredsCount.Set(jobConfig.GetSize(UserCredentials.Schema));
			PerfMon.SCRStatus.RolesCount.Set(jobConfig.GetSize(RoleAssignment.Schema));
			PerfMon.SCRStatus.ScriptsCount.Set(jobConfig.GetSize(ScriptItem.Schema));
			PerfMon.SCRStatus.TagsCount.Set(jobConfig.GetSize(TagItem.Schema));
			PerfMon.SCRStatus.TargetsCount.Set(jobConfig.GetSize(TargetItem.Schema));
			PerfMon.SCRStatus.QueriesCount.Set(jobConfig.GetSize(ISelection.Schema));
		}
	}
}
