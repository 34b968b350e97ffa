/*
 * Exercises the desktop agent assembly: address normalization and the server finder dialog,
 * station pairing and job printing, and caller-ID forwarding from UDP, a log file and a bridge
 * file. It also covers the customer-display browser watcher and the receipt printer's ESC/POS
 * output. Each test starts a Sunucu whose handler answers by request path, then checks what the
 * agent sent to it. Process-based tests start the agent through Ortam.Calistir and stop it in
 * finally. Receipt types are reachable only by reflection on the agent assembly, so the helpers
 * build and invoke them by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using SolviNix;
using Xunit;

namespace SolviNixTests
{
    public class SolviNixTests
    {
        const string Tenant = "{\"code\":\"x\",\"name\":\"Deneme Lokanta\",\"app\":\"MimeroPOS Gelişmiş Web\"}";

        /// <summary>
        /// Reads a private instance field by name; used to reach a dialog's controls.
        /// </summary>
        static T Alan<T>(object o, string ad) { return (T)o.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        // EvteVik.FisYazdir / FisSatir are compiled into both SolviNix and WebPos, so they are reached through SolviNix's assembly.
        static readonly Assembly Masaustu = typeof(IstasyonAjan).Assembly;
        /// <summary>
        /// Positional arguments must match a FisSatir constructor: text, bold, double height,
        /// alignment and an optional line kind.
        /// </summary>
        static object Satir(string yazi, bool kalin, bool ciftBoy, string hiza, string tur = "") { return Activator.CreateInstance(Masaustu.GetType("EvteVik.FisSatir"), yazi, kalin, ciftBoy, hiza, tur); }
        static object Fis(string ad, params object[] a)
        {
            // Reflection wraps thrown exceptions; rethrowing the inner one lets Assert.Throws see
            // the real type, such as Win32Exception.
            try { return Masaustu.GetType("EvteVik.FisYazdir").GetMethod(ad).Invoke(null, a); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        [Fact]
        public void Bulucu_sunucuyu_tarar_bos_ve_yanlis_adresi_reddeder_yazilani_secer()
        {
            Ortam.Ekran();
            // A bare address gains the http scheme, the default port 8798 and a trailing slash. A
            // full URL keeps its port and loses its path. Text that is not an address gives null.
            Assert.Equal("http://192.168.1.10:8798/", Program.Normalize(" 192.168.1.10 "));
            Assert.Equal("http://10.0.0.5:80/", Program.Normalize("http://10.0.0.5:80/pos"));
            Assert.Null(Program.Normalize("sunucu adresi"));
            using (var s = new Sunucu((yol, b) => yol == "/api/tenant" ? Tenant : null))
            using (var f = new FindForm(null))
            {
                // The scan probes Program.Port, so pointing it at the test server lets the dialog
                // find it; finally restores the default.
                Program.Port = s.Port;
                try
                {
                    int uyari = 0;
                    var t = new Timer { Interval = 200 };
                    // Any other open form, such as a warning box, is counted and closed, so a
                    // click that raises a warning does not leave it waiting.
                    t.Tick += (a, e) => { foreach (var m in Application.OpenForms.Cast<Form>().Where(x => x != f).ToList()) { uyari++; m.Close(); } };
                    t.Start();
                    f.Show();
                    var liste = Alan<ListBox>(f, "_list"); var adres = Alan<TextBox>(f, "_addr"); var tamam = Alan<Button>(f, "_ok");
                    // The scan button is disabled while a scan runs; pumping messages until it is
                    // enabled again waits for the scan to finish.
                    Assert.True(Ortam.Bekle(() => { Application.DoEvents(); return Alan<Button>(f, "_scan").Enabled; }));
                    Assert.Equal(new[] { "Deneme Lokanta  —  " + s.Url }, liste.Items.Cast<string>().ToArray());
                    Assert.Equal(s.Url, adres.Text);

                    // A blank address and a port with no server are each refused with one warning,
                    // leaving Url null and the counter at 2.
                    adres.Text = " "; tamam.PerformClick();
                    adres.Text = "127.0.0.1:" + Ortam.Kapi(); tamam.PerformClick();
                    Assert.Null(f.Url); Assert.Equal(2, uyari);
                    // Only an address that answers /api/tenant is accepted, and it closes the
                    // dialog with OK.
                    adres.Text = "127.0.0.1:" + s.Port; tamam.PerformClick();
                    Assert.Equal(s.Url, f.Url); Assert.Equal(DialogResult.OK, f.DialogResult);
                    t.Stop();
                }
                finally { Program.Port = 8798; }
            }
        }

        [Fact]
        public void Istasyon_kodla_eslesir_isleri_basar_sonucu_bildirir()
        {
            string yazici = Ortam.Yazici("Mutfak Yazıcısı");
            // The first poll returns two jobs and every later poll an empty list, so each job is
            // printed once.
            var isler = new Queue<string>(new[] { "{\"jobs\":[" +
                "{\"id\":7,\"device\":\"Mutfak Yazıcısı\",\"printer\":\"Mutfak\",\"body\":{\"w\":32,\"copies\":1,\"lines\":[{\"t\":\"Çorba x2\",\"b\":true},{\"t\":\"\",\"k\":\"hr\"}]}}," +
                "{\"id\":8,\"device\":\"Bar\",\"printer\":\"Bar\",\"body\":{\"lines\":[{\"t\":\"Ayran\"}]}}]}" });
            using (var s = new Sunucu((yol, b) =>
                yol == "/api/istasyon/esles" ? (b.Contains("\"code\":\"123456\"") ? "{\"token\":\"t.1.gizli\",\"name\":\"Kasa\",\"tenantName\":\"Deneme Lokanta\"}" : "{\"error\":\"Kod geçersiz\"}")
                : yol == "/api/istasyon/isler" ? (isler.Count > 0 ? isler.Dequeue() : "{\"jobs\":[]}") : "{}"))
            {
                // The server pairs only when the body carries exactly code 123456, so the success
                // of the padded code shows that it is trimmed before sending.
                Assert.Contains("Kod geçersiz", Assert.ThrowsAny<Exception>(() => IstasyonAjan.Pair(s.Url, "111111")).Message);
                Assert.Equal("Deneme Lokanta", IstasyonAjan.Pair(s.Url, " 123456 "));
                // The pairing request also carries the local printer names.
                Assert.Contains("Mutfak Yazıcısı", s.Istekler.Last());
                var p = Ortam.Calistir("/istasyon");
                try
                {
                    Assert.True(s.Geldi("{\"token\":\"t.1.gizli\",\"id\":7,\"ok\":true}"));
                    // Job 8 targets a printer that does not exist, so its result comes back not
                    // ok, with the printer-open error text.
                    Assert.True(s.Geldi("\"id\":8,\"ok\":false,\"error\":\"\\\"Bar\\\" yazıcısı açılamadı"));
                    // Code page 28591 maps each byte to the char of the same value, so the raw
                    // printer bytes can be matched as a string.
                    var b = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(yazici));
                    Assert.Contains("\u001bE\u0001\u001d!\u0000\u0080orba x2\n", b);
                    // The hr line kind fills the job's width w of 32 with dashes.
                    Assert.Contains(new string('-', 32) + "\n", b);
                }
                finally { Ortam.Durdur(p); }
            }
        }

        [Fact]
        public void Istasyon_arayan_numarayi_udp_kayit_dosyasi_ve_kopruden_iletir()
        {
            string dosya = Path.Combine(Ortam.Kok, "cid.log"), kopru = Path.Combine(Ortam.Kok, "kopru.txt");
            // This number is already in the file before the agent starts; the final check proves
            // it is never reported.
            File.WriteAllText(dosya, "NMBR=02120000000\r\n");
            // Binding port 0 yields a free UDP port number, which is released again for the agent
            // to use.
            int udp; using (var u = new UdpClient(0)) udp = ((System.Net.IPEndPoint)u.Client.LocalEndPoint).Port;
            string cid = "{\"type\":\"udp\",\"udp\":" + udp + "}";
            // The handler captures cid, so reassigning it later switches the caller-ID source that
            // the next poll hands out.
            using (var s = new Sunucu((yol, b) =>
                yol == "/api/istasyon/esles" ? "{\"token\":\"t.2.gizli\",\"name\":\"Kasa\",\"tenantName\":\"Deneme\"}"
                : yol == "/api/istasyon/isler" ? "{\"jobs\":[],\"cid\":" + cid + "}" : "{}"))
            {
                IstasyonAjan.Pair(s.Url, "123456");
                var p = Ortam.Calistir("/istasyon", "CIDKOPRU_GIRIS", kopru);
                try
                {
                    Assert.True(s.Geldi("Dinleniyor: ağ (UDP " + udp + ")"));
                    // Only the NMBR line of the datagram is forwarded; RING is dropped, and the
                    // port field names UDP and the sender address.
                    using (var u = new UdpClient()) { var m = Encoding.UTF8.GetBytes("RING\r\nNMBR = 05321234567\r\n"); u.Send(m, m.Length, "127.0.0.1", udp); }
                    Assert.True(s.Geldi("\"line\":\"NMBR = 05321234567\",\"port\":\"UDP 127.0.0.1\""));

                    cid = "{\"type\":\"dosya\",\"file\":\"" + dosya + "\"}";
                    Assert.True(s.Geldi("İzleniyor: " + dosya));
                    File.AppendAllText(dosya, "RING\r\nNMBR=02125556677\r\n");
                    Assert.True(s.Geldi("\"line\":\"NMBR=02125556677\",\"port\":\"dosya\""));

                    cid = "{\"type\":\"cidshow\"}";
                    Assert.True(s.Geldi("CIDSHOW kutusu dinleniyor"));
                    // A bridge-file line is a number, a tab and a line name; the name becomes part
                    // of the port field as CIDSHOW/hat 2.
                    File.AppendAllText(kopru, "05551112233\that 2\n");
                    Assert.True(s.Geldi("\"line\":\"05551112233\",\"port\":\"CIDSHOW/hat 2\""));
                    Assert.DoesNotContain(s.Istekler, i => i.Contains("/arama") && i.Contains("02120000000"));
                }
                finally { Ortam.Durdur(p); }
            }
        }

        [Fact]
        public void Musteri_ekrani_bekcisi_tarayiciyi_ikinci_ekranda_acar_yeniden_baslatir_ve_kapatir()
        {
            string kayit = Path.Combine(Ortam.Stub, "tarayici.log");
            File.Delete(kayit);
            string tarayici = Path.Combine(Ortam.Bin, "browser");
            bool calis = true; int yeniden = 0;
            using (var s = new Sunucu((yol, b) => yol == "/api/musteri-ekrani/durum" ? "{\"calis\":" + (calis ? "true" : "false") + ",\"modulAcik\":true,\"klasorSira\":0,\"yenidenSira\":" + yeniden + "}" : null))
            {
                // The browser path is passed under the name ProgramFiles; each launch appends a
                // line to tarayici.log whose first field is a process id.
                var p = Ortam.Calistir("/musteriekrani /sunucu:127.0.0.1:" + s.Port, "ProgramFiles", tarayici);
                string[] satirlar = new string[0];
                // A logged browser counts as alive while /proc holds its id, which ties this check
                // to Linux.
                Func<int, bool> acik = i => Directory.Exists("/proc/" + satirlar[i].Split(' ')[0]);
                try
                {
                    Assert.True(Ortam.Bekle(() => File.Exists(kayit) && (satirlar = File.ReadAllLines(kayit)).Length > 0));
                    // The first status poll carries the machine name as ekran, plus sayi=2.
                    Assert.Contains("/api/musteri-ekrani/durum?ekran=" + Uri.EscapeDataString(Environment.MachineName) + "&sayi=2&", s.Istekler.First());
                    Assert.Contains(" --kiosk --app=" + s.Url + "musteri-ekrani?ekran=", satirlar[0]);
                    Assert.Contains("--window-size=800,600 ", satirlar[0]);
                    // "Yeniden yükle": the browser is killed and, after the 15 s throttle, opened again; module off closes it.
                    yeniden = 1;
                    Assert.True(Ortam.Bekle(() => (satirlar = File.ReadAllLines(kayit)).Length == 2 && !acik(0), 40000));
                    // calis false shuts the display down, so the second browser must exit.
                    calis = false;
                    Assert.True(Ortam.Bekle(() => !acik(1), 20000));
                }
                finally
                {
                    Ortam.Durdur(p);
                    // Kills every logged browser in case a check failed before the watcher closed
                    // it.
                    foreach (var l in satirlar) try { System.Diagnostics.Process.GetProcessById(int.Parse(l.Split(' ')[0])).Kill(); } catch { }
                }
            }
        }

        [Fact]
        public void Fis_esc_pos_olarak_kopya_kopya_kesilerek_basilir()
        {
            string yazici = Ortam.Yazici("Kasa 58");
            // The printing method takes a List of FisSatir, a type known only at run time, so the
            // list is built with MakeGenericType.
            var satirlar = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Masaustu.GetType("EvteVik.FisSatir")));
            foreach (var l in new[] { Satir("LOKANTA", true, true, "c"), Satir("=====", false, false, "c", "hr2"),
                Satir("ğüşıöçĞÜŞİÖÇ·— ₺", false, false, "r"), Satir("TOPLAM", false, false, "c", "inv"),
                Satir("x", false, true, "c", "dot"), Satir("", false, false, "c", "sp"), Satir("12345", false, false, "c", "bar") }) satirlar.Add(l);
            // Prints to the Kasa 58 printer at width 32, with 2 copies.
            Fis("Yaz", "Kasa 58", 32, satirlar, 2);
            var b = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(yazici));
            const string kes = "\u001dVB\u0000", sifir = "\u001b@\u001bt\u000d";
            // With 2 copies the output splits into two identical halves, each a full receipt
            // ending in the kes sequence.
            Assert.Equal(b.Substring(0, b.Length / 2), b.Substring(b.Length / 2));
            string bir = b.Substring(0, b.Length / 2);
            Assert.StartsWith(sifir + "\u001b&\u0003~~\u000c", bir); Assert.EndsWith(kes, bir);
            Assert.Contains("\u001ba\u0001\u001bE\u0001\u001d!\u0011LOKANTA\n", bir);
            // The hr2 kind fills the width with its own text character, giving 32 equals signs.
            Assert.Contains("\u001ba\u0001\u001bE\u0000\u001d!\u0000" + new string('=', 32) + "\n", bir);
            Assert.Contains("\u001ba\u0002\u001bE\u0000\u001d!\u0000\u00a7\u0081\u009f\u008d\u0094\u0087\u00a6\u009a\u009e\u0098\u0099\u0080\u00fa? \u001b%\u0001~\u001b%\u0000\n", bir);
            // The inv kind centres text across the full width. For TOPLAM (6 chars), 19 = (32 + 6)
            // / 2, so PadLeft(19) puts 13 spaces before it and PadRight(32) fills the rest.
            Assert.Contains("\u001bE\u0001\u001d!\u0000\u001dB\u0001" + "TOPLAM".PadLeft(19).PadRight(32) + "\u001dB\u0000\n", bir);
            // Double size halves the usable width, so the dot line has 16 dots.
            Assert.Contains("\u001d!\u0011" + new string('.', 16) + "\n", bir);
            Assert.Contains("\u001ba\u0001\u001bE\u0000\u001d!\u0000\n", bir);
            // The count sent before the barcode data is 7, the length of {B12345.
            Assert.Contains("\u001dk\u0049\u0007{B12345\n", bir);

            // An unknown printer name throws Win32Exception, and its message quotes the name.
            var e = Assert.Throws<Win32Exception>(() => Fis("Yaz", "Yok", 32, satirlar, 1));
            Assert.Contains("\"Yok\"", e.Message);
            Assert.Contains("Kasa 58", (List<string>)Fis("Yazicilar"));
        }
    }
}
