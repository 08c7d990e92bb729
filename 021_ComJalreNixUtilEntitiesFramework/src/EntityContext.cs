/*
 * Keeps an in-memory cache of entities with one CachedEntities store per base schema, held in a
 * concurrent dictionary keyed by that base schema. Every lookup first maps the given schema to its
 * BaseSchema store, then filters by each entity's VirtualSchema, so derived types share their
 * base's ID space. New entities are either created privately and published later, or created and
 * published at once, and the store hands out IDs from its own min/max counters. Deletion removes
 * entities from a store and cascades through containment navigations. Cloning copies entities
 * between contexts by granting the same IDs, and the sanity checks repair stale navigation IDs and
 * orphaned MN link entities.
 */
namespace Com.JalreNix.Util.Entities.Framework
{
using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;

[DebuggerDisplay("{DebuggerDisplay,nq}", Type = "EntityContext")]
public sealed class EntityContext : SchemaRegistryDelegate
{
    #region Debug
    private string DebuggerDisplay
    {
        get => $"EntityContext: {_cachedEntities.Count} tables, {RegisterCount} registered schemata";
    }

    public override string ToString() { return DebuggerDisplay; }
    #endregion Debug

    #region Basic properties
    /// <summary>
    /// Comes from the registry, so it counts registered schemata and not cached entities or stores.
    /// </summary>
    public long RegisterCount { get => Registry.SchemaCount; }

    /// <summary>
    /// Makes a whole DeleteEntity, including its cascade, one unit. C# locks are re-entrant on the
    /// same thread, so the recursive DeleteEntities call inside the lock does not deadlock. ID
    /// counters use the per-store lock instead.
    /// </summary>
    private readonly object _lock_ = new object();
    #endregion Basic properties

    #region Getters (one and many)
    /// <summary>
    /// Looks up the store of the schema's base schema, which the store then filters by
    /// VirtualSchema: the schema itself and derived ones, or only exact matches with noDerived. An
    /// unknown base schema gives an empty array. The store's result is a deferred Where query, so
    /// it reflects the store when it is enumerated, not when this is called.
    /// </summary>
    public IEnumerable<BaseEntity> GetEntities(EntitySchema schema, bool noDerived = false)
    {
        Log.FrmWrk.DbgAssertFormat(!schema.Partial, "Incomplete schema! Schema {0} is partially created", schema.ClassName);
        EntitySchema baseschema = schema.BaseSchema;
        CachedEntities cachedEntities = null;
        if (_cachedEntities.TryGetValue(baseschema, out cachedEntities) && cachedEntities != null)
        {
            return cachedEntities.GetEntities(schema, noDerived);
        }
        else
        {
            return new BaseEntity[] { };
        }
    }
    /// <summary>
    /// Enumerates the full filtered sequence to count it, so the cost grows with the size of the
    /// base store.
    /// </summary>
    public long GetEntitiesCount(EntitySchema schema, bool noDerived = false)
    { return GetEntities(schema, noDerived).Count(); }

    /// <summary>
    /// Resolves the schema from the registry by CLR type. An unregistered type asserts and yields
    /// an empty list instead of throwing.
    /// </summary>
    public IEnumerable<EntityType> GetEntities<EntityType>(bool noDerived = false)
        where EntityType : BaseEntity
    {
        EntitySchema schema = Registry.GetRegisteredSchema(typeof(EntityType));
        if (schema == null)
        {
            Log.FrmWrk.DbgAssertFormat("FATAL: Schema {0} not registered! Can't GET<{0}>.", typeof(EntityType).Name);
            return new List<EntityType>();
        }
        else
        {
            return GetEntities(schema, noDerived).Cast<EntityType>();
        }
    }

    /// <summary>
    /// Resolves each ID in input order. Missing IDs become null entries unless validOnly is set, so
    /// for IDs {3, 99} with 99 absent the result is [e3, null], or [e3] with validOnly.
    /// </summary>
    public IEnumerable<EntityType> GetEntities<EntityType>(IEnumerable<long> IDs, bool validOnly = false)
        where EntityType : BaseEntity
    {
        List<EntityType> entities = new List<EntityType>();
        foreach(long id in IDs)
        {
            EntityType ent = GetEntity<EntityType>(id);
            if (!(validOnly && (ent == null)))
            {
                entities.Add(ent);
            }
        }

        return entities;
    }
    /// <summary>
    /// Same as the generic overload, but filters by the schema's derivation rules instead of a CLR
    /// cast.
    /// </summary>
    public IEnumerable<BaseEntity> GetEntities(EntitySchema schema, IEnumerable<long> IDs, bool validOnly = false)
    {
        List<BaseEntity> entities = new List<BaseEntity>();
        foreach(long id in IDs)
        {
            BaseEntity ent = GetEntity(schema, id);
            if (!(validOnly && (ent == null)))
            {
                entities.Add(ent);
            }
        }

        return entities;
    }

    public BaseEntity GetEntity(EntitySchema schema, long ID)
    {
        Log.FrmWrk.DbgAssertFormat(!schema.Partial, "Incomplete schema! Schema {0} is partially created", schema.ClassName);

        // UNSAVED_OBJECT marks an entity with no ID yet, so it can never be in a store.
        if (ID == BaseEntity.UNSAVED_OBJECT) { return null; }

        CachedEntities cachedEntities = null;
        if (!_cachedEntities.TryGetValue(schema.BaseSchema, out cachedEntities) || (cachedEntities == null))
        { return null; }

        BaseEntity ge = cachedEntities.GetEntity(ID);
        if (ge == null)
        { return null; } //not in context

        // The base store can hold sibling types; an ID present under the same base but of a schema
        // not derived from the requested one counts as not found.
        if (!schema.IsDerivedSchema(ge.VirtualSchema))
        { return null; } //not of desired climb

        return ge;
    }
    /// <summary>
    /// Checks UNSAVED_OBJECT before the registry lookup, so an unsaved ID returns default without
    /// asserting even for an unregistered type.
    /// </summary>
    public EntityType GetEntity<EntityType>(long ID)
        where EntityType : BaseEntity
    {
        if (ID == BaseEntity.UNSAVED_OBJECT)
        { return default(EntityType); }

        EntitySchema schema = Registry.GetRegisteredSchema(typeof(EntityType));
        if (schema == null)
        {
            Log.FrmWrk.DbgAssertFormat("FATAL: Schema {0} not registered! Can't GET<{0}>.", typeof(EntityType).Name);
        }
        else
        {
            BaseEntity e = GetEntity(schema, ID);
            if (e != null)
            {
                return e as EntityType;
            }
        }

        return default(EntityType);
    }
    #endregion Getter (one and many)

    /// <summary>
    /// Returns at most num entities in the store's key order, matching the schema and any derived
    /// schema.
    /// </summary>
    public IEnumerable<BaseEntity> GetEntities(EntitySchema schema, int num)
    {
        EntitySchema baseschema = schema.BaseSchema;
        CachedEntities cachedEntities = null;
        if (!_cachedEntities.TryGetValue(baseschema, out cachedEntities) || (cachedEntities == null))
        { return new List<BaseEntity>(); }

        return cachedEntities.GetEntities(schema, num);
    }

    #region Entity creation / removal

    #region before context
    /// <summary>
    /// Builds an entity that is not in any store. ContextToPublish remembers this context so
    /// PublishPrivateEntity can assert the entity is published to the same one. The caller can fill
    /// it in before publishing.
    /// </summary>
    public BaseEntity CreatePrivateEntity(EntitySchema schema)
    {
        BaseEntity e = schema.CreateEntity();
        e.ContextToPublish = this;
        return e;
    }
    public EntityType CreatePrivateEntity<EntityType>() where EntityType : BaseEntity
    {
        EntitySchema schema = Registry.GetRegisteredSchema(typeof(EntityType));
        if (schema != null)
        {
            return (EntityType) CreatePrivateEntity(schema);
        }
        else
        {
            Log.FrmWrk.DbgAssertFormat("FATAL: Schema {0} not registered! Can't CreatePrivateEntity<{0}>.", typeof(EntityType).Name);
            return default(EntityType);
        }
    }

    public bool PublishPrivateEntity(BaseEntity entity, CreationFinisher finisher = null, bool insertID = false)
    {
        Log.DALVIREN.DbgAssertFormat(entity.ContextToPublish == this,
            "Context mismatch in Publish: {0}", entity);
        // Cleared before the store is touched, so it stays cleared even if publishing fails.
        entity.ContextToPublish = null;

        EntitySchema schema = entity.VirtualSchema.BaseSchema;
        CachedEntities cachedEntities = _GrantEntityType(schema);
        // addNegative is always false here; insertID travels as the store's fill flag, so true
        // reuses the lowest free ID instead of the next one above the maximum.
        bool success = cachedEntities.PublishPrivateEntity(this, entity, finisher, false, insertID);

        Log.FrmWrk.DbgAssertFormat(success, 
            "Failed to add {0} to context", entity);
        return success;
    }
    /// <summary>
    /// Creates and publishes in one step with no finisher. With both flags false a plain schema
    /// gets ++maxID, but the store forces fill for IMN entities and DYNID schemata.
    /// </summary>
    private BaseEntity _CreateEntity(EntitySchema schema, bool addNegative = false, bool fill = false)
    {
        Log.FrmWrk.DbgAssertFormat(!schema.Partial, "Incomplete schema! Schema {0} is partially created", schema.ClassName);
        CachedEntities cachedEntities = _GrantEntityType(schema);
        BaseEntity e = schema.CreateEntity();
        cachedEntities.PublishPrivateEntity(this, e, null, addNegative, fill);
        return e;
    }

    public BaseEntity CreatePublishedEntity(EntitySchema schema)
    {
        return _CreateEntity(schema);
    }
    public EntityType CreatePublishedEntity<EntityType>() where EntityType : BaseEntity
    {
        EntitySchema schema = Registry.GetRegisteredSchema(typeof(EntityType));
        if (schema != null)
        {
            return (EntityType) _CreateEntity(schema);
        }
        else
        {
            Log.FrmWrk.DbgAssertFormat("FATAL: Schema {0} not registered! Can't CreatePublishedEntity<{0}>.", typeof(EntityType).Name);
            return default(EntityType);
        }
    }
    #endregion before context

    #region grant (with ID)
    /// <summary>
    /// Returns the entity already cached under ID, or creates one with exactly that ID; isNew tells
    /// which happened.
    /// </summary>
    internal BaseEntity GrantEntity(EntitySchema schema, long ID, out bool isNew)
    {
        return _GrantEntity(schema, ID, out isNew);
    }
    public EntityType __GrantEntity<EntityType>(long ID, out bool isNew) where EntityType : BaseEntity
    {
        EntitySchema schema = Registry.GetRegisteredSchema(typeof(EntityType));
        if (schema != null)
        {
            return (EntityType) _GrantEntity(schema, ID, out isNew);
        }
        else
        {
            Log.FrmWrk.DbgAssertFormat("FATAL: Schema {0} not registered! Can't __GrantEntity<{0}>({1}).", typeof(EntityType).Name, ID);
            isNew = false;
            return default(EntityType);
        }
    }
    private BaseEntity _GrantEntity(EntitySchema schema, long ID, out bool isNew)
    {
        // Creates the base store on demand, so granting into an empty context works without prior
        // registration of the type.
        CachedEntities cachedEntities = _GrantEntityType(schema);
        isNew = false;
        return cachedEntities.GrantEntity(this, schema, ID, out isNew);
    }
    #endregion grant (with ID)

    #region removal
    /// <summary>
    /// Removes only from the store: no navigation is disconnected and nothing cascades. The 1/0
    /// result lets callers sum removals.
    /// </summary>
    public int RemoveRaw(BaseEntity entity)
    {
        EntitySchema schema = entity.VirtualSchema.BaseSchema;
        CachedEntities cachedEntities = null;
        if (!_cachedEntities.TryGetValue(schema, out cachedEntities) || (cachedEntities == null))
        {
            return 0; //not found
        }

        if (!cachedEntities.RemoveEntity(entity.ID))
        {
            return 0; //not found
        }

        return 1; //success
    }
    public int RemoveRaw(IEnumerable<BaseEntity> entities)
    {
        int num = 0;
        // ToArray snapshots the input, so a deferred query over this context (such as a
        // GetEntities result) is not enumerated while entries are being removed.
        foreach(BaseEntity e in entities.ToArray())
        {
            num += RemoveRaw(e);
        }

        return num;
    }

    /// <summary>
    /// Removes positive IDs strictly below uptoID from one base store; negative IDs and uptoID
    /// itself stay. For uptoID 5 it considers IDs 1 to 4. The assert result decides whether to go
    /// on, and a non-positive uptoID returns 0.
    /// </summary>
    private int RemoveRawUpto(EntitySchema baseschema, long uptoID, 
        CachedEntities.EntitySelector selectfunc)
    {
        Log.FrmWrk.DbgAssertFormat(baseschema == baseschema.BaseSchema, 
            "RemoveRawUpto: given schema {0} is NOT a base schema!", baseschema);
        if (!Log.FrmWrk.DbgAssertFormat(uptoID > 0, 
            "RemoveRawUpto: given ID {0} is invalid (0 or negative)", uptoID))
        { return 0; }

        CachedEntities cachedEntities = null;
        if (!_cachedEntities.TryGetValue(baseschema, out cachedEntities) || (cachedEntities == null))
        {
            return 0; //not found
        }

        return cachedEntities.RemoveEntitiesUpto(uptoID, selectfunc);
    }
    /// <summary>
    /// No selector, so every entity of the base store below that ID is removed, whatever its
    /// derived schema.
    /// </summary>
    public int RemoveRawUpTo(BaseEntity uptoEntity)
    {
        EntitySchema schema = uptoEntity.VirtualSchema.BaseSchema;
        return RemoveRawUpto(schema, uptoEntity.ID, null);
    }
    public int RemoveRawUpto<EntityType>(long uptoID, EntitySelector<EntityType> selectfunc)
        where EntityType : BaseEntity
    {
        EntitySchema schema = Registry.GetRegisteredSchema(typeof(EntityType));
        if (!Log.FrmWrk.DbgAssertFormat(schema != null, 
            "FATAL: Schema {0} not registered! Can't GET<{0}>.", typeof(EntityType).Name))
        { return 0; }

        // A null selector removes everything below the ID, including entities of types other than
        // EntityType that share the base store.
        if (selectfunc == null)
        { return RemoveRawUpto(schema.BaseSchema, uptoID, null); }

        // The adapter turns the typed predicate into a BaseEntity selector. Entities that are not
        // EntityType are rejected and so kept.
        EntitySelectorAdapter<EntityType> adaptedfunc = new EntitySelectorAdapter<EntityType>(selectfunc);
        return RemoveRawUpto(schema.BaseSchema, uptoID, adaptedfunc.SelectorFunc);
    }
    public int RemoveRawUpto<EntityType>(EntityType uptoEntity, EntitySelector<EntityType> selectfunc)
        where EntityType : BaseEntity
    {
        // The base schema comes from the entity's own VirtualSchema rather than the registry, so
        // no registration check is needed.
        EntitySchema schema = uptoEntity.VirtualSchema.BaseSchema;

        if (selectfunc == null)
        { return RemoveRawUpto(schema, uptoEntity.ID, null); }

        EntitySelectorAdapter<EntityType> adaptedfunc = new EntitySelectorAdapter<EntityType>(selectfunc);
        return RemoveRawUpto(schema, uptoEntity.ID, adaptedfunc.SelectorFunc);
    }
    #endregion removal
    #endregion Entity creation / removal

    #region Entity graph management
    /// <summary>
    /// Disconnects every containment navigation (DELETECASCADE-tagged or MN). Only entities from
    /// DELETECASCADE navigations are returned for deletion; MN navigations are just disconnected.
    /// It must run while the entity is still cached so navigation works.
    /// </summary>
    private IEnumerable<BaseEntity> _DisconnectDeleteCascade(BaseEntity entity)
    {
        List<BaseEntity> deletedEntities = new List<BaseEntity>();

        foreach(PropertySchema ass in entity.VirtualSchema.NavigationProperties)
        {
            if (_isContainment(ass))
            {
                IEnumerable<BaseEntity> disEntities = entity.Disconnect(ass);
                if (_isExplicitContainment(ass))
                {
                    deletedEntities.AddRange(disEntities);
                }
            }
        }

        return deletedEntities;
    }
    //Difference weakref / !containment? => weakref: references do not extend lifetime
    //Basically, all Navigations that are NOT containment are considered as direct
    //references, NOT extending the entities lifetime.
    private bool _isExplicitContainment(PropertySchema ass)
    {
        //explicit containment
        return ass.HasTag(DYNTAGS.DELETECASCADE);
    }
    /// <summary>
    /// A navigation counts as containment if it is tagged DELETECASCADE or is an MN navigation
    /// property.
    /// </summary>
    private bool _isContainment(PropertySchema ass)
    {
        if (_isExplicitContainment(ass))
        { return true; }

        if (ass is SchemaNavMNProperty)
        { return true; }

        return false;
    }
    /// <summary>
    /// Weakness is read from the opposite side's WEAKREF tag, not from this back-reference itself.
    /// </summary>
    private bool _isWeak(SchemaNavRProperty navR)
    {
        return navR.GetOpposite().HasTag(DYNTAGS.WEAKREF);
    }
    #endregion Entity graph management

    #region Entity deletion
    /// <summary>
    /// Zombie entities are skipped with 0. The result counts this entity plus every entity deleted
    /// in the cascade, recursively.
    /// </summary>
    public int DeleteEntity(BaseEntity entity)
    {
        if (entity.IsZombie())
        { return 0; }

        lock(_lock_)
        {
            //delete "containments" - must be before we remove it from the context
            //so that navigation properties can be accessed
            BaseEntity[] dependingEntities = _DisconnectDeleteCascade(entity).ToArray();

            //remove it from the context...
            int retval = RemoveRaw(entity);
            // If the entity was already gone, its dependents have been disconnected but are not
            // deleted.
            if (retval == 0)
            {
                Log.FrmWrk.WarnFormat("Can't delete {0} - no longer there.", entity);
            }
            else if (dependingEntities.Length > 0)
            {
                retval += DeleteEntities(dependingEntities);
            }

            return retval;
        }
    }
    public int DeleteEntities(IEnumerable<BaseEntity> entities)
    {
        int retval = 0;
        // Snapshot so the caller's sequence can be a live query over entities being deleted; each
        // deletion's count is summed.
        foreach(BaseEntity e in entities.ToArray())
        {
            retval += DeleteEntity(e);
        }

        return retval;
    }
    #endregion Entity deletion

    #region Secure entity deletion
    /// <summary>
    /// Walks the back-reference (NavR) properties, skipping containment ones when withContainment
    /// is set. Weak back-references are disconnected first, so they never block. Returns the first
    /// entity still reached, or null if none is.
    /// </summary>
    private BaseEntity _CheckRelated(BaseEntity entity, bool withContainment = true,
        bool disconnectWeak = true)
    {
        //get backref properties...
        foreach(SchemaNavRProperty navR in entity.VirtualSchema
            .GetSpecificMembers<SchemaNavRProperty>())
        {
            if (withContainment && _isContainment(navR))
            { continue; }

            if (disconnectWeak && _isWeak(navR))
            {
                entity.Disconnect(navR);
            }

            IEnumerable<BaseEntity> navtargets = entity.Navigate(navR);
            if (navtargets.Count() > 0)
            {
                return navtargets.ElementAt(0);
            }
        }

        return null;
    }
    /// <summary>
    /// Disconnects every non-containment back-reference (when withContainment) and collects all
    /// entities cut loose.
    /// </summary>
    private IEnumerable<BaseEntity> _DisconnectRelated(BaseEntity entity, bool withContainment = true)
    {
        List<BaseEntity> disEntities = new List<BaseEntity>();

        //get backref properties...
        foreach(SchemaNavRProperty navR in entity.VirtualSchema
            .GetSpecificMembers<SchemaNavRProperty>())
        {
            if (withContainment && _isContainment(navR))
            { continue; }

            IEnumerable<BaseEntity> dis = entity.Disconnect(navR);
            disEntities.AddRange(dis);
        }

        return disEntities;
    }
    /// <summary>
    /// Returns null after deleting, or the first entity that still refers to this one, in which
    /// case nothing is deleted. With force the non-containment back-references are cut first, so
    /// anything found afterwards trips the assert.
    /// </summary>
    public BaseEntity SafeDeleteEntity(BaseEntity entity, bool force = false)
    {
        if (force)
        {
            BaseEntity[] disEntities = _DisconnectRelated(entity, true).ToArray();
            if (disEntities.Length > 0)
            {
                Log.FrmWrk.WarnFormat("{0} entities disconnected before deleting {1}.", disEntities.Length, entity);
            }
        }

        //check we are not referenced anywhere else...
        BaseEntity retained = _CheckRelated(entity, true, true);
        if (retained != null)
        {
            Log.FrmWrk.DbgAssertFormat(!force, "FATAL: Still related to {0} after _DisconnectRelated: {1}", entity, retained);
            return retained;
        }

        //delete entity...
        DeleteEntity(entity);
        return null;
    }
    #endregion Secure entity deletion

    #region Context cloning
    /// <summary>
    /// Starts with no stores; they are added through GrantEntityType or on first create, publish or
    /// grant.
    /// </summary>
    public EntityContext(ISchemaRegistry registry) : base(registry)
    {
        _cachedEntities = new ConcurrentDictionary<EntitySchema, CachedEntities>();
    }

    /// <summary>
    /// Shares only the registry; no entities or stores are copied.
    /// </summary>
    public EntityContext(EntityContext withSchema) : this(withSchema.Registry)
    {
    }

    /// <summary>
    /// Grants each entity into the target by its VirtualSchema and ID, so IDs are preserved, then
    /// copies data. Passing an existing clone merges into it, and expectNew asserts no ID was
    /// already there. A non-empty bagName stores the source entity in the copy's bag, linking each
    /// copy to its original.
    /// </summary>
    public EntityContext Clone(EntityContext clone = null, bool expectNew = true, string bagName = "", bool dbgNoReplace = false)
    {
        if (clone == null)
        { clone = new EntityContext(this); }

        foreach(CachedEntities cachedEntities in _cachedEntities.Values)
        {
            foreach(BaseEntity e in cachedEntities.GetEntities())
            {
                bool isnew;
                BaseEntity ne = clone._GrantEntity(e.VirtualSchema, e.ID, out isnew);
                if (expectNew)
                {
                    Log.FrmWrk.DbgAssertFormat(isnew, "Cloned entity expected to be new: {0} (while cloning {1} from {2})",
                        ne.ToStringD(), e.ToStringD(), this);
                }
                BaseEntity.CopyData(ne, e, true);
                if (!string.IsNullOrEmpty(bagName))
                {
                    object replaced = ne.SetBagObject(bagName, e);
                    if (!isnew && dbgNoReplace)
                    {
                        Log.FrmWrk.DbgAssertFormat(replaced == null, "Unexpected {0} entity bag content '{1}' (while cloning {2} from {3}).",
                            bagName, replaced, e.ToStringD(), this);
                    }
                }
            }
        }

        return clone;
    }

    /// <summary>
    /// Copies one entity into this context under the same ID and asserts the ID was not already
    /// taken.
    /// </summary>
    public EntityType CloneFrom<EntityType>(EntityType entity) where EntityType: BaseEntity
    {
        bool isnew;
        BaseEntity ne = _GrantEntity(entity.VirtualSchema, entity.ID, out isnew);
        Log.FrmWrk.DbgAssertFormat(isnew, "Cloned entity expected to be new: {0} (cloned from {1})",
                ne.ToStringD(), entity.ToStringD());
        BaseEntity.CopyData(ne, entity, true);
        return ne as EntityType;
    }
    #endregion Context cloning

    #region Internal Cache
    /// <summary>
    /// Holds the entities of one base schema plus its ID counters: _maxID grows upward for normal
    /// IDs, and _minID goes below zero for addNegative IDs.
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplay,nq}", Type = "CachedEntities")]
    private class CachedEntities
    {
        #region Debug
        private string DebuggerDisplay
        {
            get => $"{Name}: {_entities.Count} cached entities";
        }
        #endregion Debug

        private readonly object _lock = new object();
        private SparseArray<BaseEntity> _entities;
        /// <summary>
        /// Holds entities whose gap-filling ID has been chosen but that are not yet in _entities,
        /// so the next gap search under _lock skips that ID.
        /// </summary>
        private SparseArray<BaseEntity> _reservedKeys; //dynamic only
        private long _maxID;
        private long _minID;
        internal string Name { get; }

        internal CachedEntities(EntitySchema baseschema, long maxID = 0)
        {
            // DYNID schemata ignore the given maxID and always start counting at 0.
            _maxID = baseschema.HasTag(DYNTAGS.DYNID) ? 0 : maxID;
            _minID = 0;
            Name = baseschema.ClassName;
            _entities = new SparseArray<BaseEntity>(null, true);
            _reservedKeys = new SparseArray<BaseEntity>(null, true);
        }

        /// <summary>
        /// Only takes effect while _maxID is still 0, so the first non-zero value wins and later
        /// calls are ignored.
        /// </summary>
        internal void __SetMaxID(long maxID)
        {
            if (_maxID == 0)
            {
                _maxID = maxID;
            }
        }

        internal int Size { get => _entities.Count; }
        internal long MaxID { get => _maxID; }

        internal BaseEntity GetEntity(long ID)
        {
            return _entities.GetEntity(ID);
        }

        internal IEnumerable<BaseEntity> GetEntities()
        {
            return _entities.Values;
        }

        /// <summary>
        /// Equality for noDerived, otherwise the derivation test.
        /// </summary>
        private bool _SchemaMatch(EntitySchema ent, EntitySchema match, bool noDerived)
        {
            if (noDerived)
            {
                return match.Equals(ent);
            }
            else
            {
                return match.IsDerivedSchema(ent);
            }
        }
        /// <summary>
        /// Both branches return deferred Where queries over the live value collection.
        /// </summary>
        internal IEnumerable<BaseEntity> GetEntities(EntitySchema schema, bool noDerived = false)
        {
            IEnumerable<BaseEntity> found;
            if (noDerived)
            {
                found = _entities.Values
                .Where((ent) => ent.VirtualSchema.Equals(schema));
            }
            else
            {
                found = _entities.Values
                .Where((ent) => schema.IsDerivedSchema(ent.VirtualSchema));
            }

            return found;
        }

        /// <summary>
        /// Scans keys in store order and tests the limit after each key, so it stops as soon as num
        /// matches are found.
        /// </summary>
        internal IEnumerable<BaseEntity> GetEntities(EntitySchema schema, int num, bool noDerived = false)
        {
            List<BaseEntity> found = new List<BaseEntity>();
            IEnumerable<long> IDs = _entities.Keys;
            foreach(long id in IDs)
            {
                BaseEntity e = GetEntity(id);
                if (e != null)
                {
                    if (_SchemaMatch(e.VirtualSchema, schema, noDerived))
                    {
                        found.Add(e);
                    }
                }

                if (found.Count >= num)
                {
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Assigns or records an ID under _lock. For an unsaved entity, addNegative gives --_minID
        /// (0 becomes -1). fill takes the lowest gap: with maxID 5 and IDs 1, 2, 4, 5 present it
        /// picks 3, or ++_maxID if there is none. Otherwise the entity takes ++_maxID. An existing
        /// ID only widens the bounds; an ID inside them leaves added false.
        /// </summary>
        private void _AddingID(BaseEntity entity, bool addNegative, bool fill)
        {
            long nmax, nmin;
            bool added = true;

            lock(_lock)
            {
                if (entity.ID == BaseEntity.UNSAVED_OBJECT)
                {
                    if (addNegative)
                    {
                        entity.ID = --_minID;
                    }
                    else if (fill)
                    {
                        entity.ID = _GetLowUnusedID();
                        if (entity.ID == 0)
                        {
                            entity.ID = ++_maxID;
                        }
                        else
                        {
                            added = false;
                        }
                        // Reserved inside the lock, so a concurrent gap search cannot hand out the
                        // same ID before the entity reaches _entities.
                        _reservedKeys.TryAdd(entity, true);
                    }
                    else
                    {
                        entity.ID = ++_maxID;
                    }
                }
                else if (entity.ID > _maxID)
                {
                    _maxID = entity.ID;
                }
                else if (entity.ID < _minID)
                {
                    _minID = entity.ID;
                }
                else
                {
                    added = false;
                }
                // Copied under the lock so the log check outside it uses one consistent pair of
                // values.
                nmax = _maxID;
                nmin = _minID;
            }

            const int INFOMOD = 100;
            if (added)
            {
                // Warns each time a counter lands on a non-zero multiple of 100, for example when
                // _maxID reaches 200 or _minID reaches -300.
                if (((nmax != 0) && (nmax % INFOMOD == 0)) || ((nmin != 0) && (-nmin % INFOMOD == 0)))
                {
                    Log.FrmWrk.WarnFormat("Entity ID count {0}: pos={1}, neg={2}", Name, nmax, nmin);
                }
            }
        }
       
        /// <summary>
        /// Linear scan from 1 to _maxID - 1; 0 means no gap. Callers hold _lock, and the cost grows
        /// with _maxID.
        /// </summary>
        private long _GetLowUnusedID()
        {
            for(long max = 1; max < _maxID; max++)
            {
                if (!_entities.ContainsKey(max) && !_reservedKeys.ContainsKey(max))
                {
                    return max;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns an existing entity unchanged. Otherwise it creates one with the exact ID, binds
        /// it to owner and widens the bounds. GetOrAdd then settles a race: if another thread
        /// inserted that ID first, its entity is returned and isNew stays false.
        /// </summary>
        internal BaseEntity GrantEntity(EntityContext owner, EntitySchema schema, long ID, out bool isNew)
        {
            isNew = false;

            BaseEntity check = GetEntity(ID);
            if (check != null)
            { return check; }           

            check = schema.CreateEntity();
            // A null from CreateEntity yields null with isNew false.
            if (check == null)
            { return null; }

            check.ID = ID;
            check.SetContext(owner);
            _AddingID(check, false, false);

            BaseEntity ret = _entities.GetOrAdd(ID, check);
            if (ret == check)
            { isNew = true; }

            return ret;
        }

        internal bool PublishPrivateEntity(EntityContext owner, BaseEntity entity, CreationFinisher finisher, bool addNegative, bool fill)
        {
            if (entity == null)
            { return false; }

            // IMN entities and DYNID schemata always reuse gaps, whatever the caller asked.
            if ((entity is IMN) || entity.VirtualSchema.HasTag(DYNTAGS.DYNID))
            {
                fill = true;
            }

            entity.SetContext(owner);
            _AddingID(entity, addNegative, fill);
            // The finisher runs after the ID is assigned but before insertion, so it can use the
            // ID while the entity is still not visible in the store.
            if (finisher != null)
            { finisher.Finish(entity); }

            bool added = _entities.TryAdd(entity, true);
            if (fill)
            {
                // The reservation is dropped only after the insert attempt, so the ID stays
                // blocked throughout.
                _reservedKeys.TryRemove(entity, false);
            }
            return added;
        }
        /// <summary>
        /// A removed entity is detached from its context through SetContext(null).
        /// </summary>
        internal bool RemoveEntity(long ID)
        {
            BaseEntity entity;
            bool removed = _entities.TryRemove(ID, out entity);
            if (removed && entity != null)
            { entity.SetContext(null); }
            return removed;
        }
        public delegate bool EntitySelector(BaseEntity entity);
        internal int RemoveEntitiesUpto(long ID, EntitySelector selectfunc = null)
        {
            // ToList snapshots the keys, so removals inside the loop do not disturb enumeration;
            // only IDs in (0, ID) qualify.
            IEnumerable<long> sel = _entities.Keys.ToList().Where((id) =>
                { return (0 < id) && (ID > id); });

            int num = 0;
            foreach (long oldid in sel)
            {
                //find entity with this ID...
                if (selectfunc != null)
                {
                    BaseEntity de = GetEntity(oldid);
                    // An entity missing by now, or one the selector rejects, is skipped and not
                    // counted.
                    if ((de == null) || !selectfunc(de))
                    { continue; }
                }

                if (RemoveEntity(oldid))
                {
                    num++;
                }
            }

            return num;
        }
    }
    #endregion Internal Cache

    /// <summary>
    /// Maps each base schema to its store and is assigned once, in the constructor.
    /// </summary>
    private ConcurrentDictionary<EntitySchema, CachedEntities> _cachedEntities { get; set; }

    /// <summary>
    /// Passed as a method group to GetOrAdd, so store creation needs no captured state.
    /// </summary>
    private static CachedEntities _FactoryFunc(EntitySchema baseschema)
    {
        return new CachedEntities(baseschema);
    }

    //Called by EntitySchema creation...
    internal void GrantEntityType(EntitySchema baseschema, long maxID)
    {
        // Normalizes to BaseSchema, so registering a derived schema maps to its base's store.
        // maxID applies only to non-DYNID schemata, only when positive, and only while the store's
        // counter is still 0.
        CachedEntities cachedEntities = _cachedEntities.GetOrAdd(baseschema.BaseSchema, _FactoryFunc);
        if (!baseschema.BaseSchema.HasTag(DYNTAGS.DYNID))
        {
            if (maxID > 0)
            {
                cachedEntities.__SetMaxID(maxID);
            }
        }
    }

    /// <summary>
    /// 0 both for a missing store and for a store that has handed out no IDs yet.
    /// </summary>
    internal long GetMaxID(EntitySchema baseschema)
    {
        CachedEntities cachedEntities = null;
        if (!_cachedEntities.TryGetValue(baseschema.BaseSchema, out cachedEntities) || (cachedEntities == null))
        {
            return 0;
        }
        return cachedEntities.MaxID;
    }

    /// <summary>
    /// Gets or lazily creates the base store; every create, publish and grant path goes through
    /// here.
    /// </summary>
    private CachedEntities _GrantEntityType(EntitySchema schema)
    {
        return _cachedEntities.GetOrAdd(schema.BaseSchema, _FactoryFunc);
    }

    /// <summary>
    /// A live view of the dictionary keys; stores added later show up while it is enumerated.
    /// </summary>
    public IEnumerable<EntitySchema> BaseSchemata { get => _cachedEntities.Keys; }

    #region Context shrinking
    public int Size
    {
        // Total entity count across all base stores.
        get => _cachedEntities.Values.Sum((CachedEntities e) => { return e.Size; });
    }

    /// <summary>
    /// Accepts any schema and counts its whole base store, derived types included.
    /// </summary>
    public int GetSize(EntitySchema baseschema)
    {
        EntitySchema schema = baseschema.BaseSchema;
        CachedEntities cachedEntities = null;
        if (!_cachedEntities.TryGetValue(schema, out cachedEntities) || (cachedEntities == null))
        {
            return 0; //not found
        }

        return cachedEntities.Size;
    }

    #endregion Context shrinking

    #region Computed properties
    public void SetComputedProps()
    {
        foreach(CachedEntities cachedEntities in _cachedEntities.Values)
        {
            // Computed properties are set store by store, each over its full entity list.
            BaseEntity.SetComputedProps(cachedEntities.GetEntities());
        }
    }
    #endregion Computed properties

    #region Sanity checks
    /// <summary>
    /// Checks every cached entity, derived types included, through each base schema. The result
    /// counts repaired properties, not entities, so one entity with two broken links adds 2.
    /// </summary>
    public int VerifyNavLPointers()
    {
        IEnumerable<EntitySchema> schemata = BaseSchemata;

        int num = 0;

        foreach(EntitySchema es in schemata)
        {
            IEnumerable<BaseEntity> entities = GetEntities(es, false);
            foreach(BaseEntity entity in entities)
            {
                //get all NavL...
                foreach(SchemaNavLProperty navL in entity.VirtualSchema.GetSpecificMembers<SchemaNavLProperty>())
                {
                    bool changed = CheckNavL(entity, navL);
                    if (changed)
                    {
                        num++;
                    }
                }

                foreach(SchemaNavLMProperty navLM in entity.VirtualSchema.GetSpecificMembers<SchemaNavLMProperty>())
                {
                    bool changed = CheckNavLM(entity, navLM);
                    if (changed)
                    {
                        num++;
                    }
                }
            }
        }

        return num;
    }

    /// <summary>
    /// Reads the stored target ID, where 0 means no link. The lookup goes through GetEntity, so an
    /// ID that exists but under a schema not derived from the target is cleared too.
    /// </summary>
    private bool CheckNavL(BaseEntity entity, SchemaNavLProperty navL)
    {
        //VIRTUAL property - not stored in entity -- skip!
        if (navL.HasTag(DYNTAGS.VIRTUAL))
        { return false; }

        //get ID...
        long ID = navL.GetData(entity, out ID);
        if (ID == 0)
        { return false; }

        //get target entity type...
        EntitySchema targetschema = navL.GetNavigationTarget();
        
        //check if ID is valid for the target entity type...
        if (GetEntity(targetschema, ID) != null)
        { return false; }
        
        //clear anyway...
        Log.FrmWrk.DbgAssertFormat("Invalid NavL property will be cleared: {0} {1}={2}", BaseEntity.DbgStringDisplay(entity), 
            navL.Name, BaseEntity.DbgString(targetschema, ID));
        // Clearing to 0 turns the property into "no link", which the next check skips.
        navL.SetData(entity, 0);
        return true;
    }

    /// <summary>
    /// Validates a serialized ID list. It is skipped when the property is virtual, targets
    /// BaseEntity.Schema, is empty, or is tagged NOVALIDATE. Two IDList.ToEntities calls that
    /// differ in the first flag are compared by count; if they differ, the list is rebuilt from the
    /// valid entities and written back.
    /// </summary>
    private bool CheckNavLM(BaseEntity entity, SchemaNavLMProperty navLM)
    {
        //VIRTUAL property - not stored in entity -- skip!
        if (navLM.HasTag(DYNTAGS.VIRTUAL))
        { return false; }

        //get target entity type...
        EntitySchema targetschema = navLM.GetNavigationTarget();

        //no navigation / ID storage...
        if (targetschema == BaseEntity.Schema)
        { return false; }

        //get IDs...
        string IDs;
        IDs = navLM.GetData(entity, out IDs);
        if (String.IsNullOrEmpty(IDs))
        { return false; }
        
        //check if IDs are valid for the target entity type...
        if (navLM.GetTag(DYNTAGS.NOVALIDATE, false))
        { return false; }

        IEnumerable<BaseEntity> caught = IDList.ToEntities(targetschema, IDs, this, false, true);
        IEnumerable<BaseEntity> stillvalid = IDList.ToEntities(targetschema, IDs, this, true, true);

        if (caught.Count() == stillvalid.Count())
        { return false; }
        
        //clear & recreate anyway...
        bool ordered = navLM.GetTag(DYNTAGS.ORDERED, false);
        // Ordered lists are rebuilt with the last flag false and serialized with !ordered, so
        // their entity order comes through unchanged.
        if (ordered)
        {
            stillvalid = IDList.ToEntities(targetschema, IDs, this, true, false);
        }
        string recreated = IDList.ToSerializedIDs(stillvalid, !ordered);

        Log.FrmWrk.DbgAssertFormat("Invalid NavLM property will be repaired: {0}.{1}='{2}' -> '{3}'",
            BaseEntity.DbgStringDisplay(entity), navLM.Name, IDs, recreated);
        navLM.SetData(entity, recreated);
        return true;
    }
    /// <summary>
    /// Deletes MN link entities that lack either side and returns how many were deleted. The first
    /// entity that is not IMN makes it assert and return the count so far, treating the schema as
    /// not an MN schema.
    /// </summary>
    public int VerifyMNEntities(EntitySchema mnSchema)
    {
        int num = 0;
        IEnumerable<BaseEntity> entities = GetEntities(mnSchema, false);
        foreach(BaseEntity entity in entities)
        {
            IMN imn = entity as IMN;
            if (imn == null) {
                Log.FrmWrk.DbgAssertFormat("Unable to verify MN entity - given schema '{0}' is not an MN schema?", mnSchema.ClassName);
                return num;
            }

            //MN entities without left or right side MUST BE removed!
            BaseEntity toMBase = imn.GetToMBase();
            BaseEntity toNBase = imn.GetToNBase();
            if ((toMBase == null) || (toNBase == null))
            {
                Log.FrmWrk.DbgAssertFormat("Pending MN entity will be cleared: {0}", entity);
                DeleteEntity(entity);
                num++;
            }
        }

        return num;
    }
    #endregion Sanity checks

    #region Internal helpers
    /// <summary>
    /// Wraps a typed predicate as a BaseEntity selector. Entities of any other type are rejected
    /// and so are kept by the removal methods.
    /// </summary>
    private class EntitySelectorAdapter<EntityType> where EntityType : BaseEntity
    {
        EntitySelector<EntityType> _selectfunc;

        public EntitySelectorAdapter(EntitySelector<EntityType> selectfunc)
        {
            _selectfunc = selectfunc;
        }

        public bool SelectorFunc(BaseEntity entity)
        {
            return (entity is EntityType) && _selectfunc(entity as EntityType);
        }
    }
    /// <summary>
    /// Typed predicate for RemoveRawUpto; returning true marks the entity for removal.
    /// </summary>
    public delegate bool EntitySelector<EntityType>(EntityType entity);

    /// <summary>
    /// Hook passed to PublishPrivateEntity and run once the new ID is set, before the entity
    /// becomes visible in its store.
    /// </summary>
    public interface CreationFinisher
    {
        void Finish(BaseEntity createdEntity);
    }
    #endregion Internal helpers
}
}
