// Stand-in for SQL Server Compact 4.0 (System.Data.SqlServerCe): SqlCeCommand, SqlCeParameter(Collection) and
// SqlCeDataReader. Commands run on SQLite after SqlCeDialect has translated the SQL CE dialect; SQLite errors
// surface as SqlCeException, and values are read back typed by the column's declared SQL CE type.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand, ICloneable
    {
        SqlCeConnection _connection;
        SqliteCommand _running;
        readonly SqlCeParameterCollection _parameters = new SqlCeParameterCollection();
        /// <summary>Set for SQL made by the EF provider, which is SQLite's dialect already.</summary>
        internal bool FromProvider;

        public SqlCeCommand() { }
        public SqlCeCommand(string commandText) { CommandText = commandText; }
        public SqlCeCommand(string commandText, SqlCeConnection connection) { CommandText = commandText; _connection = connection; }

        public override string CommandText { get; set; } = string.Empty;
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new SqlCeParameterCollection Parameters => _parameters;
        public new SqlCeConnection Connection { get => _connection; set => _connection = value; }
        protected override DbConnection DbConnection { get => _connection; set => _connection = (SqlCeConnection)value; }
        protected override DbParameterCollection DbParameterCollection => _parameters;
        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel() => _running?.Cancel();
        /// <summary>
        /// Does nothing in this stub; SQL CE's Prepare compiles the command ahead of repeated
        /// execution.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlCeParameter();

        public object Clone()
        {
            var c = new SqlCeCommand(CommandText, _connection) { CommandTimeout = CommandTimeout, CommandType = CommandType, FromProvider = FromProvider, DbTransaction = DbTransaction };
            foreach (SqlCeParameter p in _parameters) c._parameters.Add(p.Clone());
            return c;
        }

        public override int ExecuteNonQuery()
        {
            using (var c = Build()) return Run(c, c.ExecuteNonQuery);
        }

        public override object ExecuteScalar()
        {
            using (var c = Build()) return Run(c, c.ExecuteScalar);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var c = Build();
            try { return new SqlCeDataReader(Run(c, () => c.ExecuteReader(behavior)), c); }
            catch { c.Dispose(); throw; }
        }

        SqliteCommand Build()
        {
            if (_connection == null) throw new InvalidOperationException("The Connection property has not been initialized.");
            // Only Text is accepted here, unlike SQL CE, which also runs CommandType.TableDirect
            // to open a whole table by name.
            if (CommandType != CommandType.Text) throw new NotSupportedException("SQL Server Compact runs text commands only.");
            var db = _connection.Db;
            var c = db.CreateCommand();
            try
            {
                c.CommandText = FromProvider ? CommandText : SqlCeDialect.Translate(CommandText, db);
                c.CommandTimeout = CommandTimeout;
                c.Transaction = ((DbTransaction as SqlCeTransaction) ?? _connection.Tx)?.Inner;
                // Each parameter passes on only its name and its value, so DbType, Size and
                // Direction are ignored and SQLite types each value by its .NET type alone,
                // whereas SQL CE converts the value to the parameter's DbType before it runs the
                // command.
                foreach (SqlCeParameter p in _parameters)
                    c.Parameters.Add(new SqliteParameter(p.ParameterName, p.Value ?? DBNull.Value));
                return c;
            }
            catch
            {
                c.Dispose();
                throw;
            }
        }

        T Run<T>(SqliteCommand c, Func<T> run)
        {
            _running = c;
            try { return run(); }
            catch (SqliteException e) { throw SqlCeException.From(e); }
            finally { _running = null; }
        }
    }

    public sealed class SqlCeParameter : DbParameter, ICloneable
    {
        public SqlCeParameter() { }
        public SqlCeParameter(string parameterName, object value) { ParameterName = parameterName; Value = value; }

        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = string.Empty;
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = string.Empty;
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() => DbType = DbType.String;
        public SqlCeParameter Clone() => (SqlCeParameter)MemberwiseClone();
        object ICloneable.Clone() => Clone();
    }

    public sealed class SqlCeParameterCollection : DbParameterCollection
    {
        readonly List<SqlCeParameter> _items = new List<SqlCeParameter>();

        public override int Count => _items.Count;
        public override object SyncRoot => _items;
        public SqlCeParameter Add(string parameterName, object value) { var p = new SqlCeParameter(parameterName, value); _items.Add(p); return p; }
        public override int Add(object value) { _items.Add((SqlCeParameter)value); return _items.Count - 1; }
        public override void AddRange(Array values) { foreach (var v in values) Add(v); }
        public override void Clear() => _items.Clear();
        public override bool Contains(object value) => _items.Contains(value as SqlCeParameter);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => _items.GetEnumerator();
        protected override DbParameter GetParameter(int index) => _items[index];
        protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];
        public override int IndexOf(object value) => _items.IndexOf(value as SqlCeParameter);
        public override int IndexOf(string parameterName) => _items.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), parameterName?.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => _items.Insert(index, (SqlCeParameter)value);
        public override void Remove(object value) => _items.Remove(value as SqlCeParameter);
        public override void RemoveAt(int index) => _items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
        protected override void SetParameter(int index, DbParameter value) => _items[index] = (SqlCeParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = (SqlCeParameter)value;
    }

    public sealed class SqlCeDataReader : DbDataReader
    {
        readonly SqliteDataReader _reader;
        readonly SqliteCommand _command;

        internal SqlCeDataReader(SqliteDataReader reader, SqliteCommand command)
        {
            _reader = reader;
            _command = command;
        }

        static T Map<T>(Func<T> read)
        {
            try { return read(); }
            catch (SqliteException e) { throw SqlCeException.From(e); }
        }

        /// <summary>The declared column type without its length, e.g. "nvarchar" for nvarchar(100).</summary>
        string Declared(int i) => _reader.GetDataTypeName(i).Split('(')[0].Trim().ToLowerInvariant();

        public override bool Read() => Map(_reader.Read);
        public override bool NextResult() => Map(_reader.NextResult);
        public override int Depth => _reader.Depth;
        public override int FieldCount => _reader.FieldCount;
        public override bool HasRows => _reader.HasRows;
        public override bool IsClosed => _reader.IsClosed;
        public override int RecordsAffected => _reader.RecordsAffected;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override string GetName(int ordinal) => _reader.GetName(ordinal);
        public override int GetOrdinal(string name) => _reader.GetOrdinal(name);
        public override string GetDataTypeName(int ordinal) => _reader.GetDataTypeName(ordinal);

        /// <summary>
        /// Declared types outside this list, such as uniqueidentifier, numeric or money, fall back
        /// to the type SQLite reports for the column, so they come back as string, long, double or
        /// byte[], not as the Guid or decimal that SQL CE gives.
        /// </summary>
        public override Type GetFieldType(int ordinal) => Declared(ordinal) switch
        {
            "bit" => typeof(bool), "tinyint" => typeof(byte), "smallint" => typeof(short), "int" => typeof(int),
            "bigint" => typeof(long), "datetime" => typeof(DateTime), _ => _reader.GetFieldType(ordinal)
        };

        public override object GetValue(int ordinal)
        {
            if (_reader.IsDBNull(ordinal)) return DBNull.Value;
            var t = GetFieldType(ordinal);
            return t == typeof(bool) ? GetBoolean(ordinal) : t == typeof(byte) ? GetByte(ordinal) : t == typeof(short) ? GetInt16(ordinal)
                : t == typeof(int) ? GetInt32(ordinal) : t == typeof(DateTime) ? GetDateTime(ordinal) : _reader.GetValue(ordinal);
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);
        public override bool GetBoolean(int ordinal) => _reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override DateTime GetDateTime(int ordinal) => _reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _reader.GetDouble(ordinal);
        public override float GetFloat(int ordinal) => _reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _reader.GetInt64(ordinal);
        public override string GetString(int ordinal) => _reader.GetString(ordinal);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override void Close()
        {
            _reader.Close();
            _command.Dispose();
        }
    }
}
