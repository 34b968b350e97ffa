/*
 * Captures landline caller ID data for each tenant and hands every recognised number to
 * App.CallerId. Restart reads a tenant's cid_mode, cid_com and cid_baud settings, closes that
 * tenant's previous reader with Kapat, and starts a background thread. The thread runs either
 * Dongu, which reads a serial port line by line, or KopruDongu, which hands the work to
 * EvteVik.CidKopru. Both paths end in Isle, which logs the line, extracts a number and drops
 * repeats. Tara is a diagnostic scan: it stops the tenant's reader, listens on every port for a
 * bounded time, classifies each port with Degerlendir and restarts the reader. Shared state is the
 * per-tenant reader and line dictionaries, each locked on itself, a 15-second port-name cache
 * locked on the type, and a flag that allows only one scan at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace WebPos
{
    /// <summary>
    /// Sabit hat (telefon hattı) girdisi: seri/USB porta takılan Caller ID kutusu ya da modem üzerinden
    /// gelen aramalar yakalanır ve App.CallerId'ye iletilir. Her kiracı kendi portunu seçer
    /// (ayarlar: cid_com, cid_baud, cid_mode).
    /// </summary>
    public static class SabitHat
    {
        /// <summary>
        /// Cached map from COM name to display name, reused by PortNames for 15 seconds after
        /// _adlarAt; both fields are read and written only under lock on typeof(SabitHat).
        /// </summary>
        static Dictionary<string, string> _adlar;
        static DateTime _adlarAt;

        // aynı anda birden fazla tarama isteği parsayı silkelemesin
        static int _tarama;

        /// <summary>
        /// One reader per tenant code; every add, remove and lookup happens under lock on this
        /// dictionary.
        /// </summary>
        static readonly Dictionary<string, Okuyucu> _okuyucular = new Dictionary<string, Okuyucu>();
        /// <summary>
        /// Recent raw lines per tenant code, newest first, capped by SatirKaydet; accessed only
        /// under lock on this dictionary.
        /// </summary>
        static readonly Dictionary<string, LinkedList<string>> _lines = new Dictionary<string, LinkedList<string>>();

        /// <summary>
        /// State of one running reader. Kapat sets Stop from another thread and the loops poll it,
        /// hence volatile. Sp and Kopru are set on the reader thread so that Kapat can close or
        /// kill them. Status is written by the loop and read by State. LastNum and LastAt drive the
        /// repeat check in Isle.
        /// </summary>
        class Okuyucu
        {
            public string Tenant, Port, Mode;
            public int Baud;
            public SerialPort Sp;
            public Thread Th;
            public volatile bool Stop;
            public Process Kopru;
            public DateTime LastAt;
            public string Status = "", LastNum = "";
        }

        /// <summary>
        /// Names are sorted by length, then alphabetically, so COM2 comes before COM10; duplicates
        /// are removed, and any enumeration failure yields an empty array.
        /// </summary>
        public static string[] Ports()
        {
            try
            {
                return SerialPort.GetPortNames().Distinct().OrderBy(p => p.Length).ThenBy(p => p).ToArray();
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Builds an uppercase COM name to readable name map from the registry, returning the
        /// cached map if it is under 15 seconds old. Callers receive that shared instance. The
        /// check and the rebuild use separate locks, so concurrent callers may both rebuild, and
        /// the last write wins.
        /// </summary>
        public static Dictionary<string, string> PortNames()
        {
            lock (typeof(SabitHat))
            {
                if (_adlar != null && (DateTime.Now - _adlarAt).TotalSeconds < 15)
                    return _adlar;
            }

            var adlar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Walks Enum\class\device\instance and skips the SWD, STORAGE, DISPLAY and HID
                // classes; the try inside the class loop keeps one unreadable class from ending
                // the whole walk.
                using (RegistryKey enumKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum"))
                {
                    if (enumKey != null)
                    {
                        foreach (string sinif in enumKey.GetSubKeyNames())
                        {
                            if (sinif.Equals("SWD", StringComparison.OrdinalIgnoreCase) || sinif.Equals("STORAGE", StringComparison.OrdinalIgnoreCase)
                                || sinif.Equals("DISPLAY", StringComparison.OrdinalIgnoreCase) || sinif.Equals("HID", StringComparison.OrdinalIgnoreCase))
                                continue;
                            try
                            {
                                using (RegistryKey sinifKey = enumKey.OpenSubKey(sinif))
                                {
                                    if (sinifKey == null) continue;
                                    foreach (string cihaz in sinifKey.GetSubKeyNames())
                                    {
                                        using (RegistryKey cihazKey = sinifKey.OpenSubKey(cihaz))
                                        {
                                            if (cihazKey == null) continue;
                                            foreach (string ornek in cihazKey.GetSubKeyNames())
                                            {
                                                using (RegistryKey ornekKey = cihazKey.OpenSubKey(ornek))
                                                {
                                                    if (ornekKey == null) continue;
                                                    string port;
                                                    using (RegistryKey prm = ornekKey.OpenSubKey("Device Parameters"))
                                                        port = prm == null ? null : prm.GetValue("PortName") as string;
                                                    // Only instances whose Device Parameters hold a
                                                    // PortName starting with COM are kept.
                                                    if (port == null || !port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                                                        continue;
                                                    // FriendlyName is preferred over DeviceDesc. An
                                                    // indirect string of the form "@source;Text" keeps
                                                    // only the part after its last ';'.
                                                    string ad = ornekKey.GetValue("FriendlyName") as string ?? ornekKey.GetValue("DeviceDesc") as string ?? "";
                                                    int nokta = ad.LastIndexOf(';');
                                                    if (ad.StartsWith("@") && nokta >= 0)
                                                        ad = ad.Substring(nokta + 1);
                                                    // Strips a trailing port suffix, so "USB Serial
                                                    // Device (COM3)" becomes "USB Serial Device"; names
                                                    // that end up empty are not stored.
                                                    ad = Regex.Replace(ad, "\\s*\\(COM\\d+\\)\\s*$", "").Trim();
                                                    if (ad.Length > 0)
                                                        adlar[port.ToUpperInvariant()] = ad;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            try
            {
                // Second pass over SERIALCOMM, where each value name is a driver device path and
                // each value is the port. It fills only ports the first pass left unnamed. The
                // label is guessed from the path, and the first matching check wins:
                // "\Device\VCP0" gets the FTDI label and "\Device\Serial0" gets the motherboard
                // label. An unmatched path is used as is, minus its leading backslashes.
                using (RegistryKey comm = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
                {
                    if (comm != null)
                    {
                        foreach (string deger in comm.GetValueNames())
                        {
                            string port = (comm.GetValue(deger) as string ?? "").ToUpperInvariant();
                            if (port.Length == 0 || adlar.ContainsKey(port)) continue;
                            string s = deger.ToUpperInvariant();
                            adlar[port] = s.Contains("VCP") ? "USB seri (FTDI)"
                                : s.Contains("SILABSER") ? "USB seri (CP210x)"
                                : s.Contains("USBSER") ? "USB seri (CDC)"
                                : s.Contains("PROLIFIC") ? "USB seri (Prolific)"
                                : s.Contains("CH341") || s.Contains("CH340") ? "USB seri (CH340)"
                                : s.Contains("\\SERIAL") ? "Anakart seri portu"
                                : deger.TrimStart('\\');
                        }
                    }
                }
            }
            catch { }

            // Publishes the new map and its timestamp together under the same lock the cache check
            // uses.
            lock (typeof(SabitHat))
            {
                _adlar = adlar;
                _adlarAt = DateTime.Now;
            }
            return adlar;
        }

        /// <summary>
        /// Classifies the bytes captured from one port during a scan. No bytes means the "sessiz"
        /// state. Otherwise the bytes are decoded as ISO-8859-9, and printable ASCII, CR/LF and
        /// Turkish letters count as readable. Under 70% readable marks the data garbled and skips
        /// the number search entirely; for example, 60 readable characters out of 100 is garbled.
        /// </summary>
        public static Dictionary<string, object> Degerlendir(string port, string ad, byte[] b, bool modem)
        {
            if (b.Length == 0)
                return Alfa.J.Obj(new object[] { "port", port, "name", ad, "state", "sessiz", "info", "Port açıldı ama tarama süresince veri gelmedi." });

            string metin = Encoding.GetEncoding(28599).GetString(b);
            int okunur = metin.Count(c => (c >= ' ' && c < 127) || c == '\r' || c == '\n' || "çğıöşüÇĞİÖŞÜ".IndexOf(c) >= 0);
            bool bozuk = okunur < metin.Length * 0.7;
            string num = null;
            if (!bozuk)
            {
                // Each line is tried first, so a number standing on its own line wins. The
                // fallback joins the whole text with control characters removed, so a number split
                // across lines can still match.
                foreach (string satir in metin.Split('\r', '\n'))
                {
                    num = Numara(new string(satir.Where(c => c >= ' ').ToArray()));
                    if (num != null) break;
                }
                if (num == null)
                    num = Numara(new string(metin.Where(c => c >= ' ').ToArray()));
            }
            // A modem counts as answering only in modem mode and only when "OK" stands alone on a
            // line, the reply to the "AT" sent by Tara.
            bool modemOk = modem && Regex.IsMatch(metin, "(^|[\\r\\n])OK([\\r\\n]|$)");
            // Preview text: CR and LF become newlines, other control characters become a middle
            // dot, runs of blank lines collapse, and the result is cut to 400 characters; the hex
            // dump shows the first 48 bytes.
            string text = new string(metin.Select(c => c == '\r' || c == '\n' ? '\n' : c < ' ' ? '·' : c).ToArray()).Trim();
            text = Regex.Replace(text, "\\n{2,}", "\n");
            // The info texts are checked in priority order. Because garbled data skips the search,
            // a garbled port never reports a number.
            string info = num != null ? "Numara bulundu: bu port Caller ID cihazı."
                : bozuk ? "Veri geliyor ama okunamıyor: iletişim hızı yanlış olabilir (9600, 2400, 1200 deneyin)."
                : modemOk ? "Modem yanıt verdi; Caller ID için cihaz tipini modem bırakın."
                : "Veri geliyor ama numara çözülemedi.";
            return Alfa.J.Obj(new object[] {
                "port", port, "name", ad, "state", "veri", "num", num, "garbled", bozuk, "modemOk", modemOk,
                "text", text.Length > 400 ? text.Substring(0, 400) : text,
                "hex", string.Join(" ", b.Take(48).Select(x => x.ToString("X2"))),
                "info", info });
        }

        /// <summary>
        /// Only one scan runs at a time across all tenants. CompareExchange moves the flag from 0
        /// to 1, a concurrent caller gets a 409, and the finally block resets the flag. Baud
        /// outside 300–921600 falls back to 9600, and seconds are clamped to 5–60, so 90 becomes 60
        /// and 2 becomes 5.
        /// </summary>
        public static Dictionary<string, object> Tara(TenantDb db, int baud, int saniye, bool modem)
        {
            if (Interlocked.CompareExchange(ref _tarama, 1, 0) != 0)
                throw new PosError(409, "Bir tarama zaten sürüyor, bitmesini bekleyin.");
            Dictionary<string, object> sonuc;
            try
            {
                if (baud < 300 || baud > 921600) baud = 9600;
                saniye = Math.Max(5, Math.Min(60, saniye));

                // Only this tenant's reader is stopped, freeing its port for the scan; readers of
                // other tenants keep their ports open.
                Okuyucu eski;
                lock (_okuyucular)
                {
                    if (_okuyucular.TryGetValue(db.Code, out eski))
                        _okuyucular.Remove(db.Code);
                }
                if (eski != null) Kapat(eski);

                Dictionary<string, string> adlar = PortNames();
                var liste = new List<object>();
                var acik = new List<KeyValuePair<string, SerialPort>>();
                var veri = new Dictionary<string, List<byte>>();
                foreach (string port in Ports())
                {
                    string ad;
                    adlar.TryGetValue(port, out ad);
                    try
                    {
                        // Every port is opened at the same baud with 8N1 and DTR/RTS raised. In
                        // modem mode "AT\r" is sent so that Degerlendir can look for the OK reply.
                        var sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One) { DtrEnable = true, RtsEnable = true, ReadTimeout = 200, WriteTimeout = 500 };
                        sp.Open();
                        acik.Add(new KeyValuePair<string, SerialPort>(port, sp));
                        veri[port] = new List<byte>();
                        if (modem)
                        {
                            try { sp.Write("AT\r"); } catch { }
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        liste.Add(Alfa.J.Obj(new object[] { "port", port, "name", ad ?? "", "state", "kullanimda", "info", "Başka bir program bu portu açık tutuyor (cihazın kendi programı, SambaPOS ya da başka bir Caller ID programı). O programı kapatıp yeniden tarayın." }));
                    }
                    catch (Exception ex)
                    {
                        liste.Add(Alfa.J.Obj(new object[] { "port", port, "name", ad ?? "", "state", "hata", "info", ex.Message }));
                    }
                }

                // Polls each open port every 100 ms, reading up to 4096 bytes at a time. A buffer
                // stops growing once it holds 8192 bytes, but one read can still overshoot, so at
                // 8000 bytes a full read leaves 12096. Later data is still read, keeping the port
                // drained, but dropped. The loop is skipped when no port opened.
                DateTime bitis = DateTime.Now.AddSeconds(saniye);
                while (DateTime.Now < bitis && acik.Count > 0)
                {
                    foreach (var kv in acik)
                    {
                        try
                        {
                            int bekleyen = kv.Value.BytesToRead;
                            if (bekleyen > 0)
                            {
                                var buf = new byte[Math.Min(bekleyen, 4096)];
                                int okunan = kv.Value.Read(buf, 0, buf.Length);
                                List<byte> tampon = veri[kv.Key];
                                if (tampon.Count < 8192)
                                    tampon.AddRange(buf.Take(okunan));
                            }
                        }
                        catch { }
                    }
                    Thread.Sleep(100);
                }
                // Each port is closed before its data is evaluated, so ports are free again when
                // the result is built.
                foreach (var kv in acik)
                {
                    try { kv.Value.Close(); } catch { }
                    string ad;
                    adlar.TryGetValue(kv.Key, out ad);
                    liste.Add(Degerlendir(kv.Key, ad ?? "", veri[kv.Key].ToArray(), modem));
                }
                Alfa.Log.Write("[sabithat] tarama: " + liste.Count + " port, " + baud + " baud, " + saniye + " sn");
                sonuc = Alfa.J.Obj(new object[] {
                    "baud", baud, "seconds", saniye, "ports", liste,
                    "drivers", Alfa.J.Obj(new object[] { "cidshow", EvteVik.CidKopru.SurucuVar("cidshow"), "gcid", EvteVik.CidKopru.SurucuVar("gcid") }) });
            }
            finally
            {
                // The tenant's reader is restarted even if the scan threw; errors from the restart
                // are swallowed so that the flag reset after it always runs.
                try
                {
                    if (Acik(db)) Restart(db);
                }
                catch { }
                Interlocked.Exchange(ref _tarama, 0);
            }
            return sonuc;
        }

        public static void StartAll()
        {
            // Only tenants whose active value is 1 are started. A failure for one tenant is logged
            // and does not stop the others.
            foreach (Dictionary<string, object> t in Tenants.List().Where(x => Convert.ToInt64(x["active"]) == 1L))
            {
                try
                {
                    TenantDb db = Tenants.Open(Convert.ToString(t["code"]));
                    if (Acik(db)) Restart(db);
                }
                catch (Exception ex)
                {
                    Alfa.Log.Write("[sabithat] " + ex.Message);
                }
            }
        }

        static bool Acik(TenantDb db)
        {
            // A tenant counts as configured when it has a COM port set or when cid_mode names a
            // bridge type according to KopruTuru.
            return db.Setting("cid_com", "").Trim().Length > 0 || EvteVik.CidKopru.KopruTuru(db.Setting("cid_mode", ""));
        }

        public static void StopAll()
        {
            List<Okuyucu> hepsi;
            // The readers are taken and cleared under the lock, but closed outside it. Kapat can
            // wait up to 2 seconds per thread, and holding the lock that long would block State
            // and Restart.
            lock (_okuyucular)
            {
                hepsi = _okuyucular.Values.ToList();
                _okuyucular.Clear();
            }
            foreach (Okuyucu o in hepsi)
                Kapat(o);
        }

        /// <summary>
        /// The old reader is removed and closed before the new one is created, so its serial port
        /// is free to reopen. In bridge mode the port label comes from CidKopru.Ad; otherwise it is
        /// cid_com, trimmed and uppercased. An empty port leaves the tenant with no reader. A baud
        /// that is missing or below 300 becomes 9600, with no upper bound here. A mode other than
        /// bridge or "modem" becomes "kutu".
        /// </summary>
        public static void Restart(TenantDb db)
        {
            Okuyucu eski;
            lock (_okuyucular)
            {
                if (_okuyucular.TryGetValue(db.Code, out eski))
                    _okuyucular.Remove(db.Code);
            }
            if (eski != null) Kapat(eski);

            string mode = db.Setting("cid_mode", "");
            bool kopru = EvteVik.CidKopru.KopruTuru(mode);
            string port = kopru ? EvteVik.CidKopru.Ad(mode) : db.Setting("cid_com", "").Trim().ToUpperInvariant();
            if (port.Length == 0) return;
            int baud;
            if (!int.TryParse(db.Setting("cid_baud", ""), out baud) || baud < 300)
                baud = 9600;

            var o = new Okuyucu
            {
                Tenant = db.Code,
                Port = port,
                Baud = baud,
                Mode = kopru ? mode : mode == "modem" ? "modem" : "kutu",
                Status = "Başlatılıyor…"
            };
            // The thread is a background thread, so it does not keep the process alive. It is
            // registered in the dictionary before it starts, so State and Kapat can already see
            // it.
            o.Th = new Thread(() =>
            {
                if (kopru) KopruDongu(o);
                else Dongu(o);
            }) { IsBackground = true, Name = "sabithat-" + port };
            lock (_okuyucular)
            {
                _okuyucular[db.Code] = o;
            }
            o.Th.Start();
        }

        /// <summary>
        /// Gathers the data for the settings screen: a snapshot of the tenant's lines, every
        /// present port and the known names of those ports, the raw settings with defaults, and
        /// "Kapalı" as the status when no reader runs.
        /// </summary>
        public static Dictionary<string, object> State(TenantDb db)
        {
            Okuyucu o;
            lock (_okuyucular)
            {
                _okuyucular.TryGetValue(db.Code, out o);
            }
            List<object> satirlar;
            LinkedList<string> kiraciSatirlari;
            lock (_lines)
            {
                satirlar = _lines.TryGetValue(db.Code, out kiraciSatirlari) ? kiraciSatirlari.Cast<object>().ToList() : new List<object>();
            }
            Dictionary<string, string> adlar = PortNames();
            var portAdlari = new Dictionary<string, object>();
            foreach (string p in Ports())
            {
                string ad;
                if (adlar.TryGetValue(p, out ad))
                    portAdlari[p] = ad;
            }
            return Alfa.J.Obj(new object[] {
                "ports", Ports().Cast<object>().ToList(),
                "portNames", portAdlari,
                "com", db.Setting("cid_com", ""),
                "baud", db.Setting("cid_baud", "9600"),
                "mode", db.Setting("cid_mode", "kutu"),
                "status", o == null ? "Kapalı" : o.Status,
                "lines", satirlar,
                "drivers", Alfa.J.Obj(new object[] { "cidshow", EvteVik.CidKopru.SurucuVar("cidshow"), "gcid", EvteVik.CidKopru.SurucuVar("gcid") }) });
        }

        /// <summary>
        /// Stop is set first. Closing the port then makes a pending read in Dongu throw, and the
        /// catch exits because Stop is already true. A running bridge process is killed. The join,
        /// up to 2 seconds, is skipped on the reader's own thread to avoid joining itself. Each
        /// step has its own try, so one failure does not skip the rest.
        /// </summary>
        static void Kapat(Okuyucu o)
        {
            o.Stop = true;
            try
            {
                if (o.Sp != null) o.Sp.Close();
            }
            catch { }
            try
            {
                Process p = o.Kopru;
                if (p != null && !p.HasExited) p.Kill();
            }
            catch { }
            try
            {
                if (o.Th != null && o.Th != Thread.CurrentThread) o.Th.Join(2000);
            }
            catch { }
        }

        /// <summary>
        /// Prepends an entry formatted as "HH:mm:ss  port  text" to the tenant's list, creating the
        /// list on first use.
        /// </summary>
        static void SatirKaydet(string tenant, string port, string s)
        {
            lock (_lines)
            {
                LinkedList<string> kiraciSatirlari;
                if (!_lines.TryGetValue(tenant, out kiraciSatirlari)) _lines[tenant] = kiraciSatirlari = new LinkedList<string>();
                kiraciSatirlari.AddFirst(DateTime.Now.ToString("HH:mm:ss") + "  " + port + "  " + s);
                // Each tenant's log holds its 30 newest lines, newest first.
                while (kiraciSatirlari.Count > 30)
                    kiraciSatirlari.RemoveLast();
            }
        }

        static void Dongu(Okuyucu o)
        {
            var tampon = new StringBuilder();
            DateTime sonVeri = DateTime.MinValue;
            while (!o.Stop)
            {
                try
                {
                    // The port is opened lazily and reopened after any failure. It uses ISO-8859-9
                    // so that ReadExisting decodes the same way Degerlendir does. Modem mode sends
                    // ATZ, then AT+VCID=1 and AT#CID=1, pausing 700 ms after each.
                    if (o.Sp == null || !o.Sp.IsOpen)
                    {
                        var sp = new SerialPort(o.Port, o.Baud, Parity.None, 8, StopBits.One)
                        {
                            DtrEnable = true,
                            RtsEnable = true,
                            ReadTimeout = 500,
                            WriteTimeout = 1000,
                            Encoding = Encoding.GetEncoding(28599)
                        };
                        sp.Open();
                        o.Sp = sp;
                        if (o.Mode == "modem")
                        {
                            foreach (string komut in new[] { "ATZ", "AT+VCID=1", "AT#CID=1" })
                            {
                                sp.Write(komut + "\r");
                                Thread.Sleep(700);
                            }
                        }
                        o.Status = "Dinleniyor: " + o.Port + " (" + o.Baud + ", " + (o.Mode == "modem" ? "modem" : "Caller ID kutusu") + ")";
                        Alfa.Log.Write("[sabithat] " + o.Tenant + ": " + o.Status);
                    }
                    // ReadExisting returns whatever is buffered without waiting for a line; when
                    // nothing came, the loop sleeps 150 ms.
                    string gelen = o.Sp.ReadExisting();
                    if (gelen.Length > 0)
                    {
                        tampon.Append(gelen);
                        sonVeri = DateTime.Now;
                    }
                    // Every CR or LF ends a line. CRLF yields an empty line in between, which Isle
                    // discards. An unterminated tail stays buffered and is processed on its own
                    // once 700 ms pass with no new data, which covers devices that send no line
                    // ending.
                    string kalan = tampon.ToString();
                    int son;
                    while ((son = kalan.IndexOfAny(new[] { '\r', '\n' })) >= 0)
                    {
                        Isle(o, kalan.Substring(0, son));
                        kalan = kalan.Substring(son + 1);
                    }
                    if (kalan.Length > 0 && (DateTime.Now - sonVeri).TotalMilliseconds > 700)
                    {
                        Isle(o, kalan);
                        kalan = "";
                    }
                    tampon.Clear().Append(kalan);
                    if (gelen.Length == 0)
                        Thread.Sleep(150);
                }
                catch (Exception ex)
                {
                    // After an error the status carries the message, the port is dropped, and the
                    // loop waits 10 seconds in 100 ms steps so that a Stop is noticed quickly; the
                    // next pass then reopens the port.
                    if (o.Stop) break;
                    o.Status = o.Port + " açılamadı / okunamadı: " + ex.Message + " (10 sn sonra yeniden denenecek)";
                    try
                    {
                        if (o.Sp != null) o.Sp.Close();
                    }
                    catch { }
                    o.Sp = null;
                    for (int i = 0; i < 100 && !o.Stop; i++)
                        Thread.Sleep(100);
                }
            }
            // Kapat may have run while this thread was still opening the port: the port is closed
            // here, so the next reader can open it.
            try
            {
                if (o.Sp != null) o.Sp.Close();
            }
            catch { }
        }

        static void KopruDongu(Okuyucu o)
        {
            // Runs the bridge on this reader thread. The callbacks let it poll Stop, report
            // status, which is logged only when it changes, deliver a number and its source to
            // Isle, and publish its process so Kapat can kill it.
            EvteVik.CidKopru.Calistir(o.Mode,
                () => o.Stop,
                s =>
                {
                    if (s != o.Status)
                    {
                        o.Status = s;
                        Alfa.Log.Write("[sabithat] " + o.Tenant + ": " + s);
                    }
                },
                (num, kaynak) => Isle(o, num, kaynak),
                p => o.Kopru = p);
        }

        /// <summary>
        /// Strips control characters and discards empty lines. Every remaining line is logged, cut
        /// to 120 characters, before the number check, with the port as the default source. The
        /// same number within 30 seconds of the last accepted call is dropped: calls at 10:00:00
        /// and 10:00:20 yield one event, and a call at 10:00:31 passes. LastAt moves only on
        /// accepted calls. Failures in App.CallerId are logged and swallowed so the reader thread
        /// keeps running.
        /// </summary>
        static void Isle(Okuyucu o, string line, string kaynak = null)
        {
            line = new string(line.Where(c => c >= ' ').ToArray()).Trim();
            if (line.Length == 0) return;
            kaynak = kaynak ?? o.Port;
            SatirKaydet(o.Tenant, kaynak, line.Length > 120 ? line.Substring(0, 120) : line);
            string num = Numara(line);
            if (num == null) return;
            if (num == o.LastNum && (DateTime.Now - o.LastAt).TotalSeconds < 30)
                return;
            o.LastNum = num;
            o.LastAt = DateTime.Now;
            try
            {
                App.CallerId(Tenants.Open(o.Tenant), num, "Sabit hat " + kaynak);
                Alfa.Log.Write("[sabithat] arama: " + kaynak);
            }
            catch (Exception ex)
            {
                Alfa.Log.Write("[sabithat] arama işlenemedi: " + ex.Message);
            }
        }

        /// <summary>
        /// Callers here treat a null result as "no number in this line".
        /// </summary>
        public static string Numara(string line)
        {
            return EvteVik.CidAyristir.Numara(line);
        }
    }
}
