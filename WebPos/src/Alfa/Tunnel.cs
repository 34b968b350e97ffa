/*
 * Keeps a long-polling link from the local server to a remote panel over plain HTTP and turns each
 * polled request into a local handler call. Start calls Kes to bump a generation counter, then
 * launches a background Dongu thread that connects, stores the session and polls /bekle in a loop.
 * Each returned request goes to the thread pool, where Aktar runs the handler and posts the answer
 * to /yanit. The generation number _nesil is the shared stop signal: a loop or callback whose
 * captured number no longer matches exits or drops its result. Connection state is written under
 * _lk but read without it through volatile fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Alfa {
    /// <summary>
    /// Panel tüneli: restoran sunucusu panele dışarıdan bağlanır, panelin ilettiği istekleri
    /// yerel işleyiciye verir ve yanıtları geri gönderir. Düz HTTP üzerinde uzun yoklama
    /// (kurallar stubs/Bulut/Panel.cs başında):
    ///   POST {taban}/baglan  {key,surum,makine}  → 200 {oturum, site:{expires,slug,base,business,deneme}}
    ///                                               ya da ret: "HTTP/1.1 403 anahtar|urun|lisans", "409 kullanimda"
    ///   GET  {taban}/bekle?oturum=O              → 200 {id,method,url,headers,body(base64),ip} | 204 (istek yok) | 410 (oturum bitti)
    ///   POST {taban}/yanit?oturum=O&amp;id=N        X-Durum: kod, X-Basliklar: JSON; gövde yanıtın kendisi (akış ise parça parça)
    ///   POST {taban}/mesaj?oturum=O              JSON denetim iletisi (durum bildirimi)
    /// </summary>
    public static class Tunnel {
        /// <summary>
        /// When false, a handler result that sets a Streamer is answered with 501 instead of being
        /// streamed.
        /// </summary>
        public static bool Streaming;
        /// <summary>
        /// Invoked on the tunnel thread after every successful connect; its exceptions are logged,
        /// never propagated.
        /// </summary>
        public static Action OnConnected;

        static readonly object _lk = new object();
        /// <summary>
        /// Incremented by every Kes; each Dongu thread captures the value it started with.
        /// </summary>
        static int _nesil;
        static volatile bool _bagli;
        static volatile string _hata = "";
        static volatile Dictionary<string, object> _site;
        static string _taban, _oturum;
        static Action<Req, Res> _isle;
        /// <summary>
        /// The current /bekle request, kept so Kes can abort a poll that may block for up to 60
        /// seconds.
        /// </summary>
        static HttpWebRequest _yoklama;

        public static Dictionary<string, object> SiteInfo { get { return _site; } }
        public static string LastError { get { return _hata ?? ""; } }
        public static bool Connected { get { return _bagli; } }

        /// <summary>(Yeniden) bağlanır; boş anahtar bağlantıyı kaldırır.</summary>
        public static void Start(Action<Req, Res> handler, string cloudBase, string path, string key) {
            int n;
            lock (_lk) {
                // Kes runs before the handler and base change, so the old loop already sees a
                // stale generation; with an empty key the method returns here and no thread is
                // started.
                n = Kes();
                _isle = handler; _taban = (cloudBase ?? "").TrimEnd('/') + path;
                if (string.IsNullOrEmpty(key)) return;
            }
            new Thread(() => Dongu(n, key)) { IsBackground = true, Name = "tunel" }.Start();
        }
        public static void Stop() { lock (_lk) Kes(); }
        // Önceki döngü kendi neslinin eskidiğini görüp çıkar; bekleyen yoklaması kesilir.
        static int Kes() {
            // Clearing _oturum and _bagli turns SendJson into a no-op until the next connect.
            int n = ++_nesil; _bagli = false; _site = null; _oturum = null;
            // Aborting makes the old loop's blocked GetResponse throw, so it wakes, sees the
            // changed generation and exits.
            var y = _yoklama; _yoklama = null; if (y != null) try { y.Abort(); } catch { }
            return n;
        }

        public static void SendJson(object msg) {
            // The session is read once into a local, so a concurrent Kes cannot null it between
            // the check and the URL.
            string o = _oturum; if (!_bagli || o == null) return;
            try { using (Gonder("POST", _taban + "/mesaj?oturum=" + Uri.EscapeDataString(o), Encoding.UTF8.GetBytes(J.Str(msg)), "application/json", 15000, null)) { } }
            catch (Exception e) { Log.Write("[tunel] ileti gönderilemedi: " + e.Message); }
        }

        /// <summary>
        /// HTTP error statuses come back as responses rather than exceptions, so callers must check
        /// StatusCode; only failures without any response throw. The ek callback runs before the
        /// body is written, so it can still set headers.
        /// </summary>
        static HttpWebResponse Gonder(string method, string url, byte[] body, string tur, int zaman, Action<HttpWebRequest> ek) {
            var rq = (HttpWebRequest)WebRequest.Create(url);
            rq.Method = method; rq.Timeout = zaman; rq.ReadWriteTimeout = zaman; rq.UserAgent = "MimeroPOS-Gelismis/2.9.4"; rq.KeepAlive = false;
            if (ek != null) ek(rq);
            if (body != null) { rq.ContentType = tur; rq.ContentLength = body.Length; using (var s = rq.GetRequestStream()) s.Write(body, 0, body.Length); }
            try { return (HttpWebResponse)rq.GetResponse(); }
            catch (WebException e) { var r = e.Response as HttpWebResponse; if (r == null) throw; return r; }
        }
        static string Oku(HttpWebResponse r) { using (var sr = new StreamReader(r.GetResponseStream() ?? Stream.Null, Encoding.UTF8)) return sr.ReadToEnd(); }
        // Panelin reddi durum satırındaki gerekçe sözcüğüyle saklanır: "HTTP 403 anahtar".
        static string Ret(HttpWebResponse r) { return "HTTP " + (int)r.StatusCode + " " + r.StatusDescription; }

        static void Dongu(int n, string key) {
            // Retry delay in ms: it doubles after each failure up to 60000, giving waits of 2, 4,
            // 8, 16, 32, then 60 seconds.
            int ara = 2000;
            while (n == _nesil) {
                try {
                    Dictionary<string, object> cvp;
                    using (var r = Gonder("POST", _taban + "/baglan", Encoding.UTF8.GetBytes(J.Str(J.Obj("key", key, "surum", "2.9.4", "makine", Environment.MachineName))), "application/json", 20000, null)) {
                        // Any non-200 answer becomes an exception carrying the Ret text, which
                        // ends up in _hata.
                        if ((int)r.StatusCode != 200) throw new Exception(Ret(r));
                        cvp = J.D(J.Parse(Oku(r)));
                    }
                    string oturum = J.S(cvp, "oturum");
                    if (oturum.Length == 0) throw new Exception("panel oturum vermedi");
                    // The generation is rechecked under the lock, so a Stop during the connect
                    // call never leaves a stale session marked connected; a missing "site" becomes
                    // an empty dictionary.
                    lock (_lk) { if (n != _nesil) return; _oturum = oturum; _site = J.D(J.Get(cvp, "site")) ?? new Dictionary<string, object>(); _bagli = true; _hata = ""; }
                    ara = 2000;
                    Log.Write("[tunel] panele bağlandı");
                    var cb = OnConnected; if (cb != null) try { cb(); } catch (Exception e) { Log.Write("[tunel] bağlantı bildirimi: " + e.Message); }
                    while (n == _nesil) {
                        // The callback registers this request as _yoklama only while the
                        // generation is current, so Kes can abort it.
                        using (var r = Gonder("GET", _taban + "/bekle?oturum=" + Uri.EscapeDataString(oturum), null, null, 60000, x => { lock (_lk) if (n == _nesil) _yoklama = x; })) {
                            if ((int)r.StatusCode == 204) continue;
                            // Any other status, such as 410 when the session ended, throws and
                            // leads back to a fresh /baglan.
                            if ((int)r.StatusCode != 200) throw new Exception(Ret(r));
                            var m = J.D(J.Parse(Oku(r)));
                            // Requests run on the thread pool, so a slow handler or a long stream
                            // never holds up polling.
                            if (m != null) ThreadPool.QueueUserWorkItem(delegate { Aktar(oturum, m); });
                        }
                    }
                } catch (Exception e) { if (n == _nesil) _hata = e.Message; }
                lock (_lk) { if (n != _nesil) return; _bagli = false; }
                Log.Write("[tunel] bağlantı yok (" + _hata + "); " + ara / 1000 + " sn sonra yeniden");
                // Sleeps in 250 ms steps, so a Stop or restart ends the wait within a quarter
                // second.
                for (int i = 0; i < ara / 250 && n == _nesil; i++) Thread.Sleep(250);
                ara = Math.Min(ara * 2, 60000);
            }
        }

        /// <summary>Panelden gelen bir isteği yerel işleyiciye verir, yanıtı panele yollar.</summary>
        static void Aktar(string oturum, Dictionary<string, object> m) {
            var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Header names match case-insensitively; a later duplicate name overwrites an earlier
            // one.
            foreach (var kv in J.DD(J.Get(m, "headers"))) h[kv.Key] = J.S(kv.Value);
            // Gerçek istemci adresi başlıkta gelir; soket adresi tünel için her zaman 127.0.0.1.
            if (J.S(m, "ip").Length > 0 && !h.ContainsKey("X-Forwarded-For")) h["X-Forwarded-For"] = J.S(m, "ip");
            byte[] govde = J.S(m, "body").Length > 0 ? Convert.FromBase64String(J.S(m, "body")) : new byte[0];
            var req = Req.Create(J.S(m, "method").ToUpperInvariant(), J.S(m, "url"), h, govde, "127.0.0.1", true);
            var res = new Res();
            // A throwing handler still produces a JSON 500, so the panel always gets an answer.
            try { _isle(req, res); } catch (Exception e) { Log.Write("[tunel] işleyici: " + e.Message); res.Json(500, J.Obj("error", e.Message)); }
            // Example: a handler that sets Streamer while Streaming is false yields 501; no
            // Streamer and not Handled yields 404; otherwise the handler's own status.
            int durum = res.Streamer != null && !Streaming ? 501 : res.Streamer == null && !res.Handled ? 404 : res.Status;
            var basliklar = new Dictionary<string, object>();
            foreach (var kv in res.Headers) basliklar[kv.Key] = kv.Value;
            string url = _taban + "/yanit?oturum=" + Uri.EscapeDataString(oturum) + "&id=" + Uri.EscapeDataString(J.S(m, "id"));
            try {
                // The status and headers travel as request headers because the body carries the
                // response itself; the header JSON is URL-escaped to fit one header value.
                Action<HttpWebRequest> ek = x => { x.Headers["X-Durum"] = durum.ToString(); x.Headers["X-Basliklar"] = Uri.EscapeDataString(J.Str(basliklar)); };
                if (res.Streamer != null && Streaming) {
                    // Akış (SSE) parça parça gider; panel bağlantıyı kapatınca yazma hata verir ve biter.
                    var rq = (HttpWebRequest)WebRequest.Create(url);
                    // Chunked and unbuffered, so each write from Streamer leaves at once; timeouts
                    // are infinite because the stream lasts until the panel closes it.
                    rq.Method = "POST"; rq.SendChunked = true; rq.AllowWriteStreamBuffering = false; rq.Timeout = Timeout.Infinite; rq.ReadWriteTimeout = Timeout.Infinite; rq.KeepAlive = false;
                    ek(rq);
                    try { using (var s = rq.GetRequestStream()) res.Streamer(s); } catch (Exception) { }
                    try { rq.GetResponse().Close(); } catch { }
                    return;
                }
                // The 501 and 404 answers are always sent with an empty body.
                byte[] b = durum == 501 || durum == 404 ? new byte[0] : res.Body.ToArray();
                using (Gonder("POST", url, b, "application/octet-stream", 60000, ek)) { }
            } catch (Exception e) { Log.Write("[tunel] yanıt gönderilemedi: " + e.Message); }
        }
    }
}
