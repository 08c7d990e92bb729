/*
 * Defines an IHostConnect entity that adds seven data properties. Each is a protected backing
 * field whose public setter passes changes to a static SchemaDataProperty instead of writing the
 * field. The static constructor only creates RawSchema. A read of Schema while RawSchema is
 * partial finishes it against IHostConnect.Schema and registers the properties. Setters need that
 * registration first, because the SchemaProperties fields are assigned only there.
 */
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel {
	public class EmailInConnect : IHostConnect {
		/// <summary>
		/// Writes backing fields directly, bypassing SetData; strings start empty, RT_LicCount and
		/// IdleMinutes at 0 and both flags false.
		/// </summary>
		public EmailInConnect() {
			RT_LicCount_PROP = 0;
			DoneFolder_PROP = "";
			DoneMarker_PROP = false;
			InFolder_PROP = "";
			InMarker_PROP = "";
			ActionFromSubject_PROP = false;
			IdleMinutes_PROP = 0;
		}

		/// <summary>
		/// Passed to the EntitySchema constructor in InitializeSchema; returns an instance carrying
		/// the constructor's defaults.
		/// </summary>
		internal static EmailInConnect CreateEntity() {
			return new EmailInConnect();
		}

		#region Schema.RT_LicCount
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected int RT_LicCount_PROP;

		public int RT_LicCount {
			get {
				return RT_LicCount_PROP;
				}
			set {
				// Equal values return early, so SetData only sees changes; the field itself is
				// never written here.
				if (RT_LicCount_PROP == value)
					return;
				SchemaProperties.RT_LicCount.SetData(this, value);
			}
		}
		#endregion
		#region Schema.DoneFolder
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string DoneFolder_PROP;

		public string DoneFolder {
			get {
				return DoneFolder_PROP;
				}
			set {
				if (DoneFolder_PROP == value)
					return;
				SchemaProperties.DoneFolder.SetData(this, value);
			}
		}
		#endregion
		#region Schema.DoneMarker
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool DoneMarker_PROP;

		public bool DoneMarker {
			get {
				return DoneMarker_PROP;
				}
			set {
				if (DoneMarker_PROP == value)
					return;
				SchemaProperties.DoneMarker.SetData(this, value);
			}
		}
		#endregion
		#region Schema.InFolder
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string InFolder_PROP;

		public string InFolder {
			get {
				return InFolder_PROP;
				}
			set {
				if (InFolder_PROP == value)
					return;
				SchemaProperties.InFolder.SetData(this, value);
			}
		}
		#endregion
		#region Schema.InMarker
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string InMarker_PROP;

		public string InMarker {
			get {
				return InMarker_PROP;
				}
			set {
				if (InMarker_PROP == value)
					return;
				SchemaProperties.InMarker.SetData(this, value);
			}
		}
		#endregion
		#region Schema.ActionFromSubject
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool ActionFromSubject_PROP;

		public bool ActionFromSubject {
			get {
				return ActionFromSubject_PROP;
				}
			set {
				if (ActionFromSubject_PROP == value)
					return;
				SchemaProperties.ActionFromSubject.SetData(this, value);
			}
		}
		#endregion
		#region Schema.IdleMinutes
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected int IdleMinutes_PROP;

		public int IdleMinutes {
			get {
				return IdleMinutes_PROP;
				}
			set {
				if (IdleMinutes_PROP == value)
					return;
				SchemaProperties.IdleMinutes.SetData(this, value);
			}
		}
		#endregion
		#region Schema
		/// <summary>
		/// Derives from IHostConnect.SchemaProperties, so the parent's static handles remain
		/// reachable through this nested class next to the seven added here.
		/// </summary>
		public new class SchemaProperties : IHostConnect.SchemaProperties {
			public static SchemaDataProperty RT_LicCount;
			public static SchemaDataProperty DoneFolder;
			public static SchemaDataProperty DoneMarker;
			public static SchemaDataProperty InFolder;
			public static SchemaDataProperty InMarker;
			public static SchemaDataProperty ActionFromSubject;
			public static SchemaDataProperty IdleMinutes;

		}

		/// <summary>
		/// partial=true, from the static constructor, only creates RawSchema; partial=false, from
		/// Schema, finishes it and registers the properties, but only while RawSchema.Partial is
		/// true.
		/// </summary>
		private static void InitializeSchema(bool partial = true) {
			if (RawSchema == null)
				RawSchema = new EntitySchema(typeof(EmailInConnect),
					CreateEntity,
					"emailinconnect",
					"EmailInConnect"
				);
			if (partial || !RawSchema.Partial)
				return;
			// IHostConnect.Schema is evaluated before FinishSchema runs; the properties go onto
			// the schema FinishSchema returns.
			EntitySchema BaseSchema = RawSchema.FinishSchema(IHostConnect.Schema);
            SchemaProperties.RT_LicCount = BaseSchema.AddDataProperty(typeof(int), "RT_LicCount");
            SchemaProperties.DoneFolder = BaseSchema.AddDataProperty(typeof(string), "DoneFolder");
            SchemaProperties.DoneMarker = BaseSchema.AddDataProperty(typeof(bool), "DoneMarker");
            SchemaProperties.InFolder = BaseSchema.AddDataProperty(typeof(string), "InFolder");
            SchemaProperties.InMarker = BaseSchema.AddDataProperty(typeof(string), "InMarker");
            SchemaProperties.ActionFromSubject = BaseSchema.AddDataProperty(typeof(bool), "ActionFromSubject");
            SchemaProperties.IdleMinutes = BaseSchema.AddDataProperty(typeof(int), "IdleMinutes");
		}

		internal static EntitySchema RawSchema {
			get;
			private set;
		}

		/// <summary>
		/// Each read runs the finishing step, so reading Schema is what gives the setters their
		/// SchemaDataProperty handles.
		/// </summary>
		public static EntitySchema Schema {
			get {
				InitializeSchema(false);
				return RawSchema;
			}
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema {
			get {
				return Schema;
			}
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public EntitySchema StaticSchema {
			get {
				return Schema;
			}
		}
		#endregion

		/// <summary>
		/// Runs before any static member is used and creates only the partial RawSchema.
		/// </summary>
		static EmailInConnect() {
			InitializeSchema();
		}
	}
}
