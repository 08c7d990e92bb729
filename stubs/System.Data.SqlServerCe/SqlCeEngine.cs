// Stand-in for SQL Server Compact 4.0 (System.Data.SqlServerCe): SqlCeEngine creates and compacts the database file
// (a SQLite file, encrypted when the connection string has a Password).
namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine : IDisposable
    {
        public SqlCeEngine() { }
        public SqlCeEngine(string connectionString) { LocalConnectionString = connectionString; }

        public string LocalConnectionString { get; set; }

        public void CreateDatabase()
        {
            using (var c = new SqlCeConnection(LocalConnectionString)) c.CreateFile();
        }

        /// <summary>Reclaims the free pages in place; a destination connection string is not supported.</summary>
        public void Compact(string destinationConnectionString)
        {
            if (!string.IsNullOrEmpty(destinationConnectionString)) throw new NotSupportedException("Compacting into another file is not supported.");
            using (var c = new SqlCeConnection(LocalConnectionString))
            {
                c.Open();
                using (var cmd = new SqlCeCommand("VACUUM", c)) cmd.ExecuteNonQuery();
            }
        }

        public void Dispose() { }
    }
}
