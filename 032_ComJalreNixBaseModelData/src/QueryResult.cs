/*
 * Carries the outcome of a query as flat strings: a serialized key list, an optional parallel
 * display list, the key count, a more-results flag, and an error flag with its message. Each
 * public property reads its protected _PROP field directly. A changed value is instead routed
 * through the matching SchemaProperties entry, which InitializeSchema fills in the first time
 * Schema is read. The static Create overloads build a result from key collections, from
 * already-serialized strings, or by copying another result. CreateWithError builds a failed
 * result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Base.ModelData
{
	public class QueryResult : BaseEntity
	{
		#region Schema Management

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected Int32 Count_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected String KeySet_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected String DisplaySet_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected Boolean HasMore_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected Boolean HasError_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected String ErrorMsg_PROP;

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
protected String InteractiveReport_PROP;



		#endregion
		#region ctor...

		/// <summary>
		/// Every field starts at a non-null empty value, so a fresh result reads as zero keys, no
		/// display text, no more rows and no error.
		/// </summary>
		public QueryResult()
		{
			Count_PROP = 0;

KeySet_PROP = "";

DisplaySet_PROP = "";

HasMore_PROP = false;

HasError_PROP = false;

ErrorMsg_PROP = "";

InteractiveReport_PROP = "";


		}

		internal static QueryResult CreateEntity()
		{
			return new QueryResult();
		}
		#endregion

// ----------------PROPERTIES----------------

		/// <summary>
		/// Count of keys in KeySet / DisplaySet
		/// </summary>
		public virtual Int32 Count 
		{
			get 
			{ 
				return Count_PROP;
				
			} 
			set 
			{ 
				// Assigning the value already held returns early, so only an actual change reaches
				// the schema layer.
				if (Count_PROP == value)
				    return;

				// The field is not assigned here; the write goes through SetData on the Count
				// schema entry, which InitializeSchema fills in when Schema is read.
				SchemaProperties.Count.SetData(this, value);
				
			} 
		}
		public virtual String KeySet 
		{
			get 
			{ 
				return KeySet_PROP;
				
			} 
			set 
			{ 
				if (KeySet_PROP == value)
				    return;

				SchemaProperties.KeySet.SetData(this, value);
				
			} 
		}
		public virtual String DisplaySet 
		{
			get 
			{ 
				return DisplaySet_PROP;
				
			} 
			set 
			{ 
				if (DisplaySet_PROP == value)
				    return;

				SchemaProperties.DisplaySet.SetData(this, value);
				
			} 
		}
		public virtual Boolean HasMore 
		{
			get 
			{ 
				return HasMore_PROP;
				
			} 
			set 
			{ 
				if (HasMore_PROP == value)
				    return;

				SchemaProperties.HasMore.SetData(this, value);
				
			} 
		}
		public virtual Boolean HasError 
		{
			get 
			{ 
				return HasError_PROP;
				
			} 
			set 
			{ 
				if (HasError_PROP == value)
				    return;

				SchemaProperties.HasError.SetData(this, value);
				
			} 
		}
		public virtual String ErrorMsg 
		{
			get 
			{ 
				return ErrorMsg_PROP;
				
			} 
			set 
			{ 
				if (ErrorMsg_PROP == value)
				    return;

				SchemaProperties.ErrorMsg.SetData(this, value);
				
			} 
		}
		public virtual String InteractiveReport 
		{
			get 
			{ 
				return InteractiveReport_PROP;
				
			} 
			set 
			{ 
				if (InteractiveReport_PROP == value)
				    return;

				SchemaProperties.InteractiveReport.SetData(this, value);
				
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
				// Passing false makes this call complete the schema, whereas the static
				// constructor only creates the bare schema object.
				InitializeSchema(false);
				return RawSchema;
			}
		}

		// partial ensures that only the last calling class initializes its own schema
		private static void InitializeSchema(bool partial = true)
		{
			if (RawSchema == null)
			{
				RawSchema = new EntitySchema(typeof(QueryResult), CreateEntity, "queryresult", "QueryResult");
			}

			// Property registration runs only while RawSchema reports Partial. The base entity
			// schema is completed through BaseEntity.Schema before this class's seven data
			// properties are added.
			if (!partial && RawSchema.Partial)
			{
				EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);

				SchemaProperties.Count = schema.AddDataProperty(typeof(Int32) , "Count");
SchemaProperties.KeySet = schema.AddDataProperty(typeof(String) , "KeySet");
SchemaProperties.DisplaySet = schema.AddDataProperty(typeof(String) , "DisplaySet");
SchemaProperties.HasMore = schema.AddDataProperty(typeof(Boolean) , "HasMore");
SchemaProperties.HasError = schema.AddDataProperty(typeof(Boolean) , "HasError");
SchemaProperties.ErrorMsg = schema.AddDataProperty(typeof(String) , "ErrorMsg");
SchemaProperties.InteractiveReport = schema.AddDataProperty(typeof(String) , "InteractiveReport");
			}
		}

		public class SchemaProperties : BaseEntity.SchemaProperties
		{
			public static SchemaDataProperty Count;

public static SchemaDataProperty KeySet;

public static SchemaDataProperty DisplaySet;

public static SchemaDataProperty HasMore;

public static SchemaDataProperty HasError;

public static SchemaDataProperty ErrorMsg;

public static SchemaDataProperty InteractiveReport;
		}

		// explicit static ctor required to make sure anything is initialized, within the partial schenario
		static QueryResult()
		{
			// Uses the default partial=true, so after type initialization only the bare
			// EntitySchema exists; the properties are added on the first Schema read.
			InitializeSchema();
		}


		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema => Schema;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public EntitySchema StaticSchema => Schema;

		public static QueryResult CreateWithError(string error)
		{
			// Count stays 0 and KeySet and DisplaySet stay empty from the constructor; only the
			// two error fields are set.
			return new QueryResult() {HasError = true, ErrorMsg = error};
		}

		public static QueryResult Create(IEnumerable<string> keys, IEnumerable<string> vals = null, bool hasMore = false)
		{
			QueryResult result = new QueryResult();
			char strCollSep;

			// The separator is the first character of the string ModelHelper returns for the
			// KeySet property, with a newline passed as the fallback argument.
			strCollSep = ModelHelper.GetStrCollSeparator(SchemaProperties.KeySet, "\n")[0];
			result.KeySet = StrHelper.CollToString(keys, strCollSep, true, strCollSep); // allow empty strings
			// Count is taken from the keys sequence itself, which enumerates it a second time; for
			// keys {"a","b","c"} it is 3, whatever CollToString produced.
			result.Count = keys.Count();

			// When vals is null, DisplaySet keeps the empty string from the constructor. The
			// display list does its own separator lookup, on the DisplaySet property.
			if (vals != null)
			{
				strCollSep = ModelHelper.GetStrCollSeparator(SchemaProperties.DisplaySet, "\n")[0];
				result.DisplaySet = StrHelper.CollToString(vals, strCollSep, true, strCollSep);
			}

			result.HasMore = hasMore;
			
			return result;
		}

		public static QueryResult Create(string keystr, int count, string valstr = null, bool hasMore = false)
		{
			// The strings are stored as given, and count is not checked against keystr; a null
			// valstr becomes an empty DisplaySet.
			return new QueryResult()
			{
				KeySet = keystr,
				Count = count,
				DisplaySet = valstr ?? string.Empty,
				HasMore = hasMore
			};
		}

		public static QueryResult Create(QueryResult orig)
		{
			// Throws NullReferenceException when orig is null. An errored original yields a new
			// error result carrying only its message, so any keys it held are dropped.
			if (orig.HasError)
				return CreateWithError(orig.ErrorMsg);

			return Create(orig.KeySet, orig.Count, orig.DisplaySet, orig.HasMore);
		}

	}
}
