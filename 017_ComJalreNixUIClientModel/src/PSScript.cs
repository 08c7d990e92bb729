/*
 * Defines a script entity derived from ScriptRef that adds a lock flag, two owner strings and a
 * last-edited time. Each value lives in a protected backing field: the property getter returns it,
 * and the setter passes a changed value to the matching SchemaDataProperty's SetData. The static
 * constructor only creates a partial EntitySchema. The first read of Schema finishes that schema
 * against ScriptRef.Schema and registers the four properties, and only then does this class assign
 * the SchemaProperties fields that the setters call.
 */
using Com.JalreNix.Util.Entities.Framework;
using System;
using System.Diagnostics;

namespace Com.JalreNix.UI.ClientModel {
    public class PSScript : ScriptRef {

        /// <summary>
        /// Hidden from debugger variable windows, like the other backing fields, so a debugger
        /// lists the properties instead.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_Locked_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_Owner_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_LockOwner_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected System.DateTime RT_LastEdited_PROP;
        /// <summary>
        /// Strings start as empty rather than null, and the time starts at DateTime's default,
        /// which equals DateTime.MinValue.
        /// </summary>
        public PSScript() {
            this.RT_Locked_PROP = false;
            this.RT_Owner_PROP = "";
            this.RT_LockOwner_PROP = "";
            this.RT_LastEdited_PROP = default(System.DateTime);
        }

        /// <summary>
        /// Handed to EntitySchema as its CreationDelegate, so the schema can create new PSScript
        /// instances.
        /// </summary>
        internal static PSScript CreateEntity() {
            return new PSScript();
        }

        public bool RT_Locked {
            get {
                return this.RT_Locked_PROP;
            }
            // The setter never assigns RT_Locked_PROP itself. A changed value goes to SetData,
            // while assigning the current value, such as false on a new instance, makes no call.
            set {
                if ((this.RT_Locked_PROP != value)) {
                    PSScript.SchemaProperties.RT_Locked.SetData(this, value);
                }
            }
        }

        public string RT_Owner {
            get {
                return this.RT_Owner_PROP;
            }
            set {
                if ((this.RT_Owner_PROP != value)) {
                    PSScript.SchemaProperties.RT_Owner.SetData(this, value);
                }
            }
        }

        public string RT_LockOwner {
            get {
                return this.RT_LockOwner_PROP;
            }
            set {
                if ((this.RT_LockOwner_PROP != value)) {
                    PSScript.SchemaProperties.RT_LockOwner.SetData(this, value);
                }
            }
        }

        public System.DateTime RT_LastEdited {
            get {
                return this.RT_LastEdited_PROP;
            }
            set {
                if ((this.RT_LastEdited_PROP != value)) {
                    PSScript.SchemaProperties.RT_LastEdited.SetData(this, value);
                }
            }
        }

        #region Entity Schema

        /// <summary>
        /// With partial true, this only creates the bare schema when none exists. With partial
        /// false, it reads ScriptRef.Schema, finishes this schema and registers the four
        /// properties, but only while RawSchema.Partial is true.
        /// </summary>
        private static void InitializeSchema(bool @partial = true) {
            if ((RawSchema == null)) {
                RawSchema = new EntitySchema(typeof(PSScript), new EntitySchema.CreationDelegate(CreateEntity), "psscript", "PSScript");
            }
            if (!@partial && RawSchema.Partial) {
                var parentSchema = RawSchema.FinishSchema(ScriptRef.Schema);
                SchemaProperties.RT_Locked = parentSchema.AddDataProperty(typeof(bool), "RT_Locked");
                SchemaProperties.RT_Owner = parentSchema.AddDataProperty(typeof(string), "RT_Owner");
                SchemaProperties.RT_LockOwner = parentSchema.AddDataProperty(typeof(string), "RT_LockOwner");
                SchemaProperties.RT_LastEdited = parentSchema.AddDataProperty(typeof(DateTime), "RT_LastEdited");
            }
        }

        static PSScript() {
            InitializeSchema(true);
        }

        internal static EntitySchema RawSchema {
            get;
            private set;
        }

        public new class SchemaProperties : ScriptRef.SchemaProperties {
            public SchemaProperties() {
            }

            public static SchemaDataProperty RT_Locked;
            public static SchemaDataProperty RT_Owner;
            public static SchemaDataProperty RT_LockOwner;
            public static SchemaDataProperty RT_LastEdited;
        }


        /// <summary>
        /// Every read first asks for full initialization, so reading Schema is what assigns the
        /// SchemaProperties fields.
        /// </summary>
        public new static EntitySchema Schema {
            get {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        /// <summary>
        /// Overrides the base member, so a call through a ScriptRef reference still returns this
        /// type's full schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema {
            get {
                return Schema;
            }
        }

        /// <summary>
        /// Only hides the base member, so which schema it returns depends on the compile-time type
        /// of the reference.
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
