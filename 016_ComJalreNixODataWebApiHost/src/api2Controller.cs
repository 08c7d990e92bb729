/*
 * Exposes HTTP endpoints that start an Action: two webhook forms hand the raw request body to the
 * Action as one script parameter, and StartAction accepts a hashtable of options and
 * "sr_"-prefixed Action parameters. Every endpoint first checks model state, then resolves the
 * Action by ID or by name, and finally calls ActionContextItemController._StartDALVIRENAction.
 * Both resolution helpers call _WSCFailedCounter on any exception and then rethrow. StartAction by
 * ID answers 202 with a Location header that points at the started JobControl, which clients can
 * poll through JobControlController.Get until it stops answering 202.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;

using System.Net;
using Microsoft.AspNet.OData.Routing;
using Com.JalreNix.Base.WinPerfMon;
using System.Net.Http;

namespace Com.JalreNix.OData.WebApiHost
    {
    public class api2Controller : AuthorizedStaticController
        {
        /// <summary>
        /// The schema reported for this controller is the ActionContext schema.
        /// </summary>
        public override EntitySchema SRTypeSchema => Com.JalreNix.Base.ModelData.ActionContext.Schema;

        public api2Controller(IBLServices handler) : base(handler)
            {
            // nothing yet
            }

        // -------------------------------------------
        // Common reusable code:

        private const string _PARAMPREFIX_ = "sr_";

        /// <summary>
        /// A model-state failure calls the failure counter before the 400 is thrown, so it is
        /// recorded like a failed lookup.
        /// </summary>
        private void _VerifyModelStateWithPerfmon()
            {
            // replacement for: [ValidateModel("Action")]
            if (ModelState.IsValid == false)
                {
                ActionContextItemController._WSCFailedCounter(true, false);
                CtrlHelper.ThrowHttpError(WebApiHelper.MakeMessage(HttpStatusCode.BadRequest, Request, ModelState), "");
                }
            }

        /// <summary>
        /// Loads by ID and, for callers with neither the admin nor the team role, runs
        /// VisibleActionFilter on the Action. An exception from either step calls the counter, and
        /// the bare throw rethrows it with its stack trace.
        /// </summary>
        private ActionContextItem _GetActionOrThrowWithPerfmon(long id)
            {
            try {
                var action = base.GetEntityOrThrow<ActionContextItem>(id);
                // Restrict visibility of non-visible entities
                if (SRRequestContext.Roles.IsAdminRole() == false && SRRequestContext.Roles.IsTeamRole() == false)
                    SRServiceContext.VisibleActionFilter(base.SRRequestContext, action, true);
                return action;
                }
            catch (System.Exception)
                {
                ActionContextItemController._WSCFailedCounter(true, false);
                throw;
                }
            }

        /// <summary>
        /// Resolves the Action by the name held in the required parameter. The not-found error
        /// thrown inside the try is also caught, so it calls the counter too before being rethrown.
        /// </summary>
        private ActionContextItem _GetActionOrThrowWithPerfmon(Hashtable parameters, string paramname)
            {
            try {
                string name = base.GetParamRequired<string>(parameters, paramname, "");
                var action = SRServiceContext.NameToAction(SRJobContext, name);
                if (action != null)
                    return action;
                CtrlHelper.ThrowNotFoundError(string.Format("No action with name: {0}", name));
                return null;
                }
            catch (System.Exception)
                {
                ActionContextItemController._WSCFailedCounter(true, false);
                throw;
                }
            }

        // -------------------------------------------
        // Different webhook versions

        /// <summary>
        /// Starts an Action from a webhook.
        /// The request body is made available in the StartAction() script parameter <c>bodyString</c>.
        /// </summary>
        /// <param name="id">Unique action ID</param>
        /// <param name="body">Raw request body</param>
        /// <returns></returns>
        [HttpPost]
        [AllowRole(Roles = "ActionOperator")]
        [AllowBasicAuth]
        public async Task<IHttpActionResult> PostWebhook([FromUri] long id, [NakedBody] string body)
            {
            var runtime = new ASRuntime();
            // Model state is checked before the Action is looked up, so a bad request never
            // reaches the lookup.
            _VerifyModelStateWithPerfmon();
            var action = _GetActionOrThrowWithPerfmon(id);

            var reqInfo = SRRequestContext;
            Log.OData.InfoFormat("[{0}] Webhook POST received with {1} characters for {2}: {3}", 
                reqInfo.Owner, body.Length, action.ToStringD(), StrHelper.Truncate(body, 20, "...", 3));
            
            // The whole text body becomes the single parameter bodyString; the empty duration
            // arrays pass no wait time.
            string[] pnames = new string[] { "bodyString" };
            string[] pvalues = new string[] { body };
            string[] durnames = new string[0];
            int[] durvalues = new int[0];
            // No impersonation and no target names are passed, and the returned jobs are ignored;
            // the caller gets a plain 200 once the start call completes.
            await ActionContextItemController._StartDALVIRENAction(SRServiceContext, ActionContextItem.Schema, reqInfo, null, action, null, 
                pnames.ToArray(), pvalues.ToArray(), durnames, durvalues);
            return Ok();
            }

        /// <summary>
        /// Starts an Action from a webhook.
        /// The request body is made available Base64-encoded in the StartAction() script parameter <c>bodyStringBase64</c>.
        /// </summary>
        /// <param name="id">Unique action ID</param>
        /// <param name="body">Raw request body</param>
        /// <returns></returns>
        [HttpPost]
        [AllowRole(Roles = "ActionOperator")]
        [AllowBasicAuth]
        public async Task<IHttpActionResult> PostWebhookBin([FromUri] long id, [NakedBody] byte[] body)
            {
            var runtime = new ASRuntime();
            _VerifyModelStateWithPerfmon();
            var action = _GetActionOrThrowWithPerfmon(id);

            var reqInfo = SRRequestContext;
            Log.OData.InfoFormat("[{0}] Webhook POST received with {1} bytes for {2}: {3}...", 
                reqInfo.Owner, body.Length, action.ToStringD(), StrHelper.EncodeToHex(body, 8));
            
            string[] pnames = new string[] { "bodyStringBase64" };
            // Base64FormattingOptions.None puts no line breaks into the output; for example, the
            // bytes 01 02 03 become "AQID".
            string paramvalue = Convert.ToBase64String(body, Base64FormattingOptions.None);
            string[] pvalues = new string[] { paramvalue };
            string[] durnames = new string[0];
            int[] durvalues = new int[0];
            await ActionContextItemController._StartDALVIRENAction(SRServiceContext, ActionContextItem.Schema, reqInfo, null, action, null,
                pnames.ToArray(), pvalues.ToArray(), durnames, durvalues);
            return Ok();
            }

        // -------------------------------------------

        /// <summary>
        /// Executes the Action given by the key <c>ActionName</c>. Action parameters are passed in a hash table 
        /// with the key <c>sr_name</c> where name is the parameter name.
        ///
        /// Optional keys are:
        ///  - <c>StartedBy</c> - Start under the identity of the given user.
        ///  - <c>Reason</c> - Reason for the start.
        ///  - <c>WaitTime</c> - Wait time passed to the start of the Action.
        ///  - <c>TargetName</c> - Start the Action on the given Target only.
        /// </summary>
        [HttpPost]
        [AllowSlave]
        [AllowRole(Roles = "ActionOperator")]
        [AllowBasicAuth]
        public async Task<IHttpActionResult> StartAction(Hashtable parameters)
            {
            _VerifyModelStateWithPerfmon();

            // Once the name is resolved, the call goes to the ID overload, which checks model
            // state again and reloads the Action by ID, so the visibility filter is applied there.
            var action = _GetActionOrThrowWithPerfmon(parameters, "ActionName");
            return await this.StartAction(action.ID, parameters);
            }

        /// <summary>
        /// Version of <see cref="StartAction(Hashtable)"/> with the ID of the Action as additional parameter.
        /// </summary>
        [HttpPost]
        [AllowSlave]
        [AllowRole(Roles = "ActionOperator")]
        [AllowBasicAuth]
        public async Task<IHttpActionResult> StartAction([FromUri] long id, Hashtable parameters)
            {
            var runtime = new ASRuntime();
            _VerifyModelStateWithPerfmon();
            var action = _GetActionOrThrowWithPerfmon(id);

            var reqInfo = SRRequestContext;

            // Get Reason ...
            string startedBy = base.GetParamOptional<string>(parameters, "StartedBy", "" );
            // Defaults when a key is absent: Reason "", WaitTime -1 and TargetName "".
            string reason = CtrlHelper.GetParamOptional(parameters, "Reason", "");
            long waithint = CtrlHelper.GetParamOptional(parameters, "WaitTime", (long)-1);
            string targetName = CtrlHelper.GetParamOptional(parameters, "TargetName", "");

            // Get all other parameters ...
            List<string> paramNames = new List<string>();
            List<string> paramValues = new List<string>();
            // Collects every "sr_"-prefixed entry as an Action parameter; the option keys above
            // are not prefixed, so they do not show up here.
            _GetActionParams(parameters, paramNames, paramValues);

            // Start of the action under an different identity?
            startedBy = startedBy != null ? startedBy.Trim() : "";
            // Stays null unless StartedBy is non-blank after trimming; in that case GetRequestInfo
            // builds a request context for that user from the caller's roles.
            RequestInfo impersonation = null;
            if (!String.IsNullOrEmpty(startedBy))
                { 
                Log.OData.InfoFormat("[{0}] Impersonating StartedBy user '{1}' for {2}...", reqInfo.Owner, startedBy, action.ToStringD());
                CurrentRoles roles = (CurrentRoles)reqInfo.Roles;
                impersonation = GetRequestInfo(reqInfo, roles, startedBy);
                }

            // Optional Target name
            string[] tnames = String.IsNullOrEmpty(targetName) ? new string[0] : new string[] { targetName };

            // Optional Reason
            string[] annames = String.IsNullOrEmpty(reason) ? new string[0] : new string[] { "", reason };
            // A wait time is passed only when it is positive; the default -1 and an explicit 0
            // both leave the array empty, while WaitTime 30 gives { 30 }.
            int[] durValues = new int[] { };
            if (waithint > 0)
                durValues = new int[] { (int)waithint };

            IQueryable<JobControl> startedJobs = await ActionContextItemController._StartDALVIRENAction(this.SRServiceContext, ActionContextItem.Schema, reqInfo, impersonation,
                action, tnames, paramNames.ToArray(), paramValues.ToArray(), annames, durValues);

            // Only the first started job is used for the Location header.
            JobControl jc = System.Linq.Queryable.FirstOrDefault(startedJobs);

            var responseMessage = Request.CreateResponse(HttpStatusCode.Accepted);
            string replayId = string.Format("{0}://{1}:{2}/JalreNix/JobControl({3})", Request.RequestUri.Scheme, Request.RequestUri.Host, Request.RequestUri.Port, jc.ID);
            responseMessage.Headers.Location = new Uri(replayId);
            responseMessage.Headers.Add("retry-after", "5");
            return ResponseMessage(responseMessage);
            }

        /// <summary>
        /// Get all action parameters from the specified Hashtable and prepared for the StartAction() method.
        /// </summary>
        private void _GetActionParams(Hashtable parms, List<string> names, List<string> values)
            {
            // A null hashtable simply yields no parameters.
            if (parms == null)
                return;
            // read all parameters for the action
            foreach (var key in parms.Keys)
                {
                // Keys that are not strings are skipped.
                if (key != null && (key is string))
                    {
                    string keyItem = key.ToString().Trim();
                    // The prefix check is case-sensitive and is done after trimming, so " sr_Path
                    // " yields the name "Path", while a bare "sr_" leaves an empty name and is
                    // skipped.
                    if (keyItem.StartsWith(_PARAMPREFIX_))
                        {
                        keyItem = keyItem.Substring(_PARAMPREFIX_.Length);
                        if (!String.IsNullOrEmpty(keyItem))
                            {
                            object value = parms[key];
                            // Entries with null values are dropped; other values go through
                            // ToString, so 5 becomes "5". The name and value are appended
                            // together, which keeps both lists index-aligned, but their order
                            // follows the Hashtable's enumeration order.
                            string strValue = value == null ? null : value.ToString();
                            if (strValue != null)
                                {
                                names.Add(keyItem);
                                values.Add(strValue);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
