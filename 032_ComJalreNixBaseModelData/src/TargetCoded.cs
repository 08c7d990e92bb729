/*
 * Defines TargetCoded, a TargetServices subclass that adds three string values, OpenCode,
 * CloseCode and CodedModule. Each starts as "", and each setter skips unchanged values before
 * handing a new one to its schema descriptor's SetData. The descriptors are created only when
 * Schema is first read: that read finishes the partial schema against TargetServices.Schema and
 * registers all three. Its display value is taken from the inherited DisplayName rather than
 * computed here.
 */
using System.Diagnostics;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData
{
    public partial class TargetCoded : TargetServices
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OpenCode_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string CloseCode_PROP = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string CodedModule_PROP = "";
        public TargetCoded() : base()
        {
            // The constructor first runs the base constructor and then this initializer, which has
            // no statements, so no state beyond the field defaults is set.
            Initialize_TargetCoded();
        }

        private void Initialize_TargetCoded()
        {
        }

        /// <summary>
        /// Declared new because an inherited CreateEntity exists. This version is the one passed to
        /// TargetCoded's EntitySchema, so the framework builds TargetCoded instances.
        /// </summary>
        internal static new TargetCoded CreateEntity()
        {
            return new TargetCoded();
        }
        public virtual string OpenCode
        {
            get
            {
                return OpenCode_PROP;
            }
            set
            {
                if ((this.OpenCode_PROP == value))
                {
                    return;
                }
                else
                {
                    // SchemaProperties.OpenCode is assigned only inside InitializeSchema's
                    // finishing branch, so it is null until Schema has been read.
                    SchemaProperties.OpenCode.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string CloseCode
        {
            get
            {
                return CloseCode_PROP;
            }
            set
            {
                if ((this.CloseCode_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.CloseCode.SetData(this, value);
                    return;
                }
            }
        }
        public virtual string CodedModule
        {
            get
            {
                return CodedModule_PROP;
            }
            set
            {
                if ((this.CodedModule_PROP == value))
                {
                    return;
                }
                else
                {
                    SchemaProperties.CodedModule.SetData(this, value);
                    return;
                }
            }
        }

        /// <summary>
        /// Creates only the partial RawSchema. The three descriptors are registered later, when
        /// Schema is first accessed.
        /// </summary>
        static TargetCoded()
        {
            InitializeSchema();
        }
        public new class SchemaProperties : TargetServices.SchemaProperties
        {
            static public SchemaDataProperty OpenCode;
            static public SchemaDataProperty CloseCode;
            static public SchemaDataProperty CodedModule;
        }
        internal new static EntitySchema RawSchema { get; private set; }
        static private void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(
                    typeof(TargetCoded),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "targetcoded",
                    "TargetCoded"
                );
            }
            if (partial == false && RawSchema.Partial == true)
            {
                // Finishing uses TargetServices.Schema as the parent, so requesting
                // TargetCoded.Schema also requests the parent's schema.
                var schema = RawSchema.FinishSchema(TargetServices.Schema);
                SchemaProperties.OpenCode = schema.AddDataProperty(typeof(string), "OpenCode");
                SchemaProperties.CloseCode = schema.AddDataProperty(typeof(string), "CloseCode");
                SchemaProperties.CodedModule = schema.AddDataProperty(typeof(string), "CodedModule");
            }
        }
        static public new EntitySchema Schema
        {
            get
            {
                InitializeSchema(partial: false);
                return RawSchema;
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema => Schema;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema => Schema;

        /// <summary>
        /// Overrides the display value to return the inherited DisplayName unchanged, bypassing any
        /// display logic an intermediate class defines for RT_DisplayValue.
        /// </summary>
        public override string RT_DisplayValue => base.DisplayName;
    }
}
