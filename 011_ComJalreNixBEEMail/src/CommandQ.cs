/*
 * Queues requested actions and starts them one at a time through a runner. A periodic worker set
 * up by Start calls Work on each interval; Work takes one queued element, passes it to the
 * runner's RunJob and then removes it. Each CommandElement records the resulting job handle or
 * error text, so callers holding the element can poll its state. Start must be called before the
 * worker runs, because it supplies the runner. Stop only raises a flag that Work and _StartCommand
 * check.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using System;
using System.Collections.Generic;
using Lg = Com.JalreNix.Util.Logging;
using IL = Com.JalreNix.Util.Logging.ILog;

namespace Com.JalreNix.BE.EMail
{
	public class CommandElement
	{
        public CommandElement(string actionname, ActionParams param, string reason, RequestInfo owner, string reference = "")
		{
            Action		= actionname;
            Param		= param;
            Reason		= reason;
            Owner		= owner;
            Ref			= reference;
			Job			= null;
			Error		= "";
		}
		public string			Action		{get; private set;}
		public ActionParams		Param		{get; private set;}
		public string			Reason		{get; private set;}
		public RequestInfo		Owner		{get; private set;}
		public string			Ref			{get; private set;}
		public string			Error		{get; private set;}
		public JobControl		Job			{get; private set;}

		/// <summary>
		/// A null Job means the element has not been started yet, so it still counts as running. An
		/// element with error text never does.
		/// </summary>
		public bool GetRunning()	
		{
			if (HasError())	return false;
			return (Job == null || Job.Running);
		}
		public bool HasError() { return !string.IsNullOrEmpty(Error); }

		internal void SetRunning(JobControl job)	{ Job = job; }
		internal void SetError(string error)		{ Error = error;}
	}

	public class CommandQ
	{
		private static readonly int				_MAXCQUEUE_ 	= 999;
		private IEmailInServices				_Runner			= null;
		private ServiceEventLogger				_EventLogger	= null;
		private bool							_Stopping		= false;

		private readonly KTQueue<int, CommandElement>	_myCQueue	= new KTQueue<int, CommandElement>("CommandQ");
		private int										_QueueID	= 1;
		/// <summary>
		/// The post-increment returns the current counter value and then advances it.
		/// </summary>
		private int _NextID { get { int ret =_QueueID++; if (ret > _MAXCQUEUE_) _QueueID = 1; return ret; } }

		public CommandQ(ServiceEventLogger eventlogger)
		{
			_EventLogger	= eventlogger;
		}
		public int AddCommand(CommandElement command)
		{
			int id = _NextID;
			KTQueueElement<int, CommandElement> elem = new KTQueueElement<int, CommandElement>(id, command);
			_myCQueue.TryAdd(elem);
			return id;
		}
		public CommandQ Start(PMWorkerFactory workerFactory, int msInterval, IEmailInServices runner)
		{ 
			_Runner = runner;
			workerFactory.StartNewPeriodic(Work, "EmailInCommandQ", msInterval); // no need for scheduling
			return this;
		}
		public void Stop()				{ _Stopping = true; }
		private void Work(WorkerTaskBase task, object obj)
		{
			if (_Stopping)					return;
			// Get has not been called at this point, so while the engine is not green the queue is
			// left untouched and the item is picked up on a later interval.
			if (!_Runner.IsEngineGreen())	return;

			// event though we are in an async Thread, we only process one item at a time!
			var item = _myCQueue.Get();
			if ( item == null )				return;		
			_StartCommand(item.Instance);
			// The item is removed whether or not the start succeeded. A failure is recorded on the
			// element itself through SetError.
			_myCQueue.Remove(item);
			return;			
		}
        private bool _StartCommand(CommandElement elem)
		{
			try
			{
				// Throwing here routes a shutdown during start into the catch block, so the
				// element gets an error and stops reporting itself as running.
				if (_Stopping) throw new Exception($"EmailIn: Starting action '{elem.Action}' cancelled - shutting down.");
				JobControl job = _Runner.RunJob(elem.Owner, elem.Action, elem.Param, elem.Reason);
				elem.SetRunning(job);
				// A job error is only logged. The element keeps its Job, so GetRunning follows
				// Job.Running.
				if (job.IsError)		_LogError(elem.Action, elem.Owner.Source, job.OutErrorString);
				return true;
			}
			catch(Exception e)
			{
				string msg = IL.GetInnerExceptionsString(e, "", "", false, false);
				_LogError(elem.Action, elem.Owner.Source, msg);
				elem.SetError(msg);
				return false;
			}
		}
		private void _LogError(string actionname, ExecutionSource source, string msg)
		{
			string txt = "Error starting command: " + msg;
			Lg.Log.DALVIREN.ErrorFormat(txt);
			if (_EventLogger != null) _EventLogger.WStartAction(actionname, txt, RunSource.ExecutionSourceName(source)); 
		}
    }
}
