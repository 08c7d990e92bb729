/*
 * Defines an entity with eighteen data properties. Each property pairs a protected backing field
 * with a public property whose setter hands changes to a matching static SchemaDataProperty
 * instead of writing the field. The EntitySchema is built in two stages. The static constructor
 * only creates RawSchema. A later read of Schema, VirtualSchema or StaticSchema, while RawSchema
 * is still partial, finishes it against BaseEntity.Schema and fills the SchemaProperties fields.
 * Setters therefore depend on Schema having been read first, since this code assigns those fields
 * nowhere else.
 */
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel {
	public class DecodedSchedule : BaseEntity {
		/// <summary>
		/// Seeds every backing field directly, so construction never goes through SetData: strings
		/// start empty rather than null, numbers at 0, flags false and SchedMode at modeDaily.
		/// </summary>
		public DecodedSchedule() {
			Active_PROP = false;
			SchedString_PROP = "";
			SchedError_PROP = "";
			SchedErrorPart_PROP = "";
			SchedMode_PROP = ScheduleMode.modeDaily;
			NMinutes_PROP = 0;
			NExceptHours_PROP = 0;
			NExceptHour_PROP = 0;
			LIST_MDays_PROP = "";
			LIST_AtHours_PROP = "";
			LIST_AtMinutes_PROP = "";
			LIST_WDays_PROP = "";
			LIST_MWeeks_PROP = "";
			LIST_YMonths_PROP = "";
			allMWeeks_PROP = false;
			allWDays_PROP = false;
			allYMonths_PROP = false;
			IsOnceMode_PROP = false;
		}

		/// <summary>
		/// Passed to the EntitySchema constructor in InitializeSchema; it only calls the public
		/// constructor, so instances made this way get the same defaults.
		/// </summary>
		internal static DecodedSchedule CreateEntity() {
			return new DecodedSchedule();
		}

		#region Schema.Active
		/// <summary>
		/// Backing field read by the getter; the attribute hides it from debugger views so only the
		/// Active property is shown there.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool Active_PROP;

		public bool Active {
			get {
				return Active_PROP;
				}
			set {
				// An unchanged value returns early, so assigning the current value never reaches
				// SetData; otherwise the setter does not write Active_PROP itself but hands the
				// value to SchemaProperties.Active, which must already have been assigned by
				// InitializeSchema.
				if (Active_PROP == value)
					return;
				SchemaProperties.Active.SetData(this, value);
			}
		}
		#endregion
		#region Schema.SchedString
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string SchedString_PROP;

		public string SchedString {
			get {
				return SchedString_PROP;
				}
			set {
				// String == compares contents, so an equal but separate string instance also skips
				// SetData, while null differs from the empty default and does reach it.
				if (SchedString_PROP == value)
					return;
				SchemaProperties.SchedString.SetData(this, value);
			}
		}
		#endregion
		#region Schema.SchedError
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string SchedError_PROP;

		public string SchedError {
			get {
				return SchedError_PROP;
				}
			set {
				if (SchedError_PROP == value)
					return;
				SchemaProperties.SchedError.SetData(this, value);
			}
		}
		#endregion
		#region Schema.SchedErrorPart
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string SchedErrorPart_PROP;

		public string SchedErrorPart {
			get {
				return SchedErrorPart_PROP;
				}
			set {
				if (SchedErrorPart_PROP == value)
					return;
				SchemaProperties.SchedErrorPart.SetData(this, value);
			}
		}
		#endregion
		#region Schema.SchedMode
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected ScheduleMode SchedMode_PROP;

		public ScheduleMode SchedMode {
			get {
				return SchedMode_PROP;
				}
			set {
				if (SchedMode_PROP == value)
					return;
				SchemaProperties.SchedMode.SetData(this, value);
			}
		}
		#endregion
		#region Schema.NMinutes
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected int NMinutes_PROP;

		public int NMinutes {
			get {
				return NMinutes_PROP;
				}
			set {
				if (NMinutes_PROP == value)
					return;
				SchemaProperties.NMinutes.SetData(this, value);
			}
		}
		#endregion
		#region Schema.NExceptHours
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected int NExceptHours_PROP;

		public int NExceptHours {
			get {
				return NExceptHours_PROP;
				}
			set {
				if (NExceptHours_PROP == value)
					return;
				SchemaProperties.NExceptHours.SetData(this, value);
			}
		}
		#endregion
		#region Schema.NExceptHour
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected int NExceptHour_PROP;

		public int NExceptHour {
			get {
				return NExceptHour_PROP;
				}
			set {
				if (NExceptHour_PROP == value)
					return;
				SchemaProperties.NExceptHour.SetData(this, value);
			}
		}
		#endregion
		#region Schema.LIST_MDays
		/// <summary>
		/// Held as one string rather than a collection; nothing in this class parses or checks its
		/// contents.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string LIST_MDays_PROP;

		public string LIST_MDays {
			get {
				return LIST_MDays_PROP;
				}
			set {
				if (LIST_MDays_PROP == value)
					return;
				SchemaProperties.LIST_MDays.SetData(this, value);
			}
		}
		#endregion
		#region Schema.LIST_AtHours
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string LIST_AtHours_PROP;

		public string LIST_AtHours {
			get {
				return LIST_AtHours_PROP;
				}
			set {
				if (LIST_AtHours_PROP == value)
					return;
				SchemaProperties.LIST_AtHours.SetData(this, value);
			}
		}
		#endregion
		#region Schema.LIST_AtMinutes
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string LIST_AtMinutes_PROP;

		public string LIST_AtMinutes {
			get {
				return LIST_AtMinutes_PROP;
				}
			set {
				if (LIST_AtMinutes_PROP == value)
					return;
				SchemaProperties.LIST_AtMinutes.SetData(this, value);
			}
		}
		#endregion
		#region Schema.LIST_WDays
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string LIST_WDays_PROP;

		public string LIST_WDays {
			get {
				return LIST_WDays_PROP;
				}
			set {
				if (LIST_WDays_PROP == value)
					return;
				SchemaProperties.LIST_WDays.SetData(this, value);
			}
		}
		#endregion
		#region Schema.LIST_MWeeks
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string LIST_MWeeks_PROP;

		public string LIST_MWeeks {
			get {
				return LIST_MWeeks_PROP;
				}
			set {
				if (LIST_MWeeks_PROP == value)
					return;
				SchemaProperties.LIST_MWeeks.SetData(this, value);
			}
		}
		#endregion
		#region Schema.LIST_YMonths
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string LIST_YMonths_PROP;

		public string LIST_YMonths {
			get {
				return LIST_YMonths_PROP;
				}
			set {
				if (LIST_YMonths_PROP == value)
					return;
				SchemaProperties.LIST_YMonths.SetData(this, value);
			}
		}
		#endregion
		#region Schema.allMWeeks
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool allMWeeks_PROP;

		public bool allMWeeks {
			get {
				return allMWeeks_PROP;
				}
			set {
				if (allMWeeks_PROP == value)
					return;
				SchemaProperties.allMWeeks.SetData(this, value);
			}
		}
		#endregion
		#region Schema.allWDays
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool allWDays_PROP;

		public bool allWDays {
			get {
				return allWDays_PROP;
				}
			set {
				if (allWDays_PROP == value)
					return;
				SchemaProperties.allWDays.SetData(this, value);
			}
		}
		#endregion
		#region Schema.allYMonths
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool allYMonths_PROP;

		public bool allYMonths {
			get {
				return allYMonths_PROP;
				}
			set {
				if (allYMonths_PROP == value)
					return;
				SchemaProperties.allYMonths.SetData(this, value);
			}
		}
		#endregion
		#region Schema.IsOnceMode
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool IsOnceMode_PROP;

		public bool IsOnceMode {
			get {
				return IsOnceMode_PROP;
				}
			set {
				if (IsOnceMode_PROP == value)
					return;
				SchemaProperties.IsOnceMode.SetData(this, value);
			}
		}
		#endregion
		#region Schema
		/// <summary>
		/// Hides the base SchemaProperties with new and adds one static handle per property of this
		/// entity; each stays null until InitializeSchema registers the properties.
		/// </summary>
		public new class SchemaProperties : BaseEntity.SchemaProperties {
			public static SchemaDataProperty Active;
			public static SchemaDataProperty SchedString;
			public static SchemaDataProperty SchedError;
			public static SchemaDataProperty SchedErrorPart;
			public static SchemaDataProperty SchedMode;
			public static SchemaDataProperty NMinutes;
			public static SchemaDataProperty NExceptHours;
			public static SchemaDataProperty NExceptHour;
			public static SchemaDataProperty LIST_MDays;
			public static SchemaDataProperty LIST_AtHours;
			public static SchemaDataProperty LIST_AtMinutes;
			public static SchemaDataProperty LIST_WDays;
			public static SchemaDataProperty LIST_MWeeks;
			public static SchemaDataProperty LIST_YMonths;
			public static SchemaDataProperty allMWeeks;
			public static SchemaDataProperty allWDays;
			public static SchemaDataProperty allYMonths;
			public static SchemaDataProperty IsOnceMode;

		}

		/// <summary>
		/// The default partial=true call from the static constructor only creates RawSchema, while
		/// Schema calls with false to finish the schema and register properties. Registration runs
		/// only while RawSchema.Partial is true; this code never changes that flag, so whether a
		/// later call repeats registration depends on EntitySchema.
		/// </summary>
		private static void InitializeSchema(bool partial = true) {
			// The static constructor runs before any other static member, so its call creates
			// RawSchema and every later call finds it already set.
			if (RawSchema == null)
				RawSchema = new EntitySchema(typeof(DecodedSchedule),
					CreateEntity,
					"decodedschedule",
					"DecodedSchedule"
				);
			// Example: the static constructor passes partial=true and stops here; a Schema read
			// passes false and continues only if RawSchema.Partial is still true.
			if (partial || !RawSchema.Partial)
				return;
			// BaseEntity.Schema is evaluated and handed to FinishSchema before any property is
			// added, and the properties are then added to the schema FinishSchema returns rather
			// than to RawSchema directly.
			EntitySchema BaseSchema = RawSchema.FinishSchema(BaseEntity.Schema);
            SchemaProperties.Active = BaseSchema.AddDataProperty(typeof(bool), "Active");
            SchemaProperties.SchedString = BaseSchema.AddDataProperty(typeof(string), "SchedString");
            SchemaProperties.SchedError = BaseSchema.AddDataProperty(typeof(string), "SchedError");
            SchemaProperties.SchedErrorPart = BaseSchema.AddDataProperty(typeof(string), "SchedErrorPart");
            // Registered as int while the property and backing field use ScheduleMode, so the
            // setter passes the enum value to a property registered with an int type.
            SchemaProperties.SchedMode = BaseSchema.AddDataProperty(typeof(int), "SchedMode");
            SchemaProperties.NMinutes = BaseSchema.AddDataProperty(typeof(int), "NMinutes");
            SchemaProperties.NExceptHours = BaseSchema.AddDataProperty(typeof(int), "NExceptHours");
            SchemaProperties.NExceptHour = BaseSchema.AddDataProperty(typeof(int), "NExceptHour");
            SchemaProperties.LIST_MDays = BaseSchema.AddDataProperty(typeof(string), "LIST_MDays");
            SchemaProperties.LIST_AtHours = BaseSchema.AddDataProperty(typeof(string), "LIST_AtHours");
            SchemaProperties.LIST_AtMinutes = BaseSchema.AddDataProperty(typeof(string), "LIST_AtMinutes");
            SchemaProperties.LIST_WDays = BaseSchema.AddDataProperty(typeof(string), "LIST_WDays");
            SchemaProperties.LIST_MWeeks = BaseSchema.AddDataProperty(typeof(string), "LIST_MWeeks");
            SchemaProperties.LIST_YMonths = BaseSchema.AddDataProperty(typeof(string), "LIST_YMonths");
            SchemaProperties.allMWeeks = BaseSchema.AddDataProperty(typeof(bool), "allMWeeks");
            SchemaProperties.allWDays = BaseSchema.AddDataProperty(typeof(bool), "allWDays");
            SchemaProperties.allYMonths = BaseSchema.AddDataProperty(typeof(bool), "allYMonths");
            SchemaProperties.IsOnceMode = BaseSchema.AddDataProperty(typeof(bool), "IsOnceMode");
		}

		/// <summary>
		/// Only this class can set it; reading it does not run the finishing step that Schema
		/// performs.
		/// </summary>
		internal static EntitySchema RawSchema {
			get;
			private set;
		}

		/// <summary>
		/// Every read calls InitializeSchema(false), so a read while the schema is partial finishes
		/// it and assigns the SchemaProperties fields before returning.
		/// </summary>
		public static EntitySchema Schema {
			get {
				InitializeSchema(false);
				return RawSchema;
			}
		}

		/// <summary>
		/// Overrides the base member so a caller holding a BaseEntity reference gets this type's
		/// static schema.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema {
			get {
				return Schema;
			}
		}

		/// <summary>
		/// Non-virtual way to reach the same static Schema from an instance.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public EntitySchema StaticSchema {
			get {
				return Schema;
			}
		}
		#endregion

		/// <summary>
		/// Creates RawSchema only, leaving property registration to the first qualifying Schema
		/// read.
		/// </summary>
		static DecodedSchedule() {
			InitializeSchema();
		}
	}
}
