/*
 * Defines an IHostConnect entity that adds four flags and one string, Sender. Each is stored in a
 * protected backing field whose setter passes changes to a static SchemaDataProperty rather than
 * writing the field. The static constructor creates RawSchema only. Reading Schema while it is
 * partial finishes it against IHostConnect.Schema and registers the five properties, which the
 * setters need before their first use.
 */
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel {
	public class EmailOutConnect : IHostConnect {
		/// <summary>
		/// Direct field writes bypass SetData: every flag starts false and Sender starts as an
		/// empty string rather than null.
		/// </summary>
		public EmailOutConnect() {
			UseTLS_PROP = false;
			Anonymous_PROP = false;
			UseCredAsSender_PROP = false;
			Sender_PROP = "";
			CCSender_PROP = false;
		}

		internal static EmailOutConnect CreateEntity() {
			return new EmailOutConnect();
		}

		#region Schema.UseTLS
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool UseTLS_PROP;

		public bool UseTLS {
			get {
				return UseTLS_PROP;
				}
			set {
				if (UseTLS_PROP == value)
					return;
				// Unchanged values return early; otherwise the value goes to
				// SchemaProperties.UseTLS, which is null until Schema has been read.
				SchemaProperties.UseTLS.SetData(this, value);
			}
		}
		#endregion
		#region Schema.Anonymous
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool Anonymous_PROP;

		public bool Anonymous {
			get {
				return Anonymous_PROP;
				}
			set {
				if (Anonymous_PROP == value)
					return;
				SchemaProperties.Anonymous.SetData(this, value);
			}
		}
		#endregion
		#region Schema.UseCredAsSender
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool UseCredAsSender_PROP;

		public bool UseCredAsSender {
			get {
				return UseCredAsSender_PROP;
				}
			set {
				if (UseCredAsSender_PROP == value)
					return;
				SchemaProperties.UseCredAsSender.SetData(this, value);
			}
		}
		#endregion
		#region Schema.Sender
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string Sender_PROP;

		public string Sender {
			get {
				return Sender_PROP;
				}
			set {
				// String == compares contents, so assigning null over the empty default does reach
				// SetData, while an equal string does not.
				if (Sender_PROP == value)
					return;
				SchemaProperties.Sender.SetData(this, value);
			}
		}
		#endregion
		#region Schema.CCSender
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool CCSender_PROP;

		public bool CCSender {
			get {
				return CCSender_PROP;
				}
			set {
				if (CCSender_PROP == value)
					return;
				SchemaProperties.CCSender.SetData(this, value);
			}
		}
		#endregion
		#region Schema
		/// <summary>
		/// Derives from IHostConnect.SchemaProperties, keeping the parent's handles reachable here;
		/// the five new fields are assigned only in InitializeSchema.
		/// </summary>
		public new class SchemaProperties : IHostConnect.SchemaProperties {
			public static SchemaDataProperty UseTLS;
			public static SchemaDataProperty Anonymous;
			public static SchemaDataProperty UseCredAsSender;
			public static SchemaDataProperty Sender;
			public static SchemaDataProperty CCSender;

		}

		/// <summary>
		/// Two-stage build: the default call only creates RawSchema, and the partial=false call
		/// from Schema registers the properties while RawSchema.Partial is true.
		/// </summary>
		private static void InitializeSchema(bool partial = true) {
			if (RawSchema == null)
				RawSchema = new EntitySchema(typeof(EmailOutConnect),
					CreateEntity,
					"emailoutconnect",
					"EmailOutConnect"
				);
			if (partial || !RawSchema.Partial)
				return;
			// IHostConnect.Schema is evaluated first and handed to FinishSchema; each property is
			// then added to the returned schema.
			EntitySchema BaseSchema = RawSchema.FinishSchema(IHostConnect.Schema);
            SchemaProperties.UseTLS = BaseSchema.AddDataProperty(typeof(bool), "UseTLS");
            SchemaProperties.Anonymous = BaseSchema.AddDataProperty(typeof(bool), "Anonymous");
            SchemaProperties.UseCredAsSender = BaseSchema.AddDataProperty(typeof(bool), "UseCredAsSender");
            SchemaProperties.Sender = BaseSchema.AddDataProperty(typeof(string), "Sender");
            SchemaProperties.CCSender = BaseSchema.AddDataProperty(typeof(bool), "CCSender");
		}

		internal static EntitySchema RawSchema {
			get;
			private set;
		}

		/// <summary>
		/// Every read calls InitializeSchema(false) before returning RawSchema, so callers always
		/// receive the schema after any pending finishing step.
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
		/// Runs before any static member is used and only creates the partial RawSchema.
		/// </summary>
		static EmailOutConnect() {
			InitializeSchema();
		}
	}
}
