/*
 * Holds the runtime schema of one entity class: its CLR type, a factory delegate, its parent
 * schema and its property schemata. A schema is built in two steps. The constructor leaves it
 * partial, and FinishSchema links the parent and copies the parent's properties in. Lookups, tag
 * resolution and the derivation tests then walk the Parent chain. Properties sit in an ordered
 * list and also in a registry that does not care about case. The registry holds each property
 * under its plain name and under its owner-qualified name. Two single-slot semaphores are handed
 * out so that callers can serialize schema work and entity creation.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Entities.Framework {
    [DebuggerDisplay("{DebuggerDisplay, nq}", Type = "EntitySchema")]
    public sealed class EntitySchema : TaggedClass {
        private string DebuggerDisplay { get { return String.Format("EntitySchema {0}: {1} attributes", ClassName, PropertyCount); } }
        public override string ToString() { return ClassName; }

        public delegate BaseEntity CreationDelegate();
        public string ClassName { get; private set; }
        public string ClassKey { get; private set; }
        public Type ClrType { get; private set; }
        private CreationDelegate _creationDelegate;
        public EntitySchema Parent { get; private set; }
        public Boolean Abstract { get; private set; }
        public Boolean Partial { get; private set; }
        public string RawXmlSchema { get; set; }  // XSD of the model class, as generated
        /// <summary>
        /// Each semaphore is created with one slot, so only one caller at a time can hold it.
        /// Callers must acquire and release it themselves.
        /// </summary>
        public SemaphoreSlim GetSchemaLock()   { return _LockObject1; }
        public SemaphoreSlim GetCreationLock() { return _LockObject2; }

        /// <summary>
        /// Uses case-insensitive keys. Each property appears twice, under "Name" and under
        /// "OwnerClassKey.Name".
        /// </summary>
        private IDictionary<string, PropertySchema> _PropertySchemaRegistry { get; set; }
        /// <summary>
        /// Keeps properties in the order they were added. It drives PropertyCount and every
        /// enumeration.
        /// </summary>
        private List<PropertySchema> _PropertySchemata { get; set; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public int PropertyCount { get { return _PropertySchemata.Count; } }

        /// <summary>
        /// The ClassKey that marks the many-to-many link entity schema, checked by IsMNEntity.
        /// </summary>
        internal static string MNCLASSKEY = "mnentity";
        internal static string MNCLASSNAME = "MNEntity";

        #region Construction

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly SemaphoreSlim _LockObject1 = new SemaphoreSlim(1,1);
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly SemaphoreSlim _LockObject2 = new SemaphoreSlim(1,1);

        /// <summary>
        /// A null creation delegate makes the schema abstract. The table name becomes ClassKey and
        /// the tagged name, and the short name becomes ClassName.
        /// </summary>
        public EntitySchema(Type clrType, CreationDelegate creationMethod, string pTableName, string pShortName)
        : base(pTableName)
        {
            _PropertySchemaRegistry = new Dictionary<string, PropertySchema>(StringComparer.OrdinalIgnoreCase);
            _PropertySchemata       = new List<PropertySchema>();

            ClrType           = clrType;
            _creationDelegate = creationMethod;
            ClassKey          = pTableName;
            ClassName         = pShortName;
            Parent            = null;
            Abstract          = (creationMethod == null);
            Partial           = true;
        }
        
        /// <summary>
        /// Finishing twice only triggers a debug assertion. The second call links nothing and just
        /// leaves Partial false.
        /// </summary>
        public EntitySchema FinishSchema(EntitySchema parent = null) {
            Log.FrmWrk.DbgAssertFormat(Partial, "Multiple schema completion! Schema {0} is already finished", ClassName);
            // The schema whose ClassKey is "base" gets no parent and inherits nothing. Every other
            // schema defaults to BaseEntity.Schema as its parent.
            if (Partial && !ClassKey.Equals("base")) {
                Parent = (parent != null)  ?  parent  :  BaseEntity.Schema;
                // Inherited properties keep the parent as their Owner, so their qualified key uses
                // the parent's ClassKey. A name already present in this schema makes
                // Dictionary.Add throw.
                foreach (PropertySchema ps in Parent._PropertySchemata)
                    _AddProperty(ps);
            } 
            Partial = false;
            return this;
        }
        #endregion Construction

#region Instantiation
        /// <summary>
        /// An abstract schema reaches the debug assertion and returns null instead of an entity.
        /// </summary>
        internal BaseEntity CreateEntity() {
            Log.FrmWrk.DbgAssertFormat(!Partial, "Incomplete schema! Schema {0} is partially created", ClassName);
            if (_creationDelegate != null)
                return _creationDelegate.Invoke();
            Log.FrmWrk.DbgAssertFormat(_creationDelegate != null, "FATAL: Schema {0} is missing the creation delegate - abstract?", ClassName);
            return null;
        }
#endregion Instantiation

#region Tags
        /// Inhibit inherited tags
        public bool HasOwnTag(string name) { return base.HasTag(name); }

        /// Inhibit inherited tags
        public string GetOwnTag(string name, string defaultval) { return base.GetTag(name,defaultval); }

        /// Return an existing tag value from this schema, or, if value is not defined, from the appropriate parent schema
        override public string GetTag(string name, string defaultval = "") {
            // The nearest schema in the chain that defines the tag wins. A child's value therefore
            // hides the parent's. Before FinishSchema there is no Parent, so only own tags are
            // found.
            for (var schema = this; schema != null; schema = schema.Parent)
                if (schema.HasOwnTag(name))
                    return schema.GetOwnTag(name, defaultval);
            return defaultval;
        }

        /// Return if this schema, or, if value is not defined, parents define name
        override public bool HasTag(string name) {
            for (var schema = this; schema != null; schema = schema.Parent)
                if (schema.HasOwnTag(name))
                    return true;
            return false;
        }
#endregion Tags

#region Find Getters/Setters
        public PropertySchema GetPropertySchema(string name) {
            // A name can be plain or owner-qualified, such as "Name" or "order.Name", and matching
            // ignores case. An unknown name returns null.
            if (_PropertySchemaRegistry.Keys.Contains(name))
                return _PropertySchemaRegistry[name];
            return null;
        }
        /// <summary>
        /// Returns null both when the name is unknown and when the property is not of the requested
        /// subclass.
        /// </summary>
        public PropertySchemaType GetPropertySchema<PropertySchemaType>(string name) where PropertySchemaType: PropertySchema {
            if (_PropertySchemaRegistry.Keys.Contains(name))
                return _PropertySchemaRegistry[name] as PropertySchemaType;
            return null;
        }
        /// <summary>
        /// Keeps SchemaDataProperty instances and their subclasses, which include
        /// SchemaNavLProperty, but leaves out names that BaseEntity marks as framework properties.
        /// </summary>
        public IEnumerable<SchemaDataProperty> DataProperties { get { return _PropertySchemata.Where(ps => !ps.IsFrameworkProperty()).OfType<SchemaDataProperty>(); } }
        public IEnumerable<PropertySchema> NavigationProperties { get { return _PropertySchemata.Where(ese => ese.IsNavigationType()); } }

        public IEnumerable<PropertySchemaType> GetSpecificMembers<PropertySchemaType>() where PropertySchemaType: PropertySchema {
            return _PropertySchemata.Where(ps => ps is PropertySchemaType).Select(ps => (PropertySchemaType)ps);
        }
        /// <summary>
        /// Keeps only properties declared by this schema, not inherited ones, and of the requested
        /// type.
        /// </summary>
        public IEnumerable<PropertySchemaType> FilterOwnProperties<PropertySchemaType>(IEnumerable<PropertySchema> properties) where PropertySchemaType: PropertySchema {
            return properties.Where(p => p.Owner == this).OfType<PropertySchemaType>();
        }

        /// <summary>
        /// The new property is owned by this schema and registered at once. A duplicate name throws
        /// from the registry.
        /// </summary>
        public SchemaDataProperty AddDataProperty(Type t, string name, EntityProps props) {
            SchemaDataProperty p = new SchemaDataProperty(this, name, t, props);
            _AddProperty(p);
            return p;
        }
        /// <summary>
        /// The literal 0 converts implicitly to an EntityProps with no flags set.
        /// </summary>
        public SchemaDataProperty AddDataProperty(Type t, string name) { return AddDataProperty(t, name, 0); }

        private void _AddProperty(PropertySchema ps) {
            _PropertySchemata.Add(ps);
            // Both keys must be unused. Adding the same name twice, or a name that a parent
            // already supplied, throws ArgumentException.
            _PropertySchemaRegistry.Add(ps.Name, ps);
            _PropertySchemaRegistry.Add(ps.Owner.ClassKey+"."+ps.Name, ps);
        }

#region Linkage Properties
        public SchemaNavLProperty AddNavLProperty(string name, EntitySchema targetSchema, string navname = "") {
            SchemaNavLProperty p = new SchemaNavLProperty(this, name, targetSchema, navname);
            _AddProperty(p);
            return p;
        }

        public SchemaNavRProperty AddNavRProperty(string name, EntitySchema targetSchema, string oppositePtr) {
            SchemaNavRProperty p = new SchemaNavRProperty(this, name, targetSchema, oppositePtr);
            _AddProperty(p);
            return p;
        }

        public SchemaNavLMProperty AddNavLMProperty(string name, EntitySchema targetSchema, string navname = "") {
            SchemaNavLMProperty p = new SchemaNavLMProperty(this, name, targetSchema, navname);
            _AddProperty(p);
            return p;
        }

        public SchemaNavRMProperty AddNavRMProperty(string name, EntitySchema targetSchema, string oppositePtr) {
            SchemaNavRMProperty p = new SchemaNavRMProperty(this, name, targetSchema, oppositePtr);
            _AddProperty(p);
            return p;
        }

        public SchemaNavMNProperty AddNavMNProperty(string name, EntitySchema targetSchema, EntitySchema MNSchema, Boolean oppIsB) {
            SchemaNavMNProperty p = new SchemaNavMNProperty(this, name, targetSchema, MNSchema, oppIsB);
            _AddProperty(p);
            return p;
        }

#endregion Linkage Properties
#endregion Find Getters/Setters

#region Utilities
        /// <summary>
        /// Climbs until the parent is null, BaseEntity.Schema or BaseOwnedEntity.Schema. For a
        /// chain C -&gt; B -&gt; BaseEntity.Schema, it returns B.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public EntitySchema BaseSchema {
            get {
                var schema = this;
                while (schema.Parent != null 
                && schema.Parent != BaseEntity.Schema 
                && schema.Parent != BaseOwnedEntity.Schema)
                    schema = schema.Parent;
                return schema;
            }
        }
        public static EntitySchema GetBaseSchema(EntitySchema schema) { return schema.BaseSchema; }

        /// <summary>
        /// This schema is the possible ancestor here. It returns true when derived equals this
        /// schema or any of derived's parents. A null derived gives false.
        /// </summary>
        public bool IsDerivedSchema(EntitySchema derived) { 
            Log.FrmWrk.DbgAssertFormat(!Partial, "Incomplete schema! Schema {0} is partially created", ClassName);
            while (derived != null) {
                if (this.Equals(derived))
                    return true;
                derived = derived.Parent;
            }
            return false;
        }

        public static Boolean IsDerivedSchema(EntitySchema parent, EntitySchema derived) { return parent.IsDerivedSchema(derived); }

        public Boolean IsMNEntity() { return ClassKey == MNCLASSKEY; }

        /// <summary>
        /// True when this schema or any ancestor has the many-to-many ClassKey.
        /// </summary>
        public Boolean IsMNEntityType() {
            Log.FrmWrk.DbgAssertFormat(!Partial, "Incomplete schema! Schema {0} is partially created", ClassName);
            for (var schema = this; schema != null; schema = schema.Parent)
                if (schema.IsMNEntity())
                    return true;
            return false;
        }
#endregion Utilities

    } // class EntitySchema
} // namespace
