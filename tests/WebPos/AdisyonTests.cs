/*
 * Checks ticket handling through the HTTP routes, using tokens for a manager, a waiter and a
 * cashier, then the Adisyon.Recalc rules on in-memory tickets. The constructor adds the waiter and
 * cashier users and logs all three in. Most route tests start from Yeni, which saves a ticket on
 * Masa 1 worth 230. Api takes the expected status code for each call. Results are checked both in
 * the JSON replies and in the tickets, orders, payments and okc_fis rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alfa;
using WebPos;
using Xunit;

// Adisyon işleri, App.cs'nin çağırdığı rotalar üzerinden (/api/screen, /api/tickets/*, /api/ticket, gün sonu, ÖKC kuyruğu),
// ardından Adisyon.Recalc hesap yöntemleri, ikram/iade toplamları, ödemeyle kapanış ve iptal.
[Collection("WebPos")]
public class AdisyonTests : Kiraci
{
    readonly string yonetici, garson, kasiyer;

    public AdisyonTests() : base("ad")
    {
        db.Run("INSERT INTO users(name,pin,role_id) VALUES('Garson','5101',(SELECT id FROM roles WHERE name='Garson'))");
        db.Run("INSERT INTO users(name,pin,role_id) VALUES('Kasa','5202',(SELECT id FROM roles WHERE name='Kasiyer'))");
        // PIN 1234 logs in as yonetici; the two new PINs give the Garson and Kasiyer roles, whose
        // missing rights the 403 checks rely on.
        yonetici = Giris("1234"); garson = Giris("5101"); kasiyer = Giris("5202");
    }

    // ---- yardımcılar ----
    long Id(string sql, params object[] a) { return Convert.ToInt64(db.Get(sql, a)["id"]); }
    /// <summary>
    /// Table entities are found by the name Masa n.
    /// </summary>
    long Masa(int n) { return Id("SELECT id FROM entities WHERE name=?", "Masa " + n); }
    long Nakit { get { return Id("SELECT id FROM payment_types WHERE name='Nakit'"); } }
    static List<object> L(params object[] x) { return x.ToList(); }
    static Dictionary<string, object> Satir(string ad, double fiyat, double adet = 1) { return J.Obj("name", ad, "price", fiyat, "qty", adet); }

    // Masa 1'e yeni adisyon: Kebap 2 x 100 (+5 etiket) ve Ayran 20 → 230.
    Dictionary<string, object> Yeni(string tok = null, int masa = 1, int beklenen = 200)
    {
        // Kebap is 2 × (100 + 5 tag) = 210 and Ayran is 20, so the ticket totals 230; beklenen
        // lets a test expect a refusal instead.
        return Api("POST", "/api/tickets/save", tok ?? garson, J.Obj("departmentId", Id("SELECT id FROM departments WHERE name='Restoran'"),
            "entities", L(J.Obj("entityId", Masa(masa))),
            "orders", L(J.Obj("name", "Kebap", "price", 100.0, "qty", 2.0, "tags", L(J.Obj("tagName", "Seçenek", "tag", "Acılı", "price", 5.0))), Satir("Ayran", 20))), beklenen);
    }
    Dictionary<string, object> Satir(long id) { return db.Get("SELECT * FROM tickets WHERE id=?", id); }
    static long Nid(Dictionary<string, object> r) { return (long)J.Num(r, "id"); }

    // ---- işler ----
    [Fact]
    public void Masa_ekrani_dolu_masayi_adisyonuyla_gosterir()
    {
        var id = Nid(Yeni());
        var salon = Id("SELECT id FROM entity_screens WHERE name='Salon'");
        var items = J.LL(J.Get(Api("GET", "/api/screen?id=" + salon, garson, null), "items")).Select(J.DD).ToList();
        // The Salon screen has 12 items; only Masa 1 is busy, with the new ticket and its full 230
        // still remaining.
        Assert.Equal(12, items.Count);
        var m1 = items.First(x => J.S(x, "name") == "Masa 1");
        Assert.True(J.IsTrue(m1, "busy"));
        Assert.Equal(id, (long)J.Num(J.DD(J.LL(J.Get(m1, "tickets"))[0]), "id"));
        Assert.Equal(230, J.Num(m1, "remaining"));
        Assert.False(J.IsTrue(items.First(x => J.S(x, "name") == "Masa 2"), "busy"));
    }

    [Fact]
    public void Acik_adisyon_listesi_tipe_gore_suzer_ve_kapananlari_cikarir()
    {
        var id = Nid(Yeni());
        long tip = Convert.ToInt64(Satir(id)["ticket_type_id"]);
        var acik = J.LL(J.Get(Api("GET", "/api/tickets/open?type=" + tip, garson, null), "tickets")).Select(J.DD).ToList();
        Assert.Equal(id, (long)J.Num(acik.Single(), "id"));
        Assert.Equal("Masa 1", J.S(J.DD(J.LL(J.Get(acik[0], "entities"))[0]), "name"));
        // Filtering by another ticket type gives an empty list.
        Assert.Empty(J.LL(J.Get(Api("GET", "/api/tickets/open?type=" + (tip + 1), garson, null), "tickets")));
        var varlik = J.LL(J.Get(Api("GET", "/api/tickets/by-entity?entityId=" + Masa(1), garson, null), "tickets")).Select(J.DD).ToList();
        Assert.Equal(230, J.Num(varlik.Single(), "total"));
        Api("POST", "/api/tickets/pay", yonetici, J.Obj("id", id, "paymentTypeId", Nakit));
        // Once fully paid, the ticket drops out of the open list.
        Assert.Empty(J.LL(J.Get(Api("GET", "/api/tickets/open", garson, null), "tickets")));
    }

    [Fact]
    public void Tek_adisyon_satir_tutarlariyla_doner_bilinmeyen_404()
    {
        var id = Nid(Yeni());
        var t = Api("GET", "/api/ticket?id=" + id, garson, null);
        var kebap = J.DD(J.LL(J.Get(t, "orders"))[0]);
        // unitPrice includes the tag price, 100 + 5 = 105, and total is 105 × 2 = 210.
        Assert.Equal(105, J.Num(kebap, "unitPrice"));
        Assert.Equal(210, J.Num(kebap, "total"));
        Assert.Equal(230, J.Num(t, "total"));
        Api("GET", "/api/ticket?id=987654", garson, null, 404);
    }

    [Fact]
    public void Kayit_numara_gun_ve_siparis_kimligini_korur()
    {
        // With seq_ticket at 41, the next ticket takes number 42 and the setting advances to 42.
        db.SetSetting("seq_ticket", "41");
        var r = Yeni();
        long id = Nid(r);
        var row = Satir(id);
        Assert.Equal(42L, Convert.ToInt64(row["number"]));
        Assert.Equal("42", db.Setting("seq_ticket", ""));
        Assert.Equal(Id("SELECT id FROM work_periods WHERE end_at IS NULL"), Convert.ToInt64(row["wp_id"]));
        var ilk = J.LL(J.Get(r, "orders")).Select(J.DD).ToList();
        // Orders saved once are locked and carry send number 1.
        Assert.All(ilk, o => { Assert.True(J.IsTrue(o, "locked")); Assert.Equal(1, J.Num(o, "orderNumber")); });
        // ikinci kayıt: eski satırlar aynen, bir satır eklenir → aynı id'ler, yeni gönderim no 2
        var govde = Api("GET", "/api/ticket?id=" + id, garson, null);
        // Adds Çay at 10 × 3 = 30, so the total becomes 230 + 30 = 260.
        var ords = J.LL(govde["orders"]); ords.Add(Satir("Çay", 10, 3)); govde["orders"] = ords;
        var r2 = Api("POST", "/api/tickets/save", garson, govde);
        var ikinci = J.LL(J.Get(r2, "orders")).Select(J.DD).ToList();
        // Existing lines keep their ids, and the new line gets send number 2.
        Assert.Equal(ilk.Select(o => J.Num(o, "id")), ikinci.Take(2).Select(o => J.Num(o, "id")));
        Assert.Equal(2, J.Num(ikinci[2], "orderNumber"));
        Assert.Equal(260, J.Num(r2, "total"));
        Assert.Equal(260.0, Convert.ToDouble(Satir(id)["total"]));
        // eski sürümle kayıt reddedilir
        Api("POST", "/api/tickets/save", garson, govde, 409);
    }

    [Fact]
    public void Odeme_yetki_ister_kismi_acik_birakir_tamami_kapatir()
    {
        long id = Nid(Yeni());
        // The waiter may not take payment.
        Api("POST", "/api/tickets/pay", garson, J.Obj("id", id, "paymentTypeId", Nakit), 403);
        // Paying 100 of 230 leaves 130 and the ticket open.
        var r = Api("POST", "/api/tickets/pay", kasiyer, J.Obj("id", id, "paymentTypeId", Nakit, "amount", 100.0));
        Assert.False(J.IsTrue(r, "closed"));
        Assert.Equal(130, J.Num(r, "remaining"));
        // Without amount, the remaining 130 is paid; tendered 200 gives change 200 − 130 = 70 and
        // closes the ticket.
        r = Api("POST", "/api/tickets/pay", kasiyer, J.Obj("id", id, "paymentTypeId", Nakit, "tendered", 200.0));
        Assert.Equal(70, J.Num(r, "change"));
        var row = Satir(id);
        Assert.Equal(1L, Convert.ToInt64(row["is_closed"]));
        Assert.Equal(230.0, Convert.ToDouble(row["paid"]));
        Assert.Equal(0.0, Convert.ToDouble(row["remaining"]));
        // closed_at is stored in invariant format and must be close to now.
        Assert.True((DateTime.Now - DateTime.Parse(Convert.ToString(row["closed_at"]), CultureInfo.InvariantCulture)).TotalMinutes < 2);
        // Payments are booked to the same work period as the ticket.
        Assert.Equal(Convert.ToInt64(row["wp_id"]), Convert.ToInt64(db.Get("SELECT MIN(wp_id) AS w FROM payments WHERE ticket_id=?", id)["w"]));
        // A closed ticket refuses further payment with 409.
        Api("POST", "/api/tickets/pay", kasiyer, J.Obj("id", id, "paymentTypeId", Nakit), 409);
    }

    [Fact]
    public void Veresiye_odeme_musterisiz_reddedilir()
    {
        long id = Nid(Yeni());
        // A payment type with account_entity set needs a customer on the ticket, so it is refused
        // and the ticket stays open.
        Api("POST", "/api/tickets/pay", yonetici, J.Obj("id", id, "paymentTypeId", Id("SELECT id FROM payment_types WHERE account_entity=1")), 400);
        Assert.Equal(0L, Convert.ToInt64(Satir(id)["is_closed"]));
    }

    [Fact]
    public void Hesap_istegi_durumu_yazar_ve_kaldirir()
    {
        long id = Nid(Yeni());
        // bill adds the İstendi state and on false removes it; lister filters by that state.
        Api("POST", "/api/tickets/bill", garson, J.Obj("id", id));
        Assert.Contains("\"İstendi\"", Convert.ToString(Satir(id)["states"]));
        var liste = J.LL(J.Get(Api("GET", "/api/tickets/lister?state=" + Uri.EscapeDataString("İstendi"), garson, null), "tickets"));
        Assert.Single(liste);
        Api("POST", "/api/tickets/bill", garson, J.Obj("id", id, "on", false));
        Assert.DoesNotContain("İstendi", Convert.ToString(Satir(id)["states"]));
    }

    [Fact]
    public void Birlestirme_yetki_ister_siparisleri_kimlikleriyle_tasir()
    {
        long a = Nid(Yeni()), b = Nid(Yeni(null, 2));
        var bSiparis = db.All("SELECT id FROM orders WHERE ticket_id=?", b).Select(x => Convert.ToInt64(x["id"])).ToList();
        // Merging needs a right that the waiter lacks and the cashier has.
        Api("POST", "/api/tickets/merge", garson, J.Obj("ids", L(a, b)), 403);
        var r = Api("POST", "/api/tickets/merge", kasiyer, J.Obj("ids", L(a, b)));
        Assert.Equal(a, Nid(r));
        // The first id survives and carries both totals, 230 + 230 = 460. The second ticket row is
        // deleted, and its orders move over with unchanged ids.
        Assert.Equal(460, J.Num(r, "total"));
        Assert.Null(Satir(b));
        Assert.All(bSiparis, o => Assert.Equal(a, Convert.ToInt64(db.Get("SELECT ticket_id FROM orders WHERE id=?", o)["ticket_id"])));
        Assert.Equal(460.0, Convert.ToDouble(Satir(a)["total"]));
    }

    [Fact]
    public void Iptal_kapatir_odemeleri_siler_ve_fis_kuyruguna_girmez()
    {
        // Fiscal queueing is switched on, so the test can show that a cancelled ticket still gets
        // no receipt row.
        db.SetSetting("okc_ayar", J.Str(J.Obj("aktif", true, "mod", "test")));
        long id = Nid(Yeni());
        Api("POST", "/api/tickets/pay", yonetici, J.Obj("id", id, "paymentTypeId", Nakit, "amount", 50.0));
        // Cancelling needs a right that only the manager has here.
        Api("POST", "/api/tickets/cancel", kasiyer, J.Obj("id", id, "reason", "yanlış masa"), 403);
        Api("POST", "/api/tickets/cancel", yonetici, J.Obj("id", id, "reason", "yanlış masa"));
        var row = Satir(id);
        Assert.Equal(1L, Convert.ToInt64(row["is_closed"]));
        Assert.Equal(0.0, Convert.ToDouble(row["paid"]));
        // The 50 payment is deleted, paid is back to 0, and the state list holds Cancelled
        // together with the reason.
        Assert.Contains("\"Cancelled\"", Convert.ToString(row["states"]));
        Assert.Contains("yanlış masa", Convert.ToString(row["states"]));
        Assert.Equal(0L, Convert.ToInt64(db.Get("SELECT COUNT(*) AS n FROM payments WHERE ticket_id=?", id)["n"]));
        Okc.Sema(db);
        Assert.Null(db.Get("SELECT ticket_id FROM okc_fis WHERE ticket_id=?", id));
        var iptaller = J.LL(J.Get(Api("GET", "/api/tickets/list?kind=cancel", yonetici, null), "tickets")).Select(J.DD);
        Assert.Contains(iptaller, x => (long)J.Num(x, "id") == id);
    }

    [Fact]
    public void Gun_sonu_acik_adisyon_varken_reddedilir_odeyince_kapanir()
    {
        long id = Nid(Yeni());
        // Ending the work period is refused while a ticket is open.
        Api("POST", "/api/workperiod/end", yonetici, J.Obj(), 409);
        Api("POST", "/api/tickets/pay", yonetici, J.Obj("id", id, "paymentTypeId", Nakit));
        var r = Api("POST", "/api/workperiod/end", yonetici, J.Obj());
        Assert.True(J.IsTrue(r, "ok"));
        // With no open work period, a new ticket is refused with 409.
        Yeni(null, 3, 409);   // gün kapalıyken yeni adisyon açılmaz
    }

    [Fact]
    public void Odenen_adisyon_mali_fis_kuyruguna_toplamiyla_girer()
    {
        // Önceki süreç gönderirken kapandı: o satır bu süreçte belirsiz olur, kuyruğu ve Z raporunu tutmaz.
        db.Run("INSERT INTO okc_fis(ticket_id,durum) VALUES(999999,'gonderiliyor')");
        db.SetSetting("okc_ayar", J.Str(J.Obj("aktif", true, "mod", "test")));
        // Two Pide at 95.5 make 191,00, and the % 10 discount takes 19,10 off.
        var govde = J.Obj("departmentId", Id("SELECT id FROM departments WHERE name='Restoran'"), "orders", L(Satir("Pide", 95.5, 2)),
            "calcs", L(J.Obj("typeId", Id("SELECT id FROM calc_types WHERE name='% 10 İskonto'"))));
        long id = Nid(Api("POST", "/api/tickets/save", yonetici, govde));
        Api("POST", "/api/tickets/pay", yonetici, J.Obj("id", id, "paymentTypeId", Nakit));
        // The paid ticket is queued as bekliyor, while the row left as gonderiliyor is now
        // belirsiz.
        Assert.Equal("bekliyor", Convert.ToString(db.Get("SELECT durum FROM okc_fis WHERE ticket_id=?", id)["durum"]));
        Assert.Equal("belirsiz", Convert.ToString(db.Get("SELECT durum FROM okc_fis WHERE ticket_id=999999")["durum"]));
        string atla;
        // Hazirla builds the register sale from the stored ticket; atla null means the ticket was
        // not skipped.
        var satis = Okc.Hazirla(db, Adisyon.Load(db, id), Okc.Oku(db), out atla);
        Assert.Null(atla);
        // The sale total is in hundredths, so 171,90 becomes 17190.
        Assert.Equal(17190L, Convert.ToInt64(satis["toplam"]));   // 191,00 - %10 = 171,90
    }

    // ---- hesap kuralları ----
    static Ticket Bilet(params TCalc[] c)
    {
        // Every rule ticket starts from one order of 96.3, so the percentages below give exact
        // two-decimal amounts.
        var t = new Ticket();
        t.Orders.Add(new TOrder { Name = "A", Price = 96.3 });
        t.Calcs.AddRange(c);
        return t;
    }

    [Fact]
    public void Hesaplamalar_sirayla_yontemlerine_gore_uygulanir()
    {
        // sort sırası: %10 iskonto (ara toplam) → servis %10 (o anki toplam) → aşağı yuvarla 5
        var t = Bilet(new TCalc { Method = 4, Amount = -5, Decrease = true, Sort = 9 },
                      new TCalc { Method = 0, Amount = 10, Decrease = true, Sort = 1 },
                      new TCalc { Method = 1, Amount = 10, Sort = 5 });
        // Calcs apply in Sort order, not list order. The Sort 1 discount takes 10 % of 96.30 =
        // −9.63. The Sort 5 service adds 10 % of 86.67 = 8.67. The Sort 9 rounding down to 5 turns
        // 95.34 into 95, which is −0.34.
        Adisyon.Recalc(t);
        Assert.Equal(96.3, t.PlainSum);
        Assert.Equal(-9.63, t.Calcs[1].CalcAmount);
        Assert.Equal(8.67, t.Calcs[2].CalcAmount);       // (96,30 - 9,63) × %10
        Assert.Equal(-0.34, t.Calcs[0].CalcAmount);      // 95,34 → 95
        Assert.Equal(95, t.Sum);
        // Recalc must be repeatable: a second run on the same ticket keeps 95.
        Adisyon.Recalc(t);
        Assert.Equal(95, t.Sum);
        // sabit tutar iskonto ve hedef toplam; yukarı yuvarlama (indirim değil)
        t = Bilet(new TCalc { Method = 2, Amount = 6.3, Decrease = true, Sort = 1 });
        // Method 2 is a fixed amount: 96.30 − 6.30 = 90.
        Adisyon.Recalc(t); Assert.Equal(90, t.Sum);
        t = Bilet(new TCalc { Method = 3, Amount = 80, Sort = 1 });
        // Method 3 aims at a target total: reaching 80 takes 80 − 96.30 = −16.30.
        Adisyon.Recalc(t); Assert.Equal(-16.3, t.Calcs[0].CalcAmount); Assert.Equal(80, t.Sum);
        t = Bilet(new TCalc { Method = 4, Amount = 5, Sort = 1 });
        // Rounding to 5 without Decrease goes up, so 96.30 becomes 100.
        Adisyon.Recalc(t); Assert.Equal(100, t.Sum);
        // ara toplamdan yüzde (UsePlainSum) önceki hesaplamaları saymaz
        t = Bilet(new TCalc { Method = 2, Amount = 50, Sort = 1 }, new TCalc { Method = 1, Amount = 10, UsePlainSum = true, Sort = 2 });
        // UsePlainSum takes 10 % of 96.30 and ignores the 50 added before it, so the result is
        // 9.63 rather than 14.63.
        Adisyon.Recalc(t); Assert.Equal(9.63, t.Calcs[1].CalcAmount);
    }

    [Fact]
    public void Ikram_ve_iade_satirlari_toplama_girmez_odeme_kalani_dusurur()
    {
        var t = Bilet();
        // Gift and Void lines with CalculatePrice false total 0, so the sum stays 96.3 and the 50
        // payment leaves 46.3.
        var ikram = new TOrder { Name = "Künefe", Price = 150, CalculatePrice = false }; ikram.SetState("GStatus", "Gift");
        var iade = new TOrder { Name = "Su", Price = 10, Qty = 2, CalculatePrice = false }; iade.SetState("GStatus", "Void", "yanlış");
        t.Orders.Add(ikram); t.Orders.Add(iade);
        t.Payments.Add(new TPay { Amount = 50 });
        Adisyon.Recalc(t);
        Assert.Equal(0, ikram.Total);
        Assert.Equal(0, iade.Total);
        Assert.Equal(96.3, t.Sum);
        Assert.Equal(46.3, t.Remaining);
        // The third SetState argument is kept as the state's SV.
        Assert.Equal("yanlış", iade.States.Single().SV);
    }

    [Fact]
    public void Ikram_yetkisi_ve_gonderilmis_satir_silinemez()
    {
        long id = Nid(Yeni());
        var govde = Api("GET", "/api/ticket?id=" + id, garson, null);
        var ords = J.LL(govde["orders"]).Select(J.DD).ToList();
        // Index 1 is the Ayran line.
        ords[1]["states"] = L(J.Obj("s", "GStatus", "v", "Void", "sv", "döküldü"));
        // Voiding needs a right the waiter lacks.
        Api("POST", "/api/tickets/save", garson, govde, 403);            // garsonda void yetkisi yok
        ords[1]["states"] = L(J.Obj("s", "GStatus", "v", "Gift", "sv", "müdür"));
        // Gifting Ayran is allowed and takes its 20 off: 230 − 20 = 210.
        var r = Api("POST", "/api/tickets/save", garson, govde);
        Assert.Equal(210, J.Num(r, "total"));
        Assert.Contains("\"Gift\"", Convert.ToString(db.Get("SELECT states FROM orders WHERE id=?", (long)J.Num(ords[1], "id"))["states"]));
        // Dropping the already sent Ayran line is refused, even for the manager.
        r["orders"] = L(J.LL(r["orders"])[0]);
        Api("POST", "/api/tickets/save", yonetici, r, 409);
    }

    // Kayıtta iade edilen yeni satır kilitlenir ama mutfak fişine (İKRAM diye) basılmaz.
    [Fact]
    public void Kayitta_iade_edilen_yeni_satir_mutfaga_gitmez()
    {
        // A Mutfak printer with a route for every group ('*') sends each new order to the kitchen
        // queue.
        var yz = db.Insert("INSERT INTO printers(name,device,width,copies,active) VALUES('Mutfak','POS-80',42,1,1)");
        db.Insert("INSERT INTO print_routes(printer_id,group_code,menu_item_id,job) VALUES(?,'*',0,'kitchen')", yz);
        // Kebap arrives already voided, so only Ayran appears in the kitchen ticket body.
        var r = Api("POST", "/api/tickets/save", yonetici, J.Obj("orders", L(J.Obj("name", "Kebap", "price", 100.0, "states", L(J.Obj("s", "GStatus", "v", "Void"))), Satir("Ayran", 20))));
        var fis = Convert.ToString(db.Get("SELECT body FROM print_queue WHERE ticket_id=?", Nid(r))["body"]);
        Assert.Contains("Ayran", fis);
        Assert.DoesNotContain("Kebap", fis);
    }
}
