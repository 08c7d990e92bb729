/*
 * Declares four entity classes, each described by its own EntitySchema that is built in two
 * stages. The static constructor only creates a partial RawSchema. The first read of Schema,
 * directly or through VirtualSchema or StaticSchema, finishes it against the parent class's Schema
 * and stores the returned SchemaDataProperty handles in the nested SchemaProperties class. Getters
 * read protected backing fields, while setters skip unchanged values and otherwise pass the new
 * value to SchemaDataProperty.SetData instead of writing the field. The handles are assigned only
 * during finishing, so Schema must have been read before any setter that uses them runs.
 */
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
	/// <summary>
	/// Declares no data properties of its own, so finishing its schema only links it to
	/// TargetItem.Schema and registers nothing.
	/// </summary>
	public class TargetServices : TargetItem
	{
		public TargetServices()
			: base()
		{ }

		/// <summary>
		/// With isPartial true only the schema object is created. With false, FinishSchema runs
		/// only while RawSchema.Partial is true. Its return value is discarded here because there
		/// are no properties to add.
		/// </summary>
		private static void InitializeSchema(bool isPartial = true)
		{
			if (RawSchema == null)
				RawSchema = new EntitySchema(typeof(TargetServices), null, "targetservices", "TargetServices");
			if (!isPartial && RawSchema.Partial)
				RawSchema.FinishSchema(TargetItem.Schema);
		}

		/// <summary>
		/// The type initializer runs once per type and calls InitializeSchema(true), which only
		/// creates the partial schema; finishing is deferred to the Schema getter.
		/// </summary>
		static TargetServices()
		{
			InitializeSchema(true);
		}

		internal static EntitySchema RawSchema { get; private set; }

		/// <summary>
		/// Hides the inherited static Schema. Every read calls InitializeSchema(false), which does
		/// more than the null and Partial checks only while RawSchema.Partial is true.
		/// </summary>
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
		/// Hidden with new so that the nested name SchemaProperties resolves to this class; this
		/// one adds no handles.
		/// </summary>
		public new class SchemaProperties : TargetItem.SchemaProperties
		{
			public SchemaProperties()
			{ }
		}
	}

	/// <summary>
	/// Entity holding a name and two long identifiers, which start as an empty string and 0.
	/// </summary>
	public class TargetVariable : BaseEntity
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string VarName_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected long MyTarget_ID_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected long MyValue_ID_PROP;

		/// <summary>
		/// Defaults are written straight to the backing fields, so construction never goes through
		/// SetData and works before the schema is finished.
		/// </summary>
		public TargetVariable()
		{
			VarName_PROP = "";
			MyTarget_ID_PROP = 0L;
			MyValue_ID_PROP = 0L;
		}

		public string VarName
		{
			get
			{
				return VarName_PROP;
			}
			set
			{
				// An equal value returns early; for example, assigning "a" when the field already
				// holds "a" never reaches SetData. null differs from the default empty string, so
				// it does go through.
				if (VarName_PROP == value)
					return;
				// The backing field is not assigned here; SetData is the only path that changes
				// it. SchemaProperties.VarName is null until Schema has been read.
				SchemaProperties.VarName.SetData(this, value);
			}
		}

		/// <summary>
		/// Like VarName, the ID setters go through SetData rather than assigning the backing field
		/// directly.
		/// </summary>
		public virtual long MyTarget_ID
		{
			get
			{
				return MyTarget_ID_PROP;
			}
			set
			{
				if (MyTarget_ID_PROP == value)
					return;
				SchemaProperties.MyTarget_ID.SetData(this, value);
			}
		}

		public virtual long MyValue_ID
		{
			get
			{
				return MyValue_ID_PROP;
			}
			set
			{
				if (MyValue_ID_PROP == value)
					return;
				SchemaProperties.MyValue_ID.SetData(this, value);
			}
		}

		// Static Schema Definition Part
		private static void InitializeSchema(bool isPartial = true)
		{
			if (RawSchema == null)
				RawSchema = new EntitySchema(typeof(TargetVariable), null, "targetvariable", "TargetVariable");
			if (!isPartial && RawSchema.Partial)
			{
				// Handles come from the schema returned by FinishSchema, which is called with
				// BaseEntity.Schema as the parent.
				EntitySchema finished = RawSchema.FinishSchema(BaseEntity.Schema);
				SchemaProperties.VarName = finished.AddDataProperty(typeof(string), "VarName");
				SchemaProperties.MyTarget_ID = finished.AddDataProperty(typeof(long), "MyTarget_ID");
				SchemaProperties.MyValue_ID = finished.AddDataProperty(typeof(long), "MyValue_ID");
			}
		}

		static TargetVariable()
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

		public new class SchemaProperties : BaseEntity.SchemaProperties
		{
			/// <summary>
			/// These handles are assigned by InitializeSchema(false) and stay null until then.
			/// </summary>
			public static SchemaDataProperty VarName;
			public static SchemaDataProperty MyTarget_ID;
			public static SchemaDataProperty MyValue_ID;

			public SchemaProperties()
			{ }
		}
	}

	/// <summary>
	/// Entity with twelve schema-registered properties: ten strings and flags that default to empty
	/// or false, plus StoreMode, which defaults to PwdSource.CredMan.
	/// </summary>
	public class UserCredentials : BaseOwnedEntity
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string Username_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string Domain_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string CredManKey_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected PwdSource StoreMode_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string RT_Password_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string RT_Domain_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string IDLIST_Tags_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string RT_LIST_TagNames_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string Owner_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool RT_RefMissing_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string RT_RefErrorMsg_PROP;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected bool NoExport_PROP;

		public UserCredentials()
		{
			Username_PROP = "";
			Domain_PROP = "";
			CredManKey_PROP = "";
			// This is the only default that is neither an empty string nor false.
			StoreMode_PROP = PwdSource.CredMan;
			RT_Password_PROP = "";
			RT_Domain_PROP = "";
			IDLIST_Tags_PROP = "";
			RT_LIST_TagNames_PROP = "";
			Owner_PROP = "";
			RT_RefMissing_PROP = false;
			RT_RefErrorMsg_PROP = "";
			NoExport_PROP = false;
		}

		// Static Schema Definition Part
		internal static UserCredentials CreateEntity()
		{
			return new UserCredentials();
		}

		public string Username
		{
			get
			{
				return Username_PROP;
			}
			set
			{
				if (Username_PROP == value)
					return;
				SchemaProperties.Username.SetData(this, value);
			}
		}

		public string Domain
		{
			get
			{
				return Domain_PROP;
			}
			set
			{
				if (Domain_PROP == value)
					return;
				SchemaProperties.Domain.SetData(this, value);
			}
		}

		public string CredManKey
		{
			get
			{
				return CredManKey_PROP;
			}
			set
			{
				if (CredManKey_PROP == value)
					return;
				SchemaProperties.CredManKey.SetData(this, value);
			}
		}

		public PwdSource StoreMode
		{
			get
			{
				return StoreMode_PROP;
			}
			set
			{
				if (StoreMode_PROP == value)
					return;
				// The enum value is passed to SetData as it is, even though the schema registers
				// StoreMode with typeof(int).
				SchemaProperties.StoreMode.SetData(this, value);
			}
		}

		public string RT_Password
		{
			get
			{
				return RT_Password_PROP;
			}
			set
			{
				if (RT_Password_PROP == value)
					return;
				SchemaProperties.RT_Password.SetData(this, value);
			}
		}

		public string RT_Domain
		{
			get
			{
				return RT_Domain_PROP;
			}
			set
			{
				if (RT_Domain_PROP == value)
					return;
				SchemaProperties.RT_Domain.SetData(this, value);
			}
		}

		public string IDLIST_Tags
		{
			get
			{
				return IDLIST_Tags_PROP;
			}
			set
			{
				if (IDLIST_Tags_PROP == value)
					return;
				SchemaProperties.IDLIST_Tags.SetData(this, value);
			}
		}

		public string RT_LIST_TagNames
		{
			get
			{
				return RT_LIST_TagNames_PROP;
			}
			set
			{
				if (RT_LIST_TagNames_PROP == value)
					return;
				SchemaProperties.RT_LIST_TagNames.SetData(this, value);
			}
		}

		public string Owner
		{
			get
			{
				return Owner_PROP;
			}
			set
			{
				if (Owner_PROP == value)
					return;
				SchemaProperties.Owner.SetData(this, value);
			}
		}

		public bool RT_RefMissing
		{
			get
			{
				return RT_RefMissing_PROP;
			}
			set
			{
				if (RT_RefMissing_PROP == value)
					return;
				SchemaProperties.RT_RefMissing.SetData(this, value);
			}
		}

		public string RT_RefErrorMsg
		{
			get
			{
				return RT_RefErrorMsg_PROP;
			}
			set
			{
				if (RT_RefErrorMsg_PROP == value)
					return;
				SchemaProperties.RT_RefErrorMsg.SetData(this, value);
			}
		}

		public bool NoExport
		{
			get
			{
				return NoExport_PROP;
			}
			set
			{
				if (NoExport_PROP == value)
					return;
				SchemaProperties.NoExport.SetData(this, value);
			}
		}

		private static void InitializeSchema(bool isPartial = true)
		{
			if (RawSchema == null)
				RawSchema = new EntitySchema(typeof(UserCredentials), CreateEntity, "usercredentials", "UserCredentials");
			if (!isPartial && RawSchema.Partial)
			{
				// All twelve handles are taken from the schema that FinishSchema returns after it
				// is linked to BaseOwnedEntity.Schema. A new property needs a backing field, a
				// default, a property, a handle field and a registration line here.
				EntitySchema finished = RawSchema.FinishSchema(BaseOwnedEntity.Schema);
				SchemaProperties.Username = finished.AddDataProperty(typeof(string), "Username");
				SchemaProperties.Domain = finished.AddDataProperty(typeof(string), "Domain");
				SchemaProperties.CredManKey = finished.AddDataProperty(typeof(string), "CredManKey");
				// Registered as int rather than PwdSource, so the schema describes this property
				// by an integer type while the public property stays typed as the enum.
				SchemaProperties.StoreMode = finished.AddDataProperty(typeof(int), "StoreMode");
				SchemaProperties.RT_Password = finished.AddDataProperty(typeof(string), "RT_Password");
				SchemaProperties.RT_Domain = finished.AddDataProperty(typeof(string), "RT_Domain");
				SchemaProperties.IDLIST_Tags = finished.AddDataProperty(typeof(string), "IDLIST_Tags");
				SchemaProperties.RT_LIST_TagNames = finished.AddDataProperty(typeof(string), "RT_LIST_TagNames");
				SchemaProperties.Owner = finished.AddDataProperty(typeof(string), "Owner");
				SchemaProperties.RT_RefMissing = finished.AddDataProperty(typeof(bool), "RT_RefMissing");
				SchemaProperties.RT_RefErrorMsg = finished.AddDataProperty(typeof(string), "RT_RefErrorMsg");
				SchemaProperties.NoExport = finished.AddDataProperty(typeof(bool), "NoExport");
			}
		}

		/// <summary>
		/// As in the other classes, only the partial schema is created at type load; the twelve
		/// handles stay null until Schema is read.
		/// </summary>
		static UserCredentials()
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
		/// Holds the property handles that the setters above use. Each field is null until
		/// InitializeSchema(false) finishes the schema.
		/// </summary>
		public new class SchemaProperties : BaseOwnedEntity.SchemaProperties
		{
			public static SchemaDataProperty Username;
			public static SchemaDataProperty Domain;
			public static SchemaDataProperty CredManKey;
			public static SchemaDataProperty StoreMode;
			public static SchemaDataProperty RT_Password;
			public static SchemaDataProperty RT_Domain;
			public static SchemaDataProperty IDLIST_Tags;
			public static SchemaDataProperty RT_LIST_TagNames;
			public static SchemaDataProperty Owner;
			public static SchemaDataProperty RT_RefMissing;
			public static SchemaDataProperty RT_RefErrorMsg;
			public static SchemaDataProperty NoExport;

			public SchemaProperties()
			{ }
		}
	}

	/// <summary>
	/// Entity with a single string property, UILanguage, which starts empty.
	/// </summary>
	public class UserSettings : BaseEntity
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		protected string UILanguage_PROP;

		public UserSettings()
		{
			UILanguage_PROP = "";
		}

		// Static Schema Definition Part
		internal static UserSettings CreateEntity()
		{
			// Passed to the EntitySchema constructor as this class's factory.
			return new UserSettings();
		}

		public string UILanguage
		{
			get
			{
				return UILanguage_PROP;
			}
			set
			{
				// An unchanged value returns early; any other value, including null, goes through
				// SetData.
				if (UILanguage_PROP == value)
					return;
				SchemaProperties.UILanguage.SetData(this, value);
			}
		}

		private static void InitializeSchema(bool isPartial = true)
		{
			if (RawSchema == null)
				RawSchema = new EntitySchema(typeof(UserSettings), CreateEntity, "usersettings", "UserSettings");
			if (!isPartial && RawSchema.Partial)
				SchemaProperties.UILanguage = RawSchema.FinishSchema(BaseEntity.Schema).AddDataProperty(typeof(string), "UILanguage");
		}

		static UserSettings()
		{
			InitializeSchema(true);
		}

		internal static EntitySchema RawSchema { get; private set; }

		public new static EntitySchema Schema
		{
			get
			{
				// Reading Schema is what assigns SchemaProperties.UILanguage, so it must happen
				// before the UILanguage setter is used.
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

		public new class SchemaProperties : BaseEntity.SchemaProperties
		{
			/// <summary>
			/// null until InitializeSchema(false) runs while RawSchema.Partial is true.
			/// </summary>
			public static SchemaDataProperty UILanguage;

			public SchemaProperties()
			{ }
		}
	}
}
