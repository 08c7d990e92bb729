// Stand-in for SQL Server Compact 4.0 (System.Data.SqlServerCe): translates the SQL CE dialect that the callers'
// SQL uses into SQLite's (INFORMATION_SCHEMA.TABLES/COLUMNS, sp_rename, IDENTITY, ALTER TABLE ... ADD CONSTRAINT PRIMARY KEY,
// N'...' literals, TOP n, OFFSET n ROWS, and SQL CE's case-insensitive text columns). The given SQL stays as written.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    internal static class SqlCeDialect
    {
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        const string Ident = @"(\[[^\]]+\]|""[^""]+""|\w+)";
        const string Noop = "SELECT 0 WHERE 0";

        internal static string Translate(string sql, SqliteConnection db)
        {
            // String literals are masked as \u0001n\u0002 so that nothing inside them is rewritten.
            var literals = new List<string>();
            var masked = new StringBuilder(sql.Length);
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] != '\'') { masked.Append(sql[i]); continue; }
                int j = i + 1;
                while (j < sql.Length && (sql[j] != '\'' || (j + 1 < sql.Length && sql[j + 1] == '\''))) j += sql[j] == '\'' ? 2 : 1;
                literals.Add(sql.Substring(i, Math.Min(j, sql.Length - 1) - i + 1));
                masked.Append('\u0001').Append(literals.Count - 1).Append('\u0002');
                i = j;
            }
            string s = Regex.Replace(masked.ToString(), @"(?<![\w\]])N(?=\u0001)", "");

            var m = Regex.Match(s, @"^\s*(?:EXEC(?:UTE)?\s+)?sp_rename\s+\u0001(\d+)\u0002\s*,\s*\u0001(\d+)\u0002\s*;?\s*$", I);
            if (m.Success)
                return $"ALTER TABLE {Quote(Unquote(literals[int.Parse(m.Groups[1].Value)]))} RENAME TO {Quote(Unquote(literals[int.Parse(m.Groups[2].Value)]))}";

            m = Regex.Match(s, @"^\s*ALTER\s+TABLE\s+" + Ident + @"\s+ADD\s+CONSTRAINT\s+" + Ident + @"\s+PRIMARY\s+KEY\s*\(\s*" + Ident + @"\s*\)\s*;?\s*$", I);
            if (m.Success) return PrimaryKey(db, Unquote(m.Groups[1].Value), Unquote(m.Groups[3].Value));

            if (Regex.IsMatch(s, @"^\s*(CREATE|ALTER)\s+TABLE\b", I))
            {
                // SQLite has one identity column: the INTEGER PRIMARY KEY alias of the rowid.
                s = Regex.Replace(s, @"\b(?:big|small|tiny)?int(?:eger)?\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
                // SQL CE compares text case-insensitively.
                s = Regex.Replace(s, @"(\bn?(?:var)?char\s*\(\s*\d+\s*\)|\bn?text\b)", "$1 COLLATE NOCASE", I);
            }

            s = Regex.Replace(s, @"\bOFFSET\s+(\d+)\s+ROWS?(?:\s+FETCH\s+(?:NEXT|FIRST)\s+(\d+)\s+ROWS?\s+ONLY)?",
                x => $"LIMIT {(x.Groups[2].Success ? x.Groups[2].Value : "-1")} OFFSET {x.Groups[1].Value}", I);

            // SELECT TOP n ... becomes SELECT ... LIMIT n, the LIMIT closing that SELECT (at its ')' or the end).
            while ((m = Regex.Match(s, @"\bSELECT\s+(?:DISTINCT\s+)?(TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))\s+)", I)).Success)
            {
                var top = m.Groups[1];
                int end = top.Index + top.Length, depth = 0;
                for (; end < s.Length; end++)
                {
                    char c = s[end];
                    if (c == '(') depth++;
                    else if (c == ')' && depth-- == 0) break;
                    else if (c == ';' && depth == 0) break;
                }
                string n = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                s = s.Substring(0, top.Index) + s.Substring(top.Index + top.Length, end - top.Index - top.Length).TrimEnd() + " LIMIT " + n + s.Substring(end);
            }

            s = Regex.Replace(s, @"\bINFORMATION_SCHEMA\.TABLES\b",
                "(SELECT name AS TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%')", I);
            s = Regex.Replace(s, @"\bINFORMATION_SCHEMA\.COLUMNS\b",
                "(SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME, c.cid + 1 AS ORDINAL_POSITION, CASE WHEN c.\"notnull\" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, " +
                "lower(rtrim(substr(c.type, 1, instr(c.type || '(', '(') - 1))) AS DATA_TYPE, c.dflt_value AS COLUMN_DEFAULT " +
                "FROM sqlite_master m JOIN pragma_table_info(m.name) c WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%')", I);

            return Regex.Replace(s, @"\u0001(\d+)\u0002", x => literals[int.Parse(x.Groups[1].Value)]);
        }

        /// <summary>SQLite cannot add a key to a table; the IDENTITY column already is the key, so that case is a no-op.</summary>
        static string PrimaryKey(SqliteConnection db, string table, string column)
        {
            var keys = new List<string>();
            using (var c = db.CreateCommand())
            {
                c.CommandText = $"SELECT name FROM pragma_table_info({Literal(table)}) WHERE pk > 0";
                using (var r = c.ExecuteReader())
                    while (r.Read()) keys.Add(r.GetString(0));
            }
            if (keys.Count == 1 && string.Equals(keys[0], column, StringComparison.OrdinalIgnoreCase)) return Noop;
            throw new SqlCeException($"The primary key of table '{table}' can only be its IDENTITY column ({column}).", 25501);
        }

        static string Unquote(string name)
        {
            if (name.Length > 1 && name[0] == '\'') return name.Substring(1, name.Length - 2).Replace("''", "'");
            if (name.Length > 1 && (name[0] == '[' || name[0] == '"')) return name.Substring(1, name.Length - 2);
            return name;
        }

        static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
        static string Literal(string text) => "'" + text.Replace("'", "''") + "'";
    }
}
