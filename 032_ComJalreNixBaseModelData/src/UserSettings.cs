/*
 * Defines a persisted entity whose only data of its own is a UILanguage string. It uses the same
 * two-stage schema setup: the static constructor creates a partial schema with CreateEntity as its
 * factory, and reading Schema finishes it from BaseEntity's schema and registers UILanguage.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;
using System.Diagnostics;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData
{
public class UserSettings : BaseEntity
{
   #region Schema
   
   public class SchemaProperties : BaseEntity.SchemaProperties 
   { 
      public static SchemaDataProperty UILanguage;
   }
   
   
   private static void InitializeSchema(bool partial = true)
   {
      if (RawSchema == null) 
         RawSchema = new EntitySchema(typeof(UserSettings), CreateEntity, "usersettings", "UserSettings");
      
      if (!partial && RawSchema.Partial) 
      {
         EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);

          SchemaProperties.UILanguage = schema.AddDataProperty(typeof(String), "UILanguage");
      }
   }
   
   static UserSettings()
   {
      InitializeSchema(true);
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

   #region ATTRIBUTES

   [DebuggerBrowsable(DebuggerBrowsableState.Never)]
   protected String UILanguage_PROP;

   public UserSettings()
      : base() 
   {
      // Starts as an empty string, not null, so reads return empty text until a value is set.
      this.UILanguage_PROP = "";
   }
   
   /// <summary>
   /// Factory given to EntitySchema; it returns a new instance with UILanguage empty.
   /// </summary>
   internal static new UserSettings CreateEntity()
   {
      return new ModelData.UserSettings();
   }
   #endregion ATTRIBUTES

   #region RELATIONS
   
        public virtual string UILanguage
        {
          get
          {
             return UILanguage_PROP;
          }
          set
          {
             // An equal value returns early. Other values go to
             // SchemaProperties.UILanguage.SetData, and that field stays null until Schema has
             // been read.
             if (UILanguage_PROP == value) 
                return; 
             SchemaProperties.UILanguage.SetData(this, value);
          }
        }
        #endregion RELATIONS

   #region DYN_RELATION
   
   #endregion DYN_RELATION

}
}
