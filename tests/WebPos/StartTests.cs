/*
 * Runs the server executable in its own process through the shared Ortam fixture and tests it over
 * HTTP. The server and its PIN are shared by all tests in the class. Kendi_pinini_degistirir
 * therefore writes the new PIN back into Ortam.Pin, and tests that run after it log in with that
 * value. The command-line tests instead start separate processes, through Sunucu.Calistir or a
 * second Sunucu on a fresh data folder, so they never touch the fixture's data. Adisyon, Ode and
 * Fis chain together: they create a one-line ticket, pay it in cash, and poll the receipt queue
 * until that ticket's receipt reaches a wanted state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Alfa;
using WebPos;
using Xunit;

// Sunucu README'deki başlatma komutuyla (DalnoTec.exe /console) ayrı süreçte: ilk açılış, PIN girişi, oturum işleri,
// ÖKC kuyruğu (deneme kasası ve PriteRa köprüsü); ardından komut satırı anahtarları.
public class StartTests : IClassFixture<StartTests.Ortam>
{
    /// <summary>
    /// Holds the single server process that the class fixture gives every test. It is disposed
    /// once, after the last test.
    /// </summary>
    public class Ortam : IDisposable
    {
        public readonly Sunucu S = new Sunucu("");
        /// <summary>
        /// Pin is mutable, because the PIN-change test alters the login PIN on the shared server
        /// and later tests must use the new one.
        /// </summary>
        public string Pin = "1234";
        public void Dispose() { S.Dispose(); }
    }
    readonly Ortam o; readonly Sunucu s;
    public StartTests(Ortam o) { this.o = o; s = o.S; }

    [Fact]
    public void Ilk_acilis_restoran_olusturur_ve_kurulum_sihirbazi_kapali()
    {
        var info = s.Api("/api/info", null);
        Assert.False(J.IsTrue(info, "setup"));
        Assert.Equal("restoran", J.S(J.DD(J.Get(info, "single")), "code"));
        Assert.Equal("Dahili", J.S(info, "db"));
        // Sihirbaz sırası: bağlantı testi, sonra kurulum; işletme varken ikisi de reddedilir.
        s.Api("/api/setup/test", null, J.Obj("mode", "sqlite"), 403);
        s.Api("/api/setup", null, J.Obj("name", "X", "pin", "5555"), 409);
        var t = s.Api("/api/tenant", null);
        Assert.Equal("MimeroPOS Gelişmiş Web", J.S(t, "app"));
        Assert.Equal("Restoran", J.S(t, "name"));
    }

    [Fact]
    public void Pin_girisi_hatali_pin_ve_kilitlenme()
    {
        // A wrong PIN for the existing tenant gives 401 with the "PIN hatalı." message.
        Assert.Equal("PIN hatalı.", J.S(s.Api("/api/login", null, J.Obj("tenant", "restoran", "pin", "0000"), 401), "error"));
        // Aynı adres ve işletme için 6 hatadan sonra 429.
        for (int i = 0; i < 6; i++) s.Api("/api/login", null, J.Obj("tenant", "kilit", "pin", "1"), 404);
        Assert.Contains("Çok fazla hatalı deneme", J.S(s.Api("/api/login", null, J.Obj("tenant", "kilit", "pin", "1"), 429), "error"));
        // The login right after the lockout uses an empty tenant and succeeds. This shows the lock
        // is bound to the tenant it counted, and that an empty tenant resolves to the only tenant,
        // restoran.
        var r = s.Api("/api/login", null, J.Obj("tenant", "", "pin", o.Pin));
        Assert.Equal("restoran", J.S(r, "tenant"));
        // Session tokens are expected to be exactly 48 characters long.
        Assert.True(J.S(r, "token").Length == 48);
    }

    [Fact]
    public void Oturum_acilis_olaylar_ozet_cihaz_ve_cikis()
    {
        var tok = s.Giris(o.Pin);
        var b = s.Api("/api/bootstrap", tok);
        Assert.NotEmpty(J.LL(J.Get(b, "paymentTypes")));
        var cihaz = s.Api("/api/cihaz/beat", tok, J.Obj("id", "test-cihaz-01", "view", "pos", "agent", "test"));
        Assert.Equal("Sunucu bilgisayarı", J.S(cihaz, "name"));
        // Olay akışı: açılınca "hello", adisyon değişince "tickets".
        var istek = (HttpWebRequest)WebRequest.Create(s.Adres + "/api/events?token=" + tok); istek.Proxy = null;
        using (var yanit = istek.GetResponse())
        {
            Assert.StartsWith("text/event-stream", yanit.ContentType);
            var okur = new StreamReader(yanit.GetResponseStream(), Encoding.UTF8);
            var gelen = new StringBuilder();
            // The reader thread appends every stream line under a lock on gelen. Its empty catch
            // ends the thread quietly once the request is aborted, and IsBackground keeps it from
            // holding the test process open.
            var oku = new Thread(() => { try { string l; while ((l = okur.ReadLine()) != null) lock (gelen) gelen.AppendLine(l); } catch { } }) { IsBackground = true };
            oku.Start();
            // A work period is started first so that saving the ticket is allowed; that save is
            // what raises the tickets event.
            s.Http("POST", "/api/workperiod/start", tok, J.Obj("desc", ""));
            Adisyon(tok, 10);
            var son = DateTime.UtcNow.AddSeconds(15);
            while (!Icerir(gelen, "event: tickets") && DateTime.UtcNow < son) Thread.Sleep(100);
            Assert.True(Icerir(gelen, "event: hello") && Icerir(gelen, "event: tickets"), gelen.ToString());
            // Aborting the request closes the stream, which ends the reader thread's loop.
            istek.Abort();
        }
        var ozet = s.Api("/api/ozet", tok);
        // The summary must show a work period with a positive id and at least one open ticket.
        Assert.True(J.Num(J.DD(J.Get(ozet, "workPeriod")), "id") > 0 && J.Num(J.DD(J.Get(ozet, "open")), "tickets") >= 1, J.Str(ozet));
        s.Api("/api/logout", tok, J.Obj());
        // After logout the same token is rejected with 401.
        Assert.Equal(401, s.Http("GET", "/api/bootstrap", tok, null).Item1);
    }
    static bool Icerir(StringBuilder b, string x) { lock (b) return b.ToString().Contains(x); }

    [Fact]
    public void Kendi_pinini_degistirir()
    {
        var tok = s.Giris(o.Pin);
        // Choosing 1234 again is refused with 400 and the message asking for a PIN other than
        // 1234.
        Assert.Equal("1234 dışında bir PIN seçin.", J.S(s.Api("/api/me/pin", tok, J.Obj("pin", "1234"), 400), "error"));
        s.Api("/api/me/pin", tok, J.Obj("pin", "4321"));
        // Writes the new PIN into the shared fixture so later tests in this class can still log
        // in.
        o.Pin = "4321";
        s.Api("/api/login", null, J.Obj("tenant", "restoran", "pin", "1234"), 401);
        Assert.NotEmpty(s.Giris("4321"));
    }

    // Güvenlik duvarı kuralı netsh ile eklenir; ikinci istek kuralı bulur ve yenisini eklemez.
    [Fact]
    public void Guvenlik_duvari_bir_kez_acilir()
    {
        var tok = s.Giris(o.Pin);
        // The first call reports already as false because it adds the rule; the second call
        // reports it as present.
        Assert.False(J.IsTrue(s.Api("/api/cihaz/firewall", tok, J.Obj()), "already"));
        Assert.True(J.IsTrue(s.Api("/api/cihaz/firewall", tok, J.Obj()), "already"));
        // The stub tool records the rule in the winstub/firewall file under the data folder, and
        // that record must name the server's port.
        Assert.Contains("localport=" + s.Port, File.ReadAllText(Path.Combine(s.Veri, "winstub", "firewall")));
    }

    /// <summary>
    /// Takes the first department from bootstrap and saves one "Çay" line with qty 1, so the ticket
    /// total equals tutar. Returns the new ticket id.
    /// </summary>
    long Adisyon(string tok, double tutar)
    {
        var b = s.Api("/api/bootstrap", tok);
        var dep = J.DD(J.LL(J.Get(b, "departments"))[0]);
        var r = s.Api("/api/tickets/save", tok, J.Obj("departmentId", J.Num(dep, "id"),
            "orders", new List<object> { J.Obj("name", "Çay", "price", tutar, "qty", 1.0) }));
        return (long)J.Num(r, "id");
    }
    /// <summary>
    /// Pays the whole amount with the payment type named "Nakit", so the ticket is fully paid and
    /// enters the receipt queue.
    /// </summary>
    long Ode(string tok, double tutar)
    {
        var id = Adisyon(tok, tutar);
        var nakit = J.LL(J.Get(s.Api("/api/bootstrap", tok), "paymentTypes")).Select(J.DD).First(x => J.S(x, "name") == "Nakit");
        s.Api("/api/tickets/pay", tok, J.Obj("id", id, "paymentTypeId", J.Num(nakit, "id"), "amount", tutar));
        return id;
    }
    /// <summary>
    /// Polls /api/okc every 500 ms for up to 60 seconds until the receipt for ticket id has the
    /// given durum. On timeout it fails with the last receipt seen, or null.
    /// </summary>
    Dictionary<string, object> Fis(string tok, long id, string durum)
    {
        var son = DateTime.UtcNow.AddSeconds(60); Dictionary<string, object> f = null;
        while (DateTime.UtcNow < son)
        {
            f = J.LL(J.Get(s.Api("/api/okc", tok), "fisler")).Select(J.DD).FirstOrDefault(x => (long)J.Num(x, "ticketId") == id);
            if (f != null && J.S(f, "durum") == durum) return f;
            Thread.Sleep(500);
        }
        Assert.Fail("fiş " + durum + " olmadı: " + J.Str(f));
        return null;
    }

    // ÖKC: kapanan adisyon kuyruğa girer; deneme kasası ve gerçek köprü (PriteRa + yazar kasa yerine geçen stubs/Inpos) basar.
    [Fact]
    public void Okc_kuyrugu_deneme_kasasi_ve_inpos_koprusu()
    {
        var tok = s.Giris(o.Pin);
        s.Http("POST", "/api/workperiod/start", tok, J.Obj("desc", ""));
        // Test mode needs no device, so a paid ticket's receipt is expected to reach "basildi" on
        // its own.
        s.Api("/api/okc/ayar", tok, J.Obj("aktif", true, "mod", "test"));
        var f1 = Fis(tok, Ode(tok, 25), "basildi");
        Assert.Equal(25, J.Num(f1, "tutar"));
        Assert.Equal("test", J.S(f1, "mod"));

        // A free local port is given to the bridge as the register's address, and the test then
        // plays the register by connecting to it.
        int port = Sunucu.BosPort();
        s.Api("/api/okc/ayar", tok, J.Obj("aktif", true, "mod", "inpos", "seri", "AB0123456789", "ip", "127.0.0.1", "port", port));
        // Yazar kasa, köprünün dinlediği porta bağlanan cihazdır.
        var kasa = new TcpClient(); var son = DateTime.UtcNow.AddSeconds(60);
        // Retries the connection every 500 ms and fails once 60 seconds pass without the bridge
        // listening on that port.
        while (!kasa.Connected) { try { kasa.Connect("127.0.0.1", port); } catch { Assert.True(DateTime.UtcNow < son, "köprü dinlemiyor"); Thread.Sleep(500); } }
        using (kasa)
        {
            son = DateTime.UtcNow.AddSeconds(60);
            // The receipt is paid only after /api/okc reports the bridge as connected, so it goes
            // through the register connection.
            while (!J.IsTrue(s.Api("/api/okc", tok), "bagli")) { Assert.True(DateTime.UtcNow < son, "köprü bağlanmadı"); Thread.Sleep(500); }
            var f2 = Fis(tok, Ode(tok, 40), "basildi");
            Assert.Equal("inpos", J.S(f2, "mod"));
            // Receipts printed through the bridge carry a receipt number of at least 1, which test
            // mode is not checked for.
            Assert.True(J.Num(f2, "fisNo") >= 1);
            Assert.Equal(40, J.Num(f2, "tutar"));
        }
    }

    // ---- komut satırı anahtarları ----
    [Fact]
    public void Kiraci_ve_ornek_anahtarlari_isletme_acar()
    {
        // The /kiraci switch takes "code:name". /ornek adds the demo tenant, which /api/info then
        // flags as demo.
        using (var k = new Sunucu("/kiraci:\"sube:İkinci Şube\" /ornek"))
        {
            Assert.Equal("İkinci Şube", J.S(k.Api("/api/tenant?code=sube", null), "name"));
            Assert.Equal("Demo Restoran", J.S(k.Api("/api/tenant?code=demo", null), "name"));
            Assert.True(J.IsTrue(k.Api("/api/info", null), "demo"));
            // When tenants are created by switches, no default restoran tenant exists, so asking
            // for it returns 404.
            Assert.Equal(404, k.Http("GET", "/api/tenant?code=restoran", null, null).Item1);
        }
    }

    [Fact]
    public void Sifir_yeni_isletme_acip_eskileri_kapatir()
    {
        // A fresh data folder lets the first /sifir run start from nothing and the second run find
        // one tenant to close.
        var veri = Sunucu.YeniKlasor("wp-sifir");
        var r1 = Sunucu.Calistir("/sifir:\"Yeni Lokanta\"", veri);
        Assert.True(r1.Item1 == 0, r1.Item2);
        var r2 = Sunucu.Calistir("/sifir:\"Yeni Lokanta\"", veri);
        // The second run creates isletme-2 and names the tenant it closed.
        Assert.Contains("Sifir isletme olusturuldu: isletme-2 (Yeni Lokanta); kapatilan: isletme", r2.Item2);
        using (var m = new SqliteVt(Path.Combine(veri, "master.db"), veri))
            Assert.Equal("isletme:Yeni Lokanta (eski):0|isletme-2:Yeni Lokanta:1", string.Join("|", m.All("SELECT code,name,active FROM tenants ORDER BY id").Select(x => x["code"] + ":" + x["name"] + ":" + x["active"])));
        // Yeni işletmenin yerleşik ekranları (sunucu yeniden açılınca da birer kez); Ayarlar'daki ad girişe ve müşteri ekranına ulaşır.
        using (var k = new Sunucu("", veri))
        {
            var tok = k.Giris("1234");
            var ekranlar = J.LL(J.Get(k.Api("/api/bootstrap", tok), "screens")).Select(x => J.S(J.DD(x), "mode")).ToList();
            // Each built-in screen mode must occur exactly once, so starting a server on the same
            // folder again must not add duplicate screens.
            foreach (var mod in new[] { "grid", "paket", "rezervasyon", "adisyonlar", "gider" }) Assert.True(ekranlar.Count(x => x == mod) == 1, mod + ": " + string.Join(",", ekranlar));
            // Renames the business through the admin settings route. The three checks below read
            // the new name back from info, from the tenant lookup and from the customer screen.
            k.Api("/api/admin/ayarlar", tok, J.Obj("ayarlar", J.Obj("name", "Deneme Ocakbaşı")));
            Assert.Equal("Deneme Ocakbaşı", J.S(J.DD(J.Get(k.Api("/api/info", null), "single")), "name"));
            Assert.Equal("Deneme Ocakbaşı", J.S(k.Api("/api/tenant?code=isletme-2", null), "name"));
            Assert.Equal("Deneme Ocakbaşı", J.S(k.Api("/api/musteri-ekrani/liste", null), "isletme"));
        }
    }

    [Fact]
    public void Gecis_eski_veriyi_bir_kez_tasir()
    {
        // Builds an older data layout by hand: master.db with a tenants row for "eski", and
        // t/eski/pos.db with a settings table, an extra table and user_version 3.
        var kaynak = Sunucu.YeniKlasor("wp-eski"); var veri = Sunucu.YeniKlasor("wp-gecis");
        using (var m = new SqliteVt(Path.Combine(kaynak, "master.db"), kaynak))
        {
            m.Exec("CREATE TABLE tenants(id INTEGER PRIMARY KEY, code TEXT, name TEXT, created_at TEXT, active INTEGER)");
            m.Run("INSERT INTO tenants(code,name,created_at,active) VALUES('eski','Eski Lokanta','2025-01-01T10:00:00',1)");
        }
        Directory.CreateDirectory(Path.Combine(kaynak, "t", "eski"));
        using (var t = new SqliteVt(Path.Combine(kaynak, "t", "eski", "pos.db"), kaynak))
        {
            t.Exec("CREATE TABLE settings(k TEXT PRIMARY KEY, v TEXT); CREATE TABLE eski_tablo(x INTEGER)");
            t.Run("INSERT INTO settings(k,v) VALUES('name','Eski Lokanta')");
            t.UserVersion = 3;
        }
        var r = Sunucu.Calistir("/gecis /kaynak:\"" + kaynak + "\"", veri);
        // A successful run exits 0, prints "Gecis tamam" and mentions the extra table eski_tablo
        // in its output.
        Assert.True(r.Item1 == 0 && r.Item2.Contains("Gecis tamam") && r.Item2.Contains("eski_tablo"), r.Item2);
        // The tenant database is copied into the target folder under the same t/eski/pos.db path,
        // with the settings rows intact.
        using (var t = new SqliteVt(Path.Combine(veri, "t", "eski", "pos.db"), veri))
            Assert.Equal("Eski Lokanta", t.All("SELECT v FROM settings WHERE k='name'")[0]["v"]);
        // Running the migration again on the same target is refused with the "already done"
        // message.
        Assert.Contains("Gecis yapilmadi: Geçiş daha önce yapılmış", Sunucu.Calistir("/gecis /kaynak:\"" + kaynak + "\"", veri).Item2);
    }

    [Fact]
    public void Iceaktar_paketi_komut_satirindan_aktarir()
    {
        var veri = Sunucu.YeniKlasor("wp-ice");
        var dosya = Path.Combine(veri, "paket.json");
        File.WriteAllText(dosya, J.Str(AktarmaTests.Paket()), Encoding.UTF8);
        // The import switch reads the package file and must exit 0 with the completion message.
        var r = Sunucu.Calistir("/iceaktar:\"" + dosya + "\"", veri);
        Assert.True(r.Item1 == 0 && r.Item2.Contains("SambaPOS aktarımı tamam"), r.Item2);
        // A successful import leaves a samba-aktarim.txt file in the data folder.
        Assert.True(File.Exists(Path.Combine(veri, "samba-aktarim.txt")));
        // A missing package file ends the run with exit code 2 and the "file not found" message.
        var hata = Sunucu.Calistir("/iceaktar:\"" + Path.Combine(veri, "yok.json") + "\"", veri);
        Assert.True(hata.Item1 == 2 && hata.Item2.Contains("Aktarım dosyası bulunamadı"), hata.Item2);
    }

    // VelreNex paketi /adres ve EPOS_PIN ile bu sunucuya gönderir (/api/login, /api/admin/import).
    [Fact]
    public void VelreNex_paketi_sunucuya_aktarir()
    {
        using (var k = new Sunucu(""))
        {
            var dosya = Path.Combine(k.Veri, "paket.json");
            File.WriteAllText(dosya, J.Str(AktarmaTests.Paket()), Encoding.UTF8);
            Func<string, Tuple<int, string>> gonder = adres =>
            {
                // Runs the import tool under Mono in silent mode with the package path, the server
                // address and the tenant restoran. The PIN is passed through the EPOS_PIN
                // variable, not on the command line.
                var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(Sunucu.Depo(), "VelreNex", "bin", "Debug", "VelreNex.exe") + "\" /sessiz /json:\"" + dosya + "\" /adres:" + adres + " /isletme:restoran")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, StandardOutputEncoding = Encoding.UTF8 };
                psi.EnvironmentVariables["EPOS_PIN"] = "1234"; psi.EnvironmentVariables["LANG"] = "C.UTF-8";
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // Closing standard input means any read of input by the tool gets end of
                    // stream instead of waiting forever.
                    p.StandardInput.Close();
                    var cikti = p.StandardOutput.ReadToEnd();
                    // Allows the tool up to 120 seconds to finish before the test fails.
                    Assert.True(p.WaitForExit(120000));
                    return Tuple.Create(p.ExitCode, cikti);
                }
            };
            var r = gonder(k.Adres);
            // Exit code 0 plus the login line for Restoran show that the tool reached this server
            // and logged in.
            Assert.True(r.Item1 == 0 && r.Item2.Contains("Giriş tamam: Restoran"), r.Item2);
            // Kapalı bir port: bağlantı hatası aracın kendi iletisiyle biter.
            Assert.Contains("HATA: MimeroPOS'a ulaşılamadı: ", gonder("http://127.0.0.1:" + Sunucu.BosPort()).Item2);
            // After the import the tenant's payment types must include "Kredi Kartı".
            var tok = k.Giris("1234", "restoran");
            Assert.Contains("Kredi Kartı", J.LL(J.Get(k.Api("/api/bootstrap", tok), "paymentTypes")).Select(x => J.S(J.DD(x), "name")));
        }
    }

    [Fact]
    public void Install_ve_uninstall_hizmeti_kurar_ve_kaldirir()
    {
        var veri = Sunucu.YeniKlasor("wp-hizmet");
        // The stub service tool keeps each installed service as a file under winstub/services,
        // named after Program.ServiceName.
        var hizmet = Path.Combine(veri, "winstub", "services", WebPos.Program.ServiceName);
        var r = Sunucu.Calistir("/install", veri);
        // /install must exit 0 and print the stub's CreateService success line; the stub file then
        // records the service as running.
        Assert.True(r.Item1 == 0 && r.Item2.Contains("CreateService SUCCESS"), r.Item2);
        Assert.Contains("STATE=RUNNING", File.ReadAllText(hizmet));
        Assert.Equal(0, Sunucu.Calistir("/install", veri).Item1);   // yeniden kurulum eskisini silip kurar
        Assert.Equal(0, Sunucu.Calistir("/uninstall", veri).Item1);
        Assert.False(File.Exists(hizmet));
        // Uninstalling when no service is left must end with a nonzero exit code.
        Assert.NotEqual(0, Sunucu.Calistir("/uninstall", veri).Item1);
    }
}
