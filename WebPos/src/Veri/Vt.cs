// IVt: one database connection in the SQLite dialect the files write; SqliteVt runs it on SQLite,
// MssqlVt (below) translates it for SQL Server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace WebPos
{
    /// <summary>
    /// Both implementations accept the same SQLite-dialect text with '?' placeholders bound in
    /// order, and return rows as dictionaries with case-insensitive column keys.
    /// </summary>
    public interface IVt : IDisposable
    {
        /// <summary>The connection's lock (re-entrant Monitor); TenantDb.W is this object.</summary>
        object Sync { get; }
        /// <summary>
        /// Each row maps column name to value; a database NULL comes back as null, not DBNull.
        /// </summary>
        List<Dictionary<string, object>> All(string sql, params object[] args);
        /// <summary>
        /// Returns the affected-row count reported by ExecuteNonQuery.
        /// </summary>
        int Run(string sql, params object[] args);
        /// <summary>
        /// Returns the id of the inserted row; the SQL Server version returns 0 when no id came
        /// back.
        /// </summary>
        long Insert(string sql, params object[] args);
        /// <summary>Runs a multi-statement script (';'-separated); throws on the first error.</summary>
        void Exec(string script);
        /// <summary>
        /// User table names sorted by name, without engine-internal tables.
        /// </summary>
        List<string> Tables();
        int UserVersion { get; set; }
        /// <summary>
        /// Begin, Commit and Rollback nest through a depth counter: only the outermost Begin opens
        /// a transaction and only the call that brings the depth back to 0 ends it. An inner
        /// Rollback just lowers the depth, so the outermost call decides the outcome.
        /// </summary>
        void Begin();
        void Commit();
        void Rollback();
        /// <summary>
        /// True from the outermost Begin until the depth returns to 0.
        /// </summary>
        bool InTx { get; }
    }

    /// <summary>Shared SQL text helpers for both dialects.</summary>
    public static class Sql
    {
        /// <summary>Replaces each '?' outside quotes with prefix+index (0-based) and returns the count.</summary>
        public static string Params(string sql, string prefix, out int count)
        {
            // Numbering starts at 0, so the first '?' becomes prefix+"0".
            var sb = new StringBuilder(sql.Length + 16); count = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                // Quoted text is copied unchanged, so a '?' inside a string literal or quoted
                // identifier is not a placeholder. Example: "name='a?' AND id=?" with prefix "@p"
                // gives "name='a?' AND id=@p0" and count 1.
                if (c == '\'' || c == '"' || c == '`' || c == '[')
                {
                    // A bracketed identifier closes on ']'; every other quote closes on the same
                    // character it opened with.
                    char end = c == '[' ? ']' : c;
                    int j = i + 1;
                    // A doubled quote such as '' inside a string is an escape, so both characters
                    // are skipped and scanning continues. Thus 'it''s?' stays one literal.
                    while (j < sql.Length) { if (sql[j] == end) { if (end != ']' && j + 1 < sql.Length && sql[j + 1] == end) { j += 2; continue; } break; } j++; }
                    // j is the closing quote's index. When the quote never closes, j equals
                    // sql.Length, Math.Min stops the copy at the last character, and the rest of
                    // the text counts as quoted.
                    sb.Append(sql, i, Math.Min(j, sql.Length - 1) - i + 1); i = j; continue;
                }
                // A '--' comment is copied through its newline, or to the end of the text if there
                // is none, so a '?' inside it is not numbered.
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { int j = sql.IndexOf('\n', i); if (j < 0) j = sql.Length - 1; sb.Append(sql, i, j - i + 1); i = j; continue; }
                // The count rises after each use, so the final count equals the number of
                // placeholders written.
                if (c == '?') { sb.Append(prefix).Append(count++); continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Splits a script on ';' outside quotes and comments; empty statements dropped.</summary>
        public static List<string> Split(string script)
        {
            var r = new List<string>(); var sb = new StringBuilder();
            for (int i = 0; i < script.Length; i++)
            {
                char c = script[i];
                // The same quote scan as Params, so a ';' inside a literal such as 'a;b' does not
                // end a statement.
                if (c == '\'' || c == '"' || c == '`' || c == '[')
                {
                    char end = c == '[' ? ']' : c; int j = i + 1;
                    while (j < script.Length) { if (script[j] == end) { if (end != ']' && j + 1 < script.Length && script[j + 1] == end) { j += 2; continue; } break; } j++; }
                    sb.Append(script, i, Math.Min(j, script.Length - 1) - i + 1); i = j; continue;
                }
                // The comment is dropped up to its newline and a single '\n' is put in its place,
                // which keeps the words on either side apart. The loop's i++ then steps past the
                // newline itself.
                if (c == '-' && i + 1 < script.Length && script[i + 1] == '-') { int j = script.IndexOf('\n', i); if (j < 0) j = script.Length; i = j; sb.Append('\n'); continue; }
                // Blank pieces are skipped, so ";;" or a trailing ';' never yields an empty
                // statement.
                if (c == ';') { if (sb.ToString().Trim().Length > 0) r.Add(sb.ToString().Trim()); sb.Clear(); continue; }
                sb.Append(c);
            }
            // The last statement is kept even without a closing ';'.
            if (sb.ToString().Trim().Length > 0) r.Add(sb.ToString().Trim());
            return r;
        }

        /// <summary>Argument as bound: null DBNull, bool 1/0, decimal/float double, enum long.</summary>
        public static object Arg(object v)
        {
            // null becomes DBNull so the provider sends SQL NULL.
            if (v == null) return DBNull.Value;
            // Bools are stored as 1/0 integers, matching INTEGER flag columns such as active.
            if (v is bool b) return b ? 1L : 0L;
            // decimal and float are sent as double, the type REAL columns hold.
            if (v is decimal || v is float) return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
            // Smaller integer types are widened to long, so both providers see a single integer
            // type.
            if (v is int || v is short || v is byte || v is uint || v is ushort || v is sbyte) return Convert.ToInt64(v);
            // In an unchecked context, a ulong above long.MaxValue wraps to a negative long.
            if (v is ulong u) return (long)u;
            // Enums are sent as their numeric value.
            if (v is Enum) return Convert.ToInt64(v);
            // A char is sent as a one-character string.
            if (v is char ch) return ch.ToString();
            // Everything else (string, long, double, byte[] and so on) is passed through as it is.
            return v;
        }

        /// <summary>params with a lone null argument arrive as a null array.</summary>
        public static object[] Args(object[] args, int count) { return args ?? (count > 0 ? new object[count] : new object[0]); }
    }

    /// <summary>SQLite through Microsoft.Data.Sqlite (system libsqlite3 via SQLitePCLRaw). One connection, serialised by Sync.</summary>
    public class SqliteVt : IVt
    {
        /// <summary>
        /// A single connection, opened in the constructor and shared by every call on this object.
        /// </summary>
        readonly SqliteConnection _c;
        /// <summary>
        /// _tx is attached to every command that Cmd builds; _txDepth counts nested Begin calls.
        /// </summary>
        SqliteTransaction _tx; int _txDepth;
        /// <summary>
        /// Every public member locks this object. Monitor is re-entrant, so a caller already
        /// holding it can still call these methods.
        /// </summary>
        readonly object _sync = new object();
        public object Sync { get { return _sync; } }
        public string File { get; private set; }

        /// <summary>
        /// Initialises the SQLitePCL provider once, before the first connection is created.
        /// </summary>
        static SqliteVt() { SQLitePCL.Batteries_V2.Init(); }

        /// <summary>baseDir is the program folder; the native SQLite comes from the system (libsqlite3), so it is not needed.</summary>
        public SqliteVt(string file, string baseDir)
        {
            // Kept as given; the constructor resolves a full path only to find the folder.
            File = file;
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file));
            // The folder is created so that Open can create a new database file in a folder that
            // does not exist yet. An empty folder name, as for a root path, is skipped.
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            // With Pooling off, Dispose really closes the file. DefaultTimeout is the command
            // timeout in seconds.
            _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false, DefaultTimeout = 30 }.ToString());
            _c.Open();
            using (var cmd = _c.CreateCommand()) { cmd.CommandText = "PRAGMA busy_timeout=10000; PRAGMA foreign_keys=OFF;"; cmd.ExecuteNonQuery(); }
        }

        SqliteCommand Cmd(string sql, object[] args)
        {
            int n; var text = Sql.Params(sql, "@p", out n);
            // Sql.Args turns a null array, which is what a lone null argument produces, into an
            // array of the right length.
            args = Sql.Args(args, n);
            var cmd = _c.CreateCommand();
            // Microsoft.Data.Sqlite rejects a command that lacks the transaction object while one
            // is pending, so every command takes the current one.
            cmd.CommandText = text; cmd.Transaction = _tx;
            for (int i = 0; i < n; i++) cmd.Parameters.AddWithValue("@p" + i, i < args.Length ? Sql.Arg(args[i]) : DBNull.Value);
            return cmd;
        }

        public List<Dictionary<string, object>> All(string sql, params object[] args)
        {
            // The lock is held until the reader is disposed, so no other command uses the
            // connection while rows are being read.
            lock (_sync)
            using (var cmd = Cmd(sql, args))
            using (var r = cmd.ExecuteReader())
            {
                var list = new List<Dictionary<string, object>>();
                while (r.Read())
                {
                    var d = new Dictionary<string, object>(r.FieldCount, StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        object v = r.IsDBNull(i) ? null : r.GetValue(i);
                        // float values are widened to double, so callers only ever see double for
                        // REAL values.
                        if (v is float f) v = (double)f;
                        // When two columns share a name, ignoring case, the later one overwrites
                        // the earlier.
                        d[r.GetName(i)] = v;
                    }
                    list.Add(d);
                }
                return list;
            }
        }

        /// <summary>
        /// Runs the statement once under the lock and returns its affected-row count.
        /// </summary>
        public int Run(string sql, params object[] args) { lock (_sync) using (var cmd = Cmd(sql, args)) return cmd.ExecuteNonQuery(); }

        public long Insert(string sql, params object[] args)
        {
            lock (_sync)
            {
                // Both commands run under one lock, so no other insert on this connection can run
                // between them and change last_insert_rowid.
                using (var cmd = Cmd(sql, args)) cmd.ExecuteNonQuery();
                using (var cmd = Cmd("SELECT last_insert_rowid()", null)) return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Each statement runs on its own. Outside a caller's transaction, statements before a
        /// failing one stay applied.
        /// </summary>
        public void Exec(string script) { lock (_sync) foreach (var s in Sql.Split(script)) using (var cmd = Cmd(s, null)) cmd.ExecuteNonQuery(); }

        public List<string> Tables()
        {
            // '!' escapes the '_', which LIKE would otherwise treat as a wildcard; without it any
            // table named "sqlite" plus one character would be dropped from the list.
            return All("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!' ORDER BY name").Select(r => Convert.ToString(r["name"])).ToList();
        }

        public int UserVersion
        {
            get { return Convert.ToInt32(All("PRAGMA user_version")[0].Values.First()); }
            set { lock (_sync) using (var cmd = Cmd("PRAGMA user_version=" + value, null)) cmd.ExecuteNonQuery(); }
        }

        public bool InTx { get { return _tx != null; } }
        /// <summary>
        /// Only the first Begin opens a transaction; deeper calls just count.
        /// </summary>
        public void Begin() { lock (_sync) { if (_txDepth++ == 0) _tx = _c.BeginTransaction(); } }
        /// <summary>
        /// Does nothing at depth 0. _tx is cleared before committing, so InTx is already false when
        /// the commit runs.
        /// </summary>
        public void Commit() { lock (_sync) { if (_txDepth > 0 && --_txDepth == 0) { var t = _tx; _tx = null; t.Commit(); t.Dispose(); } } }
        /// <summary>
        /// The transaction is disposed in finally, even if Rollback throws.
        /// </summary>
        public void Rollback() { lock (_sync) { if (_txDepth > 0 && --_txDepth == 0) { var t = _tx; _tx = null; try { t.Rollback(); } finally { t.Dispose(); } } } }

        /// <summary>
        /// Disposing an open transaction discards its uncommitted work. Errors there are swallowed
        /// so the connection still closes.
        /// </summary>
        public void Dispose() { lock (_sync) { try { if (_tx != null) _tx.Dispose(); } catch { } _tx = null; _c.Dispose(); } }
    }
}

namespace WebPos
{
    using System.Data;
    using System.Data.SqlClient;

    /// <summary>
    /// SQL Server through System.Data.SqlClient. Runs the same SQLite-dialect strings: MssqlSql.Translate rewrites
    /// '?', LIMIT, IFNULL, ON CONFLICT, INSERT OR IGNORE/REPLACE, explicit ids, the DDL and the types. A connection
    /// per call (pooled), except inside a transaction. user_version lives in the __meta table.
    /// </summary>
    public class MssqlVt : IVt
    {
        /// <summary>
        /// Used to open a pooled connection for every call made outside a transaction.
        /// </summary>
        readonly string _cs;
        readonly object _sync = new object();
        /// <summary>
        /// Set only between the outermost Begin and End; this connection serves every call inside
        /// the transaction.
        /// </summary>
        SqlConnection _txc; SqlTransaction _tx; int _txDepth;
        /// <summary>
        /// Caches the unique and primary-key column lists for each table, which Translate reads
        /// through Keys. Exec clears it after DDL runs.
        /// </summary>
        readonly Dictionary<string, List<List<string>>> _keys = new Dictionary<string, List<List<string>>>(StringComparer.OrdinalIgnoreCase);
        public object Sync { get { return _sync; } }

        public MssqlVt(string connectionString) { _cs = connectionString; }

        /// <summary>
        /// Returns an open connection; the caller must dispose it.
        /// </summary>
        static SqlConnection Connect(string cs) { var c = new SqlConnection(cs); c.Open(); return c; }

        /// <summary>
        /// Returns the product version and edition reported by the server as one string.
        /// </summary>
        public static string ServerVersion(string cs)
        {
            using (var c = Connect(cs))
            using (var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(128)) + N' ' + CAST(SERVERPROPERTY('Edition') AS NVARCHAR(128))", c))
                return Convert.ToString(cmd.ExecuteScalar());
        }
        /// <summary>
        /// True only when the server returns exactly 1; NULL or 0 gives false.
        /// </summary>
        public static bool CanCreateDb(string cs)
        {
            using (var c = Connect(cs))
            using (var cmd = new SqlCommand("SELECT HAS_PERMS_BY_NAME(NULL, NULL, 'CREATE ANY DATABASE')", c))
            { var v = cmd.ExecuteScalar(); return v != null && !(v is DBNull) && Convert.ToInt32(v) == 1; }
        }
        /// <summary>
        /// DB_ID is NULL when the database does not exist or cannot be seen by this login.
        /// </summary>
        public static bool DbExists(string cs, string db)
        {
            using (var c = Connect(cs))
            using (var cmd = new SqlCommand("SELECT CASE WHEN DB_ID(@n) IS NULL THEN 0 ELSE 1 END", c))
            { cmd.Parameters.Add("@n", SqlDbType.NVarChar, 128).Value = db; return Convert.ToInt32(cmd.ExecuteScalar()) == 1; }
        }
        public static void EnsureDb(string cs, string db)
        {
            using (var c = Connect(cs))
            using (var cmd = new SqlCommand("IF DB_ID(@n) IS NULL BEGIN DECLARE @s NVARCHAR(400) = N'CREATE DATABASE ' + QUOTENAME(@n); EXEC(@s); END", c))
            { cmd.Parameters.Add("@n", SqlDbType.NVarChar, 128).Value = db; cmd.CommandTimeout = 120; cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Serialises all work on _sync. Inside a transaction f runs on the transaction's
        /// connection; otherwise on a fresh connection disposed when f returns, so f must finish
        /// reading before it returns.
        /// </summary>
        T With<T>(Func<SqlConnection, SqlTransaction, T> f)
        {
            lock (_sync)
            {
                if (_tx != null) return f(_txc, _tx);
                using (var c = Connect(_cs)) return f(c, null);
            }
        }

        /// <summary>
        /// Binds exactly n parameters, the count the translated text uses, with NULL for any
        /// missing argument.
        /// </summary>
        SqlCommand Cmd(SqlConnection c, SqlTransaction tx, string text, object[] args, int n)
        {
            var cmd = new SqlCommand(text, c, tx) { CommandTimeout = 120 };
            args = Sql.Args(args, n);
            for (int i = 0; i < n; i++) cmd.Parameters.Add(Param("@p" + i, i < args.Length ? args[i] : null));
            return cmd;
        }

        /// <summary>
        /// Strings longer than 4000 characters are sent as NVARCHAR(MAX) (size -1). NULL is given
        /// the NVARCHAR type; other types are inferred by SqlParameter from the value.
        /// </summary>
        static SqlParameter Param(string name, object v)
        {
            v = Sql.Arg(v);
            var p = new SqlParameter(name, v);
            if (v is string s) { p.SqlDbType = SqlDbType.NVarChar; p.Size = s.Length > 4000 ? -1 : 4000; }
            else if (v is byte[]) { p.SqlDbType = SqlDbType.VarBinary; p.Size = -1; }
            else if (v is DBNull) { p.SqlDbType = SqlDbType.NVarChar; p.Size = 4000; }
            return p;
        }

        /// <summary>
        /// Gives results the same types SqliteVt returns: small integers as long, decimal and float
        /// as double, BIT as 1/0, NULL as null.
        /// </summary>
        static object Val(object v)
        {
            if (v is DBNull) return null;
            if (v is int || v is short || v is byte) return Convert.ToInt64(v);
            if (v is decimal || v is float) return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
            if (v is bool b) return b ? 1L : 0L;
            return v;
        }

        /// <summary>
        /// One list per unique or primary-key index, with columns in key order. Example: a primary
        /// key on id plus a unique code gives [[id],[code]]. For a missing table OBJECT_ID is NULL,
        /// so an empty list is cached.
        /// </summary>
        List<List<string>> Keys(string table)
        {
            lock (_keys)
            {
                List<List<string>> k;
                if (_keys.TryGetValue(table, out k)) return k;
                var rows = All("SELECT i.index_id AS ix, c.name AS col FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id JOIN sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id WHERE i.object_id=OBJECT_ID(?) AND (i.is_unique=1 OR i.is_primary_key=1) ORDER BY i.index_id, ic.key_ordinal", table);
                k = rows.GroupBy(r => Convert.ToInt64(r["ix"])).Select(g => g.Select(r => Convert.ToString(r["col"])).ToList()).ToList();
                _keys[table] = k;
                return k;
            }
        }

        MssqlSql.Stmt Tr(string sql) { return MssqlSql.Translate(sql, Keys); }

        public List<Dictionary<string, object>> All(string sql, params object[] args)
        {
            // The text is translated before the lock and connection are taken.
            var st = Tr(sql);
            return With((c, tx) =>
            {
                // When the translated statement uses __meta, the table is created on demand on the
                // same connection and transaction.
                if (st.Meta) EnsureMeta(c, tx);
                using (var cmd = Cmd(c, tx, st.Text, args, st.Params))
                using (var r = cmd.ExecuteReader())
                {
                    var list = new List<Dictionary<string, object>>();
                    do
                    {
                        while (r.Read())
                        {
                            var d = new Dictionary<string, object>(r.FieldCount, StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < r.FieldCount; i++) d[r.GetName(i)] = Val(r.GetValue(i));
                            list.Add(d);
                        }
                    } while (list.Count == 0 && r.NextResult());
                    return list;
                }
            });
        }

        public int Run(string sql, params object[] args)
        {
            var st = Tr(sql);
            return With((c, tx) => { if (st.Meta) EnsureMeta(c, tx); using (var cmd = Cmd(c, tx, st.Text, args, st.Params)) return cmd.ExecuteNonQuery(); });
        }

        public long Insert(string sql, params object[] args)
        {
            var st = Tr(sql);
            return With((c, tx) =>
            {
                // The id query goes in the same batch, so SCOPE_IDENTITY sees this insert's scope.
                // st.IdExpr replaces it when the translation supplies one.
                using (var cmd = Cmd(c, tx, st.Text + ";\n" + (st.IdExpr != null ? "SELECT CAST(" + st.IdExpr + " AS BIGINT)" : "SELECT CAST(SCOPE_IDENTITY() AS BIGINT)"), args, st.Params))
                {
                    object v = null;
                    using (var r = cmd.ExecuteReader())
                        do { if (r.FieldCount > 0 && r.Read()) v = r.GetValue(0); } while (r.NextResult());
                    return v == null || v is DBNull ? 0L : Convert.ToInt64(v);
                }
            });
        }

        public void Exec(string script)
        {
            var stmts = Sql.Split(script);
            // Gathered from the whole script before translating, so each statement's translation
            // has the whole script's information.
            var ctx = MssqlSql.IndexedColumns(stmts);
            With((c, tx) =>
            {
                // All statements share one connection. The first failure throws and stops the
                // loop; outside a caller's transaction, earlier statements remain.
                foreach (var s in stmts)
                {
                    var st = MssqlSql.Translate(s, Keys, ctx);
                    if (st.Meta) EnsureMeta(c, tx);
                    using (var cmd = Cmd(c, tx, st.Text, null, 0)) cmd.ExecuteNonQuery();
                }
                return 0;
            });
            // DDL may have changed keys, so the cache is dropped and the next Keys call queries
            // again.
            lock (_keys) _keys.Clear();
        }

        public List<string> Tables()
        {
            // Only base tables in the dbo schema are listed.
            return All("SELECT TABLE_NAME AS name FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_SCHEMA='dbo' ORDER BY TABLE_NAME").Select(r => Convert.ToString(r["name"])).ToList();
        }

        static void EnsureMeta(SqlConnection c, SqlTransaction tx)
        {
            // The OBJECT_ID guard makes repeated calls do nothing once the table exists.
            using (var cmd = new SqlCommand("IF OBJECT_ID(N'dbo.__meta', N'U') IS NULL CREATE TABLE __meta(k NVARCHAR(100) NOT NULL PRIMARY KEY, v NVARCHAR(MAX))", c, tx)) cmd.ExecuteNonQuery();
        }

        public int UserVersion
        {
            get { return Convert.ToInt32(All("PRAGMA user_version")[0]["user_version"]); }
            // Goes through Run, so translation and the __meta check apply.
            set { Run("PRAGMA user_version=" + value); }
        }

        /// <summary>Replaces the table's rows with rows (ids kept), on the columns both have. -1 when the table is missing here.</summary>
        public int CopyFrom(string table, List<Dictionary<string, object>> rows)
        {
            var cols = All("SELECT COLUMN_NAME AS name FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=? AND TABLE_SCHEMA='dbo' ORDER BY ORDINAL_POSITION", table)
                .Select(r => Convert.ToString(r["name"])).ToList();
            // No columns means the table does not exist in this database.
            if (cols.Count == 0) return -1;
            rows = rows ?? new List<Dictionary<string, object>>();
            // Copies the target's columns that the first row also has; later rows are expected to
            // share those keys, and a missing key binds NULL. With no rows the table is just
            // emptied.
            var use = rows.Count == 0 ? new List<string>() : cols.Where(c => rows[0].Keys.Any(k => k.Equals(c, StringComparison.OrdinalIgnoreCase))).ToList();
            // Brackets the name, doubling any ']' inside it.
            string q = "[" + table.Replace("]", "]]") + "]";
            lock (_sync)
            {
                // If the caller already holds a transaction, this only nests, and the Commit below
                // just lowers the depth.
                Begin();
                try
                {
                    // Every row is deleted before the copy; 600 s allows for large tables.
                    using (var cmd = new SqlCommand("DELETE FROM " + q, _txc, _tx) { CommandTimeout = 600 }) cmd.ExecuteNonQuery();
                    if (use.Count > 0)
                    {
                        bool ident;
                        // IDENTITY_INSERT is needed only when the table has an identity column and
                        // id is among the copied columns; otherwise SQL Server assigns or the
                        // column is absent.
                        using (var cmd = new SqlCommand("SELECT OBJECTPROPERTY(OBJECT_ID(@t),'TableHasIdentity')", _txc, _tx)) { cmd.Parameters.AddWithValue("@t", table); var v = cmd.ExecuteScalar(); ident = v != null && !(v is DBNull) && Convert.ToInt32(v) == 1 && use.Contains("id", StringComparer.OrdinalIgnoreCase); }
                        if (ident) using (var cmd = new SqlCommand("SET IDENTITY_INSERT " + q + " ON", _txc, _tx)) cmd.ExecuteNonQuery();
                        // One @p parameter per copied column, in the order of use.
                        string ins = "INSERT INTO " + q + "(" + string.Join(",", use.Select(c => "[" + c + "]")) + ") VALUES(" + string.Join(",", use.Select((c, i) => "@p" + i)) + ")";
                        try
                        {
                            foreach (var r in rows)
                                using (var cmd = new SqlCommand(ins, _txc, _tx) { CommandTimeout = 120 })
                                {
                                    for (int i = 0; i < use.Count; i++)
                                    {
                                        object v = null;
                                        // Row keys are matched case-insensitively by scanning the
                                        // row.
                                        foreach (var kv in r) if (kv.Key.Equals(use[i], StringComparison.OrdinalIgnoreCase)) { v = kv.Value; break; }
                                        // DBNull is turned into null here; Param turns null back
                                        // into a typed NULL.
                                        cmd.Parameters.Add(Param("@p" + i, v is DBNull ? null : v));
                                    }
                                    cmd.ExecuteNonQuery();
                                }
                        }
                        finally { if (ident) using (var cmd = new SqlCommand("SET IDENTITY_INSERT " + q + " OFF", _txc, _tx)) cmd.ExecuteNonQuery(); }
                    }
                }
                catch { Rollback(); throw; }
                // Reached only if every row was inserted; any failure rolls back and rethrows.
                Commit();
                // Returns the number of source rows, which were all inserted.
                return rows.Count;
            }
        }

        public bool InTx { get { return _tx != null; } }
        public void Begin()
        {
            lock (_sync)
            {
                // An inner Begin only raises the depth.
                if (_txDepth++ > 0) return;
                // On failure the depth is reset and the connection disposed, so no half-open
                // transaction remains.
                try { _txc = Connect(_cs); _tx = _txc.BeginTransaction(); }
                catch { _txDepth = 0; if (_txc != null) _txc.Dispose(); _txc = null; _tx = null; throw; }
            }
        }
        /// <summary>
        /// Only the call that returns the depth to 0 ends the transaction.
        /// </summary>
        public void Commit() { lock (_sync) { if (_txDepth > 0 && --_txDepth == 0) End(true); } }
        public void Rollback() { lock (_sync) { if (_txDepth > 0 && --_txDepth == 0) End(false); } }
        /// <summary>
        /// Fields are cleared first, so later calls go back to per-call connections even if the
        /// commit throws; finally disposes both objects.
        /// </summary>
        void End(bool commit)
        {
            var t = _tx; var c = _txc; _tx = null; _txc = null;
            try { if (commit) t.Commit(); else t.Rollback(); }
            finally { t.Dispose(); c.Dispose(); }
        }
        /// <summary>
        /// An open transaction is rolled back with errors ignored; outside a transaction no
        /// connection is held.
        /// </summary>
        public void Dispose() { lock (_sync) { if (_tx != null) { _txDepth = 0; try { End(false); } catch { } } } }
    }
}
