/*
 * Runs a system-tray agent that pairs this PC with a POS server as a print station, then polls the
 * server for receipt jobs and relays caller ID lines. RunTray starts Loop on a background thread
 * and runs the message loop. Loop posts a heartbeat carrying caller ID status, prints any returned
 * jobs through EvteVik.FisYazdir and applies the returned caller ID settings to Cid. Pairing state
 * lives in IstasyonAyar and is filled by Pair; a 401 reply clears it. The Status strings are
 * written by worker threads and read by tray event handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SolviNix
{
    internal static class IstasyonAjan
    {
        /// <summary>
        /// The log file sits under the user's local application data folder; Log deletes it once it
        /// grows past the size limit.
        /// </summary>
        static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MimeroPOS", "istasyon.log");
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// Set only by the Exit menu item; Loop checks it once per iteration, so shutdown waits for
        /// the current poll to finish.
        /// </summary>
        static volatile bool _stop;
        static NotifyIcon _icon;
        /// <summary>
        /// Volatile because Loop writes it on the worker thread while menu and double-click
        /// handlers read it on the UI thread.
        /// </summary>
        public static volatile string Status = "Başlatılıyor…";

        public static void Log(string m)
        {
            // The file is deleted once it exceeds 524288 bytes (512 KiB), so the log starts over
            // instead of growing. Every failure is swallowed, so logging never throws into a
            // caller.
            try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)); if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 524288) File.Delete(LogPath); File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + "\r\n", Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Carries the HTTP status code, so Loop can tell a 401 (pairing removed) from other
        /// failures and PrintJob can let it pass through unchanged.
        /// </summary>
        class AjanHata : Exception { public int Code;
            public AjanHata(int c, string m) : base(m) { Code = c; }
        }

        /// <summary>
        /// Sends body as JSON and returns the parsed JSON object. timeout covers both the whole
        /// request and each stream read or write. Failures with no HTTP response, such as DNS or
        /// connection errors, rethrow the original WebException. HTTP error replies become
        /// AjanHata.
        /// </summary>
        static Dictionary<string, object> Post(string path, Dictionary<string, object> body, int timeout = 15000)
        {
            var req = (HttpWebRequest)WebRequest.Create(IstasyonAyar.Server + path.TrimStart('/'));
            req.Method = "POST"; req.ContentType = "application/json; charset=utf-8"; req.Timeout = timeout; req.ReadWriteTimeout = timeout; req.Proxy = null;
            var b = Encoding.UTF8.GetBytes(Js.Serialize(body));
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
            }
            catch (WebException ex)
            {
                var r = ex.Response as HttpWebResponse;
                if (r == null) throw;
                string msg = "";
                // Reading the error body is best effort. A non-JSON body or one without an "error"
                // key leaves msg empty, and the exception message is used instead.
                try { using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) { var hataGovde = Js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd()); msg = hataGovde != null && hataGovde.ContainsKey("error") ? Convert.ToString(hataGovde["error"]) : ""; } } catch { }
                throw new AjanHata((int)r.StatusCode, msg.Length > 0 ? msg : ex.Message);
            }
        }

        /// <summary>
        /// Server is set first because Post builds its URL from it. If the reply lacks "token" or
        /// "name", the indexer throws before Save runs, although Server stays changed in memory.
        /// Returns the tenant name for display.
        /// </summary>
        public static string Pair(string server, string code)
        {
            IstasyonAyar.Server = server;
            var cevap = Post("/api/istasyon/esles", new Dictionary<string, object> {
                { "code", code.Trim() }, { "name", Environment.MachineName },
                { "printers", EvteVik.FisYazdir.Yazicilar() }, { "version", Version }
            });
            IstasyonAyar.Token = Convert.ToString(cevap["token"]);
            IstasyonAyar.Name = Convert.ToString(cevap["name"]);
            IstasyonAyar.Save();
            Log("eslestirildi: " + server + " · " + IstasyonAyar.Name + " · isletme " + Convert.ToString(cevap["tenantName"]));
            return Convert.ToString(cevap["tenantName"]);
        }

        public static void RunTray()
        {
            bool createdNew;
            // The named mutex in the Local namespace allows one agent per logon session; a second
            // launch returns at once without a tray icon.
            var mutex = new Mutex(true, @"Local\MimeroPOSGelismisIstasyon", out createdNew);
            if (!createdNew) return; // zaten calisiyor
            try
            {
            _icon = new NotifyIcon();
            _icon.Icon = SystemIcons.Application; _icon.Visible = true; _icon.Text = "MimeroPOS yazıcı istasyonu";
            var menu = new ContextMenuStrip();
            var durum = new ToolStripMenuItem("Durum") { Enabled = false };
            menu.Items.Add(durum);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Yazıcı istasyonu olarak eşleştir…", null, (s, e) => PairDialog());
            menu.Items.Add("Kayıt dosyasını aç", null, (s, e) => { try { Process.Start("notepad.exe", "\"" + LogPath + "\""); } catch { } });
            // Setting _stop ends Loop after its current iteration; Application.Exit ends the
            // Application.Run call below.
            menu.Items.Add("Çıkış", null, (s, e) => { _stop = true; _icon.Visible = false; Application.Exit(); });
            // Reads Status each time the menu opens, so the disabled label shows the latest value
            // without a timer.
            menu.Opening += (s, e) => { durum.Text = "Durum: " + Status; };
            _icon.ContextMenuStrip = menu;
            _icon.DoubleClick += (s, e) => MessageBox.Show("Durum: " + Status + "\n\nSunucu: " + (IstasyonAyar.Server ?? "-") + "\nİstasyon: " + (IstasyonAyar.Name ?? "-"), "MimeroPOS yazıcı istasyonu");

            // Marked as a background thread, so it cannot keep the process alive once the message
            // loop has returned.
            new Thread(Loop) { IsBackground = true, Name = "istasyon" }.Start();
            // Runs without a main form until Application.Exit; the finally block then releases the
            // mutex.
            Application.Run();
            }
            finally { try { mutex.ReleaseMutex(); } catch { } }
        }

        static void PairDialog()
        {
            // Uses the paired server if one is known, otherwise the server address the main
            // program reads. Pairing cannot start without either.
            var server = IstasyonAyar.Server ?? Program.ReadServer();
            if (server == null) { MessageBox.Show("Önce sunucuya bağlanın (programı normal açın).", "MimeroPOS"); return; }
            var kod = Prompt("Cihazlar ekranındaki \"Yazıcı istasyonu ekle\" düğmesinin verdiği 6 haneli kodu yazın:", "Yazıcı istasyonu eşleştir");
            // A cancelled dialog (null) or a blank entry is ignored. The code is trimmed in Pair.
            if (string.IsNullOrWhiteSpace(kod)) return;
            try
            {
                var tesis = Pair(server, kod);
                MessageBox.Show("Eşleştirildi: " + tesis + "\n\nBu bilgisayara bağlı yazıcılar artık Yönetim → Yazıcılar'da seçilebilir.", "MimeroPOS");
            }
            catch (Exception ex) { MessageBox.Show("Eşleştirilemedi: " + ex.Message, "MimeroPOS", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        static string Prompt(string text, string title)
        {
            // The dialog is modal and topmost. It returns the typed text only on OK; closing the
            // window returns null.
            using (var f = new Form { Width = 440, Height = 170, Text = title, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, TopMost = true })
            {
                var lbl = new Label { Left = 12, Top = 12, Width = 400, Height = 36, Text = text };
                var tb = new TextBox { Left = 12, Top = 52, Width = 180, Font = new Font("Segoe UI", 14), MaxLength = 6 };
                var ok = new Button { Text = "Eşleştir", Left = 300, Top = 54, Width = 100, Height = 32, DialogResult = DialogResult.OK };
                f.Controls.AddRange(new Control[] { lbl, tb, ok }); f.AcceptButton = ok;
                return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
            }
        }

        // ---- Caller ID (arayan numara sunucuya iletilir) ----
        static class Cid
        {
            /// <summary>
            /// _sig is the joined settings of the running listener. Apply compares it with the
            /// incoming settings to avoid restarting the listener on every poll.
            /// </summary>
            static string _sig = "", _type = "", _com = "", _init = "", _file = "";
            static int _baud = 9600, _udpPort = 3520;
            static Thread _th;
            static volatile bool _stop;
            public static volatile string Status = "";
            static SerialPort _sp; static UdpClient _udp;
            /// <summary>
            /// Holds the newest entry first and is capped at 15 entries by AddLine. It is locked
            /// because listener threads add entries while Loop reads them.
            /// </summary>
            static readonly LinkedList<string> _lines = new LinkedList<string>();

            public static List<string> Lines() { lock (_lines) return _lines.ToList(); }

            static void AddLine(string s)
            {
                lock (_lines) { _lines.AddFirst(DateTime.Now.ToString("HH:mm:ss") + "  " + s); while (_lines.Count > 15) _lines.RemoveLast(); }
            }

            static string Str(Dictionary<string, object> c, string k) { object v; return c != null && c.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }
            /// <summary>
            /// Missing, non-numeric, zero or negative values fall back to the default, e.g.
            /// "baud":"0" gives 9600.
            /// </summary>
            static int Int(Dictionary<string, object> c, string k, int d) { int v; return int.TryParse(Str(c, k), out v) && v > 0 ? v : d; }

            public static void Apply(Dictionary<string, object> c)
            {
                string type = Str(c, "type"), com = Str(c, "com"), init = Str(c, "init"), file = Str(c, "file");
                int baud = Int(c, "baud", 9600), udpPort = Int(c, "udp", 3520);
                string sig = type + "|" + com + "|" + baud + "|" + init + "|" + udpPort + "|" + file;
                // Same settings and a thread already running: nothing changes. Same settings with
                // an empty type: nothing to start. E.g. Apply(null) sent repeatedly after the
                // first stop becomes a no-op.
                if (sig == _sig && (_th != null || type.Length == 0)) return;
                Stop();
                _sig = sig; _type = type; _com = com; _baud = baud; _init = init; _udpPort = udpPort; _file = file;
                if (type.Length == 0) { Status = ""; return; }
                _stop = false;
                // "udp" and "dosya" select the network and file listeners, bridge types run an
                // external process, and anything else, including "modem", opens a serial port.
                ThreadStart run = type == "udp" ? (ThreadStart)RunUdp
                    : type == "dosya" ? (ThreadStart)RunFile
                    : EvteVik.CidKopru.KopruTuru(type) ? (ThreadStart)RunKopru
                    : (ThreadStart)RunSerial;
                _th = new Thread(run) { IsBackground = true, Name = "cid-" + type };
                _th.Start();
            }

            /// <summary>
            /// Closing the port, socket and bridge process unblocks the listener's pending read so
            /// it sees _stop. The join is skipped when called from the listener thread itself and
            /// is limited to 2.5 s.
            /// </summary>
            static void Stop()
            {
                _stop = true;
                try { if (_sp != null) _sp.Close(); } catch { }
                try { if (_udp != null) _udp.Close(); } catch { }
                try { var kp = _kopru; if (kp != null && !kp.HasExited) kp.Kill(); } catch { }
                try { if (_th != null && _th != Thread.CurrentThread) _th.Join(2500); } catch { }
                _th = null; _sp = null; _udp = null; _kopru = null;
            }

            static string _lastNum = ""; static DateTime _lastAt = DateTime.MinValue;

            /// Her satırı dökümana bırak; numara çıkarabilirse sunucuya ilet.
            static void Handle(string raw, string source)
            {
                // Removes control characters below 32, then trims. The display copy is cut to 120
                // characters, but the full line is sent to the server.
                string line = new string((raw ?? "").Where(ch => ch >= 32).ToArray()).Trim();
                if (line.Length == 0) return;
                AddLine(line.Length > 120 ? line.Substring(0, 120) : line);
                string num = EvteVik.CidAyristir.Numara(line);
                if (num == null) return;
                // The window is keyed on the extracted number, so a different number is always
                // forwarded and resets the window.
                if (num == _lastNum && (DateTime.Now - _lastAt).TotalSeconds < 30) return; // aynı numara 30 sn içinde tekrarlandı
                _lastNum = num; _lastAt = DateTime.Now;
                try
                {
                    // Uses an 8 s timeout. Errors are logged, not thrown, so the listener thread
                    // keeps running after a failed send.
                    Post("/api/istasyon/arama", new Dictionary<string, object> { { "token", IstasyonAyar.Token }, { "line", line }, { "port", source } }, 8000);
                    Log("arama iletildi (" + source + ")");
                }
                catch (Exception ex) { Log("arama iletilemedi: " + ex.Message); }
            }

            /// UDP paketi birden çok satır taşıyabilir.
            static void HandleText(string text, string source)
            {
                foreach (var part in (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) Handle(part, source);
            }

            /// <summary>
            /// Sleeps in 100 ms steps and checks _stop between them, so Stop's join is not held up
            /// by a long retry wait; e.g. 10000 ms is at most 100 steps.
            /// </summary>
            static void Wait(int ms) { for (int i = 0; i < ms / 100 && !_stop; i++) Thread.Sleep(100); }

            static void RunSerial()
            {
                var sb = new StringBuilder();
                DateTime lastByte = DateTime.MinValue;
                while (!_stop)
                {
                    try
                    {
                        if (_sp == null || !_sp.IsOpen)
                        {
                            // A new port is opened only when none is open; after a read error the
                            // catch block nulls _sp so the next iteration reopens it.
                            var sp = new SerialPort(_com, _baud, Parity.None, 8, StopBits.One) { DtrEnable = true, RtsEnable = true, ReadTimeout = 500, WriteTimeout = 1000, Encoding = Encoding.GetEncoding(28599) };
                            sp.Open();
                            _sp = sp;
                            // Modem: açılış dizisi ayardan ("|" veya ";" ile ayrılmış) ya da varsayılan caller ID komutları.
                            if (_type == "modem")
                            {
                                var sequence = _init.Length > 0
                                    ? _init.Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray()
                                    : new[] { "ATZ", "AT+VCID=1", "AT#CID=1" };
                                // Each command is followed by a 700 ms pause. The modem's replies
                                // stay in the port buffer and are later read and logged like any
                                // other line.
                                foreach (var cmd in sequence) { sp.Write(cmd + "\r"); Thread.Sleep(700); }
                            }
                            Status = "Dinleniyor: " + _com + " (" + _baud + ", " + (_type == "modem" ? "modem" : "kutu") + ")";
                            IstasyonAjan.Log("Caller ID " + Status);
                        }
                        // ReadExisting returns whatever is buffered without waiting for a full
                        // line.
                        string chunk = _sp.ReadExisting();
                        if (chunk.Length > 0) { sb.Append(chunk); lastByte = DateTime.Now; }
                        string text = sb.ToString();
                        // Satıra bölünmüş baytlar birleşsin diye: CR/LF ya da bir süre susunca parça kabul et
                        var parts = new List<string>();
                        int cut;
                        // Splits on each CR or LF separately. E.g. "RING\r\nNMBR=5551234\r\n"
                        // gives "RING", "", "NMBR=5551234", "" with nothing left over; Handle
                        // drops the empty parts.
                        while ((cut = text.IndexOfAny(new[] { '\r', '\n' })) >= 0)
                        {
                            parts.Add(text.Substring(0, cut));
                            text = text.Substring(cut + 1);
                        }
                        // A trailing fragment with no line end is accepted after 700 ms of
                        // silence, for devices that send no terminator.
                        if (text.Length > 0 && (DateTime.Now - lastByte).TotalMilliseconds > 700) { parts.Add(text); text = ""; }
                        sb.Clear().Append(text);
                        foreach (var part in parts) Handle(part, _com);
                        // Sleeps only when nothing arrived, so bursts are drained without delay.
                        if (chunk.Length == 0) Thread.Sleep(150);
                    }
                    catch (Exception ex)
                    {
                        // An exception caused by Stop closing the port ends the thread. Any other
                        // error is shown in Status, and the port is retried after 10 s.
                        if (_stop) break;
                        Status = _com + " açılamadı: " + ex.Message;
                        try { if (_sp != null) _sp.Close(); } catch { }
                        _sp = null;
                        Wait(10000);
                    }
                }
            }

            /// <summary>
            /// Set by the bridge through its process callback, so Stop can kill the external
            /// process.
            /// </summary>
            static Process _kopru;

            static void RunKopru()
            {
                // Passes the bridge a stop predicate, a status callback that logs only on change,
                // a line callback routed through Handle, and a callback that records its process.
                EvteVik.CidKopru.Calistir(_type, () => _stop,
                    s => { if (s != Status) { Status = s; IstasyonAjan.Log("Caller ID " + s); } },
                    (num, kaynak) => Handle(num, kaynak),
                    p => _kopru = p);
            }

            static void RunUdp()
            {
                while (!_stop)
                {
                    try
                    {
                        // A new socket is bound on each retry. The 1 s receive timeout wakes the
                        // loop so it can notice _stop.
                        _udp = new UdpClient(_udpPort);
                        _udp.Client.ReceiveTimeout = 1000;
                        Status = "Dinleniyor: ağ (UDP " + _udpPort + ")";
                        IstasyonAjan.Log("Caller ID " + Status);
                        var any = new IPEndPoint(IPAddress.Any, 0);
                        while (!_stop)
                        {
                            byte[] data;
                            try { data = _udp.Receive(ref any); }
                            catch (SocketException ex) { if (ex.SocketErrorCode == SocketError.TimedOut) continue; throw; }
                            // The source is tagged with the sender's address; one datagram can
                            // hold several lines.
                            HandleText(Decode(data), "UDP " + any.Address);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (_stop) break;
                        Status = "UDP " + _udpPort + " dinlenemedi: " + ex.Message;
                        try { if (_udp != null) _udp.Close(); } catch { }
                        _udp = null;
                        Wait(10000);
                    }
                }
            }

            static void RunFile()
            {
                // pos -1 marks the first open: reading starts at the end of the file, so existing
                // entries are not replayed. A missing file resets pos to 0, so a file created
                // later is read from the start.
                long pos = -1;
                string pending = "";
                while (!_stop)
                {
                    try
                    {
                        if (!File.Exists(_file)) { Status = "Kayıt dosyası bulunamadı: " + _file; pos = 0; Wait(3000); continue; }
                        using (var fs = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            if (pos < 0) { pos = fs.Length; Status = "İzleniyor: " + _file; IstasyonAjan.Log("Caller ID " + Status); }
                            // A file shorter than the saved position is treated as replaced or
                            // truncated and read again from the start.
                            if (fs.Length < pos) { pos = 0; pending = ""; } // döndürülmüş kayıt
                            if (fs.Length > pos)
                            {
                                fs.Position = pos;
                                var buf = new byte[fs.Length - pos];
                                int read = fs.Read(buf, 0, buf.Length);
                                pos += read;
                                string text = pending + Decode(buf.Take(read).ToArray());
                                // Only complete lines are handled; the remainder waits in pending.
                                // E.g. "A\r\nB" handles "A\r\n" and keeps "B".
                                int last = Math.Max(text.LastIndexOf('\n'), text.LastIndexOf('\r'));
                                if (last >= 0) { HandleText(text.Substring(0, last + 1), "dosya"); pending = text.Substring(last + 1); }
                                else pending = text;
                            }
                        }
                        Status = "İzleniyor: " + _file;
                    }
                    catch (Exception ex) { if (_stop) break; Status = "Kayıt dosyası okunamadı: " + ex.Message; }
                    // Polls every 500 ms, both after success and after errors.
                    Wait(500);
                }
            }

            static string Decode(byte[] b)
            {
                // Strict UTF-8 throws on invalid bytes, and the bytes are then decoded with code
                // page 1254.
                try { return new UTF8Encoding(false, true).GetString(b); }
                catch { return Encoding.GetEncoding(1254).GetString(b); }
            }
        }

        static void Loop()
        {
            DateTime lastDevice = DateTime.MinValue;
            int hata = 0;
            while (!_stop)
            {
                // Waits until a pairing is present in memory or can be loaded from saved settings,
                // polling every 3 s.
                if (IstasyonAyar.Token == null && !IstasyonAyar.Load())
                {
                    Status = "Eşleştirilmedi (sağ tık → eşleştir)";
                    Thread.Sleep(3000); continue;
                }
                try
                {
                    var body = new Dictionary<string, object> {
                        { "token", IstasyonAyar.Token }, { "version", Version },
                        { "cidStatus", Cid.Status }, { "cidLines", Cid.Lines() }
                    };
                    // Printer and port lists are sent at most about once a minute; the first
                    // iteration always includes them because lastDevice starts at MinValue.
                    if ((DateTime.Now - lastDevice).TotalSeconds > 60)
                    {
                        body["printers"] = EvteVik.FisYazdir.Yazicilar();
                        body["ports"] = SafePorts();
                        lastDevice = DateTime.Now;
                    }
                    var cevap = Post("/api/istasyon/isler", body);
                    hata = 0;
                    // If "jobs" is missing or not an ArrayList, the cast yields null and nothing
                    // is printed.
                    var jobs = cevap.ContainsKey("jobs") ? cevap["jobs"] as ArrayList : null;
                    int basilan = jobs == null ? 0 : jobs.Count;
                    // Jobs are printed in order. An AjanHata from PrintJob ends the loop and skips
                    // the remaining jobs. basilan counts the jobs received, not the jobs that
                    // succeeded.
                    if (jobs != null) foreach (Dictionary<string, object> j in jobs) PrintJob(j);
                    // Called on every poll that carries "cid"; Apply's signature check keeps the
                    // listener from restarting.
                    if (cevap.ContainsKey("cid")) Cid.Apply(cevap["cid"] as Dictionary<string, object>);
                    Status = "Bağlı: " + IstasyonAyar.Server + (basilan > 0 ? " · " + basilan + " fiş basıldı" : "") + (Cid.Status.Length > 0 ? " · Caller ID: " + Cid.Status : "");
                }
                catch (Exception ex)
                {
                    // 401: eşleştirme sunucuda silinmiş; bu token hep 401 alır, yeniden denemek boşa.
                    var ajanHata = ex as AjanHata;
                    // The 401 path does not increment hata, so the next poll follows the normal
                    // 2.5 s delay and then waits at the pairing check because the token was
                    // cleared.
                    if (ajanHata != null && ajanHata.Code == 401)
                    {
                        Status = "İstasyon sunucuda silinmiş; yeniden eşleştirin.";
                        Log(Status + " (" + ex.Message + ")");
                        IstasyonAyar.Clear();
                        Cid.Apply(null); // Caller ID kapansın
                        try { if (_icon != null) _icon.ShowBalloonTip(8000, "MimeroPOS", Status, ToolTipIcon.Warning); } catch { }
                    }
                    else
                    {
                        hata++;
                        Status = "Sunucuya ulaşılamıyor (" + ex.Message + ")";
                        // Logs the first failure and then every 20th, so a long outage does not
                        // flood the log.
                        if (hata == 1 || hata % 20 == 0) Log(Status);
                    }
                }
                // Linear backoff capped at 15 s: e.g. hata 3 waits 7500 ms, and hata 6 or more
                // waits 15000 ms.
                Thread.Sleep(hata > 0 ? Math.Min(15000, 2500 * hata) : 2500);
            }
            // Stops any caller ID listener once the agent is shutting down.
            Cid.Apply(null);
        }

        static List<string> SafePorts()
        {
            // Sorts by length, then text, so COM2 comes before COM10. Any enumeration error yields
            // an empty list.
            try { return System.IO.Ports.SerialPort.GetPortNames().Distinct().OrderBy(p => p.Length).ThenBy(p => p).ToList(); }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Prints one job and reports the result. A missing "id", "device" or "printer" key throws
        /// before the try block, so that error reaches Loop with no report sent.
        /// </summary>
        static void PrintJob(Dictionary<string, object> j)
        {
            long id = Convert.ToInt64(j["id"]);
            string device = Convert.ToString(j["device"]);
            string printer = Convert.ToString(j["printer"]);
            bool basildi = false;
            try
            {
                var body = j["body"] as Dictionary<string, object> ?? new Dictionary<string, object>();
                // Defaults are a width of 42 and one copy. For each line, missing fields become
                // empty text, not bold, not double, alignment "l" and an empty "k".
                int w = body.ContainsKey("w") ? Convert.ToInt32(body["w"]) : 42;
                int copies = body.ContainsKey("copies") ? Convert.ToInt32(body["copies"]) : 1;
                var lines = new List<EvteVik.FisSatir>();
                var arr = body.ContainsKey("lines") ? body["lines"] as ArrayList : null;
                if (arr != null)
                    foreach (Dictionary<string, object> l in arr)
                        lines.Add(new EvteVik.FisSatir(
                            l.ContainsKey("t") ? Convert.ToString(l["t"]) : "",
                            l.ContainsKey("b") && Convert.ToBoolean(l["b"]),
                            l.ContainsKey("d") && Convert.ToBoolean(l["d"]),
                            l.ContainsKey("a") ? Convert.ToString(l["a"]) : "l",
                            l.ContainsKey("k") ? Convert.ToString(l["k"]) : ""));
                EvteVik.FisYazdir.Yaz(device, w, lines, copies);
                basildi = true;
                // If this success report fails with an HTTP error, the AjanHata is rethrown to
                // Loop; other failures fall through to the basildi branch below.
                Post("/api/istasyon/sonuc", new Dictionary<string, object> { { "token", IstasyonAyar.Token }, { "id", id }, { "ok", true } });
                Log("basildi: #" + id + " " + printer + " (" + device + ")");
            }
            catch (AjanHata) { throw; }
            catch (Exception ex)
            {
                // The job printed and only its report failed: it is not reported as a failure,
                // which would queue it to print again.
                if (basildi) { Log("basildi, sonuc bildirilemedi: #" + id + ": " + ex.Message); return; }
                Log("basilamadi: #" + id + " " + printer + " (" + device + "): " + ex.Message);
                // The failure report is best effort; if it cannot be sent, the job's state on the
                // server is left to the server.
                try { Post("/api/istasyon/sonuc", new Dictionary<string, object> { { "token", IstasyonAyar.Token }, { "id", id }, { "ok", false }, { "error", ex.Message } }); } catch { }
            }
        }
    }
}
