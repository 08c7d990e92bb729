/*
 * Defines an entity type whose 34 settings (string, bool, int, long, DateTime and enum values)
 * live in protected backing fields and are exposed through properties. Getters read the fields
 * directly. Most setters skip unchanged values and pass new ones to a static SchemaDataProperty
 * held in the nested SchemaProperties class; the two ID setters write their own fields instead.
 * The EntitySchema is built in two steps: the static constructor creates a partial schema, and the
 * first read of Schema finishes it from the ActionContextItem schema and registers every property.
 * A setter given a new value relies on that second step having filled SchemaProperties.
 */
using System;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util;

namespace Com.JalreNix.UI.ClientModel
{
   /// <summary>
   /// This Action inherits behavior from <see cref="Com.JalreNix.UI.ClientModel.ActionContextItem"/>
   /// </summary>
   /// <seealso cref="Com.JalreNix.UI.ClientModel.ActionContextItem"/>
   public  class ActionContext : ActionContextItem
   {
      /// <summary>
      /// These backing fields are hidden from debugger variable windows, so an inspected instance
      /// shows each value once, through its property. The constructor fills them with defaults and
      /// the getters return them as they stand. Apart from the two ID setters, no code in this
      /// class writes them after construction, because the other setters hand new values to
      /// SchemaProperties instead.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected string ImportModules_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool Published_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool UsePSCore_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool SelectTarget_PROP;
      /// <summary>
      /// Held as the AuthMethod enum, but InitializeSchema registers PSAuth with typeof(int), not
      /// typeof(AuthMethod); the same holds for the other enum-typed fields.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected AuthMethod PSAuth_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool Verbose_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool Insensitive_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected string Owner_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected string Schedule_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool IsScheduled_PROP;
      /// <summary>
      /// Starts at default(DateTime). The setter's equality check on this field compares Ticks only
      /// and ignores Kind.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected DateTime ScheduleEnd_PROP;
      /// <summary>
      /// A long, registered as typeof(long), unlike the int-typed counters TimeoutSecs,
      /// CustomerValue and SyncCountLimit.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected long ScheduleExcluded_PROP;
      /// <summary>
      /// Enum-typed like PSAuth; it starts at ScheduleFeedback.schOK and is registered as
      /// typeof(int).
      /// </summary>
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected ScheduleFeedback RT_ScheduleState_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected string PSConfigName_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool ReportWidthLarge_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool ReportSizeLarge_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected string SetChoice_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected string AddPSSnapIns_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected int TimeoutSecs_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected int CustomerValue_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected string UriApplicationName_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool PreferMyUserCredential_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected string ParameterSetSelection_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected string AdminNotiRecs_PROP;
      /// <summary>
      /// Held as ImplicationType but registered as typeof(int), like the other enum fields.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected ImplicationType AdminNotiSwitcher_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool DelegateRequireReason_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool ImplicitRemoting_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected bool ImplicitWithImport_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected string ImplicitImports_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected ActionSyncMode SyncMode_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected ActionSyncAction SyncAction_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected int SyncCountLimit_PROP;
      /// <summary>
      /// A long identifier that its property setter writes directly, unlike the fields above. It
      /// starts at 0 and is registered as typeof(long), like MySelectionChoice_ID_PROP below.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected long MyUserCredential_ID_PROP;
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      protected long MySelectionChoice_ID_PROP;



      /// <summary>
      /// Initializes a new instance of <see cref="Com.JalreNix.UI.ClientModel.ActionContext"/>
      /// </summary>
      public  ActionContext()
            :base()
      {
         // ActionContext_DefaultPropertyValueInit:
         ImportModules_PROP = "";
         // Defaults are written to the fields directly, not through the properties, so
         // construction neither calls SetData nor needs the SchemaProperties fields. In this file
         // those fields are assigned only when Schema is first read. Every string field starts as
         // "" rather than null, so a string getter on a fresh instance returns an empty string.
         Published_PROP = false;
         UsePSCore_PROP = false;
         SelectTarget_PROP = false;
         // Enum fields get named members as defaults, here AuthMethod.Basic. Setting PSAuth to
         // AuthMethod.Basic on a fresh instance therefore returns early in the setter.
         PSAuth_PROP = AuthMethod.Basic;
         Verbose_PROP = false;
         Insensitive_PROP = false;
         Owner_PROP = "";
         Schedule_PROP = "";
         IsScheduled_PROP = false;
         // default(DateTime) equals DateTime.MinValue, so ScheduleEnd compares equal to
         // DateTime.MinValue until it is changed.
         ScheduleEnd_PROP = default(DateTime);
         ScheduleExcluded_PROP = 0;
         // A fresh instance reports ScheduleFeedback.schOK until a setter call gets through.
         RT_ScheduleState_PROP = ScheduleFeedback.schOK;
         PSConfigName_PROP = "";
         ReportWidthLarge_PROP = false;
         ReportSizeLarge_PROP = false;
         SetChoice_PROP = "";
         AddPSSnapIns_PROP = "";
         // Numeric fields start at 0, so assigning 0 to TimeoutSecs, CustomerValue or
         // SyncCountLimit on a new instance is stopped by the setters' equality check.
         TimeoutSecs_PROP = 0;
         CustomerValue_PROP = 0;
         UriApplicationName_PROP = "";
         PreferMyUserCredential_PROP = false;
         ParameterSetSelection_PROP = "";
         AdminNotiRecs_PROP = "";
         // AdminNotiSwitcher starts at ImplicationType.Never.
         AdminNotiSwitcher_PROP = ImplicationType.Never;
         DelegateRequireReason_PROP = false;
         ImplicitRemoting_PROP = false;
         ImplicitWithImport_PROP = false;
         ImplicitImports_PROP = "";
         // SyncMode starts at asmOff and SyncAction at asaCancel; SyncCountLimit below starts at
         // 0.
         SyncMode_PROP = ActionSyncMode.asmOff;
         SyncAction_PROP = ActionSyncAction.asaCancel;
         SyncCountLimit_PROP = 0;
         // Both ID fields start at 0. Their setters write the field themselves, so setting either
         // one to 0 on a new instance changes nothing.
         MyUserCredential_ID_PROP = 0;
         MySelectionChoice_ID_PROP = 0;
      }



      #region Autogen Section

      /// <summary>
      /// Implements IFactory.CreateEntity
      /// </summary>
      /// <returns>The new Entity</returns>
      /// <exclude/>
      internal static ActionContext CreateEntity()
      {
         // This is the factory passed to the EntitySchema constructor in InitializeSchema. Each
         // call returns a new instance carrying the constructor's defaults.
         return new ActionContext();
      }

      #region Entity-properties



      /// <summary>
      /// ImportModules
      /// </summary>
      public string ImportModules
      {
         // Getters read the backing field without touching the schema, so they work even before
         // Schema has been read.
         get
         {
            return ImportModules_PROP;
         }
         set
         {
            // For strings, == compares contents ordinally, so an equal string skips SetData. ""
            // and null are not equal: assigning null to a fresh ImportModules, which holds "",
            // reaches SetData.
            if (ImportModules_PROP == value)
               return;
            
            // The backing field is not assigned here; the new value goes only to
            // SchemaProperties.ImportModules.SetData, together with this instance. In this file
            // that static field is set only by InitializeSchema's full branch, so Schema must have
            // been read before a differing value is assigned.
            SchemaProperties.ImportModules.SetData(this, value);
         }
      }
      /// <summary>
      /// Published
      /// </summary>
      public bool Published
      {
         get
         {
            return Published_PROP;
         }
         set
         {
            // Example: on a new instance Published is false. Setting false returns here and
            // SetData is not called, while setting true continues to SetData.
            if (Published_PROP == value)
               return;
            
            SchemaProperties.Published.SetData(this, value);
         }
      }
      /// <summary>
      /// UsePSCore
      /// </summary>
      public bool UsePSCore
      {
         get
         {
            return UsePSCore_PROP;
         }
         set
         {
            if (UsePSCore_PROP == value)
               return;
            
            SchemaProperties.UsePSCore.SetData(this, value);
         }
      }
      /// <summary>
      /// SelectTarget
      /// </summary>
      public bool SelectTarget
      {
         get
         {
            return SelectTarget_PROP;
         }
         set
         {
            if (SelectTarget_PROP == value)
               return;
            
            SchemaProperties.SelectTarget.SetData(this, value);
         }
      }
      /// <summary>
      /// PSAuth
      /// </summary>
      public AuthMethod PSAuth
      {
         get
         {
            return PSAuth_PROP;
         }
         set
         {
            if (PSAuth_PROP == value)
               return;
            
            // The value is passed as an AuthMethod even though the schema property was registered
            // with typeof(int).
            SchemaProperties.PSAuth.SetData(this, value);
         }
      }
      /// <summary>
      /// Verbose
      /// </summary>
      public bool Verbose
      {
         get
         {
            return Verbose_PROP;
         }
         set
         {
            if (Verbose_PROP == value)
               return;
            
            SchemaProperties.Verbose.SetData(this, value);
         }
      }
      /// <summary>
      /// Insensitive
      /// </summary>
      public bool Insensitive
      {
         get
         {
            return Insensitive_PROP;
         }
         set
         {
            if (Insensitive_PROP == value)
               return;
            
            SchemaProperties.Insensitive.SetData(this, value);
         }
      }
      /// <summary>
      /// Owner
      /// </summary>
      public string Owner
      {
         get
         {
            return Owner_PROP;
         }
         set
         {
            if (Owner_PROP == value)
               return;
            
            SchemaProperties.Owner.SetData(this, value);
         }
      }
      /// <summary>
      /// Zeitplan
      /// </summary>
      public string Schedule
      {
         get
         {
            return Schedule_PROP;
         }
         set
         {
            // Like every string setter here, the check is case-sensitive: changing "a" to "A"
            // counts as a change and calls SetData.
            if (Schedule_PROP == value)
               return;
            
            SchemaProperties.Schedule.SetData(this, value);
         }
      }
      /// <summary>
      /// Geplant?
      /// </summary>
      public bool IsScheduled
      {
         get
         {
            return IsScheduled_PROP;
         }
         set
         {
            if (IsScheduled_PROP == value)
               return;
            
            SchemaProperties.IsScheduled.SetData(this, value);
         }
      }
      /// <summary>
      /// Endzeitpunkt
      /// </summary>
      public DateTime ScheduleEnd
      {
         get
         {
            return ScheduleEnd_PROP;
         }
         set
         {
            // DateTime == compares Ticks only. A value with the same Ticks but a different Kind
            // counts as unchanged and never reaches SetData.
            if (ScheduleEnd_PROP == value)
               return;
            
            SchemaProperties.ScheduleEnd.SetData(this, value);
         }
      }
      /// <summary>
      /// Schedule Excluded
      /// </summary>
      public long ScheduleExcluded
      {
         get
         {
            return ScheduleExcluded_PROP;
         }
         set
         {
            if (ScheduleExcluded_PROP == value)
               return;
            
            SchemaProperties.ScheduleExcluded.SetData(this, value);
         }
      }
      /// <summary>
      /// Schedule State
      /// </summary>
      public ScheduleFeedback RT_ScheduleState
      {
         get
         {
            return RT_ScheduleState_PROP;
         }
         set
         {
            if (RT_ScheduleState_PROP == value)
               return;
            
            // RT_ScheduleState goes through SetData like the settings above, although its schema
            // type is int.
            SchemaProperties.RT_ScheduleState.SetData(this, value);
         }
      }
      /// <summary>
      /// PSConfigName
      /// </summary>
      public string PSConfigName
      {
         get
         {
            return PSConfigName_PROP;
         }
         set
         {
            if (PSConfigName_PROP == value)
               return;
            
            SchemaProperties.PSConfigName.SetData(this, value);
         }
      }
      /// <summary>
      /// ReportWidthLarge
      /// </summary>
      public bool ReportWidthLarge
      {
         get
         {
            return ReportWidthLarge_PROP;
         }
         set
         {
            if (ReportWidthLarge_PROP == value)
               return;
            
            SchemaProperties.ReportWidthLarge.SetData(this, value);
         }
      }
      /// <summary>
      /// ReportSizeLarge
      /// </summary>
      public bool ReportSizeLarge
      {
         get
         {
            return ReportSizeLarge_PROP;
         }
         set
         {
            if (ReportSizeLarge_PROP == value)
               return;
            
            SchemaProperties.ReportSizeLarge.SetData(this, value);
         }
      }
      /// <summary>
      /// SetChoice
      /// </summary>
      public string SetChoice
      {
         get
         {
            return SetChoice_PROP;
         }
         set
         {
            if (SetChoice_PROP == value)
               return;
            
            SchemaProperties.SetChoice.SetData(this, value);
         }
      }
      /// <summary>
      /// AddPSSnapIns
      /// </summary>
      public string AddPSSnapIns
      {
         get
         {
            return AddPSSnapIns_PROP;
         }
         set
         {
            if (AddPSSnapIns_PROP == value)
               return;
            
            SchemaProperties.AddPSSnapIns.SetData(this, value);
         }
      }
      /// <summary>
      /// TimeoutSecs
      /// </summary>
      public int TimeoutSecs
      {
         get
         {
            return TimeoutSecs_PROP;
         }
         set
         {
            // Any int passes this check, including negative values; the setter itself applies no
            // range check before SetData.
            if (TimeoutSecs_PROP == value)
               return;
            
            SchemaProperties.TimeoutSecs.SetData(this, value);
         }
      }
      /// <summary>
      /// CustomerValue
      /// </summary>
      public int CustomerValue
      {
         get
         {
            return CustomerValue_PROP;
         }
         set
         {
            if (CustomerValue_PROP == value)
               return;
            
            SchemaProperties.CustomerValue.SetData(this, value);
         }
      }
      /// <summary>
      /// Uri_ApplicationName
      /// </summary>
      public string UriApplicationName
      {
         get
         {
            return UriApplicationName_PROP;
         }
         set
         {
            if (UriApplicationName_PROP == value)
               return;
            
            SchemaProperties.UriApplicationName.SetData(this, value);
         }
      }
      /// <summary>
      /// PreferMyUserCredential
      /// </summary>
      public bool PreferMyUserCredential
      {
         get
         {
            return PreferMyUserCredential_PROP;
         }
         set
         {
            if (PreferMyUserCredential_PROP == value)
               return;
            
            SchemaProperties.PreferMyUserCredential.SetData(this, value);
         }
      }
      /// <summary>
      /// ParameterSetSelection
      /// </summary>
      public string ParameterSetSelection
      {
         get
         {
            return ParameterSetSelection_PROP;
         }
         set
         {
            if (ParameterSetSelection_PROP == value)
               return;
            
            SchemaProperties.ParameterSetSelection.SetData(this, value);
         }
      }
      /// <summary>
      /// Admin notifikation recipients
      /// </summary>
      public string AdminNotiRecs
      {
         get
         {
            return AdminNotiRecs_PROP;
         }
         set
         {
            if (AdminNotiRecs_PROP == value)
               return;
            
            SchemaProperties.AdminNotiRecs.SetData(this, value);
         }
      }
      /// <summary>
      /// AdminNotiSwitcher
      /// </summary>
      public ImplicationType AdminNotiSwitcher
      {
         get
         {
            return AdminNotiSwitcher_PROP;
         }
         set
         {
            if (AdminNotiSwitcher_PROP == value)
               return;
            
            SchemaProperties.AdminNotiSwitcher.SetData(this, value);
         }
      }
      /// <summary>
      /// DelegateRequireReason
      /// </summary>
      public bool DelegateRequireReason
      {
         get
         {
            return DelegateRequireReason_PROP;
         }
         set
         {
            if (DelegateRequireReason_PROP == value)
               return;
            
            SchemaProperties.DelegateRequireReason.SetData(this, value);
         }
      }
      /// <summary>
      /// ImplicitRemoting
      /// </summary>
      public bool ImplicitRemoting
      {
         get
         {
            return ImplicitRemoting_PROP;
         }
         set
         {
            if (ImplicitRemoting_PROP == value)
               return;
            
            SchemaProperties.ImplicitRemoting.SetData(this, value);
         }
      }
      /// <summary>
      /// ImplicitWithImport
      /// </summary>
      public bool ImplicitWithImport
      {
         get
         {
            return ImplicitWithImport_PROP;
         }
         set
         {
            if (ImplicitWithImport_PROP == value)
               return;
            
            SchemaProperties.ImplicitWithImport.SetData(this, value);
         }
      }
      /// <summary>
      /// ImplicitImports
      /// </summary>
      public string ImplicitImports
      {
         get
         {
            return ImplicitImports_PROP;
         }
         set
         {
            if (ImplicitImports_PROP == value)
               return;
            
            SchemaProperties.ImplicitImports.SetData(this, value);
         }
      }
      /// <summary>
      /// SyncMode
      /// </summary>
      public ActionSyncMode SyncMode
      {
         get
         {
            return SyncMode_PROP;
         }
         set
         {
            if (SyncMode_PROP == value)
               return;
            
            SchemaProperties.SyncMode.SetData(this, value);
         }
      }
      /// <summary>
      /// SyncAction
      /// </summary>
      public ActionSyncAction SyncAction
      {
         get
         {
            return SyncAction_PROP;
         }
         set
         {
            if (SyncAction_PROP == value)
               return;
            
            SchemaProperties.SyncAction.SetData(this, value);
         }
      }
      /// <summary>
      /// SyncCountLimit
      /// </summary>
      public int SyncCountLimit
      {
         get
         {
            return SyncCountLimit_PROP;
         }
         set
         {
            if (SyncCountLimit_PROP == value)
               return;
            
            SchemaProperties.SyncCountLimit.SetData(this, value);
         }
      }
      /// <summary>
      /// myUserCredential
      /// </summary>
      public virtual long MyUserCredential_ID
      {
         get
         {
            return MyUserCredential_ID_PROP;
         }
         set
         {
            if (MyUserCredential_ID_PROP == value)
               return;
            
            // Unlike the setters above, the ID setters write the field directly and call no
            // SchemaDataProperty, even though InitializeSchema registers MyUserCredential_ID in
            // the schema. They are virtual, so a derived type can replace this behaviour.
            MyUserCredential_ID_PROP = value;
         }
      }
      /// <summary>
      /// MySelectionChoice
      /// </summary>
      public virtual long MySelectionChoice_ID
      {
         get
         {
            return MySelectionChoice_ID_PROP;
         }
         set
         {
            if (MySelectionChoice_ID_PROP == value)
               return;
            
            // The same direct write as MyUserCredential_ID: no SetData call, and no dependence on
            // Schema having been read.
            MySelectionChoice_ID_PROP = value;
         }
      }


      #endregion

      #region Entity Schema


      /// <summary>
      /// Initializes the Schema;
      /// </summary>
      /// <param name="partial">TRUE if a partial schema is okay</param>
      private static void InitializeSchema(bool partial = true)
      {
         // Creates the schema object once, passing the type, the CreateEntity factory, a lowercase
         // name and a display name. Later calls keep the existing RawSchema.
         if (RawSchema == null)
            RawSchema = new EntitySchema(typeof(ActionContext), CreateEntity, "actioncontext", "ActionContext");

         // Completion runs only when the caller asks for a full schema and RawSchema still reports
         // itself partial. The static constructor passes true, so it only creates the schema. The
         // Schema getter passes false, which triggers completion on the first read.
         if (!partial && RawSchema.Partial)
         {
            // Reading ActionContextItem.Schema runs the base type's own Schema getter first, so
            // the base schema is complete before it is passed to FinishSchema. The properties
            // below are added to the schema that FinishSchema returns.
            var inheritedSchema = RawSchema.FinishSchema(ActionContextItem.Schema);

            // Registers all 34 data properties in the same order as the backing fields, with names
            // equal to the C# property names. Each returned SchemaDataProperty is stored in the
            // static field its setter uses, so a property missing from this list would leave its
            // setter with a null SchemaProperties field.
            SchemaProperties.ImportModules = inheritedSchema.AddDataProperty(typeof(string), "ImportModules");
            SchemaProperties.Published = inheritedSchema.AddDataProperty(typeof(bool), "Published");
            SchemaProperties.UsePSCore = inheritedSchema.AddDataProperty(typeof(bool), "UsePSCore");
            SchemaProperties.SelectTarget = inheritedSchema.AddDataProperty(typeof(bool), "SelectTarget");
            // Enum-typed properties are registered as typeof(int): PSAuth here, and
            // RT_ScheduleState, AdminNotiSwitcher, SyncMode and SyncAction below.
            SchemaProperties.PSAuth = inheritedSchema.AddDataProperty(typeof(int), "PSAuth");
            SchemaProperties.Verbose = inheritedSchema.AddDataProperty(typeof(bool), "Verbose");
            SchemaProperties.Insensitive = inheritedSchema.AddDataProperty(typeof(bool), "Insensitive");
            SchemaProperties.Owner = inheritedSchema.AddDataProperty(typeof(string), "Owner");
            SchemaProperties.Schedule = inheritedSchema.AddDataProperty(typeof(string), "Schedule");
            SchemaProperties.IsScheduled = inheritedSchema.AddDataProperty(typeof(bool), "IsScheduled");
            // ScheduleEnd is the only DateTime property in the list.
            SchemaProperties.ScheduleEnd = inheritedSchema.AddDataProperty(typeof(DateTime), "ScheduleEnd");
            // ScheduleExcluded is registered as typeof(long), matching its field.
            SchemaProperties.ScheduleExcluded = inheritedSchema.AddDataProperty(typeof(long), "ScheduleExcluded");
            SchemaProperties.RT_ScheduleState = inheritedSchema.AddDataProperty(typeof(int), "RT_ScheduleState");
            SchemaProperties.PSConfigName = inheritedSchema.AddDataProperty(typeof(string), "PSConfigName");
            SchemaProperties.ReportWidthLarge = inheritedSchema.AddDataProperty(typeof(bool), "ReportWidthLarge");
            SchemaProperties.ReportSizeLarge = inheritedSchema.AddDataProperty(typeof(bool), "ReportSizeLarge");
            SchemaProperties.SetChoice = inheritedSchema.AddDataProperty(typeof(string), "SetChoice");
            SchemaProperties.AddPSSnapIns = inheritedSchema.AddDataProperty(typeof(string), "AddPSSnapIns");
            SchemaProperties.TimeoutSecs = inheritedSchema.AddDataProperty(typeof(int), "TimeoutSecs");
            SchemaProperties.CustomerValue = inheritedSchema.AddDataProperty(typeof(int), "CustomerValue");
            SchemaProperties.UriApplicationName = inheritedSchema.AddDataProperty(typeof(string), "UriApplicationName");
            SchemaProperties.PreferMyUserCredential = inheritedSchema.AddDataProperty(typeof(bool), "PreferMyUserCredential");
            SchemaProperties.ParameterSetSelection = inheritedSchema.AddDataProperty(typeof(string), "ParameterSetSelection");
            SchemaProperties.AdminNotiRecs = inheritedSchema.AddDataProperty(typeof(string), "AdminNotiRecs");
            SchemaProperties.AdminNotiSwitcher = inheritedSchema.AddDataProperty(typeof(int), "AdminNotiSwitcher");
            SchemaProperties.DelegateRequireReason = inheritedSchema.AddDataProperty(typeof(bool), "DelegateRequireReason");
            SchemaProperties.ImplicitRemoting = inheritedSchema.AddDataProperty(typeof(bool), "ImplicitRemoting");
            SchemaProperties.ImplicitWithImport = inheritedSchema.AddDataProperty(typeof(bool), "ImplicitWithImport");
            SchemaProperties.ImplicitImports = inheritedSchema.AddDataProperty(typeof(string), "ImplicitImports");
            SchemaProperties.SyncMode = inheritedSchema.AddDataProperty(typeof(int), "SyncMode");
            SchemaProperties.SyncAction = inheritedSchema.AddDataProperty(typeof(int), "SyncAction");
            SchemaProperties.SyncCountLimit = inheritedSchema.AddDataProperty(typeof(int), "SyncCountLimit");
            // The two ID properties are registered like the rest, even though their setters never
            // call SetData.
            SchemaProperties.MyUserCredential_ID = inheritedSchema.AddDataProperty(typeof(long), "MyUserCredential_ID");
            SchemaProperties.MySelectionChoice_ID = inheritedSchema.AddDataProperty(typeof(long), "MySelectionChoice_ID");
         }
      }



      /// <summary>
      /// C# runs this static constructor once, before the first instance is created or any static
      /// member is used, so RawSchema is non-null whenever other code in the class reads it.
      /// </summary>
      static ActionContext()
      {
         // Passing true creates only the partial schema; the SchemaProperties fields stay
         // unassigned until Schema is read.
         InitializeSchema(true);
      }



      /// <summary>
      /// Holds the schema in whatever state it is in. Unlike Schema, reading it does not complete
      /// it, so internal callers may see it partial, with SchemaProperties still null.
      /// </summary>
      internal static EntitySchema RawSchema { get; private set; }



      /// <summary>
      /// Returns the Schema for the entity
      /// </summary>
      public static new EntitySchema Schema
      {
         // The new modifier hides ActionContextItem.Schema: code naming ActionContextItem.Schema
         // gets the base schema, while ActionContext.Schema gets this one.
         get
         {
            // Every read calls InitializeSchema(false). Once RawSchema no longer reports Partial,
            // both guards are passed over and the call does no work.
            InitializeSchema(false);
            // Returns the same RawSchema object the static constructor created, completed by the
            // call above.
            return RawSchema;
         }
      }




      /// <summary>
      /// An override, so code holding only an ActionContextItem reference reaches this type's
      /// completed schema through VirtualSchema. Like the backing fields, it is hidden from
      /// debugger windows.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      public override EntitySchema VirtualSchema { get { return Schema; } }

      /// <summary>
      /// An instance shortcut to the static Schema; reading it also completes the schema on first
      /// use.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      public EntitySchema StaticSchema { get { return Schema; } }

   /// <summary>
   /// This class provides Schema field specifications for the Entity
   /// </summary>
   public new class SchemaProperties : ActionContextItem.SchemaProperties
   {
      /// <summary>
      /// Schema specification for the property 'ImportModules'
      ///
      /// </summary>
      public static SchemaDataProperty ImportModules;



      /// <summary>
      /// Schema specification for the property 'Published'
      ///
      /// </summary>
      public static SchemaDataProperty Published;



      /// <summary>
      /// Schema specification for the property 'UsePSCore'
      ///
      /// </summary>
      public static SchemaDataProperty UsePSCore;



      /// <summary>
      /// Schema specification for the property 'SelectTarget'
      ///
      /// </summary>
      public static SchemaDataProperty SelectTarget;



      /// <summary>
      /// Schema specification for the property 'PSAuth'
      ///
      /// </summary>
      public static SchemaDataProperty PSAuth;



      /// <summary>
      /// Schema specification for the property 'Verbose'
      ///
      /// </summary>
      public static SchemaDataProperty Verbose;



      /// <summary>
      /// Schema specification for the property 'Insensitive'
      ///
      /// </summary>
      public static SchemaDataProperty Insensitive;



      /// <summary>
      /// Schema specification for the property 'Owner'
      ///
      /// </summary>
      public static SchemaDataProperty Owner;



      /// <summary>
      /// Schema specification for the property 'Schedule'
      ///
      /// </summary>
      public static SchemaDataProperty Schedule;



      /// <summary>
      /// Schema specification for the property 'IsScheduled'
      ///
      /// </summary>
      public static SchemaDataProperty IsScheduled;



      /// <summary>
      /// Schema specification for the property 'ScheduleEnd'
      ///
      /// </summary>
      public static SchemaDataProperty ScheduleEnd;



      /// <summary>
      /// Schema specification for the property 'ScheduleExcluded'
      ///
      /// </summary>
      public static SchemaDataProperty ScheduleExcluded;



      /// <summary>
      /// Schema specification for the property 'RT_ScheduleState'
      ///
      /// </summary>
      public static SchemaDataProperty RT_ScheduleState;



      /// <summary>
      /// Schema specification for the property 'PSConfigName'
      ///
      /// </summary>
      public static SchemaDataProperty PSConfigName;



      /// <summary>
      /// Schema specification for the property 'ReportWidthLarge'
      ///
      /// </summary>
      public static SchemaDataProperty ReportWidthLarge;



      /// <summary>
      /// Schema specification for the property 'ReportSizeLarge'
      ///
      /// </summary>
      public static SchemaDataProperty ReportSizeLarge;



      /// <summary>
      /// Schema specification for the property 'SetChoice'
      ///
      /// </summary>
      public static SchemaDataProperty SetChoice;



      /// <summary>
      /// Schema specification for the property 'AddPSSnapIns'
      ///
      /// </summary>
      public static SchemaDataProperty AddPSSnapIns;



      /// <summary>
      /// Schema specification for the property 'TimeoutSecs'
      ///
      /// </summary>
      public static SchemaDataProperty TimeoutSecs;



      /// <summary>
      /// Schema specification for the property 'CustomerValue'
      ///
      /// </summary>
      public static SchemaDataProperty CustomerValue;



      /// <summary>
      /// Schema specification for the property 'UriApplicationName'
      ///
      /// </summary>
      public static SchemaDataProperty UriApplicationName;



      /// <summary>
      /// Schema specification for the property 'PreferMyUserCredential'
      ///
      /// </summary>
      public static SchemaDataProperty PreferMyUserCredential;



      /// <summary>
      /// Schema specification for the property 'ParameterSetSelection'
      ///
      /// </summary>
      public static SchemaDataProperty ParameterSetSelection;



      /// <summary>
      /// Schema specification for the property 'AdminNotiRecs'
      ///
      /// </summary>
      public static SchemaDataProperty AdminNotiRecs;



      /// <summary>
      /// Schema specification for the property 'AdminNotiSwitcher'
      ///
      /// </summary>
      public static SchemaDataProperty AdminNotiSwitcher;



      /// <summary>
      /// Schema specification for the property 'DelegateRequireReason'
      ///
      /// </summary>
      public static SchemaDataProperty DelegateRequireReason;



      /// <summary>
      /// Schema specification for the property 'ImplicitRemoting'
      ///
      /// </summary>
      public static SchemaDataProperty ImplicitRemoting;



      /// <summary>
      /// Schema specification for the property 'ImplicitWithImport'
      ///
      /// </summary>
      public static SchemaDataProperty ImplicitWithImport;



      /// <summary>
      /// Schema specification for the property 'ImplicitImports'
      ///
      /// </summary>
      public static SchemaDataProperty ImplicitImports;



      /// <summary>
      /// Schema specification for the property 'SyncMode'
      ///
      /// </summary>
      public static SchemaDataProperty SyncMode;



      /// <summary>
      /// Schema specification for the property 'SyncAction'
      ///
      /// </summary>
      public static SchemaDataProperty SyncAction;



      /// <summary>
      /// Schema specification for the property 'SyncCountLimit'
      ///
      /// </summary>
      public static SchemaDataProperty SyncCountLimit;



      /// <summary>
      /// Schema specification for the property 'MyUserCredential_ID'
      ///
      /// </summary>
      public static SchemaDataProperty MyUserCredential_ID;



      /// <summary>
      /// Schema specification for the property 'MySelectionChoice_ID'
      ///
      /// </summary>
      public static SchemaDataProperty MySelectionChoice_ID;



      /// Empty default constructor
      public SchemaProperties()
      {
      }
   }

      #endregion

      #endregion

   }
}
