using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using System.Net;
using System.Net.Http;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Base.Settings;

namespace Com.JalreNix.OData.WebApiHost
    {
    [AllowBasicAuth]
    public class JobControlController : AuthorizedController<JobControl>
        {
        public JobControlController(IBLServices handler) : base(handler)
            {
            // Owner-only policy: callers see only their own job reports.
            IsPolicyOwnerOnly = true;
            }

        #region Context and Entity Access

        /// <summary>
        /// Job reports are read from the report context, not the default entity context.
        /// </summary>
        protected override EntityContext _Ctx => SRLocalConfig.ReportCtx;

        protected override EntitySchema SRTypeSchema => JobControl.Schema;

        /// <summary>
        /// In the JobControl controller we overload GetEntityByKey() with special loading and processing for Status().
        /// </summary>
        protected override JobControl GetEntityByKey(long key)
            {
            var entity = base.GetEntityByKey(key);
            if (entity == null)
                return null;

            // Returns a detached clone with full details, which Get uses to tell whether the job
            // is still running.
            return ODataHelper.GetJobControlDetailsZombie(this.SRServiceContext, entity);
            }

        public override IHttpActionResult Get([FromODataUri] long key)
            {
            if (ModelState.IsValid == false)
                CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(HttpStatusCode.BadRequest, Request, ModelState), "");

            JobControl jobCtrl = GetEntityByKey(key);
            if (jobCtrl == null)
                return NotFound();

            // A finished job returns 200 with its data; a running job returns 202 with a Location
            // and retry-after, so the client keeps polling the same URL.
            if (!jobCtrl.Running)
                return Ok(jobCtrl);

            var responseMessage = Request.CreateResponse(HttpStatusCode.Accepted, jobCtrl);
            responseMessage.Headers.Location = Request.RequestUri;
            responseMessage.Headers.Add("retry-after", "5");
            return ResponseMessage(responseMessage);
            }

        #endregion // Context and Entity Access

        #region Action Registration
        ///////////////////////////////////////////////////////////////////////////

        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder)
            {
            int i = 0;

            // Action 'GetMyReports' with the parameter 'ActionID'

            ActionConfiguration gmrConfig = modelBuilder.EntityType<JobControl>().Collection.Action("GetMyReports");
            // ActionID is required in the action signature; passing the NullID value means no
            // Action filter.
            gmrConfig.Parameter<long>("ActionID");
            gmrConfig.ReturnsCollectionFromEntitySet<JobControl>("JobControl");
            i++;

            Log.OData.InfoFormat("JobControlController: {0} OData actions registered.", i);

            return i;
            }

        #endregion // Action Registration

        #region GetMyReports Support (optional filter by Action ID)

        /// <summary>
        /// Returns all current JobControl instances as result from the corresponding Action(s) started by the current user.
        /// If the optional id of an Action is specified, then only reports for this Action will be returned.
        /// </summary>
        /// <param name="parameters">optional, Action ID</param>
        /// <returns>List of <see cref="JobControl"/> instances</returns>
        [HttpPost]
        [AllowSlave]
        [AllowRole(Roles = "Everyone")]
        [EnableQuery]
        public IHttpActionResult GetMyReports(ODataActionParameters parameters)
            {
            var runtime = new ASRuntime();
            // Casting to long throws when ActionID is missing or null.
            long actionId = (long)parameters["ActionID"];
            ActionContext action = null;
            if (actionId != WellKnownIDs.NullID)
                {
                // If an action id was given: Only the content reachable by this ID will be determined.
                action = SRJobContext.GetEntity<ActionContext>(actionId);
                if (action == null)
                    CtrlHelper.ThrowNotFoundError("No such entity: " + BaseEntity.DbgString<ActionContext>(actionId));
                // User needs read permission for the corresponding Action.
                if (SRRequestContext.Roles.IsOwnerVisible(action) == false)
                    CtrlHelper.ThrowForbiddenError("Not authorized", AppStrings.PermissionDenied);
                }

            IEnumerable<JobControl> q;
            if (action != null)
                q = ((ActionContextItem)action).GetMyJobControls(SRLocalConfig.ReportCtx);
            else
                q = SRLocalConfig.ReportCtx.GetEntities<JobControl>(false);

            // Filter by current user
            q = q.Where(entity => entity.IsOwnerStringMatching(SRRequestContext.Owner));

            // Filter additionaly by permission
            var jcList = ReadRequestPolicyFilter<JobControl>(q).ToList();

            Log.OData.InfoFormat("[{0}] GetMyReports {1} {2} instances ({3}).", SRIdentityName, jcList.Count, SRTypeSchema.ClassName, runtime.Elapsed.ToString());
            return Ok(jcList.AsQueryable());
            }
        #endregion // GetMyReports Support
        }
    }
