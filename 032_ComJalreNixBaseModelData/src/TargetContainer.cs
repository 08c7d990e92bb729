/*
 * Models a target that groups other targets, reached through a many-to-many link, instead of being
 * a final connection. It inherits every TargetConnection field and schema mechanism, adds the
 * child ID list, the overwrite flag and the container mode, and registers them on top of the
 * completed TargetConnection schema. SetComputedProps and RT_DisplayValue derive their strings
 * from GetMyContainedTargets. WSManKind uses the container's own connection fields only when
 * OverwriteChildSettings is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using ScrR = Com.JalreNix;
using ENTFRM = Com.JalreNix.Util.Entities.Framework;
using SRLOG = Com.JalreNix.Util.Logging;
using CLS_MD = Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.Base.ModelData
{
	/// <summary>
	/// The TargetContainer has no final TargetKind and transit his properties to the Child target.
	/// The property ContainerMode control the execution to all child target in parallel or serial, also if one failed or true all.
	///
	/// </summary>
	public class TargetContainer : TargetConnection
	{
		#region "Constructors"
		/// <summary>
		/// Passed to the schema as its creation delegate, so the entity framework can build empty
		/// containers through the schema.
		/// </summary>
		internal static TargetContainer CreateEntity()
		{
			TargetContainer newEnt = new TargetContainer();
			return newEnt;
		}

		/// <summary>
		/// The base constructor runs first and sets the connection defaults; the container then
		/// starts with ContainerMode tcAllParallel and OverwriteChildSettings false.
		/// </summary>
		public TargetContainer() : base()
		{
			RT_IDLIST_Targets_PROP = "";
			OverwriteChildSettings_PROP = false;
			ContainerModeLastIdx_PROP = (int) 0;
			ContainerMode_PROP = CLS_MD.TargetContainerMode.tcAllParallel;

			Initialize_TargetContainer();
		}

		private void Initialize_TargetContainer()
		{
		}
		#endregion


		#region "Properties"
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string RT_IDLIST_Targets_PROP;
		/// <summary>
		/// Rebuilt by SetComputedProps from the contained targets, so it reflects the link as of
		/// the last such call.
		/// </summary>
		public virtual string RT_IDLIST_Targets
		{
			get
			{
				return this.RT_IDLIST_Targets_PROP;
			}
			set
			{
				if (this.RT_IDLIST_Targets_PROP == value) return;
				SchemaProperties.RT_IDLIST_Targets.SetData(this, value);
			}
		}

		/// <summary>
		/// If true the properties of the container will be overwrite the child properties
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool OverwriteChildSettings_PROP;
		public virtual bool OverwriteChildSettings
		{
			get
			{
				return this.OverwriteChildSettings_PROP;
			}
			set
			{
				if (this.OverwriteChildSettings_PROP == value) return;
				SchemaProperties.OverwriteChildSettings.SetData(this, value);
			}
		}

		/// <summary>
		/// index value for old contaier mode
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected int ContainerModeLastIdx_PROP;
		public virtual int ContainerModeLastIdx
		{
			get
			{
				return this.ContainerModeLastIdx_PROP;
			}
			set
			{
				if (this.ContainerModeLastIdx_PROP == value) return;
				SchemaProperties.ContainerModeLastIdx.SetData(this, value);
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected CLS_MD.TargetContainerMode ContainerMode_PROP;
		public virtual CLS_MD.TargetContainerMode ContainerMode
		{
			get
			{
				return this.ContainerMode_PROP;
			}
			set
			{
				if (this.ContainerMode_PROP == value) return;
				SchemaProperties.ContainerMode.SetData(this, value);
			}
		}

		public virtual IEnumerable<CLS_MD.TargetItem> MyContainedTargets
		{
			get
			{
				return this.GetMyContainedTargets();
			}
		}
		#endregion


		#region Overridables
		/// <summary>
		/// Base values are computed first. The list is then cleared through the setter and, for a
		/// live entity, rebuilt from GetMyContainedTargets by IDList.ToSerializedIDs. A zombie
		/// keeps the empty string and only logs a debug assertion.
		/// </summary>
		public override void SetComputedProps()
		{
			base.SetComputedProps();
			//  Compute RT_IDLIST_Targets
			RT_IDLIST_Targets = String.Empty;
			if(!this.IsZombie())
			{
				IEnumerable<CLS_MD.TargetItem> q_RTAcc = this.GetMyContainedTargets();
				RT_IDLIST_Targets = ENTFRM.IDList.ToSerializedIDs(q_RTAcc, true);
			}
			else
				SRLOG.Log.DALVIREN.DbgAssertFormat( "Zombie {0} in SetComputedProps", this);
		}

		public override string RT_DisplayValue
		{
			get
			{
				// A zombie shows an empty string; otherwise the contained targets are read fresh
				// on each access and formatted by IDList.DisplayList.
				if(this.IsZombie())
					return "";
				else
					return ENTFRM.IDList.DisplayList( GetMyContainedTargets(), null);
			}
		}

		/// <summary>
		/// Only the getter is overridden: a container never counts as a local execution, and an
		/// assignment still reaches the base setter, which logs the pure-computed assertion.
		/// </summary>
		public override CLS_MD.LocalExecutionTypes LocalKind
		{
			get
			{
				return CLS_MD.LocalExecutionTypes.LocalNone;
			}
		}

		/// <summary>
		/// With OverwriteChildSettings, the base rules classify the container's own port, SSL and
		/// names. Because this class's LocalKind is LocalNone, that path cannot reach LOCAL through
		/// RunAs or Impersonate. Without the flag the answer is LOCAL. Example: with overwrite on,
		/// port 5985, UseSSL false and empty names, the result is WSMAN.
		/// </summary>
		public override CLS_MD.WSManTypes WSManKind
		{
			get
			{
				if (OverwriteChildSettings)
					return base.WSManKind;
				return CLS_MD.WSManTypes.LOCAL;
			}
		}
		#endregion


		#region "SubClasses"
		#region SchemaProperties Class
		/// <summary>
		/// TargetContainerSchemaProperties represent the relation information of the TargetContainer entity.
		/// </summary>
		public new class SchemaProperties : TargetConnection.SchemaProperties
		{
			new public static ENTFRM.SchemaDataProperty RT_IDLIST_Targets;
			new public static ENTFRM.SchemaDataProperty OverwriteChildSettings;
			new public static ENTFRM.SchemaDataProperty ContainerModeLastIdx;
			new public static ENTFRM.SchemaDataProperty ContainerMode;
			new public static ENTFRM.SchemaNavMNProperty MyContainedTargets;

		}
		#endregion
		#endregion


		#region "Statics and Shared"
		internal static ENTFRM.EntitySchema RawSchema
		{
			get;
			private set;
		}

		public static ENTFRM.EntitySchema Schema
		{
			get
			{
				InitializeSchema(false);
				return RawSchema;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override ENTFRM.EntitySchema VirtualSchema
		{
			get
			{
				return Schema;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public ENTFRM.EntitySchema StaticSchema
		{
			get
			{
				return Schema;
			}
		}

		/// <summary>
		/// Finishes against TargetConnection.Schema, so the parent chain is completed before the
		/// four container properties and the MyContainedTargets link through MNContainerTarget are
		/// added.
		/// </summary>
		private static void InitializeSchema(bool partial=true)
		{
			if(RawSchema == null) RawSchema = new ENTFRM.EntitySchema(typeof(CLS_MD.TargetContainer), new ENTFRM.EntitySchema.CreationDelegate(CreateEntity), "targetcontainer", "TargetContainer");
			if(!(partial) && RawSchema.Partial)
			{
				ENTFRM.EntitySchema Baseclass = RawSchema.FinishSchema( CLS_MD.TargetConnection.Schema);
				SchemaProperties.RT_IDLIST_Targets = Baseclass.AddDataProperty(typeof(string), "RT_IDLIST_Targets");
				SchemaProperties.OverwriteChildSettings = Baseclass.AddDataProperty(typeof(bool), "OverwriteChildSettings");
				SchemaProperties.ContainerModeLastIdx = Baseclass.AddDataProperty(typeof(int), "ContainerModeLastIdx");
				SchemaProperties.ContainerMode = Baseclass.AddDataProperty(typeof(int), "ContainerMode");
				SchemaProperties.MyContainedTargets = Baseclass.AddNavMNProperty("MyContainedTargets", CLS_MD.TargetItem.RawSchema, CLS_MD.MNContainerTarget.RawSchema, false);
			}
		}

		static TargetContainer()
		{
			InitializeSchema();
		}
		#endregion


		#region "Navigation"
		/// <summary>
		/// Follows the many-to-many MyContainedTargets link and hands the sequence to
		/// FilterGetMyContainedTargets, which returns it unchanged here.
		/// </summary>
		public virtual IEnumerable<CLS_MD.TargetItem> GetMyContainedTargets()
		{
			IEnumerable<CLS_MD.TargetItem> result = this.NavigateN<CLS_MD.TargetItem>(CLS_MD.TargetItem.Schema, SchemaProperties.MyContainedTargets);
			result = this.FilterGetMyContainedTargets(result);
			return result;
		}

		protected virtual IEnumerable<CLS_MD.TargetItem> FilterGetMyContainedTargets(IEnumerable<CLS_MD.TargetItem> result)
		{
			return result;
		}
		#endregion


	}
}
