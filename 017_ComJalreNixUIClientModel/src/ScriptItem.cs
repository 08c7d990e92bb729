using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using Com.JalreNix.Util.Entities;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel {
	#region Entities

	#region ScriptItem
	// generated, do not edit
	
	 public class ScriptItem : BaseOwnedEntity
	 {
		public ScriptItem() {}
		
		/// <summary>
		/// This method should be called from the static constructor of derived classes.
		/// The "partial" parameter controls, if the schema is only initialized or also completed.
		/// </summary>
		private static void InitializeSchema(bool partial = true)
		{
			// Raw = without inherited properties.
			if (RawSchema == null)
			{
				RawSchema = new EntitySchema(typeof(ScriptItem), null, "scriptitem","ScriptItem");
				
			}
			
			// The schema is completed on accessing the Schema property.
			if (!partial && RawSchema.Partial) 
			{
				RawSchema.FinishSchema(BaseOwnedEntity.Schema);
			}
		}

		static ScriptItem()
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
		public class SchemaProperties : BaseOwnedEntity.SchemaProperties 
		{
		}

		#endregion

	}

	#endregion

	#endregion

}
