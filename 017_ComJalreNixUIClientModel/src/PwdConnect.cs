/*
 * Holds connection options for an entity derived from IHostConnect: a PwdServer choice, two flags
 * and three strings. Each option lives in a protected backing field that its getter returns, while
 * its setter forwards only a changed value to the matching SchemaDataProperty through SetData. The
 * static constructor creates a partial EntitySchema. The first read of Schema finishes it against
 * IHostConnect.Schema and registers the six data properties, which is when this class assigns the
 * SchemaProperties fields used by the setters.
 */
using Com.JalreNix.Util.Entities.Framework;
using System.Diagnostics;

namespace Com.JalreNix.UI.ClientModel {
    public class PwdConnect : IHostConnect {

        /// <summary>
        /// Backing fields are hidden from debugger variable windows, leaving the properties as what
        /// a debugger shows.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected PwdServer PwdAPI_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool Opt_Impersonate_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool Opt_ClientCert_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Opt_AIMAppID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Opt_AIMDefaultSafe_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Opt_AIMDefaultFolder_PROP;
        public PwdConnect() {
            // PwdAPI starts at PwdServer.None and the strings start empty, so a fresh instance
            // returns no null from these getters.
            this.PwdAPI_PROP = PwdServer.None;
            this.Opt_Impersonate_PROP = false;
            this.Opt_ClientCert_PROP = false;
            this.Opt_AIMAppID_PROP = "";
            this.Opt_AIMDefaultSafe_PROP = "";
            this.Opt_AIMDefaultFolder_PROP = "";
        }

        /// <summary>
        /// Factory passed to EntitySchema as its CreationDelegate, which lets the schema create new
        /// instances.
        /// </summary>
        internal static PwdConnect CreateEntity() {
            return new PwdConnect();
        }

        public PwdServer PwdAPI {
            get {
                return this.PwdAPI_PROP;
            }
            // PwdServer values compare by value. An unchanged value skips SetData, and a changed
            // one is handed to it without this setter writing PwdAPI_PROP.
            set {
                if ((this.PwdAPI_PROP != value)) {
                    PwdConnect.SchemaProperties.PwdAPI.SetData(this, value);
                }
            }
        }

        public bool Opt_Impersonate {
            get {
                return this.Opt_Impersonate_PROP;
            }
            set {
                // On a fresh instance, assigning false matches the default and makes no call,
                // while true is forwarded to SetData.
                if ((this.Opt_Impersonate_PROP != value)) {
                    PwdConnect.SchemaProperties.Opt_Impersonate.SetData(this, value);
                }
            }
        }

        public bool Opt_ClientCert {
            get {
                return this.Opt_ClientCert_PROP;
            }
            set {
                if ((this.Opt_ClientCert_PROP != value)) {
                    PwdConnect.SchemaProperties.Opt_ClientCert.SetData(this, value);
                }
            }
        }

        public string Opt_AIMAppID {
            get {
                return this.Opt_AIMAppID_PROP;
            }
            // Strings compare by content, so an equal string from elsewhere makes no SetData call.
            // Null differs from the empty default and is passed on.
            set {
                if ((this.Opt_AIMAppID_PROP != value)) {
                    PwdConnect.SchemaProperties.Opt_AIMAppID.SetData(this, value);
                }
            }
        }

        public string Opt_AIMDefaultSafe {
            get {
                return this.Opt_AIMDefaultSafe_PROP;
            }
            set {
                // Like Opt_AIMAppID, this string is stored and changed on its own; setting it
                // neither checks nor changes the other two strings.
                if ((this.Opt_AIMDefaultSafe_PROP != value)) {
                    PwdConnect.SchemaProperties.Opt_AIMDefaultSafe.SetData(this, value);
                }
            }
        }

        public string Opt_AIMDefaultFolder {
            get {
                return this.Opt_AIMDefaultFolder_PROP;
            }
            set {
                if ((this.Opt_AIMDefaultFolder_PROP != value)) {
                    PwdConnect.SchemaProperties.Opt_AIMDefaultFolder.SetData(this, value);
                }
            }
        }

        #region Entity Schema

        /// <summary>
        /// RawSchema is created on the first call of either kind. The registration block runs only
        /// for a full request while RawSchema.Partial is true, and it reads IHostConnect.Schema
        /// before adding anything here.
        /// </summary>
        private static void InitializeSchema(bool @partial = true) {
            if ((RawSchema == null)) {
                RawSchema = new EntitySchema(typeof(PwdConnect), new EntitySchema.CreationDelegate(CreateEntity), "pwdconnect", "PwdConnect");
            }
            if (!@partial && RawSchema.Partial) {
                var parentSchema = RawSchema.FinishSchema(IHostConnect.Schema);
                // The enum-typed PwdAPI is registered with int as its data type, while the flags
                // and strings keep their own types. Each returned SchemaDataProperty goes into the
                // static field its setter uses.
                SchemaProperties.PwdAPI = parentSchema.AddDataProperty(typeof(int), "PwdAPI");
                SchemaProperties.Opt_Impersonate = parentSchema.AddDataProperty(typeof(bool), "Opt_Impersonate");
                SchemaProperties.Opt_ClientCert = parentSchema.AddDataProperty(typeof(bool), "Opt_ClientCert");
                SchemaProperties.Opt_AIMAppID = parentSchema.AddDataProperty(typeof(string), "Opt_AIMAppID");
                SchemaProperties.Opt_AIMDefaultSafe = parentSchema.AddDataProperty(typeof(string), "Opt_AIMDefaultSafe");
                SchemaProperties.Opt_AIMDefaultFolder = parentSchema.AddDataProperty(typeof(string), "Opt_AIMDefaultFolder");
            }
        }

        /// <summary>
        /// Runs before the type is first used and builds only the partial schema, so
        /// IHostConnect.Schema is not read at this point.
        /// </summary>
        static PwdConnect() {
            InitializeSchema(true);
        }

        internal static EntitySchema RawSchema {
            get;
            private set;
        }

        /// <summary>
        /// Hides the base nested class while deriving from it, so PwdConnect.SchemaProperties
        /// reaches these six fields as well as the base class's static members.
        /// </summary>
        public new class SchemaProperties : IHostConnect.SchemaProperties {
            public SchemaProperties() {
            }

            public static SchemaDataProperty PwdAPI;
            public static SchemaDataProperty Opt_Impersonate;
            public static SchemaDataProperty Opt_ClientCert;
            public static SchemaDataProperty Opt_AIMAppID;
            public static SchemaDataProperty Opt_AIMDefaultSafe;
            public static SchemaDataProperty Opt_AIMDefaultFolder;
        }


        /// <summary>
        /// Every read calls InitializeSchema(false) before returning RawSchema, so callers always
        /// get the finished form.
        /// </summary>
        public new static EntitySchema Schema {
            get {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Overriding makes a call through an IHostConnect reference return this type's full
        /// schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema {
            get {
                return Schema;
            }
        }

        /// <summary>
        /// Hides rather than overrides, so the result depends on the compile-time type of the
        /// reference.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema {
            get {
                return Schema;
            }
        }

        #endregion
    }

}
