/*
 * Defines Target, a TargetConnection subclass with one boolean data value and a reverse navigation
 * to the TargetItems that point at it. It also decides how a target is treated for local execution
 * and display. LocalKind checks the target's ID first and its ComputerName second, and falls back
 * to the parent's result. RT_DisplayValue uses IsLocalLoopback, IsLocalImpersonate and
 * IsLocalRunAs to pick a fixed label, or otherwise shows ComputerName. The schema is finished
 * lazily against TargetConnection.Schema on the first read of Schema.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Base.ModelData
{
    public partial class Target : TargetConnection
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool LogonBatch_PROP = false;
        public Target() : base()
        {
        }
        internal static new Target CreateEntity()
        {
            return new Target();
        }
        public virtual bool LogonBatch
        {
            get
            {
                return LogonBatch_PROP;
            }
            set
            {
                // The setter returns early when the value is unchanged. Otherwise SetData receives
                // the value, and the backing field is not assigned here.
                if ((this.LogonBatch_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.LogonBatch.SetData(this, value);
                    return;
                }
            }
        }

        /// <summary>
        /// The property is recomputed on every access by navigating again, not cached.
        /// </summary>
        public virtual IEnumerable<TargetItem> MyTargetItemsVia => GetMyTargetItemsVia();

        // Nav Properties

        public virtual IEnumerable<TargetItem> GetMyTargetItemsVia()
        {
            // Multi-valued navigation over the reverse property registered on TargetItem's
            // MyViaTarget link, so it yields the TargetItems whose MyViaTarget points at this
            // Target.
            IEnumerable<TargetItem> T_RETURN = this.NavigateN<TargetItem>(TargetItem.Schema, SchemaProperties.MyTargetItemsVia);
            T_RETURN = FilterGetMyTargetItemsVia(T_RETURN);
            return T_RETURN;
        }
        virtual protected IEnumerable<TargetItem> FilterGetMyTargetItemsVia(IEnumerable<TargetItem> result)
        {
            return result;
        }
        /// <summary>
        /// Adds the item through AddToOpposite on the reverse property, meaning the link is made
        /// from the TargetItem side rather than stored on this Target.
        /// </summary>
        public void More_MyTargetItemsVia(TargetItem toAdd) => this.AddToOpposite(toAdd, SchemaProperties.MyTargetItemsVia);

        static Target()
        {
            InitializeSchema();
        }
        public new class SchemaProperties : TargetConnection.SchemaProperties
        {
            static public SchemaDataProperty LogonBatch;
            static public SchemaNavRProperty MyTargetItemsVia;
        }
        internal new static EntitySchema RawSchema { get; private set; }
        static private void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(
                    typeof(Target),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "target",
                    "Target"
                );
            }
            if (partial == false && RawSchema.Partial == true)
            {
                // The parent schema passed in is TargetConnection.Schema, not BaseEntity.Schema,
                // so Target's descriptors sit on top of the connection-level ones.
                var schema = RawSchema.FinishSchema(TargetConnection.Schema);
                SchemaProperties.LogonBatch = schema.AddDataProperty(typeof(bool), "LogonBatch");
                // Registers a reverse navigation that depends on TargetItem declaring a link named
                // MyViaTarget.
                SchemaProperties.MyTargetItemsVia = schema.AddNavRProperty("MyTargetItemsVia", TargetItem.RawSchema, "MyViaTarget");
            }
        }
        static public new EntitySchema Schema
        {
            get
            {
                InitializeSchema(partial: false);
                return RawSchema;
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema => Schema;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema => Schema;

        public override string RT_DisplayValue
        {
            get
            {
                // The checks run in a fixed order, and the first match wins. ComputerName is
                // returned only when none of the three local checks match.
                if (IsLocalLoopback())
                {
                    return WellKnownStrings.TargetLocalLoopback;
                }
                else if (IsLocalImpersonate())
                {
                    return WellKnownStrings.TargetLocalImpersonate;
                }
                else if (IsLocalRunAs())
                {
                    return WellKnownStrings.TargetLocalRunAs;
                }
                else
                {
                    return ComputerName;
                }
            }
        }

        /// <summary>
        /// The navigation result is materialised with ToList before serialisation, so the IDs
        /// reflect the items at the moment of this read.
        /// </summary>
        public override string RT_IDLIST_ViaParents => IDList.ToSerializedIDs(GetMyTargetItemsVia().ToList(), true);

        public override LocalExecutionTypes LocalKind
        {
            get
            {
                // Both string comparisons below use this trimmed value with "" as its fallback.
                string computerNameTrimmed = StrHelper.GetTrimmed(this.ComputerName, "");
                // The well-known ID checks come before any ComputerName test, so these two records
                // keep their kind whatever name they hold.
                if (this.ID == WellKnownIDs.ID_TARGETITEM_LOCALEXECUTION)
                {
                    return LocalExecutionTypes.LocalRunAs;
                }
                else if (this.ID == WellKnownIDs.ID_TARGETITEM_LOCALHOST)
                {
                    return LocalExecutionTypes.LocalLoopback;
                }
                else if (string.IsNullOrEmpty(computerNameTrimmed))
                {
                    return LocalExecutionTypes.LocalImpersonate;
                }
                else if (computerNameTrimmed.Equals("."))
                {
                    return LocalExecutionTypes.LocalRunAs;
                }
                else if (computerNameTrimmed.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                {
                    return LocalExecutionTypes.LocalLoopback;
                }
                else
                {
                    // Any other name, such as a remote host, defers to TargetConnection's own
                    // rule.
                    return base.LocalKind;
                }
            }
        }

    }
}
