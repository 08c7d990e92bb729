/*
 * Defines the RoleAssignment entity: claim strings, a domain and home folder, a scope, a team
 * color and a cached action ID string, tied to one Role by the stored Role_ID. Setters skip
 * unchanged values and otherwise write through SetData on a static schema property. GetRole and
 * the three collection getters navigate through BaseEntity helpers and pass the result through
 * overridable filter hooks. SetComputedProps rebuilds RT_IDLIST_ActionIDs from MNRoleActions, and
 * GetAdminRoleAssignment finds the single assignment of the well-known admin Role.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util;
using Com.JalreNix.Util.Entities.Framework;
namespace Com.JalreNix.Base.ModelData
{
	/// <summary>
	/// Uses the same two-stage schema setup as Role: the static constructor only creates RawSchema,
	/// and the first read of Schema registers the fourteen properties held in SchemaProperties.
	/// </summary>
	public class RoleAssignment : BaseEntity
	{
		/// <summary>
		/// Backing fields are hidden from the debugger; Role_ID_PROP holds the linked Role's ID and
		/// is the field name given to the Role navigation registration.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string  ClaimType_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string  ClaimValue_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string  ClaimType2_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string  ClaimValue2_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string  RT_IDLIST_ActionIDs_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string  ClaimName_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string  Domain_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string  HomeFolder_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected ClaimScope  Scope_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected TileColors  TeamColor_PROP;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected long  Role_ID_PROP;


		
		

		/// default constructor
		public RoleAssignment() : base() 
		{
			// String fields start empty rather than null, so setting ClaimType to "" on a new
			// instance hits the early return and never calls SetData.
			ClaimType_PROP = "";
			ClaimValue_PROP = "";
			ClaimType2_PROP = "";
			ClaimValue2_PROP = "";
			RT_IDLIST_ActionIDs_PROP = "";
			ClaimName_PROP = "";
			Domain_PROP = "";
			HomeFolder_PROP = "";
			// Enum fields start at the named ClaimScope and TileColors members shown; both are
			// registered as int in the schema.
			Scope_PROP = ClaimScope.ClaimsBased;
			TeamColor_PROP = TileColors.colChewbacca;
			// Zero is the same value SetRole writes for a null Role, so a new assignment reads as
			// having no linked Role ID.
			Role_ID_PROP = 0;
		}

		

		/// <summary>
		/// Factory handed to the EntitySchema constructor in InitializeSchema.
		/// </summary>
		internal static RoleAssignment CreateEntity() { return new RoleAssignment(); }

		/// <summary>
		/// claim value #1
		/// </summary>
		/// -----------------------------------------------------------------------------------
		///<summary>Property ClaimType of type string</summary>
		///<param name="value">claim value #1</param>
		/// -----------------------------------------------------------------------------------
		public virtual string  ClaimType { get { return ClaimType_PROP; } set { if (ClaimType_PROP == value) return; RoleAssignment.SchemaProperties.ClaimType.SetData(this, value); } }

		/// <summary>
		/// claim value #1
		/// </summary>
		/// -----------------------------------------------------------------------------------
		///<summary>Property ClaimValue of type string</summary>
		///<param name="value">claim value #1</param>
		/// -----------------------------------------------------------------------------------
		public virtual string  ClaimValue { get { return ClaimValue_PROP; } set { if (ClaimValue_PROP == value) return; RoleAssignment.SchemaProperties.ClaimValue.SetData(this, value); } }

		/// <summary>
		/// claim value #2
		/// </summary>
		/// -----------------------------------------------------------------------------------
		///<summary>Property ClaimType2 of type string</summary>
		///<param name="value">claim value #2</param>
		/// -----------------------------------------------------------------------------------
		public virtual string  ClaimType2 { get { return ClaimType2_PROP; } set { if (ClaimType2_PROP == value) return; RoleAssignment.SchemaProperties.ClaimType2.SetData(this, value); } }

		/// <summary>
		/// claim value #2
		/// </summary>
		/// -----------------------------------------------------------------------------------
		///<summary>Property ClaimValue2 of type string</summary>
		///<param name="value">claim value #2</param>
		/// -----------------------------------------------------------------------------------
		public virtual string  ClaimValue2 { get { return ClaimValue2_PROP; } set { if (ClaimValue2_PROP == value) return; RoleAssignment.SchemaProperties.ClaimValue2.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property RT_IDLIST_ActionIDs of type string</summary>
		/// -----------------------------------------------------------------------------------
		public virtual string RT_IDLIST_ActionIDs { get { return RT_IDLIST_ActionIDs_PROP; } set { if (RT_IDLIST_ActionIDs_PROP == value) return; RoleAssignment.SchemaProperties.RT_IDLIST_ActionIDs.SetData(this, value); } }

		/// <summary>
		/// Claim Name
		/// </summary>
		/// -----------------------------------------------------------------------------------
		///<summary>Property ClaimName of type string</summary>
		///<param name="value">Claim Name</param>
		/// -----------------------------------------------------------------------------------
		public virtual string  ClaimName { get { return ClaimName_PROP; } set { if (ClaimName_PROP == value) return; RoleAssignment.SchemaProperties.ClaimName.SetData(this, value); } }

		/// <summary>
		/// For domain accounts only. 
		/// </summary>
		/// -----------------------------------------------------------------------------------
		///<summary>Property Domain of type string</summary>
		///<param name="value">For domain accounts only. </param>
		/// -----------------------------------------------------------------------------------
		public virtual string  Domain { get { return Domain_PROP; } set { if (Domain_PROP == value) return; RoleAssignment.SchemaProperties.Domain.SetData(this, value); } }

		/// <summary>
		/// For home access rights only.  Actions starting from a specific home folder.
		/// </summary>
		/// -----------------------------------------------------------------------------------
		///<summary>Property HomeFolder of type string</summary>
		///<param name="value">For home access rights only.  Actions starting from a specific home folder.</param>
		/// -----------------------------------------------------------------------------------
		public virtual string  HomeFolder { get { return HomeFolder_PROP; } set { if (HomeFolder_PROP == value) return; RoleAssignment.SchemaProperties.HomeFolder.SetData(this, value); } }

		/// <summary>
		/// Defines the provenance of the data
		/// </summary>
		/// -----------------------------------------------------------------------------------
		///<summary>Property Scope of type ClaimScope</summary>
		///<param name="value">Defines the provenance of the data</param>
		/// -----------------------------------------------------------------------------------
		public virtual ClaimScope  Scope { get { return Scope_PROP; } set { if (Scope_PROP == value) return; RoleAssignment.SchemaProperties.Scope.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property TeamColor of type TileColors</summary>
		/// -----------------------------------------------------------------------------------
		public virtual TileColors  TeamColor { get { return TeamColor_PROP; } set { if (TeamColor_PROP == value) return; RoleAssignment.SchemaProperties.TeamColor.SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>NavigationProperty Role of type Role</summary>
		/// -----------------------------------------------------------------------------------

		/// getter
		/// setter
		public virtual Role  Role { get { return GetRole(); } set { SetRole(value); } }

		/// <summary>
		/// Looks the linked Role up through BaseEntity's single-item navigation on every call. It
		/// passes Role.Schema, which forces Role's full schema setup, and then runs the result
		/// through FilterGetRole.
		/// </summary>
		public virtual Role GetRole()
		{
			var result = Navigate1<Role>(Role.Schema, RoleAssignment.SchemaProperties.Role);
			result = FilterGetRole(result);
			return result;
		}
		/// <summary>
		/// The default filter returns the navigated Role unchanged; an override affects both
		/// GetRole and the Role property.
		/// </summary>
		protected virtual Role FilterGetRole(Role result) { return result; }
		public virtual void SetRole(Role value)
		{
			// Only the ID is stored: a null Role writes 0, otherwise the Role's ID, so a Role with
			// ID 7 sets Role_ID to 7. If Role_ID already holds that value, the setter returns
			// without calling SetData.
			Role_ID = value == null ? 0 : value.ID;
		}

		/// -----------------------------------------------------------------------------------
		///<summary>NavigationProperty Role_ID of type long</summary>
		/// -----------------------------------------------------------------------------------

		/// getter
		/// setter
		public virtual long  Role_ID { get { return Role_ID_PROP; } set { if (Role_ID_PROP == value) return; ((SchemaDataProperty)RoleAssignment.SchemaProperties.Role).SetData(this, value); } }

		/// -----------------------------------------------------------------------------------
		///<summary>Property MNRoleActions of type ICollection of ActionContextItem</summary>
		/// -----------------------------------------------------------------------------------

		/// getter
		public virtual IEnumerable<ActionContextItem> MNRoleActions { get { return GetMNRoleActions(); } }

		/// getter unwrapper
		public virtual IEnumerable<ActionContextItem> GetMNRoleActions()
		{
			// MNRoleActions has no setter or add method here. It is navigated from
			// ActionContextItem.Schema through the MNRoleActions registration and filtered, and
			// SetComputedProps serializes this same sequence.
			var result = NavigateN<ActionContextItem>(ActionContextItem.Schema, RoleAssignment.SchemaProperties.MNRoleActions);
			result = FilterGetMNRoleActions(result);
			return result;
		}

		/// getter filter
		protected virtual IEnumerable<ActionContextItem> FilterGetMNRoleActions(IEnumerable<ActionContextItem> result) { return result; }
		/// -----------------------------------------------------------------------------------
		///<summary>Property IConnectInstances of type ICollection of IConnectInstance</summary>
		/// -----------------------------------------------------------------------------------

		/// getter
		public virtual IEnumerable<IConnectInstance> IConnectInstances { get { return GetIConnectInstances(); } }

		/// getter unwrapper
		public virtual IEnumerable<IConnectInstance> GetIConnectInstances()
		{
			// Reading IConnectInstance.Schema completes that entity's schema before navigation;
			// the result then passes through FilterGetIConnectInstances.
			var result = NavigateN<IConnectInstance>(IConnectInstance.Schema, RoleAssignment.SchemaProperties.IConnectInstances);
			result = FilterGetIConnectInstances(result);
			return result;
		}

		/// getter filter
		protected virtual IEnumerable<IConnectInstance> FilterGetIConnectInstances(IEnumerable<IConnectInstance> result)
		{
			return result; 
		}
		/// -----------------------------------------------------------------------------------
		///<summary>Add another item to the IConnectInstances collection</summary>
		/// -----------------------------------------------------------------------------------
		public void More_IConnectInstances(IConnectInstance toAdd)
		{
			// New IConnectInstance items are linked through AddToOpposite on the IConnectInstances
			// navigation property; there is no local list to update.
			AddToOpposite(toAdd, SchemaProperties.IConnectInstances);
		}
		/// -----------------------------------------------------------------------------------
		///<summary>Property MyRoleClaims of type ICollection of RoleClaim</summary>
		/// -----------------------------------------------------------------------------------

		/// getter
		public virtual IEnumerable<RoleClaim> MyRoleClaims { get { return GetMyRoleClaims(); } }

		/// getter unwrapper
		public virtual IEnumerable<RoleClaim> GetMyRoleClaims()
		{
			// Follows the same navigate-then-filter path for RoleClaim items, using
			// RoleClaim.Schema and the MyRoleClaims registration.
			var result = NavigateN<RoleClaim>(RoleClaim.Schema, RoleAssignment.SchemaProperties.MyRoleClaims);
			result = FilterGetMyRoleClaims(result);
			return result;
		}

		/// getter filter
		protected virtual IEnumerable<RoleClaim> FilterGetMyRoleClaims(IEnumerable<RoleClaim> result)
		{
			return result; 
		}
		/// -----------------------------------------------------------------------------------
		///<summary>Add another item to the MyRoleClaims collection</summary>
		/// -----------------------------------------------------------------------------------
		public void More_MyRoleClaims(RoleClaim toAdd)
		{
			// Links a RoleClaim through AddToOpposite on the MyRoleClaims registration, whose
			// other side is named MyRoleAssignment.
			AddToOpposite(toAdd, SchemaProperties.MyRoleClaims);
		}

		/// <summary>
		/// The partial flag works as in Role: true only ensures RawSchema exists, while false also
		/// finishes it and registers every property while RawSchema reports Partial.
		/// </summary>
		private static void InitializeSchema(bool partial = true)
		{
			if (RawSchema == null)
			{
				RawSchema = new EntitySchema(typeof(RoleAssignment), CreateEntity, "roleassignment", "RoleAssignment");
			}
			if (!partial && RawSchema.Partial)
			{
				// BaseEntity.Schema is read and passed to FinishSchema before any RoleAssignment
				// property is added.
				var sch = RawSchema.FinishSchema(BaseEntity.Schema);
				SchemaProperties.ClaimType = sch.AddDataProperty(typeof(string), "ClaimType");
				SchemaProperties.ClaimValue = sch.AddDataProperty(typeof(string), "ClaimValue");
				SchemaProperties.ClaimType2 = sch.AddDataProperty(typeof(string), "ClaimType2");
				SchemaProperties.ClaimValue2 = sch.AddDataProperty(typeof(string), "ClaimValue2");
				SchemaProperties.RT_IDLIST_ActionIDs = sch.AddDataProperty(typeof(string), "RT_IDLIST_ActionIDs");
				SchemaProperties.ClaimName = sch.AddDataProperty(typeof(string), "ClaimName");
				SchemaProperties.Domain = sch.AddDataProperty(typeof(string), "Domain");
				SchemaProperties.HomeFolder = sch.AddDataProperty(typeof(string), "HomeFolder");
				// Scope and TeamColor are registered with typeof(int) although the C# properties
				// are the ClaimScope and TileColors enums, so the schema describes them as
				// integers.
				SchemaProperties.Scope = sch.AddDataProperty(typeof(int), "Scope");
				SchemaProperties.TeamColor = sch.AddDataProperty(typeof(int), "TeamColor");
				// The left navigation is registered with the backing field name "Role_ID_PROP" and
				// points at Role.RawSchema. Reading that property runs Role's static constructor,
				// which creates the raw schema without finishing Role's schema.
				SchemaProperties.Role = sch.AddNavLProperty("Role", Role.RawSchema, "Role_ID_PROP");
				// The MN registration takes two schemas, ActionContextItem.RawSchema for the
				// navigated items and MNRoleActionRestriction.RawSchema, plus a flag passed as
				// true.
				SchemaProperties.MNRoleActions = sch.AddNavMNProperty("MNRoleActions", ActionContextItem.RawSchema, MNRoleActionRestriction.RawSchema, true);
				// The third argument follows the pattern of Role's RoleAssignments registration,
				// where "Role" is the name this class gives its own link to Role.
				SchemaProperties.IConnectInstances = sch.AddNavRProperty("IConnectInstances", IConnectInstance.RawSchema, "MyRoleRestriction");
				SchemaProperties.MyRoleClaims = sch.AddNavRProperty("MyRoleClaims", RoleClaim.RawSchema, "MyRoleAssignment");
			}
		}

		/// <summary>
		/// Runs only the partial stage, so Role's registration can refer to
		/// RoleAssignment.RawSchema without completing this schema inside that call.
		/// </summary>
		static RoleAssignment()
		{
			InitializeSchema();
		}

		/// -----------------------------------------------------------------------------------
		///<summary>Contains all internal property schema definitions.
		///Do not use.</summary>
		/// -----------------------------------------------------------------------------------
		public class SchemaProperties : BaseEntity.SchemaProperties
		{

			public static SchemaDataProperty ClaimType;
			public static SchemaDataProperty ClaimValue;
			public static SchemaDataProperty ClaimType2;
			public static SchemaDataProperty ClaimValue2;
			public static SchemaDataProperty RT_IDLIST_ActionIDs;
			public static SchemaDataProperty ClaimName;
			public static SchemaDataProperty Domain;
			public static SchemaDataProperty HomeFolder;
			public static SchemaDataProperty Scope;
			public static SchemaDataProperty TeamColor;
			/// <summary>
			/// This is typed as a left navigation property, yet the Role_ID setter casts it to
			/// SchemaDataProperty and calls SetData on it, so this one schema object serves both
			/// the navigation and the stored ID.
			/// </summary>
			public static SchemaNavLProperty Role;
			public static SchemaNavMNProperty MNRoleActions;
			public static SchemaNavRProperty IConnectInstances;
			public static SchemaNavRProperty MyRoleClaims;
		} /// end class RoleAssignment.SchemaProperties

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

		/// <summary>
		/// Refreshes the cached RT_IDLIST_ActionIDs after the base computed properties are set,
		/// turning the MNRoleActions sequence into one string through IDList.ToSerializedIDs.
		/// </summary>
		public override void SetComputedProps()
		{
			base.SetComputedProps();
			// A zombie entity is not navigated; the cached string keeps its old value, and only a
			// debug assertion naming the entity is logged.
			if (!IsZombie())
			{
				var rolAcs = GetMNRoleActions();
				// Assigning through the property means an unchanged string returns early, and
				// SetData is called only when the serialized list differs from the stored one.
				RT_IDLIST_ActionIDs = IDList.ToSerializedIDs(rolAcs, true);
			}
			else
			{
				Log.DALVIREN.DbgAssertFormat("Zombie {0} in SetComputedProps", this);
			}
		}
		

		/// <summary>
		/// Returns the RoleAssignment of the Role stored under WellKnownIDs.ID_ROLE_ADMIN in the
		/// given context, or null when that Role is missing or has no assignments.
		/// </summary>
		public static RoleAssignment GetAdminRoleAssignment(EntityContext ctx)
		{
			RoleAssignment result = null;
			var adminRole = ctx.GetEntity<Role>(WellKnownIDs.ID_ROLE_ADMIN);
			// A missing admin Role is reported through a debug assertion, not an exception, and
			// the method then returns null.
			if (adminRole == null)
				Log.DALVIREN.DbgAssertFormat("Admin Role instance missing");
			else
			{
				var rolAssign = adminRole.GetRoleAssignments();
				// Exactly one assignment is expected. With two, the assertion reports 2 and the
				// first is still returned; with zero, it reports 0 and FirstOrDefault yields null.
				// Each Count() call and FirstOrDefault enumerate the navigation result separately.
				Log.DALVIREN.DbgAssertFormat(rolAssign.Count() == 1, "Unexpected number {0} of Admin RoleAssignment instances",
							rolAssign.Count());
				result = rolAssign.FirstOrDefault();
			}
			return result;
		}
	} // end class RoleAssignment
}// end namespace Com.JalreNix.Base.ModelData
