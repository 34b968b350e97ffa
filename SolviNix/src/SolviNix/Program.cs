using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("Tests")]

namespace SolviNix
{
    /// <summary>
    /// MimeroPOS Gelişmiş Masaüstü. Kipler:
    ///   (yok) ya da /sunucu:&lt;adres&gt;  sunucuyu bulur (gerekirse "sunucuyu bul" penceresi), kaydeder, müşteri ekranı
    ///                              bekçisini başlatır, POS'u tarayıcıda açar ve yazıcı istasyonu olarak tepside kalır;
    ///   /bul                       kayıtlı sunucu olsa da bulma penceresini açar;
    ///   /istasyon                  yalnız tepsideki yazıcı / Caller ID istasyonu;
    ///   /musteriekrani [/bekle] [/zorla]  müşteri ekranı bekçisi (/zorla: ikinci ekran yoksa birincil ekranda).
    /// /sunucu: verilince bekçi de kayıtlı sunucu yerine onu yoklar.
    /// </summary>
    internal static class Program
    {
        /// <summary>Web sunucusunun kapısı (WebPos App.Port).</summary>
        internal static int Port = 8798;
        const string Uygulama = "MimeroPOS Gelişmiş Web";
        static string SunucuDosya { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MimeroPOS", "GelismisSunucu.txt"); } }

        [STAThread]
        static void Main(string[] args)
        {
            Func<string, bool> sec = s => args.Any(a => a.Trim().Equals(s, StringComparison.OrdinalIgnoreCase));
            string verilen = args.Select(a => a.Trim()).Where(a => a.StartsWith("/sunucu:", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(8)).FirstOrDefault();
            if (verilen != null) MusteriEkraniBekci.SunucuZorla = Normalize(verilen);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (sec("/musteriekrani")) { MusteriEkraniBekci.Calistir(sec("/bekle"), sec("/zorla")); return; }
            if (sec("/istasyon")) { IstasyonAjan.RunTray(); return; }

            string sunucu = MusteriEkraniBekci.SunucuZorla ?? ReadServer();
            // The finder opens when no server is known, when the known one does not answer, or on request.
            if (sec("/bul") || sunucu == null || !IsServer(sunucu, 3000))
            {
                using (var f = new FindForm(sunucu ?? ReadServer()))
                {
                    if (f.ShowDialog() != DialogResult.OK) return;
                    sunucu = f.Url;
                }
            }
            SaveServer(sunucu);
            MusteriEkraniBekci.Baslat();
            try { Process.Start(sunucu); } catch (Exception ex) { IstasyonAjan.Log("POS açılamadı: " + ex.Message); }
            IstasyonAjan.RunTray();
        }

        /// <summary>Kayıtlı sunucu adresi (sonu "/"), yoksa null.</summary>
        public static string ReadServer()
        {
            try { return File.Exists(SunucuDosya) ? Normalize(File.ReadAllText(SunucuDosya)) : null; }
            catch { return null; }
        }

        static void SaveServer(string url)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SunucuDosya));
            File.WriteAllText(SunucuDosya, url);
        }

        /// <summary>
        /// Yazılan adresi "http://host:kapı/" biçimine getirir; kapı yazılmadıysa 8798. Adres değilse null.
        /// Örnek: "192.168.1.10" → "http://192.168.1.10:8798/".
        /// </summary>
        public static string Normalize(string typed)
        {
            string s = (typed ?? "").Trim();
            if (s.Length == 0) return null;
            if (!s.Contains("://")) s = "http://" + s;
            Uri u;
            if (!Uri.TryCreate(s, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https") || u.Host.Length == 0) return null;
            bool kapiVar = Regex.IsMatch(s, @"^[a-z]+://(\[[^\]]*\]|[^/:?#@]*):\d+", RegexOptions.IgnoreCase);
            return u.Scheme + "://" + u.Host + ":" + (kapiVar ? u.Port : Port) + "/";
        }

        /// <summary>Adreste MimeroPOS Gelişmiş Web yanıt veriyor mu (herkese açık /api/tenant).</summary>
        public static bool IsServer(string url, int timeoutMs) { return Tenant(url, timeoutMs) != null; }

        /// <summary>Sunucunun /api/tenant yanıtı; bizim sunucumuz değilse ya da yanıt yoksa null.</summary>
        static Dictionary<string, object> Tenant(string url, int timeoutMs)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url + "api/tenant");
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs; req.Proxy = null;
                using (var r = req.GetResponse())
                using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                {
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    object app;
                    return d != null && d.TryGetValue("app", out app) && Convert.ToString(app) == Uygulama ? d : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Bu bilgisayarı ve yerel ağ(lar)ın /24 bloğunu sunucu kapısında tarar; açık kapıları /api/tenant ile doğrular.
        /// Item1 adres (Normalize biçiminde), Item2 işletme adı (yoksa "").
        /// </summary>
        public static List<Tuple<string, string>> Scan(Action<string> progress)
        {
            var kendi = new HashSet<string>();
            var adaylar = new List<string> { "127.0.0.1" };
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ua.Address)) continue;
                        var b = ua.Address.GetAddressBytes();
                        kendi.Add(ua.Address.ToString());
                        for (int i = 1; i < 255; i++) adaylar.Add(b[0] + "." + b[1] + "." + b[2] + "." + i);
                    }
                }
            }
            catch { }
            // This machine is reached as 127.0.0.1, so its own LAN addresses are not listed twice.
            adaylar = adaylar.Distinct().Where(a => !kendi.Contains(a)).ToList();
            progress("Yerel ağda " + adaylar.Count + " adres taranıyor (kapı " + Port + ")…");
            var denemeler = adaylar.Select(a => { var c = new TcpClient(); return Tuple.Create(a, c, c.ConnectAsync(a, Port)); }).ToList();
            try { Task.WaitAll(denemeler.Select(d => d.Item3).ToArray(), 1500); } catch (AggregateException) { }
            var acik = denemeler.Where(d => d.Item3.Status == TaskStatus.RanToCompletion).Select(d => d.Item1).ToList();
            foreach (var d in denemeler) try { d.Item2.Close(); } catch { }

            var r = new List<Tuple<string, string>>();
            foreach (var a in acik)
            {
                progress(a + " doğrulanıyor…");
                string url = Normalize(a + ":" + Port);
                var t = Tenant(url, 2000);
                object ad;
                if (t != null) r.Add(Tuple.Create(url, t.TryGetValue("name", out ad) ? Convert.ToString(ad) ?? "" : ""));
            }
            return r;
        }
    }
}
