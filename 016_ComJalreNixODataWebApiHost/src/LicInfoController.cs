/*
 * Serves the server's license information over OData and adds two POST actions, one that registers
 * a demo license and one that revalidates the license. Get and GetEntityByKey reject end-user and
 * operator roles and then return SRLocalConfig.License, whatever key is given. RegisterActions
 * declares both actions in the OData model under the same names as the action methods below. Each
 * action method makes its service calls while holding a locker obtained from LockerFactory. Each
 * action returns its LicInfo result wrapped as a queryable.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;

namespace Com.JalreNix.OData.WebApiHost {
    #region Controller

    // =========================================================================
    /// <summary>
    /// OData controller for access to a 'LicInfo' collection.
    /// </summary>
    // -------------------------------------------------------------------------
    [SlaveModeDenied]
    [AllowRole(Roles = "LicEditor")]
    public class LicInfoController : AuthorizedController<LicInfo> {
        /// <summary>
        /// License data comes from the local configuration's context.
        /// </summary>
        protected override EntityContext _Ctx => SRLocalConfig.LocalCtx;

        // =====================================================================
        /// <summary>
        /// Get all LicInfo entities.
        /// </summary>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        public override IQueryable<LicInfo> Get() {
            var reqInfo = SRRequestContext;
            // Both role checks run before SRLocalConfig.License is touched, so a denied caller
            // never reaches the license data.
            ODataHelper.DenyEndUserRole(reqInfo);
            ODataHelper.DenyOperatorRole(reqInfo);
            return ODataHelper.AsQueryable(SRLocalConfig.License);
        }

        // ---------------------------------------------------------------------
        protected override LicInfo GetEntityByKey(long key) {
            var reqInfo = SRRequestContext;
            ODataHelper.DenyEndUserRole(reqInfo);
            ODataHelper.DenyOperatorRole(reqInfo);
            // The key is ignored, so every key returns the one current license.
            return SRLocalConfig.License;
        }

        /// <summary>
        /// To be called by InitODataModel: registers OData actions for this entity.
        /// </summary>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder) {
            // Counts the actions declared; the total is logged and returned to the caller.
            var regActionCount = 0;
            // ValidateLicense takes no parameters and returns LicInfo results from the entity set
            // named "LicInfo", so that entity set name must exist in the model.
            modelBuilder.EntityType<LicInfo>().Collection.Action("ValidateLicense").ReturnsCollectionFromEntitySet<LicInfo>("LicInfo");
            ++regActionCount;
            // The parameter names "Company" and "MailAddress" declared here must match the keys
            // that RegisterDemoVersion reads from ODataActionParameters.
            var odataAction = modelBuilder.EntityType<LicInfo>().Collection.Action("RegisterDemoVersion");
            odataAction.Parameter<string>("Company");
            odataAction.Parameter<string>("MailAddress");
            odataAction.ReturnsCollectionFromEntitySet<LicInfo>("LicInfo");
            ++regActionCount;

            Log.OData.InfoFormat("LicInfoController: {0} OData actions registered.", regActionCount);
            return regActionCount;
        }

        // =====================================================================
        /// <summary>
        /// Register the current server instance with a demo license.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        [HttpPost]
        public IHttpActionResult RegisterDemoVersion(ODataActionParameters parameters) {
            var _t = new ASRuntime(); // nb: measures execution time

            // ODataActionParameters is a string-keyed dictionary, so a missing key makes the
            // indexer throw, and a null value makes ToString throw.
            var req = new LicDemo();
            req.Company = parameters["Company"].ToString();
            req.MailAddress = parameters["MailAddress"].ToString();

            // The company and mail address are logged before the service call, so the request
            // shows in the log even if registration fails.
            Log.OData.InfoFormat("[{0}]: RegisterDemoVersion request for '{1}' ({2})...",
                SRIdentityName, req.Company, req.MailAddress);

            LicInfo rsp;
            // The locker is keyed by the LicInfo schema and by the current method name, which is
            // "RegisterDemoVersion", so each action has its own key. The using block holds the
            // locker until the service call returns and then disposes it.
            using (var mutex = LockerFactory.GetLocker(SRTypeSchema, MethodInfo.GetCurrentMethod().Name, 1, 5)) {
                rsp = SRServiceContext.RegisterDemoVersion(SRRequestContext, req);
            }

            // A single LicInfo returned by the service is wrapped as a queryable collection, which
            // matches the collection return type declared in RegisterActions.
            return Ok(ODataHelper.AsQueryable(rsp));
        }

        // =====================================================================
        /// <summary>
        /// Tell the current server to revalidate the license, to read a new license etc.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        // ---------------------------------------------------------------------
        [HttpPost]
        public IHttpActionResult ValidateLicense(ODataActionParameters parameters) {
            var _t = new ASRuntime(); // nb: measures execution time

            LicInfo licInfo;
            // The license ID is read from the caller's roles before the locker is taken.
            var licenseID = SRRequestContext.Roles.LicenseId;

            using (var mutex = LockerFactory.GetLocker(SRTypeSchema, MethodInfo.GetCurrentMethod().Name, 1, 5)) {
                // The server license is revalidated first, and then the caller's license ID is
                // checked. Both steps run under the same locker, and the string returned by
                // CheckUserLicense is not used.
                licInfo = SRServiceContext.ValidateLicense();
                string dummy;
                SRServiceContext.CheckUserLicense(licenseID, out dummy);
            }

            // Logs the caller and the time taken for both checks together.
            Log.OData.InfoFormat("[{0}] License check complete ({1}).", SRIdentityName, _t.Elapsed);
            return Ok(ODataHelper.AsQueryable(licInfo));
        }

        // =====================================================================
        /// <summary>
        /// Standard-Ctor.
        /// </summary>
        /// <param name="handler">Application private logic handler.</param>
        // ---------------------------------------------------------------------
        public LicInfoController(IBLServices handler) : base(handler) { }

        // =====================================================================
        /// <summary>
        /// Overridden from EntityController.
        /// </summary>
        // ---------------------------------------------------------------------
        protected override EntitySchema SRTypeSchema => LicInfo.Schema;
    } // class LicInfoController

    #endregion Controller
} // namespace
