/*
 * Carries a source type name, a long source ID, a hint and two tag strings, as a BaseOwnedEntity
 * that also implements IIDListTags. As in the other entity classes here, the static constructor
 * creates only a bare "entityinfo" schema. The first read of Schema finishes it against
 * BaseOwnedEntity.Schema and registers the five properties. Each setter ignores a value equal to
 * the current one and otherwise hands the change to its SchemaDataProperty.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData {
    /// <summary>
    /// Runtime stand-in for another entity (class name, ID and a hint) as returned by the used-by queries.
    /// </summary>
    public class EntityInfo : BaseOwnedEntity, IIDListTags {
        #region Class Entity
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SourceType_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected long SourceID_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SourceHint_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string IDLIST_Tags_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_LIST_TagNames_PROP; 

        /// <summary>
        /// Strings start empty, not null, and SourceID starts at 0; assigning these same values to
        /// a fresh instance never reaches SetData.
        /// </summary>
        public EntityInfo(){
            this.SourceType_PROP = ""; 
            this.SourceID_PROP = 0; 
            this.SourceHint_PROP = ""; 
            this.IDLIST_Tags_PROP = ""; 
            this.RT_LIST_TagNames_PROP = ""; 
        }
        internal static EntityInfo CreateEntity(){ return new EntityInfo(); }

        public virtual string SourceType { get { return SourceType_PROP; } set { if(SourceType_PROP == value){ return; } SchemaProperties.SourceType.SetData(this, value); }}
        /// <summary>
        /// SourceID is registered as Int64, the same type as long, so the schema property and the
        /// C# property agree without conversion.
        /// </summary>
        public virtual long SourceID { get { return SourceID_PROP; } set { if(SourceID_PROP == value){ return; } SchemaProperties.SourceID.SetData(this, value); }}
        public virtual string SourceHint { get { return SourceHint_PROP; } set { if(SourceHint_PROP == value){ return; } SchemaProperties.SourceHint.SetData(this, value); }}
        /// <summary>
        /// Both tag members are plain strings here; nothing in this class splits or joins them, so
        /// their format is set by whatever code writes them.
        /// </summary>
        public virtual string IDLIST_Tags { get { return IDLIST_Tags_PROP; } set { if(IDLIST_Tags_PROP == value){ return; } SchemaProperties.IDLIST_Tags.SetData(this, value); }}
        public virtual string RT_LIST_TagNames { get { return RT_LIST_TagNames_PROP; } set { if(RT_LIST_TagNames_PROP == value){ return; } SchemaProperties.RT_LIST_TagNames.SetData(this, value); }}
        #endregion

        #region Class EntitySchema Definition
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(EntityInfo), CreateEntity, "entityinfo", "EntityInfo"); }
            if(!partial && RawSchema.Partial) {
                // Reading BaseOwnedEntity.Schema here asks the parent for its schema before any of
                // the five properties are added to the schema that FinishSchema returns.
                EntitySchema myBaseSchemaDef = RawSchema.FinishSchema(BaseOwnedEntity.Schema);
                SchemaProperties.SourceType = myBaseSchemaDef.AddDataProperty(typeof(string), "SourceType");
                SchemaProperties.SourceID = myBaseSchemaDef.AddDataProperty(typeof(Int64), "SourceID");
                SchemaProperties.SourceHint = myBaseSchemaDef.AddDataProperty(typeof(string), "SourceHint");
                SchemaProperties.IDLIST_Tags = myBaseSchemaDef.AddDataProperty(typeof(string), "IDLIST_Tags");
                SchemaProperties.RT_LIST_TagNames = myBaseSchemaDef.AddDataProperty(typeof(string), "RT_LIST_TagNames");
            }
        }

        /// <summary>
        /// Inheriting BaseOwnedEntity.SchemaProperties lets EntityInfo.SchemaProperties name the
        /// parent's static properties alongside these five, which stay null until Schema is first
        /// read.
        /// </summary>
        public class SchemaProperties : BaseOwnedEntity.SchemaProperties { 
            public static SchemaDataProperty SourceType;
            public static SchemaDataProperty SourceID;
            public static SchemaDataProperty SourceHint;
            public static SchemaDataProperty IDLIST_Tags;
            public static SchemaDataProperty RT_LIST_TagNames;
        }

        static EntityInfo(){ EntityInfo.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; } // Must happen before initialization of inheriting classes!!

        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }

        #endregion
    }
}
