/*
 * Runs self-service ordering for kiosk devices and for the cashier, over one tenant's database.
 * Every device call first goes through Auth, which finds the tenant and device from the three-part
 * key. Menu and Order then use Place to choose the department, ticket type and menu, so an order
 * is priced against the same menu the device was shown. Order checks the basket, stores a
 * kiosk_orders row as 'bekliyor' and, in 'hemen' mode, turns it into a ticket at once through
 * Apply; otherwise Approve or Reject settle it later. An in-memory list of timestamps per key
 * throttles order submission, and Hub events announce new and settled orders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Alfa;

namespace WebPos
{
    // Kiosk / self-servis siparişi. Müşteri kiosk cihazından menüyü görür ve sipariş gönderir; sipariş moda göre
    // hemen adisyona dönüşür ya da kasanın onayını bekler. İstenirse müşteri adı alınır.
    //
    // Cihaz anahtarı <kod>.<did>.<imza> biçimindedir: işletme kodu, cihaz numarası ve imza.
    public static class Kiosk
    {
        /// <summary>
        /// Statuses used below are 'bekliyor' (waiting), 'onaylandi' (turned into a ticket) and
        /// 'iptal' (rejected); number is a per-day sequence shown to the customer, and ticket_id
        /// stays 0 until approval.
        /// </summary>
        public const string Ddl = @"
CREATE TABLE IF NOT EXISTS kiosk_devices(id INTEGER PRIMARY KEY, name TEXT NOT NULL, token_hash TEXT NOT NULL, created_at TEXT, last_seen TEXT DEFAULT '', ip TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS kiosk_orders(id INTEGER PRIMARY KEY, device_id INTEGER, day TEXT, number INTEGER, items TEXT DEFAULT '[]', name TEXT DEFAULT '', kind TEXT DEFAULT 'burada',
  status TEXT DEFAULT 'bekliyor', total REAL DEFAULT 0, created_at TEXT, done_at TEXT, done_by TEXT DEFAULT '', ticket_id INTEGER DEFAULT 0, reason TEXT DEFAULT '');
CREATE INDEX IF NOT EXISTS ix_kiosk_orders_status ON kiosk_orders(status, id);";

        // Anahtar başına kayan pencere sayacı (sipariş gönderme sınırı).
        static readonly ConcurrentDictionary<string, List<DateTime>> _rate = new ConcurrentDictionary<string, List<DateTime>>();

        /// <summary>
        /// Database nulls and DBNull become 0 or "", and conversion uses the invariant culture, so
        /// values such as "12.5" parse the same on any machine locale.
        /// </summary>
        static long L(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static double D(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return (o == null || o is DBNull) ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

        public static void EnsureSchema(TenantDb t) { t.Db.Exec(Ddl); }
        /// <summary>
        /// Any stored value other than "0" counts as on, so a missing setting falls back to def.
        /// </summary>
        static bool On(TenantDb db, string k, string def) { return db.Setting(k, def) != "0"; }
        /// <summary>
        /// Anything other than exactly "odeme" is treated as "hemen".
        /// </summary>
        static string Mode(TenantDb db) { return (db.Setting("kiosk_mod", "hemen") == "odeme") ? "odeme" : "hemen"; }

        /// <summary>
        /// Sliding-window test only: entries older than the window are dropped, then the call fails
        /// with 429 if max entries remain. With max 1 and 4 seconds, an order at t=0 blocks the
        /// next one until just after t=4. It does not record anything; Hit does that after a
        /// successful insert, so rejected requests never use up the allowance.
        /// </summary>
        static void Check(string key, int max, int seconds, string msg) {
            var l = _rate.GetOrAdd(key, _ => new List<DateTime>());
            // Each key's list is locked on its own, since the concurrent dictionary only guards
            // adding the list, not changing it.
            lock (l) { l.RemoveAll(d => (DateTime.UtcNow - d).TotalSeconds > seconds); if (l.Count >= max) throw new PosError(429, msg); }
        }
        static void Hit(string key) {
            var l = _rate.GetOrAdd(key, _ => new List<DateTime>());
            lock (l) l.Add(DateTime.UtcNow);
        }

        // <kod>.<did>.<imza> biçimli cihaz anahtarını doğrular; geçersizse 401.
        static Tuple<TenantDb, Dictionary<string, object>> Auth(Req req, string tok)
        {
            // A key with more or fewer than three dot-separated parts goes straight to the 401
            // below.
            var parcalar = (tok ?? "").Trim().Split('.');
            if (parcalar.Length == 3)
            {
                // The tenant must exist and have active set to 1; an inactive tenant's devices are
                // refused.
                var te = Tenants.Find(parcalar[0]);
                if (te != null && L(te["active"]) == 1)
                {
                    var tdb = Tenants.Open(S(te["code"]));
                    // A middle part that is not a number leaves did at 0.
                    long did; long.TryParse(parcalar[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out did);
                    var d = tdb.Get("SELECT * FROM kiosk_devices WHERE id=?", did);
                    // Only the SHA-256 hex of the secret is stored, so the third part is hashed
                    // and then compared with the stored hash through Crypto.FixedEquals.
                    if (d != null && Crypto.FixedEquals(Crypto.Sha256Hex(Encoding.UTF8.GetBytes(parcalar[2])), S(d["token_hash"])))
                    {
                        // Each successful call records when and from which address the device was
                        // last seen; the address is cut to 60 characters.
                        tdb.Run("UPDATE kiosk_devices SET last_seen=?, ip=? WHERE id=?", Schema.Now(), (req.RemoteIp ?? "").Clip(60), did);
                        return Tuple.Create(tdb, d);
                    }
                }
            }
            // Every failure (bad format, unknown or inactive tenant, unknown device, wrong secret)
            // gives the same message, so the caller cannot tell which part was wrong.
            throw new PosError(401, "Bu cihaz kiosk olarak tanımlı değil ya da kaldırılmış.");
        }

        // Siparişlerin açılacağı departman: ayarlanan kiosk departmanı, yoksa adı "Gel" ile başlayan, yoksa ilk departman.
        // Menü departmandan, yoksa adisyon tipinden, yoksa ilk ekran menüsünden alınır.
        static QrMenu.Yer Place(TenantDb db)
        {
            // A kiosk_dep that is unset, 0 or points to a deleted department falls through to the
            // name match and then to the first department by sort order.
            long dep = L(db.Setting("kiosk_dep", "0"));
            var d = dep > 0 ? db.Get("SELECT * FROM departments WHERE id=?", dep) : null;
            if (d == null) d = db.Get("SELECT * FROM departments WHERE name LIKE 'Gel%' ORDER BY sort,id LIMIT 1")
                                ?? db.Get("SELECT * FROM departments ORDER BY sort,id LIMIT 1");
            if (d == null) throw new PosError(409, "Departman tanımlı değil.");
            // price_tag and screen_menu_id are read only if the row has those columns; otherwise
            // the tag is empty and the menu id counts as 0.
            var y = new QrMenu.Yer { Dep = L(d["id"]), Tt = L(d["ticket_type_id"]), Tag = d.ContainsKey("price_tag") ? S(d["price_tag"]) : "" };
            long mid = d.ContainsKey("screen_menu_id") ? L(d["screen_menu_id"]) : 0;
            // Example: a department with screen_menu_id 0 and ticket type 3 uses ticket type 3's
            // menu; if that is also 0, the lowest-id screen menu is used, and 0 remains when none
            // exist.
            if (mid == 0) { var tt = db.Get("SELECT screen_menu_id FROM ticket_types WHERE id=?", y.Tt); mid = tt == null ? 0 : L(tt["screen_menu_id"]); }
            if (mid == 0) { var m = db.Get("SELECT id FROM screen_menus ORDER BY id LIMIT 1"); mid = m == null ? 0 : L(m["id"]); }
            y.Menu = mid;
            return y;
        }

        // Kiosk kapalıysa ya da açık gün yoksa müşteriye gösterilecek mesaj; açıksa boş.
        static string Closed(TenantDb db)
        {
            // Checked before the work period, so a switched-off kiosk shows this message even when
            // a day is open.
            if (!On(db, "kiosk_aktif", "1")) return "Kiosk şu an kapalı. Siparişinizi kasaya verebilirsiniz.";
            // A work period with no end_at counts as an open business day.
            if (db.Get("SELECT id FROM work_periods WHERE end_at IS NULL LIMIT 1") == null) return "Şu an sipariş alınmıyor (gün başı yapılmamış).";
            return "";
        }

        public static Dictionary<string, object> Menu(Req req)
        {
            // The device key comes from the query string here, while Order reads it from the
            // request body.
            var dogrulama = Auth(req, req.Q("k"));
            var db = dogrulama.Item1; var y = Place(db);
            return J.Obj("business", db.Setting("name", ""), "device", S(dogrulama.Item2["name"]), "currency", db.Setting("currency", "₺"),
                "mode", Mode(db), "closed", Closed(db), "welcome", db.Setting("kiosk_mesaj", ""),
                "categories", QrMenu.MenuOf(db, y, false));
        }

        // ---------------- Müşteri: sipariş gönder ----------------
        public static Dictionary<string, object> Order(Req req, Dictionary<string, object> b)
        {
            // The device row's id identifies the sender; it goes into the rate keys and into the
            // stored order.
            var dogrulama = Auth(req, J.S(b, "k")); var db = dogrulama.Item1; var dev = L(dogrulama.Item2["id"]);
            var msg = Closed(db); if (msg.Length > 0) throw new PosError(409, msg);
            // The rate keys include the tenant code and device id, so each kiosk has its own
            // limits.
            string rate = "k|" + db.Code + "|" + dev;
            // At most one order every 4 seconds, then at most 120 per hour, per device.
            Check(rate, 1, 4, "Sipariş az önce gönderildi. Lütfen bekleyin.");
            Check(rate + "|h", 120, 3600, "Bu kiosktan çok fazla sipariş gönderildi. Kasaya başvurun.");

            var y = Place(db);
            // Rebuilt on every order from the current menu, so prices and portions come from the
            // server, never from the client. An item listed in several categories is kept once
            // (the first copy), which keeps ToDictionary from failing on duplicate ids.
            var catalog = QrMenu.MenuOf(db, y, false)
                .SelectMany(c => J.LL(c["items"]).Cast<Dictionary<string, object>>())
                .GroupBy(i => L(i["id"]))
                .ToDictionary(g => g.Key, g => g.First());

            var lines = new List<object>(); double total = 0;
            // Up to 41 lines are read so that a basket of more than 40 reaches the limit check
            // below without the whole list being processed.
            foreach (var l in J.LL(J.Get(b, "items")).Select(J.DD).Take(41))
            {
                long mid = (long)J.Num(l, "id");
                Dictionary<string, object> it;
                if (!catalog.TryGetValue(mid, out it)) throw new PosError(400, "Menüde olmayan ürün. Menü güncellenmiş olabilir; sepeti yenileyin.");
                var ports = J.LL(it["portions"]).Cast<Dictionary<string, object>>().ToList();
                string pn = J.S(l, "portion");
                // An unknown or empty portion name falls back to the item's first portion.
                var port = ports.FirstOrDefault(z => S(z["name"]) == pn) ?? ports[0];
                // Quantity is floored (2.7 becomes 2). The range test is written as negated
                // comparisons so that NaN also fails it.
                double q = Math.Floor(J.Num(l, "qty"));
                if (!(q >= 1) || !(q <= 20)) throw new PosError(400, "Adet 1 ile 20 arasında olmalı.");
                double pr = D(port["price"]);
                // Example: two of a portion priced 45.5 add 91 to the total, which is rounded to 2
                // decimals when stored and returned.
                total += pr * q;
                lines.Add(J.Obj("id", mid, "name", S(it["name"]), "portion", S(port["name"]), "qty", q, "price", pr));
            }
            if (lines.Count == 0) throw new PosError(400, "Sepet boş.");
            if (lines.Count > 40) throw new PosError(400, "Bir siparişte en çok 40 kalem olabilir.");

            // Any kind other than "paket" is stored as "burada"; the customer name is trimmed and
            // cut to 30 characters.
            string kind = J.S(b, "kind") == "paket" ? "paket" : "burada";
            string name = J.S(b, "name").Trim().Clip(30);
            string day = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            long oid = 0, number = 0;
            db.Tx(() => {
                // The next day number is MAX+1 for today's local date, read inside the same
                // transaction as the insert. Example: if today already has orders 1 to 6, this one
                // gets 7, and the first order of a new day gets 1.
                number = L(db.Get("SELECT IFNULL(MAX(number),0)+1 AS n FROM kiosk_orders WHERE day=?", day)["n"]);
                oid = db.Insert("INSERT INTO kiosk_orders(device_id,day,number,items,name,kind,status,total,created_at) VALUES(?,?,?,?,?,?,?,?,?)",
                    dev, day, number, J.Str(lines), name, kind, "bekliyor", Math.Round(total, 2), Schema.Now());
                return 0;
            });
            // Both windows are charged only after the row is committed.
            Hit(rate); Hit(rate + "|h");

            // Mod "hemen": sipariş gönderilince doğrudan adisyona dönüşür; olmazsa kasa onayına kalır.
            bool sent = false;
            // Apply runs in its own transaction after the insert has committed, so if it fails the
            // order row stays 'bekliyor' for the cashier instead of being lost.
            if (Mode(db) == "hemen")
            {
                var t = new Session { T = db, UserId = 0, UserName = "Kiosk: " + S(dogrulama.Item2["name"]), Token = "" };
                // The error is only logged; the customer still gets a success reply, with status
                // 'bekliyor'.
                try { Apply(t, oid); sent = true; } catch (Exception ex) { Log.Write("[kiosk] siparis mutfaga gonderilemedi (#" + oid + "): " + ex.Message + " - kasa onayina birakildi"); }
            }
            Hub.Publish(db.Code, "kioskOrder", J.Obj("id", oid, "number", number, "count", lines.Count, "sent", sent, "device", S(dogrulama.Item2["name"])));
            return J.Obj("id", oid, "number", number, "total", Math.Round(total, 2), "status", sent ? "onaylandi" : "bekliyor", "mode", Mode(db));
        }

        // ---------------- Kasa: onayla / reddet ----------------
        static Dictionary<string, object> Apply(Session s, long id)
        {
            var db = s.T;
            // The status check, the ticket and the status change share one transaction, so two
            // cashiers approving (or one rejecting) the same order cannot both pass the check.
            return db.Tx(() =>
            {
                // The order is re-read and its status checked inside the transaction, so a second
                // approval or a rejection of the same order sees the new status and gets 409.
                var o = db.Get("SELECT * FROM kiosk_orders WHERE id=?", id);
                if (o == null) throw new PosError(404, "Kiosk siparişi bulunamadı.");
                if (S(o["status"]) != "bekliyor") throw new PosError(409, "Bu sipariş zaten işlenmiş.");
                var y = Place(db);
                var ops = new List<object>();
                int tmp = 0;
                // Each stored line becomes an add operation with a temporary key ki1, ki2, … and
                // no tags. The menu item id, quantity and portion are taken as stored at order
                // time.
                foreach (var l in J.LL(J.Parse(S(o["items"]))).Select(J.DD))
                    ops.Add(J.Obj("op", "add", "tmp", "ki" + (++tmp), "menuItemId", (long)J.Num(l, "id"), "qty", J.Num(l, "qty"), "portion", J.S(l, "portion"), "tags", new List<object>()));
                // Example: order 7, takeaway, name "Ali" gives the note "Kiosk 7 · PAKET · Ali";
                // with no name the last part is left out.
                string note = "Kiosk " + L(o["number"]) + (S(o["kind"]) == "paket" ? " · PAKET" : " · Burada") + (S(o["name"]).Length > 0 ? " · " + S(o["name"]) : "");
                ops.Add(J.Obj("op", "ticketNote", "note", note));
                ops.Add(J.Obj("op", "ticketTag", "tagName", "Kiosk", "tag", L(o["number"]).ToString(CultureInfo.InvariantCulture)));
                // The ticket is opened as a draft in the chosen department and ticket type with
                // all operations, then closed by its draftId; the closed result's id becomes the
                // ticket id.
                var open = Terminal.Open(s, J.Obj("departmentId", y.Dep, "ticketTypeId", y.Tt, "ops", ops));
                var closed = Terminal.Close(s, J.Obj("draftId", J.S(open, "draftId")));
                long tid = (long)J.Num(closed, "id");
                // The order is marked done only after the ticket exists, inside the same
                // transaction, and done_by holds the session's user name.
                db.Run("UPDATE kiosk_orders SET status='onaylandi', done_at=?, done_by=?, ticket_id=? WHERE id=?", Schema.Now(), s.UserName, tid, id);
                Hub.Publish(db.Code, "kioskUpdate", J.Obj("id", id, "status", "onaylandi", "ticketId", tid));
                Hub.Publish(db.Code, "tickets", J.Obj("by", s.UserName, "ticket", tid));
                return J.Obj("ok", true, "ticketId", tid);
            });
        }

        public static Dictionary<string, object> Approve(Session s, Dictionary<string, object> b)
        {
            return Apply(s, (long)J.Num(b, "id"));
        }

        public static Dictionary<string, object> Reject(Session s, Dictionary<string, object> b)
        {
            // The status is checked and changed in one transaction, as in Apply, so an order
            // cannot be both rejected and approved.
            long id = (long)J.Num(b, "id");
            s.T.Tx(() =>
            {
                var o = s.T.Get("SELECT id,status FROM kiosk_orders WHERE id=?", id);
                if (o == null) throw new PosError(404, "Kiosk siparişi bulunamadı.");
                if (S(o["status"]) != "bekliyor") throw new PosError(409, "Bu sipariş zaten işlenmiş.");
                // The rejection reason is cut to 120 characters.
                return s.T.Run("UPDATE kiosk_orders SET status='iptal', done_at=?, done_by=?, reason=? WHERE id=?",
                    Schema.Now(), s.UserName, J.S(b, "reason").Clip(120), id);
            });
            // Published after the transaction returns, so listeners only hear about a committed
            // rejection.
            Hub.Publish(s.T.Code, "kioskUpdate", J.Obj("id", id, "status", "iptal"));
            return J.Obj("ok", true);
        }

        // Bekleyen + son 40 (bekleyen olmayan gün). dname: gözetimde hangi kiosktan geldiği.
        public static Dictionary<string, object> Pending(Session s)
        {
            var t = s.T;
            string day = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Newest first, up to 150 rows that are either waiting (from any day) or from today;
            // the device name comes from a LEFT JOIN, so orders from a removed device still appear
            // with an empty device name.
            var all = t.All("SELECT o.*, d.name AS dname FROM kiosk_orders o LEFT JOIN kiosk_devices d ON d.id=o.device_id WHERE o.status='bekliyor' OR o.day=? ORDER BY o.id DESC LIMIT 150", day);
            // An empty items column is read as an empty list.
            Func<Dictionary<string, object>, object> enc = q => J.Obj("id", L(q["id"]), "number", L(q["number"]), "device", S(q["dname"]),
                "items", J.Parse(S(q["items"]).Length > 0 ? S(q["items"]) : "[]"), "name", S(q["name"]), "kind", S(q["kind"]),
                "status", S(q["status"]), "total", D(q["total"]), "created", S(q["created_at"]), "by", S(q["done_by"]), "ticketId", L(q["ticket_id"]));
            // All waiting orders are returned in full; from the rest, only the 40 newest of
            // today's settled orders.
            return J.Obj(
                "pending", all.Where(q => S(q["status"]) == "bekliyor").Select(enc).ToList<object>(),
                "recent", all.Where(q => S(q["status"]) != "bekliyor").Take(40).Select(enc).ToList<object>(),
                "settings", Settings(t),
                "now", Schema.Now(),
                "devices", L(t.Get("SELECT COUNT(*) AS n FROM kiosk_devices")["n"]));
        }

        // ---------------- Kiosk cihazları (ayarlar) ----------------
        public static Dictionary<string, object> List(Session s, int port)
        {
            // Listing, adding, removing and saving settings all need the manage permission.
            s.Need("manage", "kiosk cihazları");
            var t = s.T;
            var list = t.All("SELECT id,name,created_at,last_seen,ip FROM kiosk_devices ORDER BY id").Select(d => (object)J.Obj(
                "id", L(d["id"]), "name", S(d["name"]), "created", S(d["created_at"]), "lastSeen", S(d["last_seen"]), "ip", S(d["ip"]))).ToList();
            return J.Obj("devices", list, "settings", Settings(t),
                "departments", t.All("SELECT id,name FROM departments ORDER BY sort,id").Select(d => (object)J.Obj("id", L(d["id"]), "name", S(d["name"]))).ToList<object>(),
                "urls", Sistem.LanUrls(port).Cast<object>().ToList<object>(), "lanOk", App.LanOk, "tenant", t.Code);
        }

        public static Dictionary<string, object> Add(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "kiosk ekleme");
            var t = s.T;
            string name = J.S(b, "name").Trim().Clip(40);
            if (name.Length == 0) name = "Kiosk";
            // No more than 30 devices per tenant.
            if (L(t.Get("SELECT COUNT(*) AS n FROM kiosk_devices")["n"]) >= 30) throw new PosError(400, "En çok 30 kiosk cihazı eklenebilir.");
            // Only the hash of this secret is saved, so the full key can be shown only in this
            // reply and cannot be recovered later.
            var tok = Crypto.RandomHex(20);
            long id = t.Insert("INSERT INTO kiosk_devices(name,token_hash,created_at) VALUES(?,?,?)", name, Crypto.Sha256Hex(Encoding.UTF8.GetBytes(tok)), Schema.Now());
            Adisyon.Audit(t, s, "Kiosk eklendi", name);
            return J.Obj("ok", true, "id", id, "key", t.Code + "." + id + "." + tok);   // cihaza girilecek 3 parçalı jeton
        }

        public static Dictionary<string, object> Remove(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "kiosk kaldırma");
            long id = (long)J.Num(b, "id");
            var d = s.T.Get("SELECT name FROM kiosk_devices WHERE id=?", id);
            if (d == null) throw new PosError(404, "Kiosk bulunamadı.");
            // After deletion the device's key fails in Auth with 401, while its past orders keep
            // their device_id.
            s.T.Run("DELETE FROM kiosk_devices WHERE id=?", id);
            Adisyon.Audit(s.T, s, "Kiosk kaldırıldı", S(d["name"]));
            return J.Obj("ok", true);
        }

        static Dictionary<string, object> Settings(TenantDb db)
        {
            // dep shows the department Place actually resolves, which may differ from kiosk_dep
            // when that is unset or no longer exists.
            var y = Place(db);
            return J.Obj("aktif", On(db, "kiosk_aktif", "1"), "mod", Mode(db), "dep", y.Dep, "mesaj", db.Setting("kiosk_mesaj", ""));
        }

        public static Dictionary<string, object> SaveSettings(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "kiosk ayarları");
            var t = s.T;
            // Only the keys present in the body are changed; the others keep their stored values.
            if (b.ContainsKey("aktif")) t.SetSetting("kiosk_aktif", J.IsTrue(b, "aktif") ? "1" : "0");
            // Any mode other than "odeme" is saved as "hemen".
            if (b.ContainsKey("mod")) t.SetSetting("kiosk_mod", J.S(b, "mod") == "odeme" ? "odeme" : "hemen");
            if (b.ContainsKey("dep"))
            {
                long dep = (long)J.Num(b, "dep");
                // The department must exist before it is stored; otherwise the call fails with 400
                // and nothing is saved for dep.
                if (t.Get("SELECT id FROM departments WHERE id=?", dep) == null) throw new PosError(400, "Departman bulunamadı.");
                t.SetSetting("kiosk_dep", dep.ToString(CultureInfo.InvariantCulture));
            }
            if (b.ContainsKey("mesaj")) t.SetSetting("kiosk_mesaj", J.S(b, "mesaj").Trim().Clip(120));
            return Settings(t);
        }
    }
}
