/*
 * Builds the owner dashboard summary for one tenant database after checking report permission. It
 * picks a reporting range of work periods and a comparison range, then runs aggregate queries over
 * tickets and payments. A single pass over order rows fills product, staff, gift, void and hourly
 * totals. It adds daily rows for multi-day ranges and open tickets for the day view, and returns
 * everything as one object with money rounded to two places.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alfa;

namespace WebPos
{
    /// <summary>
    /// Patron ekranı özeti: dönem, önceki dönem, son 7 gün veya ay için satış, ödeme ve masa durumu.
    /// </summary>
    public static class Patron
    {
        /// <summary>
        /// L, D and S map null or DBNull to 0, 0 or an empty string and convert anything else with
        /// the invariant culture, so a SUM over no rows reads as zero.
        /// </summary>
        static long L(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static double D(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return (o == null || o is DBNull) ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

        /// <summary>Para iki haneye yuvarlanır.</summary>
        static double R(double d) { return Math.Round(d, 2, MidpointRounding.AwayFromZero); }

        /// <summary>DateTime'ın metin hali invariant kültürle yazılır.</summary>
        static string Ts(DateTime d) { return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }

        /// <summary>Sorgunun id sütununu listeye çevirir.</summary>
        static List<long> Ids(TenantDb db, string sql, params object[] a)
        {
            // Rows are read by the column name id, so every query passed in must select a column
            // named id.
            return db.All(sql, a).Select(r => L(r["id"])).ToList();
        }

        /// <summary>
        /// Formats ids for an SQL IN clause with the invariant culture, e.g. [3, 7] gives (3,7); an
        /// empty list gives (-1) so the clause stays syntactically valid.
        /// </summary>
        static string In(List<long> ids)
        {
            return ids.Count == 0 ? "(-1)" : "(" + string.Join(",", ids.Select(x => x.ToString(CultureInfo.InvariantCulture))) + ")";
        }

        static double Ciro(TenantDb db, List<long> ids)
        {
            // Returns 0 without querying when there are no ids; otherwise sums ticket totals of
            // those work periods.
            return ids.Count == 0 ? 0 : D(db.Get("SELECT SUM(total) AS s FROM tickets WHERE wp_id IN " + In(ids))["s"]);
        }

        public static Dictionary<string, object> Summary(Session s, string aralik = null)
        {
            if (!s.Can("reports")) throw new PosError(403, "Patron ekranı için rapor yetkisi gerekir.");
            var db = s.T;
            // Prefers the newest work period that is still open (end_at NULL) and falls back to
            // the newest overall; with none at all only name and currency are returned.
            var wp = db.Get("SELECT * FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1")
                  ?? db.Get("SELECT * FROM work_periods ORDER BY id DESC LIMIT 1");
            if (wp == null) return J.Obj("business", db.Setting("name", ""), "workPeriod", null,
                "currency", db.Setting("currency", "₺"));

            long wpId = L(wp["id"]);
            // Any other value, null included, selects the current-period view "gun".
            string periodKind = aralik == "onceki" || aralik == "7gun" || aralik == "ay" ? aralik : "gun";
            var now = DateTime.Now;
            // ids are the work periods reported and prevIds the comparison ones. For 7gun, on the
            // 15th the range is periods started from the 9th at midnight, compared with those from
            // the 2nd up to the 9th. For ay, on 15 May it is periods since 1 May, compared with 1
            // April up to before 16 April. For gun, the chosen period is compared with the one
            // just before it.
            List<long> ids, prevIds;
            if (periodKind == "onceki")
            {
                // The period before the current one becomes the reported one, and its own
                // predecessor becomes the comparison.
                var prev = db.Get("SELECT * FROM work_periods WHERE id<? ORDER BY id DESC LIMIT 1", wpId);
                if (prev == null) return J.Obj("business", db.Setting("name", ""), "workPeriod", null,
                    "currency", db.Setting("currency", "₺"), "aralik", periodKind);
                wp = prev; wpId = L(prev["id"]);
                ids = new List<long> { wpId };
                prevIds = Ids(db, "SELECT id FROM work_periods WHERE id<? ORDER BY id DESC LIMIT 1", wpId);
            }
            else if (periodKind == "7gun") { ids = Ids(db, "SELECT id FROM work_periods WHERE start_at>=? ORDER BY id", Ts(now.Date.AddDays(-6))); prevIds = Ids(db, "SELECT id FROM work_periods WHERE start_at>=? AND start_at<? ORDER BY id", Ts(now.Date.AddDays(-13)), Ts(now.Date.AddDays(-6))); }
            else if (periodKind == "ay") { var monthStart = new DateTime(now.Year, now.Month, 1); ids = Ids(db, "SELECT id FROM work_periods WHERE start_at>=? ORDER BY id", Ts(monthStart)); prevIds = Ids(db, "SELECT id FROM work_periods WHERE start_at>=? AND start_at<? ORDER BY id", Ts(monthStart.AddMonths(-1)), Ts(now.Date.AddMonths(-1).AddDays(1))); }
            else { ids = new List<long> { wpId }; prevIds = Ids(db, "SELECT id FROM work_periods WHERE id<? ORDER BY id DESC LIMIT 1", wpId); }
            string inIds = In(ids);
            // One query yields count, sum and closed count; closed counts rows with is_closed=1.
            var ticketSums = db.Get("SELECT COUNT(*) AS n, SUM(total) AS total, SUM(CASE WHEN is_closed=1 THEN 1 ELSE 0 END) AS closed FROM tickets WHERE wp_id IN " + inIds);
            double total = D(ticketSums["total"]);
            long cnt = L(ticketSums["n"]);

            // Payments are grouped by method name, largest amount first.
            var payments = db.All("SELECT name, SUM(amount) AS amount, COUNT(*) AS n FROM payments WHERE wp_id IN " + inIds + " GROUP BY name ORDER BY SUM(amount) DESC")
                .Select(r => (object)J.Obj("name", S(r["name"]), "amount", R(D(r["amount"])), "count", L(r["n"]))).ToList();

            // siparişler: ürün kırılımı + ikram/iptal + saatlik dağılım - tek geçiş
            var ordRows = db.All("SELECT o.name, o.qty, o.price, o.calculate_price, o.states, o.date, o.user FROM orders o JOIN tickets t ON t.id=o.ticket_id WHERE t.wp_id IN " + inIds);
            // products and userAgg map a name to [quantity, amount]; hours holds sales amount per
            // clock hour 0–23.
            var products = new Dictionary<string, double[]>();
            var hours = new double[24];
            // ikram/iptal burda toplanır.
            double giftAmt = 0, voidAmt = 0; int giftCount = 0, voidCount = 0;
            // personel kırılımı: kim ne kadar sattı.
            var userAgg = new Dictionary<string, double[]>();
            foreach (var r in ordRows)
            {
                string states = S(r["states"]);
                // States are matched as quoted substrings of the stored text. A void line goes
                // only into the void totals. A gift line still adds quantity to products and staff
                // but no amount there or in hours.
                bool isVoid = states.Contains("\"Void\"");
                bool isGift = states.Contains("\"Gift\"");
                // Line amount is quantity times unit price, e.g. 3 × 12.5 = 37.5; for a gift line
                // this goes to giftAmt.
                double amt = D(r["qty"]) * D(r["price"]);
                if (isVoid) { voidAmt += amt; voidCount++; }
                else
                {
                    if (isGift) { giftAmt += amt; giftCount++; }
                    if (!products.TryGetValue(S(r["name"]), out var v)) products[S(r["name"])] = v = new double[2];
                    v[0] += D(r["qty"]);
                    if (!isGift) v[1] += amt;
                    // Ciro = qty*price; iptal ayrı sayılır.
                    string who = S(r["user"]).Trim(); if (who.Length == 0) who = "—";
                    if (!userAgg.TryGetValue(who, out var u)) userAgg[who] = u = new double[2];
                    u[0] += D(r["qty"]);
                    if (!isGift) u[1] += amt;
                    // A line whose date does not parse still counts in products and staff but is
                    // left out of the hourly spread.
                    if (!isGift && DateTime.TryParse(S(r["date"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                        hours[d.Hour] += amt;
                }
            }

            var daily = new List<object>();
            // Groups by the date part of start_at; the LEFT JOIN keeps periods with no tickets,
            // giving a count of 0 and a NULL sum that D turns into 0.
            if (periodKind == "7gun" || periodKind == "ay")
                foreach (var r in db.All("SELECT substr(w.start_at,1,10) AS d, COUNT(t.id) AS n, SUM(t.total) AS s FROM work_periods w LEFT JOIN tickets t ON t.wp_id=w.id WHERE w.id IN " + inIds + " GROUP BY substr(w.start_at,1,10) ORDER BY d"))
                    daily.Add(J.Obj("date", S(r["d"]), "tickets", L(r["n"]), "amount", R(D(r["s"]))));

            // saatler vardiyanın açılış saatinden başlayarak sıralanır; ilk ve son dolu saat arası verilir.
            int shiftHour = DateTime.TryParse(S(wp["start_at"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var sd) ? sd.Hour : 0;
            // Rotates the clock to start at the shift's opening hour, e.g. for 22:00 the order is
            // 22, 23, 0, …, 21, so a shift past midnight stays in sequence; an unparseable start
            // uses 0.
            var hourOrder = Enumerable.Range(0, 24).Select(i => (shiftHour + i) % 24).ToList();
            int firstBusy = hourOrder.FindIndex(h => hours[h] > 0);
            int lastBusy = hourOrder.FindLastIndex(h => hours[h] > 0);
            var hourly = new List<object>();
            // firstBusy is -1 when no hour has sales, leaving hourly empty; hours with zero
            // between the first and last busy ones are still listed.
            if (firstBusy >= 0)
                for (int i = firstBusy; i <= lastBusy; i++) hourly.Add(J.Obj("hour", hourOrder[i], "amount", R(hours[hourOrder[i]])));

            // açık masalar - yalnız gün görünümünde.
            var open = (periodKind != "gun" ? new List<Dictionary<string, object>>() : db.All("SELECT id, number, date, remaining, total FROM tickets WHERE is_closed=0 ORDER BY date"))
                .Select(t => {
                    // Runs one query per open ticket and joins its non-empty entity names with " ·
                    // ". Open tickets are taken from all work periods, not only those in ids.
                    var ents = db.All("SELECT name FROM ticket_entities WHERE ticket_id=? AND name<>''", t["id"]);
                    return (object)J.Obj("id", L(t["id"]), "number", L(t["number"]), "date", S(t["date"]),
                        "remaining", R(D(t["remaining"])), "total", R(D(t["total"])),
                        "ents", string.Join(" · ", ents.Select(r => S(r["name"]))));
                }).ToList();

            // previousTotal becomes null when there is no comparison period, so the client can
            // tell "no data" from a zero total.
            double prevTotal = Ciro(db, prevIds);
            // Periyot başlangıcı gösterim aralığı için.
            string start = ids.Count == 0 ? S(wp["start_at"]) : S(db.Get("SELECT MIN(start_at) AS a FROM work_periods WHERE id IN " + inIds)["a"]);
            // days counts work periods in the range, not calendar days. Staff are capped at 12 and
            // products at 10, both by amount, with products ties broken by quantity. openRemaining
            // is 0 outside the day view because open is empty there.
            return J.Obj(
                "business", db.Setting("name", ""),
                "currency", db.Setting("currency", "₺"),
                "now", Schema.Now(),
                "aralik", periodKind,
                "days", ids.Count,
                "daily", daily,
                "users", userAgg.OrderByDescending(kv => kv.Value[1]).Take(12)
                    .Select(kv => (object)J.Obj("name", kv.Key, "qty", kv.Value[0], "amount", R(kv.Value[1]))).ToList(),
                "workPeriod", J.Obj("id", wpId,
                    // gün/önceki: dönemin açılışı; 7g/ay: periyot başlangıcı.
                    "start", periodKind == "gun" || periodKind == "onceki" ? S(wp["start_at"]) : start,
                    "end", S(wp["end_at"]),
                    "open", periodKind == "gun" && S(wp["end_at"]).Length == 0),
                "total", R(total),
                "tickets", cnt,
                "closed", L(ticketSums["closed"]),
                "average", cnt > 0 ? R(total / cnt) : 0.0,
                "previousTotal", prevIds.Count == 0 ? null : (object)R(prevTotal),
                "payments", payments,
                "hourly", hourly,
                "top", products.OrderByDescending(kv => kv.Value[1]).ThenByDescending(kv => kv.Value[0]).Take(10)
                    .Select(kv => (object)J.Obj("name", kv.Key, "qty", kv.Value[0], "amount", R(kv.Value[1]))).ToList(),
                "gift", J.Obj("amount", R(giftAmt), "count", giftCount),
                "void", J.Obj("amount", R(voidAmt), "count", voidCount),
                "open", open,
                "openRemaining", R(open.Cast<Dictionary<string, object>>().Sum(o => D(o["remaining"]))));
        }
    }
}
