/*
 * Models an assignment record carrying string claim fields, a ClaimScope, a TileColors value and a
 * long Role_ID, each backed by a protected field. Most setters skip unchanged values and pass
 * changes to a SchemaDataProperty from the nested SchemaProperties class. Those descriptor fields
 * are assigned only when Schema is read while the schema is still partial. Role_ID is different:
 * its virtual setter writes the field directly, even though it is also registered in the schema.
 * The static constructor only creates the bare EntitySchema, so a schema property must be read
 * before any other setter changes a value.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class RoleAssignment : BaseEntity
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ClaimType_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ClaimValue_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ClaimType2_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ClaimValue2_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_ActionIDs_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ClaimName_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Domain_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string HomeFolder_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ClaimScope Scope_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected TileColors TeamColor_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long Role_ID_PROP;
		
		/// <summary>
		/// No string field starts null, so a new instance reports "" for every text property, and
		/// Role_ID starts at 0.
		/// </summary>
		public RoleAssignment()
		{
            ClaimType_PROP = "";
            ClaimValue_PROP = "";
            ClaimType2_PROP = "";
            ClaimValue2_PROP = "";
            RT_IDLIST_ActionIDs_PROP = "";
            ClaimName_PROP = "";
            Domain_PROP = "";
            HomeFolder_PROP = "";
            Scope_PROP = ClaimScope.ClaimsBased;
            TeamColor_PROP = TileColors.colChewbacca;
            Role_ID_PROP = 0;
		} 
        /// <summary>
        /// Factory passed to the EntitySchema constructor in InitializeSchema.
        /// </summary>
        internal static RoleAssignment CreateEntity()
        {
			return new RoleAssignment();
        }

        /// <summary>
        /// Holds one static descriptor per stored value, Role_ID included; each stays null until
        /// InitializeSchema(false) assigns it.
        /// </summary>
        public new class SchemaProperties : BaseEntity.SchemaProperties
        {
            public static SchemaDataProperty ClaimType;
            public static SchemaDataProperty ClaimValue;
            public static SchemaDataProperty ClaimType2;
            public static SchemaDataProperty ClaimValue2;
            public static SchemaDataProperty RT_IDLIST_ActionIDs;
            public static SchemaDataProperty ClaimName;
            public static SchemaDataProperty Domain;
            public static SchemaDataProperty HomeFolder;
            public static SchemaDataProperty Scope;
            public static SchemaDataProperty TeamColor;
            public static SchemaDataProperty Role_ID;

        }

        public string ClaimType
        {
            get{ return ClaimType_PROP; }
            set
		    { 
                // An unchanged value returns early. Otherwise SetData receives the entity and the
                // value, and the setter does not write ClaimType_PROP itself, as in every
                // descriptor-backed setter here.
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

        public string ClaimType2
        {
            get{ return ClaimType2_PROP; }
            set
		    { 
                if (ClaimType2_PROP == value) return;
                SchemaProperties.ClaimType2.SetData(this, value);
		    }

        }

        public string ClaimValue2
        {
            get{ return ClaimValue2_PROP; }
            set
		    { 
                if (ClaimValue2_PROP == value) return;
                SchemaProperties.ClaimValue2.SetData(this, value);
		    }

        }

        public string RT_IDLIST_ActionIDs
        {
            get{ return RT_IDLIST_ActionIDs_PROP; }
            set
		    { 
                if (RT_IDLIST_ActionIDs_PROP == value) return;
                SchemaProperties.RT_IDLIST_ActionIDs.SetData(this, value);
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

        public string HomeFolder
        {
            get{ return HomeFolder_PROP; }
            set
		    { 
                if (HomeFolder_PROP == value) return;
                SchemaProperties.HomeFolder.SetData(this, value);
		    }

        }

        public ClaimScope Scope
        {
            get{ return Scope_PROP; }
            set
		    { 
                // The comparison is on the enum value, but the schema lists Scope with type int
                // rather than ClaimScope.
                if (Scope_PROP == value) return;
                SchemaProperties.Scope.SetData(this, value);
		    }

        }

        public TileColors TeamColor
        {
            get{ return TeamColor_PROP; }
            set
		    { 
                if (TeamColor_PROP == value) return;
                SchemaProperties.TeamColor.SetData(this, value);
		    }

        }

        /// <summary>
        /// Unlike the other properties, this virtual setter writes Role_ID_PROP directly and never
        /// calls SchemaProperties.Role_ID.SetData. Changes made here therefore bypass the
        /// descriptor even though Role_ID is registered in the schema.
        /// </summary>
        public virtual long Role_ID{
		   get { 
			    return Role_ID_PROP;
		   }
		   set {
				if (Role_ID_PROP == value) return;
				Role_ID_PROP = value;
		   }
        }

        /// <summary>
        /// Runs once per type before first use and only creates RawSchema, because partial defaults
        /// to true.
        /// </summary>
        static RoleAssignment() {
			InitializeSchema();
		}
        /// <summary>
        /// The schema object is created once. Descriptors are added only on a call with partial
        /// false while the schema still reports Partial; the schema is first finished against
        /// BaseEntity.Schema.
        /// </summary>
        private static void InitializeSchema(Boolean partial = true)
        {
			if (RawSchema == null) 
				RawSchema = new EntitySchema(typeof(RoleAssignment), CreateEntity, "roleassignment" ,"RoleAssignment");

			if (!partial && RawSchema.Partial)
			{
                EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);
                SchemaProperties.ClaimType = schema.AddDataProperty(typeof(string), "ClaimType");
SchemaProperties.ClaimValue = schema.AddDataProperty(typeof(string), "ClaimValue");
SchemaProperties.ClaimType2 = schema.AddDataProperty(typeof(string), "ClaimType2");
SchemaProperties.ClaimValue2 = schema.AddDataProperty(typeof(string), "ClaimValue2");
SchemaProperties.RT_IDLIST_ActionIDs = schema.AddDataProperty(typeof(string), "RT_IDLIST_ActionIDs");
SchemaProperties.ClaimName = schema.AddDataProperty(typeof(string), "ClaimName");
SchemaProperties.Domain = schema.AddDataProperty(typeof(string), "Domain");
SchemaProperties.HomeFolder = schema.AddDataProperty(typeof(string), "HomeFolder");
// Scope and TeamColor are enum-typed properties but are registered with typeof(int), so the schema
// describes them by their integer type.
SchemaProperties.Scope = schema.AddDataProperty(typeof(int), "Scope");
SchemaProperties.TeamColor = schema.AddDataProperty(typeof(int), "TeamColor");
SchemaProperties.Role_ID = schema.AddDataProperty(typeof(long), "Role_ID");

			}        
        }

        internal static EntitySchema RawSchema { get; private set; }

        // Schema Table Info Accessor
        public static new EntitySchema Schema
		{
			get
			{ 
				// Passing false completes the schema, so reading this property is what makes the
				// descriptor-backed setters usable.
				InitializeSchema(false);
				return RawSchema; 
			}
        }

        /// <summary>
        /// Lets code holding a BaseEntity reference reach this type's schema, since the static
        /// Schema only hides the base member.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } } 

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return Schema; } } 

    }
}
