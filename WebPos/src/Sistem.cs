/*
 * Runs the first-run setup and the admin database screen of the POS server. It reports whether
 * setup is still needed, creates the first business, and tests and switches between the built-in
 * SQLite store and SQL Server. It can also copy every business into a new SQL Server database.
 * Each call that changes the storage backend first passes IsLocal, so it is only accepted from a
 * loopback request that carries no proxy headers. CfgFrom turns a request body into a DbCfg,
 * SqlMsg turns connection failures into readable text, and MigrateTo copies data before calling
 * Tenants.Switch. BackToSqlite and the migrate and use endpoints clear sessions and terminals
 * after switching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using J = Alfa.J;

namespace WebPos {
    // ── İlk kurulum + veritabanı kurulumu ──
    public static class Sistem {
        // Sadece bu bilgisayardan (loopback) çağrılabilir; tünel arkasında (İnternet erişimi)
        // ya da X-Forwarded-For/Cf-Connecting-Ip gibi vekil başlıkları varsa → false.
        public static bool IsLocal(Alfa.Req r) {
            // A tunnelled request counts as remote even when its socket address is loopback.
            if (r.IsTunnel) return false;
            string ip = (r.RemoteIp ?? "").Replace("::ffff:", "");
            if (ip != "127.0.0.1" && ip != "::1") return false;
            // A request with any one of these forwarding headers is treated as relayed, so it is
            // refused even from 127.0.0.1.
            return r.Header("X-Forwarded-For") == null && r.Header("Cf-Connecting-Ip") == null
                && r.Header("X-Real-Ip") == null && r.Header("Forwarded") == null;
        }
        /// <summary>
        /// Builds http URLs for each IPv4 address on interfaces that are up and are neither
        /// loopback nor tunnel. Addresses on an interface with a real IPv4 gateway are placed at
        /// the front of the list.
        /// </summary>
        public static List<string> LanUrls(int port) {
            var list = new List<string>();
            try {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                    var props = nic.GetIPProperties();
                    // True only when the interface has an IPv4 gateway other than 0.0.0.0.
                    bool gw = props.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(System.Net.IPAddress.Any));
                    foreach (var ua in props.UnicastAddresses) {
                        if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        string ip = ua.Address.ToString();
                        // Link-local (169.254.x.x) and loopback (127.x.x.x) addresses are skipped.
                        if (ip.StartsWith("169.254.") || ip.StartsWith("127.")) continue;
                        string url = "http://" + ip + ":" + port;
                        // Because of Insert(0), the last gateway address seen ends up first. For
                        // example, a gateway interface with addresses A then B gives [B, A,
                        // ...non-gateway addresses].
                        if (gw) list.Insert(0, url); else list.Add(url);
                    }
                }
            } catch { }
            // Distinct keeps the first occurrence of each URL. If interface enumeration throws,
            // the URLs collected so far are still returned.
            return list.Distinct().ToList();
        }

        /// <summary>
        /// Status for the login and setup screens. "setup" is true when no business is active.
        /// "single" gives the code and name only when exactly one business is active. "prev" is
        /// filled only when no business is active and the request is local.
        /// </summary>
        public static Dictionary<string, object> Info(Alfa.Req r) {
            // Only rows whose active value converts to 1 count. A database holding only inactive
            // businesses therefore reports setup=true, while Setup itself refuses whenever
            // Tenants.List is non-empty.
            var act = Tenants.List().Where(t => System.Convert.ToInt64(t["active"]) == 1).ToList();
            return J.Obj("version", App.Version, "setup", act.Count == 0, "local", IsLocal(r),
                "demo", act.Any(t => System.Convert.ToString(t["code"]) == "demo"),
                "single", act.Count == 1 ? J.Obj("code", System.Convert.ToString(act[0]["code"]), "name", System.Convert.ToString(act[0]["name"])) : null,
                "db", Tenants.Cfg.Mssql ? "SQL Server" : "Dahili",
                // İlk kurulumda işletme yokken, bu bilgisayarda önceki dahili veri varsa Dahiliye dön düğmesi gösterilir
                "prev", (act.Count == 0 && IsLocal(r)) ? PrevSqlite().Cast<object>().ToList() : null);
        }
        /// <summary>
        /// Lists the names of active businesses in an earlier built-in master.db, ordered by id. It
        /// returns empty when the current backend is SQLite, when the file is missing, or when
        /// reading it throws.
        /// </summary>
        public static List<string> PrevSqlite() {
            var r = new List<string>();
            if (!Tenants.Cfg.Mssql) return r;
            var mp = System.IO.Path.Combine(Tenants.DataDir, "master.db");
            if (!System.IO.File.Exists(mp)) return r;
            try {
                // The SqliteVt is opened in a using block, so it is disposed even when the query
                // fails.
                using (var v = new SqliteVt(mp, Tenants.BaseDir)) r = v.All("SELECT name FROM tenants WHERE active=1 ORDER BY id").Select(x => System.Convert.ToString(x["name"])).ToList();
            } catch { }
            return r;
        }
        /// <summary>
        /// Guards run in this order: local request (403), no business in the current store (409),
        /// then previous built-in data present (404).
        /// </summary>
        public static Dictionary<string, object> BackToSqlite(Alfa.Req req) {
            if (!IsLocal(req)) throw new PosError(403, "Bu işlem yalnızca sunucunun kurulu olduğu bilgisayardan yapılabilir.");
            if (Tenants.List().Count > 0) throw new PosError(409, "Bu veritabanında işletme var; geri dönüş Yönetim → Veritabanı ekranından yapılır.");
            if (PrevSqlite().Count == 0) throw new PosError(404, "Bu bilgisayarda önceki dahili veri bulunamadı.");
            var cur = Tenants.Cfg;
            // Only Mode changes to sqlite. Server, auth, user, protected password and prefix are
            // carried over from the current configuration.
            Tenants.Switch(new DbCfg { Mode = "sqlite", Server = cur.Server, Auth = cur.Auth, User = cur.User, PassProt = cur.PassProt, Prefix = cur.Prefix });
            // Clearing sessions and terminals after the switch keeps any earlier login from
            // carrying over to the newly selected store.
            App.ClearSessions(); Terminal.ClearAll();
            Alfa.Log.Write("[veritabani] giriş ekranından önceki dahili veriye dönüldü");
            // The count is read after the switch, so it reflects the SQLite store.
            return J.Obj("ok", true, "tenants", Tenants.List().Count);
        }
        /// <summary>
        /// Lowercases with the Turkish culture, so 'I' becomes 'ı' and 'İ' becomes 'i', then maps
        /// Turkish letters to ASCII. It keeps a-z and 0-9 and turns every other run into a single
        /// hyphen. For example, "Çay Ocağı 2" becomes "cay-ocagi-2".
        /// </summary>
        static string Slug(string s) {
            var map = new Dictionary<char, char> { { 'ç', 'c' }, { 'ğ', 'g' }, { 'ı', 'i' }, { 'i', 'i' }, { 'ö', 'o' }, { 'ş', 's' }, { 'ü', 'u' } };
            var sb = new StringBuilder();
            foreach (char ch0 in s.ToLower(new System.Globalization.CultureInfo("tr-TR"))) {
                char ch; if (!map.TryGetValue(ch0, out ch)) ch = ch0;
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            string r = sb.ToString().Trim('-');
            if (r.Length > 0 && !char.IsLetterOrDigit(r[0])) r = r.TrimStart('-');
            // The result is cut to 30 characters, and a hyphen left at the cut is removed. If
            // index 29 is '-', the result has 29 characters.
            return r.Length > 30 ? r.Substring(0, 30).TrimEnd('-') : r;
        }
        // Bağlantı ayarlarını oku: şifre boş gelirse aynı sunucu/kullanıcı için kayıtlı şifre korunur
        static DbCfg CfgFrom(Dictionary<string, object> b, DbCfg cur) {
            // Mode and Auth accept only "mssql" and "sql"; any other value falls back to "sqlite"
            // and "windows". Server is clipped to 200 characters and user to 120.
            var c = new DbCfg { Mode = J.S(b, "mode") == "mssql" ? "mssql" : "sqlite", Server = J.Clip(J.S(b, "server").Trim(), 200), Auth = J.S(b, "auth") == "sql" ? "sql" : "windows", User = J.Clip(J.S(b, "user").Trim(), 120) };
            // An empty prefix falls back to a fixed default name, which must still pass
            // ValidPrefix.
            string px = J.S(b, "prefix").Trim(); c.Prefix = px.Length > 0 ? px : "MimeroPOS";
            if (!DbCfg.ValidPrefix(c.Prefix)) throw new PosError(400, "Veritabanı adı harfle başlamalı; harf, rakam ve _ içerebilir.");
            // A non-empty password always replaces the stored one. A blank password reuses the
            // stored protected password only when the current config is SQL Server with the same
            // server and user. Changing either one therefore requires typing the password again.
            var newPass = J.S(b, "pass");
            if (newPass.Length > 0) c.Pass = newPass;
            else if (cur != null && cur.Mssql && cur.Server == c.Server && cur.User == c.User) c.PassProt = cur.PassProt;
            // These checks apply only to SQL Server; a SQLite config passes with an empty server.
            if (c.Mssql && c.Server.Length == 0) throw new PosError(400, "SQL Server adresini yazın (ör. .\\SQLEXPRESS veya 192.168.1.10).");
            if (c.Mssql && c.Auth == "sql" && c.User.Length == 0) throw new PosError(400, "SQL kullanıcı adını yazın.");
            return c;
        }
        static string SqlMsg(Exception ex) {
            // Looks for a SqlException on the exception itself or one level down in InnerException
            // only.
            var sx = ex as System.Data.SqlClient.SqlException ?? ex.InnerException as System.Data.SqlClient.SqlException;
            if (sx != null) {
                if (sx.Number == 18456) return "Giriş başarısız: kullanıcı adı / şifre hatalı ya da bu Windows hesabının SQL Server'a erişimi yok.";
                if (sx.Number == 53 || sx.Number == -1 || sx.Number == 2) return "SQL Server'a ulaşılamadı. Adresi (ör. .\\SQLEXPRESS), SQL Server hizmetinin çalıştığını ve TCP/IP'nin açık olduğunu kontrol edin.";
                if (sx.Number == 262 || sx.Number == 1802) return "Bu kullanıcının veritabanı oluşturma yetkisi yok (dbcreator ya da sysadmin gerekli) veya veritabanını önceden oluşturun.";
                // Any other SQL error number is shown with its own message after a "SQL Server: "
                // prefix. Exceptions that are not SqlException return their plain message.
                return "SQL Server: " + sx.Message;
            }
            return ex.Message;
        }
        /// <summary>
        /// Steps run in order: local check, no existing business, name and PIN checks, optional
        /// switch to SQL Server, business creation, then rewriting the first admin user.
        /// </summary>
        public static Dictionary<string, object> Setup(Alfa.Req req) {
            if (!IsLocal(req)) throw new PosError(403, "İlk kurulum yalnızca sunucunun kurulu olduğu bilgisayardan yapılabilir (http://localhost:" + App.Port + ").");
            if (Tenants.List().Count > 0) throw new PosError(409, "Kurulum zaten yapılmış.");
            var b = req.JsonBody();
            string name = J.Clip(J.S(b, "name").Trim(), 80);
            // The code is only trimmed and lowercased here; unlike the admin create route, it is
            // not passed through Slug.
            string code = J.S(b, "code").Trim().ToLowerInvariant();
            string admin = J.Clip(J.S(b, "adminName").Trim(), 60);
            string pin = J.S(b, "pin").Trim();
            if (name.Length == 0) throw new PosError(400, "İşletme adını yazın.");
            // char.IsDigit also accepts non-ASCII decimal digits, so the check is on count (4–12)
            // and digit class, not on ASCII.
            if (pin.Length < 4 || pin.Length > 12 || !pin.All(char.IsDigit)) throw new PosError(400, "Yönetici PIN'i 4-12 rakam olmalı.");
            if (admin.Length == 0) admin = "Yönetici";

            var dbAyar = J.DD(J.Get(b, "db"));
            if (J.S(dbAyar, "mode") == "mssql") {
                var cfg = CfgFrom(dbAyar, null);
                // The version query probes the connection, so a bad server or login returns a 400
                // with SqlMsg text before the backend is switched.
                try { MssqlVt.ServerVersion(cfg.ServerCs()); } catch (Exception ex) { throw new PosError(400, SqlMsg(ex)); }
                // Switching before Tenants.Create means the new business is created in the SQL
                // Server store. A failure after this point leaves the backend already switched.
                try { Tenants.Switch(cfg); } catch (Exception ex) { throw new PosError(400, SqlMsg(ex)); }
            }
            var t = Tenants.Create(code, name, J.IsTrue(b, "sample"));
            // The first admin is the lowest-id user whose role has is_admin=1. When no such user
            // exists, the name and PIN are not applied.
            var firstAdmin = t.Get("SELECT u.id FROM users u JOIN roles r ON r.id=u.role_id WHERE r.is_admin=1 ORDER BY u.id LIMIT 1");
            if (firstAdmin != null) {
                // With sample data other users exist, so the chosen PIN must not match any of
                // them.
                if (t.Get("SELECT id FROM users WHERE pin=? AND id<>?", pin, firstAdmin["id"]) != null) throw new PosError(400, "Bu PIN örnek verideki başka bir kullanıcıda var; farklı bir PIN seçin.");
                t.Run("UPDATE users SET name=?, pin=? WHERE id=?", admin, pin, firstAdmin["id"]);
            }
            t.SetSetting("name", name);
            Alfa.Log.Write("[kurulum] işletme oluşturuldu: " + code + " (" + (Tenants.Cfg.Mssql ? "SQL Server" : "dahili") + ")");
            return J.Obj("ok", true, "code", code, "name", name);
        }
        public static Dictionary<string, object> SetupTest(Alfa.Req req) {
            // Both guards share one 403. Connection failures come back as ok:false instead of
            // being thrown.
            if (!IsLocal(req) || Tenants.List().Count > 0) throw new PosError(403, "Yetkisiz.");
            var cfg = CfgFrom(req.JsonBody(), null);
            try { return J.Obj("ok", true, "version", MssqlVt.ServerVersion(cfg.ServerCs()), "canCreate", MssqlVt.CanCreateDb(cfg.ServerCs()), "exists", MssqlVt.DbExists(cfg.ServerCs(), cfg.MasterDb)); }
            catch (Exception ex) { return J.Obj("ok", false, "error", SqlMsg(ex)); }
        }

        // ── Yönetim → Veritabanı: bağlantı, işletmeler, taşıma ──
        public static void Handle(Session s, Alfa.Req req, Alfa.Res res) {
            // Admin rights cover every route below. The business routes also work remotely; only
            // the database routes after the IsLocal check require this computer.
            if (!s.Admin) throw new PosError(403, "Veritabanı ayarları için yönetici olmalısınız.");
            string p = req.Path; bool post = req.Method == "POST";
            var cfg = Tenants.Cfg;

            // Only whether a protected password exists is returned, never the password itself.
            if (p == "/api/system/db") { res.Json(200, J.Obj("local", IsLocal(req), "mode", cfg.Mode, "server", cfg.Server, "auth", cfg.Auth, "user", cfg.User, "hasPass", cfg.PassProt.Length > 0, "prefix", cfg.Prefix, "describe", Tenants.Describe, "tenants", Tenants.List().Count, "dataDir", Tenants.DataDir)); return; }

            if (p == "/api/system/tenants") {
                var list = Tenants.List().Select(t => {
                    string code = System.Convert.ToString(t["code"]);
                    // If opening or counting fails for one business, its ticket count stays 0 and
                    // the rest of the list is still built.
                    long n = 0; try { n = System.Convert.ToInt64(Tenants.Open(code).Get("SELECT COUNT(*) AS n FROM tickets")["n"]); } catch { }
                    return (object)J.Obj("code", code, "name", System.Convert.ToString(t["name"]), "active", System.Convert.ToInt64(t["active"]) == 1, "created", System.Convert.ToString(t["created_at"]), "tickets", n, "current", code == s.T.Code);
                }).ToList();
                res.Json(200, J.Obj("tenants", list)); return;
            }
            if (p == "/api/system/tenants/create" && post) {
                var b = req.JsonBody(); string name = J.Clip(J.S(b, "name").Trim(), 60);
                if (name.Length == 0) throw new PosError(400, "İşletme adını yazın.");
                // A name that slugs to fewer than 2 characters, such as "!!", falls back to
                // "isletme".
                string code = Slug(name); if (code.Length < 2) code = "isletme";
                // Taken codes get numeric suffixes: "kafe" → "kafe-2" → "kafe-3". The suffix can
                // push the code past the 30-character slug limit.
                string baseCode = code; int k = 2; while (Tenants.Find(code) != null) code = baseCode + "-" + (k++);
                Tenants.Create(code, name, false);
                Alfa.Log.Write("[kiraci] boş işletme oluşturuldu: " + code + " (" + name + ") · " + s.UserName);
                res.Json(200, J.Obj("ok", true, "code", code, "name", name)); return;
            }
            if (p == "/api/system/tenants/active" && post) {
                var b = req.JsonBody(); string code = J.S(b, "code").Trim().ToLowerInvariant(); bool act = J.IsTrue(b, "active");
                if (Tenants.Find(code) == null) throw new PosError(404, "İşletme bulunamadı.");
                // Closing is refused when no other business stays active; opening skips this
                // check. With two businesses and only one active, closing that one leaves a count
                // of 0, so the request fails.
                if (!act && Tenants.List().Count(t => System.Convert.ToInt64(t["active"]) == 1 && System.Convert.ToString(t["code"]) != code) == 0) throw new PosError(400, "En az bir işletme açık kalmalı. Önce başka bir işletmeyi açın.");
                Tenants.SetActive(code, act);
                Alfa.Log.Write("[kiraci] " + code + (act ? " açıldı" : " kapatıldı") + " · " + s.UserName);
                // logout is true when the admin closes the business they are logged into.
                res.Json(200, J.Obj("ok", true, "logout", !act && code == s.T.Code)); return;
            }
            if (p == "/api/system/tenants/rename" && post) {
                var b = req.JsonBody(); string code = J.S(b, "code").Trim().ToLowerInvariant(); string nm = J.Clip(J.S(b, "name").Trim(), 60);
                if (Tenants.Find(code) == null) throw new PosError(404, "İşletme bulunamadı.");
                if (nm.Length == 0) throw new PosError(400, "Ad boş olamaz.");
                // The name is updated both in the master list and in the business's own "name"
                // setting, the same key Setup writes.
                Tenants.Rename(code, nm); Tenants.Open(code).SetSetting("name", nm);
                res.Json(200, J.Obj("ok", true)); return;
            }

            // Veritabanı değişimi yalnızca sunucunun kurulu olduğu bilgisayardan
            if (!IsLocal(req)) throw new PosError(403, "Veritabanı ayarları yalnızca sunucunun kurulu olduğu bilgisayardan değiştirilebilir.");

            if (p == "/api/system/db/test" && post) {
                // Passing the current cfg lets a blank password reuse the stored one. A SQLite
                // target reports ok without any checks.
                var c = CfgFrom(req.JsonBody(), cfg);
                if (!c.Mssql) { res.Json(200, J.Obj("ok", true, "version", "Dahili (SQLite)")); return; }
                try {
                    string ver = MssqlVt.ServerVersion(c.ServerCs());
                    bool canCreate = MssqlVt.CanCreateDb(c.ServerCs());
                    bool exists = MssqlVt.DbExists(c.ServerCs(), c.MasterDb);
                    int n = 0;
                    // When the tenant count cannot be read, the reply still succeeds with tenants
                    // 0.
                    if (exists) { try { n = new MssqlVt(c.Cs(c.MasterDb)).All("SELECT COUNT(*) AS n FROM tenants").Select(r => System.Convert.ToInt32(r["n"])).FirstOrDefault(); } catch { } }
                    res.Json(200, J.Obj("ok", true, "version", ver, "canCreate", canCreate, "exists", exists, "tenants", n));
                } catch (Exception ex) { res.Json(200, J.Obj("ok", false, "error", SqlMsg(ex))); }
                return;
            }
            if (p == "/api/system/db/migrate" && post) {
                var b = req.JsonBody(); var c = CfgFrom(b, cfg);
                if (!c.Mssql) throw new PosError(400, "Taşıma hedefi SQL Server olmalı.");
                // The target counts as "already in use" when server and prefix match; auth and
                // user are not compared.
                if (cfg.Mssql && cfg.Server == c.Server && cfg.Prefix == c.Prefix) throw new PosError(400, "Zaten bu SQL Server veritabanı kullanılıyor.");
                Dictionary<string, object> r;
                try { r = MigrateTo(c, J.IsTrue(b, "overwrite")); }
                catch (PosError) { throw; } catch (Exception ex) { throw new PosError(500, SqlMsg(ex)); }
                // Sessions and terminals are cleared only after a successful migration.
                App.ClearSessions(); Terminal.ClearAll(); res.Json(200, r);
                return;
            }
            if (p == "/api/system/db/use" && post) {
                var c = CfgFrom(req.JsonBody(), cfg);
                // Güvenlik: işletmesi olan bir kurulumda boş bir SQL Server veritabanına taşımadan geçilmez
                if (c.Mssql && Tenants.List().Count > 0) {
                    int n = 0;
                    // n stays 0 when the master database does not exist. A populated installation
                    // cannot switch to an empty SQL Server database this way.
                    try { MssqlVt.ServerVersion(c.ServerCs()); if (MssqlVt.DbExists(c.ServerCs(), c.MasterDb)) n = new MssqlVt(c.Cs(c.MasterDb)).All("SELECT COUNT(*) AS n FROM tenants").Select(x => System.Convert.ToInt32(x["n"])).FirstOrDefault(); }
                    catch (Exception ex) { throw new PosError(400, SqlMsg(ex)); }
                    if (n == 0) throw new PosError(400, "Bu SQL Server veritabanı boş (içinde işletme yok). Taşımadan geçerseniz giriş yapılamaz. Verilerinizi oraya taşımak için \"Verileri SQL Server'a taşı ve geç\" düğmesini kullanın.");
                }
                // The SQL Server target is probed again right before the switch. A SQLite target
                // is switched without a probe or an emptiness check.
                try { if (c.Mssql) MssqlVt.ServerVersion(c.ServerCs()); Tenants.Switch(c); } catch (Exception ex) { throw new PosError(400, SqlMsg(ex)); }
                App.ClearSessions(); Terminal.ClearAll();
                res.Json(200, J.Obj("ok", true, "describe", Tenants.Describe, "tenants", Tenants.List().Count));
                return;
            }
            // An unknown path, or a known path with the wrong method such as GET on create, ends
            // here.
            throw new PosError(404, "Bulunamadı");
        }
        // Mevcut tüm işletmeleri yeni SQL Server veritabanına taşı
        static Dictionary<string, object> MigrateTo(DbCfg cfg, bool overwrite) {
            // The version query runs first, so an unreachable server fails before any database is
            // created. The business list is read from the current store before any writes.
            string ver = MssqlVt.ServerVersion(cfg.ServerCs());
            var tenants = Tenants.List();
            MssqlVt.EnsureDb(cfg.ServerCs(), cfg.MasterDb);
            var master = new MssqlVt(cfg.Cs(cfg.MasterDb));
            master.Exec("CREATE TABLE IF NOT EXISTS tenants(id INTEGER PRIMARY KEY, code TEXT UNIQUE NOT NULL COLLATE NOCASE, name TEXT, created_at TEXT, active INTEGER DEFAULT 1, plan TEXT DEFAULT '');");
            var existing = master.All("SELECT code FROM tenants").Select(r => System.Convert.ToString(r["code"])).ToList();
            // Unless overwrite is set, any existing business code in the target stops the
            // migration. The 409 message lists those codes.
            if (existing.Count > 0 && !overwrite) throw new PosError(409, "Hedef SQL Server'da zaten işletme var (" + string.Join(", ", existing) + "). Üzerine yazmak için onaylayın.");
            var details = new List<object>();
            foreach (var t in tenants) {
                string code = System.Convert.ToString(t["code"]);
                var source = Tenants.Open(code);
                MssqlVt.EnsureDb(cfg.ServerCs(), cfg.TenantDbName(code));
                var target = new MssqlVt(cfg.Cs(cfg.TenantDbName(code)));
                // The instance is discarded; only the constructor's work on target is needed.
                new TenantDb(code, target); // şemayı kur
                int rows = 0; var skipped = new List<object>();
                // source.W is held for all tables of one business, including the version copy, so
                // other code that locks W cannot write in the middle of the copy.
                lock (source.W) {
                    foreach (string tb in source.Db.Tables()) {
                        var data = source.All("SELECT * FROM " + tb);
                        // A negative result from CopyFrom marks the table as skipped. Otherwise
                        // its row count is added to the total for that business.
                        int copied = target.CopyFrom(tb, data); if (copied < 0) skipped.Add(tb + " (atlandı)"); else rows += copied;
                    }
                    // The target takes the source's UserVersion so both report the same schema
                    // version.
                    target.UserVersion = source.Db.UserVersion;
                }
                details.Add(J.Obj("code", code, "rows", rows, "skipped", skipped));
            }
            // The master rows are written only after every business database is copied. If a
            // business fails earlier, the master is not filled and the switch never happens, so
            // the app stays on the old store.
            master.CopyFrom("tenants", tenants);
            string oldDesc = Tenants.Describe;
            // The returned describe is read after the switch, so it names the new SQL Server
            // store.
            Tenants.Switch(cfg); // yeni bağlantıya geç
            Alfa.Log.Write("[veritabani] taşındı: " + oldDesc + " -> " + Tenants.Describe);
            return J.Obj("ok", true, "version", ver, "tenants", details, "describe", Tenants.Describe);
        }
    }
}
