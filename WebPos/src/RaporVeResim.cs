/*
 * Builds the end-of-day report for one work period and stores, versions and serves product images.
 * WorkPeriod runs a series of aggregate queries over tickets, orders, payments and calculations,
 * using only the given period id. It adds the expense summary and the account movement summary,
 * then returns one dictionary that includes an expected cash figure. Resim stores each image as
 * base64 text keyed by menu item id, with updated_at as its version. Save and Kaydet write images,
 * Url builds versioned links from updated_at, and Serve returns the stored bytes for those links.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WebPos
{
    // ---------- Raporlar ----------
    public static class Raporlar
    {
        /// <summary>
        /// Rounds halves away from zero, so 0.125 becomes 0.13 instead of the banker's 0.12.
        /// </summary>
        static double R2(double d) { return Math.Round(d, 2, MidpointRounding.AwayFromZero); }
        static long L(object o) { return o == null ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static double D(object o) { return o == null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        static List<object> Rows(IEnumerable<Dictionary<string, object>> r) { return r.Cast<object>().ToList(); }

        public static Dictionary<string, object> WorkPeriod(TenantDb db, long id)
        {
            var wp = db.Get("SELECT * FROM work_periods WHERE id=?", id);
            if (wp == null) return Alfa.J.Obj("error", "Gün bulunamadı.");
            // A ticket counts as cancelled when its states text contains "Cancelled" anywhere. The
            // totals here take closed, non-cancelled tickets only, and IFNULL keeps SUM numeric
            // when there are no rows.
            var kapananlar = db.Get("SELECT COUNT(*) AS n, IFNULL(SUM(total),0) AS total, IFNULL(SUM(plain_sum),0) AS plain FROM tickets t WHERE t.wp_id=? AND t.is_closed=1 AND t.states NOT LIKE '%Cancelled%'", id);
            // Open tickets are reported by what is still unpaid (remaining), not by their total.
            var acikAdisyonlar = db.Get("SELECT COUNT(*) AS n, IFNULL(SUM(remaining),0) AS amount FROM tickets t WHERE t.wp_id=? AND t.is_closed=0", id);
            var iptalEdilenler = db.Get("SELECT COUNT(*) AS n FROM tickets t WHERE t.wp_id=? AND t.states LIKE '%Cancelled%'", id);
            var payments = db.All("SELECT name, COUNT(*) AS n, ROUND(SUM(amount),2) AS amount FROM payments WHERE wp_id=? GROUP BY name ORDER BY amount DESC", id);
            var calcs = db.All("SELECT c.name, COUNT(*) AS n, ROUND(SUM(c.calc_amount),2) AS amount FROM calculations c JOIN tickets t ON t.id=c.ticket_id WHERE t.wp_id=? AND t.is_closed=1 AND t.states NOT LIKE '%Cancelled%' GROUP BY c.name", id);
            // Unlike the ticket totals, this query does not filter on is_closed, so open tickets'
            // orders are included. Orders whose states contain the quoted "Void" token are
            // dropped, and orders with calculate_price other than 1 count toward quantity but add
            // 0 to amount.
            var products = db.All("SELECT o.name, o.portion, ROUND(SUM(o.qty),3) AS qty, ROUND(SUM(CASE WHEN o.calculate_price=1 THEN o.qty*o.price ELSE 0 END),2) AS amount FROM orders o JOIN tickets t ON t.id=o.ticket_id WHERE t.wp_id=? AND t.states NOT LIKE '%Cancelled%' AND o.states NOT LIKE '%\"Void\"%' GROUP BY o.name, o.portion ORDER BY amount DESC", id);
            var groups = db.All("SELECT o.group_code AS name, ROUND(SUM(o.qty),3) AS qty, ROUND(SUM(CASE WHEN o.calculate_price=1 THEN o.qty*o.price ELSE 0 END),2) AS amount FROM orders o JOIN tickets t ON t.id=o.ticket_id WHERE t.wp_id=? AND t.states NOT LIKE '%Cancelled%' AND o.states NOT LIKE '%\"Void\"%' GROUP BY o.group_code ORDER BY amount DESC", id);
            var users = db.All("SELECT o.user AS name, COUNT(DISTINCT o.ticket_id) AS tickets, ROUND(SUM(CASE WHEN o.calculate_price=1 THEN o.qty*o.price ELSE 0 END),2) AS amount FROM orders o JOIN tickets t ON t.id=o.ticket_id WHERE t.wp_id=? AND t.states NOT LIKE '%Cancelled%' GROUP BY o.user ORDER BY amount DESC", id);
            // Gift and void amounts use qty*price without the calculate_price test, so they show
            // the value given away or voided.
            var gifts = db.All("SELECT o.name, ROUND(SUM(o.qty),3) AS qty, ROUND(SUM(o.qty*o.price),2) AS amount FROM orders o JOIN tickets t ON t.id=o.ticket_id WHERE t.wp_id=? AND t.states NOT LIKE '%Cancelled%' AND o.states LIKE '%\"Gift\"%' GROUP BY o.name ORDER BY amount DESC", id);
            var voids = db.All("SELECT o.name, ROUND(SUM(o.qty),3) AS qty, ROUND(SUM(o.qty*o.price),2) AS amount FROM orders o JOIN tickets t ON t.id=o.ticket_id WHERE t.wp_id=? AND t.states NOT LIKE '%Cancelled%' AND o.states LIKE '%\"Void\"%' GROUP BY o.name ORDER BY amount DESC", id);
            var ttypes = db.All("SELECT IFNULL(tt.name,'') AS name, COUNT(*) AS n, ROUND(SUM(t.total),2) AS amount FROM tickets t LEFT JOIN ticket_types tt ON tt.id=t.ticket_type_id WHERE t.wp_id=? AND t.is_closed=1 AND t.states NOT LIKE '%Cancelled%' GROUP BY tt.name", id);
            var exp = Gider.GunOzeti(db, id);
            // A payment type counts as cash if it is flagged is_cash or its name starts with
            // "Nakit". Payments are then matched to these types by name.
            var nakitTip = db.All("SELECT name FROM payment_types WHERE is_cash=1 OR name LIKE 'Nakit%'").Select(r => S(r["name"])).ToList();
            // For example, with payments Nakit 100 and Kart 50, cashIn is 100.
            double cashIn = R2(payments.Where(p => nakitTip.Contains(S(p["name"]))).Sum(p => D(p["amount"])));
            var cari = Cari.GunOzeti(db, id);
            // cashExpected = cashIn − cash expenses + cash account collections − cash account
            // payments. For example, 100 − 20 + 30 − 10 = 100.
            return Alfa.J.Obj("workPeriod", wp,
                "ticketCount", L(kapananlar["n"]), "total", R2(D(kapananlar["total"])), "plainSum", R2(D(kapananlar["plain"])),
                "openCount", L(acikAdisyonlar["n"]), "openAmount", R2(D(acikAdisyonlar["amount"])), "cancelledCount", L(iptalEdilenler["n"]),
                "payments", Rows(payments), "calculations", Rows(calcs), "products", Rows(products),
                "groups", Rows(groups), "users", Rows(users), "gifts", Rows(gifts), "voids", Rows(voids), "ticketTypes", Rows(ttypes),
                "giftTotal", R2(gifts.Sum(x => D(x["amount"]))), "voidTotal", R2(voids.Sum(x => D(x["amount"]))),
                "expenses", exp["giderler"], "expenseTotal", exp["giderToplam"], "expenseCash", exp["giderNakit"],
                "cashIn", cashIn, "cashExpected", R2(cashIn - D(exp["giderNakit"]) + D(cari["tahsilatNakit"]) - D(cari["odemeNakit"])),
                "cari", cari["satirlar"], "cariTahsilatNakit", cari["tahsilatNakit"], "cariOdemeNakit", cari["odemeNakit"]);
        }
    }

    // ---------- Ürün resimleri ----------
    // Resim base64 metni olarak tabloda tutulur; en fazla 1,5 MB.
    public static class Resim
    {
        public const string Ddl = "CREATE TABLE IF NOT EXISTS menu_images(menu_item_id INTEGER PRIMARY KEY, mime TEXT NOT NULL, data TEXT NOT NULL, updated_at TEXT);";
        /// <summary>
        /// Applies to the decoded bytes, not to the base64 text.
        /// </summary>
        const int MaxBytes = 1500000;
        /// <summary>
        /// Unlike the Raporlar helpers, these treat DBNull like null, because updated_at and tenant
        /// columns may be NULL.
        /// </summary>
        static long L(object o) { return o == null || o is DBNull ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        public static void EnsureSchema(TenantDb t) { t.Db.Exec(Ddl); }

        public static Dictionary<long, string> Versions(TenantDb db)
        {
            var map = new Dictionary<long, string>();
            // Later rows for the same id overwrite earlier ones, so the map holds one version per
            // item.
            try { foreach (var r in db.All("SELECT menu_item_id, updated_at FROM menu_images")) map[L(r["menu_item_id"])] = S(r["updated_at"]); }
            catch { } // Tablo kurulum öncesi.
            return map;
        }
        // updated_at tarih-saat metni olduğu gibi URL'ye konmaz; yalnızca rakamlar kalır
        public static string Url(TenantDb db, long id, string ver)
        {
            // Keeps only digits so the version is URL-safe. For example, "ab1-2 3" becomes "123",
            // and a null or digit-free value gives no ?v= part.
            var v = new string((ver ?? "").Where(char.IsDigit).ToArray());
            // The tenant code is escaped here and unescaped again in Serve.
            return "/resim/" + Uri.EscapeDataString(db.Code) + "/" + id.ToString(CultureInfo.InvariantCulture) + (v.Length > 0 ? "?v=" + v : "");
        }

        // Tür, gelen baytlara göre belirlenir (dosya adı/uzantı yok)
        static string Sniff(byte[] b)
        {
            // Each check tests the leading signature bytes and requires a minimum length. Anything
            // unmatched returns null, which Kaydet rejects.
            if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
            if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
            if (b.Length > 6 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38) return "image/gif"; // GIF87a/GIF89a
            if (b.Length > 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
            return null;
        }

        public static Dictionary<string, object> Save(Session s, Dictionary<string, object> b)
        {
            // Needs the manage permission. The item must exist before Kaydet runs, so this path
            // never writes the logo row for id 0.
            s.Need("manage", "ürün resmi");
            var t = s.T;
            long id = (long)Alfa.J.Num(b, "menuItemId");
            if (t.Get("SELECT id FROM menu_items WHERE id=?", id) == null) throw new PosError(404, "Ürün bulunamadı.");
            return Kaydet(t, id, Alfa.J.S(b, "data"));
        }

        internal static Dictionary<string, object> Kaydet(TenantDb db, long id, string data)
        {
            data = data ?? "";
            int c = data.IndexOf(',');
            // Only a "data:image/" prefix and a comma are required. The declared type after
            // "data:image/" is ignored, and Sniff decides the stored mime.
            if (!data.StartsWith("data:image/") || c < 0) throw new PosError(400, "Resim okunamadı.");
            byte[] raw;
            // Any base64 decode failure becomes the same 400 error as a malformed prefix.
            try { raw = Convert.FromBase64String(data.Substring(c + 1)); }
            catch { throw new PosError(400, "Resim okunamadı."); }
            if (raw.Length > MaxBytes) throw new PosError(400, "Resim çok büyük (en fazla 1,5 MB).");
            var mime = Sniff(raw);
            // id == 0 logo için
            if (mime == null || (mime == "image/gif" && id != 0)) throw new PosError(400, id == 0 ? "Yalnızca JPG, PNG, WEBP ya da GIF logo yüklenebilir." : "Yalnızca JPG, PNG ya da WEBP resim yüklenebilir.");
            var now = Schema.Now();
            // Re-encodes the decoded bytes rather than storing the client's text. The upsert on
            // menu_item_id replaces any earlier image and its version.
            db.Upsert("menu_images", new[] { "menu_item_id" }, new[] { "menu_item_id", "mime", "data", "updated_at" }, id, mime, Convert.ToBase64String(raw), now);
            // Tells subscribers of this tenant that menu_images changed, so they can reload
            // images.
            Hub.Publish(db.Code, "config", Alfa.J.Obj("table", "menu_images"));
            // The returned url uses the new timestamp as its version, so clients stop reusing the
            // cached old image.
            return Alfa.J.Obj("ok", true, "url", Url(db, id, now), "bytes", raw.Length);
        }

        public static Dictionary<string, object> Remove(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "ürün resmi");
            // Deleting an id that has no image is not an error, and the change notice is still
            // published.
            s.T.Run("DELETE FROM menu_images WHERE menu_item_id=?", (long)Alfa.J.Num(b, "menuItemId"));
            Hub.Publish(s.T.Code, "config", Alfa.J.Obj("table", "menu_images"));
            return Alfa.J.Obj("ok", true);
        }

        public static Dictionary<string, object> Info(Session s, long id)
        {
            var row = s.T.Get("SELECT updated_at FROM menu_images WHERE menu_item_id=?", id);
            // url is null when no image row exists.
            return Alfa.J.Obj("has", row != null, "url", row == null ? null : Url(s.T, id, S(row["updated_at"])));
        }

        public static void Serve(Alfa.Res res, string path)
        {
            // Expects "/resim/{tenantCode}/{id}". Any other shape, or a non-integer id, gets 404.
            var p = path.Substring("/resim/".Length).Split('/');
            long id; if (p.Length != 2 || !long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) { res.Text(404, "Bulunamadı"); return; }
            var t = Tenants.Find(Uri.UnescapeDataString(p[0]));
            // Unknown or inactive tenants get the same 404 as a missing image, and no session is
            // checked on this path.
            if (t == null || L(t["active"]) != 1) { res.Text(404, "Bulunamadı"); return; }
            var row = Tenants.Open(S(t["code"])).Get("SELECT mime, data FROM menu_images WHERE menu_item_id=?", id);
            if (row == null) { res.Text(404, "Bulunamadı"); return; }
            // The long public cache time relies on Url changing ?v= whenever the image is
            // replaced.
            res.Send(200, S(row["mime"]), Convert.FromBase64String(S(row["data"])), "public, max-age=604800");
        }
    }
}
