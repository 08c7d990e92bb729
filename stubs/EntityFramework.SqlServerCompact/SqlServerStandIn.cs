// Stand-in for the external SQL Server that 010 (SqlClientActionReportMgr) exports to: EF's provider invariant
// "System.Data.SqlClient" is served (through SqlCeProviderServices' resolver) by a SQLite database per server and
// catalog, kept as $JALRENIX_STUBS_HOME/sqlserver/<Data Source>/<Initial Catalog>.db (default ~/.jalrenix-stubs),
// or in the file that AttachDbFilename names. Credentials are not checked; a database that does not exist can't be opened.
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;

namespace System.Data.Entity.SqlServerCompact
{
    internal static class SqlServerStandIn
    {
        internal const string InvariantName = "System.Data.SqlClient";

        static string Safe(string name) => string.IsNullOrWhiteSpace(name) ? "default"
            : new string(name.Trim().Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_').ToArray());

        internal sealed class Services : SqliteBackedProviderServices
        {
            internal static readonly Services Instance = new Services();
            Services() : base("2012") { }
        }

        internal sealed class Factory : DbProviderFactory
        {
            internal static readonly Factory Instance = new Factory();
            public override DbConnection CreateConnection() => new Connection();
            public override DbCommand CreateCommand() => new SqlCeCommand();
            public override DbParameter CreateParameter() => new SqlCeParameter();
            public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new SqlConnectionStringBuilder();
        }

        internal sealed class Connection : SqlCeConnection
        {
            protected override DbProviderFactory DbProviderFactory => Factory.Instance;
            public override string Database => new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;

            internal override string ResolveFile(out string password, out int maxSizeMB, out bool readOnly)
            {
                var b = new SqlConnectionStringBuilder(ConnectionString);
                password = null;
                maxSizeMB = 0;
                readOnly = b.ApplicationIntent == ApplicationIntent.ReadOnly;
                if (!string.IsNullOrEmpty(b.AttachDBFilename)) return b.AttachDBFilename;
                var server = Directory.CreateDirectory(Path.Combine(Stubs.Common.StubsHome.Dir("sqlserver"), Safe(b.DataSource)));
                return Path.Combine(server.FullName, Safe(b.InitialCatalog) + ".db");
            }
        }
    }
}
