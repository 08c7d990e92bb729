using System;

namespace Com.JalreNix.Util.Entities.Framework {
    /// <summary>
    /// Reverse ("pointer-to-many") navigation: holds no data of its own; the link is the NavL
    /// property named oppositePtr on the target schema that points back at the owner.
    /// </summary>
    public class SchemaNavRProperty : PropertySchema {
        private readonly string _OppositeName;

        public SchemaNavRProperty(EntitySchema owner, string name, EntitySchema target, string oppositePtr)
        : base(owner, name) {
            TargetSchema = target;
            _OppositeName = oppositePtr;
        }
        public EntitySchema TargetSchema { get; private set; }

        /// <summary>
        /// Looked up on each call, because the target schema may still be partial when this
        /// property is added.
        /// </summary>
        public virtual SchemaNavLProperty GetOpposite() { return TargetSchema.GetPropertySchema<SchemaNavLProperty>(_OppositeName); }

        protected override string GetPropertyTypeName() { return TargetSchema != null  ?  TargetSchema.ClassName  :  String.Empty; }
        public override EntitySchema GetNavigationTarget() { return TargetSchema; }
        protected override string GetNavigationMultiplicity() { return "<- *"; }
    }
}
