/*
 * Defines the LicFull entity: a LicInfo that adds no data of its own. Its static constructor only
 * creates the raw schema keyed "licfull", and the schema is finished against LicInfo.Schema when
 * Schema is first read.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Text; using System.Threading.Tasks;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class LicFull : LicInfo
    {
        public LicFull()
        {
        }

        internal static LicFull CreateEntity()
        {
            return new LicFull();
        }

        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(LicFull), new EntitySchema.CreationDelegate(CreateEntity), "licfull", "LicFull");
            }
            if (!partial && RawSchema.Partial)
            {
                // The returned schema is not kept, because LicFull registers no properties of its
                // own. The call still has to run so that reading Schema completes the schema
                // against LicInfo.Schema.
                RawSchema.FinishSchema(LicInfo.Schema);
            }
        }

        static LicFull()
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
            get { return Schema; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema
        {
            get { return Schema; }
        }

        /// <summary>
        /// Declares nothing new, so LicFull.SchemaProperties exposes only the static fields it
        /// inherits from LicInfo.SchemaProperties.
        /// </summary>
        public class SchemaProperties : LicInfo.SchemaProperties
        {
            public SchemaProperties()
            {
            }
        }
    }
}
