/*
 * Pulls a phone number out of raw caller-ID lines, and keeps an external bridge program running
 * for one of two caller-ID box types. Calistir loops until `dur` returns true. Each cycle starts
 * the bridge with the type and this process's id, and hands the live process to `surec`. It turns
 * the bridge's tab-separated ARAMA, DURUM and HATA lines into `arama` and `durum` callbacks, then
 * waits about 5 seconds before restarting, or about 30 after an error. A one-shot timer reports a
 * stalled bridge if it sends nothing within 30 seconds. SurucuVar checks the 32-bit registry view
 * for the box's COM server registration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvteVik
{
    public static class CidAyristir
    {
        /// <summary>
        /// Matches an `NMBR=` field and captures a leading plus sign or digit followed by digits,
        /// spaces and hyphens.
        /// </summary>
        static readonly Regex RxNmbr = new Regex(@"NMBR\s*=\s*([+\d][\d \-]*)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches an optional +90 or 0 prefix, a three-digit area code starting with 2 to 5, then
        /// groups of 3, 2 and 2 digits with optional separators. The lookarounds keep it from
        /// matching inside a longer run of digits; "0212 555 12 34" matches.
        /// </summary>
        static readonly Regex RxTr = new Regex(@"(?<!\d)(?:\+?90[ \-]?|0)?[2-5]\d{2}[ \-]?\d{3}[ \-]?\d{2}[ \-]?\d{2}(?!\d)");
        /// <summary>
        /// The last resort accepts any standalone run of 7 to 13 digits.
        /// </summary>
        static readonly Regex RxTok = new Regex(@"(?<!\d)\d{7,13}(?!\d)");

        /// <summary>Ham CID satırından hat numarası çıkarır.</summary>
        public static string Numara(string line)
        {
            if (line == null) return null;
            // Parentheses are dropped so "(212)" joins the rest of the number.
            string temiz = line.Trim().ToUpperInvariant().Replace("(", "").Replace(")", "");
            string secilen = null;
            Match m;
            // An NMBR field takes priority and bypasses the keyword filter below.
            if ((m = RxNmbr.Match(temiz)).Success) secilen = m.Groups[1].Value;
            else
            {
                // Modem replies and the DATE, TIME and NAME fields are rejected so their digits
                // are not taken as a phone number.
                if (temiz.StartsWith("AT") || temiz == "OK" || temiz == "RING" || temiz.StartsWith("ERROR")
                    || temiz.StartsWith("DATE") || temiz.StartsWith("TIME") || temiz.StartsWith("NAME")) return null;
                if ((m = RxTr.Match(temiz)).Success) secilen = m.Value;
                else
                {
                    // The longest token wins; because the comparison is strict, the first token
                    // wins a tie.
                    foreach (Match t in RxTok.Matches(temiz))
                        if (secilen == null || t.Value.Length > secilen.Length) secilen = t.Value;
                }
            }
            if (secilen == null) return null;
            // Only digits are kept, and a length from 7 to 13 is required. For example, "+90 212
            // 555 12 34" becomes 902125551234, which has 12 digits and is accepted.
            string rakamlar = Regex.Replace(secilen, @"\D", "");
            return rakamlar.Length >= 7 && rakamlar.Length <= 13 ? rakamlar : null;
        }
    }

    public static class CidKopru
    {
        public static bool KopruTuru(string tur) { return tur == "cidshow" || tur == "gcid"; }
        /// <summary>
        /// Any type other than the first gets the second display name.
        /// </summary>
        public static string Ad(string tur) { return tur == "gcid" ? "GCallerID" : "CIDSHOW"; }
        public static string Exe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MimeroPOSCidKopru.exe"); } }

        /// <summary>Kutu sürücüsü (CLSID InprocServer32) 32-bit kayıt görünümünde kurulu mu.</summary>
        public static bool SurucuVar(string tur)
        {
            string clsid = tur == "gcid" ? "{2eb4d3e7-3093-4f9e-8fc0-a134853c3ef9}" : "{eea18052-171f-4293-8598-ab6e1d7257b2}";
            try
            {
                // Any registry error counts as the driver not being installed.
                using (var t = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry32))
                using (var k = t.OpenSubKey("SOFTWARE\\Classes\\CLSID\\" + clsid + "\\InprocServer32"))
                    return k != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Köprü döngüsü: başlatır, satırları işler, kapanırsa ~5 sn (hatada ~30 sn) sonra yeniden başlatır.
        /// dur() true olunca beklemelerde de bırakılır.
        /// </summary>
        public static void Calistir(string tur, Func<bool> dur, Action<string> durum,
            Action<string, string> arama, Action<Process> surec)
        {
            while (!dur())
            {
                bool hata = false;
                Process p = null;
                Timer yanit = null;
                try
                {
                    // A missing executable counts as an error, so the next try comes after the
                    // longer wait.
                    if (!File.Exists(Exe)) { durum("MimeroPOSCidKopru.exe bulunamadı: MimeroPOS Gelişmiş Web'i güncelleyin."); hata = true; }
                    else
                    {
                        var psi = new ProcessStartInfo(Exe, tur + " " + Process.GetCurrentProcess().Id)
                        {
                            UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                            StandardOutputEncoding = new System.Text.UTF8Encoding(false)
                        };
                        p = Process.Start(psi);
                        // The caller holds the running process until the finally block hands it
                        // null.
                        surec(p);
                        durum(Ad(tur) + " köprüsü başlatılıyor…");
                        // Köprü bir uyarı penceresi açıp sessizce takılabilir: 30 sn içinde yanıt yoksa açıkla.
                        bool cevap = false;
                        yanit = new Timer(_ =>
                        {
                            if (!cevap) durum(Ad(tur) + " köprüsü yanıt vermiyor: kutunun bileşeni bir uyarı penceresi açmış olabilir."
                                + " Kutuyu takıp sürücüsünü kontrol edin; olmazsa kutunun takılı olduğu bilgisayarda istasyon (MimeroPOS Gelişmiş Masaüstü) kullanın.");
                        }, null, 30000, Timeout.Infinite);
                        string satir;
                        // ReadLine blocks until the bridge writes a line, and it returns null once
                        // the bridge closes its output.
                        while ((satir = p.StandardOutput.ReadLine()) != null)
                        {
                            if (dur()) break;
                            cevap = true;
                            string[] alanlar = satir.Split('\t');
                            // For example, "ARAMA\t05321234567\tL1" calls `arama` with 05321234567
                            // and the display name followed by "/L1".
                            if (alanlar[0] == "ARAMA" && alanlar.Length > 1) arama(alanlar[1].Trim(), Ad(tur) + (alanlar.Length > 2 && alanlar[2].Trim().Length > 0 ? "/" + alanlar[2].Trim() : ""));
                            else if (alanlar[0] == "DURUM" && alanlar.Length > 1) durum(alanlar[1]);
                            else if (alanlar[0] == "HATA" && alanlar.Length > 1) { durum(alanlar[1]); hata = true; }
                        }
                        if (!dur() && !hata) durum(Ad(tur) + " köprüsü kapandı; yeniden başlatılıyor…");
                    }
                }
                catch (Exception e)
                {
                    // When a stop is requested, the exception is not reported; the finally block
                    // still cleans up.
                    if (dur()) break;
                    durum(Ad(tur) + " köprüsü başlatılamadı: " + e.Message);
                    hata = true;
                }
                finally
                {
                    // Disposing the timer first stops a late "not responding" message from
                    // overwriting newer status.
                    if (yanit != null) yanit.Dispose();
                    try { if (p != null && !p.HasExited) p.Kill(); } catch { }
                    try { if (p != null) p.Dispose(); } catch { }
                    surec(null);
                }
                // The wait runs in 100 ms steps, 300 after an error and 50 otherwise, and it ends
                // early as soon as `dur` returns true.
                for (int i = 0; i < (hata ? 300 : 50) && !dur(); i++) Thread.Sleep(100);
            }
        }
    }
}
