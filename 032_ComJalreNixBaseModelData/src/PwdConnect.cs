using System;
using System.Diagnostics;
using System.Linq;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData {
    /// <summary>
    /// Connection settings for a password server; the Opt_AIM values are only used to build a path
    /// when PwdAPI is CyberArkAIM.
    /// </summary>
    public class PwdConnect : IHostConnect {
        #region Class Entity
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected PwdServer PwdAPI_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool Opt_Impersonate_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool Opt_ClientCert_PROP; 
        /// <summary>
        /// For C3 use AppID
        /// for CyberArk
        ///     SSL Host Cert name, if Client Cert is needed
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string Opt_AIMAppID_PROP; 
        /// <summary>
        /// Must match the CyberArk Safe name as intended for this integration
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string Opt_AIMDefaultSafe_PROP; 
        /// <summary>
        /// Leading or trailing slashes are apparently taken too literally by the REST API SDK, right now. Eg. the wanted path is "SR/Some/Folder/" , then just specify "SR/Some/Folder" (no slash at all).
        ///File name can be part of the query (paths mentioned with "Object=" or "Content=") and not just folder. Slash char can be part of object name, only use a backslash for the path inside the loginId! (eg: "loginId=MyDomain/domain/myname")
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string Opt_AIMDefaultFolder_PROP; 

        /// <summary>
        /// The defaults are PwdServer.None with both options off and empty strings, so a new entity
        /// yields an empty AIMPath.
        /// </summary>
        public PwdConnect(){
            this.PwdAPI_PROP = Com.JalreNix.Base.ModelData.PwdServer.None; 
            this.Opt_Impersonate_PROP = false; 
            this.Opt_ClientCert_PROP = false; 
            this.Opt_AIMAppID_PROP = ""; 
            this.Opt_AIMDefaultSafe_PROP = ""; 
            this.Opt_AIMDefaultFolder_PROP = ""; 
        }
        internal static PwdConnect CreateEntity(){ return new PwdConnect(); }


        /// <summary>
        /// Unchanged assignments return early; other values go through the schema's SetData, which
        /// stores the value in an Int32 column.
        /// </summary>
        public virtual Com.JalreNix.Base.ModelData.PwdServer PwdAPI { get { return PwdAPI_PROP; } set { if(PwdAPI_PROP == value){ return; } SchemaProperties.PwdAPI.SetData(this, value); }}

        /// <summary>
        /// Indication of passwords from servers are retrieved in the context of the impersonated user or not.
        /// </summary>
        public virtual bool Opt_Impersonate { get { return Opt_Impersonate_PROP; } set { if(Opt_Impersonate_PROP == value){ return; } SchemaProperties.Opt_Impersonate.SetData(this, value); }}

        /// <summary>
        /// SSL Connections: Indication if Client Certificate is used to access the Password Server.
        /// </summary>
        public virtual bool Opt_ClientCert { get { return Opt_ClientCert_PROP; } set { if(Opt_ClientCert_PROP == value){ return; } SchemaProperties.Opt_ClientCert.SetData(this, value); }}

        /// <summary>
        /// For C3 use AppID
        /// for CyberArk
        ///     SSL Host Cert name, if Client Cert is needed
        /// </summary>
        public virtual string Opt_AIMAppID { get { return Opt_AIMAppID_PROP; } set { if(Opt_AIMAppID_PROP == value){ return; } SchemaProperties.Opt_AIMAppID.SetData(this, value); }}

        /// <summary>
        /// Must match the CyberArk Safe name as intended for this integration
        /// </summary>
        public virtual string Opt_AIMDefaultSafe { get { return Opt_AIMDefaultSafe_PROP; } set { if(Opt_AIMDefaultSafe_PROP == value){ return; } SchemaProperties.Opt_AIMDefaultSafe.SetData(this, value); }}

        /// <summary>
        /// Leading or trailing slashes are apparently taken too literally by the REST API SDK, right now. Eg. the wanted path is "SR/Some/Folder/" , then just specify "SR/Some/Folder" (no slash at all).
        ///File name can be part of the query (paths mentioned with "Object=" or "Content=") and not just folder. Slash char can be part of object name, only use a backslash for the path inside the loginId! (eg: "loginId=MyDomain/domain/myname")
        /// </summary>
        public virtual string Opt_AIMDefaultFolder { get { return Opt_AIMDefaultFolder_PROP; } set { if(Opt_AIMDefaultFolder_PROP == value){ return; } SchemaProperties.Opt_AIMDefaultFolder.SetData(this, value); }}
        #endregion

        #region Class EntitySchema Definition
        /// <summary>
        /// The full pass runs once on first Schema read and must finish the IHostConnect base
        /// schema before adding these properties.
        /// </summary>
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(PwdConnect), CreateEntity, "pwdconnect", "PwdConnect"); }
            if(!partial && RawSchema.Partial) {
                EntitySchema myBaseSchemaDef = RawSchema.FinishSchema(IHostConnect.Schema);
                // PwdServer is registered as Int32, so renumbering enum members changes the
                // meaning of stored values.
                SchemaProperties.PwdAPI = myBaseSchemaDef.AddDataProperty(typeof(Int32), "PwdAPI");
                SchemaProperties.Opt_Impersonate = myBaseSchemaDef.AddDataProperty(typeof(bool), "Opt_Impersonate");
                SchemaProperties.Opt_ClientCert = myBaseSchemaDef.AddDataProperty(typeof(bool), "Opt_ClientCert");
                SchemaProperties.Opt_AIMAppID = myBaseSchemaDef.AddDataProperty(typeof(string), "Opt_AIMAppID");
                SchemaProperties.Opt_AIMDefaultSafe = myBaseSchemaDef.AddDataProperty(typeof(string), "Opt_AIMDefaultSafe");
                SchemaProperties.Opt_AIMDefaultFolder = myBaseSchemaDef.AddDataProperty(typeof(string), "Opt_AIMDefaultFolder");
            }
        }


        public class SchemaProperties : IHostConnect.SchemaProperties { 
            public static SchemaDataProperty PwdAPI;
            public static SchemaDataProperty Opt_Impersonate;
            public static SchemaDataProperty Opt_ClientCert;
            public static SchemaDataProperty Opt_AIMAppID;
            public static SchemaDataProperty Opt_AIMDefaultSafe;
            public static SchemaDataProperty Opt_AIMDefaultFolder;
        }

        static PwdConnect(){ PwdConnect.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; } // Must happen before initialization of inheriting classes!!

        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }

        #endregion

        public override string RT_DisplayValue {
            get {
                // A status message wins over the host text so it is shown in place of the normal
                // label.
                if (!string.IsNullOrEmpty(this.RT_StatusInfo))
                    return this.RT_StatusInfo;
                // With no host set the label is empty rather than pointing at a blank URI.
                if (string.IsNullOrWhiteSpace(this.Host))
                    return "";
                return "Password Server on " + this.HostInstanceURI;
            }
        }
        /// <summary>
        /// The prefix is "Safe:" then "Folder/"; with safe "S1" and folder "SR/A" it is "S1:SR/A/",
        /// with only the folder it is "SR/A/", and it is empty for any other PwdAPI.
        /// </summary>
        public string AIMPath {
            get {
                string path = "";
                if (PwdAPI == PwdServer.CyberArkAIM) {
                    if (!string.IsNullOrEmpty(this.Opt_AIMDefaultSafe))
                        path += this.Opt_AIMDefaultSafe + ":";
                    // One slash is appended, so a folder entered with a trailing slash would give
                    // a double slash, which is why the folder is kept without slashes.
                    if (!string.IsNullOrEmpty(this.Opt_AIMDefaultFolder))
                        path += this.Opt_AIMDefaultFolder + "/";
                }
                return path;
            }
        }
    }
}
