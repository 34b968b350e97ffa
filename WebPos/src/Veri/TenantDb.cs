// TenantDb: one tenant's database, shared by every request and worker of that tenant.
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebPos
{
    public class TenantDb
    {
        public readonly string Code;
        public readonly IVt Db;
        /// <summary>The tenant write lock; the same Monitor as every Db call and Tx takes.</summary>
        public readonly object W;

        /// <summary>Creates or upgrades the schema on the connection (Schema.Ensure).</summary>
        public TenantDb(string code, IVt db)
        {
            Code = code; Db = db; W = db.Sync;
            Schema.Ensure(this);
        }

        public List<Dictionary<string, object>> All(string sql, params object[] args) { lock (W) return Db.All(sql, args); }
        public Dictionary<string, object> Get(string sql, params object[] args) { lock (W) return Db.All(sql, args).FirstOrDefault(); }
        public int Run(string sql, params object[] args) { lock (W) return Db.Run(sql, args); }
        public long Insert(string sql, params object[] args) { lock (W) return Db.Insert(sql, args); }

        static object[] Vals(string[] cols, object[] values) { return values ?? new object[cols.Length]; }

        /// <summary>Inserts the row, or updates its non-key columns when a row with the same keys exists.</summary>
        public void Upsert(string table, string[] keyCols, string[] cols, params object[] values)
        {
            values = Vals(cols, values);
            var set = cols.Where(c => !keyCols.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
            Tx(() =>
            {
                int n = 0;
                if (set.Count > 0)
                {
                    var args = set.Select(c => values[Array.FindIndex(cols, x => x.Equals(c, StringComparison.OrdinalIgnoreCase))])
                        .Concat(keyCols.Select(k => KeyVal(cols, values, k))).ToArray();
                    n = Db.Run("UPDATE " + table + " SET " + string.Join(",", set.Select(c => c + "=?")) + " WHERE " + Where(keyCols), args);
                }
                else if (Exists(table, keyCols, cols, values)) n = 1;
                if (n == 0) Db.Run(InsertSql(table, cols), values);
                return n;
            });
        }

        /// <summary>Inserts the row only if no row has the same keys.</summary>
        public void InsertIgnore(string table, string[] keyCols, string[] cols, params object[] values)
        {
            values = Vals(cols, values);
            Tx(() => { if (!Exists(table, keyCols, cols, values)) Db.Run(InsertSql(table, cols), values); return 0; });
        }

        static object KeyVal(string[] cols, object[] values, string k)
        {
            int i = Array.FindIndex(cols, x => x.Equals(k, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new ArgumentException("anahtar sütun değerler arasında yok: " + k);
            return values[i];
        }
        static string Where(string[] keyCols) { return string.Join(" AND ", keyCols.Select(k => k + "=?")); }
        static string InsertSql(string table, string[] cols) { return "INSERT INTO " + table + "(" + string.Join(",", cols) + ") VALUES(" + string.Join(",", cols.Select(c => "?")) + ")"; }
        bool Exists(string table, string[] keyCols, string[] cols, object[] values)
        {
            return Db.All("SELECT 1 AS x FROM " + table + " WHERE " + Where(keyCols) + " LIMIT 1", keyCols.Select(k => KeyVal(cols, values, k)).ToArray()).Count > 0;
        }

        /// <summary>The settings value, or def when the row is missing or NULL.</summary>
        public string Setting(string key, string def)
        {
            var r = Get("SELECT v FROM settings WHERE k=?", key);
            object v; return r == null || !r.TryGetValue("v", out v) || v == null ? def : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        public void SetSetting(string key, string value) { Upsert("settings", new[] { "k" }, new[] { "k", "v" }, key, value); }

        /// <summary>Runs work in one transaction under W: commit on return, roll back and rethrow on exception. Nested calls join the outer one.</summary>
        public T Tx<T>(Func<T> work)
        {
            lock (W)
            {
                Db.Begin();
                T r;
                try { r = work(); }
                catch { Db.Rollback(); throw; }
                Db.Commit();
                return r;
            }
        }
    }
}
