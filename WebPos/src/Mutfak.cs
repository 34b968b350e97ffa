/*
 * Builds kitchen display boards from sent orders and records each order's kitchen state. Board
 * loads locked orders from the last WindowHours hours and groups them into cards by ticket and
 * order number. It routes each item to kitchen printers through StationsOf and drops cards that
 * are served, fully voided or ready for too long. SetState validates a state, upserts one
 * kds_items row per order with its timestamps, then publishes events per ticket through Hub. Board
 * reads kds_items back with a LEFT JOIN, so an order with no row there shows as new.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alfa;

namespace WebPos
{
    /// <summary>Mutfak ekranı (KDS) — mutfak yazıcılarını "istasyon" sayar.
    /// Sistem > Yazıcılar > Routing'de bir yazıcıya menü öğesi ya da doğrudan
    /// grup atanmışsa buraya düşer; ayrı bir atama yapılmaz.</summary>
    public static class Mutfak
    {
        /// <summary>
        /// order_id is the primary key, so each order has at most one kitchen row; SetState relies
        /// on this by upserting on order_id.
        /// </summary>
        public const string Ddl =
@"
CREATE TABLE IF NOT EXISTS kds_items(order_id INTEGER PRIMARY KEY, ticket_id INTEGER, state TEXT DEFAULT '', started_at TEXT, ready_at TEXT, served_at TEXT, by_user TEXT DEFAULT '');
CREATE INDEX IF NOT EXISTS ix_kds_ticket ON kds_items(ticket_id);";

        /// <summary>
        /// SetState rejects any value outside this array, and Board removes items whose stored
        /// state is "Servis".
        /// </summary>
        public static readonly string[] States = { "", "Hazırlanıyor", "Hazır", "Servis" };   // "" = Yeni

        /// <summary>
        /// Board keeps only orders dated at or after now minus this many hours; the filter compares
        /// text in yyyy-MM-ddTHH:mm:ss form.
        /// </summary>
        const int WindowHours = 16;       // hatalı kapatılmış biletlerde liste şişmesin diye "aktif gün" sınırı
        /// <summary>
        /// Example: a card whose latest ready_at is 10:00 stays until the clock passes 10:45, then
        /// Board skips it.
        /// </summary>
        const int ReadyKeepMinutes = 45;  // "Hazır" karttan düşme süresi

        /// <summary>
        /// These converters turn null or DBNull into 0 or "" and use the invariant culture, so
        /// missing columns never throw.
        /// </summary>
        static long L(object o) { return o == null || o is DBNull ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static double D(object o) { return o == null || o is DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Every statement in Ddl uses IF NOT EXISTS, so calling this more than once is harmless.
        /// </summary>
        public static void EnsureSchema(TenantDb t) { t.Db.Exec(Ddl); }

        // ---------------------------------------------------------------- yardımcılar
        /// <summary>Routing'de atanmış mutfak yazıcıları — istasyon defteri.</summary>
        public static List<Dictionary<string, object>> Stations(TenantDb db)
        {
            // DISTINCT is needed because a printer with several kitchen routes would otherwise
            // appear once per route.
            return db.All("SELECT DISTINCT p.id, p.name, p.departments FROM printers p JOIN print_routes r ON r.printer_id=p.id WHERE p.active=1 AND r.job='kitchen' ORDER BY p.name");
        }

        /// <summary>Bir siparişin hangi yazıcılara düştüğü: önce menü öğesi ataması,
        /// boşsa grup ataması.</summary>
        static List<long> StationsOf(List<Dictionary<string, object>> routes, Dictionary<long, Dictionary<string, object>> printers,
                                     long menuItemId, string groupCode, long depId)
        {
            // Item-level routes win over group routes; the menuItemId > 0 check stops an item with
            // id 0 from matching routes that have no item set.
            var byItem  = routes.Where(r => L(r["menu_item_id"]) == menuItemId && menuItemId > 0).ToList();
            // Group matching ignores case and treats a null groupCode as "", which never matches
            // because empty group codes are excluded.
            var matched = byItem.Count > 0 ? byItem
                        : routes.Where(r => L(r["menu_item_id"]) <= 0 && S(r["group_code"]).Length > 0
                                            && string.Equals(S(r["group_code"]), groupCode ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            // Bu siparişe hiçbir yol uymadıysa "*" grubuna atanmış rotalara düşer.
            if (matched.Count == 0 && byItem.Count == 0) matched = routes.Where(r => L(r["menu_item_id"]) <= 0 && S(r["group_code"]) == "*").ToList();
            // A list is used with a Contains check, so printer ids stay in route order without
            // duplicates.
            var set = new List<long>();
            foreach (var r in matched)
            {
                long pid = L(r["printer_id"]);
                Dictionary<string, object> pr;
                // The printers map holds only active printers, so a route to an inactive or
                // unknown printer adds nothing.
                if (pid == 0 || !printers.TryGetValue(pid, out pr)) continue;
                string depl = S(pr["departments"]);
                // Commas are added on both sides so only whole ids match: with departments "1,12"
                // and depId 2, ",1,12," does not contain ",2,", so the route is skipped. An empty
                // list allows every department.
                if (depl.Length > 0 && ("," + depl + ",").IndexOf("," + depId + ",") < 0) continue;
                if (!set.Contains(pid)) set.Add(pid);
            }
            return set;
        }

        /// <summary>
        /// Returns the "v" of the first entry whose "s" equals name; bad JSON or no match gives "".
        /// </summary>
        static string StateOf(string statesJson, string name)
        {
            try
            {
                foreach (var s in J.LL(J.Parse(string.IsNullOrEmpty(statesJson) ? "[]" : statesJson)).Select(J.DD))
                    if (J.S(s, "s") == name) return J.S(s, "v");
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Accepts either a "Tag" or "tag" key and keeps only names; if parsing fails partway, the
        /// names added so far are returned.
        /// </summary>
        static List<object> TagList(string tagsJson)
        {
            var list = new List<object>();
            try
            {
                foreach (var t in J.LL(J.Parse(string.IsNullOrEmpty(tagsJson) ? "[]" : tagsJson)).Select(J.DD))
                {
                    string name = J.S(t, "Tag"); if (name.Length == 0) name = J.S(t, "tag");
                    if (name.Length > 0) list.Add(name);
                }
            }
            catch { }
            return list;
        }

        // ---------------------------------------------------------------- panolar
        /// <summary>Bir mutfak istasyonunun (station > 0) ya da tüm mutfağın (station == 0) gösterdiği kartlar.
        /// Kart = bir adisyonun bir sipariş numarasıyla gönderilen kalemleri; kalemler yukarıdaki
        /// kurala göre istasyonlara ayrılır.</summary>
        public static Dictionary<string, object> Board(Session s, long station)
        {
            var db = s.T;
            var stations = Stations(db);
            // Keyed by id so StationsOf can look up a printer's department list for each route.
            var printers = db.All("SELECT id,name,departments FROM printers WHERE active=1").ToDictionary(p => L(p["id"]));
            var routes = db.All("SELECT printer_id,group_code,menu_item_id FROM print_routes WHERE job='kitchen'");
            // With no kitchen routes, every item goes on the whole-kitchen board (station 0) with
            // an empty station list. A board with station > 0 then shows nothing, because the
            // Contains check below fails.
            bool routed = stations.Count > 0;

            string since = DateTime.Now.AddHours(-WindowHours).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            var rows = db.All(
                @"SELECT o.id,o.ticket_id,o.menu_item_id,o.name,o.portion,o.qty,o.tags,o.states,o.note,o.user,o.date,o.order_number,o.group_code,o.calculate_price,
                    t.number,t.department_id,t.is_closed,t.note AS tnote, k.state AS kstate, k.started_at, k.ready_at
                FROM orders o JOIN tickets t ON t.id=o.ticket_id LEFT JOIN kds_items k ON k.order_id=o.id
                WHERE o.locked=1 AND o.date>=? ORDER BY o.date, o.id", since);
            // Returns the same shape as the full result, so callers need no special case for an
            // empty kitchen.
            if (rows.Count == 0) return J.Obj("stations", StationList(stations), "routed", routed, "cards", new List<object>(), "now", Schema.Now());

            // entity adından masa/oda grupları ("Masa 3" · "Oda 204")
            string ids = string.Join(",", rows.Select(r => L(r["ticket_id"])).Distinct());
            // Entity names for each ticket are joined with " · ", so a ticket with a table and a
            // room shows both on its card.
            var ents = db.All("SELECT te.ticket_id, te.name, et.name AS tname FROM ticket_entities te LEFT JOIN entity_types et ON et.id=te.type_id WHERE te.ticket_id IN (" + ids + ") AND te.name<>''")
                .GroupBy(r => L(r["ticket_id"])).ToDictionary(g => g.Key, g => string.Join(" · ", g.Select(r => S(r["name"]))));
            var deps = db.All("SELECT id,name FROM departments").ToDictionary(r => L(r["id"]), r => S(r["name"]));
            DateTime cutoff = DateTime.Now.AddMinutes(-ReadyKeepMinutes);

            var cards = new List<object>();
            // The card key is "ticketId:orderNumber", e.g. "57:3", so each send of a ticket gets
            // its own card.
            foreach (var tg in rows.GroupBy(r => L(r["ticket_id"]) + ":" + L(r["order_number"])))
            {
                // Ticket-level fields such as number, department, user and note are taken from the
                // group's first row.
                var item = tg.First();
                long depId = L(item["department_id"]);
                var items = new List<object>();
                foreach (var o in tg)
                {
                    var sts = routed ? StationsOf(routes, printers, L(o["menu_item_id"]), S(o["group_code"]), depId) : new List<long>();
                    if (routed && sts.Count == 0) continue;                                 // bu ürün mutfağa bağlanmamış
                    if (station > 0 && !sts.Contains(station)) continue;                    // başka istasyonun ürünü
                    string kds = S(o["kstate"]);
                    if (kds == "Servis") continue;                                          // servis edilen mutfaktan çıkar
                    // A voided item stays on the card with its void flag set, but it does not keep
                    // the card alive by itself.
                    bool iptalMi = StateOf(S(o["states"]), "GStatus") == "Void";
                    items.Add(J.Obj("id", L(o["id"]), "name", S(o["name"]), "portion", S(o["portion"]) == "Normal" ? "" : S(o["portion"]),
                        "qty", D(o["qty"]), "tags", TagList(S(o["tags"])), "note", S(o["note"]),
                        "state", kds, "ready", S(o["ready_at"]), "void", iptalMi,
                        "gift", L(o["calculate_price"]) == 0 && !iptalMi, "stations", sts));
                }
                // Only items that are not voided count toward the card's state and toward whether
                // the card is shown.
                var live = items.Where(i => !(bool)((Dictionary<string, object>)i)["void"]).ToList();
                if (live.Count == 0) continue;                                              // kalanı yok (hepsi iptal/servis)
                // The card state is Hazır only when every live item is ready; any other set state
                // gives Hazırlanıyor, otherwise Yeni. Example: one ready item and one new item
                // give Hazırlanıyor.
                string worst = live.All(i => S(((Dictionary<string, object>)i)["state"]) == "Hazır") ? "Hazır"
                             : live.Any(i => S(((Dictionary<string, object>)i)["state"]).Length > 0) ? "Hazırlanıyor" : "Yeni";
                if (worst == "Hazır")
                {
                    // son hazır olma zamanından bu yana ReadyKeepMinutes geçtiyse kart düşer
                    string sonHazirlanma = live.Select(i => S(((Dictionary<string, object>)i)["ready"])).Where(x => x.Length > 0).DefaultIfEmpty("").Max();
                    DateTime sonHazirlanmaZamani;
                    if (DateTime.TryParse(sonHazirlanma, CultureInfo.InvariantCulture, DateTimeStyles.None, out sonHazirlanmaZamani) && sonHazirlanmaZamani < cutoff) continue;
                }
                // The card date is the earliest order date in the group.
                cards.Add(J.Obj("key", tg.Key, "ticketId", L(item["ticket_id"]), "number", L(item["number"]),
                    "orderNo", L(item["order_number"]), "ents", ents.ContainsKey(L(item["ticket_id"])) ? ents[L(item["ticket_id"])] : "",
                    "dep", deps.ContainsKey(depId) ? deps[depId] : "", "user", S(item["user"]),
                    "date", tg.Min(r => S(r["date"])), "note", S(item["tnote"]),
                    "closed", L(item["is_closed"]) == 1, "state", worst, "items", items));
            }
            return J.Obj("stations", StationList(stations), "routed", routed, "cards", cards, "now", Schema.Now());
        }

        static List<object> StationList(List<Dictionary<string, object>> st)
        {
            return st.Select(p => (object)J.Obj("id", L(p["id"]), "name", S(p["name"]))).ToList();
        }

        // ---------------------------------------------------------------- durum işaretleme
        /// <summary>ids altındaki gönderilmiş siparişlerin mutfak durumunu toplu işaretler
        /// ve değişikliği adisyon başına yayınlar.</summary>
        public static Dictionary<string, object> SetState(Session s, Dictionary<string, object> b)
        {
            // Changes a kitchen state for several sent orders at once.
            var db = s.T;
            string state = J.S(b, "state");
            if (!States.Contains(state)) throw new PosError(400, "Geçersiz mutfak durumu.");
            // Non-positive and duplicate ids are dropped and at most 200 are kept, which limits
            // the size of the IN list built below.
            var ids = J.LL(J.Get(b, "ids")).Select(x => L(x)).Where(x => x > 0).Distinct().Take(200).ToList();
            if (ids.Count == 0) throw new PosError(400, "Sipariş seçilmedi.");
            // Only locked (sent) orders are updated; the ids inserted into the SQL are already
            // parsed as longs.
            var rows = db.All("SELECT o.id,o.ticket_id,o.name,o.qty,t.number FROM orders o JOIN tickets t ON t.id=o.ticket_id WHERE o.locked=1 AND o.id IN (" + string.Join(",", ids) + ")");
            if (rows.Count == 0) throw new PosError(404, "Sipariş bulunamadı (gönderilmemiş ya da silinmiş).");
            string now = Schema.Now();
            foreach (var o in rows)
            {
                // Earlier timestamps are read first so moving between states can keep the original
                // start time.
                var prev = db.Get("SELECT started_at,ready_at FROM kds_items WHERE order_id=?", L(o["id"]));
                string started = prev == null ? "" : S(prev["started_at"]);
                string ready = prev == null ? "" : S(prev["ready_at"]);
                // Hazırlanıyor keeps an existing start, or sets it to now, and clears ready. Hazır
                // sets ready to now and also starts an order that never started. "" clears both.
                // Servis keeps both and stamps served_at.
                if (state == "Hazırlanıyor" && started.Length == 0) started = now;
                if (state == "Hazır") { if (started.Length == 0) started = now; ready = now; }
                if (state == "") { started = ""; ready = ""; }
                if (state == "Hazırlanıyor") ready = "";
                // by_user is overwritten each time, so it holds the last user who changed the
                // state, not the first.
                db.Upsert("kds_items", new[] { "order_id" },
                    new[] { "order_id", "ticket_id", "state", "started_at", "ready_at", "served_at", "by_user" },
                    L(o["id"]), L(o["ticket_id"]), state, started, ready, state == "Servis" ? now : "", s.UserName);
            }
            // One kds event is published per ticket rather than per order, so listeners refresh
            // each ticket once.
            foreach (var g in rows.GroupBy(o => L(o["ticket_id"])).ToList())
            {
                Hub.Publish(db.Code, "kds", J.Obj("ticket", g.Key, "state", state, "by", s.UserName));
                // Only the Hazır state sends the extra kdsReady event with the ticket's entities,
                // items and waiters.
                if (state == "Hazır")
                {
                    var entities = db.All("SELECT name FROM ticket_entities WHERE ticket_id=? AND name<>''", g.Key).Select(r => S(r["name"])).ToList();
                    // Whole quantities print without decimals and others use up to two: 2 gives "2
                    // × name", 0.333 gives "0.33 × name".
                    Hub.Publish(db.Code, "kdsReady", J.Obj("ticket", g.Key, "number", L(g.First()["number"]),
                        "ents", string.Join(" · ", entities),
                        "items", g.Select(o => (object)((D(o["qty"]) == Math.Floor(D(o["qty"])) ? ((long)D(o["qty"])).ToString(CultureInfo.InvariantCulture) : D(o["qty"]).ToString("0.##", CultureInfo.InvariantCulture)) + " × " + S(o["name"]))).ToList(),
                        "waiters", db.All("SELECT DISTINCT o.user FROM orders o WHERE o.id IN (" + string.Join(",", g.Select(o => L(o["id"]))) + ")").Select(r => S(r["user"])).ToList(),
                        "by", s.UserName));
                }
            }
            // count is the number of orders found, which can be less than the number of ids sent.
            return J.Obj("ok", true, "count", rows.Count);
        }
    }
}
