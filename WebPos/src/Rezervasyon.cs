/*
 * Manages optional table reservations kept in their own rezervasyonlar table, and exposes them
 * through one request handler that dispatches on the sub-path after the route prefix. A tenant
 * setting turns the feature on or off, and EkranAyarla creates or hides the matching reservation
 * screen to follow it. While the feature is off, every endpoint except the on/off switch is
 * rejected. Read endpoints (sayac, yaklasan and the dated list) answer any method; kaydet, durum
 * and sil need POST. Each write is audited and published on the hub so connected clients refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos {

/// <summary>
/// Rezervasyon sistemi — opsiyonel ve kendi tablosunda tutulur.
/// Kapalıyken yalnız aç/kapat ucu çalışır; masa ekranı gizlenir, veri kalır.
/// </summary>
public static class Rezervasyon {

    /// <summary>Ayrı tabloda — temel tablolara (tickets, items, payments, arama) hiç yazılmaz.</summary>
    public const string Ddl = @"
CREATE TABLE IF NOT EXISTS rezervasyonlar(id INTEGER PRIMARY KEY, tarih TEXT NOT NULL, saat TEXT NOT NULL, kisi INTEGER DEFAULT 2, musteri TEXT DEFAULT '', telefon TEXT DEFAULT '',
  masa TEXT DEFAULT '', notu TEXT DEFAULT '', on_siparis TEXT DEFAULT '', durum TEXT DEFAULT 'bekliyor', kaynak TEXT DEFAULT '', olusturan TEXT DEFAULT '', created_at TEXT, updated_at TEXT);
CREATE INDEX IF NOT EXISTS ix_rez_tarih ON rezervasyonlar(tarih);
CREATE INDEX IF NOT EXISTS ix_rez_tel ON rezervasyonlar(telefon);";

    /// <summary>
    /// The only statuses the durum endpoint accepts; new rows start as 'bekliyor' through the
    /// column default.
    /// </summary>
    static readonly string[] Durumlar = new[] { "bekliyor", "geldi", "gelmedi", "iptal" };
    /// <summary>
    /// Turns null or DBNull into 0, so an empty column reads as zero instead of throwing.
    /// </summary>
    static long L(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Turns null or DBNull into an empty string, so missing columns serialize as "".
    /// </summary>
    static string S(object o) { return (o == null || o is DBNull) ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

    public static void EnsureSchema(TenantDb t) { t.Db.Exec(Ddl); }

    /// <summary>
    /// The setting defaults to "1", so a tenant that never saved rez_aktif counts as enabled.
    /// </summary>
    public static bool Aktif(TenantDb t) { return t.Setting("rez_aktif", "1") == "1"; }

    /// <summary>Masa ekranı YALNIZCA sistem ilk açıldığında kurulur. Sonraki her açılışta
    /// operatörün verdiği silme kararına bile dokunulmaz.</summary>
    public static void IlkKurulum(TenantDb t) {
        // The rez_ekran flag makes this one-time: once it is "1", a screen the operator deleted is
        // not recreated.
        if (t.Setting("rez_ekran", "") == "1" || !Aktif(t)) return;
        if (t.Get("SELECT id FROM entity_screens WHERE mode='rezervasyon'") == null) EkranAyarla(t);
        // The flag is set only if a screen now exists; when no Masa type or matching department
        // was found, the next startup tries again.
        if (t.Get("SELECT id FROM entity_screens WHERE mode='rezervasyon'") != null) t.SetSetting("rez_ekran", "1");
    }

    static string Bugun() { return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

    /// <summary>Telefondaki rakamlar. Rehberdeki biçimler türlü türlü olabildiği için
    /// (050 5551234 / 505 555 12 34 / +90 505 555 12 34) hepsi aynı numaraya çevrilir.</summary>
    static string Rakam(string tel) {
        // Keeps only the digits. For example, "+90 505 555 12 34" becomes "905055551234", and the
        // 12-digit 90 prefix is then removed to give "5055551234".
        string r = new string((tel ?? "").Where(char.IsDigit).ToArray());
        if (r.StartsWith("90") && r.Length == 12) r = r.Substring(2);
        // An 11-digit number with a leading 0 ("05055551234") loses the 0, so it matches the forms
        // with the country code or with no prefix.
        if (r.Length == 11 && r.StartsWith("0")) r = r.Substring(1);
        return r;
    }

    /// <summary>Masa ekranı rezervasyon ekran türünü sahiplenir. Rezervasyon kapanınca
    /// ekran gizlenir (veri kalır, açınca gelir).</summary>
    public static void EkranAyarla(TenantDb t) {
        // Uses the first entity type whose name starts with "Masa", ordered by sort and then id,
        // as the table type.
        bool on = Aktif(t);
        Dictionary<string, object> tip = t.Get(
            "SELECT id FROM entity_types WHERE name LIKE 'Masa%' ORDER BY sort,id LIMIT 1");
        // Screens are created only when the feature is on, a table type exists, and no reservation
        // screen exists yet, so repeated calls add no duplicates.
        if (on && tip != null && t.Get("SELECT id FROM entity_screens WHERE mode='rezervasyon'") == null) {
            foreach (Dictionary<string, object> d in t.All(
                "SELECT d.id, d.ticket_type_id, IFNULL(tt.entity_types,'') AS et " +
                "FROM departments d JOIN ticket_types tt ON tt.id=d.ticket_type_id")) {
                // entity_types holds a comma-separated list of type ids. The values are trimmed
                // before the ids are compared as strings.
                string[] tipler = S(d["et"]).Split(',');
                if (tipler.Select(x => x.Trim()).Contains(S(tip["id"]))) {
                    // Adds one reservation screen per department whose ticket type includes the
                    // table type, bound to that ticket type and department.
                    t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort," +
                        "departments) VALUES('Rezervasyonlar',0,?,'rezervasyon',0,82,?)",
                        L(d["ticket_type_id"]), S(d["id"]));
                }
            }
        }
        // Runs whether the feature is on or off. Screens are hidden rather than deleted, so they
        // return unchanged when the feature is switched back on.
        t.Run("UPDATE entity_screens SET kapali=? WHERE mode='rezervasyon'", on ? 0 : 1);
        // Tells clients that the entity_screens configuration changed, so they reload their screen
        // list.
        Hub.Publish(t.Code, "config", J.Obj("table", "entity_screens"));
    }

    /// <summary>
    /// Maps a row to the client shape, renaming on_siparis to onSiparis and created_at to olusma.
    /// </summary>
    static object Json(Dictionary<string, object> r) {
        return J.Obj("id", L(r["id"]), "tarih", S(r["tarih"]), "saat", S(r["saat"]),
            "kisi", L(r["kisi"]), "musteri", S(r["musteri"]), "telefon", S(r["telefon"]),
            "masa", S(r["masa"]), "notu", S(r["notu"]), "onSiparis", S(r["on_siparis"]),
            "durum", S(r["durum"]), "kaynak", S(r["kaynak"]), "olusturan", S(r["olusturan"]),
            "olusma", S(r["created_at"]));
    }

    /// <summary>Bugünkü bekleyen rezervasyonların özeti. Rezervasyon kapalıysa yalnız aktif=false döner.</summary>
    public static Dictionary<string, object> Ozet(TenantDb db) {
        if (!Aktif(db)) return J.Obj("aktif", false);
        string bugun = Bugun();
        // Times are compared as zero-padded "HH:mm" strings, so ordinal comparison matches clock
        // order within a day.
        string saat = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        string onBesDakikaSonra = DateTime.Now.AddMinutes(15).ToString("HH:mm", CultureInfo.InvariantCulture);
        var r = db.All("SELECT * FROM rezervasyonlar WHERE tarih=? AND durum='bekliyor' ORDER BY saat", bugun);
        // sira is the first pending booking today at or after the current minute. Rows are ordered
        // by saat, so it is the next one due.
        Dictionary<string, object> sira = r.FirstOrDefault(x => string.CompareOrdinal(S(x["saat"]), saat) >= 0);
        // Near midnight the +15 minutes wraps around (23:50 gives 00:05). onBesDakikaSonra is then not greater
        // than saat, and the "near" list is left empty instead of matching the whole day.
        List<object> yakin = string.CompareOrdinal(onBesDakikaSonra, saat) > 0
            ? r.Where(x => string.CompareOrdinal(S(x["saat"]), saat) >= 0 && string.CompareOrdinal(S(x["saat"]), onBesDakikaSonra) <= 0).Select(Json).ToList()
            : new List<object>();
        // bugun and kisi count every booking still pending today, including those whose time has
        // already passed.
        return J.Obj("aktif", true, "bugun", r.Count, "kisi", r.Sum(x => L(x["kisi"])),
            "sira", sira == null ? null : Json(sira), "yakin", yakin);
    }

    /// <summary>Rezervasyon uçları. Sistem kapalıysa aç/kapat dışındaki tüm uçlar 409 döner.</summary>
    public static Dictionary<string, object> Api(Session s, Req req, string path) {
        TenantDb t = s.T;
        // Drops the first nine characters of path. A path of nine characters or fewer yields "",
        // which selects the dated list view.
        string altYol = path.Length > 8 ? path.Substring(9) : "";

        // Toggling is handled before the enabled check, so the feature can be turned back on while
        // it is off. It requires the manage permission.
        if (altYol == "ayar" && req.Method == "POST") {
            s.Need("manage", "Rezervasyon sistemi aç / kapat");
            bool on = J.IsTrue(req.JsonBody(1000000), "aktif");
            t.SetSetting("rez_aktif", on ? "1" : "0");
            EkranAyarla(t);
            Adisyon.Audit(t, s, "Rezervasyon sistemi", on ? "açıldı" : "kapatıldı");
            return J.Obj("ok", true, "aktif", on);
        }
        // Every endpoint below this point needs the feature enabled.
        if (!Aktif(t)) throw new PosError(409, "Rezervasyon sistemi kapalı (Yönetim → Ayarlar'dan açılır).");

        switch (altYol) {
        case "sayac":
            // Yalnız okur, hiçbir şey yazmaz.
            return Ozet(t);
        case "yaklasan": {
            // Numaraya göre eşleşen yaklaşan (en çok 3) rezervasyon.
            string tel = Rakam(req.Q("telefon"));
            // Fewer than seven normalized digits returns an empty list without querying, which
            // avoids matching on a short fragment.
            if (tel.Length < 7) return J.Obj("rezervasyonlar", new List<object>());
            // The phone match runs in memory over every pending booking from today onward.
            var r = t.All("SELECT * FROM rezervasyonlar WHERE tarih>=? AND durum='bekliyor' ORDER BY tarih,saat", Bugun())
                .Where(x => Rakam(S(x["telefon"])) == tel).Take(3).Select(Json).ToList();
            return J.Obj("rezervasyonlar", r);
        }
        case "": {
            // A missing or unparsable tarih falls back to today instead of raising an error.
            string tarih = req.Q("tarih") ?? Bugun();
            DateTime d;
            if (!DateTime.TryParseExact(tarih, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d)) tarih = Bugun();
            Dictionary<string, object> tipM = t.Get("SELECT id FROM entity_types WHERE name LIKE 'Masa%' ORDER BY sort,id LIMIT 1");
            // Table names for the picker are the active entities of the table type, and a NULL
            // active flag counts as active. When there is no table type, the list is empty.
            List<object> masalar = tipM == null ? new List<object>() : t.All(
                "SELECT name FROM entities WHERE type_id=? AND IFNULL(active,1)=1 ORDER BY name", L(tipM["id"]))
                .Select(x => (object)S(x["name"])).ToList();
            return J.Obj("tarih", tarih,
                "rezervasyonlar", t.All("SELECT * FROM rezervasyonlar WHERE tarih=? ORDER BY saat,id", tarih).Select(Json).ToList(),
                "masalar", masalar, "ozet", Ozet(t), "yonetici", s.Can("manage"));
        }
        }

        // Only POST can reach the write endpoints; any other method for an unknown sub-path gets
        // 404.
        if (req.Method != "POST") throw new PosError(404, "Bulunamadı");
        Dictionary<string, object> b = req.JsonBody(1000000);

        switch (altYol) {
        case "kaydet": {
            long id = (long)J.Num(b, "id");
            // An id of zero or below means a new booking is inserted.
            if (id < 0) id = 0;
            string tarih = J.S(b, "tarih"), saat = J.S(b, "saat");
            DateTime d2;
            if (!DateTime.TryParseExact(tarih, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d2)) throw new PosError(400, "Tarih seçin.");
            // Accepts only 24-hour "HH:mm", from 00:00 to 23:59. The conflict check below relies
            // on this fixed layout.
            if (!Regex.IsMatch(saat, @"^([01]\d|2[0-3]):[0-5]\d$"))
                throw new PosError(400, "Saat seçin (ör. 20:00).");
            string musteri = J.Clip(J.S(b, "musteri").Trim(), 80);
            string telefon = J.Clip(J.S(b, "telefon").Trim(), 30);
            if (musteri.Length == 0 && telefon.Length == 0)
                throw new PosError(400, "Müşteri adı ya da telefonu girin.");
            int kisi = (int)J.Num(b, "kisi");
            // A party size outside 1–500 is replaced with 2 rather than rejected.
            if (kisi < 1 || kisi > 500) kisi = 2;
            // The first nine values are shared by UPDATE and INSERT in this order. The update
            // appends id, and the insert appends kaynak, olusturan and created_at.
            var vals = new List<object>{ tarih, saat, kisi, musteri, telefon,
                J.Clip(J.S(b, "masa").Trim(), 60), J.Clip(J.S(b, "notu").Trim(), 500),
                J.Clip(J.S(b, "onSiparis").Trim(), 1000), Schema.Now() };
            if (id > 0) {
                if (t.Get("SELECT id FROM rezervasyonlar WHERE id=?", id) == null)
                    throw new PosError(404, "Rezervasyon bulunamadı.");
                vals.Add(id);
                t.Run("UPDATE rezervasyonlar SET tarih=?,saat=?,kisi=?,musteri=?,telefon=?,masa=?,notu=?," +
                    "on_siparis=?,updated_at=? WHERE id=?", vals.ToArray());
            } else {
                // Any source other than "arama" is stored as "elle".
                vals.Add(J.S(b, "kaynak") == "arama" ? "arama" : "elle");
                vals.Add(s.UserName); vals.Add(Schema.Now());
                id = t.Insert("INSERT INTO rezervasyonlar(tarih,saat,kisi,musteri,telefon,masa,notu," +
                    "on_siparis,updated_at,kaynak,olusturan,created_at) VALUES(?,?,?,?,?,?,?,?,?,?,?,?)", vals.ToArray());
            }
            string uyari = "";
            string masa = J.S(b, "masa").Trim();
            if (masa.Length > 0) {
                // Converts the time to minutes since midnight, so "20:00" gives 1200.
                int dk = int.Parse(saat.Substring(0, 2)) * 60 + int.Parse(saat.Substring(3, 2));
                Dictionary<string, object> cakisan = t.All(
                    "SELECT saat, musteri FROM rezervasyonlar WHERE tarih=? AND masa=? AND durum='bekliyor' AND id<>?",
                    tarih, masa, id).FirstOrDefault(x => {
                        string cs = S(x["saat"]);
                        int dk2 = int.Parse(cs.Substring(0, 2)) * 60 + int.Parse(cs.Substring(3, 2));
                        // Another pending booking on the same table and date within two hours
                        // counts as a clash. For example, 20:30 (1230) against 20:00 (1200) is a
                        // 30-minute gap, which is below 120.
                        return Math.Abs(dk2 - dk) < 120;
                    });
                // A clash only produces a warning message; the booking has already been saved.
                if (cakisan != null) uyari = masa + " için " + S(cakisan["saat"]) + "'de " + S(cakisan["musteri"]) + " rezervasyonu var.";
            }
            Adisyon.Audit(t, s, "Rezervasyon", tarih + " " + saat + " " + musteri + " (" + kisi + " kişi)");
            Hub.Publish(t.Code, "rez", J.Obj("tur", "kayit", "id", id));
            // Re-reads the row so the response carries the stored values, including defaults and
            // created_at.
            return J.Obj("ok", true, "rezervasyon", Json(t.Get("SELECT * FROM rezervasyonlar WHERE id=?", id)), "uyari", uyari);
        }
        case "durum": {
            long id = (long)J.Num(b, "id");
            string durum = J.S(b, "durum");
            // Any status outside Durumlar is rejected before the row is read.
            if (!Durumlar.Contains(durum)) throw new PosError(400, "Geçersiz durum.");
            Dictionary<string, object> r = t.Get("SELECT * FROM rezervasyonlar WHERE id=?", id);
            if (r == null) throw new PosError(404, "Rezervasyon bulunamadı.");
            t.Run("UPDATE rezervasyonlar SET durum=?, updated_at=? WHERE id=?", durum, Schema.Now(), id);
            Adisyon.Audit(t, s, "Rezervasyon " + durum, S(r["tarih"]) + " " + S(r["saat"]) + " " + S(r["musteri"]));
            Hub.Publish(t.Code, "rez", J.Obj("tur", "durum", "id", id));
            return J.Obj("ok", true, "rezervasyon", Json(t.Get("SELECT * FROM rezervasyonlar WHERE id=?", id)));
        }
        case "sil": {
            // Deleting requires the manage permission, while saving and changing status do not
            // check it here.
            s.Need("manage", "Rezervasyon silme");
            long id = (long)J.Num(b, "id");
            Dictionary<string, object> r = t.Get("SELECT * FROM rezervasyonlar WHERE id=?", id);
            if (r == null) throw new PosError(404, "Rezervasyon bulunamadı.");
            t.Run("DELETE FROM rezervasyonlar WHERE id=?", id);
            // The row was read before the DELETE so the audit entry can still name its date, time
            // and customer.
            Adisyon.Audit(t, s, "Rezervasyon silindi", S(r["tarih"]) + " " + S(r["saat"]) + " " + S(r["musteri"]));
            Hub.Publish(t.Code, "rez", J.Obj("tur", "sil", "id", id));
            return J.Obj("ok", true);
        }
        }
        // Any unknown sub-path reached with POST ends here.
        throw new PosError(404, "Bulunamadı");
    }
}

}
