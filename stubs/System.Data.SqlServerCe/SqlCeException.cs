// Stand-in for SQL Server Compact 4.0 (System.Data.SqlServerCe): SqlCeException with the SQL CE NativeError that
// the callers test (25046 file not found, 25104 maximum database size reached), mapped from SQLite's result codes.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeException : DbException
    {
        const int E_FAIL = unchecked((int)0x80004005);

        public SqlCeException(string message, int nativeError, Exception innerException = null, int hresult = E_FAIL)
            : base(message, innerException)
        {
            NativeError = nativeError;
            HResult = hresult;
        }

        public int NativeError { get; }

        internal static SqlCeException From(SqliteException e)
        {
            int native;
            switch (e.SqliteErrorCode)
            {
                case 13: native = 25104; break;                 // SQLITE_FULL: Max Database Size (max_page_count) or disk
                case 11: case 26: native = 25017; break;        // SQLITE_CORRUPT, SQLITE_NOTADB (also a wrong password)
                case 14: native = 25009; break;                 // SQLITE_CANTOPEN
                case 5: case 6: native = 25090; break;          // SQLITE_BUSY, SQLITE_LOCKED: lock time-out
                case 8: native = 25039; break;                  // SQLITE_READONLY
                case 19: native = e.SqliteExtendedErrorCode == 1299 ? 25005 : 25016; break; // NOT NULL, else unique/key
                default: native = e.Message.Contains("no such table") ? 25503 : 25501; break; // SQL error
            }
            return new SqlCeException(e.Message, native, e);
        }
    }
}
