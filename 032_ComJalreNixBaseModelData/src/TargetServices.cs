/*
 * Registers the schema for an entity type that adds no data or navigation properties of its own to
 * TargetItem. The static constructor creates a partial schema, and the first read of Schema
 * finishes it from TargetItem's schema.
 */
using System.ComponentModel.DataAnnotations;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;
using System.Diagnostics;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData
{
	public class TargetServices : TargetItem
	{

		#region Schema

		public class SchemaProperties : TargetItem.SchemaProperties
		{ }


		private static void InitializeSchema(bool partial = true)
		{
			// Null is passed as the factory, unlike the types that hand a CreateEntity method to
			// EntitySchema.
			if (RawSchema == null)
				RawSchema = new EntitySchema(typeof(TargetServices), null, "targetservices", "TargetServices");

			if (!partial && RawSchema.Partial)
				RawSchema.FinishSchema(TargetItem.Schema);
		}

		static TargetServices()
		{
			InitializeSchema();
		}

		internal static EntitySchema RawSchema { get; private set; }

		public static EntitySchema Schema
		{
			get
			{
				InitializeSchema(false);
				return RawSchema;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema
		{
			get
			{
				return Schema;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public EntitySchema StaticSchema { get { return Schema; } }
		#endregion Schema
	}
}
