/*
 * Defines an entity with one string property, Data, and builds its schema in two steps. The static
 * constructor registers the type with its factory, and the first read of Schema finishes the
 * schema and adds the Data descriptor that the setter then relies on.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class RawData : BaseEntity
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Data_PROP;
		
		public RawData()
		{
            // Data starts as an empty string, not null, so a new instance compares equal to "".
            Data_PROP = "";
		} 
        internal static RawData CreateEntity()
        {
			return new RawData();
        }

        public new class SchemaProperties : BaseEntity.SchemaProperties
        {
            public static SchemaDataProperty Data;

        }

        public string Data
        {
            get{ return Data_PROP; }
            set
		    { 
                // Assigning the value already held returns before SetData, so the descriptor is
                // reached only for a real change. The setter never writes Data_PROP itself and
                // leaves that to the descriptor.
                if (Data_PROP == value) return;
                SchemaProperties.Data.SetData(this, value);
		    }

        }

        static RawData() {
			InitializeSchema();
		}
        private static void InitializeSchema(Boolean partial = true)
        {
			if (RawSchema == null) 
				RawSchema = new EntitySchema(typeof(RawData), CreateEntity, "rawdata" ,"RawData");

			if (!partial && RawSchema.Partial)
			{
                SchemaProperties.Data = RawSchema.FinishSchema(BaseEntity.Schema)
                .AddDataProperty(typeof(string), "Data");

			}        
        }

        internal static EntitySchema RawSchema { get; private set; }

        // Schema Table Info Accessor
        public static new EntitySchema Schema
		{
			get
			{ 
				InitializeSchema(false);
				return RawSchema; 
			}
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } } 

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return Schema; } } 

    }
}
