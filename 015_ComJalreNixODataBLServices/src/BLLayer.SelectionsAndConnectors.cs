/*
 * Creates scripts, selections and connector records, checks query edits before they are saved, and
 * works out which web-service or email-in connector may serve a request. CreateScript checks the
 * file name, has _sys create the script, then passes it to the staging manager for version history
 * and archiving. RunSelectionAsync checks the caller's inputs against a query's declared input
 * names before handing parameters to _sys.GetQueryDataAsync. Connector access runs in two steps: a
 * _Check method loads all connectors of one kind, refreshes license status and filters them by
 * source IP or sender; a _Verify method then returns the first match that passes, or joins the
 * reasons none did.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.BE.ResourceMgr;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Base.Settings;
using Services = Com.JalreNix.Base.Services;

#pragma warning disable CA1822 // Mark members as static

namespace Com.JalreNix.OData.BLServices
{
    public partial class BLLayer : Services.IBLServices, Services.ISystem, ISaveChanges, Services.ISelectionMgr, Services.ILicMgr,
                                   Services.IActionMgr, Services.IRoleMgr, Services.ITargetMgr, Services.IUserCredsMgr,
                                   Services.IConnectorMgr, Services.IEmailInServices, Services.IRunnerStatus, IDisposable
    {
        /// <summary>
        /// Records a script change with the staging manager: the edit time is taken from the file
        /// on disk, then a history entry is added and the staged copy is archived, in that order.
        /// Nothing happens when _sys has no StageMgr.
        /// </summary>
        private void _NotifyScriptChanged(Services.RequestInfo reqInfo, PSScript script, string comment)
        {
            StageMgr staging = _sys.StageMgr;
            if (null == staging)
                return;
            FileInfo file = new FileInfo(script.FilePath);
            // Replaces the DateTime.UtcNow stamp CreateScript set, so history and archive carry
            // the file's own write time.
            script.RT_LastEdited = file.LastWriteTimeUtc;
            staging.AddVersionHistory(script, reqInfo, comment);
            staging.ArchiveStaged(script, reqInfo);
        }

        /// <summary>
        /// The owner is checked and the name validated before anything is created, so a rejected
        /// request leaves no script behind. If CreateDevScript returns null, nothing is logged or
        /// staged and null is returned to the caller.
        /// </summary>
        public PSScript CreateScript(Services.RequestInfo reqInfo, string name, long ownerID, byte[] content)
        {
            RoleAssignment owner = _CreationOwnerCheck(reqInfo, ownerID, true);
            name = _CheckFilename(name);
            PSScript script = _sys.CreateDevScript
                              (reqInfo.JobContext, name, content, owner.GetOwnerSpecifier());
            if (null != script)
            {
                script.RT_Owner = reqInfo.Owner;
                // Provisional value; _NotifyScriptChanged overwrites it with the file's last write
                // time when staging is present.
                script.RT_LastEdited = DateTime.UtcNow;
                string filename = script.FilePath;
                // content must be non-null here, since its Length is logged and put into the
                // history comment.
                Log.DALVIREN.InfoFormat("{0} {1} (Owner={2}): {3} bytes content uploaded to: {4}"
                                   , script, script.GUID, script.MyOwner_ID, content.Length, filename);
                // 6.3.660 notify ALWAYS: need to update both Count and Date (for stale scripts) - Hash is an optimization, not identity
                string comment = string.Format("Upload from {0} ({1} Bytes), as {2}"
                                               , reqInfo.SourceIP, content.Length, owner.GetOwnerDbgString());
                _NotifyScriptChanged(reqInfo, script, comment);
            }
            return script;
        }

        /// <summary>
        /// Checks run in order: not null or empty, longer than four characters, ending in .ps1 or
        /// .vbs in any letter case, and no character the platform disallows in file names. For
        /// example "a.ps1" (length 5) passes, while ".ps1" (length 4) fails as too short. A name
        /// that passes is returned unchanged.
        /// </summary>
        private string _CheckFilename(string ScriptName)
        {
            if (String.IsNullOrEmpty(ScriptName))
                CtrlHelper.ThrowWebAPIError("Invalid filename - empty.");
            if (ScriptName.Length <= 4)
                CtrlHelper.ThrowWebAPIError($"Invalid filename '{ScriptName}' - too short.");
            if (!(ScriptName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)
                  || ScriptName.EndsWith(".vbs", StringComparison.OrdinalIgnoreCase)))
                CtrlHelper.ThrowWebAPIError($"Invalid filename '{ScriptName}' - must be '*.ps1' or '*.vbs'.");
            // IndexOfAny gives the zero-based position of the first disallowed character. For
            // example "x/y.ps1" reports position 1, so a directory separator cannot slip into the
            // name.
            int iInv = ScriptName.IndexOfAny(Path.GetInvalidFileNameChars());
            if (-1 != iInv)
                CtrlHelper.ThrowWebAPIError($"Invalid filename '{ScriptName}' - invalid character at position {iInv}.");
            return ScriptName;
        }

        /// <summary>
        /// The type string picks the entity template, such as 'SelectionQuery'. An unknown type
        /// ends in a not-found error. Owner, names, comment and tags are all set before Publish.
        /// </summary>
        public ISelection CreateSelection(Services.RequestInfo req, string type, string DisplayName, long ownerID, string Comment, string TagNames)
        {
            RoleAssignment owner = _CreationOwnerCheck(req, ownerID, false);

            // fetch the entity matching the type (like 'SelectionQuery'), or abort
            EntityContext jctx = req.JobContext.MyJobCtx;
            ISelection item = _GetEntityTemplate<ISelection>(jctx, type, ISelection.Schema);
            if (item == null)
                CtrlHelper.ThrowNotFoundError($"Unexpected type in CreateSelection: '{type}'");
            item.SetMyOwner(owner);
            item.DisplayName = DisplayName;
            item.Comment = Comment;

            // Tag names are turned into the item's tag ID list through UNSYNC_GrantTagNames before
            // publishing, so the tags are stored with the new item.
            item.IDLIST_Tags = UNSYNC_GrantTagNames(req, TagNames);
            item.Publish();
            return item;
        }

        /// <summary>
        /// Only SelectionQuery items get input checks and parameters. Any other ISelection runs
        /// with null parameters, and its inputs and names are ignored.
        /// </summary>
        public async Task<QueryResult> RunSelectionAsync(Services.RequestInfo req, ISelection me, string[] inputs, string[] names, string filter, bool verbose)
        {
            SelectionQuery query = me as SelectionQuery;
            if (null == query)
                return await _sys.GetQueryDataAsync(req, null, me, filter, null, verbose);

            // The declared input names are read from the comma-separated RT_InputNames property.
            string[] inputnames = query.GetStrCollProp(ISelection.SchemaProperties.RT_InputNames, ",").ToArray();
            // When the caller gives no names, they default to a copy of the declared list, so the
            // inputs are then taken in declared order.
            if (null == names)
                names = inputnames.ToArray();

            _CheckInputThrow(me, inputnames, names, inputs);
            ParamStringValues qParams = ParamStringValues.FromLists(names, inputs);
            return await _sys.GetQueryDataAsync(req, null, me, filter, qParams, verbose);
        }

        /// <summary>
        /// _CheckInput reports problems as a string, where null or empty means the inputs are
        /// acceptable. An error is logged as a debug assertion naming the query and then raised as
        /// a web API error.
        /// </summary>
        private void _CheckInputThrow(ISelection sel, string[] inputnames, string[] names, string[] inputs)
        {
            string error = _CheckInput(inputnames, names, inputs);
            if (!String.IsNullOrEmpty(error))
            {
                Log.DALVIREN.DbgAssertFormat("Query '{0}' input error: {1}", sel.ToStringD(), error);
                CtrlHelper.ThrowWebAPIError(error);
            }
        }


        /// <summary>
        /// Dispatches on the runtime type of Update. The original is cast with 'as', so it becomes
        /// null if it is of another type. Other SelectionQuery kinds pass with no checks. The
        /// method returns only true; a refusal comes from the _ThrowTeamDeniedReference calls in
        /// the overloads.
        /// </summary>
        public bool BeforeChange(Services.RequestInfo ReqInfo, SelectionQuery Update, SelectionQuery OriginalEntity)
        {
            EntityContext ctx = ReqInfo.JobContext.MyJobCtx;
            if (Update is QueryScripted)
            {
                _BeforeChange(ctx, Update as QueryScripted, OriginalEntity as QueryScripted);
            }
            else if (Update is QueryDir)
            {
                _BeforeChange(ctx, Update as QueryDir, OriginalEntity as QueryDir);
            }
            else if (Update is QueryAz)
            {
                _BeforeChange(ctx, Update as QueryAz, OriginalEntity as QueryAz);
            }
            return true;
        }
        /// <summary>
        /// Scripted queries are checked in this order: the query script, the target, then every
        /// profile script proxy. Each referenced item must be public or share the original entity's
        /// parent owner. The credential is cleared at the end.
        /// </summary>
        private void _BeforeChange(EntityContext ctx, QueryScripted Update, QueryScripted OriginalEntity)
        {
            long scriptID = Update.RT_ScriptID;
            if (!ModelHelper.PublicOrHasParentOwner<ScriptItem>(scriptID, OriginalEntity))
            {
                _ThrowTeamDeniedReference("Query Script", ModelHelper.DbgGetParentOwnerError<ScriptItem>(scriptID, OriginalEntity));
            }
            // The script's parameter proxies are granted only when SetQueryScript resolves a
            // ScriptRef.
            ScriptRef scriptRef = Update.SetQueryScript(ctx, scriptID);
            if (null != scriptRef)
            {
                _GrantParamProxies(ctx, scriptRef.MyScriptParameters);
            }
            // Now check Target is Public or same Parent
            long targetID = Update.MyTargetItem_ID;
            if (!ModelHelper.PublicOrHasParentOwner<TargetItem>(targetID, OriginalEntity))
            {
                _ThrowTeamDeniedReference("Target", ModelHelper.DbgGetParentOwnerError<TargetItem>(targetID, OriginalEntity));
            }

            // and all the proxies
            bool bNew = false; // new should never be required, if the clients don't mess with the IDLIST - just check!
            // Resolves the client-sent proxy IDs to entities. The same bNew flag is used again
            // when the list is written back.
            IEnumerable<ScriptProxy> proxies = Update.IDLIST_MyMMProfileScriptProxies.ToEntities<ScriptProxy>(ctx, true, bNew);
            // This projection is lazy, so both the ownership check and the error message each
            // enumerate the proxies and read MyScript again.
            IEnumerable<ScriptRef> profileScripts = proxies.Select(proxy => proxy.MyScript);
            if (!ModelHelper.PublicOrHaveParentOwner(profileScripts, OriginalEntity))
            {
                _ThrowTeamDeniedReference("Profile Script", ModelHelper.DbgGetParentOwnerError(profileScripts, OriginalEntity));
            }
            // Replaces the client's ID list with IDs serialized from the resolved proxies.
            Update.IDLIST_MyMMProfileScriptProxies = IDList.ToSerializedIDs(proxies, bNew);
            // Decouple from credential - should be using TrustedScript
            Update.MyUserCredential_ID = (long)WellKnownIDs.NullID;
        }

        /// <summary>
        /// Azure-style queries only need their target checked, and their credential is always
        /// cleared.
        /// </summary>
        private void _BeforeChange(EntityContext ctx, QueryAz Update, QueryAz OriginalEntity)
        {
            long targetID = Update.MyTargetItem_ID;
            if (!ModelHelper.PublicOrHasParentOwner<TargetItem>(targetID, OriginalEntity))
            {
                _ThrowTeamDeniedReference("Target", ModelHelper.DbgGetParentOwnerError<TargetItem>(targetID, OriginalEntity));
            }
            // Decouple from credential - should be using TrustedScript
            Update.MyUserCredential_ID = (long)WellKnownIDs.NullID;
        }
        /// <summary>
        /// This is the reverse of the other query kinds: the target is cleared and the credential
        /// is kept, but only if it is public or shares the original's parent owner.
        /// </summary>
        private void _BeforeChange(EntityContext ctx, QueryDir Update, QueryDir OriginalEntity)
        {
            Update.MyTargetItem_ID = (long)WellKnownIDs.NullID;

            // Now check Credential is Public or same Parent
            long credentialID = Update.MyUserCredential_ID;
            if (!ModelHelper.PublicOrHasParentOwner<UserCredentials>(credentialID, OriginalEntity))
            {
                _ThrowTeamDeniedReference("Credential", ModelHelper.DbgGetParentOwnerError<UserCredentials>(credentialID, OriginalEntity));
            }
        }

        /// <summary>
        /// force picks NotifyQueryChangedEx; otherwise the regular NotifyQueryChanged is used.
        /// </summary>
        public void NotifySelectionChanged(Services.RequestInfo reqInfo, ISelection sel, bool force)
        {
            if (force)
            {
                _sys.NotifyQueryChangedEx(reqInfo, sel);
            }
            else
            {
                _sys.NotifyQueryChanged(reqInfo, sel);
            }
        }
        public void NotifySelectionUsed(Services.RequestInfo reqInfo, ISelection sel)
        {
            _sys.NotifyQueryUsed(reqInfo, sel);
        }
        /// <summary>
        /// License status is refreshed after Publish, so the refresh runs once the new connector
        /// has been published.
        /// </summary>
        public WebSvcConnect CreateWebSvc(Services.RequestInfo reqCtx, string title, string comment, bool active)
        {
            WebSvcConnect wsc = _GetEntityTemplate<WebSvcConnect>(reqCtx.JobContext.MyJobCtx, "WebSvcConnect", IConnect.Schema);
            wsc.DisplayName = title;
            wsc.Comment = comment;
            wsc.Active = active;
            wsc.Publish();
            Log.DALVIREN.InfoFormat("{0} created ('{1}').", wsc, wsc.DisplayName);
            RefreshLicStatus(reqCtx);
            return wsc;
        }

        /// <summary>
        /// License status is refreshed on every web-service connector before filtering by the
        /// request, then only connectors matching the request are returned.
        /// </summary>
        private IEnumerable<WebSvcConnect> _CheckWebSvc(Services.RequestInfo reqCtx)
        {
            IEnumerable<WebSvcConnect> webs = reqCtx.JobContext.GetEntities<WebSvcConnect>();
            _RefreshLicStatus(webs);
            webs = _GetWebSvcConnectors(webs, reqCtx);
            return webs;
        }

        private static IEnumerable<WebSvcConnect> _GetWebSvcConnectors(IEnumerable<WebSvcConnect> webs, Services.RequestInfo req)
        {
            List<WebSvcConnect> list = new List<WebSvcConnect>();
            string srcIP = req.SourceIP;
            foreach (WebSvcConnect web in webs)
            {
                // 6.3.30 as of now, each line is Complete IP + Name
                if (web.ID == WellKnownIDs.ID_CONNECT_WSELF)
                {
                    // srcIP must be non-null for non-local requests here and in the exact-match
                    // branch below, since Equals is called on it.
                    if (!req.IsLocal && !srcIP.Equals("::1", StringComparison.Ordinal))  // IPv6 'localhost'
                        continue;
                }
                else if (String.IsNullOrEmpty(web.SourceIP))
                {
                    if (!web.WildcardMode)
                    {
                        Log.DALVIREN.DbgAssertFormat("{0} with empty SourceIP but no WildcardMode - skip", web.ToStringD());
                        continue;
                    }
                    // An unlimited wildcard connector may use any account as its restriction, but
                    // it must have one.
                    if (web.UnlimitedMode && null == web.MyRoleRestriction)
                    {
                        Log.DALVIREN.DbgAssertFormat("{0} with WildcardMode requires restriction - skip", web.ToStringD());
                        continue;
                    }
                    // A limited wildcard connector must be restricted to an end-user account.
                    if (!web.UnlimitedMode && !WellKnownIDs.IsAnENDUSERAccount(web.MyRoleRestriction))
                    {
                        Log.DALVIREN.DbgAssertFormat("{0} with WildcardMode but no Self-Service restriction ({1}) - skip", web.ToStringD(), web.MyRoleRestriction);
                        continue;
                    }
                }
                else if (!srcIP.Equals(web.SourceIP, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                list.Add(web);
            }
            return list;
        }

        /// <summary>
        /// Returns the first connector that is active, licensed, restricted to an account the
        /// caller holds, and whose account can see the action. The built-in admin skips only the
        /// action check. If no connector passes, error lists each failure; an empty list reports
        /// the source IP as not registered.
        /// </summary>
        private WebSvcConnect _VerifyWebSvc(ActionContextItem me, IEnumerable<WebSvcConnect> webs, Services.RequestInfo ReqInfo, out string error)
        {
            error = null;
            List<string> errors = new List<string>();
            if (webs.Count() <= 0)
            {
                // The format places index 1 first, so the message reads "System '<source IP>' not
                // registered for <connector name>."
                error = String.Format("System '{1}' not registered for {0}.", AppStrings.WebSvcConnector, ReqInfo.SourceIP);
                return null;
            }
            Services.CurrentRoles curRole = ReqInfo.Roles;
            foreach (WebSvcConnect web in webs)
            {
                try
                {
                    RoleAssignment restriction = web.MyRoleRestriction;
                    string failure = "";
                    string prefix = String.Format("Request from {0} ({1} '{2}')", ReqInfo.SourceIP, AppStrings.WebSvcConnector, web.DisplayName);
                    if (!web.Active)
                    {
                        failure = $"{prefix}: disabled.";
                    }
                    else if (web.RT_NoLicense)
                    {
                        failure = $"{prefix}: not licensed - too many enabled {AppStrings.WebSvcConnector} instances.";
                    }
                    else if (null != restriction && !curRole.Accounts.Contains(restriction))
                    {
                        failure = $"{prefix}: Account '{restriction.DisplayName}' denies access for '{ReqInfo.Owner}': {curRole.AccountNames}";
                    }
                    else if (!curRole.IsTheBuiltinAdmin() && restriction != null && !_IsActionVisible(restriction, me))
                    {
                        failure = $"{prefix}: Account '{restriction.DisplayName}' denies access to Action '{me.DisplayName}'";
                    }
                    else
                    {
                        return web;
                    }
                    errors.Add(failure);
                }
                catch (Exception ex)
                {
                    Log.DALVIREN.Error(ex, "Exception checking WebService access: " + web.DisplayName);
                    throw;
                }
            }
            // Failures are joined with "," here, while the email-in variant uses ", ".
            error = string.Join(",", errors);
            return null;
        }

        /// <summary>
        /// Built the same way as CreateWebSvc, including the license refresh after Publish.
        /// </summary>
        public EmailInInstance CreateEmailInInstance(Services.RequestInfo reqCtx, string title, string comment, bool active)
        {
            EmailInInstance sender = _GetEntityTemplate<EmailInInstance>(reqCtx.JobContext.MyJobCtx, "EmailInInstance", IConnect.Schema);
            sender.DisplayName = title;
            sender.Comment = comment;
            sender.Active = active;
            sender.Publish();
            Log.DALVIREN.InfoFormat("{0} created ('{1}').", sender, sender.DisplayName);
            RefreshLicStatus(reqCtx);
            return sender;
        }

        /// <summary>
        /// Unlike the web-service check, the caller's accounts are not tested and there is no
        /// built-in admin bypass. Only activity, license and action visibility for the restricted
        /// account count, and the sender is identified by ReqInfo.Owner.
        /// </summary>
        private EmailInInstance _VerifyEmailIn(ActionContextItem me, IEnumerable<EmailInInstance> eins, Services.RequestInfo ReqInfo, out string error)
        {
            error = null;
            List<string> errors = new List<string>();
            if (eins.Count() <= 0)
            {
                error = String.Format("Sender '{1}' not registered for {0}.", AppStrings.EInConnector, ReqInfo.Owner);
                return null;
            }
            foreach (EmailInInstance ein in eins)
            {
                try
                {
                    RoleAssignment restriction = ein.MyRoleRestriction;
                    string failure = "";
                    string prefix = String.Format("Request from {0} ({1} '{2}')", ReqInfo.Owner, AppStrings.EInConnector, ein.DisplayName);
                    if (!ein.Active)
                    {
                        failure = $"{prefix}: disabled.";
                    }
                    else if (ein.RT_NoLicense)
                    {
                        failure = $"{prefix}: not licensed - too many enabled {AppStrings.EInConnector} instances.";
                    }
                    else if (null != restriction && !_IsActionVisible(restriction, me))
                    {
                        failure = $"{prefix}: Account '{restriction.DisplayName}' denies access to Action '{me.DisplayName}'";
                    }
                    else
                    {
                        return ein;
                    }
                    errors.Add(failure);
                }
                catch (Exception ex)
                {
                    Log.DALVIREN.Error(ex, "Exception checking EmailIn Connector access: " + ein.DisplayName);
                    throw;
                }
            }
            error = string.Join(", ", errors);
            return null;
        }

        /// <summary>
        /// Loads email-in instances through MyJobCtx with a false flag, refreshes license status on
        /// all of them, then keeps those matching the sender.
        /// </summary>
        private IEnumerable<EmailInInstance> _CheckEInInstance(Services.RequestInfo req)
        {
            IEnumerable<EmailInInstance> eins = req.JobContext.MyJobCtx.GetEntities<EmailInInstance>(false);
            _RefreshLicStatus(eins);
            eins = _GetEmailInInstances(eins, req);
            return eins;
        }
        /// <summary>
        /// The request's Owner is used as the sender address and must equal SourceEmail apart from
        /// letter case. A null or empty Owner matches nothing, which _VerifyEmailIn reports as not
        /// registered.
        /// </summary>
        private static IEnumerable<EmailInInstance> _GetEmailInInstances(IEnumerable<EmailInInstance> eins, Services.RequestInfo req)
        {
            List<EmailInInstance> list = new List<EmailInInstance>();
            string srcEmail = req.Owner;
            foreach (EmailInInstance ein in eins)
            {
                if (!String.IsNullOrEmpty(srcEmail) && srcEmail.Equals(ein.SourceEmail, StringComparison.OrdinalIgnoreCase))
                    list.Add(ein);
            }
            return list;
        }

        public int CanEnqueueJob()
        {
            return _sys.CanEnqueueJob();
        }

        public bool IsEngineGreen()
        {
            return _sys.IsEngineGreen();
        }

        public Services.IJobConfig GetJobExecutionContext()
        {
            return CfgHandler.GetNewExecutionContext();
        }

        /// <summary>
        /// The resolved action is discarded; the result is only whether NameToAction found one.
        /// </summary>
        public bool MaybeValidActionName(Services.IJobConfig jobCtx, string actionname)
        {
            return NameToAction(jobCtx, actionname) != null;
        }
    }
}
