/*
 * Defines the ScriptProxy entity, which holds a tag list string, a lock flag with its lock owner,
 * an owner name and a last-edited time, and links to action items, one ScriptRef, script sequences
 * and scripted queries. Getters read protected backing fields. Setters ignore unchanged values and
 * pass real changes to the matching SchemaProperties entry. Each relation getter navigates through
 * a schema property and then passes the result through an overridable filter hook. The schema is
 * built in two stages: the static constructor creates a partial schema, and the first read of
 * Schema finishes it and fills the SchemaProperties fields that the setters and navigations depend
 * on.
 */
namespace Com.JalreNix.Base.ModelData
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
  using Com.JalreNix.Util.Entities.Framework;

    public class ScriptProxy : Proxy
    {
        /// <summary>
        /// The getters read these backing fields directly, but the setters never assign them; any
        /// change arrives through the matching SchemaProperties entry's SetData.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string IDLIST_Tags_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool Locked_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LockOwner_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Owner_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DateTime LastEdited_PROP;

        /// <summary>
        /// Every string starts empty rather than null and the lock flag starts off, so a new entity
        /// never exposes null text; zero ticks for LastEdited equals DateTime.MinValue.
        /// </summary>
        public ScriptProxy()
        {
            IDLIST_Tags_PROP = "";

            Locked_PROP = false;

            LockOwner_PROP = "";

            Owner_PROP = "";

            LastEdited_PROP = new DateTime(0);
        }

        /// <summary>
        /// Factory passed to the EntitySchema constructor in InitializeSchema; it returns a new
        /// instance carrying the constructor's defaults.
        /// </summary>
        internal static ScriptProxy CreateEntity()
        {
            return new ScriptProxy();
        }

        public virtual string IDLIST_Tags
        {
            get
            {
                return this.IDLIST_Tags_PROP;
            }
            set
            {
                // Assigning the current value returns here, so SetData runs only on a real change;
                // string == compares by value, so an equal but distinct string instance also stops
                // here.
                if ((this.IDLIST_Tags_PROP == value))
                {
                    return;
                }
                SchemaProperties.IDLIST_Tags.SetData(this, value);
            }
        }

        public virtual bool Locked
        {
            get
            {
                return this.Locked_PROP;
            }
            set
            {
                if ((this.Locked_PROP == value))
                {
                    return;
                }
                SchemaProperties.Locked.SetData(this, value);
            }
        }

        public virtual string LockOwner
        {
            get
            {
                return this.LockOwner_PROP;
            }
            set
            {
                if ((this.LockOwner_PROP == value))
                {
                    return;
                }
                SchemaProperties.LockOwner.SetData(this, value);
            }
        }

        public virtual string Owner
        {
            get
            {
                return this.Owner_PROP;
            }
            set
            {
                if ((this.Owner_PROP == value))
                {
                    return;
                }
                SchemaProperties.Owner.SetData(this, value);
            }
        }

        public virtual DateTime LastEdited
        {
            get
            {
                return this.LastEdited_PROP;
            }
            set
            {
                if ((this.LastEdited_PROP == value))
                {
                    return;
                }
                // DateTime == compares ticks and ignores Kind, so a value that differs only in
                // Kind counts as unchanged and never reaches SetData.
                SchemaProperties.LastEdited.SetData(this, value);
            }
        }

        public virtual IEnumerable<ActionContextItem> MyActionItems
        {
            get
            {
                return this.GetMyActionItems();
            }
        }

        public virtual IEnumerable<ActionContextItem> GetMyActionItems()
        {
            // NavigateN reads the many side through the MyActionItems navigation, whose opposite
            // end on ActionContextItem is MyScriptProxy; the result then goes through the filter
            // hook.
            IEnumerable<ActionContextItem> result = base.NavigateN<ActionContextItem>(ActionContextItem.Schema, SchemaProperties.MyActionItems);
            result = this.FilterGetMyActionItems(result);
            return result;
        }

        /// <summary>
        /// Subclasses override this to narrow or reorder the navigated items; ScriptRef overrides a
        /// hook of this kind to sort its parameters by Order.
        /// </summary>
        protected virtual IEnumerable<ActionContextItem> FilterGetMyActionItems(IEnumerable<ActionContextItem> result)
        {
            return result;
        }

        public void More_MyActionItems(ActionContextItem toAdd)
        {
            // No list is kept on this object; the item is attached through AddToOpposite with the
            // same navigation property that GetMyActionItems reads.
            this.AddToOpposite(toAdd, SchemaProperties.MyActionItems);
        }

        public virtual ScriptRef MyScript
        {
            get
            {
                return this.GetMyScript();
            }
        }

        public virtual ScriptRef GetMyScript()
        {
            // Navigate1 is used because this is a single reference; its opposite end is
            // ScriptRef's MyScriptProxy, which ScriptRef stores as MyScriptProxy_ID.
            ScriptRef result = base.Navigate1<ScriptRef>(ScriptRef.Schema, SchemaProperties.MyScript);
            result = this.FilterGetMyScript(result);
            return result;
        }

        protected virtual ScriptRef FilterGetMyScript(ScriptRef result)
        {
            return result;
        }

        public void More_MyScript(ScriptRef toAdd)
        {
            this.AddToOpposite(toAdd, SchemaProperties.MyScript);
        }

        public virtual IEnumerable<ScriptSequence> MyMNScriptSequences
        {
            get
            {
                return this.GetMyMNScriptSequences();
            }
        }

        public virtual IEnumerable<ScriptSequence> GetMyMNScriptSequences()
        {
            // Unlike the other relations, this one is registered with AddNavMNProperty, which is
            // also given MNScriptSequence's schema, and the class provides no More_ method for it.
            IEnumerable<ScriptSequence> result = base.NavigateN<ScriptSequence>(ScriptSequence.Schema, SchemaProperties.MyMNScriptSequences);
            result = this.FilterGetMyMNScriptSequences(result);
            return result;
        }

        protected virtual IEnumerable<ScriptSequence> FilterGetMyMNScriptSequences(IEnumerable<ScriptSequence> result)
        {
            return result;
        }

        public virtual IEnumerable<ActionContextItem> MyProfileActionContextItems
        {
            get
            {
                return this.GetMyProfileActionContextItems();
            }
        }

        public virtual IEnumerable<ActionContextItem> GetMyProfileActionContextItems()
        {
            // This is a second ActionContextItem navigation, whose opposite end is
            // MyProfileScriptProxy, kept apart from MyActionItems, whose opposite end is
            // MyScriptProxy.
            IEnumerable<ActionContextItem> result = base.NavigateN<ActionContextItem>(ActionContextItem.Schema, SchemaProperties.MyProfileActionContextItems);
            result = this.FilterGetMyProfileActionContextItems(result);
            return result;
        }

        protected virtual IEnumerable<ActionContextItem> FilterGetMyProfileActionContextItems(IEnumerable<ActionContextItem> result)
        {
            return result;
        }

        public void More_MyProfileActionContextItems(ActionContextItem toAdd)
        {
            this.AddToOpposite(toAdd, SchemaProperties.MyProfileActionContextItems);
        }

        public virtual IEnumerable<QueryScripted> MyQueryScripteds
        {
            get
            {
                return this.GetMyQueryScripteds();
            }
        }

        public virtual IEnumerable<QueryScripted> GetMyQueryScripteds()
        {
            IEnumerable<QueryScripted> result = base.NavigateN<QueryScripted>(QueryScripted.Schema, SchemaProperties.MyQueryScripteds);
            result = this.FilterGetMyQueryScripteds(result);
            return result;
        }

        protected virtual IEnumerable<QueryScripted> FilterGetMyQueryScripteds(IEnumerable<QueryScripted> result)
        {
            return result;
        }

        public void More_MyQueryScripteds(QueryScripted toAdd)
        {
            this.AddToOpposite(toAdd, SchemaProperties.MyQueryScripteds);
        }

        /// <summary>
        /// With partial true, only the bare EntitySchema is created; with partial false and the
        /// schema still partial, it is finished against Proxy.Schema and every SchemaProperties
        /// field is assigned.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if ((RawSchema == null))
            {
                RawSchema = new EntitySchema(typeof(ScriptProxy), CreateEntity, "scriptproxy", "ScriptProxy");
            }
            if (((partial == false)
                        && RawSchema.Partial))
            {
                // Related types are reached through RawSchema rather than Schema, so this only
                // needs their static constructors to have created their partial schemas and does
                // not force those schemas to finish here.
                EntitySchema rawSchema = RawSchema.FinishSchema(Proxy.Schema);
                SchemaProperties.IDLIST_Tags = rawSchema.AddDataProperty(typeof(string), "IDLIST_Tags");
                SchemaProperties.Locked = rawSchema.AddDataProperty(typeof(bool), "Locked");
                SchemaProperties.LockOwner = rawSchema.AddDataProperty(typeof(string), "LockOwner");
                SchemaProperties.Owner = rawSchema.AddDataProperty(typeof(string), "Owner");
                SchemaProperties.LastEdited = rawSchema.AddDataProperty(typeof(DateTime), "LastEdited");
                SchemaProperties.MyActionItems = rawSchema.AddNavRProperty("MyActionItems", ActionContextItem.RawSchema, "MyScriptProxy");
                SchemaProperties.MyScript = rawSchema.AddNavRProperty("MyScript", ScriptRef.RawSchema, "MyScriptProxy");
                SchemaProperties.MyMNScriptSequences = rawSchema.AddNavMNProperty("MyMNScriptSequences", ScriptSequence.RawSchema, MNScriptSequence.RawSchema, false);
                SchemaProperties.MyProfileActionContextItems = rawSchema.AddNavRProperty("MyProfileActionContextItems", ActionContextItem.RawSchema, "MyProfileScriptProxy");
                SchemaProperties.MyQueryScripteds = rawSchema.AddNavRProperty("MyQueryScripteds", QueryScripted.RawSchema, "MyScriptProxy");
                // Both RM navigations name MyMMProfileScriptProxies as the opposite end, on
                // ActionContextItem and QueryScripted respectively.
                SchemaProperties.MyRMProfileActions = rawSchema.AddNavRMProperty("MyRMProfileActions", ActionContextItem.RawSchema, "MyMMProfileScriptProxies");
                SchemaProperties.MyRMQueryScripteds = rawSchema.AddNavRMProperty("MyRMQueryScripteds", QueryScripted.RawSchema, "MyMMProfileScriptProxies");
            }
        }

        static ScriptProxy()
        {
            // Uses the default partial true, so loading the type only creates RawSchema and
            // registers no properties.
            InitializeSchema();
        }

        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Each read asks for the full schema and finishes it on first use; the SchemaProperties
        /// fields stay null until this getter or another full initialization has run.
        /// </summary>
        public static new EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Instance access goes through the static Schema getter, so it also finishes the schema
        /// when only an instance is at hand.
        /// </summary>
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

#pragma warning disable 0108

        /// <summary>
        /// The result depends only on whether the base class reports associated entities.
        /// </summary>
        public override bool DoSerializeOnShrink()

#pragma warning restore 0108

        {
            return base.HasAssociatedEntities();
        }

        /// <summary>
        /// Unlike the relation getters, this one takes an explicit context, navigates by
        /// JobControl's own MyScriptProxy_ID property and applies no filter hook.
        /// </summary>
        public virtual IEnumerable<JobControl> GetMyJobControls(EntityContext jobcontext)
        {
            return this.NavigateN<JobControl>(jobcontext, JobControl.SchemaProperties.MyScriptProxy_ID);
        }

        /// <summary>
        /// These static holders are null until InitializeSchema's full branch assigns each of them.
        /// </summary>
        [System.Serializable()]
        public new class SchemaProperties : Proxy.SchemaProperties
        {
            public static SchemaDataProperty IDLIST_Tags;

            public static SchemaDataProperty Locked;

            public static SchemaDataProperty LockOwner;

            public static SchemaDataProperty Owner;

            public static SchemaDataProperty LastEdited;

            public static SchemaNavRProperty MyActionItems;

            public static SchemaNavRProperty MyScript;

            public static SchemaNavMNProperty MyMNScriptSequences;

            public static SchemaNavRProperty MyProfileActionContextItems;

            public static SchemaNavRProperty MyQueryScripteds;

            public static SchemaNavRMProperty MyRMProfileActions;

            public static SchemaNavRMProperty MyRMQueryScripteds;
        }
    }
}
