namespace Com.JalreNix.Util.Entities.Framework {
    /// <summary>
    /// M:N navigation through link entities of MNSchema (an MNEntity&lt;M,N&gt;). OppIsN tells that
    /// the owner sits on the N side of the link, so its opposite is the link's ToN pointer.
    /// </summary>
    public class SchemaNavMNProperty : SchemaNavRProperty {
        internal static readonly string MN_TO_M = "ToM";
        internal static readonly string MN_TO_N = "ToN";

        public SchemaNavMNProperty(EntitySchema owner, string name, EntitySchema target, EntitySchema mnSchema, bool oppIsN)
        : base(owner, name, target, oppIsN ? MN_TO_N : MN_TO_M) {
            MNSchema = mnSchema;
            OppIsN = oppIsN;
        }
        public EntitySchema MNSchema { get; private set; }
        public bool OppIsN { get; private set; }

        /// <summary>The link entity's pointer back to the owner of this property.</summary>
        public override SchemaNavLProperty GetOpposite() { return MNSchema.GetPropertySchema<SchemaNavLProperty>(OppIsN ? MN_TO_N : MN_TO_M); }

        protected override string GetNavigationMultiplicity() { return "* <-> *"; }
    }
}
