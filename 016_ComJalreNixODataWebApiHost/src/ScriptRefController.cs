using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// Scripts of the script library: read by everyone (base GET), edited by ScriptEditors. A PATCH of
    /// the tags goes through ChangeScriptTags, the library reload through ReloadScriptLibrary.
    /// </summary>
    [SlaveModeDenied]
    [AllowRole(Roles = "ScriptEditor")]
    public class ScriptRefController : AuthorizedController<ScriptRef>
    {
        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder)
        {
            int count = 0;

            modelBuilder.EntityType<ScriptRef>().Collection.Action("ReloadScriptLibrary");
            count++;

            var actionUsedBy = modelBuilder.EntityType<ScriptRef>().Action("GetScriptUsedBy");
            actionUsedBy.ReturnsCollectionFromEntitySet<EntityInfo>("EntityInfo");
            count++;

            var actionJobControls = modelBuilder.EntityType<ScriptRef>().Action("GetScriptJobControls");
            actionJobControls.ReturnsCollectionFromEntitySet<JobControl>("JobControl");
            count++;

            var actionChangeOwner = modelBuilder.EntityType<ScriptRef>().Action("ChangeScriptOwner");
            actionChangeOwner.Parameter<long>("NewOwner");
            actionChangeOwner.ReturnsCollectionFromEntitySet<ScriptRef>("ScriptRef");
            count++;

            Log.OData.InfoFormat("ScriptRefController: {0} OData actions registered.", count);
            return count;
        }

        protected override EntitySchema SRTypeSchema { get { return ScriptRef.Schema; } }

        public ScriptRefController(IBLServices handler) : base(handler)
        {
            IsPolicyReadOnly = false;
        }

        [HttpPost()]
        public IHttpActionResult ReloadScriptLibrary(ODataActionParameters parameters)
        {
            ODataHelper.RequireAdmin(SRRequestContext);
            Log.OData.InfoFormat("[{0}] ReloadScriptLibrary request.", SRIdentityName);
            SRServiceContext.ReloadScriptLibrary();
            return Ok();
        }

        [HttpPost()]
        public IHttpActionResult GetScriptUsedBy([FromODataUri]long key, ODataActionParameters parameters)
        {
            ODataHelper.RequireAdmin(SRRequestContext);
            ScriptRef script = GetEntityOrThrow(key);
            var usingList = SRServiceContext.GetUsedBy(SRRequestContext, script).ToList();
            Log.OData.InfoFormat("[{0}] GetScriptUsedBy {1} instances.", SRIdentityName, usingList.Count);
            return Ok(usingList.AsQueryable<EntityInfo>());
        }

        [HttpPost()]
        public IHttpActionResult GetScriptJobControls([FromODataUri]long key, ODataActionParameters parameters)
        {
            ScriptRef script = GetEntityOrThrow(key);
            Log.OData.InfoFormat("[{0}]: GetScriptJobControls request for {1}...", SRIdentityName, script);
            List<JobControl> list = new List<JobControl>();
            using (LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
            {
                var proxy = script.GetMyScriptProxy();
                if (proxy != null)
                    list = proxy.GetMyJobControls(SRLocalConfig.ReportCtx).ToList();
            }
            list = ReadRequestPolicyFilter<JobControl>(list).ToList();
            return Ok(list.AsQueryable<JobControl>());
        }

        [HttpPost()]
        public IHttpActionResult ChangeScriptOwner([FromODataUri]long key, ODataActionParameters parameters)
        {
            ODataHelper.RequireFullAdmin(SRRequestContext);
            ScriptRef script = GetEntityOrThrow(key);
            long newOwner = (long)parameters["NewOwner"];
            using (LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
            {
                SRServiceContext.ChangeOwner(SRRequestContext, script, newOwner);
            }
            SRServiceContext.SaveChanges();
            return Ok(script.AsQueryable<ScriptRef>());
        }

        /// <summary>Changed tags go to the script proxy through ChangeScriptTags; the update keeps its validated list.</summary>
        protected override bool BeforeEntityUpdate(ScriptRef Update, ScriptRef OriginalEntity, Delta<ScriptRef> Patch = null)
        {
            if (Patch != null && Patch.GetChangedPropertyNames().Contains(ScriptRef.SchemaProperties.IDLIST_Tags.Name))
            {
                SRServiceContext.ChangeScriptTags(SRRequestContext, OriginalEntity, Update.IDLIST_Tags);
                Update.IDLIST_Tags = OriginalEntity.IDLIST_Tags;
            }
            return base.BeforeEntityUpdate(Update, OriginalEntity, Patch);
        }
    }
}
