/*
 * Serves tag items over OData to the TagEditor role, with rename, delete, bulk creation and
 * several actions that list the tags relevant to the caller. Patch and Delete refuse keys below
 * WellKnownIDs.NullID before looking anything up. Writes go through UNSYNC_ service methods, and
 * SaveChanges is called afterwards. The credential, script, target and query lists share
 * GetTagItems, with the entity type passed as a type argument. Action tags use a service call of
 * their own. RegisterActions declares six actions whose names match the action methods of this
 * class.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;

namespace Com.JalreNix.OData.WebApiHost {
    // =========================================================================
    /// <summary>
    /// OData controller for access to a 'TagItem' collection.
    /// </summary>
    // -------------------------------------------------------------------------
    [AllowRole(Roles = "TagEditor")]
    public class TagItemController : AuthorizedController<TagItem> {
        // =====================================================================
        /// <summary>
        /// Modifies a TagItem instance, throws if not modifiable by user.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="patch"></param>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        [HttpPatch]
        public override IHttpActionResult Patch([FromODataUri] long key, Delta<TagItem> patch) {
            // The timer's Elapsed value goes into the change log line.
            var _t = new ASRuntime(); // nb: measures execution time

            // built-in Tag->LabelColor mapping cannot be changed so far 
            if (key < WellKnownIDs.NullID) {
                CtrlHelper.ThrowWebAPIError("Can't change built-in TagItem.");
            }

            // Loads the stored tag item for the key; this is the entity that is renamed and
            // returned.
            var oldTagItem = GetEntityOrThrow(key);
            if (null != patch) {
                // The patch is applied to a copy, so oldTagItem still holds its old DisplayName
                // when the service compares names. Only the new DisplayName is taken from the
                // copy; no other patched property is passed on by this method.
                var newTagItem = new TagItem();
                newTagItem.CopyData((TagItem)oldTagItem);
                patch.Patch(newTagItem);
                var oldName = oldTagItem.DisplayName;
                var newName = newTagItem.DisplayName;
                // SaveChanges runs only when UNSYNC_ChangeTagName returns true. A false result is
                // reported as a duplicate name.
                if (SRServiceContext.UNSYNC_ChangeTagName(SRRequestContext, oldTagItem, newName))
                    SRServiceContext.SaveChanges();
                else
                    CtrlHelper.ThrowWebAPIError("TagItem with this name does already exist.");
                // oldName was captured before the service call, so the log shows the name before
                // and after the change, e.g. 'red' -> 'blue'.
                Log.OData.InfoFormat("[{0}] {1} changed ('{2}' -> '{3}', {4}).",
                    SRIdentityName, oldTagItem, oldName, newName, _t.Elapsed);
            }

            // Returns the stored entity. With a null patch, nothing is changed and the entity
            // comes back as it was loaded.
            return Updated(oldTagItem);
        }

        // =====================================================================
        /// <summary>
        /// Deletes a TagItem instance, throws if not existing.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        [HttpDelete]
        public override IHttpActionResult Delete([FromODataUri] long key) {
            // The timer's Elapsed value goes into the delete log line.
            var _t = new ASRuntime(); // nb: measures execution time

            // built-in Tag->LabelColor mapping cannot be deleted so far 
            if (key < WellKnownIDs.NullID) {
                CtrlHelper.ThrowWebAPIError("Can't delete built-in TagItem.");
            }

            // Loads the stored item for the key before asking the service to delete it.
            var tagItem = GetEntityOrThrow(key);
            // A false result from UNSYNC_DeleteTagItem skips SaveChanges. The log line and the 204
            // response follow in either case.
            if (SRServiceContext.UNSYNC_DeleteTagItem(SRRequestContext, tagItem))
                SRServiceContext.SaveChanges();
            Log.OData.InfoFormat("[{0}] {1} deleted ({2}).",
                SRIdentityName, tagItem.DbgStringDisplay(), _t.Elapsed);

            // The response is 204 No Content, with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }

        // =====================================================================
        /// <summary>
        /// To be called by InitODataModel: registers OData actions for this entity.
        /// </summary>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder) {
            // CreateTagItems takes a string collection named "DisplayNames". This name must match
            // the key read in CreateTagItems.
            var odataAction = modelBuilder.EntityType<TagItem>().Collection.Action("CreateTagItems");
            odataAction.CollectionParameter<string>("DisplayNames");
            odataAction.ReturnsCollectionFromEntitySet<TagItem>("TagItem");
            // Starts at 1 to count CreateTagItems, which is declared above. The five parameterless
            // actions that follow bring the total to 6.
            var regActionCount = 1;
            // This and the next four actions take no parameters and return TagItem results from
            // the entity set named "TagItem".
            modelBuilder.EntityType<TagItem>().Collection.Action("GetActionTagItems").ReturnsCollectionFromEntitySet<TagItem>("TagItem");
            ++regActionCount;
            modelBuilder.EntityType<TagItem>().Collection.Action("GetScriptTagItems").ReturnsCollectionFromEntitySet<TagItem>("TagItem");
            ++regActionCount;
            modelBuilder.EntityType<TagItem>().Collection.Action("GetTargetTagItems").ReturnsCollectionFromEntitySet<TagItem>("TagItem");
            ++regActionCount;
            modelBuilder.EntityType<TagItem>().Collection.Action("GetCredentialTagItems").ReturnsCollectionFromEntitySet<TagItem>("TagItem");
            ++regActionCount;
            modelBuilder.EntityType<TagItem>().Collection.Action("GetQueryTagItems").ReturnsCollectionFromEntitySet<TagItem>("TagItem");
            ++regActionCount;

            // The logged total equals the returned count.
            Log.OData.InfoFormat("TagItemsController: {0} OData actions registered.", regActionCount);
            return regActionCount;
        }

        // =====================================================================
        /// <summary>
        /// New TagItem instances will be added to the database as required.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        [HttpPost]
        public IHttpActionResult CreateTagItems(ODataActionParameters parameters) {
            var _t = new ASRuntime(); // nb: measures execution time

            // The as cast gives null when the value is not an IEnumerable<string>, and string.Join
            // then throws ArgumentNullException on the next line.
            var displayNames = parameters["DisplayNames"] as IEnumerable<string>;
            // Names are joined for logging only, e.g. ["red", "blue"] gives "red, blue".
            var dbgDisplayNames = string.Join(", ", displayNames);
            Log.OData.InfoFormat("[{0}] CreateTagItems request: '{1}'", SRIdentityName, dbgDisplayNames);

            // UNSYNC_GrantTagItems returns the new tag items. SaveChanges follows so they are
            // stored before the response is sent.
            var newTags = SRServiceContext.UNSYNC_GrantTagItems(SRRequestContext, displayNames);
            SRServiceContext.SaveChanges();
            // newTags.Count() gives the number of tag items the service returned, which may differ
            // from the number of names requested.
            Log.OData.InfoFormat("[{0}] {1} TagItem instances created ('{2}', {3}).",
                SRIdentityName, newTags.Count(), dbgDisplayNames, _t.Elapsed);
            
            // The new items are returned as a queryable collection, matching the return type
            // declared in RegisterActions.
            return Ok(newTags.AsQueryable());
        }

        /// <summary>
        /// Shared by the credential, script, target and query actions. The type argument must be a
        /// BaseEntity that implements IIDListTags. The service result is copied into a list once,
        /// so the caller's Count() and AsQueryable work on that same list.
        /// </summary>
        List<TagItem> GetTagItems<EntityType>(RequestInfo req)
            where EntityType : BaseEntity, IIDListTags {
            // Passes the entity type on to the service, which chooses the tag items for that type
            // and for the given request.
            var tags = SRServiceContext.UNSYNC_GetTagItems<EntityType>(req);
            return tags.ToList();
        }

        // =====================================================================
        /// <summary>
        /// Action TagItem instances relevant for current user. 
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        [HttpPost]
        [AllowSlave]
        [AllowRole(Roles = "Everyone")]
        [ExtendedBasicAuth]
        public IHttpActionResult GetActionTagItems(ODataActionParameters parameters) {
            // GetActionTagItems has its own attributes, which make it the one action here open to
            // the Everyone role, allowed in slave mode and accepting extended basic
            // authentication.
            var _t = new ASRuntime(); // nb: measures execution time

            // ToList builds the result once, so the count in the log and the returned items come
            // from the same list.
            var tags = SRServiceContext.UNSYNC_GetActionTagItems(SRRequestContext).ToList();
            Log.OData.InfoFormat("[{0}] {1} Action TagItem instances ({2}).", SRIdentityName, tags.Count(), _t.Elapsed);
            return Ok(tags.AsQueryable());
        }

        // =====================================================================
        /// <summary>
        /// Get Credential TagItem instances relevant for current user.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        [HttpPost]
        public IHttpActionResult GetCredentialTagItems(ODataActionParameters parameters) {
            var _t = new ASRuntime(); // nb: measures execution time

            // UserCredentials is passed as the entity type, so the service returns the tags that
            // apply to credentials.
            var tags = GetTagItems<UserCredentials>(SRRequestContext);

            Log.OData.InfoFormat("[{0}] {1} Credential TagItem instances ({2}).", SRIdentityName, tags.Count(), _t.Elapsed);
            return Ok(tags.AsQueryable());
        }

        // =====================================================================
        /// <summary>
        /// Get Script TagItem instances relevant for current user.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        [HttpPost]
        public IHttpActionResult GetScriptTagItems(ODataActionParameters parameters) {
            var _t = new ASRuntime(); // nb: measures execution time

            // ScriptSpec is passed as the entity type, so the service returns the tags that apply
            // to scripts.
            var tags = GetTagItems<ScriptSpec>(SRRequestContext);

            Log.OData.InfoFormat("[{0}] {1} Script TagItem instances ({2}).", SRIdentityName, tags.Count(), _t.Elapsed);
            return Ok(tags.AsQueryable());
        }

        // =====================================================================
        /// <summary>
        /// Get Target TagItem instances relevant for current user.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        [HttpPost]
        public IHttpActionResult GetTargetTagItems(ODataActionParameters parameters) {
            var _t = new ASRuntime(); // nb: measures execution time

            // Target is passed as the entity type, so the service returns the tags that apply to
            // targets.
            var tags = GetTagItems<Target>(SRRequestContext);

            Log.OData.InfoFormat("[{0}] {1} Target TagItem instances ({2}).", SRIdentityName, tags.Count(), _t.Elapsed);
            return Ok(tags.AsQueryable());
        }

        // =====================================================================
        /// <summary>
        /// Get Query TagItem instances relevant for current user.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        [HttpPost]
        public IHttpActionResult GetQueryTagItems(ODataActionParameters parameters) {
            var _t = new ASRuntime(); // nb: measures execution time

            // The interface ISelection is passed as the type argument, so it must satisfy both
            // constraints of GetTagItems.
            var tags = GetTagItems<ISelection>(SRRequestContext);

            // The log line reports the number of items in the list that is returned.
            Log.OData.InfoFormat("[{0}] {1} Query TagItem instances ({2}).", SRIdentityName, tags.Count(), _t.Elapsed);
            return Ok(tags.AsQueryable());
        }

        // =====================================================================
        /// <summary>
        /// Standard-Ctor.
        /// </summary>
        /// <param name="handler">Application private logic handler.</param>
        // ---------------------------------------------------------------------
        public TagItemController(IBLServices handler) : base(handler) { }

        // =====================================================================
        /// <summary>
        /// Overridden from EntityController.
        /// </summary>
        // ---------------------------------------------------------------------
        protected override EntitySchema SRTypeSchema => TagItem.Schema;
    } // class TagItemController
} // namespace
