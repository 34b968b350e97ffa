/*
 * Drives the admin routes end to end through YonetimOrtami.Api, which sends a method, path and
 * body and checks the expected HTTP status, then checks the result both in the JSON reply and
 * directly in the database through o.V, o.N and o.db. Most tests follow the same pattern: write
 * through a route, read back through another route or SQL, then probe the rejected cases with 400,
 * 403 or 404. The Caller ID test also starts a second YonetimOrtami to show that bridge input
 * reaches only that business. The file ends with a cari statement date-range check and a caller's
 * reservation lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alfa;
using WebPos;
using Xunit;

// Yönetim rotaları (App.cs → Yonetim.Handle): ayar tabloları, ayarlar, yazıcılar ve yönlendirmeler,
// fiş şablonları ve önizleme, deneme sayfası, Caller ID, SambaPOS canlı çekme ayarları, yetki ve 404;
// cari ekstre ve arayanın rezervasyonu.
[Collection("WebPos")]
public class YonetimTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets a fresh environment
    /// here; the "WebPos" collection keeps these tests from running in parallel with the others in
    /// it.
    /// </summary>
    readonly YonetimOrtami o = new YonetimOrtami();

    /// <summary>
    /// Saves one row of the named table through the generic table route and returns the reply;
    /// beklenen is the status the call must return, defaulting to 200.
    /// </summary>
    Dictionary<string, object> Kaydet(string ad, Dictionary<string, object> row, int beklenen = 200) { return o.Api("POST", "/api/admin/tablo/kaydet", J.Obj("ad", ad, "row", row), beklenen); }
    /// <summary>
    /// Lists the named table and turns each item of "rows" into a dictionary so tests can match
    /// fields.
    /// </summary>
    List<Dictionary<string, object>> Liste(string ad) { return J.LL(o.Api("GET", "/api/admin/tablo?ad=" + ad, null)["rows"]).Select(J.DD).ToList(); }

    [Fact]
    public void AyarTablolariDuzenlenir()
    {
        // Her tablo grubu için: yeni satır, listede görünür, güncellenir, silinir, ikinci silme 404.
        var satirlar = new[] {
            Tuple.Create("menu_items", J.Obj("name", "Lahmacun", "group_code", "Pide", "active", true)),
            Tuple.Create("portions", J.Obj("menu_item_id", 1, "name", "Büyük", "price", 90, "multiplier", 1.5)),
            Tuple.Create("screen_menus", J.Obj("name", "Bahçe")), Tuple.Create("roles", J.Obj("name", "Komi", "perms", "pay")),
            Tuple.Create("tag_groups", J.Obj("name", "Acı", "min_sel", 0, "max_sel", 1)), Tuple.Create("ticket_types", J.Obj("name", "Bahçe", "entity_types", "")),
            Tuple.Create("departments", J.Obj("name", "Bahçe", "ticket_type_id", 1)), Tuple.Create("entity_types", J.Obj("name", "Odalar", "entity_name", "Oda", "fields", new List<object>())),
            Tuple.Create("entities", J.Obj("type_id", 1, "name", "Oda 1")), Tuple.Create("entity_screens", J.Obj("name", "Odalar", "mode", "grid")),
            Tuple.Create("calc_types", J.Obj("name", "Servis", "method", 0, "amount", 10)), Tuple.Create("calc_selectors", J.Obj("name", "Servis", "calc_types", "1")),
            Tuple.Create("payment_types", J.Obj("name", "Yemek Kartı", "active", 1)), Tuple.Create("states", J.Obj("group_name", "Status", "name", "Hazır")) };
        // Each pair is a table name and a valid new row. The loop runs create, list, rename,
        // delete and delete-again on every table.
        foreach (var t in satirlar)
        {
            // The id comes from the "row" the save route returns, not from a later query.
            long id = (long)J.Num(J.DD(Kaydet(t.Item1, t.Item2)["row"]), "id");
            Assert.True(id > 0, t.Item1);
            Assert.Contains(Liste(t.Item1), r => J.Num(r, "id") == id && J.S(r, "name") == J.S(t.Item2, "name"));
            // Sends only id and name, so the save must update the existing row by id rather than
            // replace all its columns.
            Kaydet(t.Item1, J.Obj("id", id, "name", "Yeni ad"));
            // Checks the rename in the table itself, not only in the route's reply.
            Assert.Equal("Yeni ad", o.V("SELECT name FROM " + t.Item1 + " WHERE id=?", id));
            o.Api("POST", "/api/admin/tablo/sil", J.Obj("ad", t.Item1, "row", J.Obj("id", id)));
            // Deleting an id that is already gone must give 404, not a silent 200.
            o.Api("POST", "/api/admin/tablo/sil", J.Obj("ad", t.Item1, "row", J.Obj("id", id)), 404);
        }
        // Bileşik anahtarlı tablolar: aynı anahtar güncellenir, yeni satır eklenmez.
        Kaydet("portion_prices", J.Obj("portion_id", 1, "price_tag", "Paket", "price", 10));
        Kaydet("portion_prices", J.Obj("portion_id", 1, "price_tag", "Paket", "price", 12));
        Assert.Equal("12", o.V("SELECT price FROM portion_prices WHERE portion_id=1 AND price_tag='Paket'"));
        // Without price_tag the composite key is incomplete, so the save is rejected.
        Kaydet("portion_prices", J.Obj("portion_id", 1, "price", 12), 400);
        // tag_maps kendi kimliğiyle: eşlemenin grup kodu yerinde değişir (yeni satır açılmaz).
        long tm = (long)J.Num(J.DD(Kaydet("tag_maps", J.Obj("group_id", 1, "menu_item_id", 0, "group_code", "Pide", "ticket_type_id", 0))["row"]), "id");
        // Passing the tag_maps id changes group_code from Pide to Kebap in place; the count of
        // Pide rows below must then be zero.
        Kaydet("tag_maps", J.Obj("id", tm, "group_id", 1, "menu_item_id", 0, "group_code", "Kebap", "ticket_type_id", 0));
        Assert.Equal("Kebap", o.V("SELECT group_code FROM tag_maps WHERE id=?", tm)); Assert.Equal(0, o.N("SELECT COUNT(*) AS n FROM tag_maps WHERE group_code='Pide'"));
        // Kullanıcılar: PIN listede görünmez; boş PIN saklananı korur, başkasının PIN'i ve rakam dışı PIN 400.
        long rol = o.N("SELECT id AS n FROM roles WHERE is_admin=0 ORDER BY id LIMIT 1");
        // rol is the first non-admin role, so the new user has no admin rights.
        long u = (long)J.Num(J.DD(Kaydet("users", J.Obj("name", "Ayşe", "pin", "4455", "role_id", rol, "active", 1))["row"]), "id");
        // No listed user, old or new, may show a PIN value.
        Assert.True(Liste("users").All(r => J.S(r, "pin") == ""));
        // An empty pin on update keeps the stored one, so login with 4455 below must still
        // succeed.
        Kaydet("users", J.Obj("id", u, "name", "Ayşe K", "pin", ""));
        Assert.NotEmpty(o.Giris("4455"));
        // Both PIN changes must fail with 400: 1234 in the first call and the non-digit 12a4 in
        // the second.
        Kaydet("users", J.Obj("id", u, "pin", "1234"), 400); Kaydet("users", J.Obj("id", u, "pin", "12a4"), 400);
        // Tanınmayan tablo ve sütun 400.
        Kaydet("tickets", J.Obj("number", 1), 400); Kaydet("menu_items", J.Obj("yok_boyle", 1), 400);
    }

    [Fact]
    public void AyarYazilir()
    {
        o.Api("POST", "/api/admin/ayarlar", J.Obj("ayarlar", J.Obj("receipt_header", "Hoş geldiniz", "mutfak_gonderme", "1", "gider_kategorileri", new List<object> { "Kira", "Fatura" })));
        var b = J.DD(o.Api("GET", "/api/bootstrap", null)["settings"]);
        // Bootstrap returns the same settings under camelCase names, such as receipt_header as
        // receiptHeader.
        Assert.Equal("Hoş geldiniz", J.S(b, "receiptHeader")); Assert.True(J.IsTrue(b, "mutfakGonderme"));
        Assert.Equal("[\"Kira\",\"Fatura\"]", o.db.Setting("gider_kategorileri", ""));
        // A key with a space must be rejected with 400.
        o.Api("POST", "/api/admin/ayarlar", J.Obj("ayarlar", J.Obj("bad key", "x")), 400);
        // Ayar tablosundan da yazılır ve silinir.
        Kaydet("settings", J.Obj("k", "qr_eski_fiyat", "v", "1"));
        Assert.Equal("1", o.db.Setting("qr_eski_fiyat", ""));
        o.Api("POST", "/api/admin/tablo/sil", J.Obj("ad", "settings", "row", J.Obj("k", "qr_eski_fiyat")));
        // After the delete, Setting returns the caller's default "yok", so the key no longer
        // exists.
        Assert.Equal("yok", o.db.Setting("qr_eski_fiyat", "yok"));
    }

    [Fact]
    public void YazicilarVeYonlendirmeler()
    {
        // A printer that names a station the system does not know is rejected.
        Kaydet("printers", J.Obj("name", "Bar", "device", "BAR", "station", "olmayan"), 400);
        long p = (long)J.Num(J.DD(Kaydet("printers", J.Obj("name", "Bar", "device", "BAR", "width", 32))["row"]), "id");
        Kaydet("print_routes", J.Obj("printer_id", p, "group_code", "İçecek", "menu_item_id", 0, "job", "kitchen"));
        // The bill printer is an ordinary setting holding the printer id; the printers route
        // reports it as billPrinter.
        o.Api("POST", "/api/admin/ayarlar", J.Obj("ayarlar", J.Obj("print_bill_printer", p)));
        var y = o.Api("GET", "/api/admin/yazicilar", null);
        Assert.Contains(J.LL(y["printers"]).Select(J.DD), r => J.S(r, "name") == "Bar");
        Assert.Contains(J.LL(y["routes"]).Select(J.DD), r => J.S(r, "group_code") == "İçecek");
        Assert.Equal(p, J.Num(y, "billPrinter"));
        // Yazıcı silinince yönlendirmeleri de gider.
        o.Api("POST", "/api/admin/tablo/sil", J.Obj("ad", "printers", "row", J.Obj("id", p)));
        Assert.Equal(0, o.N("SELECT COUNT(*) AS n FROM print_routes WHERE printer_id=?", p));
    }

    [Fact]
    public void SablonlarVeOnizleme()
    {
        // The template has a [DÜZEN] layout section and a [SİPARİŞLER] section that fills the
        // {SİPARİŞLER} placeholder for each line. The reply also carries sample texts under
        // "ornek".
        var s = o.Api("POST", "/api/admin/sablonlar", J.Obj("sablonlar", new List<object> { J.Obj("ad", "Kısa hesap", "tur", "hesap", "metin", "[DÜZEN]\n<T>{İŞLETME}\n{SİPARİŞLER}\n\n[SİPARİŞLER]\n<L>{ÜRÜN}\n") }));
        var id = J.S(J.DD(J.LL(s["sablonlar"]).First()), "id");
        Assert.NotEmpty(id); Assert.Contains("{SİPARİŞLER}", J.S(J.DD(s["ornek"]), "mutfak"));
        // Selecting the saved template for the "hesap" type makes Yazici.SablonMetni return its
        // text.
        s = o.Api("POST", "/api/admin/sablonlar", J.Obj("secili", J.Obj("hesap", id)));
        Assert.Equal(id, J.S(J.DD(s["secili"]), "hesap"));
        Assert.StartsWith("[DÜZEN]", Yazici.SablonMetni(o.db, "hesap", 0));
        // Preview renders at width 32; the reply echoes w and sets ornek, and a rendered line must
        // contain "ADANA KEBAP".
        var on = o.Api("POST", "/api/admin/sablon/onizle", J.Obj("metin", Yazici.SablonMetni(o.db, "hesap", 0), "tur", "hesap", "genislik", 32));
        Assert.Equal(32, J.Num(on, "w")); Assert.True(J.IsTrue(on, "ornek"));
        Assert.Contains(J.LL(on["lines"]).Select(J.DD), l => J.S(l, "t").Contains("ADANA KEBAP"));
    }

    [Fact]
    public void DenemeSayfasiKuyrugaGirer()
    {
        // The printer has no width, unlike the Bar printer above.
        long p = (long)J.Num(J.DD(Kaydet("printers", J.Obj("name", "Kasa", "device", "KASA"))["row"]), "id");
        o.Api("POST", "/api/admin/yazici/test", J.Obj("id", p));
        // A test page is only queued as a pending "Test" job; the test checks the queue row, not
        // any output.
        Assert.Equal("pending", o.V("SELECT status FROM print_queue WHERE printer_id=? AND job='Test'", p));
        // p + 1000 is an id no printer has, so the route answers 404.
        o.Api("POST", "/api/admin/yazici/test", J.Obj("id", p + 1000), 404);
    }

    [Fact]
    public void CallerIdPortlariVeDurum()
    {
        // yeniAnahtar asks for a new key, and the reply must give 32 lowercase hex characters.
        // With com empty the status is Kapalı, and baud comes back as text.
        var st = o.Api("POST", "/api/admin/callerid", J.Obj("com", "", "baud", 2400, "mode", "kutu", "device", "Kasa hattı", "yeniAnahtar", true));
        Assert.Matches("^[0-9a-f]{32}$", J.S(st, "key")); Assert.Equal("2400", J.S(st, "baud")); Assert.Equal("Kasa hattı", J.S(st, "device"));
        Assert.Equal("Kapalı", J.S(st, "status"));
        Assert.True(o.Api("GET", "/api/admin/callerid/portlar", null).ContainsKey("ports"));
        // Asked for baud 0 and 1 second, the scan reports 9600 baud and 5 seconds.
        var t = o.Api("POST", "/api/admin/callerid/tara", J.Obj("baud", 0, "saniye", 1));
        Assert.Equal(9600, J.Num(t, "baud")); Assert.Equal(5, J.Num(t, "seconds"));
        // Program anahtarıyla Caller ID rotası açılır.
        o.Api("POST", "/api/callerid", J.Obj("tenant", o.kod, "key", J.S(st, "key"), "phone", "05321112233", "device", "x"), 200, "");

        // Köprü kutusu (stubs/CidKopru) başka işletmede: gelen satır yalnız o işletmenin durumunda görünür.
        var giris = System.IO.Path.GetTempFileName(); Environment.SetEnvironmentVariable("CIDKOPRU_GIRIS", giris);
        // A second environment, so its Caller ID state is separate from o.
        var baska = new YonetimOrtami();
        // Polls the second environment's Caller ID state every 200 ms for up to 30 seconds. It
        // returns true once the status or any received line contains ne.
        Func<string, bool> bekle = ne =>
        {
            for (var son = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < son; System.Threading.Thread.Sleep(200))
            {
                var d = baska.Api("GET", "/api/admin/callerid", null);
                if (J.S(d, "status").Contains(ne) || J.LL(d["lines"]).Any(l => J.S(l).Contains(ne))) return true;
            }
            return false;
        };
        try
        {
            // cidshow mode starts the bridge for this business only; it must report that it is
            // listening before input is written.
            baska.Api("POST", "/api/admin/callerid", J.Obj("mode", "cidshow"));
            Assert.True(bekle("dinleniyor"));
            // The bridge reads the file named in CIDKOPRU_GIRIS, so appending a number simulates
            // an incoming call.
            System.IO.File.AppendAllText(giris, "02125551234\n");
            Assert.True(bekle("02125551234"));
            // The same number must not appear in the first environment's lines.
            Assert.DoesNotContain(J.LL(o.Api("GET", "/api/admin/callerid", null)["lines"]), l => J.S(l).Contains("02125551234"));
        }
        finally { baska.Api("POST", "/api/admin/callerid", J.Obj("mode", "kutu")); Environment.SetEnvironmentVariable("CIDKOPRU_GIRIS", null); }
    }

    [Fact]
    public void CariEkstreBitisTarihindenSonrakiniSaymaz()
    {
        // The cari module is switched on first, before the account and movement calls that follow.
        o.Api("POST", "/api/moduller", J.Obj("modul", "cari", "acik", true));
        var key = J.S(o.Api("POST", "/api/cari/hesap", J.Obj("ad", "Toptancı", "tur", "tedarikci")), "key");
        foreach (var tutar in new[] { 100, 40 }) o.Api("POST", "/api/cari/hareket", J.Obj("hesap", key, "tur", "borc", "tutar", tutar));
        // Only the 100 movement is moved into the requested month; the 40 movement keeps the time
        // it was written at.
        o.db.Run("UPDATE cari_hareket SET tarih='2026-01-10 12:00:00' WHERE hesap=? AND borc=100", key);
        var e = o.Api("GET", "/api/cari/ekstre?hesap=" + key + "&from=2026-01-01&to=2026-01-31", null);
        // Expected: opening balance 0, total debt 100 and balance 100, so the 40 movement is not
        // counted in this range.
        Assert.Equal("0|100|100", J.S(e, "devir") + "|" + J.S(e, "toplamBorc") + "|" + J.S(e, "bakiye"));
    }

    [Fact]
    public void RezervasyonArayaninBeklemedekiKaydiniBulur()
    {
        o.Api("GET", "/api/rez/sayac", null);
        // Rows run from 1 to 21 days ahead; the phones are written with spaces, ending 10 to 30.
        for (int i = 0; i < 21; i++)
            o.db.Run("INSERT INTO rezervasyonlar(tarih,saat,musteri,telefon) VALUES(?,'20:00',?,?)", DateTime.Now.AddDays(1 + i).ToString("yyyy-MM-dd"), "M" + i, "0532 111 22 " + (10 + i));
        // The query number has no spaces; only the row with i = 20 matches it, and it is the
        // furthest of the 21.
        var r = J.LL(o.Api("GET", "/api/rez/yaklasan?telefon=05321112230", null)["rezervasyonlar"]).Select(J.DD).ToList();
        Assert.Equal("M20", J.S(r.Single(), "musteri"));
    }

    [Fact]
    public void CanliCekmeAyarlari()
    {
        // The request asks for dk "2" and also sends a password.
        var d = o.Api("POST", "/api/admin/samba-cek", J.Obj("kaynak", "elle", "sunucu", "127.0.0.1,1", "vt", "Samba", "kullanici", "sa", "parola", "gizli", "musteri", true, "urun", false, "masa", false, "dk", "2"));
        // The interval comes back as "5", not the "2" sent; the password is only reported as
        // present, and urun stays false.
        Assert.Equal("elle", J.S(d, "kaynak")); Assert.Equal("5", J.S(d, "dk")); Assert.True(J.IsTrue(d, "parolaVar")); Assert.False(J.IsTrue(d, "urun"));
        // The stored password setting must not equal the plain text that was sent.
        Assert.NotEqual("gizli", o.db.Setting("samba_cek_parola", ""));
        // Ulaşılamayan sunucu: 400 ve hata durumda kalır.
        Assert.Contains("bağlanılamadı", J.S(o.Api("POST", "/api/admin/samba-cek/cek", null, 400), "error"));
        // After the failed pull, the GET route still reports a non-empty hata.
        Assert.NotEmpty(J.S(o.Api("GET", "/api/admin/samba-cek", null), "hata"));
    }

    [Fact]
    public void YetkiVeBilinmeyenYol()
    {
        // An unknown admin path gives 404.
        o.Api("GET", "/api/admin/olmayan", null, 404);
        // Garson gets the first non-admin role, so the session from o.Giris("5101") has no admin
        // rights.
        o.db.Run("INSERT INTO users(name,pin,role_id,active) VALUES('Garson','5101',(SELECT id FROM roles WHERE is_admin=0 ORDER BY id LIMIT 1),1)");
        o.Api("GET", "/api/admin/ayarlar", null, 403, o.Giris("5101"));
        // Import is refused with 403 too, even with an empty tables object.
        o.Api("POST", "/api/admin/import", J.Obj("tables", J.Obj()), 403, o.Giris("5101"));
    }
}
