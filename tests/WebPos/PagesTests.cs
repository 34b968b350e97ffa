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

// Sayfalar (004_WebPos/public): sunucu (DalnoTec.exe /console) ayrı süreçte 127.0.0.1'de başlar, sayfa başsız
// Chromium'da açılır ve DevTools protokolüyle (Runtime.evaluate) kullanıcı gibi sürülür. Sayfa akışı başına bir test.
public class PagesTests : IClassFixture<PagesTests.Ortam>
{
    public class Ortam : IDisposable
    {
        Process sunucu, krom; ClientWebSocket ws; int sira;
        public string Adres; public string Kok;
        public Ortam()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var d = new DirectoryInfo(bin);
            while (d != null && !Directory.Exists(Path.Combine(d.FullName, "004_WebPos", "public"))) d = d.Parent;
            Assert.True(d != null, "004_WebPos/public bulunamadı");
            Kok = Path.Combine(d.FullName, "004_WebPos");
            var veri = Path.Combine(Path.GetTempPath(), "wp-sayfa-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            int port = BosPort();
            Adres = "http://127.0.0.1:" + port;
            var exe = File.Exists(Path.Combine(bin, "DalnoTec.exe")) ? Path.Combine(bin, "DalnoTec.exe") : Path.Combine(Kok, "bin", "Debug", "DalnoTec.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" /console /ornek /bind:127.0.0.1 /port:" + port + " /data:\"" + veri + "\" /root:\"" + Kok + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            sunucu = Process.Start(psi);
            sunucu.OutputDataReceived += (s, e) => { }; sunucu.ErrorDataReceived += (s, e) => { };
            sunucu.BeginOutputReadLine(); sunucu.BeginErrorReadLine();
            var son = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try { if (Http("GET", "/api/info", null, null).Item1 == 200) break; } catch { }
                Assert.True(DateTime.UtcNow < son && !sunucu.HasExited, "sunucu açılmadı");
                Thread.Sleep(300);
            }
            // Chromium: uzaktan hata ayıklama portu stderr'den okunur.
            var profil = Path.Combine(veri, "krom");
            var kp = new ProcessStartInfo(Environment.GetEnvironmentVariable("CHROMIUM") ?? "chromium",
                "--headless --no-sandbox --disable-gpu --disable-background-networking --disable-component-update --disable-sync --no-first-run --remote-debugging-port=0 --user-data-dir=\"" + profil + "\" about:blank")
                { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            krom = Process.Start(kp);
            string wsAdres = null; var bitis = DateTime.UtcNow.AddSeconds(30);
            while (wsAdres == null && DateTime.UtcNow < bitis)
            {
                var satir = krom.StandardError.ReadLine(); if (satir == null) break;
                var m = Regex.Match(satir, @"ws://127\.0\.0\.1:(\d+)/"); if (m.Success) wsAdres = m.Groups[1].Value;
            }
            Assert.True(wsAdres != null, "Chromium açılmadı");
            new Thread(() => { try { while (krom.StandardError.ReadLine() != null) { } } catch { } }) { IsBackground = true }.Start();
            var liste = J.LL(J.Parse(new WebClient().DownloadString("http://127.0.0.1:" + wsAdres + "/json/list")));
            var sayfa = liste.Select(J.DD).First(x => J.S(x, "type") == "page");
            ws = new ClientWebSocket();
            ws.ConnectAsync(new Uri(J.S(sayfa, "webSocketDebuggerUrl")), CancellationToken.None).Wait(10000);
        }
        static int BosPort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

        public Tuple<int, Dictionary<string, object>> Http(string yontem, string yol, string tok, object govde)
        {
            var req = (HttpWebRequest)WebRequest.Create(Adres + yol);
            req.Method = yontem; req.Timeout = 20000;
            if (tok != null) req.Headers["Authorization"] = "Bearer " + tok;
            if (govde != null) { var b = Encoding.UTF8.GetBytes(J.Str(govde)); req.ContentType = "application/json"; using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length); }
            HttpWebResponse res;
            try { res = (HttpWebResponse)req.GetResponse(); } catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
            using (res) using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            { var t = r.ReadToEnd(); object o = null; try { o = J.Parse(t); } catch { } return Tuple.Create((int)res.StatusCode, J.DD(o)); }
        }
        public Dictionary<string, object> Api(string yol, string tok, object govde = null)
        {
            var r = Http(govde == null ? "GET" : "POST", yol, tok, govde);
            Assert.True(r.Item1 == 200, yol + " → " + r.Item1 + " " + J.Str(r.Item2));
            return r.Item2;
        }
        public string Yonetici() { return J.S(Api("/api/login", null, J.Obj("tenant", "", "pin", "1234")), "token"); }

        // DevTools komutu; yanıt gelene dek olaylar atlanır.
        Dictionary<string, object> Cdp(string yontem, Dictionary<string, object> p)
        {
            int id = ++sira;
            var b = Encoding.UTF8.GetBytes(J.Str(J.Obj("id", id, "method", yontem, "params", p)));
            ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait(10000);
            var tampon = new byte[1 << 16];
            while (true)
            {
                var ms = new MemoryStream(); WebSocketReceiveResult r;
                do { var g = ws.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None); Assert.True(g.Wait(30000), "DevTools yanıt vermedi"); r = g.Result; ms.Write(tampon, 0, r.Count); } while (!r.EndOfMessage);
                var m = J.DD(J.Parse(Encoding.UTF8.GetString(ms.ToArray())));
                if (J.Num(m, "id") == id) return m;
            }
        }
        public string Js(string ifade)
        {
            var r = Cdp("Runtime.evaluate", J.Obj("expression", "(async()=>{ return String(await (" + ifade + ")); })()", "awaitPromise", true, "returnByValue", true));
            return J.S(J.DD(J.Get(J.DD(J.Get(r, "result")), "result")), "value");
        }
        public void Git(string yol) { Cdp("Page.navigate", J.Obj("url", Adres + yol)); Thread.Sleep(300); Bekle("document.readyState=='complete'"); }
        // İfade doğru olana dek (en çok 20 sn) bekler; olmazsa sayfanın görünen metniyle düşer.
        public void Bekle(string ifade)
        {
            var son = DateTime.UtcNow.AddSeconds(20);
            while (Js("(()=>{ try { return !!(" + ifade + "); } catch (e) { return false; } })()") != "true")
            {
                if (DateTime.UtcNow > son) Assert.True(false, "beklenen olmadı: " + ifade + "\n" + Js("document.body ? document.body.innerText.slice(0, 1500) : ''"));
                Thread.Sleep(250);
            }
        }
        public void Tikla(string secici) { Bekle("document.querySelector(" + J.Str(secici) + ")"); Js("document.querySelector(" + J.Str(secici) + ").click()"); }
        public void Yaz(string secici, string deger) { Bekle("document.querySelector(" + J.Str(secici) + ")"); Js("document.querySelector(" + J.Str(secici) + ").value=" + J.Str(deger)); }

        public void Dispose()
        {
            try { ws.Abort(); } catch { }
            foreach (var p in new[] { krom, sunucu }) try { if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { }
        }
    }

    readonly Ortam o;
    public PagesTests(Ortam o) { this.o = o; }
    void GunAc(string tok) { o.Http("POST", "/api/workperiod/start", tok, J.Obj("desc", "")); }
    const string Gorunur = "(id => { var e = document.getElementById(id); return e && e.offsetParent !== null && e.innerText.trim().length > 0; })";

    // Personel: PIN ile giriş, gün başı, masaya ürün ekleyip adisyonu kaydetme (Terminal).
    [Fact]
    public void Personel_girisi_ve_masaya_adisyon()
    {
        o.Git("/");
        o.Yaz("#pin", "1234"); o.Tikla("[data-pin='Giriş']");
        o.Bekle("S.B && document.getElementById('uygulama').style.display == 'block'");
        if (o.Js("!!S.B.workPeriod") != "true") { o.Tikla("#gunBasi"); o.Bekle("S.B.workPeriod"); }
        o.Js("git('ekran:' + S.B.screens.filter(function (x) { return x.mode == 'grid'; })[0].id)");
        o.Tikla("[data-m]");
        o.Tikla("#urunler [data-urun]");
        o.Bekle("document.querySelector('.satir') || document.querySelector('[data-p]') || document.querySelector('[data-tg]')");
        if (o.Js("!!document.querySelector('[data-p]')") == "true") o.Tikla("[data-p]");
        if (o.Js("!!document.querySelector('#tgTamam')") == "true") o.Tikla("#tgTamam");
        o.Bekle("document.querySelector('.satir.yeni')");
        o.Tikla("[data-a='kaydet']");
        o.Bekle("S.gorunum != 'adisyon'");
        var acik = J.LL(o.Api("/api/tickets/open", o.Yonetici())["tickets"]);
        Assert.NotEmpty(acik);
    }

    // Misafir: masanın karekodundan menü, sepete ekleme, sipariş; personel bekleyenlerde görür.
    [Fact]
    public void Qr_menuden_siparis()
    {
        var tok = o.Yonetici();
        var masa = J.DD(J.LL(o.Api("/api/qr/kodlar", tok)["tables"])[0]);
        o.Git("/qr/" + J.S(masa, "token"));
        o.Bekle(Gorunur + "('masa')");
        o.Tikla("[data-ekle]"); o.Tikla("#sepetBtn"); o.Tikla("#gonder");
        o.Bekle("/Siparişiniz/.test(document.getElementById('ileti').innerText) || " + Gorunur + "('hata')");
        Assert.Contains("Siparişiniz alındı", o.Js("document.getElementById('ileti').innerText + document.getElementById('hata').innerText"));
        var bekleyen = J.LL(o.Api("/api/qr/bekleyen", tok)["pending"]).Select(J.DD).Concat(J.LL(o.Api("/api/qr/bekleyen", tok)["recent"]).Select(J.DD));
        Assert.Contains(bekleyen, x => J.S(x, "table") == J.S(masa, "name") && J.S(x, "kind") == "siparis");
    }

    // Kiosk: yönetimde eklenen cihaz anahtarıyla menü ve sıra numaralı sipariş.
    [Fact]
    public void Kiosk_siparis_ve_sira_numarasi()
    {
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
        var tip = J.LL(o.Api("/api/bootstrap", tok)["entityTypes"]).Select(J.DD).First(x => Regex.IsMatch(J.S(x, "name"), "paketçi|kurye|courier", RegexOptions.IgnoreCase));
        var kurye = o.Api("/api/entities/save", tok, J.Obj("typeId", J.Num(tip, "id"), "name", "Test Kurye", "custom", J.Obj()));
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
        o.Js("localStorage.removeItem('patronToken')"); o.Git("/patron");
        o.Yaz("#pin", "1234"); o.Tikla("#girBtn");
        o.Bekle(Gorunur + "('icerik')");
        o.Tikla("[data-aralik='7gun']");
        o.Bekle("document.querySelector('[data-aralik=\"7gun\"]').className == 'sec'");
        Assert.Contains("Ciro", o.Js("document.getElementById('icerik').innerText"));
    }

    // Müşteri ekranı: kasanın gönderdiği sepet uzun sorguyla ekrana gelir.
    [Fact]
    public void Musteri_ekrani_kasadan_sepet()
    {
        var tok = o.Yonetici();
        o.Git("/musteri-ekrani?ekran=kasa1");
        o.Bekle("document.getElementById('bos').innerText.length > 0");
        o.Api("/api/musteri-ekrani/adisyon", tok, J.Obj("ekran", "kasa1", "veri", J.Obj("para", "₺", "toplam", 40, "satirlar", new List<object> { J.Obj("ad", "Çay", "adet", 2, "tutar", 40) })));
        o.Bekle(Gorunur + "('adisyon')");
        Assert.Contains("Çay", o.Js("document.getElementById('adisyon').innerText"));
    }
}
