/*
 * Defines the ScriptRef entity, a ScriptSpec that stores script metadata strings (identifier, file
 * path, callable name, category, version, output types, parameter sets, help texts), a PowerShell
 * Core flag and a numeric link to its ScriptProxy, plus navigation to its script functions. It
 * follows the same pattern as ScriptProxy: setters skip unchanged values and pass changes to the
 * schema property objects, and a two-stage static schema build must finish before those objects
 * exist. On top of that, it recomputes serialized ID lists for itself and its ordered parameters,
 * looks up a script from a proxy ID, and resolves the owning PSScript. Setting an owner writes the
 * owner ID and name onto both this script and its linked proxy, finding the proxy either by
 * navigation or through a context when the entity is a zombie.
 */
namespace Com.JalreNix.Base.ModelData
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using Com.JalreNix.Util.Entities.Framework;

    public class ScriptRef : ScriptSpec
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string GUID_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string FilePath_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string CallableName_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Category_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ScriptVersion_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LIST_OutputTypes_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LIST_ParameterSets_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string DefaultParamSet_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string HelpSynopsis_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string HelpDescription_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string HelpNotes_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string HelpComponent_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RequiresPSCore_PROP;

        /// <summary>
        /// Holds the linked ScriptProxy's ID; AddNavLProperty names this field as the link's
        /// storage, and zero stands for no proxy, as stored by SetMyScriptProxy for null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyScriptProxy_ID_PROP;

        /// <summary>
        /// Every string starts empty rather than null, and the proxy link starts at zero, the same
        /// value SetMyScriptProxy writes for a null proxy.
        /// </summary>
        public ScriptRef()
        {
            GUID_PROP = "";

            FilePath_PROP = "";

            CallableName_PROP = "";

            Category_PROP = "";

            ScriptVersion_PROP = "";

            LIST_OutputTypes_PROP = "";

            LIST_ParameterSets_PROP = "";

            DefaultParamSet_PROP = "";

            HelpSynopsis_PROP = "";

            HelpDescription_PROP = "";

            HelpNotes_PROP = "";

            HelpComponent_PROP = "";

            RequiresPSCore_PROP = false;

            MyScriptProxy_ID_PROP = 0L;
        }

        /// <summary>
        /// Factory given to the EntitySchema constructor in InitializeSchema to produce blank
        /// instances with these defaults.
        /// </summary>
        internal static ScriptRef CreateEntity()
        {
            return new ScriptRef();
        }

        public virtual string GUID
        {
            get
            {
                return this.GUID_PROP;
            }
            set
            {
                // Assigning the current value returns early, so SetData is reached only on a
                // change; this guard is repeated in every data setter of the class.
                if ((this.GUID_PROP == value))
                {
                    return;
                }
                SchemaProperties.GUID.SetData(this, value);
            }
        }

        public virtual string FilePath
        {
            get
            {
                return this.FilePath_PROP;
            }
            set
            {
                if ((this.FilePath_PROP == value))
                {
                    return;
                }
                SchemaProperties.FilePath.SetData(this, value);
            }
        }

        public virtual string CallableName
        {
            get
            {
                return this.CallableName_PROP;
            }
            set
            {
                if ((this.CallableName_PROP == value))
                {
                    return;
                }
                SchemaProperties.CallableName.SetData(this, value);
            }
        }

        public virtual string Category
        {
            get
            {
                return this.Category_PROP;
            }
            set
            {
                if ((this.Category_PROP == value))
                {
                    return;
                }
                SchemaProperties.Category.SetData(this, value);
            }
        }

        public virtual string ScriptVersion
        {
            get
            {
                return this.ScriptVersion_PROP;
            }
            set
            {
                if ((this.ScriptVersion_PROP == value))
                {
                    return;
                }
                SchemaProperties.ScriptVersion.SetData(this, value);
            }
        }

        public virtual string LIST_OutputTypes
        {
            get
            {
                return this.LIST_OutputTypes_PROP;
            }
            set
            {
                if ((this.LIST_OutputTypes_PROP == value))
                {
                    return;
                }
                SchemaProperties.LIST_OutputTypes.SetData(this, value);
            }
        }

        public virtual string LIST_ParameterSets
        {
            get
            {
                return this.LIST_ParameterSets_PROP;
            }
            set
            {
                if ((this.LIST_ParameterSets_PROP == value))
                {
                    return;
                }
                SchemaProperties.LIST_ParameterSets.SetData(this, value);
            }
        }

        public virtual string DefaultParamSet
        {
            get
            {
                return this.DefaultParamSet_PROP;
            }
            set
            {
                if ((this.DefaultParamSet_PROP == value))
                {
                    return;
                }
                SchemaProperties.DefaultParamSet.SetData(this, value);
            }
        }

        public virtual string HelpSynopsis
        {
            get
            {
                return this.HelpSynopsis_PROP;
            }
            set
            {
                if ((this.HelpSynopsis_PROP == value))
                {
                    return;
                }
                SchemaProperties.HelpSynopsis.SetData(this, value);
            }
        }

        public virtual string HelpDescription
        {
            get
            {
                return this.HelpDescription_PROP;
            }
            set
            {
                if ((this.HelpDescription_PROP == value))
                {
                    return;
                }
                SchemaProperties.HelpDescription.SetData(this, value);
            }
        }

        public virtual string HelpNotes
        {
            get
            {
                return this.HelpNotes_PROP;
            }
            set
            {
                if ((this.HelpNotes_PROP == value))
                {
                    return;
                }
                SchemaProperties.HelpNotes.SetData(this, value);
            }
        }

        public virtual string HelpComponent
        {
            get
            {
                return this.HelpComponent_PROP;
            }
            set
            {
                if ((this.HelpComponent_PROP == value))
                {
                    return;
                }
                SchemaProperties.HelpComponent.SetData(this, value);
            }
        }

        public virtual bool RequiresPSCore
        {
            get
            {
                return this.RequiresPSCore_PROP;
            }
            set
            {
                if ((this.RequiresPSCore_PROP == value))
                {
                    return;
                }
                SchemaProperties.RequiresPSCore.SetData(this, value);
            }
        }

        /// <summary>
        /// The setter keeps only the target's ID, and the getter navigates back from that link on
        /// every read instead of caching an object.
        /// </summary>
        public virtual ScriptProxy MyScriptProxy
        {
            get
            {
                return this.GetMyScriptProxy();
            }
            set
            {
                this.SetMyScriptProxy(value);
            }
        }

        public virtual ScriptProxy GetMyScriptProxy()
        {
            // Navigate1 resolves the proxy from the MyScriptProxy link, and the overridable filter
            // then runs; the base filter returns its input unchanged.
            ScriptProxy result = base.Navigate1<ScriptProxy>(ScriptProxy.Schema, SchemaProperties.MyScriptProxy);
            result = this.FilterGetMyScriptProxy(result);
            return result;
        }

        protected virtual ScriptProxy FilterGetMyScriptProxy(ScriptProxy result)
        {
            return result;
        }

        public virtual void SetMyScriptProxy(ScriptProxy value)
        {
            // A null proxy maps to zero; otherwise the proxy's ID is converted to Int64 and
            // written through MyScriptProxy_ID, so that property's equality guard and SetData
            // apply.
            this.MyScriptProxy_ID = ((value == null) 
                        ? ((long)(0)) 
                        : ((Int64)(value.ID)));
        }

        public virtual long MyScriptProxy_ID
        {
            get
            {
                return this.MyScriptProxy_ID_PROP;
            }
            set
            {
                // When the ID differs, the SchemaNavLProperty is cast to SchemaDataProperty to
                // write the value, so the link registered by AddNavLProperty must also be a data
                // property, or the cast throws InvalidCastException.
                if ((this.MyScriptProxy_ID_PROP == value))
                {
                    return;
                }
                ((SchemaDataProperty)(SchemaProperties.MyScriptProxy)).SetData(this, value);
            }
        }

        public virtual IEnumerable<ScriptFunction> ScriptFunctions
        {
            get
            {
                return this.GetScriptFunctions();
            }
        }

        public virtual IEnumerable<ScriptFunction> GetScriptFunctions()
        {
            // Navigates the R relation whose opposite end on ScriptFunction is ParentScript, then
            // applies the filter hook.
            IEnumerable<ScriptFunction> result = base.NavigateN<ScriptFunction>(ScriptFunction.Schema, SchemaProperties.ScriptFunctions);
            result = this.FilterGetScriptFunctions(result);
            return result;
        }

        protected virtual IEnumerable<ScriptFunction> FilterGetScriptFunctions(IEnumerable<ScriptFunction> result)
        {
            return result;
        }

        public void More_ScriptFunctions(ScriptFunction toAdd)
        {
            // Attaches the function through AddToOpposite on the same navigation property that
            // GetScriptFunctions reads; no list is held here.
            this.AddToOpposite(toAdd, SchemaProperties.ScriptFunctions);
        }

        /// <summary>
        /// The static constructor creates the partial schema, and the first read of Schema finishes
        /// it against ScriptSpec.Schema and assigns all fifteen SchemaProperties fields.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if ((RawSchema == null))
            {
                RawSchema = new EntitySchema(typeof(ScriptRef), CreateEntity, "scriptref", "ScriptRef");
            }
            if (((partial == false)
                        && RawSchema.Partial))
            {
                EntitySchema rawSchema = RawSchema.FinishSchema(ScriptSpec.Schema);
                SchemaProperties.GUID = rawSchema.AddDataProperty(typeof(string), "GUID");
                SchemaProperties.FilePath = rawSchema.AddDataProperty(typeof(string), "FilePath");
                SchemaProperties.CallableName = rawSchema.AddDataProperty(typeof(string), "CallableName");
                SchemaProperties.Category = rawSchema.AddDataProperty(typeof(string), "Category");
                SchemaProperties.ScriptVersion = rawSchema.AddDataProperty(typeof(string), "ScriptVersion");
                SchemaProperties.LIST_OutputTypes = rawSchema.AddDataProperty(typeof(string), "LIST_OutputTypes");
                SchemaProperties.LIST_ParameterSets = rawSchema.AddDataProperty(typeof(string), "LIST_ParameterSets");
                SchemaProperties.DefaultParamSet = rawSchema.AddDataProperty(typeof(string), "DefaultParamSet");
                SchemaProperties.HelpSynopsis = rawSchema.AddDataProperty(typeof(string), "HelpSynopsis");
                SchemaProperties.HelpDescription = rawSchema.AddDataProperty(typeof(string), "HelpDescription");
                SchemaProperties.HelpNotes = rawSchema.AddDataProperty(typeof(string), "HelpNotes");
                SchemaProperties.HelpComponent = rawSchema.AddDataProperty(typeof(string), "HelpComponent");
                SchemaProperties.RequiresPSCore = rawSchema.AddDataProperty(typeof(bool), "RequiresPSCore");
                // The L navigation is tied by name to the MyScriptProxy_ID_PROP field and refers
                // to ScriptProxy.RawSchema, so these two classes can point at each other without
                // one finishing the other's schema.
                SchemaProperties.MyScriptProxy = rawSchema.AddNavLProperty("MyScriptProxy", ScriptProxy.RawSchema, "MyScriptProxy_ID_PROP");
                SchemaProperties.ScriptFunctions = rawSchema.AddNavRProperty("ScriptFunctions", ScriptFunction.RawSchema, "ParentScript");
            }
        }

        static ScriptRef()
        {
            InitializeSchema();
        }

        internal static EntitySchema RawSchema { get; private set; }

        public static new EntitySchema Schema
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
        public new EntitySchema StaticSchema
        {
            get
            {
                return Schema;
            }
        }

        public override void SetComputedProps()
        {
            // The base computation runs first, and afterwards both ID lists are overwritten:
            // RT_IDLIST_ScriptIDs from this script's own ID, and RT_IDLIST_ParamIDs from its
            // parameters.
            base.SetComputedProps();
            base.RT_IDLIST_ScriptIDs = IDList.ToSerializedIDs(this.ID, true);
            IEnumerable<ScriptParameter> myparams = GetMyScriptParameters();
            // shouldOrder is the negation of "ORDERED or NOVALIDATE is tagged" on
            // RT_IDLIST_ParamIDs, with a missing tag read as false. Example: neither tag present
            // gives false || false, so shouldOrder is true; with ORDERED set, it is false.
            bool shouldOrder = !(SchemaProperties.RT_IDLIST_ParamIDs.GetTag(DYNTAGS.ORDERED, false)
                        || SchemaProperties.RT_IDLIST_ParamIDs.GetTag(DYNTAGS.NOVALIDATE, false));
            base.RT_IDLIST_ParamIDs = IDList.ToSerializedIDs(myparams, shouldOrder);
        }

        /// <summary>
        /// Sorts the base-filtered parameters by Order; LINQ orderby is stable, so equal Order
        /// values keep the base sequence, and the sort runs only when the result is enumerated.
        /// </summary>
        protected override IEnumerable<ScriptParameter> FilterGetMyScriptParameters(IEnumerable<ScriptParameter> result)
        {
            return
                from p in base.FilterGetMyScriptParameters(result)
                orderby p.Order
                select p;
        }

        public static ScriptRef GetFromProxy(EntityContext ctx, long proxyID)
        {
            // A null context or a zero ID returns null without a lookup; a zero ID is what an
            // unlinked script holds in MyScriptProxy_ID.
            if (ctx == null || proxyID == 0)
                return null;

            // If no ScriptProxy with this ID is found, null is returned; otherwise the result is
            // whatever the proxy's MyScript navigation yields.
            ScriptProxy proxy = ctx.GetEntity<ScriptProxy>(proxyID);
            if (proxy != null)
                return proxy.MyScript;
            return null;
        }

        /// <summary>
        /// Returns this object when it is a PSScript; otherwise, for a ScriptFunction, returns its
        /// ParentScript when that parent is a PSScript; in any other case it returns null.
        /// </summary>
        public PSScript GetBaseScript()
        {
            PSScript basescript = this as PSScript;
            ScriptFunction func = this as ScriptFunction;
            if (basescript == null && func != null)
                basescript = func.ParentScript as PSScript;

            return basescript;
        }

        public RoleAssignment GetScriptOwner()
        {
            return GetMyOwner<RoleAssignment>(null);
        }

        /// <summary>
        /// Derives the numeric owner specifier and the display name from the account through
        /// ModelHelper, uses the account's context when none is given, and passes both to the
        /// ID-based overload; with a null account and no context, the overload obtains a context
        /// itself.
        /// </summary>
        public bool SetScriptOwner(RoleAssignment account, EntityContext ctx = null)
        {
            long spec = ModelHelper.GetOwnerSpecifier(account);
            string name = ModelHelper.GetOwnerName(account);
            if ((ctx == null) && (account != null))
            {
                ctx = account.GetContext();
            }
            return SetScriptOwner(spec, ctx, name);
        }

        public bool SetScriptOwner(long ownerID, EntityContext ctx = null, string ownername = null)
        {
            // A context is needed only to look up the owner name and, for a zombie, the proxy;
            // without one, IsZombieOrGetContext supplies this entity's context.
            if (ctx == null)
            {
                this.IsZombieOrGetContext(out ctx);
            }
            // The owner ID is written before either check, so a false return still leaves the new
            // MyOwner_ID on this script, while RT_OwnerName and the proxy stay as they were.
            MyOwner_ID = ownerID;
            if (ownername == null)
            {
                ownername = ModelHelper.GetOwnerName(ownerID, ctx);
            }
            // DbgAssertFormat returns whether its condition held, so a null owner name ends the
            // call here with false.
            if (!Util.Logging.Log.DALVIREN.DbgAssertFormat((ownername != null), "[{0}] No EntityContext to set Owner '{1}'! ({2})", this, ownerID, this.GUID))
            {
                return false;
            }

            RT_OwnerName = ownername;

            // A live entity reaches its proxy by navigation; for a zombie, the proxy is fetched
            // from the context by the stored MyScriptProxy_ID, and with no context it stays null.
            ScriptProxy proxy = null;
            if (!this.IsZombie())
            {
                proxy = this.MyScriptProxy;
            }
            else if (ctx != null)
            {
                proxy = ctx.GetEntity<ScriptProxy>(this.MyScriptProxy_ID);
            }

            if (!Util.Logging.Log.DALVIREN.DbgAssertFormat((proxy != null), "[{0}] No ScriptProxy:{1} to set Owner '{2}'! ({3})", this, this.MyScriptProxy_ID, ownerID, this.GUID))
            {
                return false;
            }
            // Copies the owner ID and name onto the linked proxy, so the script and its proxy
            // report the same owner.
            proxy.MyOwner_ID = ownerID;
            proxy.RT_OwnerName = ownername;
            return true;
        }
        /// <summary>
        /// These static holders are null until InitializeSchema's full branch assigns each of them.
        /// </summary>
        [System.Serializable()]
        public new class SchemaProperties : ScriptSpec.SchemaProperties
        {
            public static SchemaDataProperty GUID;

            public static SchemaDataProperty FilePath;

            public static SchemaDataProperty CallableName;

            public static SchemaDataProperty Category;

            public static SchemaDataProperty ScriptVersion;

            public static SchemaDataProperty LIST_OutputTypes;

            public static SchemaDataProperty LIST_ParameterSets;

            public static SchemaDataProperty DefaultParamSet;

            public static SchemaDataProperty HelpSynopsis;

            public static SchemaDataProperty HelpDescription;

            public static SchemaDataProperty HelpNotes;

            public static SchemaDataProperty HelpComponent;

            public static SchemaDataProperty RequiresPSCore;

            public static SchemaNavLProperty MyScriptProxy;

            public static SchemaNavRProperty ScriptFunctions;
        }
    }
}
