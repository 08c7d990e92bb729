namespace Com.JalreNix.Util.Entities.Framework
{
    /// <summary>
    /// Common base of the entity serializers (XML, JSON, Hashtable).
    /// </summary>
    public abstract class BaseSerializer
    {
        protected BaseSerializer(string displayname)
        {
            DisplayName = displayname;
        }

        /// <summary>Name used in log messages, e.g. the file spec.</summary>
        public string DisplayName { get; private set; }

        public abstract void Open();
        public abstract void Close();

        /// <summary>
        /// A fresh zombie of the schema, holding the constructor defaults; spare modes leave out
        /// values equal to these.
        /// </summary>
        protected BaseEntity DefaultEntity(EntitySchema schema)
        {
            return schema.CreateEntity();
        }

        /// <summary>
        /// Gets the entity with this ID from ctx or creates it there; isNew tells which. Null for
        /// an abstract schema.
        /// </summary>
        protected BaseEntity GrantEntity(EntityContext ctx, EntitySchema schema, long id, out bool isNew)
        {
            return ctx.GrantEntity(schema, id, out isNew);
        }
    }
}
