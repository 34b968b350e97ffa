// Req, Res and LocalHost: the embedded HTTP/1.1 server the program serves its pages and API with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Alfa
{
    /// <summary>
    /// Request model built from the request line, headers and body. Query parameters are decoded
    /// lazily and cached.
    /// </summary>
    public class Req
    {
        public string Method { get; private set; }
        /// <summary>Raw (percent-encoded) path without the query string.</summary>
        public string Path { get; private set; }
        public string Query { get; private set; }
        public byte[] Body { get; private set; }
        public string RemoteIp { get; private set; }
        public bool IsTunnel { get; private set; }
        /// <summary>
        /// Header names are case-insensitive here. The constructor keeps only the first value seen
        /// for each name.
        /// </summary>
        readonly Dictionary<string, string> _h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until Q is first called; it then holds the decoded query for every later call.
        /// </summary>
        Dictionary<string, string> _q;

        /// <summary>Builds a request (LocalHost and Tunnel). rawUrl is path plus optional "?query"; for tunnel requests pass isTunnel true and remoteIp "127.0.0.1".</summary>
        public Req(string method, string rawUrl, IEnumerable<KeyValuePair<string, string>> headers, byte[] body, string remoteIp, bool isTunnel)
        {
            Method = (method ?? "GET").ToUpperInvariant();
            rawUrl = rawUrl ?? "/";
            if (rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            { int s = rawUrl.IndexOf('/', rawUrl.IndexOf("//", StringComparison.Ordinal) + 2); rawUrl = s < 0 ? "/" : rawUrl.Substring(s); }
            // The query is split off before the fragment is removed. A '#' inside the query
            // therefore stays in Query; only a '#' in the path part is trimmed.
            int q = rawUrl.IndexOf('?');
            Path = q < 0 ? rawUrl : rawUrl.Substring(0, q);
            Query = q < 0 ? "" : rawUrl.Substring(q + 1);
            int f = Path.IndexOf('#'); if (f >= 0) Path = Path.Substring(0, f);
            if (Path.Length == 0) Path = "/";
            // Duplicate header names keep the first value; later ones are dropped, not joined.
            if (headers != null) foreach (var kv in headers) if (kv.Key != null && !_h.ContainsKey(kv.Key)) _h[kv.Key] = kv.Value;
            Body = body ?? new byte[0];
            RemoteIp = remoteIp ?? "";
            IsTunnel = isTunnel;
        }
        /// <summary>Same as the constructor.</summary>
        public static Req Create(string method, string rawUrl, IEnumerable<KeyValuePair<string, string>> headers, byte[] body, string remoteIp, bool isTunnel)
        { return new Req(method, rawUrl, headers, body, remoteIp, isTunnel); }

        public IEnumerable<KeyValuePair<string, string>> Headers { get { return _h; } }
        public string Header(string name) { string v; return name != null && _h.TryGetValue(name, out v) ? v : null; }

        /// <summary>
        /// The first call splits Query on '&amp;' and decodes each name and value. A part without
        /// '=' gets the value "". For a repeated name the first value wins. Example:
        /// "a=1&amp;a=2&amp;b" gives a → "1" and b → "". An unknown or null name returns null.
        /// </summary>
        public string Q(string name)
        {
            if (_q == null)
            {
                var d = new Dictionary<string, string>();
                foreach (var part in Query.Split('&'))
                {
                    if (part.Length == 0) continue;
                    int e = part.IndexOf('=');
                    string k = Dec(e < 0 ? part : part.Substring(0, e)), v = e < 0 ? "" : Dec(part.Substring(e + 1));
                    if (!d.ContainsKey(k)) d[k] = v;
                }
                _q = d;
            }
            string r; return name != null && _q.TryGetValue(name, out r) ? r : null;
        }
        /// <summary>
        /// '+' is turned into a space before percent-decoding. If decoding throws, the text is
        /// returned unchanged.
        /// </summary>
        static string Dec(string s) { try { return Uri.UnescapeDataString(s.Replace('+', ' ')); } catch { return s; } }

        /// <summary>The body as a JSON object; empty or non-object gives an empty object.</summary>
        public Dictionary<string, object> JsonBody(int maxBytes = 1000000)
        {
            // The size is checked before any decoding, so an oversized body is rejected as 413
            // without being parsed.
            if (Body.Length > maxBytes) throw new WebPos.PosError(413, "İstek gövdesi çok büyük.");
            if (Body.Length == 0) return new Dictionary<string, object>();
            object o;
            // Any parse failure becomes a 400 PosError. The caller never sees the parser's own
            // exception.
            try { o = J.Parse(new UTF8Encoding(false).GetString(Body)); }
            catch (Exception) { throw new WebPos.PosError(400, "Geçersiz JSON."); }
            // A JSON array or scalar body yields an empty dictionary, so callers can always index
            // the result.
            return o as Dictionary<string, object> ?? new Dictionary<string, object>();
        }
    }

    /// <summary>
    /// Response filled in by the handler. LocalHost turns it into status line, headers and body, or
    /// into a chunked stream when Streamer is set.
    /// </summary>
    public class Res
    {
        public int Status = 200;
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public MemoryStream Body = new MemoryStream();
        /// <summary>
        /// Set only by Send, which Json and Text call. If it is still false after the handler, the
        /// host replaces the response with a 404.
        /// </summary>
        public bool Handled;
        /// <summary>If set, the host sends status and headers chunked and hands the stream to it (server-sent events).</summary>
        public Action<Stream> Streamer;

        /// <summary>
        /// All existing entries with this name are removed, case-insensitively, before adding. A
        /// null value therefore just deletes the header.
        /// </summary>
        public void SetHeader(string name, string value)
        {
            Headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            if (value != null) Headers.Add(new KeyValuePair<string, string>(name, value));
        }
        public string GetHeader(string name) { foreach (var h in Headers) if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)) return h.Value; return null; }

        /// <summary>
        /// The body is replaced, not appended. Cache-Control is only touched when a value is given,
        /// so an earlier one is kept.
        /// </summary>
        public void Send(int status, string contentType, byte[] body, string cacheControl)
        {
            Status = status;
            SetHeader("Content-Type", contentType);
            if (cacheControl != null) SetHeader("Cache-Control", cacheControl);
            Body.SetLength(0);
            if (body != null) Body.Write(body, 0, body.Length);
            Handled = true;
        }
        /// <summary>
        /// A Cache-Control the handler set earlier is kept. Otherwise JSON responses default to
        /// "no-store".
        /// </summary>
        public void Json(int status, object body) { Send(status, "application/json; charset=utf-8", new UTF8Encoding(false).GetBytes(J.Str(body)), GetHeader("Cache-Control") ?? "no-store"); }
        /// <summary>
        /// Unlike Json, Text adds no default Cache-Control.
        /// </summary>
        public void Text(int status, string text) { Send(status, "text/plain; charset=utf-8", new UTF8Encoding(false).GetBytes(text ?? ""), GetHeader("Cache-Control")); }
    }

    /// <summary>Embedded HTTP/1.1 server on a TcpListener: a thread per connection, keep-alive, per-path body limit (413), 404 for unhandled requests.</summary>
    public class LocalHost
    {
        readonly int _port; readonly Action<Req, Res> _handler; readonly string _bind;
        TcpListener _listener; volatile bool _run;
        /// <summary>
        /// The default ignores the path and allows 14 &lt;&lt; 20 = 14,680,064 bytes. The host
        /// calls it with the raw, still percent-encoded path before reading the body.
        /// </summary>
        public Func<string, long> BodyLimit = p => 14L << 20;
        public bool LanOk { get; private set; }
        /// <summary>
        /// After Start this reports the port actually bound, so a configured port of 0 shows the
        /// one the system chose.
        /// </summary>
        public int Port { get { return _listener != null ? ((IPEndPoint)_listener.LocalEndpoint).Port : _port; } }

        public LocalHost(int port, Action<Req, Res> handler, string bind) { _port = port; _handler = handler; _bind = (bind ?? "").Trim(); }

        public void Start()
        {
            IPAddress ip;
            if (_bind.Length == 0 || _bind == "*" || _bind == "+" || _bind == "0.0.0.0") ip = IPAddress.Any;
            else if (_bind.Equals("localhost", StringComparison.OrdinalIgnoreCase)) ip = IPAddress.Loopback;
            else ip = IPAddress.Parse(_bind.Trim('[', ']'));
            // The loopback fallback applies only to the all-interfaces case. A failure on an
            // explicit address is rethrown to the caller.
            try { _listener = new TcpListener(ip, _port); _listener.Start(); }
            catch (SocketException ex)
            {
                // All interfaces could not be opened: serve this computer only.
                if (!ip.Equals(IPAddress.Any)) throw;
                Log.Write("[http] tüm ağ arayüzleri açılamadı (" + ex.Message + "); yalnızca 127.0.0.1 dinleniyor");
                ip = IPAddress.Loopback; _listener = new TcpListener(ip, _port); _listener.Start();
            }
            // False whenever only loopback is bound, including after the fallback above.
            LanOk = !IPAddress.IsLoopback(ip);
            // _run must be true before the accept thread starts, or its loop would exit at once.
            _run = true;
            new Thread(Accept) { IsBackground = true, Name = "http-accept" }.Start();
        }

        /// <summary>
        /// Clearing _run first lets Accept tell a deliberate stop from an accept error. Open
        /// connections finish their current request and then see _run false.
        /// </summary>
        public void Stop() { _run = false; try { _listener.Stop(); } catch { } }

        void Accept()
        {
            while (_run)
            {
                TcpClient c;
                // While still running, an accept error is treated as transient: wait 50 ms and try
                // again.
                try { c = _listener.AcceptTcpClient(); }
                catch { if (!_run) return; Thread.Sleep(50); continue; }
                // A thread per connection: server-sent events and long polls hold theirs for a long time.
                new Thread(() => Serve(c)) { IsBackground = true, Name = "http" }.Start();
            }
        }

        /// <summary>
        /// Status-line reason texts. A code not listed, such as the 431 sent for oversized headers,
        /// gets the reason "Status".
        /// </summary>
        static readonly Dictionary<int, string> Reasons = new Dictionary<int, string> {
            {200,"OK"},{201,"Created"},{204,"No Content"},{206,"Partial Content"},{301,"Moved Permanently"},{302,"Found"},{304,"Not Modified"},
            {400,"Bad Request"},{401,"Unauthorized"},{402,"Payment Required"},{403,"Forbidden"},{404,"Not Found"},{405,"Method Not Allowed"},
            {409,"Conflict"},{413,"Payload Too Large"},{416,"Range Not Satisfiable"},{429,"Too Many Requests"},{500,"Internal Server Error"},
            {502,"Bad Gateway"},{503,"Service Unavailable"} };

        /// <summary>
        /// Handles requests one after another on one connection until the client closes, keep-alive
        /// ends, a limit is hit or an exception occurs. Every exception is swallowed here and the
        /// socket is always closed in finally.
        /// </summary>
        void Serve(TcpClient c)
        {
            string peer = "";
            // The peer address becomes Req.RemoteIp; it stays "" if the endpoint cannot be read.
            try { peer = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString(); } catch { }
            try
            {
                c.NoDelay = true;
                var ns = c.GetStream();
                // All reads, including the body, go through this buffer so no bytes already
                // buffered are lost between lines and body. Responses are written straight to ns.
                var inp = new BufferedStream(ns, 16384);
                while (_run)
                {
                    // Reset for each request. A client idle for 120 s makes the read throw, which
                    // ends the connection.
                    c.ReceiveTimeout = 120000;
                    string line = ReadLine(inp);
                    // Null means the peer closed before sending a request line.
                    if (line == null) return;
                    // Stray blank lines between requests are skipped.
                    if (line.Length == 0) continue;
                    var parts = line.Split(' ');
                    // The request line needs method, target and version. Anything shorter gets a
                    // 400 and the connection is closed.
                    if (parts.Length < 3) { Plain(ns, 400, "{\"error\":\"bad request\"}", true); return; }
                    var hdr = new List<KeyValuePair<string, string>>();
                    string h; int total = 0;
                    while ((h = ReadLine(inp)) != null && h.Length > 0)
                    {
                        // Header lengths are summed without line endings. Once the sum passes
                        // 65,536 characters the client gets 431 and the connection closes.
                        if ((total += h.Length) > 65536) { Plain(ns, 431, "{\"error\":\"headers too large\"}", true); return; }
                        // Lines without a colon, or starting with one, are ignored. Continuation
                        // lines are not joined.
                        int i = h.IndexOf(':'); if (i > 0) hdr.Add(new KeyValuePair<string, string>(h.Substring(0, i).Trim(), h.Substring(i + 1).Trim()));
                    }
                    // The connection ended before the blank line that ends the headers, so no
                    // response is sent.
                    if (h == null) return;
                    string Header(string n) { foreach (var kv in hdr) if (string.Equals(kv.Key, n, StringComparison.OrdinalIgnoreCase)) return kv.Value; return null; }
                    bool http10 = parts[2].EndsWith("/1.0");
                    string conn = (Header("Connection") ?? "").ToLowerInvariant();
                    // HTTP/1.0 stays open only when the client asks for keep-alive; HTTP/1.1 stays
                    // open unless the client sends "close".
                    bool keep = http10 ? conn.Contains("keep-alive") : !conn.Contains("close");
                    var method = parts[0].ToUpperInvariant();
                    // A header-less Req is built only to normalise the path for BodyLimit before
                    // any body bytes are read.
                    var probe = new Req(method, parts[1], null, null, peer, false);
                    long limit = BodyLimit != null ? BodyLimit(probe.Path) : long.MaxValue;
                    byte[] body;
                    bool chunked = (Header("Transfer-Encoding") ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                    // NumberStyles.None accepts digits only. A missing, signed or non-numeric
                    // Content-Length leaves len at 0, so no body is read.
                    long len; long.TryParse(Header("Content-Length") ?? "0", NumberStyles.None, CultureInfo.InvariantCulture, out len);
                    // The limit is checked before any 100 Continue is sent, so a client that waits
                    // for it never uploads the oversized body.
                    if (!chunked && len > limit) { TooLarge(c, ns); return; }
                    if ((Header("Expect") ?? "").Equals("100-continue", StringComparison.OrdinalIgnoreCase)) { var cb = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"); ns.Write(cb, 0, cb.Length); }
                    // Chunked bodies are checked against the limit chunk by chunk; null means the
                    // limit was crossed partway.
                    if (chunked) { body = ReadChunked(inp, limit); if (body == null) { TooLarge(c, ns); return; } }
                    else { body = new byte[len]; int got = 0; while (got < len) { int n = inp.Read(body, got, (int)Math.Min(len - got, 1 << 20)); if (n <= 0) return; got += n; } }
                    var req = new Req(method, parts[1], hdr, body, peer, false);
                    var res = new Res();
                    try { _handler(req, res); }
                    catch (Exception ex) { Log.Write("[http] " + method + " " + req.Path + ": " + ex.Message); res = new Res(); res.Json(500, J.Obj("error", ex.Message)); }
                    // Streamed responses always end the connection after the stream, whatever
                    // keep-alive says.
                    if (res.Streamer != null) { Stream(ns, res); return; }
                    if (!res.Handled) { res = new Res(); res.Json(404, J.Obj("error", "Bulunamadı: " + req.Path)); }
                    // For HEAD, Write sends the real Content-Length but no body.
                    Write(ns, res, method == "HEAD", keep);
                    if (!keep) return;
                }
            }
            catch { }
            finally { try { c.Close(); } catch { } }
        }

        /// <summary>
        /// Reads byte by byte up to LF and drops every CR, not only the one before LF. End of
        /// stream returns a partial line if any bytes arrived, else null. More than 16,384 bytes
        /// throws, which ends the connection.
        /// </summary>
        static string ReadLine(Stream s)
        {
            var b = new List<byte>(128);
            while (true)
            {
                int x = s.ReadByte();
                if (x < 0) return b.Count == 0 ? null : Encoding.UTF8.GetString(b.ToArray());
                if (x == '\n') break;
                if (x != '\r') b.Add((byte)x);
                if (b.Count > 16384) throw new IOException("line too long");
            }
            return Encoding.UTF8.GetString(b.ToArray());
        }

        /// <summary>
        /// Collects a chunked body into memory. It returns null when the limit would be passed and
        /// throws on early end of stream or a bad size line.
        /// </summary>
        static byte[] ReadChunked(Stream s, long limit)
        {
            var ms = new MemoryStream();
            while (true)
            {
                var l = ReadLine(s); if (l == null) throw new IOException("eof");
                // Chunk extensions after ';' are ignored; the size is parsed as hex, and a
                // malformed size throws FormatException.
                int sc = l.IndexOf(';'); if (sc >= 0) l = l.Substring(0, sc);
                long n = long.Parse(l.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                // The zero-size chunk ends the body. Trailer lines are read and discarded up to
                // the blank line or end of stream.
                if (n == 0) { while (!string.IsNullOrEmpty(ReadLine(s))) { } return ms.ToArray(); }
                // Checked before the chunk is read. Example: limit 10, 8 bytes already held, next
                // chunk 3 bytes gives null.
                if (ms.Length + n > limit) return null;
                var buf = new byte[Math.Min(n, 1 << 20)];
                while (n > 0) { int r = s.Read(buf, 0, (int)Math.Min(n, buf.Length)); if (r <= 0) throw new IOException("eof"); ms.Write(buf, 0, r); n -= r; }
                // Consumes the line ending after the chunk data without checking it.
                ReadLine(s);
            }
        }

        /// <summary>
        /// Framing headers set by the handler are skipped because Write and Stream add their own
        /// through extra. CR and LF are removed from values so a value cannot start a new header
        /// line.
        /// </summary>
        static string Head(Res res, string extra)
        {
            string reason; if (!Reasons.TryGetValue(res.Status, out reason)) reason = "Status";
            var sb = new StringBuilder("HTTP/1.1 " + res.Status + " " + reason + "\r\n");
            foreach (var h in res.Headers)
                if (!h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                    sb.Append(h.Key).Append(": ").Append((h.Value ?? "").Replace("\r", "").Replace("\n", "")).Append("\r\n");
            return sb.Append(extra).Append("\r\n").ToString();
        }

        static void Write(Stream ns, Res res, bool head, bool keep)
        {
            long n = res.Body.Length;
            // Content-Length is always the buffered body length, also for HEAD.
            var headBytes = Encoding.UTF8.GetBytes(Head(res, "Content-Length: " + n + "\r\nConnection: " + (keep ? "keep-alive" : "close") + "\r\n"));
            ns.Write(headBytes, 0, headBytes.Length);
            // GetBuffer avoids copying the body. Only its first n bytes are valid, which is why n
            // is passed.
            if (!head && n > 0) ns.Write(res.Body.GetBuffer(), 0, (int)n);
            ns.Flush();
        }

        // 413 before the body is read; the rest of the upload is drained for a moment so the client sees the answer.
        static void TooLarge(TcpClient c, Stream ns)
        {
            Plain(ns, 413, "{\"error\":\"İstek gövdesi çok büyük.\"}", true);
            // The sending side is shut down first, then up to 16 MiB is read and thrown away with
            // a 2 s timeout. Any error simply ends the drain.
            try { c.Client.Shutdown(SocketShutdown.Send); c.ReceiveTimeout = 2000; var b = new byte[65536]; long n = 0; int r; while (n < (16L << 20) && (r = ns.Read(b, 0, b.Length)) > 0) n += r; } catch { }
        }

        /// <summary>
        /// close only chooses the "Connection: close" header. Callers return afterwards and Serve's
        /// finally closes the socket.
        /// </summary>
        static void Plain(Stream ns, int status, string json, bool close)
        {
            var r = new Res(); r.Send(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json), "no-store");
            Write(ns, r, false, !close);
        }

        void Stream(Stream ns, Res res)
        {
            // Status and headers go out and are flushed at once, before the streamer writes
            // anything.
            var headBytes = Encoding.UTF8.GetBytes(Head(res, "Transfer-Encoding: chunked\r\nConnection: close\r\n"));
            ns.Write(headBytes, 0, headBytes.Length); ns.Flush();
            var ch = new ChunkedStream(ns);
            // An exception from the streamer, such as a dropped client, is swallowed. In that case
            // End is skipped and the connection just closes.
            try { res.Streamer(ch); ch.End(); } catch { }
        }

        /// <summary>Writes each Write/Flush as one HTTP chunk, so events reach the client at once.</summary>
        class ChunkedStream : Stream
        {
            readonly Stream _s; public ChunkedStream(Stream s) { _s = s; }
            public override void Write(byte[] buffer, int offset, int count)
            {
                // A zero-length chunk would mark the end of the body, so empty writes are ignored.
                if (count <= 0) return;
                // The chunk size is in lowercase hex; a 300-byte write is framed as "12c\r\n" plus
                // the data plus CRLF.
                var h = Encoding.ASCII.GetBytes(count.ToString("x") + "\r\n");
                _s.Write(h, 0, h.Length); _s.Write(buffer, offset, count); _s.Write(new byte[] { 13, 10 }, 0, 2); _s.Flush();
            }
            /// <summary>
            /// Writes the final zero chunk with an empty trailer. It must come after the last
            /// Write, since nothing may follow it.
            /// </summary>
            public void End() { var e = Encoding.ASCII.GetBytes("0\r\n\r\n"); _s.Write(e, 0, e.Length); _s.Flush(); }
            public override void Flush() { _s.Flush(); }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
