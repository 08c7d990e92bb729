using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Threading;

using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Util.Entities.Framework
{
    [DebuggerDisplay("{DebuggerDisplay, nq}", Type = "BaseEntity")]
    public class BaseEntity : PrivateBag, IComparable<BaseEntity>, IEquatable<BaseEntity>,
      INotifyPropertyChanged
    {
        // Make sure you update SQL scripts when changing the values!
        public static readonly long UNSAVED_OBJECT = 0;
        public static readonly long RUNTIME_ID = long.MinValue;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EntityContext _Context;

        /// <summary>
        /// Publish uses this context and reports false while it is null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal EntityContext ContextToPublish;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal DateTime LastChanged_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal DateTime Created_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long UseCount_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string DisplayName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string Comment_PROP;

        #region Debug/Reporting

        // Used for Db.SaveChanges(); must not be VIRTUAL.
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public long ID { get; set; }
          /// <summary>
          /// The setter accepts and discards any value. LastChanged changes only through
          /// __SetFrmwkProp, CopyData or the internal field.
          /// </summary>
          [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public DateTime LastChanged { get { return LastChanged_PROP; } set { } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public DateTime Created { get { return Created_PROP; } set { } }

        /// <summary>
        /// Assignments are discarded. The count changes only through IncrementUseCount,
        /// ResetUseCount, __SetFrmwkProp or CopyData.
        /// </summary>
        public long UseCount { get { return UseCount_PROP; } set { } }

        public long IncrementUseCount()
        {
            // Atomic, so concurrent callers each get a distinct new value. From 5, two calls
            // return 6 and 7.
            return Interlocked.Increment(ref UseCount_PROP);
        }

        public long ResetUseCount(long initialValue = 0)
        {
            // Returns the count before the reset, not initialValue.
            return Interlocked.Exchange(ref UseCount_PROP, initialValue);
        }

        /// <summary>
        /// Names are matched ignoring case, and unknown names are ignored silently. A null name
        /// throws before anything is set.
        /// </summary>
        public static void __SetFrmwkProp(BaseEntity entity, string name, DateTime value)
        {
            if (name.Equals("LastChanged", StringComparison.OrdinalIgnoreCase))
            {
                entity.LastChanged_PROP = value;
            }
            else if (name.Equals("Created", StringComparison.OrdinalIgnoreCase))
            {
                entity.Created_PROP = value;
            }
        }

        public static void __SetFrmwkProp(BaseEntity entity, string name, long value)
        {
            if (name.Equals("ID", StringComparison.OrdinalIgnoreCase))
            {
                entity.ID = value;
            }
            // This is not an else-if, but the two names differ, so at most one branch runs.
            if (name.Equals("UseCount", StringComparison.OrdinalIgnoreCase))
            {
                // This write bypasses Interlocked, unlike IncrementUseCount and ResetUseCount.
                entity.UseCount_PROP = value;
            }
        }

        /// <summary>
        /// DisplayName and Comment are not framework properties, even though they are declared on
        /// this class.
        /// </summary>
        public static bool IsFrameworkProperty(string name)
        {
            return name.Equals("ID", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("LastChanged", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("Created", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("UseCount", StringComparison.OrdinalIgnoreCase);
        }

        // Shadow the class name with the model class name
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string ClassKey { get { return VirtualSchema.ClassKey; } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string ClassName { get { return VirtualSchema.ClassName; } }

        /// <summary>
        /// Example output is "{ClassKey}:42", with " !ZOMBIE!" appended when the entity has no
        /// context. The ID is not considered here.
        /// </summary>
        protected virtual string DebuggerDisplay { get { return string.Format("{0}:{1}{2}", ClassKey, ID, _Context == null ? " !ZOMBIE!" : ""); } }

        public override string ToString()
        {
            return DebuggerDisplay;
        }

        public string ToStringD()
        {
            return ToString() + "('" + DisplayName + "')";
        }

        // Tempted to extend the EntityContext as a helper function, but need to be able to access it from EntityContext class itself (as well).
        public static string DbgString(BaseEntity entity)
        {
            if (entity == null) return "NULL";
            return entity.ToString();
        }

        public static string DbgString<EntityType>(IEnumerable<EntityType> entities)
          where EntityType : BaseEntity
        {
            // The sequence is enumerated up to three times: FirstOrDefault, the ID list and Count.
            // A lazy query runs once for each.
            EntityType en = entities.FirstOrDefault();
            if (en == null)
            {
                // typeof in string concatenation yields the full CLR type name, while the
                // non-empty case below uses the schema's ClassName.
                return "'" + typeof(EntityType) + "[0]'";
            }
            string eIDs = IDList.ToSerializedIDs(entities);
            return "'" + en.StaticSchema.ClassName + "[" + entities.Count() + "]:" + eIDs + "'";
        }

        public static string DbgStringDisplay(BaseEntity entity)
        {
            if (entity == null) return "NULL";
            return entity.ToStringD();
        }

        public string DbgStringDisplay() { return ToStringD(); }

        public static string DbgString(EntitySchema schema, long id)
        {
            return schema.ClassName + ":" + id;
        }

        public static string DbgString(string classname, long id)
        {
            return classname + ":" + id;
        }

        public static string DbgString<EntityType>(long id)
          where EntityType : BaseEntity
        {
            // This uses the CLR type name, not the schema ClassName that the overloads above use.
            return DbgString(typeof(EntityType).Name, id);
        }

        public static string DisplayList(IEnumerable<BaseEntity> entities)
        {
            return IDList.DisplayList(entities);
        }

        #endregion

        #region Comparer

        /// <summary>
        /// This comparer delegates to Equals, so both schema and ID must match. Two nulls compare
        /// equal.
        /// </summary>
        public class EntityComparer : IEqualityComparer<BaseEntity>
        {
            public bool Equals(BaseEntity x, BaseEntity y)
            {
                if (x == null && y == null) return true;
                if (x == null || y == null) return false;
                return x.Equals(y);
            }

#pragma warning disable 1591
            public int GetHashCode(BaseEntity entity)
            {
                if (entity == null) return 0;
                return entity.GetHashCode();
            }
#pragma warning restore 1591
        }

        public class EntityComparer<EntityType> : IEqualityComparer<EntityType>
          where EntityType : BaseEntity
        {
            public bool Equals(EntityType x, EntityType y)
            {
                if (x == null && y == null) return true;
                if (x == null || y == null) return false;
                // This comparer looks only at ID and ignores the schema, so entities of different
                // types with the same ID count as equal here but not under EntityComparer. The
                // hash still comes from GetHashCode, which is also ID-only, so the two agree.
                return x.ID == y.ID;
            }

#pragma warning disable 1591
            public int GetHashCode(EntityType entity)
            {
                if (entity == null) return 0;
                return entity.GetHashCode();
            }
#pragma warning restore 1591
        }
        
        public class EntityCComparer : IComparer<BaseEntity>
        {
            public int Compare(BaseEntity x, BaseEntity y)
            {
                // A null x sorts before anything, including another null. A null y is passed on to
                // CompareTo.
                if (x == null) return -1;
                return x.CompareTo(y);
            }
        }

        #endregion Comparer

        public string DisplayName
        {
            get { return DisplayName_PROP; }
            set
            {
                if (DisplayName_PROP == value) return;
                // SchemaProperties.DisplayName is assigned here only inside
                // InitializeSchema(partial: false), so Schema must have been read before this
                // setter changes a value. Equal values return early without calling SetData.
                SchemaProperties.DisplayName.SetData(this, value);
            }
        }

        public string Comment
        {
            get { return Comment_PROP; }
            set
            {
                // Same rule as DisplayName: an unchanged value returns before SetData, and a
                // change needs the finished schema.
                if (Comment_PROP == value) return;
                SchemaProperties.Comment.SetData(this, value);
            }
        }

        // DYNBASE
        /// <summary>
        /// Constructor using base constructor for Entities that still are just zombies, but later becoming "real" entities with give id by Repository.AddEntity() -> CreatePrivateEntity().
        /// </summary>
        protected BaseEntity()
        {
            ID = UNSAVED_OBJECT;
            // Created and LastChanged read the clock separately, so they can differ by a tick.
            LastChanged_PROP = DateTime.UtcNow;
            Created_PROP = DateTime.UtcNow;
            UseCount_PROP = 0;
            DisplayName_PROP = string.Empty;
            Comment_PROP = string.Empty;

            _Context = null;
        }

        /// <summary>
        /// Constructor using base constructor to stuff repository-created entites with pulled DB-id.
        /// </summary>
        /// <param name="id">DB-generated ID</param>
        protected BaseEntity(long id)
        {
            ID = id;
            LastChanged_PROP = DateTime.UtcNow;
            Created_PROP = DateTime.UtcNow;
            UseCount_PROP = 0;
            DisplayName_PROP = string.Empty;
            Comment_PROP = string.Empty;

            _Context = null;
        }

        // We could also make this a DataProperty, but kept native implementation because Framework properties are special:
        // We don't wanna have layers because we update, compare and copy these properties all the time.
        // We need to update the PrivateBag in any case.

        private System.Reflection.FieldInfo GetProp(SchemaDataProperty property, string internalName)
        {
            // GetDeclaredField sees only fields declared on that exact type, so the loop walks
            // from the runtime type up through each base. That is how private fields declared in
            // BaseEntity, such as DisplayName_PROP, are reached from a subclass. The nearest
            // declaration wins, and null is returned after the hierarchy is exhausted.
            Type type = GetType();
            FieldInfo field = null;
            while (field == null && type != null)
            {
                var typeinfo = type.GetTypeInfo();
                field = typeinfo.GetDeclaredField(internalName);
                type = typeinfo.BaseType;
            }
            return field;
        }

        internal void _SetOwnProp(SchemaDataProperty property, string internalName, object value)
        {
            FieldInfo field = GetProp(property, internalName);
            if (field == null)
            {
                Log.FrmWrk.DbgAssertFormat(field != null, "FATAL: No Reflection field Set access; reflection failed to set field {0}.{1} of {2}",
                                      property.Owner.ClassName, property.Name, ToStringD());
                return;
            }
            // FieldInfo.SetValue throws ArgumentException when value does not fit the field's
            // type. A missing field is only asserted and the entity is left unchanged.
            field.SetValue(this, value);
        }

        internal object _GetOwnProp(SchemaDataProperty property, string internalName)
        {
            FieldInfo field = GetProp(property, internalName);
            if (field == null)
            {
                Log.FrmWrk.DbgAssertFormat(field != null, "FATAL: No Reflection field Get access; reflection failed to get field {0}.{1} of {2}",
                                      property.Owner.ClassName, property.Name, ToStringD());
                // A missing field yields null, which callers cannot tell apart from a field
                // holding null.
                return null;
            }
            return field.GetValue(this);
        }

        #region Schema-related

        /// <summary>
        /// This may still be partial. Read Schema to get the finished one.
        /// </summary>
        public static EntitySchema RawSchema { get; private set; }

        public class SchemaProperties
        {
            public static SchemaDataProperty ID;
            public static SchemaDataProperty LastChanged;
            public static SchemaDataProperty Created;
            public static SchemaDataProperty UseCount;
            public static SchemaDataProperty DisplayName;
            public static SchemaDataProperty Comment;
        }

        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(BaseEntity), null, "base", "BaseEntity");
                // DYNTAGS.VIRTUAL - there is no DB or DAO (Data access object) for this class in.
                // Frmwk.Schema can be partial, we support partially created schemas.
            }

            // Framework properties are added only on the first request for a finished schema while
            // RawSchema is still partial. Until then every SchemaProperties field is null.
            if (!partial && RawSchema.Partial)
            {
                // Not partial anymore, finish schema creation:
                EntitySchema schema = RawSchema.FinishSchema();

                // Add framework properties (ID, Created, LastChanged):
                SchemaProperties.ID = schema.AddDataProperty(typeof(long), "ID", EntityProps.PROP_EXCLUDE_SERIALIZE);
                // ID, LastChanged, Created and UseCount are READONLY and set through
                // __SetFrmwkProp. DisplayName and Comment stay writable through their setters.
                SchemaProperties.ID.SetTag(DYNTAGS.READONLY, true);
                SchemaProperties.LastChanged = schema.AddDataProperty(typeof(DateTime), "LastChanged");
                SchemaProperties.LastChanged.SetTag(DYNTAGS.READONLY, true);
                SchemaProperties.Created = schema.AddDataProperty(typeof(DateTime), "Created");
                SchemaProperties.Created.SetTag(DYNTAGS.READONLY, true);
                SchemaProperties.UseCount = schema.AddDataProperty(typeof(long), "UseCount");
                SchemaProperties.UseCount.SetTag(DYNTAGS.READONLY, true);
                SchemaProperties.DisplayName = schema.AddDataProperty(typeof(string), "DisplayName");
                SchemaProperties.Comment = schema.AddDataProperty(typeof(string), "Comment");
            }
        }

        static BaseEntity()
        {
            // The static constructor only creates the partial schema. The framework properties are
            // added on the first read of Schema.
            InitializeSchema(partial: true);
        }

        public static EntitySchema Schema
        {
            // Every read of Schema calls InitializeSchema, which does nothing after the first
            // completed run.
            get { InitializeSchema(partial: false); return RawSchema; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual EntitySchema VirtualSchema { get { return Schema; } }

        /// <summary>
        /// Static members bind at compile time, so StaticSchema returns BaseEntity's Schema
        /// whatever the runtime type is. VirtualSchema is the per-type one.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return Schema; } }

        #endregion

        #region CompareTo implementations

        public override bool Equals(object obj)
        {
            BaseEntity other = obj as BaseEntity;
            return this.Equals(other);
        }

        public override int GetHashCode()
        {
            // The hash is the ID cut to 32 bits, so equal entities always hash alike, but
            // different IDs can collide. In an unchecked context 4294967297 becomes 1, and both
            // UNSAVED_OBJECT (0) and RUNTIME_ID (long.MinValue) become 0. Entities of different
            // schemas with the same ID share a hash but are unequal.
            return (int)ID;
        }

        public int CompareTo(BaseEntity other)
        {
            // A non-null entity sorts before null. Otherwise entities are ordered by ClassName
            // with the current culture, then by ID. For example, "A:9" sorts before "B:1".
            if (other == null) return -1;
            int rc = ClassName.CompareTo(other.ClassName);
            if (rc != 0) return rc;
            return ID.CompareTo(other.ID);
        }

        /// <summary>
        /// IEquatable Equals implementation. Since this method implements IEquatable, it will not do any type casting.
        /// Passing <code>null</code> as parameter will always lead to inequality.
        /// Also, equality comparison between entities of a different type (i.e. subclass type) is asserted to be false.
        /// This method only determines equality (i.e. NOT inequality) between entities of the SAME type.
        /// </summary>
        /// <param name="other">reference to an entity that will be compared to the current instance</param>
        /// <returns><code>true</code> if both references reference entities of the SAME type and have the same ID,
        /// <code>false</code> otherwise.</returns>
        public bool Equals(BaseEntity other)
        {
            if (other == null) return false;
            // Schemas are compared by reference, so a subclass instance and a base instance with
            // the same ID are unequal. Two unsaved entities of one schema (both ID 0) are equal.
            if (VirtualSchema != other.VirtualSchema) return false;
            return this.ID == other.ID;
        }

        #endregion CompareTo implementations

        #region Property tools

        /// <summary>Copies all data from one entity to decendand - which is not the clone point of the source, according to schema inheritance - entity.</summary>
        /// <param name="to">decendant entity to copy the data to</param>
        /// <param name="from">source entity to copy the data from</param>
        /// <param name="withFrmwkProps">set to true to also copy framework properties (Created, UseCount) and LastChanged</param>
        public static void CopyData(BaseEntity to, BaseEntity from, bool withFrmwkProps = false)
        {
            // ID and trivial-compare properties are left out by default. Callers wanting other
            // rules pass their own mask to the overload below.
            EntityProps iExclude = EntityProps.PROP_EXCLUDE_ID | EntityProps.PROP_EXCLUDE_TRIVIAL_COMPARE;

            CopyData(to, from, iExclude, withFrmwkProps);
        }

        /// <summary>Copies all data from another entity into this one, as the static CopyData(this, from, withFrmwkProps).</summary>
        public void CopyData(BaseEntity from, bool withFrmwkProps = false) { CopyData(this, from, withFrmwkProps); }

        /// <summary>Copies all data from one entity to decendand - which is not the clone point of the source, according to schema inheritance - entity.</summary>
        /// <param name="to">decendant entity to copy the data to</param>
        /// <param name="from">source entity to copy the data from</param>
        /// <param name="iExclude">bitmask of properties to exclude when copying data</param>
        /// <param name="withFrmwkProps">set to true to also copy framework properties (Created, UseCount, LastChanged)</param>
        public static void CopyData(BaseEntity to, BaseEntity from, EntityProps iExclude, bool withFrmwkProps = false)
        {
            // The source's schema drives the copy. The target must carry every field that schema
            // describes, which holds for the same type or a descendant.
            foreach (SchemaDataProperty e in from.VirtualSchema.DataProperties)
            {
                if (!e.Props.Has(iExclude))
                {
                    e.CopyData(to, from);
                }
            }
            if (withFrmwkProps)
            {
                // The framework values are written straight to the fields, bypassing the ignored
                // public setters and any SetData notification.
                to.Created_PROP = from.Created;
                to.UseCount_PROP = from.UseCount;
                to.LastChanged_PROP = from.LastChanged_PROP;
            }
        }

        /// <summary>Returns if other is different from this.</summary>
        /// <param name="other">other entity to compare to</param>
        /// <returns>true if differences were detected, false otherwise</returns>
        public virtual bool HasChanged(BaseEntity other)
        {
            // Inequality, including a null other, counts as a change and returns before other is
            // dereferenced. Only identity and the two timestamps are compared, not data
            // properties.
            if (!Equals(other)) return true;
            if (Created_PROP != other.Created_PROP) return true;
            return LastChanged_PROP != other.LastChanged_PROP;
        }

        public virtual void SetComputedProps() { }

        public static void SetComputedProps(IEnumerable<BaseEntity> entities)
        {
            ASRuntime sw = new ASRuntime();
            foreach (BaseEntity row in entities)
            {
                if (row != null)
                    row.SetComputedProps();
            }
            var elapsed = sw.Elapsed;
            if (elapsed.TotalSeconds > 5)
            {
                BaseEntity entity = entities.FirstOrDefault();
                string classname = entity != null ? entity.ClassName : "none";
                Log.FrmWrk.WarnFormat("Took {0} for SetComputedProps to update {1} entities ({2})!", elapsed, entities.Count(), classname);
            }
        }

        public static void SetComputedProps(BaseEntity entity)
        {
            if (entity != null)
                entity.SetComputedProps();
        }

        public virtual bool DoSerializeOnShrink() { return true; }

        #endregion Property tools

        #region Navigation methods

        /// <summary>
        /// Traverses/Navigates along a 'Pointer-to-One' schema element (single one-to-many (LP) relation) to find an entity.
        /// </summary>
        /// <typeparam name="EntityType">expected type of entity to be retrieved (convenience assertion)</typeparam>
        /// <param name="target">target schema to use (convenience assertion)</param>
        /// <param name="sl">navigation 'Pointer-to-One' schema element outgoing from this entity</param>
        /// <returns>the target EntityType of the one-to-many navigated relation (or null if none matching was found)</returns>
        public EntityType Navigate1<EntityType>(EntitySchema target, SchemaNavLProperty sl)
            where EntityType : BaseEntity
        {
            Log.FrmWrk.DbgAssertFormat(!target.Partial, "Incomplete schema! Schema {0} is partially created", target.ClassName);

            // The explicit cast throws InvalidCastException when the target has another type. A
            // null result passes through.
            return (EntityType)Navigate1(sl);
        }

        /// <summary>
        /// Traverses/Navigates along a 'Pointer-to-One' schema element (single one-to-many (LP) relation) to find an entity.
        /// </summary>
        /// <typeparam name="EntityType">expected type of entity to be retrieved (convenience assertion)</typeparam>
        /// <param name="se">navigation 'Pointer-to-One' schema element outgoing from this entity</param>
        /// <returns>the target EntityType of the one-to-many navigated relation (or null if none matching was found)</returns>
        internal EntityType Navigate1<EntityType>(SchemaNavLProperty se)
            where EntityType : BaseEntity
        {
            return (EntityType)Navigate1(se);
        }

        /// <summary>
        /// Traverses/Navigates along a 'Pointer-to-One' schema element (single one-to-many (LP) relation) to find an entity.
        /// </summary>
        /// <param name="se">navigation 'Pointer-to-One' schema element outgoing from this entity</param>
        /// <returns>the target EntityType of the one-to-many navigated relation (or null if none matching was found)</returns>
        internal BaseEntity Navigate1(SchemaNavLProperty se)
        {
            EntityContext ctx;
            // A zombie yields null. The stored foreign ID is never read in that case.
            if (IsZombieOrGetContext(out ctx)) return null;

            // The assertion does not stop execution, and the lookup below still runs.
            if (se.HasTag(DYNTAGS.VIRTUAL))
            {
                // Low-level access attempt of virtual member is always an error (virtual navigation properties do not exist in database)!
                Log.FrmWrk.DbgAssertFormat("Can't low-level navigate VIRTUAL navigation property {0}.{1}",
                  ToStringD(), se.Name);
            }

            EntitySchema target = se.TargetSchema;
            long id;
            se.GetData(this, out id);

            return ctx.GetEntity(target, id);
        }

        /// <summary>
        /// Traverses/Navigates to another context along a 'Pointer-to-One' schema element (single one-to-many (L) relation) to find an entity.
        /// </summary>
        /// <typeparam name="EntityType">expected type of entity to be retrieved (convenience assertion)</typeparam>
        /// <param name="ctx">target context to use</param>
        /// <param name="se">'Pointer-to-One' schema element outgoing from this entity</param>
        /// <returns>the target EntityType of the one-to-many navigated relation in another context (or null if none matching was found)</returns>
        public EntityType Navigate1<EntityType>(EntityContext ctx, SchemaDataProperty se)
            where EntityType : BaseEntity
        {
            // Consider relaxing this by allowing Navigate1 on other fields, e.g. navigate by natural keys (OOP natural programming)
            // - as long as there is a unique index on the field!

            if (se.HasTag(DYNTAGS.VIRTUAL))
            {
                // Low-level access attempt of virtual member is always an error (virtual navigation properties do not exist in database)!
                Log.FrmWrk.DbgAssertFormat("Can't low-level navigate VIRTUAL foreign-context navigation property {0}.{1}",
                  ToStringD(), se.Name);
            }
            long id;
            se.GetData(this, out id);
            return ctx.GetEntity<EntityType>(id);
        }

        /// <summary>
        /// Traverses/Navigates along a 'Pointer-to-Many' schema element (1 Source One -> Target Multiple, i.e. like an inverse one-to-many (LP) relation) to find entities.
        /// This is also known as an inverted one-to-many relation, where we define a schema element on the target entity to issue a reverse search on the original M many -> 1 one query.
        /// Intended for convenience and administrative access only - this method is slow, because it will always perform a complete query into the context.
        /// </summary>
        /// <typeparam name="EntityType">expected type of entity referenced by query element sr (convenience assertion)</typeparam>
        /// <param name="target">target entity type schema to use (convenience assertion)</param>
        /// <param name="sr">'Pointer-to-Many' schema element outgoing from this entity</param>
        /// <returns>the first EntityType of the many-to-one inverted relation (or null if none matching was found)</returns>
        public EntityType Navigate1<EntityType>(EntitySchema target, SchemaNavRProperty sr)
            where EntityType : BaseEntity
        {
            IEnumerable<EntityType> result = NavigateN<EntityType>(target, sr);
            // NavigateN is lazy, so each Count() and the FirstOrDefault below run the full scan
            // again. More than one match is asserted, but the first is still returned.
            if (result.Count() > 1)
            {
                Log.FrmWrk.DbgAssertFormat(false, "Invalid model data - {0} '{1}' entities point to ->0..1 relation {2}.{3} ({4})",
                  result.Count(), target.ClassName, ClassName, sr.Name, sr.Multiplicity);
            }
            return result.FirstOrDefault();
        }

        /// <summary>
        /// Traverses/Navigates along a 'Pointer-to-Many' schema element (1 Source One -> Target Multiple, i.e. like an inverse one-to-many (LP) relation) to find entities.
        /// This is also known as an inverted one-to-many relation, where we define a schema element on the target entity to issue a reverse search on the original M many -> 1 one query.
        /// Intended for convenience and administrative access only - this method is slow, because it will always perform a complete query into the context.
        /// </summary>
        /// <param name="sr">'Pointer-to-Many' schema element outgoing from this entity</param>
        /// <returns>the first entity of the many-to-one inverted relation (or null if none matching was found)</returns>
        public BaseEntity Navigate1(SchemaNavRProperty sr)
        {
            EntitySchema target = sr.TargetSchema;
            IEnumerable<BaseEntity> result = NavigateN(target, sr);
            if (result.Count() > 1)
            {
                Log.FrmWrk.DbgAssertFormat(false, "Invalid model data - {0} '{1}' entities point to ->0..1 relation {2}.{3} ({4})",
                  result.Count(), target.ClassName, ClassName, sr.Name, sr.Multiplicity);
            }
            return result.FirstOrDefault();
        }

        /// <summary>
        /// Traverses/Navigates along a 'Pointer-to-Many' schema element (1 Source One -> Target Multiple, i.e. like an inverse one-to-many (LP) relation) to find entities.
        /// This is also known as an inverted one-to-many relation, where we define a schema element on the target entity to issue a reverse search on the original M many -> 1 one query.
        /// Intended for convenience and administrative access only - this method is slow, because it will always perform a complete query into the context.
        /// </summary>
        /// <typeparam name="EntityType">expected type of entity referenced by query element se (convenience assertion)</typeparam>
        /// <param name="target">target entity type schema to use (convenience assertion)</param>
        /// <param name="se">'Pointer-to-Many' schema element outgoing from this entity</param>
        /// <returns>list of EntityTypes of the many-to-one inverted relation (this entity referenced by many entities, case 1..* - for performance reason not the case 1..1)</returns>
        public IEnumerable<EntityType> NavigateN<EntityType>(EntitySchema target, SchemaNavRProperty se)
            where EntityType : BaseEntity
        {
            // Cast is lazy. A wrong entity type throws only when the result is enumerated.
            return NavigateN(target, se).Cast<EntityType>();
        }

        /// <summary>
        /// Traverses/Navigates along a 'Pointer-to-Many' schema element (1 Source One -> Target Multiple, i.e. like an inverse one-to-many (LP) relation) to find entities.
        /// This is also known as an inverted one-to-many relation, where we define a schema element on the target entity to issue a reverse search on the original M many -> 1 one query.
        /// Intended for convenience and administrative access only - this method is slow, because it will always perform a complete query into the context.
        /// </summary>
        /// <param name="se">'Pointer-to-Many' schema element outgoing from this entity</param>
        /// <returns>list of EntityTypes of the many-to-one inverted relation (this entity referenced by many entities, case 1..* - for performance reason not the case 1..1)</returns>
        public IEnumerable<BaseEntity> NavigateN(EntitySchema target, SchemaNavRProperty se)
        {
            Log.FrmWrk.DbgAssertFormat(!target.Partial, "Incomplete schema! Schema {0} is partially created", target.ClassName);
            Log.FrmWrk.DbgAssertFormat(target == se.TargetSchema, "NavR property '{0}' does not match target schema '{1}'", se, target);
            EntityContext ctx;
            if (IsZombieOrGetContext(out ctx)) return new List<BaseEntity>();

            // An MN property is also a SchemaNavRProperty, so it reaches this method through the R
            // branch of Navigate and Disconnect. It must be tested before falling back to the L
            // lookup below.
            if (se is SchemaNavMNProperty) // M-N "pseudo-reverse" navigation using MN entities
            {
                // 1st pass M-N "pseudo-reverse" navigation using MN entities
                SchemaNavMNProperty snmn = (SchemaNavMNProperty)se;
                EntitySchema mn = snmn.MNSchema;
                // Note: Only perform strong typecast *after* finding itens using the Where filter on the result
                //   of the single untyped GetEntities(mn, false) operation, for performance (all queried MNs will
                //   only result into one query, while if we perform a type-specific GetEntities() at this point,
                //   we will perform one DB query for *each* MN-result).
                IEnumerable<BaseEntity> rawMNEntities = ctx.GetEntities(mn);
                IEnumerable<IMN> mnEntities = rawMNEntities.Cast<IMN>();

                // OppIsN decides which end of the MN row points back at this entity. Here this ID
                // is matched against the N side and the M side is returned, and the else branch
                // does the reverse. Rows whose far end no longer resolves are dropped.
                if (snmn.OppIsN)
                {
                    var mnEntities2 = mnEntities.Where(mnItem => this.ID.Equals(mnItem.GetToN_ID())).ToList();
                    // ToList is needed because MNSort works on the filtered list. The sort runs
                    // when either the property or the MN schema carries ORDERED.
                    if (snmn.HasTag(DYNTAGS.ORDERED) || mn.HasTag(DYNTAGS.ORDERED))
                    {
                        MNSorter.MNSort(mnEntities2);
                    }
                    return mnEntities2.Select(item => item.GetToMBase()).Where(item => item != null);
                }
                else
                {
                    var mnEntities2 = mnEntities.Where(mnItem => this.ID.Equals(mnItem.GetToM_ID())).ToList();
                    if (snmn.HasTag(DYNTAGS.ORDERED) || mn.HasTag(DYNTAGS.ORDERED))
                    {
                        MNSorter.MNSort(mnEntities2);
                    }
                    return mnEntities2.Select(item => item.GetToNBase()).Where(item => item != null);
                }
            }
            else // 2nd pass L "pseudo-reverse" navigation doing moderate searches over entities associated with the 'L' backref property opposite the reverse one
            {
                // Without an MN table, every entity of the target schema is scanned and its L
                // property compared with this ID.
                SchemaNavLProperty navLData = se.GetOpposite();

                // An inverse long pointer is a virtual property not existing on entities. Causes an exception in Get(navLData):
                if (navLData.HasTag(DYNTAGS.VIRTUAL))
                {
                    // Low-level access attempt of virtual member is always an error (virtual navigation properties do not exist in database)!
                    Log.FrmWrk.DbgAssertFormat("Can't low-level navigate VIRTUAL navigation property {0} (opposite of {1}.{2})",
                      navLData.Name, ToStringD(), se.Name);
                }

                long targetID;
                // The Where is lazy, so the context is queried again on every enumeration of the
                // result.
                IEnumerable<BaseEntity> result = ctx.GetEntities(target).Where(item => ID.Equals(navLData.GetData(item, out targetID)));
                return result;
            }
        }

        /// <summary>
        /// Traverses/Navigates to another context along a 'Pointer-to-Many' schema element (1 Source One -> Target Multiple, i.e. like an inverse one-to-many (LP) relation) to find entities.
        /// This is also known as an inverted one-to-many relation, where we define a schema element on the target entity to issue a reverse search on the original M many -> 1 one query.
        /// Intended for convenience and administrative access only - this method is slow, because it will always perform a complete query into the context.
        /// </summary>
        /// <typeparam name="EntityType">expected type of entity to be retrieved (convenience assertion)</typeparam>
        /// <param name="ctx">target context to use</param>
        /// <param name="se">'Pointer-to-Many' schema element outgoing from this entity</param>
        /// <returns>list of EntityTypes of the many-to-one inverted relation (this entity referenced by many entities, case 1..* - for performance reason not the case 1..1) in another context</returns>
        public IEnumerable<EntityType> NavigateN<EntityType>(EntityContext ctx, SchemaDataProperty se)
            where EntityType : BaseEntity
        {
            if (se.HasTag(DYNTAGS.VIRTUAL))
            {
                // Low-level access attempt of virtual member is always an error (virtual navigation properties do not exist in database)!
                Log.FrmWrk.DbgAssertFormat("Can't low-level navigate VIRTUAL foreign-context navigation property of {0} (opposite of {1}.{2})",
                  ToStringD(), typeof(EntityType).Name, se.Name);
            }
            // Consider relaxing this by allowing NavigateN on other fields, e.g. navigate by natural keys (OOP natural programming)
            // - as long as there is a unique index on the field!
            long id;
            // This is lazy and rescans all entities of the other context on each enumeration.
            return ctx.GetEntities<EntityType>().Where(item => ID.Equals(se.GetData(item, out id)));
        }

        /// <summary>
        /// Traverses/Navigates along a 'Aggregation Pointer-to-Many' schema element (1 Source One -> Target Multiple, i.e. like an
        /// one-to-many (LM) relation) to find entities that are referenced by THIS entity as ancestor.
        /// </summary>
        /// <typeparam name="EntityType">expected type of entity referenced by query element se (convenience assertion)</typeparam>
        /// <param name="ml">'Aggregation Pointer-to-Many' schema element outgoing from this entity</param>
        /// <returns>list of EntityTypes of the many-to-many aggregated relation (this entity referenced by many entities, case 1..* - for performance reason not the case 1..1)</returns>
        public IEnumerable<EntityType> NavigateMM<EntityType>(SchemaNavLMProperty ml, bool forceNormalize = false)
          where EntityType : BaseEntity
        {
            EntityContext ctx;
            if (IsZombieOrGetContext(out ctx)) return new List<EntityType>();

            EntitySchema target = ml.TargetSchema;
            Log.FrmWrk.DbgAssertFormat(!target.Partial, "Incomplete schema! Schema {0} is partially created", target.ClassName);
            Log.FrmWrk.DbgAssertFormat(typeof(EntityType) == target.ClrType, "Navigate MM type mismatch - LM property '{0}' does not use type '{1}'", ml, typeof(EntityType));
            Log.FrmWrk.DbgAssertFormat(VirtualSchema.GetPropertySchema(ml.Name) == ml, "Navigate type mismatch - LM property '{0}' does not belong to entity {1}", ml, this);

            string ids;
            ml.GetData(this, out ids);

            //best performance if relevant portion is cached
            bool validate = !ml.GetTag(DYNTAGS.NOVALIDATE, false);
            // Stored order is kept for ORDERED lists, and ordering is also skipped whenever
            // validation is off. forceNormalize turns both validation and ordering on. For
            // example, a list tagged NOVALIDATE and not forced gives validate=false and
            // order=false. With forceNormalize both are true. The single | on bools gives the same
            // result as ||.
            bool order = !ml.GetTag(DYNTAGS.ORDERED, false) && validate;

            return IDList.ToEntities<EntityType>(ids, ctx, validate | forceNormalize, order | forceNormalize);
        }

        public IEnumerable<BaseEntity> NavigateMM(SchemaNavLMProperty ml, bool forceNormalize = false)
        {
            EntityContext ctx;
            if (IsZombieOrGetContext(out ctx)) return new List<BaseEntity>();

            EntitySchema target = ml.TargetSchema;
            Log.FrmWrk.DbgAssertFormat(!target.Partial, "Incomplete schema! Schema {0} is partially created", target.ClassName);
            Log.FrmWrk.DbgAssertFormat(VirtualSchema.GetPropertySchema(ml.Name) == ml, "Navigate type mismatch - LM property '{0}' does not belong to entity {1}", ml, this);

            string ids;
            ml.GetData(this, out ids);

            //best performance if relevant portion is cached
            bool validate = !ml.GetTag(DYNTAGS.NOVALIDATE, false);
            bool order = !ml.GetTag(DYNTAGS.ORDERED, false) && validate;

            return IDList.ToEntities(target, ids, ctx, validate | forceNormalize, order | forceNormalize);
        }

        public bool LMRefsMe(BaseEntity entity, SchemaNavLMProperty navLM)
        {
            string idz;
            idz = navLM.GetData(entity, out idz);

            return IDList.ContainsID(idz, ID);
        }

        // NOTE: This is currently a pseudo-reverse navigation, because we deliver the LM targets, not the LMs causing the backref relation!
        /// <summary>
        /// Traverses/Navigates along an 'Aggregation Pointer-to-Many' schema element (1 Source One -> Target Multiple, i.e. like an inverted
        /// one-to-many (RM) relation) to find entities that are referenced by ANOTHER entity (not THIS) as ancestor.
        /// </summary>
        public IEnumerable<EntityType> NavigateMM<EntityType>(SchemaNavRMProperty navRM)
          where EntityType : BaseEntity
        {
            EntityContext ctx;
            if (IsZombieOrGetContext(out ctx)) return new List<EntityType>();

            Log.FrmWrk.DbgAssertFormat(!navRM.TargetSchema.Partial, "Incomplete schema! Schema {0} is partially created", navRM.TargetSchema.ClassName);
            Log.FrmWrk.DbgAssertFormat(typeof(EntityType) == navRM.TargetSchema.ClrType, "Navigate MM type mismatch - RM property '{0}' does not use type '{1}'", navRM, typeof(EntityType));
            Log.FrmWrk.DbgAssertFormat(VirtualSchema.GetPropertySchema(navRM.Name) == navRM, "Navigate type mismatch - RM property '{0}' does not belong to entity {1}", navRM, this);

            SchemaNavLMProperty opp = navRM.GetOpposite();

            // ToList loads the targets once. The LMRefsMe filter runs lazily for each enumeration
            // of the result.
            return ctx.GetEntities<EntityType>().ToList().Where(entity => LMRefsMe(entity, opp));
        }

        public IEnumerable<BaseEntity> NavigateMM(SchemaNavRMProperty navRM)
        {
            EntityContext ctx;
            if (IsZombieOrGetContext(out ctx)) return new List<BaseEntity>();

            Log.FrmWrk.DbgAssertFormat(!navRM.TargetSchema.Partial, "Incomplete schema! Schema {0} is partially created", navRM.TargetSchema.ClassName);
            Log.FrmWrk.DbgAssertFormat(VirtualSchema.GetPropertySchema(navRM.Name) == navRM, "Navigate type mismatch - RM property '{0}' does not belong to entity {1}", navRM, this);

            SchemaNavLMProperty opp = navRM.GetOpposite();

            return ctx.GetEntities(navRM.TargetSchema).ToList().Where(entity => LMRefsMe(entity, opp));
        }

        public bool IsRMReferenced(SchemaNavRMProperty navRM)
        {
            EntityContext ctx;
            if (IsZombieOrGetContext(out ctx)) return false;

            Log.FrmWrk.DbgAssertFormat(VirtualSchema.GetPropertySchema(navRM.Name) == navRM, "Navigate type mismatch - RM property '{0}' does not belong to entity {1}", navRM, this);

            SchemaNavLMProperty opp = navRM.GetOpposite();

            // The loop stops at the first entity whose LM list holds this ID.
            foreach (BaseEntity entity in ctx.GetEntities(navRM.TargetSchema).ToList())
            {
                if (LMRefsMe(entity, opp))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Traverses/Navigates along a 'Pointer-to-Many' schema element (1 Source One -> Target Multiple, i.e. like an M-to-N (M) relation) to find entities.
        /// Here we create two relations that effectively declares a "M-to-N" (n-to-m) relation, which needs an association table that handles the "source to target" mapping.
        /// </summary>
        /// <typeparam name="EntityType">expected type of entity referenced by query element se (convenience assertion)</typeparam>
        /// <param name="mn">'Pointer-to-Many' schema element outgoing from this entity</param>
        /// <returns>list of EntityTypes of the many-to-one inverted relation (this entity referenced by many entities, case 1..* - for performance reason not the case 1..1)</returns>
        public IEnumerable<EntityType> NavigateMN<EntityType>(SchemaNavMNProperty mn)
            where EntityType : BaseEntity
        {
            EntityContext ctx;
            if (IsZombieOrGetContext(out ctx)) return new List<EntityType>();

            EntitySchema mnSchema = mn.MNSchema;
            Log.FrmWrk.DbgAssertFormat(typeof(EntityType) == mnSchema.ClrType, "Navigate type mismatch - MN property '{0}' does not use MN type '{1}'", mn, typeof(EntityType));
            Log.FrmWrk.DbgAssertFormat(VirtualSchema.GetPropertySchema(mn.Name) == mn, "Navigate type mismatch - MN property '{0}' does not belong to entity {1}", mn, this);

            IEnumerable<EntityType> result = ctx.GetEntities<EntityType>();
            SchemaNavLProperty mnOpposite = mn.GetOpposite();
            long data;
            // This scans all MN entities of the type and keeps those whose opposite L property
            // holds this ID.
            return result.Where(mnItem => mnOpposite.GetData(mnItem, out data).Equals(ID));
        }

        public static IEnumerable<EntityType> NavigateFromMNToM<EntityType, Y>(IEnumerable<MNEntity<EntityType, Y>> MNs)
            where EntityType : BaseEntity, new()
            where Y : BaseEntity, new()
        {
            return MNs.Select(mn => mn.GetToM()).Where(item => item != null);
        }

        public static IEnumerable<EntityType> NavigateFromMNToN<X, EntityType>(IEnumerable<MNEntity<X, EntityType>> MNs)
            where X : BaseEntity, new()
            where EntityType : BaseEntity, new()
        {
            return MNs.Select(mn => mn.GetToN()).Where(item => item != null);
        }

        /// <summary>
        /// Helper that turns an item into a list, if it is not null.
        /// </summary>
        /// <param name="item">item to convert to a list with exactly one item</param>
        /// <returns>an empty list, if item was null, a list containing exactly item, if item was not null</returns>
        private static IEnumerable<EntityType> AsList<EntityType>(EntityType item) where EntityType : BaseEntity
        {
            return Utils.AsList<EntityType>(item);
        }

        public IEnumerable<EntityType> Navigate<EntityType>(PropertySchema se)
          where EntityType : BaseEntity
        {
            // SchemaNavMNProperty derives from SchemaNavRProperty, so MN properties take the R
            // branch below.
            if (se is SchemaNavLProperty)
            {
                return AsList<EntityType>(Navigate1<EntityType>((SchemaNavLProperty)se));
            }
            if (se is SchemaNavRProperty)
            {
                var rp = (SchemaNavRProperty)se;
                return NavigateN<EntityType>(rp.TargetSchema, rp);
            }
            if (se is SchemaNavLMProperty)
            {
                return NavigateMM<EntityType>((SchemaNavLMProperty)se);
            }
            // An RM property passes this assertion but still yields an empty list, so
            // HasAssociatedEntities never counts RM links. Any other non-navigation kind fails the
            // assertion.
            Log.FrmWrk.DbgAssert(se is SchemaNavRMProperty, "FATAL: Can't navigate non-Pointer schema elements");
            return new List<EntityType>();
        }

        public IEnumerable<BaseEntity> Navigate(PropertySchema se)
        {
            if (se is SchemaNavLProperty)
            {
                return AsList<BaseEntity>(Navigate1((SchemaNavLProperty)se));
            }
            if (se is SchemaNavRProperty)
            {
                var rp = (SchemaNavRProperty)se;
                return NavigateN(rp.TargetSchema, rp);
            }
            if (se is SchemaNavLMProperty)
            {
                return NavigateMM((SchemaNavLMProperty)se);
            }
            Log.FrmWrk.DbgAssert(se is SchemaNavRMProperty, "FATAL: Can't navigate non-navigation schema elements");
            return new List<BaseEntity>();
        }

        /// <summary>
        /// Helper to explicitly append an entity - usually of arbitrary type, thus inheriting from BaseEntity
        /// - to another entity through a N-to-1 relation that was reversed up accordingly, i.e. using a reverse
        /// relation as the bridge from the other entity to this one.
        /// This must be done for two new entities in the context, since Cache.GetEntities(..., cached/query on=false)
        /// would not be normally aware of both sides, where one side would have the reverse <code>sr</code> and the other
        /// side have no information about the reverse.
        /// </summary>
        /// <param name="other">entity to append ourselves to over the inverse reverse</param>
        /// <param name="sr">the "same side" reverse navigation property of the other entity to which we would like to append ourselves</param>
        public void AddToOpposite(BaseEntity other, SchemaNavRProperty sr)
        {
            // This writes the L link on other so that it points at this entity. The link is stored
            // on other, not here.
            sr.GetOpposite().SetNavEntity(other, this);
        }

        public static IEnumerable<long> GetIDs(IEnumerable<BaseEntity> entities)
        {
            // This is lazy, and a null element throws only when enumerated.
            return entities.Select(e => e.ID);
        }

        public bool HasAssociatedEntities()
        {
            foreach (PropertySchema se in VirtualSchema.NavigationProperties)
            {
                // Count() runs each navigation to completion, even though one hit is enough.
                if (Navigate(se).Count() > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Disconnects schema specified connection between this entity and one or multiple other entities of the context. A "disconnect" means that the
        /// connection will be deleted and removed, whether it is a 1-to-1, 1-to-many, many-to-1, many-to-many or whatsoever relationship.
        /// A disconnection (i.e. removal of a relationship) is simply a data modification. By default, in NORVOVEL the single source of truth and the
        /// relationships are both defined in the entity data source itself. There are no other "meta" descriptors (unless the application explicitly
        /// models such a meta layer, which is application-dependent, might be possible using reified entities (entities participating in relationship
        /// modeling). Thus we modify the source data of all objects participating in this relationship, removing their relationship-describing data sub-
        /// set. Clearing relationships in the source data, this will cause the relationships to vanish accordingly.
        /// </summary>
        /// <param name="nav">schema that specifies the relationship </param>
        /// <returns>list of entities that were concerned by the disconnect operation in some way</returns>
        public IEnumerable<BaseEntity> Disconnect(PropertySchema nav)
        {
            // A zombie returns an empty list and nothing is changed.
            List<BaseEntity> entities = new List<BaseEntity>();

            EntityContext ctx;
            if (IsZombieOrGetContext(out ctx)) return entities;

            if (nav is SchemaNavLProperty)
            {
                SchemaNavLProperty nl = (SchemaNavLProperty)nav;
                if (!nl.HasTag(DYNTAGS.VIRTUAL))
                {
                    // The target is read before the foreign ID is cleared, so the returned list
                    // holds the entity that was linked. When no target resolves, the stored ID is
                    // left untouched. VIRTUAL properties are skipped, since they have no stored ID
                    // to clear.
                    BaseEntity existing = Navigate1(nl);
                    if (existing != null)
                    {
                        entities.Add(existing);
                        // 0 is the value written to mean "no link".
                        nl.SetData(this, 0);
                    }
                }
            }
            if (nav is SchemaNavRProperty)
            {
                SchemaNavRProperty nr = (SchemaNavRProperty)nav;
                // existing is a lazy query over the context. AddRange evaluates it once before any
                // link is changed. The foreach below evaluates it again, testing each item just
                // before that item is disconnected.
                IEnumerable<BaseEntity> existing = NavigateN(nr.TargetSchema, nr);
                entities.AddRange(existing);
                SchemaNavLProperty navOpposite = nr.GetOpposite();
                // Check if this is an MN: Read MNBackupHandler for explanation.
                if (nav is SchemaNavMNProperty)
                {
                    // Special case for MN collection - we must remove the entity directly from context by calling a ctx.RemoveRaw()
                    // with NO additional logic to clean up M-N tables. This allows us to perform an explicit M-N logic inside of RemoveRaw().
                    // BUG ALERT! We may not perform an ctx.Remove(entity) at this point, because it would call Disconnect() again - thus causing
                    // an infinite loop!
                    long data;
                    IEnumerable<BaseEntity> MNs = ctx.GetEntities(((SchemaNavMNProperty)nav).MNSchema).Where(mn => ID.Equals(navOpposite.GetData(mn, out data)));
                    ctx.RemoveRaw(MNs);
                }
                else
                {
                    // For other (i.e. non-MN) associated entities - call the standard entity Disconnect() function depicted from the original associated
                    // member entity - one-by-one. 
                    foreach (BaseEntity item in existing)
                    {
                        item.Disconnect(navOpposite);
                    }
                }
            }
            if (nav is SchemaNavLMProperty)
            {
                SchemaNavLMProperty nml = (SchemaNavLMProperty)nav;
                // forceNormalize makes the returned entities validated and ordered even when the
                // property's tags would skip that. The list is read before the ID string is
                // emptied.
                IEnumerable<BaseEntity> existing = NavigateMM(nml, forceNormalize: true);
                entities.AddRange(existing);
                nml.SetData(this, "");
            }
            if (nav is SchemaNavRMProperty)
            {
                // RM links are not cut from this side. After the assertion the method returns
                // whatever earlier branches collected.
                Log.FrmWrk.DbgAssert(false, "FATAL: Can't disconnect SchemaNavRMProperty connections.");
            }
            return entities;
        }

        #endregion Navigation methods

        #region Create/Clone

        public bool Publish(EntityContext.CreationFinisher finisher = null, bool insertID = false)
        {
            // A missing ContextToPublish returns false without calling the context.
            return ContextToPublish != null && ContextToPublish.PublishPrivateEntity(this, finisher, insertID);
        }

        /// <summary>
        /// Clones an entity physically - everything is copied, however any relationship to another entity is maintained as long as it
        /// is in the same context that has been specified as argument. If the specified context does not contain the entities referenced
        /// in any way, the clone will not contain any eferences.
        /// </summary>
        /// <param name="ctx">context to use for clone; pass <code>null</code> to clone in "ZOMBIE" state</param>
        /// <param name="withFrmwkProps">set to true to use the exact same Created, UseCount and LastChanged props as the original ("hard copy"); otherwise no (explicit) framework properties will be copied ("soft copy")</param>
        /// <returns>a clone of the original entity</returns>
        public BaseEntity CloneToContext(EntityContext ctx = null, bool withFrmwkProps = true)
        {
            BaseEntity clone = null;
            EntitySchema se = VirtualSchema;
            if (ctx != null)
            {
                // With a context, the clone starts as a private entity of that context. Without
                // one, it is built from the schema and stays a zombie, because its context is
                // never set.
                clone = ctx.CreatePrivateEntity(se);
            }
            else // Not handled by context (zombie)
            {
                clone = se.CreateEntity();
            }
            // The data is copied into the private entity before it is published, so the entity
            // appears in the context already filled. Here withFrmwkProps defaults to true, while
            // CopyData defaults to false. The publish result is not checked.
            CopyData(clone, this, withFrmwkProps);
            // Appending entity to framework context:
            if (ctx != null)
            {
                ctx.PublishPrivateEntity(clone);
            }
            return clone;
        }

        /// <summary>
        /// Clones an entity into the given context and returns the clone with the entity's own type.
        /// </summary>
        /// <returns>a clone of the original entity</returns>
        public static EntityType CloneToContext<EntityType>(EntityType entity, EntityContext ctx = null, bool withFrmwkProps = true)
          where EntityType : BaseEntity
        {
            // as yields null when the clone is not an EntityType, and this is only asserted, not
            // thrown.
            EntityType result = entity.CloneToContext(ctx, withFrmwkProps) as EntityType;
            Log.DALVIREN.DbgAssertFormat(result != null, "Unexpected NULL result for EntityTpye '{0}'!", entity.ClassName);
            return result;
        }

        /// <summary>
        /// Clones an entity physically as a zombie - not a single relationship of the original is maintained, cloned entity is in "ZOMBIE" state,
        /// i.e. the clone is not part of any context.
        /// </summary>
        /// <param name="withFrmwkProps">set to true to use the exact same Created, UseCount and LastChanged props as the original ("hard copy"); otherwise no (explicit) framework properties will be copied ("soft copy")</param>
        /// <param name="withID">set to true to also maintain the original ID (dangerous, since it might cause duplicate key exceptions!)</param>
        public BaseEntity CloneToZombie(bool withFrmwkProps = true, bool withID = false)
        {
            BaseEntity clone = this.CloneToContext(ctx: null, withFrmwkProps: withFrmwkProps);
            // The ID is applied after cloning. The clone still has no context, so IsZombie stays
            // true even with a real ID.
            if (withID) clone.ID = ID;
            return clone;
        }

        public static EntityType CloneToZombie<EntityType>(EntityType entity, bool withFrmwkProps = true, bool withID = false)
          where EntityType : BaseEntity
        {
            EntityType result = entity.CloneToZombie(withFrmwkProps, withID) as EntityType;
            Log.DALVIREN.DbgAssertFormat(result != null, "Unexpected NULL result for EntityTpye '{0}'!", entity.ClassName);
            return result;
        }

        /// <summary>
        /// Similar to Clone, but generates extension entity.
        /// </summary>
        /// <returns>returns extension entity of type EntityType which is derived of the type of this entity</returns>
        public EntityType ExtendToZombie<EntityType>(bool withFrmwkProps = true, bool withID = false)
          where EntityType : BaseEntity, new()
        {
            // The extension entity comes from the parameterless constructor, so it starts with ID
            // 0, no context and fresh timestamps. CopyData then overwrites whatever the source
            // schema's properties cover.
            EntityType result = new EntityType();
            Log.DALVIREN.DbgAssertFormat(VirtualSchema.IsDerivedSchema(result.VirtualSchema), "Unexpected schema - '{0}' must be derived from '{1}'!",
              result.VirtualSchema, VirtualSchema);
            CopyData(result, this, withFrmwkProps);
            if (withID) result.ID = ID;
            return result;
        }

        #endregion Create/Clone

        #region Ctx-related

        /// <summary>Tells if this entity is under context control or not, i.e. is a zombie or not.</summary>
        /// <returns><code>true</code> - if this entity is not under context control, i.e. it is a "ZOMBIE"; <code>false</code> - if this entity is under context control
        /// (and the context and its respective objects/attributes are valid)</returns>
        /// <seealso cref="IsZombieOrGetContext(out EntityContext)"/>
        public bool IsZombie()
        {
            // An entity counts as a zombie if it has no context or still carries UNSAVED_OBJECT.
            // IsZombieOrGetContext and DebuggerDisplay test only the context, so an entity with a
            // context and ID 0 is a zombie here but is still navigated there.
            if (ID == UNSAVED_OBJECT || _Context == null) return true;
            return false;
        }

        // NOTE: This method is an optimized co-helper function for IsZombie(), use IsZombie() to check state, if only if the ctx is not explicitly needed/requested.
        public bool IsZombieOrGetContext(out EntityContext ctx)
        {
            ctx = _Context;
            return ctx == null;
        }

        public EntityContext GetContext()
        {
            return _Context;
        }

        internal EntityContext SetContext(EntityContext newCtx)
        {
            // The swap is atomic and returns the previous context, which is null for a zombie.
            return Interlocked.Exchange(ref _Context, newCtx);
        }

        #endregion ctx-related

        #region Publish/notifications

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="prop"></param>
        internal void RaisePropertyChangedNotification(PropertySchema prop)
        {
            // The local copy keeps an unsubscribe between the null test and the call from leaving
            // the call with a null handler.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null)
            {
                return;
            }
            // The event names the schema property, whose name may differ from a CLR property name.
            handler(this, new PropertyChangedEventArgs(prop.Name));
        }

        #endregion Publish/notifications
    }
}
