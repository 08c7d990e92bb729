using System;
using System.Diagnostics;
using System.Linq;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData {
    /// <summary>
    /// A reference to a variable instead of a cleartext value.
    /// </summary>
    public class ParamVariableRef : ParamValueItemImpl {
        #region Class Entity
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string VarName_PROP; 
        #region from MyTargetVariable_ID
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected Int64 MyTargetVariable_ID_PROP; 
        #endregion

        /// <summary>
        /// A new reference holds an empty name and target ID 0, which SetMyTargetVariable also
        /// stores for a null target, so 0 stands for "no variable linked".
        /// </summary>
        public ParamVariableRef(){
            this.VarName_PROP = ""; 
            this.MyTargetVariable_ID_PROP = 0; 
        }
        internal static ParamVariableRef CreateEntity(){ return new ParamVariableRef(); }


        /// <summary>
        /// Setting the same name again returns early; any other value goes through the schema
        /// property's SetData rather than straight into the field.
        /// </summary>
        public virtual string VarName { get { return VarName_PROP; } set { if(VarName_PROP == value){ return; } SchemaProperties.VarName.SetData(this, value); }}


        #region Navigational Link MyTargetVariable to ParamVariableRef - TargetVariable.
        /// <summary>
        /// Get or set the 'TargetVariable' object that is referenced by the 'ParamVariableRef' object via navigational link 'MyTargetVariable'.
        /// </summary>
        public virtual  Com.JalreNix.Base.ModelData.TargetVariable MyTargetVariable {
            get { return GetMyTargetVariable(); }
            set { SetMyTargetVariable(value); }
        }

        /// <summary>
        /// Get or set the 'TargetVariable' object that is referenced by the 'ParamVariableRef' object via navigational link 'MyTargetVariable'. To be used by custom code only.
        /// </summary>
        public virtual Com.JalreNix.Base.ModelData.TargetVariable GetMyTargetVariable() { 
            // The target is looked up through the stored MyTargetVariable_ID link, so the result
            // follows whatever ID is currently held.
            TargetVariable result = Navigate1<TargetVariable>(TargetVariable.Schema, SchemaProperties.MyTargetVariable);
            result = FilterGetMyTargetVariable(result); // Just give custom code the opportunity to filter the result.
            return result; }

        /// <summary>
        /// Intended for custom code only; allows the custom code to control the returned result.
        /// </summary>
        protected virtual Com.JalreNix.Base.ModelData.TargetVariable FilterGetMyTargetVariable(Com.JalreNix.Base.ModelData.TargetVariable result){ return result; }

        /// <summary>
        /// See property 'MyTargetVariable'.
        /// </summary>
        public virtual void SetMyTargetVariable(Com.JalreNix.Base.ModelData.TargetVariable value) { MyTargetVariable_ID = value == null? (Int64)0 : value.ID; }

        #region from MyTargetVariable_ID
        /// <summary>
        /// Only the ID is stored; assigning an equal ID returns early, any other ID goes through
        /// the navigation property's SetData.
        /// </summary>
        public virtual Int64 MyTargetVariable_ID { get { return MyTargetVariable_ID_PROP; } set { if(MyTargetVariable_ID_PROP == value){ return; } ((SchemaDataProperty)SchemaProperties.MyTargetVariable).SetData(this, value); } }
        #endregion
        #endregion

        #endregion

        #region Class EntitySchema Definition
        /// <summary>
        /// The first call only creates a partial schema; the full pass runs once, when Schema is
        /// first read, and must finish the base ParamValueItemImpl schema before adding this
        /// class's properties.
        /// </summary>
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(ParamVariableRef), CreateEntity, "paramvariableref", "ParamVariableRef"); }
            if(!partial && RawSchema.Partial) {
                EntitySchema myBaseSchemaDef = RawSchema.FinishSchema(ParamValueItemImpl.Schema);
                SchemaProperties.VarName = myBaseSchemaDef.AddDataProperty(typeof(string), "VarName");
                // The link is bound by name to the MyTargetVariable_ID_PROP field, so renaming
                // that field breaks the navigation.
                SchemaProperties.MyTargetVariable = myBaseSchemaDef.AddNavLProperty("MyTargetVariable", TargetVariable.RawSchema,  "MyTargetVariable_ID_PROP"   );
            }
        }


        public class SchemaProperties : ParamValueItemImpl.SchemaProperties { 
            public static SchemaDataProperty VarName;
            #region from MyTargetVariable_ID
            public static SchemaNavLProperty MyTargetVariable;
            #endregion
        }

        /// <summary>
        /// The static constructor only registers the partial schema, so properties are added lazily
        /// and base schemas are complete first.
        /// </summary>
        static ParamVariableRef(){ ParamVariableRef.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; } // Must happen before initialization of inheriting classes!!

        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }

        #endregion

        #region abstract ParamVal_Schema
        /// <summary>
        /// The string value of this parameter is the variable name, never the variable's content.
        /// </summary>
        public override string RT_StringVal {
            get { return this.VarName; }
            set { this.VarName = value; }
        }
        #endregion
    }
}
