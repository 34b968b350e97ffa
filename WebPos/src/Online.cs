using System;
using System.Collections.Generic;
using System.Linq;
using Alfa;

namespace WebPos {

/// <summary>
/// Online sipariş paneli: Yemeksepeti, Getir, Migros gibi platformların siparişlerini işletmenin tek sipariş
/// kaynağından çeker (online_api_url, "Bearer" anahtarı online_token): GET /orders?status=new, kabul POST /orders/{id}/accept.
/// Her sipariş Paket Servis adisyonu olur; satırlar "Online" grup kodlu, online ödenmişse "&lt;Platform&gt; Online" ödeme tipiyle.
/// Kaynağın hazır bir adresi yok: işletme girer.
/// </summary>
public static class Online {
    static readonly Pazaryeri P = new Pazaryeri("online", "Online", "Online", "", new[] { "token" }, new[] { "token" }, Cek, Onayla);

    static List<Dictionary<string, object>> Cek(TenantDb t) {
        if (P.Url(t).Length == 0 || P.Ayar(t, "token").Length == 0) throw new PosError(400, "Online sipariş kaynağının adresi ve anahtarı girilmemiş.");
        var r = Pazaryeri.Istek("GET", P.Url(t) + "/orders?status=new", null, "Bearer " + P.Ayar(t, "token"), null);
        return J.LL(J.Get(r, "orders")).Select(J.DD).Select(o => {
            var m = J.DD(J.Get(o, "customer"));
            return J.Obj("id", J.S(o, "id"), "no", J.S(o, "number"), "platform", J.S(o, "platform"), "musteri", J.S(m, "name"), "telefon", J.S(m, "phone"),
                "adres", J.S(o, "address"), "not", J.S(o, "note"), "odendi", J.IsTrue(o, "paid"), "odeme", J.S(o, "paymentMethod"), "toplam", J.Num(o, "total"),
                "satirlar", J.LL(J.Get(o, "lines")).Select(J.DD).Select(l => (object)J.Obj("ad", J.S(l, "name"), "adet", J.NumOr(J.Get(l, "qty"), 1), "fiyat", J.Num(l, "price"), "not", J.S(l, "note"))).ToList());
        }).ToList();
    }
    static void Onayla(TenantDb t, string id) { Pazaryeri.Istek("POST", P.Url(t) + "/orders/" + Uri.EscapeDataString(id) + "/accept", J.Obj(), "Bearer " + P.Ayar(t, "token"), null); }

    public static void EnsureSchema(TenantDb t) { P.EnsureSchema(t); }
    public static void Baslat() { P.Baslat(); }
    public static object Api(Session s, Req req, string path) { return P.Api(s, req, path); }
    public static Dictionary<string, object> Ozet(TenantDb t) { return P.Ozet(t); }
    public static void EkranKur(TenantDb t) { P.EkranKur(t); }
}
}
