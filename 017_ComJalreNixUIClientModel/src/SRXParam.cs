/*
 * Stores one parameter as an entity: a name, a value, a ParamType, hidden and array flags, and a
 * target-value id. The static constructor registers only a partial schema, with CreateEntity as
 * its factory. Reading Schema, VirtualSchema or StaticSchema finishes that schema on top of
 * BaseEntity's schema and assigns all six SchemaProperties fields. Five setters route changed
 * values through those fields' SetData, so Schema must be read before they are used.
 * prmTargetValue_ID stores into its field directly.
 */
using System.Diagnostics;

using Com.JalreNix.Util;
using Com.JalreNix.Util.Entities.Framework;

#pragma warning disable 108

namespace Com.JalreNix.UI.ClientModel
{
    public class SRXParam : BaseEntity
    {
        /// <summary>
        /// Hidden from the debugger so that inspection shows the public property instead of this
        /// raw field.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string prmName_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string prmValue_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ParamType prmType_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool prmHidden_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool prmArray_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long prmTargetValue_ID_PROP;

        public SRXParam()
        {
            prmName_PROP = "";
            prmValue_PROP = "";
            prmType_PROP = ParamType.ptDefault;
            prmHidden_PROP = false;
            prmArray_PROP = false;
            prmTargetValue_ID_PROP = 0L;
        }

        /// <summary>
        /// Handed to the EntitySchema constructor as the creation delegate, so instances made
        /// through the schema start with the constructor defaults above.
        /// </summary>
        internal static SRXParam CreateEntity()
        {
            return new SRXParam();
        }

        public string prmName
        {
            get { return this.prmName_PROP; }
            set
            {
                // Strings compare by content here, so assigning an equal but separate string
                // returns early without calling SetData.
                if (this.prmName_PROP == value)
                {
                    return;
                }
                SRXParam.SchemaProperties.prmName.SetData(this, value);
            }
        }
        

        public string prmValue
        {
            get { return this.prmValue_PROP; }
            set
            {
                if (this.prmValue_PROP == value)
                {
                    return;
                }
                SRXParam.SchemaProperties.prmValue.SetData(this, value);
            }
        }
        

        public ParamType prmType
        {
            get { return this.prmType_PROP; }
            set
            {
                if (this.prmType_PROP == value)
                {
                    return;
                }
                // SetData receives a ParamType value here, while InitializeSchema registers this
                // property with typeof(int).
                SRXParam.SchemaProperties.prmType.SetData(this, value);
            }
        }
        

        public bool prmHidden
        {
            get { return this.prmHidden_PROP; }
            set
            {
                if (this.prmHidden_PROP == value)
                {
                    return;
                }
                SRXParam.SchemaProperties.prmHidden.SetData(this, value);
            }
        }
        

        public bool prmArray
        {
            get { return this.prmArray_PROP; }
            set
            {
                if (this.prmArray_PROP == value)
                {
                    return;
                }
                SRXParam.SchemaProperties.prmArray.SetData(this, value);
            }
        }
        

        public virtual long prmTargetValue_ID
        {
            get { return this.prmTargetValue_ID_PROP; }
            set
            {
                if (prmTargetValue_ID_PROP == value)
                {
                    return;
                }
                // Unlike the five setters above, this one bypasses SetData and only updates the
                // backing field.
                this.prmTargetValue_ID_PROP = value;
            }
        }
        
        private static void InitializeSchema(bool partial = true)
        {
            if (SRXParam.RawSchema == null)
            {
                SRXParam.RawSchema = new EntitySchema(typeof(SRXParam), SRXParam.CreateEntity, "srxparam", "SRXParam");
            }
            // The static constructor passes true and stops after creating the raw schema. This
            // block runs only on a later Schema read, and only while the raw schema still reports
            // Partial.
            if (!partial && SRXParam.RawSchema.Partial)
            {
                EntitySchema schema = SRXParam.RawSchema.FinishSchema(BaseEntity.Schema);
                SRXParam.SchemaProperties.prmName = schema.AddDataProperty(typeof(string), "prmName");
                SRXParam.SchemaProperties.prmValue = schema.AddDataProperty(typeof(string), "prmValue");
                // Registered as int although the property's own type is the ParamType enum.
                SRXParam.SchemaProperties.prmType = schema.AddDataProperty(typeof(int), "prmType");
                SRXParam.SchemaProperties.prmHidden = schema.AddDataProperty(typeof(bool), "prmHidden");
                SRXParam.SchemaProperties.prmArray = schema.AddDataProperty(typeof(bool), "prmArray");
                SRXParam.SchemaProperties.prmTargetValue_ID = schema.AddDataProperty(typeof(long), "prmTargetValue_ID");
            }
        }
        static SRXParam()
        {
            // Runs once for the type. Passing true creates the raw schema without reading
            // BaseEntity.Schema or touching the property fields.
            SRXParam.InitializeSchema(true);
        }
        
        new internal static EntitySchema RawSchema { get; private set; }
        
        new public static EntitySchema Schema
        {
            get
            {
                // Every read re-enters InitializeSchema, so completion happens on whichever read
                // first finds the schema still partial.
                SRXParam.InitializeSchema(false);
                return SRXParam.RawSchema;
            }
        }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get { return SRXParam.Schema; }
        }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema
        {
            get { return SRXParam.Schema; }
        }
        
        /// <summary>
        /// Inherits the base SchemaProperties, so its static fields remain reachable through this
        /// nested type's name. Its own six fields stay null until Schema is first read.
        /// </summary>
        new public class SchemaProperties : BaseEntity.SchemaProperties
        {
            
            public static SchemaDataProperty prmName;
            
            public static SchemaDataProperty prmValue;
            
            public static SchemaDataProperty prmType;
            
            public static SchemaDataProperty prmHidden;
            
            public static SchemaDataProperty prmArray;
            
            public static SchemaDataProperty prmTargetValue_ID;
        }
    }
}
