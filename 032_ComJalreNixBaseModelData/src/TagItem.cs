/*
 * Defines TagItem as an entity with no fields of its own. Its static constructor creates a partial
 * RawSchema. Reading Schema finishes that schema against BaseEntity.Schema without registering any
 * extra properties.
 */
using System.Diagnostics;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData
{
    public partial class TagItem : BaseEntity
    {
        public TagItem() : base()
        {
        }
        internal static TagItem CreateEntity()
        {
            return new TagItem();
        }
        static TagItem()
        {
            InitializeSchema();
        }
        /// <summary>
        /// Left empty because TagItem adds no descriptors. It is declared new to hide the base
        /// nested class.
        /// </summary>
        public new class SchemaProperties : BaseEntity.SchemaProperties
        {
        }
        internal new static EntitySchema RawSchema { get; private set; }
        static private void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(
                    typeof(TagItem),
                    new EntitySchema.CreationDelegate(CreateEntity),
                    "tagitem",
                    "TagItem"
                );
            }
            if (partial == false && RawSchema.Partial == true)
            {
                // The returned schema is not kept, because there are no properties to add to it.
                RawSchema.FinishSchema(BaseEntity.Schema);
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
        public EntitySchema StaticSchema => Schema;
    }
}
