using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Linq;

namespace Com.JalreNix.BE.DataMgr.SqlCe
{
    /// <summary>
    /// EF6 context of the licensee file. The model comes from EndUserLicenseeModel.* named in the
    /// connection string, not from code-first.
    /// </summary>
    [DbConfigurationType(typeof(SqlCeDbConfiguration))]
    public class EndUserLicenseeContext : DbContext
    {
        internal static readonly string LicenseeTable = "EndUserLicenseeSet";

        public EndUserLicenseeContext(EntityConnection connection, bool contextOwnsConnection = false)
            : base(connection, contextOwnsConnection)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }

        public virtual DbSet<EndUserLicensee> EndUserLicenseeSet { get; set; }

        internal bool HasEndUserLicenseeSet()
        {
            return Database.SqlQuery<string>("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES").ToList().Contains(LicenseeTable);
        }

        /// <summary>
        /// Creates the licensee table unless the file has it already; true when the table is there.
        /// </summary>
        public bool CreateEndUserLicenseeSet()
        {
            if (!HasEndUserLicenseeSet())
            {
                Database.ExecuteSqlCommand("CREATE TABLE [" + LicenseeTable + @"] (
                    [Item] nvarchar(256) NOT NULL,
                    [Enabled] bit NOT NULL,
                    [EnabledCounter] int NOT NULL,
                    [Created] datetime NOT NULL,
                    [Disabled] datetime NULL,
                    CONSTRAINT [PK_EndUserLicenseeSet] PRIMARY KEY ([Item]))");
            }
            return HasEndUserLicenseeSet();
        }
    }
}
