using System;

namespace Com.JalreNix.Util.Entities.Framework {
    /// <summary>
    /// Reverse of an aggregation: the target schema's SchemaNavLMProperty named oppositePtr lists
    /// the owner's ID. Holds no data of its own.
    /// </summary>
    public class SchemaNavRMProperty : PropertySchema {
        private readonly string _OppositeName;

        public SchemaNavRMProperty(EntitySchema owner, string name, EntitySchema target, string oppositePtr)
        : base(owner, name) {
            TargetSchema = target;
            _OppositeName = oppositePtr;
        }
        public EntitySchema TargetSchema { get; private set; }

        public SchemaNavLMProperty GetOpposite() { return TargetSchema.GetPropertySchema<SchemaNavLMProperty>(_OppositeName); }

        protected override string GetPropertyTypeName() { return TargetSchema != null  ?  TargetSchema.ClassName  :  String.Empty; }
        public override EntitySchema GetNavigationTarget() { return TargetSchema; }
        protected override string GetNavigationMultiplicity() { return "* <-"; }
    }
}
