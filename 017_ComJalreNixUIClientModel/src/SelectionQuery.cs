/*
 * Stores a selection's three input strings, a DynamicTarget flag, and user-credential and
 * target-item ids as an entity layered on ISelection. The static constructor creates only a
 * partial schema, passing null as its creation delegate. The first read of Schema, VirtualSchema
 * or StaticSchema finishes that schema on top of ISelection's schema and fills the six
 * SchemaProperties fields. The four string and bool setters send changed values through SetData,
 * so Schema must be read first. The two id setters write their fields directly.
 */
using System.Diagnostics;

using Com.JalreNix.Util;
using Com.JalreNix.Util.Entities.Framework;

#pragma warning disable 108

namespace Com.JalreNix.UI.ClientModel
{
    public class SelectionQuery : ISelection
    {
        /// <summary>
        /// Backing fields are hidden from debugger windows, so only the public properties appear
        /// when inspecting an instance.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ValParamInputs_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ValInputNames_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ValInputActive_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool DynamicTarget_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyUserCredential_ID_PROP;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyTargetItem_ID_PROP;

        /// <summary>
        /// Strings start as "" and the ids as 0. Setting any of these same values on a new instance
        /// is a no-op in the setters below.
        /// </summary>
        public SelectionQuery()
        {
            ValParamInputs_PROP = "";
            ValInputNames_PROP = "";
            ValInputActive_PROP = "";
            DynamicTarget_PROP = false;
            MyUserCredential_ID_PROP = 0L;
            MyTargetItem_ID_PROP = 0L;
        }

        public string ValParamInputs
        {
            get { return this.ValParamInputs_PROP; }
            set
            {
                // Compares string content. A differing value, including null, goes on to SetData.
                if (this.ValParamInputs_PROP == value)
                {
                    return;
                }
                // SchemaProperties.ValParamInputs is null until InitializeSchema(false) runs,
                // which happens only through a Schema read.
                SelectionQuery.SchemaProperties.ValParamInputs.SetData(this, value);
            }
        }
        

        public string ValInputNames
        {
            get { return this.ValInputNames_PROP; }
            set
            {
                if (this.ValInputNames_PROP == value)
                {
                    return;
                }
                SelectionQuery.SchemaProperties.ValInputNames.SetData(this, value);
            }
        }
        

        public string ValInputActive
        {
            get { return this.ValInputActive_PROP; }
            set
            {
                if (this.ValInputActive_PROP == value)
                {
                    return;
                }
                SelectionQuery.SchemaProperties.ValInputActive.SetData(this, value);
            }
        }
        

        public bool DynamicTarget
        {
            get { return this.DynamicTarget_PROP; }
            set
            {
                // A repeated true or false returns early, so only an actual flip reaches SetData.
                if (this.DynamicTarget_PROP == value)
                {
                    return;
                }
                SelectionQuery.SchemaProperties.DynamicTarget.SetData(this, value);
            }
        }
        

        public virtual long MyUserCredential_ID
        {
            get { return this.MyUserCredential_ID_PROP; }
            set
            {
                if (MyUserCredential_ID_PROP == value)
                {
                    return;
                }
                // Writes the backing field directly without going through SetData, as does the
                // MyTargetItem_ID setter below.
                this.MyUserCredential_ID_PROP = value;
            }
        }

        public virtual long MyTargetItem_ID
        {
            get { return this.MyTargetItem_ID_PROP; }
            set
            {
                if (MyTargetItem_ID_PROP == value)
                {
                    return;
                }
                this.MyTargetItem_ID_PROP = value;
            }
        }
        
        private static void InitializeSchema(bool partial = true)
        {
            if (SelectionQuery.RawSchema == null)
            {
                // Passes null as the creation delegate. The class defines no CreateEntity, so this
                // schema has no factory of its own.
                SelectionQuery.RawSchema = new EntitySchema(typeof(SelectionQuery), null, "selectionquery", "SelectionQuery");
            }
            // Runs only when a full schema is requested and the raw one still reports Partial. The
            // static constructor's call with true skips it.
            if (!partial && SelectionQuery.RawSchema.Partial)
            {
                // ISelection.Schema is read first and passed as the parent. This class's six data
                // properties are then added to the result.
                EntitySchema schema = SelectionQuery.RawSchema.FinishSchema(ISelection.Schema);
                SelectionQuery.SchemaProperties.ValParamInputs = schema.AddDataProperty(typeof(string), "ValParamInputs");
                SelectionQuery.SchemaProperties.ValInputNames = schema.AddDataProperty(typeof(string), "ValInputNames");
                SelectionQuery.SchemaProperties.ValInputActive = schema.AddDataProperty(typeof(string), "ValInputActive");
                SelectionQuery.SchemaProperties.DynamicTarget = schema.AddDataProperty(typeof(bool), "DynamicTarget");
                // Both ids get schema properties here even though their setters above write the
                // fields directly.
                SelectionQuery.SchemaProperties.MyUserCredential_ID = schema.AddDataProperty(typeof(long), "MyUserCredential_ID");
                SelectionQuery.SchemaProperties.MyTargetItem_ID = schema.AddDataProperty(typeof(long), "MyTargetItem_ID");
            }
        }
        
        static SelectionQuery()
        {
            // Runs once for the type and only creates the raw schema, leaving every
            // SchemaProperties field null.
            SelectionQuery.InitializeSchema(true);
        }
        
        new internal static EntitySchema RawSchema { get; private set; }

        new public static EntitySchema Schema
        {
            get
            {
                // Every read re-enters InitializeSchema. Completion happens on the first read that
                // finds the schema partial.
                SelectionQuery.InitializeSchema(false);
                return SelectionQuery.RawSchema;
            }
        }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            // Overrides the base member, so a base-typed reference still reaches this class's
            // completed schema.
            get { return SelectionQuery.Schema; }
        }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema
        {
            // Declared with new, so it hides the base StaticSchema. Which one runs depends on the
            // reference's static type.
            get { return SelectionQuery.Schema; }
        }
        
        /// <summary>
        /// Inherits ISelection.SchemaProperties, so the base's static fields are also reachable
        /// through this nested type's name.
        /// </summary>
        new public class SchemaProperties : ISelection.SchemaProperties
        {
            
            public static SchemaDataProperty ValParamInputs;
            
            public static SchemaDataProperty ValInputNames;
            
            public static SchemaDataProperty ValInputActive;
            
            public static SchemaDataProperty DynamicTarget;
            
            public static SchemaDataProperty MyUserCredential_ID;
            
            /// <summary>
            /// Assigned last in InitializeSchema. Like the other five fields here, it is null until
            /// Schema is first read.
            /// </summary>
            public static SchemaDataProperty MyTargetItem_ID;
        }
    }
}
