/*
 * Stores five outgoing-mail options on top of IHostConnect and binds each one to a schema data
 * property, so the entity framework can address them by name. The static constructor builds only a
 * bare EntitySchema. The first read of Schema, whether direct or through VirtualSchema or
 * StaticSchema, finishes that schema against the IHostConnect schema and registers the five
 * properties in a fixed order. Setters drop unchanged values and pass real changes to the matching
 * SchemaDataProperty instead of writing the backing field, so inside this class the fields are
 * assigned only by the constructor.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData {
    /// <summary>
    /// Outgoing mail server settings: TLS, anonymous login, sender and copy-to-sender choices on top of IHostConnect.
    /// </summary>
    public class EmailOutConnect : IHostConnect {
        #region Class Entity
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool UseTLS_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool Anonymous_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool UseCredAsSender_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string Sender_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool CCSender_PROP; 

        /// <summary>
        /// Sender starts as the empty string, not null, so assigning null later counts as a change
        /// and is passed on to SetData.
        /// </summary>
        public EmailOutConnect(){
            this.UseTLS_PROP = false; 
            this.Anonymous_PROP = false; 
            this.UseCredAsSender_PROP = false; 
            this.Sender_PROP = ""; 
            this.CCSender_PROP = false; 
        }
        internal static EmailOutConnect CreateEntity(){ return new EmailOutConnect(); }

        /// <summary>
        /// An equal value returns before SetData, so only real changes reach the schema.
        /// SchemaProperties.UseTLS is assigned only in the finishing branch of InitializeSchema, so
        /// Schema has to have been read once before a changed value is set.
        /// </summary>
        public virtual bool UseTLS { get { return UseTLS_PROP; } set { if(UseTLS_PROP == value){ return; } SchemaProperties.UseTLS.SetData(this, value); }}
        public virtual bool Anonymous { get { return Anonymous_PROP; } set { if(Anonymous_PROP == value){ return; } SchemaProperties.Anonymous.SetData(this, value); }}
        public virtual bool UseCredAsSender { get { return UseCredAsSender_PROP; } set { if(UseCredAsSender_PROP == value){ return; } SchemaProperties.UseCredAsSender.SetData(this, value); }}
        public virtual string Sender { get { return Sender_PROP; } set { if(Sender_PROP == value){ return; } SchemaProperties.Sender.SetData(this, value); }}
        public virtual bool CCSender { get { return CCSender_PROP; } set { if(CCSender_PROP == value){ return; } SchemaProperties.CCSender.SetData(this, value); }}
        #endregion

        #region Class EntitySchema Definition
        /// <summary>
        /// Called with partial true from the static constructor, it only creates the bare schema.
        /// Schema calls it with false, and the registration branch runs only while
        /// RawSchema.Partial is still true.
        /// </summary>
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(EmailOutConnect), CreateEntity, "emailoutconnect", "EmailOutConnect"); }
            if(!partial && RawSchema.Partial) {
                EntitySchema myBaseSchemaDef = RawSchema.FinishSchema(IHostConnect.Schema);
                SchemaProperties.UseTLS = myBaseSchemaDef.AddDataProperty(typeof(bool), "UseTLS");
                SchemaProperties.Anonymous = myBaseSchemaDef.AddDataProperty(typeof(bool), "Anonymous");
                SchemaProperties.UseCredAsSender = myBaseSchemaDef.AddDataProperty(typeof(bool), "UseCredAsSender");
                SchemaProperties.Sender = myBaseSchemaDef.AddDataProperty(typeof(string), "Sender");
                SchemaProperties.CCSender = myBaseSchemaDef.AddDataProperty(typeof(bool), "CCSender");
            }
        }

        /// <summary>
        /// Deriving from IHostConnect.SchemaProperties lets code reach the inherited static
        /// properties through EmailOutConnect.SchemaProperties as well as the five declared here.
        /// </summary>
        public class SchemaProperties : IHostConnect.SchemaProperties { 
            public static SchemaDataProperty UseTLS;
            public static SchemaDataProperty Anonymous;
            public static SchemaDataProperty UseCredAsSender;
            public static SchemaDataProperty Sender;
            public static SchemaDataProperty CCSender;
        }

        static EmailOutConnect(){ EmailOutConnect.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; } // Must happen before initialization of inheriting classes!!

        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }

        #endregion
    }
}
