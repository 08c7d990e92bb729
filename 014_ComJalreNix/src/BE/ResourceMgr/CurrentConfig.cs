/*
 * Represents one configuration snapshot. It exposes the entity context, schema registry, tags and
 * local config, and it authorizes and caches roles. The public constructor builds a fresh role
 * cache and AuthZManager from the role assignments and starts CfgCount at 0. The copy constructor
 * shares the other snapshot's role objects and adds one to CfgCount. Both chain to the private
 * constructor, which sets the creation time. Entity access fetches the context from XmlHandler on
 * every call, so nothing here caches entities.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.BE.Queries;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Entities.Framework;
using System;
using System.Collections.Generic;

namespace Com.JalreNix.BE.ResourceMgr
{
    internal partial class CurrentConfig: IJobConfig, ICfgContext, ICacheProvider
    {
        protected DateTime _created;

        AuthZManager _MyAuthZ= null;
        RoleCache _MyCachedRoles = null;


        internal CurrentConfig(ILocalConfig localConfig, IEntitiesHandler xmlHandler, TagHelper tagHelper)
            :this(localConfig, xmlHandler, tagHelper, DateTime.UtcNow)
        {
            //full fetch. create complete objects
            long rolesecs = localConfig.LocalINI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.RoleCacheSeconds, 60);
            // Negative settings are clamped to 0 so that the cache never gets a negative lifetime.
            rolesecs = rolesecs >= 0 ? rolesecs : 0;
            // From 30 seconds up, the second lifetime is a sixth of the first; below 30 the two
            // are equal. For example, 60 gives 10, 30 gives 5 and 20 gives 20.
            long invalsecs = rolesecs>=30? rolesecs/6 : rolesecs;
            _MyCachedRoles = new RoleCache(rolesecs, invalsecs );

            // The same `false` flag that GetEntities uses, so this initial load and RefreshRoles
            // read the same set of role assignments.
            IEnumerable<RoleAssignment> roles = xmlHandler.GetCtx().GetEntities<RoleAssignment>(false);
            _MyAuthZ = new AuthZManager(roles);


            CfgCount = 0;
        }

        /// <summary>
        /// The new snapshot gets the same role cache and AuthZManager instances, not copies, so
        /// cached roles carry over. QueryBucket is not copied and starts unset. For example, a
        /// snapshot with CfgCount 0 yields one with CfgCount 1.
        /// </summary>
        internal CurrentConfig(CurrentConfig other)
            :this(other.LocalConfig, other.XmlHandler, other.MyTags, DateTime.UtcNow)
        {
            _MyCachedRoles = other._MyCachedRoles;
            _MyAuthZ = other._MyAuthZ;
            CfgCount = other.CfgCount + 1;
        }

        private CurrentConfig(ILocalConfig localConfig, IEntitiesHandler xmlHandler, TagHelper tagHelper, DateTime created)
        {
            LocalConfig = localConfig;
            XmlHandler = xmlHandler;
            MyTags = tagHelper;

            _created = created;

        }

        /// <summary>
        /// Measured in UTC from the moment the constructor ran, including for copies.
        /// </summary>
        internal TimeSpan Age
        {
            get{
                return DateTime.UtcNow - _created;
            }
        }

        internal int CfgCount
        {
            get;
        }

        internal IEntitiesHandler XmlHandler
        {
            get;
        }

        internal ISchemaRegistry Model
        {
            get
            {
                return XmlHandler.GetCtx().Registry;
            }
        }

        internal CredBucketMulti QueryBucket
        {
            get;
            set;
        }
        /// <summary>
        /// After Close, CachedItems returns null because it reads QueryBucket.
        /// </summary>
        internal void Close()
        {
            QueryBucket = null;
        }

        #region IExecutionContext
        public ICItem CachedItems
        {
            get
            {
                return QueryBucket;
            }
        }


        public EntityContext MyJobCtx
        {
            get
            {
                return XmlHandler.GetCtx();
            }
        }

        public IEnumerable<EntityType> GetEntities<EntityType>() 
            where EntityType : BaseEntity
        {
            return MyJobCtx.GetEntities<EntityType>(false);
        }
        public EntityType GetEntity<EntityType>(long id) 
            where EntityType : BaseEntity
        {
            return MyJobCtx.GetEntity<EntityType>(id);
        }

        public EntityType CreatePrivateEntity<EntityType>() 
            where EntityType : BaseEntity
        {
            return MyJobCtx.CreatePrivateEntity<EntityType>();
        }
        public int DeleteEntity(BaseEntity entity)
        {
            return MyJobCtx.DeleteEntity(entity);
        }



        public IEnumerable<EntityType> GetLinkedLocalInstances<EntityType>(IEnumerable<EntityType> entities) where EntityType:IConnectSettings
        {
            // The list is built eagerly. Entities with no local counterpart are dropped, so the
            // result can be shorter than the input.
            var res = new List<EntityType>();
            foreach(EntityType one in entities)
            {
                EntityType local = this.GetLinkedLocalInstance(one);
                if (local != null)
                {
                    res.Add(local);
                }
            }
            return res;
        }

        /// <summary>
        /// A virtual copy carries its local instance in the BAG_LOCALINSTANCE bag; otherwise the
        /// well-known instance with the same ID in the local context is taken, or null.
        /// </summary>
        public EntityType GetLinkedLocalInstance<EntityType>(EntityType entity) where EntityType : IConnectSettings
        {
            if (entity == null) return null;
            if (entity.GetBagObject(AppStrings.BAG_LOCALINSTANCE) is EntityType linked) return linked;
            return LocalConfig.LocalCtx.GetEntity(entity.VirtualSchema, entity.ID) as EntityType;
        }

        public CurrentRoles TryGetRoles(string key)
        {
            return _MyCachedRoles.TryGet(key);
         
        }
        public IEnumerable<RoleAssignment> GetRoles(string claimtype, string claimvalue)
        {
            return _MyAuthZ.GetRoles(claimtype, claimvalue);
        }

        public CurrentRoles CreateRoles(string requestor, string licID, string auth, List<RoleAssignment> assms, string authSource, string key="", int ms = 0)
        {
            // The operator report limit and the two license limits are read on every call, so each
            // roles object gets the values current at the time it is created.
            int maxoper = LocalConfig.LocalAppEnv.GetMaxOperatorReports();
            LicInfo licinfo = LocalConfig.License;
            int u = licinfo.EndUserActions;
            int a = licinfo.ActionLimit;
            CurrentRoles res = new CurrentRolesImpl(requestor, licID, auth, assms, authSource, maxoper, u, a);

            // With an empty key, which is the default, the roles are built but not cached. `ms` is
            // passed to the cache unchanged.
            if (!string.IsNullOrEmpty(key))
            {
                _MyCachedRoles.Set(key, res, ms);
            }
            return res;
        }
        public void RefreshRoles()
        {
            // Both objects are built before either field is assigned. The new cache keeps the old
            // timing settings but starts empty. Snapshots copied earlier still hold the old
            // instances, because only this snapshot's references are replaced.
            AuthZManager newAuth = new AuthZManager(this.GetEntities<RoleAssignment>());
            RoleCache newCache = new RoleCache(_MyCachedRoles.ValidSecs, _MyCachedRoles.InvalidSecs);
            _MyAuthZ = newAuth;
            _MyCachedRoles = newCache;
        }


        public TagHelper MyTags
        {
            get;
        }

        public ILocalConfig LocalConfig
        {
            get;
        }

        #endregion

    }
}
