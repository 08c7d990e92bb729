/*
 * Defines a connection settings entity that adds one string field, RT_StatusInfo, to IConnect. Its
 * schema is created in partial form on class load, without an entity factory, and is finished on
 * the first read of Schema, when the RT_StatusInfo schema property is registered on top of
 * IConnect's schema.
 */
using Com.JalreNix.Util.Entities.Framework;
using System;
using System.Diagnostics;
namespace Com.JalreNix.Base.ModelData
{
    #region IConnectSettings
    public class IConnectSettings : IConnect
    {
        #region State


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String RT_StatusInfo_PROP;
        #endregion State

        public IConnectSettings()
        {
            // Starts as an empty string rather than null, so assigning null later counts as a
            // change.
            RT_StatusInfo_PROP = "";
        }

        #region Constructor


        #endregion

        #region Navigation Properties

        #endregion Navigation Properties

        #region Foreign Key Properties

        #endregion Foreign Key Properties

        #region Schema

        // This static method is called when the class is loaded to initialize the schema and entitytype
        // partial since we call this from the constructor also
        private static void InitializeSchema(bool partial = true)
        {

            if (RawSchema == null)
            {
                // No entity factory is passed here, unlike IConnectInstance.
                RawSchema = new EntitySchema(typeof(IConnectSettings), /* entityInit: */ null, "iconnectsettings", "IConnectSettings");
            }
            if (partial == false && RawSchema.Partial == true)
            {
                EntitySchema schema = RawSchema.FinishSchema(IConnect.Schema);

                SchemaProperties.RT_StatusInfo = schema.AddDataProperty(typeof(String), "RT_StatusInfo");
            }
        }

        static IConnectSettings()
        {
            InitializeSchema(true);
        }    

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get
            {
                return Schema;    
            }
        }

        internal static EntitySchema RawSchema {get; private set;}
        public static new EntitySchema Schema
        {
            get
            {
                // Finishing happens lazily here; the RT_StatusInfo schema property is null until
                // this getter has run once.
                InitializeSchema(false);
                return RawSchema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema
        {
            get { return Schema; }
        }
        
        public class SchemaProperties : IConnect.SchemaProperties
        {
            public static SchemaDataProperty RT_StatusInfo;
        }
        #endregion Schema


    
        // DATA property:
    
        public virtual String RT_StatusInfo
        {
            get
            {
                return RT_StatusInfo_PROP;
            }
            set
            {
                // String equality is by value, so re-assigning the same text skips SetData; null
                // and empty string still count as different.
                if (RT_StatusInfo_PROP == value) return;
                SchemaProperties.RT_StatusInfo.SetData(this, value);
            }
        }

            }
    #endregion IConnectSettings
}
