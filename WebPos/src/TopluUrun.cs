/*
 * Imports tab- or semicolon-separated product lines (category, product, price, portion, barcode)
 * into a screen menu, creating only the categories, products and portions whose names are not
 * found yet and updating portion prices that differ. Ekle first parses and checks every line,
 * collecting per-line errors, then makes one pass over the valid rows. That pass either only
 * counts changes (dry run) or also writes them through db.Tx. Fiyat turns the price text into a
 * number, Renk picks a colour for each new category, and Menuler lists the menus a caller can pass
 * as menuId.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alfa;

namespace WebPos
{
    /// <summary>Excel'den toplu ürün + fiyat + bölüm (kategori) ekleme. Kategori/ürün/porsiyon adı
    /// zaten VARSA tekrar oluşturmaz; yeni olanları ekler. dryRun=true: ekrana önizleme (yazmaz).</summary>
    public static class TopluUrun
    {
        static readonly CultureInfo Tr = new CultureInfo("tr-TR");
        /// <summary>
        /// Missing column values (null or DBNull) read as 0 or as an empty string.
        /// </summary>
        static long L(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return (o == null || o is DBNull) ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

        // fiyat (₺, virgül, boşluk) → double; olmazsa false
        public static bool Fiyat(string s, out double v)
        {
            // Currency marks and all spaces are removed first, so "1 250 ₺" becomes "1250".
            v = 0; s = (s ?? "").Replace("₺", "").Replace("TL", "").Replace("tl", "").Replace(" ", "").Trim();
            if (s.Length == 0) return false;
            // With a comma present, dots are thousands separators: "1.250,50" becomes "1250.50".
            // Without a comma, two or more dots also mean thousands ("1.250.000" gives 1250000),
            // while a single dot stays decimal ("12.5" gives 12.5).
            if (s.Contains(",")) s = s.Replace(".", "").Replace(",", ".");
            else if (s.Count(c => c == '.') > 1) s = s.Replace(".", "");
            // Only values with 0 ≤ v < 10,000,000 are accepted; anything else returns false.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0 && v < 1e7;
        }

        public static Dictionary<string, object> Ekle(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "toplu ürün ekleme");
            var db = s.T;
            bool dry = J.IsTrue(b, "dryRun");
            long menuId = (long)J.Num(b, "menuId");
            // An unset or unknown menuId falls back to the menu with the lowest id, and with no
            // menus at all the request fails with 400.
            if (menuId <= 0 || db.Get("SELECT id FROM screen_menus WHERE id=?", menuId) == null)
            {
                var ilkMenu = db.Get("SELECT id FROM screen_menus ORDER BY id LIMIT 1");
                if (ilkMenu == null) throw new PosError(400, "Menü tanımlı değil.");
                menuId = L(ilkMenu["id"]);
            }
            // satırlar: sekme (Excel kopyala-yapıştır) ya da ; ile; ilk satır isteğe bağlı başlık
            var text = (J.S(b, "text") ?? "").Replace("\r", "");
            var rows = new List<Dictionary<string, object>>();
            var errs = new List<object>();
            // ln counts every line, blank ones too, so error line numbers match the pasted text.
            int ln = 0;
            foreach (var ham in text.Split('\n'))
            {
                ln++;
                if (ham.Trim().Length == 0) continue;
                // Any tab in a line means tab-separated, otherwise semicolons; short lines are
                // padded so f[0]–f[4] always exist.
                char ayrac = ham.Contains('\t') ? '\t' : ';';
                var f = ham.Split(ayrac).Select(x => x.Trim().Trim('"').Trim()).ToList();
                while (f.Count < 5) f.Add("");
                string kat = f[0], urun = f[1], fiyatS = f[2], porsiyon = f[3].Length > 0 ? f[3] : "Normal", barkod = f[4];
                if (ln == 1 && kat.ToLower(Tr).StartsWith("kategori") && urun.ToLower(Tr).Contains("ürün")) continue; // başlık
                if (kat.Length == 0) { errs.Add(J.Obj("line", ln, "error", "Kategori boş")); continue; }
                if (urun.Length == 0) { errs.Add(J.Obj("line", ln, "error", "Ürün adı boş")); continue; }
                double fiyat;
                if (!Fiyat(fiyatS, out fiyat)) { errs.Add(J.Obj("line", ln, "error", "Fiyat okunamadı: \"" + fiyatS + "\"")); continue; }
                // Names are clipped and the price is rounded to 2 decimals, and both the preview
                // and the writes use these values.
                rows.Add(J.Obj("line", ln, "category", J.Clip(kat, 60), "name", J.Clip(urun, 80), "price", Math.Round(fiyat, 2), "portion", J.Clip(porsiyon, 40), "barcode", J.Clip(barkod, 40)));
            }
            // The 2000 limit counts valid rows only; lines that produced errors are not included.
            if (rows.Count > 2000) throw new PosError(400, "Bir seferde en çok 2000 satır eklenebilir.");

            // mevcut kayıtları oku (ilk satırdaki adı kazanır)
            int newCat = 0, newItem = 0, newPor = 0, updPrice = 0;
            Func<int> run = delegate
            {
                // Categories are matched case-insensitively within the chosen menu only, while
                // products are matched across all menu_items; with duplicate product names the
                // lowest id wins.
                var cats = db.All("SELECT id,name FROM sm_categories WHERE menu_id=?", menuId).ToDictionary(r => S(r["name"]).ToLower(Tr), r => L(r["id"]));
                var items = new Dictionary<string, long>();
                foreach (var r in db.All("SELECT id,name FROM menu_items ORDER BY id")) { var ad = S(r["name"]).ToLower(Tr); if (!items.ContainsKey(ad)) items[ad] = L(r["id"]); }
                // Counting on from the existing categories gives each new category its sort
                // position and colour index.
                int sirKat = cats.Count;
                foreach (var r in rows)
                {
                    string kat = S(r["category"]), urun = S(r["name"]), porsiyon = S(r["portion"]); double price = Convert.ToDouble(r["price"], CultureInfo.InvariantCulture);
                    // In a dry run, new categories and products get negative placeholder ids, so a
                    // name repeated later in the batch is found in the map and counted once.
                    long catId; if (!cats.TryGetValue(kat.ToLower(Tr), out catId)) { newCat++; catId = dry ? -newCat : db.Insert("INSERT INTO sm_categories(menu_id,name,color,sort) VALUES(?,?,?,?)", menuId, kat, Renk(sirKat), sirKat); sirKat++; cats[kat.ToLower(Tr)] = catId; }
                    long itemId; if (!items.TryGetValue(urun.ToLower(Tr), out itemId)) { newItem++; itemId = dry ? -newItem : db.Insert("INSERT INTO menu_items(name,group_code,barcode,active) VALUES(?,?,?,1)", urun, kat, S(r["barcode"])); items[urun.ToLower(Tr)] = itemId; }
                    else if (!dry && S(r["barcode"]).Length > 0) db.Run("UPDATE menu_items SET barcode=? WHERE id=?", S(r["barcode"]), itemId);
                    // A negative placeholder item id skips the lookup, so every portion of that
                    // item counts as new.
                    var por = itemId > 0 ? db.Get("SELECT id,price FROM portions WHERE menu_item_id=? AND name=?", itemId, porsiyon) : null;
                    // A new portion is sorted last, at the item's current portion count. An
                    // existing portion is only repriced when the difference exceeds 0.004, which
                    // is any change of at least one cent after rounding.
                    if (por == null) { newPor++; if (!dry) { long sira = L(db.Get("SELECT COUNT(*) AS n FROM portions WHERE menu_item_id=?", itemId)["n"]); db.Insert("INSERT INTO portions(menu_item_id,name,price,sort) VALUES(?,?,?,?)", itemId, porsiyon, price, sira); } }
                    else if (Math.Abs(Convert.ToDouble(por["price"], CultureInfo.InvariantCulture) - price) > 0.004) { updPrice++; if (!dry) db.Run("UPDATE portions SET price=? WHERE id=?", price, L(por["id"])); }
                    // POS ekranında (konsol) sektöre de göster
                    if (!dry && catId > 0 && itemId > 0)
                        if (db.Get("SELECT id FROM sm_items WHERE category_id=? AND menu_item_id=?", catId, itemId) == null)
                        { long sira = L(db.Get("SELECT COUNT(*) AS n FROM sm_items WHERE category_id=?", catId)["n"]); db.Insert("INSERT INTO sm_items(category_id,menu_item_id,sort) VALUES(?,?,?)", catId, itemId, sira); }
                }
                return 0;
            };
            // A dry run only counts changes, and a real run makes the same pass inside db.Tx.
            if (dry) run(); else db.Tx(run);
            // The audit entry and the config publish happen only after a real run with at least
            // one valid row.
            if (!dry && rows.Count > 0) { Adisyon.Audit(db, s, "Toplu ürün ekleme", rows.Count + " satır · " + newItem + " yeni ürün"); Hub.Publish(db.Code, "config", J.Obj("table", "menu_items")); }
            return J.Obj("ok", true, "dryRun", dry, "rows", rows.Cast<object>().ToList(), "errors", errs, "newCategories", newCat, "newItems", newItem, "newPortions", newPor, "updatedPrices", updPrice, "menuId", menuId);
        }
        /// <summary>
        /// Colours cycle by index modulo 9, so the tenth new category reuses the first colour.
        /// </summary>
        static string Renk(int i) { string[] c = {"#ea580c", "#dc2626", "#16a34a", "#2563eb", "#7c3aed", "#0891b2", "#ca8a04", "#db2777", "#475569"}; return c[i % c.Length]; }

        /// <summary>
        /// Returns each menu's id and name, ordered by id.
        /// </summary>
        public static List<object> Menuler(Session s) { return s.T.All("SELECT id,name FROM screen_menus ORDER BY id").Select(r => J.Obj("id", L(r["id"]), "name", S(r["name"]))).ToList<object>(); }
    }
}
