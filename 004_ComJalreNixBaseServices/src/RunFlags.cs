using Com.JalreNix.Base.WinPerfMon;
using System;

namespace Com.JalreNix.Base.Services
{
	///<summary>
	/// Helper to take run[1]-Parameter apart
	///</summary>
	public static class RunOptionsHelper
	{
		public static readonly int RUNOPTIONS_PARAMSET = 0; // Run[0] Used Parameter Set (GUID)
		public static readonly int RUNOPTIONS_REASON = 1;   // Run[1] Reason
		public static readonly int RUNOPTIONS_NOTIS = 2;    // Run[2] Notifications Override

		///<summary>
		/// Create String[] parameter value for run()-Method
		///</summary>
		public static string[] Create(string ParamSet, string Reason, string Notis = "")
		{
			// The array position of each value is fixed by the RUNOPTIONS_* indexes, so reordering
			// these breaks every reader below.
			return new string[] { ParamSet, Reason, Notis };
		}
		/// <summary>
		/// Returns "" when the array is null, too short, or holds null at idx, so callers never see
		/// null or an index exception.
		/// </summary>
		private static string _getValueOrEmpty(string[] options, int idx)
		{
			if (options == null || options.Length <= idx || options[idx] == null)
				return "";
			else
				return options[idx];
		}

		///<summary>
		/// Read ParamSetMatchId from String[] options, empty if missing
		///</summary>
		public static string getParamSetOrEmpty(string[] options)
		{
			return _getValueOrEmpty(options, RUNOPTIONS_PARAMSET);
		}
		///<summary>
		/// Check if ParamSetMatchId is provided
		///</summary>
		public static bool hasParamSet(string[] options)
		{
			// An empty string counts as no parameter set, the same as a missing or null entry.
			return !string.IsNullOrEmpty(getParamSetOrEmpty(options));
		}

		///<summary>
		/// Read UserMessage/Reason from String[] options, empty if missing
		///</summary>
		public static string getReasonOrEmpty(this string[] options)
		{
			return _getValueOrEmpty(options, RUNOPTIONS_REASON);
		}

		///<summary>
		/// read notifications from string[] options, emtpy if missing
		///</summary>

		public static string getNotisOrEmpty(this string[] options)
		{
			return _getValueOrEmpty(options, RUNOPTIONS_NOTIS);
		}

		///<summary>
		/// Set ParamSetMatchId in String[] options
		///</summary>
		public static string[] setParamSet(string[] options, string value)
		{
			// Writes into the caller's array in place when slot 0 exists; a null or empty array is
			// replaced by a new one-element array.
			if (options != null && options.Length > RUNOPTIONS_PARAMSET)
			{
				options[RUNOPTIONS_PARAMSET] = value;
				return options;
			}
			else
				return new string[] { value };
		}
	}

	/// <summary>
	/// Known sources caused initial execution of the script
	/// </summary>
	public static class RunSource
	{
		/// <summary>
		/// Returned for any ExecutionSource value not listed below, so log entries get an empty
		/// name rather than an exception.
		/// </summary>
		public static readonly string SourceUnknown = "";
		/// <summary>
		/// These names come from application settings, while the remaining sources use the fixed
		/// literals below.
		/// </summary>
		public static readonly string SourceAppAdmin = Settings.AppStrings.ProductName_AdminApp;
		public static readonly string SourceAppDelegate = Settings.AppStrings.ProductName_DelegateApp;
		public static readonly string SourceAppSelf = Settings.AppStrings.ProductName_SelfApp;
		public static readonly string SourceConnectorWeb = Settings.AppStrings.WebSvcConnector;
		public static readonly string SourceConnectorEIn = Settings.AppStrings.EInConnector;
		public static readonly string SourceScheduler = "Action Scheduler";
		public static readonly string SourceQueryCache = "Query Scheduler";
		public static readonly string SourceQueryInteractive = "Action Query";
		public static readonly string SourceQueryTest = "Query Test";
		public static readonly string SourceTargetTest = "Target Test";

		/// <summary>
		/// Convert from enum to something human readable for log entries
		/// </summary>
		public static string ExecutionSourceName(ModelData.ExecutionSource exs)
		{
			switch (exs)
			{
				case ModelData.ExecutionSource.AppAdmin:
					return SourceAppAdmin;
				case ModelData.ExecutionSource.AppDelegate:
					return SourceAppDelegate;
				case ModelData.ExecutionSource.AppSelf:
					return SourceAppSelf;
				case ModelData.ExecutionSource.ConnectorWeb:
					return SourceConnectorWeb;
				case ModelData.ExecutionSource.ConnectorEIn:
					return SourceConnectorEIn;
				case ModelData.ExecutionSource.Scheduler:
					return SourceScheduler;
				case ModelData.ExecutionSource.QueryCache:
					return SourceQueryCache;
				case ModelData.ExecutionSource.QueryInteractive:
					return SourceQueryInteractive;
				case ModelData.ExecutionSource.QueryTest:
					return SourceQueryTest;
				case ModelData.ExecutionSource.TargetTest:
					return SourceTargetTest;
				default:
					return SourceUnknown;
			}
		}
	}
}
