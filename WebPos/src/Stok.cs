/*
 * Keeps inventory for the POS. It stores stock items, per-product recipes that turn each sale into
 * ingredient use, and movements (purchases, waste, counts) in stok_hareket. Api is the one HTTP
 * entry: it checks the module switch and view rights, then sends each sub-path to a handler.
 * Handlers write movements, post supplier entries through Cari, log through Adisyon.Audit and
 * publish a "stok" config change on Hub. Stock levels are never stored. Seviyeler rebuilds them on
 * every call from each item's last count, the movements after it and recipe-weighted sales, and
 * Durum, Sayim and Ozet all read them from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alfa;
using M = Alfa.J;

namespace WebPos
{
    /// <summary>
    /// Stok ve reçete. ① Ürüne malzeme ve porsiyon listesi → her satışta stok düşer.
    /// ② Seviye = son sayım + girişler − fireler − satışlar; rapor reçete maliyetinden kâr hesaplar.
    /// ③ Stok girişi opsiyonel tedarikçi/kasa bağıyla Cari'ye gider.
    /// Seviyenin kaynağı iki kere yazılmadı: Sayim de Seviyeler'i okur.
    /// </summary>
    public static class Stok
    {
        /// <summary>
        /// Allowed units. KalemKaydet replaces any unit not in this list with "adet", and Durum
        /// sends the list to the client.
        /// </summary>
        public static readonly string[] Birimler = { "kg", "gr", "lt", "ml", "adet", "paket", "kutu", "porsiyon" };
        /// <summary>
        /// Waste reasons offered to the client through Durum. Fire does not check neden against
        /// this list; it only clips it to 60 characters.
        /// </summary>
        public static readonly string[] FireNedenleri = { "Bozuldu / bayatladı", "Son kullanma tarihi", "Döküldü / kırıldı",
            "Yanlış hazırlandı", "Personel yemeği", "Diğer" };

        /// <summary>
        /// Schema run by EnsureSchema. In stok_recete an empty porsiyon means the recipe covers
        /// every portion of the product. stok_hareket.tur holds giris, fire or sayim, and iptal=1
        /// hides a row from every level and report query. The orders(date) index serves the
        /// date-filtered sales queries in Seviyeler and Rapor.
        /// </summary>
        public const string Ddl =
 @"CREATE TABLE IF NOT EXISTS stok_kalem(id INTEGER PRIMARY KEY, ad TEXT NOT NULL, birim TEXT DEFAULT 'kg', grup TEXT DEFAULT '', maliyet REAL DEFAULT 0, kritik REAL DEFAULT 0, aktif INTEGER DEFAULT 1, sira INTEGER DEFAULT 0, barkod TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS stok_recete(id INTEGER PRIMARY KEY, menu_item_id INTEGER NOT NULL, porsiyon TEXT DEFAULT '', kalem_id INTEGER NOT NULL, miktar REAL DEFAULT 0);
CREATE INDEX IF NOT EXISTS ix_stok_recete_urun ON stok_recete(menu_item_id);
CREATE TABLE IF NOT EXISTS stok_hareket(id INTEGER PRIMARY KEY, tarih TEXT, wp_id INTEGER DEFAULT 0, kalem_id INTEGER NOT NULL, tur TEXT NOT NULL, miktar REAL DEFAULT 0, onceki REAL DEFAULT 0, birim_fiyat REAL DEFAULT 0, tutar REAL DEFAULT 0, belge TEXT DEFAULT '', grup_no TEXT DEFAULT '', hesap TEXT DEFAULT '', aciklama TEXT DEFAULT '', kullanici TEXT DEFAULT '', iptal INTEGER DEFAULT 0, iptal_eden TEXT DEFAULT '');
CREATE INDEX IF NOT EXISTS ix_stok_hareket_kalem ON stok_hareket(kalem_id);
CREATE INDEX IF NOT EXISTS ix_order_date ON orders(date);";

        /// Stok işleyen satış filtresi (düş bayrağı + iptal/iade dışı)
        const string SatisFiltre = "IFNULL(o.decrease_inventory,1)=1 AND o.states NOT LIKE '%\"Void\"%' AND t.states NOT LIKE '%Cancelled%'";

        /// <summary>
        /// Converters for database cells. null and DBNull become 0, and conversion uses the
        /// invariant culture, so results do not depend on the server locale.
        /// </summary>
        static long L(object o) { return o == null || o is DBNull ? 0 : Convert.ToInt64(o, System.Globalization.CultureInfo.InvariantCulture); }
        static double D(object o) { return o == null || o is DBNull ? 0 : Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Same rule for text: null or DBNull becomes an empty string.
        /// </summary>
        static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rounds money to 2 places with ties away from zero, so R2(0.125) gives 0.13, not the
        /// banker's 0.12.
        /// </summary>
        static double R2(double d) { return Math.Round(d, 2, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Rounds quantities to 3 places, the precision used for every stored miktar and every
        /// returned level.
        /// </summary>
        static double R3(double d) { return Math.Round(d, 3, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Drops trailing zeros for the audit text: 1.5 becomes "1.5" and 2.0 becomes "2".
        /// </summary>
        static string F(double d) { return d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Runs the whole DDL in one Exec. Every statement is IF NOT EXISTS, so repeated calls are
        /// harmless.
        /// </summary>
        public static void EnsureSchema(TenantDb t) { t.Db.Exec(Ddl); }

        /// <summary>Stok başlangıcı: ilk çağrıda kaydedilir.
        /// Tek seferlik; sonra değişmez.</summary>
        public static string Baslangic(TenantDb db)
        {
            // Reads the stored start instant. Items that were never counted take their level from
            // sales after this instant only, so sales made before the module was first used do not
            // reduce stock.
            string b = db.Setting("stok_baslangic", "");
            // On the first call the current time is saved. Every later call returns that saved
            // value, so the start point never moves.
            if (b.Length == 0) { b = Schema.Now(); db.SetSetting("stok_baslangic", b); }
            return b;
        }

        /// <summary>
        /// Every /api/stok call fails with 409 while the "stok" module is switched off.
        /// </summary>
        static void Acik(TenantDb db) { if (!Cari.ModulAcik(db, "stok")) throw new PosError(409, "Stok modülü kapalı (Ana Menü → Modüller'den açılır)."); }

        /// <summary>
        /// Returns the id of the newest work period that has no end time, or 0 when no day is open.
        /// Movements store this value as wp_id.
        /// </summary>
        static long AcikGun(TenantDb db)
        {
            // A NULL or empty end_at both count as open. If several are open, the highest id wins.
            Dictionary<string, object> g = db.Get("SELECT id FROM work_periods WHERE end_at IS NULL OR end_at='' ORDER BY id DESC LIMIT 1");
            return g == null ? 0 : L(g["id"]);
        }

        /// <summary>
        /// View access is enough to read status, recipes, history and reports. Any one of manage,
        /// reports or workperiod grants it.
        /// </summary>
        static void Gorur(Session s)
        {
            if (!s.Can("manage") && !s.Can("reports") && !s.Can("workperiod"))
                throw new PosError(403, "\"" + s.UserName + "\" için yetki yok: stok");
        }

        /// <summary>Hareket girmek (giriş / fire / sayım): Mal Alımı (workperiod) yeter.</summary>
        static void Islem(Session s, string ne)
        {
            // Recording movements needs manage or workperiod. The reports right alone can view
            // stock but cannot change it.
            if (!s.Can("manage") && !s.Can("workperiod"))
                throw new PosError(403, "\"" + s.UserName + "\" için yetki yok: " + ne);
        }

        // ─── Hesap ──────────────────────────────────────────────────

        /// <summary>Reçeteler: ürün → porsiyon(boş=tüm porsiyonlar) → [(kalem, miktar)].</summary>
        static Dictionary<long, Dictionary<string, List<KeyValuePair<long, double>>>> Receteler(TenantDb db)
        {
            // Reads all recipe rows once into product → portion → list of (item id, quantity per
            // sold unit). Seviyeler, ReceteListe and Rapor then look recipes up in memory with no
            // query per order.
            Dictionary<long, Dictionary<string, List<KeyValuePair<long, double>>>> r = new Dictionary<long, Dictionary<string, List<KeyValuePair<long, double>>>>();
            foreach (Dictionary<string, object> x in db.All("SELECT menu_item_id, porsiyon, kalem_id, miktar FROM stok_recete"))
            {
                long m = L(x["menu_item_id"]);
                string p = S(x["porsiyon"]);
                Dictionary<string, List<KeyValuePair<long, double>>> per;
                // The inner dictionaries are created on first sight, so a product appears only if
                // it has at least one recipe row.
                if (!r.TryGetValue(m, out per)) r[m] = per = new Dictionary<string, List<KeyValuePair<long, double>>>();
                List<KeyValuePair<long, double>> l;
                if (!per.TryGetValue(p, out l)) per[p] = l = new List<KeyValuePair<long, double>>();
                // Rows keep their table order. ReceteKaydet already removes repeated items within
                // one product and portion.
                l.Add(new KeyValuePair<long, double>(L(x["kalem_id"]), D(x["miktar"])));
            }
            return r;
        }

        /// <summary>
        /// Finds the recipe that applies to a sale. It returns null when the product has no recipe
        /// at all, or when neither the exact portion nor the "" catch-all has rows.
        /// </summary>
        static List<KeyValuePair<long, double>> ReceteBul(Dictionary<long, Dictionary<string, List<KeyValuePair<long, double>>>> rec, long urun, string porsiyon)
        {
            Dictionary<string, List<KeyValuePair<long, double>>> per;
            if (!rec.TryGetValue(urun, out per)) return null;
            List<KeyValuePair<long, double>> l;
            // An exact portion match wins first. A null portion is treated as "".
            if (per.TryGetValue(porsiyon ?? "", out l) && l.Count > 0) return l;
            // Fallback: a product with only a "" recipe uses it for every portion. For example,
            // "Large" with no rows of its own falls back to the generic list.
            if (per.TryGetValue("", out l) && l.Count > 0) return l;
            return null;
        }

        /// <summary>Seviye = son sayım + sonraki girişler − sonraki fireler − sonraki satışlar.
        /// Sonraki = son sayım yapılan kalemlerde sayımdan sonrası, diğerlerinde başlangıçtan sonrası.
        /// Hesap her seferinden önce yeniden kurulur: sonradan reçete eklenen ürünler de geçmişe eklenir.</summary>
        public static Dictionary<long, double> Seviyeler(TenantDb db)
        {
            // Reading the start date here also sets it on the first call, so a level query can
            // stand alone.
            string bas = Baslangic(db);
            Dictionary<long, double> lvl = new Dictionary<long, double>();
            Dictionary<long, string> baslangicTarihi = new Dictionary<long, string>();
            Dictionary<long, long> sayimId = new Dictionary<long, long>();
            // Every item starts at 0 with the global start date and count id 0. Items that were
            // never counted therefore add up everything after Baslangic.
            foreach (Dictionary<string, object> k in db.All("SELECT id FROM stok_kalem")) { long id = L(k["id"]); lvl[id] = 0; baslangicTarihi[id] = bas; sayimId[id] = 0; }

            // Son sayım
            foreach (Dictionary<string, object> h in db.All("SELECT id, kalem_id, tarih, miktar FROM stok_hareket WHERE tur='sayim' AND iptal=0 ORDER BY id"))
            { long id = L(h["kalem_id"]); if (lvl.ContainsKey(id)) { lvl[id] = D(h["miktar"]); baslangicTarihi[id] = S(h["tarih"]); sayimId[id] = L(h["id"]); } }

            // Son sayımdan sonraki giriş-fire hareketleri
            foreach (Dictionary<string, object> h in db.All("SELECT id, kalem_id, tur, miktar FROM stok_hareket WHERE iptal=0 AND tur<>'sayim'"))
            {
                long id = L(h["kalem_id"]);
                // Skips movements whose id is not greater than the item's last count id. A
                // purchase recorded before a count is already inside the counted amount and must
                // not be added twice.
                if (!lvl.ContainsKey(id) || L(h["id"]) <= sayimId[id]) continue;
                string tur = S(h["tur"]);
                double mk = D(h["miktar"]);
                // Purchases add stock and waste subtracts it. Rows with tur "duzelt" also add. Any
                // other tur is ignored here.
                if (tur == "giris" || tur == "duzelt") lvl[id] += mk;
                else if (tur == "fire") lvl[id] -= mk;
            }

            // Satışlar
            Dictionary<long, Dictionary<string, List<KeyValuePair<long, double>>>> rec = Receteler(db);
            // With no recipes at all, sales cannot consume anything, so the order queries are
            // skipped.
            if (rec.Count > 0)
            {
                // Her farklı başlangıç tarihi için o tarihten sonraki satış adetleri çekilir,
                // yalnızca o başlangıca sahip kalemlere uygulanır.
                foreach (string t in baslangicTarihi.Values.Distinct())
                {
                    // Sales are applied per distinct base date. This set holds the items whose
                    // base is t, and only they are reduced by sales since t. This lets each item's
                    // count act as its own cut-off.
                    HashSet<long> hesapli = new HashSet<long>(baslangicTarihi.Where(x => x.Value == t).Select(x => x.Key));
                    // Sums sold quantity per product and portion at or after t, with voided orders
                    // and cancelled tickets removed by SatisFiltre. The comparison is on the
                    // stored date strings.
                    foreach (Dictionary<string, object> o in db.All("SELECT o.menu_item_id AS mid, o.portion AS por, SUM(o.qty) AS q FROM orders o JOIN tickets t ON t.id=o.ticket_id WHERE o.date>=? AND " + SatisFiltre + " GROUP BY o.menu_item_id, o.portion", t))
                    {
                        // Sales lines with no matching recipe consume nothing.
                        List<KeyValuePair<long, double>> l = ReceteBul(rec, L(o["mid"]), S(o["por"]));
                        if (l == null) continue;
                        double q = D(o["q"]);
                        // Worked case: item counted at 10 kg, then a purchase of 5 and waste of 1,
                        // then 4 portions sold with 0.5 kg each. The level is 10+5−1−4×0.5 = 12.
                        // Levels can go negative when sales exceed recorded stock.
                        foreach (KeyValuePair<long, double> kv in l) if (hesapli.Contains(kv.Key)) lvl[kv.Key] -= q * kv.Value;
                    }
                }
            }
            // Rounding to 3 places removes floating-point residue from the repeated subtraction.
            return lvl.ToDictionary(x => x.Key, x => R3(x.Value));
        }

        // ─── /api/stok/* ────────────────────────────────────────────

        public static Dictionary<string, object> Api(Session s, Alfa.Req req, string path)
        {
            // The tenant database comes from the session, so every handler works on the caller's
            // own tenant.
            TenantDb db = s.T;
            // Strips the "/api/stok/" prefix (10 characters). "/api/stok/giris" gives "giris", and
            // "/api/stok" or "/api/stok/" gives "" (status).
            string altYol = path.Length > 9 ? path.Substring(10) : "";
            bool post = req.Method == "POST";
            // The module switch is checked before rights, so a closed module answers 409 even to
            // users without stock rights.
            Acik(db);
            Gorur(s);
            // Write endpoints do their own stricter checks (Need("manage") or Islem). A GET to a
            // POST-only path breaks out of the switch and ends in 404.
            switch (altYol)
            {
                case "": return Durum(s);
                case "kalem": if (post) return KalemKaydet(s, req.JsonBody(1000000)); break;
                case "kalem-sil": if (post) return KalemSil(s, req.JsonBody(1000000)); break;
                case "receteler": return ReceteListe(db);
                case "recete":
                    if (post) return ReceteKaydet(s, req.JsonBody(1000000));
                    return Recete(db, L(M.NumOr(req.Q("urun"), 0)));
                case "giris": if (post) return Giris(s, req.JsonBody(1000000)); break;
                case "fire": if (post) return Fire(s, req.JsonBody(1000000)); break;
                case "sayim": if (post) return Sayim(s, req.JsonBody(1000000)); break;
                case "hareketler":
                    // Missing query values become "". Hareketler then falls back to its default
                    // date range and to no type filter.
                    return Hareketler(db, req.Q("from") ?? "", req.Q("to") ?? "", L(M.NumOr(req.Q("kalem"), 0)), req.Q("tur") ?? "");
                case "iptal": if (post) return Iptal(s, req.JsonBody(1000000)); break;
                case "rapor": return Rapor(db, req.Q("from") ?? "", req.Q("to") ?? "");
            }
            throw new PosError(404, "Bulunamadı.");
        }

        /// <summary>
        /// Builds the client row for one item. Items missing from lvl read as level 0, and items
        /// never counted get an empty sonSayim.
        /// </summary>
        static Dictionary<string, object> KalemJson(Dictionary<string, object> k, Dictionary<long, double> lvl, Dictionary<long, string> sonSayim)
        {
            long id = L(k["id"]);
            double s;
            lvl.TryGetValue(id, out s);
            string sayim;
            sonSayim.TryGetValue(id, out sayim);
            double kritik = D(k["kritik"]);
            double mal = D(k["maliyet"]);
            return M.Obj("id", id, "ad", S(k["ad"]), "birim", S(k["birim"]), "grup", S(k["grup"]),
                "maliyet", mal, "kritik", kritik, "aktif", L(k["aktif"]) == 1, "sira", L(k["sira"]), "barkod", S(k["barkod"]),
                "mevcut", s, "deger", R2(Math.Max(0, s) * mal), "durum", s <= 0 ? "yok" : (kritik > 0 && s <= kritik) ? "kritik" : "iyi", "sonSayim", sayim ?? "");
        }

        public static Dictionary<string, object> Durum(Session s)
        {
            TenantDb db = s.T;
            Dictionary<long, double> lvl = Seviyeler(db);
            Dictionary<long, string> sonSayim = new Dictionary<long, string>();
            // The latest non-cancelled count time per item feeds sonSayim.
            foreach (Dictionary<string, object> h in db.All("SELECT kalem_id, MAX(tarih) AS t FROM stok_hareket WHERE tur='sayim' AND iptal=0 GROUP BY kalem_id"))
                sonSayim[L(h["kalem_id"])] = S(h["t"]);
            // Items are sorted by group, then sira, then name, which is the order the client shows
            // them in.
            List<Dictionary<string, object>> kal = db.All("SELECT * FROM stok_kalem ORDER BY grup, sira, ad").Select(k => KalemJson(k, lvl, sonSayim)).ToList();
            HashSet<long> recetedeKullanilan = new HashSet<long>(db.All("SELECT DISTINCT kalem_id FROM stok_recete").Select(r => L(r["kalem_id"])));
            // The recetede flag marks items used by any recipe.
            foreach (Dictionary<string, object> k in kal) k["recetede"] = recetedeKullanilan.Contains(L(k["id"]));
            // Totals and critical counts include active items only. Passive items are still
            // listed.
            List<Dictionary<string, object>> aktif = kal.Where(k => M.IsTrue(k, "aktif")).ToList();
            return M.Obj(
                "kalemler", kal.Cast<object>().ToList(),
                "gruplar", kal.Select(k => M.S(k, "grup")).Where(g => g.Length > 0).Distinct().OrderBy(g => g).Cast<object>().ToList(),
                "birimler", Birimler.Cast<object>().ToList(),
                "fireNedenleri", FireNedenleri.Cast<object>().ToList(),
                "toplamDeger", R2(aktif.Sum(k => D(k["deger"]))),
                "kritik", aktif.Count(k => M.S(k, "durum") != "iyi" && (D(k["kritik"]) > 0 || D(k["mevcut"]) < 0)),
                "baslangic", Baslangic(db),
                "cariAcik", Cari.ModulAcik(db, "cari"),
                "gunAcik", AcikGun(db) > 0,
                "yetki", M.Obj("yonet", s.Can("manage"), "islem", s.Can("manage") || s.Can("workperiod")));
        }

        /// <summary>
        /// Creates an item when id is 0 or missing, otherwise updates it. Needs manage.
        /// </summary>
        public static Dictionary<string, object> KalemKaydet(Session s, Dictionary<string, object> b)
        {
            TenantDb db = s.T;
            s.Need("manage", "stok kalemi ekleme / düzenleme");
            long id = (long)M.NumOr(M.Get(b, "id"), 0);
            string ad = M.Clip(M.S(b, "ad"), 80).Trim();
            if (ad.Length == 0) throw new PosError(400, "Kalem adı gerekli.");
            string birim = M.S(b, "birim");
            // Unknown units become "adet" instead of being rejected.
            if (Array.IndexOf(Birimler, birim) < 0) birim = "adet";
            double mal = M.Num(b, "maliyet"), kritik = M.Num(b, "kritik");
            // Non-finite or negative cost or threshold become 0.
            if (!M.Finite(mal) || mal < 0) mal = 0;
            if (!M.Finite(kritik) || kritik < 0) kritik = 0;
            // Names must be unique regardless of case. The item's own id is excluded, so saving an
            // item under its current name passes.
            Dictionary<string, object> dup = db.Get("SELECT id FROM stok_kalem WHERE LOWER(ad)=LOWER(?) AND id<>?", ad, id);
            if (dup != null) throw new PosError(400, "\"" + ad + "\" adlı stok kalemi zaten var.");
            // Cost keeps 4 decimals and threshold keeps 3. aktif defaults to true unless the body
            // sends false.
            object[] args = { ad, birim, M.Clip(M.S(b, "grup"), 40).Trim(), Math.Round(mal, 4), R3(kritik), M.NotFalse(b, "aktif") ? 1 : 0, (long)M.NumOr(M.Get(b, "sira"), 0), M.Clip(M.S(b, "barkod"), 40).Trim() };
            if (id > 0)
            {
                // An update to an id that does not exist answers 404 instead of silently creating
                // a row.
                if (db.Get("SELECT id FROM stok_kalem WHERE id=?", id) == null) throw new PosError(404, "Kalem bulunamadı.");
                db.Run("UPDATE stok_kalem SET ad=?, birim=?, grup=?, maliyet=?, kritik=?, aktif=?, sira=?, barkod=? WHERE id=?", args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7], id);
            }
            else id = db.Insert("INSERT INTO stok_kalem(ad,birim,grup,maliyet,kritik,aktif,sira,barkod) VALUES(?,?,?,?,?,?,?,?)", args);
            // A non-empty, finite, non-negative ilkMiktar is recorded as a count movement. Through
            // Seviyeler it becomes the item's new base level. This happens on edits as well as on
            // creation.
            double ilk = M.Num(b, "ilkMiktar");
            // Checking the raw text keeps an empty field from becoming an opening count of 0.
            if (M.Has(b, "ilkMiktar") && M.S(b, "ilkMiktar").Trim().Length > 0 && M.Finite(ilk) && ilk >= 0)
                db.Insert("INSERT INTO stok_hareket(tarih,wp_id,kalem_id,tur,miktar,onceki,aciklama,kullanici) VALUES(?,?,?,?,?,?,?,?)",
                    Schema.Now(), AcikGun(db), id, "sayim", R3(ilk), 0, "Açılış miktarı", s.UserName);
            Adisyon.Audit(db, s, "Stok kalemi", ad);
            // Connected clients get a "stok" config event so they can reload stock data.
            Hub.Publish(db.Code, "config", M.Obj("table", "stok"));
            return M.Obj("ok", true, "id", id);
        }

        /// <summary>
        /// Removes an item. Needs manage.
        /// </summary>
        public static Dictionary<string, object> KalemSil(Session s, Dictionary<string, object> b)
        {
            TenantDb db = s.T;
            s.Need("manage", "stok kalemi silme");
            long id = (long)M.NumOr(M.Get(b, "id"), 0);
            Dictionary<string, object> k = db.Get("SELECT * FROM stok_kalem WHERE id=?", id);
            if (k == null) throw new PosError(404, "Kalem bulunamadı.");
            // An item with any movement, cancelled ones included, is only deactivated, so history
            // keeps its item name and unit. Its recipe rows stay.
            bool hareketli = db.Get("SELECT id FROM stok_hareket WHERE kalem_id=? LIMIT 1", id) != null;
            // Recipe rows are counted before any delete, so the response reports how many rows the
            // item had in recipes.
            int receteSatirSayisi = db.All("SELECT id FROM stok_recete WHERE kalem_id=?", id).Count;
            if (hareketli) db.Run("UPDATE stok_kalem SET aktif=0 WHERE id=?", id); // hareketli: tarihçeyi kırma, pasife al
            else { db.Run("DELETE FROM stok_recete WHERE kalem_id=?", id); db.Run("DELETE FROM stok_kalem WHERE id=?", id); }
            Adisyon.Audit(db, s, hareketli ? "Stok kalemi pasif" : "Stok kalemi silindi", S(k["ad"]));
            Hub.Publish(db.Code, "config", M.Obj("table", "stok"));
            return M.Obj("ok", true, "pasif", hareketli, "receteSatiri", receteSatirSayisi);
        }

        static Dictionary<long, double> Maliyetler(TenantDb db)
        {
            // Current unit cost per item id. Recipe costs and reports always use today's cost, not
            // the price in force at the time of sale.
            return db.All("SELECT id, maliyet FROM stok_kalem").ToDictionary(r => L(r["id"]), r => D(r["maliyet"]));
        }

        /// <summary>
        /// Cost of one sold unit: the sum of quantity × unit cost over the recipe lines. Items
        /// missing from the cost map add 0, and a null recipe costs 0.
        /// </summary>
        static double Maliyet(List<KeyValuePair<long, double>> l, Dictionary<long, double> ml)
        {
            if (l == null) return 0;
            double t = 0;
            foreach (KeyValuePair<long, double> kv in l) { double m; ml.TryGetValue(kv.Key, out m); t += kv.Value * m; }
            return t;
        }

        /// <summary>Ürünler (menü öğeleri) + porsiyonları + kategorisi.</summary>
        static List<Dictionary<string, object>> Urunler(TenantDb db)
        {
            // Maps each product to the name of its first category, by category sort then id.
            // Products outside any category fall back to group_code.
            Dictionary<long, string> kat = new Dictionary<long, string>();
            foreach (Dictionary<string, object> r in db.All("SELECT si.menu_item_id AS mid, c.name FROM sm_items si JOIN sm_categories c ON c.id=si.category_id ORDER BY c.sort, c.id"))
            { long m = L(r["mid"]); if (!kat.ContainsKey(m)) kat[m] = S(r["name"]); }
            // Portions are grouped per product in sort order. The temporary "_p" key below carries
            // them to ReceteListe, which removes it.
            Dictionary<long, List<Dictionary<string, object>>> por = db.All("SELECT menu_item_id, name, price FROM portions ORDER BY sort, id")
                .GroupBy(r => L(r["menu_item_id"])).ToDictionary(g => g.Key, g => g.ToList());
            return db.All("SELECT id, name, group_code, active FROM menu_items ORDER BY name").Select(r =>
            {
                long id = L(r["id"]);
                string k;
                kat.TryGetValue(id, out k);
                List<Dictionary<string, object>> p;
                por.TryGetValue(id, out p);
                return M.Obj("id", id, "ad", S(r["name"]), "kategori", k ?? S(r["group_code"]), "aktif", L(r["active"]) == 1, "_p", p ?? new List<Dictionary<string, object>>());
            }).ToList();
        }

        /// <summary>
        /// Lists every product with cost and margin per portion, plus the item list, for the recipe
        /// editor.
        /// </summary>
        public static Dictionary<string, object> ReceteListe(TenantDb db)
        {
            Dictionary<long, Dictionary<string, List<KeyValuePair<long, double>>>> rec = Receteler(db);
            Dictionary<long, double> ml = Maliyetler(db);
            List<object> urunler = Urunler(db).Select(u =>
            {
                long id = L(u["id"]);
                List<Dictionary<string, object>> porler = (List<Dictionary<string, object>>)u["_p"];
                u.Remove("_p");
                u["porsiyonlar"] = porler.Select(p =>
                {
                    // Each portion gets the recipe that would apply to its sales, so portions
                    // without their own rows show the cost of the "" recipe.
                    List<KeyValuePair<long, double>> l = ReceteBul(rec, id, S(p["name"]));
                    double mal = Maliyet(l, ml), fiy = D(p["price"]);
                    // Margin percent is given only when the price is positive and a recipe exists.
                    // Example: price 50 and cost 20 give kar 30 and karYuzde 60.0. Without a
                    // recipe, karYuzde is 0 and recete is false.
                    return (object)M.Obj("ad", S(p["name"]), "fiyat", R2(fiy), "maliyet", R2(mal), "kar", R2(fiy - mal), "karYuzde", fiy > 0 && l != null ? Math.Round((fiy - mal) / fiy * 100, 1) : 0, "recete", l != null);
                }).ToList();
                // receteVar is true if the product has recipe rows under any portion key,
                // including "".
                u["receteVar"] = rec.ContainsKey(id);
                return (object)u;
            }).ToList();
            return M.Obj("urunler", urunler,
                "kalemler", db.All("SELECT id, ad, birim, maliyet, aktif FROM stok_kalem ORDER BY ad").Select(k => (object)M.Obj("id", L(k["id"]), "ad", S(k["ad"]), "birim", S(k["birim"]), "maliyet", D(k["maliyet"]), "aktif", L(k["aktif"]) == 1)).ToList());
        }

        public static Dictionary<string, object> Recete(TenantDb db, long urun)
        {
            // Returns one product's raw recipe rows for editing. An unknown product answers 404.
            Dictionary<string, object> u = db.Get("SELECT id, name FROM menu_items WHERE id=?", urun);
            if (u == null) throw new PosError(404, "Ürün bulunamadı.");
            Dictionary<long, double> ml = Maliyetler(db);
            return M.Obj("urun", M.Obj("id", urun, "ad", S(u["name"])),
                "porsiyonlar", db.All("SELECT name, price FROM portions WHERE menu_item_id=? ORDER BY sort, id", urun).Select(p => (object)M.Obj("ad", S(p["name"]), "fiyat", R2(D(p["price"])))).ToList(),
                "satirlar", db.All("SELECT porsiyon, kalem_id, miktar FROM stok_recete WHERE menu_item_id=? ORDER BY id", urun).Select(r =>
                {
                    double m;
                    ml.TryGetValue(L(r["kalem_id"]), out m);
                    // maliyet here is the item's unit cost, not multiplied by miktar. The client
                    // does the line math.
                    return (object)M.Obj("porsiyon", S(r["porsiyon"]), "kalem", L(r["kalem_id"]), "miktar", D(r["miktar"]), "maliyet", m);
                }).ToList());
        }

        /// <summary>
        /// Replaces the recipe for one product and portion. Needs manage.
        /// </summary>
        public static Dictionary<string, object> ReceteKaydet(Session s, Dictionary<string, object> b)
        {
            TenantDb db = s.T;
            s.Need("manage", "reçete düzenleme");
            long urun = (long)M.NumOr(M.Get(b, "urun"), 0);
            string por = M.Clip(M.S(b, "porsiyon"), 60);
            Dictionary<string, object> u = db.Get("SELECT id, name FROM menu_items WHERE id=?", urun);
            if (u == null) throw new PosError(404, "Ürün bulunamadı.");
            // An empty portion means "all portions". A named portion must exist for this product,
            // and the name is compared exactly.
            if (por.Length > 0 && db.Get("SELECT id FROM portions WHERE menu_item_id=? AND name=?", urun, por) == null)
                throw new PosError(400, "Porsiyon bulunamadı: " + por);
            HashSet<long> kalemler = new HashSet<long>(db.All("SELECT id FROM stok_kalem").Select(r => L(r["id"])));
            List<KeyValuePair<long, double>> sat = new List<KeyValuePair<long, double>>();
            foreach (Dictionary<string, object> r in M.LL(M.Get(b, "satirlar")).Select(M.DD))
            {
                long kalem = (long)M.NumOr(M.Get(r, "kalem"), 0);
                double mk = M.Num(r, "miktar");
                // Lines with an unknown item or a non-positive or non-finite quantity are dropped
                // silently. Sending no valid lines therefore clears the recipe.
                if (!kalemler.Contains(kalem) || !M.Finite(mk) || mk <= 0) continue;
                // A single oversized quantity rejects the whole save before anything is written.
                if (mk > 100000) throw new PosError(400, "Miktar çok büyük.");
                // Aynı porsiyonda aynı kalem iki satır: sonuncu geçerli
                sat.RemoveAll(y => y.Key == kalem);
                // Quantities keep 6 decimals, because per-portion amounts such as 0.0125 kg would
                // lose meaning at 3.
                sat.Add(new KeyValuePair<long, double>(kalem, Math.Round(mk, 6)));
            }
            db.Tx(() =>
            {
                // Delete and insert run in one transaction, so readers never see a half-replaced
                // recipe. Other portions of the product are not touched.
                db.Db.Run("DELETE FROM stok_recete WHERE menu_item_id=? AND porsiyon=?", urun, por);
                foreach (KeyValuePair<long, double> kv in sat)
                    db.Db.Insert("INSERT INTO stok_recete(menu_item_id,porsiyon,kalem_id,miktar) VALUES(?,?,?,?)", urun, por, kv.Key, kv.Value);
                return true;
            });
            Adisyon.Audit(db, s, "Reçete", S(u["name"]) + (por.Length > 0 ? " (" + por + ")" : "") + " · " + sat.Count + " malzeme");
            Hub.Publish(db.Code, "config", M.Obj("table", "stok"));
            return M.Obj("ok", true, "satir", sat.Count);
        }

        // ─── Giriş / fire / sayım ───────────────────────────────────

        public static Dictionary<string, object> Giris(Session s, Dictionary<string, object> b)
        {
            // Records a purchase of one or more items as a group of giris movements that share one
            // grup number.
            TenantDb db = s.T;
            Islem(s, "stok girişi");
            Dictionary<long, string> kal = db.All("SELECT id, ad FROM stok_kalem").ToDictionary(r => L(r["id"]), r => S(r["ad"]));
            // Each line is stored as { item id, quantity, unit price }. The id is held as a double
            // and cast back to long later.
            List<double[]> sat = new List<double[]>();
            foreach (Dictionary<string, object> r in M.LL(M.Get(b, "satirlar")).Select(M.DD))
            {
                long kalem = (long)M.NumOr(M.Get(r, "kalem"), 0);
                double mk = M.Num(r, "miktar"), fiy = M.Num(r, "fiyat");
                // Lines with an unknown item or a quantity that is not positive are skipped. A
                // missing or negative price becomes 0 and the line is still recorded.
                if (!kal.ContainsKey(kalem) || !M.Finite(mk) || mk <= 0) continue;
                if (!M.Finite(fiy) || fiy < 0) fiy = 0;
                // One oversized quantity or price rejects the whole request.
                if (mk > 1000000 || fiy > 10000000) throw new PosError(400, "Miktar ya da fiyat çok büyük.");
                sat.Add(new double[] { kalem, R3(mk), Math.Round(fiy, 4) });
            }
            if (sat.Count == 0) throw new PosError(400, "En az bir kalem ve miktar girin.");
            string hesap = M.S(b, "hesap").Trim();
            string odeme = M.S(b, "odeme");
            string belge = M.Clip(M.S(b, "belge"), 60).Trim();
            string acik = M.Clip(M.S(b, "aciklama"), 200).Trim();
            // Unknown payment kinds become "yok", meaning no payment is recorded.
            if (odeme != "veresiye" && odeme != "nakit" && odeme != "kart") odeme = "yok";
            if (hesap.Length > 0)
            {
                // A supplier needs the Cari module switched on and an existing account.
                if (!Cari.ModulAcik(db, "cari")) throw new PosError(400, "Tedarikçi seçmek için Cari Hesaplar modülünü açın.");
                if (!Cari.HesapVar(db, hesap)) throw new PosError(400, "Tedarikçi hesabı bulunamadı.");
            }
            // A credit purchase must name whom it is owed to.
            if (odeme == "veresiye" && hesap.Length == 0)
                throw new PosError(400, "Veresiye alış için tedarikçi seçin.");
            long wp = AcikGun(db);
            // Cash out of the till must belong to an open day.
            if (odeme == "nakit" && wp == 0) throw new PosError(400, "Gün başı yapılmamış: kasadan nakit ödeme açık güne yazılır.");
            // The group number is "G" plus a timestamp plus random hex. It ties the lines together
            // for Iptal and is the reference of the Cari entries ("stok:" + grup).
            string grup = "G" + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + Crypto.RandomHex(2); // mal alışı
            // Example: 2 kg at 30.5 and 3 units at 4 give 61 + 12 = 73.00.
            double toplam = R2(sat.Sum(x => x[1] * x[2]));
            // Tedarikçisiz nakit alış: kasadan çıkması için giderler tablosuna bir kalem açılır,
            // stok hareketi ona bağlanır (iptalde gider de iptal edilir).
            bool maliyetGuncelle = M.NotFalse(b, "maliyetGuncelle");
            string tarih = Schema.Now();
            string bag = hesap;
            // A cash purchase with no supplier is written as an expense. Its id, stored as "g<id>"
            // in hesap, lets Iptal cancel the expense and lets Hareketler label the row as cash.
            if (odeme == "nakit" && hesap.Length == 0 && toplam > 0)
            {
                long gid = db.Insert("INSERT INTO giderler(date,wp_id,amount,category,description,payment,user) VALUES(?,?,?,?,?,?,?)",
                    tarih, wp, toplam, "Stok alışı", M.Clip("Stok girişi" + (belge.Length > 0 ? " · " + belge : "") + " · " + string.Join(", ", sat.Select(x => kal[(long)x[0]])), 200), "Nakit", s.UserName);
                bag = "g" + gid;
            }

            // All lines and cost updates are written in one transaction.
            db.Tx(() =>
            {
                foreach (double[] x in sat)
                {
                    db.Db.Insert("INSERT INTO stok_hareket(tarih,wp_id,kalem_id,tur,miktar,birim_fiyat,tutar,belge,grup_no,hesap,aciklama,kullanici) VALUES(?,?,?,?,?,?,?,?,?,?,?,?)",
                        tarih, wp, (long)x[0], "giris", x[1], x[2], R2(x[1] * x[2]), belge, grup, bag, acik, s.UserName);
                    if (maliyetGuncelle && x[2] > 0) db.Db.Run("UPDATE stok_kalem SET maliyet=? WHERE id=?", x[2], (long)x[0]);
                }
                return true;
            });
            // With a supplier, a purchase entry is written to the supplier's Cari account with the
            // total on the second amount. A cash or card purchase also gets an immediate payment
            // entry on the first amount, so only "veresiye" leaves a balance owed.
            if (hesap.Length > 0 && toplam > 0)
            {
                string not = "Stok girişi" + (belge.Length > 0 ? " · belge " + belge : "") + " · " + sat.Count + " kalem";
                Cari.Yaz(db, s, hesap, "alis", 0, toplam, "", not, belge, "stok:" + grup, wp);
                if (odeme == "nakit" || odeme == "kart")
                    Cari.Yaz(db, s, hesap, "odeme", toplam, 0, odeme == "nakit" ? "Nakit" : "Kredi Kartı", not + " · peşin", belge, "stok:" + grup, wp);
            }
            Adisyon.Audit(db, s, "Stok girişi", sat.Count + " kalem · " + toplam.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + (belge.Length > 0 ? " · " + belge : ""));
            Hub.Publish(db.Code, "config", M.Obj("table", "stok"));
            return M.Obj("ok", true, "grup", grup, "toplam", toplam);
        }

        public static Dictionary<string, object> Fire(Session s, Dictionary<string, object> b)
        {
            TenantDb db = s.T;
            Islem(s, "fire / zayi");
            // Records waste for one item, which lowers its level through Seviyeler.
            long kalem = (long)M.NumOr(M.Get(b, "kalem"), 0);
            double mk = M.Num(b, "miktar");
            Dictionary<string, object> k = db.Get("SELECT * FROM stok_kalem WHERE id=?", kalem);
            if (k == null) throw new PosError(400, "Stok kalemi seçin.");
            // Quantity must be finite and between 0 (exclusive) and 1,000,000.
            if (!M.Finite(mk) || mk <= 0 || mk > 1000000) throw new PosError(400, "Miktar girin.");
            string neden = M.Clip(M.S(b, "neden"), 60).Trim();
            string acik = M.Clip(M.S(b, "aciklama"), 200).Trim();
            // The item's current cost is copied into birim_fiyat and tutar, so later cost changes
            // do not alter waste reports.
            db.Insert("INSERT INTO stok_hareket(tarih,wp_id,kalem_id,tur,miktar,birim_fiyat,tutar,aciklama,kullanici) VALUES(?,?,?,?,?,?,?,?,?)",
                Schema.Now(), AcikGun(db), kalem, "fire", R3(mk), D(k["maliyet"]), R2(mk * D(k["maliyet"])),
                (neden + (acik.Length > 0 ? " · " + acik : "")).Trim(' ', '·'), s.UserName);
            Adisyon.Audit(db, s, "Fire", S(k["ad"]) + " " + F(mk) + " " + S(k["birim"]) + (neden.Length > 0 ? " (" + neden + ")" : ""));
            Hub.Publish(db.Code, "config", M.Obj("table", "stok"));
            return M.Obj("ok", true);
        }

        /// <summary>Sayım: girilen miktar = gerçek seviye; fark otomatik düzeltme hareketine çevrilir.</summary>
        public static Dictionary<string, object> Sayim(Session s, Dictionary<string, object> b)
        {
            TenantDb db = s.T;
            Islem(s, "stok sayımı");
            // Expected levels are computed before anything is written, so every line compares
            // against the state before this count.
            Dictionary<long, double> lvl = Seviyeler(db);
            Dictionary<long, Dictionary<string, object>> kal = db.All("SELECT id, ad, birim, maliyet FROM stok_kalem").ToDictionary(r => L(r["id"]));
            string tarih = Schema.Now();
            string acik = M.Clip(M.S(b, "aciklama"), 200).Trim();
            long wp = AcikGun(db);
            List<object> fark = new List<object>();
            double toplamFarkTutari = 0;
            List<Dictionary<string, object>> sat = M.LL(M.Get(b, "satirlar")).Select(M.DD).ToList();
            db.Tx(() =>
            {
                foreach (Dictionary<string, object> r in sat)
                {
                    long kalem = (long)M.NumOr(M.Get(r, "kalem"), 0);
                    double mk = M.Num(r, "miktar");
                    // Negative, non-finite or too large counts and unknown items are skipped. Zero
                    // is a valid count.
                    if (!kal.ContainsKey(kalem) || !M.Finite(mk) || mk < 0 || mk > 10000000) continue;
                    double onceki;
                    lvl.TryGetValue(kalem, out onceki);
                    // Each line stores the counted amount and the expected level (onceki). Because
                    // it is a sayim row, Seviyeler later restarts this item from the counted
                    // amount. If one item appears twice, both lines use the same expected level
                    // and the later row becomes the base.
                    db.Db.Insert("INSERT INTO stok_hareket(tarih,wp_id,kalem_id,tur,miktar,onceki,birim_fiyat,tutar,aciklama,kullanici) VALUES(?,?,?,?,?,?,?,?,?,?)",
                        tarih, wp, kalem, "sayim", R3(mk), R3(onceki), D(kal[kalem]["maliyet"]), R2((mk - onceki) * D(kal[kalem]["maliyet"])), acik, s.UserName);
                    // Example: expected 12, counted 10.5, cost 30 give fark −1.5 and farkTutar
                    // −45.00. A negative value means a shortage.
                    double f = R3(mk - onceki);
                    toplamFarkTutari += f * D(kal[kalem]["maliyet"]);
                    fark.Add(M.Obj("kalem", kalem, "ad", S(kal[kalem]["ad"]), "birim", S(kal[kalem]["birim"]),
                        "beklenen", R3(onceki), "sayilan", R3(mk), "fark", f, "farkTutar", R2(f * D(kal[kalem]["maliyet"]))));
                }
                return true;
            });
            // With no valid lines nothing was inserted, so the error leaves no partial count
            // behind.
            if (fark.Count == 0) throw new PosError(400, "Sayılan miktar girilmedi.");
            Adisyon.Audit(db, s, "Stok sayımı", fark.Count + " kalem · fark " + R2(toplamFarkTutari).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            Hub.Publish(db.Code, "config", M.Obj("table", "stok"));
            return M.Obj("ok", true, "farklar", fark, "farkTutar", R2(toplamFarkTutari));
        }

        // ─── Hareket geçmişi / iptal / rapor ────────────────────────

        static bool Gun(string g) { return new System.Text.RegularExpressions.Regex(@"^\d{4}-\d{2}-\d{2}$").IsMatch(g ?? ""); }
        /// <summary>
        /// Returns the day after g. Ranges use tarih ≥ from and tarih &lt; next day, so the whole
        /// "to" day is included whatever time part the stored strings carry.
        /// </summary>
        static string Sonraki(string g) { return DateTime.ParseExact(g, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).AddDays(1).ToString("yyyy-MM-dd"); }

        /// <summary>
        /// Lists movements in a date range, newest first, capped at 1000 rows.
        /// </summary>
        public static Dictionary<string, object> Hareketler(TenantDb db, string from, string to, long kalem, string tur)
        {
            // Bad or missing dates default to the last 30 days through today.
            if (!Gun(from)) from = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd");
            if (!Gun(to)) to = DateTime.Now.ToString("yyyy-MM-dd");
            string sql = "SELECT h.*, k.ad, k.birim FROM stok_hareket h LEFT JOIN stok_kalem k ON k.id=h.kalem_id WHERE h.tarih>=? AND h.tarih<?";
            List<object> p = new List<object>() { from, Sonraki(to) };
            if (kalem > 0) { sql += " AND h.kalem_id=?"; p.Add(kalem); }
            // Only the three known types filter. Any other tur value returns all types.
            if (tur == "giris" || tur == "fire" || tur == "sayim") { sql += " AND h.tur=?"; p.Add(tur); }
            Dictionary<string, string> hesapAd = new Dictionary<string, string>();
            List<Dictionary<string, object>> rows = db.All(sql + " ORDER BY h.id DESC LIMIT 1000", p.ToArray());
            // Account references of the form "h" + number are looked up once each in cari_hesap to
            // show supplier names. References that cannot be parsed are left unnamed.
            foreach (string h in rows.Select(r => S(r["hesap"])).Where(x => x.Length > 1 && x[0] == 'h').Distinct())
            {
                long id;
                if (!long.TryParse(h.Substring(1), out id)) continue;
                Dictionary<string, object> c = db.Get("SELECT ad FROM cari_hesap WHERE id=?", id);
                if (c != null) hesapAd[h] = S(c["ad"]);
            }
            return M.Obj("from", from, "to", to, "hareketler", rows.Select(r =>
            {
                string h = S(r["hesap"]);
                string tedarikci;
                hesapAd.TryGetValue(h, out tedarikci);
                return (object)M.Obj("id", L(r["id"]), "tarih", S(r["tarih"]), "kalem", L(r["kalem_id"]), "ad", S(r["ad"]), "birim", S(r["birim"]),
                    "tur", S(r["tur"]), "miktar", D(r["miktar"]), "onceki", D(r["onceki"]), "birimFiyat", D(r["birim_fiyat"]), "tutar", D(r["tutar"]),
                    "belge", S(r["belge"]), "grup", S(r["grup_no"]), "tedarikci", tedarikci ?? (h.StartsWith("g") ? "Kasadan (gider)" : ""),
                    "aciklama", S(r["aciklama"]), "kullanici", S(r["kullanici"]), "iptal", L(r["iptal"]) == 1, "iptalEden", S(r["iptal_eden"]));
            }).ToList());
        }

        /// <summary>
        /// Cancels movements. Needs manage. Rows are only flagged, never deleted, and Seviyeler and
        /// Rapor ignore flagged rows.
        /// </summary>
        public static Dictionary<string, object> Iptal(Session s, Dictionary<string, object> b)
        {
            TenantDb db = s.T;
            s.Need("manage", "stok hareketi iptali");
            long id = (long)M.NumOr(M.Get(b, "id"), 0);
            Dictionary<string, object> h = db.Get("SELECT * FROM stok_hareket WHERE id=?", id);
            if (h == null) throw new PosError(404, "Hareket bulunamadı.");
            string grup = S(h["grup_no"]);
            // A purchase group is cancelled as a whole: every line, its Cari entries by reference,
            // and its cash expense if there is one. Picking any line of the purchase undoes the
            // whole purchase.
            if (grup.Length > 0)
            {
                // Çok kalemli giriş: tüm satırı, cari ve varsa nakit giderini birlikte geri al
                db.Run("UPDATE stok_hareket SET iptal=1, iptal_eden=? WHERE grup_no=?", s.UserName, grup);
                Cari.RefIptal(db, s, "stok:" + grup);
                string hesap = S(h["hesap"]);
                long gid;
                // The expense id is read from this row's hesap. The lines of a group share it,
                // since Giris writes the same value on every line.
                if (hesap.StartsWith("g") && long.TryParse(hesap.Substring(1), out gid))
                    db.Run("UPDATE giderler SET cancelled=1, cancelled_by=? WHERE id=?", s.UserName, gid);
            }
            else db.Run("UPDATE stok_hareket SET iptal=1, iptal_eden=? WHERE id=?", s.UserName, id);
            Adisyon.Audit(db, s, "Stok hareketi iptal", S(h["tur"]) + (grup.Length > 0 ? " belge " + grup : " #" + id));
            Hub.Publish(db.Code, "config", M.Obj("table", "stok"));
            return M.Obj("ok", true, "belge", grup.Length > 0);
        }

        /// <summary>
        /// Sales report for a day range: revenue, recipe cost, gross profit per product and
        /// portion, theoretical ingredient use, waste and purchases.
        /// </summary>
        public static Dictionary<string, object> Rapor(TenantDb db, string from, string to)
        {
            // With no valid dates the report covers today. A valid from with a bad to covers that
            // single day.
            if (!Gun(from)) from = DateTime.Now.ToString("yyyy-MM-dd");
            if (!Gun(to)) to = from;
            Dictionary<long, Dictionary<string, List<KeyValuePair<long, double>>>> rec = Receteler(db);
            Dictionary<long, double> ml = Maliyetler(db);
            Dictionary<long, Dictionary<string, object>> kal = db.All("SELECT id, ad, birim, maliyet FROM stok_kalem").ToDictionary(r => L(r["id"]));
            // Revenue counts only lines with calculate_price=1, so free lines still consume stock
            // but add no revenue. Grouping also by name keeps product lines that were sold under
            // different names apart.
            List<Dictionary<string, object>> sat = db.All(
                "SELECT o.menu_item_id AS mid, o.name, o.portion AS por, SUM(o.qty) AS q, SUM(CASE WHEN o.calculate_price=1 THEN o.qty*o.price ELSE 0 END) AS ciro"
                + " FROM orders o JOIN tickets t ON t.id=o.ticket_id WHERE o.date>=? AND o.date<? AND " + SatisFiltre
                + " GROUP BY o.menu_item_id, o.name, o.portion", from, Sonraki(to));
            // List price per "product|portion". If a product has two portions with the same name,
            // the first row's price is used.
            Dictionary<string, double> fiyat = db.All("SELECT menu_item_id, name, price FROM portions").GroupBy(r => L(r["menu_item_id"]) + "|" + S(r["name"])).ToDictionary(g => g.Key, g => D(g.First()["price"]));

            Dictionary<long, double> tuketim = new Dictionary<long, double>();
            List<object> urunler = new List<object>();
            double ciro = 0, maliyet = 0;
            int receteYok = 0;
            // Example line: 10 sold, revenue 500, unit cost 18 give maliyet 180, brutKar 320 and
            // karYuzde 64.0.
            foreach (Dictionary<string, object> x in sat)
            {
                long mid = L(x["mid"]);
                string por = S(x["por"]);
                double q = D(x["q"]), c = D(x["ciro"]);
                List<KeyValuePair<long, double>> l = ReceteBul(rec, mid, por);
                double m = Maliyet(l, ml);
                double f;
                fiyat.TryGetValue(mid + "|" + por, out f);
                // Theoretical use per item adds sold quantity × recipe amount. Lines without a
                // recipe only raise receteYok.
                if (l != null)
                    foreach (KeyValuePair<long, double> kv in l) { double o; tuketim.TryGetValue(kv.Key, out o); tuketim[kv.Key] = o + q * kv.Value; }
                else receteYok++;
                ciro += c;
                // Lines without a recipe add revenue at zero cost, which inflates total profit.
                // receteYok tells the client how many such lines there are.
                maliyet += m * q;
                urunler.Add(M.Obj("id", mid, "ad", S(x["name"]), "porsiyon", por, "satilan", R3(q), "ciro", R2(c), "birimMaliyet", R2(m), "maliyet", R2(m * q),
                    "brutKar", R2(c - m * q), "karYuzde", c > 0 && l != null ? Math.Round((c - m * q) / c * 100, 1) : 0, "fiyat", R2(f), "recete", l != null));
            }
            // Fire & zayi
            List<Dictionary<string, object>> firelist = db.All("SELECT h.kalem_id, k.ad, k.birim, SUM(h.miktar) AS m, SUM(h.tutar) AS t FROM stok_hareket h LEFT JOIN stok_kalem k ON k.id=h.kalem_id WHERE h.tur='fire' AND h.iptal=0 AND h.tarih>=? AND h.tarih<? GROUP BY h.kalem_id, k.ad, k.birim", from, Sonraki(to));
            List<object> fire = firelist.Select(r => (object)M.Obj("ad", S(r["ad"]), "birim", S(r["birim"]), "miktar", R3(D(r["m"])), "tutar", R2(D(r["t"])))).ToList();
            // Purchases in the range come from non-cancelled giris rows. SUM returns NULL with no
            // rows, and D turns that into 0.
            Dictionary<string, object> giris = db.Get("SELECT SUM(tutar) AS t FROM stok_hareket WHERE tur='giris' AND iptal=0 AND tarih>=? AND tarih<?", from, Sonraki(to));
            return M.Obj("from", from, "to", to,
                "urunler", urunler.OrderByDescending(x => D(((Dictionary<string, object>)x)["ciro"])).ToList(),
                "tuketim", tuketim.Where(x => kal.ContainsKey(x.Key)).Select(x => (object)M.Obj("kalem", x.Key, "ad", S(kal[x.Key]["ad"]), "birim", S(kal[x.Key]["birim"]), "miktar", R3(x.Value), "tutar", R2(x.Value * D(kal[x.Key]["maliyet"])))).OrderByDescending(x => D(((Dictionary<string, object>)x)["tutar"])).ToList(),
                "fire", fire,
                "toplam", M.Obj("ciro", R2(ciro), "maliyet", R2(maliyet), "brutKar", R2(ciro - maliyet), "karYuzde", ciro > 0 ? Math.Round((ciro - maliyet) / ciro * 100, 1) : 0, "alis", R2(D(giris["t"])), "fire", R2(fire.Sum(x => D(((Dictionary<string, object>)x)["tutar"])))),
                "receteYok", receteYok);
        }

        /// <summary>
        /// Small summary for the dashboard. It returns aktif false with no counts while the module
        /// is off, and it does no rights check.
        /// </summary>
        public static Dictionary<string, object> Ozet(TenantDb db)
        {
            if (!Cari.ModulAcik(db, "stok")) return M.Obj("aktif", false);
            try
            {
                // Any error while computing returns aktif true without numbers, so the dashboard
                // still loads.
                Dictionary<long, double> lvl = Seviyeler(db);
                int kritikSayisi = 0, kalemSayisi = 0;
                foreach (Dictionary<string, object> k in db.All("SELECT id, kritik FROM stok_kalem WHERE aktif=1"))
                {
                    kalemSayisi++;
                    double s;
                    lvl.TryGetValue(L(k["id"]), out s);
                    double f = D(k["kritik"]);
                    // Same critical rule as Durum: below zero, or at or below a positive
                    // threshold. Only active items are counted.
                    if (s < 0 || (f > 0 && s <= f)) kritikSayisi++;
                }
                return M.Obj("aktif", true, "kalem", kalemSayisi, "kritik", kritikSayisi);
            }
            catch (Exception) { return M.Obj("aktif", true); }
        }

    }
}
