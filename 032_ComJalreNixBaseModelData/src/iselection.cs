/*
 * Defines a selection entity whose settings flags, timing values and runtime cache status each
 * live in a protected backing field behind a virtual property. Writes to those properties are
 * passed to the matching descriptor in the nested SchemaProperties class. The schema is built in
 * two stages. The static constructor only creates the raw schema, and the first read of Schema
 * (directly or through VirtualSchema or StaticSchema) finishes it and assigns the descriptors,
 * which stay null until then. ParamQueryRefs links the selection to ParamQueryRef entities, from
 * which SetComputedProps derives the serialized action ID list alongside owner and tag names,
 * while PropagateCacheStatus copies cache state between selections and UseFileCache decides
 * whether a file cache applies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base;

namespace Com.JalreNix.Base.ModelData {
	/// <summary>
	/// SetComputedProps and UseFileCache branch on whether the instance is also a SelectionChoice
	/// or a SelectionQuery, tested with type patterns.
	/// </summary>
	public class ISelection :  BaseOwnedEntity  , IIDListTags {

//##section1[
//##section1]
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  int CacheIntervalMins_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  bool MemCacheOnly_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  bool Interactive_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  bool Verbose_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  bool FilterWithCase_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  bool FilterWithKeys_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  bool Realtime_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  bool Dynamic_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  bool AutoLoad_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  int ResponseTimeSec_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  string RT_InputNames_PROP ;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  bool RT_Cached_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  bool RT_CacheDirty_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  DateTime RT_CacheRefreshed_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  int RT_CachedCount_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  string RT_CachedKeySet_PROP ;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  string RT_CachedDisplaySet_PROP ;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  string RT_LastErrorMsg_PROP ;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  DateTime RT_LastErrorTime_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  int RT_LastResponseTimeMS_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  string RT_IDLIST_ActionIDs_PROP ;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  string IDLIST_Tags_PROP ;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected  string RT_LIST_TagNames_PROP ;

		/// <summary>
		/// Every string field starts as an empty string rather than null, and both DateTime fields
		/// start at DateTime.MinValue. The fields are assigned directly here, not through
		/// SchemaProperties, whose descriptors may not exist yet when an instance is created.
		/// </summary>
		public ISelection() 
		    :base() {
		    CacheIntervalMins_PROP = (int)0;
		    MemCacheOnly_PROP = (bool)false;
		    Interactive_PROP = (bool)false;
		    Verbose_PROP = (bool)false;
		    FilterWithCase_PROP = (bool)false;
		    FilterWithKeys_PROP = (bool)false;
		    Realtime_PROP = (bool)false;
		    Dynamic_PROP = (bool)false;
		    AutoLoad_PROP = (bool)false;
		    ResponseTimeSec_PROP = (int)0;
		    RT_InputNames_PROP = "";
		    RT_Cached_PROP = (bool)false;
		    RT_CacheDirty_PROP = (bool)false;
		    RT_CacheRefreshed_PROP = default(DateTime);
		    RT_CachedCount_PROP = (int)0;
		    RT_CachedKeySet_PROP = "";
		    RT_CachedDisplaySet_PROP = "";
		    RT_LastErrorMsg_PROP = "";
		    RT_LastErrorTime_PROP = default(DateTime);
		    RT_LastResponseTimeMS_PROP = (int)0;
		    RT_IDLIST_ActionIDs_PROP = "";
		    IDLIST_Tags_PROP = "";
		    RT_LIST_TagNames_PROP = "";
		}


	    /// <summary>
	    /// Each setter below returns early when the new value equals the stored one, so writing the
	    /// same value again never reaches SetData. Otherwise the value is handed to the schema
	    /// descriptor, and the backing field is not assigned in the setter itself. Strings compare
	    /// by content, so writing "" over "" is skipped, while writing "" over null is not.
	    /// </summary>
	    public virtual int CacheIntervalMins { 
			get { return this.CacheIntervalMins_PROP; } 
			set { 
				if( this.CacheIntervalMins_PROP == value) { return;}
				SchemaProperties.CacheIntervalMins.SetData(this, value);
			} 
		}

	    public virtual bool MemCacheOnly { 
			get { return this.MemCacheOnly_PROP; } 
			set { 
				if( this.MemCacheOnly_PROP == value) { return;}
				SchemaProperties.MemCacheOnly.SetData(this, value);
			} 
		}

	    public virtual bool Interactive { 
			get { return this.Interactive_PROP; } 
			set { 
				if( this.Interactive_PROP == value) { return;}
				SchemaProperties.Interactive.SetData(this, value);
			} 
		}

	    public virtual bool Verbose { 
			get { return this.Verbose_PROP; } 
			set { 
				if( this.Verbose_PROP == value) { return;}
				SchemaProperties.Verbose.SetData(this, value);
			} 
		}

	    public virtual bool FilterWithCase { 
			get { return this.FilterWithCase_PROP; } 
			set { 
				if( this.FilterWithCase_PROP == value) { return;}
				SchemaProperties.FilterWithCase.SetData(this, value);
			} 
		}

	    public virtual bool FilterWithKeys { 
			get { return this.FilterWithKeys_PROP; } 
			set { 
				if( this.FilterWithKeys_PROP == value) { return;}
				SchemaProperties.FilterWithKeys.SetData(this, value);
			} 
		}

	    public virtual bool Realtime { 
			get { return this.Realtime_PROP; } 
			set { 
				if( this.Realtime_PROP == value) { return;}
				SchemaProperties.Realtime.SetData(this, value);
			} 
		}

	    public virtual bool Dynamic { 
			get { return this.Dynamic_PROP; } 
			set { 
				if( this.Dynamic_PROP == value) { return;}
				SchemaProperties.Dynamic.SetData(this, value);
			} 
		}

	    public virtual bool AutoLoad { 
			get { return this.AutoLoad_PROP; } 
			set { 
				if( this.AutoLoad_PROP == value) { return;}
				SchemaProperties.AutoLoad.SetData(this, value);
			} 
		}

	    public virtual int ResponseTimeSec { 
			get { return this.ResponseTimeSec_PROP; } 
			set { 
				if( this.ResponseTimeSec_PROP == value) { return;}
				SchemaProperties.ResponseTimeSec.SetData(this, value);
			} 
		}


	    public virtual string RT_InputNames { 
			get { return this.RT_InputNames_PROP; } 
			set { 
				if( this.RT_InputNames_PROP == value) { return;}
				SchemaProperties.RT_InputNames.SetData(this, value);
			} 
		}


	    public virtual bool RT_Cached { 
			get { return this.RT_Cached_PROP; } 
			set { 
				if( this.RT_Cached_PROP == value) { return;}
				SchemaProperties.RT_Cached.SetData(this, value);
			} 
		}


	    public virtual bool RT_CacheDirty { 
			get { return this.RT_CacheDirty_PROP; } 
			set { 
				if( this.RT_CacheDirty_PROP == value) { return;}
				SchemaProperties.RT_CacheDirty.SetData(this, value);
			} 
		}


	    /// <summary>
	    /// DateTime equality compares ticks only, so a value that differs from the stored one only
	    /// in its Kind counts as unchanged and is dropped by the early return.
	    /// </summary>
	    public virtual DateTime RT_CacheRefreshed { 
			get { return this.RT_CacheRefreshed_PROP; } 
			set { 
				if( this.RT_CacheRefreshed_PROP == value) { return;}
				SchemaProperties.RT_CacheRefreshed.SetData(this, value);
			} 
		}


	    public virtual int RT_CachedCount { 
			get { return this.RT_CachedCount_PROP; } 
			set { 
				if( this.RT_CachedCount_PROP == value) { return;}
				SchemaProperties.RT_CachedCount.SetData(this, value);
			} 
		}


	    public virtual string RT_CachedKeySet { 
			get { return this.RT_CachedKeySet_PROP; } 
			set { 
				if( this.RT_CachedKeySet_PROP == value) { return;}
				SchemaProperties.RT_CachedKeySet.SetData(this, value);
			} 
		}


	    public virtual string RT_CachedDisplaySet { 
			get { return this.RT_CachedDisplaySet_PROP; } 
			set { 
				if( this.RT_CachedDisplaySet_PROP == value) { return;}
				SchemaProperties.RT_CachedDisplaySet.SetData(this, value);
			} 
		}


	    public virtual string RT_LastErrorMsg { 
			get { return this.RT_LastErrorMsg_PROP; } 
			set { 
				if( this.RT_LastErrorMsg_PROP == value) { return;}
				SchemaProperties.RT_LastErrorMsg.SetData(this, value);
			} 
		}


	    public virtual DateTime RT_LastErrorTime { 
			get { return this.RT_LastErrorTime_PROP; } 
			set { 
				if( this.RT_LastErrorTime_PROP == value) { return;}
				SchemaProperties.RT_LastErrorTime.SetData(this, value);
			} 
		}


	    public virtual int RT_LastResponseTimeMS { 
			get { return this.RT_LastResponseTimeMS_PROP; } 
			set { 
				if( this.RT_LastResponseTimeMS_PROP == value) { return;}
				SchemaProperties.RT_LastResponseTimeMS.SetData(this, value);
			} 
		}


	    public virtual string RT_IDLIST_ActionIDs { 
			get { return this.RT_IDLIST_ActionIDs_PROP; } 
			set { 
				if( this.RT_IDLIST_ActionIDs_PROP == value) { return;}
				SchemaProperties.RT_IDLIST_ActionIDs.SetData(this, value);
			} 
		}


	    public virtual string IDLIST_Tags { 
			get { return this.IDLIST_Tags_PROP; } 
			set { 
				if( this.IDLIST_Tags_PROP == value) { return;}
				SchemaProperties.IDLIST_Tags.SetData(this, value);
			} 
		}


	    public virtual string RT_LIST_TagNames { 
			get { return this.RT_LIST_TagNames_PROP; } 
			set { 
				if( this.RT_LIST_TagNames_PROP == value) { return;}
				SchemaProperties.RT_LIST_TagNames.SetData(this, value);
			} 
		}


	    /// <summary>
	    /// Calls GetParamQueryRefs on every read rather than keeping the result.
	    /// </summary>
	    public virtual IEnumerable<ParamQueryRef> ParamQueryRefs { get { return this.GetParamQueryRefs(); } }

	    public virtual  IEnumerable<ParamQueryRef>
		GetParamQueryRefs() 
		{
		    // Follows the ParamQueryRefs descriptor to ParamQueryRef entities; InitializeSchema
		    // registers MySelection as the other end of this link.
		    IEnumerable<ParamQueryRef>
		    result = this.NavigateN<ParamQueryRef>(ParamQueryRef.Schema, SchemaProperties.ParamQueryRefs);
		    result = FilterGetParamQueryRefs(result);
		    return result;
		}

		/// <summary>
		/// Hook for subclasses to narrow the navigated set. The base version returns its input
		/// unchanged, so without an override callers see exactly what NavigateN produced.
		/// </summary>
		protected virtual IEnumerable<ParamQueryRef>  
		FilterGetParamQueryRefs(IEnumerable<ParamQueryRef>  result) { return result; }

		/// <summary>
		/// Links toAdd through AddToOpposite using the ParamQueryRefs descriptor, so that
		/// descriptor must already have been assigned by a read of Schema.
		/// </summary>
		public void More_ParamQueryRefs(ParamQueryRef toAdd) {
			this.AddToOpposite(toAdd, SchemaProperties.ParamQueryRefs);
		}

		/// <summary>
		/// The static fields hide the base class descriptors with new and remain null until
		/// InitializeSchema runs with partial set to false. RT_DisplayValue has a descriptor here
		/// but no backing field, because its property is computed.
		/// </summary>
		public class  SchemaProperties : BaseOwnedEntity.SchemaProperties {
			public static new SchemaDataProperty CacheIntervalMins;
			public static new SchemaDataProperty MemCacheOnly;
			public static new SchemaDataProperty Interactive;
			public static new SchemaDataProperty Verbose;
			public static new SchemaDataProperty FilterWithCase;
			public static new SchemaDataProperty FilterWithKeys;
			public static new SchemaDataProperty Realtime;
			public static new SchemaDataProperty Dynamic;
			public static new SchemaDataProperty AutoLoad;
			public static new SchemaDataProperty ResponseTimeSec;
			public static new SchemaDataProperty RT_InputNames;
			public static new SchemaDataProperty RT_DisplayValue;
			public static new SchemaDataProperty RT_Cached;
			public static new SchemaDataProperty RT_CacheDirty;
			public static new SchemaDataProperty RT_CacheRefreshed;
			public static new SchemaDataProperty RT_CachedCount;
			public static new SchemaDataProperty RT_CachedKeySet;
			public static new SchemaDataProperty RT_CachedDisplaySet;
			public static new SchemaDataProperty RT_LastErrorMsg;
			public static new SchemaDataProperty RT_LastErrorTime;
			public static new SchemaDataProperty RT_LastResponseTimeMS;
			public static new SchemaDataProperty RT_IDLIST_ActionIDs;
			public static new SchemaDataProperty IDLIST_Tags;
			public static new SchemaDataProperty RT_LIST_TagNames;
			public static new SchemaNavRProperty ParamQueryRefs;
		}

		/// <summary>
		/// With the default partial true, this only makes sure RawSchema exists. Passing false also
		/// runs the registration block, which is guarded by RawSchema.Partial and so runs only
		/// while the schema still reports itself partial. For example, the static constructor
		/// creates the raw schema, then the first Schema read finishes it against
		/// BaseOwnedEntity.Schema and assigns every descriptor.
		/// </summary>
		static private void InitializeSchema(bool partial = true) {
	        if (RawSchema == null) {
	            RawSchema = new EntitySchema(typeof(ISelection), null, "iselection", "ISelection");
			}
			if( !partial && RawSchema.Partial) {
				// NOT PARTIAL, deal with inheritance, etc., available fields
				var schema = RawSchema.FinishSchema(BaseOwnedEntity.Schema);
				SchemaProperties.CacheIntervalMins = schema.AddDataProperty(typeof(int),"CacheIntervalMins");
				SchemaProperties.MemCacheOnly = schema.AddDataProperty(typeof(bool),"MemCacheOnly");
				SchemaProperties.Interactive = schema.AddDataProperty(typeof(bool),"Interactive");
				SchemaProperties.Verbose = schema.AddDataProperty(typeof(bool),"Verbose");
				SchemaProperties.FilterWithCase = schema.AddDataProperty(typeof(bool),"FilterWithCase");
				SchemaProperties.FilterWithKeys = schema.AddDataProperty(typeof(bool),"FilterWithKeys");
				SchemaProperties.Realtime = schema.AddDataProperty(typeof(bool),"Realtime");
				SchemaProperties.Dynamic = schema.AddDataProperty(typeof(bool),"Dynamic");
				SchemaProperties.AutoLoad = schema.AddDataProperty(typeof(bool),"AutoLoad");
				SchemaProperties.ResponseTimeSec = schema.AddDataProperty(typeof(int),"ResponseTimeSec");
				SchemaProperties.RT_InputNames = schema.AddDataProperty(typeof(string),"RT_InputNames");
				SchemaProperties.RT_DisplayValue = schema.AddDataProperty(typeof(string),"RT_DisplayValue");
				// RT_DisplayValue is the only data property given the VIRTUAL, RUNTIME and
				// COMPUTED tags, matching its property below, which returns an empty string and
				// does not store writes.
				SchemaProperties.RT_DisplayValue.SetTag(DYNTAGS.VIRTUAL, true);
				SchemaProperties.RT_DisplayValue.SetTag(DYNTAGS.RUNTIME, true);
				SchemaProperties.RT_DisplayValue.SetTag(DYNTAGS.COMPUTED, true);
				SchemaProperties.RT_Cached = schema.AddDataProperty(typeof(bool),"RT_Cached");
				SchemaProperties.RT_CacheDirty = schema.AddDataProperty(typeof(bool),"RT_CacheDirty");
				SchemaProperties.RT_CacheRefreshed = schema.AddDataProperty(typeof(DateTime),"RT_CacheRefreshed");
				SchemaProperties.RT_CachedCount = schema.AddDataProperty(typeof(int),"RT_CachedCount");
				SchemaProperties.RT_CachedKeySet = schema.AddDataProperty(typeof(string),"RT_CachedKeySet");
				SchemaProperties.RT_CachedDisplaySet = schema.AddDataProperty(typeof(string),"RT_CachedDisplaySet");
				SchemaProperties.RT_LastErrorMsg = schema.AddDataProperty(typeof(string),"RT_LastErrorMsg");
				SchemaProperties.RT_LastErrorTime = schema.AddDataProperty(typeof(DateTime),"RT_LastErrorTime");
				SchemaProperties.RT_LastResponseTimeMS = schema.AddDataProperty(typeof(int),"RT_LastResponseTimeMS");
				SchemaProperties.RT_IDLIST_ActionIDs = schema.AddDataProperty(typeof(string),"RT_IDLIST_ActionIDs");
				SchemaProperties.IDLIST_Tags = schema.AddDataProperty(typeof(string),"IDLIST_Tags");
				SchemaProperties.RT_LIST_TagNames = schema.AddDataProperty(typeof(string),"RT_LIST_TagNames");
				// ParamQueryRefs is the single navigation descriptor. It refers to ParamQueryRef's
				// raw schema rather than its Schema property, and names MySelection as the
				// opposite property.
				SchemaProperties.ParamQueryRefs = schema.AddNavRProperty("ParamQueryRefs", ParamQueryRef.RawSchema, "MySelection");
			}
		}

	    /// <summary>
	    /// Runs InitializeSchema with partial left at true, which only creates RawSchema and leaves
	    /// the descriptors for the first Schema read.
	    /// </summary>
	    static ISelection() {
			InitializeSchema();
	    }
	    internal static new EntitySchema RawSchema { get; private set; }

		/// <summary>
		/// Every read calls InitializeSchema(false), so whichever read comes first finishes the
		/// schema.
		/// </summary>
		public new static EntitySchema Schema {
	    	get { 
				InitializeSchema(false);
				return RawSchema; 
			}
	    }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema { get { return Schema; } }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public              EntitySchema StaticSchema { get { return Schema; } }



//##section 200[
        public override void SetComputedProps() {
            // The base work runs before this type's derived values are recomputed.
            base.SetComputedProps();
            if (!this.IsZombie())
            {
                // The owner name is derived with a null context, while the tag names use this
                // entity's own context from GetContext.
                RT_OwnerName = ModelHelper.GetOwnerName(this, null);
                EntityContext context = this.GetContext();
                RT_LIST_TagNames = ModelHelper.ToTagNames(this, context);
                // Select is lazy, so MyAction of each reference is read only when ToSerializedIDs
                // enumerates the sequence.
                IEnumerable<ActionContextItem> optionalAC = ParamQueryRefs.Select(r => r.MyAction);

                if (this is SelectionChoice sc)
                {
                    // ToList materializes the choice's action contexts once, so Count and Union
                    // work on the same list instead of navigating twice.
                    IEnumerable<ActionContextItem> scAC = sc.MyActionContexts.ToList<ActionContext>();
                    if (scAC.Count() > 0)
                    {
                        // Union puts the choice's contexts first and drops duplicates by default
                        // equality. For example, contexts A and B with reference actions B and C
                        // give A, B, C. When the choice has no contexts, only the reference
                        // actions are serialized.
                        optionalAC = scAC.Union<ActionContextItem>(optionalAC);
                    }
                }
                RT_IDLIST_ActionIDs = IDList.ToSerializedIDs(optionalAC, true );
            }
            else
            {
                // A zombie entity gets none of the derived values above; the assert only records
                // which entity it was.
                Log.DALVIREN.DbgAssertFormat("Zombie {0} in SetComputedProps", this.ToStringD());
            }
            return;
        }

        /// <summary>
        /// from must not be null, because its ToStringD is evaluated as an argument before the
        /// assert checks anything.
        /// </summary>
        public void PropagateCacheStatus(ISelection from)
        {
            Log.DALVIREN.DbgAssertFormat(Equals(from), "Should not be different types - {0} vs. {1}", this.ToStringD(), from.ToStringD());
            this.RT_CacheRefreshed = from.RT_CacheRefreshed;
            this.RT_CacheDirty = from.RT_CacheDirty;
            // Clearing both sets first matters when SetData stores what it is given. A copied set
            // equal to the current non-empty one then still passes the setters' equality check and
            // reaches SetData instead of being skipped.
            this.RT_CachedKeySet = "";
            this.RT_CachedDisplaySet = "";
            this.RT_CachedDisplaySet = from.RT_CachedDisplaySet;
            this.RT_CachedKeySet = from.RT_CachedKeySet;
            this.RT_CachedCount = from.RT_CachedCount;
            this.RT_Cached = from.RT_Cached;
            this.RT_LastErrorMsg = from.RT_LastErrorMsg;
            this.RT_LastErrorTime = from.RT_LastErrorTime;
            this.RT_LastResponseTimeMS = from.RT_LastResponseTimeMS;
        }

        /// <summary>
        /// Only a SelectionQuery that is not memory-only uses the file cache. Every other selection
        /// returns false, whatever its own MemCacheOnly value is.
        /// </summary>
        public bool UseFileCache() {
			if( !(this is SelectionQuery sq)) {
				return false;
			}
			if( sq.MemCacheOnly) {
				return false;
			}
			return true;
		}
//##section 200]

		public virtual string RT_DisplayValue {
			// Always returns an empty string. The schema marks the value COMPUTED, and a write is
			// only reported through a debug assert and never stored.
			get { 
				return "";
			} 
			set {
                Log.DALVIREN.DbgAssertFormat("Don't set ISelection.RT_DisplayValue of {0} - read-only COMPUTED property!", this.ToStringD());
			} 
		}

//##section 222[
//##section 222]

		public virtual  IEnumerable<JobControl> GetMyJobControls(EntityContext jobcontext) {
		    // Looks up JobControl entities in the supplied context, not this entity's own, by
		    // following JobControl's MyQuery_ID navigation.
		    return  this.NavigateN<JobControl>(jobcontext, JobControl.SchemaProperties.MyQuery_ID);
		}
	}// orgclass

//##section 500[
//##section 500]
}
