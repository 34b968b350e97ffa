/*
 * Runs the showcase for a QR ordering menu: opening media (image or video), the language list, up
 * to twelve product videos, and per-product and per-category extras, all kept as JSON tenant
 * settings under qr_vitrin, qr_videolar and qr_ekstra. The admin methods require the manage
 * permission, clean their input and write those settings. Public and Zenginlestir read the same
 * settings to build the customer-facing data. Uploads arrive as numbered chunks appended to a
 * temporary file, get their type from the file's leading bytes, and are renamed after their
 * content hash; Serve streams these files with HTTP ranges. Temizle deletes media no setting
 * references once it is six hours old, with Kullanilan collecting every referenced name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace WebPos
{
    // QR sipariş menüsü vitrini: açılış sunumu (resim/video), dil seçimi, ürün videoları ve
    // ürün/kategori ekstraları (açıklama, kcal, alerjen, hazırlık süresi, çeviri).
    // Dosyalar 4 MB'lık parçalar halinde yüklenir, birleştirilip içerik özetiyle adlandırılır.
    public static class QrVitrin
    {
        /// <summary>
        /// Allowed allergen codes. SaveEkstra filters against this list on save and Zenginlestir
        /// filters again on read, so an unknown code never reaches customers; Get also sends the
        /// list to the editor.
        /// </summary>
        static readonly string[] Alerjenler = { "gluten", "sut", "yumurta", "balik", "kabuklu", "yumusakca", "yerfistigi", "sertkabuklu", "soya", "kereviz", "hardal", "susam", "sulfit", "acibakla", "acili", "vejetaryen", "vegan" };
        /// <summary>
        /// Size limit for an assembled upload: 40 × 1024 × 1024 = 41,943,040 bytes. Get reports a
        /// literal 40 to the editor, so the two values must change together.
        /// </summary>
        const long Sinir = 40L * 1024 * 1024;
        /// <summary>
        /// Static, so it is shared by every tenant. It serializes deleting and appending the
        /// temporary upload files across concurrent chunk requests.
        /// </summary>
        static readonly object _kilit = new object();

        /// <summary>
        /// Returns 0 for null or DBNull; otherwise converts with the invariant culture, and a
        /// non-numeric string throws.
        /// </summary>
        static long L(object o) { return o == null || o is DBNull ? 0L : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns an empty string for null or DBNull, so callers can test Length directly.
        /// </summary>
        static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

        static string Dizin(TenantDb db)
        {
            // Media folder per tenant, named from db.Code. CreateDirectory runs on every call and
            // does nothing when the folder already exists.
            string d = Path.Combine(App.DataDir, "qr-medya", db.Code);
            Directory.CreateDirectory(d);
            return d;
        }

        static Dictionary<string, object> Oku(TenantDb db, string k)
        {
            // The setting defaults to "{}". A parse failure or a null result gives an empty
            // dictionary, so callers can read and assign keys without null checks.
            try { return Alfa.J.D(Alfa.J.Parse(db.Setting(k, "{}"))) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        static List<object> Diller(Dictionary<string, object> a)
        {
            // With no stored list, all three languages are offered.
            var d = Alfa.J.L(Alfa.J.Get(a, "diller")) ?? new List<object> { "tr", "en", "ar" };
            // Keeps only tr, en and ar, drops duplicates, and adds tr at the front if it is
            // missing. Example: ["en","de","en"] becomes ["en"], then ["tr","en"]. If tr is
            // already present, its position is kept, so ["ar","tr"] stays as it is.
            var b = d.Select(x => Alfa.J.S(x)).Where(x => x == "tr" || x == "en" || x == "ar").Distinct().Cast<object>().ToList();
            if (!b.Contains("tr")) b.Insert(0, "tr");
            return b;
        }

        static Dictionary<string, object> Ayar(TenantDb db)
        {
            var a = Oku(db, "qr_vitrin");
            // Normalizes the stored opening: tur is "video" unless it is exactly "resim", a
            // non-finite karartma falls back to 35, and kapak is true when the key is absent.
            return Alfa.J.Obj(
                "aktif", Alfa.J.Truthy(Alfa.J.Get(a, "aktif")),
                "tur", Alfa.J.S(a, "tur") == "resim" ? "resim" : "video",
                "dosya", Alfa.J.S(a, "dosya"),
                "yazi", Alfa.J.S(a, "yazi"),
                "karartma", Alfa.J.Finite(Alfa.J.Num(a, "karartma")) ? Alfa.J.Num(a, "karartma") : 35.0,
                "diller", Diller(a),
                "her", Alfa.J.Truthy(Alfa.J.Get(a, "her")),
                "kapak", !a.ContainsKey("kapak") || Alfa.J.Truthy(Alfa.J.Get(a, "kapak")));
        }

        static bool VideoAdi(TenantDb db, string ad)
        {
            // Only names in the opening-file pattern with a video extension that also exist in the
            // tenant folder pass. Images with the same prefix are rejected, so images can never
            // serve as product or list videos.
            return !string.IsNullOrEmpty(ad) && Regex.IsMatch(ad ?? "", @"^acilis-[a-f0-9]{12}\.(mp4|webm)$")
                && File.Exists(Path.Combine(Dizin(db), ad));
        }

        static List<object> Videolar(TenantDb db)
        {
            List<object> d;
            // A corrupt stored list is treated as empty instead of failing the caller.
            try { d = Alfa.J.L(Alfa.J.Parse(db.Setting("qr_videolar", "[]"))) ?? new List<object>(); } catch { d = new List<object>(); }
            // Runs the same normalization as SaveVideolar on every read. Entries whose file is
            // gone are dropped, titles are cleaned and clipped to 80, a non-finite or negative
            // product id becomes 0, and at most 12 are kept.
            return d.Select(x => Alfa.J.DD(x)).Where(v => VideoAdi(db, Alfa.J.S(v, "dosya"))).Select(v => (object)Alfa.J.Obj(
                "dosya", Alfa.J.S(v, "dosya"), "baslik", Alfa.J.Clip(Temiz(Alfa.J.S(v, "baslik")), 80),
                "urun", Math.Max(0L, Alfa.J.Finite(Alfa.J.Num(v, "urun")) ? (long)Alfa.J.Num(v, "urun") : 0L))).Take(12).ToList();
        }
        static HashSet<string> Kullanilan(TenantDb db)
        {
            // Case-insensitive, so a name differing only in letter case still counts as referenced
            // before a delete.
            var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var a = Oku(db, "qr_vitrin");
            var d = Alfa.J.S(a, "dosya");
            if (d.Length > 0) h.Add(d);
            // A parse error is swallowed here, so a broken video list just adds no names.
            try { foreach (var x in Alfa.J.LL(Alfa.J.Parse(db.Setting("qr_videolar", "[]")))) { var listeDosyasi = Alfa.J.S(Alfa.J.DD(x), "dosya"); if (listeDosyasi.Length > 0) h.Add(listeDosyasi); } } catch { }
            // Product videos stored in the extras count as references too.
            foreach (var u in Alfa.J.DD(Ekstra(db)["urunler"])) { var urunVideosu = Alfa.J.S(Alfa.J.DD(u.Value), "video"); if (urunVideosu.Length > 0) h.Add(urunVideosu); }
            return h;
        }
        static void Temizle(TenantDb db)
        {
            try
            {
                // Any failure while collecting or listing is ignored, so a cleanup problem never
                // fails the save that triggered it.
                var h = Kullanilan(db);
                var klasor = Dizin(db);
                // Only acilis- files are considered; temporary .yukle- files are cleaned in
                // Upload. The six-hour grace matters because a content-mode upload is not
                // referenced until SaveVideolar or SaveEkstra saves it.
                foreach (var p in Directory.GetFiles(klasor, "acilis-*"))
                    if (!h.Contains(Path.GetFileName(p)) && (DateTime.Now - File.GetLastWriteTime(p)).TotalHours >= 6)
                        try { File.Delete(p); } catch { }
            }
            catch { }
        }

        // ---------- Ürün/kategori ekstraları ----------
        // yapı: {"urunler":{menuItemId:{...}},"kategoriler":{screenCategoryId:{...}}}.
        static Dictionary<string, object> Ekstra(TenantDb db)
        {
            var a = Oku(db, "qr_ekstra");
            // Both keys are guaranteed to be dictionaries, so Zenginlestir and Kullanilan can
            // index e["urunler"] and e["kategoriler"] directly.
            if (Alfa.J.D(Alfa.J.Get(a, "urunler")) == null) a["urunler"] = new Dictionary<string, object>();
            if (Alfa.J.D(Alfa.J.Get(a, "kategoriler")) == null) a["kategoriler"] = new Dictionary<string, object>();
            return a;
        }

        // ---------- Müşteri yanıtı ----------
        internal static Dictionary<string, object> Public(TenantDb db)
        {
            var o = Ayar(db);
            var dosya = Alfa.J.S(o, "dosya");
            // The opening is only reported active when it is enabled and its file still exists on
            // disk.
            var varMi = dosya.Length > 0 && File.Exists(Path.Combine(Dizin(db), dosya));
            // The tenant code is URL-escaped here; Serve unescapes it before the tenant lookup.
            var kok = "/qrmedya/" + Uri.EscapeDataString(db.Code) + "/";
            var videolar = Videolar(db).Select(x => { var v = Alfa.J.DD(x); return (object)Alfa.J.Obj(
                "url", kok + Alfa.J.S(v, "dosya"), "baslik", v["baslik"], "urun", v["urun"]); }).ToList();
            return Alfa.J.Obj(
                "acilis", Alfa.J.Obj("aktif", Alfa.J.Truthy(Alfa.J.Get(o, "aktif")) && varMi, "tur", o["tur"], "url", varMi ? kok + dosya : "", "yazi", o["yazi"], "karartma", o["karartma"], "her", o["her"], "kapak", o["kapak"]),
                "diller", o["diller"],
                "videolar", videolar);
        }

        // /Api/Qr yanıtına: ürüne açıklama/kcal/alerjen/video, kategoriye çeviri bağlar.
        internal static void Zenginlestir(TenantDb db, List<Dictionary<string, object>> cats)
        {
            var e = Ekstra(db);
            var urunler = Alfa.J.D(e["urunler"]);
            var kats = Alfa.J.D(e["kategoriler"]);
            // Without any extras, the menu is returned unchanged.
            if (urunler.Count == 0 && kats.Count == 0) return;
            foreach (var c in cats)
            {
                // Extras are keyed by the id as an invariant string, matching the keys SaveEkstra
                // writes.
                var extra = Alfa.J.D(Alfa.J.Get(kats, S(c["id"])));
                if (extra != null)
                {
                    var ceviri = new Dictionary<string, object>();
                    foreach (var dil in new[] { "en", "ar" })
                        if (Alfa.J.S(extra, dil).Trim().Length > 0) ceviri[dil] = Alfa.J.Obj("name", Alfa.J.S(extra, dil).Trim());
                    if (ceviri.Count > 0) c["i18n"] = ceviri;
                }
                // Each entry of items is cast to Dictionary<string, object>, and fields are added
                // to it in place.
                foreach (Dictionary<string, object> it in Alfa.J.LL(c["items"]))
                {
                    var x = Alfa.J.D(Alfa.J.Get(urunler, S(it["id"])));
                    if (x == null) continue;
                    if (Alfa.J.S(x, "aciklama").Length > 0) it["description"] = Alfa.J.S(x, "aciklama");
                    // kcal and prepMin are copied only when they are finite and positive, so a
                    // stored 0 shows nothing.
                    if (Alfa.J.Finite(Alfa.J.Num(x, "kcal")) && Alfa.J.Num(x, "kcal") > 0) it["kcal"] = Alfa.J.Num(x, "kcal");
                    if (Alfa.J.S(x, "gram").Length > 0) it["portionInfo"] = Alfa.J.S(x, "gram");
                    var alerjen = Alfa.J.L(Alfa.J.Get(x, "alerjen")) ?? new List<object>();
                    // Allergens are filtered against the allowed list again at read time.
                    var temizAlerjen = alerjen.Select(v => Alfa.J.S(v)).Where(v => Alerjenler.Contains(v)).Cast<object>().ToList();
                    if (temizAlerjen.Count > 0) it["allergens"] = temizAlerjen;
                    var video = Alfa.J.S(x, "video");
                    // The video is rechecked, so a file deleted since saving produces no videoUrl.
                    if (VideoAdi(db, video)) it["videoUrl"] = "/qrmedya/" + Uri.EscapeDataString(db.Code) + "/" + video;
                    if (Alfa.J.Finite(Alfa.J.Num(x, "sure")) && Alfa.J.Num(x, "sure") > 0) it["prepMin"] = Alfa.J.Num(x, "sure");
                    var i18n = new Dictionary<string, object>();
                    foreach (var dil in new[] { "en", "ar" })
                    {
                        var ad = Alfa.J.S(x, dil + "_ad").Trim();
                        var aciklama = Alfa.J.S(x, dil + "_aciklama").Trim();
                        // A language entry appears if either the name or the description is
                        // present; the other field is then an empty string.
                        if (ad.Length > 0 || aciklama.Length > 0) i18n[dil] = Alfa.J.Obj("name", ad, "description", aciklama);
                    }
                    if (i18n.Count > 0) it["i18n"] = i18n;
                }
            }
        }

        // /qrmedya/{kod}/{dosya}: YALNIZ yüklenen video/görsel; dosya adı şekli denetli,
        // tenant aktif olmalı. HTTP aralığı (en çok 4 MB) 206 ile yanıtlanır.
        public static void Serve(Alfa.Req req, Alfa.Res res, string path)
        {
            // The part after the prefix must split into exactly a tenant code and a file name;
            // deeper paths fail.
            var p = path.Substring("/qrmedya/".Length).Split('/');
            // Here the name pattern also admits the image extensions. Every failing check gives
            // the same 404 text.
            if (p.Length != 2 || !Regex.IsMatch(p[1], @"^acilis-[a-f0-9]{12}\.(mp4|webm|jpg|png|webp)$")) { res.Text(404, "Bulunamadı"); return; }
            var t = Tenants.Find(Uri.UnescapeDataString(p[0]));
            // The tenant must exist and have active equal to 1.
            if (t == null || L(t["active"]) != 1) { res.Text(404, "Bulunamadı"); return; }
            // The path uses the code from the tenant record rather than the text from the URL.
            var yol = Path.Combine(App.DataDir, "qr-medya", S(t["code"]), p[1]);
            if (!File.Exists(yol)) { res.Text(404, "Bulunamadı"); return; }
            var uzanti = Path.GetExtension(yol).ToLowerInvariant();
            // Content type comes from the extension, with image/jpeg as the fallback for .jpg.
            var ctype = uzanti == ".mp4" ? "video/mp4" : uzanti == ".webm" ? "video/webm" : uzanti == ".png" ? "image/png" : uzanti == ".webp" ? "image/webp" : "image/jpeg";
            // Without a range, the whole file from 0 to length − 1 is sent.
            long toplam = new FileInfo(yol).Length, baslangic = 0, bitis = toplam - 1;
            var aralik = req.Header("range") ?? "";
            // The aralik query value is used as a range when there is no Range header, with
            // "bytes=" added in front.
            if (aralik.Length == 0 && !string.IsNullOrEmpty(req.Q("aralik"))) aralik = "bytes=" + req.Q("aralik");
            var m = Regex.Match(aralik, @"bytes=(\d*)-(\d*)");
            // Only the first range is read. "bytes=-" alone, with neither number, is treated as no
            // range.
            bool aralikli = m.Success && (m.Groups[1].Value.Length > 0 || m.Groups[2].Value.Length > 0);
            if (aralikli)
            {
                if (m.Groups[1].Value.Length > 0) { baslangic = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture); if (m.Groups[2].Value.Length > 0) bitis = long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture); }
                else baslangic = Math.Max(0, toplam - long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                bitis = Math.Min(bitis, toplam - 1);
                // A span is capped at 4 MiB. Example: "bytes=0-" on a 10,000,000-byte file serves
                // 0..4,194,303 with 206, and the Content-Range tells the client where to continue.
                if (bitis - baslangic + 1 > 4 * 1024 * 1024) bitis = baslangic + 4 * 1024 * 1024 - 1;
                if (baslangic > bitis || baslangic >= toplam) { res.Status = 416; res.SetHeader("Content-Range", "bytes */" + toplam); res.Handled = true; return; }
            }
            // The whole response span is read into memory.
            var govde = new byte[bitis - baslangic + 1];
            using (var fs = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(baslangic, SeekOrigin.Begin);
                int okunan = 0;
                // Read can return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends.
                while (okunan < govde.Length) { int k = fs.Read(govde, okunan, govde.Length - okunan); if (k <= 0) break; okunan += k; }
            }
            res.SetHeader("Accept-Ranges", "bytes");
            if (aralikli) res.SetHeader("Content-Range", "bytes " + baslangic + "-" + bitis + "/" + toplam);
            // A year-long immutable cache fits because file names come from a hash of their
            // content.
            res.Send(aralikli ? 206 : 200, ctype, govde, "public, max-age=31536000, immutable");
        }

        public static Dictionary<string, object> Get(Session s)
        {
            // Requires the manage permission before any data is read.
            s.Need("manage", "QR menü vitrini");
            var t = s.T;
            var gorsel = Resim.Versions(t);
            // Only active menu items are loaded; their names fill in when a screen item has no
            // name of its own.
            var menuAd = t.All("SELECT id,name FROM menu_items WHERE active=1").ToDictionary(m => L(m["id"]), m => S(m["name"]));
            var kategoriler = new List<object>();
            var kullanilan = new HashSet<long>();
            // Categories are ordered by menu, then sort, then id, so the editor matches the screen
            // order.
            foreach (var k in t.All("SELECT c.id,c.name,c.menu_id,IFNULL(m.name,'') AS menu FROM sm_categories c LEFT JOIN screen_menus m ON m.id=c.menu_id ORDER BY c.menu_id,c.sort,c.id"))
            {
                var urunler = new List<object>();
                foreach (var ti in t.All("SELECT menu_item_id,name FROM sm_items WHERE category_id=? ORDER BY sort,id", k["id"]))
                {
                    var id = L(ti["menu_item_id"]);
                    string ad;
                    // Screen items whose menu item is inactive or missing are skipped.
                    if (!menuAd.TryGetValue(id, out ad)) continue;
                    string ver;
                    // "tekrar" is true when the same product already appeared in an earlier
                    // category, since HashSet.Add returns false for a repeat.
                    urunler.Add(Alfa.J.Obj(
                        "id", id,
                        "name", S(ti["name"]).Length > 0 ? S(ti["name"]) : ad,
                        "image", gorsel.TryGetValue(id, out ver) ? Resim.Url(t, id, ver) : null,
                        "tekrar", !kullanilan.Add(id)));
                }
                // Categories with no remaining items are omitted.
                if (urunler.Count > 0) kategoriler.Add(Alfa.J.Obj("id", L(k["id"]), "name", S(k["name"]), "menu", S(k["menu"]), "items", urunler));
            }
            return Alfa.J.Obj(
                "acilis", Ayar(t),
                "ekstra", Ekstra(t),
                "kategoriler", kategoriler,
                "alerjenler", Alerjenler.Cast<object>().ToList(),
                "medyaSinirMb", 40L,
                "tenant", t.Code,
                "videolar", Videolar(t));
        }

        public static Dictionary<string, object> SaveVideolar(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "QR menü vitrini");
            var t = s.T;
            // Uses the same rules as Videolar: missing files dropped, titles cleaned and clipped
            // to 80, product id not below 0, at most 12 entries.
            var videolar = Alfa.J.LL(Alfa.J.Get(b, "videolar")).Select(x => Alfa.J.DD(x)).Where(v => VideoAdi(t, Alfa.J.S(v, "dosya")))
                .Select(v => (object)Alfa.J.Obj("dosya", Alfa.J.S(v, "dosya"), "baslik", Alfa.J.Clip(Temiz(Alfa.J.S(v, "baslik")), 80),
                    "urun", Math.Max(0L, Alfa.J.Finite(Alfa.J.Num(v, "urun")) ? (long)Alfa.J.Num(v, "urun") : 0L))).Take(12).ToList();
            t.SetSetting("qr_videolar", Alfa.J.Str(videolar));
            // The list has just replaced the old one, so videos no longer listed may now be
            // deleted once past the grace period.
            Temizle(t);
            // Publishes a config change naming the updated setting.
            Hub.Publish(t.Code, "config", Alfa.J.Obj("table", "qr_videolar"));
            return Alfa.J.Obj("ok", true, "videolar", Videolar(t));
        }

        public static Dictionary<string, object> SaveAcilis(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "QR menü vitrini");
            var mevcut = Ayar(s.T);
            // tur and dosya are copied from the current setting; only Upload and RemoveMedia
            // change the media file.
            var yeni = Alfa.J.Obj(
                "aktif", Alfa.J.Truthy(Alfa.J.Get(b, "aktif")),
                "tur", Alfa.J.S(mevcut, "tur"),
                "dosya", Alfa.J.S(mevcut, "dosya"),
                "yazi", Alfa.J.Clip(Temiz(Alfa.J.S(b, "yazi")), 160),
                "karartma", Math.Max(0.0, Math.Min(80.0, Alfa.J.Finite(Alfa.J.Num(b, "karartma")) ? Alfa.J.Num(b, "karartma") : 35.0)),
                "diller", Diller(b),
                "her", Alfa.J.Truthy(Alfa.J.Get(b, "her")),
                "kapak", !b.ContainsKey("kapak") || Alfa.J.Truthy(Alfa.J.Get(b, "kapak")));
            s.T.SetSetting("qr_vitrin", Alfa.J.Str(yeni));
            return Alfa.J.Obj("ok", true, "acilis", Ayar(s.T));
        }

        // Kontrol karakterleri ile < > çıkarılır; yalnız görünen metin kalır.
        static string Temiz(string v) { return Regex.Replace(v ?? "", @"[\u0000-\u0008\u000B\u000C\u000E-\u001F<>]", "").Trim(); }

        public static Dictionary<string, object> SaveEkstra(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "QR menü vitrini");
            var urunler = new Dictionary<string, object>();
            var kategoriler = new Dictionary<string, object>();
            foreach (var satir in Alfa.J.DD(Alfa.J.Get(b, "urunler")))
            {
                long id;
                // Keys must parse as positive integers; anything else is silently skipped.
                if (!long.TryParse(satir.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id <= 0) continue;
                var d = Alfa.J.DD(satir.Value);
                var temiz = new Dictionary<string, object>();
                var kcal = Alfa.J.Num(d, "kcal");
                // kcal is capped and rounded: 12345.6 becomes 9999, and 250.4 becomes 250.
                if (Alfa.J.Finite(kcal) && kcal > 0) temiz["kcal"] = Math.Round(Math.Min(kcal, 9999));
                foreach (var alan in new[] { "aciklama", "gram", "en_ad", "en_aciklama", "ar_ad", "ar_aciklama" })
                {
                    // Fields ending in "aciklama" are clipped to 400 characters; names and gram to
                    // 80.
                    var metin = Alfa.J.Clip(Temiz(Alfa.J.S(d, alan)), alan.EndsWith("aciklama") ? 400 : 80);
                    if (metin.Length > 0) temiz[alan] = metin;
                }
                var alerjen = (Alfa.J.L(Alfa.J.Get(d, "alerjen")) ?? new List<object>()).Select(v => Alfa.J.S(v))
                    .Where(v => Alerjenler.Contains(v)).Distinct().Cast<object>().ToList();
                if (alerjen.Count > 0) temiz["alerjen"] = alerjen;
                var video = Alfa.J.S(d, "video");
                // A video is stored only if it names an existing video file in the tenant folder.
                if (VideoAdi(s.T, video)) temiz["video"] = video;
                var hazirlik = Alfa.J.Num(d, "sure");
                // Preparation minutes are capped at 240 and rounded.
                if (Alfa.J.Finite(hazirlik) && hazirlik > 0) temiz["sure"] = Math.Round(Math.Min(hazirlik, 240));
                // Products left with no fields after cleaning are not stored.
                if (temiz.Count > 0) urunler[id.ToString(CultureInfo.InvariantCulture)] = temiz;
            }
            foreach (var satir in Alfa.J.DD(Alfa.J.Get(b, "kategoriler")))
            {
                long id;
                if (!long.TryParse(satir.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id <= 0) continue;
                var d = Alfa.J.DD(satir.Value);
                var temiz = new Dictionary<string, object>();
                foreach (var alan in new[] { "en", "ar" })
                {
                    var metin = Alfa.J.Clip(Temiz(Alfa.J.S(d, alan)), 80);
                    if (metin.Length > 0) temiz[alan] = metin;
                }
                if (temiz.Count > 0) kategoriler[id.ToString(CultureInfo.InvariantCulture)] = temiz;
            }
            // Replaces qr_ekstra completely, so products or categories missing from the body lose
            // their extras.
            s.T.SetSetting("qr_ekstra", Alfa.J.Str(Alfa.J.Obj("urunler", urunler, "kategoriler", kategoriler)));
            // Removed video references may free files, so cleanup runs after the save.
            Temizle(s.T);
            Hub.Publish(s.T.Code, "config", Alfa.J.Obj("table", "qr_ekstra"));
            return Alfa.J.Obj("ok", true, "urun", urunler.Count, "kategori", kategoriler.Count);
        }

        public static Dictionary<string, object> RemoveMedia(Session s)
        {
            s.Need("manage", "QR menü vitrini");
            var a = Oku(s.T, "qr_vitrin");
            var eski = Alfa.J.S(a, "dosya");
            // Clears the file and disables the opening in one save.
            a["dosya"] = ""; a["aktif"] = false; s.T.SetSetting("qr_vitrin", Alfa.J.Str(a));
            // Kullanilan runs after the save, so the cleared opening no longer holds the name. The
            // file is deleted only if it matches the pattern and no other setting references it.
            if (Regex.IsMatch(eski, @"^acilis-[a-f0-9]{12}\.\w+$") && !Kullanilan(s.T).Contains(eski))
                try { File.Delete(Path.Combine(Dizin(s.T), eski)); } catch { }
            return Alfa.J.Obj("ok", true);
        }

        public static Dictionary<string, object> Upload(Session s, Alfa.Req req)
        {
            s.Need("manage", "QR menü vitrini");
            var t = s.T;
            var dizin = Dizin(t);
            // The upload id is reduced to letters and digits and must be at least 6 characters
            // long.
            var kimlik = Regex.Replace(req.Q("kimlik") ?? "", @"[^a-zA-Z0-9]", "");
            int parca, toplam;
            // Allows 1 to 30 chunks, with parca from 0 to toplam − 1.
            if (kimlik.Length < 6 || !int.TryParse(req.Q("parca"), out parca) || !int.TryParse(req.Q("toplam"), out toplam) || parca < 0 || toplam < 1 || parca >= toplam || toplam > 30)
                throw new PosError(400, "Yükleme bilgisi eksik.");
            var gecici = Path.Combine(dizin, ".yukle-" + kimlik);
            lock (_kilit)
            {
                // Chunk 0 restarts the temporary file, and any later chunk requires it to exist.
                // Chunks are appended in arrival order, so the client must send them in sequence.
                if (parca == 0) { try { File.Delete(gecici); } catch { } }
                else if (!File.Exists(gecici)) throw new PosError(400, "Yükleme yarıda kaldı; baştan deneyin.");
                using (var fs = new FileStream(gecici, FileMode.Append, FileAccess.Write))
                    fs.Write(req.Body, 0, req.Body.Length);
            }
            // Size is checked after every append. Passing 40 MiB deletes the partial file and
            // rejects the upload.
            var boyut = new FileInfo(gecici).Length;
            if (boyut > Sinir) { try { File.Delete(gecici); } catch { } throw new PosError(400, "Dosya " + (Sinir / 1048576) + " MB'tan büyük olamaz. Videoyu kısaltıp (10-20 sn yeterli) tekrar deneyin."); }
            // Before the last chunk, only an acknowledgement is returned.
            if (parca < toplam - 1) return Alfa.J.Obj("ok", true, "parca", parca);
            var bas = new byte[16];
            // The first 16 bytes are enough for the type checks below.
            using (var fs = File.OpenRead(gecici)) fs.Read(bas, 0, 16);
            string uzanti = null; var tur = "video";
            // The extension and the kind (video or resim) come from the leading bytes, not from
            // the client's file name.
            if (bas[4] == 0x66 && bas[5] == 0x74 && bas[6] == 0x79 && bas[7] == 0x70) uzanti = ".mp4";
            else if (bas[0] == 0x1A && bas[1] == 0x45 && bas[2] == 0xDF && bas[3] == 0xA3) uzanti = ".webm";
            else if (bas[0] == 0xFF && bas[1] == 0xD8) { uzanti = ".jpg"; tur = "resim"; }
            else if (bas[0] == 0x89 && bas[1] == 0x50 && bas[2] == 0x4E && bas[3] == 0x47) { uzanti = ".png"; tur = "resim"; }
            else if (bas[0] == 0x52 && bas[1] == 0x49 && bas[2] == 0x46 && bas[3] == 0x46 && bas[8] == 0x57 && bas[9] == 0x45 && bas[10] == 0x42 && bas[11] == 0x50) { uzanti = ".webp"; tur = "resim"; }
            if (uzanti == null) { try { File.Delete(gecici); } catch { } throw new PosError(400, "Bu dosya türü desteklenmiyor: MP4 / WebM video ya da JPG / PNG / WebP resim yükleyin. (iPhone videosunu paylaşırken \"En uyumlu\" seçin.)"); }
            // amac=icerik marks a content video: only videos are accepted, and the opening setting
            // is left unchanged.
            var content = req.Q("amac") == "icerik";
            if (content && tur != "video")
            {
                try { File.Delete(gecici); } catch { }
                throw new PosError(400, "Burada yalnız video yüklenir (MP4 / WebM). Ürün fotoğrafları Ürünler'den eklenir.");
            }
            string icerikHash;
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(gecici))
                icerikHash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant().Substring(0, 12);
            var ad = "acilis-" + icerikHash + uzanti;
            var hedef = Path.Combine(dizin, ad);
            // If identical content already exists, the temporary file is discarded and the
            // existing file is touched, restarting Temizle's six-hour grace.
            if (File.Exists(hedef)) { File.Delete(gecici); File.SetLastWriteTime(hedef, DateTime.Now); } else File.Move(gecici, hedef);
            // Partial uploads untouched for more than two hours are removed.
            foreach (var yarimDosya in Directory.GetFiles(dizin, ".yukle-*")) try { if ((DateTime.Now - File.GetLastWriteTime(yarimDosya)).TotalHours > 2) File.Delete(yarimDosya); } catch { }
            // Content mode only returns the name and URL. The caller must save it through
            // SaveVideolar or SaveEkstra before Temizle's grace period runs out.
            if (content)
                return Alfa.J.Obj("ok", true, "tamam", true, "dosya", ad, "tur", tur, "boyutKb", boyut / 1024,
                    "url", "/qrmedya/" + Uri.EscapeDataString(t.Code) + "/" + ad);
            var mevcut = Oku(t, "qr_vitrin");
            var eski = Alfa.J.S(mevcut, "dosya");
            mevcut["dosya"] = ad; mevcut["tur"] = tur;
            // aktif is set to true only when the key is absent, so an opening explicitly switched
            // off stays off.
            if (!mevcut.ContainsKey("aktif")) mevcut["aktif"] = true;
            t.SetSetting("qr_vitrin", Alfa.J.Str(mevcut));
            // The previous opening file is deleted only if it differs, matches the pattern, and is
            // unreferenced after the update.
            if (eski.Length > 0 && eski != ad && Regex.IsMatch(eski, @"^acilis-[a-f0-9]{12}\.\w+$") && !Kullanilan(t).Contains(eski))
                try { File.Delete(Path.Combine(dizin, eski)); } catch { }
            // boyutKb uses integer division, so a 1,500-byte file reports 1.
            return Alfa.J.Obj("ok", true, "tamam", true, "dosya", ad, "tur", tur, "boyutKb", boyut / 1024);
        }
    }
}
