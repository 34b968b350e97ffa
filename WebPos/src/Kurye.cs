/*
 * Runs the courier panel. A courier logs in with a PIN and gets a random token that maps to an
 * in-memory session, lists the open tickets assigned to them, and records a delivery with a
 * payment by handing off to Paket.Deliver. Managers list couriers and assign, generate or clear
 * PINs. Sessions and failed-login timestamps live only in static dictionaries shared by every
 * tenant. Auth checks each courier call and extends its session. PIN changes and deactivated
 * couriers end sessions. EnsureSchema must have created kurye_pins before Login, List or SetPin
 * query it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Alfa;

namespace WebPos {
    // ---- Kurye paneli ----
    public static class Kurye {
        /// <summary>
        /// The primary key allows one PIN per courier entity. The table does not make a PIN unique
        /// across couriers; SetPin checks that before writing.
        /// </summary>
        public const string Ddl = "CREATE TABLE IF NOT EXISTS kurye_pins(entity_id INTEGER PRIMARY KEY, pin TEXT NOT NULL, created_at TEXT);";
        /// <summary>
        /// Maps session token to session across all tenants. Entries leave through the sweep in
        /// Login, a PIN change or clear in SetPin, or Auth finding the courier inactive.
        /// </summary>
        static readonly ConcurrentDictionary<string, Oturum> _acikOturumlar = new ConcurrentDictionary<string, Oturum>();
        /// <summary>
        /// Holds failure timestamps per client key from Login, plus one shared "tunel" key that
        /// counts every tunnel login failure together.
        /// </summary>
        static readonly ConcurrentDictionary<string, List<DateTime>> _fails = new ConcurrentDictionary<string, List<DateTime>>();
        /// <summary>
        /// L, D and S turn null or DBNull into 0 or "", so missing columns and SQL NULL sums read
        /// as zero.
        /// </summary>
        static long L(object o) { return o == null || o is DBNull ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static double D(object o) { return o == null || o is DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        public static void EnsureSchema(TenantDb t) { t.Db.Exec(Ddl); }
        class Oturum { public string Tenant; public string Name; public long EntityId; public DateTime Exp; }

        /// <summary>
        /// Takes the token from the body when it has one, otherwise from the query string. It
        /// rejects unknown or expired tokens and rechecks that the courier entity still exists, is
        /// active and has the courier type.
        /// </summary>
        static Tuple<TenantDb, Oturum> Auth(Req req, Dictionary<string, object> b) {
            string token = b != null && b.ContainsKey("token") ? J.S(b, "token") : req.Q("token") ?? "";
            Oturum o;
            // An expired token is rejected here but stays in the dictionary until a later Login
            // sweep removes it.
            if (token.Length == 0 || !_acikOturumlar.TryGetValue(token, out o) || o.Exp < DateTime.UtcNow)
                throw new PosError(401, "Oturum kapandı. PIN ile yeniden girin.");
            TenantDb t = Tenants.Open(o.Tenant);
            Dictionary<string, object> ct = Paket.CourierType(t);
            // kurye kaydı silindi / pasifleştirildiyse oturumu da kapat
            if (ct == null || t.Get("SELECT id FROM entities WHERE id=? AND type_id=? AND active=1", o.EntityId, L(ct["id"])) == null)
                { _acikOturumlar.TryRemove(token, out o); throw new PosError(401, "Kurye kaydı pasif ya da silinmiş."); }
            // Sliding expiry: every authenticated call pushes the session to 12 hours from now, so
            // a courier who stays active never has to log in again.
            o.Exp = DateTime.UtcNow.AddHours(12);
            return Tuple.Create(t, o);
        }

        public static Dictionary<string, object> Login(Req req, Dictionary<string, object> b) {
            // Tunnel requests are keyed by the forwarded client header with a "t|" prefix, so they
            // never share a counter with LAN addresses. If neither header is present, all such
            // clients share the key "t|".
            string ip = req.IsTunnel ? "t|" + (req.Header("Cf-Connecting-Ip") ?? req.Header("X-Forwarded-For") ?? "") : req.RemoteIp ?? "";
            List<DateTime> ipHatalari = _fails.GetOrAdd(ip, _ => new List<DateTime>()),
                           tunelHatalari = _fails.GetOrAdd("tunel", _ => new List<DateTime>());
            // Works as a sliding window: timestamps older than 5 minutes are dropped first. Eight
            // failures at 10:00 block that key until they age out just after 10:05.
            lock (ipHatalari) { ipHatalari.RemoveAll(d => (DateTime.UtcNow - d).TotalMinutes > 5); if (ipHatalari.Count >= 8) throw new PosError(429, "Çok fazla hatalı deneme. 5 dakika sonra tekrar deneyin."); }
            // A second cap for all tunnel logins combined: 40 failures within an hour block every
            // internet login, whatever its source.
            if (req.IsTunnel) lock (tunelHatalari) { tunelHatalari.RemoveAll(d => (DateTime.UtcNow - d).TotalMinutes > 60); if (tunelHatalari.Count >= 40) throw new PosError(429, "İnternetten girişte çok fazla hatalı deneme. 1 saat sonra tekrar deneyin."); }
            // Only failures add timestamps. A successful login leaves earlier failures in place
            // until they expire.
            Action fail = () => { lock (ipHatalari) ipHatalari.Add(DateTime.UtcNow); if (req.IsTunnel) lock (tunelHatalari) tunelHatalari.Add(DateTime.UtcNow); };
            // işletme: kodu boşsa varsayılan işletme (normalde tek işletme)
            string tenant = J.S(b, "tenant").Trim(), pin = J.S(b, "pin").Trim();
            // The default tenant is used only when Find returns nothing and the code is empty. An
            // unknown non-empty code ends in 404 and counts as a failure.
            var trow = Tenants.Find(tenant) ?? (tenant.Length == 0 ? Tenants.Default() : null);
            if (trow == null || L(trow["active"]) != 1) { fail(); throw new PosError(404, "İşletme bulunamadı."); }
            TenantDb t = Tenants.Open(S(trow["code"]));
            Dictionary<string, object> kuryeTipi = Paket.CourierType(t);
            // A PIN shorter than 4 characters, or a tenant with no courier type, skips the query
            // and counts as a wrong PIN. A PIN held by an inactive courier also fails.
            var row = kuryeTipi == null || pin.Length < 4 ? null : t.Get("SELECT e.id, e.name FROM kurye_pins k JOIN entities e ON e.id=k.entity_id WHERE k.pin=? AND e.type_id=? AND e.active=1", pin, L(kuryeTipi["id"]));
            if (row == null) { fail(); throw new PosError(401, "PIN hatalı."); }
            string token = Crypto.RandomHex(24);
            _acikOturumlar[token] = new Oturum { Tenant = t.Code, EntityId = L(row["id"]), Name = S(row["name"]), Exp = DateTime.UtcNow.AddHours(12) };
            // Every login sweeps out all expired sessions, including those of other tenants.
            foreach (var kv in _acikOturumlar.Where(x => x.Value.Exp < DateTime.UtcNow).ToList()) { Oturum _o; _acikOturumlar.TryRemove(kv.Key, out _o); }
            return J.Obj("token", token, "name", S(row["name"]), "business", t.Setting("name", ""), "tenant", t.Code);
        }

        /// <summary>
        /// Empty or unparsable custom JSON yields an empty dictionary, so callers never throw on
        /// bad customer data.
        /// </summary>
        static Dictionary<string, object> Cust(string json) { try { return J.DD(J.Parse(string.IsNullOrEmpty(json) ? "{}" : json)); } catch { return new Dictionary<string, object>(); } }
        /// <summary>
        /// Returns the value of the first key that matches the pattern, ignoring case, or "" when
        /// none does. For example, "tel" matches "Telefon", and "^not" only matches keys that start
        /// with "not".
        /// </summary>
        static string Field(Dictionary<string, object> c, string re) {
            foreach (var kv in c) if (Regex.IsMatch(kv.Key, re, RegexOptions.IgnoreCase)) return S(kv.Value);
            return "";
        }

        public static Dictionary<string, object> Packages(Req req) {
            var dogrulama = Auth(req, null); TenantDb t = dogrulama.Item1; Oturum o = dogrulama.Item2;
            long kuryeTipId = L(Paket.CourierType(t)["id"]), musteriTipId = App.CustomerType(t);
            // Collects the open tickets linked to this courier. It loads each one fully below, so
            // the cost grows with the courier's open package count.
            var ids = t.All("SELECT t.id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE t.is_closed=0 AND te.type_id=? AND te.entity_id=? ORDER BY t.id", kuryeTipId, o.EntityId).Select(r => L(r["id"])).ToList();
            List<object> packages = new List<object>();
            foreach (long id in ids) {
                Ticket tk = Adisyon.Load(t, id);
                TEnt cust = tk.Entities.FirstOrDefault(e => e.TypeId == musteriTipId);
                Dictionary<string, object> c = cust == null ? new Dictionary<string, object>() : Cust(cust.Custom);
                // The ticket's "Adres" tag takes precedence over the address stored on the
                // customer.
                StateV adr = tk.Tags.FirstOrDefault(g => g.S == "Adres");
                StateV pay = tk.Tags.FirstOrDefault(g => g.S == "Ödeme");
                packages.Add(J.Obj("id", tk.Id, "number", tk.Number, "date", tk.Date, "total", Math.Round(tk.Sum, 2),
                    "remaining", Math.Round(tk.Remaining, 2), "note", tk.Note,
                    "customer", cust == null ? (object)null : J.Obj("name", cust.Name, "phone", Field(c, "tel"), "address", adr != null ? adr.V : Field(c, "adres|address"), "note", Field(c, "^not")),
                    "payment", pay == null ? "" : pay.V,
                    "items", tk.Orders.Where(z => z.State("GStatus") != "Void").Select(z => (object)J.Obj("name", z.Name, "qty", z.Qty, "portion", z.Portion == "Normal" ? "" : z.Portion)).ToList()));
            }
            // günlük özet (açık vardiya)
            var wp = t.Get("SELECT id FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1");
            // The daily summary counts closed tickets of this courier in the newest open work
            // period only. With no open period, both figures are 0.
            var day = wp == null ? null : t.Get("SELECT COUNT(*) AS n, SUM(t.total) AS amount FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE t.is_closed=1 AND te.type_id=? AND te.entity_id=? AND t.wp_id=?", kuryeTipId, o.EntityId, L(wp["id"]));
            // Lists active payment types, excluding those tied to an account entity.
            return J.Obj("name", o.Name, "packages", packages, "today", J.Obj("delivered", day == null ? 0 : L(day["n"]), "amount", day == null ? 0 : Math.Round(D(day["amount"]), 2)),
                "paymentTypes", t.All("SELECT id,name,is_cash FROM payment_types WHERE active=1 AND IFNULL(account_entity,0)=0 ORDER BY sort,id").Select(p => (object)J.Obj("id", L(p["id"]), "name", S(p["name"]), "isCash", L(p["is_cash"]) == 1)).ToList(),
                "currency", t.Setting("currency", "₺"));
        }

        // kurye tahsil eder (Paket.Deliver)
        public static Dictionary<string, object> Deliver(Req req, Dictionary<string, object> b) {
            var dogrulama = Auth(req, b); TenantDb t = dogrulama.Item1; Oturum o = dogrulama.Item2;
            // The ticket must still be open and linked to this courier, so a second delivery or
            // someone else's package gets a 404.
            long id = (long)J.Num(b, "ticketId");
            long kuryeTipId = L(Paket.CourierType(t)["id"]);
            if (t.Get("SELECT t.id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE t.id=? AND t.is_closed=0 AND te.type_id=? AND te.entity_id=?", id, kuryeTipId, o.EntityId) == null)
                throw new PosError(404, "Bu paket size atanmamış ya da zaten teslim edilmiş.");
            // The payment type is checked only when positive; 0 is passed through to Paket.Deliver
            // unchanged.
            long ptid = (long)J.Num(b, "paymentTypeId");
            if (ptid > 0 && t.Get("SELECT id FROM payment_types WHERE id=? AND active=1", ptid) == null) throw new PosError(400, "Ödeme tipi bulunamadı.");
            // Builds a session with user id 0 and only the "pay" permission, so Paket.Deliver runs
            // under the courier's name.
            var s = new Session { T = t, UserId = 0, UserName = "Kurye: " + o.Name, Token = "" };
            s.Perms.Add("pay");
            var res = Paket.Deliver(s, J.Obj("ticketIds", new List<object> { id }, "paymentTypeId", ptid));
            var errs = J.LL(res["errors"]);
            // Only the first reported error reaches the courier.
            if (errs.Count > 0) throw new PosError(400, J.S(J.DD(errs[0]), "error"));
            // Publishes the change on the tenant's "tickets" channel so other screens see the
            // delivery.
            Hub.Publish(t.Code, "tickets", J.Obj("by", s.UserName, "ticket", id));
            return J.Obj("ok", true);
        }

        public static Dictionary<string, object> List(Session s, int port) {
            s.Need("manage", "kurye PIN'leri");
            TenantDb t = s.T;
            Dictionary<string, object> ct = Paket.CourierType(t);
            // Without a courier type the panel still returns LAN URLs and the tenant code, with no
            // couriers.
            if (ct == null) return J.Obj("couriers", new List<object>(), "courierType", null, "lanOk", App.LanOk, "urls", Sistem.LanUrls(port).Cast<object>().ToList(), "tenant", t.Code);
            var pins = t.All("SELECT entity_id, pin FROM kurye_pins").ToDictionary(r => L(r["entity_id"]), r => S(r["pin"]));
            var list = t.All("SELECT id,name,custom,active FROM entities WHERE type_id=? ORDER BY name", L(ct["id"])).Select(e => (object)J.Obj("id", L(e["id"]), "name", S(e["name"]), "active", L(e["active"]) == 1, "pin", pins.ContainsKey(L(e["id"])) ? pins[L(e["id"])] : "", "phone", Field(Cust(S(e["custom"])), "tel"))).ToList();
            // Counts a courier as online if they hold any unexpired session in this tenant;
            // Distinct collapses several devices into one id.
            var online = _acikOturumlar.Values.Where(o => o.Tenant == t.Code && o.Exp > DateTime.UtcNow).Select(o => o.EntityId).Distinct().ToList();
            return J.Obj("couriers", list, "courierType", S(ct["name"]), "online", online,
                "lanOk", App.LanOk, "urls", Sistem.LanUrls(port).Cast<object>().ToList(), "tenant", t.Code);
        }

        // PIN ata / otomatik / temizle — benzersiz
        public static Dictionary<string, object> SetPin(Session s, Dictionary<string, object> b) {
            s.Need("manage", "kurye PIN'i");
            TenantDb t = s.T;
            long id = (long)J.Num(b, "entityId");
            string pin = J.S(b, "pin").Trim();
            Dictionary<string, object> ct = Paket.CourierType(t);
            if (ct == null || t.Get("SELECT id FROM entities WHERE id=? AND type_id=?", id, L(ct["id"])) == null) throw new PosError(404, "Kurye bulunamadı.");
            // An empty PIN deletes the row and ends that courier's sessions at once.
            if (pin.Length == 0) { t.Run("DELETE FROM kurye_pins WHERE entity_id=?", id); _acikOturumlar.Where(x => x.Value.Tenant == t.Code && x.Value.EntityId == id).ToList().ForEach(x => { Oturum _o; _acikOturumlar.TryRemove(x.Key, out _o); }); return J.Obj("ok", true, "pin", ""); }
            if (pin == "auto") {
                using (var rng = RandomNumberGenerator.Create()) {
                    var buf = new byte[4];
                    // Draws until an unused PIN appears. The value mod 9000 plus 1000 always has
                    // four digits: 12345 gives 3345, then 4345. The loop checks only this tenant's
                    // table.
                    do { rng.GetBytes(buf); pin = (1000 + BitConverter.ToUInt32(buf, 0) % 9000).ToString(CultureInfo.InvariantCulture); }
                    while (t.Get("SELECT entity_id FROM kurye_pins WHERE pin=?", pin) != null);
                }
            }
            // Generated PINs also pass through this 4 to 8 digit check.
            if (pin.Length < 4 || pin.Length > 8 || !pin.All(char.IsDigit)) throw new PosError(400, "PIN 4-8 rakam olmalı.");
            // Excluding this courier lets them keep or re-save their own PIN; any other holder
            // blocks it.
            var used = t.Get("SELECT entity_id FROM kurye_pins WHERE pin=? AND entity_id<>?", pin, id);
            if (used != null) throw new PosError(400, "Bu PIN başka bir kuryede kullanılıyor.");
            // Keyed on entity_id, so an existing PIN and its created_at are replaced rather than
            // duplicated.
            t.Upsert("kurye_pins", new[] { "entity_id" }, new[] { "entity_id", "pin", "created_at" }, id, pin, Schema.Now());
            // PIN değişince o kuryenin açık oturumları kapanır (tekrar girmesi gerekir)
            _acikOturumlar.Where(x => x.Value.Tenant == t.Code && x.Value.EntityId == id).ToList().ForEach(x => { Oturum _o; _acikOturumlar.TryRemove(x.Key, out _o); });
            return J.Obj("ok", true, "pin", pin);
        }
    }
}
