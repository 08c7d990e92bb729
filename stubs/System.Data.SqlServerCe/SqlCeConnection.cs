// Stand-in for SQL Server Compact 4.0 (System.Data.SqlServerCe): SqlCeConnection, its connection-string builder,
// SqlCeTransaction and SqlCeProviderFactory. The .sdf file is a SQLite database (SQLite3 Multiple Ciphers, so a
// Password encrypts it as SQL CE does); Max Database Size is kept with PRAGMA max_page_count.
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EntityFramework.SqlServerCompact")]

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlCeConnectionStringBuilder() { }
        public SqlCeConnectionStringBuilder(string connectionString) { ConnectionString = connectionString; }

        string Get(params string[] keys)
        {
            foreach (var k in keys)
                if (TryGetValue(k, out var v)) return Convert.ToString(v, CultureInfo.InvariantCulture);
            return null;
        }

        public string DataSource { get => Get("Data Source", "DataSource"); set => this["Data Source"] = value; }
        public string Password { get => Get("Password", "Pwd", "ssce:database password"); set => this["Password"] = value; }
        public bool Encrypt { get => bool.TryParse(Get("Encrypt"), out var b) && b; set => this["Encrypt"] = value; }
        public string FileMode { get => Get("File Mode", "Mode") ?? "Read Write"; set => this["File Mode"] = value; }
        /// <summary>In megabytes; SQL CE's default is 256.</summary>
        public int MaxDatabaseSize { get => int.TryParse(Get("Max Database Size"), out var i) ? i : 256; set => this["Max Database Size"] = value; }
    }

    public class SqlCeConnection : DbConnection
    {
        static SqlCeConnection() { SQLitePCL.Batteries_V2.Init(); }

        string _connectionString = string.Empty;
        SqliteConnection _db;
        ConnectionState _state = ConnectionState.Closed;
        internal SqlCeTransaction Tx;

        public SqlCeConnection() { }
        public SqlCeConnection(string connectionString) { _connectionString = connectionString ?? string.Empty; }

        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                if (_state != ConnectionState.Closed) throw new InvalidOperationException("The connection string cannot be changed while the connection is open.");
                _connectionString = value ?? string.Empty;
            }
        }

        public override string Database => string.Empty;
        public override string DataSource => ResolveFile(out _, out _, out _);
        /// <summary>
        /// A fixed string in this stub, whereas SQL CE reports the version of the engine that is
        /// loaded.
        /// </summary>
        public override string ServerVersion => "4.0.8876.1";
        public override ConnectionState State => _state;
        protected override DbProviderFactory DbProviderFactory => SqlCeProviderFactory.Instance;
        internal SqliteConnection Db => _db ?? throw new InvalidOperationException("The connection is not open.");

        /// <summary>The database file this connection string names, with its password, size limit (MB, 0 = none) and mode.</summary>
        internal virtual string ResolveFile(out string password, out int maxSizeMB, out bool readOnly)
        {
            var b = new SqlCeConnectionStringBuilder(_connectionString);
            password = b.Password;
            maxSizeMB = b.MaxDatabaseSize;
            // Only "Read Only" changes how the file is opened. "Exclusive" and "Shared Read" open
            // it read-write, like "Read Write", with no lock on other openers, unlike SQL CE,
            // which keeps other processes from opening the file or from writing to it in those
            // modes.
            readOnly = string.Equals(b.FileMode, "Read Only", StringComparison.OrdinalIgnoreCase);
            return b.DataSource;
        }

        public override void Open()
        {
            if (_state == ConnectionState.Open) throw new InvalidOperationException("The connection is already open.");
            var path = ResolveFile(out var password, out var maxSizeMB, out var readOnly);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new SqlCeException($"The database file cannot be found. Check the path to the database. [ Data Source = {path} ]", 25046);
            _db = Connect(path, password, readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, maxSizeMB);
            _state = ConnectionState.Open;
            OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
        }

        /// <summary>Makes a new, empty database file, as SqlCeEngine.CreateDatabase does.</summary>
        internal void CreateFile()
        {
            var path = ResolveFile(out var password, out _, out _);
            if (string.IsNullOrEmpty(path)) throw new SqlCeException("The Data Source of the connection string is empty.", 25009);
            if (File.Exists(path)) throw new SqlCeException($"The database file already exists. [ Data Source = {path} ]", 25114);
            using (var db = Connect(path, password, SqliteOpenMode.ReadWriteCreate, 0))
                Scalar(db, "PRAGMA user_version = 1"); // writes the (encrypted) header, so the file is a database
        }

        internal static SqliteConnection Connect(string path, string password, SqliteOpenMode mode, int maxSizeMB)
        {
            // No pooling: a pooled handle would keep pointing at a file that was moved away as a backup.
            var b = new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false };
            if (!string.IsNullOrEmpty(password)) b.Password = password;
            var db = new SqliteConnection(b.ToString());
            try
            {
                db.Open();
                // Reading the schema checks the file header and the password, as SQL CE does on open.
                Scalar(db, "SELECT count(*) FROM sqlite_master");
                if (maxSizeMB > 0)
                    Scalar(db, "PRAGMA max_page_count = " + (maxSizeMB * 1048576L / Convert.ToInt64(Scalar(db, "PRAGMA page_size"))));
            }
            catch (SqliteException e)
            {
                db.Dispose();
                throw SqlCeException.From(e);
            }
            return db;
        }

        internal static object Scalar(SqliteConnection db, string sql)
        {
            using (var c = db.CreateCommand())
            {
                c.CommandText = sql;
                return c.ExecuteScalar();
            }
        }

        public override void Close()
        {
            Tx?.Dispose();
            _db?.Dispose();
            _db = null;
            if (_state == ConnectionState.Closed) return;
            _state = ConnectionState.Closed;
            OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
        }

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException("SQL Server Compact has one database per file.");

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (Tx != null) throw new InvalidOperationException("SqlCeConnection does not support parallel transactions.");
            var level = isolationLevel == IsolationLevel.Chaos || isolationLevel == IsolationLevel.Snapshot ? IsolationLevel.Serializable : isolationLevel;
            return Tx = new SqlCeTransaction(this, Db.BeginTransaction(level));
        }

        protected override DbCommand CreateDbCommand() => new SqlCeCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        readonly SqlCeConnection _connection;
        internal readonly SqliteTransaction Inner;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection => _connection;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        public override void Commit() => End(Inner.Commit);
        public override void Rollback() => End(Inner.Rollback);

        void End(Action action)
        {
            try { action(); }
            catch (SqliteException e) { throw SqlCeException.From(e); }
            finally { if (_connection.Tx == this) _connection.Tx = null; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
                if (_connection.Tx == this) _connection.Tx = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// CreateDataAdapter and CreateCommandBuilder are not overridden, so they return null from
    /// DbProviderFactory, unlike SQL CE's factory, which gives a SqlCeDataAdapter and a
    /// SqlCeCommandBuilder.
    /// </summary>
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();
        public override DbConnection CreateConnection() => new SqlCeConnection();
        public override DbCommand CreateCommand() => new SqlCeCommand();
        public override DbParameter CreateParameter() => new SqlCeParameter();
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new SqlCeConnectionStringBuilder();
    }
}
