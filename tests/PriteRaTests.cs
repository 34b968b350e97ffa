/*
 * Drives the bridge executable end to end. Each test starts it under mono with a parent process
 * id, writes JSON command lines to its standard input and reads JSON lines back from its standard
 * output, while a TcpClient acts as the register on a loopback port. Kopru owns the process and
 * the queue of received lines. Bagla must run before any test that needs a connected register;
 * Kasa then pushes register-side lines such as a state or paper change. Tests assert on reply
 * fields, which the serializer returns as strings, ints, bools and ArrayLists.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// PriteRa: the bridge started as WebPos starts it (MimeroPOSInposKopru.exe <parent pid>, JSON lines on stdin/stdout),
// answering against the register stand-in; Kasa() connects as the register.
public class PriteRaTests
{
    sealed class Kopru : IDisposable
    {
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        public readonly Process P;
        /// <summary>
        /// Filled from the process's output event thread and drained by Bekle, so lines are matched
        /// on the test thread without any extra locking.
        /// </summary>
        readonly BlockingCollection<Dictionary<string, object>> _satirlar = new BlockingCollection<Dictionary<string, object>>();
        int _id;
        public readonly int Port;
        public TcpClient Register;

        public Kopru(int ebeveyn)
        {
            var d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "All.slnx"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            var exe = Path.Combine(d, "PriteRa/bin/Debug/MimeroPOSInposKopru.exe");
            P = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + ebeveyn)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = new UTF8Encoding(false), WorkingDirectory = Path.GetDirectoryName(exe) });
            P.StandardInput.AutoFlush = true;
            // Every non-null stdout line must be one JSON object; a null Data marks end of stream
            // and is skipped.
            P.OutputDataReceived += (s, e) => { if (e.Data != null) _satirlar.Add(Js.Deserialize<Dictionary<string, object>>(e.Data)); };
            P.BeginOutputReadLine();
            // Binding port 0 lets the OS pick a free loopback port, which is then released so the
            // bridge can listen there after baslat.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        }
        public Dictionary<string, object> Bekle(Func<Dictionary<string, object>, bool> f, int ms = 10000)
        {
            Dictionary<string, object> d;
            // The remaining time is recomputed on every pass and clamped at 0, because TryTake
            // treats -1 as wait forever and throws on other negatives. Lines that fail the
            // predicate are consumed and lost, so waiting for one kind of line discards the
            // others.
            for (var son = DateTime.Now.AddMilliseconds(ms); _satirlar.TryTake(out d, Math.Max(0, (int)(son - DateTime.Now).TotalMilliseconds));)
                if (f(d)) return d;
            throw new TimeoutException("no such line from the bridge");
        }
        public Dictionary<string, object> Komut(string op, string json = "")
        {
            // Ids rise by one per command and the reply is matched on id, so event lines (olay)
            // arriving in between are skipped.
            int id = ++_id;
            // json must begin with a comma because it is pasted after the op field, e.g.
            // Komut("durum") sends {"id":1,"op":"durum"}.
            P.StandardInput.WriteLine("{\"id\":" + id + ",\"op\":\"" + op + "\"" + json + "}");
            return Bekle(d => d.ContainsKey("id") && (int)d["id"] == id);
        }
        // baslat, then the register connects in
        public Kopru Bagla()
        {
            // Two baglanti events are expected in order: first the waiting message after baslat,
            // then bagli true once the TcpClient has connected.
            Assert.Equal("bekleniyor", Komut("baslat", ",\"seri\":\"SD0012345678\",\"ip\":\"127.0.0.1\",\"port\":" + Port)["baglanti"]);
            Assert.Contains("bekleniyor", (string)Bekle(d => Metin(d, "olay") == "baglanti")["mesaj"]);
            Register = new TcpClient("127.0.0.1", Port);
            Assert.True((bool)Bekle(d => Metin(d, "olay") == "baglanti")["bagli"]);
            return this;
        }
        /// <summary>
        /// The 100 ms pause gives the bridge time to apply the register line before the next
        /// command reads state.
        /// </summary>
        public void Kasa(string satir) { var b = Encoding.UTF8.GetBytes(satir + "\n"); Register.GetStream().Write(b, 0, b.Length); System.Threading.Thread.Sleep(100); }
        public void Dispose() { try { if (!P.HasExited) P.Kill(); } catch { } if (Register != null) Register.Close(); }
    }

    static string Metin(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? v as string : null; }
    static int Ben { get { return Process.GetCurrentProcess().Id; } }
    /// <summary>
    /// Sale payload shared by the tests: its declared toplam 20000 equals the two payments 5000 +
    /// 15000, which come back as kart and nakit.
    /// </summary>
    const string Satis = ",\"kalemler\":[{\"ad\":\"Lahmacun\",\"fiyat\":12050,\"carpan\":1500,\"kisim\":1,\"birim\":0,\"indirim\":75},{\"ad\":\"Ayran\",\"fiyat\":2000,\"carpan\":1000,\"kisim\":3}]," +
        "\"odemeler\":[{\"tip\":0,\"tutar\":5000},{\"tip\":1,\"tutar\":15000}],\"toplam\":20000";

    [Fact]
    public void Baslat_ve_durum_kasanin_baglanmasini_bekler_ve_bildirir()
    {
        using (var k = new Kopru(Ben))
        {
            Assert.StartsWith("inposext ", (string)k.Bekle(d => Metin(d, "olay") == "log")["m"]);
            // Before baslat no register serial is set, so durum reports that and a sale is refused
            // with kod 2.
            Assert.Equal("Kasa sicil numarası girilmedi", k.Komut("durum")["mesaj"]);
            Assert.Equal(2, k.Komut("satis", Satis)["kod"]);
            k.Bagla();
            var d = k.Komut("durum");
            Assert.True((bool)d["bagli"]); Assert.Equal("SD0012345678", d["seri"]); Assert.Equal("Open", d["kasa"]);
        }
    }

    [Fact]
    public void Satis_fis_basar_Z_raporu_numaralari_yeniler()
    {
        using (var k = new Kopru(Ben).Bagla())
        {
            var s = k.Komut("satis", Satis);
            Assert.True((bool)s["ok"], Metin(s, "hata"));
            // Receipt and Z numbers both start at 1 on a fresh register.
            Assert.Equal(new object[] { 1, 1, 20000, 5000, 15000 }, new[] { "fisNo", "zNo", "toplam", "kart", "nakit" }.Select(x => s[x]).ToArray());
            Assert.Equal(1636 + 333, s["kdv"]);
            Assert.Equal(2, k.Komut("satis", Satis)["fisNo"]);
            Assert.True((bool)k.Komut("xrapor")["ok"]);
            Assert.True((bool)k.Komut("zrapor")["ok"]);
            // After the Z report the receipt number restarts at 1 while the Z number advances to
            // 2.
            s = k.Komut("satis", Satis);
            Assert.Equal(new object[] { 1, 2 }, new[] { "fisNo", "zNo" }.Select(x => s[x]).ToArray());
        }
    }

    [Fact]
    public void Satis_toplam_tutmazsa_iptal_edilir()
    {
        using (var k = new Kopru(Ben).Bagla())
        {
            // Only the declared total changes, to 20100. The bridge rejects the sale with -2, and
            // its message quotes the computed 200,00 TL. The register is left Open, so the next
            // correct sale still gets receipt 1.
            var s = k.Komut("satis", Satis.Replace("20000", "20100"));
            Assert.Equal(-2, s["kod"]);
            Assert.Contains("200,00 TL", (string)s["hata"]);
            Assert.Equal("Open", k.Komut("durum")["kasa"]);
            Assert.Equal(1, k.Komut("satis", Satis)["fisNo"]);
        }
    }

    [Fact]
    public void Kasa_hazir_degil_ya_da_kagit_yoksa_satis_baslamaz()
    {
        using (var k = new Kopru(Ben).Bagla())
        {
            // A register state other than Open blocks the sale with kod 6, and the reply echoes
            // that state.
            k.Kasa("durum NoOperator");
            var s = k.Komut("satis", Satis);
            Assert.Equal(6, s["kod"]); Assert.Equal("NoOperator", s["kasa"]);
            k.Kasa("durum Open");
            Assert.True((bool)k.Komut("kagit")["ok"]);
            k.Kasa("kagit 0");
            Assert.Equal("kasada kağıt yok", k.Komut("kagit")["hata"]);
            Assert.Equal("Yazar kasada kağıt yok.", k.Komut("satis", Satis)["hata"]);
        }
    }

    [Fact]
    public void Odeme_eklenemezse_satis_acik_kalir_iptal_kapatir()
    {
        using (var k = new Kopru(Ben).Bagla())
        {
            // The payments become 25000 and 100, so adding a payment fails after the sale has
            // opened, and the register stays UsageOpen until iptal.
            var s = k.Komut("satis", Satis.Replace("\"tip\":0,\"tutar\":5000},{\"tip\":1,\"tutar\":15000", "\"tip\":0,\"tutar\":25000},{\"tip\":2,\"tutar\":100"));
            Assert.StartsWith("Ödeme eklenemedi: ödeme tutarı geçersiz", Metin(s, "hata"));
            Assert.Equal("UsageOpen", k.Komut("durum")["kasa"]);
            Assert.Equal("Satış iptal edildi.", k.Komut("iptal")["m"]);
            Assert.Equal("Open", k.Komut("durum")["kasa"]);
        }
    }

    [Fact]
    public void Kisimlar_kasada_tanimli_kisimlari_listeler()
    {
        using (var k = new Kopru(Ben).Bagla())
        {
            // Defines department 6 on the register side; the list comes back in number order, so
            // it lands after 1 to 4 at index 4.
            k.Kasa("kisim 6 1 EKMEK %1");
            var l = ((ArrayList)k.Komut("kisimlar")["kisimlar"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new object[] { 1, 2, 3, 4, 6 }, l.Select(x => x["no"]).ToArray());
            Assert.Equal("EKMEK %1", l[4]["ad"]);
        }
    }

    [Fact]
    public void Kapat_yanit_verip_cikar()
    {
        using (var k = new Kopru(Ben))
        {
            Assert.Equal("kapanıyor", k.Komut("kapat")["m"]);
            Assert.True(k.P.WaitForExit(10000));
            Assert.Equal(0, k.P.ExitCode);
        }
    }

    [Fact]
    public void Ebeveyn_yasadikca_calisir_bitince_kapanir()
    {
        // A three-second sleep process is passed as the parent: the bridge must keep running while
        // it lives and exit by itself once it ends.
        using (var ebeveyn = Process.Start(new ProcessStartInfo("sleep", "3") { UseShellExecute = false }))
        using (var k = new Kopru(ebeveyn.Id))
        {
            System.Threading.Thread.Sleep(1500);
            Assert.False(k.P.HasExited);
            Assert.True((bool)k.Komut("durum")["ok"]);
            Assert.True(ebeveyn.WaitForExit(5000));
            Assert.True(k.P.WaitForExit(5000));
        }
    }
}
