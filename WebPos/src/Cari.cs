/*
 * Keeps a per-tenant ledger of running accounts, with customer credit sales and manual debts,
 * collections, payments and cancellations, and serves it over a small JSON API. An account is
 * named by a text key: "m" plus a customer entity id, or "h" plus a cari_hesap row id. Customer
 * balances combine on-account ticket payments with cari_hareket rows, while other accounts use
 * only cari_hareket. Api checks that the module is on and the user may see it, then routes to
 * list, statement, save, entry and cancel handlers. Yaz and RefIptal also let other code write and
 * cancel entries tied to a ref string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using Alfa;

namespace WebPos
{
  // ==== Cari hesaplar (veresiye defteri) ====
  public static class Cari
  {
    /// <summary>
    /// cari_hareket.hesap holds the "m…"/"h…" key as text, not a foreign key. Balance is borc minus
    /// alacak. Rows are cancelled by setting iptal=1, not deleted, and every sum below filters on
    /// iptal=0.
    /// </summary>
    public const string Ddl = @"CREATE TABLE IF NOT EXISTS cari_hesap(id INTEGER PRIMARY KEY, tur TEXT DEFAULT 'tedarikci', ad TEXT NOT NULL, telefon TEXT DEFAULT '', vergi TEXT DEFAULT '', adres TEXT DEFAULT '', notlar TEXT DEFAULT '', aktif INTEGER DEFAULT 1, olusturma TEXT);
CREATE TABLE IF NOT EXISTS cari_hareket(id INTEGER PRIMARY KEY, tarih TEXT, wp_id INTEGER DEFAULT 0, hesap TEXT NOT NULL, tur TEXT NOT NULL, borc REAL DEFAULT 0, alacak REAL DEFAULT 0, odeme TEXT DEFAULT '', aciklama TEXT DEFAULT '', belge TEXT DEFAULT '', kullanici TEXT DEFAULT '', iptal INTEGER DEFAULT 0, iptal_eden TEXT DEFAULT '', ref TEXT DEFAULT '');
CREATE INDEX IF NOT EXISTS ix_cari_hareket_hesap ON cari_hareket(hesap);
CREATE INDEX IF NOT EXISTS ix_cari_hareket_wp ON cari_hareket(wp_id);";

    /// <summary>
    /// Array order sets the group order of the account list in Liste. "musteri" is listed but never
    /// stored in cari_hesap, because HesapKaydet rewrites it.
    /// </summary>
    public static readonly string[] Turler = new string[] { "musteri", "tedarikci", "personel", "diger" };
    /// <summary>
    /// Entries whose payment method is not one of these strings are saved with an empty method.
    /// "Nakit" is the cash method that needs an open day.
    /// </summary>
    public static readonly string[] Odemeler = new string[] { "Nakit", "Kredi Kartı", "Havale / EFT", "Diğer" };
    /// <summary>
    /// Maps entry types to display labels. HareketGir indexes it directly, which is safe only after
    /// its type checks have limited tur to known keys.
    /// </summary>
    static readonly Dictionary<string, string> TurAd = new Dictionary<string, string>()
    { { "satis", "Veresiye satış" }, { "tahsilat", "Tahsilat" }, { "odeme", "Ödeme" }, { "borc", "Borç kaydı" }, { "alacak", "Alacak kaydı" }, { "alis", "Alış (stok girişi)" } };

    /// <summary>
    /// Null and DBNull become 0 (or "" in S), so missing SQL aggregates such as an empty SUM read
    /// as zero.
    /// </summary>
    static long L(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
    static double D(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
    static string S(object o) { return (o == null || o is DBNull) ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Rounds half away from zero to two decimals, e.g. 0.125 → 0.13 and -0.125 → -0.13.
    /// </summary>
    static double R2(double d) { return Math.Round(d, 2, MidpointRounding.AwayFromZero); }
    /// <summary>
    /// Always uses a dot decimal with two places, e.g. 1500 → "1500.00", for audit text.
    /// </summary>
    static string F(double d) { return d.ToString("0.00", CultureInfo.InvariantCulture); }

    public static void EnsureSchema(TenantDb t) { t.Db.Exec(Ddl); }
    /// <summary>
    /// Wraps both the setting and the module name in commas so only a whole entry matches, e.g.
    /// "cari" does not match inside ",caribe,".
    /// </summary>
    public static bool ModulAcik(TenantDb db, string m) { return ("," + db.Setting("moduller_acik", "") + ",").IndexOf("," + m + ",", StringComparison.Ordinal) >= 0; }
    public static void ModulAyarla(TenantDb db, string m, bool acik)
    {
      string cur = db.Setting("moduller_acik", "");
      // Drops empty entries and any existing copy of m before re-adding it, so enabling twice
      // leaves one entry and disabling removes every copy.
      var list = cur.Split(',').Where(x => x.Length > 0 && x != m).ToList();
      if (acik) list.Add(m);
      db.SetSetting("moduller_acik", string.Join(",", list));
    }
    static void Acik(TenantDb db) { if (!ModulAcik(db, "cari")) throw new PosError(409, "Cari hesaplar modülü kapalı (Ana Menü → Modüller'den açılır)."); }
    /// <summary>
    /// The open day is the newest work period with no end; 0 means no day is open. Callers treat 0
    /// as "day closed".
    /// </summary>
    static long AcikGun(TenantDb db) { var wp = db.Get("SELECT id FROM work_periods WHERE end_at IS NULL OR end_at='' ORDER BY id DESC LIMIT 1"); return wp == null ? 0 : L(wp["id"]); }

    // erişim: okumak/ödeme/yönetim/gün işlemcisi olan herkes görür
    static bool Gorur(Session s) { return s.Can("manage") || s.Can("pay") || s.Can("reports") || s.Can("workperiod"); }

    /// <summary>
    /// Parses a key such as "h12" into k='h', id=12. NumberStyles.None rejects signs and spaces, so
    /// "h-3", "h 3", "m0" and "x5" all fail.
    /// </summary>
    static bool Coz(string key, out char k, out long id)
    {
      k = ' '; id = 0;
      if (string.IsNullOrEmpty(key) || key.Length < 2) return false;
      k = key[0];
      return (k == 'm' || k == 'h') && long.TryParse(key.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;
    }
    // hesap kartı: tür müşteri ise müşteri kartından, değilse kendi kaydından
    static Dictionary<string, object> HesapBilgi(TenantDb db, string key)
    {
      char k; long id;
      if (!Coz(key, out k, out id)) throw new PosError(400, "Geçersiz hesap.");
      if (k == 'm')
      {
        var e = db.Get("SELECT id,name,custom FROM entities WHERE id=?", id);
        if (e == null) throw new PosError(404, "Müşteri bulunamadı.");
        // Customer extra fields are stored as JSON in entities.custom; an empty value parses as an
        // empty object.
        var ozelAlanlar = J.DD(J.Parse(S(e["custom"]).Length > 0 ? S(e["custom"]) : "{}"));
        string tel = J.S(ozelAlanlar, "Telefon");
        // With no "Telefon" field, the first field whose name contains "Tel" (any case) is used,
        // in the dictionary's enumeration order.
        if (tel.Length == 0) foreach (var kv in ozelAlanlar) if (kv.Key.IndexOf("Tel", StringComparison.OrdinalIgnoreCase) >= 0) { tel = J.S(kv.Value); break; }
        string adr = J.S(ozelAlanlar, "Adres"); if (adr.Length == 0) adr = J.S(ozelAlanlar, "Adres 1");
        // Customer cards have no tax number or notes and are always active; entityId lets the
        // client link to the customer record.
        return J.Obj("key", key, "tur", "musteri", "ad", S(e["name"]), "telefon", tel, "adres", adr, "vergi", "", "notlar", "", "aktif", true, "entityId", id);
      }
      var r = db.Get("SELECT * FROM cari_hesap WHERE id=?", id);
      if (r == null) throw new PosError(404, "Hesap bulunamadı.");
      return J.Obj("key", key, "tur", S(r["tur"]), "ad", S(r["ad"]), "telefon", S(r["telefon"]), "adres", S(r["adres"]), "vergi", S(r["vergi"]), "notlar", S(r["notlar"]), "aktif", L(r["aktif"]) == 1, "id", id);
    }
    // bir müşterinin veresiye satışları (hesaba yazılan adisyon ödemelerinden)
    static List<Dictionary<string, object>> Veresiye(TenantDb db, long entityId)
    {
      // When a customer entity type is configured, only ticket links of that type count, so the
      // same entity linked in another role is ignored.
      long ctype = App.CustomerType(db);
      // A payment counts as a credit sale when its payment type posts to an account
      // (account_entity=1). The amount is owed by the entity linked to the ticket.
      return db.All(@"SELECT p.id, p.amount, p.date, p.user, p.name, t.id AS tid, t.number FROM payments p
        JOIN payment_types pt ON pt.id=p.payment_type_id
        JOIN ticket_entities te ON te.ticket_id=p.ticket_id
        JOIN tickets t ON t.id=p.ticket_id
        WHERE pt.account_entity=1 AND te.entity_id=?" + (ctype > 0 ? " AND te.type_id=" + ctype : "") + " ORDER BY p.id", entityId);
    }

    // ==== yol yönlendirme ====
    public static Dictionary<string, object> Api(Session s, Req req, string path)
    {
      TenantDb db = s.T;
      // Drops the first ten characters of the path, so anything ten characters or shorter goes to
      // the list route.
      string sub = path.Length > 9 ? path.Substring(10) : "";
      bool post = req.Method == "POST";
      // Module check comes before the permission check, so a closed module gives 409 even to users
      // without access.
      Acik(db);
      if (!Gorur(s)) throw new PosError(403, "\"" + s.UserName + "\" için yetki yok: cari hesaplar");
      switch (sub)
      {
        // List and statement answer any method; the POST-only cases break out to the 404 below
        // when called otherwise.
        case "": return Liste(s, req.Q("tur") ?? "", req.Q("q") ?? "", req.Q("hepsi") == "1");
        case "ekstre": return Ekstre(db, req.Q("hesap") ?? "", req.Q("from") ?? "", req.Q("to") ?? "");
        case "hesap": if (post) return HesapKaydet(s, req.JsonBody()); break;
        case "hareket": if (post) return HareketGir(s, req.JsonBody()); break;
        case "iptal": if (post) return Iptal(s, req.JsonBody()); break;
        case "musteri-ara":
          {
            // müşteri arama: en az 2 harf gerekli, en çok 30 kayıt döner
            long ct = App.CustomerType(db); string q = (req.Q("q") ?? "").Trim();
            if (ct == 0 || q.Length < 2) return J.Obj("liste", new List<object>());
            var ml = db.All("SELECT id,name,custom FROM entities WHERE type_id=? AND (name LIKE ? OR custom LIKE ?) ORDER BY name LIMIT 30",
              ct, "%" + q + "%", "%" + q + "%");
            return J.Obj("liste", ml.Select(e => (object)J.Obj("key", "m" + L(e["id"]), "ad", S(e["name"]))).ToList());
          }
      }
      throw new PosError(404, "Bulunamadı.");
    }

    public static Dictionary<string, object> Liste(Session s, string tur, string q, bool hepsi)
    {
      TenantDb db = s.T;
      q = (q ?? "").Trim();
      // Per-key running totals of debt and credit, filled from both ledger sources before any
      // account rows exist.
      var bak = new Dictionary<string, double[]>(); // key → [borç, alacak]
      Action<string, double, double> add = delegate(string k, double b, double a)
      {
        double[] cur; if (!bak.TryGetValue(k, out cur)) bak[k] = cur = new double[2];
        cur[0] += b; cur[1] += a;
      };
      var last = new Dictionary<string, string>();
      // One grouped query gives each key's active totals and its latest entry time.
      foreach (var t in db.All("SELECT hesap, SUM(borc) AS b, SUM(alacak) AS a, MAX(tarih) AS t FROM cari_hareket WHERE iptal=0 GROUP BY hesap"))
      {
        add(S(t["hesap"]), D(t["b"]), D(t["a"]));
        last[S(t["hesap"])] = S(t["t"]);
      }
      // müşteri bakiyeleri: veresiye ödemelerinin müşteri başına SQL toplamı
      long ctype = App.CustomerType(db);
      foreach (var t in db.All(@"SELECT te.entity_id AS eid, SUM(p.amount) AS a, MAX(p.date) AS t FROM payments p
        JOIN payment_types pt ON pt.id=p.payment_type_id
        JOIN ticket_entities te ON te.ticket_id=p.ticket_id
        WHERE pt.account_entity=1" + (ctype > 0 ? " AND te.type_id=" + ctype : "") + " GROUP BY te.entity_id"))
      {
        string k = "m" + L(t["eid"]);
        add(k, D(t["a"]), 0);
        // Keeps the later of the ledger time and the payment time as "last activity", compared as
        // ordinal text.
        string l; if (!last.TryGetValue(k, out l) || string.CompareOrdinal(S(t["t"]), l) > 0) last[k] = S(t["t"]);
      }
      var hesapListesi = new List<Dictionary<string, object>>();
      // Only customers that have a balance are loaded by id here. Keys come from "m" + a number,
      // so each Substring(1) parses back to a long.
      var musteriIdleri = bak.Keys.Where(k => k[0] == 'm').Select(k => k.Substring(1)).ToList();
      var mus = new List<Dictionary<string, object>>();
      if (musteriIdleri.Count > 0) mus = db.All("SELECT id,name,custom FROM entities WHERE id IN (" + string.Join(",", musteriIdleri.Select(x => long.Parse(x, CultureInfo.InvariantCulture))) + ")");
      // arama metnine uyan, bakiyesi olmayan müşteriler de listelenir (en çok 30)
      if (q.Length >= 2 && ctype > 0)
      {
        var ara = db.All("SELECT id,name,custom FROM entities WHERE type_id=? AND (name LIKE ? OR custom LIKE ?) ORDER BY name LIMIT 30",
          ctype, "%" + q + "%", "%" + q + "%");
        foreach (var e in ara)
          if (!mus.Any(x => L(x["id"]) == L(e["id"]))) mus.Add(e);
      }
      foreach (var e in mus)
      {
        var ozelAlanlar = J.DD(J.Parse(S(e["custom"]).Length > 0 ? S(e["custom"]) : "{}"));
        string tel = J.S(ozelAlanlar, "Telefon");
        // Customer rows get only the exact "Telefon" field, not the "Tel" fallback used by
        // HesapBilgi.
        hesapListesi.Add(J.Obj("key", "m" + L(e["id"]), "tur", "musteri", "ad", S(e["name"]), "telefon", tel, "aktif", true));
      }
      foreach (var r in db.All("SELECT * FROM cari_hesap ORDER BY ad"))
        hesapListesi.Add(J.Obj("key", "h" + L(r["id"]), "tur", S(r["tur"]), "ad", S(r["ad"]), "telefon", S(r["telefon"]), "aktif", L(r["aktif"]) == 1));
      foreach (var x in hesapListesi)
      {
        // Accounts with no entries get zero totals, and "son" is left empty.
        double[] bk; bak.TryGetValue(J.S(x, "key"), out bk); if (bk == null) bk = new double[2];
        string l; last.TryGetValue(J.S(x, "key"), out l);
        x["borc"] = R2(bk[0]); x["alacak"] = R2(bk[1]); x["bakiye"] = R2(bk[0] - bk[1]); x["son"] = l ?? "";
      }
      // arama Türkçe küçük harfe çevrilmiş adlar üzerinde yapılır
      string ql = J.LowerTr(q);
      // A customer with no balance can only be here as a search hit, so it passes the text test
      // even when the match was in its custom fields. Zero-balance inactive accounts are shown
      // only when hepsi is set.
      var secilenler = hesapListesi.Where(x => (tur.Length == 0 || J.S(x, "tur") == tur)
          && (q.Length < 2 || J.LowerTr(J.S(x, "ad")).Contains(ql) || J.S(x, "telefon").Contains(q) || (J.S(x, "tur") == "musteri" && !bak.ContainsKey(J.S(x, "key"))))
          && (hepsi || J.IsTrue(x, "aktif") || D(x["bakiye"]) != 0))
        .OrderBy(x => Array.IndexOf(Turler, J.S(x, "tur"))).ThenBy(x => J.S(x, "ad"), StringComparer.Create(new CultureInfo("tr-TR"), true)).ToList();
      // Positive balances are owed to us and negative ones are owed by us, e.g. balances 100, -40
      // and 25 give alacagimiz 125 and borcumuz 40.
      double al = secilenler.Where(x => D(x["bakiye"]) > 0).Sum(x => D(x["bakiye"]));
      double bo = secilenler.Where(x => D(x["bakiye"]) < 0).Sum(x => -D(x["bakiye"]));
      return J.Obj("hesaplar", secilenler.Cast<object>().ToList(), "alacagimiz", R2(al), "borcumuz", R2(bo),
        "odemeler", Odemeler.Cast<object>().ToList(), "gunAcik", AcikGun(db) > 0,
        "yetki", J.Obj("tahsilat", s.Can("pay") || s.Can("manage"), "odeme", s.Can("manage") || s.Can("workperiod"), "yonet", s.Can("manage")));
    }

    // seçilen tarihler arasındaki hareketler + devir (önceki bakiye) → her satırda anlık bakiye
    public static Dictionary<string, object> Ekstre(TenantDb db, string key, string from, string to)
    {
      // Resolves the account first, so a bad or unknown key fails with 400/404 before any rows are
      // read.
      var hesap = HesapBilgi(db, key);
      var sat = new List<Dictionary<string, object>>();
      // The result is ignored because HesapBilgi has already validated the same key.
      char k; long id; Coz(key, out k, out id);
      // Credit sales become debt rows with id 0 and iptal false, so they can't be cancelled from
      // here and always count toward the balance.
      if (k == 'm') foreach (var r in Veresiye(db, id))
          sat.Add(J.Obj("tarih", S(r["date"]), "tur", "satis", "turAd", TurAd["satis"], "aciklama", "Adisyon #" + L(r["number"]) + " · " + S(r["name"]),
            "borc", R2(D(r["amount"])), "alacak", 0.0, "odeme", "", "kullanici", S(r["user"]), "ticketId", L(r["tid"]), "id", 0L, "iptal", false, "belge", ""));
      foreach (var r in db.All("SELECT * FROM cari_hareket WHERE hesap=? ORDER BY id", key))
      {
        string tur = S(r["tur"]); string ta;
        if (!TurAd.TryGetValue(tur, out ta)) ta = tur;
        sat.Add(J.Obj("tarih", S(r["tarih"]), "tur", tur, "turAd", ta, "aciklama", S(r["aciklama"]),
          "borc", R2(D(r["borc"])), "alacak", R2(D(r["alacak"])), "odeme", S(r["odeme"]), "kullanici", S(r["kullanici"]),
          "ticketId", 0L, "id", L(r["id"]), "iptal", L(r["iptal"]) == 1, "iptalEden", S(r["iptal_eden"]), "belge", S(r["belge"])));
      }
      // OrderBy is stable, so on equal timestamps sales stay ahead of ledger rows and each source
      // keeps its id order. Ordinal text order matches time order only while stored dates start
      // with a fixed-width year-month-day form.
      sat = sat.OrderBy(x => J.S(x, "tarih"), StringComparer.Ordinal).ToList();
      // Malformed or missing bounds are ignored rather than rejected, and are echoed back as empty
      // strings.
      bool fromOk = Regex.IsMatch(from ?? "", @"^\d{4}-\d{2}-\d{2}$");
      bool toOk = Regex.IsMatch(to ?? "", @"^\d{4}-\d{2}-\d{2}$");
      // bitiş tarihi dahil: bir sonraki günden önceki kayıtlar alınır
      string toExc = !toOk ? "" : DateTime.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1).ToString("yyyy-MM-dd");
      double yuruyenBakiye = 0, devir = 0, bor = 0, al = 0;
      var gosterilen = new List<object>();
      foreach (var r in sat)
      {
        bool iptalli = J.IsTrue(r, "iptal"); string h = J.S(r, "tarih");
        // Rows after the end date are neither shown nor counted, so the closing balance is the
        // carried-over balance plus the shown debts minus the shown credits.
        if (toOk && string.CompareOrdinal(h, toExc) >= 0) continue;
        // Cancelled rows stay in the list but never move the running balance, so their "bakiye"
        // shows the balance as it stood.
        if (!iptalli) yuruyenBakiye = R2(yuruyenBakiye + D(r["borc"]) - D(r["alacak"]));
        // Rows before the start date are hidden but still counted. The devir is the running
        // balance after the last active hidden row.
        if (fromOk && string.CompareOrdinal(h, from) < 0) { if (!iptalli) devir = yuruyenBakiye; continue; }
        if (!iptalli) { bor += D(r["borc"]); al += D(r["alacak"]); }
        r["bakiye"] = yuruyenBakiye;
        gosterilen.Add(r);
      }
      return J.Obj("hesap", hesap, "satirlar", gosterilen, "devir", R2(devir), "toplamBorc", R2(bor), "toplamAlacak", R2(al), "bakiye", yuruyenBakiye,
        "from", fromOk ? from : "", "to", toOk ? to : "");
    }

    public static Dictionary<string, object> HesapKaydet(Session s, Dictionary<string, object> b)
    {
      TenantDb db = s.T;
      // hesap ekleme / düzenleme yalnızca yönetici
      s.Need("manage", "cari hesap ekleme / düzenleme");
      // A missing or zero id inserts a new account; a positive id must match an existing row.
      long id = (long)J.NumOr(J.Get(b, "id"), 0);
      string ad = J.Clip(J.S(b, "ad"), 120).Trim();
      if (ad.Length == 0) throw new PosError(400, "Hesap adı gerekli.");
      // Customers can't be created here because they live in entities; "musteri" and unknown types
      // fall back to "tedarikci".
      string tur = J.S(b, "tur"); if (tur == "musteri" || Array.IndexOf(Turler, tur) < 0) tur = "tedarikci";
      // Fields are cut to length before trimming, and "aktif" counts as true unless it is
      // explicitly false.
      object[] v = { tur, ad, J.Clip(J.S(b, "telefon"), 40).Trim(), J.Clip(J.S(b, "vergi"), 60).Trim(), J.Clip(J.S(b, "adres"), 300).Trim(), J.Clip(J.S(b, "notlar"), 500).Trim(), J.NotFalse(b, "aktif") ? 1 : 0 };
      if (id > 0)
      {
        if (db.Get("SELECT id FROM cari_hesap WHERE id=?", id) == null) throw new PosError(404, "Hesap bulunamadı.");
        db.Run("UPDATE cari_hesap SET tur=?, ad=?, telefon=?, vergi=?, adres=?, notlar=?, aktif=? WHERE id=?", v[0], v[1], v[2], v[3], v[4], v[5], v[6], id);
      }
      else id = db.Insert("INSERT INTO cari_hesap(tur,ad,telefon,vergi,adres,notlar,aktif,olusturma) VALUES(?,?,?,?,?,?,?,?)", v[0], v[1], v[2], v[3], v[4], v[5], v[6], Schema.Now());
      Adisyon.Audit(db, s, "Cari hesap", ad + " (" + tur + ")");
      // Announces a change to the "cari" table so connected clients of this tenant can refresh.
      Hub.Publish(db.Code, "config", J.Obj("table", "cari"));
      return J.Obj("ok", true, "id", id, "key", "h" + id);
    }

    public static Dictionary<string, object> HareketGir(Session s, Dictionary<string, object> b)
    {
      TenantDb db = s.T;
      string key = J.S(b, "hesap"); string tur = J.S(b, "tur");
      // Checking the account first rejects entries for keys that don't resolve.
      var hesap = HesapBilgi(db, key);
      // Rounds before the checks, so 0.004 becomes 0 and is refused as no amount.
      double tutar = R2(J.Num(b, "tutar"));
      if (!J.Finite(tutar) || tutar <= 0) throw new PosError(400, "Tutar girin.");
      if (tutar > 100000000) throw new PosError(400, "Tutar çok büyük.");
      string odeme = J.S(b, "odeme");
      if (Array.IndexOf(Odemeler, odeme) < 0) odeme = "";
      if (tur == "tahsilat")
      {
        if (!s.Can("pay") && !s.Can("manage")) throw new PosError(403, "\"" + s.UserName + "\" için yetki yok: tahsilat");
        if (odeme.Length == 0) odeme = "Nakit";
      }
      else if (tur == "odeme")
      {
        if (!s.Can("manage") && !s.Can("workperiod")) throw new PosError(403, "\"" + s.UserName + "\" için yetki yok: cari ödeme");
        if (odeme.Length == 0) odeme = "Nakit";
      }
      else if (tur == "borc" || tur == "alacak")
      {
        // elle borç / alacak kaydı yalnızca yönetici
        s.Need("manage", "elle borç / alacak kaydı"); odeme = "";
      }
      else throw new PosError(400, "Geçersiz işlem.");
      long wp = AcikGun(db);
      // nakit hareket açık güne yazılır: gün açık değilse kabul edilmez
      if (odeme == "Nakit" && wp == 0) throw new PosError(400, "Gün başı yapılmamış: nakit " + (tur == "tahsilat" ? "tahsilat kasaya" : "ödeme kasadan") + " açık güne yazılır.");
      // Payments and manual debts raise the balance, and collections and manual credits lower it,
      // e.g. a 150 collection is stored as alacak 150.
      double bo = (tur == "odeme" || tur == "borc") ? tutar : 0, al = (tur == "tahsilat" || tur == "alacak") ? tutar : 0;
      // Passes the open day found above, even 0, so Yaz does not look it up again.
      long id = Yaz(db, s, key, tur, bo, al, odeme, J.Clip(J.S(b, "aciklama"), 200).Trim(), J.Clip(J.S(b, "belge"), 60).Trim(), "", wp);
      Adisyon.Audit(db, s, "Cari " + TurAd[tur], J.S(hesap, "ad") + " " + F(tutar) + (odeme.Length > 0 ? " (" + odeme + ")" : ""));
      return J.Obj("ok", true, "id", id);
    }

    // hareket kaydı; gün verilmezse açık gün kullanılır
    public static long Yaz(TenantDb db, Session s, string key, string tur, double borc, double alacak, string odeme, string aciklama, string belge, string refr, long wp = -1)
    {
      // -1 means "use the open day"; an explicit 0 stores the entry with no day.
      if (wp < 0) wp = AcikGun(db);
      long id = db.Insert("INSERT INTO cari_hareket(tarih,wp_id,hesap,tur,borc,alacak,odeme,aciklama,belge,kullanici,ref) VALUES(?,?,?,?,?,?,?,?,?,?,?)",
        Schema.Now(), wp, key, tur, R2(borc), R2(alacak), odeme, aciklama, belge, s.UserName, refr ?? "");
      Hub.Publish(db.Code, "config", J.Obj("table", "cari"));
      return id;
    }

    /// <summary>
    /// Turns lookup errors (bad key, missing row) into false; other exceptions still propagate.
    /// </summary>
    public static bool HesapVar(TenantDb db, string key) { try { HesapBilgi(db, key); return true; } catch (PosError) { return false; } }

    public static Dictionary<string, object> Iptal(Session s, Dictionary<string, object> b)
    {
      TenantDb db = s.T;
      long id = (long)J.NumOr(J.Get(b, "id"), 0);
      var h = db.Get("SELECT * FROM cari_hareket WHERE id=?", id);
      if (h == null) throw new PosError(404, "Hareket bulunamadı.");
      // Cancelling an already cancelled row succeeds without changes, so repeated requests are
      // harmless.
      if (L(h["iptal"]) == 1) return J.Obj("ok", true);
      long wp = AcikGun(db);
      // iptal: yönetici her zaman; giren kişi gün kapanmadan yalnızca KENDİ hareketini iptal eder
      bool kendi = (S(h["kullanici"]) == s.UserName && wp > 0 && L(h["wp_id"]) == wp);
      if (!s.Can("manage") && !kendi) throw new PosError(403, "Hareketi yalnızca yönetici ya da giren kişi (gün kapanmadan) iptal eder.");
      // Checked after the permission test, so an unauthorised user gets 403 even for stock-linked
      // rows.
      if (S(h["ref"]).StartsWith("stok:", StringComparison.Ordinal)) throw new PosError(400, "Bu kayıt bir stok girişine bağlı: Stok → Hareketler'den girişi iptal edin.");
      db.Run("UPDATE cari_hareket SET iptal=1, iptal_eden=? WHERE id=?", s.UserName, id);
      Adisyon.Audit(db, s, "Cari hareket iptal", S(h["hesap"]) + " " + F(D(h["borc"]) + D(h["alacak"])));
      Hub.Publish(db.Code, "config", J.Obj("table", "cari"));
      return J.Obj("ok", true);
    }

    public static void RefIptal(TenantDb db, Session s, string refr)
    {
      // Cancels every active row with that ref in one statement; running it again changes nothing.
      db.Run("UPDATE cari_hareket SET iptal=1, iptal_eden=? WHERE ref=? AND iptal=0", s.UserName, refr);
    }

    /// <summary>Gün özeti: günün cari tahsilat|ödeme hareketleri (nakit toplamı ayrı: kasa).</summary>
    public static Dictionary<string, object> GunOzeti(TenantDb db, long wp)
    {
      // Only collections and payments are summarised, grouped per payment method, for the given
      // day's entries.
      var sat = db.All("SELECT tur, odeme, SUM(borc) AS b, SUM(alacak) AS a, COUNT(*) AS n FROM cari_hareket WHERE wp_id=? AND iptal=0 AND (tur='tahsilat' OR tur='odeme') GROUP BY tur, odeme", wp);
      var cariSat = new List<object>(); double th = 0, od = 0;
      foreach (var t in sat)
      {
        string tur = S(t["tur"]), odeme = S(t["odeme"]);
        // Collections are read from the credit column and payments from the debit column, since
        // HareketGir fills only that side.
        double tutar = tur == "tahsilat" ? D(t["a"]) : D(t["b"]);
        if (odeme == "Nakit") { if (tur == "tahsilat") th += tutar; else od += tutar; }
        // Payments get a negative amount, so a 50 collection and a 20 payment show as +50 and -20
        // in the same list.
        cariSat.Add(J.Obj("name", (tur == "tahsilat" ? "Cari tahsilat" : "Cari ödeme") + " · " + odeme, "n", L(t["n"]), "amount", R2(tur == "tahsilat" ? tutar : -tutar)));
      }
      return J.Obj("satirlar", cariSat, "tahsilatNakit", R2(th), "odemeNakit", R2(od));
    }

    // (Ana menü karosu: özet)
    public static Dictionary<string, object> Ozet(TenantDb db)
    {
      // A closed module reports inactive without querying the database.
      if (!ModulAcik(db, "cari")) return J.Obj("aktif", false);
      try
      {
        var t = db.Get("SELECT COUNT(*) AS n FROM cari_hesap WHERE aktif=1");
        return J.Obj("aktif", true, "hesap", L(t["n"]));
      }
      catch (Exception) { return J.Obj("aktif", true); }
    }
  }
}
