/*
 * Connects one marketplace to the shared Pazaryeri handling. P is built with the channel names, a
 * default base address, the setting keys it needs (api_secret also listed on its own) and the two
 * callbacks Cek and Onayla. Cek lists packages still in Created status for the configured seller,
 * optionally for one store, and turns each into one dictionary of ticket fields. Onayla reports
 * one package id as picked. Both build their address and headers from the same three helpers, and
 * the public methods only forward to P.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alfa;

namespace WebPos {

/// <summary>
/// Trendyol otomatik çekimi: işletme açtıysa satıcı numarası, mağaza ve API bilgileriyle Trendyol'un
/// yemek siparişi paketlerinden yeni gelenleri çeker ("Created"), Paket Servis adisyonu yapar
/// (satırlar "Trendyol" grup kodlu, online ödenmişse "Trendyol Online" ödeme tipiyle) ve paketi kabul eder ("picked").
/// Adres: işletme ayarı trendyol_api_url (boşsa Trendyol'un adresi).
/// </summary>
public static class Trendyol {
    static readonly Pazaryeri P = new Pazaryeri("trendyol", "Trendyol", "Trendyol", "https://api.tgoapis.com/integrator/order/meal",
        new[] { "satici", "magaza", "api_key", "api_secret" }, new[] { "api_secret" }, Cek, Onayla);

    /// <summary>
    /// Basic authentication over api_key and api_secret joined by a colon, UTF-8 encoded, then
    /// Base64. For key k and secret s the header is "Basic azpz".
    /// </summary>
    static string Yetki(TenantDb t) { return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(P.Ayar(t, "api_key") + ":" + P.Ayar(t, "api_secret"))); }
    /// <summary>
    /// The seller number is escaped before it goes into the path.
    /// </summary>
    static string Saticiya(TenantDb t) { return P.Url(t) + "/suppliers/" + Uri.EscapeDataString(P.Ayar(t, "satici")); }
    static string Ajan(TenantDb t) { return P.Ayar(t, "satici") + " - SelfIntegration"; }

    static List<Dictionary<string, object>> Cek(TenantDb t) {
        // All three credentials must be non-empty before any request is sent. The store setting is
        // optional and only narrows the query when present.
        if (P.Ayar(t, "satici").Length == 0 || P.Ayar(t, "api_key").Length == 0 || P.Ayar(t, "api_secret").Length == 0)
            throw new PosError(400, "Trendyol satıcı numarası ve API bilgileri girilmemiş.");
        string magaza = P.Ayar(t, "magaza");
        var r = Pazaryeri.Istek("GET", Saticiya(t) + "/packages?packageStatuses=Created" + (magaza.Length > 0 ? "&storeId=" + Uri.EscapeDataString(magaza) : ""), null, Yetki(t), Ajan(t));
        return J.LL(J.Get(r, "content")).Select(J.DD).Select(p => {
            var m = J.DD(J.Get(p, "customer")); var a = J.DD(J.Get(p, "address"));
            // Only the exact value ONLINE marks the package as paid and maps it to the Trendyol
            // Online payment type. Any other payment type is passed through unchanged with odendi
            // false.
            bool online = J.S(p, "paymentType") == "ONLINE";
            // The address joins address1, address2, district and city with commas and skips blank
            // parts, so missing fields leave no empty segments.
            return J.Obj("id", J.S(p, "id"), "no", J.S(p, "orderNumber"), "platform", "Trendyol",
                "musteri", (J.S(m, "firstName") + " " + J.S(m, "lastName")).Trim(), "telefon", J.S(a, "phone"),
                "adres", string.Join(", ", new[] { J.S(a, "address1"), J.S(a, "address2"), J.S(a, "district"), J.S(a, "city") }.Where(x => x.Trim().Length > 0)),
                "not", J.S(p, "customerNote"), "odendi", online, "odeme", online ? "Trendyol Online" : J.S(p, "paymentType"), "toplam", J.Num(p, "totalPrice"),
                "satirlar", J.LL(J.Get(p, "lines")).Select(J.DD).Select(l => (object)J.Obj("ad", J.S(l, "name"), "adet", J.NumOr(J.Get(l, "quantity"), 1), "fiyat", J.Num(l, "price"), "not", J.S(l, "note"))).ToList());
        }).ToList();
    }
    static void Onayla(TenantDb t, string id) { Pazaryeri.Istek("PUT", Saticiya(t) + "/packages/picked", J.Obj("packageId", id), Yetki(t), Ajan(t)); }

    public static void EnsureSchema(TenantDb t) { P.EnsureSchema(t); }
    public static void Baslat() { P.Baslat(); }
    public static object Api(Session s, Req req, string path) { return P.Api(s, req, path); }
    public static Dictionary<string, object> Ozet(TenantDb t) { return P.Ozet(t); }
    public static void EkranKur(TenantDb t) { P.EkranKur(t); }
}
}
