/*
 * Defines a persisted entity that holds a variable name plus links to one TargetItem, one
 * ParamValue and many ParamVariableRef entries, all described by a lazily finished EntitySchema.
 * The static constructor only creates a partial schema. Reading Schema, directly or through
 * VirtualSchema or StaticSchema, finishes it and fills the static SchemaProperties fields, which
 * stay null before that. Setters skip unchanged values and route writes through those schema
 * properties. Single links are kept as numeric IDs, and each navigation read passes through a
 * virtual Filter hook that returns its input unchanged by default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;
using System.Diagnostics;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData
{
    public class TargetVariable : BaseEntity
    {
        #region Schema

        public class SchemaProperties : BaseEntity.SchemaProperties
        {
            public static SchemaDataProperty VarName;
            public static SchemaNavLProperty MyTarget;
            public static SchemaNavRProperty MyRefs;
            public static SchemaNavLProperty MyValue;
        }


        /// <summary>
        /// Works in two stages. With partial true it only creates RawSchema. With partial false it
        /// also finishes the schema from BaseEntity's schema and registers the properties, and the
        /// Partial check skips that stage once RawSchema no longer reports itself partial.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
                RawSchema = new EntitySchema(typeof(TargetVariable), null, "targetvariable", "TargetVariable");

            if (!partial && RawSchema.Partial)
            {
                EntitySchema schema = RawSchema.FinishSchema(BaseEntity.Schema);

                SchemaProperties.VarName = schema.AddDataProperty(typeof(String), "VarName");
                // NavL entries name the local ID field that holds the link, matching the protected
                // fields declared below. Related types are given by RawSchema, so their Schema
                // getters are not called from here.
                SchemaProperties.MyTarget = schema.AddNavLProperty("MyTarget", TargetItem.RawSchema, "MyTarget_ID_PROP");
                // The NavR entry passes a name that is not a member of this class; it refers to
                // the ParamVariableRef side of the relation.
                SchemaProperties.MyRefs = schema.AddNavRProperty("MyRefs", ParamVariableRef.RawSchema, "MyTargetVariable");
                SchemaProperties.MyValue = schema.AddNavLProperty("MyValue", ParamValue.RawSchema, "MyValue_ID_PROP");
            }
        }

        static TargetVariable()
        {
            InitializeSchema(true);
        }

        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get
            {
                return Schema;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get { return Schema; } }
        #endregion Schema

        #region ATTRIBUTES

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected String VarName_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Int64 MyTarget_ID_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Int64 MyValue_ID_PROP;

        public TargetVariable()
            : base()
        {
            this.VarName_PROP = "";
            this.MyTarget_ID_PROP = 0L;
            this.MyValue_ID_PROP = 0L;
        }
        #endregion ATTRIBUTES

        #region RELATIONS

        public virtual string VarName
        {
            get
            {
                return VarName_PROP;
            }
            set
            {
                // Equal values return early, so SetData runs only for an actual change.
                // VarName_PROP is not assigned here; the write goes through the schema property.
                if (VarName_PROP == value)
                    return;
                SchemaProperties.VarName.SetData(this, value);
            }
        }
        public virtual TargetItem MyTarget
        {
            get
            {
                return GetMyTarget();
            }
            set
            {
                SetMyTarget(value);
            }
        }
        public virtual TargetItem GetMyTarget()
        {
            // Resolves the single TargetItem through the MyTarget link, then lets the virtual
            // filter adjust the result before returning it.
            TargetItem result = Navigate1<TargetItem>(TargetItem.Schema, SchemaProperties.MyTarget);
            result = FilterGetMyTarget(result);
            return result;
        }
        protected virtual TargetItem FilterGetMyTarget(TargetItem result) { return result; }
        public virtual void SetMyTarget(TargetItem value)
        {
            // A null target maps to 0, the same ID the constructor starts with. For a TargetItem
            // with ID 42 this writes 42 through MyTarget_ID, whose equality check skips the write
            // if 42 is already set.
            this.MyTarget_ID = value == null ? 0 : value.ID;
        }
        public virtual Int64 MyTarget_ID
        {
            get
            {
                return MyTarget_ID_PROP;
            }
            set
            {
                if (MyTarget_ID_PROP == value)
                    return;
                SchemaProperties.MyTarget.SetData(this, value);
            }
        }
        public virtual IEnumerable<ParamVariableRef> MyRefs
        {
            get
            {
                return GetMyRefs();
            }
        }
        public virtual IEnumerable<ParamVariableRef> GetMyRefs()
        {
            IEnumerable<ParamVariableRef> result = NavigateN<ParamVariableRef>(ParamVariableRef.Schema, SchemaProperties.MyRefs);
            result = FilterGetMyRefs(result);
            return result;
        }
        protected virtual IEnumerable<ParamVariableRef> FilterGetMyRefs(IEnumerable<ParamVariableRef> result) { return result; }
        public void More_MyRefs(ParamVariableRef toAdd)
        {
            // This relation has no local ID field, so the new entry is handed to AddToOpposite
            // together with the MyRefs schema property.
            this.AddToOpposite(toAdd, SchemaProperties.MyRefs);
        }
        public virtual ParamValue MyValue
        {
            get
            {
                return GetMyValue();
            }
            set
            {
                SetMyValue(value);
            }
        }
        public virtual ParamValue GetMyValue()
        {
            ParamValue result = Navigate1<ParamValue>(ParamValue.Schema, SchemaProperties.MyValue);
            result = FilterGetMyValue(result);
            return result;
        }
        protected virtual ParamValue FilterGetMyValue(ParamValue result) { return result; }
        public virtual void SetMyValue(ParamValue value)
        {
            // Same mapping as SetMyTarget: null becomes ID 0, otherwise the ParamValue's ID is
            // written through MyValue_ID.
            this.MyValue_ID = value == null ? 0 : value.ID;
        }
        public virtual Int64 MyValue_ID
        {
            get
            {
                return MyValue_ID_PROP;
            }
            set
            {
                if (MyValue_ID_PROP == value)
                    return;
                SchemaProperties.MyValue.SetData(this, value);
            }
        }

        #endregion RELATIONS

        #region DYN_RELATION

        #endregion DYN_RELATION

    }
}
