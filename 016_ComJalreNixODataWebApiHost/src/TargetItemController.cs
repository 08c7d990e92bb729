/*
 * Exposes TargetItem entities and their subtypes through OData, adding nine custom actions and
 * several related-entity reads to the base controller's entity handling. RegisterActions declares
 * the action signatures in the model, and the public action methods below read their arguments
 * under the same parameter names. Every create action checks the display name and creates the
 * entity while holding a LockerFactory locker keyed by the schema and method name. It saves after
 * leaving the lock, logs the elapsed time and returns the new entity as a queryable. The GetMy
 * methods load the entity by key, pass the related data through ReadRequestPolicyFilter and
 * SetComputedProps, and return it for EnableQuery to shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Builder;
using System.Reflection;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;

using Com.JalreNix.Base.Settings;


namespace Com.JalreNix.OData.WebApiHost
{
  /// <summary>
  /// The class-level attributes deny the controller in slave mode and allow the TargetEditor role.
  /// Only the GetMy methods at the end carry AllowSlave.
  /// </summary>
  [SlaveModeDenied]
  [AllowRole(Roles = "TargetEditor")]
  public class TargetItemController : AuthorizedController<TargetItem>
  {
    /// <summary>
    /// Each block declares one action and increments count, so the returned and logged total is
    /// nine. The five blocks using Collection are bound to the entity set and take no key. The four
    /// bound to a single entity match the methods that take a [FromODataUri] key.
    /// </summary>
    internal static int RegisterActions(ODataConventionModelBuilder modelBuilder)
    {
      int count = 0;

      var actionTemplateType7 = modelBuilder.EntityType<TargetItem>()
        .Collection.Action("GetTemplate");
      actionTemplateType7.Parameter<string>("Type");
      // The result is declared as a collection from the TargetItem entity set, so GetTemplate
      // wraps its single object in a queryable.
      actionTemplateType7.ReturnsCollectionFromEntitySet<TargetItem>("TargetItem");
      count++;

      var actionCreateTarget = modelBuilder.EntityType<TargetItem>()
        .Collection.Action("CreateTarget");
      actionCreateTarget.Parameter<string>("DisplayName");
      actionCreateTarget.Parameter<long>("OwnerID");
      actionCreateTarget.Parameter<string>("ComputerName");
      actionCreateTarget.Parameter<string>("Comment");
      // TagNames is a collection parameter, and the create methods read it with
      // GetListParamOptional.
      actionCreateTarget.CollectionParameter<string>("TagNames");
      actionCreateTarget.ReturnsCollectionFromEntitySet<TargetItem>("TargetItem");
      count++;

      var actionCreateTargetContainer = modelBuilder.EntityType<TargetItem>()
        .Collection.Action("CreateTargetContainer");
      actionCreateTargetContainer.Parameter<string>("DisplayName");
      actionCreateTargetContainer.Parameter<long>("OwnerID");
      actionCreateTargetContainer.Parameter<string>("Comment");
      actionCreateTargetContainer.CollectionParameter<string>("TagNames");
      actionCreateTargetContainer.ReturnsCollectionFromEntitySet<TargetItem>("TargetItem");
      count++;

      var actionCreateTargetO365 = modelBuilder.EntityType<TargetItem>()
        .Collection.Action("CreateTargetO365");
      actionCreateTargetO365.Parameter<string>("DisplayName");
      actionCreateTargetO365.Parameter<long>("OwnerID");
      actionCreateTargetO365.Parameter<string>("Comment");
      actionCreateTargetO365.CollectionParameter<string>("TagNames");
      actionCreateTargetO365.ReturnsCollectionFromEntitySet<TargetItem>("TargetItem");
      count++;

      var actionCreateTargetCoded = modelBuilder.EntityType<TargetItem>()
        .Collection.Action("CreateTargetCoded");
      actionCreateTargetCoded.Parameter<string>("DisplayName");
      actionCreateTargetCoded.Parameter<long>("OwnerID");
      actionCreateTargetCoded.Parameter<string>("Comment");
      actionCreateTargetCoded.CollectionParameter<string>("TagNames");
      actionCreateTargetCoded.ReturnsCollectionFromEntitySet<TargetItem>("TargetItem");
      count++;

      // TestTarget, GetTargetUsedBy, GetTargetJobControls and ChangeTargetOwner are bound to one
      // entity, so clients address them through a key.
      var actionTestTarget = modelBuilder.EntityType<TargetItem>().Action("TestTarget");
      actionTestTarget.Parameter<bool>("UsePSCore");
      actionTestTarget.ReturnsCollectionFromEntitySet<JobControl>("JobControl");
      count++;

      var actionUsageType1 = modelBuilder.EntityType<TargetItem>().Action("GetTargetUsedBy");
      actionUsageType1.ReturnsCollectionFromEntitySet<EntityInfo>("EntityInfo");
      count++;

      var actionGetJobControls = modelBuilder.EntityType<TargetItem>().Action("GetTargetJobControls");
      actionGetJobControls.ReturnsCollectionFromEntitySet<JobControl>("JobControl");
      count++;

      var actionChangeTargetOwner = modelBuilder.EntityType<TargetItem>().Action("ChangeTargetOwner");
      actionChangeTargetOwner.Parameter<long>("NewOwner");
      actionChangeTargetOwner.ReturnsCollectionFromEntitySet<TargetItem>("TargetItem");
      count++;

      Log.OData.InfoFormat("TargetItemController: {0} OData actions registered.", count);     
      return count;
    }

    [HttpPost()]
    public IHttpActionResult GetTemplate(ODataActionParameters parameters)
    {
      // Type is read with GetParamRequired, which carries the message meant for when the client
      // leaves it out.
      string type = GetParamRequired<string>(parameters, "Type",
        "Please specify the content type for the template");

      // GetTemplate uses the current job context along with the request context and the TargetItem
      // schema.
      var ctx = SRJobContext.MyJobCtx;
      var obj = SRServiceContext.GetTemplate<TargetItem>(
        SRRequestContext, ctx, type, 
        TargetItem.Schema);

      // A null template means the type given was not matched, and this is reported as a not-found
      // error that names the type.
      if (obj == null)
      {
        CtrlHelper.ThrowNotFoundError(String.Format(
          "Unexpected type in TargetItem.GetTemplate: '{0}'", type));
      }
      // The single template is wrapped in a queryable to match the collection return type declared
      // in RegisterActions.
      return Ok(obj.AsQueryable<TargetItem>());
    }

    /// <summary>
    /// The schema is used by the base controller and also supplies the lock key for every
    /// LockerFactory call in this controller.
    /// </summary>
    protected override EntitySchema SRTypeSchema { get { return TargetItem.Schema; } }

    public TargetItemController(IBLServices handler) : base(handler) 
    {
      Initialize_TargetItemController();
    }

    void Initialize_TargetItemController()
    {
      // These policy flags are read by the base controller. Entities stay writable, and the
      // owner-only policy is switched on.
      this.IsPolicyReadOnly = false;
      this.IsPolicyOwnerOnly = true;
    }

    /// <summary>
    /// A changed connection kind or port goes through ValidatePort (a port out of range, or none
    /// given with a new kind, becomes the kind's default), changed container members through
    /// ChangeContainerTargets.
    /// </summary>
    protected override bool BeforeEntityUpdate(TargetItem Update, TargetItem OriginalEntity, Delta<TargetItem> Patch = null)
    {
      // Without a patch the changed-name list is empty, so both the port handling and the
      // container branch below are skipped. For example, a patch that changes only TargetKind
      // gives portChanged false, and Port is reset to 0 before ValidatePort runs.
      var changed = Patch?.GetChangedPropertyNames().ToList() ?? new List<string>();
      bool portChanged = changed.Contains(TargetConnection.SchemaProperties.Port.Name);
      if (Update is TargetConnection conn && (portChanged || changed.Contains(TargetConnection.SchemaProperties.TargetKind.Name)))
      {
        if (!portChanged)
          conn.Port = 0; // a new kind without a port takes the kind's default
        SRServiceContext.ValidatePort(conn);
      }
      // Container members are changed only when a patch is given and its member id list differs.
      // The original entity is passed along with the new id list.
      if (Update is TargetContainer container && Patch != null && HasValueChanged(Patch, TargetContainer.SchemaProperties.RT_IDLIST_Targets))
        SRServiceContext.ChangeContainerTargets(SRRequestContext, (TargetContainer)OriginalEntity, container.RT_IDLIST_Targets);
      // The base hook runs last, after the port and members have been adjusted.
      return base.BeforeEntityUpdate(Update, OriginalEntity, Patch);
    }

    [HttpPost()]
    public IHttpActionResult CreateTarget(ODataActionParameters parameters)
    {
      // The timer started here supplies the elapsed time in the log line written after saving.
      ASRuntime tmr = new ASRuntime();
      // The other arguments are read straight from the parameters dictionary by cast, and only
      // TagNames goes through the optional reader.
      string displayName = (string)parameters["DisplayName"];
      long ownerID = (long)parameters["OwnerID"];
      string computerName = (string)parameters["ComputerName"];
      string comment = (string)parameters["Comment"];
      var tagNames = GetListParamOptional<string>(parameters, "TagNames");

      // A null, empty or whitespace-only DisplayName is rejected before any lock is taken or
      // entity created.
      if (String.IsNullOrWhiteSpace(displayName))
      {
        CtrlHelper.ThrowWebAPIError("Error: DisplayName missing");
      }

      Log.OData.InfoFormat("[{0}] CreateTarget request: '{1}/{2}' (owner={3})",
        SRIdentityName, displayName, computerName, ownerID);

      Target target = null;
      // The locker is keyed by the schema and the current method name, here CreateTarget. The
      // using block ends before SaveChanges, so the save runs outside it.
      using (LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
      {
        target = SRServiceContext.CreateTarget(
          SRRequestContext, displayName, ownerID, computerName, comment, tagNames);
      }
      // The created target is persisted only here, after the lock scope has closed.
      SRServiceContext.SaveChanges();

      Log.OData.InfoFormat("[{0}] {1} created ({2}).",
        SRIdentityName, BaseEntity.DbgStringDisplay(target), tmr.Elapsed);

      return Ok(target.AsQueryable<Target>());
    }

    [HttpPost()]
    public IHttpActionResult GetTargetUsedBy([FromODataUri]long key, ODataActionParameters parameters)
    {
      // The admin check runs before the entity is loaded.
      ODataHelper.RequireAdmin(SRRequestContext);

      // GetEntityOrThrow loads the TargetItem for the key given in the URI.
      TargetItem target = GetEntityOrThrow(key);
      // The used-by list is materialized so its count can be logged before it is returned.
      var usingList = SRServiceContext.GetUsedBy(SRRequestContext, target).ToList();

      Log.OData.InfoFormat("[{0}] GetTargetUsedBy {1} instances.", 
        SRIdentityName, usingList.Count);

      return Ok(usingList.AsQueryable<EntityInfo>());
    }

    [HttpPost()]
    public IHttpActionResult TestTarget([FromODataUri]long key, ODataActionParameters parameters)
    {
      TargetItem target = GetEntityOrThrow(key);
      // UsePSCore is optional and defaults to false. The log line below adds the "on PSCore" note
      // only when it is true.
      bool usePsCoreTesting = GetParamOptional<bool>(parameters, "UsePSCore", false);
      Log.OData.InfoFormat("[{0}]: TestTarget {1}request for {2}...",
        SRIdentityName, (usePsCoreTesting ? "on PSCore " : ""), target);

      // The test is handed to the service context, and the JobControl it returns is sent back as a
      // one-item collection.
      JobControl jobCtrl = SRServiceContext.TestTarget(
        SRRequestContext, target, usePsCoreTesting);

      return Ok(jobCtrl.AsQueryable<JobControl>());
    }

    [HttpPost()]
    public IHttpActionResult GetTargetJobControls([FromODataUri]long key, ODataActionParameters parameters)
    {
      TargetItem target = GetEntityOrThrow(key);

      Log.OData.InfoFormat("[{0}]: GetTargetJobControls request for {1}...",
        SRIdentityName, target);

      // The empty list is replaced by the read inside the lock.
      List<JobControl> list = new List<JobControl>();
      using (LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
      {
        // Job controls are read with the report context from the local configuration while holding
        // the locker named for this method.
        list = target.GetMyJobControls(SRLocalConfig.ReportCtx).ToList();
      }

      // The read policy filter is applied after the lock is released, so only entries the request
      // may read are returned.
      list = ReadRequestPolicyFilter<JobControl>(list).ToList();

      return Ok(list.AsQueryable<JobControl>());
    }

    [HttpPost()]
    public IHttpActionResult ChangeTargetOwner([FromODataUri]long key, ODataActionParameters parameters)
    {
      // The full-admin check runs first, before the key is resolved or the parameter read.
      ODataHelper.RequireFullAdmin(SRRequestContext);

      TargetItem target = GetEntityOrThrow(key);
      // NewOwner is read by direct cast from the parameters.
      long newOwner = (long)parameters["NewOwner"];
      using (LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
      {
        SRServiceContext.ChangeOwner(SRRequestContext, target, newOwner);
      }

      // The same target instance passed to ChangeOwner is returned.
      return Ok(target.AsQueryable<TargetItem>());
    }

    [HttpPost()]
    public IHttpActionResult CreateTargetContainer(ODataActionParameters parameters)
    {
      // This follows the CreateTarget flow without a computer name: check the name, lock by method
      // name, create, save, then log the elapsed time.
      ASRuntime tmr = new ASRuntime();
      string displayName = (string)parameters["DisplayName"];
      long ownerID = (long)parameters["OwnerID"];
      string comment = (string)parameters["Comment"];
      var tagNames = GetListParamOptional<string>(parameters, "TagNames");

      if (String.IsNullOrWhiteSpace(displayName))
      {
        CtrlHelper.ThrowWebAPIError("Error: DisplayName missing");
      }

      Log.OData.InfoFormat("[{0}] CreateTargetContainer request: '{1}' (owner={2})",
        SRIdentityName, displayName, ownerID);

      TargetContainer target = null;
      using (LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
      {
        // The container is created inside the lock keyed by CreateTargetContainer.
        target = SRServiceContext.CreateTargetContainer(
          SRRequestContext, displayName, ownerID, comment, tagNames);
      }
      SRServiceContext.SaveChanges();

      Log.OData.InfoFormat("[{0}] {1} created ({2}).",
        SRIdentityName, BaseEntity.DbgStringDisplay(target), tmr.Elapsed);

      return Ok(target.AsQueryable<TargetContainer>());
    }

    [HttpPost()]
    public IHttpActionResult CreateTargetO365(ODataActionParameters parameters)
    {
      // This is the same create flow, creating a TargetO365 under a lock keyed by
      // CreateTargetO365.
      ASRuntime tmr = new ASRuntime();
      string displayName = (string)parameters["DisplayName"];
      long ownerID = (long)parameters["OwnerID"];
      string comment = (string)parameters["Comment"];
      var tagNames = GetListParamOptional<string>(parameters, "TagNames");

      if (String.IsNullOrWhiteSpace(displayName))
      {
        CtrlHelper.ThrowWebAPIError("Error: DisplayName missing");
      }

      Log.OData.InfoFormat("[{0}] CreateTargetO365 request: '{1}' (owner={2})",
        SRIdentityName, displayName, ownerID);

      TargetO365 target = null;
      using (LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
      {
        // The new entity is created inside the lock. The save follows once the block has ended.
        target = SRServiceContext.CreateTargetO365(
          SRRequestContext, displayName, ownerID, comment, tagNames);
      }
      SRServiceContext.SaveChanges();

      Log.OData.InfoFormat("[{0}] {1} created ({2}).",
        SRIdentityName, BaseEntity.DbgStringDisplay(target), tmr.Elapsed);

      return Ok(target.AsQueryable<TargetO365>());
    }

    [HttpPost()]
    public IHttpActionResult CreateTargetCoded(ODataActionParameters parameters)
    {
      // This is the same create flow, creating a TargetCoded under a lock keyed by
      // CreateTargetCoded.
      ASRuntime tmr = new ASRuntime();
      string displayName = (string)parameters["DisplayName"];
      long ownerID = (long)parameters["OwnerID"];
      string comment = (string)parameters["Comment"];
      var tagNames = GetListParamOptional<string>(parameters, "TagNames");

      if (String.IsNullOrWhiteSpace(displayName))
      {
        CtrlHelper.ThrowWebAPIError("Error: DisplayName missing");
      }

      Log.OData.InfoFormat("[{0}] CreateTargetCoded request: '{1}' (owner={2})",
        SRIdentityName, displayName, ownerID);

      TargetCoded target = null;
      using (LockerFactory.GetLocker(SRTypeSchema, MethodBase.GetCurrentMethod().Name))
      {
        // The new entity is created inside the lock. The save follows once the block has ended.
        target = SRServiceContext.CreateTargetCoded(
          SRRequestContext, displayName, ownerID, comment, tagNames);
      }
      SRServiceContext.SaveChanges();

      Log.OData.InfoFormat("[{0}] {1} created ({2}).",
        SRIdentityName, BaseEntity.DbgStringDisplay(target), tmr.Elapsed);

      return Ok(target.AsQueryable<TargetCoded>());
    }

    /// <summary>
    /// AllowSlave marks this read, and the GetMy methods after it, in contrast to the class-level
    /// SlaveModeDenied. EnableQuery applies the request's OData query options to the returned
    /// queryable.
    /// </summary>
    [AllowSlave]
    [EnableQuery()]
    public IQueryable<TargetVariable> GetMyTargetVariables([FromODataUri]long key)
    {
      TargetItem ti = GetEntityOrThrow(key);
      var list = ti.GetMyTargetVariables();

      // The variables are filtered by read policy before computed properties are set, so only the
      // entries that remain are filled in.
      list = ReadRequestPolicyFilter<TargetVariable>(list);

      BaseEntity.SetComputedProps(list);
      return list.AsQueryable<TargetVariable>();
    }

    /// <summary>
    /// This returns a single credential rather than a queryable, after the same filter and
    /// computed-property steps.
    /// </summary>
    [AllowSlave]
    [EnableQuery()]
    public UserCredentials GetMyDefaultUserCredential([FromODataUri]long key)
    {
      TargetItem ti = GetEntityOrThrow(key);
      UserCredentials uc = ti.GetMyDefaultUserCredential();

      // The single credential goes through the same read-policy filter used for the lists.
      uc = ReadRequestPolicyFilter<UserCredentials>(uc);

      BaseEntity.SetComputedProps(uc);
      return uc;
    }

    [AllowSlave]
    [EnableQuery]
    public IQueryable<SelectionQuery> GetMySelectionQueries([FromODataUri]long key)
    {
      TargetItem ti = GetEntityOrThrow(key);
      // This follows the same load, filter, compute and return sequence as GetMyTargetVariables.
      var queries = ti.GetMySelectionQueries();

      queries = ReadRequestPolicyFilter<SelectionQuery>(queries);

      BaseEntity.SetComputedProps(queries);
      return queries.AsQueryable<SelectionQuery>();
    }

    [AllowSlave]
    [EnableQuery]
    public IQueryable<SRXRequest> GetMySRXRequests([FromODataUri]long key)
    {
      TargetItem ti = GetEntityOrThrow(key);
      // The requests related to the target pass through the read filter before their computed
      // properties are set.
      var requests = ti.GetMySRXRequests();

      requests = ReadRequestPolicyFilter<SRXRequest>(requests);

      BaseEntity.SetComputedProps(requests);
      return requests.AsQueryable<SRXRequest>();
    }

    [AllowSlave]
    [EnableQuery]
    public IQueryable<SRXParam> GetMySRXParams([FromODataUri]long key)
    {
      TargetItem ti = GetEntityOrThrow(key);
      // The related parameters pass through the read filter before their computed properties are
      // set.
      var customParams = ti.GetMySRXParams();

      customParams = ReadRequestPolicyFilter<SRXParam>(customParams);

      BaseEntity.SetComputedProps(customParams);
      return customParams.AsQueryable<SRXParam>();
    }

    /// <summary>
    /// This returns the single Target related to this item, filtered and given computed properties
    /// like the other single reads.
    /// </summary>
    [AllowSlave]
    [EnableQuery()]
    public Target GetMyViaTarget([FromODataUri]long key)
    {
      TargetItem ti = GetEntityOrThrow(key);
      Target t = ti.GetMyViaTarget();

      t = ReadRequestPolicyFilter<Target>(t);

      BaseEntity.SetComputedProps(t);
      return t;
    }
  }
}
