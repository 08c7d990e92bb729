/*
 * Non-OData Web API base controller with the same read path as FrameworkROController, except that
 * the entity type is chosen per call through generic methods rather than per class. GetEntities
 * and GetEntity validate the model state, and CheckRequestPolicy enforces the local-only setting.
 * Entities come from the subclass's _Ctx; zombies, and entities rejected by FilterGetEntity, are
 * left out. SetComputedProps runs on whatever is returned. The parameter helpers read from a
 * Hashtable and pass through to CtrlHelper.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Util.Entities.WebApiSupport;

/// <summary>
/// StaticController
/// </summary>
public abstract class StaticController : ApiController
{
    protected abstract EntityContext _Ctx { get; }
    /// <summary>
    /// The constructor does not set this, so it starts false and non-local requests are allowed
    /// until a subclass sets it.
    /// </summary>
    protected bool IsPolicyLocalOnly {get; set;}

    public StaticController()
    {
    }

    protected bool IsLocalRequest()
    {
        return this.RequestContext.IsLocal;
    }

    protected void CheckRequestForLocal()
    {
        if (!IsLocalRequest())
        {
            CtrlHelper.ThrowForbiddenError("Local");
        }
    }

    /// <summary>
    /// Throws a 403 "Local" through CheckRequestForLocal only when the policy is on and the request
    /// is not local; otherwise it does nothing.
    /// </summary>
    protected virtual void CheckRequestPolicy()
    {
        if (IsPolicyLocalOnly && !IsLocalRequest())
        {
            CheckRequestForLocal();
        }
    }

    protected virtual IEnumerable<EntityType> GetEntities<EntityType>() where EntityType: BaseEntity
    {
        if (!(ModelState.IsValid))
        {
            CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(HttpStatusCode.BadRequest, Request, ModelState));
        }

        CheckRequestPolicy();

        // The context result goes to the filter as it is. ToList then fixes the filtered set
        // before computed properties are set on it.
        var entities = _Ctx.GetEntities<EntityType>(false);

        // Filter...
        var result = this.FilterGetEntities(entities).ToList();
        BaseEntity.SetComputedProps(result);

        return result;
    }

    #region Filter_GetEntities
    /// <summary>
    /// FilterGetEntities
    /// </summary>
    protected virtual IEnumerable<EntityType> FilterGetEntities<EntityType>(IEnumerable<EntityType> entities) where EntityType: BaseEntity
    {
        var zombies = entities.Where(e => e.IsZombie()).ToList();
        if (zombies.Count > 0)
        {
            var zombieString = StrHelper.TruncateListToString(zombies.Select(s => s.DisplayName), 2, ",", "...");
            Log.OData.DbgAssertFormat("FrameworkController.Get list contains {0} zombies: {1}", zombies.Count, zombieString);

            entities = entities.Where(e => !e.IsZombie());
        }

        return entities;
    }
    #endregion // Filter_GetEntities

#region Get
    /// <summary>
    /// GetEntity
    /// </summary>
    protected virtual EntityType GetEntity<EntityType>(long key) where EntityType : BaseEntity
    {
        if (!(ModelState.IsValid))
        {
            CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(HttpStatusCode.BadRequest, Request, ModelState));
        }

        // Model state is checked here but not in GetEntityByKey, so calling GetEntityByKey or
        // GetEntityOrThrow directly skips that check.
        return GetEntityByKey<EntityType>(key);
    }

    /// <summary>
    /// GetEntityByKey
    /// </summary>
    protected virtual EntityType GetEntityByKey<EntityType>(long key) where EntityType : BaseEntity
    {
        CheckRequestPolicy();

        EntityType? entity = _Ctx.GetEntity<EntityType>(key);

        if (entity != null && FilterGetEntity(entity))
        {
            entity.SetComputedProps();
            return entity;
        }

        // Null means the entity is missing or was rejected by FilterGetEntity; GetEntityOrThrow
        // turns it into a 404.
        return null!;
    }


    /// <summary>
    /// GetEntityOrThrow
    /// </summary>
    protected EntityType GetEntityOrThrow<EntityType>(long id) where EntityType : BaseEntity
    {
        var entity = GetEntityByKey<EntityType>(id);
        if (entity == null)
        {
            CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(HttpStatusCode.NotFound, "No such entity: " + BaseEntity.DbgString<EntityType>(id)));
        }

        return entity;
    }

    #endregion // Get
    #region Filter_Get

    /// <summary>
    /// FilterGetEntity
    /// </summary>
    protected virtual bool FilterGetEntity<EntityType>(EntityType entity)
    {
        // Accepts every entity by default. Unlike the other generic methods, this one has no
        // BaseEntity constraint, so an override receives any type argument.
        return true;
    }
    #endregion // Filter_Get
    #region Parameters / StaticController
    /// <summary>
    /// GetParamOptional
    /// </summary>
    protected T? GetParamOptional<T>(Hashtable parameters, string Name, T Default)
    {
        return CtrlHelper.GetParamOptional(parameters, Name, Default);
    }

    /// <summary>
    /// GetParamRequired
    /// </summary>
    protected T GetParamRequired<T>(Hashtable parameters, string Name, T typeval)
    {
        return CtrlHelper.GetParamRequired(parameters, Name, typeval);
    }
#endregion // StaticController
}
