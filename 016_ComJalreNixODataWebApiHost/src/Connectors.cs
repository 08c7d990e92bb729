/*
 * Exposes the connector entity types over OData Web API, with every controller gated by the
 * SlaveModeDenied and AllowRole(ConnectEditor) attributes. Most of the concrete connection-setting
 * controllers refuse collection and key reads, pointing clients at the IConnectSettings set
 * instead. IConnectInstanceController serves the instance base set: each read first runs a role
 * check and a license-status refresh, base-type updates and deletes are rejected, and three
 * collection-bound actions build templates or create new instances under a write lock before
 * saving. The WebSvcConnect and EmailInInstance controllers send reads to the base set, block
 * deleting built-in rows and refresh license status after every update.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Base.Services;
using Microsoft.AspNet.OData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Com.JalreNix.Util.DirectoryServices;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Microsoft.AspNet.OData.Builder;
using Com.JalreNix.Base.Settings;

namespace Com.JalreNix.OData.WebApiHost
{
    [SlaveModeDenied, AllowRole(Roles = "ConnectEditor")]
    public class VCConnectController : AuthorizedController<VCConnect>
    {
        /// <summary>
        /// Collection reads on this derived type are handed to ThrowUseIConnectSettings with the
        /// class name and "Get"; the null return is reached only if that call comes back.
        /// </summary>
        public override System.Linq.IQueryable<VCConnect> Get()
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "Get");
            return null;
        }
        /// <summary>
        /// Single-key lookups are redirected the same way, with "GetEntityByKey" named in the
        /// message.
        /// </summary>
        protected override VCConnect GetEntityByKey(long key)
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "GetEntityByKey");
            return null;
        }
        /// <summary>
        /// The schema's ClassName feeds the redirect messages above, and the schema is also what
        /// the base controller receives through this override.
        /// </summary>
        protected override EntitySchema SRTypeSchema => VCConnect.Schema;

        public VCConnectController(IBLServices handler) : base(handler)
        {
        }
    }
    [SlaveModeDenied, AllowRole(Roles = "ConnectEditor")]
    public class IConnectCredController : AuthorizedController<IConnectCred>
    {
        public override System.Linq.IQueryable<IConnectCred> Get()
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "Get");
            return null;
        }
        protected override IConnectCred GetEntityByKey(long key)
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "GetEntityByKey");
            return null;
        }
        protected override EntitySchema SRTypeSchema => IConnectCred.Schema;

        public IConnectCredController(IBLServices handler) : base(handler)
        {
        }
    }
    [SlaveModeDenied, AllowRole(Roles = "ConnectEditor")]
    public class SQLConnectController : AuthorizedController<SQLConnect>
    {
        public override System.Linq.IQueryable<SQLConnect> Get()
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "Get");
            return null;
        }
        protected override SQLConnect GetEntityByKey(long key)
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "GetEntityByKey");
            return null;
        }
        protected override EntitySchema SRTypeSchema => SQLConnect.Schema;

        public SQLConnectController(IBLServices handler) : base(handler)
        {
        }
        /// <summary>
        /// Navigation from a SQL connection to its user credential: the owner is loaded by key, the
        /// related credential is passed through the request's read policy filter, and only the
        /// filtered result gets its computed properties set. AllowSlave on this method stands
        /// against the class-level SlaveModeDenied.
        /// </summary>
        [AllowSlave, EnableQuery]
        public UserCredentials GetMyUserCredential([FromODataUri] long key)
        {
            var entity = GetEntityOrThrow(key).GetMyUserCredential();
            entity = ReadRequestPolicyFilter(entity);
            BaseEntity.SetComputedProps(entity);
            return entity;
        }
    }
    [SlaveModeDenied, AllowRole(Roles = "ConnectEditor")]
    public class IHostConnectController : AuthorizedController<IHostConnect>
    {
        public override System.Linq.IQueryable<IHostConnect> Get()
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "Get");
            return null;
        }
        protected override IHostConnect GetEntityByKey(long key)
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "GetEntityByKey");
            return null;
        }
        protected override EntitySchema SRTypeSchema => IHostConnect.Schema;

        public IHostConnectController(IBLServices handler) : base(handler)
        {
        }
    }
    [SlaveModeDenied, AllowRole(Roles = "ConnectEditor")]
    public class EmailOutConnectController : AuthorizedController<EmailOutConnect>
    {
        public override System.Linq.IQueryable<EmailOutConnect> Get()
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "Get");
            return null;
        }
        protected override EmailOutConnect GetEntityByKey(long key)
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "GetEntityByKey");
            return null;
        }
        protected override EntitySchema SRTypeSchema => EmailOutConnect.Schema;

        public EmailOutConnectController(IBLServices handler) : base(handler)
        {
        }
    }
    [SlaveModeDenied, AllowRole(Roles = "ConnectEditor")]
    public class EmailInConnectController : AuthorizedController<EmailInConnect>
    {
        public override System.Linq.IQueryable<EmailInConnect> Get()
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "Get");
            return null;
        }
        protected override EmailInConnect GetEntityByKey(long key)
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "GetEntityByKey");
            return null;
        }
        protected override EntitySchema SRTypeSchema => EmailInConnect.Schema;

        public EmailInConnectController(IBLServices handler) : base(handler)
        {
        }
    }
    [SlaveModeDenied, AllowRole(Roles = "ConnectEditor")]
    public class PwdConnectController : AuthorizedController<PwdConnect>
    {
        public override System.Linq.IQueryable<PwdConnect> Get()
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "Get");
            return null;
        }
        protected override PwdConnect GetEntityByKey(long key)
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "GetEntityByKey");
            return null;
        }
        protected override EntitySchema SRTypeSchema => PwdConnect.Schema;

        public PwdConnectController(IBLServices handler) : base(handler)
        {
        }
    }
    [SlaveModeDenied, AllowRole(Roles = "ConnectEditor")]
    public class AzureHomeConnectController : AuthorizedController<AzureHomeConnect>
    {
        public override IQueryable<AzureHomeConnect> Get()
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "Get");
            return null;
        }
        protected override AzureHomeConnect GetEntityByKey(long key)
        {
            IConnectSettingsController.ThrowUseIConnectSettings(this.SRTypeSchema.ClassName, "GetEntityByKey");
            return null;
        }
        protected override EntitySchema SRTypeSchema => AzureHomeConnect.Schema;

        public AzureHomeConnectController(IBLServices handler) : base(handler)
        {
        }
    }
    [SlaveModeDenied, AllowRole(Roles = "ConnectEditor")]
    public class IConnectInstanceController : AuthorizedController<IConnectInstance>
    {
        /// <summary>
        /// The policy check runs before the base filter, so a caller without the ConnectEditor role
        /// is stopped before any entity is filtered.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<IConnectInstance> FilterGetEntities(System.Collections.Generic.IEnumerable<IConnectInstance> entities)
        {
            _IConnectInstancePolicyCheck();
            entities = base.FilterGetEntities(entities);
            return entities;
        }

        /// <summary>
        /// Single-entity reads go through the same check as collection reads, so both paths enforce
        /// the role and refresh license status.
        /// </summary>
        protected override bool FilterGetEntity(IConnectInstance entity)
        {
            _IConnectInstancePolicyCheck();
            return base.FilterGetEntity(entity);
        }

        /// <summary>
        /// Denies every role except ConnectEditor for this class, then refreshes license status;
        /// the cast means the service context must implement IConnectorMgr, otherwise an
        /// InvalidCastException is raised.
        /// </summary>
        void _IConnectInstancePolicyCheck()
        {
            var requestInfo = SRRequestContext;
            ODataHelper.DenyRolesExcept(requestInfo, "ConnectEditor", SRTypeSchema.ClassName);
            ((IConnectorMgr)SRServiceContext).RefreshLicStatus(requestInfo);
        }
        /// <summary>
        /// Deleting through the base type is refused; deletes must go to the derived controller,
        /// which applies IsDeletePossible.
        /// </summary>
        protected override bool BeforeDeleteEntity(IConnectInstance entity)
        {
            CtrlHelper.ThrowWebAPIError($"Unexpected delete {entity.ToStringD()} as IConnectInstance. Delete as derived type instead.");
            return false;
        }
        /// <summary>
        /// Updates through the base type are refused the same way, so per-type validation such as
        /// WebSvcConnect's wildcard rules cannot be bypassed.
        /// </summary>
        protected override bool BeforeEntityUpdate(IConnectInstance Update, IConnectInstance OriginalEntity, Delta<IConnectInstance> Patch = null)
        {
            CtrlHelper.ThrowWebAPIError($"Unexpected update {OriginalEntity.ToStringD()} as IConnectInstance. Update as derived type instead.");
            return false;
        }


        /// <summary>
        /// Shared by the derived controllers: any entity whose ID is at or below
        /// WellKnownIDs.NullID counts as built-in and gets a forbidden error naming its class and
        /// display name; any higher ID returns true.
        /// </summary>
        public static bool IsDeletePossible(IConnectInstance entity)
        {
            if (entity.ID <= WellKnownIDs.NullID)
                CtrlHelper.ThrowForbiddenError("Can't delete built-in " + entity.ClassName + ": " + entity.DisplayName, AppStrings.PermissionDenied);
            return true;
        }

        /// <summary>
        /// Builds the redirect message used by the derived instance controllers, e.g. "No
        /// WebSvcConnect.Get; use IConnectInstance.Get instead".
        /// </summary>
        public static void ThrowUseIConnectInstance(string type, string method)
        {
            CtrlHelper.ThrowWebAPIError($"No {type}.{method}; use IConnectInstance.{method} instead");
        }
        #region Actions
        /// <summary>
        /// Adds three actions bound to the IConnectInstance collection and returns how many were
        /// added: i goes 0 to 1 to 2, and the final ++i returns 3. The action names and parameter
        /// names must match the handler methods and the keys they read.
        /// </summary>
        internal static int RegisterActions(ODataConventionModelBuilder modelBuilder)
        {
            int i = 0;
            // GetTemplate takes one string, "Type", and declares a collection result from the
            // IConnectInstance entity set.
            ActionConfiguration action = modelBuilder.EntityType<IConnectInstance>().Collection.Action("GetTemplate");
            action.Parameter<string>("Type");
            action.ReturnsCollectionFromEntitySet<IConnectInstance>("IConnectInstance");
            i++;
            // Both create actions take DisplayName, Comment and Active, which the handlers read
            // back under exactly these keys.
            ActionConfiguration action2 = modelBuilder.EntityType<IConnectInstance>().Collection.Action("CreateWebSvcConnect");
            action2.Parameter<string>("DisplayName");
            action2.Parameter<string>("Comment");
            action2.Parameter<bool>("Active");
            action2.ReturnsCollectionFromEntitySet<IConnectInstance>("IConnectInstance");
            i++;
            ActionConfiguration action3 = modelBuilder.EntityType<IConnectInstance>().Collection.Action("CreateEmailInInstance");
            action3.Parameter<string>("DisplayName");
            action3.Parameter<string>("Comment");
            action3.Parameter<bool>("Active");
            action3.ReturnsCollectionFromEntitySet<IConnectInstance>("IConnectInstance");
            return ++i;
        }
        #region ReturnFunctions
        [System.Web.Http.HttpPost]
        public IHttpActionResult GetTemplate(ODataActionParameters parameters)
        {
            // Type is fetched through GetParamRequired, unlike the create handlers, which index
            // the parameter dictionary directly.
            var type = this.GetParamRequired<string>(parameters, "Type", "");
            var userCtx = SRJobContext.MyJobCtx;
            // The template comes from the service context cast to ISystem, using the job context
            // and the requested type name.
            var template = ((ISystem)this.SRServiceContext).GetTemplate<IConnectInstance>(this.SRRequestContext, userCtx, type, IConnectInstance.Schema);
            // A null template means the type name was not recognised and becomes a not-found error
            // that quotes the name.
            if (template == null)
                CtrlHelper.ThrowNotFoundError(string.Format("Unexpected type in IConnectInstance.GetTemplate: '{0}'", type));
            // The single template is wrapped as a queryable to match the collection return type
            // declared in RegisterActions.
            return Ok(ODataHelper.AsQueryable<IConnectInstance>(template));
        }

        [System.Web.Http.HttpPost]
        public IHttpActionResult CreateWebSvcConnect(ODataActionParameters parameters)
        {
            // Parameters are read by direct cast, so a missing key raises KeyNotFoundException
            // from the dictionary and a null Active fails when it is unboxed.
            var DisplayName = (string)parameters["DisplayName"];
            var Comment = (string)parameters["Comment"];
            var Active = (bool)parameters["Active"];
            Log.OData.DebugFormat("[{0}] CreateWebSvcConnect request: DisplayName='{1}'", this.SRIdentityName, DisplayName);
            WebSvcConnect myReturnObject;
            // Creation and computed properties run under a lock keyed on this schema and method
            // name; SaveChanges runs after the lock is released.
            using (LockerFactory.GetLocker(SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name, 1, 5)) // Lock for Write
            {
                // The service context must implement IConnectorMgr; the new WebSvcConnect is
                // returned and then saved through ISaveChanges.
                myReturnObject = ((IConnectorMgr)this.SRServiceContext).CreateWebSvc(this.SRRequestContext, DisplayName, Comment, Active);
                myReturnObject.SetComputedProps();
            }
            ((ISaveChanges)this.SRServiceContext).SaveChanges();
            // The created entity is returned as a one-item queryable, in line with the collection
            // result the action declares.
            return Ok(ODataHelper.AsQueryable<WebSvcConnect>(myReturnObject));
        }

        [System.Web.Http.HttpPost]
        public IHttpActionResult CreateEmailInInstance(ODataActionParameters parameters)
        {
            var DisplayName = (string)parameters["DisplayName"];
            var Comment = (string)parameters["Comment"];
            var Active = (bool)parameters["Active"];
            var requestInfo = SRRequestContext;
            Log.OData.DebugFormat("[{0}] CreateEmailInInstance request: DisplayName='{1}'", this.SRIdentityName, DisplayName);
            EmailInInstance myReturnObject;
            using (LockerFactory.GetLocker(SRTypeSchema, System.Reflection.MethodBase.GetCurrentMethod().Name, 1, 5)) // Lock for Write
            {
                // Same flow as CreateWebSvcConnect, except that the request context is captured
                // once beforehand and an EmailInInstance is created.
                myReturnObject = ((IConnectorMgr)this.SRServiceContext).CreateEmailInInstance(requestInfo, DisplayName, Comment, Active);
                myReturnObject.SetComputedProps();
            }
            ((ISaveChanges)this.SRServiceContext).SaveChanges();
            return Ok(ODataHelper.AsQueryable<EmailInInstance>(myReturnObject));
        }
        #endregion
        #endregion
        protected override EntitySchema SRTypeSchema => IConnectInstance.Schema;
        /// <summary>
        /// Construction sets the controller-level policy flag to not read-only.
        /// </summary>
        public IConnectInstanceController(IBLServices handler) : base(handler)
        {
            Initialize_IConnectInstanceController();
        }
        void Initialize_IConnectInstanceController()
        {
            // Define read only at controller level:
            this.IsPolicyReadOnly = false;
        }
        /// <summary>
        /// Navigation to the instance's role restriction: the owner is loaded by key, the result is
        /// run through the read policy filter, and its computed properties are set.
        /// </summary>
        [AllowSlave, EnableQuery]
        public RoleAssignment GetMyRoleRestriction([Microsoft.AspNet.OData.FromODataUri]long key)
        {
            var entity = GetEntityOrThrow(key).GetMyRoleRestriction();
            entity = ReadRequestPolicyFilter(entity);
            BaseEntity.SetComputedProps(entity);
            return entity;
        }
    }
    [SlaveModeDenied, AllowRole(Roles = "ConnectEditor")]
    public class WebSvcConnectController : AuthorizedController<WebSvcConnect>
    {
        /// <summary>
        /// Collection reads of this type are sent to the IConnectInstance set via
        /// ThrowUseIConnectInstance.
        /// </summary>
        public override System.Linq.IQueryable<WebSvcConnect> Get()
        {
            IConnectInstanceController.ThrowUseIConnectInstance(this.SRTypeSchema.ClassName, "Get");
            return null;
        }
        /// <summary>
        /// Deletes are allowed only for IDs above WellKnownIDs.NullID.
        /// </summary>
        protected override bool BeforeDeleteEntity(WebSvcConnect entity)
        {
            // limit for built-in
            return IConnectInstanceController.IsDeletePossible(entity);
        }
        /// <summary>
        /// Negative keys skip base.Patch and its BeforeEntityUpdate checks. For them the delta is
        /// applied to a private scratch copy, and only Active and MyRoleRestriction_ID are taken
        /// back into the stored entity. For example, a patch of key -2 carrying Active=false and a
        /// new SourceIP changes only Active. Keys of zero and above go through the normal base
        /// path.
        /// </summary>
        public override System.Web.Http.IHttpActionResult Patch(long key, Delta<WebSvcConnect> patch)
        {
            var request = SRRequestContext;
            if (key < 0)
            {
                // A null patch skips every change and the entity is returned unchanged as updated.
                var entity = GetEntityOrThrow(key);
                if (patch != null)
                {
                    // add policy for special types
                    var toPatch = request.JobContext.CreatePrivateEntity<WebSvcConnect>();
                    // The scratch copy is seeded from the stored entity before the delta is
                    // applied, so fields not in the delta keep their stored values when read back.
                    BaseEntity.CopyData(toPatch, entity, false);
                    patch.Patch(toPatch);
                    // limit to active property
                    (entity as IConnect).Active = (toPatch as IConnect).Active;
                    RoleAssignment myBefRestr = null;
                    // A non-null restriction ID is resolved to a RoleAssignment; if the lookup
                    // finds nothing, the stored ID becomes NullID rather than keeping the
                    // unresolved value.
                    if (toPatch.MyRoleRestriction_ID != WellKnownIDs.NullID)
                    {
                        myBefRestr = request.JobContext.GetEntity<RoleAssignment>(toPatch.MyRoleRestriction_ID);
                    }
                    ((IConnectInstance)entity).MyRoleRestriction_ID = myBefRestr != null ? myBefRestr.ID : WellKnownIDs.NullID;
                    // The log line reports the state after the patch: "enabled" or "disabled", and
                    // the restriction as its ToStringD text or "none".
                    var aftActive = ((IConnect)entity).Active ? "enabled" : "disabled";
                    var aftRestr = myBefRestr != null ? (myBefRestr as BaseEntity).ToStringD() : "none";
                    Log.OData.InfoFormat("[{0}] {1} {2} (Restriction: {3}).", new object[] { SRIdentityName, entity.ToStringD(), aftActive, aftRestr });
                    (SRServiceContext as IConnectorMgr).RefreshLicStatus(request);
                    entity.SetComputedProps();
                    (SRServiceContext as ISaveChanges).SaveChanges();
                }
                return Updated<WebSvcConnect>(entity);
            }
            return base.Patch(key, patch);
        }

        /// <summary>
        /// Runs only for IDs above zero. If the debug assertion fails, the update is declined with
        /// false. In wildcard mode, unlimited requires a restriction role to exist, and limited
        /// requires that role to be an end-user account. Outside wildcard mode a non-empty SourceIP
        /// is required. For example, wildcard with unlimited and restriction ID NullID yields the
        /// "Invalid Wildcard mode settings!" error when the lookup returns null.
        /// </summary>
        protected override bool BeforeEntityUpdate(WebSvcConnect Update, WebSvcConnect OriginalEntity, Delta<WebSvcConnect> Patch = null)
        {
            if (!Log.OData.DbgAssert(OriginalEntity.ID > 0, "Should not execute this for built-in "))
                return false;
            var restrictRole = SRJobContext.GetEntity<RoleAssignment>(Update.MyRoleRestriction_ID);
            if (Update.WildcardMode)
            {
                if (Update.UnlimitedMode && restrictRole == null)
                    CtrlHelper.ThrowWebAPIError($"Invalid Wildcard mode settings!");
                if (!Update.UnlimitedMode && !WellKnownIDs.IsAnENDUSERAccount(restrictRole))
                    CtrlHelper.ThrowWebAPIError($"Invalid Wildcard mode settings!");
            }
            else
            {
                if (String.IsNullOrEmpty(Update.SourceIP))
                    CtrlHelper.ThrowWebAPIError($"Source IP value missing!");

            }
            return base.BeforeEntityUpdate(Update, OriginalEntity, Patch);
        }

        /// <summary>
        /// License status is refreshed before the base post-update handling, after every update
        /// that reaches this hook.
        /// </summary>
        protected override void EntityUpdated(WebSvcConnect Update, WebSvcConnect updatedEntity, Delta<WebSvcConnect> Patch = null)
        {
            // new License status to dotNet API
            (SRServiceContext as IConnectorMgr).RefreshLicStatus(SRRequestContext);
            base.EntityUpdated(Update, updatedEntity, Patch);
        }
        protected override EntitySchema SRTypeSchema => WebSvcConnect.Schema;
        /// <summary>
        /// Construction sets the controller-level policy flag to not read-only.
        /// </summary>
        public WebSvcConnectController(IBLServices handler) : base(handler)
        {
            Initialize_WebSvcConnectController();
        }
        void Initialize_WebSvcConnectController()
        {
            // Define read only at controller level:
            this.IsPolicyReadOnly = false;
        }
        /// <summary>
        /// Same navigation pattern as the base instance controller, run against a WebSvcConnect
        /// key.
        /// </summary>
        [AllowSlave, EnableQuery]
        public RoleAssignment GetMyRoleRestriction([Microsoft.AspNet.OData.FromODataUri]long key)
        {
            var entity = GetEntityOrThrow(key).GetMyRoleRestriction();
            entity = ReadRequestPolicyFilter(entity);
            BaseEntity.SetComputedProps(entity);
            return entity;
        }
    }
    [SlaveModeDenied, AllowRole(Roles = "ConnectEditor")]
    public class EmailInInstanceController : AuthorizedController<EmailInInstance>
    {
        /// <summary>
        /// Collection reads of EmailInInstance are sent to the IConnectInstance set.
        /// </summary>
        public override System.Linq.IQueryable<EmailInInstance> Get()
        {
            IConnectInstanceController.ThrowUseIConnectInstance(this.SRTypeSchema.ClassName, "Get");
            return null;
        }
        /// <summary>
        /// Deletes are refused for built-in rows through the shared IsDeletePossible check.
        /// </summary>
        protected override bool BeforeDeleteEntity(EmailInInstance entity)
        {
            // limit for built-in
            return IConnectInstanceController.IsDeletePossible(entity);
        }
        /// <summary>
        /// License status is refreshed after each update, then the base post-update handling runs.
        /// </summary>
        protected override void EntityUpdated(EmailInInstance Update, EmailInInstance updatedEntity, Delta<EmailInInstance> Patch = null)
        {
            // new License status to dotNet API
            (SRServiceContext as IConnectorMgr).RefreshLicStatus(SRRequestContext);
            base.EntityUpdated(Update, updatedEntity, Patch);
        }
        protected override EntitySchema SRTypeSchema => EmailInInstance.Schema;
        /// <summary>
        /// Construction sets the controller-level policy flag to not read-only.
        /// </summary>
        public EmailInInstanceController(IBLServices handler) : base(handler)
        {
            Initialize_EmailInInstanceController();
        }
        void Initialize_EmailInInstanceController()
        {
            // Define read only at controller level:
            this.IsPolicyReadOnly = false;
        }
        /// <summary>
        /// The role restriction is read through the request's read policy filter, and the filtered
        /// result has its computed properties set.
        /// </summary>
        [AllowSlave, EnableQuery]
        public RoleAssignment GetMyRoleRestriction([Microsoft.AspNet.OData.FromODataUri]long key)
        {
            var entity = GetEntityOrThrow(key).GetMyRoleRestriction();
            entity = ReadRequestPolicyFilter(entity);
            BaseEntity.SetComputedProps(entity);
            return entity;
        }
    }
}
