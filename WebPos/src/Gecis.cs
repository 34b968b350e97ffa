/*
 * Copies tenant records and each tenant's table rows from a source data folder into the current
 * tenant store. The source can be SQLite files or SQL Server databases, as set by its own DbCfg.
 * Run checks its guards in this order: source and target must differ, the source must hold
 * master.db or veritabani.json, no marker file may remain from an earlier run, and the target may
 * hold only an empty default tenant; force overrides the last two. It then reads the source tenant
 * list and, for each tenant, copies every table the target also has through Copy, upgrades
 * schema-1 data with Seed.UpgradeV2 and registers the tenant. A marker file with the per-tenant
 * report is written only after every tenant finishes without an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Alfa;

namespace WebPos {
// ---------------------------------------------------------------
// MimeroPOS Web(Basit Web) -> Gelişmiş Web veri geçişi.
// Kiracı kayıtlarını ve satırları olduğu gibi kopyalamak;
// eski şema (v1) Seed.UpgradeV2 ile tamamlanır.
// ---------------------------------------------------------------
//
// Kaynak: verilen klasör ya da %PROGRAMDATA%\EnsariPOS\WebPOS
public static class Gecis {
  /// <summary>
  /// Null and DBNull both become 0; other values convert with the invariant culture, so "12" gives
  /// 12.
  /// </summary>
  static long L(object o) { return o == null || o is DBNull ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
  static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
  public static string DefaultSource() {
    string pd = Environment.GetEnvironmentVariable("PROGRAMDATA") ?? "C:\\ProgramData";
    return Path.Combine(pd, "MimeroPOS", "WebPOS");
  }
  /// <summary>
  /// The marker lives in the target data directory, and while it exists Run skips unless forced.
  /// </summary>
  static string Mark { get { return Path.Combine(Tenants.DataDir, "gecis-ensaripos-web.txt"); } }
  // hedef şu an boş mu (yalnız varsayılan boş restoran)
  public static bool TargetEmpty() {
    List<Dictionary<string, object>> tl = Tenants.List();
    if (tl.Count == 0) return true;
    // A second tenant, or a single tenant with any other code, counts as existing data.
    if (tl.Count > 1 || S(tl[0]["code"]) != "restoran") return false;
    TenantDb t = Tenants.Open("restoran");
    // A lone default tenant still counts as empty only while its tickets table has no rows.
    return L(t.Get("SELECT COUNT(*) AS n FROM tickets")["n"]) == 0;
  }
  public static Dictionary<string, object> Run(string srcDir, bool force) {
    srcDir = Path.GetFullPath(string.IsNullOrEmpty(srcDir) ? DefaultSource() : srcDir);
    // Trailing backslashes are trimmed so that "C:\data\" and "C:\data" compare equal, ignoring
    // case.
    string kaynak = srcDir.TrimEnd('\\'), hedef = Tenants.DataDir.TrimEnd('\\');
    if (string.Equals(kaynak, hedef, StringComparison.OrdinalIgnoreCase)) {
      throw new PosError(400, "Kaynak ve hedef aynı klasör.");
    }
    bool looks = File.Exists(Path.Combine(srcDir, "master.db")) ||
                 File.Exists(Path.Combine(srcDir, "veritabani.json"));
    if (!looks) {
      return J.Obj("ok", false, "skipped", "MimeroPOS Web verisi bulunamadı: " + srcDir);
    }
    if (File.Exists(Mark) && !force) {
      return J.Obj("ok", false, "skipped", "Geçiş daha önce yapılmış (" + Mark + "); tekrar yapılmadı.");
    }
    // This is computed before any change, because RemoveRow and AddRow below alter the tenant list
    // it inspects.
    bool targetEmpty = TargetEmpty();
    if (!targetEmpty && !force) {
      return J.Obj("ok", false, "skipped",
        "Gelişmiş Web'de zaten veri var; geçiş yapılmadı (üzerine yazmak için /gecis:zorla).");
    }
    DbCfg scfg = DbCfg.Load(srcDir);
    // Matching server and prefix would point both sides at the same SQL Server databases.
    if (scfg.Mssql && Tenants.Cfg.Mssql && scfg.Prefix == Tenants.Cfg.Prefix
        && string.Equals(scfg.Server, Tenants.Cfg.Server, StringComparison.OrdinalIgnoreCase)) {
      throw new PosError(400, "MimeroPOS Web ile Gelişmiş Web aynı SQL Server veritabanlarını gösteriyor; kopyalama yapılmadı.");
    }
    List<object> report = new List<object>();
    IVt master = scfg.Mssql
      ? (IVt)new MssqlVt(scfg.Cs(scfg.MasterDb))
      : (IVt)new SqliteVt(Path.Combine(srcDir, "master.db"), Tenants.BaseDir);
    try {
      List<Dictionary<string, object>> from = master.All("SELECT code,name,created_at,active FROM tenants ORDER BY id");
      if (from.Count == 0) return J.Obj("ok", false, "skipped", "MimeroPOS Web'de işletme yok.");
      // When the target was empty and the source has no 'restoran' tenant, the default record is
      // dropped so the target list matches the source one for one.
      if (targetEmpty && !from.Any(r => S(r["code"]) == "restoran")) {
        // 1:1 geçiş: varsayılan boş 'restoran' kiracısının kaydı gider
        Tenants.RemoveRow("restoran");
      }
      foreach (Dictionary<string, object> r in from) {
        string code = S(r["code"]);
        string dbPath = Path.Combine(srcDir, "t", code, "pos.db");
        // On SQLite, a tenant without t/<code>/pos.db is reported with zero rows instead of
        // failing the run.
        if (!scfg.Mssql && !File.Exists(dbPath)) {
          report.Add(J.Obj("code", code, "name", S(r["name"]), "rows", 0,
            "skipped", new List<object> { "veritabanı dosyası yok" }));
          continue;
        }
        IVt kaynakVt = scfg.Mssql ? (IVt)new MssqlVt(scfg.Cs(scfg.TenantDbName(code)))
                               : (IVt)new SqliteVt(dbPath, Tenants.BaseDir);
        try {
          TenantDb t = Tenants.Open(code);   // hedef kiracı
          int ver = kaynakVt.UserVersion;
          int copied = 0; List<object> skippedTables = new List<object>();
          // A schema above 3 aborts the whole run with the exception; tenants already copied stay
          // copied and no marker is written.
          if (ver > 3) {
            throw new PosError(400, "MimeroPOS Web verisi bu sürümden yeni (şema " + ver
              + "); önce Gelişmiş Web'i güncelleyin.");
          }
          HashSet<string> have = new HashSet<string>(t.Db.Tables(), StringComparer.OrdinalIgnoreCase);
          foreach (string tbl in kaynakVt.Tables()) {
            // Tables the target lacks, and __meta, are not copied but are listed in the report.
            if (!have.Contains(tbl) || tbl == "__meta") { skippedTables.Add(tbl); continue; }
            List<Dictionary<string, object>> rows = kaynakVt.All("SELECT * FROM " + tbl);
            copied += Copy(t, tbl, rows);
          }
          // The upgrade runs after the rows are copied, so it works on the old data.
          if (ver < 2) Seed.UpgradeV2(t);   // v1 -> v2
          // The tenant is registered only after its rows are in; a missing "active" column
          // defaults to 1.
          Tenants.AddRow(code, S(r["name"]), S(r["created_at"]), r.ContainsKey("active") ? L(r["active"]) : 1);
          report.Add(J.Obj("code", code, "name", S(r["name"]), "rows", copied, "skipped", skippedTables));
          Log.Write("[gecis] " + code + ": " + copied + " satır kopyalandı" + (skippedTables.Count>0 ? " (atlanan: "+string.Join(",", skippedTables.Cast<string>())+")" : ""));
        } finally {
          if (kaynakVt != null) kaynakVt.Dispose();
        }
      }
    } finally {
      if (master != null) master.Dispose();
    }
    File.WriteAllText(Mark, Schema.Now() + "  kaynak: " + srcDir + "\r\n" + J.Str(report));
    return J.Obj("ok", true, "source", srcDir, "tenants", report);
  }
  // kaynaktaki satırları hedef tabloya olduğu gibi kopyala (sütunlar kesişimi)
  static int Copy(TenantDb t, string table, List<Dictionary<string, object>> rows) {
    MssqlVt mss = t.Db as MssqlVt;
    // SQL Server targets delegate to CopyFrom, and a negative result is reported as 0.
    if (mss != null) return Math.Max(0, mss.CopyFrom(table, rows));
    // Columns come from the target schema, so only columns present on both sides get inserted.
    List<string> cols = t.Db.All("PRAGMA table_info(" + table + ")")
      .Select(c => S(c["name"])).ToList();
    // The delete and all inserts run inside one Tx call, so the target table is emptied before the
    // rows are inserted.
    return t.Tx(delegate() {
      t.Db.Run("DELETE FROM " + table);
      if (rows.Count == 0) return 0;
      // Columns are taken from the first row: with target columns id,name,price and source rows
      // holding id,name, only id and name are inserted.
      List<string> use = cols.Where(c => rows[0].ContainsKey(c)).ToList();
      if (use.Count == 0) return 0;
      string sql = "INSERT INTO " + table + "("
        + string.Join(",", use.Select(c => "\"" + c + "\"")) + ") VALUES("
        + string.Join(",", use.Select(c => "?")) + ")";
      foreach (Dictionary<string, object> r in rows) {
        // DBNull becomes null for the parameter.
        t.Db.Run(sql, use.Select(c => !(r[c] is DBNull) ? r[c] : null).ToArray());
      }
      // The count is the number of source rows, since every row got one insert.
      return rows.Count;
    });
  }
}
}
