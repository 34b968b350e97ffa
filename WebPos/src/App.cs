/*
 * Runs the web POS server and its command-line tasks. Start resolves the root and data folders,
 * starts logging and tenant storage, creates any tenants that are needed and starts the background
 * services. It then starts a LocalHost whose every request goes through Handle into Route. Route
 * tests paths in a fixed order: static pages first, then public endpoints that need no session,
 * then Auth, after which each branch works on the session's store and many branches announce
 * changes through Hub. Sessions and failed-login timestamps are kept only in memory and are shared
 * across request threads. Each Cli method repeats Start's folder setup, runs one task and returns
 * 0 on success or 2 on error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    public static class App
    {
        /// <summary>
        /// Returned to clients in the bootstrap payload and written into the startup log line.
        /// </summary>
        public const string Version = "2.9.4";

        /// <summary>
        /// Set by Start or by one of the Cli methods before anything else reads them. Static serves
        /// files from Root\public, and the error path of IceAktarCli falls back to "." when DataDir
        /// is still null.
        /// </summary>
        public static string Root, DataDir;
        /// <summary>
        /// Null until Start runs. LanOk checks for null, while Stop calls it inside a try.
        /// </summary>
        private static LocalHost _host;
        /// <summary>
        /// Maps a login token to its Session. Entries leave the dictionary on logout, in the sweep
        /// of expired sessions that each successful login runs, or through ClearSessions. Auth
        /// rejects an expired entry but does not remove it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();
        /// <summary>
        /// Failure timestamps per key. Route uses the keys "ip|tenant", "ip", "tunel" and
        /// "anamenu|code". Each list is locked on its own. Keys are never removed; only their old
        /// timestamps are pruned when they are counted.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<DateTime>> _fails = new ConcurrentDictionary<string, List<DateTime>>();
        /// <summary>
        /// Default port, replaced by a numeric "port" option in Start. It is passed to LocalHost
        /// and to the endpoints that build device, QR, courier and kiosk links.
        /// </summary>
        public static int Port = 8798;

        /// <summary>
        /// Extension lookup for Static, ignoring case. An extension that is not listed is served as
        /// application/octet-stream.
        /// </summary>
        static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {".html","text/html; charset=utf-8"},{".js","application/javascript; charset=utf-8"},
            {".css","text/css; charset=utf-8"},{".png","image/png"},{".svg","image/svg+xml"},
            {".ico","image/x-icon"},{".json","application/json"},{".webmanifest","application/manifest+json"},
            {".woff2","font/woff2"},{".apk","application/vnd.android.package-archive"}
        };

        /// <summary>
        /// False until Start has created the host, so calls made before startup get false instead
        /// of an exception.
        /// </summary>
        public static bool LanOk { get { return _host != null && _host.LanOk; } }
        /// <summary>
        /// After this call Auth finds no token, so every client gets 401 and must log in again.
        /// </summary>
        public static void ClearSessions() { _sessions.Clear(); }

        /// <summary>
        /// The order matters. Logging and Tenants.Init must come before any tenant is created or
        /// logged. The tenants and background workers exist before the host starts listening, so
        /// the first request finds them. Bulut and Guncelleme start only after the listener is
        /// running.
        /// </summary>
        public static void Start()
        {
            // Without a "root" option the executable's base directory is used. TrimEnd drops its
            // trailing backslash so that paths built from Root have a single separator.
            Root = Path.GetFullPath(Program.Opt("root") ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
            // When PROGRAMDATA is not set, the default data folder is placed under Root.
            var programData = Environment.GetEnvironmentVariable("PROGRAMDATA") ?? Root;
            DataDir = Path.GetFullPath(Program.Opt("data") ?? Path.Combine(programData, "MimeroPOS", "GelismisWeb"));
            Directory.CreateDirectory(DataDir);
            Log.Init(Path.Combine(DataDir, "logs"));
            // A missing or non-numeric "port" option leaves Port at 8798.
            int p; if (int.TryParse(Program.Opt("port"), out p)) Port = p;
            // Lets the thread pool create up to 64 worker and 64 I/O threads on demand, without
            // its usual gradual ramp-up.
            ThreadPool.SetMinThreads(64, 64);

            Tenants.Init(DataDir, Root);
            Yazici.StartWorker();

            // The option is split at the first colon only, so the name may contain colons. For
            // example, "cafe:Cafe: Bahçe" gives code "cafe" and name "Cafe: Bahçe", and "cafe"
            // alone uses the code as the name. A tenant is created only if no tenant with that
            // code exists yet.
            var kiraci = Program.Opt("kiraci"); // "kod:Ad"
            if (kiraci != null)
            {
                var parca = kiraci.Split(new[] { ':' }, 2);
                if (Tenants.Find(parca[0]) == null) { Tenants.Create(parca[0], parca.Length > 1 ? parca[1] : parca[0], false); Log.Write("[kiraci] oluşturuldu: " + parca[0]); }
            }
            // The "ornek" flag creates the demo tenant only once; later starts find it and skip
            // this step.
            if (Program.Opts.ContainsKey("ornek") && Tenants.Find("demo") == null)
            { Tenants.Create("demo", "Demo Restoran", true); Log.Write("[kiraci] demo restoran oluşturuldu"); }
            // Runs only when there are no tenants at all. If PrevSqlite reports earlier data, no
            // tenant is created and only a log line is written, so the login screen can offer to
            // go back to that data. Otherwise a default "restoran" tenant is created.
            if (Tenants.List().Count == 0)
            {
                if (Sistem.PrevSqlite().Count > 0) Log.Write("[veritabani] SQL Server veritabanı boş; bu bilgisayarda önceki dahili veri var - giriş ekranı geri dönüşü önerir");
                else { Tenants.Create("restoran", "Restoran", false); Log.Write("[kiraci] ilk açılış: Restoran oluşturuldu (yönetici PIN 1234)"); }
            }
            // These services start before the host, so they are already running when the first
            // request arrives.
            SabitHat.StartAll();
            SambaCek.Baslat();
            Trendyol.Baslat();
            Online.Baslat();
            Okc.Baslat();

            // The "bind" option defaults to an empty string when it is not given.
            _host = new LocalHost(Port, Handle, Program.Opt("bind") ?? "");
            // The body limit is chosen per path. 160L << 20 is 160 × 1,048,576 = 167,772,160 bytes
            // for /api/admin/import, and 14L << 20 = 14,680,064 bytes for every other path.
            _host.BodyLimit = yol => yol == "/api/admin/import" ? 160L << 20 : 14L << 20;
            _host.Start();
            Log.Write("MimeroPOS Gelişmiş Web " + Version + ": http://127.0.0.1:" + Port + "  veri: " + DataDir);
            // These two start after the listener is up, so a slow start in either one does not
            // delay serving requests.
            Bulut.Baslat();
            Guncelleme.Baslat();
        }
        /// <summary>
        /// Each of the first three steps has its own try, so a failure in one does not skip the
        /// rest. Bulut.Durdur is not wrapped, so its exceptions reach the caller.
        /// </summary>
        public static void Stop()
        {
            try { _host.Stop(); } catch { }
            try { SabitHat.StopAll(); } catch { }
            try { Okc.Durdur(); } catch { }
            Bulut.Durdur();
        }

        // ---------------- API ----------------

        // Yeni bir işletme oluşturur; mevcut işletmelerin hepsi kapatılır (aynı adlı olanlar
        // yeniden adlandırılır); sonuç stdout'a yazılır.
        public static int SifirCli(string name)
        {
            // The folder setup matches Start, because this runs as its own process without Start.
            // The list of old tenants is taken before the new one is created, so the new tenant is
            // never among the ones that get closed.
            try
            {
                Root = Path.GetFullPath(Program.Opt("root") ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
                var programData = Environment.GetEnvironmentVariable("PROGRAMDATA") ?? Root;
                DataDir = Path.GetFullPath(Program.Opt("data") ?? Path.Combine(programData, "MimeroPOS", "GelismisWeb"));
                Directory.CreateDirectory(DataDir);
                Log.Init(Path.Combine(DataDir, "logs"));
                Tenants.Init(DataDir, Root);
                // A blank or whitespace-only name becomes "Restoran"; any other name is trimmed.
                name = string.IsNullOrWhiteSpace(name) ? "Restoran" : name.Trim();
                var eski = Tenants.List();
                var kod = "isletme";
                int sn = 2;
                while (Tenants.Find(kod) != null) kod = "isletme-" + (sn++);
                Tenants.Create(kod, name, false);
                foreach (var t in eski)
                {
                    var k = Convert.ToString(t["code"]);
                    // Only old tenants whose name exactly equals the new name are renamed:
                    // "restoran" gets a fixed label and any other gets the name plus " (eski)".
                    // Every old tenant is then deactivated, whatever its name.
                    if (Convert.ToString(t["name"]) == name)
                        Tenants.Rename(k, k == "restoran" ? "Aktarılan Veri (MimeroPOS Web)" : name + " (eski)");
                    Tenants.SetActive(k, false);
                }
                var msg = "Sifir isletme olusturuldu: " + kod + " (" + name + "); kapatilan: " + string.Join(", ", eski.Select(t => Convert.ToString(t["code"])));
                Log.Write("[kiraci] " + msg);
                Console.WriteLine(msg);
                return 0;
            }
            catch (Exception ex) { try { Log.Write("[kiraci] sifir HATA: " + ex.Message); } catch { } Console.WriteLine("HATA: " + ex.Message); return 2; }
        }

        // Tek seferlik geçiş: eski veritabanındaki verileri yeni veritabanına kopyalar.
        public static int GecisCli(bool force)
        {
            // Same folder setup as Start. The "kaynak" option and the force flag go straight to
            // Gecis.Run.
            try
            {
                Root = Path.GetFullPath(Program.Opt("root") ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
                var programData = Environment.GetEnvironmentVariable("PROGRAMDATA") ?? Root;
                DataDir = Path.GetFullPath(Program.Opt("data") ?? Path.Combine(programData, "MimeroPOS", "GelismisWeb"));
                Directory.CreateDirectory(DataDir);
                Log.Init(Path.Combine(DataDir, "logs"));
                Tenants.Init(DataDir, Root);
                var r = Gecis.Run(Program.Opt("kaynak"), force);
                // The exit code is 0 even when the run was skipped; only an exception gives 2.
                var msg = J.IsTrue(r, "ok") ? "Gecis tamam: " + J.Str(r["tenants"]) : "Gecis yapilmadi: " + J.S(r, "skipped");
                Log.Write("[gecis] " + msg);
                Console.WriteLine(msg);
                return 0;
            }
            catch (Exception ex) { try { Log.Write("[gecis] HATA: " + ex.Message); } catch { } Console.WriteLine("Gecis HATASI: " + ex.Message); return 2; }
        }

        // SambaPOS'tan tek seferlik aktarım (UTF-8 .json dosyası).
        public static int IceAktarCli(string dosya)
        {
            // A failure to switch the console to UTF-8 is ignored, and the import continues.
            try { try { Console.OutputEncoding = Encoding.UTF8; } catch { } // Türkçe karakterler bozulmasın
                Root = Path.GetFullPath(Program.Opt("root") ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
                var programData = Environment.GetEnvironmentVariable("PROGRAMDATA") ?? Root;
                DataDir = Path.GetFullPath(Program.Opt("data") ?? Path.Combine(programData, "MimeroPOS", "GelismisWeb"));
                Directory.CreateDirectory(DataDir);
                Log.Init(Path.Combine(DataDir, "logs"));
                Tenants.Init(DataDir, Root);
                // A missing file throws into the catch below, which writes samba-aktarim-hata.txt
                // and returns 2.
                if (string.IsNullOrEmpty(dosya) || !File.Exists(dosya)) throw new Exception("Aktarım dosyası bulunamadı: " + dosya);
                var isl = Program.Opt("isletme");
                // An "isletme" option selects the tenant by code; otherwise Tenants.Default is
                // used. A tenant is created here only when there is no option and no tenant exists
                // at all.
                var kiraci = isl != null ? Tenants.Find(isl) : Tenants.Default();
                if (kiraci == null && isl == null && Tenants.List().Count == 0)
                {
                    Tenants.Create("restoran", "Restoran", false);
                    kiraci = Tenants.Find("restoran");
                    Log.Write("[kiraci] ilk açılış (SambaPOS aktarımı): Restoran oluşturuldu (yönetici PIN 1234)");
                }
                // With an option, null means the code is unknown; without one, the error text asks
                // the user to name a tenant.
                if (kiraci == null) throw new Exception(isl != null ? "İşletme bulunamadı: " + isl : "Birden çok açık işletme var; /isletme:kod verin.");
                var db = Tenants.Open(S(kiraci["code"]));
                // Picks one active admin user to run the import as. Users whose PIN is '1234' come
                // first, then names matching the LIKE pattern, then the lowest id.
                var yonetici = db.Get("SELECT u.id,u.name,u.role_id FROM users u JOIN roles r ON r.id=u.role_id WHERE r.is_admin=1 AND u.active=1 ORDER BY CASE WHEN u.pin='1234' THEN 0 WHEN u.name LIKE '%(MimeroPOS)' THEN 1 ELSE 2 END, u.id LIMIT 1");
                if (yonetici == null) throw new Exception("İşletmede yönetici kullanıcı yok.");
                // This session is used only for the import. It is never added to _sessions and has
                // no token, so no HTTP client can use it. It expires one hour after the import
                // starts.
                var sess = new Session { T = db, UserId = L(yonetici["id"]), UserName = S(yonetici["name"]), RoleId = L(yonetici["role_id"]), Admin = true, Exp = DateTime.UtcNow.AddHours(1) };
                // The file must hold a JSON object at its top level. An array or any other value
                // gives the "could not be read" error.
                var o = J.Parse(File.ReadAllText(dosya, Encoding.UTF8)) as Dictionary<string, object>;
                if (o == null) throw new Exception("Aktarım dosyası okunamadı.");
                var s = Aktarma.Import(sess, o);
                // If the result has a "summary" object, that object is reported; otherwise the
                // whole result is.
                var ozet = J.Get(s, "summary") as Dictionary<string, object> ?? s;
                // Strings, ints and longs are written as invariant-culture text, and every other
                // value goes through J.Str. Each key becomes one "key: value" line.
                var satirlar = ozet.Select(kv => kv.Key + ": " + (kv.Value is string || kv.Value is int || kv.Value is long ? Convert.ToString(kv.Value, CultureInfo.InvariantCulture) : J.Str(kv.Value))).ToList();
                // The summary file is overwritten on every successful run and starts with a local
                // timestamp and the tenant name.
                File.WriteAllText(Path.Combine(DataDir, "samba-aktarim.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  SambaPOS aktarımı · " + S(kiraci["name"]) + "\r\n" + string.Join("\r\n", satirlar) + "\r\n", Encoding.UTF8);
                // The log line keeps only the first 14 summary lines; the console and the file get
                // all of them.
                Log.Write("[samba] aktarım tamam (" + S(kiraci["code"]) + "): " + string.Join(" | ", satirlar.Take(14)));
                Console.WriteLine("SambaPOS aktarımı tamam:\n  " + string.Join("\n  ", satirlar));
                return 0;
            }
            catch (Exception ex) { try { Log.Write("[samba] aktarım HATA: " + ex.Message); File.WriteAllText(Path.Combine(DataDir ?? ".", "samba-aktarim-hata.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  " + ex.Message + "\r\n", Encoding.UTF8); } catch { } Console.WriteLine("SambaPOS aktarımı HATASI: " + ex.Message); return 2; }
        }

        /// <summary>
        /// Turns any exception from Route into a JSON error: PosError keeps its own status, and
        /// anything else is logged with the method and path and returned as 500. Headers and body
        /// are cleared first, so output Route wrote before failing is not mixed into the error
        /// response.
        /// </summary>
        public static void Handle(Req req, Res res)
        {
            try { Route(req, res); }
            catch (PosError pe) { res.Headers.Clear(); res.Body.SetLength(0); res.Json(pe.Status, J.Obj("error", pe.Message)); }
            catch (Exception ex) { Log.Write("HATA " + req.Method + " " + req.Path + ": " + ex); res.Headers.Clear(); res.Body.SetLength(0); res.Json(500, J.Obj("error", ex.Message)); }
        }

        // --------- oturum ---------
        static Session Auth(Req req)
        {
            // Every "Bearer " in the header is removed, not just a leading one. When the header
            // gives nothing, the "token" query parameter is used.
            var tok = (req.Header("Authorization") ?? "").Replace("Bearer ", "").Trim();
            if (tok.Length == 0) tok = req.Q("token") ?? "";
            Session s;
            // An unknown token and an expired one give the same 401. An expired entry stays in
            // _sessions until the next successful login sweeps it out.
            if (tok.Length == 0 || !_sessions.TryGetValue(tok, out s) || s.Exp < DateTime.UtcNow) throw new PosError(401, "Oturum süresi doldu, yeniden giriş yapın.");
            // The license is checked only after the session is valid, so a 402 is never returned
            // for a bad token.
            if (Bulut.LisansGerekli()) throw new PosError(402, "Lisans süresi doldu: lisans anahtarını girin.");
            // The expiry slides: each authenticated request pushes it to 16 hours from now, so
            // only 16 idle hours end a session.
            s.Exp = DateTime.UtcNow.AddHours(16);
            return s;
        }

        /// <summary>
        /// For tunnel requests the first client-IP header present is used, then X-Forwarded-For,
        /// then the socket address. Other requests always use the socket address.
        /// </summary>
        static string Ip(Req r) { return r.IsTunnel ? (r.Header("Cf-Connecting-Ip") ?? r.Header("X-Forwarded-For") ?? r.RemoteIp) : r.RemoteIp; }
        /// <summary>
        /// Removes timestamps older than five minutes and returns how many remain. For example, six
        /// failures within five minutes give 6, which blocks login for that IP and tenant.
        /// </summary>
        static int Fails(string k) { List<DateTime> l; if (!_fails.TryGetValue(k, out l)) return 0; lock (l) { l.RemoveAll(d => (DateTime.UtcNow - d).TotalMinutes > 5); return l.Count; } }
        /// <summary>
        /// The same as Fails with a window of dk minutes. Pruning changes the shared list, so a key
        /// should be counted with one window only; "tunel" is always counted with 60.
        /// </summary>
        static int FailsIn(string k, int dk) { List<DateTime> l; if (!_fails.TryGetValue(k, out l)) return 0; lock (l) { l.RemoveAll(d => (DateTime.UtcNow - d).TotalMinutes > dk); return l.Count; } }
        /// <summary>
        /// Creates the list on the first failure for a key. Adding happens under the list's lock,
        /// like counting does.
        /// </summary>
        static void Fail(string k) { var l = _fails.GetOrAdd(k, _ => new List<DateTime>()); lock (l) l.Add(DateTime.UtcNow); }

        /// <summary>
        /// Returns 0 for null. Convert.ToInt64 throws on text such as "abc" or "3.5", and Handle
        /// turns that into a 500. So a bad numeric query value fails the request instead of
        /// becoming 0.
        /// </summary>
        static long L(object o) { return o == null ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns 0 for null. Parsing with the invariant culture reads "3.5" as three and a half
        /// whatever the machine's culture.
        /// </summary>
        static double D(object o) { return o == null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns "" for null, so callers can test Length or Trim without a null check.
        /// </summary>
        static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

        // Adisyon değişikliğini yayınlar ve ÖKC tarafına bildirir.
        static void Changed(Session s, object ticket)
        {
            // Hub gets the user name and the ticket. The paket and bulk terminal routes pass 0
            // when no single ticket applies.
            Hub.Publish(s.T.Code, "tickets", J.Obj("by", s.UserName, "ticket", ticket));
            Okc.Kapandi(s, ticket);
        }

        // ---------------- ROUTING ----------------
        static void Route(Req req, Res res)
        {
            // The checks run in order and each one that matches returns. An endpoint placed after
            // the Auth call below needs a session, and one placed before it does not.
            var path = req.Path;
            var isPost = req.Method == "POST";
            // Every request is shown to Guncelleme.Islem before any routing.
            Guncelleme.Islem(req);
            // MusteriEkrani can take the request entirely; when it returns true nothing else runs.
            if (MusteriEkrani.Isle(req, res)) return;
            // ---------------- statik ----------------
            if (path == "/" || path == "/index.html") { Static(res, "index.html"); return; }
            // onek.js and qr.js are served from the public root whatever folder they are asked
            // under. For example, "/qr/abc/qr.js" serves public/qr.js. "/qr.js" itself has
            // lastSlash 0 and reaches the general static rule instead.
            var lastSlash = path.LastIndexOf('/');
            var fileLeaf = path.Substring(lastSlash + 1);
            if (lastSlash > 0 && (fileLeaf == "onek.js" || fileLeaf == "qr.js")) { Static(res, fileLeaf); return; }
            // /qr/... ve /menu...: aynı istemci dosyası (qr.html)
            if (path.StartsWith("/qr/")) { Static(res, "qr.html"); return; }
            // Matches "/menu" and paths under "/menu/" but not "/menus".
            if (path == "/menu" || path.StartsWith("/menu/")) { Static(res, "qr.html"); return; }
            // The aliases are compared in lowercase, so any letter case matches, either exactly or
            // followed by "/".
            var pathLower = path.ToLowerInvariant();
            foreach (var alias in new[] { "/qrmenu", "/qrmen%c3%bc", "/qr-menu" }) // kısayollar
                if (pathLower == alias || pathLower.StartsWith(alias + "/")) { Static(res, "qr.html"); return; }
            // GET and HEAD only. Other methods on this prefix fall through to the general static
            // rule below.
            if (path.StartsWith("/qrmedya/") && (req.Method == "GET" || req.Method == "HEAD")) { QrVitrin.Serve(req, res, path); return; }
            if (path.StartsWith("/resim/")) { Resim.Serve(res, path); return; }
            if (path == "/kurye" || path == "/kurye/") { Static(res, "kurye.html"); return; }
            if (path == "/patron" || path == "/patron/") { Static(res, "patron.html"); return; }
            if (path == "/kiosk" || path == "/kiosk/") { Static(res, "kiosk.html"); return; }
            // Any path outside /api/ is treated as a file under public. Static returns 404 for
            // anything that does not resolve to an existing file there.
            if (!path.StartsWith("/api/")) { Static(res, path.TrimStart('/')); return; }

            // ---------- public ----------
            if (path == "/api/info") { res.Json(200, Sistem.Info(req)); return; }
            if (path == "/api/lisans") { res.Json(200, Bulut.LisansDurum()); return; }
            // The last path segment decides the action: "deneme" for the trial path, "anahtar"
            // otherwise.
            if (path == "/api/lisans/deneme" || path == "/api/lisans/anahtar") { if (req.Method == "POST") { res.Json(200, Bulut.LisansIslem(req, path.EndsWith("deneme") ? "deneme" : "anahtar", req.JsonBody(1000000))); return; } }
            if (path == "/api/setup") { if (isPost) { res.Json(200, Sistem.Setup(req)); return; } }
            if (path == "/api/setup/test") { if (isPost) { res.Json(200, Sistem.SetupTest(req)); return; } }
            if (path == "/api/setup/dahili-don") { if (isPost) { res.Json(200, Sistem.BackToSqlite(req)); return; } }
            // This response allows any origin. An unknown or empty code falls back to the default
            // tenant, and an inactive tenant is reported as not found.
            if (path == "/api/tenant")
            {
                res.SetHeader("Access-Control-Allow-Origin", "*");
                var code = req.Q("code");
                var kiraci = Tenants.Find(code) ?? Tenants.Default();
                if (kiraci == null || L(kiraci["active"]) != 1) { res.Json(404, J.Obj("error", "İşletme bulunamadı.")); return; }
                res.Json(200, J.Obj("code", S(kiraci["code"]), "name", S(kiraci["name"]), "app", "MimeroPOS Gelişmiş Web"));
                return;
            }
            if (path == "/api/login" && isPost)
            {
                // Login is refused before the PIN is read while the license check fails.
                if (Bulut.LisansGerekli()) throw new PosError(402, "Lisans etkinleştirilmemiş: restorandaki bilgisayarda 10 günlük denemeyi başlatın ya da lisans anahtarını girin.");
                var body = req.JsonBody(1000000);
                var tcode = J.S(body, "tenant").Trim();
                var pin = J.S(body, "pin").Trim();
                // Limits apply within five minutes: 6 failures per IP and tenant code (code in
                // lowercase) and 20 per IP across all codes. Tunnel requests also share one
                // counter of 40 per hour across all tunnel traffic.
                var failKey = Ip(req) + "|" + tcode.ToLowerInvariant();
                if (Fails(failKey) >= 6 || Fails(Ip(req)) >= 20) throw new PosError(429, "Çok fazla hatalı deneme. 5 dakika sonra tekrar deneyin.");
                // İnternetten (tünel üzerinden) gelen istekler ayrı, daha sıkı bir sayaca düşer.
                if (req.IsTunnel && FailsIn("tunel", 60) >= 40) throw new PosError(429, "İnternetten girişte çok fazla hatalı deneme. 1 saat sonra tekrar deneyin. (Restorandaki cihazlar etkilenmez.)");
                // An exact code wins. An empty code uses the default tenant and, for tunnel
                // requests only, then Bulut.TenantCode. A non-empty unknown code gives null.
                var kiraci = Tenants.Find(tcode) ?? (tcode.Length == 0 ? (Tenants.Default() ?? (req.IsTunnel ? Tenants.Find(Bulut.TenantCode) : null)) : null);
                // An unknown or inactive tenant counts as a failure on every counter that applies,
                // the same as a wrong PIN.
                if (kiraci == null || L(kiraci["active"]) != 1) { Fail(failKey); Fail(Ip(req)); if (req.IsTunnel) Fail("tunel"); throw new PosError(404, "İşletme bulunamadı."); }
                var db = Tenants.Open(S(kiraci["code"]));
                // The LEFT JOIN lets a user with no role log in with no permissions. If two active
                // users shared a PIN only one row would come back; /api/me/pin refuses duplicate
                // PINs.
                var u = db.Get("SELECT u.id,u.name,u.role_id,r.name AS role,r.is_admin,r.perms FROM users u LEFT JOIN roles r ON r.id=u.role_id WHERE u.pin=? AND u.active=1", pin);
                // An empty PIN is rejected even if some user had an empty PIN stored.
                if (pin.Length == 0 || u == null) { Fail(failKey); Fail(Ip(req)); if (req.IsTunnel) Fail("tunel"); throw new PosError(401, "PIN hatalı."); }
                // Admin is set only when is_admin is exactly 1. The session starts with a 16-hour
                // expiry that Auth then keeps sliding.
                var sess = new Session { T = db, UserId = L(u["id"]), UserName = S(u["name"]), RoleId = L(u["role_id"]), RoleName = S(u["role"]), Admin = L(u["is_admin"]) == 1, Token = Crypto.RandomHex(24), Exp = DateTime.UtcNow.AddHours(16) };
                // Permissions are stored as a comma-separated text; entries are trimmed and blank
                // ones skipped. For example, "orders, reports,," gives orders and reports.
                foreach (var p in S(u["perms"]).Split(',')) if (p.Trim().Length > 0) sess.Perms.Add(p.Trim());
                _sessions[sess.Token] = sess;
                // Each successful login also removes all expired sessions. This is the only place
                // they are swept.
                foreach (var old in _sessions.Where(x => x.Value.Exp < DateTime.UtcNow).ToList()) { Session dummy; _sessions.TryRemove(old.Key, out dummy); }
                res.Json(200, J.Obj("token", sess.Token, "tenant", S(kiraci["code"]), "tenantName", S(kiraci["name"]), "me", Me(sess)));
                return;
            }
            // Caller ID programı: oturumsuz; işletmenin Caller ID anahtarıyla doğrulanır.
            if (path == "/api/callerid" && (isPost || req.Method == "GET"))
            {
                // The GET form builds the same body from the query string. The phone number comes
                // from "phone", or from "numara" if "phone" is missing.
                var body = isPost ? req.JsonBody(1000000) : J.Obj("tenant", req.Q("tenant") ?? "", "key", req.Q("key") ?? "", "phone", req.Q("phone") ?? req.Q("numara") ?? "", "device", req.Q("device") ?? "Caller ID programı");
                // Only an empty tenant code falls back to the default tenant; a non-empty unknown
                // code gives 404.
                var kiraci = Tenants.Find(J.S(body, "tenant")) ?? (J.S(body, "tenant").Trim().Length == 0 ? Tenants.Default() : null);
                if (kiraci == null) throw new PosError(404, "İşletme bulunamadı.");
                var db = Tenants.Open(S(kiraci["code"]));
                var key = db.Setting("callerid_key", "");
                // When the tenant has no callerid_key setting, every request gets 401, so the
                // endpoint is closed until a key is set.
                if (key.Length == 0 || !Crypto.FixedEquals(J.S(body, "key"), key)) throw new PosError(401, "Caller ID anahtarı hatalı.");
                res.Json(200, CallerId(db, J.S(body, "phone"), J.S(body, "device")));
                return;
            }
            // Sipariş istasyonu programı (oturumsuz)
            if (path == "/api/istasyon/esles") { if (isPost) { res.Json(200, Istasyon.Pair(req, req.JsonBody(1000000))); return; } }
            if (path == "/api/istasyon/isler") { if (isPost) { res.Json(200, Istasyon.Jobs(req, req.JsonBody(1000000))); return; } }
            if (path == "/api/istasyon/sonuc") { if (isPost) { res.Json(200, Istasyon.Result(req, req.JsonBody(1000000))); return; } }
            if (path == "/api/istasyon/arama") { if (isPost) { res.Json(200, Istasyon.Call(req, req.JsonBody(1000000))); return; } }
            // ---------- QR sipariş menüsü (oturumsuz) ----------
            if (path == "/api/qr/menu") { res.Json(200, QrMenu.Menu(req)); return; }
            if (path == "/api/qr/siparis") { if (isPost) { res.Json(200, QrMenu.Order(req, req.JsonBody(1000000))); return; } }
            if (path == "/api/qr/cagir") { if (isPost) { res.Json(200, QrMenu.Call(req, req.JsonBody(1000000))); return; } }
            if (path == "/api/qr/durum") { res.Json(200, QrMenu.Status(req)); return; }
            if (path == "/api/qr/adisyon") { res.Json(200, QrMenu.Bill(req)); return; }
            // ---------- Kurye uygulaması (oturumsuz) ----------
            if (path == "/api/kurye/giris") { if (isPost) { res.Json(200, Kurye.Login(req, req.JsonBody(1000000))); return; } }
            if (path == "/api/kurye/paketler") { res.Json(200, Kurye.Packages(req)); return; }
            if (path == "/api/kurye/teslim") { if (isPost) { res.Json(200, Kurye.Deliver(req, req.JsonBody(1000000))); return; } }
            // ---------- Self-servis kiosk (dışarıya açık) ----------
            if (path == "/api/kiosk/menu") { res.Json(200, Kiosk.Menu(req)); return; }
            if (path == "/api/kiosk/siparis") { if (isPost) { res.Json(200, Kiosk.Order(req, req.JsonBody(1000000))); return; } }

            // From here on every route needs a valid session; Auth throws 401 or 402 otherwise.
            var s = Auth(req);
            // The store the session was opened with at login. Every query below runs against that
            // tenant only.
            var T = s.T;

            // Headers for a long-lived event stream: caching is off and proxy buffering is
            // disabled. The stream is handed to Hub.Serve for this tenant only.
            if (path == "/api/events") // uzun bağlantı (olay akışı)
            {
                res.SetHeader("Content-Type", "text/event-stream");
                res.SetHeader("Cache-Control", "no-cache");
                res.SetHeader("X-Accel-Buffering", "no");
                res.Streamer = st => Hub.Serve(T.Code, st);
                res.Handled = true;
                return;
            }
            // Removes only this session's token; the user's other sessions stay valid.
            if (path == "/api/logout" && isPost) { Session x; _sessions.TryRemove(s.Token, out x); res.Json(200, J.Obj("ok", true)); return; }
            if (path == "/api/bootstrap") { res.Json(200, Bootstrap(s)); return; }
            if (path == "/api/ozet") { res.Json(200, Ozet.Get(s)); return; }
            // ----- mutfak ekranı (KDS) -----
            if (path == "/api/kds") { res.Json(200, Mutfak.Board(s, L(req.Q("station")))); return; }
            if (path == "/api/kds/state") { if (isPost) { res.Json(200, Mutfak.SetState(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/cihaz/beat") { if (isPost) { res.Json(200, Cihaz.Beat(s, req, req.JsonBody(1000000))); return; } }
            // Port and LanOk are passed so that device listings can report how the server is
            // reached.
            if (path == "/api/cihaz/list") { res.Json(200, Cihaz.List(s, req, Port, LanOk)); return; }
            if (path == "/api/cihaz/save") { if (isPost) { res.Json(200, Cihaz.Save(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/cihaz/forget") { if (isPost) { res.Json(200, Cihaz.Forget(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/cihaz/firewall") { if (isPost) { res.Json(200, Cihaz.OpenFirewall(s, req, Port)); return; } }
            if (path == "/api/istasyon/kod") { if (isPost) { res.Json(200, Istasyon.NewCode(s)); return; } }
            if (path == "/api/istasyon/sil") { if (isPost) { res.Json(200, Istasyon.Remove(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/istasyon/ayar") { if (isPost) { res.Json(200, Istasyon.Settings(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/qr/bekleyen") { res.Json(200, QrMenu.Pending(s)); return; }
            if (path == "/api/qr/onay") { if (isPost) { res.Json(200, QrMenu.Approve(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/qr/red") { if (isPost) { res.Json(200, QrMenu.Reject(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/qr/kodlar") { res.Json(200, QrMenu.Codes(s, Port)); return; }
            if (path == "/api/qr/kod-yenile") { if (isPost) { res.Json(200, QrMenu.Regenerate(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/qr/ayar") { if (isPost) { res.Json(200, QrMenu.SaveSettings(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/qr/kategoriler") { res.Json(200, QrMenu.Kategoriler(s)); return; }
            if (path == "/api/qr/logo") { if (isPost) { res.Json(200, QrMenu.Logo(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/qr/vitrin") { res.Json(200, QrVitrin.Get(s)); return; }
            if (path == "/api/qr/vitrin/acilis") { if (isPost) { res.Json(200, QrVitrin.SaveAcilis(s, req.JsonBody(1000000))); return; } }
            // This route reads bodies up to 4,000,000 bytes instead of the 1,000,000 that most
            // routes use.
            if (path == "/api/qr/vitrin/ekstra") { if (isPost) { res.Json(200, QrVitrin.SaveEkstra(s, req.JsonBody(4000000))); return; } }
            if (path == "/api/qr/vitrin/medya") { if (isPost) { res.Json(200, QrVitrin.Upload(s, req)); return; } }
            if (path == "/api/qr/vitrin/medya-sil") { if (isPost) { res.Json(200, QrVitrin.RemoveMedia(s)); return; } }
            if (path == "/api/qr/vitrin/videolar") { if (isPost) { res.Json(200, QrVitrin.SaveVideolar(s, req.JsonBody(1000000))); return; } }
            // Kurye uygulaması (telefon)
            if (path == "/api/kurye/liste") { res.Json(200, Kurye.List(s, Port)); return; }
            if (path == "/api/kurye/pin") { if (isPost) { res.Json(200, Kurye.SetPin(s, req.JsonBody(1000000))); return; } }
            // Patron özeti
            if (path == "/api/patron/ozet") { res.Json(200, Patron.Summary(s, req.Q("aralik"))); return; }
            // Trendyol otomatik çekimi
            if (path == "/api/trendyol" || path.StartsWith("/api/trendyol/")) { res.Json(200, Trendyol.Api(s, req, path)); return; }
            // Online sipariş paneli
            if (path == "/api/online" || path.StartsWith("/api/online/")) { res.Json(200, Online.Api(s, req, path)); return; }
            // ÖKC / Yazar kasa entegrasyonu
            if (path == "/api/okc" || path.StartsWith("/api/okc/")) { res.Json(200, Okc.Api(s, req, path)); return; }
            // Perakende stok
            if (path == "/api/stok" || path.StartsWith("/api/stok/")) { res.Json(200, Stok.Api(s, req, path)); return; }
            // Cari hesap (borçlu müşteri ödemeleri)
            if (path == "/api/cari" || path.StartsWith("/api/cari/")) { res.Json(200, Cari.Api(s, req, path)); return; }
            // Rezervasyon
            if (path == "/api/rez" || path.StartsWith("/api/rez/")) { res.Json(200, Rezervasyon.Api(s, req, path)); return; }
            // Modül aç/kapat
            if (path == "/api/moduller" && isPost)
            {
                // Needs the "manage" permission. The module name must be 2 to 12 lowercase ASCII
                // letters.
                s.Need("manage", "Modülleri aç / kapat");
                var body = req.JsonBody(1000000);
                var m = J.S(body, "modul");
                var acik = J.IsTrue(body, "acik");
                if (!Regex.IsMatch(m, "^[a-z]{2,12}$")) throw new PosError(400, "Geçersiz modül.");
                // "rez" is stored in its own setting. "stok", "cari" and "ekran" go through
                // Cari.ModulAyarla, and their start-up hooks run only when the module is switched
                // on.
                if (m == "rez") { T.SetSetting("rez_aktif", acik ? "1" : "0"); Rezervasyon.EkranAyarla(T); }
                else if (m == "stok" || m == "cari" || m == "ekran") { Cari.ModulAyarla(T, m, acik); if (m == "stok") { if (acik) Stok.Baslangic(T); } if (m == "ekran") { if (acik) MusteriEkrani.Hazirla(); } }
                else
                {
                    // Any other module is kept in the comma-separated moduller_kapali list. The
                    // name is always removed first and added back only when switching off, so it
                    // never appears twice. For example, "kurye,qr" with m="qr" and acik=false
                    // stays "kurye,qr", and with acik=true becomes "kurye".
                    var kapali = T.Setting("moduller_kapali", "");
                    var cur = kapali.Split(',').Where(x => x.Length > 0 && x != m).ToList();
                    if (!acik) cur.Add(m);
                    T.SetSetting("moduller_kapali", string.Join(",", cur));
                }
                Adisyon.Audit(T, s, "Modül " + (acik ? "açıldı" : "kapatıldı"), m);
                // Clients listening for config events are told that settings changed.
                Hub.Publish(T.Code, "config", J.Obj("table", "settings"));
                res.Json(200, J.Obj("ok", true)); return;
            }
            // Ana Menü düzeni: kaydetmek için "manage" yetkisi ya da yönetici PIN'i gerekir.
            if (path == "/api/anamenu" || path == "/api/anamenu/pin") { if (isPost)
            {
                var body = req.JsonBody(1000000);
                var pin = J.S(body, "pin").Trim();
                var failKey = "anamenu|" + T.Code;
                if (!s.Can("manage"))
                {
                    if (Fails(failKey) >= 6) throw new PosError(429, "Çok fazla hatalı PIN. 5 dakika sonra tekrar deneyin.");
                    var ok = pin.Length > 0 && T.Get("SELECT u.id FROM users u JOIN roles r ON r.id=u.role_id WHERE u.pin=? AND u.active=1 AND r.is_admin=1", pin) != null;
                    if (!ok) { Fail(failKey); throw new PosError(403, "Yönetici PIN'i hatalı."); }
                }
                // Only /api/anamenu saves the layout, cut to 20000 characters. /api/anamenu/pin
                // only checks the PIN and answers ok.
                if (path == "/api/anamenu") { T.SetSetting("anamenu", J.Clip(J.S(body, "anamenu"), 20000)); Adisyon.Audit(T, s, "Ana Menü düzeni", "değiştirildi"); Hub.Publish(T.Code, "config", J.Obj("table", "settings")); }
                res.Json(200, J.Obj("ok", true)); return;
            } }
            // SambaPOS ekranları aç/kapat; kapatılınca eksik paket ekranları üretilir ve
            // üretilenler "samba_ui_native" listesine eklenir.
            if (path == "/api/admin/samba-ui") { if (isPost)
            {
                // Switching the screens off creates any missing "paket" screens. This happens only
                // when a courier type exists and CustomerType finds a customer type.
                s.Need("manage", "SambaPOS ekranları");
                var body = req.JsonBody(1000000);
                var acik = J.IsTrue(body, "on");
                T.SetSetting("samba_ui", acik ? "1" : "0");
                if (!acik) { var kuryeTipi = Paket.CourierType(T); var musteriTipi = CustomerType(T); if (kuryeTipi != null && musteriTipi > 0)
                {
                    // The screen ids are recorded before seeding, so the screens created below can
                    // be found by difference afterwards.
                    var pre = new HashSet<long>(T.All("SELECT id FROM entity_screens").Select(r => L(r["id"])));
                    // A ticket type gets screens only if it is not a Kural.Yerlesik type, at least
                    // one department uses it, its entity type list contains the courier type and
                    // it has no paket screen yet. The list is wrapped in commas before the test,
                    // so courier id 7 matches ",3,7," but not ",17,".
                    foreach (var t in T.All("SELECT id, entity_types FROM ticket_types"))
                        if (!Kural.Yerlesik(T, L(t["id"])) && T.Get("SELECT id FROM departments WHERE ticket_type_id=?", L(t["id"])) != null && ("," + S(t["entity_types"]) + ",").Contains("," + L(kuryeTipi["id"]) + ","))
                            if (T.Get("SELECT id FROM entity_screens WHERE ticket_type_id=? AND mode='paket'", L(t["id"])) == null) Seed.PaketScreens(T, L(t["id"]), musteriTipi, L(kuryeTipi["id"]));
                    var yeni = T.All("SELECT id FROM entity_screens").Select(r => L(r["id"])).Where(i => !pre.Contains(i)).ToList();
                    foreach (var ekranId in yeni)
                    {
                        var tipId = L(T.Get("SELECT ticket_type_id FROM entity_screens WHERE id=?", ekranId)["ticket_type_id"]);
                        // Each new screen takes the combined, de-duplicated departments of the
                        // dashboard and custom screens of the same ticket type. If there are none,
                        // its departments stay as seeded.
                        var deps = T.All("SELECT departments FROM entity_screens WHERE ticket_type_id=? AND mode IN ('dashboard','custom')", tipId).SelectMany(r => S(r["departments"]).Split(',')).Select(v => v.Trim()).Where(v => v.Length > 0).Distinct().ToList();
                        if (deps.Count > 0) T.Run("UPDATE entity_screens SET departments=? WHERE id=?", string.Join(",", deps), ekranId);
                    }
                    // The new ids are appended to samba_ui_native with duplicates removed.
                    // Bootstrap reports this list as nativeScreens.
                    if (yeni.Count > 0) { var lst = T.Setting("samba_ui_native", ""); T.SetSetting("samba_ui_native", string.Join(",", lst.Split(',').Where(v => v.Trim().Length > 0).Concat(yeni.Select(i => i.ToString(CultureInfo.InvariantCulture))).Distinct())); }
                } }
                Hub.Publish(T.Code, "config", J.Obj("table", "samba_ui"));
                res.Json(200, J.Obj("ok", true, "on", acik)); return;
            } }
            // ----- bulut -----
            if (path == "/api/bulut") { res.Json(200, isPost ? Bulut.Kaydet(s, req, req.JsonBody(1000000)) : Bulut.Durum(s)); return; }
            // Needs "manage". The backup is sent for the whole installation; no session data is
            // passed to it.
            if (path == "/api/bulut/yedek") { if (isPost) { s.Need("manage", "bulut yedeği"); res.Json(200, Bulut.YedekGonder()); return; } }
            if (path == "/api/bulut/deneme") { if (isPost) { res.Json(200, Bulut.Deneme(s, req, req.JsonBody(1000000))); return; } }
            if (path == "/api/bulut/secim") { if (isPost) { res.Json(200, Bulut.Secim(s, req.JsonBody(1000000))); return; } }
            // ----- toplu ürün / ürün resimleri -----
            if (path == "/api/admin/urun-toplu") { if (isPost) { res.Json(200, TopluUrun.Ekle(s, req.JsonBody(3000000))); return; } }
            if (path == "/api/admin/urun-toplu/menuler") { res.Json(200, J.Obj("menus", TopluUrun.Menuler(s))); return; }
            if (path == "/api/admin/resim") { if (isPost) { res.Json(200, Resim.Save(s, req.JsonBody(2200000))); return; } }
            if (path == "/api/admin/resim/sil") { if (isPost) { res.Json(200, Resim.Remove(s, req.JsonBody(1000000))); return; } }
            // A POST to this path is handled earlier, so only other methods reach this info
            // branch.
            if (path == "/api/admin/resim") { res.Json(200, Resim.Info(s, L(req.Q("id")))); return; }
            // ----- kiosk yönetimi -----
            if (path == "/api/kiosk/bekleyen") { res.Json(200, Kiosk.Pending(s)); return; }
            if (path == "/api/kiosk/onay") { if (isPost) { res.Json(200, Kiosk.Approve(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/kiosk/iptal") { if (isPost) { res.Json(200, Kiosk.Reject(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/kiosk/liste") { res.Json(200, Kiosk.List(s, Port)); return; }
            if (path == "/api/kiosk/ekle") { if (isPost) { res.Json(200, Kiosk.Add(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/kiosk/sil") { if (isPost) { res.Json(200, Kiosk.Remove(s, req.JsonBody(1000000))); return; } }
            if (path == "/api/kiosk/ayar") { if (isPost) { res.Json(200, Kiosk.SaveSettings(s, req.JsonBody(1000000))); return; } }
            // ----- ekran durumu / açık adisyonlar / tek adisyon -----
            if (path == "/api/screen") { res.Json(200, J.Obj("items", Adisyon.ScreenState(T, L(req.Q("id"))))); return; }
            // A missing or non-numeric type leaves tip at 0, because TryParse writes 0 on failure.
            if (path == "/api/tickets/open") { long tip; long.TryParse(req.Q("type"), out tip); res.Json(200, J.Obj("tickets", Adisyon.OpenTickets(T, tip))); return; }
            if (path == "/api/ticket") { res.Json(200, Adisyon.ToJson(Adisyon.Load(T, L(req.Q("id"))))); return; }
            // ----- SambaPOS gösterge ekranı (widget'lar + program ayarları + adisyon sayıları) -----
            if (path == "/api/dashboard" || path == "/api/dashboard/degerler")
            {
                var ekranId = L(req.Q("id"));
                var ekran = T.Get("SELECT id,name,mode,type_id,ticket_type_id,IFNULL(layout,'') AS layout,IFNULL(bg,'') AS bg,IFNULL(samba_id,0) AS samba_id FROM entity_screens WHERE id=?", ekranId);
                if (ekran == null) throw new PosError(404, "Ekran yok.");
                long kaynakNo = Aktarma.SambaEkranNo(T, ekran);
                var widgets = T.All("SELECT data FROM samba_cfg WHERE tbl='Widgets'").Select(r => J.DD(J.Parse(S(r["data"])))).Where(w => J.Num(w, "EntityScreenId") == kaynakNo).ToList();
                var ayarlar = new Dictionary<string, object>(StringComparer.Ordinal);
                // ESCAPE '!' makes the underscore literal, so only keys starting with "ps_" match.
                // Substring(3) drops that prefix; for example, "ps_Kasa" is returned as "Kasa".
                foreach (var r in T.All("SELECT k, v FROM settings WHERE k LIKE 'ps!_%' ESCAPE '!'")) ayarlar[S(r["k"]).Substring(3)] = S(r["v"]);
                var sayilar = new Dictionary<string, object>(StringComparer.Ordinal);
                // Each {REPORT TICKET COUNT:name} placeholder in the widget properties is counted
                // once per name, whatever the number of widgets that use it. The name is unescaped
                // first.
                foreach (var w in widgets)
                    foreach (Match mt in Regex.Matches(J.S(w, "Properties"), @"\{REPORT TICKET COUNT:([^{}]*)\}"))
                    {
                        var ad = Regex.Unescape(mt.Groups[1].Value);
                        if (!sayilar.ContainsKey(ad)) sayilar[ad] = Etiket.TicketCount(T, ad);
                    }
                // The /degerler variant returns only settings and counts, without the widget
                // layout.
                if (path == "/api/dashboard/degerler") { res.Json(200, J.Obj("settings", ayarlar, "counts", sayilar)); return; }
                var liste = widgets.Select(w =>
                {
                    object props;
                    // Empty or invalid Properties JSON becomes an empty object, so one bad widget
                    // does not fail the whole screen.
                    try { props = J.Parse(J.S(w, "Properties").Length > 0 ? J.S(w, "Properties") : "{}"); }
                    catch { props = new Dictionary<string, object>(); }
                    return (object)J.Obj("uid", J.S(w, "UniqueId"), "type", J.S(w, "CreatorName"), "name", J.S(w, "Name"), "x", J.Num(w, "XLocation"), "y", J.Num(w, "YLocation"),
                        "w", J.Num(w, "Width"), "h", J.Num(w, "Height"), "z", J.Num(w, "Zindex"), "props", props);
                }).ToList();
                res.Json(200, J.Obj("id", L(ekran["id"]), "name", S(ekran["name"]), "mode", S(ekran["mode"]), "typeId", L(ekran["type_id"]), "ticketTypeId", L(ekran["ticket_type_id"]),
                    "layout", S(ekran["layout"]), "bg", S(ekran["bg"]), "widgets", liste, "settings", ayarlar, "counts", sayilar)); return;
            }
            // ----- giderler -----
            if (path == "/api/giderler") { res.Json(200, isPost ? Gider.Ekle(s, req.JsonBody(1000000)) : Gider.Liste(s, L(req.Q("wp")))); return; }
            if (path == "/api/giderler/iptal") { if (isPost) { res.Json(200, Gider.Iptal(s, req.JsonBody(1000000))); return; } }
            // Stores the rules flag and calls Kural.Invalidate for this tenant, so the new flag is
            // used on the next rule lookup.
            if (path == "/api/admin/samba-kural") { if (isPost)
            {
                s.Need("manage", "SambaPOS kuralları");
                var body = req.JsonBody(1000000);
                var acik = J.IsTrue(body, "on");
                T.SetSetting("samba_kural", acik ? "1" : "0");
                Kural.Invalidate(T.Code);
                Hub.Publish(T.Code, "config", J.Obj("table", "AppRules"));
                res.Json(200, J.Obj("ok", true)); return;
            } }
            // Varlık ekranını elle açıp kapatma.
            if (path == "/api/admin/ekran-durum") { if (isPost)
            {
                s.Need("manage", "varlık ekranları");
                var body = req.JsonBody(1000000);
                // acik=true stores kapali=0 and anything else stores 1. A missing id becomes 0 and
                // matches no screen.
                T.Run("UPDATE entity_screens SET kapali=? WHERE id=?", J.IsTrue(body, "acik") ? 0 : 1, L(J.Get(body, "id")));
                Hub.Publish(T.Code, "config", J.Obj("table", "entity_screens"));
                res.Json(200, J.Obj("ok", true)); return;
            } }
            if (path == "/api/admin/samba-ekranlar") { if (isPost)
            {
                    s.Need("manage", "varlık ekranları");
                    var ok = Aktarma.SambaEkranlariniGeriGetir(T);
                    Hub.Publish(T.Code, "config", J.Obj("table", "entity_screens"));
                    res.Json(200, ok); return;
            } }
            // Özel rapor (bkz. Etiket.CustomReport).
            if (path == "/api/report/custom") { if (isPost)
            {
                var body = req.JsonBody(1000000);
                var locals = new Dictionary<string, object>(StringComparer.Ordinal);
                // Each local value is stored under "Local:" plus its key, the form
                // Etiket.CustomReport receives.
                foreach (var kv in J.DD(J.Get(body, "locals"))) locals["Local:" + kv.Key] = J.S(kv.Value);
                res.Json(200, Etiket.CustomReport(T, J.S(body, "name"), locals)); return;
            } }
            // Oturumdaki kullanıcı kendi PIN'ini değiştirir (1234 dışında).
            if (path == "/api/me/pin") { if (isPost)
            {
                var pw = J.S(req.JsonBody(1000000), "pin").Trim();
                // The PIN must be 4 to 12 digits, not 1234, and not used by any other user. This
                // keeps PIN lookups at login unambiguous.
                if (pw.Length < 4 || pw.Length > 12 || !pw.All(char.IsDigit)) throw new PosError(400, "PIN 4-12 rakam olmalı.");
                if (pw == "1234") throw new PosError(400, "1234 dışında bir PIN seçin.");
                if (T.Get("SELECT id FROM users WHERE pin=? AND id<>?", pw, s.UserId) != null) throw new PosError(400, "Bu PIN başka bir kullanıcıda var.");
                T.Run("UPDATE users SET pin=? WHERE id=?", pw, s.UserId);
                Adisyon.Audit(T, s, "PIN değiştirildi", s.UserName);
                res.Json(200, J.Obj("ok", true)); return;
            } }
            // ----- istek üzerine yazıcı çıktısı (o anki adisyon durumu) -----
            if (path == "/api/print/ticket") { if (isPost)
            {
                var body = req.JsonBody(1000000);
                // "kitchen" prints only the locked orders and reports ok when Yazici.Kitchen
                // returns a count above 0. Any other kind prints the bill; "receipt" sets the
                // receipt flag.
                var ticket = Adisyon.Load(T, (long)J.Num(body, "ticketId"));
                var kind = J.S(body, "kind");
                var ok = kind == "kitchen"
                    ? Yazici.Kitchen(T, ticket, ticket.Orders.Where(o => o.Locked).ToList(), s.UserName) > 0
                    : Yazici.Bill(T, ticket, s.UserName, kind == "receipt");
                res.Json(200, J.Obj("ok", ok)); return;
            } }
            // ----- cari/varlık hareket geçmişi -----
            if (path == "/api/entities/history")
            {
                var id = L(req.Q("id"));
                var e = T.Get("SELECT id,name,custom,type_id FROM entities WHERE id=?", id);
                if (e == null) throw new PosError(404, "Kayıt bulunamadı.");
                // Lists the last 50 tickets of the record. The count and total below cover closed
                // tickets only, while the account sum covers every payment whose payment type has
                // account_entity=1.
                var rows = T.All("SELECT t.id,t.number,t.date,t.total,t.remaining,t.is_closed,t.tags FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE te.entity_id=? ORDER BY t.id DESC LIMIT 50", id);
                // With no tickets the id list is "0", so the IN clause stays valid and matches
                // nothing.
                var ids = rows.Count == 0 ? "0" : String.Join(",", rows.Select(r => L(r["id"])));
                var pays = T.All("SELECT ticket_id,name FROM payments WHERE ticket_id IN (" + ids + ")").GroupBy(r => L(r["ticket_id"])).ToDictionary(g => g.Key, g => String.Join(", ", g.Select(x => S(x["name"])).Distinct().ToArray()));
                var tot = T.Get("SELECT COUNT(*) AS n, SUM(t.total) AS total FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE te.entity_id=? AND t.is_closed=1", id);
                var acc = T.Get("SELECT SUM(p.amount) AS a FROM payments p JOIN payment_types pt ON pt.id=p.payment_type_id JOIN ticket_entities te ON te.ticket_id=p.ticket_id WHERE te.entity_id=? AND pt.account_entity=1", id); // yalnız cariyle ödenenler
                res.Json(200, J.Obj("entity", J.Obj("id", L(e["id"]), "name", S(e["name"]), "custom", J.Parse(S(e["custom"]).Length > 0 ? S(e["custom"]) : "{}")),
                    "count", L(tot["n"]), "total", D(tot["total"]), "account", D(acc["a"]), "tickets", rows.Select(r => { string pn; pays.TryGetValue(L(r["id"]), out pn); return J.Obj("id", L(r["id"]), "number", L(r["number"]), "date", S(r["date"]), "total", D(r["total"]), "remaining", D(r["remaining"]), "closed", L(r["is_closed"]) == 1, "payments", pn ?? ""); }).ToList())); return;
            }
            // ----- adisyon listesi / iptaller / ikramlar -----
            if (path == "/api/tickets/list")
            {
                var kind = req.Q("kind") ?? "open";
                var from = req.Q("from") ?? "";
                var to = req.Q("to") ?? "";
                // A bad or missing "from" becomes today, and a bad "to" becomes "from". toEx is
                // the day after "to", so a one-day request covers that day up to the next
                // midnight, not including it.
                if (!Regex.IsMatch(from, @"^\d{4}-\d{2}-\d{2}$")) from = DateTime.Now.ToString("yyyy-MM-dd");
                if (!Regex.IsMatch(to, @"^\d{4}-\d{2}-\d{2}$")) to = from;
                var toEx = DateTime.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1).ToString("yyyy-MM-dd");
                if (kind == "void" || kind == "gift") // sipariş düzeyi
                {
                    // Void and gift orders are found by the quoted state name inside the states
                    // JSON text, up to 500 orders. The amount is qty × price rounded to 2
                    // decimals, and the reason is the "sv" of the GStatus entry.
                    var orders = T.All("SELECT o.id,o.ticket_id,o.name,o.portion,o.qty,o.price,o.states,o.user,o.date,t.number FROM orders o JOIN tickets t ON t.id=o.ticket_id WHERE o.states LIKE ? AND t.date>=? AND t.date<? ORDER BY o.id DESC LIMIT 500", kind == "void" ? "%\"Void\"%" : "%\"Gift\"%", from, toEx);
                    res.Json(200, J.Obj("kind", kind, "from", from, "to", to, "orders", orders.Select(o =>
                    {
                        var gStatus = J.LL(J.Parse(S(o["states"]).Length > 0 ? S(o["states"]) : "[]")).Select(J.DD).FirstOrDefault(x => J.S(x, "s") == "GStatus");
                        return J.Obj("id", L(o["id"]), "ticketId", L(o["ticket_id"]), "number", L(o["number"]), "name", S(o["name"]), "portion", S(o["portion"]), "qty", D(o["qty"]),
                            "amount", Math.Round(D(o["qty"]) * D(o["price"]), 2), "reason", gStatus == null ? "" : J.S(gStatus, "sv"), "user", S(o["user"]), "date", S(o["date"]));
                    }).ToList())); return;
                }
                // "open" ignores dates; "closed" excludes cancelled tickets. Any other kind lists
                // open tickets plus all tickets dated in the range.
                var where = kind == "open" ? "t.is_closed=0"
                    : kind == "closed" ? "t.is_closed=1 AND t.states NOT LIKE '%Cancelled%' AND t.date>=? AND t.date<?"
                    : kind == "cancel" ? "t.states LIKE '%Cancelled%' AND t.date>=? AND t.date<?"
                    : "(t.is_closed=0 OR (t.date>=? AND t.date<?))";
                // Only the "open" filter has no placeholders, so it is run without the date
                // arguments.
                var rows = kind == "open"
                    ? T.All("SELECT t.id,t.number,t.date,t.total,t.remaining,t.is_closed,t.last_modified_user,tt.name AS tname FROM tickets t LEFT JOIN ticket_types tt ON tt.id=t.ticket_type_id WHERE " + where + " ORDER BY t.id DESC LIMIT 500")
                    : T.All("SELECT t.id,t.number,t.date,t.total,t.remaining,t.is_closed,t.last_modified_user,tt.name AS tname FROM tickets t LEFT JOIN ticket_types tt ON tt.id=t.ticket_type_id WHERE " + where + " ORDER BY t.id DESC LIMIT 500", from, toEx);
                var ids = rows.Count == 0 ? "0" : String.Join(",", rows.Select(r => L(r["id"])));
                // Entity and payment names are joined per ticket with ", "; payment names are
                // de-duplicated and entity names are not.
                var ents = T.All("SELECT ticket_id,name FROM ticket_entities WHERE ticket_id IN (" + ids + ")").GroupBy(r => L(r["ticket_id"])).ToDictionary(g => g.Key, g => String.Join(", ", g.Select(x => S(x["name"])).ToArray()));
                var pays = T.All("SELECT ticket_id,name FROM payments WHERE ticket_id IN (" + ids + ")").GroupBy(r => L(r["ticket_id"])).ToDictionary(g => g.Key, g => String.Join(", ", g.Select(x => S(x["name"])).Distinct().ToArray()));
                res.Json(200, J.Obj("kind", kind, "from", from, "to", to, "tickets", rows.Select(r =>
                {
                    string en, pn; ents.TryGetValue(L(r["id"]), out en); pays.TryGetValue(L(r["id"]), out pn);
                    return J.Obj("id", L(r["id"]), "number", L(r["number"]), "date", S(r["date"]), "type", S(r["tname"]), "entities", en ?? "", "total", D(r["total"]), "remaining", D(r["remaining"]),
                        "closed", L(r["is_closed"]) == 1, "user", S(r["last_modified_user"]), "payments", pn ?? "");
                }).ToList())); return;
            }
            // ----- paket servis / kurye atama -----
            if (path == "/api/paket/board") { res.Json(200, Paket.Board(s, L(req.Q("type")))); return; }
            // Paket changes are announced with ticket 0 because one assignment can touch several
            // tickets.
            if (path == "/api/paket/assign") { if (isPost) { var r = Paket.Assign(s, req.JsonBody(1000000)); Changed(s, 0); res.Json(200, r); return; } }
            if (path == "/api/paket/unassign") { if (isPost) { var r = Paket.Unassign(s, req.JsonBody(1000000)); Changed(s, 0); res.Json(200, r); return; } }
            if (path == "/api/paket/deliver") { if (isPost) { var r = Paket.Deliver(s, req.JsonBody(1000000)); Changed(s, 0); res.Json(200, r); return; } }
            if (path == "/api/paket/couriers") { res.Json(200, Paket.Couriers(s, L(req.Q("wp")), req.Q("from"), req.Q("to"))); return; }
            // ----- son çağrılar (Caller ID) -----
            if (path == "/api/calls")
            {
                // The limit is clamped to 1–200 and defaults to 60. Non-numeric text throws inside
                // L and ends as a 500.
                var limit = (int)Math.Max(1L, Math.Min(200L, L(req.Q("limit") ?? "60")));
                // A customer is attached only when the call's entity has the type CustomerType
                // returns. "orders" counts that entity's ticket links.
                var calls = T.All("SELECT c.id,c.phone,c.date,c.device,c.entity_id,IFNULL(e.name,'') AS name,IFNULL(e.custom,'') AS custom,(SELECT COUNT(*) FROM ticket_entities te WHERE te.entity_id=c.entity_id AND c.entity_id>0) AS orders FROM calls c LEFT JOIN entities e ON e.id=c.entity_id AND e.type_id=? ORDER BY c.id DESC LIMIT ?", CustomerType(T), limit);
                res.Json(200, J.Obj("calls", calls.Select(r => (object)J.Obj("id", L(r["id"]), "phone", S(r["phone"]), "date", S(r["date"]), "device", S(r["device"]), "orders", L(r["orders"]),
                    "customer", L(r["entity_id"]) > 0 && S(r["name"]).Length > 0 ? J.Obj("id", L(r["entity_id"]), "name", S(r["name"]), "custom", J.Parse(S(r["custom"]).Length > 0 ? S(r["custom"]) : "{}")) : null)).ToList())); return;
            }
            // ----- durum/tip süzgeçli açık adisyonlar -----
            if (path == "/api/tickets/lister")
            {
                var durum = req.Q("state") ?? "";
                var tip = L(req.Q("type"));
                // Double quotes are removed and entries made only of asterisks are dropped. For
                // example, "Unpaid,*" keeps only Unpaid. An empty list keeps every open ticket.
                var durumlar = durum.Split(',').Select(x => x.Trim().Replace("\"", "")).Where(x => x.Length > 0 && x.Trim('*').Length > 0).ToList();
                var liste = new List<object>();
                // tip is a long, so only digits are added to the query. Each ticket that passes is
                // loaded in full, one Load per ticket.
                foreach (var r in T.All("SELECT id, states FROM tickets WHERE is_closed=0" + (tip > 0 ? " AND ticket_type_id=" + tip : "") + " ORDER BY id"))
                {
                    if (durumlar.Count > 0 && !durumlar.Any(x => S(r["states"]).Contains("\"" + x + "\""))) continue;
                    liste.Add(Adisyon.ToJson(Adisyon.Load(T, L(r["id"]))));
                }
                res.Json(200, J.Obj("tickets", liste)); return;
            }

            // ----- program ayarı (serbest ad=değer) -----
            if (path == "/api/settings/program") { var name = req.Q("name") ?? ""; if (isPost) { var body = req.JsonBody(1000000); T.SetSetting("ps_" + J.S(body, "name"), J.Clip(J.S(body, "value"), 1000)); res.Json(200, J.Obj("ok", true)); return; } res.Json(200, J.Obj("name", name, "value", T.Setting("ps_" + name, ""))); return; }
            // ----- varlığın açık adisyonları -----
            if (path == "/api/tickets/by-entity")
            {
                var rows = T.All("SELECT t.id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE t.is_closed=0 AND te.entity_id=? ORDER BY t.id", L(req.Q("entityId")));
                res.Json(200, J.Obj("tickets", rows.Select(r => Adisyon.ToJson(Adisyon.Load(T, L(r["id"])))).ToList())); return;
            }
            // ----- komut terminali -----
            if (path.StartsWith("/api/terminal/"))
            {
                if (isPost)
                {
                    var body = req.JsonBody(1000000);
                    Dictionary<string, object> r;
                    // 14 is the length of "/api/terminal/"; for example, "/api/terminal/pay" gives
                    // "pay". A GET falls through here and reaches the final 404.
                    switch (path.Substring(14))
                    {
                        case "open":      r = Terminal.Open(s, body); break;
                        case "get":       r = Terminal.Get(s, body); break;
                        case "op":        r = Terminal.Op(s, body); break;
                        case "command":   r = Terminal.Command(s, body); break;
                        case "close":     r = Terminal.Close(s, body); break;
                        case "bill":      r = Terminal.Bill(s, body); break;
                        case "pay":       r = Terminal.Pay(s, body); break;
                        case "discard":   r = Terminal.Discard(s, body); break;
                        case "command-tickets": r = Terminal.CommandOnTickets(s, body); break;
                        case "command-screen":  r = Terminal.CommandOnScreen(s, body); break;
                        default: throw new PosError(404, "Bulunamadı");
                    }
                    var act = path.Substring(14);
                    // Only these actions announce a single ticket, and only when the result has an
                    // id above 0. open, get, op and discard announce nothing.
                    if (act == "close" || act == "bill" || act == "pay" || act == "command")
                    {
                        if (J.Get(r, "id") != null && J.Num(r, "id") > 0) Changed(s, J.Get(r, "id"));
                    }
                    if (act == "command-tickets" || act == "command-screen")
                    {
                        // toplu/ekran geneli: belirli bir adisyon bildirilmez
                        Changed(s, 0);
                    }
                    res.Json(200, r); return;
                }
            }
            // ----- adisyon kaydet / kapat -----
            if (path == "/api/tickets/save") { if (isPost) { var body = Adisyon.Save(s, req.JsonBody(1000000)); Changed(s, J.Get(body, "id")); res.Json(200, body); return; } }
            if (path == "/api/tickets/pay") { if (isPost) { var body = req.JsonBody(1000000); var r = Adisyon.Pay(s, (long)J.Num(body, "id"), body); Changed(s, J.Get(r, "id")); res.Json(200, r); return; } }
            // Billing is switched on unless "on" is explicitly false, so a missing "on" counts as
            // on.
            if (path == "/api/tickets/bill") { if (isPost) { var body = req.JsonBody(1000000); var r = Adisyon.BillRequest(s, (long)J.Num(body, "id"), !J.IsFalse(J.Get(body, "on"))); Changed(s, J.Get(r, "id")); res.Json(200, r); return; } }
            if (path == "/api/tickets/merge") { if (isPost) { var body = req.JsonBody(1000000); var r = Adisyon.Merge(s, J.LL(J.Get(body, "ids")).Select(x => (long)J.Num(x)).ToList()); Changed(s, J.Get(r, "id")); res.Json(200, r); return; } }
            if (path == "/api/tickets/cancel") { if (isPost) { var body = req.JsonBody(1000000); var r = Adisyon.CancelTicket(s, (long)J.Num(body, "id"), J.S(body, "reason")); Changed(s, J.Get(r, "id")); res.Json(200, r); return; } }

            // ----- müşteri/cari arama ve kayıt -----
            if (path == "/api/entities")
            {
                // A missing typeId becomes 0. An empty search returns the 50 newest active records
                // of that type.
                var typeId = L(req.Q("typeId"));
                var q = (req.Q("q") ?? "").Trim();
                // "Alan:değer" biçimindeki aramada alan öneki atılır; çoğunluğu rakam olan
                // arama telefon araması sayılır (boşluk/tire/parantez/nokta yok sayılır).
                var fieldPrefix = Regex.Match(q, @"^[^:\d]{2,30}:(.+)$");
                if (fieldPrefix.Success) q = fieldPrefix.Groups[1].Value.Trim();
                var digits = new string((q).Where(char.IsDigit).ToArray());
                // At least three digits, with at most three other non-space characters.
                var phoneQuery = digits.Length >= 3 && digits.Length >= q.Replace(" ", "").Length - 3;
                var rows = q.Length == 0
                    ? T.All("SELECT id,name,custom,notes FROM entities WHERE type_id=? AND active=1 ORDER BY id DESC LIMIT 50", typeId)
                    : (!phoneQuery
                        ? T.All("SELECT id,name,custom,notes FROM entities WHERE type_id=? AND active=1 AND (name LIKE ? OR custom LIKE ?) ORDER BY name LIMIT 50", typeId, "%" + q + "%", "%" + q + "%")
                        : T.All("SELECT id,name,custom,notes FROM entities WHERE type_id=? AND active=1 AND REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(custom,' ',''),'-',''),'(',''),')',''),'.','') LIKE ? ORDER BY name LIMIT 50", typeId, "%" + Digits(digits) + "%"));
                res.Json(200, J.Obj("entities", rows.Select(r => J.Obj("id", L(r["id"]), "name", S(r["name"]), "custom", J.Parse(S(r["custom"]) == "" ? "{}" : S(r["custom"])), "notes", S(r["notes"]))).ToList()));
                return;
            }
            if (path == "/api/entities/save") { if (isPost)
            {
                var body = req.JsonBody(1000000);
                // An id of 0 inserts a new record. An update applies only when the record also has
                // the given type, so a wrong typeId changes nothing.
                long eid = (long)J.Num(body, "id"), typeId = (long)J.Num(body, "typeId");
                var name = J.Clip(J.S(body, "name").Trim(), 100);
                if (name.Length == 0) throw new PosError(400, "Ad gerekli.");
                if (T.Get("SELECT id FROM entity_types WHERE id=?", typeId) == null) throw new PosError(400, "Varlık tipi yok.");
                var custom = J.Str(J.DD(J.Get(body, "custom")));
                if (eid > 0) T.Run("UPDATE entities SET name=?,custom=?,notes=? WHERE id=? AND type_id=?", name, custom, J.S(body, "notes"), eid, typeId);
                else eid = T.Insert("INSERT INTO entities(type_id,name,custom,notes,created_at) VALUES(?,?,?,?,?)", typeId, name, custom, J.S(body, "notes"), Schema.Now());
                res.Json(200, J.Obj("id", eid, "name", name)); return;
            } }

            // ----- gün başı / gün sonu -----
            if (path == "/api/workperiod/start") { if (isPost)
            {
                // Only one work period may be open at a time; a second start gets 409.
                s.Need("workperiod", "gün başı");
                if (T.Get("SELECT id FROM work_periods WHERE end_at IS NULL") != null) throw new PosError(409, "Gün zaten açık.");
                T.Insert("INSERT INTO work_periods(start_at,start_by,start_desc) VALUES(?,?,?)", Schema.Now(), s.UserName, J.S(req.JsonBody(1000000), "desc"));
                Hub.Publish(T.Code, "workperiod", J.Obj("open", true));
                res.Json(200, J.Obj("ok", true)); return;
            } }
            if (path == "/api/workperiod/end") { if (isPost)
            {
                s.Need("workperiod", "gün sonu");
                // The day cannot be closed while any ticket is still open. The response includes
                // that period's report.
                var wp = T.Get("SELECT id FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1");
                if (wp == null) throw new PosError(409, "Açık gün yok.");
                var open = T.Get("SELECT COUNT(*) AS n FROM tickets WHERE is_closed=0");
                if (L(open["n"]) > 0) throw new PosError(409, L(open["n"]) + " açık adisyon var. Gün sonu için tüm adisyonlar kapatılmalı.");
                T.Run("UPDATE work_periods SET end_at=?,end_by=?,end_desc=? WHERE id=?", Schema.Now(), s.UserName, J.S(req.JsonBody(1000000), "desc"), wp["id"]);
                Hub.Publish(T.Code, "workperiod", J.Obj("open", false));
                res.Json(200, J.Obj("ok", true, "report", Raporlar.WorkPeriod(T, L(wp["id"])))); return;
            } }

            // ----- raporlar -----
            if (path == "/api/reports/workperiod")
            {
                s.Need("reports", "raporlar");
                var wp = L(req.Q("id"));
                // An id of 0 means the latest work period. With no periods at all the report is
                // built for id 0.
                if (wp == 0) { var last = T.Get("SELECT id FROM work_periods ORDER BY id DESC LIMIT 1"); wp = last == null ? 0 : L(last["id"]); }
                res.Json(200, Raporlar.WorkPeriod(T, wp)); return;
            }
            if (path == "/api/reports/periods")
            {
                s.Need("reports", "raporlar");
                // Returns the 60 most recent work periods, newest first.
                res.Json(200, J.Obj("periods", T.All("SELECT * FROM work_periods ORDER BY id DESC LIMIT 60").Cast<object>().ToList())); return;
            }
            // These prefixes are handed to other handlers with the session. Anything still
            // unmatched gets 404.
            if (path.StartsWith("/api/system/")) { Sistem.Handle(s, req, res); return; }
            if (path == "/api/guncelleme" || path.StartsWith("/api/guncelleme/")) { Guncelleme.Handle(s, req, res); return; }
            if (path == "/api/musteri-ekrani" || path.StartsWith("/api/musteri-ekrani/")) { MusteriEkrani.Handle(s, req, res); return; }
            if (path.StartsWith("/api/admin/")) { Yonetim.Handle(s, req, res); return; }
            res.Json(404, J.Obj("error", "Bulunamadı"));
        }

        /// <summary>
        /// Keeps digits only, drops a leading "90" when more than 10 digits remain, then one
        /// leading "0". For example, "+90 (532) 123-45-67" gives "905321234567" and then
        /// "5321234567". "0532 123 45 67" also ends as "5321234567".
        /// </summary>
        static string Digits(string s) { var d = new string((s ?? "").Where(char.IsDigit).ToArray()); if (d.StartsWith("90") && d.Length>10) d = d.Substring(2); if (d.StartsWith("0")) d = d.Substring(1); return d; }
        // Numaradan üretilen müşteri adı: "Müşteri 0532 123 45 67" biçiminde.
        static string AutoCustomerName(string phone)
        {
            var d = Digits(phone);
            // Ten digits starting with 5 get the spaced display form; any other digits are
            // appended as they are.
            if (d.Length == 10 && d.StartsWith("5")) return "Müşteri " + DisplayPhone(d);
            return d.Length > 0 ? "Müşteri " + d : "Müşteri";
        }
        // Gösterim biçimi: 0532 123 45 67
        static string DisplayPhone(string phone)
        {
            var d = Digits(phone);
            // Ten digits starting with 5 become "0532 123 45 67". Eleven digits starting with 5
            // drop the first digit and use the same pattern. Anything else is returned as bare
            // digits.
            if (d.Length == 10 && d.StartsWith("5")) return "0" + d.Substring(0, 3) + " " + d.Substring(3, 3) + " " + d.Substring(6, 2) + " " + d.Substring(8, 2);
            if (d.Length == 11 && d.StartsWith("5")) return "0" + d.Substring(1, 3) + " " + d.Substring(4, 3) + " " + d.Substring(7, 2) + " " + d.Substring(9, 2);
            return d.Length > 0 ? d : "";
        }
        // Verilen tipte numarası (özel alanlarda ya da adda) eşleşen en yeni müşteri kaydı.
        public static Dictionary<string, object> MusteriNumarayla(TenantDb db, long typeId, string phone)
        {
            // Fewer than 10 digits returns null without a query. Both the custom fields and the
            // name are matched after removing spaces, hyphens, brackets and dots, and the newest
            // matching record wins.
            var d = Digits(phone);
            if (d.Length < 10) return null;
            var cols = new[] { "custom", "name" }.Select(c => "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(" + c + ",' ',''),'-',''),'(',''),')',''),'.','')").ToList();
            return db.Get("SELECT id,name,custom FROM entities WHERE type_id=? AND (" + cols[0] + " LIKE ? OR " + cols[1] + " LIKE ?) ORDER BY id DESC LIMIT 1",
                typeId, "%" + d + "%", "%" + d + "%");
        }
        // Caller ID olayında kullanılacak cihaz adı: ayar, yoksa kuralların beklediği ad, yoksa varsayılan.
        public static string CidDeviceName(TenantDb db)
        {
            var saved = db.Setting("callerid_device", "").Trim();
            if (saved.Length > 0) return saved;
            // A saved device name wins. Otherwise "CellularCallerId" is used when the rules expect
            // it or expect no name at all; else the first name the rules list.
            var devs = Kural.ConstraintValues(db, "DeviceEventGenerated", "DeviceName");
            return devs.Contains("CellularCallerId") || devs.Count == 0 ? "CellularCallerId" : devs[0];
        }

        public static Dictionary<string, object> CallerId(TenantDb db, string phone, string device)
        {
            var d = Digits(phone);
            // Fewer than 7 digits is refused before anything is written.
            if (d.Length < 7) throw new PosError(400, "Geçersiz numara.");
            var typeId = CustomerType(db);
            // With no customer type, one is created with phone, address and note fields, so the
            // lookups below always have a type id.
            if (typeId == 0) typeId = db.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES('Müşteriler','Müşteri',?,99)",
                J.Str(new List<object> { J.Obj("name", "Telefon", "type", "phone"), J.Obj("name", "Adres", "type", "text"), J.Obj("name", "Not", "type", "text") }));
            // Ten or more digits go through MusteriNumarayla (custom or name). Seven to nine
            // digits are matched in the custom fields only.
            Dictionary<string,object> c = d.Length >= 10 ? MusteriNumarayla(db, typeId, d) : db.Get("SELECT id,name,custom FROM entities WHERE type_id=? AND REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(custom,' ',''),'-',''),'(',''),')',''),'.','') LIKE ? ORDER BY id DESC LIMIT 1", typeId, "%" + d + "%");
            // Bulunamazsa başka bir müşteri tipinde aynı numaralı kayıt aranır; bulunan kayıt
            // bu tipe kopyalanır.
            if (c == null && d.Length >= 10)
            {
                // Other types whose name or entity name looks like a customer type are searched in
                // query order. The first match is copied as a new record of this type; the
                // original stays as it is.
                foreach (var t in db.All("SELECT id FROM entity_types WHERE id<>? AND (name LIKE '%üşteri%' OR name LIKE '%usteri%' OR name LIKE '%ustomer%' OR entity_name LIKE '%üşteri%' OR entity_name LIKE '%usteri%' OR entity_name LIKE '%ustomer%')", typeId))
                {
                    var f = MusteriNumarayla(db, L(t["id"]), d);
                    if (f != null)
                    {
                        var sn = MusteriAyristir.Coz(S(f["name"]), J.DD(J.Parse(S(f["custom"]).Length > 0 ? S(f["custom"]) : "{}")));
                        var aid = db.Insert("INSERT INTO entities(type_id,name,custom,created_at) VALUES(?,?,?,?)", typeId, sn.Ad, J.Str(sn.Ozel), Schema.Now());
                        c = db.Get("SELECT id,name,custom FROM entities WHERE id=?", aid);
                        break;
                    }
                }
            }
            // Adında numara/adres karışık duran kayıt ayrıştırılıp düzeltilir.
            if (c != null && MusteriAyristir.AdNumara(S(c["name"])))
            {
                // The database row and the in-memory record are both updated, so the payload below
                // shows the corrected name and fields.
                var sn = MusteriAyristir.Coz(S(c["name"]), J.DD(J.Parse(S(c["custom"]).Length > 0 ? S(c["custom"]) : "{}")));
                db.Run("UPDATE entities SET name=?, custom=? WHERE id=?", sn.Ad, J.Str(sn.Ozel), L(c["id"]));
                c["name"] = sn.Ad; c["custom"] = J.Str(sn.Ozel);
            }
            var entityId = c == null ? 0 : L(c["id"]);
            // Boş ya da jenerik "Müşteri" adlı kayıt numaradan üretilen adla güncellenir.
            if (c != null)
            {
                // An empty name or the bare words "Müşteri" or "Musteri", in any letter case, is
                // replaced by the name built from the number.
                var mevcutAd = S(c["name"]).Trim();
                if (mevcutAd.Length == 0 || mevcutAd.Equals("Müşteri", StringComparison.OrdinalIgnoreCase) || mevcutAd.Equals("Musteri", StringComparison.OrdinalIgnoreCase))
                {
                    var yeniAd = AutoCustomerName(d);
                    db.Run("UPDATE entities SET name=? WHERE id=?", yeniAd, entityId);
                    c["name"] = yeniAd;
                }
            }
            // Tanınmayan numara için yeni müşteri kaydı açılır.
            if (c == null) { var nm = AutoCustomerName(d); entityId = db.Insert("INSERT INTO entities(type_id,name,custom,created_at) VALUES(?,?,?,?)", typeId, nm, J.Str(J.Obj("Telefon", DisplayPhone(d), "Adres", "", "Not", "Caller ID: " + J.Clip(device, 60))), Schema.Now()); c = db.Get("SELECT id,name,custom FROM entities WHERE id=?", entityId); }
            // Every call is logged with the normalized digits and the entity id, including calls
            // for a customer created just above.
            db.Insert("INSERT INTO calls(phone,entity_id,date,device) VALUES(?,?,?,?)", d, entityId, Schema.Now(), J.Clip(device, 60));
            var ad = c == null ? AutoCustomerName(d) : S(c["name"]);
            if (string.IsNullOrWhiteSpace(ad)) ad = AutoCustomerName(d);
            var gosterilenTelefon = DisplayPhone(d);
            var displayName = ad + " • " + gosterilenTelefon;
            // The customer's custom text goes through J.Parse. It is included only when a customer
            // record exists.
            var payload = J.Obj("phone", d, "phoneDisplay", gosterilenTelefon, "displayName", displayName, "date", Schema.Now(),
                "customer", c == null ? null : J.Obj("id", entityId, "name", ad, "phone", gosterilenTelefon, "custom", J.Parse(S(c["custom"]))));
            if (c != null)
            {
                // Adds the customer's last 5 tickets and the total number of their ticket links.
                var lastTickets = db.All("SELECT t.id,t.number,t.date,t.total FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE te.entity_id=? ORDER BY t.id DESC LIMIT 5", entityId);
                payload["lastTickets"] = lastTickets.Cast<object>().ToList();
                payload["ticketCount"] = L(db.Get("SELECT COUNT(*) AS n FROM ticket_entities WHERE entity_id=?", entityId)["n"]);
            }
            // Rule errors are written into the rule context log instead of failing the call. UI
            // actions and task changes from the rules travel in the payload.
            if (Kural.HasRules(db))
            {
                var kc = new RuleCtx { Db = db };
                try { Kural.Fire(kc, "DeviceEventGenerated", J.Obj("DeviceName", CidDeviceName(db), "EventName", "CID_Event", "EventData", d, "DeviceInfo", device)); } catch (Exception e) { kc.Log.Add("hata: " + e.Message); }
                if (kc.Ui.Count > 0) payload["ui"] = kc.Ui;
                if (kc.TasksChanged) payload["tasks"] = true;
                if (kc.Log.Count > 0) Log.Write("[callerid] " + string.Join(" | ", kc.Log));
            }
            // Every client listening on this tenant gets the call event.
            Hub.Publish(db.Code, "call", payload);
            return J.Obj("ok", true, "known", c != null, "customerId", entityId, "customerName", ad, "phone", gosterilenTelefon, "displayName", displayName);
        }

        /// <summary>
        /// Returns 0 when no type matches either query; CallerId then creates one. Ties go to the
        /// lowest sort, then the lowest id.
        /// </summary>
        public static long CustomerType(TenantDb db)
        {
            // önce isim (Müşteri/Musteri/Customer), yoksa telefon alanı içeren herhangi bir varlık tipi
            var t = db.Get("SELECT id FROM entity_types WHERE name LIKE 'Müşteri%' OR name LIKE 'Musteri%' OR name LIKE 'Customer%' ORDER BY sort,id LIMIT 1")
                 ?? db.Get("SELECT id FROM entity_types WHERE fields LIKE '%phone%' OR fields LIKE '%Telefon%' ORDER BY sort,id LIMIT 1");
            return t == null ? 0 : L(t["id"]);
        }

        // ---------------- bootstrap ----------------
        static Dictionary<string, object> Me(Session s)
        {
            // Admins are sent every permission in Seed.AllPerms, whatever their stored
            // permissions; other users get their own set.
            return J.Obj("id", s.UserId, "name", s.UserName, "role", s.RoleName, "roleId", s.RoleId, "admin", s.Admin,
                "perms", (s.Admin ? Seed.AllPerms.Split(',').ToList() : s.Perms.ToList()).Cast<object>().ToList());
        }

        /// <summary>
        /// Loads tags, portions, prices and active menu items once into lookups. It then builds
        /// every screen menu, with one category query per menu and one item query per category.
        /// </summary>
        static Dictionary<string, object> Bootstrap(Session s)
        {
            var T = s.T;
            Func<string, List<object>> rows = sql => T.All(sql).Cast<object>().ToList();
            var tagGroups = T.All("SELECT * FROM tag_groups WHERE IFNULL(hidden,0)=0 ORDER BY sort,id");
            var tags = T.All("SELECT * FROM tags ORDER BY sort,id");
            var maps = T.All("SELECT * FROM tag_maps");
            var portions = T.All("SELECT * FROM portions ORDER BY sort,id").GroupBy(p => L(p["menu_item_id"])).ToDictionary(g => g.Key, g => g.ToList());
            var tagPrices = T.All("SELECT * FROM portion_prices").GroupBy(p => L(p["portion_id"])).ToDictionary(g => g.Key, g => g.ToList());
            var items = T.All("SELECT * FROM menu_items WHERE active=1").ToDictionary(m => L(m["id"]));
            var imgs = Resim.Versions(T); // menü öğesi görselleri
            var menus = new Dictionary<string, object>();
            foreach (var m in T.All("SELECT * FROM screen_menus"))
            {
                var cats = T.All("SELECT * FROM sm_categories WHERE menu_id=? ORDER BY sort,id", m["id"]);
                var catsLi = cats.Select(c =>
                {
                    // Items pointing to an inactive or missing menu item are skipped, because the
                    // lookup holds only active=1 rows.
                    var its = T.All("SELECT * FROM sm_items WHERE category_id=? ORDER BY sort,id", c["id"]).Where(i => items.ContainsKey(L(i["menu_item_id"]))).Select(i =>
                    {
                        var it = items[L(i["menu_item_id"])];
                        var mid = L(it["id"]);
                        string gc = S(it["group_code"]);
                        List<Dictionary<string, object>> pl; portions.TryGetValue(mid, out pl);
                        // An image URL is sent only for items listed in Resim.Versions; other
                        // items get null.
                        string imgVersion; var img = imgs.TryGetValue(mid, out imgVersion) ? Resim.Url(T, mid, imgVersion) : null;

                        // A tag group applies if its map names this item, or names no item and has
                        // either an empty group code or this item's group code. A map with item 0
                        // and an empty code applies to every item.
                        var tgs = maps.Where(mp => L(mp["menu_item_id"]) == mid || (L(mp["menu_item_id"]) == 0 && (S(mp["group_code"]) == "" || S(mp["group_code"]) == gc))).Select(mp => (object)L(mp["group_id"])).Distinct().ToList();
                        return (object)J.Obj("menuItemId", mid, "name", S(i["name"]).Length > 0 ? S(i["name"]) : S(it["name"]), "color", S(i["color"]), "groupCode", gc, "image", img,
                            "barcode", it.ContainsKey("barcode") ? S(it["barcode"]) : "",
                            "portions", (pl ?? new List<Dictionary<string, object>>()).Select(p =>
                            {
                                List<Dictionary<string, object>> pr; tagPrices.TryGetValue(L(p["id"]), out pr);
                                // Prices are keyed by price tag; later rows with the same tag
                                // overwrite earlier ones.
                                var pricesByTag = new Dictionary<string, object>(); if (pr != null) foreach (var e in pr) pricesByTag[S(e["price_tag"])] = D(e["price"]);
                                return (object)J.Obj("name", S(p["name"]), "price", D(p["price"]), "prices", pricesByTag);
                            }).ToList(), "tagGroups", tgs);
                    }).ToList();
                    return (object)J.Obj("id", L(c["id"]), "name", S(c["name"]), "color", S(c["color"]), "items", its);
                }).ToList();
                menus[S(m["id"])] = J.Obj("id", L(m["id"]), "name", S(m["name"]), "categories", catsLi);
            }
            var workPeriod = T.Get("SELECT id,start_at,start_by FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1");
            // defaultPin is true only for an admin whose PIN is still 1234, so the client can ask
            // for a new one.
            return J.Obj(
                "settings", J.Obj("name", T.Setting("name", ""), "currency", T.Setting("currency", "₺"),
                    "receiptFooter", T.Setting("receipt_footer", ""), "receiptHeader", T.Setting("receipt_header", ""),
                    "anamenu", T.Setting("anamenu", ""), "rezAktif", Rezervasyon.Aktif(T), "modKapali", T.Setting("moduller_kapali", ""), "modAcik", T.Setting("moduller_acik", ""),
                    "siparisNotlari", T.Setting("siparis_notlari", ""), "okcAktif", Okc.Oku(T).Aktif,
                    "mutfakGonderme", T.Setting("mutfak_gonderme", "0") == "1", "spUst", T.Setting("sp_ust", ""),
                    "spKatSutun", T.Setting("sp_kat_sutun", "1"),
                    "musteriEkrani", Cari.ModulAcik(T,"ekran") && J.IsTrue(MusteriEkrani.Ayar(),"siparis") && !J.IsTrue(MusteriEkrani.Ayar(),"kapali")),
                "me", Me(s), "version", Version, "defaultPin", s.Admin && T.Get("SELECT id FROM users WHERE id=? AND pin='1234'", s.UserId) != null,
                "departments", rows("SELECT id,name,ticket_type_id AS ticketTypeId,IFNULL(price_tag,'') AS priceTag,IFNULL(screen_menu_id,0) AS screenMenuId, IFNULL(renk,'') AS renk FROM departments ORDER BY sort,id"),
                "states", rows("SELECT group_name AS g,name,state_type AS type,color FROM states"),
                "commands", Kural.Commands(T),
                "hasRules", Kural.HasRules(T),
                "sambaMode", Kural.SambaMode(T),
                "sambaUi", T.Setting("samba_ui", "0") == "1",
                "sambaKural", T.Setting("samba_kural", "0") == "1",
                "imported", T.Setting("imported_from", "").Length > 0, // SambaPOS'tan aktarım yapılmış mı
                "yerlesik", J.Obj("paket", L(T.Setting("yerlesik_tt_paket", "0")), "gelal", L(T.Setting("yerlesik_tt_gelal", "0"))),
                "nativeScreens", T.Setting("samba_ui_native", "").Split(',').Where(v => v.Trim().Length > 0).Select(v => (object)L(v.Trim())).ToList(),
                "ticketTypes", T.All("SELECT * FROM ticket_types ORDER BY sort,id").Select(t => J.Obj("id", L(t["id"]), "name", S(t["name"]), "menuId", L(t["screen_menu_id"]),
                    "entityTypes", S(t["entity_types"]).Split(',').Where(x => x.Trim().Length > 0).Select(x => (object)long.Parse(x.Trim())).ToList())).ToList<object>(),
                "entityTypes", T.All("SELECT * FROM entity_types ORDER BY sort,id").Select(e => J.Obj("id", L(e["id"]), "name", S(e["name"]), "entityName", S(e["entity_name"]),
                    "fields", J.Parse(S(e["fields"]) == "" ? "[]" : S(e["fields"])))) .ToList<object>(),
                "screens", T.All("SELECT * FROM entity_screens ORDER BY sort,id").Select(x => J.Obj("id", L(x["id"]), "name", S(x["name"]), "typeId", L(x["type_id"]),
                    "ticketTypeId", L(x["ticket_type_id"]), "mode", S(x["mode"]), "renk", x.ContainsKey("renk") ? S(x["renk"]) : "", "columns", L(x["columns"]), "departments", S(x.ContainsKey("departments")?x["departments"]:"").Split(',').Where(v=>v.Trim().Length>0).Select(v=>(object)long.Parse(v.Trim())).ToList(),
                    "buttonHeader", x.ContainsKey("button_header") && x["button_header"]!=null && !(x["button_header"] is DBNull) ? S(x["button_header"]) : null,
                    "samba", x.ContainsKey("samba_id") && L(x["samba_id"])>0, "kapali", x.ContainsKey("kapali") && L(x["kapali"])==1)).ToList<object>(),
                "menus", menus,
                "tagGroups", tagGroups.Select(g => J.Obj("id", L(g["id"]), "name", S(g["name"]), "min", L(g["min_sel"]),
                    "max", L(g["max_sel"]), "free", L(g["free_tagging"]) == 1,
                    "tags", tags.Where(x => L(x["group_id"]) == L(g["id"])).Select(x => J.Obj("name", S(x["name"]), "price", D(x["price"]))).ToList<object>())).ToList<object>(),
                "ticketTagGroups", rows("SELECT id,name,kind,tags FROM ticket_tag_groups ORDER BY sort,id"),
                "calcTypes", rows("SELECT id,name,method,amount,decrease,perm FROM calc_types ORDER BY sort,id"),
                "calcSelectors", rows("SELECT id,name,header,calc_types AS calcTypes FROM calc_selectors ORDER BY sort,id"),
                "paymentTypes", rows("SELECT id,name,color,is_cash AS isCash,account_entity AS accountEntity FROM payment_types WHERE active=1 ORDER BY sort,id"),
                "printing", J.Obj("bill", Yazici.BillPrinterId(T) > 0, "receipt", T.Setting("print_receipt", "") == "1"),
                "workPeriod", workPeriod == null ? null : J.Obj("id", L(workPeriod["id"]), "start", S(workPeriod["start_at"]), "by", S(workPeriod["start_by"])));
        }

        // ---------------- statik ----------------
        static void Static(Res res, string rel)
        {
            // Files are served only from Root\public.
            var basePath = Path.Combine(Root, "public");
            string full;
            // The path is unescaped and its slashes converted before GetFullPath resolves any
            // "..". A path that cannot be resolved gets 400.
            try { full = Path.GetFullPath(Path.Combine(basePath, Uri.UnescapeDataString(rel).Replace('/', Path.DirectorySeparatorChar))); }
            catch { res.Text(400, "Geçersiz yol"); return; }
            // The resolved path must start with the public folder plus a separator, so "public2\x"
            // or "..\x" gets 404, as does a file that does not exist.
            if (!full.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) { res.Text(404, "Bulunamadı"); return; }
            string contentType; if (!ContentTypes.TryGetValue(Path.GetExtension(full), out contentType)) contentType = "application/octet-stream";
            // Sent with no-cache, so clients check again for changes on each load.
            res.Send(200, contentType, File.ReadAllBytes(full), "no-cache");
        }
    }
}
