/*
 * Holds the stored settings of an action as an entity. Each attribute keeps its value in a
 * protected _PROP field: its getter returns that field, and its setter skips an unchanged value
 * and otherwise hands the new one to a static SchemaProperties entry through SetData. Related
 * entities are reached through Navigate1 and NavigateN. Single links are stored only as IDs, and
 * each navigation getter passes its result through an overridable Filter hook. The schema is built
 * in two steps: the static constructor creates a partial RawSchema, and the first read of Schema
 * finishes it and assigns every SchemaProperties entry declared here, which the setters and
 * navigations need. SetComputedProps derives runtime ID and name lists from targets, arguments and
 * credential.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util;

namespace Com.JalreNix.Base.ModelData
{

    /// <summary>
    /// This code was generated.
    /// </summary>
    /// <remarks>
    /// Do not make changes directly to this file - edit the template instead.
    /// The following connection settings were used to generate this file:
    /// 
    /// Connection String: "C:\SR\code\JalreNix.Standard\src\Base\ModelData\JalreNix.mdb"
    /// Provider: "System.Data.OleDB"
    /// Tool: "ModelClassGenerator" Version="1.0.9.2124"
    /// </remarks>
    public class ActionContext : ActionContextItem, IOwner
    {
        #region Attributes

        /// <summary>
        /// Each _PROP field holds the current value of one modeled attribute. Its public property
        /// reads the field directly, while a write through the property goes to the matching
        /// SchemaProperties entry, so other code should set values through the properties rather
        /// than these fields.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ImportModules_PROP = "";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool Published_PROP = false;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool UsePSCore_PROP = false;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool SelectTarget_PROP = false;

        /// <summary>
        /// The Basic initializer is replaced by AuthMethod.Default in Initialize_ActionContext,
        /// which the constructor body runs after field initializers, so a new instance starts with
        /// Default.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected AuthMethod PSAuth_PROP = AuthMethod.Basic;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool Verbose_PROP = false;

        /// <summary>
        /// True if the script pipeline should be Run in non-interactive mode.
        /// This is in fact a tip for the user rather than a strict execution instruction.
        /// </summary>
        /// <remarks>
        /// Properly this should be moved to the ScriptPipeline but it is complicated to alter bool wire format.
        /// </remarks>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool Insensitive_PROP = false;

        /// <summary>
        /// Final owner (= Any if public)
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Owner_PROP = "";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Schedule_PROP = "";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool IsScheduled_PROP = false;

        /// <summary>
        /// There is no initializer, so a new instance holds default(DateTime), that is
        /// DateTime.MinValue, until a value is set.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected System.DateTime ScheduleEnd_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long ScheduleExcluded_PROP = 0;

        /// <summary>
        /// Like PSAuth, AdminNotiSwitcher, SyncMode and SyncAction, this enum attribute is
        /// registered in the schema as typeof(int), not as its enum type.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ScheduleFeedback RT_ScheduleState_PROP = ScheduleFeedback.schOK;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string PSConfigName_PROP = "";

        /// <summary>
        /// Should the output window be stretched to the maximum browser width? Valid for CodeHTML and HTML reports, ignored otherwise.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool ReportWidthLarge_PROP = false;

        /// <summary>
        /// Should the output inline image references with a large target size be displayed as such? Valid for CodeHTML and HTML reports, ignored otherwise.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool ReportSizeLarge_PROP = false;

        /// <summary>
        /// Valid setting for a MsgChoice of user's selection.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SetChoice_PROP = "";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string AddPSSnapIns_PROP = "";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int TimeoutSecs_PROP = 0;

        /// <summary>
        /// Customer value means
        /// 0 = leave default, 
        /// 1 = bind to script
        /// 2 = bind to action
        /// 3 = target type
        /// 4 = target name
        /// 5 = custom 1 - this is the blank default for a new script
        /// 6..9 = custom 2..5 - user-selected customization values
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int CustomerValue_PROP = 0;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string UriApplicationName_PROP = "";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool PreferMyUserCredential_PROP = false;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ParameterSetSelection_PROP = "";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string AdminNotiRecs_PROP = "";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ImplicationType AdminNotiSwitcher_PROP = ImplicationType.Never;

        /// <summary>
        /// True if the script should start ONLY as delegated child of another script
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool DelegateRequireReason_PROP = false;

        /// <summary>
        /// True if the script should provide implicit remoting for its environment
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool ImplicitRemoting_PROP = false;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool ImplicitWithImport_PROP = false;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ImplicitImports_PROP = "";

        #region Modeled Attributes - ScriptAction buffering sync

        /// <summary>
        /// O: off, E: enabled, S: single execution, C: concurrent
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ActionSyncMode SyncMode_PROP = ActionSyncMode.asmOff;

        /// <summary>
        /// What to do when concurrent instance already running. Enter, Cancel, Skip, ExecList, Comerge
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ActionSyncAction SyncAction_PROP = ActionSyncAction.asaCancel;

        /// <summary>
        /// How many instances maximal for action.Sync=C. Default 0 -> none
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int SyncCountLimit_PROP = 0;

        #endregion

        #endregion

        #region Navigation properties

        /// <summary>
        /// This is the key for the MyUserCredential link. InitializeSchema binds to this field by
        /// the string "MyUserCredential_ID_PROP", so renaming the field also requires changing that
        /// string.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyUserCredential_ID_PROP = 0;

        /// <summary>
        /// This is the key for the MySelectionChoice link, bound in InitializeSchema by the string
        /// "MySelectionChoice_ID_PROP" in the same way.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MySelectionChoice_ID_PROP = 0;

        #endregion

        /// <summary>
        /// The base constructor runs first, then Initialize_ActionContext overrides the one field
        /// whose starting value differs from its declared initializer.
        /// </summary>
        public ActionContext() : base()
		{
			Initialize_ActionContext();
		}

		private void Initialize_ActionContext()
		{
			PSAuth_PROP = (AuthMethod) AuthMethod.Default;
		}

        /// <summary>
        /// This factory is handed to the EntitySchema created in InitializeSchema, so the schema
        /// machinery can create ActionContext instances.
        /// </summary>
        internal static ActionContext CreateEntity()
        {
            return new ActionContext();
        }

        #region Attributes

        public virtual string ImportModules
        {
            get
            {
                return ImportModules_PROP;
            }
            set
            {
                // Every setter returns early on an equal value, so SetData is reached only for a
                // real change. String == is ordinal and case-sensitive, so changing "abc" to "ABC"
                // still counts as a change.
                if (ImportModules_PROP == value) return;
                // SchemaProperties.ImportModules, like every entry used by these setters, is
                // assigned only once Schema has been read with the schema finished; until then the
                // static field is null.
                SchemaProperties.ImportModules.SetData(this, value);
            }
        }

        public virtual bool Published
        {
            get
            {
                return Published_PROP;
            }
            set
            {
                if (Published_PROP == value) return;
                SchemaProperties.Published.SetData(this, value);
            }
        }

        public virtual bool UsePSCore
        {
            get
            {
                return UsePSCore_PROP;
            }
            set
            {
                if (UsePSCore_PROP == value) return;
                SchemaProperties.UsePSCore.SetData(this, value);
            }
        }

        public virtual bool SelectTarget
        {
            get
            {
                return SelectTarget_PROP;
            }
            set
            {
                if (SelectTarget_PROP == value) return;
                SchemaProperties.SelectTarget.SetData(this, value);
            }
        }

        public virtual AuthMethod PSAuth
        {
            get
            {
                return PSAuth_PROP;
            }
            set
            {
                // Enum == compares the underlying numeric values.
                if (PSAuth_PROP == value) return;
                SchemaProperties.PSAuth.SetData(this, value);
            }
        }

        public virtual bool Verbose
        {
            get
            {
                return Verbose_PROP;
            }
            set
            {
                if (Verbose_PROP == value) return;
                SchemaProperties.Verbose.SetData(this, value);
            }
        }

        /// <summary>
        /// True if the script pipeline should be Run in non-interactive mode.
        /// This is in fact a tip for the user rather than a strict execution instruction.
        /// </summary>
        /// <remarks>
        /// Properly this should be moved to the ScriptPipeline but it is complicated to alter bool wire format.
        /// </remarks>
        public virtual bool Insensitive
        {
            get
            {
                return Insensitive_PROP;
            }
            set
            {
                if (Insensitive_PROP == value) return;
                SchemaProperties.Insensitive.SetData(this, value);
            }
        }

        /// <summary>
        /// Final owner (= Any if public)
        /// </summary>
        public virtual string Owner
        {
            get
            {
                return Owner_PROP;
            }
            set
            {
                if (Owner_PROP == value) return;
                SchemaProperties.Owner.SetData(this, value);
            }
        }

        public virtual string Schedule
        {
            get
            {
                return Schedule_PROP;
            }
            set
            {
                if (Schedule_PROP == value) return;
                SchemaProperties.Schedule.SetData(this, value);
            }
        }

        public virtual bool IsScheduled
        {
            get
            {
                return IsScheduled_PROP;
            }
            set
            {
                if (IsScheduled_PROP == value) return;
                SchemaProperties.IsScheduled.SetData(this, value);
            }
        }

        public virtual System.DateTime ScheduleEnd
        {
            get
            {
                return ScheduleEnd_PROP;
            }
            set
            {
                // DateTime == compares Ticks only and ignores Kind, so a new value that differs
                // only in Kind is treated as unchanged and is not passed to SetData.
                if (ScheduleEnd_PROP == value) return;
                SchemaProperties.ScheduleEnd.SetData(this, value);
            }
        }

        public virtual long ScheduleExcluded
        {
            get
            {
                return ScheduleExcluded_PROP;
            }
            set
            {
                if (ScheduleExcluded_PROP == value) return;
                SchemaProperties.ScheduleExcluded.SetData(this, value);
            }
        }

        public virtual ScheduleFeedback RT_ScheduleState
        {
            get
            {
                return RT_ScheduleState_PROP;
            }
            set
            {
                if (RT_ScheduleState_PROP == value) return;
                SchemaProperties.RT_ScheduleState.SetData(this, value);
            }
        }

        public virtual string PSConfigName
        {
            get
            {
                return PSConfigName_PROP;
            }
            set
            {
                if (PSConfigName_PROP == value) return;
                SchemaProperties.PSConfigName.SetData(this, value);
            }
        }

        /// <summary>
        /// Should the output window be stretched to the maximum browser width? Valid for CodeHTML and HTML reports, ignored otherwise.
        /// </summary>
        public virtual bool ReportWidthLarge
        {
            get
            {
                return ReportWidthLarge_PROP;
            }
            set
            {
                if (ReportWidthLarge_PROP == value) return;
                SchemaProperties.ReportWidthLarge.SetData(this, value);
            }
        }

        /// <summary>
        /// Should the output inline image references with a large target size be displayed as such? Valid for CodeHTML and HTML reports, ignored otherwise.
        /// </summary>
        public virtual bool ReportSizeLarge
        {
            get
            {
                return ReportSizeLarge_PROP;
            }
            set
            {
                if (ReportSizeLarge_PROP == value) return;
                SchemaProperties.ReportSizeLarge.SetData(this, value);
            }
        }

        /// <summary>
        /// Valid setting for a MsgChoice of user's selection.
        /// </summary>
        public virtual string SetChoice
        {
            get
            {
                return SetChoice_PROP;
            }
            set
            {
                if (SetChoice_PROP == value) return;
                SchemaProperties.SetChoice.SetData(this, value);
            }
        }

        public virtual string AddPSSnapIns
        {
            get
            {
                return AddPSSnapIns_PROP;
            }
            set
            {
                if (AddPSSnapIns_PROP == value) return;
                SchemaProperties.AddPSSnapIns.SetData(this, value);
            }
        }

        public virtual int TimeoutSecs
        {
            get
            {
                return TimeoutSecs_PROP;
            }
            set
            {
                if (TimeoutSecs_PROP == value) return;
                SchemaProperties.TimeoutSecs.SetData(this, value);
            }
        }

        /// <summary>
        /// Customer value means
        /// 0 = leave default, 
        /// 1 = bind to script
        /// 2 = bind to action
        /// 3 = target type
        /// 4 = target name
        /// 5 = custom 1 - this is the blank default for a new script
        /// 6..9 = custom 2..5 - user-selected customization values
        /// </summary>
        public virtual int CustomerValue
        {
            get
            {
                return CustomerValue_PROP;
            }
            set
            {
                // No range check is made here, so any int, including values outside the 0..9
                // listed above, is passed on to SetData.
                if (CustomerValue_PROP == value) return;
                SchemaProperties.CustomerValue.SetData(this, value);
            }
        }

        public virtual string UriApplicationName
        {
            get
            {
                return UriApplicationName_PROP;
            }
            set
            {
                if (UriApplicationName_PROP == value) return;
                SchemaProperties.UriApplicationName.SetData(this, value);
            }
        }

        public virtual bool PreferMyUserCredential
        {
            get
            {
                return PreferMyUserCredential_PROP;
            }
            set
            {
                if (PreferMyUserCredential_PROP == value) return;
                SchemaProperties.PreferMyUserCredential.SetData(this, value);
            }
        }

        public virtual string ParameterSetSelection
        {
            get
            {
                return ParameterSetSelection_PROP;
            }
            set
            {
                if (ParameterSetSelection_PROP == value) return;
                SchemaProperties.ParameterSetSelection.SetData(this, value);
            }
        }

        public virtual string AdminNotiRecs
        {
            get
            {
                return AdminNotiRecs_PROP;
            }
            set
            {
                if (AdminNotiRecs_PROP == value) return;
                SchemaProperties.AdminNotiRecs.SetData(this, value);
            }
        }

        public virtual ImplicationType AdminNotiSwitcher
        {
            get
            {
                return AdminNotiSwitcher_PROP;
            }
            set
            {
                if (AdminNotiSwitcher_PROP == value) return;
                SchemaProperties.AdminNotiSwitcher.SetData(this, value);
            }
        }

        /// <summary>
        /// True if the script should start ONLY as delegated child of another script
        /// </summary>
        public virtual bool DelegateRequireReason
        {
            get
            {
                return DelegateRequireReason_PROP;
            }
            set
            {
                if (DelegateRequireReason_PROP == value) return;
                SchemaProperties.DelegateRequireReason.SetData(this, value);
            }
        }

        /// <summary>
        /// True if the script should provide implicit remoting for its environment
        /// </summary>
        public virtual bool ImplicitRemoting
        {
            get
            {
                return ImplicitRemoting_PROP;
            }
            set
            {
                if (ImplicitRemoting_PROP == value) return;
                SchemaProperties.ImplicitRemoting.SetData(this, value);
            }
        }

        public virtual bool ImplicitWithImport
        {
            get
            {
                return ImplicitWithImport_PROP;
            }
            set
            {
                if (ImplicitWithImport_PROP == value) return;
                SchemaProperties.ImplicitWithImport.SetData(this, value);
            }
        }

        public virtual string ImplicitImports
        {
            get
            {
                return ImplicitImports_PROP;
            }
            set
            {
                if (ImplicitImports_PROP == value) return;
                SchemaProperties.ImplicitImports.SetData(this, value);
            }
        }

        #region Modeled Attributes - ScriptAction buffering sync

        /// <summary>
        /// O: off, E: enabled, S: single execution, C: concurrent
        /// </summary>
        public virtual ActionSyncMode SyncMode
        {
            get
            {
                return SyncMode_PROP;
            }
            set
            {
                if (SyncMode_PROP == value) return;
                SchemaProperties.SyncMode.SetData(this, value);
            }
        }

        /// <summary>
        /// What to do when concurrent instance already running. Enter, Cancel, Skip, ExecList, Comerge
        /// </summary>
        public virtual ActionSyncAction SyncAction
        {
            get
            {
                return SyncAction_PROP;
            }
            set
            {
                if (SyncAction_PROP == value) return;
                SchemaProperties.SyncAction.SetData(this, value);
            }
        }

        /// <summary>
        /// How many instances maximal for action.Sync=C. Default 0 -> none
        /// </summary>
        public virtual int SyncCountLimit
        {
            get
            {
                return SyncCountLimit_PROP;
            }
            set
            {
                if (SyncCountLimit_PROP == value) return;
                SchemaProperties.SyncCountLimit.SetData(this, value);
            }
        }

        #endregion

        #endregion

        #region Modeled Navigation Properties

        public virtual IEnumerable<ParamValueItem> MyArguments
        {
			get
			{
				// The property delegates to the virtual GetMyArguments, so an override of either
				// the getter or its filter also applies to property access.
				return GetMyArguments();
			}
		}

		public virtual IEnumerable<ParamValueItem> GetMyArguments()
		{
			// NavigateN resolves the relation registered as MyArguments, whose opposite end on
			// ParamValueItem is named "MyAction" in InitializeSchema.
			var result = NavigateN<ParamValueItem>(ParamValueItem.Schema, SchemaProperties.MyArguments);
			// FilterGetMyArguments is the extension point; the base version returns the sequence
			// unchanged.
			result = FilterGetMyArguments(result);
			return result;
		}

        protected virtual IEnumerable<ParamValueItem> FilterGetMyArguments(IEnumerable<ParamValueItem> result)
		{
			return result;
		}

        public void More_MyArguments(ParamValueItem toAdd)
        {
            // The add works through the relation's opposite side, passing the MyArguments entry
            // whose opposite end is "MyAction". There is no such adder for MyTargets.
            AddToOpposite(toAdd, SchemaProperties.MyArguments);
        }
		
        public virtual UserCredentials MyUserCredential
        {
			get
			{
				return GetMyUserCredential();
			}
			set
			{
				// Assignment keeps only the credential's ID, through SetMyUserCredential.
				SetMyUserCredential(value);
			}
		}

		public virtual UserCredentials GetMyUserCredential()
		{
			// Navigate1 resolves the single credential linked through the MyUserCredential entry,
			// which holds its key in MyUserCredential_ID_PROP.
			var result = Navigate1<UserCredentials>(UserCredentials.Schema, SchemaProperties.MyUserCredential);
			result = FilterGetMyUserCredential(result);
			return result;
		}

        protected virtual UserCredentials FilterGetMyUserCredential(UserCredentials result)
		{
			return result;
		}

        public virtual void SetMyUserCredential(UserCredentials value)
		{
			// A null credential is stored as WellKnownIDs.NullID and any other as its ID. Clearing
			// the link therefore means assigning null.
			MyUserCredential_ID = (value == null ? WellKnownIDs.NullID : value.ID);
		}

        public virtual long MyUserCredential_ID
        {
            get
            {
                return MyUserCredential_ID_PROP;
            }
            set
            {
                if (MyUserCredential_ID_PROP == value) return;
                // Unlike the data attributes, the key is written through the SchemaNavLProperty
                // registered for MyUserCredential.
                SchemaProperties.MyUserCredential.SetData(this, value);
            }
        }

        public virtual IEnumerable<TargetItem> MyTargets
        {
			get
			{
				return GetMyTargets();
			}
		}

		public virtual IEnumerable<TargetItem> GetMyTargets()
		{
			// MyTargets is registered as a relation through the MNActionTarget link schema.
			// SetComputedProps and ValidateSelectedTarget both read it.
			var result = NavigateN<TargetItem>(TargetItem.Schema, SchemaProperties.MyTargets);
			result = FilterGetMyTargets(result);
			return result;
		}

        protected virtual IEnumerable<TargetItem> FilterGetMyTargets(IEnumerable<TargetItem> result)
		{
			return result;
		}

        public virtual SelectionChoice MySelectionChoice
        {
			get
			{
				return GetMySelectionChoice();
			}
			set
			{
				SetMySelectionChoice(value);
			}
		}

		public virtual SelectionChoice GetMySelectionChoice()
		{
			// Navigate1 resolves the choice through the MySelectionChoice entry, whose key is held
			// in MySelectionChoice_ID_PROP.
			var result = Navigate1<SelectionChoice>(SelectionChoice.Schema, SchemaProperties.MySelectionChoice);
			result = FilterGetMySelectionChoice(result);
			return result;
		}

        protected virtual SelectionChoice FilterGetMySelectionChoice(SelectionChoice result)
		{
			return result;
		}

        public virtual void SetMySelectionChoice(SelectionChoice value)
		{
			// As with the credential, null is stored as WellKnownIDs.NullID and anything else as
			// its ID.
			MySelectionChoice_ID = (value == null ? WellKnownIDs.NullID : value.ID);
		}

        public virtual long MySelectionChoice_ID
        {
            get
            {
                return MySelectionChoice_ID_PROP;
            }
            set
            {
                if (MySelectionChoice_ID_PROP == value) return;
                SchemaProperties.MySelectionChoice.SetData(this, value);
            }
        }

		#endregion
					
		#region Modeled Properties Handling

		/// <summary>
		/// With partial true the method only creates the bare RawSchema. With partial false it also
		/// finishes the schema, registering all data and navigation properties and filling the
		/// SchemaProperties statics. The static constructor uses the first form and Schema the
		/// second.
		/// </summary>
		private static void InitializeSchema(bool partial = true)
		{
            // The raw schema is created at most once; later calls reuse it.
            if (RawSchema == null)
			{
				RawSchema = new EntitySchema(typeof (ActionContext), CreateEntity, "actioncontext", "ActionContext");
			}
			// Registration runs only while RawSchema reports Partial, so once the schema is
			// finished, repeated Schema reads skip this block.
			if (!partial && RawSchema.Partial)
			{
				// ActionContextItem.Schema is read here, so the base type's schema is obtained
				// before this type's properties are added to it.
				EntitySchema schema = RawSchema.FinishSchema(ActionContextItem.Schema);
				SchemaProperties.ImportModules = schema.AddDataProperty(typeof(string), "ImportModules");
				SchemaProperties.Published = schema.AddDataProperty(typeof(bool), "Published");
				SchemaProperties.UsePSCore = schema.AddDataProperty(typeof(bool), "UsePSCore");
				SchemaProperties.SelectTarget = schema.AddDataProperty(typeof(bool), "SelectTarget");
				// Enum-typed attributes are declared as int in the schema while their CLR
				// properties use the enum types.
				SchemaProperties.PSAuth = schema.AddDataProperty(typeof(int), "PSAuth");
				SchemaProperties.Verbose = schema.AddDataProperty(typeof(bool), "Verbose");
				SchemaProperties.Insensitive = schema.AddDataProperty(typeof(bool), "Insensitive");
				SchemaProperties.Owner = schema.AddDataProperty(typeof(string), "Owner");
				SchemaProperties.Schedule = schema.AddDataProperty(typeof(string), "Schedule");
				SchemaProperties.IsScheduled = schema.AddDataProperty(typeof(bool), "IsScheduled");
				SchemaProperties.ScheduleEnd = schema.AddDataProperty(typeof(DateTime), "ScheduleEnd");
				SchemaProperties.ScheduleExcluded = schema.AddDataProperty(typeof(long), "ScheduleExcluded");
				SchemaProperties.RT_ScheduleState = schema.AddDataProperty(typeof(int), "RT_ScheduleState");
				SchemaProperties.PSConfigName = schema.AddDataProperty(typeof(string), "PSConfigName");
				SchemaProperties.ReportWidthLarge = schema.AddDataProperty(typeof(bool), "ReportWidthLarge");
				SchemaProperties.ReportSizeLarge = schema.AddDataProperty(typeof(bool), "ReportSizeLarge");
				SchemaProperties.SetChoice = schema.AddDataProperty(typeof(string), "SetChoice");
				SchemaProperties.AddPSSnapIns = schema.AddDataProperty(typeof(string), "AddPSSnapIns");
				SchemaProperties.TimeoutSecs = schema.AddDataProperty(typeof(int), "TimeoutSecs");
				SchemaProperties.CustomerValue = schema.AddDataProperty(typeof(int), "CustomerValue");
				SchemaProperties.UriApplicationName = schema.AddDataProperty(typeof(string), "UriApplicationName");
				SchemaProperties.PreferMyUserCredential = schema.AddDataProperty(typeof(bool), "PreferMyUserCredential");
				SchemaProperties.ParameterSetSelection = schema.AddDataProperty(typeof(string), "ParameterSetSelection");
				SchemaProperties.AdminNotiRecs = schema.AddDataProperty(typeof(string), "AdminNotiRecs");
				SchemaProperties.AdminNotiSwitcher = schema.AddDataProperty(typeof(int), "AdminNotiSwitcher");
				SchemaProperties.DelegateRequireReason = schema.AddDataProperty(typeof(bool), "DelegateRequireReason");
				SchemaProperties.ImplicitRemoting = schema.AddDataProperty(typeof(bool), "ImplicitRemoting");
				SchemaProperties.ImplicitWithImport = schema.AddDataProperty(typeof(bool), "ImplicitWithImport");
				SchemaProperties.ImplicitImports = schema.AddDataProperty(typeof(string), "ImplicitImports");
				SchemaProperties.SyncMode = schema.AddDataProperty(typeof(int), "SyncMode");
				SchemaProperties.SyncAction = schema.AddDataProperty(typeof(int), "SyncAction");
				SchemaProperties.SyncCountLimit = schema.AddDataProperty(typeof(int), "SyncCountLimit");
				// The navigation registrations name other types' RawSchema rather than Schema, so
				// they do not call those types' Schema getters here. The R form names the opposite
				// end "MyAction", the L forms name the field of this class holding the key, and
				// the MN form names the MNActionTarget link schema.
				SchemaProperties.MyArguments = schema.AddNavRProperty("MyArguments", ParamValueItem.RawSchema, "MyAction");
				// The field name is given as a string, so it must match MyUserCredential_ID_PROP
				// exactly.
				SchemaProperties.MyUserCredential = schema.AddNavLProperty("MyUserCredential", UserCredentials.RawSchema, "MyUserCredential_ID_PROP");
				SchemaProperties.MyTargets = schema.AddNavMNProperty("MyTargets", TargetItem.RawSchema, MNActionTarget.RawSchema, false);
				SchemaProperties.MySelectionChoice = schema.AddNavLProperty("MySelectionChoice", SelectionChoice.RawSchema, "MySelectionChoice_ID_PROP");
			}
		}

		/// <summary>
		/// The static constructor only creates the partial schema, so loading the type registers no
		/// properties; that happens on the first Schema read.
		/// </summary>
		static ActionContext()
		{
			InitializeSchema();
		}

        /// <summary>
        /// The schema is reachable inside the assembly even while partial, the same way this class
        /// uses other types' RawSchema in its navigation registrations.
        /// </summary>
        internal static EntitySchema RawSchema
        {
            get;
            private set;
        }

		public static EntitySchema Schema
		{
			get
			{
				// Every read calls InitializeSchema(false), which finishes the schema on first use
				// and afterwards only passes through the null and Partial guards.
				InitializeSchema(false);
				return RawSchema;
			}
		}
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema
		{
			get
			{
				// Instance access goes through the same static Schema, so all ActionContext
				// instances share one schema object.
				return Schema;
			}
		}
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public EntitySchema StaticSchema
		{
			get
			{
				return Schema;
			}
		}
		#endregion

        #region Shortcut Properties
        /// <summary>
        /// MyScriptSequence is checked first: when a sequence is linked, its ID wins. Otherwise the
        /// script reached through MyScriptProxy is used, and NullID is returned when the proxy or
        /// its script is missing. For example, with no sequence and a proxy whose MyScript has ID
        /// 42, the result is 42.
        /// </summary>
        public override long RT_MyScript_ID //R/O (runtime only)
        {
            get
            {
                if (MyScriptSequence != null)
                {
                    return MyScriptSequence_ID;
                }
                else
                {
                    return (MyScriptProxy == null || MyScriptProxy.MyScript == null
                        ? WellKnownIDs.NullID
                        : MyScriptProxy.MyScript.ID
                        );
                }
            } //get
            set
            {
                // The setter changes nothing and only raises a debug assertion naming the
                // instance, so any assignment is ignored.
                Log.DALVIREN.DbgAssertFormat("Don't set ActionContext.RT_MyScript shortcut of {0} - read-only RUNTIME property!", ToStringD());
            } //set
        }

        /// <summary>
        /// This follows the same order as RT_MyScript_ID but returns the entity instead of its ID,
        /// and null where that property gives NullID.
        /// </summary>
        public override ScriptItem GetRT_MyScript()
        {
            if (MyScriptSequence != null)
            {
                return MyScriptSequence;
            }
            else
            {
                return (MyScriptProxy == null ? null : MyScriptProxy.MyScript);
            }
        }

        #endregion
        #region Misc

        public  UserCredentials GetZombieCred(EntityContext ctx)
        {
            // The lookup uses the stored key in the given context instead of navigating. The ID is
            // passed as is, without the NullID check GetZombieChoice makes, so the result for an
            // unset credential depends on ctx.GetEntity.
            return ctx.GetEntity<UserCredentials>(MyUserCredential_ID);
        }

        public SelectionChoice GetZombieChoice(EntityContext ctx)
        {
            var id = MySelectionChoice_ID;
            // An unset choice (NullID) returns null without a lookup.
            return (id == WellKnownIDs.NullID ? null : ctx.GetEntity<SelectionChoice>(id));
        }

        public override void SetComputedProps()
        {
            // The base class's computed properties are set before the ones derived here.
            base.SetComputedProps();

            // Navigation runs only for a non-zombie instance. A zombie gets a debug assertion, and
            // its runtime lists keep whatever values they had.
            if (!IsZombie())
            {
                // The targets are materialized once, so the passes below and the Count check do
                // not navigate again.
                var targets = GetMyTargets().ToList();

                // The tag for the display list comes from the inherited RT_LIST_TargetNames schema
                // entry under DYNTAGS.STRCOLL, with an empty-string default.
                string nameTag = SchemaProperties.RT_LIST_TargetNames.GetTag(DYNTAGS.STRCOLL, "");
                RT_IDLIST_Targets = IDList.ToSerializedIDs(targets, false);
                RT_LIST_TargetNames = IDList.DisplayList(nameTag, targets, string.Empty);

                var tgt = targets.FirstOrDefault();
                // A target type is reported only when there is exactly one target. Zero targets,
                // or two targets of classes A and B, give "".
                RT_TargetType = (tgt != null && targets.Count == 1 ? tgt.ClassName : "");

                // Arguments are keyed by the script parameter they fill, and a null argument is
                // keyed under NullID.
                var argByPID = ValuesDict<long, ParamValueItem>.FromValues(GetMyArguments(), arg => (arg == null ? WellKnownIDs.NullID : arg.RT_MyScriptParameter_ID));
                // RT_IDLIST_ParamIDs is read as a comma-separated ID list. NullID entries are
                // dropped, so they cannot pick up the null arguments keyed under NullID above.
                var parmIDs = IDList.ToIDs(RT_IDLIST_ParamIDs, ',').Where(id => (id != WellKnownIDs.NullID));
                // Only arguments whose parameter ID is listed are kept. For example, ParamIDs
                // "7,12" with arguments for parameters 7, 9 and 12 keeps the arguments for 7 and
                // 12 and leaves out the one for 9.
                var args = argByPID.ExtractByNames(parmIDs);
                RT_IDLIST_ArgItems = IDList.ToSerializedIDs(args, false);

                // RT_IDLIST_ArgValues is the same selection with every ParamQueryRef argument
                // removed.
                var argvals = args.Where(a => !(a is ParamQueryRef));
                RT_IDLIST_ArgValues = IDList.ToSerializedIDs(argvals, false);

                UserCredentials cred = GetMyUserCredential();
                // This is empty when no credential is linked, and otherwise the credential's
                // DisplayName.
                RT_LIST_CredNames = (cred == null ? "" : cred.DisplayName);
            }
            else
            {
                Log.DALVIREN.DbgAssertFormat("Zombie {0} in SetComputedProps", this);
            }
        }

        /// <summary>
        /// The method returns the first target linked to action whose ID appears in the
        /// comma-separated tids. It returns null when tids is null or empty, or when no linked
        /// target matches.
        /// </summary>
        public static TargetItem ValidateSelectedTarget(ActionContext action, string tids)
        {
            if (string.IsNullOrEmpty(tids))
            {
                return null;
            }
            else
            {
                var ids = IDList.ToIDs(tids, ',');
                // The order follows action.MyTargets, not tids: with tids "5,3" and linked targets
                // 3 then 5, target 3 is returned. IDs in tids that belong to no linked target are
                // ignored.
                return action.MyTargets.Where(tgt => ids.Contains(tgt.ID)).FirstOrDefault();
            }
        }
        #endregion

        #region Schema Properties

        /// <summary>
        /// These static handles for each registered property are assigned in
        /// InitializeSchema(false). Inheriting the base SchemaProperties also makes inherited
        /// entries such as RT_LIST_TargetNames reachable under this class's name.
        /// </summary>
        public class SchemaProperties : ActionContextItem.SchemaProperties
        {
            public static SchemaDataProperty ImportModules;
            public static SchemaDataProperty Published;
            public static SchemaDataProperty UsePSCore;
            public static SchemaDataProperty SelectTarget;
            public static SchemaDataProperty PSAuth;
            public static SchemaDataProperty Verbose;
            public static SchemaDataProperty Insensitive;
            public static SchemaDataProperty Owner;
            public static SchemaDataProperty Schedule;
            public static SchemaDataProperty IsScheduled;
            public static SchemaDataProperty ScheduleEnd;
            public static SchemaDataProperty ScheduleExcluded;
            public static SchemaDataProperty RT_ScheduleState;
            public static SchemaDataProperty PSConfigName;
            public static SchemaDataProperty ReportWidthLarge;
            public static SchemaDataProperty ReportSizeLarge;
            public static SchemaDataProperty SetChoice;
            public static SchemaDataProperty AddPSSnapIns;
            public static SchemaDataProperty TimeoutSecs;
            public static SchemaDataProperty CustomerValue;
            public static SchemaDataProperty UriApplicationName;
            public static SchemaDataProperty PreferMyUserCredential;
            public static SchemaDataProperty ParameterSetSelection;
            public static SchemaDataProperty AdminNotiRecs;
            public static SchemaDataProperty AdminNotiSwitcher;
            public static SchemaDataProperty DelegateRequireReason;
            public static SchemaDataProperty ImplicitRemoting;
            public static SchemaDataProperty ImplicitWithImport;
            public static SchemaDataProperty ImplicitImports;
            public static SchemaDataProperty SyncMode;
            public static SchemaDataProperty SyncAction;
            public static SchemaDataProperty SyncCountLimit;
            /// <summary>
            /// The navigation entries use three distinct types matching the AddNavRProperty,
            /// AddNavLProperty and AddNavMNProperty calls that assign them.
            /// </summary>
            public static SchemaNavRProperty MyArguments;
            public static SchemaNavLProperty MyUserCredential;
            public static SchemaNavMNProperty MyTargets;
            public static SchemaNavLProperty MySelectionChoice;
        }

        #endregion
    }
}
