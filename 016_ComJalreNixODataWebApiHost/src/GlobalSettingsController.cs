/*
 * Exposes the single GlobalSettings entity over OData. Reads return a fresh object filled from the
 * stored settings, with the caller's identity as DisplayName, and any key gives that same entity.
 * Deletes are refused. A patch needs an admin role: it is applied under a lock to a second object,
 * and both objects go to the service before changes are saved. RegisterActions declares the
 * SettingsControl action, and its handler runs a service command under a lock only for the
 * built-in admin on the local machine.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData.Edm;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.OData.WebApiHost;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;




#pragma warning disable 1591

namespace Com.JalreNix.OData.WebApiHost {
    public class GlobalSettingsController : AuthorizedController<GlobalSettings>
    {


        #region Default Generated CRUD methods.

        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Top | AllowedQueryOptions.Skip | AllowedQueryOptions.Count | AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken | AllowedQueryOptions.DeltaToken)]
        public override IQueryable<GlobalSettings> Get()
        {
            GlobalSettings entity = base.Get().FirstOrDefault();
            if (entity != null)
            {
                // A new object carries the stored data, so DisplayName is set only on it and never
                // on the entity returned by base.Get().
                GlobalSettings returnEntity = new GlobalSettings();
                BaseEntity.CopyData(returnEntity, entity, false);
                returnEntity.DisplayName = SRIdentityName;
                entity = returnEntity;
            }
            return ODataHelper.AsQueryable(entity);
        }

        protected override GlobalSettings GetEntityByKey(long key)
        {
            // The key is ignored, so every key resolves to the same singleton, including the
            // DisplayName override.
            return Get().FirstOrDefault();
        }

        protected override bool BeforeDeleteEntity(GlobalSettings entity)
        {
            CtrlHelper.ThrowWebAPIError("Can't delete GlobalSettings singleton.");
            return false;
        }

        /// <summary>
        /// GlobalSettings support a partial update (don't use 'PUT') operation whereby only the specified properties are updated.
        /// </summary>
        [HttpPatch]
        public override IHttpActionResult Patch(long key, Delta<GlobalSettings> patch)
        {
            ASRuntime runtime = new ASRuntime();
            // The entity is read straight from the job context, not through Get, so the
            // DisplayName override does not apply here.
            GlobalSettings settings = SRJobContext.GetEntities<GlobalSettings>().FirstOrDefault();
            if (settings == null)
            {
                CtrlHelper.ThrowHttpError("No such entity: GlobalSettings", HttpStatusCode.NotFound);
            }
            Log.OData.InfoFormat("[{0}]: GlobalSettings.PatchEntity request for {1}...", SRIdentityName, settings);

            // The role check comes after the lookup and the log line, so calls that are later
            // refused are still logged.
            if (!SRRequestContext.Roles.IsAdminRole())
            {
                CtrlHelper.ThrowForbiddenError(string.Format("'{0}': This operation requires full Admin access.", SRIdentityName), AppStrings.PermissionDenied);
            }

            // With a null patch, the lock and the change step are skipped, but SaveChanges and the
            // Updated response still run.
            if (patch != null)
            {
                using (LockerFactory.GetLocker(SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name, 1, 5))
                {
                    // The patch goes onto a copy, so ChangeGlobalSettings receives the old values
                    // and the new values side by side.
                    GlobalSettings updateEntity = new GlobalSettings();
                    BaseEntity.CopyData(updateEntity, settings, false);
                    patch.Patch(updateEntity);
                    SRServiceContext.ChangeGlobalSettings(settings, updateEntity);
                }
            }
            SRServiceContext.SaveChanges();

            Log.OData.InfoFormat("[{0}]: {1} changed ({2}).", SRIdentityName, settings, runtime.Elapsed);

            // The response carries the instance read at the start, not updateEntity.
            return Updated(settings);
            
        }

        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder)
        {
            int count = 0;
            // The action is bound to the collection, and its three parameter names must match the
            // keys read in SettingsControl.
            var settingsFnc = modelBuilder.EntityType<GlobalSettings>().Collection.Action("SettingsControl");
            settingsFnc.Parameter<string>("Command");
            settingsFnc.Parameter<int>("Number");
            settingsFnc.Parameter<string>("Data");
            settingsFnc.ReturnsCollectionFromEntitySet<GlobalSettings>("GlobalSettings");
            count += 1;

            Log.OData.InfoFormat("GlobalSettingsController: {0} OData actions registered.", count);
            return count;
        }



        [LocalOnly]
        /// <summary>
        /// Resource controls for all features of the Web Site.
        /// 
        /// Use POST
        /// <para>Entity: GlobalSettings</para>
        /// <para>Path: /api/GlobalSettings/Com.JalreNix.OData.WebApiHost.SettingsControl</para>
        /// <para>Parameters: Command, Number, Data</para>
        /// </summary>
        [AllowRole(Roles = "LicEditor")]
        [HttpPost]
        public IHttpActionResult SettingsControl(ODataActionParameters parameters)
        {
            // Missing parameters fall back to an empty string, zero and an empty string.
            string command = GetParamOptional<string>(parameters, "Command", "");
            int number = GetParamOptional<int>(parameters, "Number", 0);
            string data = GetParamOptional<string>(parameters, "Data", "");
            // This is logged at warning level before any access check, so refused attempts also
            // leave a record.
            Log.OData.WarnFormat("[{0}] SettingsControl request: Command='{1}', Number = {2}, Data = '{3}'", SRIdentityName, command, number, data);

            string deniedMessage = string.Format("'{0}': This operation requires local full Admin access.", SRIdentityName);
            // Two gates must both pass: the caller is the built-in admin, and the request is
            // local.
            if (!SRRequestContext.Roles.IsTheBuiltinAdmin())
            {
                CtrlHelper.ThrowForbiddenError(string.Format("{0} {1}", deniedMessage, SRRequestContext.Roles.AccountNames), deniedMessage);
            }
            // admin access to the WebPublisher's local machine is also required
            if (!SRRequestContext.IsLocal)
            {
                CtrlHelper.ThrowForbiddenError(string.Format("{0} Remote execution denied.", deniedMessage), deniedMessage);
            }

            RawData results;
            // The same kind of lock as in Patch, keyed by the schema and this method's name,
            // serializes the service call.
            using (LockerFactory.GetLocker(SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name, 1, 5))
            {
                results = SRServiceContext.SettingsControl(SRRequestContext, command, number, data);
            }
            return Ok(ODataHelper.AsQueryable(results));
        }

        protected override EntitySchema SRTypeSchema => GlobalSettings.Schema;

        #region CTOR
        public GlobalSettingsController(IBLServices handler) : base(handler)
        {
            Initialize_GlobalSettingsController();
        }


        void Initialize_GlobalSettingsController()
        {
            // Only the read-only policy is set here, and it is cleared so that patches are
            // accepted.
            IsPolicyReadOnly = false;
        }

        #endregion

        #endregion
    }
}
