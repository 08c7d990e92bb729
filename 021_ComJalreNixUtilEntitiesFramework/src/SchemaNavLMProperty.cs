using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.JalreNix.Util.Entities.Framework {
    /// <summary>
    /// Aggregation ("pointer-to-many"): the target IDs are stored as a serialized ID list string
    /// in the owner, by default in the field "IDLIST_name_PROP".
    /// </summary>
    public class SchemaNavLMProperty : SchemaDataProperty {
        public SchemaNavLMProperty(EntitySchema owner, string name, EntitySchema target, string internalname = "")
        : base(owner, name, typeof(String), (String.IsNullOrEmpty(internalname)  ?  "IDLIST_" + name + "_PROP"  :  internalname)) {
            TargetSchema = target;
        }
        public EntitySchema TargetSchema { get; private set; }

        /// <summary>
        /// Stores the IDs of toEntities; the list is normalized (sorted, no duplicates) unless
        /// the property is tagged ORDERED.
        /// </summary>
        public void SetNavEntities(BaseEntity fromEntity, IEnumerable<BaseEntity> toEntities) {
            var list = (toEntities ?? Enumerable.Empty<BaseEntity>()).Where(e => e != null).ToList();
            foreach (var e in list)
                if (!TargetSchema.IsDerivedSchema(e.VirtualSchema))
                    throw new ArgumentException(string.Format("Can't set a {0}.{1} navigation property to a '{2}' type entity", Owner.ClassName, Name, e.ClassName));
            SetData(fromEntity, IDList.ToSerializedIDs(list, !GetTag(DYNTAGS.ORDERED, false)));
        }

        protected override string GetPropertyTypeName() { return TargetSchema != null  ?  TargetSchema.ClassName  :  String.Empty; }
        public override EntitySchema GetNavigationTarget() { return TargetSchema; }
        protected override string GetNavigationMultiplicity() { return "-> *"; }
    }
}
