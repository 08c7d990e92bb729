/*
 * ParamQueryRef is a parameter value entity that points to one selection, the set of possible
 * values, and to a list of ParamProxy inputs, and derives its read-only RT_ properties from that
 * selection. Stored properties skip unchanged values and otherwise write through their
 * SchemaProperties descriptors' SetData instead of touching the backing fields. The static
 * constructor registers only a partial schema; the first read of Schema finishes it and fills
 * SchemaProperties, which the setters depend on. Navigation getters pass their results through
 * virtual Filter hooks, and each computed getter navigates to MySelection again on every read.
 */
#pragma warning disable 1591

namespace Com.JalreNix.Base.ModelData {
	
	using global::System;
	using global::System.Linq;
	using global::System.Reflection;
	using global::System.Collections.Generic;
	using global::System.ComponentModel;
	using global::System.Linq.Expressions;
	using global::System.Diagnostics;
	using global::Com.JalreNix.Util.Entities.Framework;
	
	
	///<summary></summary>
	public class ParamQueryRef : Com.JalreNix.Base.ModelData.ParamValueItemImpl {
		
		#region Constructors
		
		/// <summary>
		/// Backing fields are set directly, bypassing SetData, so a new instance starts with empty
		/// strings, Editable false and a selection id of 0, the same id SetMySelection stores for a
		/// null selection.
		/// </summary>
		public ParamQueryRef() : 
				base() {
			this.LIST_InputRefs_PROP = "";
			this.Editable_PROP = false;
			this.ValInputNames_PROP = "";
			this.MySelection_ID_PROP = 0;
			this.IDLIST_MyMMInputRefs_PROP = "";
		}
		/// <summary>
		/// Passed to the EntitySchema constructor in InitializeSchema as the factory for new
		/// instances; 'new' hides the base class's CreateEntity.
		/// </summary>
		internal static new ParamQueryRef CreateEntity() {
			return new ParamQueryRef();
		}
		#endregion
		#region Simple Properties
		#region LIST_InputRefs
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string LIST_InputRefs_PROP;
		
		///<summary>Just passed on to delivered selection, to be used as input values</summary>
		public virtual string LIST_InputRefs {
			get {
				return this.LIST_InputRefs_PROP ;
			}
			set {
				// String equality compares content, so assigning an equal string never reaches
				// SetData.
				if ( this.LIST_InputRefs_PROP == value ) {return;}
				// The field is never assigned here; SchemaProperties.LIST_InputRefs is only
				// assigned once Schema has been read (InitializeSchema with partial false), so
				// that read must happen before this setter runs.
				SchemaProperties.LIST_InputRefs.SetData(this, value);
			}
		}
		#endregion
		#region Editable
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool Editable_PROP;
		
		///<summary>Set to true to allow users to edit the input values</summary>
		public virtual bool Editable {
			get {
				return this.Editable_PROP ;
			}
			set {
				if ( this.Editable_PROP == value ) {return;}
				SchemaProperties.Editable.SetData(this, value);
			}
		}
		#endregion
		#region ValInputNames
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string ValInputNames_PROP;
		
		///<summary>. If this value is a result of running a query, this property will hold the names of the inputs to the query.</summary>
		public virtual string ValInputNames {
			get {
				return this.ValInputNames_PROP ;
			}
			set {
				if ( this.ValInputNames_PROP == value ) {return;}
				SchemaProperties.ValInputNames.SetData(this, value);
			}
		}
		#endregion
		#region MySelection
		/// <summary>
		/// The set of possible values for this input
		/// 
		/// </summary>
		public virtual ISelection MySelection {
			get {
				return GetMySelection();
			}
			
			set {
				SetMySelection(value);
			}
		}
		
		/// <summary>
		/// The set of possible values for this input
		/// 
		/// </summary>
		public virtual ISelection GetMySelection() {
			ISelection result;
			// Resolves the selection through the MySelection navigation property, which
			// InitializeSchema binds to MySelection_ID_PROP, so the result follows the stored id.
			result = base.Navigate1<ISelection>(ISelection.Schema, SchemaProperties.MySelection);
			// Subclasses can override the hook to change or replace the navigated selection; the
			// default returns it unchanged.
			result = FilterGetMySelection(result);
			return result;
		}
		
		protected virtual ISelection FilterGetMySelection(ISelection result) {
			return result;
		}
		
		/// <summary>
		/// The set of possible values for this input
		/// 
		/// </summary>
		public virtual void SetMySelection(ISelection value) {
			// Only the id is stored: null becomes 0 and any other selection its ID, so a selection
			// with ID 42 leads to MySelection_ID = 42 and then SetData.
			this.MySelection_ID = value==null?0:value.ID;
		}
		
		/// <summary>
		/// The set of possible values for this input
		/// 
		/// </summary>
		public virtual long MySelection_ID {
			get {
				return this.MySelection_ID_PROP;
			}
			set {
				if ( this.MySelection_ID_PROP == value ) {return;}
				// Writes the id through the navigation descriptor rather than the field, like the
				// data setters, and is skipped when the id is unchanged.
				SchemaProperties.MySelection.SetData(this, value);;
			}
		}
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected long MySelection_ID_PROP;
		#endregion
		#region MyMMInputRefs
		/// <summary>
		/// Multiple Value Inputs that directly go into the query
		/// 
		/// </summary>
		public virtual IEnumerable<ParamProxy> MyMMInputRefs {
			get {
				return GetMyMMInputRefs();
			}
		}
		
		/// <summary>
		/// Multiple Value Inputs that directly go into the query
		/// 
		/// </summary>
		public virtual IEnumerable<ParamProxy> GetMyMMInputRefs() {
			IEnumerable<ParamProxy> result;
			// Reads the many-to-many link registered as MyMMInputRefs, whose ids live in
			// IDLIST_MyMMInputRefs_PROP.
			result = base.NavigateMM<ParamProxy>(SchemaProperties.MyMMInputRefs, false);
			result = FilterGetMyMMInputRefs(result);
			return result;
		}
		
		/// <summary>
		/// Subclass hook for the input list; the default passes the sequence through untouched.
		/// </summary>
		protected virtual IEnumerable<ParamProxy> FilterGetMyMMInputRefs(IEnumerable<ParamProxy> result) {
			return result;
		}
		
		/// <summary>
		/// Multiple Value Inputs that directly go into the query
		/// 
		/// </summary>
		public virtual void SetMyMMInputRefs(IEnumerable<ParamProxy> value) {
			// Replaces the linked ParamProxy set as a whole through the descriptor; there is no
			// per-item add or remove here.
			SchemaProperties.MyMMInputRefs.SetNavEntities(this, value);
		}
		
		/// <summary>
		/// Multiple Value Inputs that directly go into the query
		/// 
		/// </summary>
		public virtual string IDLIST_MyMMInputRefs {
			get {
				return this.IDLIST_MyMMInputRefs_PROP;
			}
			set {
				// The id list is compared as one string, so any textual difference, even only in
				// order, reaches SetData.
				if ( this.IDLIST_MyMMInputRefs_PROP == value ) {return;}
				SchemaProperties.MyMMInputRefs.SetData(this, value);;
			}
		}
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string IDLIST_MyMMInputRefs_PROP;
		#endregion
		#endregion
		#region Schema
		
		/// <summary>
		/// Builds the schema in two stages: partial (the default) only creates RawSchema; partial
		/// false also registers every property descriptor.
		/// </summary>
		private static void InitializeSchema(bool partial=true) {
			// The object cast makes this a reference check, unaffected by any == operator
			// EntitySchema may define.
			if ( (object)RawSchema == null ) {
				RawSchema = new EntitySchema(typeof(ParamQueryRef), CreateEntity, "paramqueryref", "ParamQueryRef");
			} 
			// The Partial guard is what keeps repeated Schema reads from registering the
			// properties a second time.
			if ( !partial && RawSchema.Partial ) {
				// Reading ParamValueItemImpl.Schema first completes the base schema, whose
				// properties this schema builds on.
				EntitySchema ent = RawSchema.FinishSchema(ParamValueItemImpl.Schema);
				SchemaProperties.LIST_InputRefs = ent.AddDataProperty(typeof(string), "LIST_InputRefs");
				SchemaProperties.Editable = ent.AddDataProperty(typeof(bool), "Editable");
				SchemaProperties.ValInputNames = ent.AddDataProperty(typeof(string), "ValInputNames");
				// Each RT_ entry is a data property tagged VIRTUAL, RUNTIME and COMPUTED; none has
				// a _PROP field, and its value comes from the getters further down.
				SchemaProperties.RT_InputNames = ent.AddDataProperty(typeof(string), "RT_InputNames");
				SchemaProperties.RT_InputNames.SetTag(DYNTAGS.VIRTUAL, true);
				SchemaProperties.RT_InputNames.SetTag(DYNTAGS.RUNTIME, true);
				SchemaProperties.RT_InputNames.SetTag(DYNTAGS.COMPUTED, true);
				SchemaProperties.RT_QueryName = ent.AddDataProperty(typeof(string), "RT_QueryName");
				SchemaProperties.RT_QueryName.SetTag(DYNTAGS.VIRTUAL, true);
				SchemaProperties.RT_QueryName.SetTag(DYNTAGS.RUNTIME, true);
				SchemaProperties.RT_QueryName.SetTag(DYNTAGS.COMPUTED, true);
				SchemaProperties.RT_Realtime = ent.AddDataProperty(typeof(bool), "RT_Realtime");
				SchemaProperties.RT_Realtime.SetTag(DYNTAGS.VIRTUAL, true);
				SchemaProperties.RT_Realtime.SetTag(DYNTAGS.RUNTIME, true);
				SchemaProperties.RT_Realtime.SetTag(DYNTAGS.COMPUTED, true);
				SchemaProperties.RT_Interactive = ent.AddDataProperty(typeof(bool), "RT_Interactive");
				SchemaProperties.RT_Interactive.SetTag(DYNTAGS.VIRTUAL, true);
				SchemaProperties.RT_Interactive.SetTag(DYNTAGS.RUNTIME, true);
				SchemaProperties.RT_Interactive.SetTag(DYNTAGS.COMPUTED, true);
				SchemaProperties.RT_AutoLoad = ent.AddDataProperty(typeof(bool), "RT_AutoLoad");
				SchemaProperties.RT_AutoLoad.SetTag(DYNTAGS.VIRTUAL, true);
				SchemaProperties.RT_AutoLoad.SetTag(DYNTAGS.RUNTIME, true);
				SchemaProperties.RT_AutoLoad.SetTag(DYNTAGS.COMPUTED, true);
				SchemaProperties.RT_IsValidator = ent.AddDataProperty(typeof(bool), "RT_IsValidator");
				SchemaProperties.RT_IsValidator.SetTag(DYNTAGS.VIRTUAL, true);
				SchemaProperties.RT_IsValidator.SetTag(DYNTAGS.RUNTIME, true);
				SchemaProperties.RT_IsValidator.SetTag(DYNTAGS.COMPUTED, true);
				SchemaProperties.RT_Dynamic = ent.AddDataProperty(typeof(bool), "RT_Dynamic");
				SchemaProperties.RT_Dynamic.SetTag(DYNTAGS.VIRTUAL, true);
				SchemaProperties.RT_Dynamic.SetTag(DYNTAGS.RUNTIME, true);
				SchemaProperties.RT_Dynamic.SetTag(DYNTAGS.COMPUTED, true);
				SchemaProperties.RT_DynamicTarget = ent.AddDataProperty(typeof(bool), "RT_DynamicTarget");
				SchemaProperties.RT_DynamicTarget.SetTag(DYNTAGS.VIRTUAL, true);
				SchemaProperties.RT_DynamicTarget.SetTag(DYNTAGS.RUNTIME, true);
				SchemaProperties.RT_DynamicTarget.SetTag(DYNTAGS.COMPUTED, true);
				SchemaProperties.RT_CachedKeySet = ent.AddDataProperty(typeof(string), "RT_CachedKeySet");
				SchemaProperties.RT_CachedKeySet.SetTag(DYNTAGS.VIRTUAL, true);
				SchemaProperties.RT_CachedKeySet.SetTag(DYNTAGS.RUNTIME, true);
				SchemaProperties.RT_CachedKeySet.SetTag(DYNTAGS.COMPUTED, true);
				SchemaProperties.RT_CachedDisplaySet = ent.AddDataProperty(typeof(string), "RT_CachedDisplaySet");
				SchemaProperties.RT_CachedDisplaySet.SetTag(DYNTAGS.VIRTUAL, true);
				SchemaProperties.RT_CachedDisplaySet.SetTag(DYNTAGS.RUNTIME, true);
				SchemaProperties.RT_CachedDisplaySet.SetTag(DYNTAGS.COMPUTED, true);
				// The backing field is named by string, so renaming MySelection_ID_PROP must be
				// matched here.
				SchemaProperties.MySelection = ent.AddNavLProperty("MySelection", ISelection.RawSchema, "MySelection_ID_PROP");
				// Many-to-many link to ParamProxy whose ids are held in the
				// IDLIST_MyMMInputRefs_PROP string; the IDLIST tag names the target type.
				SchemaProperties.MyMMInputRefs = ent.AddNavLMProperty("MyMMInputRefs", ParamProxy.RawSchema, "IDLIST_MyMMInputRefs_PROP");
				SchemaProperties.MyMMInputRefs.SetTag(DYNTAGS.IDLIST, "ParamProxy");
			}
			}
		
		/// <summary>
		/// Only the partial schema is created here, so the SchemaProperties fields stay null until
		/// Schema is read.
		/// </summary>
		static ParamQueryRef() {
			InitializeSchema(true);
		}
		
		#region Schema Properties
		
		/// <summary>
		/// Holds the static descriptors; deriving from the base SchemaProperties also makes
		/// inherited descriptors reachable by this name.
		/// </summary>
		public class SchemaProperties : ParamValueItemImpl.SchemaProperties {
			static public SchemaDataProperty LIST_InputRefs;
			static public SchemaDataProperty Editable;
			static public SchemaDataProperty ValInputNames;
			static public SchemaDataProperty RT_InputNames;
			static public SchemaDataProperty RT_QueryName;
			static public SchemaDataProperty RT_Realtime;
			static public SchemaDataProperty RT_Interactive;
			static public SchemaDataProperty RT_AutoLoad;
			static public SchemaDataProperty RT_IsValidator;
			static public SchemaDataProperty RT_Dynamic;
			static public SchemaDataProperty RT_DynamicTarget;
			static public SchemaDataProperty RT_CachedKeySet;
			static public SchemaDataProperty RT_CachedDisplaySet;
			static public SchemaNavLProperty MySelection;
			static public SchemaNavLMProperty MyMMInputRefs;
		}
		#endregion
		
		#region DOLPhin Database
		
		/// <summary>
		/// May still be partial; Schema is the accessor that guarantees a finished one.
		/// </summary>
		internal static EntitySchema RawSchema { get; private set; }
		
		
		/// <summary>
		/// Each read calls InitializeSchema(false); once finished, that call only repeats the null
		/// and Partial checks.
		/// </summary>
		public static EntitySchema Schema {
			get {
				InitializeSchema(partial: false);
				
				return RawSchema;
			}
		}
		#endregion
		#region Dynamic Attributes
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema {
			get {
				return Schema;
			}
		}
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public new EntitySchema StaticSchema {
			get {
				return Schema;
			}
		}
		#endregion
		#endregion
		
		#region COMPUTED Properties
		#region RT_StringVal
		
		///<summary>Is always empty</summary>
		public override string RT_StringVal {
			// Returns an empty string in every case, whatever the selection or inputs hold.
			get { 
				return ""; 
			}
			set { 
				// Computed setters ignore the value and only log a debug assertion naming this
				// entity.
				Com.JalreNix.Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set ParamQueryRef.RT_StringVal of {0} - read-only COMPUTED property!", this.ToStringD()); 
			}
		}
		#endregion
		#region RT_InputNames
		
		public virtual string RT_InputNames {
			get {
				// No caching: each read navigates to the selection again, so the result always
				// follows the current MySelection_ID.
				ISelection selection = this.MySelection;
				if ( selection == null ) {
					return ""; 
				} else {
					return selection.RT_InputNames;
				}
			}
			set { 
				Com.JalreNix.Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set ParamQueryRef.RT_InputNames of {0} - read-only COMPUTED property!", this.ToStringD()); 
			}
		}
		#endregion
		#region RT_QueryName
		
		/// <summary>
		/// Uses the selection's DisplayName, or "" when no selection is linked.
		/// </summary>
		public virtual string RT_QueryName {
			get {
				ISelection selection = this.MySelection;
				if ( selection == null ) {
					return ""; 
				} else {
					return selection.DisplayName;
				}
			}
			set { 
				Com.JalreNix.Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set ParamQueryRef.RT_QueryName of {0} - read-only COMPUTED property!", this.ToStringD()); 
			}
		}
		#endregion
		#region RT_Interactive
		
		/// <summary>
		/// Like the other boolean RT_ properties, this reports false when no selection is linked
		/// rather than failing.
		/// </summary>
		public virtual bool RT_Interactive {
			get {
				ISelection selection = this.MySelection;
				if ( selection == null ) {
					return false; 
				} else {
					return selection.Interactive;
				}
			}
			set { 
				Com.JalreNix.Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set ParamQueryRef.RT_Interactive of {0} - read-only COMPUTED property!", this.ToStringD()); 
			}
		}
		#endregion
		#region RT_AutoLoad
		
		public virtual bool RT_AutoLoad {
			get {
				ISelection selection = this.MySelection;
				if ( selection == null ) {
					return false; 
				} else {
					return selection.AutoLoad;
				}
			}
			set { 
				Com.JalreNix.Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set ParamQueryRef.RT_AutoLoad of {0} - read-only COMPUTED property!", this.ToStringD()); 
			}
		}
		#endregion
		#region RT_IsValidator
		
		public virtual bool RT_IsValidator {
			get {
				ISelection selection = this.MySelection;
				// The result is false in every case.
				return false;
			}
			set { 
				Com.JalreNix.Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set ParamQueryRef.RT_IsValidator of {0} - read-only COMPUTED property!", this.ToStringD()); 
			}
		}
		#endregion
		#region RT_Dynamic
		
		public virtual bool RT_Dynamic {
			get {
				ISelection selection = this.MySelection;
				if ( selection == null ) {
					return false; 
				} else {
					return selection.Dynamic;
				}
			}
			set { 
				Com.JalreNix.Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set ParamQueryRef.RT_Dynamic of {0} - read-only COMPUTED property!", this.ToStringD()); 
			}
		}
		#endregion
		#region RT_DynamicTarget
		
		public virtual bool RT_DynamicTarget {
			get {
				// The 'as' cast means only a SelectionQuery can report DynamicTarget; any other
				// ISelection, or none, gives false.
				SelectionQuery query = this.MySelection as SelectionQuery;
				if ( query == null ) {
					return false; 
				} else {
					return query.DynamicTarget;
				}
			}
			set { 
				Com.JalreNix.Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set ParamQueryRef.RT_DynamicTarget of {0} - read-only COMPUTED property!", this.ToStringD()); 
			}
		}
		#endregion
		#region RT_Realtime
		
		/// <summary>
		/// Mirrors the selection's Realtime flag, false without a selection.
		/// </summary>
		public virtual bool RT_Realtime {
			get {
				ISelection selection = this.MySelection;
				if ( selection == null ) {
					return false; 
				} else {
					return selection.Realtime;
				}
			}
			set { 
				Com.JalreNix.Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set ParamQueryRef.RT_Realtime of {0} - read-only COMPUTED property!", this.ToStringD()); 
			}
		}
		#endregion
		#region RT_CachedDisplaySet
		
		/// <summary>
		/// Passes the selection's cached display set through unchanged, "" when no selection is
		/// linked.
		/// </summary>
		public virtual string RT_CachedDisplaySet {
			get {
				ISelection selection = this.MySelection;
				if ( selection == null ) {
					return "";
				} else {
					return selection.RT_CachedDisplaySet;
				}
			}
			set { 
				Com.JalreNix.Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set ParamQueryRef.RT_CachedDisplaySet of {0} - read-only COMPUTED property!", this.ToStringD()); 
			}
		}
		#endregion
		#region RT_CachedKeySet
		
		public virtual string RT_CachedKeySet {
			get 
			{	
				// Same pattern for the key set: "" without a selection, otherwise the selection's
				// own RT_CachedKeySet.
				ISelection selection = this.MySelection;
				if ( selection == null ) {
					return "";
				} else {
					return selection.RT_CachedKeySet;
				}
			}
			set { 
				Com.JalreNix.Util.Logging.Log.DALVIREN.DbgAssertFormat("Don't set ParamQueryRef.RT_CachedKeySet of {0} - read-only COMPUTED property!", this.ToStringD()); 
			}
		}
		#endregion
		#endregion
	}
}

#pragma warning restore 1591
