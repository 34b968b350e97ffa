/*
 * One Ortam fixture serves every fact in the class: it holds a Sunucu built with "/ornek" and a
 * headless Chromium, and it drives the page over the DevTools WebSocket. Every fact works on the
 * same browser tab and server, so each navigates first and inherits data left by earlier facts.
 * Tokens and API calls go through the Sunucu helpers, either to prepare data or to check what a
 * page saved. Cdp numbers commands with sira and skips unrelated messages. Js evaluates an
 * expression and returns it as text, and Git, Bekle, Tikla and Yaz build on Js by polling until a
 * condition holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Alfa;
using Xunit;

// Sayfalar (WebPos/public): sunucu (DalnoTec.exe /console /ornek: örnek verili "Demo Restoran") ayrı süreçte 127.0.0.1'de başlar, sayfa başsız
// Chromium'da açılır ve DevTools protokolüyle (Runtime.evaluate) kullanıcı gibi sürülür. Sayfa akışı başına bir test.
public class PagesTests : IClassFixture<PagesTests.Ortam>
{
    public class Ortam : IDisposable
    {
        /// <summary>
        /// krom is the browser process, ws the DevTools connection to its page, and sira the last
        /// command id used by Cdp.
        /// </summary>
        Process krom; ClientWebSocket ws; int sira;
        public readonly Sunucu S = new Sunucu("/ornek");
        public string Adres { get { return S.Adres; } }
        string veri { get { return S.Veri; } }
        public Ortam()
        {
            // Chromium: uzaktan hata ayıklama portu stderr'den okunur.
            var profil = Path.Combine(veri, "krom");
            // The CHROMIUM variable overrides the executable. --remote-debugging-port=0 lets the
            // browser choose a port and print it on stderr, and the profile lives under the
            // server's data folder.
            var kp = new ProcessStartInfo(Environment.GetEnvironmentVariable("CHROMIUM") ?? "chromium",
                "--headless --no-sandbox --disable-gpu --disable-dev-shm-usage --disable-background-networking --disable-component-update --disable-sync --no-first-run --remote-debugging-port=0 --user-data-dir=\"" + profil + "\" about:blank")
                { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            krom = Process.Start(kp);
            // Stderr is read line by line for up to 30 seconds; a closed stream ends the loop
            // early so the assert below reports it.
            string wsAdres = null; var bitis = DateTime.UtcNow.AddSeconds(30);
            while (wsAdres == null && DateTime.UtcNow < bitis)
            {
                var satir = krom.StandardError.ReadLine(); if (satir == null) break;
                var m = Regex.Match(satir, @"ws://127\.0\.0\.1:(\d+)/"); if (m.Success) wsAdres = m.Groups[1].Value;
            }
            Assert.True(wsAdres != null, "Chromium açılmadı");
            // Stderr keeps being drained in the background so the browser never stalls on a full
            // pipe.
            new Thread(() => { try { while (krom.StandardError.ReadLine() != null) { } } catch { } }) { IsBackground = true }.Start();
            // /json/list lists the browser's targets; the first of type page is the tab opened on
            // about:blank.
            var liste = J.LL(J.Parse(new WebClient { Proxy = null }.DownloadString("http://127.0.0.1:" + wsAdres + "/json/list")));
            var sayfa = liste.Select(J.DD).First(x => J.S(x, "type") == "page");
            ws = new ClientWebSocket();
            ws.ConnectAsync(new Uri(J.S(sayfa, "webSocketDebuggerUrl")), CancellationToken.None).Wait(10000);
        }
        public Tuple<int, Dictionary<string, object>> Http(string yontem, string yol, string tok, object govde) { return S.Http(yontem, yol, tok, govde); }
        public Dictionary<string, object> Api(string yol, string tok, object govde = null) { return S.Api(yol, tok, govde); }
        public string Yonetici() { return S.Giris("1234"); }

        // DevTools komutu; yanıt gelene dek olaylar atlanır.
        Dictionary<string, object> Cdp(string yontem, Dictionary<string, object> p)
        {
            // Ids increase with every command, so a reply can be matched to the request that
            // caused it.
            int id = ++sira;
            var b = Encoding.UTF8.GetBytes(J.Str(J.Obj("id", id, "method", yontem, "params", p)));
            ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait(10000);
            // Messages larger than the 64 KiB buffer arrive in several frames and are joined until
            // EndOfMessage.
            var tampon = new byte[1 << 16];
            while (true)
            {
                var ms = new MemoryStream(); WebSocketReceiveResult r;
                do { var g = ws.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None); Assert.True(g.Wait(30000), "DevTools yanıt vermedi"); r = g.Result; ms.Write(tampon, 0, r.Count); } while (!r.EndOfMessage);
                var m = J.DD(J.Parse(Encoding.UTF8.GetString(ms.ToArray())));
                // Any message whose id differs, including events that carry no id, is dropped and
                // the loop reads again.
                if (J.Num(m, "id") == id) return m;
            }
        }
        public string Js(string ifade)
        {
            // The async wrapper awaits the expression, so promises work, and String() turns every
            // result into text such as "true" or "undefined". returnByValue returns the value
            // itself instead of a remote object handle.
            var r = Cdp("Runtime.evaluate", J.Obj("expression", "(async()=>{ return String(await (" + ifade + ")); })()", "awaitPromise", true, "returnByValue", true));
            // The value sits at result.result.value in the reply.
            return J.S(J.DD(J.Get(J.DD(J.Get(r, "result")), "result")), "value");
        }
        /// <summary>
        /// The short pause lets navigation begin, so readyState is not read from the old document,
        /// which is already complete.
        /// </summary>
        public void Git(string yol) { Cdp("Page.navigate", J.Obj("url", Adres + yol)); Thread.Sleep(300); Bekle("document.readyState=='complete'"); }
        // İfade doğru olana dek (en çok 20 sn) bekler; olmazsa sayfanın görünen metniyle düşer.
        public void Bekle(string ifade)
        {
            var son = DateTime.UtcNow.AddSeconds(20);
            // The try/catch and !! make a missing element or a thrown error count as not yet true
            // instead of failing the test.
            while (Js("(()=>{ try { return !!(" + ifade + "); } catch (e) { return false; } })()") != "true")
            {
                // On timeout, the first 1500 characters of the page text go into the failure
                // message.
                if (DateTime.UtcNow > son) Assert.Fail("beklenen olmadı: " + ifade + "\n" + Js("document.body ? document.body.innerText.slice(0, 1500) : ''"));
                Thread.Sleep(250);
            }
        }
        /// <summary>
        /// Waits for the element first, so a click on markup that has not rendered yet does not
        /// throw inside the page.
        /// </summary>
        public void Tikla(string secici) { Bekle("document.querySelector(" + J.Str(secici) + ")"); Js("document.querySelector(" + J.Str(secici) + ").click()"); }
        /// <summary>
        /// Assigning value dispatches no input event, so only code that reads the field later sees
        /// it.
        /// </summary>
        public void Yaz(string secici, string deger) { Bekle("document.querySelector(" + J.Str(secici) + ")"); Js("document.querySelector(" + J.Str(secici) + ").value=" + J.Str(deger)); }

        /// <summary>
        /// Each step is guarded so that a failure in one still lets the server be disposed.
        /// </summary>
        public void Dispose()
        {
            try { ws.Abort(); } catch { }
            try { if (krom != null && !krom.HasExited) { krom.Kill(); krom.WaitForExit(5000); } } catch { }
            S.Dispose();
        }
    }

    readonly Ortam o;
    public PagesTests(Ortam o) { this.o = o; }
    /// <summary>
    /// The reply is ignored, so calling this while a work period is already open does not fail the
    /// test.
    /// </summary>
    void GunAc(string tok) { o.Http("POST", "/api/workperiod/start", tok, J.Obj("desc", "")); }
    /// <summary>
    /// Function text that is true when the element exists, is rendered (offsetParent not null) and
    /// shows non-blank text; it is used as Gorunur + "('id')".
    /// </summary>
    const string Gorunur = "(id => { var e = document.getElementById(id); return e && e.offsetParent !== null && e.innerText.trim().length > 0; })";

    // Personel: PIN ile giriş, gün başı, masaya ürün ekleyip adisyonu kaydetme (Terminal).
    [Fact]
    public void Personel_girisi_ve_masaya_adisyon()
    {
        o.Git("/");
        o.Yaz("#pin", "1234"); o.Tikla("[data-pin='Giriş']");
        o.Bekle("S.B && S.cihaz && S.gorunum && document.getElementById('uygulama').style.display == 'block'");
        o.Bekle("document.querySelector('#icerik .kutu')");
        Assert.DoesNotContain("money", o.Js("document.getElementById('icerik').innerText"));
        // Bildirimler sayılır; Kuryeler, müşteri araması ve rapor dönemlerinin yanıtları 1,5 sn geciktirilir.
        o.Js("(() => { window.__b = []; var b0 = bildir; bildir = function (t, h) { __b.push((h ? '!' : '') + t); b0(t, h); }; confirm = function () { return true; }; window.__api = api; " +
            "api = function (y, g) { return __api(y, g).then(function (r) { return /^\\/api\\/(kurye\\/liste|entities\\?|reports\\/periods)/.test(y) ? new Promise(function (ok) { setTimeout(function () { ok(r); }, 1500); }) : r; }); }; })()");
        // Yönetim: geç gelen Kuryeler yanıtı seçili Modüller bölümünün yerine çizilmez.
        o.Js("git('yonetim')"); o.Bekle("document.getElementById('bolumIcerik')");
        // Both sections open in one expression while the Kuryeler reply is held back 1.5 s; the
        // 2.2 s sleep lets it arrive after Modüller has rendered.
        o.Js("bolumAc('Kuryeler'), bolumAc('Modüller')"); Thread.Sleep(2200);
        Assert.Equal("Ana Menü → Modüller", o.Js("document.querySelector('#bolumIcerik h2').innerText"));
        // Müşteri seçici: arama yanıtı "Yeni müşteri" formu açıldıktan sonra gelir ve atılır.
        o.Js("(musteriSec(function () { }), $('msAra').value = 'Ali', $('msAra').oninput(), $('msYeni').click())"); Thread.Sleep(2200);
        // Raporlar: görünüm değiştikten sonra gelen dönem yanıtı atılır.
        o.Js("modalKapat(), git('gun'), git('ana')"); Thread.Sleep(2200);
        // Restores the original api so the rest of the flow runs without delays.
        o.Js("api = __api");
        // None of the delayed-reply checks may have raised a notification.
        Assert.Equal("", o.Js("__b.join('|')"));
        // Gün başı ve gün sonu, Raporlar'dan ve ana ekrandan 10 kez: her biri bir bildirim, betik hatası yok.
        var tok = o.Yonetici(); var b = o.Api("/api/bootstrap", tok);
        // Open tickets are paid with the first payment type and an open work period is ended, so
        // the loop starts from a closed day whatever earlier facts left.
        foreach (var t in J.LL(o.Api("/api/tickets/open", tok)["tickets"]).Select(J.DD))
            o.Http("POST", "/api/tickets/pay", tok, J.Obj("id", J.Num(t, "id"), "paymentTypeId", J.Num(J.DD(J.LL(b["paymentTypes"])[0]), "id")));
        if (J.Get(b, "workPeriod") != null) { o.Http("POST", "/api/workperiod/end", tok, J.Obj("desc", "")); o.Bekle("!S.B.workPeriod"); }
        // After the opposite button shows and a notification exists, the 800 ms pause lets a
        // duplicate arrive, so the exact single-message check would catch it.
        Action<string, string> gun = (dugme, ileti) => { o.Bekle("document.querySelector('" + dugme + "') && __b.length > 0"); Thread.Sleep(800); Assert.Equal(ileti, o.Js("__b.join('|')")); o.Js("__b = []"); };
        for (int i = 0; i < 10; i++)
        {
            // Even rounds use the gun view and odd rounds the ana view, so the buttons on both
            // screens are exercised.
            o.Js("__b = [], git('" + (i % 2 == 0 ? "gun" : "ana") + "')");
            o.Tikla("#gunBasi"); gun("#gunSonu", "Gün başlatıldı.");
            o.Tikla("#gunSonu"); gun("#gunBasi", "Gün sonu yapıldı."); o.Js("modalKapat()");
        }
        // Ten start/end pairs leave the day closed, so a new one is opened before ordering.
        if (o.Js("!!S.B.workPeriod") != "true") { o.Tikla("#gunBasi"); o.Bekle("S.B.workPeriod"); }
        // Opens the first screen whose mode is grid.
        o.Js("git('ekran:' + S.B.screens.filter(function (x) { return x.mode == 'grid'; })[0].id)");
        o.Bekle("document.querySelector('[data-m]')");
        // The table name is captured before clicking, so the saved ticket can be matched to it
        // later.
        var masa = o.Js("document.querySelector('[data-m] b').innerText");
        o.Tikla("[data-m]");
        o.Tikla("#urunler [data-urun]");
        // Adding a product may show a new row, a [data-p] choice or a [data-tg] dialog; the next
        // two checks answer the latter two when they appear.
        o.Bekle("document.querySelector('.satir') || document.querySelector('[data-p]') || document.querySelector('[data-tg]')");
        if (o.Js("!!document.querySelector('[data-p]')") == "true") o.Tikla("[data-p]");
        if (o.Js("!!document.querySelector('#tgTamam')") == "true") o.Tikla("#tgTamam");
        o.Bekle("document.querySelector('.satir.yeni')");
        o.Tikla("[data-a='kaydet']");
        o.Bekle("S.gorunum != 'adisyon'");
        var acik = J.LL(o.Api("/api/tickets/open", o.Yonetici())["tickets"]).Select(J.DD);
        // A ticket with a positive total linked to the chosen table shows that the save reached
        // the server.
        Assert.Contains(acik, t => J.Num(t, "total") > 0 && J.LL(t["entities"]).Select(J.DD).Any(e => J.S(e, "name") == masa));
    }

    // Misafir: masanın karekodundan menü, sepete ekleme, sipariş; personel bekleyenlerde görür.
    [Fact]
    public void Qr_menuden_siparis()
    {
        var tok = o.Yonetici();
        // The first table's token forms its /qr/ link.
        var masa = J.DD(J.LL(o.Api("/api/qr/kodlar", tok)["tables"])[0]);
        o.Git("/qr/" + J.S(masa, "token"));
        o.Bekle(Gorunur + "('masa')");
        o.Tikla("[data-ekle]"); o.Tikla("#sepetBtn"); o.Tikla("#gonder");
        // Waiting for either success or an error makes a failure show its message in the assert
        // instead of a timeout.
        o.Bekle("/Siparişiniz/.test(document.getElementById('ileti').innerText) || " + Gorunur + "('hata')");
        Assert.Contains("Siparişiniz alındı", o.Js("document.getElementById('ileti').innerText + document.getElementById('hata').innerText"));
        // Both the pending and recent lists are searched, since the order may appear in either.
        var bekleyen = J.LL(o.Api("/api/qr/bekleyen", tok)["pending"]).Select(J.DD).Concat(J.LL(o.Api("/api/qr/bekleyen", tok)["recent"]).Select(J.DD));
        Assert.Contains(bekleyen, x => J.S(x, "table") == J.S(masa, "name") && J.S(x, "kind") == "siparis");
    }

    // Kiosk: yönetimde eklenen cihaz anahtarıyla menü ve sıra numaralı sipariş.
    [Fact]
    public void Kiosk_siparis_ve_sira_numarasi()
    {
        // Opens a day and registers a kiosk device; its key is escaped before going into the URL.
        var tok = o.Yonetici(); GunAc(tok);
        var anahtar = J.S(o.Api("/api/kiosk/ekle", tok, J.Obj("name", "Kapı")), "key");
        o.Git("/kiosk?k=" + Uri.EscapeDataString(anahtar));
        o.Tikla("[data-ekle]"); o.Tikla("#siparis");
        o.Bekle(Gorunur + "('sira')");
        Assert.Contains("Sıra numaranız", o.Js("document.getElementById('sira').innerText"));
        Assert.Equal("Kapı", o.Js("document.getElementById('cihaz').innerText"));
    }

    // Kurye: yönetimde verilen PIN ile giriş ve paket listesi.
    [Fact]
    public void Kurye_pin_ile_giris()
    {
        var tok = o.Yonetici();
        // Picks the entity type whose name matches paketçi, kurye or courier, ignoring case.
        var tip = J.LL(o.Api("/api/bootstrap", tok)["entityTypes"]).Select(J.DD).First(x => Regex.IsMatch(J.S(x, "name"), "paketçi|kurye|courier", RegexOptions.IgnoreCase));
        var kurye = o.Api("/api/entities/save", tok, J.Obj("typeId", J.Num(tip, "id"), "name", "Test Kurye", "custom", J.Obj()));
        // With "auto" the reply carries the PIN, which is then typed into the page.
        var pin = J.S(o.Api("/api/kurye/pin", tok, J.Obj("entityId", J.Num(kurye, "id"), "pin", "auto")), "pin");
        o.Git("/kurye");
        o.Yaz("#pin", pin); o.Tikla("#girBtn");
        o.Bekle(Gorunur + "('ozet')");
        Assert.Equal("Test Kurye", o.Js("document.getElementById('ad').innerText"));
        Assert.Contains("Bugün teslim", o.Js("document.getElementById('ozet').innerText"));
    }

    // Patron: PIN ile giriş ve aralık seçerek özet.
    [Fact]
    public void Patron_ozeti()
    {
        GunAc(o.Yonetici());
        o.Git("/patron");
        // The stored patronToken is cleared and the page reloaded, so the PIN form is shown.
        o.Js("localStorage.removeItem('patronToken')"); o.Git("/patron");
        o.Yaz("#pin", "1234"); o.Tikla("#girBtn");
        o.Bekle(Gorunur + "('icerik')");
        o.Tikla("[data-aralik='7gun']");
        // The chosen range button gets the class sec once it is selected.
        o.Bekle("document.querySelector('[data-aralik=\"7gun\"]').className == 'sec'");
        Assert.Contains("Ciro", o.Js("document.getElementById('icerik').innerText"));
    }

    // Müşteri ekranı: kasanın gönderdiği sepet uzun sorguyla ekrana gelir.
    [Fact]
    public void Musteri_ekrani_kasadan_sepet()
    {
        var tok = o.Yonetici();
        o.Git("/musteri-ekrani?ekran=kasa1");
        // Waits for the empty-state text before any basket is sent.
        o.Bekle("document.getElementById('bos').innerText.length > 0");
        // The basket goes to screen kasa1 through the API, and the open page must pick it up
        // without reloading.
        o.Api("/api/musteri-ekrani/adisyon", tok, J.Obj("ekran", "kasa1", "veri", J.Obj("para", "₺", "toplam", 40, "satirlar", new List<object> { J.Obj("ad", "Çay", "adet", 2, "tutar", 40) })));
        o.Bekle(Gorunur + "('adisyon')");
        Assert.Contains("Çay", o.Js("document.getElementById('adisyon').innerText"));
    }
}
