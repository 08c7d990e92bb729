using System;
using System.Diagnostics;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData
{
	/// <summary>
	/// Entity holding one text value in Data, empty by default.
	/// </summary>
	public class RawData : BaseEntity
	{
		#region Schema Management

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected String Data_PROP;



		#endregion
		#region ctor...

		public RawData()
		{
			Data_PROP = "";


		}

		internal static RawData CreateEntity()
		{
			return new RawData();
		}
		#endregion

// ----------------PROPERTIES----------------

		public virtual String Data 
		{
			get 
			{ 
				return Data_PROP;
				
			} 
			set 
			{ 
				// Equal values return early, so SetData runs only on a real change.
				if (Data_PROP == value)
				    return;

				SchemaProperties.Data.SetData(this, value);
				
			} 
		}


// ------------------- schema -------------------

		/// <summary>
		/// internal use only!
		/// </summary>
		internal new static EntitySchema RawSchema { get; private set; }

		/// <summary>
		/// Guaranteed to be responsible for scheme for this class only - questionable, but necessary for a few places.
		/// </summary>
		public new static EntitySchema Schema
		{
			get
			{
				InitializeSchema(false);
				return RawSchema;
			}
		}

		// partial ensures that only the last calling class initializes its own schema
		private static void InitializeSchema(bool partial = true)
		{
			if (RawSchema == null)
			{
				RawSchema = new EntitySchema(typeof(RawData), CreateEntity, "rawdata", "RawData");
			}

			// Data is registered once, when the schema is finished from BaseEntity's schema on the
			// first non-partial call.
			if (!partial && RawSchema.Partial)
			{
				EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);

				SchemaProperties.Data = schema.AddDataProperty(typeof(String) , "Data");
			}
		}

		public class SchemaProperties : BaseEntity.SchemaProperties
		{
			public static SchemaDataProperty Data;
		}

		// explicit static ctor required to make sure anything is initialized, within the partial schenario
		static RawData()
		{
			// The static constructor only makes the partial schema; the Schema getter completes
			// it.
			InitializeSchema();
		}


		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema => Schema;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public EntitySchema StaticSchema => Schema;
	}
}
