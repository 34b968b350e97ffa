/*
 * Keeps the running service up to date by polling a cloud channel for a version manifest,
 * downloading only the files whose SHA-256 differs from the installed copies, and installing them
 * later. A timer started by Baslat calls Tur every ten minutes. Tur runs Kontrol about once an
 * hour while nothing is staged, and runs Uygula once Bosta reports no unsaved or open tickets and
 * no counted POST for 15 minutes. Kontrol and Uygula share the _calisiyor flag so that only one
 * runs at a time, and they hand off through _hazir and _hazirKlasor. Uygula backs up replaced
 * files, renames executables aside, restores everything on failure, and on success sets service
 * recovery actions and exits with code 3.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Alfa;

namespace WebPos
{
    /// <summary>
    /// Otomatik güncelleme.
    ///
    /// Çalışan hizmet bulutu yokluyor, yeni derleme varsa dosyaları indirip sessizce
    /// kuruyor. Yalnız bir şartla: restoran boşken.
    ///
    /// "BOŞTA" = kaydedilmemiş adisyon yok, açık adisyon ekranı yok VE 15 dakikadır
    /// işlem yok.
    ///
    /// GÜVENLİK:
    ///  - Yalnız güvenli yollardaki dosyalar alınır, ve hepsinin SHA-256'sı
    ///    eşleşmezse hiçbiri kurulmaz.
    ///  - Veri klasörüne hiç el sürmüyoruz.
    ///  - Mevcut exe silinmez, .old olarak emekli edilir; kurulum çakılırsa geri alınır.
    ///  - Kontrol ve kurulum aynı anda çalışmasın diye kilit var.
    /// </summary>
    public static class Guncelleme
    {
        /// <summary>
        /// Read by Baslat and Handle: when false, no timer is started and manual installs are
        /// refused.
        /// </summary>
        public static bool Hizmet;   // yalnız Windows hizmeti olarak çalışırken otomatik güncelle

        /// <summary>
        /// Status and error text reported by Durum; Kontrol clears _hata at the start of each
        /// check.
        /// </summary>
        private static string _durum = "", _hata = "";
        /// <summary>
        /// Version, notes and publish time from the last manifest read, kept even when no update is
        /// staged.
        /// </summary>
        private static string _uzak = "", _notlar = "", _yayin = "";
        /// <summary>
        /// _sonKontrol gates Tur's 55-minute recheck; _sonDeneme records when an install was last
        /// started.
        /// </summary>
        private static DateTime _sonKontrol = DateTime.MinValue, _sonDeneme = DateTime.MinValue;
        /// <summary>
        /// UTC ticks of the last counted POST, written by request threads in Islem and read by
        /// Bosta through Interlocked; zero means no counted POST since start.
        /// </summary>
        private static long _sonIslem;
        /// <summary>
        /// 1 while Kontrol or Uygula runs; Interlocked.Exchange returning 1 tells a second caller
        /// to back off.
        /// </summary>
        private static int _calisiyor;
        /// <summary>
        /// Kept in a static field so the timer object stays reachable for the life of the process.
        /// </summary>
        private static Timer _t;

        // Kontrol edilip indirilmiş, boşta anı bekleyen sürüm (hangi dosyalarıyla)
        private static List<Dictionary<string, object>> _hazir;
        /// <summary>
        /// Download folder holding the staged files laid out by relative path; only meaningful
        /// while _hazir is non-null.
        /// </summary>
        private static string _hazirKlasor;

        // Yalnız bu yollar ve uzantılar güncellenebilir
        private static readonly Regex Guvenli = new Regex("^(?:[a-zA-Z0-9_-]+/){0,3}[a-zA-Z0-9_.-]+\\.(?:html|css|js|json|webmanifest|png|jpg|jpeg|svg|ico|webp|woff2|txt|exe|apk|mp4)$");
        /// <summary>
        /// Compared against the whole manifest path after lowercasing.
        /// </summary>
        private static readonly string[] Asla = new[] { "kurulum.ini" };

        // ---- Okuma

        static string Kok { get { return Path.Combine(App.DataDir, "guncelleme"); } } // DATA DIR — GÜNCELLEMEDEN SAĞ ÇIKAR
        static string AyarDosya { get { return Path.Combine(Kok, "ayar.json"); } }
        /// <summary>
        /// Base URL for both version.json and the content-addressed blobs under /f/.
        /// </summary>
        static string Kanal { get { return Bulut.Cloud + "/gelismis-update"; } }
        static void Logla(string m) { Log.Write("[guncelleme] " + m); }

        /// <summary>İşletme sahibi isterse kapatabilsin diye.</summary>
        public static bool Otomatik
        {
            // Returns true when the file is missing or unreadable, isn't a JSON object, or lacks
            // the key; otherwise the value as judged by J.IsTrue.
            get
            {
                try
                {
                    object v; var o = J.Parse(File.ReadAllText(AyarDosya)) as Dictionary<string, object>;
                    return o == null || !o.TryGetValue("otomatik", out v) || J.IsTrue(o, "otomatik");
                }
                catch { return true; }   // varsayılan AÇIK
            }
            // Overwrites the whole settings file with this single key.
            set { Directory.CreateDirectory(Kok); File.WriteAllText(AyarDosya, J.Str(J.Obj("otomatik", value))); }
        }

        // ---- Son işlem zamanı

        public static void Islem(Req req)
        {
            // Only POSTs count as activity; the excluded paths (station, cash register, events,
            // update, login/logout) don't reset the idle clock.
            if (req.Method != "POST") return;
            var p = req.Path;
            if (p.StartsWith("/api/istasyon/") || p.StartsWith("/api/okc") || p == "/api/events"
                || p.StartsWith("/api/guncelleme") || p == "/api/login" || p == "/api/logout") return;
            // Written atomically because many request threads write while the timer thread reads.
            Interlocked.Exchange(ref _sonIslem, DateTime.UtcNow.Ticks);
        }

        /// <summary>Önceki kurulumlardan kalan .old dosyalarını siler; hizmet olarak
        /// çalışıyorsa zamanlayıcıyı kurar.</summary>
        public static void Baslat()
        {
            try
            {
                // Removes executables renamed aside by an earlier Uygula; the pattern also matches
                // numbered names such as ".old2". Files still in use are skipped silently.
                foreach (var eski in System.IO.Directory.GetFiles(App.Root, "*.old*", System.IO.SearchOption.TopDirectoryOnly))
                    try { System.IO.File.Delete(eski); } catch { }
            }
            catch { }
            try
            {
                var publicKlasor = System.IO.Path.Combine(App.Root, "public");
                // Same cleanup for the public folder, recursively; a missing folder just lands in
                // the catch.
                foreach (var eski in System.IO.Directory.GetFiles(publicKlasor, "*.old*", System.IO.SearchOption.AllDirectories))
                    try { System.IO.File.Delete(eski); } catch { }
            }
            catch { }   // temizleme başarısız olsa da sorun değil
            if (!Hizmet) { _durum = "Geliştirme kipi: otomatik güncelleme kapalı (yalnız Windows hizmeti olarak çalışırken)."; return; }
            // First tick after 2 minutes, then every 10 minutes on a thread-pool thread.
            _t = new Timer(_ => Tur(), null, 120 * 1000, 10 * 60 * 1000);
        }

        // ---- Zamanlayıcı turu

        static void Tur()
        {
            try
            {
                // Read on every tick, so turning it off takes effect at the next tick without a
                // restart.
                if (!Otomatik) { _durum = "Otomatik güncelleme kapalı."; return; }
                // _sonKontrol starts at MinValue, so the first tick checks. Afterwards a check
                // needs 55+ minutes, which with 10-minute ticks means roughly hourly. Failed
                // checks also set _sonKontrol, so they wait too.
                if (_hazir == null && (DateTime.UtcNow - _sonKontrol).TotalMinutes >= 55) Kontrol();

                string neden = "";
                // An unforced install; a PosError from Uygula lands in the catch below and is only
                // logged.
                if (_hazir != null && Bosta(out neden)) Uygula(false);
                else if (_hazir != null) _durum = "Sürüm " + _uzak + " indirildi; restoran boşta kalınca kurulacak (" + neden + ").";
            }
            catch (Exception e) { Logla("tur hatasi: " + e.Message); }
        }

        // ---- Boşta mı

        public static bool Bosta(out string neden)
        {
            int kirli = Terminal.Kirli();
            int acik = Terminal.Acik(20);
            long sonIslem = Interlocked.Read(ref _sonIslem);
            // With no counted POST since start, dk is 9999, so a fresh process counts as idle.
            // Example: a POST 7.4 minutes ago gives dk 7.4 and the reason "son işlem 7 dk önce";
            // 0.3 minutes shows as 1.
            double dk = sonIslem == 0 ? 9999 : (DateTime.UtcNow - new DateTime(sonIslem, DateTimeKind.Utc)).TotalMinutes;
            // Checks run in this order, so only the first failing condition is reported.
            if (kirli > 0) { neden = kirli + " adisyonda kaydedilmemiş sipariş var"; return false; }
            if (acik > 0) { neden = acik + " adisyon ekranı açık"; return false; }
            if (dk < 15) { neden = "son işlem " + Math.Max(1, (int)dk) + " dk önce"; return false; }
            neden = ""; return true;
        }

        // ---- Karşılaştırma

        static int[] Parcala(string v)
        {
            // Null becomes "0" and non-numeric parts become 0: "2.9.beta" gives [2, 9, 0].
            return (v ?? "0").Split('.').Select(n => { int x; return int.TryParse(n, out x) ? x : 0; }).ToArray();
        }

        /// <summary>2.8.0 &lt; 2.8.1 &lt; 2.9.0 — düz metin değil, sayı sayı.</summary>
        public static bool Yeni(string uzak, string yerel)
        {
            var a = Parcala(uzak); var b = Parcala(yerel);
            // The shorter version is padded with zeros: "2.10" against "2.9.5" compares 10 > 9 and
            // returns true; "2.8" against "2.8.0" finds no difference.
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y) return x > y;
            }
            // Equal versions are not newer, so the same build is never re-staged by number alone.
            return false;
        }

        /// <summary>Yerel dosyanın parmak izi. Okunamazsa "".</summary>
        static string Sha(string dosya)
        {
            // Lowercase hex without dashes matches the manifest format enforced in Kontrol. A
            // missing local file gives "", which never equals a valid hash, so new files always
            // count as changed.
            try { using (var h = System.Security.Cryptography.SHA256.Create()) using (var f = File.OpenRead(dosya)) return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
            catch { return ""; }
        }

        /// <summary>
        /// Manifest paths use forward slashes and resolve under App.Root, never under the data
        /// directory.
        /// </summary>
        static string Canli(string rel) { return Path.Combine(App.Root, rel.Replace('/', Path.DirectorySeparatorChar)); }

        // ---- Kontrol + indirme (oturum gerektirmez, zamanlayıcı çağırıyor)

        public static Dictionary<string, object> Kontrol()
        {
            // aynı anda ikinci bir kontrol/kurulum başlamasın
            if (Interlocked.Exchange(ref _calisiyor, 1) == 1) return Durum();
            // Non-null only while a partial download folder exists; the finally block deletes it
            // unless it was handed off to _hazirKlasor.
            string indirilen = null;
            try
            {
                // Set before any network call, so an unreachable server still delays the next
                // timer check.
                _sonKontrol = DateTime.UtcNow; _hata = "";
                Dictionary<string, object> m; HttpResult r;
                try
                {
                    // The millisecond query value makes each URL distinct, so caches can't serve
                    // an old manifest.
                    r = Web.Get(Kanal + "/version.json?t=" + J.NowMs(), 30000);
                    if (!r.Ok) throw new Exception("HTTP " + r.Status);
                    m = J.Parse(r.Text) as Dictionary<string, object>;
                }
                catch (Exception e) { _hata = "Güncelleme sunucusuna ulaşılamadı (" + e.Message + ")."; Logla("surum bilgisi alinamadi: " + e.Message); return Durum(); }
                // Also reached when the body parses but isn't a JSON object.
                if (m == null) { _hata = "Sürüm bilgisi okunamadı."; return Durum(); }

                var uzak = J.S(m, "version");
                _uzak = uzak; _notlar = J.S(m, "notes"); _yayin = J.S(m, "publishedAt");

                // A remote version that isn't newer also discards anything already staged.
                if (!Yeni(uzak, App.Version)) { _durum = "Güncel (" + App.Version + ")."; _hazir = null; return Durum(); }

                // Entries that aren't objects are dropped before filtering.
                var dosyalar = J.LL(J.Get(m, "files")).Select(x => x as Dictionary<string, object>).Where(f => f != null).ToList();
                // Yalnız güvenli yollar ve geçerli parmak izleri kabul edilir.
                var izinli = dosyalar.Where(f => { var p = J.S(f, "path"); return Guvenli.IsMatch(p) && !p.Contains("..") && !p.StartsWith("inpos/", StringComparison.OrdinalIgnoreCase) && !Asla.Contains(p.ToLowerInvariant()) && Regex.IsMatch(J.S(f, "sha256"), "^[a-f0-9]{64}$"); }).ToList();
                // The whole version is skipped unless the allowed set includes the main server
                // executable at the root.
                if (izinli.Count == 0 || !izinli.Any(f => J.S(f, "path").Equals("DalnoTec.exe", StringComparison.OrdinalIgnoreCase)))
                {
                    _hata = "Sürüm " + uzak + " bilgisi eksik (sunucu programı yok); atlandı.";
                    Logla(_hata); return Durum();
                }

                // Yalnız değişenleri alıyoruz.
                var farkli = izinli.Where(f => Sha(Canli(J.S(f, "path"))) != J.S(f, "sha256")).ToList();
                // A higher version number whose files already match stages nothing.
                if (farkli.Count == 0) { _durum = "Güncel (dosyalar " + uzak + " ile aynı)."; _hazir = null; return Durum(); }

                Logla("yeni surum " + App.Version + " -> " + uzak + ": " + farkli.Count + " dosya değişmiş, indiriliyor...");
                _durum = "Sürüm " + uzak + " indiriliyor (" + farkli.Count + " dosya)...";
                Directory.CreateDirectory(Kok);
                // Earlier download folders are removed, so at most one exists at a time.
                foreach (var eski in Directory.GetDirectories(Kok, "indirilen-*")) { try { Directory.Delete(eski, true); } catch { } }
                indirilen = Path.Combine(Kok, "indirilen-" + uzak);

                foreach (var f in farkli)
                {
                    string p = J.S(f, "path");
                    // Blobs are fetched by hash with a 2-minute timeout each.
                    var g = Web.Get(Kanal + "/f/" + J.S(f, "sha256") + ".bin", 120000);   // depo içerik-adresli
                    if (!g.Ok) throw new Exception("HTTP " + g.Status + " (" + p + ")");
                    // Each body is hashed before it is written. One mismatch throws, and the
                    // finally block discards the whole folder, so a version is staged only if
                    // every file verified.
                    if (Crypto.Sha256Hex(g.Body) != J.S(f, "sha256")) throw new Exception(p + " parmak izi uyuşmuyor (indirme bozuk), iptal.");
                    var hedef = Path.Combine(indirilen, p.Replace('/', Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                    File.WriteAllBytes(hedef, g.Body);
                }
                // The folder is assigned before _hazir, because Tur and Uygula treat a non-null
                // _hazir as ready.
                _hazirKlasor = indirilen; indirilen = null; _hazir = farkli;
                _durum = "Sürüm " + uzak + " indirildi, kurulmaya hazır.";
                Logla("surum " + uzak + " indirildi ve dogrulandi (" + farkli.Count + " dosya); bosta uygulanacak.");
                return Durum();
            }
            catch (Exception e) { _hata = "İndirme başarısız: " + e.Message; Logla("indirme basarisiz, MEVCUT SURUM DEGISMEDI: " + e.Message); _hazir = null; return Durum(); }
            finally { if (indirilen != null) { try { Directory.Delete(indirilen, true); } catch { } } Interlocked.Exchange(ref _calisiyor, 0); }
        }

        // ---- Kurulum (indirilmiş ama kurulmamış)

        public static Dictionary<string, object> Uygula(bool zorla)
        {
            // 400 when Kontrol has not staged anything.
            if (_hazir == null) throw new PosError(400, "Kurulmaya hazır güncelleme yok. Önce \"Güncellemeleri denetle\"ye basın.");

            // Boşta şartı yalnız otomatik kurulum için; yönetici elle başlattıysa aranmaz.
            string neden;
            if (!zorla && !Bosta(out neden)) throw new PosError(409, "Restoran şu an kullanılıyor: " + neden + ".");

            // Taken only after the preconditions, so those rejections never leave the flag set.
            if (Interlocked.Exchange(ref _calisiyor, 1) == 1) throw new PosError(409, "Güncelleme zaten çalışıyor.");

            var degisenler = new List<string>();
            var yerDegs = new List<KeyValuePair<string, string>>();   // var olan dosya → .old
            // Named by the version being replaced; the cleanup below keeps only the two newest.
            var yedek = Path.Combine(Kok, "yedek-" + App.Version);
            try
            {
                _sonDeneme = DateTime.UtcNow;
                Logla("surum " + App.Version + " -> " + _uzak + " kuruluyor (" + _hazir.Count + " dosya)" + (zorla ? " · yönetici başlattı" : " · restoran boşta"));

                // 1) Geri alınacak yedek
                Directory.CreateDirectory(yedek);
                // A first pass checks every staged file and backs up existing live copies before
                // anything changes, so a missing download aborts with no live file touched.
                foreach (var f in _hazir)
                {
                    var rel = J.S(f, "path").Replace('/', Path.DirectorySeparatorChar);
                    var hedef = Canli(rel); var kaynak = Path.Combine(_hazirKlasor, rel);
                    if (!File.Exists(kaynak)) throw new Exception("indirilen dosya yok: " + rel);
                    // Files that don't exist yet get no backup; rollback deletes them instead.
                    if (File.Exists(hedef)) { var yedekDosya = Path.Combine(yedek, rel); Directory.CreateDirectory(Path.GetDirectoryName(yedekDosya)); File.Copy(hedef, yedekDosya, true); }
                }

                // 2) Kopyala. Çalışan exe silinmiyor, .old adıyla kenara alınıyor
                foreach (var f in _hazir)
                {
                    var rel = J.S(f, "path").Replace('/', Path.DirectorySeparatorChar);
                    var hedef = Canli(rel); var kaynak = Path.Combine(_hazirKlasor, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                    // An existing executable is renamed rather than overwritten, since Windows
                    // allows renaming a running program's file but not writing over it.
                    if (rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(hedef))
                    {
                        // Eski .old silinemiyorsa (hâlâ kilitli) sonraki boş ada geçiliyor.
                        var emekli = hedef + ".old"; int sayac = 2;
                        // A locked "x.exe.old" that can't be deleted moves the name on to
                        // "x.exe.old2", then "x.exe.old3", until a free name is found.
                        while (File.Exists(emekli)) { try { File.Delete(emekli); } catch { emekli = hedef + ".old" + sayac++; } }
                        // Recorded so that rollback can move the original back.
                        File.Move(hedef, emekli); yerDegs.Add(new KeyValuePair<string, string>(hedef, emekli));
                    }
                    File.Copy(kaynak, hedef, true);
                    // Added only after the copy succeeds, so rollback touches just the files
                    // actually replaced.
                    degisenler.Add(rel);
                }

                var eski = App.Version; var yeni = _uzak;
                // Overwritten with a single line on each install; Durum shows it as "son".
                try { File.WriteAllText(Path.Combine(Kok, "son.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  " + eski + " -> " + yeni + " (" + degisenler.Count + " dosya)" + (zorla ? " · yönetici" : " · otomatik") + "\r\n"); } catch { }
                KayitSurumu(yeni);

                try { Directory.Delete(_hazirKlasor, true); } catch { }
                // Keeps the two most recently created backup folders.
                try { foreach (var d in Directory.GetDirectories(Kok, "yedek-*").OrderByDescending(d => Directory.GetCreationTimeUtc(d)).Skip(2)) Directory.Delete(d, true); } catch { }
                _hazir = null;

                Logla("guncelleme basarili: " + eski + " -> " + yeni + ". Hizmet yeniden baslatiliyor...");
                // Çıkış kodu 3 ile kapanınca Windows hizmeti yeniden başlatsın diye kurtarma ayarı
                var hizmetAdi = (Program.Opt("hizmetadi") ?? "DalnoTecWeb").Replace("\"", "");
                // Tells the service manager to restart after 5000 ms on each of three failures,
                // resetting the failure count after 86400 seconds.
                Sc("failure \"" + hizmetAdi + "\" reset= 86400 actions= restart/5000/restart/5000/restart/5000");
                // The 1.5-second delay lets the HTTP reply go out. The nonzero exit code counts as
                // a failure, which triggers the restart that loads the new files.
                new Thread(() => { Thread.Sleep(1500); Environment.Exit(3); }) { IsBackground = true }.Start();
                return J.Obj("ok", true, "surum", yeni, "yeniden", true);
            }
            catch (Exception e)
            {
                // Restores backed-up files. Non-executables without a backup were new and are
                // deleted. Executables without a backup are left in place.
                foreach (var rel in degisenler)
                {
                    try { var yedekDosya = Path.Combine(yedek, rel); if (File.Exists(yedekDosya)) File.Copy(yedekDosya, Canli(rel), true); else if (!rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) File.Delete(Canli(rel)); } catch { }
                }
                // Deletes the new executable and moves the renamed original back to its name.
                foreach (var yerDeg in yerDegs) { try { if (File.Exists(yerDeg.Key)) File.Delete(yerDeg.Key); File.Move(yerDeg.Value, yerDeg.Key); } catch { } }
                _hata = "Kurulum başarısız, eski sürüm korundu: " + e.Message;
                Logla("kurulum basarisiz, GERI ALINDI (" + App.Version + " devam): " + e.Message);
                // Tur catches this and logs it; Handle passes it on to the caller.
                throw new PosError(500, _hata);
            }
            finally { Interlocked.Exchange(ref _calisiyor, 0); }
        }

        static void Sc(string args)
        {
            // Standard output is drained so the child can't block on a full pipe. The wait is
            // capped at 5 seconds and errors are only logged.
            try { using (var p = Process.Start(new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) { p.StandardOutput.ReadToEnd(); p.WaitForExit(5000); } }
            catch (Exception e) { Logla("sc " + args + ": " + e.Message); }
        }

        /// <summary>Windows'un Program ekle/kaldır listesinde görünen sürümü günceller
        /// (32 ve 64 bit kayıt ağaçlarının ikisinde de).</summary>
        static void KayitSurumu(string v)
        {
            // Both registry views are written, since the uninstall entry may live under either
            // one.
            foreach (var gorunum in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
            {
                try
                {
                    using (var baz = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, gorunum))
                    using (var k = baz.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6B3E9D27-4C1A-4E8F-A2B5-ENSARIGELISMIS}_is1", true))
                    {
                        // Skips only this view; the other is still tried.
                        if (k == null) continue;                 // kurulum kaydı yoksa yazmayız
                        k.SetValue("DisplayVersion", v);
                        k.SetValue("DisplayName", "MimeroPOS Gelişmiş Web");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// MinValue means never checked and shows as an empty string.
        /// </summary>
        static string Saat(DateTime d) { return d == DateTime.MinValue ? "" : d.ToLocalTime().ToString("dd.MM HH:mm", System.Globalization.CultureInfo.InvariantCulture); }

        public static Dictionary<string, object> Durum()
        {
            // Idle state is computed fresh on every call rather than cached.
            string neden; bool bosta = Bosta(out neden);
            string son = ""; try { son = File.ReadAllText(Path.Combine(Kok, "son.txt")).Trim(); } catch { }
            return J.Obj("surum", App.Version, "otomatik", Otomatik, "hizmet", Hizmet,
                "uzak", _uzak, "notlar", _notlar, "yayin", _yayin, "hazir", _hazir != null,
                "dosya", _hazir == null ? 0 : _hazir.Count, "durum", _durum, "hata", _hata,
                "sonKontrol", Saat(_sonKontrol), "bosta", bosta, "neden", neden, "son", son,
                "calisiyor", _calisiyor == 1);
        }

        // ---- HTTP

        public static void Handle(Session s, Req req, Res res)
        {
            // Every route, including the read-only status, requires an admin session.
            if (!s.Admin) throw new PosError(403, "Güncelleme için yönetici olmalısınız.");
            var p = req.Path; var post = req.Method == "POST";

            // Answered for any method.
            if (p == "/api/guncelleme") { res.Json(200, Durum()); return; }
            if (p == "/api/guncelleme/kontrol" && post) { res.Json(200, Kontrol()); return; }

            if (p == "/api/guncelleme/uygula" && post)
            {
                // Manual installs are forced, so the idle check is skipped, but they are still
                // refused outside service mode.
                if (!Hizmet) throw new PosError(400, "Geliştirme kipinde kurulmaz (yalnız Windows hizmeti).");
                Log.Write("[guncelleme] " + s.UserName + " şimdi güncelle dedi");
                res.Json(200, Uygula(true)); return;
            }

            if (p == "/api/guncelleme/otomatik" && post)
            {
                // The body size limit of 1000000 is passed to JsonBody; a missing key is judged by
                // J.IsTrue.
                Otomatik = J.IsTrue(req.JsonBody(1000000), "otomatik");
                Log.Write("[guncelleme] otomatik " + (Otomatik ? "açıldı" : "kapatıldı") + " · " + s.UserName);
                res.Json(200, Durum()); return;
            }
            // Also reached by non-POST requests to the action routes.
            throw new PosError(404, "Bulunamadı.");
        }
    }
}
