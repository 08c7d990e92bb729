/*
 * Defines the LicDemo entity: a LicInfo with one added integer, TrialDays, kept in a backing field
 * that starts at zero. The TrialDays setter ignores an unchanged value and otherwise forwards the
 * new one to the TrialDays schema property. InitializeSchema registers that property only when
 * Schema is first read, and the static constructor only creates the raw schema keyed "licdemo".
 * Schema must therefore be read before TrialDays is given a new value.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Text; using System.Threading.Tasks;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel
{
    public class LicDemo : LicInfo
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int TrialDays_PROP;

        public LicDemo()
        {
            TrialDays_PROP = 0;
        }

        internal static LicDemo CreateEntity()
        {
            return new LicDemo();
        }

        public int TrialDays
        {
            get { return TrialDays_PROP; }
            set
            {
                if (TrialDays_PROP == value) return;
                SchemaProperties.TrialDays.SetData(this, value);
            }
        }

        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(LicDemo), new EntitySchema.CreationDelegate(CreateEntity), "licdemo", "LicDemo");
            }
            if (!partial && RawSchema.Partial)
            {
                // FinishSchema takes LicInfo.Schema as the base. The single TrialDays property is
                // then added to the returned schema in the same chained call.
                SchemaProperties.TrialDays = RawSchema.FinishSchema(LicInfo.Schema).AddDataProperty(typeof(int), "TrialDays");
            }
        }

        static LicDemo()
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

        public class SchemaProperties : LicInfo.SchemaProperties
        {
            public static SchemaDataProperty TrialDays;

            public SchemaProperties()
            {
            }
        }
    }
}
