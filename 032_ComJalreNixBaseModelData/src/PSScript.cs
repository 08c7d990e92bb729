/*
 * Defines the script entity, a ScriptRef subtype whose schema is built in two steps and whose
 * lock, owner and last-edited values come from a ScriptProxy instead of stored fields. The static
 * constructor only creates the partial RawSchema. The first read of Schema finishes it on top of
 * ScriptRef.Schema and registers the four runtime properties. Each RT_ property looks up the proxy
 * through GetMyScriptProxy on every access and falls back to a fixed default when there is none.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData {
	/// <summary>
	/// A JalreNix script
	/// </summary>
	public class PSScript : ScriptRef {
		#region Class Entity
		public PSScript(){
		}
		/// <summary>
		/// Factory handed to the EntitySchema so the framework can create instances without
		/// reflection.
		/// </summary>
		internal static PSScript CreateEntity(){ return new PSScript(); }
		#endregion

		#region Class EntitySchema Definition
		static void InitializeSchema(bool partial = true) {
			// Creates the schema object once; later calls reuse it.
			if(RawSchema == null){ RawSchema = new EntitySchema(typeof(PSScript), CreateEntity, "psscript", "PSScript"); }
			// Finishing runs only for a full request (partial false) on a schema still marked
			// Partial, so the properties are not added twice.
			if(!partial && RawSchema.Partial) {
				// Reading ScriptRef.Schema makes the base schema finish first, so the base
				// properties exist before these are added.
				EntitySchema myBaseSchemaDef = RawSchema.FinishSchema(ScriptRef.Schema);
				// VIRTUAL, RUNTIME and COMPUTED tags mark values that the class computes, backed
				// by the proxy accessors below, not by stored columns.
				SchemaProperties.RT_Locked = myBaseSchemaDef.AddDataProperty(typeof(bool), "RT_Locked" ); SchemaProperties.RT_Locked.SetTag(DYNTAGS.VIRTUAL         , true); SchemaProperties.RT_Locked.SetTag(DYNTAGS.RUNTIME         , true); SchemaProperties.RT_Locked.SetTag(DYNTAGS.COMPUTED        , true);
				SchemaProperties.RT_Owner = myBaseSchemaDef.AddDataProperty(typeof(string), "RT_Owner" ); SchemaProperties.RT_Owner.SetTag(DYNTAGS.VIRTUAL         , true); SchemaProperties.RT_Owner.SetTag(DYNTAGS.RUNTIME         , true); SchemaProperties.RT_Owner.SetTag(DYNTAGS.COMPUTED        , true);
				SchemaProperties.RT_LockOwner = myBaseSchemaDef.AddDataProperty(typeof(string), "RT_LockOwner" ); SchemaProperties.RT_LockOwner.SetTag(DYNTAGS.VIRTUAL         , true); SchemaProperties.RT_LockOwner.SetTag(DYNTAGS.RUNTIME         , true); SchemaProperties.RT_LockOwner.SetTag(DYNTAGS.COMPUTED        , true);
				SchemaProperties.RT_LastEdited = myBaseSchemaDef.AddDataProperty(typeof(DateTime), "RT_LastEdited" ); SchemaProperties.RT_LastEdited.SetTag(DYNTAGS.VIRTUAL         , true); SchemaProperties.RT_LastEdited.SetTag(DYNTAGS.RUNTIME         , true); SchemaProperties.RT_LastEdited.SetTag(DYNTAGS.COMPUTED        , true);
			}
		}


		public class SchemaProperties : ScriptRef.SchemaProperties { 
			/// <summary>
			/// Indicates that the script has to be exclusively opersted by the 'Locker' user
			/// </summary>
			public static SchemaDataProperty RT_Locked;
			/// <summary>
			/// Specifies script Owner
			/// </summary>
			public static SchemaDataProperty RT_Owner;
			/// <summary>
			/// Specifies lock Owner
			/// </summary>
			public static SchemaDataProperty RT_LockOwner;
			/// <summary>
			/// Date and Time when the script was edited the last time
			/// </summary>
			public static SchemaDataProperty RT_LastEdited;
		}

		static PSScript(){ PSScript.InitializeSchema(); }
		internal static EntitySchema RawSchema { get; private set; } // Must happen before initialization of inheriting classes!!

		/// <summary>
		/// Every read calls InitializeSchema(false), so the first caller triggers completion and
		/// later callers only pass the Partial check.
		/// </summary>
		public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }

		#endregion
		/// <summary>
		/// Without a proxy, reads return true, so a script with no proxy is treated as locked, and
		/// writes are only logged and then dropped.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] public bool   RT_Locked                  { get{ ScriptProxy rtlock = GetMyScriptProxy(); if(rtlock != null){ return rtlock.Locked   ; } { Log.DALVIREN.DbgAssertFormat("{0} has no ScriptProxy! Assume locked.", this.ToStringD()); return true;         } } set{ ScriptProxy rtlock = GetMyScriptProxy(); if(rtlock != null){  rtlock.Locked    = value; } else { Log.DALVIREN.DbgAssertFormat("{0} has no ScriptProxy! Can't set Locked to {1}.", this.ToStringD(), value ? "true" : "false"); } } }
		/// <summary>
		/// Falls back to an empty lock owner when no proxy exists; a set without a proxy does not
		/// store the value.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] public string RT_LockOwner               { get{ ScriptProxy rtlock = GetMyScriptProxy(); if(rtlock != null){ return rtlock.LockOwner; } { Log.DALVIREN.DbgAssertFormat("{0} has no ScriptProxy! No lock owner.", this.ToStringD()); return ""; } } set{ ScriptProxy rtlock = GetMyScriptProxy(); if(rtlock != null){  rtlock.LockOwner = value; } else { Log.DALVIREN.DbgAssertFormat("{0} has no ScriptProxy! Can't set LockOwner to {1}.", this.ToStringD(), value); } } }
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] public string RT_Owner                   { get{ ScriptProxy rtlock = GetMyScriptProxy(); if(rtlock != null){ return rtlock.Owner    ; } { Log.DALVIREN.DbgAssertFormat("{0} has no ScriptProxy! No onwer."    , this.ToStringD()); return string.Empty; } } set{ ScriptProxy rtlock = GetMyScriptProxy(); if(rtlock != null){  rtlock.Owner     = value; } else { Log.DALVIREN.DbgAssertFormat("{0} has no ScriptProxy! Can't set Owner to {1}."    , this.ToStringD(), value); } } }
		/// <summary>
		/// DateTime.MinValue stands for "never edited" when no proxy is available.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] public DateTime RT_LastEdited            { get{ ScriptProxy rtlock = GetMyScriptProxy(); if(rtlock != null){ return rtlock.LastEdited; } { Log.DALVIREN.DbgAssertFormat("{0} has no ScriptProxy! No RT_LastEdited.", this.ToStringD()); return DateTime.MinValue; } } set{ ScriptProxy rtlock = GetMyScriptProxy(); if(rtlock != null){  rtlock.LastEdited = value; } else { Log.DALVIREN.DbgAssertFormat("{0} has no ScriptProxy! Can't set RT_LastEdited to {1}.", this.ToStringD(), value); } } }

		public override string ScriptVersion {
			// The version is derived by ModelHelper from the script itself rather than read from a
			// field.
			get => ModelHelper.GetScriptVersionFileString(this);
			// The setter only logs a debug assertion; the assigned value is never stored.
			set => Log.DALVIREN.DbgAssertFormat("{0} has no ScriptVersion setter! Can't set ScriptVersion to {1}.", this.ToStringD(), value);
		}
	}
}
