using System.Collections.Generic;

using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Entities.Framework
{
    /// <summary>
    /// A collection type (<see cref="ConcurrentDictionary" />) with o(1) access to entities where array's 
    /// index is the ID of the sparse elements.
    /// Other available array-like elements usually have to be masssively preinitialized on any IDs in the file 
    /// (also, frequent resizing is done when discovering new IDs), what increases memory consumption drastically. 
    /// With default index type (int), around 3GB are consumed for default entity base (1,5GB for IDs)! 
    /// With other values e.g. with 2600, 400MB are consumed!
    /// 
    /// CHECK PERFORMANCE: 
    /// With ID sets e.g. from user stories, collection type <see cref="EXEHashedEntityCollection" /> is still significantly faster than this class.
    /// 
    /// </summary>
    public class SparseArray<EntityType>:System.Collections.Concurrent.ConcurrentDictionary<long, EntityType>
      where EntityType : BaseEntity
    {
		/// <summary>
		/// Create a <see cref="SparseArray{EntityType}" />.
		/// </summary>
		/// <param name="entities"> Given collection to copy from. </param>
		/// <param name="checkMultiples"> See base type. </param>
		public SparseArray(IEnumerable<EntityType> entities = null, bool checkMultiples = true)
		{
		    // Duplicate IDs in the source are not added a second time; with checkMultiples, a
		    // different instance with the same ID is reported.
		    if (entities != null) {
		        TryAdd(entities, checkMultiples);
		    };
		}

		/// <summary>
		/// Get an entity.
		/// </summary>
		public EntityType GetEntity(long ID)
		{
            EntityType ret;
            // A missing ID gives null, not an exception.
            if (TryGetValue(ID, out ret)) {
                return ret;
            }
            return null;
		}

		/// <summary>
		/// Get an enumeration of entities according to a collection of IDs.
		/// </summary>
		public IEnumerable<EntityType> GetEntities(IEnumerable<long> IDs)
		{
		    var ret = new List<EntityType>();
		    // Unknown IDs are skipped, so the result can be shorter than the ID list, and it keeps
		    // the order of the list.
		    foreach (long ID in IDs) {
		        var entity = GetEntity(ID);
		        if (entity != null) {
		            ret.Add(entity);
		        }
		    }
		    return ret;
		}

		/// <summary>
		/// Get an enumeration of entities according to a collection of IDs.
		/// </summary>
		public IEnumerable<EntityType> GetEntities(string idlist)
		{
		    var IDs = IDList.ToIDs(idlist);
		    return GetEntities(IDs);
		}

		/// <summary>
		/// Try to add an entity to this collection.
		/// </summary>
		/// <param name="entity"> Entity to be added. If this is <c>null</c>, no exception is thrown, but <c>false</c> is returned. </param>
		/// <param name="checkMultiples"> See base type. </param>
		/// <returns> See base type. </returns>
		public bool TryAdd(EntityType entity, bool checkMultiples = true)
		{
		    if (entity == null) {
		        return false;
		    }
		    // The key is the entity's ID, so the same ID cannot be stored twice.
		    var success = this.TryAdd(entity.ID, entity);
		    // Non-short-circuit & is used, but both sides are plain bools, so it gives the same
		    // result as &&.
		    if (!success & checkMultiples)
		    {
		        var existingEntity = (BaseEntity) GetEntity(entity.ID);
		        // Adding the same instance again fails quietly; only a different instance under
		        // the same ID is reported.
		        if (existingEntity != null && existingEntity != entity) {
		            Log.FrmWrk.DbgAssertFormat(false,
		                "Error adding {0}: Entity {1} does already exist - '{2}'", 
                        BaseEntity.DbgStringDisplay(entity), existingEntity, existingEntity.DisplayName);
		        }
		    }
		    return success;
		}

		/// <summary>
		/// Try to add a list of entities to this collection.
		/// </summary>
		/// <param name="entities"> Collection of entities to copy from. </param>
		/// <param name="checkMultiples"> See base type. </param>
		public bool TryAdd(IEnumerable<EntityType> entities, bool checkMultiples = true)
		{
		    bool failure = false;
		    foreach (var entity in entities) {
		        // Every entity is tried; a failure is remembered for the result.
		        failure = !TryAdd(entity, checkMultiples) || failure;
		    }
		    return !failure;
		}

		/// <summary>
		/// Try to remove an entity from this collection.
		/// </summary>
		/// <param name="entity"> Entity to be removed. If this is <c>null</c>, no exception is thrown, but <c>false</c> is returned. </param>
		/// <param name="checkMultiples"> See base type. </param>
		/// <returns> See base type. </returns>
		public bool TryRemove(EntityType entity, bool checkMultiples = true)
		{
		    if (entity == null) {
		        return false;
		    }
		    EntityType removedItem;
		    // Removal is by ID, so a different instance with the same ID is removed as well.
		    var success = this.TryRemove(entity.ID, out removedItem);
		    if (checkMultiples)
		    {
		        if (!success) {
		            Log.FrmWrk.DbgAssertFormat(false, "Error removing {0}: Entity does not exist",
		                BaseEntity.DbgStringDisplay(entity));
		        }
		        else if (entity != removedItem) {
		            // Reports when the removed object is not the one passed in, even though it has
		            // the same ID.
		            Log.FrmWrk.DbgAssertFormat(false, "FATAL: Removed element {0} differs from expected {1}!",
		                entity.ToStringD(), removedItem.ToStringD());
		        }
		    }
		    return success;
		}

	}
}
