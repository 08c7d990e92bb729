/*
 * Wraps job execution for a regression test by passing it on to RunnerService.
 */
using System;
using Com.JalreNix.BE.ResourceMgr;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Base.Services;
using System.Collections.Generic;

namespace Com.JalreNix.BE.ResourceMgr
{
	public class RegTestReportMgr
	{
		public RegTestReportMgr(AppEnv appEnv, string testname)
		{
			// A null AppEnv is rejected with ArgumentNullException.
			if (null == appEnv)
				throw new ArgumentNullException("appEnv");
		}

		/// <summary>
		/// The results and error text are exactly what RunnerService.RunJob returns.
		/// </summary>
		public IEnumerable<JobControl> RunJob(AppSystem sys, IJobConfig jobCtx, ActionContext action, string jobname, out string error) 
			=> RunnerService.RunJob(sys, jobCtx, action, jobname, out error);
	}
}
