/*
 * Exercises ticket editing through a draft held by the server. open returns a draftId, op applies
 * one change, and close, pay, bill, command or discard end the draft. Closing saves the ticket,
 * locks its lines and queues kitchen prints. The Kiraci base builds a tenant with "te", and the
 * constructor adds a waiter and a cashier plus two menu items at 100 and 20, so most totals below
 * are sums of those prices. Ac and AcKapat always seat the ticket at table 1 of the Restoran
 * department before the given ops. Later sections write rule rows into samba_cfg and clear Kural's
 * cache before testing commands, package delivery, report tags and Expr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alfa;
using WebPos;
using Xunit;

// Adisyon terminali (/api/terminal/*), paket servis (/api/paket/*), rapor etiketleri (/api/report/custom, /api/dashboard)
// App.cs'nin çağırdığı rotalar üzerinden; QR/kiosk yolu Terminal.Open/Close ile; kural güdümlü komutlar ve Expr işlevleri.
[Collection("WebPos")]
public class TerminalTests : Kiraci
{
    /// <summary>
    /// Tokens for three roles, used to show which actions each role may perform. Void, discount and
    /// pay are refused to the waiter, and delivery is refused as well.
    /// </summary>
    readonly string yonetici, garson, kasiyer;
    readonly long kebap, ayran;

    public TerminalTests() : base("te")
    {
        // The new users get PINs 5101 and 5202, distinct from the 1234 login, so each Giris
        // returns a token for the intended role.
        db.Run("INSERT INTO users(name,pin,role_id) VALUES('Garson','5101',(SELECT id FROM roles WHERE name='Garson'))");
        db.Run("INSERT INTO users(name,pin,role_id) VALUES('Kasa','5202',(SELECT id FROM roles WHERE name='Kasiyer'))");
        yonetici = Giris("1234"); garson = Giris("5101"); kasiyer = Giris("5202");
        // Kebap costs 100 and Ayran 20; the tests' expected totals are built from these two
        // prices.
        kebap = Urun("Kebap", 100); ayran = Urun("Ayran", 20);
    }

    // ---- yardımcılar ----
    Dictionary<string, object> T(string act, string tok, object govde, int beklenen = 200) { return Api("POST", "/api/terminal/" + act, tok, govde, beklenen); }
    /// <summary>
    /// Id and N read the "id" or "n" column of the first row, so callers alias their query columns
    /// to those names.
    /// </summary>
    long Id(string sql, params object[] a) { return Convert.ToInt64(db.Get(sql, a)["id"]); }
    long N(string sql, params object[] a) { return Convert.ToInt64(db.Get(sql, a)["n"]); }
    long Dep(string ad) { return Id("SELECT id FROM departments WHERE name=?", ad); }
    long Masa(int n) { return Id("SELECT id FROM entities WHERE name=?", "Masa " + n); }
    /// <summary>
    /// Adds a menu item in group Yemek with one "Normal" portion at the given price and returns the
    /// menu item id.
    /// </summary>
    long Urun(string ad, double fiyat)
    {
        var m = db.Insert("INSERT INTO menu_items(name,group_code) VALUES(?,'Yemek')", ad);
        db.Insert("INSERT INTO portions(menu_item_id,name,price) VALUES(?,'Normal',?)", m, fiyat);
        return m;
    }
    static List<object> L(params object[] x) { return x.ToList(); }
    /// <summary>
    /// The tmp key lets later ops such as note, qty or remove name a line before it has a database
    /// id. Without a tmp it is sent as an empty string.
    /// </summary>
    static Dictionary<string, object> Ekle(long urun, double adet = 1, string tmp = null) { return J.Obj("op", "add", "tmp", tmp ?? "", "menuItemId", urun, "qty", adet); }
    static long Nid(Dictionary<string, object> r) { return (long)J.Num(r, "id"); }
    static Dictionary<string, object> Tk(Dictionary<string, object> r) { return J.DD(r["ticket"]); }
    static List<Dictionary<string, object>> Satirlar(Dictionary<string, object> r) { return J.LL(Tk(r)["orders"]).Select(J.DD).ToList(); }

    // Masa 1'de yeni adisyon açar (ops verilir), taslak sonucunu döner.
    Dictionary<string, object> Ac(string tok, params object[] ops)
    {
        // The entity op for table 1 always comes first, so the ticket is seated before any item op
        // runs.
        return T("open", tok, J.Obj("departmentId", Dep("Restoran"), "ops", L(J.Obj("op", "entity", "entityId", Masa(1))).Concat(ops).ToList()));
    }
    /// <summary>
    /// Opens with the ops and closes at once, returning the saved ticket id.
    /// </summary>
    long AcKapat(string tok, params object[] ops) { return Nid(T("close", tok, J.Obj("draftId", J.S(Ac(tok, ops), "draftId")))); }
    /// <summary>
    /// Finds a line by ticket and name, returning the first match, so each ticket here holds one
    /// line per name.
    /// </summary>
    long Satir(long ticket, string ad) { return Id("SELECT id FROM orders WHERE ticket_id=? AND name=?", ticket, ad); }

    // ---- adisyon terminali ----
    [Fact]
    public void Masa_acilir_satir_eklenir_kapatinca_yeni_satirlar_mutfaga_gider()
    {
        // The route uses group '*' and menu item 0 for the kitchen job, so every line goes to this
        // printer.
        var yz = db.Insert("INSERT INTO printers(name,device,width,copies,active) VALUES('Mutfak','POS-80',42,1,1)");
        db.Insert("INSERT INTO print_routes(printer_id,group_code,menu_item_id,job) VALUES(?,'*',0,'kitchen')", yz);
        var r = Ac(garson, Ekle(kebap, 2, "k1"), J.Obj("op", "note", "tmp", "k1", "note", "az pişmiş"));
        // Two Kebap at 100 make the draft total 200 before anything is saved.
        Assert.Equal(200, J.Num(Tk(r), "total"));
        Assert.Equal("k1", J.S(Satirlar(r)[0], "tmp"));
        var id = Nid(T("close", garson, J.Obj("draftId", J.S(r, "draftId"))));
        Assert.True(id > 0);
        var o = db.Get("SELECT * FROM orders WHERE ticket_id=?", id);
        // After closing, the line is locked, carries send number 1 and keeps the note given
        // through its tmp key.
        Assert.Equal("1|1|az pişmiş", o["locked"] + "|" + o["order_number"] + "|" + o["note"]);
        Assert.Equal("Masa 1", Convert.ToString(db.Get("SELECT name FROM ticket_entities WHERE ticket_id=?", id)["name"]));
        // The queued print job is recorded under the printer's name, Mutfak.
        Assert.Equal(1, N("SELECT COUNT(*) AS n FROM print_queue WHERE ticket_id=? AND job='Mutfak'", id));

        // ikinci gönderim: yalnız yeni satır, yeni gönderim numarasıyla
        var r2 = T("open", garson, J.Obj("ticketId", id, "ops", L(Ekle(ayran))));
        Assert.Equal(220, J.Num(Tk(r2), "total"));
        T("close", garson, J.Obj("draftId", J.S(r2, "draftId")));
        // The line added in the second send gets order_number 2, while the first line keeps 1.
        Assert.Equal(2L, Convert.ToInt64(db.Get("SELECT order_number FROM orders WHERE id=?", Satir(id, "Ayran"))["order_number"]));
        // Only the new line is printed, so the queue for this ticket grows from 1 to 2. The saved
        // total is 200 + 20 = 220.
        Assert.Equal(2, N("SELECT COUNT(*) AS n FROM print_queue WHERE ticket_id=?", id));
        Assert.Equal(220, Convert.ToDouble(db.Get("SELECT total FROM tickets WHERE id=?", id)["total"]));

        // mutfağa gönderme kapalı: satır kilitlenir ama fiş basılmaz
        var r3 = T("open", garson, J.Obj("ticketId", id, "ops", L(Ekle(ayran))));
        // With mutfakYok the close still locks the new line, which the zero count of unlocked
        // lines confirms, but no print job is added.
        T("close", garson, J.Obj("draftId", J.S(r3, "draftId"), "mutfakYok", true));
        Assert.Equal(2, N("SELECT COUNT(*) AS n FROM print_queue WHERE ticket_id=?", id));
        Assert.Equal(0, N("SELECT COUNT(*) AS n FROM orders WHERE ticket_id=? AND locked=0", id));
    }

    [Fact]
    public void Satir_adedi_ve_gonderilmemis_satir_yetkisiz_degisir_fiyat_bolum_etiketinden()
    {
        // The Restoran department carries the price tag Gece, and Kebap's portion costs 120 under
        // that tag.
        db.Run("UPDATE departments SET price_tag='Gece' WHERE name='Restoran'");
        db.Run("INSERT INTO portion_prices(portion_id,price_tag,price) VALUES((SELECT id FROM portions WHERE menu_item_id=?),'Gece',120)", kebap);
        var r = Ac(garson, Ekle(kebap, 1, "a"), Ekle(ayran, 1, "b"));
        var did = J.S(r, "draftId");
        T("op", garson, J.Obj("draftId", did, "op", "qty", "tmp", "a", "qty", 3.0));
        r = T("op", garson, J.Obj("draftId", did, "op", "remove", "tmp", "b"));
        // Kebap at 120 with qty 3 gives 360, and removing the unsent Ayran leaves nothing else.
        Assert.Equal(360, J.Num(Tk(r), "total"));
        var id = Nid(T("close", garson, J.Obj("draftId", did)));
        // The saved line keeps the price tag it was priced with and its quantity of 3.
        Assert.Equal("Gece|3", db.Get("SELECT price_tag FROM orders WHERE ticket_id=?", id)["price_tag"] + "|" + db.Get("SELECT qty FROM orders WHERE ticket_id=?", id)["qty"]);
        // mutfağa gitmiş satır silinmez, adedi değişmez
        var r2 = T("open", garson, J.Obj("ticketId", id));
        // A line already sent to the kitchen cannot be removed or have its quantity changed; both
        // attempts return 409.
        T("op", garson, J.Obj("draftId", J.S(r2, "draftId"), "op", "remove", "orderId", Satir(id, "Kebap")), 409);
        T("op", garson, J.Obj("draftId", J.S(r2, "draftId"), "op", "qty", "orderId", Satir(id, "Kebap"), "qty", 1.0), 409);
    }

    [Fact]
    public void Ikram_garson_yapar_iade_yetki_ister()
    {
        // Two Kebap and one Ayran: 2×100 + 20 = 220.
        var id = AcKapat(garson, Ekle(kebap, 2), Ekle(ayran));
        var did = J.S(T("open", garson, J.Obj("ticketId", id)), "draftId");
        // A waiter may gift a line: the Ayran stops counting, so 220 − 20 = 200.
        var r = T("op", garson, J.Obj("draftId", did, "op", "gift", "orderId", Satir(id, "Ayran"), "reason", "müdür"));
        Assert.Equal(200, J.Num(Tk(r), "total"));
        // Voiding needs a permission the waiter lacks, so it gets 403. The manager's void then
        // drops the remaining 200 to 0.
        T("op", garson, J.Obj("draftId", did, "op", "void", "orderId", Satir(id, "Kebap")), 403);
        r = T("op", yonetici, J.Obj("draftId", did, "op", "void", "orderId", Satir(id, "Kebap"), "reason", "yanlış"));
        Assert.Equal(0, J.Num(Tk(r), "total"));
        T("close", yonetici, J.Obj("draftId", did));
        var a = db.Get("SELECT calculate_price, states FROM orders WHERE id=?", Satir(id, "Ayran"));
        // A gifted line is saved with calculate_price 0 and a Gift state. The voided line carries
        // a Void state, and the ticket total is 0.
        Assert.Equal(0L, Convert.ToInt64(a["calculate_price"]));
        Assert.Contains("\"Gift\"", Convert.ToString(a["states"]));
        Assert.Contains("\"Void\"", Convert.ToString(db.Get("SELECT states FROM orders WHERE id=?", Satir(id, "Kebap"))["states"]));
        Assert.Equal(0, Convert.ToDouble(db.Get("SELECT total FROM tickets WHERE id=?", id)["total"]));
    }

    [Fact]
    public void Satir_baska_masaya_tasinir_bosalan_adisyon_silinir()
    {
        var id = AcKapat(garson, Ekle(kebap), Ekle(ayran));
        var did = J.S(T("open", garson, J.Obj("ticketId", id)), "draftId");
        // Moving by entityId sends Ayran to the open ticket at table 2, leaving 120 − 20 = 100 on
        // the source.
        var r = T("op", garson, J.Obj("draftId", did, "op", "move", "lines", L(Satir(id, "Ayran")), "entityId", Masa(2)));
        Assert.Equal(100, J.Num(Tk(r), "total"));
        var hedef = Id("SELECT t.id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE te.entity_id=? AND t.is_closed=0", Masa(2));
        Assert.Equal(hedef, Convert.ToInt64(db.Get("SELECT ticket_id FROM orders WHERE name='Ayran'")["ticket_id"]));
        Assert.Equal(100, Convert.ToDouble(db.Get("SELECT total FROM tickets WHERE id=?", id)["total"]));
        // son satır da taşınınca kaynak adisyon kalmaz
        r = T("op", garson, J.Obj("draftId", did, "op", "move", "lines", L(Satir(id, "Kebap")), "ticketId", hedef));
        Assert.True(J.IsTrue(r, "closed"));
        Assert.Null(db.Get("SELECT id FROM tickets WHERE id=?", id));
        Assert.Equal(120, Convert.ToDouble(db.Get("SELECT total FROM tickets WHERE id=?", hedef)["total"]));
    }

    [Fact]
    public void Iskonto_yetki_toggle_ve_ust_sinir()
    {
        long yuzde = Id("SELECT id FROM calc_types WHERE name='% 10 İskonto'"), tutar = Id("SELECT id FROM calc_types WHERE name='Tutar İskonto'");
        // The percentage discount is made a toggle, and the amount discount is capped at 50.
        db.Run("UPDATE calc_types SET toggle=1 WHERE id=?", yuzde);
        db.Run("UPDATE calc_types SET max_amount=50 WHERE id=?", tutar);
        var did = J.S(Ac(garson, Ekle(kebap, 2)), "draftId");
        // Discounts are refused to the waiter with 403.
        T("op", garson, J.Obj("draftId", did, "op", "discount", "calcTypeId", yuzde), 403);
        // 10% of 200 gives 180. Applying the same toggle type again removes it, restoring 200.
        Assert.Equal(180, J.Num(Tk(T("op", kasiyer, J.Obj("draftId", did, "op", "discount", "calcTypeId", yuzde))), "total"));
        Assert.Equal(200, J.Num(Tk(T("op", kasiyer, J.Obj("draftId", did, "op", "discount", "calcTypeId", yuzde))), "total"));
        // An amount of 60 exceeds the cap of 50 and is rejected with 400; 30 is accepted.
        T("op", kasiyer, J.Obj("draftId", did, "op", "discount", "calcTypeId", tutar, "amount", 60.0), 400);
        T("op", kasiyer, J.Obj("draftId", did, "op", "discount", "calcTypeId", tutar, "amount", 30.0));
        var id = Nid(T("close", kasiyer, J.Obj("draftId", did)));
        // 200 − 30 = 170, and the calculation row stores the discount as −30.
        Assert.Equal(170, Convert.ToDouble(db.Get("SELECT total FROM tickets WHERE id=?", id)["total"]));
        Assert.Equal(-30, Convert.ToDouble(db.Get("SELECT calc_amount FROM calculations WHERE ticket_id=?", id)["calc_amount"]));
    }

    // QR menü / kiosk oturumu yetkisizdir: not, etiket ve satır ekleyip kapatabilir; gün açık değilse PosError.
    [Fact]
    public void Yetkisiz_kiosk_oturumu_not_ve_etiketle_acar_kapatir_gun_kapaliysa_hata()
    {
        // The session is built directly, with user id 0 and no token, and the test calls
        // Terminal.Open and Close without going through HTTP.
        var s = new Session { T = db, UserId = 0, UserName = "Kiosk: K1", Token = "" };
        var ops = L(Ekle(kebap, 1, "ki1"), J.Obj("op", "ticketNote", "note", "Kiosk 5 · PAKET"), J.Obj("op", "ticketTag", "tagName", "Kiosk", "tag", "5"));
        var open = Terminal.Open(s, J.Obj("departmentId", Dep("Gel-Al"), "ticketTypeId", 0, "ops", ops));
        var id = (long)J.Num(Terminal.Close(s, J.Obj("draftId", J.S(open, "draftId"))), "id");
        var t = db.Get("SELECT note, tags, created_by FROM tickets WHERE id=?", id);
        Assert.Equal("Kiosk 5 · PAKET", Convert.ToString(t["note"]));
        Assert.Contains("\"Kiosk\"", Convert.ToString(t["tags"]));
        Assert.Equal("Kiosk: K1", Convert.ToString(t["created_by"]));
        // Ends every work period, so the next Open fails with a PosError carrying status 409.
        db.Run("UPDATE work_periods SET end_at=?", Schema.Now());
        var e = Assert.Throws<PosError>(() => Terminal.Open(s, J.Obj("departmentId", Dep("Gel-Al"), "ops", ops)));
        Assert.Equal(409, e.Status);
    }

    // Aynı bekleyen kiosk / QR siparişini iki kasa aynı anda onaylar ya da biri reddeder: biri 409 alır, satır bir kez eklenir.
    [Fact]
    public void Ayni_kiosk_ve_qr_siparisi_ayni_anda_bir_kez_islenir()
    {
        // Each pending order holds one Normal portion of Kebap.
        var kalem = J.Str(L(J.Obj("id", kebap, "qty", 1, "portion", "Normal")));
        // Each entry pairs the two actions raced against the same pending row, the same action
        // twice or approval against rejection.
        foreach (var yol in new[] { "kiosk/onay|kiosk/onay", "kiosk/onay|kiosk/iptal", "qr/onay|qr/onay", "qr/onay|qr/red" })
        {
            var y = yol.Split('|'); bool kiosk = y[0].StartsWith("kiosk");
            long id = kiosk ? db.Insert("INSERT INTO kiosk_orders(day,number,items,status,created_at) VALUES('2026-01-01',1,?,'bekliyor',?)", kalem, Schema.Now())
                : db.Insert("INSERT INTO qr_orders(entity_id,items,status,created_at) VALUES(?,?,'bekliyor',?)", Masa(2), kalem, Schema.Now());
            long once = N("SELECT COUNT(*) AS n FROM orders WHERE menu_item_id=?", kebap);
            var kodlar = new int[2]; var basla = new System.Threading.ManualResetEvent(false);
            // Both threads block on basla, so their requests leave together. Each writes only its
            // own slot of kodlar, which is read after Join.
            var th = Enumerable.Range(0, 2).Select(i => new System.Threading.Thread(() => { basla.WaitOne(); kodlar[i] = Kiraci.Cagir("POST", "/api/" + y[i], J.Obj("id", id), yonetici).Item1; })).ToList();
            th.ForEach(t => t.Start()); basla.Set(); th.ForEach(t => t.Join());
            // Whichever thread wins, the sorted codes must be one 200 and one 409.
            Assert.Equal(yol + " 200,409", yol + " " + string.Join(",", kodlar.OrderBy(x => x)));
            string durum = Convert.ToString(db.Get("SELECT status FROM " + (kiosk ? "kiosk" : "qr") + "_orders WHERE id=?", id)["status"]);
            // The row's final status decides the count: "onaylandi" must add exactly one Kebap
            // line, and a cancel or reject adds none.
            Assert.Equal(durum == "onaylandi" ? 1 : 0, N("SELECT COUNT(*) AS n FROM orders WHERE menu_item_id=?", kebap) - once);
        }
    }

    [Fact]
    public void Hesap_istenir_adisyon_kaydedilir_ekran_kapanir()
    {
        var did = J.S(Ac(garson, Ekle(kebap)), "draftId");
        // Requesting the bill saves the ticket with the "İstendi" state and ends the draft, so a
        // later get returns 404.
        var r = T("bill", garson, J.Obj("draftId", did));
        Assert.Contains("İstendi", Convert.ToString(db.Get("SELECT states FROM tickets WHERE id=?", Nid(r))["states"]));
        T("get", garson, J.Obj("draftId", did), 404);
    }

    [Fact]
    public void Odeme_yetki_ister_kismi_odemede_acik_kalir_tamaminda_kapanir()
    {
        var did = J.S(Ac(garson, Ekle(kebap, 2)), "draftId");
        long nakit = Id("SELECT id FROM payment_types WHERE name='Nakit'");
        // Taking payment needs a permission the waiter lacks, so it gets 403.
        T("pay", garson, J.Obj("draftId", did, "paymentTypeId", nakit), 403);
        var r = T("pay", kasiyer, J.Obj("draftId", did, "paymentTypeId", nakit, "amount", 50.0));
        Assert.False(J.IsTrue(r, "closed"));
        // A payment of 50 against 200 leaves 150 and keeps the ticket open.
        Assert.Equal(150, J.Num(Tk(r), "remaining"));
        // Tendering 200 with no amount pays the remaining 150 and returns 50 change. The ticket
        // closes with paid 200 from two payment rows.
        r = T("pay", kasiyer, J.Obj("draftId", did, "paymentTypeId", nakit, "tendered", 200.0));
        Assert.True(J.IsTrue(r, "closed"));
        Assert.Equal(50, J.Num(r, "change"));
        var t = db.Get("SELECT is_closed, paid FROM tickets WHERE id=?", Nid(r));
        Assert.Equal("1|200", t["is_closed"] + "|" + t["paid"]);
        Assert.Equal(2, N("SELECT COUNT(*) AS n FROM payments WHERE ticket_id=?", Nid(r)));
    }

    [Fact]
    public void Vazgecince_taslak_birakilir_adisyon_degismez_guncelleyici_sayar()
    {
        var id = AcKapat(garson, Ekle(kebap));
        // Kirli counts drafts with unsaved changes. Opening alone leaves it as it was, and the add
        // op raises it by one.
        int k0 = Terminal.Kirli();
        var did = J.S(T("open", garson, J.Obj("ticketId", id)), "draftId");
        Assert.True(Terminal.Acik(20) >= 1);
        T("op", garson, J.Obj("draftId", did, "op", "add", "menuItemId", ayran));
        Assert.Equal(k0 + 1, Terminal.Kirli());
        T("discard", garson, J.Obj("draftId", did));
        // Discarding drops the draft, so the counter returns to its earlier value, the draft id
        // gives 404, and the ticket keeps its single line.
        Assert.Equal(k0, Terminal.Kirli());
        T("get", garson, J.Obj("draftId", did), 404);
        Assert.Equal(1, N("SELECT COUNT(*) AS n FROM orders WHERE ticket_id=?", id));
    }

    [Fact]
    public void Ayni_adisyonda_once_kaydeden_kazanir_ikinci_kayit_409()
    {
        var id = AcKapat(garson, Ekle(kebap));
        var a = J.S(T("open", garson, J.Obj("ticketId", id, "ops", L(Ekle(ayran)))), "draftId");
        // Two users open drafts on the same saved ticket, and each adds an Ayran.
        var b = J.S(T("open", kasiyer, J.Obj("ticketId", id, "ops", L(Ekle(ayran)))), "draftId");
        T("close", garson, J.Obj("draftId", a));
        // The first close wins, and the second is rejected with 409 because the ticket changed
        // after its draft opened.
        T("close", kasiyer, J.Obj("draftId", b), 409);
        // Only the winner's Ayran is saved beside the Kebap, so there are 2 lines.
        Assert.Equal(2, N("SELECT COUNT(*) AS n FROM orders WHERE ticket_id=?", id));
    }

    // ---- kural güdümlü komutlar ----
    void Kurallar()
    {
        // Rule 1 sets the Ödeme tag from the command value. Rule 2 pays in cash and then closes,
        // in container order 1 then 2. Rule 3 shows a greeting with the user's name.
        db.SetSetting("imported_from", "samba"); db.SetSetting("samba_kural", "1");
        Action<string, int, string> k = (tbl, id, json) => db.Run("INSERT INTO samba_cfg(tbl,id,data) VALUES(?,?,?)", tbl, id, json);
        k("AppRules", 1, "{\"Id\":1,\"Name\":\"Ödeme etiketi\",\"EventName\":\"AutomationCommandExecuted\",\"EventConstraints\":\"AutomationCommandName;Equal;Ödeme Seç\",\"SortOrder\":1}");
        k("AppRules", 2, "{\"Id\":2,\"Name\":\"Hızlı kapat\",\"EventName\":\"AutomationCommandExecuted\",\"EventConstraints\":\"AutomationCommandName;Equal;Nakit Kapat\",\"SortOrder\":2}");
        k("AppRules", 3, "{\"Id\":3,\"Name\":\"Selam\",\"EventName\":\"AutomationCommandExecuted\",\"EventConstraints\":\"AutomationCommandName;Equal;Selam\",\"SortOrder\":3}");
        k("AppActions", 11, "{\"Id\":11,\"Name\":\"Etiket\",\"ActionType\":\"UpdateTicketTag\",\"Parameter\":\"{\\\"TagName\\\":\\\"Ödeme\\\",\\\"TagValue\\\":\\\"[:Tip]\\\"}\"}");
        k("AppActions", 12, "{\"Id\":12,\"Name\":\"Öde\",\"ActionType\":\"PayTicket\",\"Parameter\":\"{\\\"PaymentTypeName\\\":\\\"Nakit\\\"}\"}");
        k("AppActions", 13, "{\"Id\":13,\"Name\":\"Kapat\",\"ActionType\":\"MarkTicketAsClosed\",\"Parameter\":\"{}\"}");
        k("AppActions", 14, "{\"Id\":14,\"Name\":\"Mesaj\",\"ActionType\":\"ShowMessage\",\"Parameter\":\"{\\\"Message\\\":\\\"Merhaba [:UserName]\\\"}\"}");
        k("ActionContainers", 21, "{\"Id\":21,\"AppRuleId\":1,\"AppActionId\":11,\"SortOrder\":1}");
        k("ActionContainers", 22, "{\"Id\":22,\"AppRuleId\":2,\"AppActionId\":12,\"SortOrder\":1}");
        k("ActionContainers", 23, "{\"Id\":23,\"AppRuleId\":2,\"AppActionId\":13,\"SortOrder\":2}");
        k("ActionContainers", 24, "{\"Id\":24,\"AppRuleId\":3,\"AppActionId\":14,\"SortOrder\":1}");
        // Clears the rules cached for this tenant so the newly inserted rows take effect.
        Kural.Invalidate(db.Code);
    }

    [Fact]
    public void Komut_tusu_kurali_adisyonu_degistirir_kapatir_toplu_ve_ekran_komutu()
    {
        Kurallar();
        var did = J.S(Ac(garson, Ekle(kebap)), "draftId");
        // The value "Tip=Kapıda Kart" supplies [:Tip] to the tag action, so the tag becomes
        // "Kapıda Kart".
        var r = T("command", garson, J.Obj("draftId", did, "name", "Ödeme Seç", "value", "Tip=Kapıda Kart"));
        // A command that only edits the draft saves nothing, so no id is returned.
        Assert.Null(J.Get(r, "id"));
        Assert.Contains(J.LL(Tk(r)["tags"]).Select(J.DD), x => J.S(x, "s") == "Ödeme" && J.S(x, "v") == "Kapıda Kart");
        var id = Nid(T("close", garson, J.Obj("draftId", did)));
        Assert.Contains("Kapıda Kart", Convert.ToString(db.Get("SELECT tags FROM tickets WHERE id=?", id)["tags"]));

        // birden çok adisyonda
        var id2 = AcKapat(garson, Ekle(ayran));
        // The same command applied to two saved tickets reports a count of 2 and tags both.
        var rt = T("command-tickets", garson, J.Obj("ticketIds", L(id, id2), "name", "Ödeme Seç", "value", "Tip=Nakit"));
        Assert.Equal(2, J.Num(rt, "count"));
        Assert.Contains("\"Nakit\"", Convert.ToString(db.Get("SELECT tags FROM tickets WHERE id=?", id2)["tags"]));

        // kural öder ve kapatır: adisyon kaydedilir, id döner
        var d2 = J.S(T("open", kasiyer, J.Obj("ticketId", id)), "draftId");
        r = T("command", kasiyer, J.Obj("draftId", d2, "name", "Nakit Kapat"));
        // The pay-and-close rule saves the ticket, so its id is returned, and the ticket is closed
        // with the full 100 paid.
        Assert.Equal(id, Nid(r));
        var t = db.Get("SELECT is_closed, paid FROM tickets WHERE id=?", id);
        Assert.Equal("1|100", t["is_closed"] + "|" + t["paid"]);

        // ekran komutu: adisyonsuz, arayüz mesajı döner
        var ui = J.LL(T("command-screen", garson, J.Obj("name", "Selam"))["ui"]).Select(J.DD).Single();
        Assert.Equal("message|Merhaba Garson", J.S(ui, "type") + "|" + J.S(ui, "text"));
    }

    // Arayan numara kuralı (oturumsuz bağlam): adisyonu yükleyip öder, PaymentProcessed kuralı görev açar.
    [Fact]
    public void Arama_kurali_oturumsuz_adisyon_oder()
    {
        long id = AcKapat(garson, Ekle(kebap));
        db.SetSetting("imported_from", "samba"); db.SetSetting("samba_kural", "1");
        Action<string, int, Dictionary<string, object>> k = (tbl, no, o) => db.Run("INSERT INTO samba_cfg(tbl,id,data) VALUES(?,?,?)", tbl, no, J.Str(o));
        // The DeviceEventGenerated rule loads the saved ticket and pays it in cash. The payment
        // then fires the PaymentProcessed rule, which adds a "Tahsilat" task.
        k("AppRules", 1, J.Obj("Id", 1, "Name", "Arayan", "EventName", "DeviceEventGenerated", "SortOrder", 1));
        k("AppRules", 2, J.Obj("Id", 2, "Name", "Ödendi", "EventName", "PaymentProcessed", "SortOrder", 2));
        k("AppActions", 11, J.Obj("Id", 11, "Name", "Yükle", "ActionType", "LoadTicket", "Parameter", J.Str(J.Obj("TicketId", id.ToString()))));
        k("AppActions", 12, J.Obj("Id", 12, "Name", "Öde", "ActionType", "PayTicket", "Parameter", J.Str(J.Obj("PaymentTypeName", "Nakit"))));
        k("AppActions", 13, J.Obj("Id", 13, "Name", "Görev", "ActionType", "AddTask", "Parameter", J.Str(J.Obj("TaskTypeName", "Tahsilat"))));
        foreach (var c in new[] { new[] { 21, 1, 11, 1 }, new[] { 22, 1, 12, 2 }, new[] { 23, 2, 13, 1 } })
            k("ActionContainers", c[0], J.Obj("Id", c[0], "AppRuleId", c[1], "AppActionId", c[2], "SortOrder", c[3]));
        Kural.Invalidate(db.Code);
        // A caller-id event runs the rules without any user session; the single task shows that
        // both rules ran in order.
        App.CallerId(db, "05321112233", "Sabit hat");
        Assert.Equal(1, N("SELECT COUNT(*) AS n FROM tasks WHERE type='Tahsilat'"));
    }

    // ---- paket servis ----
    long PaketAdisyonu(string tok, string odeme)
    {
        long mt = App.CustomerType(db);
        // The customer's phone and address are stored in its custom JSON; the package board later
        // shows the address.
        var mus = db.Insert("INSERT INTO entities(type_id,name,custom,created_at) VALUES(?,'Ayşe',?,?)", mt, J.Str(J.Obj("Telefon", "5551112233", "Adres", "Çiçek Sk. 1")), Schema.Now());
        // The ticket sits in the Paket Servis department with the customer attached and the chosen
        // payment as its Ödeme tag.
        var r = T("open", tok, J.Obj("departmentId", Dep("Paket Servis"), "ops", L(J.Obj("op", "entity", "entityId", mus), Ekle(kebap), J.Obj("op", "ticketTag", "tagName", "Ödeme", "tag", odeme))));
        return Nid(T("close", tok, J.Obj("draftId", J.S(r, "draftId"))));
    }
    /// <summary>
    /// Inserts an entity of the courier type reported by Paket.CourierType and returns its id.
    /// </summary>
    long Kurye(string ad) { return db.Insert("INSERT INTO entities(type_id,name,created_at) VALUES(?,?,?)", Convert.ToInt64(Paket.CourierType(db)["id"]), ad, Schema.Now()); }

    [Fact]
    public void Paket_panosu_kurye_atama_ve_kaldirma()
    {
        var id = PaketAdisyonu(garson, "Kredi Kartı");
        var ali = Kurye("Ali");
        long tt = Id("SELECT ticket_type_id AS id FROM departments WHERE name='Paket Servis'");
        // Reads the board for the Paket Servis ticket type and expects exactly one package on it.
        Func<Dictionary<string, object>> pano = () => J.DD(J.LL(Api("GET", "/api/paket/board?type=" + tt, garson, null)["packages"]).Single());
        var p = pano();
        // An unassigned package is "waiting" and shows the customer's address and the payment from
        // its Ödeme tag.
        Assert.Equal("waiting|Çiçek Sk. 1|Kredi Kartı", J.S(p, "state") + "|" + J.S(J.DD(p["customer"]), "address") + "|" + J.S(p, "payment"));
        Api("POST", "/api/paket/assign", garson, J.Obj("ticketIds", L(id), "courierId", ali));
        p = pano();
        Assert.Equal("onRoad|Ali", J.S(p, "state") + "|" + J.S(J.DD(p["courier"]), "name"));
        // The assigned courier is listed with one open package; unassigning returns the package to
        // "waiting".
        Assert.Equal(1, J.Num(J.DD(J.LL(Api("GET", "/api/paket/board?type=" + tt, garson, null)["couriers"]).Single()), "open"));
        Api("POST", "/api/paket/unassign", garson, J.Obj("ticketIds", L(id)));
        Assert.Equal("waiting", J.S(pano(), "state"));
    }

    [Fact]
    public void Paket_teslimi_tahsil_edip_kapatir_hatalari_listeler_kurye_hesabi()
    {
        var id = PaketAdisyonu(garson, "Kredi Kartı");
        var ali = Kurye("Ali");
        Api("POST", "/api/paket/assign", garson, J.Obj("ticketIds", L(id), "courierId", ali));
        // Delivering takes payment, so the waiter is refused with 403.
        Api("POST", "/api/paket/deliver", garson, J.Obj("ticketIds", L(id), "paymentTypeId", 0), 403);
        // With paymentTypeId 0 the payment is taken from the ticket's Ödeme tag, so the ticket
        // closes fully paid under "Kredi Kartı".
        var r = Api("POST", "/api/paket/deliver", kasiyer, J.Obj("ticketIds", L(id), "paymentTypeId", 0));
        Assert.Empty(J.LL(r["errors"]));
        var t = db.Get("SELECT is_closed, paid FROM tickets WHERE id=?", id);
        Assert.Equal("1|100", t["is_closed"] + "|" + t["paid"]);
        Assert.Equal("Kredi Kartı", Convert.ToString(db.Get("SELECT name FROM payments WHERE ticket_id=?", id)["name"]));
        // ikinci teslim: hata listede, istisna yok (Kurye.Deliver errors'u denetimsiz okur)
        Assert.Single(J.LL(Api("POST", "/api/paket/deliver", kasiyer, J.Obj("ticketIds", L(id), "paymentTypeId", 0))["errors"]));
        var k = J.DD(J.LL(Api("GET", "/api/paket/couriers?wp=0", kasiyer, null)["couriers"]).Single());
        // The courier summary shows the name, 1 delivered, 100 collected and 0 still open.
        Assert.Equal("Ali|1|100|0", J.S(k, "name") + "|" + J.S(k, "delivered") + "|" + J.S(k, "amount") + "|" + J.S(k, "open"));
    }

    // ---- rapor etiketleri ----
    [Fact]
    public void Ozel_rapor_ve_pano_adisyon_sayilari()
    {
        AcKapat(garson, Ekle(kebap, 2), Ekle(ayran));
        AcKapat(garson, Ekle(kebap));
        // Three tickets: two Kebap plus an Ayran, one Kebap, and one package ticket of another
        // type holding a Kebap.
        PaketAdisyonu(garson, "Nakit");
        // The template has two sections. The first, titled Satışlar with header Ürün|Adet, sums
        // quantity per item for ticket type Adisyon; the second shows the Kisi local and an
        // unfiltered ticket count.
        db.Run("INSERT INTO samba_cfg(tbl,id,data) VALUES('CustomReports',1,?)", J.Str(J.Obj("Id", 1, "Name", "Gün",
            "Template", "[Satışlar:2,1]\n>Ürün|Adet\n{REPORT ORDER DETAILS:O.MenuItemName,O.Quantity.Sum:(TT=Adisyon)}\n[Özet]\nKişi|{:Kisi}\nAdisyon|{REPORT TICKET COUNT:}")));
        var r = Api("POST", "/api/report/custom", yonetici, J.Obj("name", "Gün", "locals", J.Obj("Kisi", "4")));
        var b = J.LL(r["sections"]).Select(J.DD).ToList();
        Func<int, string> satirlar = i => string.Join(";", J.LL(b[i]["rows"]).Select(x => string.Join("|", J.LL(x).Select(J.S))));
        Assert.Equal("Satışlar|Ürün,Adet", J.S(b[0], "title") + "|" + string.Join(",", J.LL(b[0]["header"]).Select(J.S)));
        // Only Adisyon tickets are counted, so Kebap is 2 + 1 = 3 and Ayran 1, and the package's
        // Kebap is left out.
        Assert.Equal("Kebap|3;Ayran|1", satirlar(0));
        // Kisi comes from the locals passed in the request, and the unfiltered ticket count
        // includes the package, giving 3.
        Assert.Equal("Kişi|4;Adisyon|3", satirlar(1));
        // Asking for a report name that does not exist returns 404.
        Api("POST", "/api/report/custom", yonetici, J.Obj("name", "Yok"), 404);

        // The screen's samba_id 7 matches the widget's EntityScreenId. That link is how the
        // dashboard finds the widget text holding the count tag.
        var ekran = db.Insert("INSERT INTO entity_screens(name,mode,samba_id) VALUES('Pano','dashboard',7)");
        db.Run("INSERT INTO samba_cfg(tbl,id,data) VALUES('Widgets',1,?)", J.Str(J.Obj("Id", 1, "EntityScreenId", 7, "Name", "w", "Properties", J.Str(J.Obj("Text", "Paket: {REPORT TICKET COUNT:(TT=Paket Servis)}")))));
        var say = J.DD(Api("GET", "/api/dashboard/degerler?id=" + ekran, garson, null)["counts"]);
        // Counts are keyed by the tag's filter text; only the single package ticket matches Paket
        // Servis.
        Assert.Equal(1, J.Num(say, "(TT=Paket Servis)"));
        // Expanding the tags directly gives 2 Adisyon tickets, and the Kebap quantity summed over
        // them is 3.
        Assert.Equal("2 / Kebap 3", Kural.Expand(db, "{REPORT TICKET COUNT:(TT=Adisyon)} / {REPORT ORDER DETAILS:O.MenuItemName,O.Quantity.Sum:(M=Kebap)(TT=Adisyon)}", null));
    }

    // ---- [= ...] işlevleri ----
    [Fact]
    public void Ifade_islevleri()
    {
        // Rounding goes toward positive infinity on halves, so 2.5 becomes 3 and −2.5 becomes −2.
        Assert.Equal("3|-2|4", Expr.Blocks("[=Math.round(2.5)]|[=Math.round(-2.5)]|[=Math.ceil(3.1)]"));
        // TN reads "1.234,5", with dot thousands and comma decimal, as 1234.5, and F formats it
        // back as "1.234,50".
        Assert.Equal("1.234,50|1234.5", Expr.Blocks("[=F(TN('1.234,5'))]|[=TN('1.234,5')]"));
        // parseInt and parseFloat read the leading number and ignore the rest; text with no
        // leading digits gives NaN.
        Assert.Equal("13|2.5|NaN", Expr.Blocks("[=parseInt('12px')+1]|[=parseFloat('2.5 TL')]|[=parseInt('x')]"));
        Assert.Equal("true|false|7", Expr.Blocks("[=isNaN('abc')]|[=isNaN('4')]|[=Number('7')]"));
        Assert.Equal("2|9|5", Expr.Blocks("[=Math.min(4,2,7)]|[=Math.max(4,9)]|[=Math.abs(-5)]"));
        // A block calling an unknown function is left exactly as written.
        Assert.Equal("[=yok(1)]", Expr.Blocks("[=yok(1)]"));
    }
}
