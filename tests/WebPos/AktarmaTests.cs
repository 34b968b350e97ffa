/*
 * Exercises the admin import route and the command-line import by building one package of
 * point-of-sale tables in memory, sending it, and reading the resulting rows and settings back
 * with SQL. YonetimOrtami logs in with PIN 1234 when it is built and supplies that token to every
 * Api call by default. It also offers two helpers that read a single value from the tenant
 * database. Paket builds a fresh package on every call, so a test may change it without affecting
 * the others, and Gonder wraps it in a replace-mode body. All the tests share the "WebPos" xUnit
 * collection, so they do not run in parallel with other tests that use the same server state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alfa;
using WebPos;
using Xunit;

// Yönetim testlerinin ortamı: yönetici oturumu, istekler varsayılan olarak onunla.
public class YonetimOrtami : Kiraci
{
    /// <summary>
    /// Token from the PIN 1234 login made in the constructor. Api uses it whenever no other token
    /// is passed.
    /// </summary>
    public readonly string tok;
    /// <summary>
    /// Passes "ak" to Kiraci, then signs in as the administrator. Several import tests later check
    /// that this same PIN still signs in after the data has been replaced.
    /// </summary>
    public YonetimOrtami() : base("ak") { tok = Giris("1234"); }
    /// <summary>
    /// A non-null t overrides the stored token. beklenen is the expected HTTP status, which
    /// Kiraci.Api receives unchanged, so failing-request tests pass 400 or 409 here.
    /// </summary>
    public Dictionary<string, object> Api(string yontem, string yol, object govde, int beklenen = 200, string t = null) { return Kiraci.Api(yontem, yol, t ?? tok, govde, beklenen); }
    /// <summary>
    /// The query must name its value n, as in "COUNT(*) AS n" or "id AS n". Convert.ToInt64 lets
    /// counts and ids be compared with long expectations.
    /// </summary>
    public long N(string sql, params object[] a) { return Convert.ToInt64(db.Get(sql, a)["n"]); }
    /// <summary>
    /// Takes the first column of the first row, whatever its name. When no row comes back, the ?.
    /// passes null on to J.S.
    /// </summary>
    public string V(string sql, params object[] a) { return J.S(db.Get(sql, a)?.Values.First()); }
}

// SambaPOS paketi içe aktarımı (VelreNex'in rotası ve /iceaktar komutu), aynı paketin ikinci kez
// aktarılması, hatalı paketler, kendi biçimiyle dışa ve içe aktarma, SambaPOS ekranlarının geri getirilmesi.
[Collection("WebPos")]
public class AktarmaTests
{
    /// <summary>
    /// xUnit creates a new test-class instance per test, so each test gets its own environment and
    /// a fresh login token.
    /// </summary>
    readonly YonetimOrtami o = new YonetimOrtami();

    /// <summary>
    /// Gathers rows into a List&lt;object&gt; so that every table is a list, including the empty
    /// ones made with R().
    /// </summary>
    static List<object> R(params object[] satirlar) { return satirlar.ToList(); }
    internal static Dictionary<string, object> Paket()
    {
        // The rows refer to each other by source ids. Portion 11 belongs to item 1 and has an
        // untagged price and a "Paket" price. Entities 100 and 101 are of type 5 and are placed on
        // screen 7. Customer 200 holds two numbers in one Telefon value, separated by " / ".
        // Permission Value is 0 for MakePayment and 1 for MakeDiscount. Printer map 1 sends group
        // Kebap to printer 1. Map 2 ("*") belongs to the bill job that the AppAction names. The
        // category header holds a literal backslash-r sequence.
        var tb = J.Obj(
            "MenuItems", R(J.Obj("Id", 1, "Name", "Adana", "GroupCode", "Kebap", "Barcode", "", "Tag", ""), J.Obj("Id", 2, "Name", "Ayran", "GroupCode", "İçecek", "Barcode", "869", "Tag", "")),
            "MenuItemPortions", R(J.Obj("Id", 11, "MenuItemId", 1, "Name", "Normal", "Multiplier", 1), J.Obj("Id", 12, "MenuItemId", 2, "Name", "Normal", "Multiplier", 0)),
            "MenuItemPrices", R(J.Obj("Id", 1, "MenuItemPortionId", 11, "PriceTag", "", "Price", 250), J.Obj("Id", 2, "MenuItemPortionId", 11, "PriceTag", "Paket", "Price", 270), J.Obj("Id", 3, "MenuItemPortionId", 12, "PriceTag", "", "Price", 30)),
            "ScreenMenus", R(J.Obj("Id", 1, "Name", "Menü")),
            "ScreenMenuCategories", R(J.Obj("Id", 1, "ScreenMenuId", 1, "Name", "Kebaplar", "Header", "Sıcak\\rKebaplar", "MainButtonColor", "#FF336699", "SortOrder", 1, "ColumnCount", 4, "MostUsedItemsCategory", false)),
            "ScreenMenuItems", R(J.Obj("Id", 1, "ScreenMenuCategoryId", 1, "MenuItemId", 1, "Name", "Adana", "Header", "", "ButtonColor", "", "SortOrder", 1, "AutoSelect", false, "OrderTags", "")),
            "EntityTypes", R(J.Obj("Id", 5, "Name", "Masalar", "EntityName", "Masa", "SortOrder", 0), J.Obj("Id", 6, "Name", "Müşteriler", "EntityName", "Müşteri", "SortOrder", 1)),
            "EntityCustomFields", R(J.Obj("Id", 1, "EntityTypeId", 6, "Name", "Telefon", "Hidden", false, "SortOrder", 0), J.Obj("Id", 2, "EntityTypeId", 6, "Name", "Gizli", "Hidden", true, "SortOrder", 1)),
            "Entities", R(J.Obj("Id", 100, "EntityTypeId", 5, "Name", "S1", "CustomData", "", "Notes", ""), J.Obj("Id", 101, "EntityTypeId", 5, "Name", "S2", "CustomData", null, "Notes", ""),
                J.Obj("Id", 200, "EntityTypeId", 6, "Name", "Ali Veli", "CustomData", "[{\"Name\":\"Telefon\",\"Value\":\"0532 111 22 33 / 0533 444 55 66\"}]", "Notes", "")),
            "EntityStateValues", R(),
            "EntityScreens", R(J.Obj("Id", 7, "Name", "Salon", "EntityTypeId", 5, "TicketTypeId", 1, "DisplayMode", 0, "ColumnCount", 6, "SortOrder", 0, "StateFilter", "", "Layout", "", "BackgroundColor", "")),
            "EntityScreenItems", R(J.Obj("Id", 1, "EntityScreenId", 7, "EntityId", 100, "SortOrder", 1), J.Obj("Id", 2, "EntityScreenId", 7, "EntityId", 101, "SortOrder", 2)),
            "EntityScreenMaps", R(J.Obj("Id", 1, "EntityScreenId", 7, "DepartmentId", 0, "Visibility", 0)),
            "Widgets", R(J.Obj("Id", 1, "EntityScreenId", 7, "Name", "Saat", "CreatorName", "Label", "Properties", "{}")),
            "TicketTypes", R(J.Obj("Id", 1, "Name", "Adisyon", "ScreenMenuId", 1, "SortOrder", 0)),
            "EntityTypeAssignments", R(J.Obj("Id", 1, "TicketTypeId", 1, "EntityTypeId", 6, "SortOrder", 1), J.Obj("Id", 2, "TicketTypeId", 1, "EntityTypeId", 5, "SortOrder", 0)),
            "Departments", R(J.Obj("Id", 1, "Name", "Salon", "TicketTypeId", 1, "SortOrder", 0, "PriceTag", "", "ScreenMenuId", 1)),
            "States", R(),
            "PaymentTypes", R(J.Obj("Id", 1, "Name", "Nakit", "ButtonColor", "", "SortOrder", 0), J.Obj("Id", 2, "Name", "Kredi Kartı", "ButtonColor", "", "SortOrder", 1)),
            "CalculationTypes", R(J.Obj("Id", 1, "Name", "İndirim", "CalculationMethod", 0, "Amount", 10, "MaxAmount", 0, "DecreaseAmount", true, "UsePlainSum", false, "ToggleCalculation", false, "SortOrder", 0)),
            "CalculationSelectors", R(J.Obj("Id", 1, "Name", "İndirimler", "ButtonHeader", "", "SortOrder", 0)),
            "CalculationSelectorCalculationTypes", R(J.Obj("CalculationSelector_Id", 1, "CalculationType_Id", 1)),
            "UserRoles", R(J.Obj("Id", 1, "Name", "Admin", "IsAdmin", true), J.Obj("Id", 2, "Name", "Servis", "IsAdmin", false)),
            "Permissions", R(J.Obj("Id", 1, "UserRoleId", 2, "Name", "MakePayment", "Value", 0), J.Obj("Id", 2, "UserRoleId", 2, "Name", "MakeDiscount", "Value", 1)),
            "Users", R(J.Obj("Id", 1, "Name", "Samba Admin", "PinCode", "9999", "UserRole_Id", 1), J.Obj("Id", 2, "Name", "Garson Ali", "PinCode", "1111", "UserRole_Id", 2)),
            "Printers", R(J.Obj("Id", 1, "Name", "Mutfak", "ShareName", "MUTFAK-YZ", "PrinterType", 0, "CharsPerLine", 42), J.Obj("Id", 2, "Name", "Kasa", "ShareName", "KASA-YZ", "PrinterType", 0, "CharsPerLine", 48)),
            "PrintJobs", R(J.Obj("Id", 1, "Name", "Mutfak Siparişi"), J.Obj("Id", 2, "Name", "Hesap Yazdır")),
            "PrinterMaps", R(J.Obj("Id", 1, "PrintJobId", 1, "PrinterId", 1, "MenuItemGroupCode", "Kebap", "MenuItemId", 0, "TicketTypeId", 0, "DepartmentId", 0),
                J.Obj("Id", 2, "PrintJobId", 2, "PrinterId", 2, "MenuItemGroupCode", "*", "MenuItemId", 0, "TicketTypeId", 0, "DepartmentId", 0)),
            "AppActions", R(J.Obj("Id", 1, "ActionType", "ExecutePrintJob", "Name", "Hesap", "Parameter", "PrintJobName=Hesap Yazdır")),
            "Numerators", R(J.Obj("Id", 1, "Name", "Adisyon Sayacı", "Number", 500)),
            "ProgramSettingValues", R(J.Obj("Id", 1, "Name", "Kur", "Value", "1")),
            "WorkPeriods", R(J.Obj("Id", 1, "StartDate", "2026-01-05T08:00:00", "EndDate", "2026-01-05T23:00:00")),
            "Tickets", R(J.Obj("Id", 1, "TicketNumber", 41, "Date", "2026-01-05T12:00:00", "IsClosed", true, "TotalAmount", 280, "RemainingAmount", 0, "TicketTypeId", 1, "DepartmentId", 1,
                "TicketTags", "[{\"TN\":\"Kişi\",\"TV\":\"2\"}]", "TicketStates", "[{\"S\":\"Status\",\"V\":\"Paid\"}]")),
            "Orders", R(J.Obj("Id", 1, "TicketId", 1, "MenuItemId", 1, "MenuItemName", "Adana", "PortionName", "Normal", "Price", 250, "Quantity", 1, "CalculatePrice", true,
                "OrderTags", "[{\"TN\":\"Seçenek\",\"TV\":\"Acılı\",\"PR\":0,\"Q\":1}]"), J.Obj("Id", 2, "TicketId", 1, "MenuItemId", 2, "MenuItemName", "Ayran", "Price", 30, "Quantity", 1, "CalculatePrice", true)),
            "Payments", R(J.Obj("Id", 1, "TicketId", 1, "PaymentTypeId", 1, "Name", "Nakit", "Amount", 280, "TenderedAmount", 300, "Date", "2026-01-05T12:30:00")),
            "Calculations", R(),
            "TicketEntities", R(J.Obj("Ticket_Id", 1, "EntityTypeId", 5, "EntityId", 100, "EntityName", "S1")));
        // selectedTables lists every key of tb, so every table is selected. sourceKey is the same
        // on every call, which is how the repeat-import test gets its second package treated as
        // coming from the same source.
        return J.Obj("format", "ensaripos-samba-v1", "source", "SambaPOS 5", "includeCustomers", true, "selectedTables", tb.Keys.Cast<object>().ToList(),
            "sourceKey", new string('a', 64), "tables", tb);
    }
    // VelreNex'in gönderdiği gövde: paket metni olduğu gibi {"mode":"replace","package":…} içine konur.
    Dictionary<string, object> Gonder(Dictionary<string, object> pkg, int beklenen = 200)
    {
        // beklenen defaults to 200. The refusal tests pass 400 or 409 and then read the error from
        // the returned dictionary.
        return o.Api("POST", "/api/admin/import", Encoding.UTF8.GetBytes("{\"mode\":\"replace\",\"package\":" + J.Str(pkg) + "}"), beklenen);
    }
    /// <summary>
    /// Returns the inner tables dictionary, so a test can edit a row of a package before sending
    /// it.
    /// </summary>
    static Dictionary<string, object> Tablo(Dictionary<string, object> pkg) { return J.DD(pkg["tables"]); }

    [Fact]
    public void PaketRotadanAktarilir()
    {
        // The summary maps Turkish labels to the count or value of each imported kind.
        var sum = J.DD(Gonder(Paket())["summary"]);
        // Expected values follow from the package: 2 MenuItems, 2 Users and 1 Ticket.
        Assert.Equal(2, J.Num(sum, "Ürün")); Assert.Equal(2, J.Num(sum, "Kullanıcı")); Assert.Equal(1, J.Num(sum, "Geçmiş adisyon"));
        // Only the Kebap map becomes a kitchen route. The bill printer is reported as "Name
        // (ShareName)".
        Assert.Equal(1, J.Num(sum, "Mutfak yönlendirmesi")); Assert.Equal("Kasa (KASA-YZ)", J.S(sum, "Hesap yazıcısı"));
        // Menü: taban fiyat etiketsiz satırdan, etiketli fiyat portion_prices'a; başlıktaki \r boşluk olur.
        Assert.Equal("250", o.V("SELECT price FROM portions WHERE id=11")); Assert.Equal("270", o.V("SELECT price FROM portion_prices WHERE portion_id=11 AND price_tag='Paket'"));
        // Portion 12 has Multiplier 0 in the package and must come out as 1.
        Assert.Equal("1", o.V("SELECT multiplier FROM portions WHERE id=12")); Assert.Equal("Sıcak Kebaplar", o.V("SELECT name FROM sm_categories WHERE id=1"));
        // Varlık türü alanları uygulamanın okuduğu {name,type} biçiminde; gizli alan yok, Adres eklenir.
        var alanlar = J.LL(J.Parse(o.V("SELECT fields FROM entity_types WHERE name='Müşteriler'"))).Select(J.DD).ToList();
        // Order matters here. Telefon is typed phone, the Hidden field Gizli is dropped, and Adres
        // is added at the end.
        Assert.Equal(new[] { "Telefon:phone", "Adres:text" }, alanlar.Select(a => J.S(a, "name") + ":" + J.S(a, "type")));
        // Tek alandaki iki numara: ikincisi "Telefon 2" olur.
        var ozel = J.DD(J.Parse(o.V("SELECT custom FROM entities WHERE name='Ali Veli'")));
        // The value "0532 … / 0533 …" is split at " / ". The part after it goes to a new "Telefon
        // 2" key.
        Assert.Equal("0532 111 22 33|0533 444 55 66", J.S(ozel, "Telefon") + "|" + J.S(ozel, "Telefon 2"));
        // Bilet türünün varlık türleri ve ekrandaki masalar yerel kimliklerle (SortOrder sırasıyla).
        long masalar = o.N("SELECT id AS n FROM entity_types WHERE name='Masalar'"), musteri = o.N("SELECT id AS n FROM entity_types WHERE name='Müşteriler'");
        // The assignments give the tables type SortOrder 0 and the customers type SortOrder 1, so
        // the list holds the local tables id first. The source ids 5 and 6 must not appear.
        Assert.Equal(masalar + "," + musteri, o.V("SELECT entity_types FROM ticket_types WHERE id=1"));
        // Both screen items of screen 7 must map to the local copies of S1 and S2 under the local
        // tables type id.
        Assert.Equal(2, o.N("SELECT COUNT(*) AS n FROM screen_entities se JOIN entities e ON e.id=se.entity_id WHERE e.name IN ('S1','S2') AND e.type_id=?", masalar));
        // The CalculationSelectorCalculationTypes link row becomes a comma list on the selector;
        // here that is a single id.
        Assert.Equal("1", o.V("SELECT calc_types FROM calc_selectors WHERE id=1"));
        // Yalnız Value 0 olan izinler verilir.
        var yetki = o.V("SELECT perms FROM roles WHERE name='Servis'").Split(',');
        // MakePayment has Value 0, so "pay" is granted. MakeDiscount has Value 1, so "discount" is
        // not.
        Assert.Contains("pay", yetki); Assert.DoesNotContain("discount", yetki);
        // Yazıcılar: mutfak işi Kebap grubunu mutfak yazıcısına yönlendirir, hesap işinin yazıcısı ayara yazılır.
        Assert.Equal("Kebap", o.V("SELECT r.group_code FROM print_routes r JOIN printers p ON p.id=r.printer_id WHERE p.device='MUTFAK-YZ'"));
        // The setting stores the bill printer's local id as text, which is why it is compared
        // against V's string result.
        Assert.Equal(o.V("SELECT id FROM printers WHERE device='KASA-YZ'"), o.db.Setting("print_bill_printer", ""));
        // Geçmiş: etiket, durum ve sipariş etiketleri uygulamanın biçiminde; sayaç ileri alınır.
        Assert.Equal("[{\"s\":\"Kişi\",\"v\":\"2\"}]", o.V("SELECT tags FROM tickets WHERE number=41"));
        // The order tag TN/TV pairs are rewritten into objects that carry a Tag key.
        Assert.Contains("\"Tag\":\"Acılı\"", o.V("SELECT tags FROM orders WHERE name='Adana'"));
        // The numerator value 500 goes into seq_ticket. A program setting named Kur is stored
        // under the key ps_Kur.
        Assert.Equal("500", o.db.Setting("seq_ticket", "")); Assert.Equal("1", o.db.Setting("ps_Kur", ""));
        // Yedek alınır ve kimliği aktarım kaydında durur; yönetici PIN'i ve aktarılan PIN'ler girer.
        var yedek = o.V("SELECT backup_id FROM samba_import_batches");
        // The backup path is DataDir/yedek/aktarim/<tenant>/<backup_id>.bin. The backup id is the
        // failure message, so it shows which file was missing.
        Assert.True(File.Exists(Path.Combine(Tenants.DataDir, "yedek", "aktarim", o.kod, yedek + ".bin")), yedek);
        // The administrator PIN 1234 and the imported waiter PIN 1111 must both sign in after the
        // import.
        Assert.NotEmpty(o.Giris("1234")); Assert.NotEmpty(o.Giris("1111"));
    }

    [Fact]
    public void KomutSatirindanAktarilir()
    {
        // The package is written without a byte order mark, because UTF8Encoding(false) does not
        // emit one.
        var dosya = Path.Combine(Tenants.DataDir, o.kod + ".json");
        File.WriteAllText(dosya, J.Str(Paket()), new UTF8Encoding(false));
        // The command reads the data dir, root and tenant from Program.Opts. The finally block
        // removes them even when the assert fails, so later tests in the collection do not see
        // them.
        Program.Opts["data"] = Tenants.DataDir; Program.Opts["root"] = Tenants.BaseDir; Program.Opts["isletme"] = o.kod;
        // An exit code of 0 means the import succeeded.
        try { Assert.Equal(0, App.IceAktarCli(dosya)); }
        finally { Program.Opts.Remove("data"); Program.Opts.Remove("root"); Program.Opts.Remove("isletme"); }
        // Reopens the tenant database so the checks below read through a new handle after the
        // command's changes.
        o.db = Tenants.Open(o.kod);
        // The command writes its summary to samba-aktarim.txt in "Label: count" lines.
        Assert.Contains("Ürün: 2", File.ReadAllText(Path.Combine(Tenants.DataDir, "samba-aktarim.txt")));
        Assert.Equal(2, o.N("SELECT COUNT(*) AS n FROM menu_items"));
    }

    [Fact]
    public void AyniPaketIkinciKezTekrarlamaz()
    {
        Gonder(Paket());
        // İlk aktarımın açık adisyonu ikincide önce silinir; aynı kaynak anahtarı tek kayıt kalır.
        o.db.Run("UPDATE tickets SET is_closed=0");
        var sum = J.DD(Gonder(Paket())["summary"]);
        // The second run still reports one ticket, and every count below stays at 1, so nothing is
        // duplicated.
        Assert.Equal(1, J.Num(sum, "Geçmiş adisyon"));
        Assert.Equal(1, o.N("SELECT COUNT(*) AS n FROM tickets")); Assert.Equal(1, o.N("SELECT COUNT(*) AS n FROM samba_import_batches"));
        Assert.Equal(1, o.N("SELECT COUNT(*) AS n FROM entities WHERE name='S1'"));
        Assert.Equal(1, o.N("SELECT COUNT(*) AS n FROM entities WHERE name='Ali Veli'"));
        Assert.Equal(1, o.N("SELECT COUNT(*) AS n FROM print_routes"));
    }

    [Fact]
    public void HataliPaketHicbirSeyDegistirmez()
    {
        // Baseline count. Each refusal below must leave this count unchanged.
        long urun = o.N("SELECT COUNT(*) AS n FROM menu_items");
        // Adisyonu pakette olmayan sipariş: 400, işlem geri alınır, yedek dosyası kalmaz.
        var pkg = Paket(); J.LL(Tablo(pkg)["Orders"]).Select(J.DD).First()["TicketId"] = 99;
        Assert.Contains("bulunmayan adisyon", J.S(Gonder(pkg, 400), "error"));
        Assert.Equal(urun, o.N("SELECT COUNT(*) AS n FROM menu_items"));
        var klasor = Path.Combine(Tenants.DataDir, "yedek", "aktarim", o.kod);
        // Either the backup folder was never created, or the backup taken during the failed import
        // was removed.
        Assert.True(!Directory.Exists(klasor) || Directory.GetFiles(klasor).Length == 0);
        // Açık adisyon varken 409; tablosuz paket 400.
        o.db.Run("INSERT INTO tickets(number,is_closed,total) VALUES(7,0,10)");
        Gonder(Paket(), 409);
        // With the open ticket still present, a package that has only the format and no tables
        // gets 400.
        Gonder(J.Obj("format", "ensaripos-samba-v1"), 400);
        Assert.Equal(urun, o.N("SELECT COUNT(*) AS n FROM menu_items"));
    }

    [Fact]
    public void KendiBicimiDisaVeIceAktarilir()
    {
        // Sets a caller ID key before export, to check afterwards that import does not bring it
        // back.
        o.db.SetSetting("callerid_key", "yerel");
        // The export is the application's own format, "ensaripos-v1". It is sent unchanged to the
        // same import route.
        var disari = o.Api("GET", "/api/admin/export", null);
        Assert.Equal("ensaripos-v1", J.S(disari, "format"));
        long urun = o.N("SELECT COUNT(*) AS n FROM menu_items");
        // Changes data on purpose after the export: the items are deleted, and the name and the
        // caller ID key are changed.
        o.db.Run("DELETE FROM menu_items"); o.db.SetSetting("name", "Değişti"); o.db.SetSetting("callerid_key", "sonra");
        var sum = J.DD(Gonder(disari)["summary"]);
        // In this format the summary is keyed by table name rather than by Turkish label.
        Assert.Equal(urun, J.Num(sum, "menu_items"));
        Assert.Equal(urun, o.N("SELECT COUNT(*) AS n FROM menu_items"));
        // The name comes back as the exported value "Test", while the caller ID key below keeps
        // the value set after the export.
        Assert.Equal("Test", o.db.Setting("name", ""));
        // Caller ID ayarları bu kurulumun kalır; yönetici PIN'i yine girer.
        Assert.Equal("sonra", o.db.Setting("callerid_key", ""));
        Assert.NotEmpty(o.Giris("1234"));
    }

    [Fact]
    public void SambaEkranlariGeriGelirVePanoBulunur()
    {
        Gonder(Paket());
        // samba_id keeps the package's screen Id 7, which is how the test finds the local screen.
        long ekran = o.N("SELECT id AS n FROM entity_screens WHERE samba_id=7");
        // Closes the screen and then empties it, so the restore call below has both the closed
        // flag and the items to repair.
        o.Api("POST", "/api/admin/ekran-durum", J.Obj("id", ekran, "acik", false));
        o.db.Run("DELETE FROM screen_entities WHERE screen_id=?", ekran);
        // The restore call reports how many screens it brought back, here the one screen from the
        // package.
        Assert.Equal(1, J.Num(o.Api("POST", "/api/admin/samba-ekranlar", null), "ekran"));
        Assert.Equal(0, o.N("SELECT kapali AS n FROM entity_screens WHERE id=?", ekran));
        Assert.Equal(2, o.N("SELECT COUNT(*) AS n FROM screen_entities WHERE screen_id=?", ekran));
        // Gösterge ekranı SambaPOS ekran numarasıyla kendi panosunu bulur.
        var pano = o.Api("GET", "/api/dashboard?id=" + ekran, null);
        // The package's only widget, "Saat", was attached to screen 7, so it must be the first
        // widget on the dashboard.
        Assert.Equal("Saat", J.S(J.DD(J.LL(pano["widgets"]).First()), "name"));
    }
}
