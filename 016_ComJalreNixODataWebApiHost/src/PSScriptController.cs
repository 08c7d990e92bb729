/*
 * Exposes five OData actions on PSScript entities: RegisterActions declares them in the model, and
 * the POST methods of the same names carry them out. Each method reads its parameters from
 * ODataActionParameters and calls SRServiceContext inside a locker keyed by the schema and its own
 * method name. When data changed, it calls SaveChanges after the lock is released. Script content
 * arrives as Base64 and is decoded by _FromBase64, and content that is read goes back
 * Base64-encoded in RawData.Data. Every action returns its result as a queryable so it fits the
 * declared entity-set return.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// PowerShell scripts for the ISE add-on: upload (CreateScript), check-out and read
    /// (GetScriptContent), write and check-in (SetScriptContent) and the version history. Contents
    /// travel Base64-encoded, read contents as RawData.Data.
    /// </summary>
    [SlaveModeDenied]
    [AllowRole(Roles = "ScriptEditor")]
    public class PSScriptController : AuthorizedController<PSScript>
    {
        /// <summary>
        /// The action and parameter names declared here must match the method names below and the
        /// keys they read from ODataActionParameters; it returns the number declared, five.
        /// </summary>
        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder)
        {
            int count = 0;

            // Collection-bound actions are called on the entity set without a key, while the
            // entity-bound actions further down receive the key through [FromODataUri].
            var actionCreate = modelBuilder.EntityType<PSScript>().Collection.Action("CreateScript");
            actionCreate.Parameter<string>("Name");
            actionCreate.Parameter<long>("OwnerID");
            actionCreate.Parameter<string>("RT_Tags");
            actionCreate.Parameter<string>("ContentBase64");
            actionCreate.ReturnsCollectionFromEntitySet<PSScript>("PSScript");
            count++;

            var actionMine = modelBuilder.EntityType<PSScript>().Collection.Action("GetMyScripts");
            actionMine.ReturnsCollectionFromEntitySet<PSScript>("PSScript");
            count++;

            var actionGet = modelBuilder.EntityType<PSScript>().Action("GetScriptContent");
            actionGet.Parameter<bool>("Lock");
            actionGet.ReturnsCollectionFromEntitySet<RawData>("RawData");
            count++;

            var actionSet = modelBuilder.EntityType<PSScript>().Action("SetScriptContent");
            actionSet.Parameter<string>("ContentBase64");
            actionSet.Parameter<bool>("Unlock");
            actionSet.Parameter<string>("CIComment");
            actionSet.ReturnsCollectionFromEntitySet<PSScript>("PSScript");
            count++;

            var actionHistory = modelBuilder.EntityType<PSScript>().Action("GetScriptHistory");
            actionHistory.ReturnsCollectionFromEntitySet<RawData>("RawData");
            count++;

            Log.OData.InfoFormat("PSScriptController: {0} OData actions registered.", count);
            return count;
        }

        protected override EntitySchema SRTypeSchema { get { return PSScript.Schema; } }

        public PSScriptController(IBLServices handler) : base(handler)
        {
        }

        [HttpPost()]
        public IHttpActionResult CreateScript(ODataActionParameters parameters)
        {
            ASRuntime tmr = new ASRuntime();
            string name = GetParamRequired<string>(parameters, "Name");
            // When OwnerID or RT_Tags are absent they fall back to 0 and to empty text.
            long ownerID = GetParamOptional<long>(parameters, "OwnerID", 0L);
            string tags = GetParamOptional<string>(parameters, "RT_Tags", "");
            byte[] content = _FromBase64(GetParamOptional<string>(parameters, "ContentBase64", ""));
            Log.OData.InfoFormat("[{0}] CreateScript request: '{1}' (owner={2}, {3} bytes)", SRIdentityName, name, ownerID, content.Length);

            PSScript script = null;
            // Creation and tagging share one lock, so the tags are applied before anything else
            // takes the lock. Tags are set only when a script came back and the tag text is not
            // blank.
            using (LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
            {
                script = SRServiceContext.CreateScript(SRRequestContext, name, ownerID, content);
                if (script != null && !string.IsNullOrWhiteSpace(tags))
                    SRServiceContext.ChangeScriptTags(SRRequestContext, script, SRServiceContext.UNSYNC_GrantTagNames(SRRequestContext, tags));
            }
            // A null script is reported through CtrlHelper.ThrowWebAPIError with the requested
            // name.
            if (script == null)
                CtrlHelper.ThrowWebAPIError(string.Format("Failed to create script '{0}'.", name));
            // One SaveChanges commits both the new script and its tags, after the lock is
            // released.
            SRServiceContext.SaveChanges();
            Log.OData.InfoFormat("[{0}] {1} created ({2}).", SRIdentityName, BaseEntity.DbgStringDisplay(script), tmr.Elapsed);
            return Ok(script.AsQueryable<PSScript>());
        }

        [HttpPost()]
        public IHttpActionResult GetMyScripts(ODataActionParameters parameters)
        {
            // Only the PSScripts of the caller's job context are read, narrowed by the request
            // policy. The list is materialized so SetComputedProps fills the same objects that are
            // returned.
            var scripts = ReadRequestPolicyFilter<PSScript>(SRJobContext.MyJobCtx.GetEntities<PSScript>()).ToList();
            scripts.SetComputedProps();
            return Ok(scripts.AsQueryable());
        }

        [HttpPost()]
        public IHttpActionResult GetScriptContent([FromODataUri]long key, ODataActionParameters parameters)
        {
            PSScript script = GetEntityOrThrow(key);
            // Lock defaults to false, which gives a plain read without checking the script out.
            bool checkout = GetParamOptional<bool>(parameters, "Lock", false);
            byte[] content;
            using (LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
            {
                content = SRServiceContext.GetScriptContent(SRRequestContext, script, checkout);
            }
            // Only a check-out changes stored state, so SaveChanges runs only in that case.
            if (checkout)
                SRServiceContext.SaveChanges();
            Log.OData.InfoFormat("[{0}] GetScriptContent {1}: {2} bytes{3}.", SRIdentityName, script, content.Length, checkout ? ", checked out" : "");
            // For example, the bytes 0x41 0x42 are returned as "QUI=".
            return Ok(new RawData { Data = Convert.ToBase64String(content) }.AsQueryable<RawData>());
        }

        [HttpPost()]
        public IHttpActionResult SetScriptContent([FromODataUri]long key, ODataActionParameters parameters)
        {
            PSScript script = GetEntityOrThrow(key);
            // A missing or empty ContentBase64 is passed on as zero bytes, not skipped.
            byte[] content = _FromBase64(GetParamOptional<string>(parameters, "ContentBase64", ""));
            bool checkin = GetParamOptional<bool>(parameters, "Unlock", false);
            string comment = GetParamOptional<string>(parameters, "CIComment", "");
            using (LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
            {
                SRServiceContext.SetScriptContent(SRRequestContext, script, content, checkin, comment);
            }
            // Unlike GetScriptContent, the changes are saved every time, whether or not the script
            // is checked in.
            SRServiceContext.SaveChanges();
            Log.OData.InfoFormat("[{0}] SetScriptContent {1}: {2} bytes{3}.", SRIdentityName, script, content.Length, checkin ? ", checked in" : "");
            return Ok(script.AsQueryable<PSScript>());
        }

        [HttpPost()]
        public IHttpActionResult GetScriptHistory([FromODataUri]long key, ODataActionParameters parameters)
        {
            PSScript script = GetEntityOrThrow(key);
            // A null history is returned as empty text.
            string history = SRServiceContext.GetScriptHistory(SRRequestContext, script) ?? "";
            return Ok(new RawData { Data = history }.AsQueryable<RawData>());
        }

        /// <summary>
        /// Null or empty text gives a zero-length array, and "QUI=" gives two bytes. Malformed
        /// Base64 raises a FormatException, which is turned into the error "Invalid
        /// ContentBase64.".
        /// </summary>
        static byte[] _FromBase64(string text)
        {
            try
            {
                return string.IsNullOrEmpty(text) ? new byte[0] : Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
                CtrlHelper.ThrowWebAPIError("Invalid ContentBase64.");
                // Reached only if the error call returns, because every path must return a value.
                return null;
            }
        }
    }
}
