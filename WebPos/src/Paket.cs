/*
 * Handles delivery orders. A courier is an entity of the first entity type whose name starts with
 * a courier word, and a courier is tied to a ticket by a ticket_entities entry of that type. Board
 * lists open delivery tickets and active couriers. Assign and Unassign both go through Degistir,
 * which strips any courier entity from each ticket and then stores it. Deliver pays off and closes
 * tickets, and Couriers totals each courier's closed and open tickets and payments over a date
 * range or a work period.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    // Paket servis: paketçi (kurye) varlık tipi, paket panosu, kurye atama/kaldırma, teslim (tahsil + kapat)
    // ve paketçi hesabı. Kurye, adisyona paketçi tipinde bir varlık (ticket_entities) olarak bağlanır.
    public static class Paket
    {
        /// <summary>
        /// Null and DBNull become 0 or empty text, so SQL NULL sums and missing columns read as
        /// zero.
        /// </summary>
        static long L(object o) { return o == null || o is DBNull ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static double D(object o) { return o == null || o is DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Halves round away from zero: 0.125 gives 0.13 and -0.125 gives -0.13.
        /// </summary>
        static double R2(double v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Returns null when no type matches; if several match, the lowest sort and then the lowest
        /// id wins. Board, Assign, Unassign and Couriers check for this null.
        /// </summary>
        public static Dictionary<string, object> CourierType(TenantDb db)
        {
            return db.Get("SELECT * FROM entity_types WHERE name LIKE 'Paketçi%' OR name LIKE 'Paketci%' OR name LIKE 'Kurye%' OR name LIKE 'Courier%'"
                + " OR entity_name LIKE 'Paketçi%' OR entity_name LIKE 'Paketci%' OR entity_name LIKE 'Kurye%' OR entity_name LIKE 'Courier%' ORDER BY sort,id LIMIT 1");
        }

        /// <summary>
        /// Empty custom JSON reads as {} and unparsable JSON as an empty dictionary, so Field never
        /// gets null.
        /// </summary>
        static Dictionary<string, object> Cust(string json) { try { return J.DD(J.Parse(string.IsNullOrEmpty(json) ? "{}" : json)); } catch { return new Dictionary<string, object>(); } }
        /// <summary>
        /// Returns the value of the first key that matches case-insensitively, or "". So "tel"
        /// finds "Telefon", and "^not" finds "Notlar" but not "Adres notu".
        /// </summary>
        static string Field(Dictionary<string, object> c, string re) { foreach (var kv in c) if (Regex.IsMatch(kv.Key, re, RegexOptions.IgnoreCase)) return S(kv.Value); return ""; }
        static List<long> Idler(Dictionary<string, object> b)
        {
            // Accepts both a ticketIds list and a single ticketId. Non-finite entries are skipped,
            // then ids of 0 or less and duplicates are dropped, so ticketIds [4,4] plus ticketId 9
            // gives [4,9].
            var l = J.LL(J.Get(b, "ticketIds")).Select(x => J.Num(x)).Where(J.Finite).Select(x => (long)x).ToList();
            double tek = J.Num(b, "ticketId"); if (J.Finite(tek)) l.Add((long)tek);
            return l.Where(x => x > 0).Distinct().ToList();
        }

        // Pano: paket tipindeki açık adisyonlar (müşteri, adres, ödeme etiketi, kurye) ve kuryeler.
        // ticketTypeId 0 ise varlık tiplerinde paketçi tipi olan tüm adisyon tipleri.
        public static Dictionary<string, object> Board(Session s, long ticketTypeId)
        {
            var db = s.T;
            var ct = CourierType(db); long cid = ct == null ? 0 : L(ct["id"]), cust = App.CustomerType(db);
            var tipler = ticketTypeId > 0 ? new List<long> { ticketTypeId }
                : db.All("SELECT id, entity_types FROM ticket_types").Where(r => cid > 0 && ("," + S(r["entity_types"]).Replace(" ", "") + ",").Contains("," + cid + ",")).Select(r => L(r["id"])).ToList();
            var paketler = new List<object>();
            if (tipler.Count > 0)
                foreach (var r in db.All("SELECT id FROM tickets WHERE is_closed=0 AND ticket_type_id IN (" + string.Join(",", tipler) + ") ORDER BY id"))
                {
                    // Each open ticket is loaded in full, one load per ticket, to reach its
                    // entities, tags and orders.
                    var t = Adisyon.Load(db, L(r["id"]));
                    var musteriVarligi = t.Entities.FirstOrDefault(e => e.TypeId == cust && cust > 0);
                    // Only a courier entity with a positive id counts, and its presence alone
                    // decides the waiting or onRoad state.
                    var kuryeVarligi = t.Entities.FirstOrDefault(e => e.TypeId == cid && cid > 0 && e.EntityId > 0);
                    var c = musteriVarligi == null ? new Dictionary<string, object>() : Cust(musteriVarligi.Custom);
                    // The ticket's Adres tag takes precedence over the address in the customer's
                    // custom fields. The Ödeme tag is the same one Deliver reads to choose a
                    // payment type.
                    var adr = t.Tags.FirstOrDefault(g => g.S == "Adres"); var pay = t.Tags.FirstOrDefault(g => g.S == "Ödeme");
                    paketler.Add(J.Obj("id", t.Id, "number", t.Number, "date", t.Date, "typeId", t.TypeId, "total", R2(t.Sum), "remaining", R2(t.Remaining), "note", t.Note,
                        "customer", musteriVarligi == null ? null : J.Obj("id", musteriVarligi.EntityId, "name", musteriVarligi.Name, "phone", Field(c, "tel"), "address", adr != null ? adr.V : Field(c, "adres|address"), "note", Field(c, "^not")),
                        "payment", pay == null ? "" : pay.V, "courier", kuryeVarligi == null ? null : J.Obj("id", kuryeVarligi.EntityId, "name", kuryeVarligi.Name),
                        "state", kuryeVarligi == null ? "waiting" : "onRoad",
                        "items", t.Orders.Where(z => z.State("GStatus") != "Void").Select(z => (object)J.Obj("name", z.Name, "qty", z.Qty, "portion", z.Portion == "Normal" ? "" : z.Portion)).ToList()));
                }
            var kuryeler = cid == 0 ? new List<object>() : db.All("SELECT e.id, e.name, e.custom, (SELECT COUNT(*) FROM ticket_entities te JOIN tickets t ON t.id=te.ticket_id WHERE te.entity_id=e.id AND te.type_id=? AND t.is_closed=0) AS n FROM entities e WHERE e.type_id=? AND e.active=1 ORDER BY e.name", cid, cid)
                .Select(e => (object)J.Obj("id", L(e["id"]), "name", S(e["name"]), "phone", Field(Cust(S(e["custom"])), "tel"), "open", L(e["n"]))).ToList();
            return J.Obj("packages", paketler, "couriers", kuryeler, "courierType", ct == null ? null : J.Obj("id", cid, "name", S(ct["name"])));
        }

        // {ticketIds | ticketId, courierId | entityId}: adisyonların kuryesi (varsa eskisinin yerine) atanır.
        public static Dictionary<string, object> Assign(Session s, Dictionary<string, object> b)
        {
            var db = s.T;
            var ct = CourierType(db);
            if (ct == null) throw new PosError(400, "Paketçi varlık tipi tanımlı değil.");
            // courierId wins whenever that key exists, and a non-finite value then ends in the 404
            // below. The entity must be active and of the courier type.
            double kn = J.Has(b, "courierId") ? J.Num(b, "courierId") : J.Num(b, "entityId");
            var k = J.Finite(kn) ? db.Get("SELECT id, name, custom FROM entities WHERE id=? AND type_id=? AND active=1", (long)kn, L(ct["id"])) : null;
            if (k == null) throw new PosError(404, "Paketçi bulunamadı.");
            return Degistir(s, b, t => t.Entities.Add(new TEnt { TypeId = L(ct["id"]), TypeName = S(ct["name"]), EntityId = L(k["id"]), Name = S(k["name"]), Custom = S(k["custom"]) }),
                "Paketçi atama", S(k["name"]));
        }

        public static Dictionary<string, object> Unassign(Session s, Dictionary<string, object> b)
        {
            if (CourierType(s.T) == null) throw new PosError(400, "Paketçi varlık tipi tanımlı değil.");
            // The no-op action leaves Degistir only removing the courier, and the null audit name
            // skips the audit entry.
            return Degistir(s, b, t => { }, null, null);
        }

        static Dictionary<string, object> Degistir(Session s, Dictionary<string, object> b, Action<Ticket> ekle, string denetim, string ad)
        {
            var db = s.T; long cid = L(CourierType(db)["id"]);
            var ids = Idler(b);
            if (ids.Count == 0) throw new PosError(400, "Adisyon seçilmedi.");
            var nolar = new List<string>();
            foreach (var id in ids)
            {
                var t = Adisyon.Load(db, id);
                // A closed ticket stops the loop with 409, but tickets stored earlier in the same
                // call keep their change.
                if (t.IsClosed) throw new PosError(409, "#" + t.Number + " kapalı.");
                // Every entity of the courier type is removed before ekle runs, so a ticket never
                // ends up with two couriers and a new assignment replaces the old one.
                t.Entities.RemoveAll(e => e.TypeId == cid);
                ekle(t);
                Adisyon.Store(db, s, t);
                nolar.Add("#" + t.Number);
            }
            // The batch gets one audit entry: the courier name followed by the ticket numbers,
            // such as "#12, #15".
            if (denetim != null) Adisyon.Audit(db, s, denetim, ad + ": " + string.Join(", ", nolar));
            return J.Obj("ok", true, "count", ids.Count);
        }

        // Teslim: {ticketIds, paymentTypeId}. Her adisyonun kalanı ödenir ve adisyon kapanır; ödeme tipi 0 ise
        // "Ödeme" etiketindeki tip, o da yoksa ilk nakit tip. Hatalar "errors" listesinde döner; kapanan her adisyon ÖKC kuyruğuna girer.
        public static Dictionary<string, object> Deliver(Session s, Dictionary<string, object> b)
        {
            s.Need("pay", "paket teslimi");
            var db = s.T;
            // A missing or non-numeric paymentTypeId becomes 0, which starts the per-ticket lookup
            // below.
            long ptid = (long)(J.Finite(J.Num(b, "paymentTypeId")) ? J.Num(b, "paymentTypeId") : 0);
            var hatalar = new List<object>(); var kapanan = new List<object>();
            foreach (var id in Idler(b))
            {
                // Only PosError is caught per ticket, so a failing ticket lands in errors and the
                // rest go on. Any other exception ends the whole call.
                try
                {
                    var t = Adisyon.Load(db, id);
                    if (t.IsClosed) throw new PosError(409, "#" + t.Number + " zaten kapalı.");
                    long pt = ptid;
                    if (pt <= 0)
                    {
                        var etk = t.Tags.FirstOrDefault(g => g.S == "Ödeme");
                        // The fallback order is: the active type named in the Ödeme tag, then the
                        // first active cash type, then the first active type without an account
                        // entity. If none exists, 0 is passed to Pay.
                        var r = (etk == null ? null : db.Get("SELECT id FROM payment_types WHERE name=? AND active=1", etk.V))
                             ?? db.Get("SELECT id FROM payment_types WHERE active=1 AND is_cash=1 ORDER BY sort,id LIMIT 1")
                             ?? db.Get("SELECT id FROM payment_types WHERE active=1 AND IFNULL(account_entity,0)=0 ORDER BY sort,id LIMIT 1");
                        pt = r == null ? 0 : L(r["id"]);
                    }
                    Adisyon.Pay(s, id, J.Obj("paymentTypeId", pt));
                    // Kurallar kapatıyorsa ve kapatmadıysa, ödenmiş paket yine de kapanır.
                    t = Adisyon.Load(db, id);
                    // The state is read from the freshly loaded ticket. A remaining of 0.004 or
                    // less counts as settled, so 0.003 left over from rounding still closes the
                    // ticket at the current time.
                    if (!t.IsClosed && t.Remaining <= 0.004) { t.IsClosed = true; t.ClosedAt = Schema.Now(); Adisyon.Store(db, s, t); }
                    // Only a closed ticket is passed to Okc.Kapandi and listed as delivered. A
                    // ticket still open throws 409 with the amount left, for example "(kalan
                    // 12.50)".
                    if (t.IsClosed) { Okc.Kapandi(s, id); kapanan.Add(id); }
                    else throw new PosError(409, "#" + t.Number + " kapatılamadı (kalan " + t.Remaining.ToString("0.00", CultureInfo.InvariantCulture) + ").");
                }
                catch (PosError e) { hatalar.Add(J.Obj("id", id, "error", e.Message)); }
            }
            return J.Obj("ok", hatalar.Count == 0, "delivered", kapanan, "errors", hatalar);
        }

        // Paketçi hesabı: kurye başına teslim (kapanan) ve yoldaki (açık) paketler, tutarlar ve ödeme tiplerine göre tahsilat.
        // Aralık: from/to (yyyy-MM-dd, adisyon tarihi), yoksa wp (0: açık dönem, o da yoksa son dönem).
        public static Dictionary<string, object> Couriers(Session s, long wp, string from, string to)
        {
            var db = s.T;
            var ct = CourierType(db);
            from = from ?? ""; to = to ?? "";
            // A valid from switches to date-range mode; a missing or invalid to is then set to
            // from, which gives a single day.
            bool aralik = Regex.IsMatch(from, @"^\d{4}-\d{2}-\d{2}$");
            if (aralik && !Regex.IsMatch(to, @"^\d{4}-\d{2}-\d{2}$")) to = from;
            if (!aralik && wp <= 0)
            {
                // With no range and no period id, the newest open work period is used, otherwise
                // the newest period; if none exists, 0 is used.
                var w = db.Get("SELECT id FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1") ?? db.Get("SELECT id FROM work_periods ORDER BY id DESC LIMIT 1");
                wp = w == null ? 0 : L(w["id"]);
            }
            if (ct == null) return J.Obj("couriers", new List<object>(), "wp", aralik ? 0 : wp, "from", aralik ? from : "", "to", aralik ? to : "");
            long cid = L(ct["id"]);
            string kosul = aralik ? "t.date>=? AND t.date<?" : "t.wp_id=?";
            // Adding a day to to makes the end exclusive, so from equal to to covers exactly that
            // day through t.date >= from and t.date < next day. The argument order follows the
            // placeholders: the type id first, then the bounds or the period id.
            var arg = aralik ? new object[] { cid, from, DateTime.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1).ToString("yyyy-MM-dd") } : new object[] { cid, wp };
            // Tickets whose states text contains Cancelled are left out here and in the payment
            // query.
            var adisyonSatirlari = db.All("SELECT te.entity_id, te.name, t.id, t.total, t.remaining, t.is_closed FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE te.type_id=? AND te.entity_id>0 AND t.states NOT LIKE '%Cancelled%' AND " + kosul, arg);
            // The LEFT JOIN keeps payments whose type row is gone, and IFNULL counts them as
            // non-cash. Sums are grouped per courier, payment name and cash flag.
            var odemeSatirlari = db.All("SELECT te.entity_id, p.name, IFNULL(pt.is_cash,0) AS cash, SUM(p.amount) AS amount FROM payments p JOIN tickets t ON t.id=p.ticket_id JOIN ticket_entities te ON te.ticket_id=t.id LEFT JOIN payment_types pt ON pt.id=p.payment_type_id WHERE te.type_id=? AND te.entity_id>0 AND t.states NOT LIKE '%Cancelled%' AND " + kosul + " GROUP BY te.entity_id, p.name, pt.is_cash ORDER BY p.name", arg);
            // Names come from the current entities table; a courier missing from it keeps the name
            // stored on its ticket link.
            var adlar = db.All("SELECT id, name FROM entities WHERE type_id=?", cid).ToDictionary(r => L(r["id"]), r => S(r["name"]));
            var liste = adisyonSatirlari.GroupBy(r => L(r["entity_id"])).Select(g =>
            {
                // Closed tickets count as delivered and add their total to amount; open ones add
                // only their remaining to openAmount. For example, closed tickets of 50 and 30
                // plus one open ticket with 20 left give delivered 2, amount 80, open 1,
                // openAmount 20.
                var kapali = g.Where(r => L(r["is_closed"]) == 1).ToList();
                // These rows feed two fields: cash sums only the types with is_cash=1, and
                // payments lists every payment name with its own total.
                var kuryeninOdemeleri = odemeSatirlari.Where(r => L(r["entity_id"]) == g.Key).ToList();
                string ad; if (!adlar.TryGetValue(g.Key, out ad)) ad = S(g.First()["name"]);
                return (object)J.Obj("id", g.Key, "name", ad, "delivered", kapali.Count, "amount", R2(kapali.Sum(r => D(r["total"]))),
                    "open", g.Count() - kapali.Count, "openAmount", R2(g.Where(r => L(r["is_closed"]) != 1).Sum(r => D(r["remaining"]))),
                    "cash", R2(kuryeninOdemeleri.Where(r => L(r["cash"]) == 1).Sum(r => D(r["amount"]))),
                    "payments", kuryeninOdemeleri.Select(r => (object)J.Obj("name", S(r["name"]), "amount", R2(D(r["amount"])))).ToList());
            }).OrderBy(x => J.S((Dictionary<string, object>)x, "name")).ToList();
            // In range mode wp is 0 and from and to return the range; otherwise only wp is set.
            return J.Obj("couriers", liste, "wp", aralik ? 0 : wp, "from", aralik ? from : "", "to", aralik ? to : "");
        }
    }
}
