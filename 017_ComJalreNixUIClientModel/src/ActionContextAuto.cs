using System;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util;

namespace Com.JalreNix.UI.ClientModel
{
   /// <summary>
   /// This Action inherits behavior from <see cref="Com.JalreNix.UI.ClientModel.ActionContextItem"/>
   /// </summary>
   /// <seealso cref="Com.JalreNix.UI.ClientModel.ActionContextItem"/>
   public  class ActionContextAuto : ActionContextItem
   {

      /// <summary>
      /// Initializes a new instance of <see cref="Com.JalreNix.UI.ClientModel.ActionContextAuto"/>
      /// </summary>
      public  ActionContextAuto()
            :base()
      {
      }



      #region Autogen Section

      /// <summary>
      /// Implements IFactory.CreateEntity
      /// </summary>
      /// <returns>The new Entity</returns>
      /// <exclude/>
      internal static ActionContextAuto CreateEntity()
      {
         // The factory given to the schema, producing an instance with only the base defaults.
         return new ActionContextAuto();
      }

      #region Entity-properties



      #endregion

      #region Entity Schema


      /// <summary>
      /// Initializes the Schema;
      /// </summary>
      /// <param name="partial">TRUE if a partial schema is okay</param>
      private static void InitializeSchema(bool partial = true)
      {
         // The schema is created once and left partial until Schema is first read.
         if (RawSchema == null)
            RawSchema = new EntitySchema(typeof(ActionContextAuto), CreateEntity, "actioncontextauto", "ActionContextAuto");

         // The full schema is built only on the first full request, while the schema is still
         // partial.
         if (!partial && RawSchema.Partial)
         {
            // No columns of its own are added, so the finished schema holds only what
            // ActionContextItem supplies.
            var inheritedSchema = RawSchema.FinishSchema(ActionContextItem.Schema);
         }
      }



      /// <summary>
      /// Runs once per type and sets up only the partial schema.
      /// </summary>
      static ActionContextAuto()
      {
         // Keeps static construction from reaching into the base schema.
         InitializeSchema(true);
      }



      /// <summary>
      /// Can still be partial if read before Schema.
      /// </summary>
      internal static EntitySchema RawSchema { get; private set; }



      /// <summary>
      /// Returns the Schema for the entity
      /// </summary>
      public static new EntitySchema Schema
      {
         get
         {
            // Forces completion before returning, and does nothing after the first time.
            InitializeSchema(false);
            return RawSchema;
         }
      }




      /// <summary>
      /// Instance lookups get this type's schema, not the base one.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      public override EntitySchema VirtualSchema { get { return Schema; } }

      /// <summary>
      /// Returns the same finished schema as VirtualSchema.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
      public EntitySchema StaticSchema { get { return Schema; } }

   /// <summary>
   /// This class provides Schema field specifications for the Entity
   /// </summary>
   public new class SchemaProperties : ActionContextItem.SchemaProperties
   {
      /// Empty default constructor
      public SchemaProperties()
      {
      }
   }

      #endregion

      #endregion

   }
}
