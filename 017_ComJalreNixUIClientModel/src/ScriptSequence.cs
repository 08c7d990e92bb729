/*
 * Defines ScriptSequence as a ScriptSpec subtype that adds no data of its own and only registers
 * itself with the entity framework, through a lazily finished EntitySchema linked to
 * ScriptSpec.Schema.
 */
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class ScriptSequence : ScriptSpec
    {
        public ScriptSequence()
        {
        }
        internal static ScriptSequence CreateEntity()
        {
            return new ScriptSequence();
        }

        #region Schema

        /// <summary>
        /// Empty, so every descriptor reached through ScriptSequence.SchemaProperties is inherited
        /// from ScriptSpec.SchemaProperties.
        /// </summary>
        public class SchemaProperties : ScriptSpec.SchemaProperties
        {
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

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get { return Schema; }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema
        {
            get { return Schema; }
        }

        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(ScriptSequence), CreateEntity, "scriptsequence", "ScriptSequence");
            }
            // On the first finishing pass this only links to ScriptSpec.Schema, which finishes the
            // base first; the result of FinishSchema is not kept because no properties are added
            // here.
            if (!partial && RawSchema.Partial)
            {
                // Super Types
                RawSchema.FinishSchema(Com.JalreNix.UI.ClientModel.ScriptSpec.Schema);
            }
        }

        static ScriptSequence()
        {
            InitializeSchema(true);
        }

        #endregion // Schema
    }
}
