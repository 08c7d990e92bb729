/*
 * Holds the client-side data of one action context item as an owned entity: each value has a
 * private backing field, a public property over it, and an entry in a lazily built static
 * EntitySchema. The constructor starts every value at an empty string, zero, false,
 * DateTime.MinValue or a fixed tile color. Most setters skip a value equal to the current one and
 * otherwise pass it to the matching SchemaProperties descriptor's SetData rather than writing the
 * field themselves. The five ID-style properties at the end write their fields directly instead.
 * Within this class the SchemaProperties descriptors are assigned only when Schema, VirtualSchema
 * or StaticSchema is first read, so that read has to happen before a SetData-based setter receives
 * a changed value.
 */
using System;
using Com.JalreNix.Util.Entities.Framework;
using System.Diagnostics;

namespace Com.JalreNix.UI.ClientModel
{
    /// <summary>
    /// Extends BaseOwnedEntity, and its schema is finished on top of BaseOwnedEntity.Schema, so the
    /// base entity's properties come first and the ones declared here are added after them.
    /// </summary>
    public class ActionContextItem : BaseOwnedEntity
    {
        /// <summary>
        /// Every backing field is hidden from debugger windows, so a watched instance shows only
        /// the public properties, which read these fields directly.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DateTime LastStartUTC_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LocalizableDisplayName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LocalizableComment_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string MarkdownDescription_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_ParamIDs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_LIST_TargetNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_TargetType_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_LIST_CredNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_ScriptName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_ScriptComment_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_ScriptHasParamSets_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long RT_ProfileID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_ProfileIDs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_ArgValues_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_ArgItems_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_ScriptMissing_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_RequiresPSCore_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string IDLIST_Tags_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_LIST_TagNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_Runnable_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int AvgRuntime_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int StartedCount_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int AutoRun_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_Targets_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_IDLIST_Delegates_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DateTime RT_ScheduledNext_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_RefMissing_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_RefErrorMsg_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DateTime RT_RefLastFound_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LIST_TabNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string IDLIST_Tabs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected TileColors TileColor_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ActionIcon_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyScriptProxy_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long RT_MyScript_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyScriptSequence_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyProfileScriptProxy_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string IDLIST_MyMMProfileScriptProxies_PROP;

        /// <summary>
        /// Assigns the fields directly rather than through the properties, so building an instance
        /// makes no SetData calls and does not depend on the schema descriptors having been
        /// created.
        /// </summary>
        public ActionContextItem()
        {
            // default(DateTime) is DateTime.MinValue; the same value is used for RT_ScheduledNext
            // and RT_RefLastFound.
            this.LastStartUTC_PROP = default(DateTime);
            // Every string field starts as an empty string instead of null, so a new instance
            // returns "" from each string getter until a value is set.
            this.LocalizableDisplayName_PROP = "";
            this.LocalizableComment_PROP = "";
            this.MarkdownDescription_PROP = "";
            this.RT_IDLIST_ParamIDs_PROP = "";
            this.RT_LIST_TargetNames_PROP = "";
            this.RT_TargetType_PROP = "";
            this.RT_LIST_CredNames_PROP = "";
            this.RT_ScriptName_PROP = "";
            this.RT_ScriptComment_PROP = "";
            // The flag fields start as false and the numeric fields as zero, which equals what the
            // runtime would have assigned anyway; the explicit values keep every default in one
            // place.
            this.RT_ScriptHasParamSets_PROP = false;
            this.RT_ProfileID_PROP = (long)0;
            this.RT_IDLIST_ProfileIDs_PROP = "";
            this.RT_IDLIST_ArgValues_PROP = "";
            this.RT_IDLIST_ArgItems_PROP = "";
            this.RT_ScriptMissing_PROP = false;
            this.RT_RequiresPSCore_PROP = false;
            this.IDLIST_Tags_PROP = "";
            this.RT_LIST_TagNames_PROP = "";
            this.RT_Runnable_PROP = false;
            this.AvgRuntime_PROP = 0;
            this.StartedCount_PROP = 0;
            this.AutoRun_PROP = 0;
            this.RT_IDLIST_Targets_PROP = "";
            this.RT_IDLIST_Delegates_PROP = "";
            this.RT_ScheduledNext_PROP = default(DateTime);
            this.RT_RefMissing_PROP = false;
            this.RT_RefErrorMsg_PROP = "";
            this.RT_RefLastFound_PROP = default(DateTime);
            this.LIST_TabNames_PROP = "";
            this.IDLIST_Tabs_PROP = "";
            // The only non-zero default; a new item starts with this tile color, not with the
            // enum's zero value.
            this.TileColor_PROP = TileColors.colChewbacca;
            this.ActionIcon_PROP = "";
            // The ID fields start at zero and the ID list at an empty string, which only the
            // directly assigning virtual setters below change afterwards.
            this.MyScriptProxy_ID_PROP = (long)0;
            this.RT_MyScript_ID_PROP = (long)0;
            this.MyScriptSequence_ID_PROP = (long)0;
            this.MyProfileScriptProxy_ID_PROP = (long)0;
            this.IDLIST_MyMMProfileScriptProxies_PROP = "";
        }

        #region Structural properties

        /// <summary>
        /// This is the pattern every non-virtual property here follows: the getter returns the
        /// backing field, and the setter returns early on an equal value and otherwise hands the
        /// value to its schema descriptor.
        /// </summary>
        public DateTime LastStartUTC
        {
            get => LastStartUTC_PROP;
            set
            {
                // DateTime equality compares ticks only, so a value that differs from the current
                // one only in its Kind counts as unchanged and is dropped.
                if (this.LastStartUTC_PROP == value)
                    return;

                // The setter does not write LastStartUTC_PROP itself; whatever SetData does with
                // the value decides what the getter returns next. LastStartUTC is null until
                // Schema has been read at least once.
                ActionContextItem.SchemaProperties.LastStartUTC.SetData(this, value);
            }
        }

        public string LocalizableDisplayName
        {
            get => LocalizableDisplayName_PROP;
            set
            {
                // String == compares contents ordinally, so assigning an equal but separate string
                // is skipped. Assigning null while the field holds "" counts as a change and goes
                // to SetData.
                if (this.LocalizableDisplayName_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.LocalizableDisplayName.SetData(this, value);
            }
        }

        public string LocalizableComment
        {
            get => LocalizableComment_PROP;
            set
            {
                if (this.LocalizableComment_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.LocalizableComment.SetData(this, value);
            }
        }

        public string MarkdownDescription
        {
            get => MarkdownDescription_PROP;
            set
            {
                if (this.MarkdownDescription_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.MarkdownDescription.SetData(this, value);
            }
        }

        /// <summary>
        /// Names starting with RT_ are registered in the schema like every other data property; the
        /// setter treats them the same way.
        /// </summary>
        public string RT_IDLIST_ParamIDs
        {
            get => RT_IDLIST_ParamIDs_PROP;
            set
            {
                if (this.RT_IDLIST_ParamIDs_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_IDLIST_ParamIDs.SetData(this, value);
            }
        }

        public string RT_LIST_TargetNames
        {
            get => RT_LIST_TargetNames_PROP;
            set
            {
                if (this.RT_LIST_TargetNames_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_LIST_TargetNames.SetData(this, value);
            }
        }

        public string RT_TargetType
        {
            get => RT_TargetType_PROP;
            set
            {
                if (this.RT_TargetType_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_TargetType.SetData(this, value);
            }
        }

        public string RT_LIST_CredNames
        {
            get => RT_LIST_CredNames_PROP;
            set
            {
                if (this.RT_LIST_CredNames_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_LIST_CredNames.SetData(this, value);
            }
        }

        public string RT_ScriptName
        {
            get => RT_ScriptName_PROP;
            set
            {
                if (this.RT_ScriptName_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_ScriptName.SetData(this, value);
            }
        }

        public string RT_ScriptComment
        {
            get => RT_ScriptComment_PROP;
            set
            {
                if (this.RT_ScriptComment_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_ScriptComment.SetData(this, value);
            }
        }

        public bool RT_ScriptHasParamSets
        {
            get => RT_ScriptHasParamSets_PROP;
            set
            {
                // For the bool properties the early return means setting a flag to its current
                // value makes no SetData call.
                if (this.RT_ScriptHasParamSets_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_ScriptHasParamSets.SetData(this, value);
            }
        }

        public long RT_ProfileID
        {
            get => RT_ProfileID_PROP;
            set
            {
                // A long comparison, so re-setting the same profile ID, including the default 0,
                // is a no-op.
                if (this.RT_ProfileID_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_ProfileID.SetData(this, value);
            }
        }

        public string RT_IDLIST_ProfileIDs
        {
            get => RT_IDLIST_ProfileIDs_PROP;
            set
            {
                if (this.RT_IDLIST_ProfileIDs_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_IDLIST_ProfileIDs.SetData(this, value);
            }
        }

        public string RT_IDLIST_ArgValues
        {
            get => RT_IDLIST_ArgValues_PROP;
            set
            {
                if (this.RT_IDLIST_ArgValues_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_IDLIST_ArgValues.SetData(this, value);
            }
        }

        public string RT_IDLIST_ArgItems
        {
            get => RT_IDLIST_ArgItems_PROP;
            set
            {
                if (this.RT_IDLIST_ArgItems_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_IDLIST_ArgItems.SetData(this, value);
            }
        }

        public bool RT_ScriptMissing
        {
            get => RT_ScriptMissing_PROP;
            set
            {
                if (this.RT_ScriptMissing_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_ScriptMissing.SetData(this, value);
            }
        }

        public bool RT_RequiresPSCore
        {
            get => RT_RequiresPSCore_PROP;
            set
            {
                if (this.RT_RequiresPSCore_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_RequiresPSCore.SetData(this, value);
            }
        }

        public string IDLIST_Tags
        {
            get => IDLIST_Tags_PROP;
            set
            {
                if (this.IDLIST_Tags_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.IDLIST_Tags.SetData(this, value);
            }
        }

        public string RT_LIST_TagNames
        {
            get => RT_LIST_TagNames_PROP;
            set
            {
                if (this.RT_LIST_TagNames_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_LIST_TagNames.SetData(this, value);
            }
        }

        public bool RT_Runnable
        {
            get => RT_Runnable_PROP;
            set
            {
                if (this.RT_Runnable_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_Runnable.SetData(this, value);
            }
        }

        public int AvgRuntime
        {
            get => AvgRuntime_PROP;
            set
            {
                // AvgRuntime, StartedCount and AutoRun are plain ints, compared by value, with no
                // range check before SetData.
                if (this.AvgRuntime_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.AvgRuntime.SetData(this, value);
            }
        }

        public int StartedCount
        {
            get => StartedCount_PROP;
            set
            {
                if (this.StartedCount_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.StartedCount.SetData(this, value);
            }
        }

        public int AutoRun
        {
            get => AutoRun_PROP;
            set
            {
                if (this.AutoRun_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.AutoRun.SetData(this, value);
            }
        }

        public string RT_IDLIST_Targets
        {
            get => RT_IDLIST_Targets_PROP;
            set
            {
                if (this.RT_IDLIST_Targets_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_IDLIST_Targets.SetData(this, value);
            }
        }

        public string RT_IDLIST_Delegates
        {
            get => RT_IDLIST_Delegates_PROP;
            set
            {
                if (this.RT_IDLIST_Delegates_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_IDLIST_Delegates.SetData(this, value);
            }
        }

        public DateTime RT_ScheduledNext
        {
            get => RT_ScheduledNext_PROP;
            set
            {
                if (this.RT_ScheduledNext_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_ScheduledNext.SetData(this, value);
            }
        }

        public bool RT_RefMissing
        {
            get => RT_RefMissing_PROP;
            set
            {
                if (this.RT_RefMissing_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_RefMissing.SetData(this, value);
            }
        }

        public string RT_RefErrorMsg
        {
            get => RT_RefErrorMsg_PROP;
            set
            {
                if (this.RT_RefErrorMsg_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_RefErrorMsg.SetData(this, value);
            }
        }

        public DateTime RT_RefLastFound
        {
            get => RT_RefLastFound_PROP;
            set
            {
                if (this.RT_RefLastFound_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.RT_RefLastFound.SetData(this, value);
            }
        }

        public string LIST_TabNames
        {
            get => LIST_TabNames_PROP;
            set
            {
                if (this.LIST_TabNames_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.LIST_TabNames.SetData(this, value);
            }
        }

        public string IDLIST_Tabs
        {
            get => IDLIST_Tabs_PROP;
            set
            {
                if (this.IDLIST_Tabs_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.IDLIST_Tabs.SetData(this, value);
            }
        }

        public TileColors TileColor
        {
            get => TileColor_PROP;
            set
            {
                // Enum values compare by their underlying number, so the same color is skipped.
                if (this.TileColor_PROP == value)
                    return;

                // Passes the TileColors value itself to a descriptor that the schema registered as
                // typeof(int).
                ActionContextItem.SchemaProperties.TileColor.SetData(this, value);
            }
        }

        public string ActionIcon
        {
            get => ActionIcon_PROP;
            set
            {
                if (this.ActionIcon_PROP == value)
                    return;

                ActionContextItem.SchemaProperties.ActionIcon.SetData(this, value);
            }
        }

        /// <summary>
        /// Virtual, so a derived type can override it. Unlike the properties above, this setter
        /// assigns the backing field itself and makes no SetData call, even though MyScriptProxy_ID
        /// also has a schema descriptor.
        /// </summary>
        public virtual long MyScriptProxy_ID
        {
            get => MyScriptProxy_ID_PROP;

            set
            {
                if (this.MyScriptProxy_ID_PROP == value)
                    return;

                // A direct field write; nothing on the SchemaProperties.MyScriptProxy_ID
                // descriptor is called from here.
                this.MyScriptProxy_ID_PROP = value;
            }
        }

        public virtual long RT_MyScript_ID
        {
            get => RT_MyScript_ID_PROP;

            set
            {
                // Same early-return-then-assign shape as MyScriptProxy_ID; with no SetData call,
                // the equality check only skips a redundant field write.
                if (this.RT_MyScript_ID_PROP == value)
                    return;

                this.RT_MyScript_ID_PROP = value;
            }
        }

        public virtual long MyScriptSequence_ID
        {
            get => MyScriptSequence_ID_PROP;

            set
            {
                if (this.MyScriptSequence_ID_PROP == value)
                    return;

                this.MyScriptSequence_ID_PROP = value;
            }
        }

        public virtual long MyProfileScriptProxy_ID
        {
            get => MyProfileScriptProxy_ID_PROP;

            set
            {
                if (this.MyProfileScriptProxy_ID_PROP == value)
                    return;

                this.MyProfileScriptProxy_ID_PROP = value;
            }
        }


        /// <summary>
        /// The only string among the directly assigned virtual properties. Because of the ordinal
        /// == check, an equal string is skipped and null replaces "" as a change.
        /// </summary>
        public virtual string IDLIST_MyMMProfileScriptProxies
        {
            get => IDLIST_MyMMProfileScriptProxies_PROP;

            set
            {
                if (this.IDLIST_MyMMProfileScriptProxies_PROP == value)
                    return;

                this.IDLIST_MyMMProfileScriptProxies_PROP = value;
            }
        }

        #endregion

        #region Schema

        /// <summary>
        /// Initialize Schema (if not initialized yet) - always call base class schema init
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            // Creates the raw schema once. Later calls, including the one from the Schema getter,
            // reuse the same instance.
            if (RawSchema == null)
                RawSchema = new EntitySchema(typeof(ActionContextItem), null, "actioncontextitem", "ActionContextItem");

            // The property registrations run only when full initialization is requested, which
            // within this class comes from the Schema getter rather than the static constructor,
            // and only while RawSchema reports itself partial.
            if (!partial && RawSchema.Partial)
            {
                // Finishing against BaseOwnedEntity.Schema reads the base type's Schema property
                // first. The registrations below go onto the schema object this call returns.
                var schema = RawSchema.FinishSchema(BaseOwnedEntity.Schema);


                // Each descriptor is registered under the property's nameof name with the CLR type
                // of its value. Renaming a property therefore renames its schema entry too.
                SchemaProperties.LastStartUTC = schema.AddDataProperty(typeof(DateTime), nameof(LastStartUTC));
                                SchemaProperties.LocalizableDisplayName = schema.AddDataProperty(typeof(string), nameof(LocalizableDisplayName));
                                SchemaProperties.LocalizableComment = schema.AddDataProperty(typeof(string), nameof(LocalizableComment));
                                SchemaProperties.MarkdownDescription = schema.AddDataProperty(typeof(string), nameof(MarkdownDescription));
                                SchemaProperties.RT_IDLIST_ParamIDs = schema.AddDataProperty(typeof(string), nameof(RT_IDLIST_ParamIDs));
                                SchemaProperties.RT_LIST_TargetNames = schema.AddDataProperty(typeof(string), nameof(RT_LIST_TargetNames));
                                SchemaProperties.RT_TargetType = schema.AddDataProperty(typeof(string), nameof(RT_TargetType));
                                SchemaProperties.RT_LIST_CredNames = schema.AddDataProperty(typeof(string), nameof(RT_LIST_CredNames));
                                SchemaProperties.RT_ScriptName = schema.AddDataProperty(typeof(string), nameof(RT_ScriptName));
                                SchemaProperties.RT_ScriptComment = schema.AddDataProperty(typeof(string), nameof(RT_ScriptComment));
                                SchemaProperties.RT_ScriptHasParamSets = schema.AddDataProperty(typeof(bool), nameof(RT_ScriptHasParamSets));
                                SchemaProperties.RT_ProfileID = schema.AddDataProperty(typeof(long), nameof(RT_ProfileID));
                                SchemaProperties.RT_IDLIST_ProfileIDs = schema.AddDataProperty(typeof(string), nameof(RT_IDLIST_ProfileIDs));
                                SchemaProperties.RT_IDLIST_ArgValues = schema.AddDataProperty(typeof(string), nameof(RT_IDLIST_ArgValues));
                                SchemaProperties.RT_IDLIST_ArgItems = schema.AddDataProperty(typeof(string), nameof(RT_IDLIST_ArgItems));
                                SchemaProperties.RT_ScriptMissing = schema.AddDataProperty(typeof(bool), nameof(RT_ScriptMissing));
                                SchemaProperties.RT_RequiresPSCore = schema.AddDataProperty(typeof(bool), nameof(RT_RequiresPSCore));
                                SchemaProperties.IDLIST_Tags = schema.AddDataProperty(typeof(string), nameof(IDLIST_Tags));
                                SchemaProperties.RT_LIST_TagNames = schema.AddDataProperty(typeof(string), nameof(RT_LIST_TagNames));
                                SchemaProperties.RT_Runnable = schema.AddDataProperty(typeof(bool), nameof(RT_Runnable));
                                SchemaProperties.AvgRuntime = schema.AddDataProperty(typeof(int), nameof(AvgRuntime));
                                SchemaProperties.StartedCount = schema.AddDataProperty(typeof(int), nameof(StartedCount));
                                SchemaProperties.AutoRun = schema.AddDataProperty(typeof(int), nameof(AutoRun));
                                SchemaProperties.RT_IDLIST_Targets = schema.AddDataProperty(typeof(string), nameof(RT_IDLIST_Targets));
                                SchemaProperties.RT_IDLIST_Delegates = schema.AddDataProperty(typeof(string), nameof(RT_IDLIST_Delegates));
                                SchemaProperties.RT_ScheduledNext = schema.AddDataProperty(typeof(DateTime), nameof(RT_ScheduledNext));
                                SchemaProperties.RT_RefMissing = schema.AddDataProperty(typeof(bool), nameof(RT_RefMissing));
                                SchemaProperties.RT_RefErrorMsg = schema.AddDataProperty(typeof(string), nameof(RT_RefErrorMsg));
                                SchemaProperties.RT_RefLastFound = schema.AddDataProperty(typeof(DateTime), nameof(RT_RefLastFound));
                                SchemaProperties.LIST_TabNames = schema.AddDataProperty(typeof(string), nameof(LIST_TabNames));
                                SchemaProperties.IDLIST_Tabs = schema.AddDataProperty(typeof(string), nameof(IDLIST_Tabs));
                                // TileColor is registered as int, not as the TileColors enum type
                                // its property uses.
                                SchemaProperties.TileColor = schema.AddDataProperty(typeof(int), nameof(TileColor));
                                SchemaProperties.ActionIcon = schema.AddDataProperty(typeof(string), nameof(ActionIcon));
                                // The five ID-style properties are registered like the rest, even
                                // though their setters never use these descriptors.
                                SchemaProperties.MyScriptProxy_ID = schema.AddDataProperty(typeof(long), nameof(MyScriptProxy_ID));
                                SchemaProperties.RT_MyScript_ID = schema.AddDataProperty(typeof(long), nameof(RT_MyScript_ID));
                                SchemaProperties.MyScriptSequence_ID = schema.AddDataProperty(typeof(long), nameof(MyScriptSequence_ID));
                                SchemaProperties.MyProfileScriptProxy_ID = schema.AddDataProperty(typeof(long), nameof(MyProfileScriptProxy_ID));
                                SchemaProperties.IDLIST_MyMMProfileScriptProxies = schema.AddDataProperty(typeof(string), nameof(IDLIST_MyMMProfileScriptProxies));
            }
        }

        /// <summary>
        /// Hides the base SchemaProperties with new and inherits from it, so the base entity's
        /// descriptors can also be reached through this nested type next to the ones declared here.
        /// </summary>
        public new class SchemaProperties : BaseOwnedEntity.SchemaProperties
        {
            /// <summary>
            /// Each static field stays null until InitializeSchema(false) assigns it. Reading one
            /// before Schema has been accessed gives null.
            /// </summary>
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

            /// <summary>
            /// The descriptors for the five directly assigned ID-style properties are kept apart
            /// from the others, but they are filled in the same way.
            /// </summary>
            public static SchemaDataProperty MyScriptProxy_ID;

            public static SchemaDataProperty RT_MyScript_ID;

            public static SchemaDataProperty MyScriptSequence_ID;

            public static SchemaDataProperty MyProfileScriptProxy_ID;

            public static SchemaDataProperty IDLIST_MyMMProfileScriptProxies;
        }

        /// <summary>
        /// The runtime runs a static constructor once per type, before its first use. Here it only
        /// creates the raw partial schema, so no base schema is finished and no descriptor is
        /// assigned yet.
        /// </summary>
        static ActionContextItem()
        {
            // Passing true limits initialization to creating RawSchema and skips the registration
            // block.
            InitializeSchema(true);
        }

        /// <summary>
        /// The setter is private, so only InitializeSchema replaces it. Reading RawSchema directly
        /// returns the schema without triggering full initialization.
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Hides the base Schema with new. Each read requests full initialization and then returns
        /// the same RawSchema instance.
        /// </summary>
        public static new EntitySchema Schema
        {
            get
            {
                // Calling this on every read is what fills SchemaProperties the first time. On
                // later reads the Partial check decides whether the registration block runs again.
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Through a BaseOwnedEntity reference this override still returns this type's fully
        /// initialized schema rather than the base one.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema => Schema;

        /// <summary>
        /// Gives the same result as VirtualSchema but is not virtual, so a derived class cannot
        /// override it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema => Schema;

        #endregion
    }
}
