/*
 * Defines two connect entity types that follow the same lazy schema pattern as the other
 * client-model entities. A static constructor creates a partial EntitySchema. The first read of
 * Schema finishes it against IConnectSettings.Schema or IConnectInstance.Schema and fills the
 * SchemaProperties handles. Setters skip equal values and otherwise pass the value to the handle's
 * SetData, so Schema must have been read first. _WellknownIDs and _WellknownStrings hold fixed IDs
 * and names that the model uses for built-in items.
 */
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
	/// <summary>
	/// Settings for VC connects.
	/// </summary>
	public class VCConnect : IConnectSettings
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string ScriptLibraryFolder_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string LIST_ImportModules_PROP;

		public VCConnect()
		{
			// Both strings start as "" rather than null, which is what each setter's equality
			// check first compares against.
			ScriptLibraryFolder_PROP = "";
			LIST_ImportModules_PROP = "";
		}

		// Static Schema Definition Part
		internal static VCConnect CreateEntity()
		{
			return new VCConnect();
		}

		public string ScriptLibraryFolder
		{
			get
			{
				return ScriptLibraryFolder_PROP;
			}
			set
			{
				if (ScriptLibraryFolder_PROP == value)
					return;
				// SchemaProperties.ScriptLibraryFolder is null until Schema has been read, so a
				// differing value needs that read first.
				SchemaProperties.ScriptLibraryFolder.SetData(this, value);
			}
		}

		public string LIST_ImportModules
		{
			get
			{
				return LIST_ImportModules_PROP;
			}
			set
			{
				if (LIST_ImportModules_PROP == value)
					return;
				SchemaProperties.LIST_ImportModules.SetData(this, value);
			}
		}

		private static void InitializeSchema(bool isPartial = true)
		{
			if (RawSchema == null)
				RawSchema = new EntitySchema(typeof(VCConnect), CreateEntity, "vcconnect", "VCConnect");
			if (!isPartial && RawSchema.Partial)
			{
				// Finished against IConnectSettings.Schema, matching this class's base type.
				EntitySchema finished = RawSchema.FinishSchema(IConnectSettings.Schema);
				SchemaProperties.ScriptLibraryFolder = finished.AddDataProperty(typeof(string), "ScriptLibraryFolder");
				SchemaProperties.LIST_ImportModules = finished.AddDataProperty(typeof(string), "LIST_ImportModules");
			}
		}

		static VCConnect()
		{
			InitializeSchema(true);
		}

		internal static EntitySchema RawSchema { get; private set; }

		public new static EntitySchema Schema
		{
			get
			{
				InitializeSchema(false);
				return RawSchema;
			}
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema
		{
			get
			{
				return Schema;
			}
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public EntitySchema StaticSchema
		{
			get
			{
				return Schema;
			}
		}

		public new class SchemaProperties : IConnectSettings.SchemaProperties
		{
			public static SchemaDataProperty ScriptLibraryFolder;
			public static SchemaDataProperty LIST_ImportModules;

			public SchemaProperties()
			{ }
		}
	}

	/// <summary>
	/// Settings for Web Service Self connect -- self calling.
	/// </summary>
	public class WebSvcConnect : IConnectInstance
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string SourceIP_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool WildcardMode_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool UnlimitedMode_PROP;

		public WebSvcConnect()
		{
			// New instances start with an empty SourceIP and both modes off.
			SourceIP_PROP = "";
			WildcardMode_PROP = false;
			UnlimitedMode_PROP = false;
		}

		// Static Schema Definition Part
		internal static WebSvcConnect CreateEntity()
		{
			return new WebSvcConnect();
		}

		public string SourceIP
		{
			get
			{
				return SourceIP_PROP;
			}
			set
			{
				if (SourceIP_PROP == value)
					return;
				SchemaProperties.SourceIP.SetData(this, value);
			}
		}

		public bool WildcardMode
		{
			get
			{
				return WildcardMode_PROP;
			}
			set
			{
				if (WildcardMode_PROP == value)
					return;
				SchemaProperties.WildcardMode.SetData(this, value);
			}
		}

		public bool UnlimitedMode
		{
			get
			{
				return UnlimitedMode_PROP;
			}
			set
			{
				if (UnlimitedMode_PROP == value)
					return;
				SchemaProperties.UnlimitedMode.SetData(this, value);
			}
		}

		private static void InitializeSchema(bool isPartial = true)
		{
			if (RawSchema == null)
				RawSchema = new EntitySchema(typeof(WebSvcConnect), CreateEntity, "websvcconnect", "WebSvcConnect");
			if (!isPartial && RawSchema.Partial)
			{
				// Finished against IConnectInstance.Schema rather than IConnectSettings.Schema,
				// because this class derives from IConnectInstance.
				EntitySchema finished = RawSchema.FinishSchema(IConnectInstance.Schema);
				SchemaProperties.SourceIP = finished.AddDataProperty(typeof(string), "SourceIP");
				SchemaProperties.WildcardMode = finished.AddDataProperty(typeof(bool), "WildcardMode");
				SchemaProperties.UnlimitedMode = finished.AddDataProperty(typeof(bool), "UnlimitedMode");
			}
		}

		static WebSvcConnect()
		{
			InitializeSchema(true);
		}

		internal static EntitySchema RawSchema { get; private set; }

		public new static EntitySchema Schema
		{
			get
			{
				InitializeSchema(false);
				return RawSchema;
			}
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema
		{
			get
			{
				return Schema;
			}
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public EntitySchema StaticSchema
		{
			get
			{
				return Schema;
			}
		}

		/// <summary>
		/// Inherits IConnectInstance.SchemaProperties, so the handles of the base type are
		/// reachable through this nested type as well.
		/// </summary>
		public new class SchemaProperties : IConnectInstance.SchemaProperties
		{
			public static SchemaDataProperty SourceIP;
			public static SchemaDataProperty WildcardMode;
			public static SchemaDataProperty UnlimitedMode;

			public SchemaProperties()
			{ }
		}
	}

	/// <summary>
	/// IDs are distinct only within a group. For example, -1 is LocalhostExecutionID, AdminRoleID,
	/// DevTagID and ConnectSQLID, so a value alone does not say which kind of item it refers to.
	/// </summary>
	public class _WellknownIDs
	{
		/// <summary>
		/// Zero, the same value that TargetVariable's ID fields start with.
		/// </summary>
		public readonly static long NullID = 0;

		/// <summary>
		/// The only positive ID here; every other built-in ID is zero or negative.
		/// </summary>
		public readonly static long AppStatsID = 1;

		// Hard coded pseudo targets for connect
		public readonly static long LocalhostExecutionID = -1;

		// Hard coded executor for connect.
		public readonly static long DirectLocalExecutionID = -2;

		// Default Role IDs used by the datamodel.
		public readonly static long AdminRoleID = -1;

		public readonly static long OperatorRoleID = -2;

		public readonly static long TeamRoleID = -3;

		public readonly static long EndUserRoleID = -4;

		// IDs of hard coded tags
		public readonly static long DevTagID = -1;

		public readonly static long LibTagID = -2;

		public readonly static long UploadTagID = -3;

		public readonly static long QueryTagID = -4;

		// IDs used for the default Connects.
		public readonly static long ConnectSQLID = -1;

		/// <summary>
		/// The default connect IDs run from -1 to -6 in steps of one, one per built-in connect.
		/// </summary>
		public readonly static long ConnectWSelfID = -2;

		public readonly static long ConnectVCID = -3;

		public readonly static long ConnectEOutID = -4;

		public readonly static long ConnectEInID = -5;

		public readonly static long ConnectPwdID = -6;

	}

	public class _WellknownStrings
	{
		/// <summary>
		/// Declared as static readonly rather than const, so other code reads this field at run
		/// time instead of embedding the value when it compiles.
		/// </summary>
		public readonly static string SchedulerOwner = "JalreNix-Scheduler";

		// Hint for external first parameter of a query script.
		public readonly static string QueryParameterHint = "query";
	}
}
