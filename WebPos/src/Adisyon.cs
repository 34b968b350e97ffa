/*
 * Loads, recalculates, saves and changes restaurant tickets kept as a tickets row plus child rows
 * for orders, payments, calculations and linked entities. Load builds a Ticket from those rows and
 * runs Recalc. Store writes the whole Ticket back in one db.Tx, matching child rows by id. The
 * public operations share one path: Acik loads an open ticket, the request is applied in memory,
 * and Store persists it. Printing and audit happen after the commit, where their failures are only
 * logged. The version column that every Store raises lets Save reject a body built from an older
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alfa;

namespace WebPos {
    // Adisyon motoru: yükleme, hesaplama (Recalc), kayıt ve /api/tickets/* işleri.
    // Adisyon ilişkisel saklanır: tickets + orders / payments / calculations / ticket_entities.
    public static partial class Adisyon {
        /// <summary>
        /// Status state value that marks a ticket as cancelled.
        /// </summary>
        const string Iptal = "Cancelled";

        /// <summary>
        /// The converters here map null and DBNull to 0 or an empty string and use the invariant
        /// culture, so stored text such as 12.5 reads the same under any locale.
        /// </summary>
        static long L(object o) { return o == null || o is DBNull ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static double D(object o) { return o == null || o is DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rounds to cents with midpoints away from zero: 0.125 becomes 0.13 and -0.125 becomes
        /// -0.13.
        /// </summary>
        static double R2(double v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Number from a JSON body. Any value that J.Finite rejects gives 0, and the cast truncates
        /// toward zero, so 3.9 becomes 3.
        /// </summary>
        static long N(Dictionary<string, object> d, string k) { double n = J.Num(d, k); return J.Finite(n) ? (long)n : 0; }
        // Gövde (camelCase) ve saklanan JSON (PascalCase) anahtarlarından ilk dolu olanı.
        static object G(Dictionary<string, object> d, params string[] keys) { foreach (var k in keys) { var v = J.Get(d, k); if (v != null) return v; } return null; }

        // ---------------- denetim kaydı ----------------
        public static void Audit(TenantDb db, Session s, string action, string detail) {
            // A failed insert is logged instead of thrown, and a failed log write is swallowed
            // too, so Audit never passes an exception to the operation it records.
            try {
                db.Insert("INSERT INTO audit_log(date,user,action,detail) VALUES(?,?,?,?)", Schema.Now(), s == null ? "" : s.UserName ?? "", (action ?? "").Clip(200), (detail ?? "").Clip(2000));
            }
            catch (Exception ex) { try { Log.Write("[denetim] yazılamadı (" + action + "): " + ex.Message); } catch { } }
        }

        // ---------------- hesaplama ----------------
        // Saf ve tekrarlanabilir: satır toplamları, ara toplam, hesaplamalar (sort sırasıyla), toplam, ödenen, kalan.
        public static void Recalc(Ticket t) {
            if (t == null) return;
            // Totals are rebuilt only from orders, calculations and payments, so running this
            // again on the same ticket gives the same figures.
            double plain = R2(t.Orders.Sum(o => o.Total)), run = plain;
            int n = 0;
            // Calculations run by Sort, and the captured index keeps list order for equal Sort
            // values. Each step sees run, the total after the previous steps.
            foreach (var c in t.Calcs.Select(x => new { c = x, i = n++ }).OrderBy(x => x.c.Sort).ThenBy(x => x.i).Select(x => x.c).ToList()) {
                // taban is the base for methods 1 and 3: the plain sum when UsePlainSum is set,
                // otherwise the running total. Method 0 always uses the plain sum, and method 4
                // always uses the running total.
                double taban = c.UsePlainSum ? plain : run, v = 0, adim = Math.Abs(c.Amount);
                switch (c.Method) {
                    case 0: v = plain * c.Amount / 100; break;          // ara toplamın yüzdesi
                    case 1: v = taban * c.Amount / 100; break;            // o ana kadarki toplamın yüzdesi
                    case 2: v = c.Amount; break;                        // sabit tutar
                    // Example: a taban of 103.40 and an Amount of 90 give v = -13.40, so run lands
                    // on 90.
                    case 3: v = c.Amount - taban; break;                  // hedef toplam
                    case 4:                                             // adıma yuvarlama (indirim ya da eksi adım: aşağı)
                        // Example: run 103.40 with step 5 is 20.68 steps. Rounding up gives 105 -
                        // 103.40 = 1.60, and rounding down gives 100 - 103.40 = -3.40. The 1e-9
                        // margin keeps a total that is already a multiple, seen as 19.9999999
                        // steps, from moving a whole step. A zero step leaves v at 0.
                        if (adim > 0) v = (c.Decrease || c.Amount < 0 ? Math.Floor(run / adim + 1e-9) : Math.Ceiling(run / adim - 1e-9)) * adim - run;
                        break;
                }
                v = R2(v);
                // Decrease turns any positive result into a reduction, so a 10 percent discount on
                // 100 becomes -10.
                if (c.Decrease && v > 0) v = -v;
                // Turns a negative zero into a positive zero, so it is stored and serialised as 0.
                if (v == 0) v = 0;
                c.CalcAmount = v; run = R2(run + v);
            }
            t.PlainSum = plain; t.Sum = run;
            t.Paid = R2(t.Payments.Sum(p => p.Amount));
            // Remaining goes negative when payments exceed the total.
            t.Remaining = R2(t.Sum - t.Paid);
        }

        // ---------------- JSON alanları ----------------
        static List<object> Liste(object v) {
            // A string is parsed as JSON first. Blank or unparsable text gives an empty list
            // instead of an error, so a damaged column does not stop a ticket from loading.
            if (v is string) { var js = ((string)v).Trim(); if (js.Length == 0) return new List<object>(); try { v = J.Parse(js); } catch { return new List<object>(); } }
            return J.LL(v);
        }
        static List<StateV> StatesFrom(object v) {
            // Accepts both key spellings and drops entries whose state name is empty.
            return Liste(v).Select(J.DD).Select(x => new StateV { S = S(G(x, "s", "S")), V = S(G(x, "v", "V")), SV = S(G(x, "sv", "SV")) }).Where(x => x.S.Length > 0).ToList();
        }
        static List<TagV> TagsFrom(object v) {
            return Liste(v).Select(J.DD).Select(x => {
                double p = J.Num(G(x, "Price", "price")), q = J.Num(G(x, "Qty", "qty"));
                // A price that J.Finite rejects becomes 0, and a zero or rejected quantity becomes
                // 1. Entries with neither a tag nor a tag name are dropped.
                return new TagV { TagName = S(G(x, "TagName", "tagName")), Tag = S(G(x, "Tag", "tag")), Price = J.Finite(p) ? p : 0, Qty = J.Finite(q) && q != 0 ? q : 1 };
            }).Where(x => x.Tag.Length > 0 || x.TagName.Length > 0).ToList();
        }
        static List<object> StatesJ(List<StateV> l, bool sv) {
            // sv decides whether the third field is written. Ticket tags are written without it,
            // and ticket and order states with it.
            return l.Select(x => (object)(sv ? J.Obj("s", x.S, "v", x.V ?? "", "sv", x.SV ?? "") : J.Obj("s", x.S, "v", x.V ?? ""))).ToList();
        }
        /// <summary>
        /// Writes PascalCase keys, the stored form, while ToJson sends camelCase; TagsFrom reads
        /// both through G.
        /// </summary>
        static List<object> TagsJ(List<TagV> l) { return l.Select(x => (object)J.Obj("TagName", x.TagName ?? "", "Tag", x.Tag ?? "", "Price", x.Price, "Qty", x.Qty)).ToList(); }
        /// <summary>
        /// Empty text gives an empty object, and parsable JSON gives its parsed value, or an empty
        /// object when that is null. Text that does not parse comes back as the raw string.
        /// </summary>
        static object Custom(string c) { if (string.IsNullOrEmpty(c)) return J.Obj(); try { return J.Parse(c) ?? J.Obj(); } catch { return c; } }

        // ---------------- yükleme ----------------
        public static Ticket Load(TenantDb db, long id) {
            var r = db.Get("SELECT * FROM tickets WHERE id=?", id);
            // A missing ticket raises a 404 PosError that carries the id.
            if (r == null) throw new PosError(404, "Adisyon bulunamadı: " + id.ToString(CultureInfo.InvariantCulture));
            var t = new Ticket {
                Id = L(r["id"]), Number = L(J.Get(r, "number")), TypeId = L(J.Get(r, "ticket_type_id")), DepartmentId = L(J.Get(r, "department_id")), WpId = L(J.Get(r, "wp_id")),
                Date = S(J.Get(r, "date")), LastOrderDate = S(J.Get(r, "last_order_date")), LastPaymentDate = S(J.Get(r, "last_payment_date")), LastModifiedUser = S(J.Get(r, "last_modified_user")),
                IsClosed = L(J.Get(r, "is_closed")) == 1, IsLocked = L(J.Get(r, "is_locked")) == 1, Note = S(J.Get(r, "note")), Version = (int)L(J.Get(r, "version")),
                CreatedBy = S(J.Get(r, "created_by")), ClosedAt = S(J.Get(r, "closed_at"))
            };
            // Ticket tags share the state shape of a name and a value, so they are read with
            // StatesFrom rather than TagsFrom.
            t.Tags.AddRange(StatesFrom(S(J.Get(r, "tags"))));
            t.States.AddRange(StatesFrom(S(J.Get(r, "states"))));
            foreach (var o in db.All("SELECT * FROM orders WHERE ticket_id=? ORDER BY id", id)) {
                // calculate_price and decrease_inventory default to true when J.Get gives null for
                // the column. Every other missing column falls back to 0 or an empty string.
                var to = new TOrder {
                    Id = L(o["id"]), MenuItemId = L(J.Get(o, "menu_item_id")), Name = S(J.Get(o, "name")), Portion = S(J.Get(o, "portion")), Price = D(J.Get(o, "price")), Qty = D(J.Get(o, "qty")),
                    PriceTag = S(J.Get(o, "price_tag")), CalculatePrice = J.Get(o, "calculate_price") == null || L(o["calculate_price"]) == 1,
                    DecreaseInventory = J.Get(o, "decrease_inventory") == null || L(o["decrease_inventory"]) == 1, Locked = L(J.Get(o, "locked")) == 1,
                    OrderNumber = (int)L(J.Get(o, "order_number")), GroupCode = S(J.Get(o, "group_code")), Note = S(J.Get(o, "note")), User = S(J.Get(o, "user")), Date = S(J.Get(o, "date"))
                };
                to.Tags.AddRange(TagsFrom(S(J.Get(o, "tags"))));
                to.States.AddRange(StatesFrom(S(J.Get(o, "states"))));
                t.Orders.Add(to);
            }
            // Orders and payments keep id order, which is also the order in which Store writes
            // them back.
            foreach (var p in db.All("SELECT * FROM payments WHERE ticket_id=? ORDER BY id", id))
                t.Payments.Add(new TPay { Id = L(p["id"]), TypeId = L(J.Get(p, "payment_type_id")), Name = S(J.Get(p, "name")), Amount = D(J.Get(p, "amount")), Tendered = D(J.Get(p, "tendered")), Date = S(J.Get(p, "date")), User = S(J.Get(p, "user")) });
            // Calculations come back by sort, then id. Recalc below overwrites the stored
            // calc_amount, so the stored value is only a starting point.
            foreach (var c in db.All("SELECT * FROM calculations WHERE ticket_id=? ORDER BY sort, id", id))
                t.Calcs.Add(new TCalc { Id = L(J.Get(c, "id")), TypeId = L(J.Get(c, "calc_type_id")), Name = S(J.Get(c, "name")), Method = (int)L(J.Get(c, "method")), Amount = D(J.Get(c, "amount")),
                    Decrease = L(J.Get(c, "decrease")) == 1, UsePlainSum = L(J.Get(c, "use_plain_sum")) == 1, Sort = (int)L(J.Get(c, "sort")), CalcAmount = D(J.Get(c, "calc_amount")) });
            // The LEFT JOIN keeps entities whose type row is gone, giving them an empty type name.
            foreach (var e in db.All("SELECT te.type_id, te.entity_id, te.name, te.custom, IFNULL(et.name,'') AS tname FROM ticket_entities te LEFT JOIN entity_types et ON et.id=te.type_id WHERE te.ticket_id=? ORDER BY te.id", id))
                t.Entities.Add(new TEnt { TypeId = L(e["type_id"]), TypeName = S(e["tname"]), EntityId = L(e["entity_id"]), Name = S(e["name"]), Custom = S(e["custom"]) });
            // Totals are recomputed from the child rows. The total columns on the tickets row are
            // not read here and serve only the list queries.
            Recalc(t);
            return t;
        }

        public static Dictionary<string, object> ToJson(Ticket t) {
            // Each order carries its GStatus state as gstatus. Entity custom data goes through
            // Custom, so the client gets a JSON object whenever the text parses.
            return J.Obj("id", t.Id, "number", t.Number, "typeId", t.TypeId, "departmentId", t.DepartmentId, "wpId", t.WpId, "date", t.Date, "lastOrderDate", t.LastOrderDate,
                "lastPaymentDate", t.LastPaymentDate, "user", t.LastModifiedUser, "createdBy", t.CreatedBy, "note", t.Note, "closed", t.IsClosed, "closedAt", t.ClosedAt, "locked", t.IsLocked,
                "version", t.Version, "plainSum", t.PlainSum, "total", t.Sum, "paid", t.Paid, "remaining", t.Remaining,
                "orders", t.Orders.Select(o => (object)J.Obj("id", o.Id, "menuItemId", o.MenuItemId, "name", o.Name, "portion", o.Portion, "price", o.Price, "unitPrice", o.UnitPrice, "qty", o.Qty,
                    "total", o.Total, "priceTag", o.PriceTag, "calculatePrice", o.CalculatePrice, "decreaseInventory", o.DecreaseInventory, "locked", o.Locked, "orderNumber", o.OrderNumber,
                    "groupCode", o.GroupCode, "note", o.Note, "user", o.User, "date", o.Date, "gstatus", o.State("GStatus"),
                    "tags", o.Tags.Select(x => (object)J.Obj("tagName", x.TagName, "tag", x.Tag, "price", x.Price, "qty", x.Qty)).ToList(), "states", StatesJ(o.States, true))).ToList(),
                "payments", t.Payments.Select(p => (object)J.Obj("id", p.Id, "typeId", p.TypeId, "name", p.Name, "amount", p.Amount, "tendered", p.Tendered, "date", p.Date, "user", p.User)).ToList(),
                "calcs", t.Calcs.Select(c => (object)J.Obj("typeId", c.TypeId, "name", c.Name, "method", c.Method, "amount", c.Amount, "decrease", c.Decrease, "usePlainSum", c.UsePlainSum,
                    "sort", c.Sort, "calcAmount", c.CalcAmount)).ToList(),
                "entities", t.Entities.Select(e => (object)J.Obj("typeId", e.TypeId, "typeName", e.TypeName, "entityId", e.EntityId, "name", e.Name, "custom", Custom(e.Custom))).ToList(),
                "tags", StatesJ(t.Tags, false), "states", StatesJ(t.States, true));
        }

        // ---------------- listeler ----------------
        // Açık adisyonların varlıkları (adisyon id → liste).
        static Dictionary<long, List<object>> Varliklar(TenantDb db, long tip) {
            var d = new Dictionary<long, List<object>>();
            // The (?=0 OR ...) test, bound twice with tip, turns the type filter off when tip is
            // 0. Rows are grouped under their ticket id.
            foreach (var e in db.All("SELECT te.ticket_id, te.type_id, te.entity_id, te.name, IFNULL(et.name,'') AS tname FROM ticket_entities te JOIN tickets t ON t.id=te.ticket_id LEFT JOIN entity_types et ON et.id=te.type_id WHERE t.is_closed=0 AND (?=0 OR t.ticket_type_id=?) ORDER BY te.id", tip, tip)) {
                List<object> x; if (!d.TryGetValue(L(e["ticket_id"]), out x)) d[L(e["ticket_id"])] = x = new List<object>();
                x.Add(J.Obj("typeId", L(e["type_id"]), "typeName", S(e["tname"]), "entityId", L(e["entity_id"]), "name", S(e["name"])));
            }
            return d;
        }

        static object Ozet(Dictionary<string, object> r, Dictionary<long, List<object>> ents) {
            // A ticket with no linked entity gets an empty list. total, paid and remaining are the
            // values the last Store wrote to the row, not a fresh Recalc.
            List<object> en; ents.TryGetValue(L(r["id"]), out en);
            return J.Obj("id", L(r["id"]), "number", L(r["number"]), "typeId", L(r["ticket_type_id"]), "departmentId", L(r["department_id"]), "date", S(r["date"]),
                "lastOrderDate", S(r["last_order_date"]), "user", S(r["last_modified_user"]), "createdBy", S(r["created_by"]), "note", S(r["note"]),
                "total", D(r["total"]), "paid", D(r["paid"]), "remaining", D(r["remaining"]), "locked", L(r["is_locked"]) == 1,
                "entities", en ?? new List<object>(), "tags", StatesJ(StatesFrom(S(r["tags"])), false), "states", StatesJ(StatesFrom(S(r["states"])), true));
        }

        const string OzetSql = "SELECT id,number,ticket_type_id,department_id,date,last_order_date,last_modified_user,created_by,note,total,paid,remaining,is_locked,tags,states FROM tickets WHERE is_closed=0";

        // Açık adisyonlar (ticketTypeId > 0 ise yalnız o tip).
        public static List<object> OpenTickets(TenantDb db, long ticketTypeId) {
            // A positive type id adds the filter. Both queries list only open tickets, in id
            // order.
            var rows = ticketTypeId > 0 ? db.All(OzetSql + " AND ticket_type_id=? ORDER BY id", ticketTypeId) : db.All(OzetSql + " ORDER BY id");
            var ents = Varliklar(db, ticketTypeId);
            return rows.Select(r => Ozet(r, ents)).ToList();
        }

        // Varlık ekranı: ekrandaki her varlık, durumları ve açık adisyonlarıyla (state_filter verilmişse yalnız o durumdakiler).
        public static List<object> ScreenState(TenantDb db, long screenId) {
            var sc = db.Get("SELECT * FROM entity_screens WHERE id=?", screenId);
            if (sc == null) throw new PosError(404, "Ekran yok.");
            // A non-empty state_filter, once trimmed, keeps only entities that hold that value in
            // any of their states; an empty filter keeps all of them.
            string filtre = S(J.Get(sc, "state_filter")).Trim();
            var ents = db.All("SELECT e.id, e.name, e.type_id, e.custom FROM screen_entities se JOIN entities e ON e.id=se.entity_id WHERE se.screen_id=? ORDER BY se.sort, e.id", screenId);
            var items = new List<object>();
            // A screen without entities returns early and skips the state and ticket queries.
            if (ents.Count == 0) return items;
            // For each entity, a map from state name to state value. When one name has several
            // rows, the first row returned is used.
            var durum = db.All("SELECT DISTINCT es.entity_id, es.state_name, es.state FROM entity_states es JOIN screen_entities se ON se.entity_id=es.entity_id WHERE se.screen_id=?", screenId)
                .GroupBy(r => L(r["entity_id"])).ToDictionary(g => g.Key, g => g.GroupBy(r => S(r["state_name"])).ToDictionary(x => x.Key, x => (object)S(x.First()["state"])));
            // Open tickets linked to each screen entity. A ticket linked to two entities appears
            // under both.
            var acik = db.All("SELECT DISTINCT te.entity_id, t.id, t.number, t.ticket_type_id, t.date, t.last_order_date, t.total, t.remaining, t.states, t.created_by FROM ticket_entities te JOIN tickets t ON t.id=te.ticket_id JOIN screen_entities se ON se.entity_id=te.entity_id WHERE t.is_closed=0 AND se.screen_id=? ORDER BY t.id", screenId)
                .GroupBy(r => L(r["entity_id"])).ToDictionary(g => g.Key, g => g.ToList());
            foreach (var e in ents) {
                long id = L(e["id"]);
                Dictionary<string, object> st; if (!durum.TryGetValue(id, out st)) st = new Dictionary<string, object>();
                // An entity with no states never matches a non-empty filter.
                if (filtre.Length > 0 && !st.Values.Any(v => S(v) == filtre)) continue;
                // busy is true when at least one open ticket is linked. total and remaining are
                // the rounded sums of those tickets' stored figures.
                List<Dictionary<string, object>> tk; acik.TryGetValue(id, out tk); tk = tk ?? new List<Dictionary<string, object>>();
                items.Add(J.Obj("id", id, "name", S(e["name"]), "typeId", L(e["type_id"]), "custom", Custom(S(e["custom"])), "states", st, "busy", tk.Count > 0,
                    "total", R2(tk.Sum(r => D(r["total"]))), "remaining", R2(tk.Sum(r => D(r["remaining"]))),
                    "tickets", tk.Select(r => (object)J.Obj("id", L(r["id"]), "number", L(r["number"]), "typeId", L(r["ticket_type_id"]), "date", S(r["date"]), "lastOrderDate", S(r["last_order_date"]),
                        "total", D(r["total"]), "remaining", D(r["remaining"]), "createdBy", S(r["created_by"]), "states", StatesJ(StatesFrom(S(r["states"])), true))).ToList()));
            }
            return items;
        }

        // ---------------- kayıt ----------------
        // Açık çalışma periyodu (gün), yoksa 0.
        public static long OpenPeriod(TenantDb db) {
            // The newest period whose end_at is null counts as the open day.
            var wp = db.Get("SELECT id FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1");
            return wp == null ? 0 : L(wp["id"]);
        }

        // seq_ticket sayacından sıradaki adisyon numarası (Tx içinde çağrılır).
        public static long NextNumber(TenantDb db) {
            // An unreadable setting leaves n at 0, so numbering restarts at 1. A stored 41 returns
            // 42 and stores 42.
            long n; long.TryParse(db.Setting("seq_ticket", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
            n++; db.SetSetting("seq_ticket", n.ToString(CultureInfo.InvariantCulture));
            return n;
        }

        // Adisyonu tek işlemde yazar: yeni ise numara/gün/tarih alır; siparişler id'lerini korur (kds_items),
        // çıkarılan sipariş ve ödemeler silinir, hesaplamalar ve varlıklar yeniden yazılır. Sürüm +1. ek: aynı işlemde çalışır.
        public static long Store(TenantDb db, Session s, Ticket t, Action ek = null) {
            // Recalc runs first so the totals written to the tickets row match the child rows.
            Recalc(t);
            string now = Schema.Now(), user = s == null ? "" : s.UserName ?? "";
            bool yeni = t.Id == 0;
            // Undo actions that reset the Id of each newly inserted order or payment. If the
            // transaction fails they run, so the objects look new again and a later Store inserts
            // them instead of updating rows that were rolled back.
            var eklenen = new List<Action>();
            try {
                db.Tx(() => {
                    long wp = OpenPeriod(db);
                    if (yeni) {
                        // Only a new ticket needs an open day. An existing ticket still saves
                        // after the day is closed, and its new payments then get wp 0 from
                        // OpenPeriod.
                        if (wp == 0) throw new PosError(409, "Gün açık değil: önce gün başı yapın.");
                        t.Number = NextNumber(db); t.WpId = wp;
                        if (t.Date.Length == 0) t.Date = now;
                        if (t.CreatedBy.Length == 0) t.CreatedBy = user;
                        t.Id = db.Insert("INSERT INTO tickets(number,ticket_type_id,department_id,wp_id,date,created_by) VALUES(?,?,?,?,?,?)", t.Number, t.TypeId, t.DepartmentId, t.WpId, t.Date, t.CreatedBy);
                    }
                    // Id 0 marks rows not yet stored, so the last order and last payment dates
                    // move only when something new is added.
                    if (t.Orders.Any(o => o.Id == 0)) t.LastOrderDate = now;
                    if (t.Payments.Any(p => p.Id == 0)) t.LastPaymentDate = now;
                    t.LastModifiedUser = user;
                    var varOlan = db.All("SELECT id FROM orders WHERE ticket_id=?", t.Id).Select(r => L(r["id"])).ToList();
                    // Rows of this ticket that are no longer in the Ticket are deleted, which is
                    // how removed orders disappear.
                    foreach (var id in varOlan.Where(i => !t.Orders.Any(o => o.Id == i))) db.Run("DELETE FROM orders WHERE id=?", id);
                    foreach (var o in t.Orders) {
                        if (o.Date.Length == 0) o.Date = now;
                        if (o.User.Length == 0) o.User = user;
                        var degerler = new object[] { t.Id, o.MenuItemId, o.Name ?? "", o.Portion ?? "", o.Price, o.Qty, o.PriceTag ?? "", o.CalculatePrice ? 1 : 0, o.DecreaseInventory ? 1 : 0, o.Locked ? 1 : 0,
                            o.OrderNumber, o.GroupCode ?? "", J.Str(TagsJ(o.Tags)), J.Str(StatesJ(o.States, true)), o.Note ?? "", o.User, o.Date };
                        // The update also sets ticket_id, which is what moves merged orders from
                        // their source ticket to this one.
                        if (o.Id > 0) db.Run("UPDATE orders SET ticket_id=?,menu_item_id=?,name=?,portion=?,price=?,qty=?,price_tag=?,calculate_price=?,decrease_inventory=?,locked=?,order_number=?,group_code=?,tags=?,states=?,note=?,user=?,date=? WHERE id=?", degerler.Concat(new object[] { o.Id }).ToArray());
                        else { o.Id = db.Insert("INSERT INTO orders(ticket_id,menu_item_id,name,portion,price,qty,price_tag,calculate_price,decrease_inventory,locked,order_number,group_code,tags,states,note,user,date) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)", degerler); eklenen.Add(() => o.Id = 0); }
                    }
                    varOlan = db.All("SELECT id FROM payments WHERE ticket_id=?", t.Id).Select(r => L(r["id"])).ToList();
                    foreach (var id in varOlan.Where(i => !t.Payments.Any(p => p.Id == i))) db.Run("DELETE FROM payments WHERE id=?", id);
                    foreach (var p in t.Payments) {
                        if (p.Date.Length == 0) p.Date = now;
                        if (p.User.Length == 0) p.User = user;
                        // An update changes only the type, name and amounts. Date, user and wp_id
                        // keep their values from the insert.
                        if (p.Id > 0) db.Run("UPDATE payments SET ticket_id=?,payment_type_id=?,name=?,amount=?,tendered=? WHERE id=?", t.Id, p.TypeId, p.Name ?? "", p.Amount, p.Tendered, p.Id);
                        else { p.Id = db.Insert("INSERT INTO payments(ticket_id,payment_type_id,name,amount,tendered,date,user,wp_id) VALUES(?,?,?,?,?,?,?,?)", t.Id, p.TypeId, p.Name ?? "", p.Amount, p.Tendered, p.Date, p.User, wp); eklenen.Add(() => p.Id = 0); }
                    }
                    // Calculations and entities keep no ids: they are deleted and rewritten on
                    // every save, so their row ids change each time.
                    db.Run("DELETE FROM calculations WHERE ticket_id=?", t.Id);
                    foreach (var c in t.Calcs)
                        db.Run("INSERT INTO calculations(ticket_id,calc_type_id,name,method,amount,calc_amount,decrease,use_plain_sum,sort) VALUES(?,?,?,?,?,?,?,?,?)",
                            t.Id, c.TypeId, c.Name ?? "", c.Method, c.Amount, c.CalcAmount, c.Decrease ? 1 : 0, c.UsePlainSum ? 1 : 0, c.Sort);
                    db.Run("DELETE FROM ticket_entities WHERE ticket_id=?", t.Id);
                    // Empty custom data is stored as an empty JSON object.
                    foreach (var e in t.Entities)
                        db.Run("INSERT INTO ticket_entities(ticket_id,type_id,entity_id,name,custom) VALUES(?,?,?,?,?)", t.Id, e.TypeId, e.EntityId, e.Name ?? "", string.IsNullOrEmpty(e.Custom) ? "{}" : e.Custom);
                    // The row gets Version + 1, but t.Version itself is raised only after the
                    // commit, so a failed save leaves the in-memory version matching the database.
                    db.Run("UPDATE tickets SET number=?,ticket_type_id=?,department_id=?,wp_id=?,date=?,last_order_date=?,last_payment_date=?,last_modified_user=?,is_closed=?,is_locked=?,plain_sum=?,total=?,paid=?,remaining=?,note=?,tags=?,states=?,version=?,created_by=?,closed_at=? WHERE id=?",
                        t.Number, t.TypeId, t.DepartmentId, t.WpId, t.Date, t.LastOrderDate, t.LastPaymentDate, t.LastModifiedUser, t.IsClosed ? 1 : 0, t.IsLocked ? 1 : 0,
                        t.PlainSum, t.Sum, t.Paid, t.Remaining, t.Note ?? "", J.Str(StatesJ(t.Tags, false)), J.Str(StatesJ(t.States, true)), t.Version + 1, t.CreatedBy ?? "", t.ClosedAt ?? "", t.Id);
                    // ek runs after all ticket writes, inside the same db.Tx call, so if it
                    // throws, the catch below undoes the in-memory Ids just as it does for a
                    // failed write.
                    if (ek != null) ek();
                    return 0;
                });
            }
            catch { foreach (var geriAl in eklenen) geriAl(); if (yeni) t.Id = 0; throw; }
            t.Version++;
            return t.Id;
        }

        // Ödenmiş, siparişi olan adisyonu kapatır (kurallar kapatıyorsa onlara bırakır).
        static void Kapat(TenantDb db, Ticket t) {
            // An already closed ticket or one without orders is left alone. The 0.004 margin
            // treats less than half a cent as paid, so a remaining 0.003 closes.
            if (t.IsClosed || t.Orders.Count == 0 || t.Remaining > 0.004) return;
            // When both Kural checks hold, closing is left to the rules and the ticket stays open
            // here.
            if (Kural.RulesCloseTickets(db) && Kural.SambaMode(db, t)) return;
            t.IsClosed = true; t.ClosedAt = Schema.Now();
        }

        static Ticket Acik(TenantDb db, long id) {
            var t = Load(db, id);
            // Every operation that changes a ticket loads it through here, so a closed ticket
            // raises 409 instead of being changed.
            if (t.IsClosed) throw new PosError(409, "Adisyon kapalı.");
            return t;
        }

        // Tüm adisyonun kaydı (id 0 ise yeni). Gövde ToJson biçimindedir; verilmeyen listeler olduğu gibi kalır.
        // Kilitsiz (yeni) satırlar kilitlenip yeni gönderim numarasıyla mutfağa gider ("kitchen": false değilse).
        public static Dictionary<string, object> Save(Session s, Dictionary<string, object> body) {
            var db = s.T;
            long id = N(body, "id");
            Ticket t;
            if (id > 0) {
                t = Acik(db, id);
                // The check runs only when the body sends version. A mismatch means another save
                // happened after the client loaded the ticket.
                if (J.Has(body, "version") && N(body, "version") != t.Version) throw new PosError(409, "Adisyon başka bir yerde değişti; yeniden açın.");
            }
            else {
                t = new Ticket { DepartmentId = N(body, "departmentId"), TypeId = N(body, "typeId") };
                if (t.TypeId == 0) t.TypeId = N(body, "ticketTypeId");
                // Without a department, the first department by sort is taken, limited to the
                // ticket type when one is known. A still missing type is then taken from that
                // department.
                if (t.DepartmentId == 0) { var d0 = db.Get("SELECT id FROM departments" + (t.TypeId > 0 ? " WHERE ticket_type_id=?" : "") + " ORDER BY sort, id LIMIT 1", t.TypeId); if (d0 != null) t.DepartmentId = L(d0["id"]); }
                if (t.TypeId == 0) { var d1 = db.Get("SELECT ticket_type_id FROM departments WHERE id=?", t.DepartmentId); if (d1 != null) t.TypeId = L(d1["ticket_type_id"]); }
            }
            // Each part is applied only when its key is present, so a body with only note leaves
            // orders, calcs and entities untouched.
            if (J.Has(body, "note")) t.Note = J.S(body, "note").Clip(500);
            if (J.Has(body, "tags")) { t.Tags.Clear(); t.Tags.AddRange(StatesFrom(J.Get(body, "tags"))); }
            if (J.Has(body, "states")) { t.States.Clear(); t.States.AddRange(StatesFrom(J.Get(body, "states"))); }
            if (J.Has(body, "orders")) Siparisler(s, t, J.LL(J.Get(body, "orders")));
            if (J.Has(body, "calcs")) Hesaplamalar(s, t, J.LL(J.Get(body, "calcs")));
            if (J.Has(body, "entities")) {
                t.Entities.Clear();
                foreach (var x in J.LL(J.Get(body, "entities")).Select(J.DD)) {
                    // custom may arrive as text or as a JSON value. A value is serialised, and an
                    // absent key gives an empty string.
                    var e = new TEnt { TypeId = N(x, "typeId"), EntityId = N(x, "entityId"), Name = J.S(x, "name"), Custom = J.Get(x, "custom") is string ? J.S(x, "custom") : J.Has(x, "custom") ? J.Str(J.Get(x, "custom")) : "" };
                    var er = e.EntityId > 0 ? db.Get("SELECT type_id, name, custom FROM entities WHERE id=?", e.EntityId) : null;
                    // A type, name or custom data missing from the body is filled in from the
                    // entities row.
                    if (er != null) { if (e.TypeId == 0) e.TypeId = L(er["type_id"]); if (e.Name.Length == 0) e.Name = S(er["name"]); if (e.Custom.Length == 0) e.Custom = S(er["custom"]); }
                    // An entry with neither a type nor a name is dropped.
                    if (e.TypeId == 0 && e.Name.Length == 0) continue;
                    var et = db.Get("SELECT name FROM entity_types WHERE id=?", e.TypeId);
                    e.TypeName = et == null ? "" : S(et["name"]);
                    t.Entities.Add(e);
                }
            }
            // With kitchen set to false, nothing is sent. Otherwise every unlocked order counts as
            // new for the kitchen.
            var yeniler = J.IsFalse(J.Get(body, "kitchen")) ? new List<TOrder>() : t.Orders.Where(o => !o.Locked).ToList();
            if (yeniler.Count > 0) {
                // All new orders share one send number, one above the highest on the ticket: with
                // existing numbers 1 and 2, the new lines get 3.
                int g = t.Orders.Select(o => o.OrderNumber).DefaultIfEmpty(0).Max() + 1;
                foreach (var o in yeniler) { o.Locked = true; o.OrderNumber = g; }
            }
            Store(db, s, t);
            // Printing happens after the save and skips Void lines. A printing failure is logged,
            // and the saved ticket is still returned.
            if (yeniler.Count > 0) try { Yazici.Kitchen(db, t, yeniler.Where(o => o.State("GStatus") != "Void").ToList(), s.UserName); } catch (Exception ex) { Log.Write("[adisyon] mutfak fişi: " + ex.Message); }
            return ToJson(t);
        }

        // Gövdedeki sipariş listesini uygular: id'li satırlar güncellenir (mutfağa gitmiş satırda yalnız durum/ikram/iade/not),
        // yeni satırlar eklenir; ikram/iade yetki ister ve fiyatı sıfırlar; gönderilmiş satır silinemez (iade edilir).
        static void Siparisler(Session s, Ticket t, List<object> liste) {
            // Existing orders, keyed by id. The body list replaces the ticket's order list, in the
            // body's order.
            var eski = t.Orders.Where(o => o.Id > 0).ToDictionary(o => o.Id);
            var yeni = new List<TOrder>();
            foreach (var x in liste.Select(J.DD)) {
                TOrder o; long oid = N(x, "id");
                // An id that is missing, not positive or not on this ticket starts a fresh order
                // with Id 0, which Store inserts.
                if (oid <= 0 || !eski.TryGetValue(oid, out o)) o = new TOrder();
                string onceki = o.State("GStatus");
                // A locked order, already sent to the kitchen, keeps its item, name, price,
                // quantity, tags and inventory flag. Only the note, states and calculatePrice
                // below can still change.
                if (!o.Locked) {
                    if (J.Has(x, "menuItemId")) o.MenuItemId = N(x, "menuItemId");
                    if (J.Has(x, "name")) o.Name = J.S(x, "name").Clip(200);
                    if (J.Has(x, "portion")) o.Portion = J.S(x, "portion");
                    if (J.Has(x, "priceTag")) o.PriceTag = J.S(x, "priceTag");
                    if (J.Has(x, "groupCode")) o.GroupCode = J.S(x, "groupCode");
                    double p = J.Num(x, "price"), q = J.Num(x, "qty");
                    if (J.Finite(p)) o.Price = p;
                    // A price may be any finite value, but a quantity must be positive; otherwise
                    // the old quantity stays.
                    if (J.Finite(q) && q > 0) o.Qty = q;
                    if (J.Has(x, "tags")) { o.Tags.Clear(); o.Tags.AddRange(TagsFrom(J.Get(x, "tags"))); }
                    if (J.Has(x, "decreaseInventory")) o.DecreaseInventory = !J.IsFalse(J.Get(x, "decreaseInventory"));
                }
                if (J.Has(x, "note")) o.Note = J.S(x, "note").Clip(300);
                if (J.Has(x, "states")) { o.States.Clear(); o.States.AddRange(StatesFrom(J.Get(x, "states"))); }
                if (J.Has(x, "calculatePrice")) o.CalculatePrice = !J.IsFalse(J.Get(x, "calculatePrice"));
                string gs = o.State("GStatus");
                // s.Need is called only when GStatus changes: on entering Gift, or on entering or
                // leaving Void. Leaving Gift or Void turns price calculation back on.
                if (gs != onceki) {
                    if (gs == "Gift") s.Need("gift", "ikram");
                    if (gs == "Void" || onceki == "Void") s.Need("void", "iade/iptal");
                    if (onceki == "Gift" || onceki == "Void") o.CalculatePrice = true;
                }
                // A gift or void line is never priced, whatever the body sent for calculatePrice.
                if (gs == "Gift" || gs == "Void") o.CalculatePrice = false;
                // Lines with neither a name nor a menu item are dropped. If such a line was
                // locked, the check below rejects the whole list.
                if (o.Name.Length == 0 && o.MenuItemId == 0) continue;
                yeni.Add(o);
            }
            // A locked order missing from the new list would be deleted by Store, so it raises 409
            // before the list is replaced.
            if (t.Orders.Any(o => o.Locked && !yeni.Contains(o))) throw new PosError(409, "Mutfağa gönderilmiş satır silinemez; iade/iptal edin.");
            t.Orders.Clear(); t.Orders.AddRange(yeni);
        }

        // Hesaplamalar calc_types'tan kurulur; tipin yetkisi (perm) yeni ya da değişen hesaplamada istenir.
        static void Hesaplamalar(Session s, Ticket t, List<object> liste) {
            var yeni = new List<TCalc>();
            foreach (var x in liste.Select(J.DD)) {
                long tid = N(x, "typeId");
                // Each entry must name an existing calc type; otherwise it raises 400.
                var ct = s.T.Get("SELECT * FROM calc_types WHERE id=?", tid);
                if (ct == null) throw new PosError(400, "Hesaplama tipi bulunamadı: " + tid.ToString(CultureInfo.InvariantCulture));
                double a = J.Num(x, "amount");
                // Name, method, decrease, plain-sum flag and sort always come from calc_types.
                // Only the amount can come from the body, falling back to the type's amount when
                // J.Finite rejects it.
                var c = new TCalc { TypeId = tid, Name = S(ct["name"]), Method = (int)L(ct["method"]), Amount = J.Finite(a) ? a : D(ct["amount"]), Decrease = L(ct["decrease"]) == 1,
                    UsePlainSum = L(J.Get(ct, "use_plain_sum")) == 1, Sort = (int)L(ct["sort"]) };
                var once = t.Calcs.FirstOrDefault(y => y.TypeId == tid);
                string perm = S(J.Get(ct, "perm"));
                // The type's permission is asked when the calculation is new on the ticket or its
                // amount differs from the current one. An unchanged calculation needs none.
                if (perm.Length > 0 && (once == null || once.Amount != c.Amount)) s.Need(perm, c.Name);
                // A second entry of the same type is dropped, though its permission check above
                // still runs.
                if (yeni.Any(y => y.TypeId == tid)) continue;
                yeni.Add(c);
            }
            t.Calcs.Clear(); t.Calcs.AddRange(yeni);
        }

        // Ödeme: {id, paymentTypeId, amount, tendered}. Tutar yoksa/fazlaysa kalan kadar; ödenince adisyon kapanır
        // (kalanı olmayan, ör. tümü ikram adisyon ödemesiz kapanır).
        // Kalan varsa ödeme satırı ekler (tutar kalanla sınırlı, veresiye tipi müşteri ister) ve PaymentProcessed kuralını
        // çalıştırır; kalan yoksa false. Adisyon ve terminal ödemesi bunu kullanır.
        internal static bool OdemeEkle(Session s, Ticket t, Dictionary<string, object> body, RuleCtx c, out double amt, out double ten) {
            amt = 0; ten = 0;
            // With nothing remaining, up to half a cent, this returns false and leaves the ticket
            // unchanged and the out values at zero.
            if (t.Remaining <= 0.004) return false;
            var db = s.T;
            // typeId is accepted as a fallback key for the payment type.
            long ptId = N(body, "paymentTypeId"); if (ptId == 0) ptId = N(body, "typeId");
            var pt = db.Get("SELECT * FROM payment_types WHERE id=?", ptId);
            if (pt == null) throw new PosError(400, "Ödeme tipi seçilmedi.");
            // A payment type with account_entity set needs a customer-type entity with a positive
            // id on the ticket.
            if (L(J.Get(pt, "account_entity")) == 1 && !t.Entities.Any(e => e.EntityId > 0 && e.TypeId == App.CustomerType(db)))
                throw new PosError(400, "\"" + S(pt["name"]) + "\" için adisyona müşteri seçin.");
            amt = J.Num(body, "amount"); ten = J.Num(body, "tendered");
            // A missing, non-positive or too large amount pays the whole remainder: 57.30
            // remaining with an amount of 100 pays 57.30.
            if (!J.Finite(amt) || amt <= 0 || amt > t.Remaining) amt = t.Remaining;
            amt = R2(amt);
            // A tendered amount below the payment is raised to it. With 100 tendered for 57.30,
            // Pay reports change of 42.70.
            if (!J.Finite(ten) || ten < amt) ten = amt;
            t.Payments.Add(new TPay { TypeId = ptId, Name = S(pt["name"]), Amount = amt, Tendered = R2(ten), Date = Schema.Now(), User = s.UserName ?? "" });
            // Recalc runs before the rules so they see the new paid and remaining figures, and
            // again after they run so the totals match the ticket as the rules leave it.
            Recalc(t);
            Kural.Fire(c, "PaymentProcessed", J.Obj("PaymentTypeName", S(pt["name"]), "Amount", (decimal)amt));
            Recalc(t);
            return true;
        }

        public static Dictionary<string, object> Pay(Session s, long id, Dictionary<string, object> body) {
            // The pay permission is checked before the ticket is even loaded.
            s.Need("pay", "ödeme");
            var db = s.T;
            var t = Acik(db, id);
            double amt, ten;
            // A ticket with orders but nothing remaining, such as one that is all gifts, gets no
            // payment row but still goes on to Kapat. Only a ticket with neither orders nor a
            // remainder raises 409.
            if (!OdemeEkle(s, t, body, new RuleCtx { Db = db, S = s, T = t }, out amt, out ten) && t.Orders.Count == 0) throw new PosError(409, "Ödenecek tutar yok.");
            Kapat(db, t);
            Store(db, s, t);
            bool fis = false;
            // The receipt prints only once the ticket has closed and print_receipt is 1. A print
            // failure is logged, and printed stays false.
            if (t.IsClosed && db.Setting("print_receipt", "") == "1") try { fis = Yazici.Bill(db, t, s.UserName, true); } catch (Exception ex) { Log.Write("[adisyon] ödeme fişi: " + ex.Message); }
            var r = ToJson(t);
            // When no payment was added, amount and tendered are both 0, so change is 0.
            r["change"] = R2(Math.Max(0, ten - amt)); r["printed"] = fis;
            return r;
        }

        // Hesap istendi durumu (Hesap=İstendi); açılırken hesap fişi basılır.
        public static Dictionary<string, object> BillRequest(Session s, long id, bool on) {
            var db = s.T;
            var t = Acik(db, id);
            string onceki = t.State("Hesap"), yeni = on ? "İstendi" : "";
            // On true, the Hesap state becomes İstendi; on false, it is set to an empty value.
            t.SetState("Hesap", yeni);
            // TicketStateUpdated fires only on a real change, but the bill prints on every request
            // with on set to true, even a repeated one.
            if (onceki != yeni) Kural.Fire(new RuleCtx { Db = db, S = s, T = t }, "TicketStateUpdated", J.Obj("StateName", "Hesap", "State", yeni, "PreviousState", onceki));
            Store(db, s, t);
            bool basildi = false;
            if (on) try { basildi = Yazici.Bill(db, t, s.UserName, false); } catch (Exception ex) { Log.Write("[adisyon] hesap fişi: " + ex.Message); }
            var r = ToJson(t); r["printed"] = basildi;
            return r;
        }

        // Birleştirme: ilk adisyon hedeftir; diğerlerinin siparişleri (id'leriyle) ve ödemeleri ona taşınır,
        // hedefte olmayan hesaplama/varlık tipi, etiket ve durumlar eklenir, notlar birleşir, kaynaklar silinir.
        public static Dictionary<string, object> Merge(Session s, List<long> ids) {
            s.Need("merge", "adisyon birleştirme");
            var db = s.T;
            // Non-positive and duplicate ids are dropped while order is kept, so the first
            // remaining id is the target. Every ticket must be open, or Acik raises 409.
            ids = (ids ?? new List<long>()).Where(x => x > 0).Distinct().ToList();
            if (ids.Count < 2) throw new PosError(400, "Birleştirmek için en az iki adisyon seçin.");
            var hepsi = ids.Select(i => Acik(db, i)).ToList();
            var t = hepsi[0];
            foreach (var k in hepsi.Skip(1)) {
                // Moved orders and payments keep their ids, so Store updates their rows with the
                // target's ticket_id instead of inserting copies.
                t.Orders.AddRange(k.Orders); t.Payments.AddRange(k.Payments);
                // Calculations and entities are added only for types the target lacks, and tags
                // and states only for names it lacks, so the target's own entries win.
                t.Calcs.AddRange(k.Calcs.Where(c => !t.Calcs.Any(y => y.TypeId == c.TypeId)));
                t.Entities.AddRange(k.Entities.Where(e => !t.Entities.Any(y => y.TypeId == e.TypeId)));
                t.Tags.AddRange(k.Tags.Where(x => !t.Tags.Any(y => y.S == x.S)));
                t.States.AddRange(k.States.Where(x => !t.States.Any(y => y.S == x.S)));
                if (k.Note.Length > 0) t.Note = t.Note.Length > 0 ? t.Note + " / " + k.Note : k.Note;
            }
            // Runs inside Store's transaction after the target's rows are written, when the
            // sources no longer own orders or payments. Kitchen items are moved to the target,
            // leftover calculations and entities are deleted, and then the source tickets are
            // deleted.
            Store(db, s, t, () => {
                foreach (var k in hepsi.Skip(1)) {
                    db.Run("UPDATE kds_items SET ticket_id=? WHERE ticket_id=?", t.Id, k.Id);
                    db.Run("DELETE FROM calculations WHERE ticket_id=?", k.Id);
                    db.Run("DELETE FROM ticket_entities WHERE ticket_id=?", k.Id);
                    db.Run("DELETE FROM tickets WHERE id=?", k.Id);
                }
            });
            // The audit entry is written after the commit and lists the target number followed by
            // the merged source numbers.
            Audit(db, s, "Adisyon birleştirme", "#" + t.Number + " ← " + string.Join(", ", hepsi.Skip(1).Select(k => "#" + k.Number)));
            return ToJson(t);
        }

        // İptal: durum Cancelled (gerekçe "sv"), ödemeler silinir (ÖKC'ye ödenmiş tutar kalmaz), adisyon kapanır.
        public static Dictionary<string, object> CancelTicket(Session s, long id, string reason) {
            s.Need("cancel_ticket", "adisyon iptali");
            var db = s.T;
            var t = Acik(db, id);
            // Any earlier Status state is replaced, so the ticket carries only one.
            t.States.RemoveAll(x => x.S == "Status");
            t.States.Add(new StateV { S = "Status", V = Iptal, SV = (reason ?? "").Clip(300) });
            // Clearing the payments makes Store delete their rows. The orders stay on the
            // cancelled ticket.
            t.Payments.Clear();
            t.IsClosed = true; t.ClosedAt = Schema.Now();
            Store(db, s, t);
            // Sum is the recalculated total, formatted with two decimals and a dot, as in #42
            // 125.50, followed by the reason when one was given.
            Audit(db, s, "Adisyon iptal", "#" + t.Number + " " + t.Sum.ToString("0.00", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(reason) ? "" : " · " + reason));
            return ToJson(t);
        }
    }
}
