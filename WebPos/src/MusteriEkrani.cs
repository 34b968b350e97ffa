/*
 * Runs the customer-facing second screen. It builds playlists from the image and video folders
 * under the data directory, serves those files with byte-range support, and keeps the screen
 * settings in a JSON file. It also passes the latest order from the till to each named screen
 * through a 20-second long poll. `Isle` answers the screen's own unauthenticated requests and
 * refuses any that arrive over the tunnel. `Handle` serves the POS session: order pushes,
 * settings, and counter bumps. Screens poll `durum` and compare `klasorSira` and `yenidenSira`
 * with the values they saw last, so bumping either counter sends a signal to every screen.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Linq;
using System.Threading;
using Alfa;

namespace WebPos
{
    /// <summary>
    /// Çift ekran (müşteri ekranı). Veri klasöründeki "Müşteri Ekranı" altındaki Resimler ve Videolar klasörlerine
    /// atılan dosyalar kasanın ikinci ekranında kendiliğinden oynar. Dosyalar <c>/medya/r|v/ad</c> üzerinden sunulur;
    /// ekran ayrıca ayarları, son siparişin adisyonunu ve klasör/yenileme sinyallerini buradan alır.
    /// </summary>
    public static class MusteriEkrani
    {
        /// <summary>
        /// Extensions are compared after `ToLowerInvariant`, so these lists must stay lower-case,
        /// with a leading dot. `Sun` uses the same lists to decide what may be served.
        /// </summary>
        static readonly string[] ResimUz = new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp" };
        static readonly string[] VideoUz = new[] { ".mp4", ".webm", ".m4v", ".ogv" };
        /// <summary>
        /// Valid values for the `mod` setting. Any other value is replaced by the first entry when
        /// read, and ignored when saved.
        /// </summary>
        static readonly string[] Modlar = new[] { "karisik", "resim", "video" };

        /// <summary>
        /// Recomputed on every access from `App.DataDir`, so a change to the data directory is
        /// picked up without restarting.
        /// </summary>
        public static string Kok { get { return Path.Combine(App.DataDir, "Müşteri Ekranı"); } }
        public static string Resimler { get { return Path.Combine(Kok, "Resimler"); } }
        public static string Videolar { get { return Path.Combine(Kok, "Videolar"); } }

        /// <summary>Müşteri ekranı ayarlarının tutulduğu dosya (veri klasöründe).</summary>
        static string AyarDosya { get { return Path.Combine(App.DataDir, "musteri-ekrani.json"); } }

        /// <summary>Modülün açık olduğu şubelerden birinde tanımlı (isteğin hangi şube olduğuna bakılmaz).</summary>
        public static bool ModulAcik()
        {
            // Any exception while listing or opening tenants is swallowed, so a failure reports
            // the module as closed rather than failing the request.
            try
            {
                // Returns on the first active tenant whose module check passes. `Convert.ToInt64`
                // lets the `active` flag be stored as any numeric type.
                foreach (var r in Tenants.List())
                    if (Convert.ToInt64(r["active"]) == 1 && Cari.ModulAcik(Tenants.Open(Convert.ToString(r["code"])), "ekran")) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A missing, unreadable or non-object settings file yields an empty dictionary. `Ayar`
        /// then falls back to defaults for every key.
        /// </summary>
        static Dictionary<string, object> AyarOku()
        {
            try { return J.Parse(File.ReadAllText(AyarDosya)) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Clamps v to the range [enAz, enCok]; NaN goes to the minimum, so Sinir(200, 3, 120) is 120
        /// and Sinir(NaN, 3, 120) is 3.
        /// </summary>
        static int Sinir(double v, int enAz, int enCok) { return (int)Math.Max(enAz, Math.Min(enCok, double.IsNaN(v) ? enAz : v)); }

        /// <summary>
        /// An absent key gives the default. A present key is judged by `J.IsTrue`, so an explicit
        /// false overrides a true default such as `saat`.
        /// </summary>
        static bool Var(Dictionary<string, object> a, string k, bool varsayilan)
        {
            if (!a.ContainsKey(k)) return varsayilan;
            return J.IsTrue(a, k);
        }

        /// <summary>
        /// Normalises stored settings into the full set the screen expects. A missing, zero,
        /// negative or non-finite `slaytSn` becomes 8 and `reklamSiklik` becomes 5 before clamping.
        /// A stored 200 for `slaytSn` is returned as 120.
        /// </summary>
        public static Dictionary<string, object> Ayar()
        {
            var a = AyarOku();
            var mod = J.S(a, "mod");
            if (!Modlar.Contains(mod)) mod = "karisik";
            var sn = J.Num(a, "slaytSn"); var rk = J.Num(a, "reklamSiklik");
            return J.Obj(
                "mod", mod,
                "slaytSn", Sinir(J.Finite(sn) && sn > 0 ? sn : 8, 3, 120),
                "videoSes", Var(a, "videoSes", false),
                "reklamSiklik", Sinir(J.Finite(rk) && rk > 0 ? rk : 5, 2, 20),
                "saat", Var(a, "saat", true),
                "qr", Var(a, "qr", true),
                "siparis", Var(a, "siparis", true),
                "kapali", Var(a, "kapali", false),
                "yazi", J.Clip(J.S(a, "yazi"), 80));
        }

        /// <summary>
        /// Merges only the keys present in `b` into the stored file, so a partial update leaves
        /// other settings untouched. The read-modify-write runs under `_kilit` so concurrent saves
        /// do not drop each other's keys. Unlike `Ayar`, a bad number here is clamped rather than
        /// defaulted.
        /// </summary>
        public static Dictionary<string, object> AyarKaydet(Dictionary<string, object> b)
        {
            lock (_kilit)
            {
                var a = AyarOku();
                if (b.ContainsKey("mod") && Modlar.Contains(J.S(b, "mod"))) a["mod"] = J.S(b, "mod");
                if (b.ContainsKey("slaytSn")) a["slaytSn"] = Sinir(J.Num(b, "slaytSn"), 3, 120);
                if (b.ContainsKey("reklamSiklik")) a["reklamSiklik"] = Sinir(J.Num(b, "reklamSiklik"), 2, 20);
                foreach (var k in new[] { "videoSes", "saat", "qr", "siparis", "kapali" })
                    if (b.ContainsKey(k)) a[k] = J.IsTrue(b, k);
                if (b.ContainsKey("yazi")) a["yazi"] = J.Clip(J.S(b, "yazi").Trim(), 80);
                // The data directory may not exist yet on a fresh install, and `WriteAllText` does
                // not create folders.
                Directory.CreateDirectory(App.DataDir);
                File.WriteAllText(AyarDosya, J.Str(a), new UTF8Encoding(false));
            }
            return null;
        }

        /// <summary>
        /// Resimler ve Videolar klasörlerini oluşturur, BUILTIN\Users'a (alt klasör/dosyalar dâhil) değiştirme izni
        /// verir ve yoksa OKU-BENI.txt dosyasını yazar.
        /// </summary>
        static bool _hazir;
        /// <summary>
        /// `_hazir` is set only after everything succeeds, so a failed attempt is retried on the
        /// next call. `Durum`, `durum` polls and `klasor-ac` all call this.
        /// </summary>
        public static void Hazirla()
        {
            if (_hazir) return;
            try
            {
                Directory.CreateDirectory(Resimler);
                Directory.CreateDirectory(Videolar);
                // A failure to set permissions is logged but does not stop the readme from being
                // written or `_hazir` from being set.
                try
                {
                    // The inherit flags make the rule apply to the `Resimler` and `Videolar`
                    // subfolders and to files dropped into them.
                    var acl = Directory.GetAccessControl(Kok);
                    acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                        new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                        System.Security.AccessControl.FileSystemRights.Modify,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.None,
                        System.Security.AccessControl.AccessControlType.Allow));
                    Directory.SetAccessControl(Kok, acl);
                }
                catch (Exception e) { Log.Write("[müşteri ekranı] klasör izni verilemedi: " + e.Message); }
                var okuBeni = Path.Combine(Kok, "OKU-BENI.txt");
                // An existing readme is never overwritten, so a user's edits survive.
                if (!File.Exists(okuBeni))
                    File.WriteAllText(okuBeni,
                        "MimeroPOS Gelişmiş Web — Müşteri Ekranı (çift ekran)\r\n" +
                        "\r\n" +
                        "Resimler klasörüne attığınız resimler (JPG, PNG, WEBP, GIF) ve Videolar klasörüne attığınız videolar (MP4 ya da WEBM)\r\n" +
                        "kasanın ikinci ekranında (müşteriye dönük) birkaç saniye içinde kendiliğinden oynar. Kasada sipariş girilirken\r\n" +
                        "ekranın solunda sipariş ve toplam görünür.\r\n" +
                        "\r\n" +
                        "* Sıra dosya adına göredir: 01-kampanya.jpg, 02-lahmacun.mp4 ...\r\n" +
                        "* Silerseniz ekrandan da çıkar.\r\n" +
                        "* Video önerisi: MP4 (H.264), en çok 1920x1080.\r\n" +
                        "* Ayarlar: Yönetim → Ayarlar → Müşteri Ekranı. Modül: Ana Menü → Modüller → Çift Ekran.\r\n",
                        new UTF8Encoding(true));
                _hazir = true;
            }
            catch (Exception e) { Log.Write("[müşteri ekranı] klasörler hazırlanamadı: " + e.Message); }
        }

        /// <summary>
        /// Lists playable files in one folder, skipping hidden and zero-byte files and other
        /// extensions. Files are sorted by name with a case-insensitive Turkish comparer and capped
        /// at 500 entries. Size is rounded up to whole kilobytes, so a 1500-byte file reports 2. A
        /// missing or unreadable folder gives an empty list.
        /// </summary>
        static List<object> Dosyalar(string klasor, string[] uz, string onek)
        {
            try
            {
                return new DirectoryInfo(klasor).GetFiles()
                    .Where(f => uz.Contains(f.Extension.ToLowerInvariant()) && (f.Attributes & FileAttributes.Hidden) == 0 && f.Length > 0)
                    .OrderBy(f => f.Name, StringComparer.Create(new CultureInfo("tr-TR"), true))
                    .Select(f => (object)J.Obj(
                        "ad", f.Name,
                        "kb", (long)Math.Ceiling(f.Length / 1024.0),
                        // Dosya değişince (üzerine yazılınca) adın aynı kalmasından ötürü eski önbellek görünmesin diye son değişim sürüm adında.
                        "url", "medya/" + onek + "/" + Uri.EscapeDataString(f.Name) + "?v=" + f.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)))
                    .Take(500).ToList();
            }
            catch { return new List<object>(); }
        }

        /// <summary>
        /// The last heartbeat of one named screen, as reported to `/api/musteri-ekrani/durum`.
        /// </summary>
        class Oturum
        {
            public string Ad = "", Tarayici = "", Hata = "";
            public int Ekran;
            public long Zaman;
            public bool Yerel;
        }
        /// <summary>
        /// Guards the settings file in `AyarKaydet`. Sessions and orders each lock their own
        /// dictionary instead.
        /// </summary>
        static readonly object _kilit = new object();
        /// <summary>
        /// Keyed case-insensitively by screen name, so "Kasa" and "kasa" share one entry. Entries
        /// are replaced on each heartbeat and never removed, only filtered by age.
        /// </summary>
        static readonly Dictionary<string, Oturum> _oturumlar = new Dictionary<string, Oturum>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Monotonic signal counters read by screens through `durum`. A screen acts when a value
        /// differs from the one it last saw.
        /// </summary>
        static long _klasorSira, _yenidenSira;
        static string _klasorTur = "";

        /// <summary>
        /// The admin view: settings, both file lists, folder paths, and the screens heard from in
        /// the last 60 seconds.
        /// </summary>
        public static Dictionary<string, object> Durum(Session s)
        {
            Hazirla();
            var simdi = J.NowMs();
            List<object> ekranlar;
            lock (_oturumlar)
                ekranlar = _oturumlar.Values.Where(o => simdi - o.Zaman < 60000)
                    .OrderBy(o => o.Ad).Select(o => (object)J.Obj("ad", o.Ad, "ekran", o.Ekran, "tarayici", o.Tarayici, "hata", o.Hata, "yerel", o.Yerel)).ToList();
            return J.Obj(
                "modulAcik", ModulAcik(),
                "ayar", Ayar(),
                "resimler", Dosyalar(Resimler, ResimUz, "r"),
                "videolar", Dosyalar(Videolar, VideoUz, "v"),
                "klasorler", J.Obj("kok", Kok, "resimler", Resimler, "videolar", Videolar),
                "oturumlar", ekranlar,
                "makine", Environment.MachineName);
        }

        /// <summary>
        /// Returns the public menu address only while the tunnel is connected and both `slug` and
        /// `base` are non-empty. A trailing slash on `base` is trimmed before
        /// `/r/&lt;slug&gt;/menu` is appended.
        /// </summary>
        static string QrUrl()
        {
            try
            {
                var t = Tunnel.SiteInfo; var slug = t == null ? "" : J.S(t, "slug"); var baz = t == null ? "" : J.S(t, "base");
                if (Tunnel.Connected && slug.Length > 0 && baz.Length > 0) return baz.TrimEnd('/') + "/r/" + Uri.EscapeDataString(slug) + "/menu";
            }
            catch { }
            return "";
        }

        static string IsletmeAdi()
        {
            try { var d = Tenants.Default(); return d == null ? "" : Convert.ToString(d["name"]); }
            catch { return ""; }
        }

        /// <summary>Ana sunucu — yalnız ağdakilere (dosyalar dâhil; tünelden gelen istek reddedilir).</summary>
        public static bool Isle(Req req, Res res)
        {
            // Only the paths listed here are claimed. Returning false lets the caller route
            // everything else. A POST to `adisyon` is deliberately not claimed, so it reaches
            // `Handle`.
            var p = req.Path;
            bool ekran = p == "/musteri-ekrani" || p == "/musteri-ekrani/" || p.StartsWith("/medya/")
                || p == "/api/musteri-ekrani/liste" || p == "/api/musteri-ekrani/durum" || (p == "/api/musteri-ekrani/adisyon" && req.Method == "GET");
            if (!ekran) return false;
            // Media files are also refused over the tunnel, because this check comes before `Sun`.
            if (req.IsTunnel) { res.Json(403, J.Obj("error", "Müşteri ekranı yalnız restoranın ağında açılır.")); return true; }
            if (p.StartsWith("/medya/")) { Sun(req, res); return true; }
            if (p == "/api/musteri-ekrani/liste")
            {
                var qrAcik = J.IsTrue(Ayar(), "qr");
                // `yenile` carries the current restart counter, so a freshly loaded screen starts
                // from the right baseline.
                res.Json(200, J.Obj("acik", ModulAcik(), "ayar", Ayar(), "resimler", Dosyalar(Resimler, ResimUz, "r"), "videolar", Dosyalar(Videolar, VideoUz, "v"), "isletme", IsletmeAdi(), "qrUrl", qrAcik ? QrUrl() : "", "yenile", Interlocked.Read(ref _yenidenSira), "surum", "2.9.4"));
                return true;
            }
            if (p == "/api/musteri-ekrani/durum")
            {
                // Each heartbeat overwrites the screen's entry with a fresh timestamp. A
                // non-numeric `sayi` leaves the screen count at 0.
                var ad = J.Clip((req.Q("ekran") ?? "").Trim(), 60);
                int ekranSayisi; int.TryParse(req.Q("sayi"), out ekranSayisi);
                if (ad.Length > 0)
                    lock (_oturumlar) _oturumlar[ad] = new Oturum { Ad = ad, Ekran = ekranSayisi, Tarayici = J.Clip(req.Q("tarayici") ?? "", 80), Hata = J.Clip(req.Q("hata") ?? "", 200), Zaman = J.NowMs(), Yerel = Sistem.IsLocal(req) };
                var acik = ModulAcik();
                if (acik) Hazirla();
                // `calis` tells the screen to play only when the module is on and `kapali` is not
                // set. `klasorTur` is read without a lock and may be from just before the matching
                // counter bump.
                res.Json(200, J.Obj("calis", acik && !J.IsTrue(Ayar(), "kapali"), "modulAcik", acik, "klasorSira", Interlocked.Read(ref _klasorSira), "klasorTur", _klasorTur, "yenidenSira", Interlocked.Read(ref _yenidenSira), "klasorler", J.Obj("kok", Kok, "resimler", Resimler, "videolar", Videolar)));
                return true;
            }
            if (p == "/api/musteri-ekrani/adisyon")
            {
                // A missing or invalid `v` becomes -1, which never equals a stored version, so the
                // first poll returns immediately.
                long v; if (!long.TryParse(req.Q("v"), out v)) v = -1;
                res.Json(200, AdisyonBekle(J.Clip(req.Q("ekran") ?? "", 60), v));
                return true;
            }
            // Any remaining claimed path is the page itself, `/musteri-ekrani` with or without a
            // trailing slash.
            res.Send(200, "text/html; charset=utf-8", File.ReadAllBytes(Path.Combine(App.Root, "public", "musteri-ekrani.html")), "no-cache");
            return true;
        }

        /// <summary>POS yönetici oturumu.</summary>
        public static void Handle(Session s, Req req, Res res)
        {
            var p = req.Path; var post = req.Method == "POST";
            // The order push runs before `s.Need("manage", ...)`, so any POS session can update a
            // screen. The other actions need management rights.
            if (p == "/api/musteri-ekrani/adisyon" && post)
            {
                var b = req.JsonBody(1000000);
                AdisyonYaz(J.Clip(J.S(b, "ekran"), 60), J.Get(b, "veri") as Dictionary<string, object>);
                res.Json(200, J.Obj("ok", true)); return;
            }
            s.Need("manage", "Müşteri ekranı ayarları");
            if (p == "/api/musteri-ekrani" && post) { AyarKaydet(req.JsonBody(1000000)); res.Json(200, Durum(s)); return; }
            if (p == "/api/musteri-ekrani") { res.Json(200, Durum(s)); return; }
            if (p == "/api/musteri-ekrani/klasor-ac" && post)
            {
                Hazirla();
                var t = J.S(req.JsonBody(1000000), "tur");
                // Any unrecognised folder type falls back to `kok`. The type is written before the
                // counter is bumped, so a screen that sees the new count reads the new type.
                _klasorTur = (t == "videolar" || t == "resimler") ? t : "kok";
                Interlocked.Increment(ref _klasorSira);
                res.Json(200, J.Obj("ok", true)); return;
            }
            if (p == "/api/musteri-ekrani/yeniden" && post)
            {
                Interlocked.Increment(ref _yenidenSira);
                res.Json(200, J.Obj("ok", true)); return;
            }
            throw new PosError(404, "Bulunamadı.");
        }

        /// <summary>Kasada girilen siparişin ekran başına son adisyonu.</summary>
        class Adisyon
        {
            public long V; public Dictionary<string, object> Veri;
        }
        /// <summary>
        /// The latest order per screen name, compared case-insensitively. `AdisyonBekle` waits on
        /// this same object.
        /// </summary>
        static readonly Dictionary<string, Adisyon> _adisyon = new Dictionary<string, Adisyon>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared across all screens and only increasing, so every write gets a version greater
        /// than any earlier one.
        /// </summary>
        static long _sayac;

        /// <summary>
        /// An empty screen name or missing data is ignored silently. Data that serialises to more
        /// than 65536 characters is rejected with 413.
        /// </summary>
        static void AdisyonYaz(string ekran, Dictionary<string, object> veri)
        {
            if (ekran.Length == 0 || veri == null) return;
            if (J.Str(veri).Length > 65536) throw new PosError(413, "Adisyon çok büyük.");
            // `PulseAll` wakes every waiting poll, for any screen. Each poll rechecks its own
            // entry and goes back to waiting if nothing changed for it.
            lock (_adisyon) { _adisyon[ekran] = new Adisyon { V = Interlocked.Increment(ref _sayac), Veri = veri }; Monitor.PulseAll(_adisyon); }
        }

        /// <summary>Uzun sorgu: adisyon değişene dek en çok 20 sn bekler, değişmezse "ayni" döner.</summary>
        static Dictionary<string, object> AdisyonBekle(string ekran, long v)
        {
            // The deadline is fixed once, so wake-ups for other screens do not extend the
            // 20-second wait.
            var bitis = DateTime.UtcNow.AddSeconds(20);
            lock (_adisyon)
                while (true)
                {
                    Adisyon a; _adisyon.TryGetValue(ekran, out a);
                    // A screen with no order yet reports version 0, and its data is returned as a
                    // `bos` object.
                    var yeni = a == null ? 0 : a.V;
                    // An empty screen name returns at once instead of blocking for the full 20
                    // seconds. Example: a client holding v=5 waits until a write sets 6, then
                    // receives 6 and the new data.
                    if (yeni != v || ekran.Length == 0)
                        return J.Obj("v", yeni, "veri", a == null ? J.Obj("durum", "bos") : (object)a.Veri);
                    var t = bitis - DateTime.UtcNow;
                    if (t <= TimeSpan.Zero) return J.Obj("v", yeni, "ayni", true);
                    // `Wait` releases the lock while sleeping, which lets `AdisyonYaz` enter and
                    // pulse. The loop then re-reads the entry, because the wake-up may have come
                    // from another screen.
                    Monitor.Wait(_adisyon, t);
                }
        }

        // ── Medya (GET /medya/r/<ad>, /medya/v/<ad>) ────────────
        static void Sun(Req req, Res res)
        {
            // `(r|v)` selects the folder. The name must be a single path segment, so nested paths
            // are rejected as not found.
            var m = Regex.Match(req.Path, @"^/medya/(r|v)/([^/]+)$");
            if (!m.Success) { res.Text(404, "Bulunamadı"); return; }
            var ad = Uri.UnescapeDataString(m.Groups[2].Value);
            // The name is checked after unescaping, so an encoded slash or `..` cannot reach
            // outside the media folder.
            if (ad.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || ad.Contains("..")) { res.Text(400, "Geçersiz ad"); return; }
            var video = m.Groups[1].Value == "v";
            var yol = Path.Combine(video ? Videolar : Resimler, ad);
            var ext = Path.GetExtension(yol).ToLowerInvariant();
            // The extension must match the chosen folder's list. A `.mp4` requested under
            // `/medya/r/` is therefore a 404, even if it exists in `Resimler`.
            if (!(video ? VideoUz : ResimUz).Contains(ext) || !File.Exists(yol)) { res.Text(404, "Dosya yok"); return; }
            var tip = ext == ".mp4" || ext == ".m4v" ? "video/mp4"
                : ext == ".webm" ? "video/webm"
                : ext == ".ogv" ? "video/ogg"
                : ext == ".png" ? "image/png"
                : ext == ".webp" ? "image/webp"
                : ext == ".gif" ? "image/gif"
                : ext == ".bmp" ? "image/bmp" : "image/jpeg";

            long toplam = new FileInfo(yol).Length;
            long bas = 0, son = toplam - 1;
            // Only the first `bytes=start-end` is matched. A header with both numbers empty is
            // treated as no range.
            var aralikEslesmesi = Regex.Match(req.Header("range") ?? "", @"bytes=(\d*)-(\d*)");
            bool parca = aralikEslesmesi.Success && (aralikEslesmesi.Groups[1].Value.Length > 0 || aralikEslesmesi.Groups[2].Value.Length > 0);
            if (parca)
            {
                if (aralikEslesmesi.Groups[1].Value.Length > 0)
                {
                    bas = long.Parse(aralikEslesmesi.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (aralikEslesmesi.Groups[2].Value.Length > 0) son = long.Parse(aralikEslesmesi.Groups[2].Value, CultureInfo.InvariantCulture);
                }
                else bas = Math.Max(0, toplam - long.Parse(aralikEslesmesi.Groups[2].Value, CultureInfo.InvariantCulture));
                son = Math.Min(son, toplam - 1);
                // Each range response is capped at 4 MiB. With a 10 MiB video, `bytes=0-` returns
                // bytes 0 to 4194303 as 206, and the player requests the rest.
                if (son - bas + 1L > (4L << 20)) son = bas + (4L << 20) - 1;
                if (bas > son || bas >= toplam) { res.Status = 416; res.SetHeader("Content-Range", "bytes */" + toplam); res.Handled = true; return; }
            }
            else if (video && toplam > (4L << 20))
            {
                parca = true; son = (4L << 20) - 1;
            }

            var buf = new byte[son - bas + 1];
            // The sharing flags let the file be replaced or deleted in the folder while it is
            // being served.
            using (var fs = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                fs.Seek(bas, SeekOrigin.Begin);
                int n = 0;
                // `Read` may return fewer bytes than asked, so the loop continues until the buffer
                // is full. It stops early if the file shrank, leaving the rest of the buffer as
                // zeros.
                while (n < buf.Length)
                {
                    var r = fs.Read(buf, n, buf.Length - n);
                    if (r <= 0) break;
                    n += r;
                }
            }
            res.SetHeader("Accept-Ranges", "bytes");
            // Partial responses report the actual served span and the full size, which the player
            // uses to seek.
            if (parca) res.SetHeader("Content-Range", "bytes " + bas + "-" + son + "/" + toplam);
            res.Send(parca ? 206 : 200, tip, buf, "no-cache");
        }
    }
}
