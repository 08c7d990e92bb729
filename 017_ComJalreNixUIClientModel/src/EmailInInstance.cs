/*
 * Defines an IConnectInstance entity with one added string property, SourceEmail. Its setter
 * passes changes to a static SchemaDataProperty, which is assigned only when a read of Schema
 * finishes the partial schema against IConnectInstance.Schema.
 */
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel {
	public class EmailInInstance : IConnectInstance {
		public EmailInInstance() {
			SourceEmail_PROP = "";
		}

		internal static EmailInInstance CreateEntity() {
			return new EmailInInstance();
		}

		#region Schema.SourceEmail
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string SourceEmail_PROP;

		public string SourceEmail {
			get {
				return SourceEmail_PROP;
				}
			set {
				// String equality compares contents, so an equal copy skips SetData; the
				// constructor's empty default is written straight to the field.
				if (SourceEmail_PROP == value)
					return;
				SchemaProperties.SourceEmail.SetData(this, value);
			}
		}
		#endregion
		#region Schema
		public new class SchemaProperties : IConnectInstance.SchemaProperties {
			public static SchemaDataProperty SourceEmail;

		}

		/// <summary>
		/// Registers SourceEmail only on the partial=false call from Schema and only while
		/// RawSchema.Partial is true; the static constructor's call just creates RawSchema.
		/// </summary>
		private static void InitializeSchema(bool partial = true) {
			if (RawSchema == null)
				RawSchema = new EntitySchema(typeof(EmailInInstance),
					CreateEntity,
					"emailininstance",
					"EmailInInstance"
				);
			if (partial || !RawSchema.Partial)
				return;
			EntitySchema BaseSchema = RawSchema.FinishSchema(IConnectInstance.Schema);
            SchemaProperties.SourceEmail = BaseSchema.AddDataProperty(typeof(string), "SourceEmail");
		}

		internal static EntitySchema RawSchema {
			get;
			private set;
		}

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

		static EmailInInstance() {
			InitializeSchema();
		}
	}
}
