/*
 * Describes one property of an entity schema and moves its value into and out of entities.
 * PropertySchema holds the owner schema and the name, and has navigation hooks that return nothing
 * unless a subclass overrides them. SchemaDataProperty adds a CLR type and an internal storage
 * name, and sends every read and write through the entity's _GetOwnProp and _SetOwnProp. A write
 * first goes through tag checks, integer widening, an exact type check and UTC correction of
 * dates. It then may stamp LastChanged_PROP and raise a change notification. Compare reads the
 * stored value through the typed GetData overloads and orders it against a given value.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Data.SqlTypes;
using System.Reflection.Emit;
using System.Linq.Expressions;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using System.Diagnostics;


namespace Com.JalreNix.Util.Entities.Framework {
    [DebuggerDisplay("{DebuggerDisplay,nq}", Type = "PropertySchema")]
    public abstract class PropertySchema : TaggedClass {
        protected abstract string GetPropertyTypeName();

        /// <summary>
        /// Formats as "Owner.Name:  Multiplicity Type". A plain data property has an empty
        /// multiplicity, so it shows as, for example, "Order.Total:   System.Int64".
        /// </summary>
        protected String DebuggerDisplay { get { return String.Format("{0}.{1}:  {2} {3}", Owner.ClassName, Name, Multiplicity, PropertyType); } }
        public override string ToString() { return DebuggerDisplay; }
        
        /// <summary>
        /// The qualified text "Owner.ClassName.name" goes to the TaggedClass base. Owner and Name
        /// are set only here and cannot change later.
        /// </summary>
        protected PropertySchema(EntitySchema owner, string name)
        : base(owner.ClassName + "." + name){
            { Owner = owner;  Name = name; }
        }

        public EntitySchema Owner { get; private set; }
        public string Name { get; private set; }
        public string PropertyType { get { return GetPropertyTypeName(); } }
        public string Multiplicity { get { return GetNavigationMultiplicity(); } }

        /// <summary>
        /// Only the name decides this, through BaseEntity.IsFrameworkProperty.
        /// EntitySchema.DataProperties uses it to leave framework properties out.
        /// </summary>
        public bool IsFrameworkProperty() { return BaseEntity.IsFrameworkProperty(Name); }
        /// <summary>
        /// True only for subclasses that override GetNavigationTarget to return a schema.
        /// </summary>
        public bool IsNavigationType() { return GetNavigationTarget() != null; }

        public virtual EntitySchema GetNavigationTarget() { return null; }  // Overridden in SchemaNavLProperty
        protected virtual string GetNavigationMultiplicity() { return String.Empty; }  // Overridden in SchemaNavLProperty
    }


    /// <summary>
    /// SchemaDataProperty - Describes a CLR/EntityMember data property
    /// CLR data properties are in BaseEntity. There are syntax, semantics and performance reasons to have copies of those CLR properties in Entity schemata (this), and on-Entity.
    /// PropertySchema.GetData/SetData read and write data to EntitySchema-described, dynamic entity properties of their given type
    /// </summary>
    public class SchemaDataProperty : PropertySchema {
        /// <summary>
        /// Lets a subclass pick its own storage name. Props starts as none, and the debug assertion
        /// reports a null type.
        /// </summary>
        protected SchemaDataProperty(EntitySchema owner, string name, Type type, string internalname)
        : base(owner, name) { 
            { InternalName = internalname;  ClrType = type;  Props = EntityProps.IS_NONE;
                Log.FrmWrk.DbgAssert(type != null, "Property CLR type missing!");
            }
        }
        /// <summary>
        /// Data is stored under the name plus "_PROP". For example, a property named "Total" is
        /// stored as "Total_PROP".
        /// </summary>
        public SchemaDataProperty(EntitySchema owner, string name, Type type, EntityProps props) 
        : base(owner, name) { 
            { InternalName = name + "_PROP";  ClrType = type;  Props = props;
                Log.FrmWrk.DbgAssert(type != null, "Property CLR type missing!");
            }
        }
        public Type ClrType { get; private set; }
        public EntityProps Props { get; private set; }
        protected string InternalName { get; private set; }
        /// <summary>
        /// Subclasses override this. SchemaNavLProperty, for example, reports the target class name
        /// instead of the CLR type.
        /// </summary>
        protected override string GetPropertyTypeName() { return ClrType != null  ?  ClrType.FullName  :  String.Empty; }


        /// <summary>
        /// Read-only and computed properties are not copied. The copy goes through the public
        /// SetData, so the target entity gets a LastChanged stamp and a change notification.
        /// </summary>
        public void CopyData(BaseEntity toEntity, BaseEntity fromEntity) {
            if (HasTag(DYNTAGS.READONLY) || HasTag(DYNTAGS.COMPUTED))
                return;

            var value = GetData(fromEntity);
            SetData(toEntity, value);
        }
        
        /// <summary>
        /// A READONLY property only raises a debug assertion and leaves the entity untouched.
        /// Otherwise the value is written with a LastChanged stamp, and the notification is raised
        /// after the store.
        /// </summary>
        public void SetData(BaseEntity entity, object value) {
            if (HasTag(DYNTAGS.READONLY)) {
                Log.FrmWrk.DbgAssertFormat(!HasTag(DYNTAGS.READONLY), "Ignoring {0}.{1}.SetData - READONLY dyntag", entity.ClassName, Name);
                return;
            }
            SetData(entity, value, /*changeLastChanged=*/true);
            entity.RaisePropertyChangedNotification(this);
        }
        /// <summary>
        /// Skips the READONLY check, the LastChanged stamp and the change notification. It still
        /// applies the type check and the conversions of the protected SetData.
        /// </summary>
        internal void SetDataPrivileged(BaseEntity entity, object value) { SetData(entity, value, /*changeLastChanged=*/false); }

        /// <summary>
        /// protected virtual SetData() - route to the correct FindSetPropertySetter() method
        /// </summary>
        protected virtual void SetData(BaseEntity entity, object value, bool changeLastChanged) {
            // Both debug assertions require the entity's schema to be this property's owner or
            // derived from it, and the property to be non-VIRTUAL.
            EntitySchema entSchema = entity.VirtualSchema;
            Log.FrmWrk.DbgAssertFormat(Owner.IsDerivedSchema(entSchema),
                "Framework reflection schema mismatch! Entity type {0} is not a {1} schema (for property '{2}').", entSchema, Owner, Name);
            Log.FrmWrk.DbgAssertFormat(!HasTag(DYNTAGS.VIRTUAL), "Can't low-level write VIRTUAL property {0}.{1}", entity.ToStringD(), Name);

            // Widening runs before the type check so that narrower integers and enums can match.
            // For example, a short 7 written to an Int64 property becomes 7L and passes.
            var valueToSet = CorrectIntType(value);
            // The runtime type must equal ClrType exactly, so an Int64 value written to an Int32
            // property throws. A null value skips this check and the date correction.
            if (valueToSet != null && ClrType != valueToSet.GetType())
                throw new ArgumentException("FATAL: Can't set a '" + valueToSet.GetType().FullName + "' value to a '" + GetPropertyTypeName() + "' schema element.");

            if (valueToSet is DateTime)
                valueToSet = CorrectDateType(entity, (DateTime)valueToSet);

            // The entity stores the value under InternalName, not under the public Name.
            entity._SetOwnProp(this, InternalName, valueToSet);

            // LastChanged_PROP is stamped with the current UTC time only for normal writes.
            // Properties tagged RUNTIME, COMPUTED or NOCHANGE never change it.
            if (changeLastChanged && !HasTag(DYNTAGS.RUNTIME) && !HasTag(DYNTAGS.COMPUTED) && !HasTag(DYNTAGS.NOCHANGE))
                entity.LastChanged_PROP = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the raw stored object with no conversion. The typed overloads below unbox this
        /// result.
        /// </summary>
        public virtual object GetData(BaseEntity entity) { 
            var entSchema = entity.VirtualSchema;
            Log.FrmWrk.DbgAssertFormat(Owner.IsDerivedSchema(entSchema), 
                "Framework reflection schema mismatch! Entity type {0} is not a {1} schema (for property '{2}').", entSchema, Owner, Name);
            if (HasTag(DYNTAGS.VIRTUAL))
                Log.FrmWrk.DbgAssertFormat("Can't low-level read VIRTUAL property {0}.{1}", entity.ToStringD(), Name);
            return entity._GetOwnProp(this, InternalName);
        }
        
        #region Methods for specific result types  -----------------------------------

        /// public methods to store and retrieve a propName-specific value into a BaseEntity:
        public string GetData(BaseEntity entity, out String value) { value =   (string)GetData(entity); return value; }
        /// <summary>
        /// Each overload unboxes the stored object, so it must be of exactly the requested type.
        /// The value is both written to the out parameter and returned.
        /// </summary>
        public bool GetData(BaseEntity entity, out Boolean value) { value =     (Boolean)GetData(entity); return value; }
        public Int64 GetData(BaseEntity entity, out Int64 value) { value =      (Int64)GetData(entity); return value; }
        public Int32 GetData(BaseEntity entity, out Int32 value) { value =      (Int32)GetData(entity); return value; }
        public DateTime GetData(BaseEntity entity, out DateTime value) { value = (DateTime)GetData(entity); return value; }
        #endregion Methods for specific result types  --------------------------------

        #region Comparison ops

        /// <summary>
        /// Compares without regard to case by default.
        /// </summary>
        public int Compare(BaseEntity entity, Object value) { return Compare(entity, value, true); }
        /// <summary>
        /// Returns a negative number, zero or a positive number as this entity's stored value is
        /// less than, equal to or greater than value.
        /// </summary>
        public int Compare(BaseEntity entity, Object value, Boolean ignoreCase) {
            // When another entity is passed, the same property is read from that entity, so two
            // entities are compared on this property.
            if (value is BaseEntity)
                return Compare(entity, GetData((BaseEntity)value), ignoreCase);

            // Uses ordinal comparison, either ignoring case or exact, and not culture rules.
            if (ClrType == typeof(String)) { 
                String val;
                GetData(entity, out val);
                if (ignoreCase)
                    return String.Compare(val, (String)value, StringComparison.OrdinalIgnoreCase);
                else
                    return String.Compare(val, (String)value, StringComparison.Ordinal);
            }
            if (ClrType == typeof(bool)) {
                Boolean val;
                GetData(entity, out val);
                return val.CompareTo((Boolean)value);
            } 
            // The comparand goes through CorrectIntType. An Int32-backed enum therefore compares
            // like its number.
            if (ClrType == typeof(int)) {
                int val;
                GetData(entity, out val);
                return val.CompareTo( (Int32)CorrectIntType(value) );
            } 
            // For Int64, the comparand is widened first, so an Int16, an Int32 or an enum can be
            // compared with a long property.
            if (ClrType == typeof(long)) {
                long val;
                GetData(entity, out val);
                return val.CompareTo( (Int64)CorrectIntType(value) );
            } 
            if (ClrType == typeof(DateTime)) {
                DateTime val;
                GetData(entity, out val);
                return val.CompareTo((DateTime)value);
            } 

            // Any other CLR type reaches this debug assertion and compares as less (-1).
            Log.FrmWrk.DbgAssertFormat(false, "FATAL: SchemaDataProperty.Compare element type unhandled: {0}", GetPropertyTypeName());
            return -1;
        }
        #endregion Comparison ops

#region Value Handlers

        /// <summary>
        /// Dates in year 2000 or later are converted to UTC. Earlier dates pass through unchanged.
        /// </summary>
        protected DateTime CorrectDateType(BaseEntity entity, DateTime t) {
            if (t.Year >= 2000) {
                var d = t.ToUniversalTime();
                // ToUniversalTime leaves a UTC value as it is and treats both Local and
                // Unspecified as local time. The assertion reports only non-UTC input on entities
                // that are not zombies.
                if (t.Kind != DateTimeKind.Utc  &&  !entity.IsZombie())  // zombies get loaded with computed kind-unspecified dates
                    Log.FrmWrk.DbgAssertFormat("DateTime is not UTC: DateTime {0}.{1} is {2}! Will convert to UTC. ({3} -> {4})", entity.ToStringD(), Name, t.Kind, t, d);
                return d;
            }
            return t; 
        }

        /// <summary>
        /// Null stays null. Enums are reduced to their numbers. For an Int64 property, Int16 and
        /// Int32 values are widened to long, and every other value is cast to Int64.
        /// </summary>
        protected object CorrectIntType(object o) { 
            if (o == null)
                return o;

            // An enum whose underlying type is Int32 becomes an Int32 value. Every other enum is
            // cast to Int64.
            if (o is Enum) { // fix .Net not accepting easy casting from implicit to explicit handling of enum types
                if (Enum.GetUnderlyingType(o.GetType()) == typeof(Int32))
                    o = (Int32)o;
                else
                    o = (Int64)o;
            }

            if (ClrType == typeof(Int64)) {
                long value = 0;
                if (o.GetType() == typeof(Int16))  // coz of Access
                    value = (Int16)o;
                else if (o.GetType() == typeof(Int32))  // coz of Access
                    value = (Int32)o;
                else 
                    value = (Int64)o;
                return value;
            }
            return o;
        }
#endregion Value Handlers
    } // class SchemaDataProperty
} // namespace
