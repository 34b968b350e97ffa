// Tenants: the registry of businesses (the master store's tenants table) and each one's database:
// <data>/master.db and <data>/t/<code>/pos.db on SQLite, or <Prefix>_Master and <Prefix>_<code> on SQL Server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    public static class Tenants
    {
        static readonly object _l = new object();
        static readonly Dictionary<string, TenantDb> _open = new Dictionary<string, TenantDb>(StringComparer.OrdinalIgnoreCase);
        static IVt _master;

        public static string DataDir { get; private set; }
        public static string BaseDir { get; private set; }
        public static DbCfg Cfg { get; private set; }
        public static string Describe { get { return Cfg == null ? "" : Cfg.Describe(DataDir); } }

        /// <summary>Reads veritabani.json in dataDir, opens the master store (creating its tenants table) and forgets open tenants.</summary>
        public static void Init(string dataDir, string baseDir)
        {
            lock (_l)
            {
                var cfg = DbCfg.Load(dataDir);
                var m = OpenMaster(cfg, dataDir, baseDir);
                Close();
                DataDir = dataDir; BaseDir = baseDir; Cfg = cfg; _master = m;
            }
        }

        static IVt OpenMaster(DbCfg cfg, string dataDir, string baseDir)
        {
            IVt m;
            if (cfg.Mssql) { MssqlVt.EnsureDb(cfg.ServerCs(), cfg.MasterDb); m = new MssqlVt(cfg.Cs(cfg.MasterDb)); }
            else { Directory.CreateDirectory(dataDir); m = new SqliteVt(Path.Combine(dataDir, "master.db"), baseDir); }
            try { m.Exec(Schema.TenantsDdl); } catch { m.Dispose(); throw; }
            return m;
        }

        static void Close()
        {
            foreach (var t in _open.Values) { try { Kural.Invalidate(t.Code); } catch { } try { t.Db.Dispose(); } catch { } }
            _open.Clear();
            if (_master != null) { try { _master.Dispose(); } catch { } _master = null; }
        }

        static IVt M { get { var m = _master; if (m == null) throw new InvalidOperationException("Tenants.Init çağrılmadı"); return m; } }

        /// <summary>Every tenant row (inactive ones too), by id.</summary>
        public static List<Dictionary<string, object>> List() { lock (_l) return M.All("SELECT id,code,name,created_at,active,plan FROM tenants ORDER BY id"); }

        public static Dictionary<string, object> Find(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            lock (_l) return M.All("SELECT id,code,name,created_at,active,plan FROM tenants WHERE code=? LIMIT 1", code.Trim()).FirstOrDefault();
        }

        /// <summary>The only active tenant; null when none or several are active.</summary>
        public static Dictionary<string, object> Default()
        {
            var a = List().Where(r => Convert.ToInt64(r["active"] ?? 1L) == 1).ToList();
            return a.Count == 1 ? a[0] : null;
        }

        public static bool ValidCode(string code) { return code != null && Regex.IsMatch(code, "^[A-Za-z0-9][A-Za-z0-9_-]{0,39}$"); }

        /// <summary>Registers a new tenant, creates its database and seeds it (Seed.Demo or Seed.Minimal, then Seed.YerlesikBolumler). A database that already holds users is kept as it is.</summary>
        public static TenantDb Create(string code, string name, bool sample)
        {
            code = (code ?? "").Trim();
            if (!ValidCode(code)) throw new PosError(400, "İşletme kodu geçersiz: harf veya rakamla başlamalı; harf, rakam, - ve _ içerebilir (en çok 40).");
            name = string.IsNullOrWhiteSpace(name) ? code : name.Trim();
            lock (_l)
            {
                if (Find(code) != null) throw new PosError(409, "Bu kodla bir işletme zaten var: " + code);
                var t = Open(code);
                if (Convert.ToInt64(t.Get("SELECT COUNT(*) AS n FROM users")["n"]) == 0)
                {
                    if (sample) Seed.Demo(t); else Seed.Minimal(t, name);
                    Seed.YerlesikBolumler(t);
                }
                else Log.Write("[kiraci] " + code + " veritabanı zaten dolu; olduğu gibi kullanıldı");
                M.Run("INSERT INTO tenants(code,name,created_at,active) VALUES(?,?,?,1)", code, name, Schema.Now());
                return t;
            }
        }

        /// <summary>The one shared TenantDb of the code; the database and its schema are created when missing (even without a master row).</summary>
        public static TenantDb Open(string code)
        {
            code = (code ?? "").Trim();
            if (!ValidCode(code)) throw new PosError(400, "İşletme kodu geçersiz: " + code);
            lock (_l)
            {
                TenantDb t;
                if (_open.TryGetValue(code, out t)) return t;
                var row = Find(code);
                if (row != null) code = Convert.ToString(row["code"]);
                IVt vt;
                if (Cfg.Mssql) { MssqlVt.EnsureDb(Cfg.ServerCs(), Cfg.TenantDbName(code)); vt = new MssqlVt(Cfg.Cs(Cfg.TenantDbName(code))); }
                else vt = new SqliteVt(Path.Combine(DataDir, "t", code, "pos.db"), BaseDir);
                try { t = new TenantDb(code, vt); }
                catch { vt.Dispose(); throw; }
                _open[code] = t;
                return t;
            }
        }

        /// <summary>Snapshot of the tenants opened in this process.</summary>
        public static IEnumerable<TenantDb> Opened() { lock (_l) return _open.Values.ToList(); }

        public static void Rename(string code, string name) { lock (_l) M.Run("UPDATE tenants SET name=? WHERE code=?", name, code); }
        public static void SetActive(string code, bool active) { lock (_l) M.Run("UPDATE tenants SET active=? WHERE code=?", active ? 1 : 0, code); }
        /// <summary>Removes the master row only; the database stays.</summary>
        public static void RemoveRow(string code) { lock (_l) M.Run("DELETE FROM tenants WHERE code=?", code); }
        /// <summary>Adds the master row, or replaces name, created_at and active of an existing one.</summary>
        public static void AddRow(string code, string name, string createdAt, long active)
        {
            lock (_l)
            {
                if (Find(code) != null) M.Run("UPDATE tenants SET name=?, created_at=?, active=? WHERE code=?", name, createdAt, active, code);
                else M.Run("INSERT INTO tenants(code,name,created_at,active) VALUES(?,?,?,?)", code, name, createdAt, active);
            }
        }

        /// <summary>Moves to other storage: connects to its master (throws on failure), saves veritabani.json and drops the open tenants.</summary>
        public static void Switch(DbCfg cfg)
        {
            lock (_l)
            {
                var m = OpenMaster(cfg, DataDir, BaseDir);
                try { cfg.Save(DataDir); } catch { m.Dispose(); throw; }
                Close();
                Cfg = cfg; _master = m;
            }
        }
    }
}
