// Stand-in for the marketplaces' order APIs that WebPos pulls from (Trendyol.cs, Online.cs): outside servers that
// cannot be had here. It holds the orders posted to it and answers the modules' pull and accept calls from them.
//
// Trendyol contract (module setting trendyol_api_url is the base; HTTP Basic auth apiKey:apiSecret):
//   POST /suppliers/{saticiId}/packages                  place an order (a package JSON; "id" is given if absent)
//   GET  /suppliers/{saticiId}/packages?packageStatuses=Created[&storeId=M]  → {"content":[package...],"totalElements":n}
//   PUT  /suppliers/{saticiId}/packages/picked  {"packageId":id}            accept → packageStatus "Picking"
//   package: {id, orderNumber, storeId, packageStatus, totalPrice, paymentType ("ONLINE" = paid online),
//             customer:{firstName,lastName}, address:{address1,address2,district,city,phone}, customerNote,
//             lines:[{name, price (unit), quantity, note}]}
// Online-order contract (setting online_api_url is the base; "Authorization: Bearer <token>"):
//   POST /orders                        place an order ("id" is given if absent)
//   GET  /orders?status=new             → {"orders":[order...]}
//   POST /orders/{id}/accept            → status "accepted"
//   order: {id, platform (Yemeksepeti|Getir|Migros), number, status, paid (bool), paymentMethod, total,
//           customer:{name, phone}, address, note, lines:[{name, qty, price (unit), note}]}
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

class Pazaryeri
{
    readonly List<Dictionary<string, object>> _paketler = new List<Dictionary<string, object>>(), _siparisler = new List<Dictionary<string, object>>();
    int _sira = 1000;

    static Dictionary<string, object> O(params object[] kv) { var d = new Dictionary<string, object>(); for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }
    static string S(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : ""; }

    public bool Isle(HttpListenerContext c)
    {
        string yol = c.Request.Url.AbsolutePath, m = c.Request.HttpMethod, yetki = c.Request.Headers["Authorization"] ?? "";
        var t = Regex.Match(yol, "^/suppliers/([^/]+)/packages(/picked)?$");
        if (t.Success)
        {
            string satici = t.Groups[1].Value;
            var b = StandIn.JsonGovde(c);
            lock (_paketler)
            {
                if (m == "POST" && !t.Groups[2].Success)
                {
                    if (S(b, "id").Length == 0) b["id"] = (++_sira).ToString();
                    b["supplierId"] = satici; b["packageStatus"] = "Created"; _paketler.Add(b);
                    StandIn.Yaz(c, 201, "Created", O("id", b["id"])); return true;
                }
                if (!yetki.StartsWith("Basic ")) { StandIn.Yaz(c, 401, "Unauthorized", O("error", "kimlik yok")); return true; }
                if (m == "GET" && !t.Groups[2].Success)
                {
                    var durumlar = (c.Request.QueryString["packageStatuses"] ?? "").Split(',').Where(x => x.Length > 0).ToList();
                    string magaza = c.Request.QueryString["storeId"] ?? "";
                    var l = _paketler.Where(p => S(p, "supplierId") == satici && (durumlar.Count == 0 || durumlar.Contains(S(p, "packageStatus")))
                        && (magaza.Length == 0 || S(p, "storeId").Length == 0 || S(p, "storeId") == magaza)).ToList();
                    StandIn.Yaz(c, 200, "OK", O("content", l, "totalElements", l.Count)); return true;
                }
                if (m == "PUT" && t.Groups[2].Success)
                {
                    var p = _paketler.FirstOrDefault(x => S(x, "supplierId") == satici && S(x, "id") == S(b, "packageId"));
                    if (p == null) { StandIn.Yaz(c, 404, "Not Found", O("error", "paket yok")); return true; }
                    if (S(p, "packageStatus") != "Created") { StandIn.Yaz(c, 400, "Bad Request", O("error", "paket " + S(p, "packageStatus"))); return true; }
                    p["packageStatus"] = "Picking"; StandIn.Yaz(c, 200, "OK", O()); return true;
                }
            }
            return false;
        }
        var o = Regex.Match(yol, "^/orders(?:/([^/]+)/accept)?$");
        if (o.Success)
        {
            var b = StandIn.JsonGovde(c);
            lock (_siparisler)
            {
                if (m == "POST" && !o.Groups[1].Success)
                {
                    if (S(b, "id").Length == 0) b["id"] = (++_sira).ToString();
                    b["status"] = "new"; _siparisler.Add(b);
                    StandIn.Yaz(c, 201, "Created", O("id", b["id"])); return true;
                }
                if (!yetki.StartsWith("Bearer ")) { StandIn.Yaz(c, 401, "Unauthorized", O("error", "kimlik yok")); return true; }
                if (m == "GET" && !o.Groups[1].Success)
                {
                    string durum = c.Request.QueryString["status"] ?? "";
                    StandIn.Yaz(c, 200, "OK", O("orders", _siparisler.Where(x => durum.Length == 0 || S(x, "status") == durum).ToList())); return true;
                }
                if (m == "POST")
                {
                    var s = _siparisler.FirstOrDefault(x => S(x, "id") == o.Groups[1].Value);
                    if (s == null) { StandIn.Yaz(c, 404, "Not Found", O("error", "sipariş yok")); return true; }
                    if (S(s, "status") != "new") { StandIn.Yaz(c, 409, "Conflict", O("error", "sipariş " + S(s, "status"))); return true; }
                    s["status"] = "accepted"; StandIn.Yaz(c, 200, "OK", O("ok", true)); return true;
                }
            }
        }
        return false;
    }
}
