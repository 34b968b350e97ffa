/*
 * Runs the printer-station side of the POS: a manager gets a one-time six-digit code, a station
 * trades it for a long-lived token, and every later station call is checked against the stored
 * hash of that token. Stations poll Jobs to send a heartbeat and receive pending print jobs, call
 * Result to report each job, and call Call to forward caller ID numbers. Managers use Settings,
 * Agents and Remove to configure, list and delete stations. Pairing codes, failed-attempt
 * counters, caller ID status and the last forwarded call live only in static in-memory
 * dictionaries, so a process restart clears them.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Alfa;

namespace WebPos
{
    // Yazıcı istasyonu.
    //
    // Yönetici POS'ta 6 haneli bir eşleştirme kodu alır. İstasyon bu kodla eşleşir ve
    // kalıcı bir istasyon jetonu alır. Sonra düzenli olarak POS'a "iş var mı?" diye
    // sorar; yanıtta yalnızca o istasyonun yazıcılarına düşen bekleyen işler vardır.
    // İstasyon her işin sonucunu bildirir; başarılı iş "basıldı" diye işaretlenir.
    // İstasyon ayrıca Caller ID cihazından okuduğu satırları POS'a iletir.
    public static class Istasyon
    {
        /// <summary>
        /// id is the primary key, and Pair upserts on it; only a hash of the station secret is
        /// stored, never the secret itself, and printers holds JSON array text.
        /// </summary>
        public const string Ddl = @"
CREATE TABLE IF NOT EXISTS print_agents(id TEXT PRIMARY KEY, name TEXT DEFAULT '', token_hash TEXT NOT NULL, printers TEXT DEFAULT '[]',
  created_at TEXT, last_seen TEXT, last_ip TEXT DEFAULT '', version TEXT DEFAULT '');";
        /// <summary>
        /// Agents treats a station as online when its last_seen is within this many seconds, so
        /// stations must poll Jobs more often than that.
        /// </summary>
        const int OnlineSeconds = 20;
        const int CodeMinutes = 10;            // eşleştirme kodu 10 dk geçerlidir

        /// <summary>
        /// Keyed "tenantCode|stationId"; holds the last caller ID status text and up to 15 recent
        /// lines reported by Jobs, which Agents reads for the live panel.
        /// </summary>
        static readonly ConcurrentDictionary<string, Tuple<string, List<object>>> _cidState = new ConcurrentDictionary<string, Tuple<string, List<object>>>();
        /// <summary>
        /// Same key as _cidState; remembers the last forwarded number and when it was sent, so Call
        /// can drop repeats.
        /// </summary>
        static readonly ConcurrentDictionary<string, Tuple<string, DateTime>> _lastCall = new ConcurrentDictionary<string, Tuple<string, DateTime>>();

        /// <summary>
        /// Null and DBNull become 0 and "" so database rows with empty columns can be read without
        /// checks.
        /// </summary>
        static long L(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToInt64(o, System.Globalization.CultureInfo.InvariantCulture); }
        static string S(object o) { return (o == null || o is DBNull) ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture); }

        public static void EnsureSchema(TenantDb t)
        {
            // The catch ignores the failure when a column already exists, so this can run on every
            // start and only adds the columns that are missing.
            t.Db.Exec(Ddl);
            // Sonradan eklenen kolonlar.
            foreach (var add in new[] { "cid_com TEXT DEFAULT ''", "cid_baud INTEGER DEFAULT 9600", "cid_mode TEXT DEFAULT 'kutu'", "ports TEXT DEFAULT '[]'",
                "cid_type TEXT DEFAULT ''", "cid_init TEXT DEFAULT ''", "cid_udp INTEGER DEFAULT 3520", "cid_file TEXT DEFAULT ''" })
            { try { t.Db.Exec("ALTER TABLE print_agents ADD COLUMN " + add); } catch { /* zaten var */ } }
        }

        // Tek kullanımlık eşleştirme kodu.
        class Kod { public string Tenant; public string By; public DateTime Exp; }
        /// <summary>
        /// Keyed by the six-digit code; an entry leaves only when Pair consumes it or when NewCode
        /// purges it after expiry.
        /// </summary>
        static readonly ConcurrentDictionary<string, Kod> _codes = new ConcurrentDictionary<string, Kod>();
        static readonly RandomNumberGenerator _rnd = RandomNumberGenerator.Create();

        static int NextCode()
        {
            var buf = new byte[4];
            uint v;
            // Rejection sampling keeps the modulo uniform: 4294967295 % 900000 = 167295, so values
            // from 4294800000 up are redrawn, and the remaining range covers exactly 4772 full
            // cycles of 900000.
            do { _rnd.GetBytes(buf); v = BitConverter.ToUInt32(buf, 0); } while (v >= uint.MaxValue - uint.MaxValue % 900000);
            // The offset keeps every code between 100000 and 999999, so Pair can require exactly
            // six characters.
            return 100000 + (int)(v % 900000);
        }

        public static Dictionary<string, object> NewCode(Session s)
        {
            s.Need("manage", "yazıcı istasyonu ekleme");
            // Expired codes are purged here and nowhere else, so unused codes stay in memory until
            // the next code is created.
            foreach (var e in _codes.Where(x => x.Value.Exp < DateTime.UtcNow).ToList()) { Kod _; _codes.TryRemove(e.Key, out _); }
            string code;
            // The shared generator is locked while drawing, and the loop skips any code that is
            // still outstanding.
            lock (_rnd) { do { code = NextCode().ToString(CultureInfo.InvariantCulture); } while (_codes.ContainsKey(code)); }
            // The tenant is captured here because Pair has no session and learns the tenant only
            // from the code.
            _codes[code] = new Kod { Tenant = s.T.Code, By = s.UserName, Exp = DateTime.UtcNow.AddMinutes(CodeMinutes) };
            return J.Obj("code", code, "minutes", CodeMinutes);
        }

        // Hatalı kod denemesi limiting — IP başına 5 dakikada 10.
        static readonly ConcurrentDictionary<string, List<DateTime>> _fails = new ConcurrentDictionary<string, List<DateTime>>();
        static void CheckFails(string ip)
        {
            // A null address maps to "", so every caller without an address shares one counter.
            var l = _fails.GetOrAdd(ip ?? "", _ => new List<DateTime>());
            // Attempts older than 5 minutes are dropped first; with 10 or more still in the list,
            // the call is refused with 429 before any code or token is checked.
            lock (l) { l.RemoveAll(d => (DateTime.UtcNow - d).TotalMinutes > 5); if (l.Count >= 10) throw new PosError(429, "Çok fazla hatalı deneme. 5 dakika sonra tekrar deneyin."); }
        }
        static void Fail(string ip) { var l = _fails.GetOrAdd(ip ?? "", _ => new List<DateTime>()); lock (l) { l.Add(DateTime.UtcNow); } }

        static string PrintersJson(object o)
        {
            // Each entry is stringified and clipped to 120 characters, then empty entries and
            // duplicates are removed and the list is capped at 50; for example ["A","A",""]
            // becomes ["A"]. The same rule is used for ports.
            return J.Str(J.LL(o).Select(x => J.Clip(Convert.ToString(x, CultureInfo.InvariantCulture) ?? "", 120)).Where(x => x.Length > 0).Distinct().Take(50).Cast<object>().ToList());
        }

        public static Dictionary<string, object> Pair(Req req, Dictionary<string, object> b)
        {
            var ip = req.RemoteIp ?? "";
            CheckFails(ip);
            var code = J.S(b, "code").Trim();
            Kod k; 
            // TryRemove makes the code single-use: an expired code is also consumed and reported
            // as invalid, and a code of the wrong length fails before any lookup is made.
            if (code.Length != 6 || !_codes.TryRemove(code, out k) || k.Exp < DateTime.UtcNow)
            { Fail(ip); throw new PosError(401, "Eşleştirme kodu hatalı ya da süresi dolmuş. Cihazlar ekranından yeni kod alın."); }
            // By this point the code is already consumed, so a missing tenant means a new code is
            // needed.
            var t = Tenants.Find(k.Tenant);
            if (t == null) throw new PosError(404, "İşletme bulunamadı.");
            var db = Tenants.Open(k.Tenant);
            // Every pairing gets a fresh id, so pairing again adds a new station row rather than
            // replacing an old one.
            var id = "y-" + Crypto.RandomHex(5);
            var token = Crypto.RandomHex(24);
            var name = J.Clip(J.S(b, "name").Trim(), 40);
            if (name.Length == 0) name = "Yazıcı istasyonu";
            db.Upsert("print_agents", new[] { "id" },
                new[] { "id", "name", "token_hash", "printers", "created_at", "last_seen", "last_ip", "version" },
                new object[] { id, name, Crypto.Sha256Hex(Encoding.UTF8.GetBytes(token)), PrintersJson(J.Get(b, "printers")),
                    Schema.Now(), Schema.Now(), J.Clip(ip, 60), J.Clip(J.S(b, "version"), 20) });
            Log.Write("[istasyon] eslesti: " + name + " (" + id + ") · " + ip + " · kodu ureten: " + k.By);
            Hub.Publish(db.Code, "config", J.Obj("table", "print_agents"));
            // The token is "tenant.id.secret"; Auth accepts it only when splitting on '.' gives
            // exactly three parts.
            return J.Obj("token", k.Tenant + "." + id + "." + token, "id", id, "tenant", k.Tenant, "tenantName", S(t["name"]), "name", name);
        }

        // İstasyonun çağrıları kendi jetonuyla gelir. Geçersizse istasyon yeniden eşleşir.
        static Tuple<TenantDb, Dictionary<string, object>> Auth(Req req, Dictionary<string, object> b)
        {
            var ip = req.RemoteIp ?? "";
            CheckFails(ip);
            var parts = J.S(b, "token").Split('.');
            if (parts.Length == 3)
            {
                var t = Tenants.Find(parts[0]);
                // A tenant whose active flag is not 1 is rejected in the same way as a wrong
                // token.
                if (t != null && L(t["active"]) == 1)
                {
                    var db = Tenants.Open(parts[0]);
                    var a = db.Get("SELECT * FROM print_agents WHERE id=?", parts[1]);
                    // The stored hash is compared with a hash of the presented secret, and the
                    // full station row is returned for use by the caller.
                    if (a != null && Crypto.FixedEquals(Crypto.Sha256Hex(Encoding.UTF8.GetBytes(parts[2])), S(a["token_hash"]))) return Tuple.Create(db, a);
                }
            }
            // Every rejection, whatever its cause, counts toward the per-address limit that
            // CheckFails enforces.
            Fail(ip);
            throw new PosError(401, "İstasyon tanınmadı (silinmiş olabilir). Yeniden eşleştirin.");
        }

        static Dictionary<string, object> CidCfg(Dictionary<string, object> a)
        {
            var cidType = a.ContainsKey("cid_type") ? S(a["cid_type"]) : "";
            // Eski şema: cid_com + cid_mode vardı — tipi oradan türet.
            if (cidType.Length == 0 && S(a["cid_com"]).Length > 0) cidType = S(a["cid_mode"]) == "modem" ? "modem" : "seri";
            // Zero or missing values fall back to 9600 baud and UDP port 3520, the same defaults
            // that Settings applies.
            return J.Obj("type", cidType, "com", S(a["cid_com"]),
                "baud", L(a["cid_baud"]) > 0 ? L(a["cid_baud"]) : 9600,
                "init", a.ContainsKey("cid_init") ? S(a["cid_init"]) : "",
                "udp", a.ContainsKey("cid_udp") && L(a["cid_udp"]) > 0 ? L(a["cid_udp"]) : 3520,
                "file", a.ContainsKey("cid_file") ? S(a["cid_file"]) : "");
        }

        // İstasyonun Caller ID cihazından okuduğu satır ya da numara.
        public static Dictionary<string, object> Call(Req req, Dictionary<string, object> b)
        {
            var t = Auth(req, b);
            var db = t.Item1; var sid = S(t.Item2["id"]);
            // A raw device line is used when present, otherwise the phone field; when no number
            // can be parsed, the call is answered with ok false.
            var num = J.S(b, "line").Length > 0
                      ? EvteVik.CidAyristir.Numara(J.S(b, "line"))
                      : EvteVik.CidAyristir.Numara(J.S(b, "phone"));
            if (num == null) return J.Obj("ok", false, "num", null);
            // Aynı kalıp kısa sürede tekrar gelirse (cihaz çift RING yapıyor) — yut.
            var key = db.Code + "|" + sid;
            Tuple<string, DateTime> last;
            // A repeat of the same number from the same station is swallowed for 30 s: a ring at 0
            // s and another at 10 s gives one call, and a ring at 31 s is forwarded again.
            if (_lastCall.TryGetValue(key, out last) && last.Item1 == num
                && (DateTime.UtcNow - last.Item2).TotalSeconds < 30)
                return J.Obj("ok", true, "num", num, "duplicate", true);
            // The time is updated only for forwarded calls, so the window runs from the last
            // forwarded call, not from the last repeat.
            _lastCall[key] = Tuple.Create(num, DateTime.UtcNow);
            App.CallerId(db, num, "Sabit hat · " + S(t.Item2["name"])
                        + (J.S(b, "port").Length > 0 ? " " + J.Clip(J.S(b, "port"), 16) : ""));
            Log.Write("[istasyon] arama: " + S(t.Item2["name"]));
            return J.Obj("ok", true, "num", num);
        }

        public static Dictionary<string, object> Jobs(Req req, Dictionary<string, object> b)
        {
            var t = Auth(req, b);
            var db = t.Item1; var sid = S(t.Item2["id"]);
            // This is the heartbeat. Version and printers change only when the station sends a
            // printers list; otherwise only last_seen and last_ip are updated.
            if (b.ContainsKey("printers"))
                db.Run("UPDATE print_agents SET last_seen=?, last_ip=?, version=?, printers=? WHERE id=?",
                        Schema.Now(), J.Clip(req.RemoteIp ?? "", 60), J.Clip(J.S(b, "version"), 20),
                        PrintersJson(J.Get(b, "printers")), sid);
            else db.Run("UPDATE print_agents SET last_seen=?, last_ip=? WHERE id=?", Schema.Now(), J.Clip(req.RemoteIp ?? "", 60), sid);
            if (b.ContainsKey("ports"))
                db.Run("UPDATE print_agents SET ports=? WHERE id=?", PrintersJson(J.Get(b, "ports")), sid);
            // Caller ID izlemesinden: durum + son izlenen satırlar (panelde canlı)
            if (b.ContainsKey("cidStatus"))
                _cidState[db.Code + "|" + sid] = Tuple.Create(J.Clip(J.S(b, "cidStatus"), 200),
                    J.LL(J.Get(b, "cidLines")).Take(15).Select(v => (object)J.Clip(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "", 140)).ToList());
            // The row is read again after the updates so that the returned caller ID settings
            // reflect any change made through Settings.
            var a = db.Get("SELECT * FROM print_agents WHERE id=?", sid);
            // Returns at most 10 jobs, oldest id first, and only for printers assigned to this
            // station. Jobs are not marked as taken here, so the same job comes back on every poll
            // until Result reports it.
            var q = db.All("SELECT q.id,q.job,q.body,q.tries,p.device,p.name AS pname FROM print_queue q JOIN printers p ON p.id=q.printer_id WHERE q.status='pending' AND p.station=? ORDER BY q.id LIMIT 10", sid);
            // An empty body is sent as {} so the station always receives an object.
            var jobs = q.Select(j => (object)J.Obj("id", L(j["id"]), "job", S(j["job"]), "device", S(j["device"]), "printer", S(j["pname"]),
                "body", J.Parse(S(j["body"]).Length > 0 ? S(j["body"]) : "{}"))).ToList();
            return J.Obj("name", S(t.Item2["name"]), "jobs", jobs, "cid", CidCfg(a));
        }

        public static Dictionary<string, object> Result(Req req, Dictionary<string, object> b)
        {
            var t = Auth(req, b);
            var db = t.Item1; var sid = S(t.Item2["id"]);
            var id = (long)J.Num(b, "id");
            // The join on station means a station can report only jobs for its own printers; any
            // other id gets 404.
            var row = db.Get("SELECT q.id,q.tries,p.name AS pname FROM print_queue q JOIN printers p ON p.id=q.printer_id WHERE q.id=? AND p.station=?", id, sid);
            if (row == null) throw new PosError(404, "İş bulunamadı.");
            // On success the job is marked printed and its error text is cleared.
            if (J.IsTrue(b, "ok")) db.Run("UPDATE print_queue SET status='printed', printed_at=?, error='' WHERE id=?", Schema.Now(), id);
            else
            {
                var n = (int)L(row["tries"]) + 1;
                var err = J.Clip(J.S(b, "error"), 400);
                // Each failure increments tries: tries 1 becomes 2 and the job goes back to
                // pending; tries 2 becomes 3 and the status is set to error, so Jobs stops
                // returning it.
                db.Run("UPDATE print_queue SET status=?, tries=?, error=? WHERE id=?", n >= 3 ? "error" : "pending", n, err, id);
                Log.Write("[istasyon] " + S(t.Item2["name"]) + " · " + S(row["pname"]) + ": " + err);
            }
            return J.Obj("ok", true);
        }

        public static Dictionary<string, object> Settings(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "yazıcı istasyonu ayarı");
            var sid = J.S(b, "id").Trim();
            if (!Exists(s.T, sid)) throw new PosError(404, "İstasyon bulunamadı.");
            var cidType = J.S(b, "cidType").Trim();
            // An empty type is allowed and means no caller ID device.
            if (!new[] { "", "seri", "modem", "udp", "dosya", "cidshow", "gcid" }.Contains(cidType))
                throw new PosError(400, "Geçersiz Caller ID cihaz türü.");
            // Seri/modem'de girilen port gerçek bir port adı olmalı (COM1, COM3…).
            var com = J.S(b, "cidCom").Trim().ToUpperInvariant();
            // The value is upper-cased first, so "com3" passes as COM3; "COM1234" and "USB1" are
            // rejected.
            if ((cidType == "seri" || cidType == "modem") && !Regex.IsMatch(com, "^COM\\d{1,3}$"))
                throw new PosError(400, "Port adı COM1, COM3 gibi olmalı.");
            // An invalid or out-of-range baud rate or UDP port falls back silently to its default
            // instead of returning an error.
            int baud; if (!int.TryParse(J.S(b, "cidBaud"), out baud) || baud < 300 || baud > 921600) baud = 9600;
            int udp; if (!int.TryParse(J.S(b, "cidUdp"), out udp) || udp < 1 || udp > 65535) udp = 3520;
            var file = J.Clip(J.S(b, "cidFile").Trim(), 260);
            var init = J.Clip(J.S(b, "cidInit").Trim(), 200);
            if (cidType == "dosya" && file.Length == 0) throw new PosError(400, "Kayıt dosyasının yolunu yazın.");
            // The port name is kept only for serial and modem types, so it never affects the
            // legacy derivation in CidCfg for other types.
            if (cidType != "seri" && cidType != "modem") com = "";
            var name = J.Clip(J.S(b, "name").Trim(), 40);
            // An empty name leaves the current name unchanged.
            if (name.Length > 0) s.T.Run("UPDATE print_agents SET name=? WHERE id=?", name, sid);
            // cid_mode is kept in step with the type so that rows read through the legacy path in
            // CidCfg agree.
            s.T.Run("UPDATE print_agents SET cid_type=?, cid_com=?, cid_baud=?, cid_mode=?, cid_init=?, cid_udp=?, cid_file=? WHERE id=?",
                    cidType, com, baud, cidType == "modem" ? "modem" : "kutu", init, udp, file, sid);
            Hub.Publish(s.T.Code, "config", J.Obj("table", "print_agents"));
            return J.Obj("ok", true);
        }

        // POS paneli: istasyonlar ve sağlık durumları (20 sn'den yeni yoklananlar çevrimiçi).
        public static List<object> Agents(TenantDb db)
        {
            var cut = DateTime.Now.AddSeconds(-OnlineSeconds);
            return db.All("SELECT * FROM print_agents ORDER BY name").Select(a =>
            {
                // When last_seen cannot be parsed, the station is reported offline.
                DateTime t; bool online = DateTime.TryParse(S(a["last_seen"]), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t) && t >= cut;
                // A station with no reported state yet, for example after a restart, gets an empty
                // status and an empty list of lines.
                Tuple<string, List<object>> cidState; _cidState.TryGetValue(db.Code + "|" + S(a["id"]), out cidState);
                return (object)J.Obj("id",S(a["id"]),"name",S(a["name"]),"printers",J.Parse(S(a["printers"]).Length>0?S(a["printers"]):"[]"),
                    "online",online,"lastSeen",S(a["last_seen"]),"ip",S(a["last_ip"]),"version",S(a["version"]),"created",S(a["created_at"]),
                    "ports", J.Parse(a.ContainsKey("ports") && S(a["ports"]).Length > 0 ? S(a["ports"]) : "[]"),
                    "cid", CidCfg(a),
                    "cidStatus", cidState == null ? "" : cidState.Item1, "cidLines", cidState == null ? new List<object>() : cidState.Item2);
            }).ToList();
        }

        public static Dictionary<string, object> Remove(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "yazıcı istasyonu kaldırma");
            var sid = J.S(b, "id").Trim();
            // İstasyon silinince ona bağlı yazıcılar pasife alınır.
            var disabledPrinters = s.T.All("SELECT id FROM printers WHERE station=?", sid).Count;
            // Disabling the printers and deleting the row run in one transaction. After deletion,
            // the station's token fails Auth with 401, which tells it to pair again.
            s.T.Tx(() =>
            {
                s.T.Run("UPDATE printers SET active=0 WHERE station=?", sid);
                s.T.Run("DELETE FROM print_agents WHERE id=?", sid);
                return 0;
            });
            Hub.Publish(s.T.Code, "config", J.Obj("table", "print_agents"));
            return J.Obj("ok", true, "printersDisabled", disabledPrinters);
        }

        /// <summary>
        /// Used by Settings to reject unknown ids before any update.
        /// </summary>
        public static bool Exists(TenantDb db, string id) { return db.Get("SELECT id FROM print_agents WHERE id=?", id) != null; }
    }
}
