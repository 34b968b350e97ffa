/*
 * Turns orders from delivery marketplaces into delivery tickets. Each instance holds one
 * platform's code, name and group code, plus two delegates: one fetches new orders in a common
 * dictionary shape and the other accepts an order on the platform. Cek runs under a lock, records
 * each order in pazar_siparisleri by code and platform id, converts unconverted orders through
 * Adisyonla and then accepts them. Baslat starts one background thread that calls Cek for each
 * enabled tenant at that tenant's interval, and Api serves status, settings, the order list and
 * manual fetches, all using tenant settings prefixed with the code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Alfa;

namespace WebPos {

/// <summary>
/// Pazaryeri siparişleri (Trendyol, Online): her işletme açtıysa kendi ayarlarıyla platformdan yeni
/// siparişleri çeker, her birini müşterisi ve adresiyle Paket Servis adisyonu yapar, mutfağa gönderir
/// ve platformda kabul eder. Siparişler kendi tablosunda izlenir (kaynak + platform numarası tekil).
/// </summary>
public class Pazaryeri {
    /// <summary>
    /// durum starts as 'yeni', becomes 'aktarildi' once a ticket is written, then 'onaylandi' after
    /// platform acceptance, or 'hata' with the message; ticket_id stays 0 until a ticket exists.
    /// The index serves per-day queries for one source.
    /// </summary>
    public const string Ddl = @"
CREATE TABLE IF NOT EXISTS pazar_siparisleri(id INTEGER PRIMARY KEY, kaynak TEXT NOT NULL, dis_id TEXT NOT NULL, numara TEXT DEFAULT '', platform TEXT DEFAULT '',
  musteri TEXT DEFAULT '', telefon TEXT DEFAULT '', adres TEXT DEFAULT '', notu TEXT DEFAULT '', odeme TEXT DEFAULT '', odendi INTEGER DEFAULT 0, toplam REAL DEFAULT 0,
  satirlar TEXT DEFAULT '[]', durum TEXT DEFAULT 'yeni', hata TEXT DEFAULT '', ticket_id INTEGER DEFAULT 0, created_at TEXT, UNIQUE(kaynak, dis_id));
CREATE INDEX IF NOT EXISTS ix_pazar_tarih ON pazar_siparisleri(kaynak, created_at);";

    /// <summary>kod: ayar öneki ve ekran modu; Grup: satırların grup kodu (mutfak yazıcısı yönlendirmesi).</summary>
    public readonly string Kod, Ad, Grup, VarsayilanUrl;
    /// <summary>
    /// Each field is stored as the code, an underscore and the field name. Fields also listed in
    /// _gizli are not overwritten by blank input.
    /// </summary>
    readonly string[] _alanlar, _gizli;
    readonly Func<TenantDb, List<Dictionary<string, object>>> _cek;
    readonly Action<TenantDb, string> _onayla;
    /// <summary>
    /// One lock per instance serializes Cek across every tenant that uses this platform and also
    /// guards the creation of _th.
    /// </summary>
    readonly object _cekimKilidi = new object();
    Thread _th;

    /// <param name="alanlar">işletme ayarları (kod_ öneksiz); gizliler durumda yalnız var/yok gösterilir</param>
    /// <param name="cek">platformdaki yeni siparişler, ortak biçimde: id, no, platform, musteri, telefon, adres, not, odendi, odeme, toplam, satirlar[{ad,adet,fiyat,not}]</param>
    public Pazaryeri(string kod, string ad, string grup, string url, string[] alanlar, string[] gizli, Func<TenantDb, List<Dictionary<string, object>>> cek, Action<TenantDb, string> onayla) {
        Kod = kod; Ad = ad; Grup = grup; VarsayilanUrl = url; _alanlar = alanlar; _gizli = gizli; _cek = cek; _onayla = onayla;
    }

    static long L(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
    static double D(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
    static string S(object o) { return (o == null || o is DBNull) ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

    public void EnsureSchema(TenantDb t) { t.Db.Exec(Ddl); }
    public bool Aktif(TenantDb t) { return t.Setting(Kod + "_aktif", "0") == "1"; }
    public string Ayar(TenantDb t, string k) { return t.Setting(Kod + "_" + k, ""); }
    /// <summary>
    /// A blank api_url falls back to the default, and trailing slashes are trimmed so that paths
    /// can be appended.
    /// </summary>
    public string Url(TenantDb t) { var u = Ayar(t, "api_url").Trim(); return (u.Length > 0 ? u : VarsayilanUrl).TrimEnd('/'); }
    /// <summary>
    /// Today's local date as yyyy-MM-dd, which is compared as text against created_at.
    /// </summary>
    static string Bugun() { return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

    // ---------------- platform isteği ----------------
    /// <summary>JSON istek; 2xx dışı yanıt platformun hata metniyle istisna olur.</summary>
    public static Dictionary<string, object> Istek(string method, string url, object govde, string yetki, string ajan) {
        var rq = (HttpWebRequest)WebRequest.Create(url);
        rq.Method = method; rq.Timeout = 20000; rq.ReadWriteTimeout = 20000; rq.Accept = "application/json";
        rq.UserAgent = ajan ?? "MimeroPOS-Gelismis/2.9.4";
        // The Authorization value is sent exactly as given, so the caller supplies its scheme.
        if (!string.IsNullOrEmpty(yetki)) rq.Headers["Authorization"] = yetki;
        if (govde != null) {
            var b = Encoding.UTF8.GetBytes(J.Str(govde));
            rq.ContentType = "application/json"; rq.ContentLength = b.Length;
            using (var s = rq.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        HttpWebResponse r;
        // A non-2xx status raises WebException. When the exception carries a response, that
        // response is read like a normal one so the platform's error text can be reported; a
        // network failure without a response is rethrown.
        try { r = (HttpWebResponse)rq.GetResponse(); }
        catch (WebException e) { r = e.Response as HttpWebResponse; if (r == null) throw; }
        using (r) using (var sr = new StreamReader(r.GetResponseStream() ?? Stream.Null, Encoding.UTF8)) {
            string metin = sr.ReadToEnd(); int kod = (int)r.StatusCode;
            // A body that is not JSON leaves j null, so a 2xx response then returns an empty
            // dictionary.
            Dictionary<string, object> j = null; try { j = J.D(J.Parse(metin)); } catch { }
            // The message takes the body's error field first, then its message field, for example
            // "HTTP 401 invalid token".
            if (kod < 200 || kod > 299) throw new Exception("HTTP " + kod + (J.S(j, "error").Length > 0 ? " " + J.S(j, "error") : J.S(j, "message").Length > 0 ? " " + J.S(j, "message") : ""));
            return j ?? new Dictionary<string, object>();
        }
    }

    // ---------------- çekme ----------------
    /// <summary>Yeni siparişleri çeker ve adisyona çevirir. Aynı işletmede çekimler sırayla çalışır.</summary>
    public Dictionary<string, object> Cek(TenantDb db) {
        lock (_cekimKilidi) {
            // The attempt time is saved before fetching, so a failed fetch also counts toward the
            // background interval.
            db.SetSetting(Kod + "_son", Schema.Now());
            List<Dictionary<string, object>> gelen;
            // A successful fetch clears the stored error. A failure stores the error with a local
            // timestamp, logs it and rethrows it, wrapping any exception other than PosError as
            // 502.
            try { gelen = _cek(db); db.SetSetting(Kod + "_hata", ""); }
            catch (Exception e) {
                db.SetSetting(Kod + "_hata", DateTime.Now.ToString("dd.MM.yyyy HH:mm") + " · " + e.Message);
                Log.Write("[" + Kod + "] siparişler alınamadı: " + e.Message);
                if (e is PosError) throw;
                throw new PosError(502, Ad + " siparişleri alınamadı: " + e.Message);
            }
            int yeni = 0; var hatalar = new List<object>();
            foreach (var o in gelen) {
                string dis = J.S(o, "id"); if (dis.Length == 0) continue;
                var r = db.Get("SELECT id,durum,ticket_id FROM pazar_siparisleri WHERE kaynak=? AND dis_id=?", Kod, dis);
                // An existing row is reused as it is. A new row stores the order's fields and its
                // lines as JSON with durum 'yeni', so the UNIQUE pair never gets a second insert
                // here.
                long id = r != null ? L(r["id"]) : db.Insert("INSERT INTO pazar_siparisleri(kaynak,dis_id,numara,platform,musteri,telefon,adres,notu,odeme,odendi,toplam,satirlar,durum,created_at) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,'yeni',?)",
                    Kod, dis, J.S(o, "no"), J.S(o, "platform"), J.S(o, "musteri"), J.S(o, "telefon"), J.S(o, "adres"), J.S(o, "not"), J.S(o, "odeme"), J.IsTrue(o, "odendi") ? 1 : 0,
                    J.Num(o, "toplam"), J.Str(J.LL(J.Get(o, "satirlar"))), Schema.Now());
                // Adisyonu açılmış ama platformda kabulü kalmış sipariş yalnız yeniden kabul edilir.
                if (r == null || L(r["ticket_id"]) == 0) {
                    // A row with ticket_id 0, including one that failed before, is converted again
                    // on every fetch, and only successful conversions count toward yeni.
                    try { Adisyonla(db, o, id); yeni++; }
                    catch (Exception e) {
                        // A failed conversion marks the row 'hata' with the message clipped to 300
                        // characters and skips acceptance.
                        db.Run("UPDATE pazar_siparisleri SET durum='hata', hata=? WHERE id=?", J.Clip(e.Message, 300), id);
                        Log.Write("[" + Kod + "] sipariş " + dis + " adisyona çevrilemedi: " + e.Message);
                        hatalar.Add(J.Obj("id", dis, "error", e.Message)); continue;
                    }
                }
                // Acceptance is tried for every returned order that has a ticket, including orders
                // already accepted. A failure is only logged, and the row stays 'aktarildi'.
                try { _onayla(db, dis); db.Run("UPDATE pazar_siparisleri SET durum='onaylandi' WHERE id=?", id); }
                catch (Exception e) { Log.Write("[" + Kod + "] sipariş " + dis + " platformda kabul edilemedi: " + e.Message); }
            }
            if (yeni > 0) Hub.Publish(db.Code, Kod + "Siparis", J.Obj("yeni", yeni));
            return J.Obj("ok", true, "gelen", gelen.Count, "yeni", yeni, "hatalar", hatalar);
        }
    }

    /// <summary>Siparişi Paket Servis adisyonu yapar: müşteri, adres/ödeme etiketleri, grup kodlu satırlar,
    /// online ödendiyse platformun ödeme tipi; kayıtla aynı işlemde sipariş satırına adisyon yazılır, sonra mutfağa gider.</summary>
    void Adisyonla(TenantDb db, Dictionary<string, object> o, long id) {
        // A missing or unparsable setting leaves depId 0, and the fallback below runs when no
        // department has that id.
        long depId; long.TryParse(db.Setting("yerlesik_dep_paket", ""), out depId);
        // Yerleşik Paket Servis bölümü; yoksa (aktarım yapılmamış kurulum) türü müşteri alıp masa almayan ilk bölüm.
        long ct = App.CustomerType(db);
        var masa = db.Get("SELECT id FROM entity_types WHERE name LIKE 'Masa%' ORDER BY sort,id LIMIT 1");
        var dep = db.Get("SELECT id,ticket_type_id FROM departments WHERE id=?", depId)
            ?? db.All("SELECT d.id, d.ticket_type_id, IFNULL(tt.entity_types,'') AS et FROM departments d JOIN ticket_types tt ON tt.id=d.ticket_type_id ORDER BY d.sort, d.id")
                .FirstOrDefault(x => { var et = S(x["et"]).Split(',').Select(v => v.Trim()).ToList(); return ct > 0 && et.Contains(ct.ToString(CultureInfo.InvariantCulture)) && (masa == null || !et.Contains(S(masa["id"]))); });
        if (dep == null) throw new PosError(409, "Paket Servis bölümü bulunamadı.");
        var satirlar = J.LL(J.Get(o, "satirlar")).Select(J.DD).ToList();
        if (satirlar.Count == 0) throw new PosError(400, "Siparişte ürün yok.");
        var s = new Session { T = db, UserId = 0, UserName = Ad, Token = "" };
        var t = new Ticket { TypeId = L(dep["ticket_type_id"]), DepartmentId = L(dep["id"]), CreatedBy = Ad, Note = J.S(o, "not") };
        // Lines are locked, share OrderNumber 1 and carry the platform's group code. A missing
        // quantity becomes 1, a non-finite price becomes 0, and names are clipped to 120
        // characters.
        foreach (var l in satirlar)
            t.Orders.Add(new TOrder { Name = J.Clip(J.S(l, "ad"), 120), Qty = J.NumOr(J.Get(l, "adet"), 1), Price = J.Finite(J.Num(l, "fiyat")) ? J.Num(l, "fiyat") : 0, GroupCode = Grup, Note = J.S(l, "not"), Locked = true, OrderNumber = 1 });
        string musteri = J.S(o, "musteri").Trim(), tel = J.S(o, "telefon").Trim(), adres = J.S(o, "adres").Trim();
        if (musteri.Length == 0) musteri = Ad + " Müşterisi";
        if (ct > 0) {
            // Müşteri adıyla (numara geldiyse numarasıyla da) eşleşir; yoksa açılır.
            var ozel = J.Obj("Telefon", tel, "Adres", adres);
            // An existing customer must match the exact name and, when a phone came, have custom
            // JSON that contains that phone; otherwise a new active customer is inserted. The
            // ticket entity always carries this order's phone and address.
            var m = db.All("SELECT id,custom FROM entities WHERE type_id=? AND name=?", ct, musteri).FirstOrDefault(x => tel.Length == 0 || S(x["custom"]).Contains(tel));
            long eid = m != null ? L(m["id"]) : db.Insert("INSERT INTO entities(type_id,name,custom,created_at,active) VALUES(?,?,?,?,1)", ct, musteri, J.Str(ozel), Schema.Now());
            t.Entities.Add(new TEnt { TypeId = ct, EntityId = eid, Name = musteri, Custom = J.Str(ozel) });
        }
        if (adres.Length > 0) t.Tags.Add(new StateV { S = "Adres", V = adres });
        string platform = J.S(o, "platform").Length > 0 ? J.S(o, "platform") : Ad;
        // The group-code tag shows the platform and its order number, such as "<platform> #1234".
        t.Tags.Add(new StateV { S = Grup, V = platform + (J.S(o, "no").Length > 0 ? " #" + J.S(o, "no") : "") });
        // Totals are recalculated first because t.Sum is used for the online payment below.
        Adisyon.Recalc(t);
        if (J.IsTrue(o, "odendi")) {
            string ad = platform + " Online";
            var pt = db.Get("SELECT id FROM payment_types WHERE name=?", ad);
            // The "<platform> Online" payment type is created on first use as inactive with sort
            // 20. The payment covers the whole Sum, and the Ödeme tag names that type.
            long ptId = pt != null ? L(pt["id"]) : db.Insert("INSERT INTO payment_types(name,color,sort,active) VALUES(?,?,?,0)", ad, "#f27a1a", 20);
            t.Payments.Add(new TPay { TypeId = ptId, Name = ad, Amount = t.Sum, Tendered = t.Sum });
            t.Tags.Add(new StateV { S = "Ödeme", V = ad });
        } else if (J.S(o, "odeme").Length > 0) t.Tags.Add(new StateV { S = "Ödeme", V = J.S(o, "odeme") });
        Adisyon.Store(db, s, t, () => db.Run("UPDATE pazar_siparisleri SET ticket_id=?, durum='aktarildi', hata='' WHERE id=?", t.Id, id));
        // A kitchen print failure is only logged; the ticket and the order row stay saved.
        try { Yazici.Kitchen(db, t, t.Orders, Ad); } catch (Exception e) { Log.Write("[" + Kod + "] mutfak fişi: " + e.Message); }
        Hub.Publish(db.Code, "tickets", J.Obj("by", Ad, "ticket", t.Id));
    }

    // ---------------- arka plan ----------------
    /// <summary>Tek iş parçacığı: açık işletmelerden bu platformu açanları kendi aralığıyla (en az 10 sn, varsayılan 60) çeker.</summary>
    public void Baslat() {
        // Because the thread is created under the lock, a repeat call returns without starting a
        // second loop.
        lock (_cekimKilidi) { if (_th != null) return; _th = new Thread(Dongu) { IsBackground = true, Name = Kod }; }
        _th.Start();
    }
    void Dongu() {
        while (true) {
            // The loop wakes every 5 seconds, so a fetch runs at the first wake-up after the
            // interval has passed.
            Thread.Sleep(5000);
            try {
                foreach (var k in Tenants.List().Where(x => L(x["active"]) == 1)) {
                    try {
                        var T = Tenants.Open(S(k["code"]));
                        if (!Aktif(T)) continue;
                        // A missing or non-positive interval means 60 seconds, and anything below
                        // 10 is raised to 10: "5" gives 10 and "90" gives 90. A last time that
                        // cannot be parsed lets the fetch run at once.
                        int sn; if (!int.TryParse(Ayar(T, "aralik"), out sn) || sn <= 0) sn = 60;
                        DateTime son;
                        if (DateTime.TryParse(Ayar(T, "son"), CultureInfo.InvariantCulture, DateTimeStyles.None, out son) && (DateTime.Now - son).TotalSeconds < Math.Max(10, sn)) continue;
                        // Failures are logged per tenant, and the outer catch keeps the thread
                        // alive when listing tenants fails.
                        Cek(T);
                    } catch (Exception e) { Log.Write("[" + Kod + "] otomatik çekim: " + e.Message); }
                }
            } catch { }
        }
    }

    // ---------------- özet / ekran ----------------
    public Dictionary<string, object> Ozet(TenantDb db) {
        if (!Aktif(db)) return J.Obj("aktif", false);
        // Today's rows are found by comparing the created_at text with today's date. SUM over no
        // rows is NULL and reads as 0.
        var g = db.Get("SELECT COUNT(*) AS n, SUM(toplam) AS tutar, SUM(CASE WHEN durum='hata' THEN 1 ELSE 0 END) AS hatali FROM pazar_siparisleri WHERE kaynak=? AND created_at>=?", Kod, Bugun());
        return J.Obj("aktif", true, "bugun", L(g["n"]), "tutar", Math.Round(D(g["tutar"]), 2), "hatali", L(g["hatali"]),
            "son", Ayar(db, "son"), "hata", Ayar(db, "hata"));
    }

    /// <summary>Paket Servis türüne kendi ekranını bir kez kurar (Rezervasyon.IlkKurulum gibi); silinirse geri getirilmez.</summary>
    public void EkranKur(TenantDb t) {
        if (Ayar(t, "ekran") == "1") return;
        // Without the yerlesik_tt_paket setting nothing is created and the flag stays unset.
        long tt; if (!long.TryParse(t.Setting("yerlesik_tt_paket", ""), out tt)) return;
        // The screen uses the code as its mode, a sort value chosen by code and the default
        // delivery department. It starts closed when the platform is off.
        if (t.Get("SELECT id FROM entity_screens WHERE mode=?", Kod) == null)
            t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments,kapali) VALUES(?,0,?,?,0,?,?,?)",
                Ad + " Siparişleri", tt, Kod, Kod == "trendyol" ? 93 : 94, t.Setting("yerlesik_dep_paket", ""), Aktif(t) ? 0 : 1);
        // The flag is set only once a screen with this mode exists, so a failed insert is tried
        // again next time.
        if (t.Get("SELECT id FROM entity_screens WHERE mode=?", Kod) != null) t.SetSetting(Kod + "_ekran", "1");
    }

    // ---------------- uçlar ----------------
    Dictionary<string, object> Durum(TenantDb t) {
        var d = J.Obj("aktif", Aktif(t), "url", Url(t), "varsayilanUrl", VarsayilanUrl, "aralik", Ayar(t, "aralik").Length > 0 ? Ayar(t, "aralik") : "60",
            "son", Ayar(t, "son"), "hata", Ayar(t, "hata"), "ozet", Ozet(t));
        foreach (var a in _alanlar) d[a] = _gizli.Contains(a) ? (object)(Ayar(t, a).Length > 0) : Ayar(t, a);
        return d;
    }

    /// <summary>/api/kod: durum; /ayar (manage): ayarlar; /siparisler?gun=: sipariş listesi; /cek: şimdi çek.</summary>
    public object Api(Session s, Req req, string path) {
        TenantDb t = s.T;
        // The sub-path follows "/api/", the code and a slash, which is the code length plus 6
        // characters: "/api/<code>/cek" gives "cek" and "/api/<code>" gives "".
        string altYol = path.Length > Kod.Length + 6 ? path.Substring(Kod.Length + 6) : "";
        bool post = req.Method == "POST";
        if (altYol == "") return Durum(t);
        if (altYol == "ayar" && post) {
            s.Need("manage", Ad + " ayarları");
            var b = req.JsonBody(1000000);
            if (J.Has(b, "aktif")) t.SetSetting(Kod + "_aktif", J.IsTrue(b, "aktif") ? "1" : "0");
            if (J.Has(b, "url")) t.SetSetting(Kod + "_api_url", J.Clip(J.S(b, "url").Trim(), 300));
            // A blank, invalid or non-positive interval is stored empty, which the loop reads as
            // 60; any other value is raised to at least 10.
            if (J.Has(b, "aralik")) { int sn; t.SetSetting(Kod + "_aralik", int.TryParse(J.S(b, "aralik"), out sn) && sn > 0 ? Math.Max(10, sn).ToString(CultureInfo.InvariantCulture) : ""); }
            // Gizli alan boş gelirse saklanan değer kalır.
            foreach (var f in _alanlar) if (J.Has(b, f) && (J.S(b, f).Trim().Length > 0 || !_gizli.Contains(f))) t.SetSetting(Kod + "_" + f, J.Clip(J.S(b, f).Trim(), 200));
            // Screens of this mode are opened or closed to follow the enabled setting.
            t.Run("UPDATE entity_screens SET kapali=? WHERE mode=?", Aktif(t) ? 0 : 1, Kod);
            Adisyon.Audit(t, s, Ad + " siparişleri", Aktif(t) ? "açıldı / ayar değişti" : "kapatıldı");
            Hub.Publish(t.Code, "config", J.Obj("table", "settings"));
            return Durum(t);
        }
        if (altYol == "siparisler") {
            string gun = req.Q("gun") ?? Bugun();
            // The range runs from gun up to gun + "~". "~" sorts after the digits, spaces and
            // colons of a timestamp, so every created_at that starts with that day matches. At
            // most the newest 500 rows are returned.
            return J.Obj("siparisler", t.All("SELECT * FROM pazar_siparisleri WHERE kaynak=? AND created_at>=? AND created_at<? ORDER BY id DESC LIMIT 500", Kod, gun, gun + "~")
                .Select(r => (object)J.Obj("id", L(r["id"]), "disId", S(r["dis_id"]), "numara", S(r["numara"]), "platform", S(r["platform"]), "musteri", S(r["musteri"]),
                    "telefon", S(r["telefon"]), "adres", S(r["adres"]), "not", S(r["notu"]), "odeme", S(r["odeme"]), "odendi", L(r["odendi"]) == 1,
                    "toplam", D(r["toplam"]), "satirlar", J.Parse(S(r["satirlar"])), "durum", S(r["durum"]), "hata", S(r["hata"]), "ticketId", L(r["ticket_id"]), "tarih", S(r["created_at"]))).ToList());
        }
        if (altYol == "cek" && post) {
            // A manual fetch is refused with 409 while the platform is disabled. Unknown
            // sub-paths, and ayar or cek without POST, end in the 404 below.
            if (!Aktif(t)) throw new PosError(409, Ad + " siparişleri kapalı (ayarlardan açılır).");
            return Cek(t);
        }
        throw new PosError(404, "Bulunamadı.");
    }
}
}
