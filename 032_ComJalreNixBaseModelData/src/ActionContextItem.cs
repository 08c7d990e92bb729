/*
 * Models a stored action that runs a script reference, a script sequence or a proxied script,
 * using the BaseOwnedEntity schema framework. Plain properties keep their values in protected
 * _PROP fields and send every changed write through a static SchemaProperties descriptor.
 * Navigation properties store only a long ID or an ID-list string and resolve the related entity
 * through the inherited Navigate helpers. The type initializer creates the schema only partially;
 * it is completed, and the descriptors are assigned, when Schema is first read. Computed getters
 * work out the missing-script and error state from the proxy chain on every read. SetComputedProps
 * refreshes the cached RT_ strings from the referenced script, the profile proxies and the role
 * assignments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData
{
    /// <summary>
    /// An action that runs a script or script sequence, together with cached runtime
    /// information about its parameters, targets, credentials, profiles and tags.
    /// </summary>
    public class ActionContextItem : BaseOwnedEntity, IIDListTags
    {
        #region fields (static and class)
        /// <summary>
        /// Backing fields for the schema properties below. DebuggerBrowsable(Never) hides them from
        /// debugger variable windows, so only the public properties show there. No public setter
        /// assigns these fields itself; each one compares the new value against its field and
        /// passes a change to SchemaProperties.X.SetData.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.DateTime LastStartUTC_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string LocalizableDisplayName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string LocalizableComment_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string MarkdownDescription_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_IDLIST_ParamIDs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_LIST_TargetNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_TargetType_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_LIST_CredNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_ScriptName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_ScriptComment_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected long RT_ProfileID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_IDLIST_ProfileIDs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_IDLIST_ArgValues_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_IDLIST_ArgItems_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool RT_RequiresPSCore_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string IDLIST_Tags_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_LIST_TagNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool RT_Runnable_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int AvgRuntime_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int StartedCount_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int AutoRun_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_IDLIST_Targets_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_IDLIST_Delegates_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected System.DateTime RT_ScheduledNext_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string LIST_TabNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string IDLIST_Tabs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected TileColors TileColor_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string ActionIcon_PROP;
        /// <summary>
        /// Foreign-key IDs behind the single-link navigation properties. 0 stands for no related
        /// entity, because every Set... navigation method writes 0 when it is given null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected long MyScriptProxy_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected long RT_MyScript_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected long MyScriptSequence_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected long MyProfileScriptProxy_ID_PROP;
        /// <summary>
        /// Holds the profile proxy IDs as one string. GetZombieProfileScripts reads it as a list of
        /// longs separated by ','.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string IDLIST_MyMMProfileScriptProxies_PROP;
        #endregion fields (static and class)
        #region constructors and finalizers
        /// <summary>
        /// Every string field starts as "" rather than null and every number as 0, so a new item
        /// has no references and the setters' unchanged checks compare against empty strings.
        /// LastStartUTC and RT_ScheduledNext start at default(DateTime), which is
        /// DateTime.MinValue, and TileColor starts at TileColors.colChewbacca.
        /// </summary>
        public ActionContextItem()
            : base()
        {
            LastStartUTC_PROP = default(System.DateTime);
            LocalizableDisplayName_PROP = "";
            LocalizableComment_PROP = "";
            MarkdownDescription_PROP = "";
            RT_IDLIST_ParamIDs_PROP = "";
            RT_LIST_TargetNames_PROP = "";
            RT_TargetType_PROP = "";
            RT_LIST_CredNames_PROP = "";
            RT_ScriptName_PROP = "";
            RT_ScriptComment_PROP = "";
            RT_ProfileID_PROP = (long)0;
            RT_IDLIST_ProfileIDs_PROP = "";
            RT_IDLIST_ArgValues_PROP = "";
            RT_IDLIST_ArgItems_PROP = "";
            RT_RequiresPSCore_PROP = false;
            IDLIST_Tags_PROP = "";
            RT_LIST_TagNames_PROP = "";
            RT_Runnable_PROP = false;
            AvgRuntime_PROP = (int)0;
            StartedCount_PROP = (int)0;
            AutoRun_PROP = (int)0;
            RT_IDLIST_Targets_PROP = "";
            RT_IDLIST_Delegates_PROP = "";
            RT_ScheduledNext_PROP = default(System.DateTime);
            LIST_TabNames_PROP = "";
            IDLIST_Tabs_PROP = "";
            TileColor_PROP = TileColors.colChewbacca;
            ActionIcon_PROP = "";
            MyScriptProxy_ID_PROP = (long)0;
            RT_MyScript_ID_PROP = (long)0;
            MyScriptSequence_ID_PROP = (long)0;
            MyProfileScriptProxy_ID_PROP = (long)0;
            IDLIST_MyMMProfileScriptProxies_PROP = "";
        }
        #endregion constructors and finalizers
        #region schema
        #region entity properties

        #region properties

        /// <summary>
        /// "LastStartUTC" is the UTC time at which this ActionContextItem was last started
        /// </summary>
        public virtual System.DateTime LastStartUTC
        {
            // Every data property below has this shape: the getter returns the backing field, and
            // the setter returns early when the value is unchanged, so SchemaProperties.X.SetData
            // is reached only for a real change.
            get { return LastStartUTC_PROP; }
            set
            {
                if (this.LastStartUTC_PROP == value) return;
                // This descriptor is assigned only in the full pass of InitializeSchema, which
                // runs when Schema, VirtualSchema or StaticSchema is read.
                SchemaProperties.LastStartUTC.SetData(this, value);
            }
        }

        /// <summary>
        /// "LocalizableDisplayName" is the localizable display name of this action
        /// </summary>
        public virtual string LocalizableDisplayName
        {
            get { return LocalizableDisplayName_PROP; }
            set
            {
                // String == compares contents, so assigning an equal but separate string instance
                // is a no-op and never reaches SetData.
                if (this.LocalizableDisplayName_PROP == value) return;
                SchemaProperties.LocalizableDisplayName.SetData(this, value);
            }
        }

        /// <summary>
        /// "LocalizableComment" is the localizable comment of this action
        /// </summary>
        public virtual string LocalizableComment
        {
            get { return LocalizableComment_PROP; }
            set
            {
                if (this.LocalizableComment_PROP == value) return;
                SchemaProperties.LocalizableComment.SetData(this, value);
            }
        }

        /// <summary>
        /// "MarkdownDescription" is a Markdown formatted description of this action
        /// </summary>
        public virtual string MarkdownDescription
        {
            get { return MarkdownDescription_PROP; }
            set
            {
                if (this.MarkdownDescription_PROP == value) return;
                SchemaProperties.MarkdownDescription.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_IDLIST_ParamIDs" CACHE provides the IDs of the parameters of the script run by this action
        /// </summary>
        public virtual string RT_IDLIST_ParamIDs
        {
            get { return RT_IDLIST_ParamIDs_PROP; }
            set
            {
                // SetComputedProps clears and then rebuilds this cache from the script's
                // parameters, so any value assigned here lasts only until the next recompute.
                if (this.RT_IDLIST_ParamIDs_PROP == value) return;
                SchemaProperties.RT_IDLIST_ParamIDs.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_LIST_TargetNames" CACHE provides the Display Name of the current Target(s) at the time of publication
        /// </summary>
        public virtual string RT_LIST_TargetNames
        {
            get { return RT_LIST_TargetNames_PROP; }
            set
            {
                // SetComputedProps resets this cache to empty and does not refill it. The same
                // holds for RT_TargetType, RT_LIST_CredNames, RT_IDLIST_ArgValues,
                // RT_IDLIST_ArgItems and RT_IDLIST_Targets.
                if (this.RT_LIST_TargetNames_PROP == value) return;
                SchemaProperties.RT_LIST_TargetNames.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_TargetType" defines how the targets are to be interpreted
        /// </summary>
        public virtual string RT_TargetType
        {
            get { return RT_TargetType_PROP; }
            set
            {
                if (this.RT_TargetType_PROP == value) return;
                SchemaProperties.RT_TargetType.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_LIST_CredNames" CACHE provides the Display Name of the current Credentials at the time of publication
        /// </summary>
        public virtual string RT_LIST_CredNames
        {
            get { return RT_LIST_CredNames_PROP; }
            set
            {
                if (this.RT_LIST_CredNames_PROP == value) return;
                SchemaProperties.RT_LIST_CredNames.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_ScriptName" CACHE provides the Display Name of the Script at the time of publication.
        /// </summary>
        public virtual string RT_ScriptName
        {
            get { return RT_ScriptName_PROP; }
            set
            {
                if (this.RT_ScriptName_PROP == value) return;
                SchemaProperties.RT_ScriptName.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_ScriptComment" CACHE provides the script's comment at the time of publication
        /// </summary>
        public virtual string RT_ScriptComment
        {
            get { return RT_ScriptComment_PROP; }
            set
            {
                if (this.RT_ScriptComment_PROP == value) return;
                SchemaProperties.RT_ScriptComment.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_ProfileID" CACHE provides the ID of the profile of this action
        /// </summary>
        public virtual long RT_ProfileID
        {
            get { return RT_ProfileID_PROP; }
            set
            {
                // SetComputedProps neither clears nor recomputes this value, unlike the RT_ caches
                // around it.
                if (this.RT_ProfileID_PROP == value) return;
                SchemaProperties.RT_ProfileID.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_IDLIST_ProfileIDs" CACHE provides the IDs of the scripts of MyMMProfileScriptProxies
        /// </summary>
        public virtual string RT_IDLIST_ProfileIDs
        {
            get { return RT_IDLIST_ProfileIDs_PROP; }
            set
            {
                // SetComputedProps fills this with the IDs of the ScriptRef objects behind the
                // profile proxies. These are not the proxy IDs held in
                // IDLIST_MyMMProfileScriptProxies.
                if (this.RT_IDLIST_ProfileIDs_PROP == value) return;
                SchemaProperties.RT_IDLIST_ProfileIDs.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_IDLIST_ArgValues" CACHE provides the argument values matching the parameters of RT_IDLIST_ParamIDs
        /// </summary>
        public virtual string RT_IDLIST_ArgValues
        {
            get { return RT_IDLIST_ArgValues_PROP; }
            set
            {
                if (this.RT_IDLIST_ArgValues_PROP == value) return;
                SchemaProperties.RT_IDLIST_ArgValues.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_IDLIST_ArgItems" CACHE holds the parameters combined with their argument values
        /// </summary>
        public virtual string RT_IDLIST_ArgItems
        {
            get { return RT_IDLIST_ArgItems_PROP; }
            set
            {
                if (this.RT_IDLIST_ArgItems_PROP == value) return;
                SchemaProperties.RT_IDLIST_ArgItems.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_RequiresPSCore" CACHE tells if the base script or any profile script requires PowerShell Core
        /// </summary>
        public virtual bool RT_RequiresPSCore
        {
            get { return RT_RequiresPSCore_PROP; }
            set
            {
                // Recomputed in SetComputedProps as the OR of RequiresPSCore over the base
                // ScriptRef and every profile script that resolves. A script sequence adds nothing
                // to it.
                if (this.RT_RequiresPSCore_PROP == value) return;
                SchemaProperties.RT_RequiresPSCore.SetData(this, value);
            }
        }

        /// <summary>
        /// "IDLIST_Tags" is the list of IDs of the tags assigned to this action
        /// </summary>
        public virtual string IDLIST_Tags
        {
            get { return IDLIST_Tags_PROP; }
            set
            {
                // SetComputedProps rebuilds RT_LIST_TagNames by passing this object, which
                // implements IIDListTags, to ModelHelper.ToTagNames rather than passing this
                // string.
                if (this.IDLIST_Tags_PROP == value) return;
                SchemaProperties.IDLIST_Tags.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_LIST_TagNames" CACHE provides the Display Name of IDLIST_Tags at the time of publication
        /// </summary>
        public virtual string RT_LIST_TagNames
        {
            get { return RT_LIST_TagNames_PROP; }
            set
            {
                if (this.RT_LIST_TagNames_PROP == value) return;
                SchemaProperties.RT_LIST_TagNames.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_Runnable" CACHE indicates whether the referenced script is runnable
        /// </summary>
        public virtual bool RT_Runnable
        {
            get { return RT_Runnable_PROP; }
            set
            {
                if (this.RT_Runnable_PROP == value) return;
                SchemaProperties.RT_Runnable.SetData(this, value);
            }
        }

        /// <summary>
        /// "AvgRuntime" provides the average runtime of the jobs based on this ActionContextItem
        /// </summary>
        public virtual int AvgRuntime
        {
            get { return AvgRuntime_PROP; }
            set
            {
                if (this.AvgRuntime_PROP == value) return;
                SchemaProperties.AvgRuntime.SetData(this, value);
            }
        }

        /// <summary>
        /// "StartedCount" provides the number of times this ActionContextItem was started
        /// </summary>
        public virtual int StartedCount
        {
            get { return StartedCount_PROP; }
            set
            {
                if (this.StartedCount_PROP == value) return;
                SchemaProperties.StartedCount.SetData(this, value);
            }
        }

        /// <summary>
        /// "AutoRun" stores the ActionAutoRunFlags for automatic execution
        /// </summary>
        public virtual int AutoRun
        {
            get { return AutoRun_PROP; }
            set
            {
                // Holds ActionAutoRunFlags bits as an int. AddAutoRunFlag and RemoveAutoRunFlag
                // change AutoRun_PROP directly, so they never go through this setter or its
                // SetData call.
                if (this.AutoRun_PROP == value) return;
                SchemaProperties.AutoRun.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_IDLIST_Targets" caches the IDs of the Targets
        /// </summary>
        public virtual string RT_IDLIST_Targets
        {
            get { return RT_IDLIST_Targets_PROP; }
            set
            {
                if (this.RT_IDLIST_Targets_PROP == value) return;
                SchemaProperties.RT_IDLIST_Targets.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_IDLIST_Delegates" caches the IDs of the role assignments of MNRoleActions
        /// </summary>
        public virtual string RT_IDLIST_Delegates
        {
            get { return RT_IDLIST_Delegates_PROP; }
            set
            {
                // Recomputed in SetComputedProps from the IDs of the role assignments that
                // GetMNRoleActions returns.
                if (this.RT_IDLIST_Delegates_PROP == value) return;
                SchemaProperties.RT_IDLIST_Delegates.SetData(this, value);
            }
        }

        /// <summary>
        /// "RT_ScheduledNext" caches the time of the next scheduled run
        /// </summary>
        public virtual System.DateTime RT_ScheduledNext
        {
            get { return RT_ScheduledNext_PROP; }
            set
            {
                if (this.RT_ScheduledNext_PROP == value) return;
                SchemaProperties.RT_ScheduledNext.SetData(this, value);
            }
        }

        /// <summary>
        /// "LIST_TabNames" CACHE provides the Display Name of IDLIST_Tabs at the time of publication
        /// </summary>
        public virtual string LIST_TabNames
        {
            get { return LIST_TabNames_PROP; }
            set
            {
                // Although it has no RT_ prefix, SetComputedProps rebuilds this from IDLIST_Tabs
                // whenever the item is not a zombie.
                if (this.LIST_TabNames_PROP == value) return;
                SchemaProperties.LIST_TabNames.SetData(this, value);
            }
        }

        /// <summary>
        /// "IDLIST_Tabs" is the list of IDs of the tabs this action is assigned to
        /// </summary>
        public virtual string IDLIST_Tabs
        {
            get { return IDLIST_Tabs_PROP; }
            set
            {
                if (this.IDLIST_Tabs_PROP == value) return;
                SchemaProperties.IDLIST_Tabs.SetData(this, value);
            }
        }

        /// <summary>
        /// "TileColor" is the color of the tile of this action, from the TileColors enum
        /// </summary>
        public virtual TileColors TileColor
        {
            get { return TileColor_PROP; }
            set
            {
                // The schema registers TileColor with typeof(int), while this property and its
                // field use the TileColors enum.
                if (this.TileColor_PROP == value) return;
                SchemaProperties.TileColor.SetData(this, value);
            }
        }

        /// <summary>
        /// "ActionIcon" is the icon of the tile of this action
        /// </summary>
        public virtual string ActionIcon
        {
            get { return ActionIcon_PROP; }
            set
            {
                if (this.ActionIcon_PROP == value) return;
                SchemaProperties.ActionIcon.SetData(this, value);
            }
        }

        #endregion properties

        #region navigation and collection properties

        /// <summary>
        /// The getter resolves the ScriptProxy from MyScriptProxy_ID_PROP through Navigate1 and the
        /// filter hook. The setter stores only the proxy's ID, and assigning null stores 0.
        /// </summary>
        public virtual ScriptProxy MyScriptProxy
        {
            get { return GetMyScriptProxy(); }
            set { SetMyScriptProxy(value); }
        }

        public virtual ScriptProxy GetMyScriptProxy()
        {
            // Navigate1 is given the target type's schema and the navigation descriptor that
            // InitializeSchema registered against the field name MyScriptProxy_ID_PROP.
            ScriptProxy results = Navigate1<ScriptProxy>(ScriptProxy.Schema, SchemaProperties.MyScriptProxy);
            results = FilterGetMyScriptProxy(results);
            return results;
        }

        /// <summary>
        /// Identity hook that returns its argument unchanged. A subclass can override it to replace
        /// or drop the navigated result before callers see it; every Filter... method in this class
        /// works the same way.
        /// </summary>
        protected virtual ScriptProxy FilterGetMyScriptProxy(ScriptProxy result)
        {
            return result;
        }

        public virtual void SetMyScriptProxy(ScriptProxy value)
        {
            // Writing through the ID property rather than the field keeps its unchanged check and
            // its routing through SetData.
            MyScriptProxy_ID = (value == null ? 0 : value.ID);
        }

        public virtual long MyScriptProxy_ID
        {
            get { return MyScriptProxy_ID_PROP; }
            set
            {
                if (this.MyScriptProxy_ID_PROP == value) return;
                // The change goes through the navigation descriptor itself; no separate data
                // descriptor exists for this ID.
                SchemaProperties.MyScriptProxy.SetData(this, value);
            }
        }

        /// <summary>
        /// Read-only many-to-many view. This class has no setter and no ID string for it; each read
        /// resolves the link anew through NavigateN over the MNRoleActions descriptor.
        /// </summary>
        public virtual IEnumerable<RoleAssignment> MNRoleActions
        {
            get { return GetMNRoleActions(); }
        }

        public virtual IEnumerable<RoleAssignment> GetMNRoleActions()
        {
            IEnumerable<RoleAssignment> results = NavigateN<RoleAssignment>(RoleAssignment.Schema, SchemaProperties.MNRoleActions);
            results = FilterGetMNRoleActions(results);
            return results;
        }

        protected virtual IEnumerable<RoleAssignment> FilterGetMNRoleActions(IEnumerable<RoleAssignment> result)
        {
            return result;
        }

        /// <summary>
        /// "RT_MyScript" is the ScriptItem that is run by this ActionContextItem
        /// </summary>
        public virtual ScriptItem RT_MyScript
        {
            // SetComputedProps and RT_ScriptHasParamSets test the resolved ScriptItem with as and
            // is, treating a ScriptRef and a ScriptSequence differently.
            get { return GetRT_MyScript(); }
            set { SetRT_MyScript(value); }
        }

        public virtual ScriptItem GetRT_MyScript()
        {
            ScriptItem results = Navigate1<ScriptItem>(ScriptItem.Schema, SchemaProperties.RT_MyScript);
            results = FilterGetRT_MyScript(results);
            return results;
        }

        protected virtual ScriptItem FilterGetRT_MyScript(ScriptItem result)
        {
            return result;
        }

        public virtual void SetRT_MyScript(ScriptItem value)
        {
            // As with the other single links, null is stored as ID 0.
            RT_MyScript_ID = (value == null ? 0 : value.ID);
        }

        public virtual long RT_MyScript_ID
        {
            get { return RT_MyScript_ID_PROP; }
            set
            {
                if (this.RT_MyScript_ID_PROP == value) return;
                SchemaProperties.RT_MyScript.SetData(this, value);
            }
        }

        /// <summary>
        /// The ScriptSequence run by this ActionContextItem
        /// </summary>
        public virtual ScriptSequence MyScriptSequence
        {
            get { return GetMyScriptSequence(); }
            set { SetMyScriptSequence(value); }
        }

        public virtual ScriptSequence GetMyScriptSequence()
        {
            // A non-null result here makes RT_ScriptMissing return false without looking at
            // MyScriptProxy at all.
            ScriptSequence results = Navigate1<ScriptSequence>(ScriptSequence.Schema, SchemaProperties.MyScriptSequence);
            results = FilterGetMyScriptSequence(results);
            return results;
        }

        protected virtual ScriptSequence FilterGetMyScriptSequence(ScriptSequence result)
        {
            return result;
        }

        public virtual void SetMyScriptSequence(ScriptSequence value)
        {
            MyScriptSequence_ID = (value == null ? 0 : value.ID);
        }

        public virtual long MyScriptSequence_ID
        {
            get { return MyScriptSequence_ID_PROP; }
            set
            {
                if (this.MyScriptSequence_ID_PROP == value) return;
                SchemaProperties.MyScriptSequence.SetData(this, value);
            }
        }

        /// <summary>
        /// "MyProfileScriptProxy" is the profile script of this ActionContextItem
        /// </summary>
        public virtual ScriptProxy MyProfileScriptProxy
        {
            get { return GetMyProfileScriptProxy(); }
            set { SetMyProfileScriptProxy(value); }
        }

        public virtual ScriptProxy GetMyProfileScriptProxy()
        {
            ScriptProxy results = Navigate1<ScriptProxy>(ScriptProxy.Schema, SchemaProperties.MyProfileScriptProxy);
            results = FilterGetMyProfileScriptProxy(results);
            return results;
        }

        protected virtual ScriptProxy FilterGetMyProfileScriptProxy(ScriptProxy result)
        {
            return result;
        }

        public virtual void SetMyProfileScriptProxy(ScriptProxy value)
        {
            MyProfileScriptProxy_ID = (value == null ? 0 : value.ID);
        }

        public virtual long MyProfileScriptProxy_ID
        {
            get { return MyProfileScriptProxy_ID_PROP; }
            set
            {
                if (this.MyProfileScriptProxy_ID_PROP == value) return;
                SchemaProperties.MyProfileScriptProxy.SetData(this, value);
            }
        }

        /// <summary>
        /// The profile scripts that belong to this ActionContextItem in addition to the base script
        /// </summary>
        public virtual IEnumerable<ScriptProxy> MyMMProfileScriptProxies
        {
            get { return GetMyMMProfileScriptProxies(); }
        }

        public virtual IEnumerable<ScriptProxy> GetMyMMProfileScriptProxies()
        {
            // Resolves the IDs stored in IDLIST_MyMMProfileScriptProxies_PROP through the list
            // descriptor. SetComputedProps enumerates this result to collect the profile scripts.
            IEnumerable<ScriptProxy> results = NavigateMM<ScriptProxy>(SchemaProperties.MyMMProfileScriptProxies, false);
            results = FilterGetMyMMProfileScriptProxies(results);
            return results;
        }

        protected virtual IEnumerable<ScriptProxy> FilterGetMyMMProfileScriptProxies(IEnumerable<ScriptProxy> result)
        {
            return result;
        }

        public virtual void SetMyMMProfileScriptProxies(IEnumerable<ScriptProxy> value)
        {
            // Takes entities and writes them through SetNavEntities.
            // IDLIST_MyMMProfileScriptProxies instead takes the serialized ID string, and both use
            // the same descriptor.
            SchemaProperties.MyMMProfileScriptProxies.SetNavEntities(this, value);
        }

        /// <summary>
        /// Comma-separated list of ScriptProxy IDs, in the form GetZombieProfileScripts parses with
        /// ','.
        /// </summary>
        public virtual string IDLIST_MyMMProfileScriptProxies
        {
            get { return IDLIST_MyMMProfileScriptProxies_PROP; }
            set
            {
                if (this.IDLIST_MyMMProfileScriptProxies_PROP == value) return;
                SchemaProperties.MyMMProfileScriptProxies.SetData(this, value);
            }
        }

        #endregion navigation and collection properties



        #endregion entity properties
        #region static
        /// <summary>
        /// Setup happens in two stages. With partial true, as the static constructor calls it, it
        /// only creates RawSchema if none exists. With partial false, as the Schema getter calls
        /// it, it also finishes the schema while RawSchema.Partial is true and registers every data
        /// and navigation descriptor into SchemaProperties.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(ActionContextItem), null, @"actioncontextitem", @"ActionContextItem");
            }

            if (!partial && RawSchema.Partial) {
                // FinishSchema receives BaseOwnedEntity.Schema, so reading it first completes the
                // base schema. The properties are then added to the schema that FinishSchema
                // returns.
                EntitySchema schema = RawSchema.FinishSchema(BaseOwnedEntity.Schema);
                SchemaProperties.LastStartUTC = schema.AddDataProperty(typeof(System.DateTime), "LastStartUTC");
                SchemaProperties.LocalizableDisplayName = schema.AddDataProperty(typeof(string), "LocalizableDisplayName");
                SchemaProperties.LocalizableComment = schema.AddDataProperty(typeof(string), "LocalizableComment");
                SchemaProperties.MarkdownDescription = schema.AddDataProperty(typeof(string), "MarkdownDescription");
                SchemaProperties.RT_IDLIST_ParamIDs = schema.AddDataProperty(typeof(string), "RT_IDLIST_ParamIDs");
                SchemaProperties.RT_LIST_TargetNames = schema.AddDataProperty(typeof(string), "RT_LIST_TargetNames");
                SchemaProperties.RT_TargetType = schema.AddDataProperty(typeof(string), "RT_TargetType");
                SchemaProperties.RT_LIST_CredNames = schema.AddDataProperty(typeof(string), "RT_LIST_CredNames");
                SchemaProperties.RT_ScriptName = schema.AddDataProperty(typeof(string), "RT_ScriptName");
                SchemaProperties.RT_ScriptComment = schema.AddDataProperty(typeof(string), "RT_ScriptComment");
                // Computed properties are registered like data properties but tagged VIRTUAL,
                // RUNTIME and COMPUTED. In C# they have no backing field: their getters compute
                // the value on every read, and their setters only log a debug assertion.
                SchemaProperties.RT_ScriptHasParamSets = schema.AddDataProperty(typeof(bool), "RT_ScriptHasParamSets");
                SchemaProperties.RT_ScriptHasParamSets.SetTag(DYNTAGS.VIRTUAL, true);
                SchemaProperties.RT_ScriptHasParamSets.SetTag(DYNTAGS.RUNTIME, true);
                SchemaProperties.RT_ScriptHasParamSets.SetTag(DYNTAGS.COMPUTED, true);
                SchemaProperties.RT_ProfileID = schema.AddDataProperty(typeof(long), "RT_ProfileID");
                SchemaProperties.RT_IDLIST_ProfileIDs = schema.AddDataProperty(typeof(string), "RT_IDLIST_ProfileIDs");
                SchemaProperties.RT_IDLIST_ArgValues = schema.AddDataProperty(typeof(string), "RT_IDLIST_ArgValues");
                SchemaProperties.RT_IDLIST_ArgItems = schema.AddDataProperty(typeof(string), "RT_IDLIST_ArgItems");
                SchemaProperties.RT_ScriptMissing = schema.AddDataProperty(typeof(bool), "RT_ScriptMissing");
                SchemaProperties.RT_ScriptMissing.SetTag(DYNTAGS.VIRTUAL, true);
                SchemaProperties.RT_ScriptMissing.SetTag(DYNTAGS.RUNTIME, true);
                SchemaProperties.RT_ScriptMissing.SetTag(DYNTAGS.COMPUTED, true);
                SchemaProperties.RT_RequiresPSCore = schema.AddDataProperty(typeof(bool), "RT_RequiresPSCore");
                SchemaProperties.IDLIST_Tags = schema.AddDataProperty(typeof(string), "IDLIST_Tags");
                SchemaProperties.RT_LIST_TagNames = schema.AddDataProperty(typeof(string), "RT_LIST_TagNames");
                SchemaProperties.RT_Runnable = schema.AddDataProperty(typeof(bool), "RT_Runnable");
                SchemaProperties.AvgRuntime = schema.AddDataProperty(typeof(int), "AvgRuntime");
                SchemaProperties.StartedCount = schema.AddDataProperty(typeof(int), "StartedCount");
                SchemaProperties.AutoRun = schema.AddDataProperty(typeof(int), "AutoRun");
                SchemaProperties.RT_IDLIST_Targets = schema.AddDataProperty(typeof(string), "RT_IDLIST_Targets");
                SchemaProperties.RT_IDLIST_Delegates = schema.AddDataProperty(typeof(string), "RT_IDLIST_Delegates");
                SchemaProperties.RT_ScheduledNext = schema.AddDataProperty(typeof(System.DateTime), "RT_ScheduledNext");
                SchemaProperties.RT_RefMissing = schema.AddDataProperty(typeof(bool), "RT_RefMissing");
                SchemaProperties.RT_RefMissing.SetTag(DYNTAGS.VIRTUAL, true);
                SchemaProperties.RT_RefMissing.SetTag(DYNTAGS.RUNTIME, true);
                SchemaProperties.RT_RefMissing.SetTag(DYNTAGS.COMPUTED, true);
                SchemaProperties.RT_RefErrorMsg = schema.AddDataProperty(typeof(string), "RT_RefErrorMsg");
                SchemaProperties.RT_RefErrorMsg.SetTag(DYNTAGS.VIRTUAL, true);
                SchemaProperties.RT_RefErrorMsg.SetTag(DYNTAGS.RUNTIME, true);
                SchemaProperties.RT_RefErrorMsg.SetTag(DYNTAGS.COMPUTED, true);
                SchemaProperties.RT_RefLastFound = schema.AddDataProperty(typeof(System.DateTime), "RT_RefLastFound");
                SchemaProperties.RT_RefLastFound.SetTag(DYNTAGS.VIRTUAL, true);
                SchemaProperties.RT_RefLastFound.SetTag(DYNTAGS.RUNTIME, true);
                SchemaProperties.RT_RefLastFound.SetTag(DYNTAGS.COMPUTED, true);
                SchemaProperties.LIST_TabNames = schema.AddDataProperty(typeof(string), "LIST_TabNames");
                SchemaProperties.IDLIST_Tabs = schema.AddDataProperty(typeof(string), "IDLIST_Tabs");
                // Registered as int, although the C# property is typed TileColors.
                SchemaProperties.TileColor = schema.AddDataProperty(typeof(int), "TileColor");
                SchemaProperties.ActionIcon = schema.AddDataProperty(typeof(string), "ActionIcon");
                // Each single-link navigation names its backing ID field by string. Renaming one
                // of the _PROP ID fields therefore means changing the matching string here as
                // well.
                SchemaProperties.MyScriptProxy = schema.AddNavLProperty("MyScriptProxy", ScriptProxy.RawSchema, "MyScriptProxy_ID_PROP");
                // Registered as a many-to-many link to RoleAssignment, with
                // MNRoleActionRestriction.RawSchema as the extra schema argument.
                SchemaProperties.MNRoleActions = schema.AddNavMNProperty("MNRoleActions", RoleAssignment.RawSchema, MNRoleActionRestriction.RawSchema, false);
                SchemaProperties.RT_MyScript = schema.AddNavLProperty("RT_MyScript", ScriptItem.RawSchema, "RT_MyScript_ID_PROP");
                SchemaProperties.MyScriptSequence = schema.AddNavLProperty("MyScriptSequence", ScriptSequence.RawSchema, "MyScriptSequence_ID_PROP");
                SchemaProperties.MyProfileScriptProxy = schema.AddNavLProperty("MyProfileScriptProxy", ScriptProxy.RawSchema, "MyProfileScriptProxy_ID_PROP");
                // The list navigation keeps its IDs in IDLIST_MyMMProfileScriptProxies_PROP. The
                // IDLIST tag set next names ScriptProxy as the listed type.
                SchemaProperties.MyMMProfileScriptProxies = schema.AddNavLMProperty("MyMMProfileScriptProxies", ScriptProxy.RawSchema, "IDLIST_MyMMProfileScriptProxies_PROP");
                SchemaProperties.MyMMProfileScriptProxies.SetTag(DYNTAGS.IDLIST, @"ScriptProxy");
            }
        }

        /// <summary>
        /// Runs only the partial pass. The descriptors in SchemaProperties therefore stay null
        /// until Schema is first read.
        /// </summary>
        static ActionContextItem()
        {
            InitializeSchema();
        }

        /// <summary>
        /// Assigned only inside InitializeSchema. The navigation registrations of this class read
        /// other types' RawSchema in the same way.
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }
        /// <summary>
        /// Every read calls InitializeSchema(false), so this getter is what completes the schema
        /// and fills in SchemaProperties.
        /// </summary>
        public static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }
        /// <summary>
        /// Gives instance access to the same finished schema, and reading it also triggers the full
        /// InitializeSchema pass.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get { return Schema; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema
        {
            get { return Schema; }
        }

        /// <summary>
        /// Static descriptors used by the property setters and the navigation helpers. The class
        /// derives from BaseOwnedEntity.SchemaProperties, so the base descriptors can be reached
        /// through the same class name.
        /// </summary>
        public class SchemaProperties : BaseOwnedEntity.SchemaProperties
        {
            public static SchemaDataProperty LastStartUTC;
            public static SchemaDataProperty LocalizableDisplayName;
            public static SchemaDataProperty LocalizableComment;
            public static SchemaDataProperty MarkdownDescription;
            public static SchemaDataProperty RT_IDLIST_ParamIDs;
            public static SchemaDataProperty RT_LIST_TargetNames;
            public static SchemaDataProperty RT_TargetType;
            public static SchemaDataProperty RT_LIST_CredNames;
            public static SchemaDataProperty RT_ScriptName;
            public static SchemaDataProperty RT_ScriptComment;
            /// <summary>
            /// This descriptor, RT_ScriptMissing and the three RT_Ref... descriptors belong to
            /// computed properties that have no backing field.
            /// </summary>
            public static SchemaDataProperty RT_ScriptHasParamSets;
            public static SchemaDataProperty RT_ProfileID;
            public static SchemaDataProperty RT_IDLIST_ProfileIDs;
            public static SchemaDataProperty RT_IDLIST_ArgValues;
            public static SchemaDataProperty RT_IDLIST_ArgItems;
            public static SchemaDataProperty RT_ScriptMissing;
            public static SchemaDataProperty RT_RequiresPSCore;
            public static SchemaDataProperty IDLIST_Tags;
            public static SchemaDataProperty RT_LIST_TagNames;
            public static SchemaDataProperty RT_Runnable;
            public static SchemaDataProperty AvgRuntime;
            public static SchemaDataProperty StartedCount;
            public static SchemaDataProperty AutoRun;
            public static SchemaDataProperty RT_IDLIST_Targets;
            public static SchemaDataProperty RT_IDLIST_Delegates;
            public static SchemaDataProperty RT_ScheduledNext;
            public static SchemaDataProperty RT_RefMissing;
            public static SchemaDataProperty RT_RefErrorMsg;
            public static SchemaDataProperty RT_RefLastFound;
            public static SchemaDataProperty LIST_TabNames;
            public static SchemaDataProperty IDLIST_Tabs;
            public static SchemaDataProperty TileColor;
            public static SchemaDataProperty ActionIcon;
            public static SchemaNavLProperty MyScriptProxy;
            public static SchemaNavMNProperty MNRoleActions;
            public static SchemaNavLProperty RT_MyScript;
            public static SchemaNavLProperty MyScriptSequence;
            public static SchemaNavLProperty MyProfileScriptProxy;
            public static SchemaNavLMProperty MyMMProfileScriptProxies;
        }
        #endregion static
        #endregion schema
        #region methods (public and private)
        #region custom
        /* Direct property accesses */
        public ScriptRef GetZombieScript(EntityContext ctx)
        {
            // Uses the stored proxy ID directly instead of resolving MyScriptProxy, so it passes 0
            // when no proxy is set. What GetFromProxy returns for that ID is decided inside it.
            return ScriptRef.GetFromProxy(ctx, this.MyScriptProxy_ID);
        }

        /// <summary>
        /// Splits IDLIST_MyMMProfileScriptProxies on ',' and resolves each ID through
        /// ScriptRef.GetFromProxy, leaving out IDs that come back null. An empty list gives an
        /// empty result. For "3,7" where only 7 resolves, the result holds one ScriptRef.
        /// </summary>
        public IEnumerable<ScriptRef> GetZombieProfileScripts(EntityContext ctx)
        {
            List<ScriptRef> results = new List<ScriptRef>();
            foreach (long id in IDList.ToIDs(this.IDLIST_MyMMProfileScriptProxies, ','))
            {
                ScriptRef child = ScriptRef.GetFromProxy(ctx, id);
                if (child != null) results.Add(child);
            }
            return results;
        }

        #endregion custom

        #region computed properties

        /// <summary>
        /// The checks run in a fixed order. A zombie item counts as missing. An assigned script
        /// sequence counts as present with no further checks. Otherwise the proxy must exist and
        /// must not report RT_RefMissing.
        /// </summary>
        public virtual bool RT_ScriptMissing
        {
            get
            {

                // easy opt if ActionContextItem itself is missing
                if (this.IsZombie()) return true;

                // easy opt if a script sequence is assigned
                if (this.MyScriptSequence != null) return false;

                // test the script referred to by MyScriptProxy_ID

                ScriptProxy script = this.MyScriptProxy;
                // For example, with no sequence and a proxy whose RT_RefMissing is false, this
                // returns false. If MyScriptProxy_ID is 0, the proxy is null and this returns
                // true.
                return (script == null || script.RT_RefMissing);
            }
            set
            {
                // The setter discards the value and only logs a debug assertion through
                // Log.DALVIREN.
                Log.DALVIREN.DbgAssertFormat("Don't set ActionContextItem.RT_ScriptMissing of {0} - read-only COMPUTED property!", ToStringD());
            }
        }

        /// <summary>
        /// Stricter than RT_ScriptMissing: it also needs a proxy with a resolved ScriptRef whose
        /// RT_HasError is false. With a script sequence and no proxy, RT_ScriptMissing is false,
        /// yet this returns true because the proxy is null.
        /// </summary>
        public virtual bool RT_RefMissing
        {
            get
            {
                if (this.RT_ScriptMissing) return true;

                ScriptProxy proxy = MyScriptProxy;
                if (proxy == null) return true;

                ScriptRef script = proxy.MyScript;

                // A null ScriptRef counts as missing. A resolved one passes on its own error
                // state.
                return (script == null ? true : script.RT_HasError);
            }
            set
            {
                Log.DALVIREN.DbgAssertFormat("Don't set ActionContextItem.RT_RefMissing of {0} - read-only COMPUTED property!", ToStringD());
            }
        }

        /// <summary>
        /// Returns "" unless a proxy, its ScriptRef and an error on that script are all present. An
        /// empty string therefore also covers a missing proxy or a missing script.
        /// </summary>
        public virtual string RT_RefErrorMsg
        {
            get
            {
                ScriptProxy proxy = MyScriptProxy;
                if (proxy == null) return "";

                ScriptRef script = proxy.MyScript;
                if (script == null) return "";

                if (!script.RT_HasError) return "";

                return script.RT_ErrorMsg;
            }
            set
            {
                Log.DALVIREN.DbgAssertFormat("Don't set ActionContextItem.RT_RefErrorMsg of {0} - read-only COMPUTED property!", ToStringD());
            }
        }

        /// <summary>
        /// Returns the current UTC time when there is no proxy or when the proxy's reference is not
        /// missing. Only while the proxy reports RT_RefMissing does it return the proxy's
        /// LastMatched. The value is read fresh on every call.
        /// </summary>
        public virtual System.DateTime RT_RefLastFound
        {
            get
            {
                ScriptProxy proxy = MyScriptProxy;
                if (proxy == null) return System.DateTime.UtcNow;

                if (!proxy.RT_RefMissing) return System.DateTime.UtcNow;

                return proxy.LastMatched;
            }
            set
            {
                Log.DALVIREN.DbgAssertFormat("Don't set ActionContextItem.RT_RefLastFound of {0} - read-only COMPUTED property!", ToStringD());
            }
        }

        /// <summary>
        /// Returns false when the reference is missing or when RT_MyScript is not a ScriptRef, for
        /// example null or a ScriptSequence. Otherwise it returns true when the script's
        /// LIST_ParameterSets is non-empty.
        /// </summary>
        public virtual bool RT_ScriptHasParamSets
        {
            get
            {
                if (this.RT_RefMissing) return false;
                if (!(GetRT_MyScript() is ScriptRef script)) return false;
                return !string.IsNullOrEmpty(script.LIST_ParameterSets);
            }
            set
            {
                Log.DALVIREN.DbgAssertFormat("Don't set ActionContextItem.RT_ScriptHasParamSets of {0} - read-only COMPUTED property!", ToStringD());
            }
        }
        #endregion computed properties

        /// <summary>
        /// Recomputes the cached runtime properties, e.g. after a referenced script was deleted
        /// </summary>
        public override void SetComputedProps()
        {
            // Runs the base class's recompute first, then clears the runtime caches of this class
            // before rebuilding them from the current references.
            base.SetComputedProps();

            // Reset the runtime caches
            this.RT_IDLIST_ParamIDs = string.Empty;
            // This cache and the five that follow it are cleared here and never refilled below, so
            // after this call they stay empty until other code sets them.
            this.RT_IDLIST_Targets = string.Empty;
            this.RT_LIST_TargetNames = string.Empty;
            this.RT_TargetType = string.Empty;

            this.RT_IDLIST_ArgValues = string.Empty;
            this.RT_IDLIST_ArgItems = string.Empty;
            this.RT_LIST_CredNames = string.Empty;

            // For a zombie item only the clearing above takes effect. The else branch logs a debug
            // assertion and returns.
            if (!this.IsZombie())
            {
                // RT_OwnerName is inherited, and the tag and tab name caches are looked up in the
                // entity context returned by GetContext().
                this.RT_OwnerName = ModelHelper.GetOwnerName(this, null);
                this.RT_LIST_TagNames = ModelHelper.ToTagNames(this, GetContext());

                this.LIST_TabNames = ModelHelper.ToTagNames(this.IDLIST_Tabs, GetContext());

                // The as casts choose one of three branches: a ScriptRef, a ScriptSequence, or
                // neither. Neither means null or another ScriptItem subtype, and that case falls
                // back to the proxy's display name.
                ScriptItem script = GetRT_MyScript();
                ScriptRef scriptRef = script as ScriptRef;
                ScriptSequence scriptSeq = script as ScriptSequence;

                // Starts false and is OR-ed with the ScriptRef and with each profile script, so a
                // single script that needs PowerShell Core sets the cache to true.
                bool oRequiresPSCore = false;
                if (scriptRef != null)
                {
                    RT_ScriptName = scriptRef.FQScriptName;
                    RT_ScriptComment = scriptRef.Comment;
                    oRequiresPSCore |= scriptRef.RequiresPSCore;
                    IEnumerable<ScriptParameter> paramDefs = scriptRef.GetMyScriptParameters();

                    // If the RT_IDLIST_ParamIDs descriptor carries the ORDERED or NOVALIDATE tag,
                    // ToSerializedIDs gets false as its second argument; otherwise it gets true.
                    // Both tags are read with false as the default.
                    bool ordered =
                        SchemaProperties.RT_IDLIST_ParamIDs.GetTag(DYNTAGS.ORDERED, false) ||
                        SchemaProperties.RT_IDLIST_ParamIDs.GetTag(DYNTAGS.NOVALIDATE, false);

                    RT_IDLIST_ParamIDs = IDList.ToSerializedIDs(paramDefs, !ordered);
                }
                else if (scriptSeq != null)
                {
                    RT_ScriptName = scriptSeq.DisplayName;
                    RT_ScriptComment = scriptSeq.Comment;
                    // Copies the sequence's own cached parameter list as it is. RequiresPSCore is
                    // not taken from the sequence.
                    RT_IDLIST_ParamIDs = scriptSeq.RT_IDLIST_ParamIDs;
                }
                else
                {
                    ScriptProxy proxy = GetMyScriptProxy();
                    if (proxy != null)
                    {
                        RT_ScriptName = proxy.DisplayName;

                        // In this fallback a present proxy is expected to report its reference
                        // missing. Otherwise the debug assertion flags that RT_MyScript did not
                        // resolve.
                        Log.DALVIREN.DbgAssertFormat(proxy.RT_RefMissing, "RT_MyScript does not properly work in {0}", ToStringD());
                    }
                    else RT_ScriptName = string.Empty;

                    RT_ScriptComment = string.Empty;
                    RT_IDLIST_ParamIDs = string.Empty;
                }

                // Collects the IDs of the ScriptRefs behind the profile proxies, skipping any
                // proxy whose MyScript is null. The IDs keep the order in which
                // MyMMProfileScriptProxies returns the proxies.
                List<long> profileIds = new List<long>();
                foreach (ScriptProxy profile in this.MyMMProfileScriptProxies)
                {
                    ScriptRef scriptChild = profile.MyScript;
                    if (scriptChild != null)
                    {
                        oRequiresPSCore |= scriptChild.RequiresPSCore;
                        profileIds.Add(scriptChild.ID);
                    }
                }
                // Serialized with false as the second argument, whereas the role assignment IDs
                // below pass true.
                RT_IDLIST_ProfileIDs = IDList.ToSerializedIDs(profileIds, false);

                RT_RequiresPSCore = oRequiresPSCore;

                IEnumerable<RoleAssignment> owners = GetMNRoleActions();
                // Rebuilt on every recompute from the role assignments linked through
                // MNRoleActions.
                RT_IDLIST_Delegates = IDList.ToSerializedIDs(owners, true);
            }
            else
            {
                Log.DALVIREN.DbgAssertFormat("Zombie {0} in SetComputedProps", this);
                return;
            }
        }

        /// <summary>
        /// True if this ActionContextItem has the given AutoRun flag
        /// </summary>
        /// <param name="flag"></param>
        /// <returns></returns>
        public bool HasAutoRunFlag(ActionAutoRunFlags flag)
        {
            // Casts the stored int to the flags enum and tests it with Enum.HasFlag, which is true
            // only when every bit of flag is set. For example, AutoRun 0b0101 with a flag of
            // 0b0100 gives true, and a flag whose value is 0 always gives true.
            ActionAutoRunFlags flags = (ActionAutoRunFlags)this.AutoRun;
            return flags.HasFlag(flag);
        }

        /// <summary>
        /// Logically add the given AutoRun flag to this ActionContextItem if not present
        /// </summary>
        /// <param name="flag"></param>
        public void AddAutoRunFlag(ActionAutoRunFlags flag)
        {
            // OR-ing is idempotent, so adding a flag that is already present leaves AutoRun
            // unchanged. The write goes straight to AutoRun_PROP, so the AutoRun setter and
            // SchemaProperties.AutoRun.SetData are not involved.
            this.AutoRun_PROP |= (int)flag;
        }

        /// <summary>
        /// Logically remove the given AutoRun flag to this ActionContextItem if present
        /// </summary>
        /// <param name="flag"></param>
        public void RemoveAutoRunFlag(ActionAutoRunFlags flag)
        {
            // Complementing the flag gives a mask that clears only its bits, for example 0b0111 &
            // ~0b0010 = 0b0101. Removing a flag that is absent changes nothing. Like
            // AddAutoRunFlag, this writes the field directly.
            int flagsToRemove = ~(int)flag;
            this.AutoRun_PROP &= flagsToRemove;
        }

        public virtual IEnumerable<JobControl> GetMyJobControls(EntityContext jobcontext)
        {
            // Navigates in the supplied jobcontext rather than in this entity's own context, with
            // JobControl's MyContext_ID descriptor as the link back to this item.
            return NavigateN<JobControl>(jobcontext, JobControl.SchemaProperties.MyContext_ID);
        }

        /// <summary>
        /// Arguments, credential and selection choice are links of an ActionContext; any other item has none.
        /// </summary>
        public IEnumerable<ParamValueItem> GetMyArguments()
        {
            // Passes the call to ActionContext when this instance is one. Otherwise it returns a
            // new empty list rather than null, so callers can enumerate the result without a null
            // check.
            var ac = this as ActionContext;
            return ac != null ? ac.GetMyArguments() : new List<ParamValueItem>();
        }

        public UserCredentials GetMyUserCredential()
        {
            var ac = this as ActionContext;
            // Returns null for any item that is not an ActionContext, unlike GetMyArguments, which
            // returns an empty list.
            return ac != null ? ac.GetMyUserCredential() : null;
        }

        public SelectionChoice GetMySelectionChoice()
        {
            var ac = this as ActionContext;
            // Like GetMyUserCredential, this returns null when this instance is not an
            // ActionContext.
            return ac != null ? ac.GetMySelectionChoice() : null;
        }
        #endregion methods (public and private)
    }
}
