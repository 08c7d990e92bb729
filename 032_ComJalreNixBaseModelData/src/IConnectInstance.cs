/*
 * Models a connection instance that may be tied to one role assignment, kept as a numeric foreign
 * key and exposed both as that ID and as a resolved RoleAssignment. Reading MyRoleRestriction
 * navigates through the schema's navigation property, while writing it reduces the entity to its
 * ID and passes that to the ID setter. The schema is created in partial form when the class loads
 * and finished, along with RT_Source and MyRoleRestriction, on the first read of Schema.
 */
using Com.JalreNix.Util.Entities.Framework;
using System;
using System.Diagnostics;
namespace Com.JalreNix.Base.ModelData
{
    #region IConnectInstance
    public class IConnectInstance : IConnect
    {
        #region State

        /// <summary>
        /// Foreign key backing field; 0 stands for no role assignment, which is what
        /// SetMyRoleRestriction writes for null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyRoleRestriction_ID_PROP;
        #endregion State

        public IConnectInstance()
        {
            MyRoleRestriction_ID_PROP = 0L;
        }

        #region Constructor
        
        /// <summary>
        /// Factory handed to the EntitySchema constructor below so the schema can create instances
        /// of this type.
        /// </summary>
        internal static IConnectInstance CreateEntity()
        {
            return new IConnectInstance();
        }
        #endregion

        #region Navigation Properties
    
        public virtual RoleAssignment MyRoleRestriction
        {
            get
            {
                 return GetMyRoleRestriction();
            }
            set
            {  
                 SetMyRoleRestriction(value);
            }
        }
        #region Getter / Setter

        public virtual RoleAssignment GetMyRoleRestriction()
        {
            // Resolves the role through the navigation property bound to
            // MyRoleRestriction_ID_PROP, then passes it through the filter hook.
            RoleAssignment result = Navigate1<RoleAssignment>(RoleAssignment.Schema, SchemaProperties.MyRoleRestriction);
            
            result = FilterGetMyRoleRestriction(result);
            return result;   
        }
        
        /// <summary>
        /// Override point for subclasses to replace or drop the resolved role; this base version
        /// returns it unchanged.
        /// </summary>
        protected virtual RoleAssignment FilterGetMyRoleRestriction(RoleAssignment result)
        {
            return result;   
        }

        public virtual void SetMyRoleRestriction(RoleAssignment value)
        {
            MyRoleRestriction_ID = value == null ? 0 : value.ID;
        }
        #endregion Getter / Setter
        
        #endregion Navigation Properties
    
        #region Foreign Key Properties
        
        public virtual long MyRoleRestriction_ID
        {
            get { return MyRoleRestriction_ID_PROP; }
            set
            { 
                 // An unchanged ID returns early, so SetData only runs on a real change; the field
                 // itself is not assigned in this setter.
                 if (MyRoleRestriction_ID_PROP == value) return;
                 SchemaProperties.MyRoleRestriction.SetData(this, value);
            }       
        }
        #endregion Foreign Key Properties

        #region Schema

        // This static method is called when the class is loaded to initialize the schema and entitytype
        // partial since we call this from the constructor also
        private static void InitializeSchema(bool partial = true)
        {

            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(IConnectInstance), CreateEntity, "iconnectinstance", "IConnectInstance");
            }

            // Schema properties are registered only on a non-partial call while the schema still
            // reports Partial, so the SchemaProperties fields stay null until Schema has been read
            // once.
            if (partial == false && RawSchema.Partial == true)
            {
                EntitySchema schema = RawSchema.FinishSchema(IConnect.Schema);

                SchemaProperties.RT_Source = schema.AddDataProperty(typeof(String), "RT_Source");
                SchemaProperties.RT_Source.SetTag(DYNTAGS.VIRTUAL, true);
                SchemaProperties.RT_Source.SetTag(DYNTAGS.RUNTIME, true);
                SchemaProperties.RT_Source.SetTag(DYNTAGS.COMPUTED, true);
                // The navigation property is bound by name to the backing field
                // MyRoleRestriction_ID_PROP, linking it to the foreign key.
                SchemaProperties.MyRoleRestriction = schema.AddNavLProperty("MyRoleRestriction", RoleAssignment.RawSchema, "MyRoleRestriction_ID_PROP");
            }
        }

        static IConnectInstance()
        {
            InitializeSchema(true);
        }    

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get
            {
                return Schema;    
            }
        }

        internal static EntitySchema RawSchema {get; private set;}
        public static new EntitySchema Schema
        {
            get
            {
                // Each read completes the schema if it is still partial, so callers get a finished
                // schema built on IConnect's.
                InitializeSchema(false);
                return RawSchema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema
        {
            get { return Schema; }
        }
        
        public class SchemaProperties : IConnect.SchemaProperties
        {
            public static SchemaDataProperty RT_Source;
            public static SchemaNavLProperty MyRoleRestriction;
        }
        #endregion Schema
        public override string RT_DisplayValue
                {
                    get
                    {
                        string s = RT_Source;
                        RoleAssignment role = MyRoleRestriction;
                        // Example: RT_Source "" and a role named Admins give " (Admins)"; with no
                        // role, the unrestricted string goes inside the parentheses.
                        string r = role != null ? role.DisplayName : WellKnownStrings.Unrestricted;
                        return $"{s} ({r})";
                    }
                }
            // COMPUTED property:
        public virtual String RT_Source
        {
             get
             {
                 return "";
             }
             set
             {
                 // Computed and read-only: a set only logs a debug assertion and the value is
                 // discarded, while this getter always yields an empty string.
                 Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set IConnectInstance.RT_Source of {0} - read-only COMPUTED property!", ToStringD());
             }
        }
            }
    #endregion IConnectInstance
}
