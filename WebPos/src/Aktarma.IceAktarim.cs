/*
 * Moves a tenant's configuration in and out as JSON-style dictionaries. Export dumps each listed
 * table as row lists under a format tag. Import reads either that format or a foreign package. The
 * own format goes to ImportOwn, which replaces tables in one transaction. A foreign package first
 * gets an encrypted gzip backup from YedekAl, then ImportSamba runs, which may clear history from
 * an earlier import with the same source key. After both paths the tenant's rule cache is
 * invalidated, a config change is published and an audit entry is written. The remaining helpers
 * map source printers to routes, rebuild stored screens, sync live tables and build screens from
 * ticket types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace WebPos
{
    // MimeroPOS-mantığı içe aktarım ve dışa aktarma.
    public static partial class Aktarma
    {
        /// <summary>
        /// Tables YedekAl saves before a foreign import; the list holds the same 25 names in the
        /// same order as Own, so a backup has the same table set Export writes.
        /// </summary>
        static readonly string[] BackupTables = { "settings", "roles", "users", "ticket_types", "departments",
            "menu_items", "portions", "portion_prices", "screen_menus", "sm_categories", "sm_items",
            "tag_groups", "tags", "tag_maps", "ticket_tag_groups", "entity_types", "entities", "entity_screens",
            "screen_entities", "calc_types", "calc_selectors", "payment_types", "states", "entity_states",
            "samba_cfg" };

        /// <summary>
        /// Extra entropy passed to ProtectedData.Protect; reading a backup back needs these same
        /// bytes and the LocalMachine scope.
        /// </summary>
        static readonly byte[] BackupEntropy = Encoding.UTF8.GetBytes("MimeroPOS-import-backup-v1");

    // MimeroPOS-mantığı veritabanının tamamen içeri alınması (geri yükleme).
    internal static readonly string[] Own = { "settings", "roles", "users", "ticket_types", "departments", "menu_items",
      "portions", "portion_prices", "screen_menus", "sm_categories", "sm_items",
      "tag_groups", "tags", "tag_maps", "ticket_tag_groups", "entity_types", "entities", "entity_screens",
      "screen_entities", "calc_types", "calc_selectors", "payment_types", "states", "entity_states",
      "samba_cfg" };

    /// <summary>
    /// Returns a dictionary whose "tables" entry maps each name in Own to a list of that table's
    /// rows, which is the shape ImportOwn reads back.
    /// </summary>
    public static Dictionary<string, object> Export(Session s)
    {
      s.Need("manage", "dışa aktarma");
      var tables = new Dictionary<string, object>();
      foreach (string t in Own)
        tables[t] = s.T.All("SELECT * FROM " + t).Cast<object>().ToList();
      return Alfa.J.Obj("format", "ensaripos-v1", "source", "MimeroPOS Gelişmiş Web 2.9.4",
                   "exportedAt", Schema.Now(), "tenant", s.T.Code, "tables", tables);
    }

    /// <summary>
    /// Replaces each table in Own that the package carries, all inside one transaction, and returns
    /// per-table counts; a count is the package's row count, including rows skipped at 58 or 60.
    /// </summary>
    static Dictionary<string, object> ImportOwn(Session s, Dictionary<string, object> tb)
    {
      TenantDb T = s.T;
      var sum = new Dictionary<string, object>();
      // Read before the users table is wiped so EnsureAdminUser can still restore the caller's PIN
      // login afterwards.
      var me = T.Get("SELECT name,pin FROM users WHERE id=?", s.UserId);
      // Local caller-ID settings are captured before settings is cleared and written back at 66,
      // so the package never overrides them.
      var callerSettings = T.All("SELECT k,v FROM settings WHERE k LIKE 'callerid%'")
                            .ToDictionary(r => S(r["k"]), r => S(r["v"]), StringComparer.Ordinal);
      T.Tx(() => {
        foreach (string name in Own)
        {
          // A table absent from the package is left as it is; a table present with zero rows ends
          // up empty.
          if (!tb.ContainsKey(name)) continue;
          T.Run("DELETE FROM " + name);
          var rows = Rows(tb, name);
          foreach (var r in rows)
          {
            // Package caller-ID settings are dropped so that only the local values restored at 66
            // remain.
            if (name == "settings" && Alfa.J.S(r, "k").StartsWith("callerid")) continue;
            // Only keys made of lowercase letters and underscores become column names; for example
            // "menu_item_id" and "id" are kept, while "MenuItemId" or "col1" are dropped, so
            // package ids are kept when an "id" key exists.
            var cols = r.Keys.Where(k => System.Text.RegularExpressions.Regex.IsMatch(k, "^[a-z_]+$")).ToList();
            // A row with no usable key produces no insert.
            if (cols.Count == 0) continue;
            // One parameterized insert per row; the placeholders and values follow the same order
            // as cols.
            T.Run("INSERT INTO " + name + "(" + string.Join(",", cols) + ") VALUES(" +
                  string.Join(",", cols.Select(c => "?")) + ")", cols.Select(c => r[c]).ToArray());
          }
          sum[name] = rows.Count;
        }
        foreach (var c in callerSettings) T.SetSetting(c.Key, c.Value);
        // Passes null for takenPins because this path does not track handed-out PINs.
        EnsureAdminUser(T, me, null);
        // Tx takes a value-returning delegate; this 0 is discarded.
        return 0;
      });
      return sum;
    }

    /// <summary>
    /// After roles and users are replaced, the importing user's PIN still opens an admin login.
    /// takenPins (the PINs the import gave out) gets that PIN too.
    /// </summary>
    internal static void EnsureAdminUser(TenantDb T, Dictionary<string, object> me, HashSet<string> takenPins)
    {
        // Geri yüklemeden sonra bile iş sahibi PIN'iyle yönetici girişi bulunmalıdır.
        if (me != null)
        {
          // The lowest-id admin role is reused; only when none exists is a new admin role created
          // with Seed.AllPerms.
          var role = T.Get("SELECT id FROM roles WHERE is_admin=1 ORDER BY id LIMIT 1");
          long rid = role == null ? T.Insert("INSERT INTO roles(name,is_admin,perms) VALUES('Yönetici',1,?)", Seed.AllPerms) : L(role["id"]);
          // Matching is by PIN, not name: if an imported user already holds the caller's PIN, that
          // user is made admin and reactivated instead of adding a second user with the same PIN.
          var pinUser = T.Get("SELECT id FROM users WHERE pin=?", S(me["pin"]));
          if (pinUser == null) T.Insert("INSERT INTO users(name,pin,role_id,active) VALUES(?,?,?,1)", S(me["name"]) + " (MimeroPOS)", S(me["pin"]), rid);
          else T.Run("UPDATE users SET role_id=?,active=1 WHERE id=?", rid, L(pinUser["id"]));
          // The PIN is recorded whether a user was inserted or updated, so callers tracking PINs
          // will not give it out again.
          if (takenPins != null) takenPins.Add(S(me["pin"]));
        }
    }

    /// <summary>
    /// The source row's "Id" as a long; it keys the printer index in YazicilariAktar.
    /// </summary>
    static long KaynakKimligi(Dictionary<string, object> r) { return L(r["Id"]); }
    static bool GercekYaziciMi(Dictionary<string, object> p)
    {
      long t = L(p["PrinterType"]); string sh = S(p["ShareName"]).Trim();
      // A source printer counts as a device only when its type is neither 4 nor 6 and its trimmed
      // share name is non-empty and not "."; for example, type 0 with share "KITCHEN" passes,
      // while share "." fails.
      return t != 4 && t != 6 && sh.Length > 0 && sh != ".";
    }
    static bool YazdirmaEylemiMi(Dictionary<string, object> a) { return S(a["ActionType"]) == "ExecutePrintJob"; }
    /// <summary>
    /// Sort key: names starting with "_" get 1, so an ascending ThenBy puts them after other names.
    /// </summary>
    static int AltCizgiSirasi(Dictionary<string, object> j) { return S(j["Name"]).StartsWith("_") ? 1 : 0; }
    static int AdUzunlugu(Dictionary<string, object> j) { return S(j["Name"]).Length; }
    /// <summary>
    /// Together with GenelEsleme this splits maps by TicketTypeId, so each map falls into exactly
    /// one of the two groups.
    /// </summary>
    static bool BiletTurluEsleme(Dictionary<string, object> m) { return L(m["TicketTypeId"]) > 0; }
    static bool GenelEsleme(Dictionary<string, object> m) { return L(m["TicketTypeId"]) <= 0; }
    /// <summary>
    /// Sort keys of 0 for "no ticket type" or "no department", so ascending order puts general maps
    /// before specific ones.
    /// </summary>
    static int BiletTuruSirasi(Dictionary<string, object> x) { return L(x["TicketTypeId"]) > 0 ? 1 : 0; }
    static int DepartmanSirasi(Dictionary<string, object> x) { return L(x["DepartmentId"]) > 0 ? 1 : 0; }

    // İçe aktarım girişi: komut satırı (/iceaktar:<dosya>) ve POST /api/admin/import. Gövde paketin
    // kendisi ya da VelreNex'in gönderdiği {"mode":"replace","package":{...}}.
    public static Dictionary<string, object> Import(Session s, Dictionary<string, object> body)
    {
      s.Need("manage", "içe aktarma");
      TenantDb T = s.T;
      // The body either wraps the package under "package" or is the package itself; when no
      // wrapped dictionary is found, the body is used.
      var pkg = Alfa.J.D(Alfa.J.Get(body, "package")) ?? body;
      var tb = Alfa.J.D(Alfa.J.Get(pkg, "tables"));
      // Rejected with 400 before any backup or change is made.
      if (tb == null) throw new PosError(400, "Aktarım paketinde tablo listesi (tables) yok.");
      Dictionary<string, object> sum; string backupId = "";
      // The own-format path takes no backup, so backupId stays empty.
      if (Alfa.J.S(pkg, "format") == "ensaripos-v1") sum = ImportOwn(s, tb);
      else
      {
        // Without selectedTables every table in the package counts as selected.
        var secili = Alfa.J.L(Alfa.J.Get(pkg, "selectedTables"));
        // Names compare case-insensitively, so a selected "tickets" matches the package key
        // "Tickets".
        var selected = new HashSet<string>(secili != null ? secili.Select(x => Alfa.J.S(x)) : tb.Keys, StringComparer.OrdinalIgnoreCase);
        // A package without sourceKey is keyed by the SHA-256 of its tables, as VelreNex keys its own.
        string key = Alfa.J.S(pkg, "sourceKey");
        // The key is the 64-character lowercase hex SHA-256 of the serialized tables, so the same
        // tables serialized the same way give the same key, and a second import finds the earlier
        // batch.
        if (key.Length == 0) using (var sha = SHA256.Create()) key = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(Alfa.J.Str(tb))).Select(b => b.ToString("x2")));
        // The backup is written before ImportSamba runs, outside its transaction.
        backupId = YedekAl(T);
        // includeCustomers is on unless the package explicitly sets it false; nativeUi is read
        // from the outer body, not the package.
        try { sum = ImportSamba(s, tb, selected, !Alfa.J.IsFalse(Alfa.J.Get(pkg, "includeCustomers")), Alfa.J.IsTrue(body, "nativeUi"), key, backupId); }
        catch { try { File.Delete(YedekYolu(T, backupId)); } catch { } throw; }
      }
      Kural.Invalidate(T.Code);
      Hub.Publish(T.Code, "config", Alfa.J.Obj("table", "*"));
      // Trim drops the trailing space when backupId is empty on the own-format path.
      Adisyon.Audit(T, s, "İçe aktarım", (Alfa.J.S(pkg, "source") + " " + backupId).Trim());
      return Alfa.J.Obj("ok", true, "summary", sum, "backupId", backupId);
    }

    /// <summary>
    /// Writer and cleanup both build the path here,
    /// DataDir/yedek/aktarim/&lt;tenant&gt;/&lt;id&gt;.bin, so they always agree on the file.
    /// </summary>
    static string YedekYolu(TenantDb T, string id) { return Path.Combine(Tenants.DataDir, "yedek", "aktarim", T.Code, id + ".bin"); }

    // Aktarımın değiştireceği tabloların yedeği (kendi dışa aktarma biçiminde, gzip, bu makineye
    // bağlı korumayla); kimliği samba_import_batches.backup_id'ye yazılır.
    static string YedekAl(TenantDb T)
    {
      var tables = new Dictionary<string, object>();
      foreach (string t in BackupTables) tables[t] = T.All("SELECT * FROM " + t).Cast<object>().ToList();
      // The id is a local timestamp to the second plus random hex, which keeps two backups taken
      // in the same second apart.
      string id = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Alfa.Crypto.RandomHex(3);
      // Wrapped with the same format tag as Export's output.
      byte[] ham = Encoding.UTF8.GetBytes(Alfa.J.Str(Alfa.J.Obj("format", "ensaripos-v1", "source", "içe aktarım öncesi yedek", "exportedAt", Schema.Now(), "tenant", T.Code, "tables", tables)));
      using (var ms = new MemoryStream())
      {
        // The GZipStream is disposed before ms.ToArray so the compressed tail is flushed; reading
        // the stream earlier would give an incomplete gzip.
        using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(ham, 0, ham.Length);
        ham = ms.ToArray();
      }
      // Creates the tenant's backup folder when it is missing.
      Directory.CreateDirectory(Path.GetDirectoryName(YedekYolu(T, id)));
      // Compressed bytes are protected with LocalMachine scope, so they can be unprotected only on
      // this machine and only with BackupEntropy.
      File.WriteAllBytes(YedekYolu(T, id), ProtectedData.Protect(ham, BackupEntropy, DataProtectionScope.LocalMachine));
      return id;
    }

    // SambaPOS yazıcıları: gerçek bir cihaza giden mutfak işlerinin eşlemeleri print_routes'a, hesap
    // işinin yazıcısı print_bill_printer ayarına.
    static Dictionary<string, object> YazicilariAktar(TenantDb T, Dictionary<string, object> tb)
    {
      // Every source printer map; isinEslemeleri later filters these by PrintJobId.
      var haritalar = Rows(tb, "PrinterMaps");
      // Shared state for this import; sira starts at the number of local printers already present.
      var y = new YaziciAktarimi
      {
        T = T, printers = new Dictionary<long, Dictionary<string, object>>(), mevcut = T.All("SELECT id,device FROM printers"),
        cihazYazici = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase), cagri = new Dictionary<string, int>(),
        sira = (int)L(T.Get("SELECT COUNT(*) AS n FROM printers")["n"]),
        isinEslemeleri = jid => haritalar.Where(m => L(m["PrintJobId"]) == jid).ToList()
      };
      // Index of source printers by Id, used to resolve each map's PrinterId at 184 and 193.
      foreach (var p in Rows(tb, "Printers")) y.printers[KaynakKimligi(p)] = p;
      var isler = Rows(tb, "PrintJobs");
      // cagri: for each job, how many ExecutePrintJob actions name it in their parameters.
      foreach (var a in Rows(tb, "AppActions").Where(YazdirmaEylemiMi))
        foreach (var j in isler.Where(j => S(j["Name"]).Length > 0 && S(Field(a, "Parameter")).Contains(S(j["Name"]))))
        { int n; y.cagri.TryGetValue(S(j["Name"]), out n); y.cagri[S(j["Name"])] = n + 1; }
      // Jobs that actions call come first, "_" names last, then those with more item maps, then shorter names.
      Func<IEnumerable<Dictionary<string, object>>, List<Dictionary<string, object>>> sirala = l => l.OrderByDescending(y.CagriYontemi).ThenBy(AltCizgiSirasi).ThenByDescending(y.UrunEslemeSayisi).ThenBy(AdUzunlugu).ToList();
      // General maps (no ticket type) are used when a job has them, else the ticket-type ones.
      Func<Dictionary<string, object>, List<Dictionary<string, object>>> eslemeler = j =>
      {
        // Only maps whose printer is a real device are kept before choosing general or ticket-type
        // maps.
        var ms = y.isinEslemeleri(L(j["Id"])).Where(y.EslemeGercekYaziciya).ToList();
        // Example: maps for ticket types {0, 2} use only the type-0 map; maps {2 at department 3,
        // 1 at department 0} have no general map, so both are kept, with department 0 first.
        return (ms.Any(GenelEsleme) ? ms.Where(GenelEsleme) : ms.Where(BiletTurluEsleme)).OrderBy(BiletTuruSirasi).ThenBy(DepartmanSirasi).ToList();
      };
      // yon counts only routes actually inserted.
      var sum = new Dictionary<string, object>(); int yon = 0;
      foreach (var j in sirala(isler.Where(y.MutfakYazicisiMi)))
        foreach (var m in eslemeler(j))
        {
          long pid = y.YaziciKimligi(y.printers[L(m["PrinterId"])]), urun = L(m["MenuItemId"]);
          // An item map carries no group; a map for no group and no item is the general rule "*".
          string grup = urun > 0 ? "" : S(m["MenuItemGroupCode"]).Trim(); if (urun <= 0 && grup.Length == 0) grup = "*";
          // An identical kitchen route already present is skipped, so reruns and overlapping jobs
          // do not duplicate routes.
          if (T.Get("SELECT id FROM print_routes WHERE job='kitchen' AND printer_id=? AND group_code=? AND menu_item_id=?", pid, grup, urun) != null) continue;
          T.Insert("INSERT INTO print_routes(printer_id,group_code,menu_item_id,job) VALUES(?,?,?,'kitchen')", pid, grup, urun); yon++;
        }
      // The bill printer comes from the first bill job, in the same sort order, that has at least
      // one usable map; that list's first map decides.
      var hesap = sirala(isler.Where(y.HesapYazicisiMi)).Select(eslemeler).FirstOrDefault(l => l.Count > 0);
      if (hesap != null)
      {
        long pid = y.YaziciKimligi(y.printers[L(hesap[0]["PrinterId"])]);
        // Stored as an invariant-culture number string.
        T.SetSetting("print_bill_printer", pid.ToString(CultureInfo.InvariantCulture));
        sum["Hesap yazıcısı"] = S(T.Get("SELECT name FROM printers WHERE id=?", pid)["name"]);
      }
      sum["Yazıcı"] = y.eklenen;
      // This summary entry appears only when at least one such printer was added.
      if (y.portYazici > 0) sum["Yazıcı (COM/LPT, kapalı eklendi)"] = y.portYazici;
      sum["Mutfak yönlendirmesi"] = yon;
      return sum;
    }

    // Gösterge ekranının SambaPOS ekran numarası (Widgets.EntityScreenId): samba_id, yoksa ad, bilet
    // türü ve kipi aynı olan aktarılmış ekran (EkranNumaralari'nın kuralı), yoksa 0.
    public static long SambaEkranNo(TenantDb T, Dictionary<string, object> ekran)
    {
      // A positive stored samba_id wins without reading the stored raw screens.
      if (L(Field(ekran, "samba_id")) > 0) return L(ekran["samba_id"]);
      // Otherwise the stored raw screens are scanned in id order and the first one wins if it has
      // the same name (exact, case-sensitive), the same ticket type, and the same mode, where the
      // mode comes from EkranModu of DisplayMode and whether an entity type is set.
      foreach (var r in T.All("SELECT data FROM samba_cfg WHERE tbl='EntityScreens' ORDER BY id").Select(x => Alfa.J.DD(Alfa.J.Parse(S(x["data"])))))
        if (S(Field(r, "Name")) == S(ekran["name"]) && L(Field(r, "TicketTypeId")) == L(ekran["ticket_type_id"]) && EkranModu(L(Field(r, "DisplayMode")), L(Field(r, "EntityTypeId")) > 0 ? 1 : 0) == S(ekran["mode"])) return L(Field(r, "Id"));
      return 0;
    }

    // Aktarımda saklanan ham SambaPOS ekranlarını (samba_cfg) panolarla birlikte yeniden yazar ve açar.
    public static Dictionary<string, object> SambaEkranlariniGeriGetir(TenantDb T)
    {
      // Reads the raw source tables kept in samba_cfg.
      var ham = HamTablolar(T, "EntityScreens", "EntityScreenItems", "EntityScreenMaps", "Departments", "EntityTypes", "Entities");
      // 409 when no screen was ever stored.
      if (Rows(ham, "EntityScreens").Count == 0) throw new PosError(409, "Saklanmış SambaPOS ekranı yok; önce SambaPOS verisini içe aktarın.");
      // Source entity types and entities are found again among the local rows by their names.
      var turler = T.All("SELECT id,name,entity_name FROM entity_types");
      // Maps source type id to local id by case-insensitive name and entity name; unmatched types
      // are left out, so their entities are ignored at 227 and resolve to 0.
      var typeMap = new Dictionary<long, long>();
      foreach (var r in Rows(ham, "EntityTypes"))
      {
        var x = turler.FirstOrDefault(t => string.Equals(S(t["name"]), S(Field(r, "Name")), StringComparison.OrdinalIgnoreCase) && string.Equals(S(t["entity_name"]), S(Field(r, "EntityName")), StringComparison.OrdinalIgnoreCase));
        if (x != null) typeMap[L(Field(r, "Id"))] = L(x["id"]);
      }
      var varliklar = new Dictionary<long, Dictionary<string, object>>();
      foreach (var e in Rows(ham, "Entities")) if (typeMap.ContainsKey(L(Field(e, "EntityTypeId")))) varliklar[L(Field(e, "Id"))] = e;
      // Resolves a source entity to the local entity with the same type and exact name at each
      // call; it returns 0 when either is missing.
      Func<long, long> varlik = id =>
      {
        Dictionary<string, object> e; if (!varliklar.TryGetValue(id, out e)) return 0;
        var x = T.Get("SELECT id FROM entities WHERE type_id=? AND name=?", typeMap[L(e["EntityTypeId"])], S(Field(e, "Name")));
        return x == null ? 0 : L(x["id"]);
      };
      // Screens are written inside a transaction; the returned values are local screen ids.
      var ekranlar = T.Tx(() => SambaEkranlariniYaz(T, ham, typeMap, varlik, true));
      // Reopening happens after the transaction, one update per written screen.
      foreach (long id in ekranlar.Values) T.Run("UPDATE entity_screens SET kapali=0 WHERE id=?", id);
      // The written screens leave the hidden list; the others stay as they were.
      var yazilan = new HashSet<string>(ekranlar.Values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
      // Example: setting "3, 7,12" with written id 7 becomes "3,12"; blank entries are dropped.
      T.SetSetting("samba_ui_native", string.Join(",", T.Setting("samba_ui_native", "").Split(',').Select(v => v.Trim()).Where(v => v.Length > 0 && !yazilan.Contains(v))));
      return Alfa.J.Obj("ok", true, "ekran", ekranlar.Count);
    }

    // SambaCek'in canlı okuduğu masa türleri, masalar ve DisplayMode=0 ekranları.
    public static Dictionary<string, object> SambaMasalari(TenantDb T, List<object> entityTypes, List<object> entities, List<object> screens, List<object> screenItems)
    {
      // SambaCek reads no screen maps: each screen gets one visible map for every department, which
      // with no Departments list is stored as "" (all departments).
      var tb = new Dictionary<string, object> { { "EntityTypes", entityTypes }, { "Entities", entities }, { "EntityScreens", screens }, { "EntityScreenItems", screenItems },
        { "EntityScreenMaps", screens.Select(x => (object)Alfa.J.Obj("EntityScreenId", Field(Alfa.J.DD(x), "Id"), "DepartmentId", 0, "Visibility", 0)).ToList() } };
      // Source-to-local id maps filled inside the transaction and counted in the result.
      var typeMap = new Dictionary<long, long>(); var entityMap = new Dictionary<long, long>();
      // Types, entities and screens are all written in one transaction; ekran receives the number
      // of screens written.
      int yeni = 0, ekran = T.Tx(() =>
      {
        var turler = T.All("SELECT id,name,entity_name FROM entity_types");
        foreach (var r in Rows(tb, "EntityTypes"))
        {
          var x = turler.FirstOrDefault(t => string.Equals(S(t["name"]), S(r["Name"]), StringComparison.OrdinalIgnoreCase) && string.Equals(S(t["entity_name"]), S(r["EntityName"]), StringComparison.OrdinalIgnoreCase));
          // Unlike the restore path, a type with no case-insensitive match is created, with empty
          // fields and the source SortOrder.
          typeMap[L(r["Id"])] = x != null ? L(x["id"]) : T.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES(?,?,'[]',?)", S(r["Name"]), S(r["EntityName"]), L(Field(r, "SortOrder")));
        }
        foreach (var e in Rows(tb, "Entities"))
        {
          // Entities whose source type is not in the EntityTypes list are skipped.
          long tip; if (!typeMap.TryGetValue(L(e["EntityTypeId"]), out tip)) continue;
          var x = T.Get("SELECT id FROM entities WHERE type_id=? AND name=?", tip, S(e["Name"]));
          // Only inserted entities count as new; for example, 10 entities with 7 found gives
          // "Masa" 10 and "Masa (yeni)" 3.
          if (x == null) yeni++;
          entityMap[L(e["Id"])] = x != null ? L(x["id"]) : T.Insert("INSERT INTO entities(type_id,name,custom,notes,created_at,active) VALUES(?,?,'{}','',?,1)", tip, S(e["Name"]), Schema.Now());
        }
        // The lambda maps a source entity id to its local id, or 0 when unknown.
        return SambaEkranlariniYaz(T, tb, typeMap, id => { long v; return entityMap.TryGetValue(id, out v) ? v : 0; }, false).Count;
      });
      return Alfa.J.Obj("Masa türü", typeMap.Count, "Masa", entityMap.Count, "Masa (yeni)", yeni, "Masa ekranı", ekran);
    }

    /// <summary>
    /// Builds a SambaAktarimi holding the maps and summary by reference and runs AktarimiYap inside
    /// one transaction; the returned sum is the dictionary that object fills. ham defaults to true.
    /// </summary>
    internal static Dictionary<string, object> ImportSamba(Session s, Dictionary<string, object> tb,
        HashSet<string> selected, bool includeCustomers, bool nativeUi, string sourceKey,
        string backupId, bool ham = true)
    {
      TenantDb T = s.T;
      var sum = new Dictionary<string, object>();
      // The caller's name and PIN are read before the transaction.
      var me = T.Get("SELECT name,pin FROM users WHERE id=?", s.UserId);
      // Source-to-local id maps start empty and are handed to the import object by reference.
      var entityTypeMap = new Dictionary<long, long>();
      var entityMap = new Dictionary<long, long>();
      var entityScreenMap = new Dictionary<long, long>();
      var aktarim = new SambaAktarimi { T = T, sum = sum, me = me, entityTypeMap = entityTypeMap, entityMap = entityMap, entityScreenMap = entityScreenMap, tb = tb, selected = selected, includeCustomers = includeCustomers, nativeUi = nativeUi, sourceKey = sourceKey, backupId = backupId, ham = ham };
      T.Tx(() =>
      {
        // A source key that already has a batch is imported again over clean ground: its earlier
        // tickets and work periods are deleted first, inside the same transaction (only when the
        // history is imported again).
        if (!string.IsNullOrEmpty(sourceKey) && TableSelected(selected, "Tickets") && T.Get("SELECT source_key FROM samba_import_batches WHERE source_key=?", sourceKey) != null)
          DeleteImportedHistory(T, sourceKey);
        // The value AktarimiYap returns becomes the Tx result, which is discarded here.
        return aktarim.AktarimiYap();
      });
      return sum;
    }

    static void DeleteImportedHistory(TenantDb T, string sourceKey)
    {
      // Local ticket ids recorded for this key, highest first.
      var tickets = T.All("SELECT target_id FROM samba_imported_tickets WHERE source_key=? ORDER BY target_id DESC", sourceKey)
        .Select(r => L(r["target_id"])).ToList();
      foreach (long id in tickets)
      {
        // Payments, calculations, orders and ticket entities go before the ticket row, so no child
        // row is left pointing at a deleted ticket.
        T.Run("DELETE FROM payments WHERE ticket_id=?", id);
        T.Run("DELETE FROM calculations WHERE ticket_id=?", id);
        T.Run("DELETE FROM orders WHERE ticket_id=?", id);
        T.Run("DELETE FROM ticket_entities WHERE ticket_id=?", id);
        T.Run("DELETE FROM tickets WHERE id=?", id);
      }
      // Work periods recorded for this key are removed by their local ids.
      foreach (var r in T.All("SELECT target_id FROM samba_imported_periods WHERE source_key=?", sourceKey))
        T.Run("DELETE FROM work_periods WHERE id=?", L(r["target_id"]));
      // The tracking rows and the batch row are removed last, so the key no longer matches an
      // earlier batch.
      T.Run("DELETE FROM samba_imported_tickets WHERE source_key=?", sourceKey);
      T.Run("DELETE FROM samba_imported_periods WHERE source_key=?", sourceKey);
      T.Run("DELETE FROM samba_import_batches WHERE source_key=?", sourceKey);
    }

    /// <summary>
    /// Inserts entity_screens rows for each pairing of department and ticket type, deciding the
    /// screen kinds from the ticket type's name and its assigned entity types.
    /// </summary>
    static void CreateNativeScreens(TenantDb T, Dictionary<string, object> tb, Dictionary<long, long> entityTypeMap)
    {
      var types = Rows(tb, "EntityTypes");
      var aTypes = Rows(tb, "EntityTypeAssignments");
      var allTypes = Rows(tb, "TicketTypes");
      var sourceScreens = Rows(tb, "EntityScreens");
      var screenMaps = Rows(tb, "EntityScreenMaps");
      // Departments are walked in SortOrder; departmentIds holds their ids for the selector.
      var departments = Rows(tb, "Departments").OrderBy(r => L(r["SortOrder"])).ToList();
      var departmentIds = new HashSet<long>(departments.Select(r => L(r["Id"])));
      // A ticket type's departments come from its screens' visible maps, else the departments of that
      // ticket type, else all of them (DepartmanSecici).
      var secici = new DepartmanSecici { types = types, sourceScreens = sourceScreens, screenMaps = screenMaps, departments = departments, departmentIds = departmentIds };
      Func<long, HashSet<long>> departmentsOf = secici.DepartmanlariSec;
      // The first mapped customer type and the first mapped courier type (by name); each stays 0
      // when none is found.
      long customerType = 0; long courierType = 0;
      foreach (var r in types)
      {
        if (entityTypeMap.TryGetValue(L(r["Id"]), out long mapped))
        {
          if (IsCustomerType(r) && customerType == 0) customerType = mapped;
          // Matches case-insensitively on "Name EntityName"; for example, a type named "Kuryeler"
          // matches.
          if (Regex.IsMatch(S(r["Name"]) + " " + S(r["EntityName"]), "paketçi|paketci|kurye|courier", RegexOptions.IgnoreCase) && courierType == 0) courierType = mapped;
        }
      }
      foreach (var d in departments)
      {
        long depId = L(d["Id"]); string depName = S(d["Name"]);
        foreach (var t in allTypes.OrderBy(r => L(r["SortOrder"])))
        {
          long tid = L(t["Id"]);
          // A ticket type gets screens only in the departments the selector returns for it.
          if (!departmentsOf(tid).Contains(depId)) continue;
          string tname = S(t["Name"]);
          // isPaket looks for "paket" or "delivery"; isGel matches "gel", at most one character,
          // then "al" ("Gel Al", "Gel-Al", "GelAl") or "pickup".
          bool isPaket = Regex.IsMatch(tname, "paket|delivery", RegexOptions.IgnoreCase);
          bool isGel = Regex.IsMatch(tname, "gel.?al|pickup", RegexOptions.IgnoreCase);
          // Entity types assigned to this ticket type, in assignment SortOrder; assignments whose
          // type cannot be resolved are dropped.
          var assigned = aTypes.Where(new BiletTuruKosulu { ticketTypeId = tid }.TurEslesir)
              .OrderBy(a => L(a["SortOrder"]))
              .Select(secici.VarlikTuru)
              .Where(e => e != null).ToList();
          // Screen order restarts at 0 for each department and ticket type.
          int sortOrder = 0;
          foreach (var r in assigned)
          {
            // Customer, courier and unmapped types get no grid screen; every other type gets an
            // 8-column grid screen.
            if (IsCustomerType(r)
                || Regex.IsMatch(S(r["Name"]) + " " + S(r["EntityName"]), "paketçi|paketci|kurye|courier", RegexOptions.IgnoreCase)
                || !entityTypeMap.TryGetValue(L(r["Id"]), out long mappedType)) continue;
            // The label is "Masalar" for table-like types, else EntityName, else Name; for
            // example, department "Salon" gives "Salon · Masalar".
            string label = Regex.IsMatch(S(r["Name"]) + " " + S(r["EntityName"]), "masa|table", RegexOptions.IgnoreCase) ? "Masalar" : S(r["EntityName"]);
            if (label.Length == 0) label = S(r["Name"]);
            T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                "VALUES(?,?,?,'grid',8,?,?)", depName + " · " + label, mappedType, tid, sortOrder++, depId.ToString(CultureInfo.InvariantCulture));
          }
          // Delivery ticket types get a delivery screen (type is the courier type, possibly 0),
          // customer search and calls at fixed sorts 90 and 91 only when a customer type exists,
          // and a courier account at 92.
          if (isPaket)
          {
            T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                "VALUES(?,?,?,'paket',0,?,?)", "Paket Servis", courierType, tid, sortOrder++, depId.ToString(CultureInfo.InvariantCulture));
            if (customerType > 0)
            {
              T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                  "VALUES('Müşteri Ara',?,?, 'search',0,?,?)", customerType, tid, 90, depId.ToString(CultureInfo.InvariantCulture));
              T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                  "VALUES('Gelen Aramalar',?,?, 'calls',0,?,?)", customerType, tid, 91, depId.ToString(CultureInfo.InvariantCulture));
            }
            T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                "VALUES('Paketçi Hesabı',?,?, 'couriers',0,?,?)", courierType, tid, 92, depId.ToString(CultureInfo.InvariantCulture));
          }
          else if (customerType > 0)
          {
            // A non-pickup ticket type that already got a grid screen from a usable type gets no
            // search screen; otherwise one search screen is added.
            if (!isGel && assigned.Any(e => !IsCustomerType(e) && entityTypeMap.ContainsKey(L(e["Id"]))
                && !Regex.IsMatch(S(e["Name"]) + " " + S(e["EntityName"]), "paketçi|paketci|kurye|courier", RegexOptions.IgnoreCase)))
              continue;
            // Named "Gel Al" for pickup types, else after the ticket type; sortOrder is used
            // without incrementing.
            T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                "VALUES(?,?,?,'search',0,?,?)", isGel ? "Gel Al" : tname, customerType, tid, sortOrder, depId.ToString(CultureInfo.InvariantCulture));
          }
        }
      }
    }
  }
}
