/*
 * Holds the parameter objects passed into request, action and run execution. The get-only
 * properties can be assigned only in their constructors, so the data is fixed once it is built.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using System;


namespace Com.JalreNix.Base.Services
{
	public class RequestInfo
	{
		public ExecutionSource Source;
		public IConnectInstance Conn = null;
		public string ReqContext = "";
		/// <summary>
		/// Source, Conn and ReqContext are not set here and keep their field defaults.
		/// </summary>
		public RequestInfo(IJobConfig jobCtx, string owner, bool isLocal, CurrentRoles roles = null, string sourceIP = "")
		{
			JobContext = jobCtx;
			Owner = owner;
			IsLocal = isLocal;
			SourceIP = sourceIP;
			Roles = roles;
		}

		public IJobConfig JobContext { get; private set; }
		public string Owner { get; }
		public bool IsLocal { get; }
		public string SourceIP { get; }
		public CurrentRoles Roles { get; }

		/// <summary>
		/// Sets only JobContext; Owner, SourceIP and Roles stay null and IsLocal stays false.
		/// </summary>
		public RequestInfo(IJobConfig jobCtx)
		{
			JobContext = jobCtx;
		}
	}

	///<summary>
	/// Include all available information that are needed to execute an action
	///</summary>
	public class ActionParams
	{
		public ModelData.ActionContext Action;
		public Boolean Verbose;
		public System.Collections.Generic.IEnumerable<ModelData.TargetItem> TargetsOvr;
		public string[] Values, ParamNames;

		public ActionParams(ModelData.ActionContext action, bool _Verbose, System.Collections.Generic.IEnumerable<ModelData.TargetItem> _TargetsOvr,
			string[] _Values, string[] _ParamNames = null)
		{
			Action = action;
			Verbose = _Verbose;
			Values = _Values;
			ParamNames = _ParamNames;
			TargetsOvr = _TargetsOvr;
		}

		/// <summary>
		/// jobCtx is not used. The arrays are empty rather than null.
		/// </summary>
		public ActionParams(IJobConfig jobCtx)
		{
			Action = null;
			Verbose = false;
			TargetsOvr = null;
			Values = new string[] { };
			ParamNames = new string[] { };
		}
	}

	public class RunParams
	{
		public ActionContext ActionDummy { get; }
		public System.Collections.Generic.IEnumerable<TargetItem> Targets { get; }
		public UserCredentials User { get; }
		public System.Collections.Generic.IDictionary<String, ScriptValue> RawParams { get; }
		public Boolean Verbose { get; }
		public String[] Options { get; }
		public int[] RunFlags { get; }
		public Boolean UseStage { get; }
		public String SRXFilterValue { get; }

		/// <summary>
		/// Chaining to this() means a null options or runflags argument keeps the empty defaults,
		/// and SRXFilterValue stays "".
		/// </summary>
		public RunParams(ActionContext action, System.Collections.Generic.IDictionary<String, ScriptValue> rawParams,
		 String[] options, int[] runflags, Boolean useStage = false)
			: this()
		{
			RawParams = rawParams;
			if (options != null)
				Options = options;
			if (runflags != null)
				RunFlags = runflags;
			UseStage = useStage;
			ActionContext dummy = new ActionContext();
			BaseEntity.CopyData(dummy, action, false);
			ActionDummy = dummy; //copy it so the original isn't changed when ActionDummy is modified.
			// When SelectTarget is true, Targets stays as the empty list from this().
			if (!action.SelectTarget)
				Targets = action.GetMyTargets();
			User = action.GetMyUserCredential();
			Verbose = action.Verbose;
		}

		public RunParams(ActionContext actiondummy, System.Collections.Generic.IEnumerable<TargetItem> targets,
			UserCredentials user, System.Collections.Generic.IDictionary<String, ScriptValue> rawParams, Boolean verbose,
			String[] options, int[] runflags, bool useStage, string srxfilter = "")
			: this()
		{
			ActionDummy = actiondummy;
			// Targets is copied into a new list, but the ActionContext passed in is stored as it
			// is.
			if (targets != null)
				Targets = new System.Collections.Generic.List<TargetItem>(targets);
			User = user;
			RawParams = rawParams;
			Verbose = verbose;
			if (options != null)
				Options = options;
			if (runflags != null)
				RunFlags = runflags;
			UseStage = useStage;
			SRXFilterValue = srxfilter;
		}

		public RunParams() //needed for deserialization
		{
			ActionDummy = null;
			Targets = new System.Collections.Generic.List<TargetItem>();
			User = null;
			RawParams = new System.Collections.Generic.Dictionary<String, ScriptValue>();
			Verbose = false;
			Options = new String[] { };
			RunFlags = new int[] { };
			UseStage = false;
			SRXFilterValue = "";
		}
	}
}
