/*
 * Models a role as ten Boolean flags, all false on construction, each held in a protected field
 * and exposed through a property. Reads return the field directly, while a changing write is
 * handed to the matching SchemaDataProperty in the nested SchemaProperties class. Those
 * descriptors are created only when Schema is read while the schema is still partial; the static
 * constructor only creates the bare EntitySchema with the CreateEntity factory. Within this class,
 * Schema, VirtualSchema or StaticSchema must therefore be read before any setter changes a value,
 * since that is the only place the descriptor it calls is assigned.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class Role : BaseEntity
    {
        /// <summary>
        /// Backing fields are hidden from debugger views, so inspect the public properties instead;
        /// being protected, they stay readable by subclasses.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean ActionOperator_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean ActionEditor_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean CredsEditor_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean LicEditor_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean RoleEditor_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean ScriptEditor_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean TagEditor_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean TargetEditor_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean ConnectEditor_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean SelectionEditor_PROP;
		
		/// <summary>
		/// Every flag is set to false, so a new role has none of them turned on.
		/// </summary>
		public Role()
		{
            ActionOperator_PROP = false;
            ActionEditor_PROP = false;
            CredsEditor_PROP = false;
            LicEditor_PROP = false;
            RoleEditor_PROP = false;
            ScriptEditor_PROP = false;
            TagEditor_PROP = false;
            TargetEditor_PROP = false;
            ConnectEditor_PROP = false;
            SelectionEditor_PROP = false;
		} 
        /// <summary>
        /// Factory passed to the EntitySchema constructor in InitializeSchema.
        /// </summary>
        internal static Role CreateEntity()
        {
			return new Role();
        }

        /// <summary>
        /// Hides the base SchemaProperties and adds one static descriptor per flag; descriptors
        /// declared on the base nested class stay reachable through this type by inheritance. Each
        /// field here is null until InitializeSchema(false) assigns it.
        /// </summary>
        public new class SchemaProperties : BaseEntity.SchemaProperties
        {
            public static SchemaDataProperty ActionOperator;
            public static SchemaDataProperty ActionEditor;
            public static SchemaDataProperty CredsEditor;
            public static SchemaDataProperty LicEditor;
            public static SchemaDataProperty RoleEditor;
            public static SchemaDataProperty ScriptEditor;
            public static SchemaDataProperty TagEditor;
            public static SchemaDataProperty TargetEditor;
            public static SchemaDataProperty ConnectEditor;
            public static SchemaDataProperty SelectionEditor;

        }

        public Boolean ActionOperator
        {
            get{ return ActionOperator_PROP; }
            set
		    { 
                // Writing the value already held returns before SetData, so no descriptor call
                // happens. The setter does not assign ActionOperator_PROP itself, and the other
                // nine setters follow the same pattern.
                if (ActionOperator_PROP == value) return;
                SchemaProperties.ActionOperator.SetData(this, value);
		    }

        }

        public Boolean ActionEditor
        {
            get{ return ActionEditor_PROP; }
            set
		    { 
                if (ActionEditor_PROP == value) return;
                SchemaProperties.ActionEditor.SetData(this, value);
		    }

        }

        public Boolean CredsEditor
        {
            get{ return CredsEditor_PROP; }
            set
		    { 
                if (CredsEditor_PROP == value) return;
                SchemaProperties.CredsEditor.SetData(this, value);
		    }

        }

        public Boolean LicEditor
        {
            get{ return LicEditor_PROP; }
            set
		    { 
                if (LicEditor_PROP == value) return;
                SchemaProperties.LicEditor.SetData(this, value);
		    }

        }

        public Boolean RoleEditor
        {
            get{ return RoleEditor_PROP; }
            set
		    { 
                if (RoleEditor_PROP == value) return;
                SchemaProperties.RoleEditor.SetData(this, value);
		    }

        }

        public Boolean ScriptEditor
        {
            get{ return ScriptEditor_PROP; }
            set
		    { 
                if (ScriptEditor_PROP == value) return;
                SchemaProperties.ScriptEditor.SetData(this, value);
		    }

        }

        public Boolean TagEditor
        {
            get{ return TagEditor_PROP; }
            set
		    { 
                if (TagEditor_PROP == value) return;
                SchemaProperties.TagEditor.SetData(this, value);
		    }

        }

        public Boolean TargetEditor
        {
            get{ return TargetEditor_PROP; }
            set
		    { 
                if (TargetEditor_PROP == value) return;
                SchemaProperties.TargetEditor.SetData(this, value);
		    }

        }

        public Boolean ConnectEditor
        {
            get{ return ConnectEditor_PROP; }
            set
		    { 
                if (ConnectEditor_PROP == value) return;
                SchemaProperties.ConnectEditor.SetData(this, value);
		    }

        }

        public Boolean SelectionEditor
        {
            get{ return SelectionEditor_PROP; }
            set
		    { 
                if (SelectionEditor_PROP == value) return;
                SchemaProperties.SelectionEditor.SetData(this, value);
		    }

        }

        /// <summary>
        /// Runs once per type before first use and only creates RawSchema, because the partial
        /// argument defaults to true.
        /// </summary>
        static Role() {
			InitializeSchema();
		}
        /// <summary>
        /// With partial true only the schema object is created. With partial false and a schema
        /// that still reports Partial, the schema is finished and the ten descriptors are added in
        /// declaration order.
        /// </summary>
        private static void InitializeSchema(Boolean partial = true)
        {
			if (RawSchema == null) 
				RawSchema = new EntitySchema(typeof(Role), CreateEntity, "role" ,"Role");

			if (!partial && RawSchema.Partial)
			{
                // FinishSchema receives the base class's schema, and the schema it returns is the
                // one the descriptors are added to.
                EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);
                SchemaProperties.ActionOperator = schema.AddDataProperty(typeof(Boolean), "ActionOperator");
SchemaProperties.ActionEditor = schema.AddDataProperty(typeof(Boolean), "ActionEditor");
SchemaProperties.CredsEditor = schema.AddDataProperty(typeof(Boolean), "CredsEditor");
SchemaProperties.LicEditor = schema.AddDataProperty(typeof(Boolean), "LicEditor");
SchemaProperties.RoleEditor = schema.AddDataProperty(typeof(Boolean), "RoleEditor");
SchemaProperties.ScriptEditor = schema.AddDataProperty(typeof(Boolean), "ScriptEditor");
SchemaProperties.TagEditor = schema.AddDataProperty(typeof(Boolean), "TagEditor");
SchemaProperties.TargetEditor = schema.AddDataProperty(typeof(Boolean), "TargetEditor");
SchemaProperties.ConnectEditor = schema.AddDataProperty(typeof(Boolean), "ConnectEditor");
SchemaProperties.SelectionEditor = schema.AddDataProperty(typeof(Boolean), "SelectionEditor");

			}        
        }

        internal static EntitySchema RawSchema { get; private set; }

        // Schema Table Info Accessor
        public static new EntitySchema Schema
		{
			get
			{ 
				// Passing false is what completes the schema, so this getter, not the static
				// constructor, makes the setters usable.
				InitializeSchema(false);
				return RawSchema; 
			}
        }

        /// <summary>
        /// Lets code holding a BaseEntity reference reach this type's schema, because the static
        /// Schema only hides the base member and is not chosen by runtime type.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } } 

        /// <summary>
        /// Gives instance access to the same schema without virtual dispatch.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return Schema; } } 

    }
}
