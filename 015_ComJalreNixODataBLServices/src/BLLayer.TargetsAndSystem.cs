using System.Collections.Generic;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using System.Linq;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Logging;
using System.Reflection;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using System;
using Com.JalreNix.Util.DirectoryServices;
using ADUtils = Com.JalreNix.Util.DirectoryServices.AD;
using Com.JalreNix.Base.WinPerfMon;
using System.Collections;
using System.Net.NetworkInformation;
using ComJalreNixBaseServices = Com.JalreNix.Base.Services;

namespace Com.JalreNix.OData.BLServices
{
    using DBOpenDict = Dictionary<string, object>;
    using Com.JalreNix.BE.EMail;
    using Com.JalreNix.Util.MSGraph;
    using System.Net.Mail;

    /// <summary>Main OData layer - Business Logic Services. Published - must be said by every OData service</summary>
    /// <remarks>
    /// No client-side logging! It makes no sense since the code executes on the server. 
    /// Only responses must be logged. Any exception must be swallowed by assigning a client-understandable string 
    /// to the response and logging the exception serverside
    /// </remarks>
    public partial class BLLayer :
        IBLServices, ISystem, ISaveChanges, ISelectionMgr, ILicMgr, IActionMgr, IRoleMgr, ITargetMgr, IUserCredsMgr, IConnectorMgr, IEmailInServices, IRunnerStatus, IDisposable
    {
        #region Fields
        /// <summary>my SID pattern</summary>
        private static readonly string _SidPattern = "^S\\-[1-9]{1}[0-9]*(\\-{1}[0-9]+)+$";
        /// <summary>this service's average response time w.r.t. Azure Identity Provider</summary>
        private static Com.JalreNix.Util.Util.AverageEMA _AzRspTimeAvg = new Com.JalreNix.Util.Util.AverageEMA(0.3);
        /// <summary>this service's average response time w.r.t. AD</summary>
        private static Com.JalreNix.Util.Util.AverageEMA _ADRspTimeAvg = new Com.JalreNix.Util.Util.AverageEMA(0.3);
        /// <summary>this service's average response time w.r.t. Log Analytics</summary>
        private static Com.JalreNix.Util.Util.AverageEMA _LGRspTimeAvg = new Com.JalreNix.Util.Util.AverageEMA(0.3);
        #endregion

        #region Public - ISystem

        #region public System API
        public bool ChangeContainerTargets(RequestInfo req, TargetContainer me, string IDLIST_Targets)
        {
            var mw = new ASRuntime();
            var ctx = req.JobContext.MyJobCtx;
            var comapreById = new BaseEntity.EntityComparer<TargetItem>();

            var unPackedTargets = _GetElementsByID<TargetItem>(ctx, IDLIST_Targets);
            // Containers are dropped silently, so a container cannot be nested inside another
            // through this list.
            var validTargets = unPackedTargets.Where(tgt => !(tgt is TargetContainer)).ToList();

            // Every target must be public or belong to the container's owner, checked before any
            // link row is touched.
            if (!ModelHelper.PublicOrHaveParentOwner(validTargets, me))
                _ThrowTeamDeniedReference("target", ModelHelper.DbgGetParentOwnerError(validTargets, me));

            // ensure that we do not have duplicate MN instances
            using (LockerFactory.GetMNLocker(MNContainerTarget.Schema, MethodBase.GetCurrentMethod().Name))
            {
                // The link set is reconciled against the targets reachable through the container,
                // and a mismatch in count means some link rows point at deleted targets.
                var allTargets = me.GetMyContainedTargets();
                var allOldMNs = me.NavigateMN<MNContainerTarget>(TargetContainer.SchemaProperties.MyContainedTargets).ToList();
                var invalidMNsfound = new List<MNContainerTarget>();
                if (allTargets.Count() != allOldMNs.Count())
                {
                    Log.DALVIREN.DbgAssertFormat("{0}: MN mismatch - {1} referenced elements have {2} MN elements!",
                        me.DbgStringDisplay(), allTargets.Count(), allOldMNs.Count());

                    // Links whose far end no longer resolves are queued for deletion here, before
                    // the diff, so they are removed even when the requested list does not mention
                    // them.
                    invalidMNsfound = allOldMNs.Where(item => item.GetToNBase() == null).ToList();

                    var invalidMNsfoundIds = invalidMNsfound.Select(r => r.ToN_ID).ToList();

                    if (invalidMNsfound.Count > 0)
                    {
                        Log.DALVIREN.ErrorFormat("{0}: MN mismatch - deleting {1} empty MNContainerTarget instances for missing targets - IDs: {2}...",
                            me, invalidMNsfound.Count, IDList.ToSerializedIDs(invalidMNsfoundIds));
                    }
                }
                
                // Comparison is by entity ID, not by reference, so the same target loaded twice
                // still counts as one element.
                var elementsInBoth = allTargets.Intersect(validTargets, comapreById);
                var elementsInRealTO = validTargets.Except(elementsInBoth, comapreById);

                // Targets currently assigned but absent from the request; their links join the
                // orphaned ones in a single delete list.
                IEnumerable<TargetItem> remove = allTargets.Except(elementsInBoth, comapreById);

                invalidMNsfound.AddRange(allOldMNs.Where(mn => remove.Contains(mn.GetMyTarget(), comapreById)));
                // The remove count includes orphaned links, so it can exceed the number of targets
                // actually unassigned.
                int removeCount = invalidMNsfound.Count();
                int addCount = elementsInRealTO.Count();
                // Example: 5 assigned, 2 added, 1 removed should give 6 requested; orphans inflate
                // removeCount and can make this assertion fire without a real error.
                Log.DALVIREN.DbgAssertFormat(allTargets.Count() + addCount - removeCount == validTargets.Count(),
                    "{0}: Target count mismatch - {1} existing elements plus {2} added minus {3} removed should not get {4} new elements",
                    me.DbgStringDisplay(), allTargets.Count(), addCount, removeCount, validTargets.Count());

                // return if no change
                if (removeCount + addCount == 0)
                    return false;

                if (addCount > 0)
                    Log.DALVIREN.DebugFormat("{0}: Creating {1} new MNContainerTarget instances for targets [{2}]...",
                        me, addCount, IDList.ToSerializedIDs(elementsInRealTO, true));
                // create new MN Instances (for the elements that are in created list but not in all list)
                foreach (var targetItem in elementsInRealTO)
                {
                    // Each new link is created private and published only after both ends are set,
                    // so a half-built link is never published.
                    var mnContainerTarget = ctx.CreatePrivateEntity<MNContainerTarget>();
                    mnContainerTarget.SetMyTarget(targetItem);
                    mnContainerTarget.SetMyContainer(me);
                    mnContainerTarget.Publish(null, false);
                }

                if (removeCount > 0)
                    Log.DALVIREN.DebugFormat("{0}: Deleting {1} old MNContainerTarget instances for targets [{2}]...",
                        me, removeCount, IDList.ToSerializedIDs(remove, true));
                // remove Old MN Instances (the elements that are in all list but not in created list)
                // even if a MN is orphaned (its toN was deleted) the target is not anymore in new list
                foreach (var mn in invalidMNsfound)
                    ctx.SafeDeleteEntity(mn, false);
                
                // Logged at info level only when something changed; the unchanged case returned
                // early above.
                Log.DALVIREN.InfoFormat("{0} assigned {1} targets ({2} added, {3} removed, {4}).",
                    me.DbgStringDisplay(), validTargets.Count(), addCount, removeCount, mw.Elapsed);

                // Always true at this point, since the no-change case has already returned false.
                return removeCount + addCount > 0;
            }
        }
        
        public TargetO365 CreateTargetO365(RequestInfo req, string DisplayName, long OwnerID, string Comment, IEnumerable<string> TagNames)
        {
            // The owner check runs first so that no template entity is created for an owner the
            // caller may not use.
            var owner = _CreationOwnerCheck(req, OwnerID);

            var tgt = _GetEntityTemplate<TargetO365>(req.JobContext.MyJobCtx, "TargetO365", TargetItem.Schema);
            tgt.SetMyOwner(owner);
            _SetTargetValues(req, tgt, DisplayName, "", Comment, TagNames);
            // Values and tags are set on the unpublished template; Publish is the last step.
            tgt.Publish();
          return tgt;
        }

        public TargetCoded CreateTargetCoded(RequestInfo req, string DisplayName, long OwnerID, string Comment, IEnumerable<string> TagNames)
        {
            var owner = _CreationOwnerCheck(req, OwnerID);

            var tgt = _GetEntityTemplate<TargetCoded>(req.JobContext.MyJobCtx, "TargetCoded", TargetItem.Schema);
            tgt.SetMyOwner(owner);
            _SetTargetValues(req, tgt, DisplayName, "", Comment, TagNames);
            tgt.Publish();
            return tgt;
        }
        #endregion public System API

        #region public Action Tests API
        public JobControl TestTarget(RequestInfo req, TargetItem target, bool usePSCore)
        {
            // The test run is delegated to the runner, and the returned job control lets the
            // caller follow it.
            return _runner.RunTargetTestJob(req, target, usePSCore);
        }
        #endregion

        #endregion

        #region Internal Dehydrator
        /// <summary>Utility class to create API result objects containg Info instances without losing reference link</summary>
        static class Dehydrator
        {
            /// <summary>create an Info instance from an Entity Template (without knowing details about EntityType!)</summary>
            static EntityInfo _Dehydrate<EntityType>(EntityContext dstctx, EntityType entity, string sourceHint = "")
                where EntityType : BaseOwnedEntity, IIDListTags
            {
                // create the Info instance
                var infoInst = dstctx.CreatePublishedEntity<EntityInfo>();

                // bind reference to template
                infoInst.SourceHint = sourceHint;
                infoInst.SourceType = entity.VirtualSchema.ClassName;
                infoInst.SourceID = entity.ID;

                // copy all fields from template
                infoInst.Comment = entity.Comment;
                infoInst.Created = entity.Created;
                infoInst.DisplayName = entity.DisplayName;
                infoInst.LastChanged = entity.LastChanged;
                infoInst.MyOwner_ID = entity.MyOwner_ID;
                infoInst.RT_OwnerName = entity.RT_OwnerName;

                // This test comes after entity has already been dereferenced above, so it cannot
                // change the outcome; the public overloads filter out null before calling.
                if(entity != null)
                {
                    infoInst.IDLIST_Tags = entity.IDLIST_Tags;
                    infoInst.RT_LIST_TagNames = entity.RT_LIST_TagNames;
                }
                return infoInst;
            }

            /// <summary>create an Info instance from an Entity Template (without knowing details about EntityType)</summary>
            /// <param name="dstctx">the destination context in which the new entity will be created</param>
            /// <param name="entity">the source entity to derive an info instance from</param>
            /// <param name="sourceHint">optional hint for the source entity, displayed in some context</param>
            internal static EntityInfo Dehydrate<EntityType>(RequestInfo guard, EntityContext dstctx, EntityType entity, string sourceHint = "")
                where EntityType : BaseOwnedEntity, IIDListTags
            {
                if (entity == null)
                    return null;
                // A null guard means the caller is in the owning team, so visibility is not
                // checked; otherwise an invisible entity yields null instead of an Info.
                if(guard!=null && !guard.Roles.IsOwnerVisible(entity))
                    return null;

                // now create the new entity
                return _Dehydrate<EntityType>(dstctx, entity, sourceHint);
            }

            /// <summary>create a set of Info instances from an Entity Template (without knowing details about EntityType)</summary>
            /// <param name="dstctx">the destination context in which the new entity will be created</param>
            /// <param name="entities">an enumerable of Template entities</param>
            internal static IEnumerable<EntityInfo> Dehydrate<EntityType>(RequestInfo guard, EntityContext dstctx, IEnumerable<EntityType> entities, string sourceHint = "")
                where EntityType : BaseOwnedEntity, IIDListTags
            {
                // some important references
                var infoCol = new List<EntityInfo>();
                // Filtering happens before creation, so no Info entity is published for an entity
                // the caller cannot see.
                if(guard!= null)
                    entities = guard.Roles.FilterOwnerVisible(entities);

                foreach (var item in entities)
                {
                    var el = _Dehydrate(dstctx, item, sourceHint);
                    if (el != null)
                        infoCol.Add(el);
                }

                return infoCol;
            }

            /// <summary>create a set of Info instances from an Entity Template (without knowing details about EntityType)</summary>
            /// <param name="dstctx">the destination context in which the new entity will be created</param>
            /// <param name="elements">an enumerable of Template entities with their source hints</param>
            internal static IEnumerable<EntityInfo> Dehydrate<EntityType>(RequestInfo guard, EntityContext dstctx, IEnumerable<KeyValuePair<EntityType, string>> elements)
                where EntityType : BaseOwnedEntity, IIDListTags
            {
                // some important references
                var infoCol = new List<EntityInfo>();
                // Visible keys are collected once; duplicates in the input pairs still each
                // produce an Info with their own hint.
                var entities = elements.Select(el => el.Key).ToList(); ;
                if (guard != null)
                    entities = guard.Roles.FilterOwnerVisible(entities).Distinct().ToList();

                foreach (var item in elements)
                {
                    // This is a linear List.Contains per element, so the cost is quadratic in the
                    // number of pairs.
                    if(entities.Contains(item.Key))
                    {
                        var el = _Dehydrate(dstctx, item.Key, item.Value);
                        if (el != null)
                            infoCol.Add(el);
                    }
                }

                return infoCol;
            }

            internal static RequestInfo GetGuard(RequestInfo reqInfo, BaseOwnedEntity entity)
            {
                // Members of the owning team get a null guard, which turns off per-entity
                // visibility filtering in Dehydrate.
                return reqInfo.Roles.IsInOwningTeamOf(entity) ? null : reqInfo;
            }
        }
        #endregion
    }
}
