/*
 * Describes a navigation to a single target entity, stored as an Int64 data property that holds
 * the target's ID. Setting the navigation checks the target's schema, turns a null target into ID
 * 0 and writes the ID through the regular SetData. That write applies the READONLY rule, the
 * LastChanged stamp and the change notification. It reports the target class as its type and "->
 * 1" as its multiplicity.
 */
using System;
using System.Runtime.CompilerServices;
using System.Data.SqlTypes;
using System.Reflection.Emit;
using System.Linq.Expressions;
using Com.JalreNix.Util.Entities.Framework;
using System.Runtime.Serialization.Json;

namespace Com.JalreNix.Util.Entities.Framework {
    public class SchemaNavLProperty : SchemaDataProperty {
        /// <summary>
        /// The default storage name is the property name plus "_ID_PROP". The CLR type is Int64, so
        /// the stored value must be a long.
        /// </summary>
        public SchemaNavLProperty(EntitySchema owner, string name, EntitySchema target, string internalname="") 
        :   base(owner, name, Type.GetType("System.Int64"), (String.IsNullOrEmpty(internalname)  ?  name + "_ID_PROP"  :  internalname)) {
            TargetSchema = target;
        }
        public EntitySchema TargetSchema { get; private set; }

        #region Link Operations
        public void SetNavEntity(BaseEntity fromEntity, BaseEntity toEntity) {
            // The target must be an entity whose schema is TargetSchema or derived from it.
            // Otherwise an ArgumentException is thrown before any write.
            if (toEntity != null && !TargetSchema.IsDerivedSchema(toEntity.VirtualSchema))
                throw new ArgumentException(string.Format("Can't set a {0}.{1} navigation property to a '{2}' type entity", Owner.ClassName, Name, toEntity.ClassName));
            SetNavEntity(fromEntity, toEntity == null ? 0L : toEntity.ID);
        }

        public void SetNavEntity(BaseEntity fromEntity, Int64 toID) { SetData(fromEntity, toID); }
        #endregion Link Operations


        protected override string GetPropertyTypeName() { return TargetSchema != null  ?  TargetSchema.ClassName  :  String.Empty; }
        public override EntitySchema GetNavigationTarget() { return TargetSchema; }  // Overrides PropertySchema
        protected override string GetNavigationMultiplicity() { return "-> 1"; }  // Overrides PropertySchema
    }
}
