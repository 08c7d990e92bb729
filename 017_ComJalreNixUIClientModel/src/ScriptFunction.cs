/*
 * Defines an entity derived from ScriptRef with two data values, a parent string and a parent
 * script id, whose setters pass changes to schema properties instead of writing the backing
 * fields. The schema is built in two stages: the static constructor creates a partial schema, and
 * the first read of Schema finishes it on top of ScriptRef's schema and registers both properties.
 * The setters rely on that second stage, because the property objects are assigned only there.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class ScriptFunction : ScriptRef
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_ParentFQ_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long ParentScript_ID_PROP;
		
		public ScriptFunction()
		{
            // Starts with an empty string and zero rather than null.
            RT_ParentFQ_PROP = "";
            ParentScript_ID_PROP = 0;
		} 
        internal static ScriptFunction CreateEntity()
        {
			return new ScriptFunction();
        }

        public new class SchemaProperties : ScriptRef.SchemaProperties
        {
            public static SchemaDataProperty RT_ParentFQ;
            public static SchemaDataProperty ParentScript_ID;

        }

        public string RT_ParentFQ
        {
            get{ return RT_ParentFQ_PROP; }
            set
		    { 
                // An equal value returns early, so SetData is never called for an unchanged
                // assignment.
                if (RT_ParentFQ_PROP == value) return;
                SchemaProperties.RT_ParentFQ.SetData(this, value);
		    }

        }

        /// <summary>
        /// The change is reported through the schema.
        /// </summary>
        public virtual long ParentScript_ID{
		   get { 
			    return ParentScript_ID_PROP;
		   }
		   set {
				if (ParentScript_ID_PROP == value) return;
				SchemaProperties.ParentScript_ID.SetData(this, value);
		   }
        }

        static ScriptFunction() {
			InitializeSchema();
		}
        /// <summary>
        /// Partial defaults to true, so the static constructor only creates RawSchema, while
        /// finishing runs only when false is passed and RawSchema.Partial is set.
        /// </summary>
        private static void InitializeSchema(Boolean partial = true)
        {
			if (RawSchema == null) 
				RawSchema = new EntitySchema(typeof(ScriptFunction), CreateEntity, "scriptfunction" ,"ScriptFunction");

			if (!partial && RawSchema.Partial)
			{
                EntitySchema schema = RawSchema.FinishSchema(ScriptRef.Schema);
                SchemaProperties.RT_ParentFQ = schema.AddDataProperty(typeof(string), "RT_ParentFQ");
SchemaProperties.ParentScript_ID = schema.AddDataProperty(typeof(long), "ParentScript_ID");

			}        
        }

        internal static EntitySchema RawSchema { get; private set; }

        // Schema Table Info Accessor
        public static new EntitySchema Schema
		{
			get
			{ 
				// Every read asks for the full build, and InitializeSchema skips the work once the
				// schema is no longer partial.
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
