/*
 * Keeps the panel connection settings in a JSON file under the data directory, cached in memory
 * behind one lock, and runs a tunnel to the cloud address using the stored key. The key-entry,
 * trial and license-screen paths each write the key and tenant, restart the tunnel, and then poll
 * briefly until it connects or is refused. When the tunnel connects, the status callback stores
 * the license end date and reports the site's state. License checks combine the install type read
 * from an ini file, the tunnel's last error and that stored end date. A timer decides whether to
 * upload a gzip-compressed copy of the local database; uploads run one at a time and at most once
 * per 10 minutes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Alfa;
using Microsoft.Win32;

namespace WebPos {
    /// <summary>
    /// Panel bağlantısı: bağlantı anahtarını saklar, tüneli kurar, durumu bildirir,
    /// lisans durumunu izler ve yerel veritabanının yedeğini panele gönderir.
    /// </summary>
    public static class Bulut {
        public const string VarsayilanBulut = "https://app.bulut-pos.example";

        /// <summary>
        /// Guards both the cached settings and the file write. Set calls Ayar while already holding
        /// it, which works because Monitor locks are reentrant.
        /// </summary>
        static readonly object _lk = new object();
        /// <summary>
        /// Loaded lazily on first access. If the file is missing or unreadable it becomes an empty
        /// dictionary and is never reloaded, so the next Set overwrites the file with only what is
        /// in memory.
        /// </summary>
        static Dictionary<string, object> _c;
        /// <summary>
        /// Kept in a static field so the timer stays referenced and a second Baslat call does not
        /// create another one.
        /// </summary>
        static Timer _zaman;

        static string Dosya { get { return Path.Combine(App.DataDir, "bulut.json"); } }

        /// <summary>
        /// Returns the shared cached dictionary itself, not a copy. A read failure is logged, and
        /// the result is empty settings.
        /// </summary>
        static Dictionary<string, object> Ayar() {
            lock (_lk) {
                if (_c == null) {
                    try {
                        if (File.Exists(Dosya)) _c = J.D(J.Parse(File.ReadAllText(Dosya, Encoding.UTF8)));
                    } catch (Exception e) { Log.Write("[bulut] ayar okunamadı: " + e.Message); }
                }
                if (_c == null) _c = new Dictionary<string, object>();
                return _c;
            }
        }
        /// <summary>
        /// Rewrites the whole settings file on every call, so a run of Set calls writes the file
        /// once per call. The file is written as UTF-8 without a BOM.
        /// </summary>
        static void Set(string k, object v) {
            lock (_lk) {
                Ayar()[k] = v;
                File.WriteAllText(Dosya, J.Str(_c), new UTF8Encoding(false));
            }
        }

        public static string Key { get { return J.S(Ayar(), "key"); } }
        // Bulut adresi son kullanıcı ekranında değiştirilemez; yalnızca "bulut" program seçeneğiyle değişir.
        public static string Cloud {
            // The trailing slash is trimmed so that appending paths such as "/gw-tunnel" gives a
            // single slash.
            get { return (Program.Opt("bulut") ?? VarsayilanBulut).TrimEnd('/'); }
        }
        /// <summary>
        /// Returns the stored tenant only if it exists and its active value is 1. Otherwise it
        /// returns the default tenant's code, or the stored code (possibly empty) when there is no
        /// default. Example: stored "x" is inactive and the default is "y", so the result is "y".
        /// </summary>
        public static string TenantCode {
            get {
                string code = J.S(Ayar(), "tenant");
                var y = code.Length > 0 ? Tenants.Find(code) : null;
                if (y != null && Convert.ToInt64(y["active"]) == 1) return code;
                var d = Tenants.Default(); return d == null ? code : Convert.ToString(d["code"]);
            }
        }

        public static void Baslat() {
            // TLS 1.2 is OR'd into the protocols already enabled; failure is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            Tunnel.Streaming = true;
            Tunnel.OnConnected = Bildir;
            // The tunnel starts with the stored key, even when that key is empty.
            Tunnel.Start(App.Handle, Cloud, "/gw-tunnel", Key);
            // The first check runs after 3 minutes and then every 30 minutes.
            if (_zaman == null) _zaman = new Timer(delegate { YedekZamani(); }, null, 180000, 1800000);
        }
        public static void Durdur() { try { Tunnel.Stop(); } catch { } }

        /// <summary>
        /// Runs when the tunnel connects and after each backup. It stores the panel's expiry, or
        /// "sinirsiz" when none is sent, and then pushes a status message. If the business name
        /// cannot be read, the name stays empty.
        /// </summary>
        static void Bildir() {
            try {
                var i = Tunnel.SiteInfo;
                if (i != null) Set("lisansBitis", J.S(i, "expires").Length > 0 ? J.S(i, "expires") : "sinirsiz");
            } catch { }
            string t = TenantCode, isim = "";
            try { if (t.Length > 0) isim = Tenants.Open(t).Setting("name", ""); } catch { }
            Tunnel.SendJson(J.Obj("type", "status", "version", "2.9.4", "tenant", t, "business", isim, "lastBackup", J.S(Ayar(), "lastBackup"), "lastBackupBytes", J.Num(Ayar(), "lastBackupBytes"), "sqlite", !Tenants.Cfg.Mssql));
        }

        /// <summary>
        /// Keeps only the last four characters visible. Example: "ABCD-EFGH" has 9 characters, so
        /// it becomes five bullets plus "EFGH". Keys of four characters or fewer become four
        /// bullets.
        /// </summary>
        static string Maskele(string k) { return k.Length > 4 ? new string('•', Math.Max(0, k.Length - 4)) + k.Substring(k.Length - 4) : "••••"; }
        /// <summary>Panel bağlantı hatalarını kullanıcıya anlaşılır bir metne çevirir.</summary>
        static string Hata(string e) {
            // Matches markers in the tunnel's error text, including their leading space. The
            // specific 403 cases are tested before the generic fallback message.
            if (string.IsNullOrEmpty(e)) return "";
            if (e.Contains(" 403 anahtar")) return "Panel bu anahtarı tanımadı. Panelde müşteri kartındaki Gelişmiş Web anahtarını kontrol edin.";
            if (e.Contains(" 403 urun")) return "Bu müşteride panelde Gelişmiş Web ürünü kapalı. Bayiniz panelden açmalı.";
            if (e.Contains(" 403 lisans")) return "Panelde lisans süresi dolmuş ya da abonelik askıda. Restoran yerelde çalışmaya devam eder; bulut özellikleri durdu.";
            if (e.Contains(" 409 ")) return "Bu anahtarla başka bir bilgisayar zaten bağlı.";
            return "Panele bağlanılamadı (" + e + "). İnternet bağlantısını kontrol edin; program kendiliğinden yeniden dener.";
        }

        /// <summary>Kurulum sihirbazının işletmeyi hangi biçimde kurduğu : "bulut" / "yerel" / "".</summary>
        public static string KurulumTuru {
            get {
                try {
                    string p = Path.Combine(App.Root, "kurulum.ini");
                    if (File.Exists(p)) {
                        // Takes the first "tur=" match and lowercases its word characters. A
                        // missing file, no match or a read error all yield "".
                        var m = Regex.Match(File.ReadAllText(p), @"tur\s*=\s*(\w+)");
                        if (m.Success) return m.Groups[1].Value.ToLowerInvariant();
                    }
                } catch { }
                return ""; // eski kurulumlar : belli değil
            }
        }

        /// <summary>
        /// Bulut kurulumunda lisans etkin değilse true döner; yerel kurulumda her zaman false.
        /// </summary>
        public static bool LisansGerekli() { return KurulumTuru == "bulut" && !LisansAktif(); }
        /// <summary>
        /// Without a key the license is never active. A parsed end date counts as active through
        /// the whole of that day, because only dates are compared with &gt;=. An end date that
        /// cannot be parsed counts as inactive.
        /// </summary>
        static bool LisansAktif() {
            if (Key.Length == 0) return false;
            string hata = Tunnel.LastError ?? "";
            // Bağlı değilken panelin açık reddi, saklanan bitiş tarihinden önce gelir.
            if (!Tunnel.Connected && (hata.Contains(" 403 lisans") || hata.Contains(" 403 anahtar") || hata.Contains(" 403 urun"))) return false;
            // Panel bağlantı yanıtında bitiş tarihini gönderir; bitişi olmayan plan "sinirsiz" olarak saklanır.
            string b = J.S(Ayar(), "lisansBitis"); if (b.Length == 0) b = J.S(Ayar(), "denemeBitis"); // eski kurulum anahtarı
            if (b == "sinirsiz") return true;
            DateTime d;
            return DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) && d.Date >= DateTime.Today;
        }
        public static Dictionary<string, object> LisansDurum() {
            // Falls back to the older trial end key. An unlimited plan is reported with an empty
            // end date.
            var b = Ayar(); string bitis = J.S(b, "lisansBitis"); if (bitis.Length == 0) bitis = J.S(b, "denemeBitis");
            return J.Obj("tur", KurulumTuru, "gerekli", LisansGerekli(), "hasKey", Key.Length > 0,
                "deneme", J.S(b, "deneme") == "1", "bitis", bitis == "sinirsiz" ? "" : bitis,
                "hata", Key.Length > 0 && !Tunnel.Connected ? Hata(Tunnel.LastError) : "",
                "isletme", TenantCode.Length > 0 ? Tenants.Open(TenantCode).Setting("name", "") : "");
        }
        /// <summary>Lisans ekranının yerel isteği. Bulut tünelinden ve uzak adresten asla çalışmaz.</summary>
        public static Dictionary<string, object> LisansIslem(Req req, string islem, Dictionary<string, object> b) {
            // Answers 404 on installs that are not cloud installs, so the screen appears absent
            // there.
            if (KurulumTuru != "bulut") throw new PosError(404, "Bulunamadı");
            if (req.IsTunnel || !Sistem.IsLocal(req)) throw new PosError(403, "Lisans yalnızca restorandaki bilgisayardan etkinleştirilir.");
            string code = TenantCode; if (code.Length == 0) throw new PosError(409, "İşletme bulunamadı.");
            var t = Tenants.Open(code);
            // Any operation other than "deneme" is treated as key entry. The session is null here,
            // so no audit entry is written.
            if (islem == "deneme") DenemeYap(t, J.S(b, "isletme"), J.S(b, "telefon"), null);
            else AnahtarYaz(t, J.S(b, "key"), null);
            var d = LisansDurum();
            // Etkinleştirmeden sonra lisans hâlâ gerekliyse başarı yerine hata döner.
            if (J.IsTrue(d, "gerekli")) throw new PosError(400, J.S(d, "hata").Length > 0 ? J.S(d, "hata") : "Lisans etkinleşmedi; anahtarı kontrol edin.");
            return d;
        }

        public static Dictionary<string, object> Durum(Session s) {
            s.Need("manage", "bulut bağlantısı");
            // Reads SiteInfo and the key once, so every field in the reply comes from the same
            // snapshot.
            var i = Tunnel.SiteInfo; string k = Key; var b = Ayar();
            // The remote address is built only when both base and slug are present. Example: base
            // "b/" and slug "a b" give "b/r/a%20b".
            string slug = i == null ? "" : J.S(i, "slug"), baz = i == null ? "" : J.S(i, "base");
            return J.Obj("hasKey", k.Length > 0, "key", k.Length > 0 ? Maskele(k) : "", "connected", Tunnel.Connected && i != null,
                "error", k.Length > 0 && !Tunnel.Connected ? Hata(Tunnel.LastError) : "", "cloud", Cloud,
                "slug", slug, "base", baz, "remote", slug.Length > 0 && baz.Length > 0 ? baz.TrimEnd('/') + "/r/" + Uri.EscapeDataString(slug) : "",
                "business", i == null ? "" : J.S(i, "business"), "expires", i == null ? "" : J.S(i, "expires"),
                "tenant", TenantCode, "sqlite", !Tenants.Cfg.Mssql,
                "lastBackup", J.S(b, "lastBackup"), "lastBackupBytes", J.Num(b, "lastBackupBytes"), "lastBackupError", J.S(b, "lastBackupError"),
                "secim", J.S(b, "secim").Length > 0 ? J.S(b, "secim") : KurulumTuru == "yerel" && k.Length == 0 ? "bulutsuz" : "",
                "kurulumTuru", KurulumTuru,
                "deneme", J.S(b, "deneme") == "1" || (i != null && J.IsTrue(i, "deneme")), "denemeBitis", J.S(b, "denemeBitis"));
        }

        /// <summary>
        /// Reads MachineGuid from the 64-bit registry view. If the value is shorter than 16
        /// characters or the read fails, a random value from Crypto.RandomHex is used instead.
        /// </summary>
        static string MakineKimligi() {
            try {
                using (var mk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    string g = mk == null ? "" : Convert.ToString(mk.GetValue("MachineGuid"));
                    if (g.Length >= 16) return g;
                }
            } catch { }
            return Crypto.RandomHex(16);
        }

        /// <summary>Kurulum ilk açılışında bir kez sorulur : tercih hatırlanır ve ayarlar ekranından değişir.</summary>
        public static Dictionary<string, object> Secim(Session s, Dictionary<string, object> b) {
            s.Need("manage", "bulut bağlantısı");
            // Any value other than "bulutsuz" clears the stored choice.
            Set("secim", J.S(b, "secim") == "bulutsuz" ? "bulutsuz" : "");
            return Durum(s);
        }
        public static Dictionary<string, object> Deneme(Session s, Req req, Dictionary<string, object> b) {
            s.Need("manage", "bulut bağlantısı");
            if (req.IsTunnel) throw new PosError(403, "Deneme yalnızca restorandaki bilgisayardan başlatılır.");
            DenemeYap(s.T, J.S(b, "isletme"), J.S(b, "telefon"), s);
            return Durum(s);
        }
        /// <summary>Deneme etkinleştirmesi : kimlik POS'tan, anahtar panelden gelir.</summary>
        static void DenemeYap(TenantDb t, string isletmeAd, string telefon, Session s) {
            // The business name is clipped to 80 characters. A name shorter than 2 characters
            // falls back to the tenant's stored name.
            string ad = J.Clip((isletmeAd ?? "").Trim(), 80);
            if (ad.Length < 2) ad = t.Setting("name", "");
            byte[] data = Encoding.UTF8.GetBytes(J.Str(J.Obj("makine", MakineKimligi(), "isletme", ad, "telefon", J.Clip(telefon ?? "", 30), "surum", "2.9.4")));
            string resp; int status;
            try {
                var rq = (HttpWebRequest)WebRequest.Create(Cloud + "/gw-deneme");
                rq.Method = "POST"; rq.ContentType = "application/json"; rq.Timeout = 20000; rq.ContentLength = data.Length;
                using (var s2 = rq.GetRequestStream()) s2.Write(data, 0, data.Length);
                HttpWebResponse rp;
                try { rp = (HttpWebResponse)rq.GetResponse(); }
                catch (WebException fail) { rp = fail.Response as HttpWebResponse; if (rp == null) throw; }
                using (rp) using (var sr = new StreamReader(rp.GetResponseStream() ?? Stream.Null, Encoding.UTF8)) { status = (int)rp.StatusCode; resp = sr.ReadToEnd(); }
            } catch (WebException e) { throw new PosError(502, "Panele bağlanılamadı: " + e.Message + ". İnternet bağlantısını kontrol edin."); }
            // When the body does not give a dictionary, an empty one is used, so the key check
            // below fails cleanly.
            var j = J.D(J.Parse(resp)) ?? new Dictionary<string, object>();
            // A 4xx status from the panel is passed through; every other failure becomes 502. The
            // panel's own error text is preferred when present.
            if (status != 200 || J.S(j, "key").Length == 0)
                throw new PosError(status >= 400 && status < 500 ? status : 502, J.S(j, "error").Length > 0 ? J.S(j, "error") : "Deneme başlatılamadı.");
            // A trial sets both the trial end and the license end to the panel's date, and clears
            // any earlier "no cloud" choice.
            Set("key", J.S(j, "key")); Set("tenant", t.Code); Set("deneme", "1"); Set("denemeBitis", J.S(j, "bitis")); Set("lisansBitis", J.S(j, "bitis")); Set("secim", "");
            if (s != null) Adisyon.Audit(t, s, "Bulut bağlantısı", "10 günlük deneme başlatıldı (" + J.S(j, "bitis") + ")");
            Log.Write("[bulut] 10 günlük deneme başlatıldı, bitiş " + J.S(j, "bitis"));
            Tunnel.Start(App.Handle, Cloud, "/gw-tunnel", J.S(j, "key")); Bekle();
        }
        static void Bekle() { // bağlantıyı en fazla 50 x 150 ms bekle; ilk adımlardan sonra 403 beklemeyi erken bitirir.
            // At most 50 × 150 ms, which is 7.5 s. The loop ends early once the tunnel is
            // connected with site info. Because a 403 only counts after i passes 6, a refusal ends
            // the wait after about 1 s.
            for (int i = 0; i < 50 && (!Tunnel.Connected || Tunnel.SiteInfo == null) && (i <= 6 || !Tunnel.LastError.Contains(" 403")); i++) Thread.Sleep(150);
        }

        public static Dictionary<string, object> Kaydet(Session s, Req req, Dictionary<string, object> b) {
            s.Need("manage", "bulut bağlantısı");
            if (req.IsTunnel) throw new PosError(403, "Bulut bağlantısı yalnızca restorandaki bilgisayarlardan değiştirilebilir.");
            AnahtarYaz(s.T, J.S(b, "key"), s);
            return Durum(s);
        }
        /// <summary>Paneldeki bağlantı anahtarını kurar/kaldırır : doğrulama + tünel.</summary>
        static void AnahtarYaz(TenantDb t, string anahtar, Session s) {
            // The key is trimmed and upper-cased before validation. It must be 3 to 6
            // hyphen-separated groups of four letters or digits. An empty key is allowed and means
            // disconnect.
            string k = (anahtar ?? "").Trim().ToUpperInvariant();
            if (k.Length > 0 && !Regex.IsMatch(k, @"^[A-Z0-9]{4}(-[A-Z0-9]{4}){2,5}$")) throw new PosError(400, "Anahtar XXXX-XXXX-XXXX-XXXX biçiminde olmalı.");
            Set("key", k); Set("tenant", t.Code);
            // A new key clears the trial flag, the choice and the end date, so the license is
            // judged again from the fresh connection.
            if (k.Length > 0) { Set("deneme", ""); Set("secim", ""); Set("lisansBitis", ""); }
            if (s != null) Adisyon.Audit(t, s, "Bulut bağlantısı", k.Length > 0 ? "anahtar girildi" : "bağlantı kaldırıldı");
            // Also runs for an empty key, restarting the tunnel with no key.
            Tunnel.Start(App.Handle, Cloud, "/gw-tunnel", k);
            // The end date is stored only if the wait ended connected with site info. Otherwise it
            // stays empty, and LisansAktif reports inactive until Bildir stores a date.
            if (k.Length > 0) { Bekle(); try { var i = Tunnel.SiteInfo; if (Tunnel.Connected && i != null) Set("lisansBitis", J.S(i, "expires").Length > 0 ? J.S(i, "expires") : "sinirsiz"); } catch { } }
        }

        /// <summary>Her 30 dakikada çalışır : son yedek 26 saati ya da saat 03-07 arasında 20 saati geçtiyse yedek gönderir.</summary>
        static void YedekZamani() {
            try {
                // Returns quietly in the cases where YedekGonder would throw, or where the tunnel
                // is down.
                if (Key.Length == 0 || Tenants.Cfg.Mssql || !Tunnel.Connected) return;
                // A missing or unparseable last-backup time counts as 999 hours, so a backup is
                // due at once.
                DateTime son; double gecenSaat = DateTime.TryParse(J.S(Ayar(), "lastBackup"), CultureInfo.InvariantCulture, DateTimeStyles.None, out son) ? (DateTime.Now - son).TotalHours : 999;
                // Example: a last backup 21 hours ago sends at 04:00, but at 12:00 it waits until
                // 26 hours have passed. YedekGonder's own checks still apply, and anything it
                // throws is logged below.
                if (gecenSaat >= 26 || (gecenSaat >= 20 && DateTime.Now.Hour >= 3 && DateTime.Now.Hour < 7)) YedekGonder();
            } catch (Exception e) { Log.Write("[bulut] yedek zamanlayıcı: " + e.Message); }
        }

        /// <summary>
        /// Taken with TryEnter, so a concurrent upload is refused with 409 instead of queued.
        /// </summary>
        static readonly object _yedekLk = new object();
        public static Dictionary<string, object> YedekGonder() {
            if (Key.Length == 0) throw new PosError(400, "Önce panel anahtarını girin.");
            if (Tenants.Cfg.Mssql) throw new PosError(400, "Bulut yedeği yalnızca dahili veritabanında yapılır; SQL Server yedeğini SQL Server'ın kendi yedekleme planıyla alın.");
            // The 10-minute limit uses the stored last-backup time, so it also blocks timer runs
            // that follow a manual upload.
            DateTime son; if (DateTime.TryParse(J.S(Ayar(), "lastBackup"), CultureInfo.InvariantCulture, DateTimeStyles.None, out son) && (DateTime.Now - son).TotalMinutes < 10) throw new PosError(429, "Son yedek " + son.ToString("HH:mm") + "'de alındı; yeni yedek için 10 dakika bekleyin.");
            // The lock is acquired before the try block, because the finally block below always
            // releases it. The checks above run without holding it.
            if (!Monitor.TryEnter(_yedekLk)) throw new PosError(409, "Yedek zaten gönderiliyor.");
            string dosya = null;
            try {
                string code = TenantCode; if (code.Length == 0) throw new PosError(400, "Bağlı işletme bulunamadı.");
                var t = Tenants.Open(code);
                string dir = Path.Combine(App.DataDir, "yedek"); Directory.CreateDirectory(dir);
                // The name is timestamped to the second, and the copy is placed in the "yedek"
                // folder under the data directory.
                dosya = Path.Combine(dir, "bulut-" + code + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".db");
                // SQLite's VACUUM INTO writes a consistent copy of the live database to a new
                // file. Single quotes are doubled to keep the path a valid SQL string literal.
                t.Run("VACUUM INTO '" + dosya.Replace("'", "''") + "'"); // sıcak kopya
                byte[] raw;
                using (var arsiv = new MemoryStream()) {
                    // leaveOpen keeps the MemoryStream usable. The gzip stream must be disposed
                    // before ToArray so its trailing data is flushed into the buffer.
                    using (var gz = new GZipStream(arsiv, CompressionMode.Compress, true)) using (var fs = File.OpenRead(dosya)) fs.CopyTo(gz);
                    raw = arsiv.ToArray();
                }
                // The key and tenant code are URL-escaped into the query string.
                var rq = (HttpWebRequest)WebRequest.Create(Cloud + "/gw-yedek?key=" + Uri.EscapeDataString(Key) + "&tenant=" + Uri.EscapeDataString(code) + "&version=2.9.4");
                // Ten-minute timeouts give large uploads time to finish.
                rq.Method = "POST"; rq.ContentType = "application/gzip"; rq.Timeout = 600000; rq.ReadWriteTimeout = 600000; rq.ContentLength = raw.Length;
                rq.UserAgent = "MimeroPOS-Gelismis/2.9.4";
                using (var s = rq.GetRequestStream()) s.Write(raw, 0, raw.Length);
                string resp;
                try {
                    using (var r = (HttpWebResponse)rq.GetResponse()) using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) resp = sr.ReadToEnd();
                } catch (WebException e) {
                    string d = e.Message;
                    // The panel's JSON error message is preferred over the exception text. Failure
                    // to read the error body is ignored.
                    if (e.Response != null) try { using (var sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8)) { var j = J.D(J.Parse(sr.ReadToEnd())); if (j != null && J.S(j, "error").Length > 0) d = J.S(j, "error"); } } catch { }
                    throw new PosError(502, "Yedek buluta gönderilemedi: " + d);
                }
                // Written in an invariant, sortable format so the TryParse calls in YedekZamani
                // and YedekGonder can read it back.
                string at = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                Set("lastBackup", at); Set("lastBackupBytes", raw.Length); Set("lastBackupError", "");
                Log.Write("[bulut] yedek gönderildi: " + code + " " + raw.Length + " bayt");
                // The status is re-sent on the thread pool, so the caller does not wait for the
                // tunnel send.
                ThreadPool.QueueUserWorkItem(delegate { try { Bildir(); } catch { } });
                return J.Obj("ok", true, "at", at, "bytes", raw.Length, "cloud", J.D(J.Parse(resp)));
            } catch (Exception e) {
                // Every failure inside the try, including PosError, is recorded with a timestamp
                // before being rethrown. Rejections thrown before the lock are not recorded.
                Set("lastBackupError", DateTime.Now.ToString("dd.MM.yyyy HH:mm") + " · " + e.Message);
                Log.Write("[bulut] yedek hatası: " + e.Message);
                throw;
            } finally {
                // The temporary copy is deleted whether or not the upload succeeded, and the lock
                // is released last.
                if (dosya != null) try { File.Delete(dosya); } catch { }
                Monitor.Exit(_yedekLk);
            }
        }
    }
}
