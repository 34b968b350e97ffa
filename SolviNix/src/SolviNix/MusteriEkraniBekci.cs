/*
 * Keeps a kiosk browser running on a second screen as a customer display, driven by a status
 * endpoint on the server. Baslat launches this program with /musteriekrani only when the named
 * mutex does not already exist. Calistir takes that mutex and runs a hidden Gozcu form inside a
 * message loop. Gozcu polls the server every 5 s on a pool thread, then applies the reply on the
 * UI thread in Isle, which opens, closes or restarts the browser, registers autostart, opens
 * folders and adds a desktop shortcut. A second timer relaunches the program with /bekle when its
 * executable changes on disk, so the new process waits for the mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SolviNix
{
    /// <summary>
    /// İkinci ekrandaki müşteri ekranı tarayıcısını gözeten bekçi. 5 sn'de bir sunucudaki durumu yoklar;
    /// gerektiğinde tarayıcıyı açar, kapatır ya da yeniden başlatır.
    /// </summary>
    internal static class MusteriEkraniBekci
    {
        /// <summary>
        /// This named mutex lives in the session-local namespace. Its existence marks a running
        /// watchdog, so both Baslat and Calistir use it as the single-instance lock.
        /// </summary>
        private const string MutexAdi = "Local\\MimeroPOSGelismisMusteriEkrani";
        /// <summary>
        /// This is the value name under the current user's Run key. Isle writes it at most once per
        /// process, so the watchdog starts with the user's session.
        /// </summary>
        private const string RunAdi = "MimeroPOS Müşteri Ekranı";
        /// <summary>Doluysa kayıtlı sunucu yerine bu adres yoklanır.</summary>
        public static string SunucuZorla;
        /// <summary>
        /// Gives the entry assembly's path. It is used both to relaunch this program and to watch
        /// the file's last write time.
        /// </summary>
        private static string Exe
        {
            get { return System.Reflection.Assembly.GetEntryAssembly().Location; }
        }

        /// <summary>Bekçi çalışmıyorsa kendini bekçi olarak başlatır; çalışıyorsa hiçbir şey yapmaz.</summary>
        public static void Baslat()
        {
            try
            {
                // OpenExisting succeeds only when some process has created the name, and then the
                // handle is released and nothing else happens. If it throws (not found or no
                // access), the empty catch falls through to starting a new watchdog.
                using (Mutex.OpenExisting(MutexAdi)) { return; }
            }
            catch { }
            try
            {
                // UseShellExecute is false, so the executable is started directly with
                // /musteriekrani. Any launch failure is swallowed.
                Process.Start(new ProcessStartInfo(Exe, "/musteriekrani") { UseShellExecute = false });
            }
            catch { }
        }

        /// <summary>Bekçi süreci. Zaten çalışıyorsa çıkar. bekle=true ise bir önceki sürecin mutex'i bırakmasını
        /// en çok 30 sn bekler. zorla=true ise ikinci ekran yoksa birincil ekranda da açar.</summary>
        public static void Calistir(bool bekle, bool zorla)
        {
            bool acildi;
            // initiallyOwned is true. If acildi comes back true, this process created and owns the
            // mutex; if false, another process holds the name and this one does not own it yet.
            using (Mutex m = new Mutex(true, MutexAdi, out acildi))
            {
                if (!acildi)
                {
                    if (!bekle) { return; }
                    // Waiting up to 30 000 ms lets the replaced process exit first. If the
                    // previous owner died without releasing, the mutex is abandoned; WaitOne still
                    // grants ownership in that case, so execution continues.
                    try { if (!m.WaitOne(30000)) { return; } }
                    catch (AbandonedMutexException) { }
                }
                // Application.Run without a form pumps messages until Application.Exit.
                // GC.KeepAlive keeps the hidden form and its timers reachable for that whole time.
                // The mutex is disposed only after the loop ends.
                var gozcu = new Gozcu(zorla); Application.Run(); GC.KeepAlive(gozcu);
            }
        }

        /// <summary>
        /// This hidden form owns a window handle and UI-thread timers. Its fields are used on the
        /// UI thread, apart from _mesgul and the reads of _tarayici and _hata when the pool thread
        /// builds the request.
        /// </summary>
        private class Gozcu : Form
        {
            /// <summary>
            /// WinForms timers fire on the UI thread. One polls every 5 s; the other checks the
            /// executable every 60 s.
            /// </summary>
            private readonly System.Windows.Forms.Timer _yoklamaZamanlayici = new System.Windows.Forms.Timer { Interval = 5000 };
            private readonly System.Windows.Forms.Timer _exeZamanlayici = new System.Windows.Forms.Timer { Interval = 60000 };
            private readonly JavaScriptSerializer _js = new JavaScriptSerializer();
            /// <summary>Tarayıcının ayrı profil klasörü; bekçinin açtığı süreçler komut satırındaki bu yoldan tanınır.</summary>
            private readonly string _profil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MimeroPOS", "GelismisMusteriEkrani");
            private readonly bool _zorla;
            // Diskteki EXE'nin zaman damgası değişince bekçi yeni EXE'yi başlatıp çıkar.
            private DateTime _exeZaman = DateTime.MinValue;
            /// <summary>
            /// Ac starts this browser process. It may be null or may already have exited, so
            /// Calisiyor and Kapat also look for processes by their profile path.
            /// </summary>
            private Process _p;
            /// <summary>
            /// Holds the millisecond timestamp of the last launch attempt, and stays 0 until the
            /// first one. _hizli counts consecutive launches that came less than 60 s apart.
            /// </summary>
            private long _sonAcma;
            private int _hizli;
            /// <summary>
            /// The value is 1 while a poll request is in flight. It is swapped with Interlocked, so
            /// a tick that arrives during a slow request is skipped rather than queued.
            /// </summary>
            private int _mesgul;
            /// <summary>
            /// The shortcut is attempted only once per process, even if its folder did not exist at
            /// that moment.
            /// </summary>
            private bool _kisayol;
            private bool _runYazildi;
            /// <summary>Sunucudaki sıra numaraları; değiştiklerinde klasör açılır ya da tarayıcı yeniden başlatılır.</summary>
            private long _klasorSira = -1;
            /// <summary>
            /// A value of -1 means nothing has been seen yet. The first poll therefore only records
            /// the counters and never opens a folder or restarts the browser.
            /// </summary>
            private long _yenidenSira = -1;
            /// <summary>
            /// _tarayici and _hata are sent back to the server on every poll. They describe the
            /// running browser and the last problem.
            /// </summary>
            private string _tarayici = "";
            private string _hata = "";

            public Gozcu(bool zorla)
            {
                _zorla = zorla;
                ShowInTaskbar = false;
                FormBorderStyle = FormBorderStyle.None;
                Opacity = 0;
                Size = new Size(1, 1);
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-2000, -2000);
                // The form is borderless, transparent and placed off screen. CreateHandle gives it
                // a window handle without showing it, and BeginInvoke in Yokla needs that handle.
                CreateHandle();
                _yoklamaZamanlayici.Tick += delegate { Yokla(); };
                _yoklamaZamanlayici.Start();
                // Records the baseline timestamp. If reading it fails, it stays MinValue, so the
                // first successful 60 s check sees a difference and relaunches.
                try { _exeZaman = File.GetLastWriteTimeUtc(Exe); }
                catch { }
                _exeZamanlayici.Tick += delegate
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(Exe) == _exeZaman) { return; }
                        // This blocks the UI thread for 3 s before the new executable starts, so
                        // no poll result is applied during that time.
                        Thread.Sleep(3000);
                        // /bekle: bu süreç mutex'i bırakana kadar yeni sürüm beklesin.
                        Process.Start(new ProcessStartInfo(Exe, "/musteriekrani /bekle") { UseShellExecute = false });
                        // The timer is stopped before the browser is closed and the loop is
                        // exited. Ending the loop lets Calistir dispose the mutex that the new
                        // /bekle process is waiting on.
                        _exeZamanlayici.Stop();
                        Kapat();
                        Application.Exit();
                    }
                    catch { }
                };
                _exeZamanlayici.Start();
                // However the message loop ends, the browser is closed. On the relaunch path Kapat
                // runs twice, and the second call finds nothing left to kill.
                Application.ApplicationExit += delegate { Kapat(); };
                // The first poll runs right away instead of waiting 5 s for the first tick.
                Yokla();
            }

            protected override void SetVisibleCore(bool value)
            {
                // Always passing false keeps the form hidden even if Show is called.
                base.SetVisibleCore(false);
            }

            private void Yokla()
            {
                // Exchange returns the old flag. A value of 1 means the previous request is still
                // running, so this tick does nothing.
                if (Interlocked.Exchange(ref _mesgul, 1) == 1) { return; }
                int ekran = Screen.AllScreens.Length;
                // The screen count and server address are read on the UI thread before the work
                // item is queued. If both sources give null, the worker returns at once and the
                // finally block still clears the flag.
                string sunucu = MusteriEkraniBekci.SunucuZorla ?? Program.ReadServer();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        if (sunucu == null) { return; }
                        string ham;
                        using (WebClient w = new WebClient { Encoding = Encoding.UTF8 })
                        {
                            // The server address is concatenated directly, so it must end with a
                            // slash. The machine name, screen count, browser description and last
                            // error are sent as escaped query values.
                            ham = w.DownloadString(sunucu
                                + "api/musteri-ekrani/durum?ekran=" + Uri.EscapeDataString(Environment.MachineName)
                                + "&sayi=" + ekran + "&tarayici=" + Uri.EscapeDataString(_tarayici)
                                + "&hata=" + Uri.EscapeDataString(_hata));
                        }
                        // The reply is a JSON object. Nested objects deserialize as
                        // Dictionary<string, object>, which Isle relies on for "klasorler".
                        Dictionary<string, object> d = _js.Deserialize<Dictionary<string, object>>(ham);
                        // BeginInvoke hands the parsed reply to the UI thread. A download or parse
                        // failure is swallowed, and that round is simply skipped. The finally
                        // block may clear the flag before Isle has run.
                        BeginInvoke((Action)delegate { Isle(d, ekran, sunucu); });
                    }
                    catch { }
                    finally { Interlocked.Exchange(ref _mesgul, 0); }
                });
            }

            /// <summary>
            /// Reads a key as an invariant-culture string. A null dictionary, a missing key or a
            /// null value gives "". For example, the JSON number 42 becomes "42".
            /// </summary>
            private static string S(Dictionary<string, object> d, string k)
            {
                object o;
                return d != null && d.TryGetValue(k, out o) && o != null ? Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture) : "";
            }

            /// <summary>
            /// Returns true only for a real JSON boolean true. The string "true" or the number 1
            /// both give false.
            /// </summary>
            private static bool B(Dictionary<string, object> d, string k)
            {
                object o;
                return d != null && d.TryGetValue(k, out o) && o is bool && (bool)o;
            }

            /// <summary>
            /// Parses the value through S, so a missing or non-numeric value gives 0, the same as a
            /// real 0. For example, 7.5 becomes "7.5", the parse fails, and the result is 0.
            /// </summary>
            private static long L(Dictionary<string, object> d, string k)
            {
                long x;
                long.TryParse(S(d, k), out x);
                return x;
            }

            private void Isle(Dictionary<string, object> d, int ekran, string sunucu)
            {
                // Opening folders and creating the shortcut happen only when the server address
                // names a loopback host, meaning the server runs on this machine.
                bool yerel = sunucu.Contains("127.0.0.1") || sunucu.Contains("localhost");
                // yol may be null, and S then returns "" for every folder key.
                Dictionary<string, object> yol = d.ContainsKey("klasorler") ? d["klasorler"] as Dictionary<string, object> : null;
                if (B(d, "modulAcik"))
                {
                    // The Run key entry points at this executable with /musteriekrani. The flag is
                    // set before the write, so a failed write is not retried in this process.
                    if (!_runYazildi)
                    {
                        _runYazildi = true;
                        try
                        {
                            using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                            {
                                k.SetValue(RunAdi, "\"" + Exe + "\" /musteriekrani");
                            }
                        }
                        catch { }
                    }
                    // The shortcut targets the "kok" folder. Kisayol itself returns if that folder
                    // is missing.
                    if (yerel && !_kisayol) { _kisayol = true; Kisayol(S(yol, "kok")); }
                }
                long sira = L(d, "klasorSira");
                // A folder opens only when the counter changes after the first poll. For example,
                // if 3 is stored and the server now sends 4, the folder named by klasorTur opens,
                // or "kok" if that key has no path.
                if (yerel && _klasorSira >= 0 && sira != _klasorSira)
                {
                    string klasor = S(yol, S(d, "klasorTur"));
                    if (klasor.Length == 0) { klasor = S(yol, "kok"); }
                    try { Process.Start("explorer.exe", "\"" + klasor + "\""); }
                    catch { }
                }
                // The counter is stored even when the server is not local. Switching to a local
                // server later therefore does not open a folder for an old change.
                _klasorSira = sira;
                long yeniden = L(d, "yenidenSira");
                // A changed yenidenSira after the first poll forces a restart below. The first
                // value only sets the baseline.
                bool yenidenBasildi = _yenidenSira >= 0 && yeniden != _yenidenSira;
                _yenidenSira = yeniden;

                // The browser should run when the server sends calis as true and there are at
                // least two screens, or when zorla allows a single screen.
                bool olmali = B(d, "calis") && (ekran >= 2 || _zorla);
                if (!olmali)
                {
                    if (Calisiyor()) { Kapat(); _tarayici = ""; }
                    // This message reaches the server on the next poll and explains why no browser
                    // is open. It is cleared when calis is false.
                    _hata = B(d, "calis") ? "Tek ekran: ikinci ekran bağlanınca açılır" : "";
                    return;
                }
                // For a restart the browser is killed first, so the check below finds nothing and
                // Ac launches a new one, still subject to its throttle.
                if (yenidenBasildi) { Kapat(); }
                if (!Calisiyor()) { Ac(sunucu); }
            }

            private bool Calisiyor()
            {
                // The tracked process counts first. Otherwise the profile search also finds
                // browsers started by an earlier watchdog process.
                try { if (_p != null && !_p.HasExited) { return true; } }
                catch { }
                return ProfilSurecleri().Count > 0;
            }

            /// <summary>Profil klasörüyle açılmış ana tarayıcı süreçlerini bulur (alt süreçler hariç).</summary>
            private List<int> ProfilSurecleri()
            {
                List<int> kimlikler = new List<int>();
                try
                {
                    // This WMI query looks only at chrome.exe and msedge.exe. CommandLine can be
                    // null when access is denied; it then becomes "" and does not match.
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='chrome.exe' OR Name='msedge.exe'"))
                    {
                        foreach (ManagementObject m in s.Get())
                        {
                            string satir = Convert.ToString(m["CommandLine"]) ?? "";
                            // Chromium child processes carry --type= on their command line, so
                            // only main browser processes are kept.
                            if (satir.IndexOf(_profil, StringComparison.OrdinalIgnoreCase) >= 0
                                && satir.IndexOf("--type=", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                kimlikler.Add(Convert.ToInt32(m["ProcessId"]));
                            }
                        }
                    }
                }
                catch { }
                // Any WMI failure gives an empty list, and Calisiyor then depends only on _p.
                return kimlikler;
            }

            /// <summary>Açılan tarayıcıyı ve profil klasörünü kullanan süreçleri kapatır.</summary>
            private void Kapat()
            {
                try { if (_p != null && !_p.HasExited) { _p.Kill(); } }
                catch { }
                foreach (int id in ProfilSurecleri())
                {
                    try { Process.GetProcessById(id).Kill(); }
                    catch { }
                }
                _p = null;
            }

            private static string TarayiciBul()
            {
                string[] adaylar = {
                    "%ProgramFiles%\\Google\\Chrome\\Application\\chrome.exe",
                    "%ProgramFiles(x86)%\\Google\\Chrome\\Application\\chrome.exe",
                    "%LocalAppData%\\Google\\Chrome\\Application\\chrome.exe",
                    "%ProgramFiles(x86)%\\Microsoft\\Edge\\Application\\msedge.exe",
                    "%ProgramFiles%\\Microsoft\\Edge\\Application\\msedge.exe" };
                foreach (string aday in adaylar)
                {
                    string yol = Environment.ExpandEnvironmentVariables(aday).Replace('\\', Path.DirectorySeparatorChar);
                    if (File.Exists(yol)) { return yol; }
                }
                return null;
            }

            private void Ac(string sunucu)
            {
                // A 64-bit millisecond clock: Environment.TickCount turns negative after 24.9 days.
                long simdi = Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
                // Launches are throttled to one per 15 s, rising to one per 120 s after three
                // quick relaunches. For example, launches at 0, 20, 40 and 60 s give _hizli values
                // of 0, 1, 2 and 3, so the next one is allowed only at 180 s, where _hizli resets
                // to 0.
                if (_sonAcma != 0 && simdi - _sonAcma < (_hizli >= 3 ? 120000 : 15000)) { return; }
                _hizli = (_sonAcma != 0 && simdi - _sonAcma < 60000) ? _hizli + 1 : 0;
                // The timestamp is set before the browser lookup, so an attempt that fails later
                // still counts toward the throttle.
                _sonAcma = simdi;
                string tarayici = TarayiciBul();
                if (tarayici == null) { _hata = "Chrome ya da Edge bulunamadı"; return; }
                // Takes the first non-primary screen. Without one, only zorla falls back to the
                // primary screen; otherwise nothing opens.
                Screen acilacakEkran = Screen.AllScreens.FirstOrDefault(x => !x.Primary) ?? (_zorla ? Screen.PrimaryScreen : null);
                if (acilacakEkran == null) { return; }
                Rectangle r = acilacakEkran.Bounds;
                string adres = sunucu + "musteri-ekrani?ekran=" + Uri.EscapeDataString(Environment.MachineName);
                // Açılış öncesindeki ön pencere; tarayıcı açıldıktan sonra odak ona geri verilir.
                IntPtr onceki = GetForegroundWindow();
                try
                {
                    // The profile folder exists before launch, and its path is also the marker
                    // that ProfilSurecleri searches for.
                    Directory.CreateDirectory(_profil);
                    // The kiosk app window is sized to the chosen screen's bounds. The other
                    // switches allow autoplay and turn off prompts, translation, history swipe and
                    // pinch zoom.
                    string argumanlar = "--kiosk --app=" + adres + " --window-position=" + r.X + "," + r.Y
                        + " --window-size=" + r.Width + "," + r.Height
                        + " --user-data-dir=\"" + _profil + "\""
                        + " --autoplay-policy=no-user-gesture-required --no-first-run --no-default-browser-check"
                        + " --disable-notifications --disable-translate --disable-features=Translate,TranslateUI"
                        + " --noerrdialogs --disable-session-crashed-bubble --disable-infobars"
                        + " --overscroll-history-navigation=0 --disable-pinch";
                    // Edge gets an extra full-screen kiosk switch.
                    if (tarayici.EndsWith("msedge.exe", StringComparison.OrdinalIgnoreCase)) { argumanlar += " --edge-kiosk-type=fullscreen"; }
                    _p = Process.Start(new ProcessStartInfo(tarayici, argumanlar) { UseShellExecute = false });
                    // Builds the description sent to the server, for example "chrome · ekran
                    // 1920x1080", with a note when zorla opened it on the primary screen.
                    _tarayici = Path.GetFileNameWithoutExtension(tarayici) + " · ekran " + r.Width + "x" + r.Height + (_zorla && acilacakEkran.Primary ? " (deneme: birincil)" : "");
                    _hata = "";
                    // Focus is handed back only when zorla is off. A background thread calls
                    // OdakVer six times at 700 ms intervals, about 4.2 s in all, covering a
                    // browser window that takes focus some time after it starts.
                    if (onceki != IntPtr.Zero && !_zorla)
                    {
                        Thread odak = new Thread(delegate()
                        {
                            for (int i = 0; i < 6; i++) { Thread.Sleep(700); OdakVer(onceki); }
                        });
                        odak.IsBackground = true;
                        odak.Start();
                    }
                }
                catch (Exception ex)
                {
                    // The exception text is reported to the server on the next poll.
                    _hata = "Tarayıcı açılamadı: " + ex.Message;
                }
            }

            /// <summary>Verilen pencere önde değilse onu öne getirir.</summary>
            private static void OdakVer(IntPtr h)
            {
                try
                {
                    // Returns if the saved window has closed in the meantime.
                    if (!IsWindow(h)) { return; }
                    IntPtr onde = GetForegroundWindow();
                    if (onde == h) { return; }
                    uint ondeIplik = GetWindowThreadProcessId(onde, IntPtr.Zero);
                    uint benimIplik = GetCurrentThreadId();
                    // Attaching this thread's input to the foreground thread lets
                    // SetForegroundWindow switch focus to a window of another process. The threads
                    // are detached straight afterwards.
                    AttachThreadInput(benimIplik, ondeIplik, true);
                    SetForegroundWindow(h);
                    AttachThreadInput(benimIplik, ondeIplik, false);
                }
                catch { }
            }

            /// <summary>Masaüstüne müşteri ekranı medya klasörünün kısayolunu, yoksa, oluşturur.</summary>
            private static void Kisayol(string hedef)
            {
                try
                {
                    // Does nothing when the folder is missing, and never overwrites an existing
                    // shortcut file.
                    if (string.IsNullOrEmpty(hedef) || !Directory.Exists(hedef)) { return; }
                    string dosya = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Müşteri Ekranı Resim ve Videoları.lnk");
                    if (File.Exists(dosya)) { return; }
                    // WScript.Shell is created through late binding. Its shortcut object's
                    // properties are set by reflection, and Save then writes the .lnk file.
                    System.Type tur = System.Type.GetTypeFromProgID("WScript.Shell");
                    object shell = System.Activator.CreateInstance(tur);
                    object kisayol = tur.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { dosya });
                    System.Type ktur = kisayol.GetType();
                    ktur.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, kisayol, new object[] { hedef });
                    ktur.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, kisayol, new object[] { "Bu klasörlere atılan resim ve videolar ikinci ekranda (müşteri ekranı) oynar" });
                    ktur.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, kisayol, new object[] { Environment.ExpandEnvironmentVariables("%SystemRoot%\\System32\\imageres.dll,108") });
                    ktur.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, kisayol, null);
                    // Both COM objects are released explicitly once the shortcut has been saved.
                    Marshal.FinalReleaseComObject(kisayol);
                    Marshal.FinalReleaseComObject(shell);
                }
                catch { }
            }

            [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
            [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
            [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
            [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool ekle);
            [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
            [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
        }
    }
}
