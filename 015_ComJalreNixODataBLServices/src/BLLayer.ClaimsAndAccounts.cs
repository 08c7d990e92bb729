/*
 * Runs named actions through an e-mail-in connector, hands out license slots to connector
 * instances, resolves role claims and manages accounts and team ownership inside the business
 * layer. RunJob finds the action and its e-mail-in connector, then starts it through _StartAction.
 * _RefreshLicStatus hands slot counts to connectors in ID order. RetrieveClaimDataAsync picks the
 * local-host, AD or Azure lookup by scope and times each under a performance counter. The Azure
 * lookup reads MaxQueryCount and MaxQueryTime, which _InitRoleOperations loads from the local INI.
 * Account creation, action assignment and team ownership reset work on entities of the request's
 * job context.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.BE.EMail;
using Com.JalreNix.BE.ResourceMgr;
using Com.JalreNix.Util.DirectoryServices;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.MSGraph;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Base.WinPerfMon;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Com.JalreNix.OData.BLServices
{
    public partial class BLLayer :
        IBLServices,
        ISystem,
        Com.JalreNix.Util.Entities.Framework.ISaveChanges,
        ISelectionMgr,
        ILicMgr,
        IActionMgr,
        IRoleMgr,
        ITargetMgr,
        IUserCredsMgr,
        IConnectorMgr,
        IEmailInServices,
        IRunnerStatus,
        IDisposable
    {
        /// <summary>
        /// Starts a named action without user interaction and returns the first JobControl from
        /// _StartAction, or null if it yields none. An empty name, an unknown action or a missing
        /// e-mail-in connector each throw with a message.
        /// </summary>
        public JobControl RunJob(RequestInfo requestContext, string actionname, ActionParams para, string reason)
        {
            ActionContext itemToEdit = null;
            if(string.IsNullOrEmpty(actionname)) { throw new Exception("EmailIn: Action name empty."); }
            // The lookup result is cast with 'as', so a result that is not an ActionContext counts
            // as "No such action".
            itemToEdit =NameToAction(requestContext.JobContext, actionname) as ActionContext;
            if (itemToEdit == null) { throw new Exception($"EmailIn: No such action '{actionname}'."); }
            para.Action = itemToEdit;
            // An action that selects its target starts with an empty target override; otherwise
            // the override is a new list copied from the action's own targets, so later changes to
            // it leave the action untouched.
            if (itemToEdit.SelectTarget)
                para.TargetsOvr = new List<TargetItem>();
            else
                para.TargetsOvr = new List<TargetItem>(itemToEdit.GetMyTargets());
            var list = _CheckEInInstance( requestContext);
            string errMsg;
            // _VerifyEmailIn returns null and sets errMsg when no listed instance fits this
            // action; that message becomes the exception text.
            var EMailInInstance = _VerifyEmailIn(itemToEdit, list, requestContext, out errMsg);
            if (EMailInInstance == null) { throw new Exception(errMsg); }
            // The connector is stored on the request context before _StartAction runs, so the
            // started action is tied to this e-mail-in instance.
            requestContext.Conn = EMailInInstance;
            string [] options = RunOptionsHelper.Create( itemToEdit.ParameterSetSelection, reason);
            var flags = RunFlagsHelper.InitFlagsNonInteractive();
            return _StartAction(requestContext, itemToEdit, para, options, flags, false).FirstOrDefault();
        }

        /// <summary>
        /// Gives out license slots in ascending ID order, so lower IDs win when slots run short.
        /// Example: with _maxWebs = 2 and active regular web services with IDs 5, 7 and 9, IDs 5
        /// and 7 get RT_NoLicense = false and 9 gets true. When the matching feature is disabled
        /// its pool is 0, so every active instance of that kind is marked unlicensed.
        /// </summary>
        private IEnumerable<IConnectInstance> _RefreshLicStatus(IEnumerable<IConnectInstance> entities)
        {
            int webr = _sys.GetStartDALVIRENEnabled() ? _maxWebs : 0;
            int webu = _sys.GetStartDALVIRENEnabled() ? _maxUnlimitedWebs : 0;
            int email = _sys.GetStartDALVIRENEnabledEIn() ? _maxEIns : 0;
            // hold ordered list of websvcs and email-in's
            entities = entities.OrderBy(e => e.ID);
            foreach (var connectorInstance in entities)
            {
                // Inactive instances are cleared of the no-license flag and use no slot.
                if (!connectorInstance.Active) { connectorInstance.RT_NoLicense = false; continue; }
                if (connectorInstance is WebSvcConnect)
                {
                    var websvc = connectorInstance as WebSvcConnect;
                    // Wildcard-plus-unlimited services draw only from the unlimited pool. When
                    // that pool is empty they are unlicensed, even if regular slots remain.
                    if (websvc.WildcardMode && websvc.UnlimitedMode)
                    {
                        if (webu > 0) { connectorInstance.RT_NoLicense = false; webu--; continue; }
                    }
                    else
                    {
                        if (webr > 0) { connectorInstance.RT_NoLicense = false; webr--; continue; }
                    }
                    connectorInstance.RT_NoLicense = true;
                    continue;
                }
                if ((connectorInstance as EmailInInstance) != null)
                {
                    if (email > 0) { connectorInstance.RT_NoLicense = false; email--; continue; }
                    connectorInstance.RT_NoLicense = true;
                    continue;
                }
                // unknown entity type
                connectorInstance.RT_NoLicense = true;
            }
            // Returns the ordered sequence. The flags are already set on the instance objects, so
            // enumerating it again does not repeat the counting.
            return entities;
        }
        public IEnumerable<IConnectInstance> RefreshLicStatus(RequestInfo ReqInfo)
        {
            // Checks every connector entity of the job context, so each active instance competes
            // for a slot in one pass.
            IEnumerable<IConnectInstance> all = ReqInfo.JobContext.MyJobCtx.GetEntities<IConnectInstance>().Cast<IConnectInstance>();
            return _RefreshLicStatus(all);
        }
        /// <summary>
        /// A failed send is only logged as a warning and reported through the false result; it does
        /// not throw.
        /// </summary>
        public bool EmailConnectorSend(RequestInfo ReqInfo, string to, string subject, string bodyT, string bodyH = "")
        {
            bool ok = _sys.EmailConnectorSend(to, subject, bodyT, bodyH);
            if (!ok) { Log.DALVIREN.WarnFormat("Could not send notification e-mail to '{0}'.", to); }
            return ok;
        }

        #region <member policy / access rights>

        /// <summary>
        /// Reads the claim query limits from the local INI, with the AppStrings defaults as
        /// fallback, and narrows them from long to int. The Azure claim lookup uses these values as
        /// its result cap and timeout.
        /// </summary>
        void _InitRoleOperations(IConfigHandler cfgHandler)
        {
            IINI ini = cfgHandler.LocalConfig.LocalINI;
            MaxQueryCount = (int)ini.GetLong(JalreNix.Base.Settings.AppStrings.INI.General.Section, JalreNix.Base.Settings.AppStrings.INI.General.QueryMaxCount, JalreNix.Base.Settings.AppStrings.QueryMaxCountDefault);
            MaxQueryTime = (int)ini.GetLong(JalreNix.Base.Settings.AppStrings.INI.General.Section, JalreNix.Base.Settings.AppStrings.INI.General.QueryMaxSecs, JalreNix.Base.Settings.AppStrings.QueryMaxSecsDefault);
        }

        #region <claims stuff>

        /// <summary>
        /// One timeout of MaxQueryTime seconds is shared by the group and user calls, so both
        /// lookups together must finish within it. Users are searched only when no security-enabled
        /// group matches. Claims are built in display-name order, with the target's display value
        /// as their domain.
        /// </summary>
        async Task<IEnumerable<RoleClaim>> _FillAzureClaimAsync(TargetO365 target, string searchString, string searchDomain)
        {
            var msgraph = _sys.GetMSGraphInstance(target); // Get O365/AAD tenant from target param
            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(MaxQueryTime));
            var filter = "securityEnabled eq true";         //exclude systemgroups

            // first lookup groups:
            var results = await msgraph.GetGroups(timeout.Token, filter, "", searchString, MaxQueryCount);

            if(results.Count() == 0){
                // only if no groups found lookup users:
                results = await msgraph.GetUsers(timeout.Token, "", "", searchString, MaxQueryCount);
            }
            // sort result list ascending:
            results = results.OrderBy( x => x.GetPropertyAsString(MSGraphEntity.AADProperty.displayName)).ToList();

            var claims = new List<RoleClaim>();
            foreach (MSGraphEntity info in results)
                AddAzureClaim(claims, info, target.RT_DisplayValue);

            return claims;
        }
        /// <summary>
        /// Any Graph object that is not a group is recorded as a user object-ID claim. The claim
        /// value is the Graph object Id and the name is its displayName. The method always adds one
        /// entry and returns true.
        /// </summary>
        static bool AddAzureClaim(List<RoleClaim> results, MSGraphEntity info, string domain){
            var e = new RoleClaim();
            e.Scope = ClaimScope.RbacAzureSvc; 
            e.Domain = domain;
          
            if(info.GetObjectType() == MSGraphEntity.ObjectType.group) {
                e.ClaimType = AppStrings.RBAC.CLAIMTYPE_AZUREGROUP;
            } else {
                e.ClaimType = AppStrings.RBAC.CLAIMTYPE_AZUREUSEROID;
            }
            var displayName = info.GetPropertyAsString(MSGraphEntity.AADProperty.displayName);
            e.ClaimValue = info.Id;
            e.ClaimName = displayName;
            results.Add(e);
            return true;
        }

        /// <summary>
        /// A null user adds nothing and returns false. Otherwise the claim holds the user's SID as
        /// value and the SAM account name as name.
        /// </summary>
        static bool AddUserClaim(List<RoleClaim> results, IUser user)
        {
            if (user == null) return false;
            var e = new RoleClaim();
            e.Scope = ClaimScope.RbacAdSvc;
            e.ClaimValue = user.SID;
            e.ClaimName = user.SAMAccountName;
            e.Domain = user.Domain;
            e.ClaimType = AppStrings.RBAC.CLAIMTYPE_PRIMARYSID;
            results.Add(e);
            return true;
        }

        static bool AddGroupClaim(List<RoleClaim> results, IGroup group)
        {
            if (group == null) return false;
            var e = new RoleClaim();
            e.Scope = ClaimScope.RbacAdSvc;
            e.ClaimValue = group.SID;
            // Removes the backslash escapes from the group name, so for example "Sales\#1" becomes
            // "Sales#1" and "a\\b" becomes "a\b". A null name stays null.
            e.ClaimName = group.Name?.Replace("\\#", "#").Replace("\\\"", "\"").Replace("\\\\", "\\");
            e.Domain = group.Domain;
            e.ClaimType = AppStrings.RBAC.CLAIMTYPE_WINGROUP;
            results.Add(e);
            return true;
        }

        /// <summary>
        /// Resolves one local principal into at most one claim and always returns null, so
        /// RetrieveClaimDataAsync sees no error. A principal that is not found leaves the list
        /// empty instead of throwing.
        /// </summary>
        string _FillLocalClaim(List<RoleClaim> results, string searchString, string searchDomain)
        {
            var claim = new RoleClaim();
            claim.Scope = ClaimScope.RbacLocalHost;
            // A search string that matches _SidPattern is tried as a group SID first, then as a
            // user SID. If both return no name, nothing is added.
            if (Regex.IsMatch(searchString, _SidPattern))
            {
                var name = WinPrincipal.GetPrincipalNameBySID(searchString, WinPrincipal.PrincipalType.Group);
                if (!string.IsNullOrEmpty(name))
                {
                    claim.ClaimType = AppStrings.RBAC.CLAIMTYPE_WINGROUP;
                }
                else
                {
                    name = WinPrincipal.GetPrincipalNameBySID(searchString, WinPrincipal.PrincipalType.User);
                    if (!string.IsNullOrEmpty(name))
                    {
                        claim.ClaimType = AppStrings.RBAC.CLAIMTYPE_PRIMARYSID;
                    }
                    else
                    {
                        return null;
                    }
                }
                claim.ClaimValue = searchString;
                claim.ClaimName = name;
            }
            else
            {
                var principal = WinPrincipal.GetLocalPrincipalByName(searchString, WinPrincipal.PrincipalType.Unknown, true);
                if(principal == null)
                {
                    return null;
                }
                // A name lookup maps a User principal to a primary-SID claim and every other
                // principal type to a Windows-group claim.
                if (principal.Type == WinPrincipal.PrincipalType.User)
                 {
                     claim.ClaimType = AppStrings.RBAC.CLAIMTYPE_PRIMARYSID;
                 }
             else
                 {
                    claim.ClaimType = AppStrings.RBAC.CLAIMTYPE_WINGROUP;
                }
                claim.ClaimValue = principal.SID;
                claim.ClaimName = principal.SamAccountName;
            }
            // Local claims always carry the machine name as their domain.
            claim.Domain = Environment.MachineName;
            results.Add(claim);
            return null;
        }

        public async Task<IEnumerable<RoleClaim>> RetrieveClaimDataAsync(ClaimScope scope, string searchString, string searchDomain, TargetO365 target)
        {
            var result = new List<RoleClaim>();
            string err = "";

            // Each lookup runs inside a using block, so the performance helper is disposed, and
            // can record its timing, when the lookup ends or throws.
            switch (scope)
            {
                case ClaimScope.RbacLocalHost:
                    using (new PerfmonResourceHelper(PerfMon.SCRStatus.LocalGroupClaims,
                           PerfMon.SCRStatus.LocalGroupClaimsTime,
                           PerfMon.SCRStatus.LocalGroupClaimsTimeAvg,
                           _LGRspTimeAvg))
                    {
                        err = _FillLocalClaim(result, searchString, searchDomain);
                    }
                    break;

                case ClaimScope.RbacAdSvc:
                    using (new PerfmonResourceHelper(PerfMon.SCRStatus.ADClaims,
                           PerfMon.SCRStatus.ADClaimsTime,
                           PerfMon.SCRStatus.ADClaimsTimeAvg,
                           _ADRspTimeAvg))
                    {
                        err = _FillADClaim(result, searchString, searchDomain);
                    }
                    break;

                case ClaimScope.RbacAzureSvc:
                    using (new PerfmonResourceHelper(PerfMon.SCRStatus.AzureClaims,
                           PerfMon.SCRStatus.AzureClaimsTime,
                           PerfMon.SCRStatus.AzureClaimsTimeAvg,
                           _AzRspTimeAvg))
                    {
                    // The Azure branch returns directly from inside the using block. The helper is
                    // disposed only after the awaited lookup completes, so its timing covers the
                    // whole Graph query.
                    return await _FillAzureClaimAsync(target, searchString, searchDomain);
                    }
                    
                default:
                    err = "Unexpected ClaimScope";
                    break;
            }

            // A non-empty error string from a fill method, or an unknown scope, becomes an
            // exception that names the scope; otherwise the list gathered so far is returned, even
            // if empty.
            if (string.IsNullOrEmpty(err)) return result;
            throw new Exception($"Error retrieving '{scope.ToString()}' claims: {err}");

        }
        #endregion
        #region <accounts and their rights management>

        /// <summary>
        /// Builds a claim from the base template, trims the display name, links the claim to the
        /// given account and publishes it before logging.
        /// </summary>
        public RoleClaim CreateClaim(RequestInfo reqCtx, RoleAssignment role, string displayName)
        {
            var claim = _GetBaseEntityTemplate<RoleClaim>(reqCtx.JobContext.MyJobCtx, RoleClaim.Schema);
            claim.DisplayName = StrHelper.GetTrimmed(displayName, "");
            claim.MyRoleAssignment = role;
            claim.Publish();
            Log.DALVIREN.InfoFormat("{0} created.", claim.ToStringD());
            return claim;
        }

        /// <summary>
        /// Returns null and logs an error when an account with the same display name already
        /// exists, compared case-insensitively. A new account starts with empty claim fields and
        /// scope None.
        /// </summary>
        public RoleAssignment CreateAccount(RequestInfo reqCtx, Role role, string displayName, string actionIDs)
        {
            var runtime = new ASRuntime();
            var accountFound = reqCtx.JobContext.GetEntities<RoleAssignment>().Where(t => t.DisplayName.Equals(displayName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            if (accountFound != null) { Log.DALVIREN.ErrorFormat("Account '{0}' does already exist: {1}", displayName, accountFound.ToStringD());  return null; }
            var account = _GetBaseEntityTemplate<RoleAssignment>(reqCtx.JobContext.MyJobCtx, RoleAssignment.Schema);
            account.Role = role;
            account.DisplayName = displayName;
            account.Domain = "";
            account.ClaimName = "";
            account.ClaimType = "";
            account.ClaimValue = "";
            account.Scope = ClaimScope.None;
            account.Publish();
            // Actions are assigned only after Publish and only when the ID list is not blank. An
            // account type that does not support allowed actions gets a debug assertion, and the
            // IDs are ignored.
            if (!string.IsNullOrWhiteSpace(actionIDs))
            {
                if (account.SupportingAllowedActions())
                { SYNC_AssignActionsToAccount(reqCtx, account, actionIDs); }
                else { Log.DALVIREN.DbgAssertFormat("New account {0} must not get assigned actions ({1})! Ignored.", account.ToStringD(), actionIDs); }
            }
            Log.DALVIREN.InfoFormat("{0} created for claim '{1}' ({2}).", account.ToStringD(), account.DisplayName, runtime.Elapsed);
            return account;
        }

        /// <summary>
        /// Clears the owner of every entity of this type owned by the team and returns how many
        /// were cleared. ToList takes the matches first, so clearing owners does not change the set
        /// being iterated.
        /// </summary>
        int _resetOwnedEntities<TEntity>(IJobConfig jobCtx, long teamid) where TEntity:BaseOwnedEntity
        {
            var items = jobCtx.GetEntities<TEntity>().Where(entity=>entity.MyOwner_ID == teamid).ToList();
            Log.DALVIREN.WarnFormat("Resetting ownership of {0} {1} entities...", items.Count, typeof(TEntity).Name);
            items.ForEach(entity => entity.SetMyOwner(null));
            return items.Count;
        }

        /// <summary>
        /// Also clears the owner of each linked ScriptProxy, whoever owns it. Example: 3 team
        /// scripts, 2 of them with proxies, returns 5.
        /// </summary>
        int _resetOwnedScripts(IJobConfig jobCtx, long teamid)
        {
            var items = jobCtx.GetEntities<ScriptRef>().Where(entity => entity.MyOwner_ID == teamid).ToList();
            Log.DALVIREN.WarnFormat("Resetting ownership of {0} Scripts...", items.Count);
            int proxies = 0;
            items.ForEach(entity => 
            { 
                entity.SetMyOwner(null);
                var proxy = entity.MyScriptProxy;
                if (proxy!=null)
                {
                    proxy.SetMyOwner(null);
                    proxies++;
                }
            });
            Log.DALVIREN.WarnFormat("...and {0} linked ScriptProxies.", proxies);
            return items.Count + proxies;
        }

        /// <summary>
        /// Both debug assertions return 0 and change nothing when the account is not a team account
        /// or has no team ID. Scripts are reset first, so proxies cleared through their scripts no
        /// longer match the team ID and are not counted again in the ScriptProxy pass.
        /// </summary>
        public int ResetTeamAccountOwnership(IJobConfig jobCtx, RoleAssignment deletedteamaccount)
        {
            var name = deletedteamaccount == null ? "<NULL>" : deletedteamaccount.ToStringD();
            var ID = deletedteamaccount == null ? 0 : deletedteamaccount.Role_ID;
            var teamid = deletedteamaccount.GetOwnerSpecifier();
            if (!Log.DALVIREN.DbgAssertFormat(WellKnownIDs.IsATEAMAccount(deletedteamaccount), "FATAL: Given deleted {0} is no Team account - Role_ID = {1}", name, ID)) return 0;
            if (!Log.DALVIREN.DbgAssertFormat(teamid != WellKnownIDs.NullID, "FATAL: Given deleted {0} has no team ID! Can't reset ownership!", name)) return 0;
            Log.DALVIREN.WarnFormat("Resetting team '{0}' ownerships...", name);
            int count = 0;
            count += _resetOwnedScripts(jobCtx, teamid);
            count += _resetOwnedEntities<ScriptProxy>(jobCtx, teamid);
            count += _resetOwnedEntities<UserCredentials>(jobCtx, teamid);
            count += _resetOwnedEntities<TargetItem>(jobCtx, teamid);
            count += _resetOwnedEntities<ISelection>(jobCtx, teamid);
            count += _resetOwnedEntities<ActionContextItem>(jobCtx, teamid);
            Log.DALVIREN.WarnFormat("... {0} team '{1}' ownerships removed.", count, name);
            return count;
        }

        /// <summary>
        /// Turns the ID list into action entities of the job context and hands them to
        /// SYNC_SetAssignedActionsToAccount, returning its result.
        /// </summary>
        public RoleAssignment SYNC_AssignActionsToAccount(RequestInfo reqCtx, RoleAssignment account, string IDLIST_ActionIDs)
        {
            var actions = IDList.ToEntities<ActionContextItem>(IDLIST_ActionIDs, reqCtx.JobContext.MyJobCtx, true, true);

            // End-user accounts are capped at _maxEUActions. If the cap were 10, an ID list
            // resolving to 11 actions would raise a forbidden error before any assignment.
            if ((WellKnownIDs.IsAnENDUSERAccount(account))
                && (actions.Count() > _maxEUActions))
                CtrlHelper.ThrowForbiddenError("Can't delegate so many actions to self-service accounts.", AppStrings.PermissionDenied);
            return SYNC_SetAssignedActionsToAccount(reqCtx, account, actions);
        }
        #endregion
        #endregion
    }
}
