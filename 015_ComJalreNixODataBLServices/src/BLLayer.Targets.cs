/*
 * Keeps the many-to-many link entities between role assignments and action context items in step
 * with a requested set, and creates targets and target containers. Each SYNC method takes a locker
 * for the link schema, reads the current links from one side, splits them against the requested
 * set with entity comparers into additions and removals, creates and publishes links for
 * additions, deletes the removed links and logs the counts. Target creation checks the owner,
 * starts from an entity template, fills shared fields through _SetTargetValues and then publishes.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;

using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.ModelData;

using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.BE.ResourceMgr;

namespace Com.JalreNix.OData.BLServices
{
	public partial class BLLayer : IBLServices
	{
		/// <summary>
		/// Syncs from the account side: the account ends up linked to exactly newAssignments, and
		/// the same account instance is returned.
		/// </summary>
		private RoleAssignment SYNC_SetAssignedActionsToAccount(RequestInfo reqCtx, RoleAssignment account, IEnumerable<ActionContextItem> newAssignments)
		{
			var runtime = new ASRuntime();
	
			// The diff is read and written while this locker is held, so the links that are read
			// and the links that are changed come from the same locked section.
			using (LockerFactory.GetMNLocker(MNRoleActionRestriction.Schema, MethodBase.GetCurrentMethod().Name))
			{
				var oldMNActionContextItems = account.GetMNRoleActions();
				var oldMNElems = account.NavigateMN<MNRoleActionRestriction>(RoleAssignment.SchemaProperties.MNRoleActions);

				var comp = new BaseEntity.EntityComparer<ActionContextItem>();
				// Example: old {A,B} and new {B,C} give cis {B}, adds {C} and rems {A}; cleanup is
				// then every existing link element whose action is A.
				var cis  = oldMNActionContextItems.Intersect(newAssignments, new BaseEntity.EntityComparer<ActionContextItem>());
				var adds = newAssignments.Except(cis, new BaseEntity.EntityComparer<ActionContextItem>());
				var rems = oldMNActionContextItems.Except(cis, new BaseEntity.EntityComparer<ActionContextItem>());
				// These are deferred LINQ queries, so each Count() and foreach below runs them
				// again.
				var cleanupMNRoleActions = oldMNElems.Where(mn => rems.Contains(mn.GetActionContextItem(), comp));

				int oldMNElemCount = cleanupMNRoleActions.Count();
				int addCount = adds.Count();

				// Debug checks: there is one link element per assigned action, and old plus added
				// minus removed equals the requested count. For example, 2 + 1 - 1 = 2. Duplicates
				// in newAssignments make the second check fail.
				Log.DALVIREN.DbgAssertFormat(oldMNActionContextItems.Count() == oldMNElems.Count(), "{0}: MN mismatch - {1} existing assignments should not have {2} MN elements", account.DbgStringDisplay(), oldMNActionContextItems.Count(), oldMNElems.Count());
				Log.DALVIREN.DbgAssertFormat(oldMNActionContextItems.Count() + addCount - oldMNElemCount == newAssignments.Count(), "{0}: Assignment count mismatch - {1} existing assignments plus {2} added minus {3} removed should not get {4} new assignments", account.DbgStringDisplay(), oldMNActionContextItems.Count(), addCount, oldMNElemCount, newAssignments.Count());

				if (addCount > 0)
					Log.DALVIREN.DebugFormat("{0}: Creating {1} new MNRoleActionRestriction instances for actions [{2}]...", account, addCount, adds.ToSerializedIDs(true));
				foreach (var ci in adds)
				{
					// Each new link is a private entity of the job context, gets both ends set,
					// and is then published.
					var mn = reqCtx.JobContext.CreatePrivateEntity<MNRoleActionRestriction>();
					mn.SetActionContextItem(ci); mn.SetRoleAssignment(account);
					mn.Publish();
				}
				if (oldMNElemCount > 0)
					Log.DALVIREN.DebugFormat("{0}: Deleting {1} old MNRoleActionRestriction instances for actions [{2}]...", account, oldMNElemCount, rems.ToSerializedIDs(true));
				foreach (var mn in cleanupMNRoleActions)
					reqCtx.JobContext.MyJobCtx.SafeDeleteEntity(mn);
				
				Log.DALVIREN.InfoFormat("{0} assigned {1} actions ({2} added, {3} removed, {4}).", account.DbgStringDisplay(), newAssignments.Count(), addCount, oldMNElemCount, runtime.Elapsed);
			}
			return account;
		}

		/// <summary>
		/// Mirror of the account-side sync, seen from the action. End-user accounts can be refused
		/// here, and the returned list is read again from the action.
		/// </summary>
		public IEnumerable<RoleAssignment> SYNC_SetAssignedAccountsToAction(RequestInfo reqCtx, ActionContextItem action, IEnumerable<RoleAssignment> accounts)
		{
			var runtime = new ASRuntime();
			var cfgCtx = reqCtx.JobContext.MyJobCtx;

			using (LockerFactory.GetMNLocker(MNRoleActionRestriction.Schema, MethodBase.GetCurrentMethod().Name))
			{
				var oldRoles = action.GetMNRoleActions();
				var oldMNElems = action.NavigateMN<MNRoleActionRestriction>(ActionContextItem.SchemaProperties.MNRoleActions);

				var comp = new BaseEntity.EntityComparer<RoleAssignment>();
				var cis  = oldRoles.Intersect(accounts, new BaseEntity.EntityComparer<RoleAssignment>());
				var adds = accounts.Except(cis, new BaseEntity.EntityComparer<RoleAssignment>());
				var rems = oldRoles.Except(cis, new BaseEntity.EntityComparer<RoleAssignment>());
				var cleanupMNRoleActions = oldMNElems.Where(mn => rems.Contains(mn.GetRoleAssignment(), comp));

				int addCount = adds.Count();
				int oldMNElemCount = cleanupMNRoleActions.Count();

				Log.DALVIREN.DbgAssertFormat(oldRoles.Count() == oldMNElems.Count(), "{0}: MN mismatch - {1} existing assignments should not have {2} MN elements", action.DbgStringDisplay(), oldRoles.Count(), oldMNElems.Count());
				Log.DALVIREN.DbgAssertFormat(oldRoles.Count() + addCount - oldMNElemCount == accounts.Count(), "{0}: Assignment count mismatch - {1} existing assignments plus {2} added minus {3} removed should not get {4} new assignments", action.DbgStringDisplay(), oldRoles.Count(), addCount, oldMNElemCount, accounts.Count());

				// Here removals run before additions, the reverse of the account-side order.
				if (oldMNElemCount > 0)
					Log.DALVIREN.DebugFormat("{0}: Deleting {1} old MNRoleActionRestriction instances for RoleAssignments [{2}]...", action, oldMNElemCount, rems.ToSerializedIDs(true));
				foreach (var mn in cleanupMNRoleActions)
					cfgCtx.SafeDeleteEntity(mn);

				int deniedCount = 0;
				if (addCount > 0)
					Log.DALVIREN.DebugFormat("{0}: Creating {1} new MNRoleActionRestriction instances for RoleAssignments [{2}]...", action, addCount, adds.ToSerializedIDs(true));
				foreach (var account in adds)
				{
					// An end-user account that already holds _maxEUActions or more actions is
					// skipped and counted. Other accounts are still linked.
					if (account.IsAnENDUSERAccount() && !_CheckEndUser(account, _maxEUActions))
					{ ++deniedCount; continue; }
					var mn = cfgCtx.CreatePrivateEntity<MNRoleActionRestriction>();
					mn.SetActionContextItem(action); mn.SetRoleAssignment(account);
					mn.Publish();
				}
				// The forbidden error is raised only after the whole loop, so every account in
				// adds has already been processed.
				if (deniedCount > 0)
					CtrlHelper.ThrowForbiddenError("Can't delegate so many actions to self-service accounts.", AppStrings.PermissionDenied);

				// Reading the links again from the action makes the result reflect this call's
				// creations and deletions. Computed properties are filled in before the list is
				// returned.
				var resultList = action.GetMNRoleActions().ToList();
				BaseEntity.SetComputedProps(resultList);
				Log.DALVIREN.InfoFormat("{0} assigned {1} roles ({2} added, {3} removed, {4}).", action.DbgStringDisplay(), accounts.Count(), addCount, oldMNElemCount, runtime.Elapsed);

				return resultList;
			}
		}

		/// <summary>
		/// Returns true while the account holds fewer links than the limit. With a limit of 5, an
		/// account with 4 links passes; with 5 it fails and a warning is logged.
		/// </summary>
		private bool _CheckEndUser(RoleAssignment account, int maxEUActions)
		{
			if (account.GetMNRoleActions().ToList().Count() < maxEUActions)
				return true;

			Log.DALVIREN.WarnFormat("[{0}]: Too many actions.", account.ToStringD());
			return false;
		}

		public Target CreateTarget(RequestInfo req, string DisplayName, long OwnerID, string ComputerName, string Comment, IEnumerable<string> TagNames)
		{
			var owner = _CreationOwnerCheck(req, OwnerID);

			// Display names must be unique without regard to case, so "Web01" collides with
			// "web01".
			var existingTarget = req.JobContext.GetEntities<Target>().Where(t => t.DisplayName.Equals(DisplayName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            Target newTarget = null;
            if (existingTarget == null)
			{
				// A new target starts from the "Target" template, gets the checked owner and the
				// HTTP port as its default.
				newTarget = _GetEntityTemplate<Target>(req.JobContext.MyJobCtx, "Target", TargetItem.Schema);
				newTarget.SetMyOwner(owner);
				newTarget.Port = PORT_HTTP;
			} else
			{
				CtrlHelper.ThrowWebAPIError($"Error: A target with name '{DisplayName}' does already exist: {existingTarget.RT_DisplayValue} ({existingTarget})");
			}

            _SetTargetValues(req, newTarget, DisplayName, ComputerName, Comment, TagNames);

            newTarget.Publish();
			// Computed properties are set after Publish.
			newTarget.SetComputedProps();
			return newTarget;
		}

		/// <summary>
		/// A port in the range 1 to PORT_MAX is kept and returns true. Otherwise the port is
		/// replaced by a default for the connection kind and the method returns false. Example: an
		/// SSH target with port 0 becomes PORT_SSH and returns false.
		/// </summary>
		public bool ValidatePort(TargetConnection target)
		{
			int port = target.Port;
			if (port < 1 || port > PORT_MAX)
			{
				// Internal, None and VeeamSQL get 0, which is itself out of range, so a later call
				// returns false again.
				if (target.TargetKind == ConnectionTypes.Internal || target.TargetKind == ConnectionTypes.None)
					port = 0;
				else if (target.TargetKind == ConnectionTypes.VeeamSQL)
					port = 0;
				else if (target.TargetKind == ConnectionTypes.SSH)
					port = PORT_SSH;
				else
				{
					// Other kinds fall back to HTTP or HTTPS according to UseSSL.
					if (target.UseSSL == false)
						port = PORT_HTTP;
					else
						port = PORT_HTTPS;
				}
				target.Port = port;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Shared setter for targets and containers. The owner is taken from the request, and tags
		/// go through UNSYNC_GrantTagItems and are stored as a serialized ID list.
		/// </summary>
		private void _SetTargetValues(RequestInfo req, TargetItem newTarget, string DisplayName, string ComputerName, string Comment, IEnumerable<string> TagNames)
        {
            newTarget.DisplayName = DisplayName;
            newTarget.Comment = Comment;
			newTarget.Owner = req.Owner;

			var tags = UNSYNC_GrantTagItems(req, TagNames);
			newTarget.IDLIST_Tags = tags.ToSerializedIDs(true);

			// Only a TargetConnection stores ComputerName. For any other type, the debug assert
			// expects an empty name.
			if (newTarget is TargetConnection)
				(newTarget as TargetConnection).ComputerName = ComputerName;
			else
				Log.DALVIREN.DbgAssertFormat(string.IsNullOrEmpty(ComputerName), "FATAL: Ignoring ComputerName '{0}' for {1}: TargetConnection type expected!", ComputerName, newTarget);
		}

		/// <summary>
		/// Unlike CreateTarget, there is no duplicate-name check, ComputerName is passed as empty,
		/// and computed properties are not set.
		/// </summary>
		public TargetContainer CreateTargetContainer(RequestInfo req, string DisplayName, long OwnerID, string Comment, IEnumerable<string> TagNames)
		{
			var owner = _CreationOwnerCheck(req, OwnerID);

			var newContainer = _GetEntityTemplate<TargetContainer>(req.JobContext.MyJobCtx, "TargetContainer", TargetItem.Schema);
			newContainer.SetMyOwner(owner);
			newContainer.Port = PORT_HTTP;

			_SetTargetValues(req, newContainer, DisplayName, "", Comment, TagNames);
			newContainer.Publish();

			return newContainer;
		}
	}
}
