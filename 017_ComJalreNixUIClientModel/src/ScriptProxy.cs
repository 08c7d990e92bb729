using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using Com.JalreNix.Util.Entities;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel {
	#region Entities

	#region ScriptProxy
	// generated, do not edit
	
	 public class ScriptProxy : Proxy
	 {
	 
	 	#region Properties
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string IDLIST_Tags_PROP = "";
			
			public string IDLIST_Tags 
			{
				get { return IDLIST_Tags_PROP; }
				set
				{
					if (IDLIST_Tags_PROP == value) return;
					SchemaProperties.IDLIST_Tags.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected bool Locked_PROP = false;
			
			public bool Locked 
			{
				get { return Locked_PROP; }
				set
				{
					if (Locked_PROP == value) return;
					SchemaProperties.Locked.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string LockOwner_PROP = "";
			
			public string LockOwner 
			{
				get { return LockOwner_PROP; }
				set
				{
					if (LockOwner_PROP == value) return;
					SchemaProperties.LockOwner.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string Owner_PROP = "";
			
			public string Owner 
			{
				get { return Owner_PROP; }
				set
				{
					if (Owner_PROP == value) return;
					SchemaProperties.Owner.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected DateTime LastEdited_PROP = new DateTime();
			
			public DateTime LastEdited 
			{
				get { return LastEdited_PROP; }
				set
				{
					if (LastEdited_PROP == value) return;
					SchemaProperties.LastEdited.SetData(this, value);
				}
			}
	 
	 
		#endregion
		
		#region constructors
		
		public ScriptProxy() {}
		
		#endregion
		
		#region create entity
		
		internal static ScriptProxy CreateEntity() 
		{
			return new ScriptProxy();
		}
		
		#endregion

		/// <summary>
		/// This method should be called from the static constructor of derived classes.
		/// The "partial" parameter controls, if the schema is only initialized or also completed.
		/// </summary>
		private static void InitializeSchema(bool partial = true)
		{
			// Raw = without inherited properties.
			if (RawSchema == null)
			{
				RawSchema = new EntitySchema(typeof(ScriptProxy), CreateEntity, "scriptproxy","ScriptProxy");
				

			}
			
			// The schema is completed on accessing the Schema property.
			if (!partial && RawSchema.Partial) 
			{
				var schema = RawSchema.FinishSchema(Proxy.Schema);

				SchemaProperties.IDLIST_Tags = schema.AddDataProperty(typeof(string), "IDLIST_Tags");
				SchemaProperties.Locked = schema.AddDataProperty(typeof(bool), "Locked");
				SchemaProperties.LockOwner = schema.AddDataProperty(typeof(string), "LockOwner");
				SchemaProperties.Owner = schema.AddDataProperty(typeof(string), "Owner");
				SchemaProperties.LastEdited = schema.AddDataProperty(typeof(DateTime), "LastEdited");
			}
		}

		static ScriptProxy()
		{
			InitializeSchema();
		}

		#region Schema access

		/// <summary>
		/// Contains only the properties of this class without the inherited properties.
		/// </summary>
		internal new static EntitySchema RawSchema { get; private set; }

		/// <summary>
		/// The completed schema of this class in the context of the inheritance hierarchy.
		/// </summary>
		public new static EntitySchema Schema
		{
			get
			{
				InitializeSchema(false); // Volatile instances can still finish their schema
				return RawSchema;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema { get { return Schema; } }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public new EntitySchema StaticSchema { get { return Schema; } }

		#endregion

		#region SchemaProperties

		/// <summary>
		/// The schema propertes of the schema defined in this class.
		/// </summary>
		public class SchemaProperties : Proxy.SchemaProperties 
		{
			public new static SchemaDataProperty IDLIST_Tags;
			public new static SchemaDataProperty Locked;
			public new static SchemaDataProperty LockOwner;
			public new static SchemaDataProperty Owner;
			public new static SchemaDataProperty LastEdited;

		}

		#endregion

	}

	#endregion

	#endregion
}
