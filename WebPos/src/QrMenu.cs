/*
 * Serves a table-side QR menu over a tenant database. Customer requests carry a business code and
 * a table token, which are resolved to a tenant and an entity before any menu, order, call, bill
 * or status work is done. The table's screen, department and ticket type decide which screen menu
 * and price tag apply, and the same menu builder feeds both the customer's page and the
 * server-side price check of a submitted order. Orders and calls are stored as pending rows in one
 * table and announced over the hub; staff approve or reject them, and approval turns stored items
 * into ticket operations through the terminal open/close flow. An in-memory sliding-window limiter
 * keyed by address, table and kind throttles the public endpoints.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace WebPos
{
    // Cihazsız sipariş (QR menü): müşteri sipariş GÖNDERİR, personel onaylar, sipariş
    // adisyona düşer. Onay kapalıysa sipariş otomatik onaylanır.
    // - Genel menü ({i}): karekodsuz bağlantı — ilk bölümün menüsü gösterilir; sipariş VERİLMEZ.
    // - Masa menüsü ({i,t}): masanın ekranından bölüm ve menü seçilir; fiyatlar bölümün
    //   fiyat etiketinden (portion_prices) çözülür.
    // - Garson çağırma ve hesap isteği: kayıt + canlı duyuru, sipariş sayılmaz.
    public static class QrMenu
    {
        /// <summary>
        /// Both QR tables are created only if missing. qr_tables keeps one token per entity, and
        /// because entity_id is the key, a new token replaces the old one. qr_orders holds orders
        /// and waiter/bill calls alike, told apart by kind; a row starts as 'bekliyor' and is later
        /// set to 'onaylandi', 'reddedildi' or 'tamam'. The (status, id) index serves the pending
        /// lookups.
        /// </summary>
        public const string Ddl = @"
CREATE TABLE IF NOT EXISTS qr_tables(entity_id INTEGER PRIMARY KEY, token TEXT NOT NULL, created_at TEXT);
CREATE TABLE IF NOT EXISTS qr_orders(id INTEGER PRIMARY KEY, entity_id INTEGER, kind TEXT DEFAULT 'siparis', items TEXT DEFAULT '[]', note TEXT DEFAULT '',
  status TEXT DEFAULT 'bekliyor', total REAL DEFAULT 0, created_at TEXT, done_at TEXT, done_by TEXT DEFAULT '', ticket_id INTEGER DEFAULT 0, reason TEXT DEFAULT '', ip TEXT DEFAULT '');
CREATE INDEX IF NOT EXISTS ix_qr_orders_status ON qr_orders(status, id);";

        // --------------- yardımcılar ---------------

        static long L(object o) { return o == null || o is DBNull ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// These converters map null and DBNull to 0 or an empty string and convert with the
        /// invariant culture, so database values and parsed JSON numbers read the same whatever the
        /// server locale.
        /// </summary>
        static double D(object o) { return o == null || o is DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

        public static void EnsureSchema(TenantDb t)
        {
            // Every statement uses IF NOT EXISTS, so running this again on an already prepared
            // tenant changes nothing.
            t.Db.Exec(Ddl);
        }

        // Ayar anahtarı: hiç değer yoksa açık sayılır ("0" dışı her değer açık).
        static bool On(TenantDb db, string k, string def = "1") { return db.Setting(k, def) != "0"; }

        // --------------- hız sınırı (bellek içi, pencereli) ---------------

        static readonly ConcurrentDictionary<string, List<DateTime>> _rate = new ConcurrentDictionary<string, List<DateTime>>();

        /// <summary>
        /// Check and record in one call: a rejected request throws before Hit, so it adds no
        /// timestamp of its own.
        /// </summary>
        static void Limit(string key, int max, int seconds, string msg)
        {
            Check(key, max, seconds, msg);
            Hit(key);
        }

        /// <summary>
        /// Sliding window per key: timestamps older than the window are dropped, then the remaining
        /// count is compared with max. With max 60 over 60 seconds, the 61st request within any
        /// 60-second span gets 429 until the oldest entry ages out.
        /// </summary>
        static void Check(string key, int max, int seconds, string msg)
        {
            var l = _rate.GetOrAdd(key, _k => new List<DateTime>());
            // Each key's list is shared by concurrent requests; locking the list itself serialises
            // pruning, counting and adding for that key only.
            lock (l)
            {
                l.RemoveAll(d => (DateTime.UtcNow - d).TotalSeconds > seconds);
                if (l.Count >= max) throw new PosError(429, msg);
            }
        }

        /// <summary>
        /// Records one use for a key; Order calls this separately so that only saved orders count
        /// against its windows.
        /// </summary>
        static void Hit(string key)
        {
            var l = _rate.GetOrAdd(key, _k => new List<DateTime>());
            lock (l) l.Add(DateTime.UtcNow);
        }

        // --------------- mekân & menü okuma ---------------

        // İşletme kodu verilmişse o işletme; kod yoksa varsayılan işletme ya da bulut işletmesi.
        static TenantDb ResolveTenant(string tenant)
        {
            // Lookup by the given code comes first; a null code is treated as an empty one.
            var t = Tenants.Find(tenant ?? "");
            // Only an empty code falls back: first to the default tenant, then to the cloud tenant
            // code if one is set. A non-empty code that is not found stays null and ends in 404.
            if (t == null)
                t = string.IsNullOrEmpty(tenant)
                    ? (Tenants.Default() ?? (Bulut.TenantCode.Length > 0 ? Tenants.Find(Bulut.TenantCode) : null))
                    : null;
            // Inactive tenants are reported as not found, the same as unknown ones.
            if (t == null || L(t["active"]) != 1) throw new PosError(404, "İşletme bulunamadı.");
            var db = Tenants.Open(S(t["code"]));
            // The qr_aktif switch gates every public endpoint that resolves a tenant; an unset
            // value counts as on.
            if (!On(db, "qr_aktif")) throw new PosError(403, "QR menü bu işletmede kapalı.");
            return db;
        }

        static Tuple<TenantDb, Dictionary<string, object>> Resolve(string tenant, string token)
        {
            var db = ResolveTenant(tenant);
            // The incoming token is trimmed and lower-cased before matching, so a stored token
            // matches only in lower case. A token replaced by Regenerate no longer matches and
            // ends in the 404 below.
            var e = db.Get("SELECT e.id,e.name,e.type_id FROM qr_tables q JOIN entities e ON e.id=q.entity_id WHERE q.token=?", (token ?? "").Trim().ToLowerInvariant());
            if (e == null) throw new PosError(404, "Karekod geçersiz ya da yenilenmiş. Garsondan yeni karekod isteyin.");
            return Tuple.Create(db, e);
        }

        // Menü sayfasının işletme bilgi kartı + logo. Telefon qr_telefon ayarından okunur.
        static readonly string[] BilgiAlan = new[] { "slogan", "whatsapp", "adres", "harita", "saatler", "wifi",
            "wifiSifre", "instagram", "facebook", "tiktok", "x", "youtube", "web", "renk", "acilis" };

        /// <summary>
        /// Builds the info card from the stored qr_bilgi JSON. Every BilgiAlan field is always
        /// present, as an empty string when nothing is stored or the JSON cannot be read;
        /// masada=false blanks the Wi-Fi fields for the general link.
        /// </summary>
        internal static Dictionary<string, object> Bilgi(TenantDb db, bool masada = true)
        {
            Dictionary<string, object> kayit = null;
            // A broken or non-object setting leaves kayit null instead of failing the menu page.
            try { kayit = Alfa.J.Parse(db.Setting("qr_bilgi", "{}")) as Dictionary<string, object>; } catch { }
            var b = new Dictionary<string, object>();
            foreach (var k in BilgiAlan) b[k] = kayit == null ? "" : Alfa.J.S(kayit, k);
            if (S(b["acilis"]).Length == 0) b["acilis"] = "1";   // ayar hiç kaydedilmediyse açık
            // Wi-Fi bilgisi yalnız masadaki karekodla açılan menüde gösterilir;
            // genel bağlantı şifreyi göstermez.
            if (!masada) { b["wifi"] = ""; b["wifiSifre"] = ""; }
            b["telefon"] = db.Setting("qr_telefon", "");
            // İşletme logosu menu_images'ta menu_item_id=0 olarak tutulur; sürüm bilgisi
            // önbellek için url'e işlenir.
            Dictionary<string, object> lg = null;
            // A lookup error only removes the logo; a null logo means none is stored.
            try { lg = db.Get("SELECT updated_at FROM menu_images WHERE menu_item_id=0"); } catch { }
            b["logo"] = lg == null ? null : Resim.Url(db, 0, S(lg["updated_at"]));
            // If building the showcase fails, the vitrin key is simply absent from the card.
            try { b["vitrin"] = QrVitrin.Public(db); } catch { }
            return b;
        }

        // İşletme logosu yönetimi (yönetici): "sil" ise logoyu siler, değilse data'yı kaydeder.
        public static Dictionary<string, object> Logo(Session s, Dictionary<string, object> b)
        {
            // Needs the manage permission; the sil flag deletes the stored logo, otherwise data is
            // passed to Resim.Kaydet under menu item id 0.
            s.Need("manage", "işletme logosu");
            if (Alfa.J.IsTrue(b, "sil")) s.T.Run("DELETE FROM menu_images WHERE menu_item_id=0");
            else Resim.Kaydet(s.T, 0, Alfa.J.S(b, "data"));
            // The config event on menu_images lets open clients reload the logo; the refreshed
            // card is returned with the Wi-Fi fields included.
            Hub.Publish(s.T.Code, "config", Alfa.J.Obj("table", "menu_images"));
            return Bilgi(s.T, true);
        }

        /// <summary>
        /// Where a table's orders go: Dep is the department id, Tt the ticket type id, Menu the
        /// screen menu id, and Tag the department's price tag, empty for none.
        /// </summary>
        internal class Yer { public long Dep; public long Tt; public long Menu; public string Tag = ""; }

        // Masanın ekranından: bölüm → ticket_type_id + (ilk) bölüm (fiyat etiketi, menü).
        static Yer Place(TenantDb db, long entityId, long typeId)
        {
            var y = new Yer();
            // Takes the table's first screen by es.sort; that screen supplies the ticket type and
            // a comma-separated list of department ids.
            var row = db.Get(@"SELECT es.ticket_type_id, IFNULL(es.departments,'') AS deps
                               FROM screen_entities se JOIN entity_screens es ON es.id=se.screen_id
                               WHERE se.entity_id=? ORDER BY es.sort LIMIT 1", entityId);
            Dictionary<string, object> dep = null;
            if (row != null)
            {
                y.Tt = L(row["ticket_type_id"]);
                // Blank entries are removed, so a list such as ",3,4" still yields 3 as the first
                // department.
                var ds = S(row["deps"]).Split(',').Where(v => v.Trim().Length > 0).ToList();
                if (ds.Count > 0) dep = db.Get("SELECT * FROM departments WHERE id=?", L(ds[0].Trim()));
                // If the listed department does not exist, the first department of the screen's
                // ticket type by sort and id is used.
                if (dep == null && y.Tt > 0) dep = db.Get("SELECT * FROM departments WHERE ticket_type_id=? ORDER BY sort,id LIMIT 1", y.Tt);
            }
            // Without a screen match, ticket types are scanned in sort order for one whose
            // entity_types list includes the table's type. Wrapping both sides in commas makes the
            // match exact: for "2,15" and type 5, ",2,15," does not contain ",5,".
            if (dep == null)
                foreach (var tt in db.All("SELECT id,entity_types FROM ticket_types ORDER BY sort,id"))
                    if (("," + S(tt["entity_types"]) + ",").Contains("," + typeId + ",")) { dep = db.Get("SELECT * FROM departments WHERE ticket_type_id=? ORDER BY sort,id LIMIT 1", L(tt["id"])); if (dep != null) break; }
            // Last resort is the first department overall, so a table still gets a place when
            // nothing links it to a department.
            if (dep == null) dep = db.Get("SELECT * FROM departments ORDER BY sort,id LIMIT 1");
            return Fill(db, y, dep);
        }

        /// <summary>
        /// Completes a place from a department that may be null. A ticket type found on the screen
        /// is kept; otherwise it comes from the department. The menu is resolved in order: the
        /// department's screen menu, the ticket type's screen menu, then the lowest-id screen menu,
        /// and stays 0 if none exist.
        /// </summary>
        static Yer Fill(TenantDb db, Yer y, Dictionary<string, object> dep)
        {
            if (dep != null)
            {
                y.Dep = L(dep["id"]);
                if (y.Tt == 0) y.Tt = L(dep["ticket_type_id"]);
                // price_tag and screen_menu_id are read only when the department row has those
                // columns.
                y.Tag = dep.ContainsKey("price_tag") ? S(dep["price_tag"]) : "";
            }
            var menu = dep != null && dep.ContainsKey("screen_menu_id") ? L(dep["screen_menu_id"]) : 0;
            if (menu == 0)
            {
                var tt = db.Get("SELECT screen_menu_id FROM ticket_types WHERE id=?", y.Tt);
                menu = tt == null ? 0 : L(tt["screen_menu_id"]);
            }
            if (menu == 0)
            {
                var m = db.Get("SELECT id FROM screen_menus ORDER BY id LIMIT 1");
                menu = m == null ? 0 : L(m["id"]);
            }
            y.Menu = menu;
            return y;
        }

        /// <summary>
        /// Trims and lower-cases with the Turkish culture, so "İÇECEK" and "içecek" give the same
        /// key; all hidden-category matching goes through this.
        /// </summary>
        internal static string Norm(string s) { return (s ?? "").Trim().ToLower(Tr); }

        // Gizli (müşteriye kapalı) kategori adları — normalize küme.
        internal static HashSet<string> GizliKat(TenantDb db)
        {
            // Hidden category names from qr_gizli_kat as a normalised set; unreadable JSON or a
            // non-list gives an empty set, which hides nothing.
            var h = new HashSet<string>();
            try
            {
                foreach (var x in Alfa.J.LL(Alfa.J.Parse(db.Setting("qr_gizli_kat", "[]"))))
                {
                    var k = Norm(Convert.ToString(x, CultureInfo.InvariantCulture));
                    if (k.Length > 0) h.Add(k);
                }
            }
            catch { }
            return h;
        }

        // QR menüde üstü çizili gösterilecek eski fiyatlar (anahtar: porsiyon|fiyat etiketi).
        internal static Dictionary<string, object> EskiFiyatlar(TenantDb db)
        {
            // Anything in qr_eski_fiyat that is not a JSON object yields an empty map, so no old
            // prices are shown.
            try { return Alfa.J.Parse(db.Setting("qr_eski_fiyat", "{}")) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        // Bir (ürün|porsiyon) için geçerli eski fiyat; imza uyuşmazsa (ürün/porsiyon
        // değişmiş) boş sayılır.
        internal static double EskiOf(Dictionary<string, object> m, string key, string urun, string por)
        {
            // Each entry holds n, the "product|portion" names it was recorded for, and o, the old
            // price. An entry {n:"Çay|Normal", o:20} counts only while the product and portion are
            // still named "Çay" and "Normal"; renaming either makes the result 0.
            object raw;
            if (m == null || m.Count == 0 || !m.TryGetValue(key, out raw)) return 0;
            var g = raw as Dictionary<string, object>;
            if (g == null || Alfa.J.S(g, "n") != urun + "|" + por) return 0;
            var o = Alfa.J.Num(g, "o");
            // Non-finite or non-positive old prices count as no old price.
            return Alfa.J.Finite(o) && o > 0 ? o : 0;
        }

        // menü JSON'u: [{id,name,color,items:[...]}], her ürün {id,name,portions:[{name,price}]}
        internal static List<Dictionary<string, object>> MenuOf(TenantDb db, Yer y, bool qr = false)
        {
            // Gizli kategoriler ve eski fiyatlar yalnız QR menüde uygulanır.
            var gizli = qr ? GizliKat(db) : new HashSet<string>();
            // When qr is false nothing is hidden and eski stays null, so no old prices are
            // attached either.
            var eski = qr ? EskiFiyatlar(db) : null;
            // Only active menu items are indexed; screen menu entries pointing at other ids are
            // skipped below.
            var items = db.All("SELECT id,name FROM menu_items WHERE active=1").ToDictionary(m => L(m["id"]));
            // Ürün başına porsiyon listesi tek sorguda; sıra korunur (sort,id).
            var porsAll = db.All("SELECT id,menu_item_id,name,price FROM portions ORDER BY sort,id")
                            .GroupBy(p => L(p["menu_item_id"]))
                            .ToDictionary(g => g.Key, g => g.ToList());
            // Resim.Versions gives an image version per menu item id; items without one get a null
            // image.
            var imgs = Resim.Versions(db);
            // Bölümün fiyat etiketi varsa etiketteki fiyat porsiyonun kendi fiyatının yerine geçer.
            var tagPrices = y.Tag.Length > 0
                ? db.All("SELECT portion_id,price FROM portion_prices WHERE price_tag=?", y.Tag)
                    .GroupBy(p => L(p["portion_id"])).ToDictionary(g => g.Key, g => D(g.First()["price"]))
                : new Dictionary<long, double>();
            // The result follows the screen menu's category order, then item order, with portions
            // in their own sort and id order.
            var list = new List<Dictionary<string, object>>();
            foreach (var cat in db.All("SELECT id,name,color FROM sm_categories WHERE menu_id=? ORDER BY sort,id", y.Menu))
            {
                // Hidden names are compared after Norm, so case and surrounding spaces do not
                // matter.
                if (gizli.Count > 0 && gizli.Contains(Norm(S(cat["name"])))) continue;
                var its = new List<object>();
                foreach (var it in db.All("SELECT menu_item_id,name FROM sm_items WHERE category_id=? ORDER BY sort,id", cat["id"]))
                {
                    var mid = L(it["menu_item_id"]);
                    if (!items.ContainsKey(mid)) continue;
                    List<Dictionary<string, object>> por;
                    if (!porsAll.TryGetValue(mid, out por) || por.Count == 0) continue;   // fiyatsız ürün gösterilmez
                    string img = null;
                    string v;
                    if (imgs.TryGetValue(mid, out v)) img = Resim.Url(db, mid, v);
                    var urunAd = S(items[mid]["name"]);
                    // An item is listed only with an active menu item and at least one portion;
                    // the screen entry's own name wins over the menu item's name when it is set.
                    its.Add(Alfa.J.Obj("id", mid, "image", img,
                        "name", S(it["name"]).Length > 0 ? S(it["name"]) : urunAd,      // ekrandaki ürün adı
                        "portions", por.Select(p =>
                        {
                            double tp;
                            long porsiyonId = L(p["id"]);
                            string key;
                            // The old-price key records the price source: "portionId|tag" when the
                            // department tag overrides the price, "portionId|" when the portion's
                            // own price is used. Portion 12 priced under tag "Bahçe" gets key
                            // "12|Bahçe".
                            if (tagPrices.TryGetValue(porsiyonId, out tp)) key = porsiyonId + "|" + y.Tag;
                            else { tp = D(p["price"]); key = porsiyonId + "|"; }
                            var portObj = Alfa.J.Obj("name", S(p["name"]), "price", Math.Round(tp, 2));
                            // Fiyat düşüşü varsa eski (yüksek) fiyat da gider — müşteri tarafında üstü çizilerek gösterilir.
                            if (eski != null)
                            {
                                var o = EskiOf(eski, key, urunAd, S(p["name"]));
                                // The old price is attached only when it exceeds the current one
                                // by more than 0.004, which ignores rounding noise: old 50 against
                                // current 45 adds 50, while old 45.003 against 45 adds nothing.
                                if (o > tp + 0.004) portObj["old"] = Math.Round(o, 2);
                            }
                            return portObj;
                        }).ToList()));
                }
                // Categories left with no listable items are dropped.
                if (its.Count > 0)
                    list.Add(Alfa.J.Obj("id", L(cat["id"]), "name", S(cat["name"]), "color", S(cat["color"]), "items", its));
            }

            // Vitrin zenginleştirme: vitrindeki ürünlere ek bilgiler eklenir.
            try { QrVitrin.Zenginlestir(db, list); } catch { /* zenginleştirme hatası menüyü bozmaz */ }
            return list;
        }

        // --------------- menü / bilgi / durum (jetonlu) ---------------

        // İşletme geneli QR menü — karekodsuz bağlantı: ilk bölümün menüsü; sipariş verilmez.
        static Dictionary<string, object> Genel(Alfa.Req req)
        {
            // The general link has no table token; it needs qr_aktif, checked inside
            // ResolveTenant, and qr_genel.
            var db = ResolveTenant(req.Q("i"));
            if (!On(db, "qr_genel")) throw new PosError(403, "Bu işletmede genel menü bağlantısı kapalı. Masadaki karekodu okutun.");
            // Shares the m| key with the table menu, so one address gets 60 menu loads per minute
            // across both kinds of link.
            Limit("m|" + req.RemoteIp, 60, 60, "Çok fazla istek. Biraz sonra tekrar deneyin.");
            // The general menu always uses the first department by sort and id, with no screen or
            // ticket type of its own.
            var y = Fill(db, new Yer(), db.Get("SELECT * FROM departments ORDER BY sort,id LIMIT 1"));
            var gFiyat = On(db, "qr_fiyat");
            var gKats = MenuOf(db, y, true);
            // With prices hidden, each portion's price is nulled and any old price removed before
            // the response leaves the server.
            if (!gFiyat) foreach (var c in gKats) foreach (Dictionary<string, object> it in Alfa.J.LL(c["items"])) foreach (Dictionary<string, object> p in Alfa.J.LL(it["portions"])) { p["price"] = null; p.Remove("old"); }
            // canOrder and approval are fixed to false here, and the info card omits the Wi-Fi
            // fields.
            return Alfa.J.Obj("business", db.Setting("name", ""), "table", "", "general", true,
                "phone", db.Setting("qr_telefon", ""), "currency", db.Setting("currency", "₺"),
                "canOrder", false, "approval", false, "showPrices", gFiyat,
                "categories", gKats, "info", Bilgi(db, false));
        }

        public static Dictionary<string, object> Menu(Alfa.Req req)
        {
            // A missing or blank t parameter means the general link.
            if ((req.Q("t") ?? "").Trim().Length == 0) return Genel(req);
            var r = Resolve(req.Q("i"), req.Q("t"));
            var db = r.Item1; var e = r.Item2;
            Limit("m|" + req.RemoteIp, 60, 60, "Çok fazla istek. Biraz sonra tekrar deneyin.");
            // The table's place decides the department, price tag and screen menu shown.
            var y = Place(db, L(e["id"]), L(e["type_id"]));
            var mFiyat = On(db, "qr_fiyat");
            var mKats = MenuOf(db, y, true);
            // Fiyat gizliyse müşteriye hiç gitmesin (sunucu tarafı garanti).
            if (!mFiyat) foreach (var c in mKats) foreach (Dictionary<string, object> it in Alfa.J.LL(c["items"])) foreach (Dictionary<string, object> p in Alfa.J.LL(it["portions"])) { p["price"] = null; p.Remove("old"); }
            // canOrder and approval tell the page whether ordering is allowed and whether staff
            // must confirm; both switches default to on.
            return Alfa.J.Obj("business", db.Setting("name", ""), "table", S(e["name"]),
                "currency", db.Setting("currency", "₺"), "phone", db.Setting("qr_telefon", ""),
                "canOrder", On(db, "qr_siparis"), "approval", On(db, "qr_onay"),
                "showPrices", mFiyat,
                "categories", mKats, "info", Bilgi(db));
        }

        // --------------- sipariş gönder (jetonlu) ---------------

        public static Dictionary<string, object> Order(Alfa.Req req, Dictionary<string, object> b)
        {
            // The tenant and table come from the request body here, not from the query string.
            var r = Resolve(Alfa.J.S(b, "i"), Alfa.J.S(b, "t"));
            var db = r.Item1; var e = r.Item2;
            var entId = L(e["id"]);
            if (!On(db, "qr_siparis")) throw new PosError(403, "Bu işletmede QR'dan sipariş kapalı; garsonu çağırabilirsiniz.");
            // Hız sınırı önce yalnız denetlenir; sayaç sipariş kaydedildikten sonra işlenir.
            var oKey = "o|" + req.RemoteIp;
            var otKey = "ot|" + db.Code + "|" + entId;
            // Up to 10 orders per address per 5 minutes and 1 per table per 20 seconds; both are
            // only checked here, so an order rejected during validation uses no quota.
            Check(oKey, 10, 300, "Çok sık sipariş gönderildi. Lütfen garsonu çağırın.");
            Check(otKey, 1, 20, "Bu masadan az önce sipariş gönderildi. Birkaç saniye bekleyin.");
            var y = Place(db, entId, L(e["type_id"]));
            // Fiyatlar sunucudan çözülür — istemciden gelen fiyata güvenilmez.
            var byId = MenuOf(db, y, true).SelectMany(c => Alfa.J.LL(c["items"]).Cast<Dictionary<string, object>>())
                                          .GroupBy(i => L(i["id"])).ToDictionary(g => g.Key, g => g.First());
            // Items are looked up in the same QR menu the customer sees, so items in hidden
            // categories or without portions fail as not on the menu. An item placed in several
            // categories is taken from its first occurrence.
            var valid = new List<object>(); double total = 0;
            // At most 26 entries are read, one more than allowed, so the count check below still
            // catches an oversized basket: 30 valid items give 26 lines and a 400.
            foreach (var raw in Alfa.J.LL(Alfa.J.Get(b, "items")).Select(Alfa.J.DD).Take(26))
            {
                var mid = (long)Alfa.J.Num(raw, "id");
                Dictionary<string, object> item;
                if (!byId.TryGetValue(mid, out item)) throw new PosError(400, "Menüde olmayan ürün.");
                var por = Alfa.J.LL(item["portions"]).Cast<Dictionary<string, object>>().ToList();
                var pname = Alfa.J.S(raw, "portion");
                // A portion name that does not match falls back to the item's first portion.
                var p = por.FirstOrDefault(z => S(z["name"]) == pname) ?? por[0];
                // Quantities are floored before the range check: 2.7 becomes 2, while 0.5 becomes
                // 0 and is rejected; a non-numeric value fails both comparisons and is rejected
                // too.
                var qty = Math.Floor(Alfa.J.Num(raw, "qty"));
                if (!(qty >= 1) || !(qty <= 20)) throw new PosError(400, "Adet 1 ile 20 arasında olmalı.");
                // The price comes from the resolved menu, so 3 of a 12.5 portion add 37.5 to the
                // total; line notes are trimmed and clipped to 80 characters.
                double pr = D(p["price"]);
                total += pr * qty;
                valid.Add(Alfa.J.Obj("id", mid, "name", S(item["name"]), "portion", S(p["name"]), "qty", qty, "price", pr,
                    "note", Alfa.J.Clip(Alfa.J.S(raw, "note").Trim(), 80)));
            }
            if (valid.Count == 0) throw new PosError(400, "Sepet boş.");
            if (valid.Count > 25) throw new PosError(400, "Bir siparişte en çok 25 kalem olabilir.");
            // Stored as pending with the validated lines as JSON, the total rounded to 2 places, a
            // note clipped to 200 characters and the client address.
            var sid = db.Insert("INSERT INTO qr_orders(entity_id,kind,items,note,status,total,created_at,ip) VALUES(?,?,?,?,?,?,?,?)",
                entId, "siparis", Alfa.J.Str(valid), Alfa.J.Clip(Alfa.J.S(b, "note").Trim(), 200), "bekliyor", Math.Round(total, 2), Schema.Now(), Alfa.J.Clip(req.RemoteIp ?? "", 60));
            // The rate windows are fed only after the insert succeeds.
            Hit(oKey);
            Hit(otKey);
            // Onay kapalıysa sipariş otomatik onaylanır; olmazsa personel onayına bırakılır.
            var auto = !On(db, "qr_onay");
            // With qr_onay off, the order is approved at once under a system session (user id 0,
            // name "QR Menü"); if that fails, the stored row stays pending and the reply asks for
            // staff approval.
            if (auto)
            {
                try { ApplyOrder(new Session { T = db, UserId = 0, UserName = "QR Menü", Token = "" }, sid); }
                catch (Exception ex)
                {
                    Alfa.Log.Write("[qr] otomatik onay yapilamadi (#" + sid + "): " + ex.Message + " - siparis personel onayina birakildi");
                    auto = false;
                }
            }
            // The hub event carries the auto flag so panels can tell an already approved order
            // from one awaiting action.
            Hub.Publish(db.Code, "qrOrder", Alfa.J.Obj("id", sid, "table", S(e["name"]), "count", valid.Count, "auto", auto));
            return Alfa.J.Obj("id", sid, "status", auto ? "onaylandi" : "bekliyor", "approval", !auto);
        }

        // --------------- garson / hesap çağır (jetonlu, sipariş sayılmaz) ---------------

        public static Dictionary<string, object> Call(Alfa.Req req, Dictionary<string, object> b)
        {
            var r = Resolve(Alfa.J.S(b, "i"), Alfa.J.S(b, "t"));
            var db = r.Item1; var e = r.Item2;
            var entId = L(e["id"]);
            // Any kind other than "hesap" is stored as a waiter call.
            var kind = Alfa.J.S(b, "kind") == "hesap" ? "hesap" : "garson";
            // The per-address limit records its hit before the per-table check runs, so a call
            // turned away by the 30-second table window still counts toward the address's 10 per 5
            // minutes.
            Limit("c|" + req.RemoteIp, 10, 300, "Çok sık çağrı gönderildi.");
            // Aynı masa aynı türden art arda çağrı 30 sn içinde eklenmez.
            Limit("ct|" + db.Code + "|" + entId + "|" + kind, 1, 30, kind == "hesap" ? "Hesap isteğiniz iletildi; garson geliyor." : "Çağrınız iletildi; garson geliyor.");
            // Calls reuse qr_orders with the default items, note and total; only kind, status,
            // time and address are set.
            var cid = db.Insert("INSERT INTO qr_orders(entity_id,kind,status,created_at,ip) VALUES(?,?,?,?,?)",
                entId, kind, "bekliyor", Schema.Now(), Alfa.J.Clip(req.RemoteIp ?? "", 60));
            Hub.Publish(db.Code, "qrCall", Alfa.J.Obj("id", cid, "table", S(e["name"]), "kind", kind));
            return Alfa.J.Obj("ok", true);
        }

        // --------------- açık adisyon / hesap (self-servis) ---------------

        // Masanın açık adisyonu ve onay bekleyen QR siparişleri (salt okunur).
        public static Dictionary<string, object> Bill(Alfa.Req req)
        {
            var r = Resolve(req.Q("i"), req.Q("t"));
            var db = r.Item1; var e = r.Item2;
            var entId = L(e["id"]);
            // Allows 120 bill reads per address per minute under its own b| key, separate from
            // menu loads.
            Limit("b|" + req.RemoteIp, 120, 60, "Çok fazla istek. Biraz sonra tekrar deneyin.");
            var prices = On(db, "qr_fiyat");
            // Only the newest open ticket linked to the table is shown; older open tickets for the
            // same table are left out.
            var ticket = db.Get(@"SELECT t.id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id
                                  WHERE t.is_closed=0 AND te.entity_id=? ORDER BY t.id DESC LIMIT 1", entId);
            Dictionary<string, object> bill = null;
            if (ticket != null)
            {
                var full = Adisyon.Load(db, L(ticket["id"]));
                // Voided orders are skipped; a "Normal" portion name is sent blank, gift marks
                // lines that are not priced, and sent marks locked lines.
                var items = full.Orders.Where(o => o.State("GStatus") != "Void").Select(o => Alfa.J.Obj(
                    "name", o.Name, "portion", o.Portion == "Normal" ? "" : o.Portion, "qty", o.Qty,
                    "total", prices ? (object)Math.Round(o.Total, 2) : null, "gift", !o.CalculatePrice,
                    "sent", o.Locked, "tags", o.Tags.Select(x => x.Tag).ToList())).ToList();
                // Money fields are null when qr_fiyat is off, so hidden prices never reach the
                // page.
                bill = Alfa.J.Obj("number", full.Number, "date", full.Date, "items", items,
                    "total", prices ? (object)Math.Round(full.Sum, 2) : null,
                    "paid", prices ? (object)Math.Round(full.Paid, 2) : null,
                    "remaining", prices ? (object)Math.Round(full.Remaining, 2) : null);
            }
            // The table's pending QR orders are listed oldest first, showing what the customer
            // sent that is not yet on the ticket.
            var pending = db.All("SELECT id, items, created_at FROM qr_orders WHERE entity_id=? AND kind='siparis' AND status='bekliyor' ORDER BY id", entId)
                            .Select(q => Alfa.J.Obj("id", L(q["id"]),
                                "items", Alfa.J.Parse(S(q["items"]).Length > 0 ? S(q["items"]) : "[]"),
                                "created", S(q["created_at"]))).ToList();
            return Alfa.J.Obj("bill", bill, "pending", pending, "showPrices", prices, "currency", db.Setting("currency", "₺"));
        }

        public static Dictionary<string, object> Status(Alfa.Req req)
        {
            var r = Resolve(req.Q("i"), req.Q("t"));
            var db = r.Item1; var e = r.Item2;
            // Matching entity_id as well as id limits a token to its own table's records; another
            // table's order id gives 404.
            var row = db.Get("SELECT id,status,reason FROM qr_orders WHERE id=? AND entity_id=?", L(req.Q("id")), L(e["id"]));
            if (row == null) throw new PosError(404, "Sipariş bulunamadı.");
            return Alfa.J.Obj("id", L(row["id"]), "status", S(row["status"]), "reason", S(row["reason"]));
        }

        // --------------- garson paneli ---------------

        public static Dictionary<string, object> Pending(Session s)
        {
            var db = s.T;
            // Bekleyenler + son 6 saatteki kayıtlar (en yeni 120).
            var cutoff = DateTime.Now.AddHours(-6).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            // Rows are all pending ones plus anything created in the last six hours of local time,
            // newest first, capped at 120. created_at is compared as text with the cutoff, so both
            // must share the same sortable layout.
            var q = db.All(@"SELECT q.*, e.name AS ename FROM qr_orders q LEFT JOIN entities e ON e.id=q.entity_id
                             WHERE (q.status='bekliyor' OR q.created_at>=?) ORDER BY q.id DESC LIMIT 120", cutoff);
            Func<Dictionary<string, object>, object> f = x => Alfa.J.Obj(
                "id", L(x["id"]), "kind", S(x["kind"]), "table", S(x["ename"]), "entityId", L(x["entity_id"]),
                "items", Alfa.J.Parse(S(x["items"]).Length > 0 ? S(x["items"]) : "[]"), "note", S(x["note"]),
                "status", S(x["status"]), "total", D(x["total"]), "created", S(x["created_at"]),
                "done", S(x["done_at"]), "by", S(x["done_by"]), "ticketId", L(x["ticket_id"]), "reason", S(x["reason"]));
            // Pending rows are all kept out of the 120, while handled rows are cut to the newest
            // 40.
            return Alfa.J.Obj("pending", q.Where(x => S(x["status"]) == "bekliyor").Select(f).ToList(),
                         "recent", q.Where(x => S(x["status"]) != "bekliyor").Take(40).Select(f).ToList(),
                         "settings", Settings(db), "now", Schema.Now());
        }

        // Onaylama: siparişi masanın açık adisyonuna ekler ya da masanın bölümüyle yeni adisyon açar.
        static Dictionary<string, object> ApplyOrder(Session s, long id)
        {
            var db = s.T;
            // The status check, the ticket change and the status change share one transaction, so
            // two panels approving (or one rejecting) the same order cannot both pass the check.
            return db.Tx(() =>
            {
                // The entity join supplies the table's type and name; an order whose table row no
                // longer exists reads as not found.
                var q = db.Get("SELECT q.*, e.type_id, e.name AS ename FROM qr_orders q JOIN entities e ON e.id=q.entity_id WHERE q.id=?", id);
                if (q == null) throw new PosError(404, "QR sipariş bulunamadı.");
                // Calls and already handled orders are refused with 409, so an order is approved
                // at most once.
                if (S(q["kind"]) != "siparis" || S(q["status"]) != "bekliyor") throw new PosError(409, "Bu sipariş zaten işlenmiş.");
                var entId = L(q["entity_id"]);
                var y = Place(db, entId, L(q["type_id"]));
                var ops = new List<object>(); var n = 0;
                foreach (var raw in Alfa.J.LL(Alfa.J.Parse(S(q["items"]))).Select(Alfa.J.DD))
                {
                    // Each stored line becomes an add operation with a temporary key qr1, qr2 and
                    // so on; a following note operation uses the same key to attach the line note
                    // to that new order.
                    var tmp = "qr" + (++n);
                    ops.Add(Alfa.J.Obj("op", "add", "tmp", tmp, "menuItemId", (long)Alfa.J.Num(raw, "id"),
                        "qty", Alfa.J.Num(raw, "qty"), "portion", Alfa.J.S(raw, "portion"), "tags", new List<object>()));
                    var satirNotu = Alfa.J.S(raw, "note");
                    if (satirNotu.Length > 0) ops.Add(Alfa.J.Obj("op", "note", "tmp", tmp, "note", satirNotu));
                }
                // An open ticket for the table gets the operations appended; otherwise an entity
                // operation goes first and the ticket is opened with the place's department and
                // ticket type.
                var ticket = db.Get(@"SELECT t.id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id
                                      WHERE t.is_closed=0 AND te.entity_id=? ORDER BY t.id DESC LIMIT 1", entId);
                Dictionary<string, object> open;
                if (ticket != null)
                    open = Alfa.J.Obj("ticketId", L(ticket["id"]), "ops", ops);
                else
                {
                    ops.Insert(0, Alfa.J.Obj("op", "entity", "typeId", L(q["type_id"]), "entityId", entId));
                    open = Alfa.J.Obj("departmentId", y.Dep, "ticketTypeId", y.Tt, "ops", ops);
                }
                // Terminal.Open builds a draft and Terminal.Close commits it by draftId; the id
                // from Close is used, falling back to the existing ticket id when Close returns 0.
                var opened = Terminal.Open(s, open);
                var closed = Terminal.Close(s, Alfa.J.Obj("draftId", Alfa.J.S(opened, "draftId")));
                var tid = (long)Alfa.J.Num(closed, "id"); if (tid == 0) tid = ticket == null ? 0 : L(ticket["id"]);
                var note = S(q["note"]);   // müşteri notu günlüğe yazılır
                // The order is marked approved with the approving user's name and the ticket id;
                // the customer note goes only to the log, clipped to 120 characters.
                db.Run("UPDATE qr_orders SET status='onaylandi', done_at=?, done_by=?, ticket_id=? WHERE id=?",
                    Schema.Now(), s.UserName, tid, id);
                if (note.Length > 0) Alfa.Log.Write("[qr] #" + id + " musteri notu: " + Alfa.J.Clip(note, 120));
                Hub.Publish(db.Code, "qrUpdate", Alfa.J.Obj("id", id, "status", "onaylandi", "table", S(q["ename"])));
                return Alfa.J.Obj("ok", true, "ticketId", tid);
            });
        }

        /// <summary>
        /// Staff approval runs the same path as auto-approval, so the same pending-status check and
        /// transaction apply.
        /// </summary>
        public static Dictionary<string, object> Approve(Session s, Dictionary<string, object> b)
        { return ApplyOrder(s, (long)Alfa.J.Num(b, "id")); }

        public static Dictionary<string, object> Reject(Session s, Dictionary<string, object> b)
        {
            // Works for orders and calls alike: a pending order becomes 'reddedildi' and a pending
            // call 'tamam', each with user, time and a reason clipped to 120 characters; handled
            // rows give 409.
            var id = (long)Alfa.J.Num(b, "id");
            var st = s.T.Tx(() =>
            {
                var q = s.T.Get("SELECT id,status,kind FROM qr_orders WHERE id=?", id);
                if (q == null) throw new PosError(404, "QR sipariş bulunamadı.");
                if (S(q["status"]) != "bekliyor") throw new PosError(409, "Bu kayıt zaten işlenmiş.");
                var durum = S(q["kind"]) == "siparis" ? "reddedildi" : "tamam";
                s.T.Run("UPDATE qr_orders SET status=?, done_at=?, done_by=?, reason=? WHERE id=?",
                    durum, Schema.Now(), s.UserName, Alfa.J.Clip(Alfa.J.S(b, "reason"), 120), id);
                return durum;
            });
            // The hub event is sent only after the transaction returns, so a failed update
            // announces nothing.
            Hub.Publish(s.T.Code, "qrUpdate", Alfa.J.Obj("id", id, "status", st));
            return Alfa.J.Obj("ok", true, "status", st);
        }

        // --------------- karekod & ayarlar ---------------

        public static Dictionary<string, object> Codes(Session s, int port)
        {
            s.Need("manage", "QR karekodları");
            var db = s.T;
            // Lists active tables placed on grid screens, in screen order and then position on the
            // screen.
            var tables = db.All(@"SELECT e.id, e.name, es.name AS screen, es.sort AS ssort, se.sort AS esort FROM screen_entities se
                JOIN entity_screens es ON es.id=se.screen_id JOIN entities e ON e.id=se.entity_id WHERE es.mode='grid' AND IFNULL(e.active,1)=1 ORDER BY es.sort, es.id, se.sort");
            var tok = db.All("SELECT entity_id, token FROM qr_tables").ToDictionary(r => L(r["entity_id"]), r => S(r["token"]));
            var list = new List<object>(); var seen = new HashSet<long>();
            foreach (var t in tables)
            {
                var id = L(t["id"]);
                if (!seen.Add(id)) continue;          // bir masa birden çok ekranda olabilir
                string tk;
                // A table without a token gets a random one stored on first listing, so loading
                // this list is what issues codes.
                if (!tok.TryGetValue(id, out tk))
                {
                    tk = Alfa.Crypto.RandomHex(8);
                    db.Upsert("qr_tables", new[] { "entity_id" }, new[] { "entity_id", "token", "created_at" }, id, tk, Schema.Now());
                }
                list.Add(Alfa.J.Obj("entityId", id, "name", S(t["name"]), "screen", S(t["screen"]), "token", tk));
            }
            var tn = Tenants.Default();
            // short is true when this tenant is the default one; ResolveTenant falls back to the
            // default for an empty code, so its links work without the business code.
            return Alfa.J.Obj("tables", list, "tenant", db.Code, "short", tn != null && S(tn["code"]) == db.Code,
                "lanOk", App.LanOk, "urls", Sistem.LanUrls(port).Cast<object>().ToList(),
                "settings", Settings(db));
        }

        // QR adresi sızdıysa: masanın token'ı yenilenir, eski karekod
        // sunucu cevabında "geçersiz/yenilenmiş" döner.
        public static Dictionary<string, object> Regenerate(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "QR karekod yenileme");
            // The upsert overwrites the table's token, so the old code stops matching at once; the
            // entity must exist but need not be on any screen.
            var eid = (long)Alfa.J.Num(b, "entityId");
            if (s.T.Get("SELECT id FROM entities WHERE id=?", eid) == null) throw new PosError(404, "Masa bulunamadı.");
            var tok = Alfa.Crypto.RandomHex(8);
            s.T.Upsert("qr_tables", new[] { "entity_id" }, new[] { "entity_id", "token", "created_at" }, eid, tok, Schema.Now());
            return Alfa.J.Obj("ok", true, "token", tok);
        }

        /// <summary>
        /// Turkish culture used by Norm for case folding.
        /// </summary>
        static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        // QR kategori listesi (yönetici): menü kategorileri + ürün sayısı + şu an gizli mi.
        // Aynı adlı kategoriler birleştirilir.
        public static Dictionary<string, object> Kategoriler(Session s)
        {
            s.Need("manage", "QR kategorileri");
            var db = s.T;
            var gizli = GizliKat(db);
            var katlar = new List<object>();
            var sayac = new Dictionary<string, Dictionary<string, object>>();
            // Item counts come from sm_items for each category across all screen menus, ordered by
            // menu, sort and id, so the first spelling seen is the one shown.
            foreach (var o in db.All("SELECT c.name, (SELECT COUNT(*) FROM sm_items i WHERE i.category_id=c.id) AS n FROM sm_categories c ORDER BY c.menu_id, c.sort, c.id"))
            {
                var ad = S(o["name"]).Trim(); var k = Norm(ad); if (k.Length == 0) continue;
                Dictionary<string, object> e;
                // Same normalised name means counts add up: "Tatlılar" with 4 items in one menu
                // and "TATLILAR" with 3 in another give one entry "Tatlılar" with 7.
                if (sayac.TryGetValue(k, out e)) e["urun"] = L(e["urun"]) + L(o["n"]);
                else { e = Alfa.J.Obj("ad", ad, "urun", L(o["n"]), "gizli", gizli.Contains(k)); sayac[k] = e; katlar.Add(e); }
            }
            // gizliSayi counts listed names that are hidden; stored hidden names with no matching
            // category are not counted.
            return Alfa.J.Obj("kategoriler", katlar, "gizliSayi", sayac.Values.Count(x => (bool)x["gizli"]));
        }

        static Dictionary<string, object> Settings(TenantDb db)
        {
            // Switches read as on unless stored as "0"; the card includes the Wi-Fi fields because
            // this view is for managers.
            return Alfa.J.Obj("aktif", On(db, "qr_aktif"), "siparis", On(db, "qr_siparis"), "onay", On(db, "qr_onay"),
                "fiyat", On(db, "qr_fiyat"), "genel", On(db, "qr_genel"),
                "telefon", db.Setting("qr_telefon", ""), "bilgi", Bilgi(db));
        }

        public static Dictionary<string, object> SaveSettings(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "QR menü ayarları");
            // Only switches present in the body change, each stored as "1" or "0".
            foreach (var k in new[] { "aktif", "siparis", "onay", "fiyat", "genel" })
                if (b.ContainsKey(k)) s.T.SetSetting("qr_" + k, Alfa.J.IsTrue(b, k) ? "1" : "0");
            // The phone keeps digits, plus, parentheses, spaces and hyphens, then is trimmed and
            // clipped to 24 characters.
            if (b.ContainsKey("telefon")) s.T.SetSetting("qr_telefon", Alfa.J.Clip(Regex.Replace(Alfa.J.S(b, "telefon") ?? "", @"[^0-9+() \-]", "").Trim(), 24));
            if (b.ContainsKey("gizliKategoriler"))
            {
                // Gizli kategori adları: küçük/büyük harf duyarsız tekilleştir, 500 ile sınırla.
                var liste = new List<object>(); var gorulen = new HashSet<string>();
                foreach (var x in Alfa.J.LL(Alfa.J.Get(b, "gizliKategoriler")))
                {
                    var t = Alfa.J.Clip(Convert.ToString(x, CultureInfo.InvariantCulture).Trim(), 100);
                    // Names are trimmed and clipped to 100 characters, duplicates by Norm are
                    // dropped keeping the first spelling, and at most 500 are stored; an empty
                    // list unhides every category.
                    if (t.Length > 0 && gorulen.Add(Norm(t)) && liste.Count < 500) liste.Add(t);
                }
                s.T.SetSetting("qr_gizli_kat", Alfa.J.Str(liste));
                Alfa.Log.Write("[qr] gizli kategoriler: " + (liste.Count == 0 ? "yok" : Alfa.J.Clip(string.Join(", ", liste.Cast<string>()), 200)) + " (" + s.UserName + ")");
            }
            // The whole card is rebuilt from the BilgiAlan keys, so a field missing from the body
            // is stored empty and unknown keys are dropped.
            if (Alfa.J.Get(b, "bilgi") is Dictionary<string, object> bi)
            {
                var clean = new Dictionary<string, object>();
                foreach (var k in BilgiAlan)
                {
                    // Control characters and angle brackets are removed, and a value containing
                    // javascript: or data: anywhere is blanked.
                    var v = Regex.Replace(Alfa.J.S(bi, k) ?? "", @"[\u0000-\u0008\u000B\u000C\u000E-\u001F<>]", "").Trim();
                    if (v.IndexOf("javascript:", StringComparison.OrdinalIgnoreCase) >= 0
                        || v.IndexOf("data:", StringComparison.OrdinalIgnoreCase) >= 0) v = "";
                    // renk must be exactly # plus six hex digits, such as "#1a2B3c", or it is
                    // blanked; acilis is stored as "0" only for "0", otherwise as "1".
                    if (k == "renk" && !Regex.IsMatch(v, @"^#[0-9a-fA-F]{6}$")) v = "";
                    if (k == "acilis") v = v == "0" ? "0" : "1";
                    // Length limits: adres 240, saatler 300, every other field 160.
                    clean[k] = Alfa.J.Clip(v, k == "adres" ? 240 : k == "saatler" ? 300 : 160);
                }
                s.T.SetSetting("qr_bilgi", Alfa.J.Str(clean));
            }
            return Settings(s.T);
        }
    }
}
