/*
 * Defines a data entity with seventeen properties, fifteen strings and two long IDs, each
 * registered with an entity schema framework. Each public setter skips an unchanged value and
 * otherwise passes the new value to a static SchemaDataProperty descriptor through SetData; it
 * does not write its backing field itself. The schema is built in two stages. The static
 * constructor creates a bare, partial EntitySchema, and the first read of Schema finishes it
 * against BaseOwnedEntity's schema and creates the descriptors. In this class those descriptors
 * are assigned only in that finishing step, so the setters depend on Schema, VirtualSchema or
 * StaticSchema having been read first.
 */
namespace Com.JalreNix.UI.ClientModel {
    using System.Diagnostics;
    using Com.JalreNix.Util.Entities.Framework;

    
    /// <summary>
    /// Inherits from BaseOwnedEntity, and InitializeSchema chains this schema to that class's
    /// schema, so the properties here extend the parent's set.
    /// </summary>
    public class TargetItem : BaseOwnedEntity {
        /// <summary>
        /// Each backing field, named with a _PROP suffix, holds its property's current value.
        /// DebuggerBrowsableState.Never hides these fields from debugger variable windows, so only
        /// the public properties show. They are protected, so subclasses can read them without
        /// going through the setters.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string IDLIST_Tags_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_LIST_TagNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_Actions_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_ViaParents_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_Containers_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Category_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_CredName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_ViaTargetName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_DisplayValue_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_DisplayString_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SRXRemotingURI_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SRXRemotingUser_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SRXRemotingCred_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Owner_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SessionOptionsINI_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyDefaultUserCredential_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyViaTarget_ID_PROP;
        
        /// <summary>
        /// Sets every string to the empty string and both IDs to 0, so a fresh instance reads ""
        /// rather than null for each string property until a value is set. These writes go straight
        /// to the fields and never touch SchemaProperties, so constructing an instance does not use
        /// the descriptors.
        /// </summary>
        public TargetItem() {
            IDLIST_Tags_PROP = "";
            RT_LIST_TagNames_PROP = "";
            RT_IDLIST_Actions_PROP = "";
            RT_IDLIST_ViaParents_PROP = "";
            RT_IDLIST_Containers_PROP = "";
            Category_PROP = "";
            RT_CredName_PROP = "";
            RT_ViaTargetName_PROP = "";
            RT_DisplayValue_PROP = "";
            RT_DisplayString_PROP = "";
            SRXRemotingURI_PROP = "";
            SRXRemotingUser_PROP = "";
            SRXRemotingCred_PROP = "";
            Owner_PROP = "";
            SessionOptionsINI_PROP = "";
            MyDefaultUserCredential_ID_PROP = 0;
            MyViaTarget_ID_PROP = 0;
        }
        
        /// <summary>
        /// Every property below follows the same pattern: the getter returns the backing field, and
        /// the setter routes changes through the matching descriptor in SchemaProperties.
        /// </summary>
        public string IDLIST_Tags {
            get {
                return IDLIST_Tags_PROP;
            }
            set {
                // String == compares by value, so setting "abc" when the field already holds "abc"
                // returns without calling SetData. Null and "" count as different here, so
                // assigning null on a fresh instance, whose field is "", passes this check.
                if ((IDLIST_Tags_PROP == value)) {
                    return;
                }
                // The setter never assigns IDLIST_Tags_PROP itself; SetData is the only path shown
                // by which a new value reaches the entity. SchemaProperties.IDLIST_Tags must
                // already be assigned, and in this class that happens only when Schema is first
                // read.
                SchemaProperties.IDLIST_Tags.SetData(this, value);
            }
        }
        
        public string RT_LIST_TagNames {
            get {
                return RT_LIST_TagNames_PROP;
            }
            set {
                if ((RT_LIST_TagNames_PROP == value)) {
                    return;
                }
                SchemaProperties.RT_LIST_TagNames.SetData(this, value);
            }
        }
        
        public string RT_IDLIST_Actions {
            get {
                return RT_IDLIST_Actions_PROP;
            }
            set {
                if ((RT_IDLIST_Actions_PROP == value)) {
                    return;
                }
                SchemaProperties.RT_IDLIST_Actions.SetData(this, value);
            }
        }
        
        public string RT_IDLIST_ViaParents {
            get {
                return RT_IDLIST_ViaParents_PROP;
            }
            set {
                if ((RT_IDLIST_ViaParents_PROP == value)) {
                    return;
                }
                SchemaProperties.RT_IDLIST_ViaParents.SetData(this, value);
            }
        }
        
        public string RT_IDLIST_Containers {
            get {
                return RT_IDLIST_Containers_PROP;
            }
            set {
                if ((RT_IDLIST_Containers_PROP == value)) {
                    return;
                }
                SchemaProperties.RT_IDLIST_Containers.SetData(this, value);
            }
        }
        
        public string Category {
            get {
                return Category_PROP;
            }
            set {
                if ((Category_PROP == value)) {
                    return;
                }
                SchemaProperties.Category.SetData(this, value);
            }
        }
        
        public string RT_CredName {
            get {
                return RT_CredName_PROP;
            }
            set {
                if ((RT_CredName_PROP == value)) {
                    return;
                }
                SchemaProperties.RT_CredName.SetData(this, value);
            }
        }
        
        public string RT_ViaTargetName {
            get {
                return RT_ViaTargetName_PROP;
            }
            set {
                if ((RT_ViaTargetName_PROP == value)) {
                    return;
                }
                SchemaProperties.RT_ViaTargetName.SetData(this, value);
            }
        }
        
        public string RT_DisplayValue {
            get {
                return RT_DisplayValue_PROP;
            }
            set {
                if ((RT_DisplayValue_PROP == value)) {
                    return;
                }
                SchemaProperties.RT_DisplayValue.SetData(this, value);
            }
        }
        
        public string RT_DisplayString {
            get {
                return RT_DisplayString_PROP;
            }
            set {
                if ((RT_DisplayString_PROP == value)) {
                    return;
                }
                SchemaProperties.RT_DisplayString.SetData(this, value);
            }
        }
        
        public string SRXRemotingURI {
            get {
                return SRXRemotingURI_PROP;
            }
            set {
                if ((SRXRemotingURI_PROP == value)) {
                    return;
                }
                SchemaProperties.SRXRemotingURI.SetData(this, value);
            }
        }
        
        public string SRXRemotingUser {
            get {
                return SRXRemotingUser_PROP;
            }
            set {
                if ((SRXRemotingUser_PROP == value)) {
                    return;
                }
                SchemaProperties.SRXRemotingUser.SetData(this, value);
            }
        }
        
        public string SRXRemotingCred {
            get {
                return SRXRemotingCred_PROP;
            }
            set {
                if ((SRXRemotingCred_PROP == value)) {
                    return;
                }
                SchemaProperties.SRXRemotingCred.SetData(this, value);
            }
        }
        
        public string Owner {
            get {
                return Owner_PROP;
            }
            set {
                if ((Owner_PROP == value)) {
                    return;
                }
                SchemaProperties.Owner.SetData(this, value);
            }
        }
        
        public string SessionOptionsINI {
            get {
                return SessionOptionsINI_PROP;
            }
            set {
                if ((SessionOptionsINI_PROP == value)) {
                    return;
                }
                SchemaProperties.SessionOptionsINI.SetData(this, value);
            }
        }
        
        /// <summary>
        /// Declared virtual, unlike the string properties, so a subclass can override how this ID
        /// is read or written. The guard compares longs, so assigning 0 to a new instance returns
        /// at once.
        /// </summary>
        public virtual long MyDefaultUserCredential_ID {
            get {
                return MyDefaultUserCredential_ID_PROP;
            }
            set {
                if ((MyDefaultUserCredential_ID_PROP == value)) {
                    return;
                }
                // This goes through SchemaProperties.MyDefaultUserCredential_ID.SetData, like the
                // string properties.
                SchemaProperties.MyDefaultUserCredential_ID.SetData(this, value);
            }
        }
        
        /// <summary>
        /// Same shape as MyDefaultUserCredential_ID: it is virtual, and the constructor gives it a
        /// default of 0.
        /// </summary>
        public virtual long MyViaTarget_ID {
            get {
                return MyViaTarget_ID_PROP;
            }
            set {
                if ((MyViaTarget_ID_PROP == value)) {
                    return;
                }
                // This goes through the schema descriptor, like MyDefaultUserCredential_ID.
                SchemaProperties.MyViaTarget_ID.SetData(this, value);
            }
        }
        
        /// <summary>
        /// With partial = true the method only makes sure RawSchema exists; with partial = false it
        /// also completes the schema while it is still partial. The static constructor uses the
        /// default, and the Schema getter passes false.
        /// </summary>
        private static void InitializeSchema(bool partial = true) {
            // Creates the bare schema on first call, tying it to TargetItem with the names
            // "targetitem" and "TargetItem". Later calls find it non-null and keep the same
            // instance.
            if ((RawSchema == null)) {
                RawSchema = new EntitySchema(typeof(TargetItem), null, "targetitem", "TargetItem");
            }
            // The finishing branch runs only when a full schema is requested and RawSchema still
            // reports Partial. If Partial has become false, later Schema reads skip re-adding the
            // descriptors.
            if (((partial == false) 
                        && (RawSchema.Partial == true))) {
                // Passes BaseOwnedEntity.Schema so the finished schema is linked to the parent's.
                // The descriptors below are added to the schema object that FinishSchema returns,
                // not to RawSchema directly.
                EntitySchema parentSchema = RawSchema.FinishSchema(BaseOwnedEntity.Schema);
                // Each AddDataProperty pairs a CLR type with a name string equal to the property's
                // own name. It stores the returned descriptor in the static field that the
                // matching setter uses. The order follows the property declarations above.
                SchemaProperties.IDLIST_Tags = parentSchema.AddDataProperty(typeof(string), "IDLIST_Tags");
                SchemaProperties.RT_LIST_TagNames = parentSchema.AddDataProperty(typeof(string), "RT_LIST_TagNames");
                SchemaProperties.RT_IDLIST_Actions = parentSchema.AddDataProperty(typeof(string), "RT_IDLIST_Actions");
                SchemaProperties.RT_IDLIST_ViaParents = parentSchema.AddDataProperty(typeof(string), "RT_IDLIST_ViaParents");
                SchemaProperties.RT_IDLIST_Containers = parentSchema.AddDataProperty(typeof(string), "RT_IDLIST_Containers");
                SchemaProperties.Category = parentSchema.AddDataProperty(typeof(string), "Category");
                SchemaProperties.RT_CredName = parentSchema.AddDataProperty(typeof(string), "RT_CredName");
                SchemaProperties.RT_ViaTargetName = parentSchema.AddDataProperty(typeof(string), "RT_ViaTargetName");
                SchemaProperties.RT_DisplayValue = parentSchema.AddDataProperty(typeof(string), "RT_DisplayValue");
                SchemaProperties.RT_DisplayString = parentSchema.AddDataProperty(typeof(string), "RT_DisplayString");
                SchemaProperties.SRXRemotingURI = parentSchema.AddDataProperty(typeof(string), "SRXRemotingURI");
                SchemaProperties.SRXRemotingUser = parentSchema.AddDataProperty(typeof(string), "SRXRemotingUser");
                SchemaProperties.SRXRemotingCred = parentSchema.AddDataProperty(typeof(string), "SRXRemotingCred");
                SchemaProperties.Owner = parentSchema.AddDataProperty(typeof(string), "Owner");
                SchemaProperties.SessionOptionsINI = parentSchema.AddDataProperty(typeof(string), "SessionOptionsINI");
                // Both IDs are registered as long, matching their backing fields. Their setters go
                // through these descriptors, like the string properties.
                SchemaProperties.MyDefaultUserCredential_ID = parentSchema.AddDataProperty(typeof(long), "MyDefaultUserCredential_ID");
                SchemaProperties.MyViaTarget_ID = parentSchema.AddDataProperty(typeof(long), "MyViaTarget_ID");
            }
        }
        
        /// <summary>
        /// Runs once for the type before its first use. It calls InitializeSchema with partial left
        /// at true, so only the bare schema is created and the descriptors stay unassigned at this
        /// point.
        /// </summary>
        static TargetItem() {
            InitializeSchema();
        }
        
        /// <summary>
        /// Internal, so code in this assembly can reach the schema object without triggering the
        /// finishing step that Schema performs; only InitializeSchema sets it.
        /// </summary>
        internal static EntitySchema RawSchema {
            get;
            private set;
        }
        
        /// <summary>
        /// Every read calls InitializeSchema(false), so the first access completes the schema and
        /// fills SchemaProperties. Later reads still make the call and rely on the Partial check in
        /// InitializeSchema.
        /// </summary>
        public static EntitySchema Schema {
            get {
                InitializeSchema(false);
                return RawSchema;
            }
        }
        
        /// <summary>
        /// Overrides the base entity's per-instance schema accessor to return the TargetItem
        /// schema, so code holding a BaseOwnedEntity reference still reaches this type's schema.
        /// Reading it also runs schema initialization, and it is hidden from debugger windows.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema {
            get {
                return Schema;
            }
        }
        
        /// <summary>
        /// An instance-level shortcut to the same static Schema, which also finishes the schema on
        /// its first read.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema {
            get {
                return Schema;
            }
        }
        
        /// <summary>
        /// Derives from the parent's SchemaProperties, so through C# static member inheritance
        /// TargetItem.SchemaProperties also exposes the parent's descriptors alongside these. Each
        /// field holds the descriptor whose SetData the matching property setter calls.
        /// </summary>
        public class SchemaProperties : BaseOwnedEntity.SchemaProperties {
            
            public static SchemaDataProperty IDLIST_Tags;
            
            public static SchemaDataProperty RT_LIST_TagNames;
            
            public static SchemaDataProperty RT_IDLIST_Actions;
            
            public static SchemaDataProperty RT_IDLIST_ViaParents;
            
            public static SchemaDataProperty RT_IDLIST_Containers;
            
            public static SchemaDataProperty Category;
            
            public static SchemaDataProperty RT_CredName;
            
            public static SchemaDataProperty RT_ViaTargetName;
            
            public static SchemaDataProperty RT_DisplayValue;
            
            public static SchemaDataProperty RT_DisplayString;
            
            public static SchemaDataProperty SRXRemotingURI;
            
            public static SchemaDataProperty SRXRemotingUser;
            
            public static SchemaDataProperty SRXRemotingCred;
            
            public static SchemaDataProperty Owner;
            
            public static SchemaDataProperty SessionOptionsINI;
            
            public static SchemaDataProperty MyDefaultUserCredential_ID;
            
            public static SchemaDataProperty MyViaTarget_ID;
        }
    }
}
