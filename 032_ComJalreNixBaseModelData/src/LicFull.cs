/*
 * Defines an entity type derived from LicInfo whose schema is built in two stages. The static
 * constructor creates a partial EntitySchema holding the type, a factory and two names. Reading
 * Schema completes that schema from LicInfo's schema, guarded by the Partial flag.
 */
using Com.JalreNix.Util.Entities;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData {
	public class LicFull : LicInfo {
		public LicFull() : base() {
		}

		internal static LicFull CreateEntity() {
			return new LicFull();
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Entfernen Sie nicht verwendete private Member", Justification = "<Ausstehend>")]
		private static void InitializeSchema(bool partial = true) {
			// The null check stops repeated calls from replacing the existing schema.
			if (RawSchema == null) {
				RawSchema = new EntitySchema(
					typeof(LicFull),
					CreateEntity,
					"licfull",
					"LicFull"
				);
			}
			if (!partial) {
				// The schema is finished only while it still reports Partial.
				if (RawSchema.Partial) {
					RawSchema.FinishSchema(LicInfo.Schema);
				}
			}
		}

		static LicFull() {
			InitializeSchema();
		}

		internal static EntitySchema RawSchema { get; private set; }

		public new static EntitySchema Schema {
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
		public new EntitySchema StaticSchema {
			get {
				return Schema;
			}
		}

		public class SchemaProperties : LicInfo.SchemaProperties
		{
			public SchemaProperties() : base()
			{
			}
		}
	}
}
