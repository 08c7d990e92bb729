/*
 * Base OData controller that serves one entity type read-only from the EntityContext a subclass
 * supplies through _Ctx. The collection Get and the keyed Get both validate the model state, apply
 * CheckReadRequestPolicy, fetch from the context, filter, and call SetComputedProps on what they
 * return. The collection path drops zombie entities in FilterGetEntities. The keyed path asks
 * FilterGetEntity, so an entity the filter rejects looks the same to the client as a missing one.
 * The remaining protected methods pass OData action parameters through to CtrlHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Util.Entities.WebApiSupport;

/// <summary>
/// FrameworkROController
/// </summary>
public abstract class FrameworkROController<EntityType> : ODataController where EntityType: BaseEntity
{
    protected abstract EntityContext _Ctx { get; }
    /// <summary>
    /// When true, requests that are not local are refused with a 403 "Local". The constructor
    /// starts it false.
    /// </summary>
    protected bool IsPolicyLocalOnly {get; set;}

    protected FrameworkROController()
    {
        IsPolicyLocalOnly = false;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
    }

    protected bool IsLocalRequest()
    {
        // Reads Web API's request context flag, which tells whether the request comes from a local
        // address.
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
    /// Only a non-local request under the local-only policy reaches CheckRequestForLocal. That
    /// method repeats the locality test and does the throwing.
    /// </summary>
    protected virtual void CheckReadRequestPolicy()
    {
        if (IsPolicyLocalOnly && !IsLocalRequest())
        {
            CheckRequestForLocal();
        }
    }

#region Get
    /// <summary>
    /// Get list
    /// </summary>
    [EnableQuery(AllowedQueryOptions  = AllowedQueryOptions.All)]
    public virtual IQueryable<EntityType> Get()
    {
        if (!ModelState.IsValid)
        {
            CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(System.Net.HttpStatusCode.BadRequest, Request, ModelState));
        }
        
        CheckReadRequestPolicy();

        // The list is materialized first, so the filter and the EnableQuery options run in memory
        // over this list rather than against the context.
        var oDataEntities = _Ctx.GetEntities<EntityType>(false).ToList();

        // Filter...
        var oNewEntities = this.FilterGetEntities(oDataEntities).ToList();
        // Computed properties are set only on entities that passed the filter.
        BaseEntity.SetComputedProps(oNewEntities); 

        return oNewEntities.AsQueryable();
    }

    #region Filter_GetEntities
    /// <summary>
    /// FilterGetEntities
    /// </summary>
    protected virtual IEnumerable<EntityType> FilterGetEntities(IEnumerable<EntityType> entities)
    {
        // The zombie scan enumerates the input once up front. The sequence returned afterwards
        // filters lazily, and Get materializes it.
        var zombies = entities.Where(e => e.IsZombie()).ToList();
        if (zombies.Count > 0)
        {
            var zombieString = StrHelper.TruncateListToString(zombies.Select(s => s.DisplayName), 2, ",", "...");
            // The zombies are logged through Log.OData with their count and names; they are then
            // removed and the request continues.
            Log.OData.DbgAssertFormat("FrameworkController.Get list contains {0} zombies: {1}", zombies.Count, zombieString);

            entities = entities.Where(e => !e.IsZombie());
        }

        return entities;
    }

    /// <summary>
    /// UseFilterGetEntity
    /// </summary>
    protected virtual IEnumerable<EntityType> UseFilterGetEntity(IEnumerable<EntityType> entities)
    {
        // Builds a separate list of each non-null entity that FilterGetEntity accepts, in input
        // order. An empty or fully rejected input gives an empty list.
        var Result = new List<EntityType>();
        foreach (var e in entities)
        {
            if (e != null && FilterGetEntity(e))
            {
                Result.Add(e);
            }
        }
        return Result;
    }

    /// <summary>
    /// FilterGetEntity
    /// </summary>
    protected virtual bool FilterGetEntity(EntityType entity)
    {
        // By default every entity is accepted. GetEntityByKey consults this method, so an override
        // hides rejected entities from keyed reads as 404.
        return true;
    }
    #endregion // Filter_GetEntities

    /// <summary>
    /// Get entity
    /// </summary>
    public virtual IHttpActionResult Get([FromODataUri] long key)
    {
        if (!ModelState.IsValid)
        {
            CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(System.Net.HttpStatusCode.BadRequest, Request, ModelState));
        }

        // A null result covers both a missing key and an entity rejected by FilterGetEntity. Both
        // become a 404 with no body.
        var entity = GetEntityByKey(key);
        if (entity != null)
        {
            return Ok(entity);
        }
        else
        {
            return NotFound();
        }
    }

    /// <summary>
    /// GetEntityByKey
    /// </summary>
    protected virtual EntityType GetEntityByKey(long key)
    {
        CheckReadRequestPolicy();

        EntityType? entity = _Ctx.GetEntity<EntityType>(key);

        if (entity != null && FilterGetEntity(entity))
        {
            entity.SetComputedProps();
            return entity;
        }

        // Null is returned through the null-forgiving operator despite the non-nullable return
        // type, so callers must test for it.
        return null!;
    }

    /// <summary>
    /// GetEntityOrThrow
    /// </summary>
    protected EntityType GetEntityOrThrow(long id)
    {
        var entity = GetEntityByKey(id);
        if (entity == null)
        {
            // CtrlHelper.ThrowHttpError always throws, so the entity returned below is never null.
            CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(System.Net.HttpStatusCode.NotFound, "No such entity: " + BaseEntity.DbgString<EntityType>(id)));
        }

        return entity;
    }
    
    /// <summary>
    /// GetKey
    /// </summary>
    protected virtual long GetKey(EntityType entity)
    {
        if (entity != null)
        {
            return entity.ID;
        }
            
        // A null entity maps to key 0.
        return 0L;
    }
#endregion // Get
#region Parameters
    /// <summary>
    /// GetParamOptional
    /// </summary>
    protected T? GetParamOptional<T>(ODataActionParameters? parameters, string Name, T Default = default)
    {
        // These parameter helpers add nothing of their own; the rules for missing values and types
        // are those of the CtrlHelper methods they call.
        return CtrlHelper.GetParamOptional(parameters, Name, Default);
    }

    /// <summary>
    /// GetDateParam
    /// </summary>
    protected DateTime GetDateParam(ODataActionParameters? parameters, string Name)
    {
        return CtrlHelper.GetDateParam(parameters, Name);
    }

    /// <summary>
    /// HasParamValue
    /// </summary>
    protected bool HasParamValue(ODataActionParameters? parameters, string Name)
    {
        return CtrlHelper.HasParamValue(parameters, Name);
    }
    
    /// <summary>
    /// GetParamRequired
    /// </summary>
    protected T GetParamRequired<T>(ODataActionParameters? parameters, string Name, T typeval = default)
    {
        return CtrlHelper.GetParamRequired(parameters, Name, typeval);
    }
    
    /// <summary>
    /// GetParamRequired
    /// </summary>
    protected object GetParamRequired(ODataActionParameters? parameters, string Name)
    {
        return CtrlHelper.GetParamRequired(parameters, Name);
    }

    /// <summary>
    /// GetListParamRequired
    /// </summary>
    protected T[] GetListParamRequired<T>(ODataActionParameters? parameters, string Name)
    {
        return CtrlHelper.GetListParamRequired<T>(parameters, Name);
    }

    /// <summary>
    /// GetListParamOptional
    /// </summary>
    protected T[] GetListParamOptional<T>(ODataActionParameters? parameters, string Name, T[] Default)
    {
        return CtrlHelper.GetListParamOptional<T>(parameters, Name, Default);
    }

    /// <summary>
    /// GetListParamOptional
    /// </summary>
    protected T[] GetListParamOptional<T>(ODataActionParameters? parameters, string Name)
    {
        return CtrlHelper.GetListParamOptional<T>(parameters, Name); 
    }
#endregion // ROController
}
