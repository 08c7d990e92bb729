/*
 * Holds ten installation-wide values, nine strings and booleans plus a PwdServer choice, as a
 * BaseEntity whose members are bound to schema data properties. The static constructor creates
 * only a bare "globalsettings" schema. Reading Schema, directly or through VirtualSchema or
 * StaticSchema, finishes it against BaseEntity.Schema and registers the ten properties in
 * declaration order. Setters return early on an unchanged value and otherwise route the change
 * through the matching SchemaDataProperty, so this class assigns the backing fields only in its
 * constructor.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData {
    /// <summary>
    /// Singleton of the settings that hold for the whole installation (support contacts, UI language, registry-backed settings).
    /// </summary>
    public class GlobalSettings : BaseEntity {
        #region Class Entity
        /// <summary>
        /// The REG-prefixed members are ordinary string and bool values in this class; nothing here
        /// reads or writes any outside store for them.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string REGScriptMgr_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string UILanguage_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SupportWebAddress_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SupportMailAddress_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SupportPhoneNumber_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool UseExtDB_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string REGImportModules_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string REGInternetProxy_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool REGArchiveISECheckIn_PROP; 
        /// <summary>
        /// PasswordServer is the only member typed as an enum; the other nine are string or bool.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected PwdServer PasswordServer_PROP; 

        /// <summary>
        /// Strings start empty, booleans false and PasswordServer at PwdServer.None. The first
        /// assignment of any other value therefore always reaches SetData.
        /// </summary>
        public GlobalSettings(){
            this.REGScriptMgr_PROP = ""; 
            this.UILanguage_PROP = ""; 
            this.SupportWebAddress_PROP = ""; 
            this.SupportMailAddress_PROP = ""; 
            this.SupportPhoneNumber_PROP = ""; 
            this.UseExtDB_PROP = false; 
            this.REGImportModules_PROP = ""; 
            this.REGInternetProxy_PROP = ""; 
            this.REGArchiveISECheckIn_PROP = false; 
            this.PasswordServer_PROP = Com.JalreNix.Base.ModelData.PwdServer.None; 
        }
        internal static GlobalSettings CreateEntity(){ return new GlobalSettings(); }

        /// <summary>
        /// Strings compare by value with ==, so assigning an equal but separate string instance
        /// returns early without calling SetData.
        /// </summary>
        public virtual string REGScriptMgr { get { return REGScriptMgr_PROP; } set { if(REGScriptMgr_PROP == value){ return; } SchemaProperties.REGScriptMgr.SetData(this, value); }}
        public virtual string UILanguage { get { return UILanguage_PROP; } set { if(UILanguage_PROP == value){ return; } SchemaProperties.UILanguage.SetData(this, value); }}
        public virtual string SupportWebAddress { get { return SupportWebAddress_PROP; } set { if(SupportWebAddress_PROP == value){ return; } SchemaProperties.SupportWebAddress.SetData(this, value); }}
        public virtual string SupportMailAddress { get { return SupportMailAddress_PROP; } set { if(SupportMailAddress_PROP == value){ return; } SchemaProperties.SupportMailAddress.SetData(this, value); }}
        public virtual string SupportPhoneNumber { get { return SupportPhoneNumber_PROP; } set { if(SupportPhoneNumber_PROP == value){ return; } SchemaProperties.SupportPhoneNumber.SetData(this, value); }}
        public virtual bool UseExtDB { get { return UseExtDB_PROP; } set { if(UseExtDB_PROP == value){ return; } SchemaProperties.UseExtDB.SetData(this, value); }}
        public virtual string REGImportModules { get { return REGImportModules_PROP; } set { if(REGImportModules_PROP == value){ return; } SchemaProperties.REGImportModules.SetData(this, value); }}
        public virtual string REGInternetProxy { get { return REGInternetProxy_PROP; } set { if(REGInternetProxy_PROP == value){ return; } SchemaProperties.REGInternetProxy.SetData(this, value); }}
        public virtual bool REGArchiveISECheckIn { get { return REGArchiveISECheckIn_PROP; } set { if(REGArchiveISECheckIn_PROP == value){ return; } SchemaProperties.REGArchiveISECheckIn.SetData(this, value); }}
        /// <summary>
        /// Assigning PwdServer.None to a new instance returns at once, because it equals the
        /// constructor's default.
        /// </summary>
        public virtual PwdServer PasswordServer { get { return PasswordServer_PROP; } set { if(PasswordServer_PROP == value){ return; } SchemaProperties.PasswordServer.SetData(this, value); }}
        #endregion

        #region Class EntitySchema Definition
        /// <summary>
        /// Called with partial true from the static constructor, it only creates the schema with
        /// its creation delegate and two names. The registration branch runs only when Schema
        /// passes false and RawSchema.Partial is still true.
        /// </summary>
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(GlobalSettings), CreateEntity, "globalsettings", "GlobalSettings"); }
            if(!partial && RawSchema.Partial) {
                EntitySchema myBaseSchemaDef = RawSchema.FinishSchema(BaseEntity.Schema);
                // Registration order follows the field order. Each returned SchemaDataProperty is
                // stored in SchemaProperties, where the setters look it up.
                SchemaProperties.REGScriptMgr = myBaseSchemaDef.AddDataProperty(typeof(string), "REGScriptMgr");
                SchemaProperties.UILanguage = myBaseSchemaDef.AddDataProperty(typeof(string), "UILanguage");
                SchemaProperties.SupportWebAddress = myBaseSchemaDef.AddDataProperty(typeof(string), "SupportWebAddress");
                SchemaProperties.SupportMailAddress = myBaseSchemaDef.AddDataProperty(typeof(string), "SupportMailAddress");
                SchemaProperties.SupportPhoneNumber = myBaseSchemaDef.AddDataProperty(typeof(string), "SupportPhoneNumber");
                SchemaProperties.UseExtDB = myBaseSchemaDef.AddDataProperty(typeof(bool), "UseExtDB");
                SchemaProperties.REGImportModules = myBaseSchemaDef.AddDataProperty(typeof(string), "REGImportModules");
                SchemaProperties.REGInternetProxy = myBaseSchemaDef.AddDataProperty(typeof(string), "REGInternetProxy");
                SchemaProperties.REGArchiveISECheckIn = myBaseSchemaDef.AddDataProperty(typeof(bool), "REGArchiveISECheckIn");
                // PasswordServer is registered as Int32 while the C# property is PwdServer, so
                // through the schema the setting is handled as its integer value. Renumbering
                // PwdServer members therefore changes what an existing integer means.
                SchemaProperties.PasswordServer = myBaseSchemaDef.AddDataProperty(typeof(Int32), "PasswordServer");
            }
        }

        /// <summary>
        /// Deriving from BaseEntity.SchemaProperties makes the parent's static properties reachable
        /// through GlobalSettings.SchemaProperties too; the ten fields here stay null until Schema
        /// has been read.
        /// </summary>
        public class SchemaProperties : BaseEntity.SchemaProperties { 
            public static SchemaDataProperty REGScriptMgr;
            public static SchemaDataProperty UILanguage;
            public static SchemaDataProperty SupportWebAddress;
            public static SchemaDataProperty SupportMailAddress;
            public static SchemaDataProperty SupportPhoneNumber;
            public static SchemaDataProperty UseExtDB;
            public static SchemaDataProperty REGImportModules;
            public static SchemaDataProperty REGInternetProxy;
            public static SchemaDataProperty REGArchiveISECheckIn;
            public static SchemaDataProperty PasswordServer;
        }

        static GlobalSettings(){ GlobalSettings.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; } // Must happen before initialization of inheriting classes!!

        /// <summary>
        /// Every read runs InitializeSchema(false), so the first caller finishes the schema and
        /// later reads skip the branch once Partial is false. VirtualSchema and StaticSchema below
        /// both go through here.
        /// </summary>
        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }

        #endregion
    }
}
