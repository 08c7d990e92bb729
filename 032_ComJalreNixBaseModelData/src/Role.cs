/*
 * Defines the Role entity: ten boolean permission flags plus a navigable collection of
 * RoleAssignment entities that point back to it. Each flag setter returns early when the value is
 * unchanged. Otherwise it hands the write to the matching static schema property in
 * Role.SchemaProperties instead of assigning the backing field. Schema setup runs in two stages:
 * the static constructor only creates RawSchema, and the first read of Schema finishes it and
 * fills the SchemaProperties fields. Navigation reads go through BaseEntity's NavigateN and then a
 * virtual filter hook, so a subclass can narrow results without changing the getter.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util;
using Com.JalreNix.Util.Entities.Framework;
namespace Com.JalreNix.Base.ModelData
{
	/// <summary>
	/// Instances are built by CreateEntity and described by the EntitySchema held in RawSchema; the
	/// schema the instance reports through VirtualSchema is the completed Schema.
	/// </summary>
	public class Role : BaseEntity
	{
		/// <summary>
		/// Backing fields for the flag properties, hidden from the debugger so only the public
		/// properties show; the setters never assign them directly, because the write goes through
		/// SetData on the schema property.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool  ActionOperator_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool  ActionEditor_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool  CredsEditor_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool  LicEditor_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool  RoleEditor_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool  ScriptEditor_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool  TagEditor_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool  TargetEditor_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool  ConnectEditor_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool  SelectionEditor_PROP;


		
		

		/// default constructor
		public Role() : base() 
		{
			// Each flag starts false, so a freshly constructed Role has none of the ten editor or
			// operator flags set until a setter changes it.
			ActionOperator_PROP = false;
			ActionEditor_PROP = false;
			CredsEditor_PROP = false;
			LicEditor_PROP = false;
			RoleEditor_PROP = false;
			ScriptEditor_PROP = false;
			TagEditor_PROP = false;
			TargetEditor_PROP = false;
			ConnectEditor_PROP = false;
			SelectionEditor_PROP = false;
		}

		

		/// <summary>
		/// Factory handed to the EntitySchema constructor in InitializeSchema; it is internal, so
		/// code outside the assembly creates Role instances through the public constructor instead.
		/// </summary>
		internal static Role CreateEntity() { return new Role(); }

		/// -----------------------------------------------------------------------------------
		///<summary>Property ActionOperator of type bool</summary>
		/// -----------------------------------------------------------------------------------
		public virtual bool  ActionOperator { get { return ActionOperator_PROP; } set { if (ActionOperator_PROP == value) return; Role.SchemaProperties.ActionOperator.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property ActionEditor of type bool</summary>
		/// -----------------------------------------------------------------------------------
		public virtual bool  ActionEditor { get { return ActionEditor_PROP; } set { if (ActionEditor_PROP == value) return; Role.SchemaProperties.ActionEditor.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property CredsEditor of type bool</summary>
		/// -----------------------------------------------------------------------------------
		public virtual bool  CredsEditor { get { return CredsEditor_PROP; } set { if (CredsEditor_PROP == value) return; Role.SchemaProperties.CredsEditor.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property LicEditor of type bool</summary>
		/// -----------------------------------------------------------------------------------
		public virtual bool  LicEditor { get { return LicEditor_PROP; } set { if (LicEditor_PROP == value) return; Role.SchemaProperties.LicEditor.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property RoleEditor of type bool</summary>
		/// -----------------------------------------------------------------------------------
		public virtual bool  RoleEditor { get { return RoleEditor_PROP; } set { if (RoleEditor_PROP == value) return; Role.SchemaProperties.RoleEditor.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property ScriptEditor of type bool</summary>
		/// -----------------------------------------------------------------------------------
		public virtual bool  ScriptEditor { get { return ScriptEditor_PROP; } set { if (ScriptEditor_PROP == value) return; Role.SchemaProperties.ScriptEditor.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property TagEditor of type bool</summary>
		/// -----------------------------------------------------------------------------------
		public virtual bool  TagEditor { get { return TagEditor_PROP; } set { if (TagEditor_PROP == value) return; Role.SchemaProperties.TagEditor.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property TargetEditor of type bool</summary>
		/// -----------------------------------------------------------------------------------
		public virtual bool  TargetEditor { get { return TargetEditor_PROP; } set { if (TargetEditor_PROP == value) return; Role.SchemaProperties.TargetEditor.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property ConnectEditor of type bool</summary>
		/// -----------------------------------------------------------------------------------
		public virtual bool  ConnectEditor { get { return ConnectEditor_PROP; } set { if (ConnectEditor_PROP == value) return; Role.SchemaProperties.ConnectEditor.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property SelectionEditor of type bool</summary>
		/// -----------------------------------------------------------------------------------
		public virtual bool  SelectionEditor { get { return SelectionEditor_PROP; } set { if (SelectionEditor_PROP == value) return; Role.SchemaProperties.SelectionEditor.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property RoleAssignments of type ICollection of RoleAssignment</summary>
		/// -----------------------------------------------------------------------------------

		/// getter
		public virtual IEnumerable<RoleAssignment> RoleAssignments { get { return GetRoleAssignments(); } }

		/// getter unwrapper
		public virtual IEnumerable<RoleAssignment> GetRoleAssignments() 
		{
			// Reading RoleAssignment.Schema here forces RoleAssignment's full schema setup before
			// navigating, and the Role-side RoleAssignments schema property names the link to
			// follow.
			var result = NavigateN<RoleAssignment>(RoleAssignment.Schema, Role.SchemaProperties.RoleAssignments);
			// The raw navigation result passes through the virtual filter before it is returned,
			// so the RoleAssignments property and direct callers of this method see the same
			// filtered sequence.
			result = FilterGetRoleAssignments(result);
			return result;
		}

		/// getter filter
		protected virtual IEnumerable<RoleAssignment> FilterGetRoleAssignments(IEnumerable<RoleAssignment> result)
		{
			// The default hook returns the sequence unchanged; an override can narrow or reorder
			// it, and every caller of GetRoleAssignments then gets that result.
			return result; 
		}
		/// -----------------------------------------------------------------------------------
		///<summary>Add another item to the RoleAssignments collection</summary>
		/// -----------------------------------------------------------------------------------
		public void More_RoleAssignments(RoleAssignment toAdd)
		{
			// Adding goes through AddToOpposite with the RoleAssignments navigation property; Role
			// keeps no list of its own, so reads come back through GetRoleAssignments.
			AddToOpposite(toAdd, SchemaProperties.RoleAssignments);
		}

		/// <summary>
		/// With partial true, as the static constructor calls it, only the raw schema object is
		/// ensured. With partial false, as every read of Schema calls it, the schema is also
		/// finished and its properties registered, but only while RawSchema still reports Partial.
		/// </summary>
		private static void InitializeSchema(bool partial = true)
		{
			// Creating the raw schema only when it is null keeps repeated calls from replacing an
			// object that RoleAssignment's registration already references through Role.RawSchema.
			if (RawSchema == null)
			{
				RawSchema = new EntitySchema(typeof(Role), CreateEntity, "role", "Role");
			}
			if (!partial && RawSchema.Partial)
			{
				// BaseEntity.Schema is read and passed to FinishSchema before any Role property is
				// added.
				var sch = RawSchema.FinishSchema(BaseEntity.Schema);
				// The names passed here are the C# property names, and each returned object is
				// stored in SchemaProperties, where the matching setter looks it up. The flag
				// setters therefore rely on Schema having been read before any flag is changed.
				SchemaProperties.ActionOperator = sch.AddDataProperty(typeof(bool), "ActionOperator");
				SchemaProperties.ActionEditor = sch.AddDataProperty(typeof(bool), "ActionEditor");
				SchemaProperties.CredsEditor = sch.AddDataProperty(typeof(bool), "CredsEditor");
				SchemaProperties.LicEditor = sch.AddDataProperty(typeof(bool), "LicEditor");
				SchemaProperties.RoleEditor = sch.AddDataProperty(typeof(bool), "RoleEditor");
				SchemaProperties.ScriptEditor = sch.AddDataProperty(typeof(bool), "ScriptEditor");
				SchemaProperties.TagEditor = sch.AddDataProperty(typeof(bool), "TagEditor");
				SchemaProperties.TargetEditor = sch.AddDataProperty(typeof(bool), "TargetEditor");
				SchemaProperties.ConnectEditor = sch.AddDataProperty(typeof(bool), "ConnectEditor");
				SchemaProperties.SelectionEditor = sch.AddDataProperty(typeof(bool), "SelectionEditor");

				// The reverse navigation is registered against RoleAssignment.RawSchema, not
				// Schema, so it does not force RoleAssignment's full setup; the string "Role"
				// matches the name RoleAssignment registers for its link back to Role.
				SchemaProperties.RoleAssignments = sch.AddNavRProperty("RoleAssignments", RoleAssignment.RawSchema, "Role");
			}
		}

		/// <summary>
		/// Static setup runs only the partial stage, so reading Role.RawSchema from
		/// RoleAssignment's registration yields a non-null object without registering Role's
		/// properties inside that call.
		/// </summary>
		static Role()
		{
			InitializeSchema();
		}

		/// -----------------------------------------------------------------------------------
		///<summary>Contains all internal property schema definitions.
		///Do not use.</summary>
		/// -----------------------------------------------------------------------------------
		public class SchemaProperties : BaseEntity.SchemaProperties
		{

			/// <summary>
			/// These stay null until the first read of Role.Schema runs the full stage of
			/// InitializeSchema.
			/// </summary>
			public static SchemaDataProperty ActionOperator;
			public static SchemaDataProperty ActionEditor;
			public static SchemaDataProperty CredsEditor;
			public static SchemaDataProperty LicEditor;
			public static SchemaDataProperty RoleEditor;
			public static SchemaDataProperty ScriptEditor;
			public static SchemaDataProperty TagEditor;
			public static SchemaDataProperty TargetEditor;
			public static SchemaDataProperty ConnectEditor;
			public static SchemaDataProperty SelectionEditor;
			public static SchemaNavRProperty RoleAssignments;
		} /// end class Role.SchemaProperties

		/// The schema object (name,properties,etc) as persisted
		internal static EntitySchema RawSchema { get; private set; }

		/// Dynamic instance of RawSchema
		public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema; } }

		/// The schema object (name,properties,etc) as used at runtime
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema { get { return Schema; } }
		/// Not virtual. Only for debugger.
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public EntitySchema StaticSchema { get { return Schema; } }

	} // end class Role
}// end namespace Com.JalreNix.Base.ModelData
