/*
 * Passes runner status queries through to an optional wrapped IRunnerStatus. Without one,
 * CanEnqueueJob returns _ENGINES_FULL_ and IsEngineGreen returns false.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Logging;
using System;

namespace Com.JalreNix.Base.Services
{
	public class RunnerStatusDelegate : IRunnerStatus
	{
		public const int _ENGINES_FULL_ = 200;

		protected IRunnerStatus myDelegate;

		public Int32 CanEnqueueJob()
		{
			return (myDelegate != null ? myDelegate.CanEnqueueJob() : _ENGINES_FULL_);
		}

		public Boolean IsEngineGreen()
		{
			return myDelegate != null ? myDelegate.IsEngineGreen() : false;
		}

		protected RunnerStatusDelegate(IRunnerStatus other = null)
		{
			myDelegate = other;
		}
	}
}
