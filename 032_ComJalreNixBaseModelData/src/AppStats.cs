using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using System.Diagnostics;

namespace Com.JalreNix.Base.ModelData
{
    public class AppStats : BaseEntity
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int RT_NumActions_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int RT_NumTargets_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int RT_NumCreds_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int RT_NumScripts_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int RT_DBFileSizeMB_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_StartupDetails_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_StartupError_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_ProductVersion_PROP;

        // A pretty version of the dynamic user's fullname for display
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_DynCurrentUser_PROP;

        // A pretty list of the dynamic user's account names
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_DynCurrentUserAccounts_PROP;

        // The dynamic user's role ID.
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long RT_DynCurrentUserRoleID_PROP;

        // A dynamic user's scope
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_DynCurrentUserOwnerIDs_PROP;

        // For the dynamic user, the ratio [0..100] of endusers user sessions/limit.
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int RT_EndUserUsageRatio_PROP;

        // For the dynamic user, the maximum number of endusers that can logon.
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int RT_EndUserLimit_PROP;

        /// <summary>
        /// Text fields start as "" rather than null, and numbers start at 0. This lets readers tell
        /// "not set" from a real value without null checks.
        /// </summary>
        public AppStats()
        {
            RT_NumActions_PROP = 0;
            RT_NumTargets_PROP = 0;
            RT_NumCreds_PROP = 0;
            RT_NumScripts_PROP = 0;
            RT_DBFileSizeMB_PROP = 0;
            RT_StartupDetails_PROP = "";
            RT_StartupError_PROP = "";
            RT_ProductVersion_PROP = "";
            RT_DynCurrentUser_PROP = "";
            RT_DynCurrentUserAccounts_PROP = "";
            RT_DynCurrentUserRoleID_PROP = 0;
            RT_IDLIST_DynCurrentUserOwnerIDs_PROP = "";
            RT_EndUserUsageRatio_PROP = 0;
            RT_EndUserLimit_PROP = 0;
        }

        // This method returns an instance of the object that the schema maps to
        internal static AppStats CreateEntity()
        {
            return new AppStats();
        }

        // Provide a strongly typed version of RT_NumActions, which uses the base class Get and SetProperty methods.
        // This allows the class to integrate with the automatic change tracking and validation machinery.
        public virtual int RT_NumActions
        {
            get { return RT_NumActions_PROP; }

            set
            {
                // An unchanged value returns early, so SetData runs, and change tracking sees a
                // write, only on a real change. The backing field is never assigned in the setter
                // itself; a new value reaches it only through SetData.
                if (RT_NumActions_PROP == value)
                    return;

                SchemaProperties.RT_NumActions.SetData(this, value);
            }

        }

        // Provide a strongly typed version of RT_NumTargets, which uses the base class Get and SetProperty methods.
        // This allows the class to integrate with the automatic change tracking and validation machinery.
        public virtual int RT_NumTargets
        {
            get { return RT_NumTargets_PROP; }

            set
            {
                if (RT_NumTargets_PROP == value)
                    return;

                SchemaProperties.RT_NumTargets.SetData(this, value);

            }
        }

        // Provide a strongly typed version of RT_NumCreds, which uses the base class Get and SetProperty methods.
        // This allows the class to integrate with the automatic change tracking and validation machinery.
        public virtual int RT_NumCreds
        {
            get { return RT_NumCreds_PROP; }

            set
            {
                if (RT_NumCreds_PROP == value)
                    return;

                SchemaProperties.RT_NumCreds.SetData(this, value);
            }
        }

        // Provide a strongly typed version of RT_NumScripts, which uses the base class Get and SetProperty methods.
        // This allows the class to integrate with the automatic change tracking and validation machinery.
        public virtual int RT_NumScripts
        {
            get { return RT_NumScripts_PROP; }

            set
            {
                if (RT_NumScripts_PROP == value)
                    return;

                SchemaProperties.RT_NumScripts.SetData(this, value);

            }
        }

        // Provide a strongly typed version of RT_DBFileSizeMB, which uses the base class Get and SetProperty methods.
        // This allows the class to integrate with the automatic change tracking and validation machinery.
        public virtual int RT_DBFileSizeMB
        {
            get { return RT_DBFileSizeMB_PROP; }

            set
            {
                if (RT_DBFileSizeMB_PROP == value)
                    return;

                SchemaProperties.RT_DBFileSizeMB.SetData(this, value);
            }
        }

        // Provide a strongly typed version of RT_StartupDetails, which uses the base class Get and SetProperty methods.
        // This allows the class to integrate with the automatic change tracking and validation machinery.
        public virtual string RT_StartupDetails
        {
            get { return RT_StartupDetails_PROP; }

            set
            {
                // For strings, == compares contents, but null and "" count as different. Setting
                // null over the default "" therefore goes through SetData.
                if (RT_StartupDetails_PROP == value)
                    return;

                SchemaProperties.RT_StartupDetails.SetData(this, value);

            }
        }

        // Provide a strongly typed version of RT_StartupError, which uses the base class Get and SetProperty methods.
        // This allows the class to integrate with the automatic change tracking and validation machinery.
        public virtual string RT_StartupError
        {
            get { return RT_StartupError_PROP; }

            set
            {
                if (RT_StartupError_PROP == value)
                    return;

                SchemaProperties.RT_StartupError.SetData(this, value);

            }
        }

        // Provide a strongly typed version of RT_ProductVersion, which uses the base class Get and SetProperty methods.
        // This allows the class to integrate with the automatic change tracking and validation machinery.
        public virtual string RT_ProductVersion
        {
            get { return RT_ProductVersion_PROP; }

            set
            {
                if (RT_ProductVersion_PROP == value)
                    return;

                SchemaProperties.RT_ProductVersion.SetData(this, value);

            }
        }

        // A pretty version of the dynamic user's fullname for display
        public virtual string RT_DynCurrentUser
        {
            get { return RT_DynCurrentUser_PROP; }
            set
            {
                if (RT_DynCurrentUser_PROP == value)
                    return;
                SchemaProperties.RT_DynCurrentUser.SetData(this, value);
            }
        }


        // A pretty list of the dynamic user's account names
        public virtual string RT_DynCurrentUserAccounts
        {
            get { return RT_DynCurrentUserAccounts_PROP; }
            set
            {
                if (RT_DynCurrentUserAccounts_PROP == value)
                    return;
                SchemaProperties.RT_DynCurrentUserAccounts.SetData(this, value);
            }
        }

        // The dynamic user's role ID.
        public virtual long RT_DynCurrentUserRoleID
        {
            get { return RT_DynCurrentUserRoleID_PROP; }
            set
            {
                // The role ID is a long, unlike the int counters, and its schema property is
                // registered with typeof(long) to match.
                if (RT_DynCurrentUserRoleID_PROP == value)
                    return;
                SchemaProperties.RT_DynCurrentUserRoleID.SetData(this, value);
            }
        }

        // A dynamic user's scope
        public virtual string RT_IDLIST_DynCurrentUserOwnerIDs
        {
            get { return RT_IDLIST_DynCurrentUserOwnerIDs_PROP; }
            set
            {
                // The scope is held as a single string, registered as typeof(string), not as a
                // collection.
                if (RT_IDLIST_DynCurrentUserOwnerIDs_PROP == value)
                    return;
                SchemaProperties.RT_IDLIST_DynCurrentUserOwnerIDs.SetData(this, value);
            }
        }

        // For the dynamic user, the ratio [0..100] of endusers user sessions/limit.
        public virtual int RT_EndUserUsageRatio
        {
            get { return RT_EndUserUsageRatio_PROP; }

            set
            {
                // Expected range is 0 to 100, but the setter does not check it. For example, 30
                // sessions against a limit of 120 gives 25.
                if (RT_EndUserUsageRatio_PROP == value)
                    return;

                SchemaProperties.RT_EndUserUsageRatio.SetData(this, value);
            }
        }

        // For the dynamic user, the maximum number of endusers that can logon.
        public virtual int RT_EndUserLimit
        {
            get { return RT_EndUserLimit_PROP; }

            set
            {
                if (RT_EndUserLimit_PROP == value)
                    return;

                SchemaProperties.RT_EndUserLimit.SetData(this, value);
            }
        }

        public class SchemaProperties : BaseEntity.SchemaProperties
        {

            public static SchemaDataProperty RT_NumActions;

            public static SchemaDataProperty RT_NumTargets;

            public static SchemaDataProperty RT_NumCreds;

            public static SchemaDataProperty RT_NumScripts;

            public static SchemaDataProperty RT_DBFileSizeMB;

            public static SchemaDataProperty RT_StartupDetails;

            public static SchemaDataProperty RT_StartupError;

            public static SchemaDataProperty RT_ProductVersion;

            public static SchemaDataProperty RT_DynCurrentUser;

            public static SchemaDataProperty RT_DynCurrentUserAccounts;

            public static SchemaDataProperty RT_DynCurrentUserRoleID;

            public static SchemaDataProperty RT_IDLIST_DynCurrentUserOwnerIDs;

            public static SchemaDataProperty RT_EndUserUsageRatio;

            public static SchemaDataProperty RT_EndUserLimit;

        }

        /// <summary>
        /// Builds the schema in two passes. The default partial pass, run from the static
        /// constructor, only creates RawSchema. The full pass, run from the Schema getter, adds the
        /// data properties. Until that second pass runs, every SchemaProperties field is null.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            // If we haven't yet created the schema...
            if (RawSchema == null)
            {
                // ...then finish constructing it.
                RawSchema = new EntitySchema(typeof(AppStats), CreateEntity,
                    "appstats", "AppStats");
            }

            // Finish creating properties if requested. Note that we also check to make
            // sure the schema hasn't already been finished, as this could lead to a
            // crash.
            if (!partial && RawSchema.Partial)
            {
                // FinishSchema is given the base schema, so properties inherited from BaseEntity
                // are in place before the ones below are added.
                EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);

                // Each name string must match the public property name, and each type must match
                // the backing field: int here, long for RT_DynCurrentUserRoleID, string for the
                // text fields.
                SchemaProperties.RT_NumActions = schema.AddDataProperty(typeof(int),
                            "RT_NumActions");

                SchemaProperties.RT_NumTargets = schema.AddDataProperty(typeof(int),
                            "RT_NumTargets");

                SchemaProperties.RT_NumCreds = schema.AddDataProperty(typeof(int),
                            "RT_NumCreds");

                SchemaProperties.RT_NumScripts = schema.AddDataProperty(typeof(int),
                            "RT_NumScripts");

                SchemaProperties.RT_DBFileSizeMB = schema.AddDataProperty(typeof(int),
                            "RT_DBFileSizeMB");

                SchemaProperties.RT_StartupDetails = schema.AddDataProperty(typeof(string),
                            "RT_StartupDetails");

                SchemaProperties.RT_StartupError = schema.AddDataProperty(typeof(string),
                            "RT_StartupError");

                SchemaProperties.RT_ProductVersion = schema.AddDataProperty(typeof(string),
                            "RT_ProductVersion");

                SchemaProperties.RT_DynCurrentUser = schema.AddDataProperty(typeof(string),
                            "RT_DynCurrentUser");

                SchemaProperties.RT_DynCurrentUserAccounts = schema.AddDataProperty(typeof(string),
                            "RT_DynCurrentUserAccounts");

                SchemaProperties.RT_DynCurrentUserRoleID = schema.AddDataProperty(typeof(long),
                            "RT_DynCurrentUserRoleID");

                SchemaProperties.RT_IDLIST_DynCurrentUserOwnerIDs = schema.AddDataProperty(typeof(string),
                            "RT_IDLIST_DynCurrentUserOwnerIDs");

                SchemaProperties.RT_EndUserUsageRatio = schema.AddDataProperty(typeof(int),
                            "RT_EndUserUsageRatio");

                SchemaProperties.RT_EndUserLimit = schema.AddDataProperty(typeof(int),
                            "RT_EndUserLimit");
            }
        }

        // This method is the class constructor. There should be no user code in here.
        static AppStats()
        {
            // Only the partial pass runs here. The property list is left to the first read of
            // Schema.
            InitializeSchema(); // i.e., do our partial schema pass
        }


        // This property contains a static reference to our schema
        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Returns the static schema, so every instance shares one schema and reading it also
        /// completes the full pass.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return Schema; } }
        /// <summary>
        /// Every read runs InitializeSchema(false), so this is the point where the SchemaProperties
        /// fields get set. Read Schema, VirtualSchema or StaticSchema before using any setter, or
        /// the setter's SchemaProperties field is still null.
        /// </summary>
        public static EntitySchema Schema
        {
            get
            {
                // If this instance isn't fully constructed...
                InitializeSchema(false); // ...finish it.
                return RawSchema;
            }
        }

        /// <summary>
        /// Refreshes the four counters from the entity's context. The base class runs first so its
        /// computed values are set before these.
        /// </summary>
        public override void SetComputedProps()
        {
            base.SetComputedProps();
            // A zombie instance skips the counting and only raises a debug assertion, so its
            // counters keep their previous values.
            if(!IsZombie())
            {
                EntityContext context = GetContext();
                // The counts go through the public setters, so a count that has not changed since
                // the last refresh causes no SetData call. RT_DBFileSizeMB, the startup fields and
                // the user fields are not touched here.
                RT_NumActions = context.GetSize(ActionContextItem.Schema);
                RT_NumTargets = context.GetSize(TargetItem.Schema);
                RT_NumScripts = context.GetSize(ScriptItem.Schema);
                RT_NumCreds = context.GetSize(UserCredentials.Schema);
            }
            else
            {
                Log.DALVIREN.DbgAssertFormat("Zombie {0} in SetComputedProps", this);
            }
        }
    }
}
