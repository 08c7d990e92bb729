/*
 * Adds create, PUT, PATCH and delete handling to the read-only controller for one entity type.
 * Each write path runs in the same order: model-state validation, then CheckWriteRequestPolicy,
 * then an optional veto hook, then the change itself, then a notification hook. Subclasses change
 * this behaviour by overriding the virtual hooks and by setting the two policy flags, which by
 * default allow writes only from local requests.
 */
using System.Net;
using Microsoft.AspNet.OData;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Entities.WebApiSupport;

/// <summary>
/// FrameworkController
/// </summary>
public abstract class FrameworkController<EntityType> : FrameworkROController<EntityType> where EntityType: BaseEntity
{
    /// <summary>
    /// When true, every write path reaches the forbidden error "ReadOnly", whatever the origin of
    /// the request.
    /// </summary>
    protected bool IsPolicyReadOnly {get; set;}
    /// <summary>
    /// When true, writes are allowed only for requests that IsLocalRequest reports as local; this
    /// flag is checked after IsPolicyReadOnly.
    /// </summary>
    protected bool IsPolicyRemoteReadOnly {get; set;}

    public FrameworkController()
    {
        IsPolicyReadOnly = false;
        IsPolicyRemoteReadOnly = true;
    }

    /// <summary>
    /// The entity, patch and update arguments are not used here; they are passed so that overrides
    /// can decide per object. The read policy is checked first, so a write also needs read
    /// permission.
    /// </summary>
    protected virtual void CheckWriteRequestPolicy(EntityType entity = null!, Delta<EntityType>? patch = null, EntityType update = null!)
    {
        CheckReadRequestPolicy();
        if (IsPolicyReadOnly)
        {
            CtrlHelper.ThrowForbiddenError("ReadOnly");
        }

        if (IsPolicyRemoteReadOnly)
        { 
            if (!IsLocalRequest())
            {
                CtrlHelper.ThrowForbiddenError("RemoteReadOnly");
            }
        }
    }

#region Factory methods
    /// <summary>
    /// CreateEntity
    /// </summary>
    protected EntityType CreateEntity(EntityType? entity)
    {
        if (!ModelState.IsValid)
        {
            CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(HttpStatusCode.BadRequest, Request, ModelState));
        }
        
        CheckWriteRequestPolicy();

        // The new entity is built and filled before Publish, so EntityCreated can still adjust it
        // while it is private; if entity is null, the new entity keeps its default values.
        var newEntity = _Ctx.CreatePrivateEntity<EntityType>();
        
        if (entity != null)
        {
            BaseEntity.CopyData(newEntity, entity, false);
        }

        Log.OData.DebugFormat("Entity {0} created ('{1}').", newEntity.ToString(), newEntity.DisplayName);

        EntityCreated(newEntity);

        newEntity.Publish(null, false);
        
        // Computed properties are set last, after the hook and Publish have acted on the data.
        newEntity.SetComputedProps();

        return newEntity;
    }

    protected virtual void EntityCreated(EntityType privateEntity)
    {
    }
    
#endregion // Factory methods

#region Update methods

    /// <summary>
    /// PUT an update to entity
    /// </summary>
    protected void Put(EntityType entity, EntityType update)
    {
        if (!ModelState.IsValid)
        {
            CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(HttpStatusCode.BadRequest, Request, ModelState));
        }

        CheckWriteRequestPolicy(entity, null, update);

        // A null update, or false from BeforeEntityUpdate, leaves the entity unchanged without
        // raising an error, unlike a refused delete; the policy check above still runs in both
        // cases.
        if (update != null && BeforeEntityUpdate(update, entity))
        {
            Log.OData.DebugFormat("Updating {0} ('{1}')...", entity.ToString(), entity.DisplayName);

            BaseEntity.CopyData(entity, update, false);

            EntityUpdated(update, entity);

            entity.SetComputedProps();
        }
    }

    /// <summary>
    /// PATCH an update to entity
    /// </summary>
    protected void Patch(EntityType entity, Delta<EntityType> patch)
    {
        if (!ModelState.IsValid)
        {
            CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(HttpStatusCode.BadRequest, Request, ModelState));
        }
        
        CheckWriteRequestPolicy(entity, patch);

        if (patch != null)
        {
            // The patch is applied to a private copy of the entity's own type first, so
            // BeforeEntityUpdate can veto it without the live entity being touched.
            EntityType entityTemplate = (EntityType)_Ctx.CreatePrivateEntity(entity.VirtualSchema);
            BaseEntity.CopyData(entityTemplate, entity, false);
            patch.Patch(entityTemplate);

            if (BeforeEntityUpdate(entityTemplate, entity, patch))
            { 
                Log.OData.DebugFormat("Patching {0} ('{1}')...", entity.ToString(), entity.DisplayName);

                // Only after approval is the patched template copied back onto the live entity;
                // EntityUpdated then receives the template as the update, along with the Delta.
                BaseEntity.CopyData(entity, entityTemplate, false);           

                EntityUpdated(entityTemplate, entity, patch);

                entity.SetComputedProps();
            }
        }
    }

    /// <summary>
    /// BeforeEntityUpdate
    /// </summary>
    protected virtual bool BeforeEntityUpdate(EntityType Update, EntityType OriginalEntity, Delta<EntityType>? Patch = null)
    {
        return true;
    }

    /// <summary>
    /// EntityUpdated
    /// </summary>
    protected virtual void EntityUpdated(EntityType Update, EntityType updatedEntity, Delta<EntityType>? Patch = null)
    {
    }

#endregion // Update methods

#region Delete methods

    /// <summary>
    /// Delete
    /// </summary>
    protected void Delete(EntityType entity)
    {
        if (!ModelState.IsValid)
        {
            CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(HttpStatusCode.BadRequest, Request, ModelState));
        }

        CheckWriteRequestPolicy(entity);
        
        if (!BeforeDeleteEntity(entity))
        {
            CtrlHelper.ThrowForbiddenError("Delete denied from BeforeDeleteEntity");
        }

        Log.OData.DebugFormat("Deleting {0} ('{1}')...", entity.ToString(), entity.DisplayName);

        // SafeDeleteEntity returns an entity that still refers to this one, or null; a non-null
        // result becomes a bad-request message naming that entity.
        var vetoEntity = _Ctx.SafeDeleteEntity(entity, false);
        if (vetoEntity != null)
        {
            CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(HttpStatusCode.BadRequest, $"Element still in use by '{vetoEntity.DisplayName}' ({vetoEntity})"));
        }

        // Called last, after BeforeDeleteEntity approved the delete and SafeDeleteEntity reported
        // no entity still using this one.
        EntityDeleted(entity);
    }

    /// <summary>
    /// BeforeDeleteEntity
    /// </summary>
    protected virtual bool BeforeDeleteEntity(EntityType entity)
    {
        return true;
    }

    /// <summary>
    /// EntityDeleted
    /// </summary>
    protected virtual void EntityDeleted(EntityType deletedEntity)
    {
    }
    #endregion // Delete methods
}
