/*
 * Builds the dashboard summary for one session's tenant database: the open work period, open
 * tickets, the period's ticket and payment totals, package delivery counts, today's unhandled
 * calls and the eight newest tickets, plus summaries from other modules. Money fields are filled
 * only for admins or holders of the reports or workperiod permission; otherwise they are null, and
 * the returned "money" flag tells the client which case applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Web;
using Alfa;

namespace WebPos {
public static class Ozet
{
    /// <summary>
    /// Null and DBNull read as 0 or an empty string, so an aggregate such as SUM over no rows comes
    /// out as zero.
    /// </summary>
    static long L(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
    static double D(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
    static string S(object o) { return (o == null || o is DBNull) ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

    public static Dictionary<string, object> Get(Session s)
    {
        TenantDb t = s.T;
        bool money = s.Admin || s.Perms.Contains("reports") || s.Perms.Contains("workperiod");

        // Only the newest work period without an end time counts as open; if there is none, both
        // workPeriod and day stay null.
        var wp  = t.Get("SELECT id,start_at,start_by FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1");
        var open = t.Get("SELECT COUNT(*) AS n, SUM(remaining) AS rem FROM tickets WHERE is_closed=0");

        object day = null;
        if (wp != null)
        {
            long wid = L(wp["id"]);
            var sum = t.Get("SELECT COUNT(*) AS n, SUM(total) AS total FROM tickets WHERE wp_id=?", wid);
            var cl  = t.Get("SELECT COUNT(*) AS n FROM tickets WHERE wp_id=? AND is_closed=1", wid);
            var pays = t.All("SELECT name, SUM(amount) AS amount FROM payments WHERE wp_id=? GROUP BY name ORDER BY SUM(amount) DESC", wid);
            // "closed" counts only this period's tickets with is_closed=1; payments are summed per
            // name, largest first, and rounded to 2 decimals.
            day = J.Obj("tickets", L(sum["n"]), "closed", L(cl["n"]), "total", money ? (object)Math.Round(D(sum["total"]), 2) : null,
                "payments", money ? (object)pays.Select(r => (object)J.Obj("name", S(r["name"]), "amount", Math.Round(D(r["amount"]), 2))).ToList() : null);
        }

        long customerType = App.CustomerType(t);
        var courierType = Paket.CourierType(t);
        long courierId = courierType == null ? 0 : L(courierType["id"]);
        long waiting = 0, onRoad = 0;
        // Package counts stay 0 unless a customer entity type exists with a positive id.
        if (customerType > 0)
        {
            var openCustomerTickets = t.All("SELECT DISTINCT t.id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE t.is_closed=0 AND te.type_id=?", customerType).Select(r => L(r["id"])).ToList();
            var onRoadIds = courierId == 0 ? new HashSet<long>() : new HashSet<long>(t.All("SELECT DISTINCT t.id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE t.is_closed=0 AND te.type_id=? AND te.entity_id>0", courierId).Select(r => L(r["id"])));
            // An open customer ticket is on the road when it also has a courier entity with
            // entity_id above 0; for example, 5 customer tickets with 2 couriered give onRoad 2
            // and waiting 3. Without a courier type, all of them count as waiting.
            onRoad = openCustomerTickets.Count(id => onRoadIds.Contains(id));
            waiting = openCustomerTickets.Count - onRoad;
        }

        // The local date is formatted as yyyy-MM-dd and compared with calls.date, so unhandled
        // calls from today onward are counted.
        string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var calls = t.Get("SELECT COUNT(*) AS n FROM calls WHERE handled=0 AND date>=?", today);
        var recent = t.All("SELECT id,number,date,total,remaining,is_closed,last_modified_user FROM tickets ORDER BY id DESC LIMIT 8")
            .Select(r => (object)J.Obj("id", L(r["id"]), "number", L(r["number"]), "date", S(r["date"]), "closed", L(r["is_closed"]) == 1,
                "user", S(r["last_modified_user"]), "total", money ? (object)Math.Round(D(r["total"]), 2) : null)).ToList();

        return J.Obj(
            "workPeriod", wp == null ? null : J.Obj("id", L(wp["id"]), "start", S(wp["start_at"]), "by", S(wp["start_by"])),
            "open", J.Obj("tickets", L(open["n"]), "remaining", money ? (object)Math.Round(D(open["rem"]), 2) : null),
            "day", day,
            "packages", J.Obj("waiting", waiting, "onRoad", onRoad),
            "calls", L(calls["n"]),
            "trendyol", Trendyol.Ozet(t),
            "online", Online.Ozet(t),
            "rez", Rezervasyon.Ozet(t),
            "stok", Stok.Ozet(t),
            "cari", Cari.Ozet(t),
            "recent", recent,
            "money", money
        );
    }
}

} // namespace WebPos
