/*
 * Models a selection query backed by a script, reached through a linked ScriptProxy whose MyScript
 * is the script itself. The stored state is the proxy ID, two ID-list strings for many-to-many
 * links to user credentials and to profile script proxies, and several RT_ fields that
 * SetComputedProps refreshes from the linked scripts. Three further RT_ properties are computed on
 * every read and are registered with VIRTUAL, RUNTIME and COMPUTED tags. Setters pass changed
 * values to SchemaProperties entries that InitializeSchema fills on the first Schema read, and
 * navigation getters pass through overridable Filter hooks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;


namespace Com.JalreNix.Base.ModelData
{
    public partial class QueryScripted : SelectionQuery
	{
		#region Schema Management

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected Int64 RT_ScriptID_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected String RT_ScriptName_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected Boolean RT_RequiresPSCore_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected String RT_IDLIST_ProfileIDs_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected Boolean UsePSCore_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected Int64 MyScriptProxy_ID_PROP;


[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected String IDLIST_MyMMCredsInputs_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected String IDLIST_MyMMProfileScriptProxies_PROP;



		#endregion
		#region ctor...

		public QueryScripted()
		{
			RT_ScriptID_PROP = 0;

RT_ScriptName_PROP = "";

RT_RequiresPSCore_PROP = false;

RT_IDLIST_ProfileIDs_PROP = "";

UsePSCore_PROP = false;

MyScriptProxy_ID_PROP = 0;


IDLIST_MyMMCredsInputs_PROP = "";

IDLIST_MyMMProfileScriptProxies_PROP = "";


		}

		internal static QueryScripted CreateEntity()
		{
			return new QueryScripted();
		}
		#endregion

// ----------------PROPERTIES----------------

		public virtual Int64 RT_ScriptID 
		{
			get 
			{ 
				return RT_ScriptID_PROP;
				
			} 
			set 
			{ 
				// Equal values return early; any other write goes through the schema entry rather
				// than the field.
				if (RT_ScriptID_PROP == value)
				    return;

				SchemaProperties.RT_ScriptID.SetData(this, value);
				
			} 
		}
		public virtual String RT_ScriptName 
		{
			get 
			{ 
				return RT_ScriptName_PROP;
				
			} 
			set 
			{ 
				if (RT_ScriptName_PROP == value)
				    return;

				SchemaProperties.RT_ScriptName.SetData(this, value);
				
			} 
		}
		public virtual Boolean RT_RequiresPSCore 
		{
			get 
			{ 
				return RT_RequiresPSCore_PROP;
				
			} 
			set 
			{ 
				if (RT_RequiresPSCore_PROP == value)
				    return;

				SchemaProperties.RT_RequiresPSCore.SetData(this, value);
				
			} 
		}
		public virtual String RT_IDLIST_ProfileIDs 
		{
			get 
			{ 
				return RT_IDLIST_ProfileIDs_PROP;
				
			} 
			set 
			{ 
				if (RT_IDLIST_ProfileIDs_PROP == value)
				    return;

				SchemaProperties.RT_IDLIST_ProfileIDs.SetData(this, value);
				
			} 
		}
		public virtual Boolean UsePSCore 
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


// ----------------NAV-PROPERTIES----------------
		
		public virtual ScriptProxy MyScriptProxy
		{
			get 
			{
				// Resolved on every access through GetMyScriptProxy, not cached in a field.
				return GetMyScriptProxy();
			}
			set 
			{
				SetMyScriptProxy(value);
				
			}
		}

		public virtual ScriptProxy GetMyScriptProxy()
		{
			// Navigate1 resolves the single linked entity using the ScriptProxy schema and the nav
			// property registered against MyScriptProxy_ID_PROP.
			ScriptProxy result = Navigate1<ScriptProxy>(ScriptProxy.Schema, SchemaProperties.MyScriptProxy);
			
			result = FilterGetMyScriptProxy(result);

			return result;
		}

		/// <summary>
		///  Override to filter or prevent an operation for MyScriptProxy
		/// </summary>
		/// <param name="result"></param>
		/// <returns>filtered MyScriptProxy</returns>
		protected virtual ScriptProxy FilterGetMyScriptProxy(ScriptProxy result)
		{
			return result;
		}

		public virtual void SetMyScriptProxy(ScriptProxy value)
		{
			// Only the ID is stored; null unlinks by writing 0, which GetQueryScript(ctx) treats
			// as no proxy.
			MyScriptProxy_ID = value == null ? 0 : value.ID;
		}

		public virtual Int64 MyScriptProxy_ID 
		{
			get 
			{ 
				return MyScriptProxy_ID_PROP;
				
			} 
			set 
			{ 
				if (MyScriptProxy_ID_PROP == value)
				    return;

				// The ID is written through the MyScriptProxy navigation property rather than a
				// data property, since that nav property was registered with this field's name.
				SchemaProperties.MyScriptProxy.SetData(this, value);
				
			} 
		}
		public virtual IEnumerable<UserCredentials> MyMMCredsInputs
		{
			get 
			{
				return GetMyMMCredsInputs();
				
			}
		}

		public virtual IEnumerable<UserCredentials> GetMyMMCredsInputs()
		{
			// NavigateMM reads through the many-to-many property that was registered against
			// IDLIST_MyMMCredsInputs_PROP.
			IEnumerable<UserCredentials> result = NavigateMM<UserCredentials>(SchemaProperties.MyMMCredsInputs, false);
			
			result = FilterGetMyMMCredsInputs(result);

			return result;
		}

		/// <summary>
		///  Override to filter or prevent an operation for MyMMCredsInputs
		/// </summary>
		/// <param name="result"></param>
		/// <returns>filtered MyMMCredsInputs</returns>
		protected virtual IEnumerable<UserCredentials> FilterGetMyMMCredsInputs(IEnumerable<UserCredentials> result)
		{
			return result;
		}

		public virtual void SetMyMMCredsInputs(IEnumerable<UserCredentials> value)
		{
			SchemaProperties.MyMMCredsInputs.SetNavEntities(this, value);
		}
		public virtual String IDLIST_MyMMCredsInputs 
		{
			get 
			{ 
				return IDLIST_MyMMCredsInputs_PROP;
				
			} 
			set 
			{ 
				if (IDLIST_MyMMCredsInputs_PROP == value)
				    return;

				// The raw ID-list string goes through the same MyMMCredsInputs nav property that
				// SetMyMMCredsInputs passes whole collections to.
				SchemaProperties.MyMMCredsInputs.SetData(this, value);
				
			} 
		}
		public virtual IEnumerable<ScriptProxy> MyMMProfileScriptProxies
		{
			get 
			{
				return GetMyMMProfileScriptProxies();
				
			}
		}

		public virtual IEnumerable<ScriptProxy> GetMyMMProfileScriptProxies()
		{
			IEnumerable<ScriptProxy> result = NavigateMM<ScriptProxy>(SchemaProperties.MyMMProfileScriptProxies, false);
			
			result = FilterGetMyMMProfileScriptProxies(result);

			return result;
		}

		/// <summary>
		///  Override to filter or prevent an operation for MyMMProfileScriptProxies
		/// </summary>
		/// <param name="result"></param>
		/// <returns>filtered MyMMProfileScriptProxies</returns>
		protected virtual IEnumerable<ScriptProxy> FilterGetMyMMProfileScriptProxies(IEnumerable<ScriptProxy> result)
		{
			return result;
		}

		public virtual void SetMyMMProfileScriptProxies(IEnumerable<ScriptProxy> value)
		{
			SchemaProperties.MyMMProfileScriptProxies.SetNavEntities(this, value);
		}
		public virtual String IDLIST_MyMMProfileScriptProxies 
		{
			get 
			{ 
				return IDLIST_MyMMProfileScriptProxies_PROP;
				
			} 
			set 
			{ 
				if (IDLIST_MyMMProfileScriptProxies_PROP == value)
				    return;

				SchemaProperties.MyMMProfileScriptProxies.SetData(this, value);
				
			} 
		}


// ------------------- schema -------------------

		/// <summary>
		/// internal use only!
		/// </summary>
		internal new static EntitySchema RawSchema { get; private set; }

		/// <summary>
		/// Guaranteed to be responsible for scheme for this class only - questionable, but necessary for a few places.
		/// </summary>
		public new static EntitySchema Schema
		{
			get
			{
				InitializeSchema(false);
				return RawSchema;
			}
		}

		// partial ensures that only the last calling class initializes its own schema
		private static void InitializeSchema(bool partial = true)
		{
			if (RawSchema == null)
			{
				RawSchema = new EntitySchema(typeof(QueryScripted), CreateEntity, "queryscripted", "QueryScripted");
			}

			// Registration runs only while RawSchema reports Partial and Schema is being read.
			// SelectionQuery.Schema is completed first, so the parent schema is finished before
			// this class's properties are added.
			if (!partial && RawSchema.Partial)
			{
				EntitySchema schema = RawSchema.FinishSchema(SelectionQuery.Schema);

				SchemaProperties.RT_ScriptID = schema.AddDataProperty(typeof(Int64) , "RT_ScriptID");
SchemaProperties.RT_ScriptName = schema.AddDataProperty(typeof(String) , "RT_ScriptName");
// RT_RefMissing, RT_RefErrorMsg and RT_RefLastFound are registered like stored properties but
// tagged VIRTUAL, RUNTIME and COMPUTED. Their C# properties compute the value on each read and
// discard writes.
SchemaProperties.RT_RefMissing = schema.AddDataProperty(typeof(Boolean) , "RT_RefMissing");
SchemaProperties.RT_RefMissing.SetTag(DYNTAGS.VIRTUAL, true);
SchemaProperties.RT_RefMissing.SetTag(DYNTAGS.RUNTIME, true);
SchemaProperties.RT_RefMissing.SetTag(DYNTAGS.COMPUTED, true);
SchemaProperties.RT_RequiresPSCore = schema.AddDataProperty(typeof(Boolean) , "RT_RequiresPSCore");
SchemaProperties.RT_RefErrorMsg = schema.AddDataProperty(typeof(String) , "RT_RefErrorMsg");
SchemaProperties.RT_RefErrorMsg.SetTag(DYNTAGS.VIRTUAL, true);
SchemaProperties.RT_RefErrorMsg.SetTag(DYNTAGS.RUNTIME, true);
SchemaProperties.RT_RefErrorMsg.SetTag(DYNTAGS.COMPUTED, true);
SchemaProperties.RT_RefLastFound = schema.AddDataProperty(typeof(DateTime) , "RT_RefLastFound");
SchemaProperties.RT_RefLastFound.SetTag(DYNTAGS.VIRTUAL, true);
SchemaProperties.RT_RefLastFound.SetTag(DYNTAGS.RUNTIME, true);
SchemaProperties.RT_RefLastFound.SetTag(DYNTAGS.COMPUTED, true);
SchemaProperties.RT_IDLIST_ProfileIDs = schema.AddDataProperty(typeof(String) , "RT_IDLIST_ProfileIDs");
SchemaProperties.UsePSCore = schema.AddDataProperty(typeof(Boolean) , "UsePSCore");


SchemaProperties.MyScriptProxy = schema.AddNavLProperty("MyScriptProxy", ScriptProxy.RawSchema, "MyScriptProxy_ID_PROP");

// Each many-to-many link is registered against its ID-list string field by name and tagged IDLIST
// with the target entity type's name.
SchemaProperties.MyMMCredsInputs = schema.AddNavLMProperty("MyMMCredsInputs", UserCredentials.RawSchema, "IDLIST_MyMMCredsInputs_PROP");
SchemaProperties.MyMMCredsInputs.SetTag(DYNTAGS.IDLIST, "UserCredentials");
SchemaProperties.MyMMProfileScriptProxies = schema.AddNavLMProperty("MyMMProfileScriptProxies", ScriptProxy.RawSchema, "IDLIST_MyMMProfileScriptProxies_PROP");
SchemaProperties.MyMMProfileScriptProxies.SetTag(DYNTAGS.IDLIST, "ScriptProxy");
			}
		}

		public class SchemaProperties : SelectionQuery.SchemaProperties
		{
			public static SchemaDataProperty RT_ScriptID;

public static SchemaDataProperty RT_ScriptName;

public static SchemaDataProperty RT_RefMissing;

public static SchemaDataProperty RT_RequiresPSCore;

public static SchemaDataProperty RT_RefErrorMsg;

public static SchemaDataProperty RT_RefLastFound;

public static SchemaDataProperty RT_IDLIST_ProfileIDs;

public static SchemaDataProperty UsePSCore;


public static SchemaNavLProperty MyScriptProxy;


public static SchemaNavLMProperty MyMMCredsInputs;

public static SchemaNavLMProperty MyMMProfileScriptProxies;
		}

		// explicit static ctor required to make sure anything is initialized, within the partial schenario
		static QueryScripted()
		{
			// Runs with partial=true and creates only the bare EntitySchema; the entries the
			// setters depend on appear on the first Schema read.
			InitializeSchema();
		}


		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema => Schema;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public EntitySchema StaticSchema => Schema;

		public virtual bool RT_RefMissing
		{
			get
			{
				// True when no script is reachable, which includes a zombie entity, or when the
				// script reports RT_HasError.
				ScriptRef s = this.GetQueryScript();
				return  s == null || s.RT_HasError;
			}
			set
			{
				// The assigned value is discarded; DbgAssertFormat is called with a message naming
				// the entity.
				Log.DALVIREN.DbgAssertFormat("Don't set QueryScripted.RT_RefMissing of {0} - read-only COMPUTED property!", this.ToStringD());
			}
		}

		public virtual string RT_RefErrorMsg
		{
			get
			{
				ScriptRef s = this.GetQueryScript();
				// Empty both when there is no script and when the script has no error;
				// RT_RefMissing tells those two cases apart.
				if (s == null)
					return "";

				return s.RT_HasError ? s.RT_ErrorMsg : "";
			}
			set
			{
				Log.DALVIREN.DbgAssertFormat("Don't set QueryScripted.RT_RefErrorMsg of {0} - read-only COMPUTED property!", this.ToStringD());
			}
		}

		public virtual DateTime RT_RefLastFound
		{
			get
			{
				// Returns the current UTC time unless a proxy exists and reports RT_RefMissing, in
				// which case its LastMatched is returned. A past time therefore appears only for a
				// proxy whose reference is missing.
				ScriptProxy p = this.MyScriptProxy;
				if (p == null)
					return DateTime.UtcNow;

				return p.RT_RefMissing ? p.LastMatched : DateTime.UtcNow;
			}
			set
			{
				Log.DALVIREN.DbgAssertFormat("Don't set QueryScripted.RT_RefLastFound of {0} - read-only COMPUTED property!", this.ToStringD());
			}
		}

		public override void SetComputedProps()
		{
			base.SetComputedProps(); // SUPER - done first!

			ScriptProxy p = null;
			ScriptRef sr = null;
			var mmCredIDs = new List<Int64>();
			bool reqpsc = false;

			// A zombie gets only an assertion and leaves p, sr and the ID list empty. The steps
			// below still run and reset RT_ScriptID to 0, RT_ScriptName to "-no proxy-" and
			// RT_RequiresPSCore to false.
			if (this.IsZombie())
			{
				Log.DALVIREN.DbgAssertFormat("Zombie {0} in SetComputedProps", this);
			}
			else
			{
				p = this.MyScriptProxy;
				sr = p == null ? null : p.MyScript; // null unless proxy is linked correctly

				// A profile proxy contributes only when its script resolves: its RequiresPSCore is
				// ORed into reqpsc, and the script's ID, not the proxy's, is collected. Proxies
				// with scripts 7 and 9 plus one unlinked proxy give {7, 9}.
				foreach (ScriptProxy pp in this.MyMMProfileScriptProxies)
				{
					ScriptRef psr2 = pp.MyScript;
					if (psr2 != null)
					{
						reqpsc = reqpsc || psr2.RequiresPSCore;
						mmCredIDs.Add(psr2.ID);
					}
				}
			}

			RT_ScriptID = sr == null ? 0 : sr.ID;

			// The name falls back from the script's FQScriptName to the proxy's DisplayName to the
			// fixed text "-no proxy-", so a proxy without a script shows its own name.
			if (sr != null)
				RT_ScriptName = sr.FQScriptName;
			else if (p != null)
				RT_ScriptName = p.DisplayName;
			else
				RT_ScriptName = "-no proxy-";

			if (sr != null)
			{
				// The main script's RequiresPSCore is combined with the profile scripts' values,
				// so any one of them requiring it sets RT_RequiresPSCore. _SetInputNames is called
				// only when a script is linked.
				reqpsc = reqpsc || sr.RequiresPSCore;

				string[] parms = sr.MyScriptParameters.Select(sp => sp.DisplayName).ToArray();
				this._SetInputNames(parms);
			}

			this.RT_RequiresPSCore = reqpsc;
			// The collected script IDs are stored through IDList.ToSerializedIDs; an empty list is
			// still written.
			this.RT_IDLIST_ProfileIDs = IDList.ToSerializedIDs(mmCredIDs);
		}

		public ScriptRef GetQueryScript()
		{
			// A zombie entity yields null without touching its navigation properties.
			if (this.IsZombie())
				return null;

			ScriptProxy p = this.MyScriptProxy;
			return p == null ? null : p.MyScript;
		}

		public ScriptRef GetQueryScript(EntityContext ctx)
		{
			// Resolves through the given context by ID instead of by navigation. Returns null when
			// the context is missing or no proxy is linked (ID 0).
			if (ctx == null || this.MyScriptProxy_ID == 0)
				return null;

			ScriptProxy p = ctx.GetEntity<ScriptProxy>(MyScriptProxy_ID);
			return p == null ? null : p.MyScript;
		}

		public ScriptRef SetQueryScript(EntityContext ctx, long scriptID)
		{
			ScriptRef sr=null;

			if (ctx != null)
				sr = ctx.GetEntity<ScriptRef>(scriptID);

			// The query links to the script's proxy, not to the script itself. A null ctx or a
			// null lookup result clears the link to 0.
			this.MyScriptProxy_ID = sr == null ? 0 : sr.MyScriptProxy_ID;

			return sr;
		}

		/// <summary>
		/// Returns the stored name from the last SetComputedProps run rather than recomputing it.
		/// </summary>
		public override string RT_DisplayValue => RT_ScriptName_PROP;
	}
}
