/*
 * Defines a persisted, owned credential entity with user name, domain, storage settings, tags and
 * owner text, plus runtime fields and reverse links to related entities. The static constructor
 * creates a partial schema with CreateEntity as its factory, and the first read of Schema finishes
 * it and fills the SchemaProperties fields. Stored properties read a protected field, skip equal
 * writes and pass changes to the schema property's SetData. RT_Domain has no field and is computed
 * on every read. SetComputedProps refreshes the owner name and tag names unless the entity is a
 * zombie.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;
using System.Diagnostics;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData
{
    /// <summary>
    /// IDLIST_Tags and Owner, which go with the implemented interfaces, are plain strings stored
    /// like every other data property here.
    /// </summary>
    public class UserCredentials : BaseOwnedEntity, IIDListTags, IOwner
    {
        #region Schema

        public class SchemaProperties : BaseOwnedEntity.SchemaProperties
        {
            public static SchemaDataProperty Username;
            public static SchemaDataProperty Domain;
            public static SchemaDataProperty CredManKey;
            public static SchemaDataProperty StoreMode;
            public static SchemaDataProperty RT_Password;
            public static SchemaDataProperty RT_Domain;
            public static SchemaDataProperty IDLIST_Tags;
            public static SchemaDataProperty RT_LIST_TagNames;
            public static SchemaDataProperty Owner;
            public static SchemaDataProperty RT_RefMissing;
            public static SchemaDataProperty RT_RefErrorMsg;
            public static SchemaDataProperty NoExport;
            public static SchemaNavRProperty MyActionContexts;
            public static SchemaNavRProperty MyTargetItems;
            public static SchemaNavRProperty MyParamCredentialRefs;
            public static SchemaNavRProperty MySQLConnector;
            public static SchemaNavRProperty MySelections;
            public static SchemaNavRMProperty MyRMQueryScripteds;
            public static SchemaNavRMProperty MyRMParamCredentialRefs;
        }


        /// <summary>
        /// Two stages as in the other entities. With partial true it only creates RawSchema. With
        /// partial false, reached through Schema, it finishes the schema from BaseOwnedEntity's
        /// schema and assigns every SchemaProperties field.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
                RawSchema = new EntitySchema(typeof(UserCredentials), CreateEntity, "usercredentials", "UserCredentials");

            if (!partial && RawSchema.Partial)
            {
                EntitySchema schema = RawSchema.FinishSchema(BaseOwnedEntity.Schema);

                SchemaProperties.Username = schema.AddDataProperty(typeof(String), "Username");
                SchemaProperties.Domain = schema.AddDataProperty(typeof(String), "Domain");
                SchemaProperties.CredManKey = schema.AddDataProperty(typeof(String), "CredManKey");
                // StoreMode is registered as Int32, while the field and the property use the
                // PwdSource enum.
                SchemaProperties.StoreMode = schema.AddDataProperty(typeof(Int32), "StoreMode");
                SchemaProperties.RT_Password = schema.AddDataProperty(typeof(String), "RT_Password");
                SchemaProperties.RT_Domain = schema.AddDataProperty(typeof(String), "RT_Domain");
                // RT_Domain is registered like a data property but tagged VIRTUAL, RUNTIME and
                // COMPUTED. No RT_Domain_PROP field backs it; its value comes from the getter
                // further down.
                SchemaProperties.RT_Domain.SetTag<DYNTAGS>(DYNTAGS.VIRTUAL, true);
                SchemaProperties.RT_Domain.SetTag<DYNTAGS>(DYNTAGS.RUNTIME, true);
                SchemaProperties.RT_Domain.SetTag<DYNTAGS>(DYNTAGS.COMPUTED, true);
                SchemaProperties.IDLIST_Tags = schema.AddDataProperty(typeof(String), "IDLIST_Tags");
                SchemaProperties.RT_LIST_TagNames = schema.AddDataProperty(typeof(String), "RT_LIST_TagNames");
                SchemaProperties.Owner = schema.AddDataProperty(typeof(String), "Owner");
                SchemaProperties.RT_RefMissing = schema.AddDataProperty(typeof(Boolean), "RT_RefMissing");
                SchemaProperties.RT_RefErrorMsg = schema.AddDataProperty(typeof(String), "RT_RefErrorMsg");
                SchemaProperties.NoExport = schema.AddDataProperty(typeof(Boolean), "NoExport");
                // Each NavR entry pairs a related type's RawSchema with a name from that type's
                // side. The accessors below navigate these entries to reach the related entities.
                SchemaProperties.MyActionContexts = schema.AddNavRProperty("MyActionContexts", ActionContext.RawSchema, "MyUserCredential");
                SchemaProperties.MyTargetItems = schema.AddNavRProperty("MyTargetItems", TargetItem.RawSchema, "MyDefaultUserCredential");
                SchemaProperties.MyParamCredentialRefs = schema.AddNavRProperty("MyParamCredentialRefs", ParamCredentialRef.RawSchema, "MyUserCredential");
                SchemaProperties.MySQLConnector = schema.AddNavRProperty("MySQLConnector", SQLConnect.RawSchema, "MyUserCredential");
                SchemaProperties.MySelections = schema.AddNavRProperty("MySelections", SelectionQuery.RawSchema, "MyUserCredential");
                // NavRM entries are registered the same way, with a name from the related side,
                // but as a separate property kind from the NavR entries.
                SchemaProperties.MyRMQueryScripteds = schema.AddNavRMProperty("MyRMQueryScripteds", QueryScripted.RawSchema, "MyMMCredsInputs");
                SchemaProperties.MyRMParamCredentialRefs = schema.AddNavRMProperty("MyRMParamCredentialRefs", ParamCredentialRef.RawSchema, "MyMMUserCredentials");
            }
        }

        static UserCredentials()
        {
            InitializeSchema(true);
        }

        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Every read forces completion of the schema. Later reads do no further work once
        /// RawSchema no longer reports itself as partial.
        /// </summary>
        public static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get
            {
                return Schema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return Schema; } }
        #endregion Schema

        #region ATTRIBUTES

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String Username_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String Domain_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String CredManKey_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected PwdSource StoreMode_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String RT_Password_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String IDLIST_Tags_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String RT_LIST_TagNames_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String Owner_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean RT_RefMissing_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String RT_RefErrorMsg_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Boolean NoExport_PROP;

        public UserCredentials()
            : base()
        {
            // Every string starts empty rather than null and both flags start false. StoreMode
            // defaults to PwdSource.CredMan.
            this.Username_PROP = "";
            this.Domain_PROP = "";
            this.CredManKey_PROP = "";
            this.StoreMode_PROP = ModelData.PwdSource.CredMan;
            this.RT_Password_PROP = "";
            this.IDLIST_Tags_PROP = "";
            this.RT_LIST_TagNames_PROP = "";
            this.Owner_PROP = "";
            this.RT_RefMissing_PROP = false;
            this.RT_RefErrorMsg_PROP = "";
            this.NoExport_PROP = false;
        }

        /// <summary>
        /// Factory passed to EntitySchema. The new modifier hides a base member with the same name,
        /// and ModelData.UserCredentials names this same class.
        /// </summary>
        internal static new UserCredentials CreateEntity()
        {
            return new ModelData.UserCredentials();
        }
        #endregion ATTRIBUTES

        #region RELATIONS

        public virtual string Username
        {
            get
            {
                return Username_PROP;
            }
            set
            {
                // Same write rule as every stored property here: an equal value returns early,
                // otherwise the matching schema property's SetData handles the write instead of an
                // assignment to Username_PROP.
                if (Username_PROP == value)
                    return;
                SchemaProperties.Username.SetData(this, value);
            }
        }
        public virtual string Domain
        {
            get
            {
                return Domain_PROP;
            }
            set
            {
                if (Domain_PROP == value)
                    return;
                SchemaProperties.Domain.SetData(this, value);
            }
        }
        public virtual string CredManKey
        {
            get
            {
                return CredManKey_PROP;
            }
            set
            {
                if (CredManKey_PROP == value)
                    return;
                SchemaProperties.CredManKey.SetData(this, value);
            }
        }
        public virtual PwdSource StoreMode
        {
            get
            {
                return StoreMode_PROP;
            }
            set
            {
                // Enum values compare directly, so a change from CredMan to another PwdSource
                // member passes the new value to SetData.
                if (StoreMode_PROP == value)
                    return;
                SchemaProperties.StoreMode.SetData(this, value);
            }
        }
        public virtual string RT_Password
        {
            get
            {
                return RT_Password_PROP;
            }
            set
            {
                // Despite its prefix, RT_Password is registered as an ordinary data property
                // without the VIRTUAL, RUNTIME or COMPUTED tags that RT_Domain gets.
                if (RT_Password_PROP == value)
                    return;
                SchemaProperties.RT_Password.SetData(this, value);
            }
        }
        // RT_Domain is readonly COMPUTED property.
        public virtual string IDLIST_Tags
        {
            get
            {
                return IDLIST_Tags_PROP;
            }
            set
            {
                if (IDLIST_Tags_PROP == value)
                    return;
                SchemaProperties.IDLIST_Tags.SetData(this, value);
            }
        }
        /// <summary>
        /// SetComputedProps recomputes this value, so a value set here can be overwritten on the
        /// next refresh.
        /// </summary>
        public virtual string RT_LIST_TagNames
        {
            get
            {
                return RT_LIST_TagNames_PROP;
            }
            set
            {
                if (RT_LIST_TagNames_PROP == value)
                    return;
                SchemaProperties.RT_LIST_TagNames.SetData(this, value);
            }
        }
        public virtual string Owner
        {
            get
            {
                return Owner_PROP;
            }
            set
            {
                if (Owner_PROP == value)
                    return;
                SchemaProperties.Owner.SetData(this, value);
            }
        }
        public virtual bool RT_RefMissing
        {
            get
            {
                return RT_RefMissing_PROP;
            }
            set
            {
                if (RT_RefMissing_PROP == value)
                    return;
                SchemaProperties.RT_RefMissing.SetData(this, value);
            }
        }
        public virtual string RT_RefErrorMsg
        {
            get
            {
                return RT_RefErrorMsg_PROP;
            }
            set
            {
                if (RT_RefErrorMsg_PROP == value)
                    return;
                SchemaProperties.RT_RefErrorMsg.SetData(this, value);
            }
        }
        public virtual bool NoExport
        {
            get
            {
                return NoExport_PROP;
            }
            set
            {
                if (NoExport_PROP == value)
                    return;
                SchemaProperties.NoExport.SetData(this, value);
            }
        }

        public virtual IEnumerable<ActionContext> MyActionContexts
        {
            get
            {
                return GetMyActionContexts();
            }
        }
        public virtual IEnumerable<ActionContext> GetMyActionContexts()
        {
            // Reads all ActionContext entities reached through MyActionContexts, then applies the
            // overridable filter, which by default returns the sequence unchanged.
            IEnumerable<ActionContext> result = NavigateN<ActionContext>(ActionContext.Schema, SchemaProperties.MyActionContexts);
            result = FilterGetMyActionContexts(result);
            return result;
        }
        protected virtual IEnumerable<ActionContext> FilterGetMyActionContexts(IEnumerable<ActionContext> result) { return result; }
        public void More_MyActionContexts(ActionContext toAdd)
        {
            // The More_ methods add an entity to a relation from the other side through
            // AddToOpposite, since these relations have no local ID field to set.
            this.AddToOpposite(toAdd, SchemaProperties.MyActionContexts);
        }
        public virtual IEnumerable<TargetItem> MyTargetItems
        {
            get
            {
                return GetMyTargetItems();
            }
        }
        public virtual IEnumerable<TargetItem> GetMyTargetItems()
        {
            IEnumerable<TargetItem> result = NavigateN<TargetItem>(TargetItem.Schema, SchemaProperties.MyTargetItems);
            result = FilterGetMyTargetItems(result);
            return result;
        }
        protected virtual IEnumerable<TargetItem> FilterGetMyTargetItems(IEnumerable<TargetItem> result) { return result; }
        public void More_MyTargetItems(TargetItem toAdd)
        {
            this.AddToOpposite(toAdd, SchemaProperties.MyTargetItems);
        }
        public virtual IEnumerable<ParamCredentialRef> MyParamCredentialRefs
        {
            get
            {
                return GetMyParamCredentialRefs();
            }
        }
        public virtual IEnumerable<ParamCredentialRef> GetMyParamCredentialRefs()
        {
            IEnumerable<ParamCredentialRef> result = NavigateN<ParamCredentialRef>(ParamCredentialRef.Schema, SchemaProperties.MyParamCredentialRefs);
            result = FilterGetMyParamCredentialRefs(result);
            return result;
        }
        protected virtual IEnumerable<ParamCredentialRef> FilterGetMyParamCredentialRefs(IEnumerable<ParamCredentialRef> result) { return result; }
        public void More_MyParamCredentialRefs(ParamCredentialRef toAdd)
        {
            this.AddToOpposite(toAdd, SchemaProperties.MyParamCredentialRefs);
        }
        public virtual SQLConnect MySQLConnector
        {
            get
            {
                return GetMySQLConnector();
            }
        }
        public virtual SQLConnect GetMySQLConnector()
        {
            // Unlike the other NavR relations, this one is read with Navigate1 and yields a single
            // SQLConnect rather than a sequence.
            SQLConnect result = Navigate1<SQLConnect>(SQLConnect.Schema, SchemaProperties.MySQLConnector);
            result = FilterGetMySQLConnector(result);
            return result;
        }
        protected virtual SQLConnect FilterGetMySQLConnector(SQLConnect result) { return result; }
        public void More_MySQLConnector(SQLConnect toAdd)
        {
            this.AddToOpposite(toAdd, SchemaProperties.MySQLConnector);
        }
        public virtual IEnumerable<SelectionQuery> MySelections
        {
            get
            {
                return GetMySelections();
            }
        }
        public virtual IEnumerable<SelectionQuery> GetMySelections()
        {
            IEnumerable<SelectionQuery> result = NavigateN<SelectionQuery>(SelectionQuery.Schema, SchemaProperties.MySelections);
            result = FilterGetMySelections(result);
            return result;
        }
        protected virtual IEnumerable<SelectionQuery> FilterGetMySelections(IEnumerable<SelectionQuery> result) { return result; }
        public void More_MySelections(SelectionQuery toAdd)
        {
            this.AddToOpposite(toAdd, SchemaProperties.MySelections);
        }
        #endregion RELATIONS

        #region DYN_RELATION

        /// <summary>
        /// Ergänzt RT-Properties, allerdings nur, wenn kein Zombie!
        /// </summary>
        public override void SetComputedProps()
        {
            // The base class computes its properties first; the zombie check then decides whether
            // this class adds its own.
            base.SetComputedProps();
            if (IsZombie())
            {
                // A zombie only triggers a debug assertion log, and RT_OwnerName and
                // RT_LIST_TagNames keep their previous values.
                Log.DALVIREN.DbgAssertFormat("Zombie {0} in SetComputedProps", this);
            }
            else
            {
                // RT_OwnerName is not declared in this class. ModelHelper derives it with null as
                // the second argument, while tag names are resolved against the context returned
                // by GetContext.
                RT_OwnerName = ModelHelper.GetOwnerName(this, null);
                RT_LIST_TagNames = ModelHelper.ToTagNames(this, GetContext());
            }
        }

        /// <summary>
        /// UserCredentials will be serialized on Shrink if they have associated entities.
        /// </summary>
        public override bool DoSerializeOnShrink()
        {
            return HasAssociatedEntities();
        }

        /// <summary>
        /// Create Computed Field on access if not set
        /// Note: It will not be saved anywhere!
        /// </summary>
        public virtual string RT_Domain
        {
            get
            {
                // Reads through the Domain property, so an explicit domain wins: with Domain set
                // to CORP the result is CORP whatever the user name is. Only a null or empty
                // Domain falls back to StrHelper.GetWinDomain on the raw Username_PROP field, and
                // the result is never stored.
                String value = this.Domain;
                if (String.IsNullOrEmpty(value))
                {
                    value = StrHelper.GetWinDomain(Username_PROP);
                }
                return value;
            }
            set
            {
                // Assigned values are discarded. The setter only logs a debug assertion with the
                // entity's ToStringD text and changes nothing.
                Log.DALVIREN.DbgAssertFormat("Don't set UserCredentials.RT_Domain of {0} - read-only COMPUTED property!", this.ToStringD());
            }
        }

		#region Lazy Loading of Navigation Properties

		//------------------------------------------------------------------------------
		public virtual IEnumerable<JobControl> GetMyJobControls(EntityContext jobcontext)
		{
			// Takes the EntityContext from the caller instead of using this entity's own, and
			// navigates with JobControl's MyUsedUserCredentials_ID schema property.
			return NavigateN<JobControl>(jobcontext, JobControl.SchemaProperties.MyUsedUserCredentials_ID);
		}

		#endregion Lazy Loading of Navigation Properties

		#endregion DYN_RELATION

	}
}
