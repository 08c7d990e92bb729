using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData {
    /// <summary>
    /// Links an action to one of its targets. The schema is finished on first read of Schema, after both ends exist.
    /// </summary>
    public class MNActionTarget : MNEntity<ActionContext, TargetItem> {
        public MNActionTarget(){ }
        internal static MNActionTarget CreateEntity(){ return new MNActionTarget(); }

        /// <summary>
        /// The action end of the link (ToM); the target end is ToN. Null stores NullID.
        /// </summary>
        public ActionContext MyActionContext { get { return GetToM(); } set { SetMyActionContext(value); } }
        public void SetMyActionContext(ActionContext value) { ToM_ID = (value == null ? WellKnownIDs.NullID : value.ID); }
        public TargetItem GetMyTargetItem() { return GetToN(); }
        public void SetMyTargetItem(TargetItem value) { ToN_ID = (value == null ? WellKnownIDs.NullID : value.ID); }

        #region Class EntitySchema Definition
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(MNActionTarget), CreateEntity, "mnactiontarget", "MNActionTarget"); }
            if(!partial && RawSchema.Partial) {
                MNActionTarget.InitMNSchemata(ActionContext.RawSchema, TargetItem.RawSchema);
                RawSchema.FinishSchema(MNEntity<ActionContext, TargetItem>.Schema);
            }
        }

        static MNActionTarget(){ MNActionTarget.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }
        #endregion
    }

    /// <summary>
    /// Links a target container to one of its contained targets. The schema is finished on first read of Schema, after both ends exist.
    /// </summary>
    public class MNContainerTarget : MNEntity<TargetContainer, TargetItem> {
        public MNContainerTarget(){ }
        internal static MNContainerTarget CreateEntity(){ return new MNContainerTarget(); }

        /// <summary>
        /// Container end (ToM) and contained target end (ToN). Null stores NullID.
        /// </summary>
        public TargetContainer GetMyContainer() { return GetToM(); }
        public void SetMyContainer(TargetContainer value) { ToM_ID = (value == null ? WellKnownIDs.NullID : value.ID); }
        public TargetItem GetMyTarget() { return GetToN(); }
        public void SetMyTarget(TargetItem value) { ToN_ID = (value == null ? WellKnownIDs.NullID : value.ID); }

        #region Class EntitySchema Definition
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(MNContainerTarget), CreateEntity, "mncontainertarget", "MNContainerTarget"); }
            if(!partial && RawSchema.Partial) {
                MNContainerTarget.InitMNSchemata(TargetContainer.RawSchema, TargetItem.RawSchema);
                RawSchema.FinishSchema(MNEntity<TargetContainer, TargetItem>.Schema);
            }
        }

        static MNContainerTarget(){ MNContainerTarget.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }
        #endregion
    }

    /// <summary>
    /// Restricts a role assignment (account) to an action. The schema is finished on first read of Schema, after both ends exist.
    /// </summary>
    public class MNRoleActionRestriction : MNEntity<ActionContextItem, RoleAssignment> {
        public MNRoleActionRestriction(){ }
        internal static MNRoleActionRestriction CreateEntity(){ return new MNRoleActionRestriction(); }

        /// <summary>
        /// Action end (ToM) and account end (ToN). Null stores NullID.
        /// </summary>
        public ActionContextItem GetActionContextItem() { return GetToM(); }
        public void SetActionContextItem(ActionContextItem value) { ToM_ID = (value == null ? WellKnownIDs.NullID : value.ID); }
        public RoleAssignment GetRoleAssignment() { return GetToN(); }
        public void SetRoleAssignment(RoleAssignment value) { ToN_ID = (value == null ? WellKnownIDs.NullID : value.ID); }

        #region Class EntitySchema Definition
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(MNRoleActionRestriction), CreateEntity, "mnroleactionrestriction", "MNRoleActionRestriction"); }
            if(!partial && RawSchema.Partial) {
                MNRoleActionRestriction.InitMNSchemata(ActionContextItem.RawSchema, RoleAssignment.RawSchema);
                RawSchema.FinishSchema(MNEntity<ActionContextItem, RoleAssignment>.Schema);
            }
        }

        static MNRoleActionRestriction(){ MNRoleActionRestriction.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }
        #endregion
    }

    /// <summary>
    /// Links a script proxy into a script sequence. The schema is finished on first read of Schema, after both ends exist.
    /// </summary>
    public class MNScriptSequence : MNEntity<ScriptProxy, ScriptSequence> {
        public MNScriptSequence(){ }
        internal static MNScriptSequence CreateEntity(){ return new MNScriptSequence(); }

        #region Class EntitySchema Definition
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(MNScriptSequence), CreateEntity, "mnscriptsequence", "MNScriptSequence"); }
            if(!partial && RawSchema.Partial) {
                MNScriptSequence.InitMNSchemata(ScriptProxy.RawSchema, ScriptSequence.RawSchema);
                RawSchema.FinishSchema(MNEntity<ScriptProxy, ScriptSequence>.Schema);
            }
        }

        static MNScriptSequence(){ MNScriptSequence.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }
        #endregion
    }

}
