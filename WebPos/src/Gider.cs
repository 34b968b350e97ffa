/*
 * Records, lists, cancels and summarises expenses that are stored per work period in a tenant
 * database's giderler table. EnsureSchema creates the table. Ekle inserts a row tied to the newest
 * open work period, and Iptal marks a row cancelled instead of deleting it. Liste and GunOzeti
 * read rows back and sum only non-cancelled amounts. Ekle and Iptal each write an audit entry and
 * publish a "config" event naming the table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace WebPos {

    // ---- Giderler modülü ----
    public static class Gider {
        /// <summary>
        /// A null or DBNull column yields zero (or an empty string in S), so a missing value counts
        /// as nothing; all conversions use the invariant culture.
        /// </summary>
        static long L(object o) { return (o != null && o != DBNull.Value) ? Convert.ToInt64(o, CultureInfo.InvariantCulture) : 0; }
        static double D(object o) { return (o != null && o != DBNull.Value) ? Convert.ToDouble(o, CultureInfo.InvariantCulture) : 0; }
        static string S(object o) { return (o != null && o != DBNull.Value) ? Convert.ToString(o, CultureInfo.InvariantCulture) : ""; }
        /// <summary>
        /// Rounds half away from zero, so 0.125 becomes 0.13 and -0.125 becomes -0.13.
        /// </summary>
        static double R2(double d) { return Math.Round(d, 2, MidpointRounding.AwayFromZero); }

        public static void EnsureSchema(TenantDb t) {
            // The index on wp_id serves the per-period queries in Liste, Iptal and GunOzeti.
            t.Db.Exec("CREATE TABLE IF NOT EXISTS giderler(" +
                "id INTEGER PRIMARY KEY, date TEXT, wp_id INTEGER, amount REAL, category TEXT DEFAULT '', " +
                "description TEXT DEFAULT '', payment TEXT DEFAULT 'Nakit', user TEXT DEFAULT '', cancelled INTEGER DEFAULT 0, cancelled_by TEXT DEFAULT '');\n" +
                "CREATE INDEX IF NOT EXISTS ix_giderler_wp ON giderler(wp_id);");
        }

        // Varsayılan gider kategorileri
        public static readonly string[] VarsayilanKategoriler = new string[] { "Muhtelif", "Market / Malzeme", "Sebze / Meyve", "Et / Tavuk", "Ekmek", "Paketçi / Yakıt", "Personel", "Fatura", "Kira", "Temizlik", "Tamir / Bakım" };

        public static List<string> Kategoriler(TenantDb db) {
            // The setting holds one category per line, and blank lines are dropped, so "Kira\n\n
            // Fatura " gives Kira and Fatura; an empty result falls back to the defaults.
            var liste = db.Setting("gider_kategorileri", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            return liste.Count > 0 ? liste : new List<string>(VarsayilanKategoriler);
        }

        /// <summary>
        /// Any one of these three permissions allows entering expenses.
        /// </summary>
        static bool Yetkili(Session s) { return s.Can("pay") || s.Can("workperiod") || s.Can("manage"); }

        // Günün giderleri (varsayılan açık gün)
        public static Dictionary<string, object> Liste(Session s, long wp) {
            TenantDb db = s.T;
            // The reports permission alone allows viewing but not entering.
            if (!Yetkili(s) && !s.Can("reports")) throw new PosError(403, "\"" + s.UserName + "\" için yetki yok: giderler");
            // A wp of 0 selects the newest open period, meaning end_at is null or empty; if none
            // is open, wp stays 0.
            if (wp == 0) { var wpr = db.Get("SELECT id FROM work_periods WHERE end_at IS NULL OR end_at='' ORDER BY id DESC LIMIT 1"); if (wpr != null) wp = L(wpr["id"]); }
            List<Dictionary<string, object>> tum;
            // With no period, rows from the last 24 hours are returned, compared as text against
            // the date column.
            if (wp > 0) tum = db.All("SELECT * FROM giderler WHERE wp_id=? ORDER BY id DESC", wp);
            else tum = db.All("SELECT * FROM giderler WHERE date>=? ORDER BY id DESC", DateTime.Now.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ss"));
            // Cancelled rows stay in the list but are left out of both totals.
            var aktif = tum.Where(r => L(r["cancelled"]) == 0).ToList();
            // iptalYetki reflects only manage, although Iptal also lets the entering user cancel
            // within the open period.
            return Alfa.J.Obj("wpId", wp,
                "giderler", tum.Select(r => (object)Alfa.J.Obj("id", L(r["id"]), "date", S(r["date"]), "amount", R2(D(r["amount"])), "category", S(r["category"]), "description", S(r["description"]), "payment", S(r["payment"]), "user", S(r["user"]), "cancelled", L(r["cancelled"]) == 1, "cancelledBy", S(r["cancelled_by"]))).ToList(),
                "toplam", R2(aktif.Sum(r => D(r["amount"]))),
                "nakit", R2(aktif.Where(r => S(r["payment"]) == "Nakit").Sum(r => D(r["amount"]))),
                "kategoriler", Kategoriler(db).Cast<object>().ToList(),
                "yetki", Yetkili(s), "iptalYetki", s.Can("manage"));
        }

        // Gider ekle  {amount, category, payment, description}
        public static Dictionary<string, object> Ekle(Session s, Dictionary<string, object> b) {
            TenantDb db = s.T;
            if (!Yetkili(s)) throw new PosError(403, "\"" + s.UserName + "\" için yetki yok: gider girme");
            double tutar = R2(Alfa.J.Num(b, "amount"));
            // The check runs after rounding, so 0.004 becomes 0 and is rejected.
            if (!Alfa.J.Finite(tutar) || tutar <= 0) throw new PosError(400, "Tutar girin.");
            if (tutar > 10000000) throw new PosError(400, "Tutar çok büyük.");
            var wp = db.Get("SELECT id FROM work_periods WHERE end_at IS NULL OR end_at='' ORDER BY id DESC LIMIT 1");
            // Every expense must belong to an open work period.
            if (wp == null) throw new PosError(400, "Gün başı yapılmamış; gider açık güne yazılır.");
            string kat = Alfa.J.Clip(Alfa.J.S(b, "category"), 60).Trim(); if (kat.Length == 0) kat = "Muhtelif";
            // Only the two named alternatives are kept; any other or missing payment value is
            // stored as Nakit.
            string pay = Alfa.J.S(b, "payment") == "Kredi Kartı" ? "Kredi Kartı" : (Alfa.J.S(b, "payment") == "Diğer" ? "Diğer" : "Nakit");
            long id = db.Insert("INSERT INTO giderler(date,wp_id,amount,category,description,payment,user) VALUES(?,?,?,?,?,?,?)",
                Schema.Now(), L(wp["id"]), tutar, kat, Alfa.J.Clip(Alfa.J.S(b, "description"), 200).Trim(), pay, s.UserName);
            // The audit text reads like "Kira 150.00 (Nakit)".
            Adisyon.Audit(db, s, "Gider", kat + " " + tutar.ToString("0.00", CultureInfo.InvariantCulture) + " (" + pay + ")");
            Hub.Publish(db.Code, "config", Alfa.J.Obj("table", "giderler"));
            return Alfa.J.Obj("ok", true, "id", id);
        }

        // Gider iptal  {id}
        public static Dictionary<string, object> Iptal(Session s, Dictionary<string, object> b) {
            TenantDb db = s.T;
            long id = L(Alfa.J.Get(b, "id"));
            var g = db.Get("SELECT * FROM giderler WHERE id=?", id);
            if (g == null) throw new PosError(404, "Gider bulunamadı.");
            if (L(g["cancelled"]) == 1) throw new PosError(409, "Gider zaten iptal edilmiş.");
            var acikGun = db.Get("SELECT id FROM work_periods WHERE end_at IS NULL OR end_at='' ORDER BY id DESC LIMIT 1");
            // Ownership holds only when the caller entered the row and its period is still the
            // newest open one.
            bool kendi = S(g["user"]) == s.UserName && acikGun != null && L(acikGun["id"]) == L(g["wp_id"]);
            if (!s.Can("manage") && !kendi) throw new PosError(403, "Gideri yalnızca yönetici ya da giren kişi (gün kapanmadan) iptal eder.");
            // The row is kept and flagged, so it still appears in Liste with the canceller's name.
            db.Run("UPDATE giderler SET cancelled=1, cancelled_by=? WHERE id=?", s.UserName, id);
            Adisyon.Audit(db, s, "Gider iptal", S(g["category"]) + " " + D(g["amount"]).ToString("0.00", CultureInfo.InvariantCulture));
            Hub.Publish(db.Code, "config", Alfa.J.Obj("table", "giderler"));
            return Alfa.J.Obj("ok", true);
        }

        // Gün özeti için: o günün giderleri
        public static Dictionary<string, object> GunOzeti(TenantDb db, long wp) {
            // Only non-cancelled rows of the given period are summed here.
            var rows = db.All("SELECT category, payment, amount FROM giderler WHERE wp_id=? AND cancelled=0", wp);
            // Each category gets its count and rounded sum; rows of 100 and 50.5 under Kira give n
            // 2, amount 150.5.
            var kat = rows.GroupBy(r => S(r["category"])).Select(g => (object)Alfa.J.Obj("name", g.Key, "n", g.Count(), "amount", R2(g.Sum(r => D(r["amount"]))))).ToList();
            // giderNakit counts only rows whose payment is exactly Nakit.
            return Alfa.J.Obj("giderler", kat, "giderToplam", R2(rows.Sum(r => D(r["amount"]))), "giderNakit", R2(rows.Where(r => S(r["payment"]) == "Nakit").Sum(r => D(r["amount"]))));
        }
    }
}
