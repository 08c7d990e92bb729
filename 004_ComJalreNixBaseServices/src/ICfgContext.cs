/*
 * Declares entity access for one configuration context: typed reads by type or id, private entity
 * creation and deletion, and lookup of linked local instances; IJobConfig extends it.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using System.Collections.Generic;

namespace Com.JalreNix.Base.Services

{
    public interface ICfgContext
    {
        EntityContext MyJobCtx { get; }

        IEnumerable<EntityType> GetEntities<EntityType>()
            where EntityType : BaseEntity;

        EntityType GetEntity<EntityType>(long id)
            where EntityType : BaseEntity;

        EntityType CreatePrivateEntity<EntityType>()
            where EntityType : BaseEntity;

        int DeleteEntity(BaseEntity entity);

        /// <summary>
        /// Constrained to IConnectSettings rather than BaseEntity, so it maps connection settings,
        /// not arbitrary entities.
        /// </summary>
        IEnumerable<EntityType> GetLinkedLocalInstances<EntityType>(IEnumerable<EntityType> entities)
            where EntityType : IConnectSettings;

        EntityType GetLinkedLocalInstance<EntityType>(EntityType entity)
           where EntityType : IConnectSettings;
    }
}
