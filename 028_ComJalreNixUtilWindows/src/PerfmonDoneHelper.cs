using System;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Util.Windows
{
	/// <summary>
	/// Does work and updates a performance counter/performance percentage counter with the elapsed time.
	/// In this version without PerfmonResourceHelper as used by WorkerTask.
	/// </summary>
	public class PerfmonDoneHelper : SectionGuard
	{
		private ASRuntime _start;
		private PerfmonCounterItems _DoneCount;
		private PerfmonCounterPerc _DonePerc;
		private bool _IsPerc;
		/// <summary>
		/// Ctor. Supply set of counters to perform correct perfmon accounting on the
		/// events identified by the task throughput and/or percentage throughput.
		/// </summary>
		public PerfmonDoneHelper(PerfmonCounterItems doneCount, PerfmonCounterPerc donePerc = null, bool isPercDefault = false)
		{
			_DoneCount = doneCount;
			_DonePerc = donePerc;
			_IsPerc = isPercDefault;
			// The timer starts at construction, so Elapsed covers the time since the helper was
			// created.
			_start = new ASRuntime();
		}
		/// <summary>
		/// Set Perf Counter increment type for percentage perf counter.
		/// </summary>
		/// <param name="isPerc"></param>
		public void SetCountAsPerc(bool isPerc = true)
		{
			_IsPerc = isPerc;
		}
		/// <summary>
		/// Return elapsed time as tracked by the underlying helper''s timer.
		/// </summary>
		public TimeSpan Elapsed
		{
			get { return _start.Elapsed; }
		}
		/// <summary>
		/// Track work items as well as timing in {imprecise, but non-blocking} perfmon.
		/// </summary>
		protected override void LeaveNotify(TimeSpan duration)
		{
			// DONE
			if (_DoneCount != null)
			{
				// Both counters are optional; a null counter is skipped, so either one can be left
				// out.
				_DoneCount.Inc();
			}
			if (_DonePerc != null)
			{
				// The percentage counter gets the current _IsPerc flag, which SetCountAsPerc can
				// change before the section is left.
				_DonePerc.Inc(_IsPerc);
			}
		}
	}
}
