/*
 * Models a claim with type, value, name and domain strings, a ClaimScope, a Disabled flag and a
 * long MyRoleAssignment_ID. Changing writes to every property except MyRoleAssignment_ID are
 * passed to descriptors in SchemaProperties. Those descriptors are assigned only when Schema is
 * read while the schema is still partial. The virtual setter of MyRoleAssignment_ID stores its
 * value directly.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class RoleClaim : BaseEntity
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ClaimType_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ClaimValue_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ClaimName_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Domain_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ClaimScope Scope_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean Disabled_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyRoleAssignment_ID_PROP;
		
		public RoleClaim()
		{
            // Strings start as "" rather than null, Disabled starts false, and MyRoleAssignment_ID
            // stays 0 until a caller sets it.
            ClaimType_PROP = "";
            ClaimValue_PROP = "";
            ClaimName_PROP = "";
            Domain_PROP = "";
            Scope_PROP = ClaimScope.ClaimsBased;
            Disabled_PROP = false;
            MyRoleAssignment_ID_PROP = 0;
		} 
        internal static RoleClaim CreateEntity()
        {
			return new RoleClaim();
        }

        /// <summary>
        /// Each descriptor here is null until InitializeSchema(false) assigns it, so Schema must be
        /// read before a setter changes a value.
        /// </summary>
        public new class SchemaProperties : BaseEntity.SchemaProperties
        {
            public static SchemaDataProperty ClaimType;
            public static SchemaDataProperty ClaimValue;
            public static SchemaDataProperty ClaimName;
            public static SchemaDataProperty Domain;
            public static SchemaDataProperty Scope;
            public static SchemaDataProperty Disabled;
            public static SchemaDataProperty MyRoleAssignment_ID;

        }

        public string ClaimType
        {
            get{ return ClaimType_PROP; }
            set
		    { 
                // An equal value returns before SetData. On a change the descriptor is left to
                // store the value, and this setter never writes ClaimType_PROP itself; the
                // Disabled, Scope and other string setters work the same way.
                if (ClaimType_PROP == value) return;
                SchemaProperties.ClaimType.SetData(this, value);
		    }

        }

        public string ClaimValue
        {
            get{ return ClaimValue_PROP; }
            set
		    { 
                if (ClaimValue_PROP == value) return;
                SchemaProperties.ClaimValue.SetData(this, value);
		    }

        }

        public string ClaimName
        {
            get{ return ClaimName_PROP; }
            set
		    { 
                if (ClaimName_PROP == value) return;
                SchemaProperties.ClaimName.SetData(this, value);
		    }

        }

        public string Domain
        {
            get{ return Domain_PROP; }
            set
		    { 
                if (Domain_PROP == value) return;
                SchemaProperties.Domain.SetData(this, value);
		    }

        }

        public ClaimScope Scope
        {
            get{ return Scope_PROP; }
            set
		    { 
                if (Scope_PROP == value) return;
                SchemaProperties.Scope.SetData(this, value);
		    }

        }

        public Boolean Disabled
        {
            get{ return Disabled_PROP; }
            set
		    { 
                if (Disabled_PROP == value) return;
                SchemaProperties.Disabled.SetData(this, value);
		    }

        }

        /// <summary>
        /// This virtual setter assigns MyRoleAssignment_ID_PROP directly without calling its
        /// descriptor, even though MyRoleAssignment_ID is registered in the schema.
        /// </summary>
        public virtual long MyRoleAssignment_ID{
		   get { 
			    return MyRoleAssignment_ID_PROP;
		   }
		   set {
				if (MyRoleAssignment_ID_PROP == value) return;
				MyRoleAssignment_ID_PROP = value;
		   }
        }

        /// <summary>
        /// Runs once per type and only creates RawSchema, because partial defaults to true.
        /// </summary>
        static RoleClaim() {
			InitializeSchema();
		}
        /// <summary>
        /// Descriptors are added only for a call with partial false while the schema still reports
        /// Partial, after FinishSchema receives BaseEntity.Schema.
        /// </summary>
        private static void InitializeSchema(Boolean partial = true)
        {
			if (RawSchema == null) 
				RawSchema = new EntitySchema(typeof(RoleClaim), CreateEntity, "roleclaim" ,"RoleClaim");

			if (!partial && RawSchema.Partial)
			{
                EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);
                SchemaProperties.ClaimType = schema.AddDataProperty(typeof(string), "ClaimType");
SchemaProperties.ClaimValue = schema.AddDataProperty(typeof(string), "ClaimValue");
SchemaProperties.ClaimName = schema.AddDataProperty(typeof(string), "ClaimName");
SchemaProperties.Domain = schema.AddDataProperty(typeof(string), "Domain");
// Scope holds a ClaimScope but is registered with typeof(int).
SchemaProperties.Scope = schema.AddDataProperty(typeof(int), "Scope");
SchemaProperties.Disabled = schema.AddDataProperty(typeof(Boolean), "Disabled");
SchemaProperties.MyRoleAssignment_ID = schema.AddDataProperty(typeof(long), "MyRoleAssignment_ID");

			}        
        }

        internal static EntitySchema RawSchema { get; private set; }

        // Schema Table Info Accessor
        public static new EntitySchema Schema
		{
			get
			{ 
				// Passing false completes the schema, so this getter makes the setters usable.
				InitializeSchema(false);
				return RawSchema; 
			}
        }

        /// <summary>
        /// Routes calls through a BaseEntity reference to this type's schema, since the static
        /// Schema only hides the base member.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } } 

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return Schema; } } 

    }
}
