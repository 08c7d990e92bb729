/*
 * Holds the schema registry and runs the one-time OData action registration, then offers shared
 * helpers to the controllers. RegisterODataActions stores the registry, asks each controller to
 * add its actions to the model builder, and sums the counts they return. The role guards return
 * quietly when the caller may proceed and otherwise throw a forbidden error that goes back to the
 * client. GetJobControlDetailsZombie is what JobControlController.GetEntityByKey uses to return a
 * JobControl clone with its details loaded.
 */
using System.Collections.Generic;
using System.Linq;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.OData.WebApiHost
    {
    internal static class ODataHelper
        {
        // -------------------------------------------

        public static ISchemaRegistry ModelSchemaRegistry
            {
            get;
            // In the shown code only RegisterODataActions assigns this, so it stays null until
            // that startup call has run.
            private set;
            }

        // -------------------------------------------

        /// <summary>
        /// Execute only once at startup
        /// </summary>
        /// <param name="modelBuilder"></param>
        /// <returns></returns>
        public static int RegisterODataActions(Microsoft.AspNet.OData.Builder.ODataConventionModelBuilder modelBuilder, ISchemaRegistry modelSchemaRegistry)
            {
            // Assigned first, so the registry is already set before any controller's
            // RegisterActions runs.
            ModelSchemaRegistry = modelSchemaRegistry;
            CtrlHelper.OptimizeODataLogging();

            // Each controller returns how many actions it added, and the total is their sum;
            // JobControlController, for example, adds only GetMyReports and returns 1.
            int i = 0;
            i += JobControlController.RegisterActions(modelBuilder);
            i += ActionContextItemController.RegisterActions(modelBuilder);
            i += TagItemController.RegisterActions(modelBuilder);
            i += TargetItemController.RegisterActions(modelBuilder);
            i += UserCredentialsController.RegisterActions(modelBuilder);
            i += ScriptRefController.RegisterActions(modelBuilder);
            i += PSScriptController.RegisterActions(modelBuilder);
            i += LicInfoController.RegisterActions(modelBuilder);
            i += RoleAssignmentController.RegisterActions(modelBuilder);
            i += RoleClaimController.RegisterActions(modelBuilder);
            i += IConnectSettingsController.RegisterActions(modelBuilder);
            i += IConnectInstanceController.RegisterActions(modelBuilder);
            i += ISelectionController.RegisterActions(modelBuilder);
            i += GlobalSettingsController.RegisterActions(modelBuilder);

            Log.OData.InfoFormat("A total of {0} OData actions registered.", i);
            return i;
            }

        // -------------------------------------------

        public static IQueryable<T> AsQueryable<T>(this T entity) where T : BaseEntity
            {
            // A null entity gives an empty queryable and any other entity gives a one-element
            // queryable, so callers get a sequence either way.
            List<T> list = new List<T>();
            if (entity != null)
                list.Add(entity);
            return list.AsQueryable<T>();
            }

        /// <summary>
        /// Check Tag ID list, return valid IDs. Throws external error on any error.
        /// </summary>
        /// <param name="jobCtx">Handler context to resolve IDs</param>
        /// <param name="IDLIST_Tags">List of internal IDs.</param>
        /// <returns>Well-formed ID list, empty string if none is found/valid.</returns>
        public static string ValidateTagIDs(IJobConfig jobCtx, string IDLIST_Tags)
            {
            // Passes the tag ID list to ModelHelper together with the job context taken from
            // jobCtx.
            return ModelHelper.ValidateTagIDs(IDLIST_Tags, jobCtx.MyJobCtx);
            }

        // -------------------------------------------

        /// <summary>
        /// Throw exception into the client side if current user is not a full admin.
        /// </summary>
        public static void RequireFullAdmin(RequestInfo reqInfo)
            {
            // Only the admin role passes here, so a Team Admin is rejected, unlike in
            // RequireAdmin.
            if (reqInfo.Roles.IsAdminRole() == false)
                {
                CtrlHelper.ThrowForbiddenError("This operation requires a full JalreNix Admin.", AppStrings.PermissionDenied);
                }
            }
        /// <summary>
        /// Throw exception into the client side if current user is not an admin or Team Admin.
        /// </summary>
        public static void RequireAdmin(RequestInfo reqInfo)
            {
            // Passes when the caller has either the admin role or the team role; it throws only
            // when both are missing.
            if (reqInfo.Roles.IsAdminRole() == false && !reqInfo.Roles.IsTeamRole())
                {
                CtrlHelper.ThrowForbiddenError("This operation requires a JalreNix Admin or Team Admin.", AppStrings.PermissionDenied);
                }
            }

        /// <summary>
        /// Unlike the Require methods, this throws when the named role is present rather than when
        /// it is missing.
        /// </summary>
        public static void DenyOperatorRole(RequestInfo reqInfo)
            {
            if (reqInfo.Roles.IsOperatorRole())
                {
                CtrlHelper.ThrowForbiddenError("Access denied for the Operator role", AppStrings.PermissionDenied);
                }
            }
        public static void DenyEndUserRole(RequestInfo reqInfo)
            {
            if (reqInfo.Roles.IsEndUserRole())
                {
                CtrlHelper.ThrowForbiddenError("Access denied for the EndUser role", AppStrings.PermissionDenied);
                }
            }

        /// <summary>
        /// Logs a warning and throws a general WebAPI error, not a forbidden error; with elemtype
        /// "Tag" and deniedhint "X" the message is "Permission denied - Tag reference 'X'.".
        /// </summary>
        public static void ThrowTeamDeniedReference(string elemtype, string deniedhint)
            {
            string message = string.Format("Permission denied - {0} reference '{1}'.", elemtype, deniedhint);
            Log.WebAPI.Warn("Throwing WebAPIError: " + message);
            CtrlHelper.ThrowWebAPIError(message);
            }

        /// <summary>
        /// Verify that roles contains Admin or any of the given roles. Otherwise throw a forbidden error.
        /// </summary>
        public static void DenyRolesExcept(RequestInfo reqInfo, string permission, string typename)
            {
            // The error text names the type and the missing permission, and lists the caller's
            // allowed roles joined by ", ".
            if (!reqInfo.Roles.IsInAllowedRole(permission))
                {
                CtrlHelper.ThrowForbiddenError(
                    string.Format("{0} GET access denied: '{1}' permission missing ({2}).",
                        typename, permission, string.Join(", ", reqInfo.Roles.AllowedRoles)),
                    AppStrings.PermissionDenied);
                }
            }

        // -------------------------------------------

        /// <summary>
        /// Create detached copy of entity with all details.
        /// </summary>
        public static JobControl GetJobControlDetailsZombie(IBLServices handler, JobControl entity)
            {
            // Details are loaded into the clone, not into the entity that was passed in, and the
            // clone is what gets returned.
            var clone = BaseEntity.CloneToZombie(entity, true, true);
            handler.GetJobControlDetails(clone);
            return clone;
            }
        }
    }
