/*
 * Entity Framework DbContext over the action report database, exposing two tables as DbSets:
 * application configuration rows and job control rows, which the convert classes map to and from
 * framework entities.
 */
namespace Com.JalreNix.BE.DataMgr.Base
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Data.Entity.Core.EntityClient;

    public class ActionReportEntities : DbContext
    {
        /// <summary>
        /// Column length limits that JobControlConvert passes to StrHelper.Truncate before string
        /// fields are written to a row.
        /// </summary>
        public const short MAX_COLUMN_LENGTH_BYTE = 256;
        public const short MAX_COLUMN_LENGTH_SHORT = 4000;

        public ActionReportEntities(string connectionString)
            : base(connectionString)
        {
        }

        public ActionReportEntities(EntityConnection connection, bool contextOwnsConnection = false)
            : base(connection, contextOwnsConnection)
        {
        }

        public ActionReportEntities()
            : base("name=ActionReportEntities")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing stops Code First model building, so the model has to come from the metadata
            // named by the connection.
            throw new UnintentionalCodeFirstException();
        }

        public virtual DbSet<BaseEntities_AppConfig> BaseEntities_AppConfigSet { get; set; }
        public virtual DbSet<BaseEntities_JobControl> BaseEntities_JobControlSet { get; set; }
    }
}
