using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Alfa;
using WebPos;
using Xunit;

public class PazarKurulum : Kiraci, IDisposable
{
    public readonly string Pazar;
    readonly Process _p;
    public PazarKurulum() : base("pz") { Pazar = BulutOrtam.StandIn("pazar", "", out _p); }
    public void Dispose() { BulutOrtam.Durdur(_p); }
}

[Collection("WebPos")]
public class PazaryeriTests : IClassFixture<PazarKurulum>
{
    readonly PazarKurulum _k;
    readonly string _tok;
    /// <summary>
    /// xUnit builds a new test-class instance per test, so every test logs in again with PIN 1234
    /// and gets its own token.
    /// </summary>
    public PazaryeriTests(PazarKurulum k) { _k = k; _tok = k.Giris("1234"); }

    /// <summary>
    /// Every read of Db opens the tenant database anew through Tenants.Open, so no connection is
    /// held between steps.
    /// </summary>
    TenantDb Db { get { return Tenants.Open(_k.kod); } }
    // An order placed at the marketplace (the stand-in holds it until the module pulls and accepts it).
    void Yerlestir(string yol, object siparis)
    {
        using (var w = new WebClient { Encoding = Encoding.UTF8 })
        { w.Headers[HttpRequestHeader.ContentType] = "application/json"; w.UploadString(_k.Pazar + yol, J.Str(siparis)); }
    }
    Dictionary<string, object> Trendyol(bool aktif = true)
    {
        var r = Kiraci.Cagir("POST", "/api/trendyol/ayar", J.Obj("aktif", aktif, "url", _k.Pazar, "satici", "501", "magaza", "7", "api_key", "anahtar", "api_secret", "gizli", "aralik", 3), _tok);
        Assert.Equal(200, r.Item1);
        return r.Item2;
    }
    /// <summary>
    /// Line totals are 2×65 + 4×25 = 130 + 100 = 230, which equals totalPrice, so tests can expect
    /// a ticket sum of 230. The paymentType decides the outcome: ONLINE becomes a payment, and
    /// CASH_ON_DELIVERY only becomes a tag.
    /// </summary>
    static object Paket(string id, string odeme) => J.Obj("id", id, "orderNumber", "TY-" + id, "storeId", "7", "paymentType", odeme, "totalPrice", 230,
        "customer", J.Obj("firstName", "Ayşe", "lastName", "Yılmaz"), "address", J.Obj("address1", "Moda Cad. 12/3", "district", "Kadıköy", "city", "İstanbul", "phone", ""),
        "customerNote", "Zili çalmayın", "lines", new List<object> { J.Obj("name", "Lahmacun", "price", 65, "quantity", 2), J.Obj("name", "Ayran", "price", 25, "quantity", 4) });
    /// <summary>
    /// Looks up the stored marketplace row by source name and external id. It is used to read durum
    /// and ticket_id after a pull.
    /// </summary>
    Dictionary<string, object> Satir(string kaynak, string disId) => Db.Get("SELECT * FROM pazar_siparisleri WHERE kaynak=? AND dis_id=?", kaynak, disId);

    [Fact]
    public void AyarlarSaklanirGizliAnahtarGosterilmez()
    {
        var d = Trendyol();
        Assert.True(J.IsTrue(d, "aktif"));
        Assert.Equal(_k.Pazar, J.S(d, "url"));
        // The interval of 3 sent by Trendyol() is expected back as "10".
        Assert.Equal("10", J.S(d, "aralik"));
        // The secret is returned as the boolean true, not as its value, so the response shows only
        // that a secret exists.
        Assert.Equal(true, J.Get(d, "api_secret"));
        // An empty secret keeps the stored one.
        Kiraci.Cagir("POST", "/api/trendyol/ayar", J.Obj("api_secret", ""), _tok);
        Assert.Equal("gizli", Db.Setting("trendyol_api_secret", ""));
        d = Kiraci.Cagir("GET", "/api/trendyol", null, _tok).Item2;
        Assert.Equal("501", J.S(d, "satici"));
        Assert.DoesNotContain("gizli", J.Str(d));
    }

    [Fact]
    public void SimdiCekSiparisiPaketAdisyonuYaparVeListeler()
    {
        Trendyol();
        string id = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Yerlestir("/suppliers/501/packages", Paket(id, "ONLINE"));
        var r = Kiraci.Cagir("POST", "/api/trendyol/cek", null, _tok);
        Assert.Equal(200, r.Item1);
        Assert.Equal(1.0, J.Num(r.Item2, "yeni"));
        var liste = J.LL(J.Get(Kiraci.Cagir("GET", "/api/trendyol/siparisler", null, _tok).Item2, "siparisler")).Select(J.DD).ToList();
        var s = liste.Single(x => J.S(x, "disId") == id);
        Assert.Equal("onaylandi", J.S(s, "durum"));
        var t = Adisyon.Load(Db, (long)J.Num(s, "ticketId"));
        Assert.Equal(new[] { "Lahmacun", "Ayran" }, t.Orders.Select(o => o.Name));
        Assert.All(t.Orders, o => Assert.Equal("Trendyol", o.GroupCode));
        Assert.Equal(230, t.Sum, 2);
        Assert.Contains(t.Entities, e => e.Name == "Ayşe Yılmaz" && e.TypeId == App.CustomerType(Db));
        Assert.Contains(t.Tags, g => g.S == "Adres" && g.V.StartsWith("Moda Cad. 12/3"));
        // An ONLINE package arrives fully paid under the "Trendyol Online" payment, so the balance
        // is 0. The ticket still stays open.
        Assert.Equal("Trendyol Online", t.Payments.Single().Name);
        Assert.Equal(0, t.Remaining, 2);
        Assert.False(t.IsClosed);
        // Accepted at the marketplace: the next pull brings nothing new.
        Assert.Equal(0.0, J.Num(Kiraci.Cagir("POST", "/api/trendyol/cek", null, _tok).Item2, "yeni"));
    }

    [Fact]
    public void GunKapaliykenSiparisBekletilirVeKabulEdilmez()
    {
        Trendyol();
        // Ends every open work period so the pull runs with the day closed. The finally block
        // inserts a fresh period so later tests on the shared tenant find an open day.
        Db.Run("UPDATE work_periods SET end_at=? WHERE end_at IS NULL", Schema.Now());
        string id = "K" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            Yerlestir("/suppliers/501/packages", Paket(id, "CASH_ON_DELIVERY"));
            var r = Kiraci.Cagir("POST", "/api/trendyol/cek", null, _tok).Item2;
            Assert.Single(J.LL(J.Get(r, "hatalar")));
            // The failed pull is reported once in hatalar, and the row is stored with durum
            // "hata".
            Assert.Equal("hata", Convert.ToString(Satir("trendyol", id)["durum"]));
        }
        finally { Db.Run("INSERT INTO work_periods(start_at,start_by,start_desc) VALUES(?,?,'')", Schema.Now(), "test"); }
        // Not accepted at the marketplace, so it comes again and becomes a ticket once the day is open.
        Assert.Equal(1.0, J.Num(Kiraci.Cagir("POST", "/api/trendyol/cek", null, _tok).Item2, "yeni"));
        // The same external id now has a ticket_id, so the retried package became a ticket.
        var t = Adisyon.Load(Db, Convert.ToInt64(Satir("trendyol", id)["ticket_id"]));
        Assert.Empty(t.Payments);
        // Cash on delivery adds no payment; only an Ödeme tag carries the payment type.
        Assert.Contains(t.Tags, g => g.S == "Ödeme" && g.V == "CASH_ON_DELIVERY");
    }

    [Fact]
    public void KapaliykenCekilmez()
    {
        Trendyol(false);
        Assert.Equal(409, Kiraci.Cagir("POST", "/api/trendyol/cek", null, _tok).Item1);
    }

    [Fact]
    public void OtomatikCekimOnlineSiparisiAdisyonYapar()
    {
        // An interval of 10 is sent for the online poller, which Online.Baslat then starts in the
        // background.
        var a = Kiraci.Cagir("POST", "/api/online/ayar", J.Obj("aktif", true, "url", _k.Pazar, "token", "jeton", "aralik", 10), _tok);
        Assert.Equal(200, a.Item1);
        string id = "G" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Yerlestir("/orders", J.Obj("id", id, "platform", "Getir", "number", "G-77", "paid", false, "paymentMethod", "Kapıda Nakit", "total", 180,
            "customer", J.Obj("name", "Mehmet Kaya", "phone", "05551112233"), "address", "Bağdat Cad. 5", "note", "",
            "lines", new List<object> { J.Obj("name", "Döner Dürüm", "qty", 2, "price", 90) }));
        Online.Baslat();
        Dictionary<string, object> s = null;
        // Polls every 500 ms for at most 80 rounds, about 40 seconds, until the row exists and has
        // a nonzero ticket_id.
        for (int i = 0; i < 80 && (s == null || Convert.ToInt64(s["ticket_id"]) == 0); i++) { Thread.Sleep(500); s = Satir("online", id); }
        Assert.NotNull(s);
        var t = Adisyon.Load(Db, Convert.ToInt64(s["ticket_id"]));
        Assert.Equal("Online", t.Orders.Single().GroupCode);
        // The order is marked unpaid, so the whole 2×90 = 180 remains open on the ticket.
        Assert.Equal(180, t.Remaining, 2);
        Assert.Contains(t.Tags, g => g.S == "Online" && g.V == "Getir #G-77");
        Assert.Contains(t.Entities, e => e.Name == "Mehmet Kaya");
        var liste = J.LL(J.Get(Kiraci.Cagir("GET", "/api/online/siparisler", null, _tok).Item2, "siparisler")).Select(J.DD);
        Assert.Contains(liste, x => J.S(x, "disId") == id && J.S(x, "platform") == "Getir");
    }

    [Fact]
    public void AnaSayfaKutulari()
    {
        Trendyol();
        // Disables the online integration so the summary's online box can be checked in its
        // reduced form.
        Kiraci.Cagir("POST", "/api/online/ayar", J.Obj("aktif", false), _tok);
        var r = Kiraci.Cagir("GET", "/api/ozet", null, _tok);
        Assert.Equal(200, r.Item1);
        var ty = J.DD(J.Get(r.Item2, "trendyol"));
        Assert.True(J.IsTrue(ty, "aktif"));
        Assert.True(J.Has(ty, "bugun"));
        // When disabled, the online box holds only the aktif flag and no other figures.
        Assert.Equal("{\"aktif\":false}", J.Str(J.Get(r.Item2, "online")));
    }
}
