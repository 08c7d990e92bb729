/*
 * Holds three string settings as a schema-backed entity whose schema is built in two steps. The
 * static constructor only creates the raw schema with its factory and names. The first read of
 * Schema finishes it against the BaseEntity schema and registers one string data property per
 * setting, and the setters hand changes to those properties. The SchemaProperties fields are
 * assigned only in that finishing step, so Schema must be read before any setter is given a new
 * value.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData {
    /// <summary>
    /// Settings of this machine's instance (instance name, pwsh install path, SRX core host); runtime only.
    /// </summary>
    public class LocalSettings : BaseEntity {
        #region Class Entity
        /// <summary>
        /// Backing fields are read directly by the getters, but the setters never assign them here;
        /// they pass the value to the matching SchemaDataProperty instead.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SRInstanceName_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string PwshInstallPath_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SRXCoreHost_PROP; 

        /// <summary>
        /// All three start as empty strings, so a fresh instance never returns null from its
        /// getters.
        /// </summary>
        public LocalSettings(){
            this.SRInstanceName_PROP = string.Empty; 
            this.PwshInstallPath_PROP = string.Empty; 
            this.SRXCoreHost_PROP = string.Empty; 
        }
        /// <summary>
        /// Passed to the EntitySchema constructor as the factory for new instances.
        /// </summary>
        internal static LocalSettings CreateEntity(){ return new LocalSettings(); }

        /// <summary>
        /// An equal value returns early, so SetData runs only on a real change: setting "A" twice
        /// calls SetData once.
        /// </summary>
        public virtual string SRInstanceName { get { return SRInstanceName_PROP; } set { if(SRInstanceName_PROP == value){ return; } SchemaProperties.SRInstanceName.SetData(this, value); }}
        public virtual string PwshInstallPath { get { return PwshInstallPath_PROP; } set { if(PwshInstallPath_PROP == value){ return; } SchemaProperties.PwshInstallPath.SetData(this, value); }}
        public virtual string SRXCoreHost { get { return SRXCoreHost_PROP; } set { if(SRXCoreHost_PROP == value){ return; } SchemaProperties.SRXCoreHost.SetData(this, value); }}
        #endregion

        #region Class EntitySchema Definition
        /// <summary>
        /// With partial true this only creates RawSchema if it is missing. With false and a schema
        /// still marked Partial, it finishes the schema on BaseEntity.Schema and adds the three
        /// string properties to the returned definition.
        /// </summary>
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(LocalSettings), CreateEntity, "localsettings", "LocalSettings"); }
            if(!partial && RawSchema.Partial) {
                EntitySchema myBaseSchemaDef = RawSchema.FinishSchema(BaseEntity.Schema);
                SchemaProperties.SRInstanceName = myBaseSchemaDef.AddDataProperty(typeof(string), "SRInstanceName");
                SchemaProperties.PwshInstallPath = myBaseSchemaDef.AddDataProperty(typeof(string), "PwshInstallPath");
                SchemaProperties.SRXCoreHost = myBaseSchemaDef.AddDataProperty(typeof(string), "SRXCoreHost");
            }
        }

        /// <summary>
        /// Each field is null until InitializeSchema(false) assigns it.
        /// </summary>
        public class SchemaProperties : BaseEntity.SchemaProperties { 
            public static SchemaDataProperty SRInstanceName;
            public static SchemaDataProperty PwshInstallPath;
            public static SchemaDataProperty SRXCoreHost;
        }

        /// <summary>
        /// Uses the default partial true, so loading the type creates the schema but does not
        /// finish it.
        /// </summary>
        static LocalSettings(){ LocalSettings.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; } // Must happen before initialization of inheriting classes!!

        /// <summary>
        /// Finishes the schema on first read if needed, then returns RawSchema.
        /// </summary>
        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        /// <summary>
        /// Lets a BaseEntity-typed reference reach this type's schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }

        #endregion
    }
}
